/*
 * document.jsx: what the window shows about the open document and its selection: metrics (the
 * once-a-second refresh of the calculator and the status), document, sizeOfSelection (also the
 * "is anything selected" probe of the dialogs) and artboardOrigin (the active artboard in document
 * mm, which callers add to their artboard-relative placements). Sizes are mm, areas mm².
 */

// Summary of the active document and the selection; {hasDocument:false} without a document.
// areaMm2 counts each path by its own size; wantTrueArea adds trueAreaMm2 (holes subtracted), wantCut adds cutLengthMm (CutContour paths).
MUHA.metrics = function (wantTrueArea, wantCut) {
    return MUHA.run(function () {
        if (!MUHA.hasDoc()) return { hasDocument: false, name: '' };
        var doc = app.activeDocument, sel = MUHA.selection(doc), ab = MUHA.artboard(doc);
        var r = {
            hasDocument: true, name: doc.name, artboardIndex: ab.index, artboardCount: doc.artboards.length,
            colorSpace: doc.documentColorSpace === DocumentColorSpace.CMYK ? 'CMYK' : 'RGB',
            artboardWidthMm: ab.widthMm, artboardHeightMm: ab.heightMm, count: sel.length
        };
        if (sel.length > 0) {
            var b = MUHA.boundsOf(sel), area = 0, len = 0;
            MUHA.walk(sel, function (it) {
                if (it.typename !== 'PathItem') return;
                area += Math.abs(it.area);
                len += it.length;
            });
            r.widthMm = b.r - b.l;
            r.heightMm = b.t - b.b;
            r.areaMm2 = area / (MUHA.MM * MUHA.MM);
            r.lengthMm = MUHA.toMm(len);
            r.boundingAreaMm2 = r.widthMm * r.heightMm;
        }
        if (wantTrueArea) r.trueAreaMm2 = MUHA.trueArea(sel) / (MUHA.MM * MUHA.MM);
        if (wantCut) {
            var cut = 0, cuts = MUHA.cutPaths(sel), i;
            for (i = 0; i < cuts.length; i++) cut += cuts[i].length;
            r.cutLengthMm = MUHA.toMm(cut);
        }
        return r;
    });
};

// Filled area in pt² of items: every path counts by its geometry (painted or not); inside a
// compound path a sub-path nested in an odd number of others (by bounds) is a hole.
MUHA.trueArea = function (items) {
    var sum = 0, i, j, k, p, q, depth, kids;
    for (i = 0; i < items.length; i++) {
        p = items[i];
        if (p.typename === 'PathItem') sum += Math.abs(p.area);
        else if (p.typename === 'GroupItem') sum += MUHA.trueArea(MUHA.list(p.pageItems));
        else if (p.typename === 'CompoundPathItem') {
            kids = MUHA.list(p.pathItems);
            for (j = 0; j < kids.length; j++) {
                q = kids[j].geometricBounds;
                depth = 0;
                for (k = 0; k < kids.length; k++) {
                    var o = kids[k].geometricBounds;
                    if (k !== j && o[0] <= q[0] && o[1] >= q[1] && o[2] >= q[2] && o[3] <= q[3] &&
                        Math.abs(kids[k].area) > Math.abs(kids[j].area)) depth++;
                }
                sum += (depth % 2 ? -1 : 1) * Math.abs(kids[j].area);
            }
        }
    }
    return sum;
};

// {hasDocument, name} of the active document; name is "" without a document (never an error).
MUHA.document = function () {
    return MUHA.run(function () {
        if (!MUHA.hasDoc()) return { hasDocument: false, name: '' };
        return { hasDocument: true, name: app.activeDocument.name };
    });
};

// {width, height} in mm of the selection's visible bounds; an error without a selection.
MUHA.sizeOfSelection = function () {
    return MUHA.run(function () {
        var b = MUHA.boundsOf(MUHA.needSelection());
        return { width: b.r - b.l, height: b.t - b.b };
    });
};

// The active artboard: {left, bottom, top, right, widthMm, heightMm, index} in document mm.
MUHA.artboardOrigin = function () {
    return MUHA.run(function () {
        var ab = MUHA.artboard(MUHA.doc());
        return { left: ab.l, bottom: ab.b, top: ab.t, right: ab.r, widthMm: ab.widthMm, heightMm: ab.heightMm, index: ab.index };
    });
};
