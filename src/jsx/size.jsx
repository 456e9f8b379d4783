/*
 * size.jsx: the size, frame and copy tools of the Araçlar tab: scaleBy, setSize, drawFrame,
 * sizeText, rearrangeArtboards, duplicateGrid, duplicateGap and numbering. Sizes are visible bounds
 * (stroke included) in mm; copies are tag-free and rows of copies go downwards.
 */

// Scales the selection as one block about its centre by factor, strokes included.
MUHA.scaleBy = function (factor) {
    return MUHA.run(function () {
        var sel = MUHA.needSelection(), f = MUHA.num(factor, 1), u = MUHA.boundsOf(sel, true), i, b;
        if (!(f > 0)) MUHA.fail('Ölçek sıfırdan büyük olmalıdır.');
        for (i = 0; i < sel.length; i++) {
            b = MUHA.bounds(sel[i], true);
            sel[i].resize(f * 100, f * 100, true, true, true, true, f * 100, Transformation.CENTER);
            sel[i].translate(MUHA.toPt((f - 1) * ((b.l + b.r - u.l - u.r) / 2)), MUHA.toPt((f - 1) * ((b.b + b.t - u.b - u.t) / 2)));
        }
        return { count: sel.length };
    });
};

// Resizes each selected object about its centre, by its visible size in mm: "width" / "height" set
// that side to w / h (the other in proportion when proportional), "add" adds w and h, "both" sets
// both (0 keeps that side). Stroke widths stay.
MUHA.setSize = function (mode, w, h, proportional) {
    return MUHA.run(function () {
        var sel = MUHA.needSelection(), i, v, g, vw, vh, tw, th;
        w = MUHA.num(w); h = MUHA.num(h);
        for (i = 0; i < sel.length; i++) {
            v = MUHA.bounds(sel[i]); g = MUHA.bounds(sel[i], true);
            vw = v.r - v.l; vh = v.t - v.b;
            if (mode === 'width') { tw = w; th = proportional && vw > 0 ? vh * w / vw : vh; }
            else if (mode === 'height') { th = h; tw = proportional && vh > 0 ? vw * h / vh : vw; }
            else if (mode === 'add') { tw = vw + w; th = vh + h; }
            else if (mode === 'both') { tw = w > 0 ? w : vw; th = h > 0 ? h : vh; }
            else MUHA.fail('Bilinmeyen ölçü kipi: ' + mode);
            // The stroke's share of the visible size stays, so the geometry takes the rest.
            tw -= vw - (g.r - g.l); th -= vh - (g.t - g.b);
            if (tw <= 0 || th <= 0) MUHA.fail('Ölçü sıfırdan büyük olmalıdır.');
            sel[i].resize(g.r > g.l ? tw / (g.r - g.l) * 100 : 100, g.t > g.b ? th / (g.t - g.b) * 100 : 100, true, true, true, true, 100, Transformation.CENTER);
        }
        return { count: sel.length };
    });
};

// Draws an unfilled black rectangle around the selection, gapMm outside its visible bounds, with a
// strokeMm wide line, on top of the active layer (a layer above it still covers it).
// {widthMm, heightMm}
MUHA.drawFrame = function (gapMm, strokeMm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), b = MUHA.boundsOf(MUHA.needSelection(doc)), gap = MUHA.num(gapMm);
        var r = MUHA.rect(doc, b.l - gap, b.b - gap, b.r - b.l + 2 * gap, b.t - b.b + 2 * gap);
        r.filled = false;
        r.stroked = true;
        r.strokeColor = MUHA.cmyk(0, 0, 0, 100);
        r.strokeWidth = MUHA.toPt(MUHA.num(strokeMm, 0.25));
        r.name = 'Çerçeve';
        return { widthMm: b.r - b.l + 2 * gap, heightMm: b.t - b.b + 2 * gap };
    });
};

// mm with one decimal and a decimal comma ("20,2").
MUHA.mmText = function (v) { return String(MUHA.round(v, 1)).replace('.', ','); };

// Writes "W x H mm" under each selected object: the size of its CutContour line when it has one,
// else its visible size. {count}
MUHA.sizeText = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), i, c, b, s, t;
        for (i = 0; i < sel.length; i++) {
            c = MUHA.cutPaths([sel[i]]);
            s = c.length ? MUHA.boundsOf(c, true) : MUHA.bounds(sel[i]);
            b = MUHA.bounds(sel[i]);
            t = doc.textFrames.add();
            t.contents = MUHA.mmText(s.r - s.l) + ' x ' + MUHA.mmText(s.t - s.b) + ' mm';
            t.left = MUHA.toPt(b.l);
            t.top = MUHA.toPt(b.b - 1);
        }
        return { count: sel.length };
    });
};

