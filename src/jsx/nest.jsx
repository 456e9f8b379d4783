/*
 * nest.jsx: nesting (Yuvalama) on the Illustrator side. nestTagContainer and nestTagParts tag the
 * selection ("nest:container", "nest:part:<i>"); nestRegions reads their outlines as flat mm point
 * lists for the C# engine (a CutContour path, when an item has one, stands for the item);
 * placeCopies draws an engine's placements as tag-free copies in one named group; listAttempts and
 * removeAttempts manage those groups by name.
 */

// Tag value of the nesting container.
MUHA.NEST_CONTAINER = 'nest:container';

// The paths that give item its nesting outline: its CutContour paths (a compound one whole, so its
// holes stay) when it has any, else itself.
MUHA.nestSource = function (item) {
    var cuts = [];
    MUHA.walk([item], function (it) { if (MUHA.isCut(it) && it.parent.typename !== 'CompoundPathItem') cuts.push(it); });
    return cuts.length ? cuts : [item];
};

// Adds the outline of item to out {rings, open} as flat mm lists, curves flattened to tolMm: a
// closed or filled path is a ring, an open stroked one an open path; a clipped group gives its
// clipping path; anything without paths (text, images, symbols) its bounds rectangle. Rings add up
// (nonzero), so a group's members unite: each ring is counter-clockwise (Y up), except that a
// compound path's sub-path inside an odd number of its other sub-paths is a hole and turns clockwise.
MUHA.nestGeometry = function (item, tolMm, out) {
    var t = item.typename, i, kids, pts, b;
    if (t === 'GroupItem') {
        kids = MUHA.list(item.pageItems);
        for (i = 0; i < kids.length; i++) {
            if (item.clipped && !((kids[i].typename === 'PathItem' && kids[i].clipping) ||
                (kids[i].typename === 'CompoundPathItem' && kids[i].pathItems.length && kids[i].pathItems[0].clipping))) continue;
            MUHA.nestGeometry(kids[i], tolMm, out);
        }
        return;
    }
    if (t === 'CompoundPathItem') {
        kids = MUHA.list(item.pathItems);
        b = out.rings.length;
        for (i = 0; i < kids.length; i++) MUHA.nestGeometry(kids[i], tolMm, out);
        for (i = b; i < out.rings.length; i++) if (MUHA.nestDepth(out.rings, b, i) % 2) out.rings[i] = MUHA.nestWind(out.rings[i], false);
        return;
    }
    if (t === 'PathItem') {
        if (item.guides) return;
        pts = MUHA.pathPoints(item, tolMm);
        if ((item.closed || item.filled || item.clipping) && pts.length >= 6) out.rings.push(MUHA.nestWind(pts, true));
        else if (pts.length >= 4 && (item.stroked || item.closed)) out.open.push(pts);
        return;
    }
    b = MUHA.bounds(item, true);
    out.rings.push([b.l, b.b, b.r, b.b, b.r, b.t, b.l, b.t]);
};

// The flat ring counter-clockwise (Y up) when ccw, else clockwise: ring itself or a reversed copy.
MUHA.nestWind = function (ring, ccw) {
    var a = 0, n = ring.length, i, out = [];
    for (i = 0; i < n; i += 2) a += ring[i] * ring[(i + 3) % n] - ring[(i + 2) % n] * ring[i + 1];
    if ((a > 0) === ccw) return ring;
    for (i = n - 2; i >= 0; i -= 2) out.push(ring[i], ring[i + 1]);
    return out;
};

// How many of rings[first..] other than rings[k] enclose it: larger ones holding its first point.
MUHA.nestDepth = function (rings, first, k) {
    var r = rings[k], x = r[0], y = r[1], d = 0, i, j, q, n, inside;
    for (i = first; i < rings.length; i++) {
        q = rings[i]; n = q.length; inside = false;
        if (i === k || MUHA.ringArea(q) <= MUHA.ringArea(r)) continue;
        for (j = 0; j < n; j += 2)
            if ((q[j + 1] > y) !== (q[(j + 3) % n] > y) &&
                x < q[j] + (y - q[j + 1]) * (q[(j + 2) % n] - q[j]) / (q[(j + 3) % n] - q[j + 1])) inside = !inside;
        if (inside) d++;
    }
    return d;
};

