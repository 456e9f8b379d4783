/*
 * dokum.jsx: Damla doldur (resin pouring) in the MUHA library. dokumReference reads the selected
 * label's outline, dokumMake draws the planned drops (filled circles) and lines (stroked paths)
 * as paths named "DV6 <n>" in a group "Döküm", each with its pour data in the note
 * ("seq=..;kind=drop|line;area=..;coef=..;w=.."), dokumRead reads them back in pour order and
 * dokumClear removes them. Lengths are mm, areas mm², document coordinates (Y up).
 */

// Every "DV6 " path of doc (inside groups too).
MUHA.dokumItems = function (doc) {
    var all = doc.pathItems, out = [], i;
    for (i = 0; i < all.length; i++) if (all[i].name.indexOf('DV6 ') === 0) out.push(all[i]);
    return out;
};

// The note "k=v;k=v" of a DV6 path as an object.
MUHA.dokumNote = function (note) {
    var o = {}, parts = String(note || '').split(';'), i, kv;
    for (i = 0; i < parts.length; i++) {
        kv = parts[i].split('=');
        if (kv.length === 2) o[kv[0]] = kv[1];
    }
    return o;
};

// {rings, open}: the outline of the selected label, flattened in steps of tolMm. The outline is
// the largest CutContour path, else the largest closed path (with the other sub-paths of its
// compound path as holes); empty rings when there is none.
MUHA.dokumReference = function (tolMm) {
    return MUHA.run(function () {
        var sel = MUHA.needSelection(), step = MUHA.num(tolMm, 0.25), cands = MUHA.cutPaths(sel), best = null, rings = [], i, kids;
        if (!cands.length) MUHA.walk(sel, function (it) { if (it.typename === 'PathItem' && it.closed) cands.push(it); });
        for (i = 0; i < cands.length; i++) {
            if (cands[i].name.indexOf('DV6 ') === 0 || cands[i].pathPoints.length < 2) continue;
            if (!best || Math.abs(cands[i].area) > Math.abs(best.area)) best = cands[i];
        }
        if (best) {
            rings.push(MUHA.pathPoints(best, step));
            if (best.parent.typename === 'CompoundPathItem') {
                kids = MUHA.list(best.parent.pathItems);
                for (i = 0; i < kids.length; i++) if (kids[i] !== best && kids[i].pathPoints.length > 1) rings.push(MUHA.pathPoints(kids[i], step));
            }
        }
        return { rings: rings, open: [] };
    });
};

// Draws the payload (JSON array of {kind:"drop",x,y,d,area} and {kind:"line",pts,w,loop,area})
// in a new group "Döküm" of the active layer, numbered on after the DV6 paths already there;
// coefficient (piston mm per mm²) goes into every note. {count}.
MUHA.dokumMake = function (payloadJson, coefficient) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), items = MUHA.parse(payloadJson) || [], coef = MUHA.num(coefficient), start = 0, before = MUHA.dokumItems(doc);
        var g, col = MUHA.cmyk(70, 0, 10, 0), i, k, it, p, r, pts, seq, n;
        for (i = 0; i < before.length; i++) { n = parseInt(MUHA.dokumNote(before[i].note).seq, 10); if (n > start) start = n; }
        g = doc.activeLayer.groupItems.add();
        g.name = 'Döküm';
        for (i = 0; i < items.length; i++) {
            it = items[i];
            if (it.kind === 'drop') {
                r = MUHA.toPt(it.d / 2);
                p = g.pathItems.ellipse(MUHA.toPt(it.y) + r, MUHA.toPt(it.x) - r, 2 * r, 2 * r);
                p.stroked = false;
                p.filled = true;
                p.fillColor = col;
            } else {
                pts = [];
                for (k = 0; k + 1 < it.pts.length; k += 2) pts.push([MUHA.toPt(it.pts[k]), MUHA.toPt(it.pts[k + 1])]);
                p = g.pathItems.add();
                p.setEntirePath(pts);
                p.closed = !!it.loop;
                p.filled = false;
                p.stroked = true;
                p.strokeColor = col;
                p.strokeWidth = MUHA.toPt(it.w);
                p.strokeCap = StrokeCap.ROUNDENDCAP;
                p.strokeJoin = StrokeJoin.ROUNDENDJOIN;
            }
            p.opacity = 60;
            seq = start + i + 1;
            p.name = 'DV6 ' + seq;
            p.note = 'seq=' + seq + ';kind=' + (it.kind === 'drop' ? 'drop' : 'line') + ';area=' + MUHA.round(it.area, 4) + ';coef=' + coef
                + ';w=' + MUHA.round(it.kind === 'drop' ? it.d : it.w, 4);
        }
        return { count: items.length };
    });
};

// {objects}: the DV6 paths in pour order, seq renumbered 1..N; each {name, seq, closed (a drop),
// coef, area, cx, cy (centre), width (drop diameter or line width), pts (a drop's centre, or the
// line's points, a loop ending on its first point)}.
MUHA.dokumRead = function () {
    return MUHA.run(function () {
        var list = MUHA.dokumItems(MUHA.doc()), objs = [], i, p, note, b, o, drop;
        for (i = 0; i < list.length; i++) {
            p = list[i];
            note = MUHA.dokumNote(p.note);
            b = MUHA.bounds(p, true);
            drop = note.kind === 'drop';
            o = {
                name: p.name, seq: MUHA.num(note.seq, 1e9 + i), closed: drop, coef: MUHA.num(note.coef), area: MUHA.num(note.area),
                cx: (b.l + b.r) / 2, cy: (b.b + b.t) / 2, width: drop ? b.r - b.l : MUHA.toMm(p.strokeWidth)
            };
            o.pts = drop ? [o.cx, o.cy] : MUHA.pathPoints(p, 0.5);
            if (!drop && p.closed && o.pts.length >= 2) o.pts.push(o.pts[0], o.pts[1]);
            objs.push(o);
        }
        objs.sort(function (x, y) { return x.seq - y.seq; });
        for (i = 0; i < objs.length; i++) objs[i].seq = i + 1;
        return { objects: objs };
    });
};

// Removes every DV6 path and the "Döküm" groups left empty. {removed}.
MUHA.dokumClear = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), list = MUHA.dokumItems(doc), groups, i;
        for (i = 0; i < list.length; i++) list[i].remove();
        groups = MUHA.list(doc.groupItems);
        for (i = 0; i < groups.length; i++) if (groups[i].name === 'Döküm' && groups[i].pageItems.length === 0) groups[i].remove();
        return { removed: list.length };
    });
};