// Lays all artboards out in a grid of columns columns, gapMm apart, artwork moving with them.
// {artboards}
MUHA.rearrangeArtboards = function (columns, gapMm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), n = Math.floor(MUHA.num(columns, 1));
        if (n < 1) MUHA.fail('Sütun sayısı en az 1 olmalıdır.');
        doc.rearrangeArtboards(DocumentArtboardLayout.GridByRow, n, MUHA.toPt(MUHA.num(gapMm)), true);
        return { artboards: doc.artboards.length };
    });
};

// Copies of items (tag-free, in front of each original) moved by dx, dy mm; returns the copies.
MUHA.copyBlock = function (items, dx, dy) {
    var out = [], i, d;
    for (i = 0; i < items.length; i++) {
        d = MUHA.duplicate(items[i]);
        d.translate(MUHA.toPt(dx), MUHA.toPt(dy));
        out.push(d);
    }
    return out;
};

// Repeats the selection into cols × rows cells (the original is the first, top-left cell), the
// step being its visible size plus the gap; rows go down. Everything is left selected. {copies}
MUHA.duplicateGrid = function (cols, rows, gapXmm, gapYmm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), b = MUHA.boundsOf(sel), nx = Math.floor(MUHA.num(cols)), ny = Math.floor(MUHA.num(rows));
        var sx = b.r - b.l + MUHA.num(gapXmm), sy = b.t - b.b + MUHA.num(gapYmm), all = sel.slice(0), r, c;
        if (nx < 1 || ny < 1) MUHA.fail('Adetler en az 1 olmalıdır.');
        for (r = 0; r < ny; r++)
            for (c = 0; c < nx; c++) if (r || c) all = all.concat(MUHA.copyBlock(sel, c * sx, -r * sy));
        MUHA.select(doc, all);
        return { copies: nx * ny - 1 };
    });
};

// n objects in a row (horizontal) or column (downwards) with a net gap of gapMm between them: n-1
// copies of the selection; all n are left selected. {copies, length}
MUHA.duplicateGap = function (horizontal, n, gapMm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), b = MUHA.boundsOf(sel), k = Math.floor(MUHA.num(n)), gap = MUHA.num(gapMm), all = sel.slice(0), i;
        var size = horizontal ? b.r - b.l : b.t - b.b;
        if (k < 1) MUHA.fail('Adet en az 1 olmalıdır.');
        for (i = 1; i < k; i++) all = all.concat(MUHA.copyBlock(sel, horizontal ? i * (size + gap) : 0, horizontal ? 0 : -i * (size + gap)));
        MUHA.select(doc, all);
        return { copies: k - 1, length: k * size + (k - 1) * gap };
    });
};

// Text frames among items (inside groups too) whose contents hold '#'.
MUHA.hashTexts = function (items) {
    var out = [];
    MUHA.walk(items, function (it) { if (it.typename === 'TextFrame' && it.contents.indexOf('#') >= 0) out.push(it); });
    return out;
};

// Numbers the selection: it is repeated into countX × countY cells (the original first; steps in
// mm; rows go down, or up when bottomUp) and every run of '#' in its texts becomes the cell's
// number, start counting along the rows, zero-padded to digits. {count}
MUHA.numbering = function (start, digits, countX, countY, stepXmm, stepYmm, bottomUp) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), nx = Math.floor(MUHA.num(countX)), ny = Math.floor(MUHA.num(countY));
        var first = Math.floor(MUHA.num(start)), width = Math.floor(MUHA.num(digits)), r, c;
        if (nx < 1 || ny < 1) MUHA.fail('Adetler en az 1 olmalıdır.');
        if (!MUHA.hashTexts(sel).length) MUHA.fail("Seçimde '#' içeren metin yok.");
        function put(items, k) {
            var t = MUHA.hashTexts(items), s = String(first + k), i;
            while (s.length < width) s = '0' + s;
            for (i = 0; i < t.length; i++) t[i].contents = t[i].contents.replace(/#+/g, s);
        }
        for (r = 0; r < ny; r++)
            for (c = 0; c < nx; c++)
                if (r || c) put(MUHA.copyBlock(sel, c * MUHA.num(stepXmm), (bottomUp ? 1 : -1) * r * MUHA.num(stepYmm)), r * nx + c);
        put(sel, 0);
        return { count: nx * ny };
    });
};
