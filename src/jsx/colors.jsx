/*
 * colors.jsx: the colour tools of the Araçlar tab: selectCutContour, outlineFromFill, addColor /
 * addColor2 (shift channels), setColor / setColor2 (set colours), replaceColor, pickColor and
 * colorVariants (a card of nearby recipes). They work on the paint of the selected paths and
 * compound paths, inside groups too. CMYK channels are 0-100, RGB 0-255; spot colours (CutContour
 * among them) are never changed by the shifting and replacing tools.
 */

// The PathItems that carry the paint of items: paths, the first sub-path of each compound path (its
// paint is the compound's), and the same inside groups; clipping paths and guides are left out.
MUHA.paints = function (items) {
    var out = [];
    function add(it) {
        var i, k;
        if (it.typename === 'GroupItem') { k = MUHA.list(it.pageItems); for (i = 0; i < k.length; i++) add(k[i]); }
        else if (it.typename === 'CompoundPathItem') { if (it.pathItems.length && !it.pathItems[0].clipping) out.push(it.pathItems[0]); }
        else if (it.typename === 'PathItem' && !it.clipping && !it.guides) out.push(it);
    }
    for (var i = 0; i < items.length; i++) add(items[i]);
    return out;
};

// Channel values of a process colour in CMYK (cmyk true, 0-100) or RGB (0-255); spot colours give
// their swatch colour at their tint; null for gradients, patterns and no colour.
MUHA.colorValues = function (col, cmyk) {
    var v, t, i, to = cmyk ? ImageColorSpace.CMYK : ImageColorSpace.RGB;
    function conv(space, vals) { return app.convertSampleColor(space, vals, to, ColorConvertPurpose.defaultpurpose); }
    switch (col.typename) {
        case 'CMYKColor': v = [col.cyan, col.magenta, col.yellow, col.black]; return cmyk ? v : conv(ImageColorSpace.CMYK, v);
        case 'RGBColor': v = [col.red, col.green, col.blue]; return cmyk ? conv(ImageColorSpace.RGB, v) : v;
        case 'GrayColor': return cmyk ? [0, 0, 0, col.gray] : conv(ImageColorSpace.CMYK, [0, 0, 0, col.gray]);
        case 'LabColor': return conv(ImageColorSpace.LAB, [col.l, col.a, col.b]);
        case 'SpotColor':
            v = MUHA.colorValues(col.spot.color, true);
            if (!v) return null;
            t = col.tint / 100;
            for (i = 0; i < 4; i++) v[i] *= t;
            return cmyk ? v : conv(ImageColorSpace.CMYK, v);
    }
    return null;
};

// A colour of doc's colour space from CMYK (cmyk true) or RGB values.
MUHA.docColor = function (doc, cmyk, v) {
    var docCmyk = doc.documentColorSpace === DocumentColorSpace.CMYK, c;
    if (cmyk !== docCmyk) v = app.convertSampleColor(cmyk ? ImageColorSpace.CMYK : ImageColorSpace.RGB, v,
        docCmyk ? ImageColorSpace.CMYK : ImageColorSpace.RGB, ColorConvertPurpose.defaultpurpose);
    if (docCmyk) return MUHA.cmyk(v[0], v[1], v[2], v[3]);
    c = new RGBColor(); c.red = v[0]; c.green = v[1]; c.blue = v[2];
    return c;
};

// Calls fn(colour, set) for the fill and/or stroke of every paint of items, where set(c) assigns a
// new colour to that side.
MUHA.eachPaint = function (items, fill, stroke, fn) {
    var ps = MUHA.paints(items), i;
    for (i = 0; i < ps.length; i++) (function (p) {
        if (fill && p.filled) fn(p.fillColor, function (c) { p.fillColor = c; });
        if (stroke && p.stroked) fn(p.strokeColor, function (c) { p.strokeColor = c; });
    })(ps[i]);
};

// Shifts every channel of the selection's fill and/or stroke colours by d (CMYK or RGB, clamped),
// each gradient stop too (each gradient once); spot colours are skipped and counted.
MUHA.shiftColors = function (cmyk, d, fill, stroke) {
    var doc = MUHA.doc(), r = { changed: 0, spotSkipped: 0, gradientStops: 0 }, seen = {}, max = cmyk ? 100 : 255;
    function shift(col) {
        var v = col.typename === 'SpotColor' ? null : MUHA.colorValues(col, cmyk), i;
        if (!v) return null;
        for (i = 0; i < v.length; i++) v[i] = Math.max(0, Math.min(max, v[i] + MUHA.num(d[i])));
        return MUHA.docColor(doc, cmyk, v);
    }
    MUHA.eachPaint(MUHA.needSelection(doc), fill, stroke, function (col, set) {
        var g, s, i, n;
        if (col.typename === 'SpotColor') { r.spotSkipped++; return; }
        if (col.typename === 'GradientColor') {
            g = col.gradient;
            if (seen[g.name]) return;
            seen[g.name] = true;
            s = g.gradientStops;
            for (i = 0; i < s.length; i++) {
                if (s[i].color.typename === 'SpotColor') { r.spotSkipped++; continue; }
                n = shift(s[i].color);
                if (n) { s[i].color = n; r.gradientStops++; r.changed++; }
            }
            return;
        }
        n = shift(col);
        if (n) { set(n); r.changed++; }
    });
    return r;
};

