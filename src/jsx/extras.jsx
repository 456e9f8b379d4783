/*
 * extras.jsx: the Ek tab's Illustrator side. drawQr draws a QR module matrix as one black
 * compound path (each row's dark runs as strips; Seri Etiket draws its codes the same way) and
 * spotsEnsure checks the document's spot swatches against the shop's palette (spots.xml) and adds
 * the missing ones, leaving existing swatches as they are. Lengths are document mm (Y up).
 */

// Draws rows ("0110…", row 0 on top, '1' dark) as one compound path named name in container, with
// module (0,0)'s top-left corner at (left, top) mm; returns {item, rects}.
MUHA.qrPath = function (container, rows, moduleMm, leftMm, topMm, name) {
    var cp = container.compoundPathItems.add(), black = MUHA.cmyk(0, 0, 0, 100), n = 0, r, c, s, row, p;
    for (r = 0; r < rows.length; r++) {
        row = String(rows[r]);
        for (c = 0; c < row.length; c++) {
            if (row.charAt(c) !== '1') continue;
            for (s = c; c < row.length && row.charAt(c) === '1'; c++) { }
            p = MUHA.rect(cp, leftMm + s * moduleMm, topMm - (r + 1) * moduleMm, (c - s) * moduleMm, moduleMm);
            p.filled = true; p.fillColor = black; p.stroked = false;
            n++;
        }
    }
    if (n === 0) { cp.remove(); MUHA.fail('QR kodunda koyu modül yok.'); }
    cp.name = name || 'QR';
    return { item: cp, rects: n };
};

// QR from the module rows (JSON array of strings) at module size moduleMm, top-left (leftMm,
// topMm); {rects}: the strips drawn.
MUHA.drawQr = function (rowsJson, moduleMm, leftMm, topMm, name) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), rows = MUHA.parse(rowsJson) || [];
        var q = MUHA.qrPath(doc.activeLayer, rows, MUHA.num(moduleMm), MUHA.num(leftMm), MUHA.num(topMm), name);
        return { rects: q.rects };
    });
};

// Compares the palette ([{name, c, m, y, k}], CMYK 0-100) with the document's spot swatches;
// with add, creates each missing one as a spot colour. {missing (after adding), total, added}.
MUHA.spotsEnsure = function (paletteJson, add) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), pal = MUHA.parse(paletteJson) || [], missing = 0, added = 0, i, p, s;
        for (i = 0; i < pal.length; i++) {
            p = pal[i];
            if (MUHA.findSpot(doc, p.name)) continue;
            missing++;
            if (add !== true) continue;
            s = doc.spots.add();
            s.name = p.name;
            s.colorType = ColorModel.SPOT;
            s.color = MUHA.cmyk(MUHA.num(p.c), MUHA.num(p.m), MUHA.num(p.y), MUHA.num(p.k));
            added++;
        }
        return { missing: missing - added, total: pal.length, added: added };
    });
};
