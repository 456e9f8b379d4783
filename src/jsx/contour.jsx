/*
 * contour.jsx: raster contours on the Illustrator side. rasterizeSelection and rasterizeTagged
 * render only the chosen objects to a transparent PNG (copied into a temporary document that is
 * closed again) and report where the image lies in document mm; the C# tracer reads it. drawRings
 * draws the traced rings back as CutContour paths in one named group.
 */

// Renders items of doc to a PNG at path: their visible bounds plus marginMm on every side, at
// pxPerMm, transparent outside the artwork. {file, leftMm, topMm, widthMm, heightMm}: the image's
// top-left corner and extent in document mm.
MUHA.rasterize = function (doc, items, marginMm, pxPerMm, path) {
    var m = Math.max(0, MUHA.num(marginMm)), ppm = MUHA.num(pxPerMm, 8), f = new File(path), tmp = null, i;
    if (ppm <= 0) ppm = 8;
    var u = MUHA.boundsOf(items), l = u.l - m, t = u.t + m, w = u.r - u.l + 2 * m, h = u.t - u.b + 2 * m;
    MUHA.makeFolder(f.parent);
    try {
        tmp = app.documents.add(doc.documentColorSpace, MUHA.toPt(w), MUHA.toPt(h));
        var layer = tmp.layers[0], copies = [];
        for (i = 0; i < items.length; i++) copies.push(MUHA.duplicate(items[i], layer, ElementPlacement.PLACEATEND));
        // The copies' own bounds in the temporary document, widened the same way, are the artboard.
        var b = MUHA.boundsOf(copies);
        tmp.artboards[0].artboardRect = [MUHA.toPt(b.l - m), MUHA.toPt(b.t + m), MUHA.toPt(b.l - m + w), MUHA.toPt(b.t + m - h)];
        var o = new ExportOptionsPNG24();
        o.transparency = true;
        o.antiAliasing = true;
        o.artBoardClipping = true;
        // 100 % is one pixel per point; Illustrator takes at most about 776 %.
        o.horizontalScale = o.verticalScale = Math.min(776, ppm / MUHA.MM * 100);
        tmp.exportFile(f, ExportType.PNG24, o);
    } finally {
        if (tmp) tmp.close(SaveOptions.DONOTSAVECHANGES);
        doc.activate();
    }
    if (!f.exists) MUHA.fail('Görüntü yazılamadı: ' + f.fsName);
    return { file: f.fsName, leftMm: l, topMm: t, widthMm: w, heightMm: h };
};

// The selected objects as a PNG (see MUHA.rasterize).
MUHA.rasterizeSelection = function (marginMm, pxPerMm, pngPath) {
    return MUHA.run(function () {
        var doc = MUHA.doc();
        return MUHA.rasterize(doc, MUHA.needSelection(doc), marginMm, pxPerMm, pngPath);
    });
};

// The objects whose MuhaNest tag is tag, as a PNG (see MUHA.rasterize).
MUHA.rasterizeTagged = function (tag, marginMm, pxPerMm, pngPath) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), items = MUHA.tagged(doc, String(tag));
        if (items.length === 0) MUHA.fail('Etiketli nesne bulunamadı: ' + tag);
        return MUHA.rasterize(doc, items, marginMm, pxPerMm, pngPath);
    });
};

// Draws rings [[x0,y0,x1,y1,...], ...] (document mm) as closed unfilled paths stroked with
// CutContour at strokePt points, in a new group called name on the active layer; {rings}.
MUHA.drawRings = function (ringsJson, name, strokePt) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), rings = MUHA.parse(ringsJson) || [], g = doc.activeLayer.groupItems.add(), i, j, r, pts, p;
        g.name = name;
        for (i = 0; i < rings.length; i++) {
            r = rings[i];
            pts = [];
            for (j = 0; j + 1 < r.length; j += 2) pts.push([MUHA.toPt(r[j]), MUHA.toPt(r[j + 1])]);
            if (pts.length < 3) continue;
            p = g.pathItems.add();
            p.setEntirePath(pts);
            p.closed = true;
            MUHA.makeCut(p, doc);
            p.strokeWidth = MUHA.num(strokePt, 0.25);
        }
        return { rings: g.pathItems.length };
    });
};
