/*
 * bleed.jsx: "Kesim Şişirme" (BleedTool): the fill of each selected object is pushed out by a
 * margin while its cut line ('Kesim', CutContour) stays on the original edge. bleedPrepare does the
 * flat-colour objects at once (a stroke in the fill colour) and tags the others; for each tagged one
 * the C# side traces an offset outline from a raster (rasterizeTagged) and bleedApply draws it;
 * bleedClear removes the temporary tags.
 */

// A 'Kesim' cut line copied from path (a path or compound path), in front of before (default: the
// path itself).
MUHA.bleedCut = function (path, before, doc) {
    var d = path.duplicate(before || path, ElementPlacement.PLACEBEFORE), ps = d.typename === 'CompoundPathItem' ? MUHA.list(d.pathItems) : [d], i;
    MUHA.clearTagsDeep(d);
    for (i = 0; i < ps.length; i++) { ps[i].clipping = false; MUHA.makeCut(ps[i], doc); }
    d.name = 'Kesim';
    return d;
};

// The clipping path of a clipped group, or null.
MUHA.clipPath = function (g) {
    var k = g.pageItems, i;
    for (i = 0; i < k.length; i++)
        if ((k[i].typename === 'PathItem' && k[i].clipping) || (k[i].typename === 'CompoundPathItem' && k[i].pathItems.length && k[i].pathItems[0].clipping)) return k[i];
    return null;
};

// Sorts the selection: a path or compound path with a flat fill gets a stroke of the fill colour,
// 2 × marginMm wide with round joins, and a 'Kesim' cut line above it; one without fill gets only the
// cut line; a gradient or pattern fill and a clipping group are tagged "bleed:<n>" (an earlier tag
// kept after "|") for the raster step; anything else is skipped.
// {bleeds, noFill, skipped, tags: [the tags set]}
MUHA.bleedPrepare = function (marginMm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), m = MUHA.num(marginMm), r = { bleeds: 0, noFill: 0, skipped: 0, tags: [] }, i, it, p, ps, k, c, old;
        if (!(m > 0)) MUHA.fail('Pay sıfırdan büyük olmalı.');
        for (i = 0; i < sel.length; i++) {
            it = sel[i];
            p = MUHA.paints([it])[0];
            if (!(it.typename === 'GroupItem' && it.clipped && MUHA.clipPath(it))) {
                if (!p || (it.typename !== 'PathItem' && it.typename !== 'CompoundPathItem')) { r.skipped++; continue; }
                if (!p.filled || p.fillColor.typename === 'NoColor') {
                    if (!MUHA.isCut(it)) MUHA.bleedCut(it, null, doc);
                    r.noFill++;
                    continue;
                }
                if (p.fillColor.typename !== 'GradientColor' && p.fillColor.typename !== 'PatternColor') {
                    MUHA.bleedCut(it, null, doc);
                    c = p.fillColor;
                    ps = it.typename === 'CompoundPathItem' ? MUHA.list(it.pathItems) : [it];
                    for (k = 0; k < ps.length; k++) {
                        ps[k].stroked = true;
                        ps[k].strokeColor = c;
                        ps[k].strokeWidth = MUHA.toPt(2 * m);
                        ps[k].strokeJoin = StrokeJoin.ROUNDENDJOIN;
                        ps[k].strokeCap = StrokeCap.ROUNDENDCAP;
                        ps[k].strokeDashes = [];
                    }
                    r.bleeds++;
                    continue;
                }
            }
            // A clipping group or a gradient / pattern fill: tagged for the raster step.
            old = MUHA.getTag(it);
            r.tags.push('bleed:' + i + (old ? '|' + old : ''));
            MUHA.setTag(it, r.tags[r.tags.length - 1]);
        }
        return r;
    });
};

// Path points in pt of a flat [x0,y0,x1,y1,…] ring in mm.
MUHA.ringPoints = function (ring) {
    var out = [], i;
    for (i = 0; i + 1 < ring.length; i += 2) out.push([MUHA.toPt(ring[i]), MUHA.toPt(ring[i + 1])]);
    return out;
};

// Unsigned area of a flat [x0,y0,x1,y1,…] ring.
MUHA.ringArea = function (ring) {
    var a = 0, n = ring.length - ring.length % 2, i;
    for (i = 0; i < n; i += 2) a += ring[i] * ring[(i + 3) % n] - ring[(i + 2) % n] * ring[i + 1];
    return Math.abs(a / 2);
};

// Applies the traced rings (JSON [[x0,y0,…],…] in mm: the outline grown by the margin) to the item
// tagged tag. A clipping group: its mask becomes the rings and a 'Kesim' line keeps the old mask's
// shape. A gradient or pattern fill: a 'Baski' path of the rings carries the fill behind the
// object, which itself becomes the 'Kesim' line. {rings}
MUHA.bleedApply = function (tag, ringsJson) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), it = MUHA.tagged(doc, String(tag))[0], rings = MUHA.parse(ringsJson) || [], i, mask, subs, fill, b, ps;
        if (!it) MUHA.fail('Şişirilecek nesne bulunamadı.');
        if (!rings.length) MUHA.fail('Kontur bulunamadı.');
        if (it.typename === 'GroupItem') {
            mask = MUHA.clipPath(it);
            MUHA.bleedCut(mask, it, doc);
            subs = mask.typename === 'CompoundPathItem' ? mask.pathItems : null;
            if (!subs) { rings.sort(function (x, y) { return MUHA.ringArea(y) - MUHA.ringArea(x); }); mask.setEntirePath(MUHA.ringPoints(rings[0])); }
            else {
                for (i = 0; i < rings.length; i++) {
                    // A new sub-path goes to the front (index 0), so it is held by b, not subs[i].
                    b = i < subs.length ? subs[i] : subs.add();
                    b.setEntirePath(MUHA.ringPoints(rings[i]));
                    b.closed = true;
                }
                for (i = subs.length - 1; i >= rings.length; i--) subs[i].remove();
            }
            return { rings: rings.length };
        }
        fill = MUHA.paints([it])[0].fillColor;
        b = rings.length > 1 ? it.parent.compoundPathItems.add() : it.parent.pathItems.add();
        b.move(it, ElementPlacement.PLACEAFTER);
        ps = [];
        for (i = 0; i < rings.length; i++) ps.push(rings.length > 1 ? b.pathItems.add() : b);
        for (i = 0; i < rings.length; i++) {
            ps[i].setEntirePath(MUHA.ringPoints(rings[i]));
            ps[i].closed = true;
            ps[i].stroked = false;
            ps[i].filled = true;
            ps[i].fillColor = fill;
        }
        b.name = 'Baski';
        ps = it.typename === 'CompoundPathItem' ? MUHA.list(it.pathItems) : [it];
        for (i = 0; i < ps.length; i++) MUHA.makeCut(ps[i], doc);
        it.name = 'Kesim';
        return { rings: rings.length };
    });
};

// Removes the "bleed:" tags, giving back any tag an item had before. {cleared}
MUHA.bleedClear = function () {
    return MUHA.run(function () {
        var its = MUHA.tagged(MUHA.doc(), function (v) { return v.indexOf('bleed:') === 0; }), i, v;
        for (i = 0; i < its.length; i++) {
            v = MUHA.getTag(its[i]);
            if (v.indexOf('|') > 0) MUHA.setTag(its[i], v.substring(v.indexOf('|') + 1));
            else MUHA.clearTag(its[i]);
        }
        return { cleared: its.length };
    });
};