// {rings, open, box} of item; box is [x, y, w, h] (bottom-left and size, mm) of its outline.
MUHA.nestRegion = function (item, tolMm) {
    var src = MUHA.nestSource(item), out = { rings: [], open: [] }, i, b;
    for (i = 0; i < src.length; i++) MUHA.nestGeometry(src[i], tolMm, out);
    b = MUHA.boundsOf(src, true);
    out.box = [b.l, b.b, b.r - b.l, b.t - b.b];
    return out;
};

// Index i of a "nest:part:<i>" tag value, or -1.
MUHA.nestPartIndex = function (value) {
    var m = /^nest:part:(\d+)$/.exec(value);
    return m ? parseInt(m[1], 10) : -1;
};

// Tags the single selected object as the container (the earlier one loses its tag);
// {widthMm, heightMm} of its outline (CutContour if it has one).
MUHA.nestTagContainer = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), i, old, b;
        if (sel.length !== 1) MUHA.fail('Kapsayıcı için tek nesne seçin.');
        old = MUHA.tagged(doc, MUHA.NEST_CONTAINER);
        for (i = 0; i < old.length; i++) MUHA.clearTag(old[i]);
        MUHA.setTag(sel[0], MUHA.NEST_CONTAINER);
        b = MUHA.boundsOf(MUHA.nestSource(sel[0]), true);
        return { widthMm: b.r - b.l, heightMm: b.t - b.b };
    });
};

// Tags every selected object except the container as nest:part:0, 1, ... in selection order (the
// earlier parts lose their tags); {parts}.
MUHA.nestTagParts = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), i, n = 0,
            old = MUHA.tagged(doc, function (v) { return MUHA.nestPartIndex(v) >= 0; });
        for (i = 0; i < old.length; i++) MUHA.clearTag(old[i]);
        for (i = 0; i < sel.length; i++) {
            if (MUHA.getTag(sel[i]) === MUHA.NEST_CONTAINER) continue;
            MUHA.setTag(sel[i], 'nest:part:' + n++);
        }
        if (n === 0) MUHA.fail('Kapsayıcı dışında seçili nesne yok.');
        return { parts: n };
    });
};

// The tagged container {rings, open, box} and parts [{label, rings, open, box}] by tag index (a
// missing index gives an empty part so later ones keep their place); curves flattened to tolMm.
MUHA.nestRegions = function (tolMm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), tol = Math.max(0.05, MUHA.num(tolMm, 0.25)), i, k, r, parts = [],
            cont = MUHA.tagged(doc, MUHA.NEST_CONTAINER),
            tagged = MUHA.tagged(doc, function (v) { return MUHA.nestPartIndex(v) >= 0; });
        if (cont.length === 0) MUHA.fail('Önce kapsayıcıyı seçin (Kapsayıcıyı Seç).');
        if (tagged.length === 0) MUHA.fail('Önce parçaları seçin (İç Objeleri Seç).');
        for (i = 0; i < tagged.length; i++) {
            k = MUHA.nestPartIndex(MUHA.getTag(tagged[i]));
            r = MUHA.nestRegion(tagged[i], tol);
            r.label = tagged[i].name || ('Parça ' + (k + 1));
            parts[k] = r;
        }
        for (i = 0; i < parts.length; i++) if (!parts[i]) parts[i] = { label: '', rings: [], open: [], box: [0, 0, 0, 0] };
        return { container: MUHA.nestRegion(cont[0], tol), parts: parts };
    });
};

