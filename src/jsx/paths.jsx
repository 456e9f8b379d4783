/*
 * paths.jsx: the curve and mask tools of the Araçlar tab: breakApart (groups and compound paths
 * into their pieces), releaseClip, fixWinding (even-odd), filletPaths (round the corners between
 * straight segments) and connectEnds (close paths whose ends meet). They work on the selected
 * paths, inside groups and compound paths too.
 */

// The PathItems among items, inside groups and compound paths too.
MUHA.pathsIn = function (items) {
    var out = [];
    MUHA.walk(items, function (it) { if (it.typename === 'PathItem') out.push(it); });
    return out;
};

// Ungroups the selected groups (a clipping group is released first) and splits compound paths,
// down to single objects, which become the selection. {selected}
MUHA.breakApart = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), out = [], i;
        function split(it) {
            var kids, k;
            if (it.typename !== 'GroupItem' && it.typename !== 'CompoundPathItem') { out.push(it); return; }
            if (it.typename === 'GroupItem' && it.clipped) it.clipped = false;
            kids = MUHA.list(it.typename === 'GroupItem' ? it.pageItems : it.pathItems);
            for (k = 0; k < kids.length; k++) { kids[k].move(it, ElementPlacement.PLACEBEFORE); split(kids[k]); }
            try { it.remove(); } catch (e) { } // an emptied compound path may be gone already
        }
        for (i = 0; i < sel.length; i++) split(sel[i]);
        MUHA.select(doc, out);
        return { selected: out.length };
    });
};

// Releases the clipping groups in the selection (inside groups too); the mask stays as a plain
// path. {released}
MUHA.releaseClip = function () {
    return MUHA.run(function () {
        var n = 0;
        MUHA.walk(MUHA.needSelection(), function (it) { if (it.typename === 'GroupItem' && it.clipped) { it.clipped = false; n++; } });
        return { released: n };
    });
};

// Gives the selected paths and compound paths the even-odd fill rule. {paths}
MUHA.fixWinding = function () {
    return MUHA.run(function () {
        var ps = MUHA.pathsIn(MUHA.needSelection()), i;
        for (i = 0; i < ps.length; i++) ps[i].evenodd = true;
        return { paths: ps.length };
    });
};

// Rounds, with an arc of radiusMm, every corner of the selected paths that joins two straight
// segments turning by at least minTurnDeg; the anchor becomes two tangent anchors. The radius
// shrinks where a segment is too short (each corner takes at most half of it). {corners}
MUHA.filletPaths = function (radiusMm, minTurnDeg) {
    return MUHA.run(function () {
        var ps = MUHA.pathsIn(MUHA.needSelection()), rad = MUHA.toPt(MUHA.num(radiusMm)), minTurn = MUHA.num(minTurnDeg) * Math.PI / 180, total = 0, i;
        if (!(rad > 0)) MUHA.fail('Yarıçap sıfırdan büyük olmalıdır.');
        function same(a, b) { return Math.abs(a[0] - b[0]) < 0.01 && Math.abs(a[1] - b[1]) < 0.01; }
        function unit(a, b) { var dx = b[0] - a[0], dy = b[1] - a[1], l = Math.sqrt(dx * dx + dy * dy); return l > 0 ? [dx / l, dy / l, l] : null; }
        function at(p, u, d) { return [p[0] + u[0] * d, p[1] + u[1] * d]; }
        for (i = 0; i < ps.length; i++) {
            var path = ps[i], pts = path.pathPoints, n = pts.length, closed = path.closed, src = [], out = [], k, made = 0;
            for (k = 0; k < n; k++) src.push({ a: pts[k].anchor, l: pts[k].leftDirection, r: pts[k].rightDirection, t: pts[k].pointType });
            for (k = 0; k < n; k++) {
                var p = src[k], prev = src[(k + n - 1) % n], next = src[(k + 1) % n], u1, u2, turn, t, h;
                if ((closed || (k > 0 && k < n - 1)) && n > 2 && same(p.a, p.l) && same(p.a, p.r) && same(prev.a, prev.r) && same(next.a, next.l)
                    && (u1 = unit(p.a, prev.a)) && (u2 = unit(p.a, next.a))) {
                    // turn = direction change at the corner (π − the angle between the segments).
                    turn = Math.PI - Math.acos(Math.max(-1, Math.min(1, u1[0] * u2[0] + u1[1] * u2[1])));
                    if (turn >= minTurn && turn < Math.PI - 1e-6) {
                        t = Math.min(rad * Math.tan(turn / 2), u1[2] / 2, u2[2] / 2);
                        h = 4 / 3 * Math.tan(turn / 4) * (t / Math.tan(turn / 2));
                        var t1 = at(p.a, u1, t), t2 = at(p.a, u2, t);
                        out.push({ a: t1, l: t1, r: at(t1, u1, -h), t: PointType.CORNER });
                        out.push({ a: t2, l: at(t2, u2, -h), r: t2, t: PointType.CORNER });
                        made++;
                        continue;
                    }
                }
                out.push(p);
            }
            if (!made) continue;
            var anchors = [];
            for (k = 0; k < out.length; k++) anchors.push(out[k].a);
            path.setEntirePath(anchors);
            path.closed = closed;
            pts = path.pathPoints;
            for (k = 0; k < out.length; k++) {
                pts[k].leftDirection = out[k].l;
                pts[k].rightDirection = out[k].r;
                pts[k].pointType = out[k].t;
            }
            total += made;
        }
        return { corners: total };
    });
};

// Closes every selected open path whose first and last anchors lie within tolMm of each other;
// the last anchor merges into the first. {joined}
MUHA.connectEnds = function (tolMm) {
    return MUHA.run(function () {
        var ps = MUHA.pathsIn(MUHA.needSelection()), tol = MUHA.toPt(MUHA.num(tolMm)), n = 0, i, pts, a, b;
        for (i = 0; i < ps.length; i++) {
            pts = ps[i].pathPoints;
            if (ps[i].closed || pts.length < 3) continue;
            a = pts[0]; b = pts[pts.length - 1];
            if (Math.sqrt(Math.pow(a.anchor[0] - b.anchor[0], 2) + Math.pow(a.anchor[1] - b.anchor[1], 2)) > tol) continue;
            a.leftDirection = [a.anchor[0] + b.leftDirection[0] - b.anchor[0], a.anchor[1] + b.leftDirection[1] - b.anchor[1]];
            b.remove();
            ps[i].closed = true;
            n++;
        }
        return { joined: n };
    });
};