// Adds CMYK deltas to the fill and stroke of the selection. {changed}
MUHA.addColor = function (dc, dm, dy, dk) {
    return MUHA.run(function () {
        return { changed: MUHA.shiftColors(true, [dc, dm, dy, dk], true, true).changed };
    });
};

// Adds deltas ([c,m,y,k] when isCmyk, else [r,g,b], the result converted back to the document's
// colour space) to the fill and/or stroke. {changed, spotSkipped, gradientStops}
MUHA.addColor2 = function (isCmyk, values, applyFill, applyStroke) {
    return MUHA.run(function () {
        return MUHA.shiftColors(!!isCmyk, MUHA.parse(values) || [], !!applyFill, !!applyStroke);
    });
};

// Paints the fill (fc) and/or stroke (sc) of every selected path; a null colour leaves that side.
// Returns the number of colours set.
MUHA.paintSelection = function (doc, fc, sc) {
    var ps = MUHA.paints(MUHA.needSelection(doc)), n = 0, i;
    for (i = 0; i < ps.length; i++) {
        if (fc) { ps[i].filled = true; ps[i].fillColor = fc; n++; }
        if (sc) { ps[i].stroked = true; ps[i].strokeColor = sc; n++; }
    }
    return n;
};

// Sets the CMYK colour of the selection's fills, strokes or both (target "fill", "stroke",
// "both"). {changed}
MUHA.setColor = function (c, m, y, k, target) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), t = String(target || 'both'), col = MUHA.docColor(doc, true, [MUHA.num(c), MUHA.num(m), MUHA.num(y), MUHA.num(k)]);
        return { changed: MUHA.paintSelection(doc, t !== 'stroke' ? col : null, t !== 'fill' ? col : null) };
    });
};

// Sets absolute fill and/or stroke colours; each side is null (unchanged) or "{cmyk:bool,v:[…]}".
// An unpainted side is painted too. {changed}
MUHA.setColor2 = function (fillSpec, strokeSpec) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), f = MUHA.parse(fillSpec), s = MUHA.parse(strokeSpec);
        return { changed: MUHA.paintSelection(doc, f ? MUHA.docColor(doc, !!f.cmyk, f.v) : null, s ? MUHA.docColor(doc, !!s.cmyk, s.v) : null) };
    });
};

// Replaces flat CMYK fills, strokes and gradient stops of the selection that match from
// (|channel difference| ≤ tolerance on every channel) with to. {changed}
MUHA.replaceColor = function (from, to, tolerance) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), a = MUHA.parse(from), b = MUHA.parse(to), tol = MUHA.num(tolerance) + 0.001, n = 0, seen = {};
        function hit(col) {
            if (col.typename !== 'CMYKColor') return false;
            var v = [col.cyan, col.magenta, col.yellow, col.black], i;
            for (i = 0; i < 4; i++) if (Math.abs(v[i] - MUHA.num(a[i])) > tol) return false;
            return true;
        }
        MUHA.eachPaint(MUHA.needSelection(doc), true, true, function (col, set) {
            var s, i;
            if (col.typename === 'GradientColor') {
                if (seen[col.gradient.name]) return;
                seen[col.gradient.name] = true;
                s = col.gradient.gradientStops;
                for (i = 0; i < s.length; i++) if (hit(s[i].color)) { s[i].color = MUHA.cmyk(b[0], b[1], b[2], b[3]); n++; }
            } else if (hit(col)) { set(MUHA.cmyk(b[0], b[1], b[2], b[3])); n++; }
        });
        return { changed: n };
    });
};

// Paints the stroke of every selected path with its fill colour. {changed}
MUHA.outlineFromFill = function () {
    return MUHA.run(function () {
        var ps = MUHA.paints(MUHA.needSelection()), n = 0, i;
        for (i = 0; i < ps.length; i++) {
            if (!ps[i].filled || ps[i].fillColor.typename === 'NoColor') continue;
            ps[i].stroked = true;
            ps[i].strokeColor = ps[i].fillColor;
            n++;
        }
        return { changed: n };
    });
};

// Selects every CutContour-stroked path of the document (a compound path as a whole). {count}
MUHA.selectCutContour = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), all = MUHA.list(doc.pathItems), n = 0, i, it;
        doc.selection = null;
        for (i = 0; i < all.length; i++) {
            if (!MUHA.isCut(all[i])) continue;
            it = all[i].parent.typename === 'CompoundPathItem' ? all[i].parent : all[i];
            if (it.selected) continue;
            try { it.selected = true; n++; } catch (e) { }
        }
        return { count: n };
    });
};