// Copies tagged originals into a new group named label (on the first original's layer, on top):
// placements [{tag, angle, cx, cy, dx, dy}] turn each copy by angle degrees (CCW) about (cx, cy)
// and move it by (dx, dy), all in document mm. Copies carry no tags; {placed}.
MUHA.placeCopies = function (label, placementsJson) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), list = MUHA.parse(placementsJson) || [], sources = {}, g = null, i, p, src, d, a, o = null;
        for (i = 0; i < list.length; i++) {
            p = list[i];
            src = sources[p.tag];
            if (!src) {
                src = MUHA.tagged(doc, String(p.tag))[0];
                if (!src) MUHA.fail('Etiketli nesne bulunamadı: ' + p.tag);
                sources[p.tag] = src;
            }
            if (!g) { g = src.layer.groupItems.add(); g.name = label; }
            d = MUHA.duplicate(src, g, ElementPlacement.PLACEATEND);
            a = MUHA.num(p.angle) * Math.PI / 180;
            var cx = MUHA.num(p.cx), cy = MUHA.num(p.cy), tx = MUHA.num(p.dx), ty = MUHA.num(p.dy);
            if (MUHA.num(p.angle) % 360 !== 0) {
                // Illustrator turns about the document origin o; the move puts c where it belongs.
                if (!o) o = MUHA.nestOrigin(g);
                d.rotate(MUHA.num(p.angle), true, true, true, true, Transformation.DOCUMENTORIGIN);
                var ux = o.x - cx, uy = o.y - cy;
                tx += Math.cos(a) * ux - Math.sin(a) * uy + cx - o.x;
                ty += Math.sin(a) * ux + Math.cos(a) * uy + cy - o.y;
            }
            d.translate(MUHA.toPt(tx), MUHA.toPt(ty));
        }
        return { placed: list.length };
    });
};

// The point (mm) that rotate(…, Transformation.DOCUMENTORIGIN) turns about, found by turning a
// small square in container by 90°: its centre m goes to m' = R(m − o) + o, so o = (I − R)⁻¹(m' − R·m).
MUHA.nestOrigin = function (container) {
    var sq = MUHA.rect(container, -0.5, -0.5, 1, 1), b;
    sq.rotate(90, true, true, true, true, Transformation.DOCUMENTORIGIN);
    b = MUHA.bounds(sq, true);
    sq.remove();
    var px = (b.l + b.r) / 2, py = (b.b + b.t) / 2; // m = (0, 0), so R·m = 0
    return { x: (px - py) / 2, y: (px + py) / 2 };
};

// Groups of the document (nested ones too) whose name satisfies match(name), in document order.
MUHA.attemptGroups = function (doc, match) {
    var all = doc.groupItems, out = [], i;
    for (i = 0; i < all.length; i++) if (match(all[i].name)) out.push(all[i]);
    return out;
};

// {names} of the groups whose name starts with prefix.
MUHA.listAttempts = function (prefix) {
    return MUHA.run(function () {
        var pre = String(prefix || ''), found = MUHA.attemptGroups(MUHA.doc(), function (n) { return n.indexOf(pre) === 0; }), names = [], i;
        for (i = 0; i < found.length; i++) names.push(found[i].name);
        return { names: names };
    });
};

// With keep "", removes the groups named exactly nameOrPrefix; otherwise removes every group whose
// name starts with nameOrPrefix except those named keep. {removed}.
MUHA.removeAttempts = function (nameOrPrefix, keep) {
    return MUHA.run(function () {
        var key = String(nameOrPrefix || ''), k = String(keep || ''), i, n = 0, found;
        if (key === '') MUHA.fail('Deneme adı boş.');
        found = MUHA.attemptGroups(MUHA.doc(), function (name) {
            return k === '' ? name === key : name.indexOf(key) === 0 && name !== k;
        });
        for (i = found.length - 1; i >= 0; i--) {
            try { found[i].remove(); n++; } catch (e) { } // already gone with an enclosing group
        }
        return { removed: n };
    });
};
