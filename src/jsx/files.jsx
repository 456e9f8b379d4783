/*
 * files.jsx: the document's file and its link: fileInfo, getLink/setLink (the AiDocumentLink JSON
 * kept verbatim in the document's XMP under a private namespace, so it travels inside the saved
 * .ai), saveDesign (link + save as .ai into folders created on demand), openFile (one document per
 * page for a multi-page PDF), exportPdf (whole document, then bound to its .ai again) and
 * exportPdfSelection (the selection alone on one page, through a temporary document).
 */

// XMP namespace and property that hold the document link.
MUHA.LINK_NS = 'http://brisara.tr/ns/illustrator/1.0/';
MUHA.LINK_PROP = 'link';

// Loads the XMP scripting library once and registers the link namespace.
MUHA.xmpReady = function () {
    if (!ExternalObject.AdobeXMPScript) ExternalObject.AdobeXMPScript = new ExternalObject('lib:AdobeXMPScript');
    XMPMeta.registerNamespace(MUHA.LINK_NS, 'brisara');
};
// The link text stored in doc, or null.
MUHA.readLink = function (doc) {
    var s = doc.XMPString;
    if (!s || s.indexOf(MUHA.LINK_NS) < 0) return null;
    MUHA.xmpReady();
    var p = new XMPMeta(s).getProperty(MUHA.LINK_NS, MUHA.LINK_PROP);
    return p === undefined || p === null ? null : String(p.value);
};
// Stores text as doc's link; "" (or null) removes it.
MUHA.writeLink = function (doc, text) {
    MUHA.xmpReady();
    var x = new XMPMeta(doc.XMPString);
    if (text === null || text === undefined || text === '') x.deleteProperty(MUHA.LINK_NS, MUHA.LINK_PROP);
    else x.setProperty(MUHA.LINK_NS, MUHA.LINK_PROP, String(text));
    doc.XMPString = x.serialize(XMPConst.SERIALIZE_USE_COMPACT_FORMAT);
};

// True when doc has been saved to a file (an untitled document has no path).
MUHA.hasFile = function (doc) {
    try { return String(doc.path) !== '' && doc.fullName.exists; } catch (e) { return false; }
};

// {name, path, saved}: file name, native path of the backing file ("" when never saved), and
// whether there are no unsaved changes.
MUHA.fileInfo = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc();
        return { name: doc.name, path: MUHA.hasFile(doc) ? doc.fullName.fsName : '', saved: doc.saved === true };
    });
};

// {link}: the stored link JSON, or null when the document has none (or no document is open).
MUHA.getLink = function () {
    return MUHA.run(function () {
        return { link: MUHA.hasDoc() ? MUHA.readLink(app.activeDocument) : null };
    });
};

// Stores json verbatim as the active document's link; "" removes it.
MUHA.setLink = function (json) {
    return MUHA.run(function () {
        MUHA.writeLink(MUHA.doc(), json);
        return { ok: true };
    });
};

// Writes linkJson into the document and saves it as .ai at path (missing folders are created, an
// existing file is overwritten); the document is then bound to that file. {path} is the native path.
MUHA.saveDesign = function (path, linkJson) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), f = new File(path);
        MUHA.makeFolder(f.parent);
        MUHA.writeLink(doc, linkJson);
        doc.saveAs(f, new IllustratorSaveOptions());
        return { path: f.fsName };
    });
};

// Opens path (.ai, .pdf, .eps, .svg). With pages > 1 (a PDF), each page 1..pages opens as its own
// document. {name} is the first opened document's name, {opened} how many were opened.
MUHA.openFile = function (path, pages) {
    return MUHA.run(function () {
        var f = new File(path), base = decodeURI(f.name), isPdf = /\.pdf$/i.test(base), i, d, first = null;
        var n = isPdf ? Math.max(1, Math.floor(MUHA.num(pages, 1))) : 1;
        if (!f.exists) MUHA.fail('Dosya bulunamadı: ' + f.fsName);
        var opts = app.preferences.PDFFileOptions;
        try {
            for (i = 1; i <= n; i++) {
                if (isPdf) opts.pageToOpen = i;
                var before = app.documents.length;
                d = app.open(f);
                // A page of a PDF that is already open may only re-activate that document: open
                // the page from a copy instead.
                if (i > 1 && app.documents.length === before) {
                    var copy = new File(Folder.temp.fsName + '/' + base.replace(/\.pdf$/i, '') + ' - ' + i + '.pdf');
                    if (!f.copy(copy)) MUHA.fail('Sayfa ' + i + ' açılamadı.');
                    d = app.open(copy);
                }
                if (!first) first = d;
            }
        } finally {
            if (isPdf) opts.pageToOpen = 1;
        }
        return { name: first.name, opened: n };
    });
};

// PDFSaveOptions for preset: "auto" = PDF/X-1a when Illustrator has it, else PDF/X-4; "" = the
// defaults; any other text = the preset of that name.
MUHA.pdfOptions = function (preset) {
    var o = new PDFSaveOptions(), list = app.PDFPresetsList, name = '', i, pass;
    if (preset === 'auto') {
        for (pass = 0; pass < 2 && !name; pass++) {
            for (i = 0; i < list.length; i++) if ((pass === 0 ? /PDF\/X-1a/i : /PDF\/X-4/i).test(list[i])) { name = list[i]; break; }
        }
    } else if (preset) name = String(preset);
    if (name) o.pDFPreset = name;
    o.viewAfterSaving = false;
    return o;
};

// Saves the whole document as a PDF at path. When restore is set and the document was an .ai, it
// is saved back to that .ai so it stays bound to it. {pdf, restored}.
MUHA.exportPdf = function (path, preset, restore) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), f = new File(path), orig = null;
        if (MUHA.hasFile(doc) && /\.ai$/i.test(doc.name)) orig = new File(doc.fullName.fsName);
        MUHA.makeFolder(f.parent);
        doc.saveAs(f, MUHA.pdfOptions(preset));
        var restored = false;
        if (restore && orig) {
            doc.saveAs(orig, new IllustratorSaveOptions());
            restored = true;
        }
        return { pdf: f.fsName, restored: restored };
    });
};

// Saves only the selected objects as a one-page PDF at path: they are copied into a temporary
// document whose artboard fits them, which is saved and closed; the original stays active.
MUHA.exportPdfSelection = function (path, preset) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), f = new File(path), i, tmp = null;
        MUHA.makeFolder(f.parent);
        try {
            tmp = app.documents.add(doc.documentColorSpace, 100, 100);
            var layer = tmp.layers[0], copies = [];
            for (i = 0; i < sel.length; i++) copies.push(MUHA.duplicate(sel[i], layer, ElementPlacement.PLACEATEND));
            var b = MUHA.boundsOf(copies), l = MUHA.toPt(b.l), t = MUHA.toPt(b.t);
            tmp.artboards[0].artboardRect = [l, t, Math.max(MUHA.toPt(b.r), l + 1), Math.min(MUHA.toPt(b.b), t - 1)];
            tmp.saveAs(f, MUHA.pdfOptions(preset));
        } finally {
            if (tmp) tmp.close(SaveOptions.DONOTSAVECHANGES);
            doc.activate();
        }
        return { pdf: f.fsName };
    });
};