// The CMYK values of the first selected fill (a spot at its tint). {cmyk: [c,m,y,k], type}
MUHA.pickColor = function () {
    return MUHA.run(function () {
        var ps = MUHA.paints(MUHA.needSelection()), i, v;
        for (i = 0; i < ps.length; i++) {
            if (!ps[i].filled) continue;
            v = MUHA.colorValues(ps[i].fillColor, true);
            if (v) return { cmyk: [MUHA.round(v[0], 2), MUHA.round(v[1], 2), MUHA.round(v[2], 2), MUHA.round(v[3], 2)], type: ps[i].fillColor.typename };
        }
        MUHA.fail('Seçili nesnede düz dolgu rengi yok.');
    });
};

// CIE Lab of CMYK values (0-100) through a plain CMYK→sRGB conversion (D65); only used to rank
// recipes by ΔE.
MUHA.labOf = function (v) {
    var k = 1 - v[3] / 100, c = [(1 - v[0] / 100) * k, (1 - v[1] / 100) * k, (1 - v[2] / 100) * k], i;
    for (i = 0; i < 3; i++) c[i] = c[i] <= 0.04045 ? c[i] / 12.92 : Math.pow((c[i] + 0.055) / 1.055, 2.4);
    function f(t) { return t > 0.008856 ? Math.pow(t, 1 / 3) : 7.787 * t + 16 / 116; }
    var x = f((0.4124 * c[0] + 0.3576 * c[1] + 0.1805 * c[2]) / 0.95047);
    var y = f(0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2]);
    var z = f((0.0193 * c[0] + 0.1192 * c[1] + 0.9505 * c[2]) / 1.08883);
    return [116 * y - 16, 500 * (x - y), 200 * (y - z)];
};

// A card of n boxes (boxMm squares, gapMm apart, rows no wider than maxWidthMm) right of the
// selection: the selected flat colour first, then whole-number CMYK recipes whose ΔE from it lies
// in [max(1, deltaE/3), deltaE], spread over that band. One group, left selected. {variants}
MUHA.colorVariants = function (n, boxMm, gapMm, maxWidthMm, deltaE) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), ps = MUHA.paints(sel), src = null, i, j;
        var hi = MUHA.num(deltaE, 6), lo = Math.max(1, hi / 3), unit = Math.max(1, Math.round(hi / 3));
        var box = MUHA.num(boxMm), gap = MUHA.num(gapMm), count = Math.floor(MUHA.num(n));
        for (i = 0; i < ps.length && !src; i++) if (ps[i].filled) src = MUHA.colorValues(ps[i].fillColor, true);
        if (!src) MUHA.fail('Seçili nesnede düz dolgu rengi yok.');
        for (i = 0; i < 4; i++) src[i] = Math.round(src[i]);
        var lab0 = MUHA.labOf(src), seen = {}, found = [], o, v, lab, de, key;
        seen[src.join(',')] = true;
        for (o = 0; o < 2401; o++) {
            v = [];
            for (j = 0, key = o; j < 4; j++, key = Math.floor(key / 7)) v.push(Math.max(0, Math.min(100, src[j] + (key % 7 - 3) * unit)));
            key = v.join(',');
            if (seen[key]) continue;
            seen[key] = true;
            lab = MUHA.labOf(v);
            de = Math.sqrt(Math.pow(lab[0] - lab0[0], 2) + Math.pow(lab[1] - lab0[1], 2) + Math.pow(lab[2] - lab0[2], 2));
            if (de >= lo && de <= hi) found.push({ v: v, de: de });
        }
        found.sort(function (a, b) { return a.de - b.de; });
        var pick = [src], want = Math.min(count - 1, found.length);
        for (i = 0; i < want; i++) pick.push(found[Math.floor(i * found.length / want)].v);
        var b = MUHA.boundsOf(sel), perRow = Math.max(1, Math.floor((MUHA.num(maxWidthMm) + gap) / (box + gap)));
        var g = sel[0].layer.groupItems.add(), p;
        g.name = 'Renk Varyantları';
        for (i = 0; i < pick.length; i++) {
            v = pick[i];
            p = MUHA.rect(g, b.r + box + (i % perRow) * (box + gap), b.t - box - Math.floor(i / perRow) * (box + gap), box, box);
            p.stroked = false;
            p.filled = true;
            p.fillColor = MUHA.cmyk(v[0], v[1], v[2], v[3]);
            p.name = 'C' + v[0] + ' M' + v[1] + ' Y' + v[2] + ' K' + v[3];
        }
        MUHA.select(doc, [g]);
        return { variants: pick.length };
    });
};
