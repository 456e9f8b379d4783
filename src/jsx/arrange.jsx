/*
 * arrange.jsx: the order, grouping and clean-up tools of the Araçlar tab: orderLeftToRight and
 * nearestCutOrder (stacking order), selectionBoxes / applyClusters (the C# side clusters touching
 * boxes and sends back a plan), selectSame and sameToSymbol (objects alike in chosen traits), and
 * cleanInactive (invisible and empty objects of the whole document).
 */

// Restacks the selected objects by their left edge: the rightmost ends frontmost. {count}
MUHA.orderLeftToRight = function () {
    return MUHA.run(function () {
        var sel = MUHA.needSelection(), i;
        for (i = 0; i < sel.length; i++) sel[i] = { it: sel[i], b: MUHA.bounds(sel[i]) };
        sel.sort(function (a, b) { return a.b.l - b.b.l; });
        for (i = 0; i < sel.length; i++) sel[i].it.zOrder(ZOrderMethod.BRINGTOFRONT);
        return { count: sel.length };
    });
};

// Cutting order by nearest neighbour (centre to centre) from the leftmost object; the stacking
// follows it, the first to cut at the back. {count}
MUHA.nearestCutOrder = function () {
    return MUHA.run(function () {
        var sel = MUHA.needSelection(), rest = [], i, b, cur, best, d, k;
        for (i = 0; i < sel.length; i++) { b = MUHA.bounds(sel[i]); rest.push({ it: sel[i], l: b.l, x: (b.l + b.r) / 2, y: (b.b + b.t) / 2 }); }
        for (i = 1, k = 0; i < rest.length; i++) if (rest[i].l < rest[k].l) k = i;
        while (rest.length) {
            cur = rest.splice(k, 1)[0];
            cur.it.zOrder(ZOrderMethod.BRINGTOFRONT);
            for (i = 0, best = -1; i < rest.length; i++) {
                d = Math.pow(rest[i].x - cur.x, 2) + Math.pow(rest[i].y - cur.y, 2);
                if (best < 0 || d < best) { best = d; k = i; }
            }
        }
        return { count: sel.length };
    });
};

// The visible bounds {l,b,r,t} (mm) of each selected object, in selection order. {boxes}
MUHA.selectionBoxes = function () {
    return MUHA.run(function () {
        var sel = MUHA.needSelection(), out = [], i, b;
        for (i = 0; i < sel.length; i++) { b = MUHA.bounds(sel[i]); out.push({ l: b.l, b: b.b, r: b.r, t: b.t }); }
        return { boxes: out };
    });
};

// Carries out a cluster plan [{items: [selection indices as in selectionBoxes], dx, dy (mm)}]:
// the items of each cluster with more than one item are grouped where its first item was (the
// selection runs front to back and the indices ascend, so the stacking is kept), and the cluster
// is moved by dx, dy. The clusters are left selected. {groups}
MUHA.applyClusters = function (planJson) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), plan = MUHA.parse(planJson) || [], made = 0, out = [], i, k, its, g;
        for (i = 0; i < plan.length; i++) {
            its = [];
            for (k = 0; k < plan[i].items.length; k++) {
                if (!sel[plan[i].items[k]]) MUHA.fail('Seçim değişmiş; işlemi yeniden başlatın.');
                its.push(sel[plan[i].items[k]]);
            }
            if (!its.length) continue;
            g = its[0];
            if (its.length > 1) {
                g = its[0].parent.groupItems.add();
                g.move(its[0], ElementPlacement.PLACEBEFORE);
                for (k = 0; k < its.length; k++) its[k].move(g, ElementPlacement.PLACEATEND);
                made++;
            }
            g.translate(MUHA.toPt(MUHA.num(plan[i].dx)), MUHA.toPt(MUHA.num(plan[i].dy)));
            out.push(g);
        }
        MUHA.select(doc, out);
        return { groups: made };
    });
};

// Colour of a paint side as comparable text ("" for none).
MUHA.colorKey = function (p, stroke) {
    var c, v, i;
    if (!p || !(stroke ? p.stroked : p.filled)) return '';
    c = stroke ? p.strokeColor : p.fillColor;
    switch (c.typename) {
        case 'SpotColor': return 'S' + c.spot.name + '@' + Math.round(c.tint);
        case 'GradientColor': return 'D' + c.gradient.name;
        case 'PatternColor': return 'P' + c.pattern.name;
        case 'NoColor': return '';
    }
    v = MUHA.colorValues(c, c.typename !== 'RGBColor') || [];
    for (i = 0; i < v.length; i++) v[i] = Math.round(v[i] * 10) / 10;
    return c.typename.charAt(0) + v.join(',');
};

// The traits selectSame compares, for one object: geometric size in mm, stroke width, stroke and
// fill colour, type, text, curve structure (anchors per path) and group structure.
MUHA.traits = function (it) {
    var b = MUHA.bounds(it, true), p = it.typename === 'PathItem' ? it : (it.typename === 'CompoundPathItem' && it.pathItems.length ? it.pathItems[0] : null);
    function shape(x) {
        var s = x.typename, k, kids;
        if (x.typename === 'PathItem') return s + x.pathPoints.length + (x.closed ? 'c' : 'o');
        if (x.typename === 'CompoundPathItem' || x.typename === 'GroupItem') {
            kids = x.typename === 'GroupItem' ? x.pageItems : x.pathItems;
            s += '(';
            for (k = 0; k < kids.length; k++) s += shape(kids[k]) + ',';
            return s + ')';
        }
        return s;
    }
    var sh = shape(it);
    return {
        width: b.r - b.l, height: b.t - b.b, outlineWidth: p && p.stroked ? p.strokeWidth : 0,
        outlineColor: MUHA.colorKey(p, true), fillColor: MUHA.colorKey(p, false), type: it.typename,
        text: it.typename === 'TextFrame' ? it.contents : '',
        curve: it.typename === 'PathItem' || it.typename === 'CompoundPathItem' ? sh : '',
        group: it.typename === 'GroupItem' ? sh : ''
    };
};

// True when traits a and b agree on every trait switched on in f (sizes within 0.1 mm, stroke
// width within 0.01 pt).
MUHA.alike = function (a, b, f) {
    var k;
    for (k in f) {
        if (!f.hasOwnProperty(k) || !f[k] || !a.hasOwnProperty(k)) continue;
        if (k === 'width' || k === 'height') { if (Math.abs(a[k] - b[k]) > 0.1) return false; }
        else if (k === 'outlineWidth') { if (Math.abs(a[k] - b[k]) > 0.01) return false; }
        else if (a[k] !== b[k]) return false;
    }
    return true;
};

// Objects of the document that selection tools may pick: top-level ones (deep: also those inside
// groups), never sub-paths of compound paths, locked or hidden ones.
MUHA.candidates = function (doc, deep) {
    var all = MUHA.list(doc.pageItems), out = [], i, t;
    for (i = 0; i < all.length; i++) {
        t = all[i].parent.typename;
        if (t === 'CompoundPathItem' || (!deep && t !== 'Layer')) continue;
        try { if (all[i].locked || all[i].hidden || all[i].layer.locked || !all[i].layer.visible) continue; } catch (e) { continue; }
        out.push(all[i]);
    }
    return out;
};

// Selects every object that matches one of the selected reference objects on all traits switched
// on in fingerprint ("{width:true,…}"); deep also searches inside groups. The references count
// among the selected. {selected, references}
MUHA.selectSame = function (fingerprint, deep) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), refs = MUHA.needSelection(doc), f = MUHA.parse(fingerprint) || {}, cand = MUHA.candidates(doc, !!deep), out = [], i, k, t;
        for (i = 0; i < refs.length; i++) refs[i] = MUHA.traits(refs[i]);
        for (i = 0; i < cand.length; i++) {
            t = MUHA.traits(cand[i]);
            for (k = 0; k < refs.length; k++) if (MUHA.alike(refs[k], t, f)) { out.push(cand[i]); break; }
        }
        MUHA.select(doc, out);
        return { selected: out.length, references: refs.length };
    });
};

// Makes one symbol of the selected object and puts an instance of it in place of every object of
// the document that is alike in all traits (the reference too). {instances}
MUHA.sameToSymbol = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), ref = MUHA.needSelection(doc)[0], all = { width: 1, height: 1, outlineWidth: 1, outlineColor: 1, fillColor: 1, type: 1, text: 1, curve: 1, group: 1 };
        var rt = MUHA.traits(ref), cand = MUHA.candidates(doc, false), same = [], out = [], i, sym, inst, a, b;
        for (i = 0; i < cand.length; i++) if (MUHA.alike(rt, MUHA.traits(cand[i]), all)) same.push(cand[i]);
        sym = doc.symbols.add(ref);
        for (i = 0; i < same.length; i++) {
            inst = same[i].parent.symbolItems.add(sym);
            inst.move(same[i], ElementPlacement.PLACEBEFORE);
            a = same[i].geometricBounds; b = inst.geometricBounds;
            inst.translate(a[0] - b[0], a[1] - b[1]);
            same[i].remove();
            out.push(inst);
        }
        MUHA.select(doc, out);
        return { instances: out.length };
    });
};

// Invisible and empty objects of the whole document: 0% opacity, empty groups, empty texts, paths
// with neither fill nor stroke (clipping paths, guides and compound sub-paths excepted). Counts
// them, and removes them when apply is true. The selection is kept. {found}
MUHA.cleanInactive = function (apply) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), all = MUHA.list(doc.pageItems), found = [], i, it, t;
        for (i = 0; i < all.length; i++) {
            it = all[i]; t = it.typename;
            if (it.parent.typename === 'CompoundPathItem' || (t === 'PathItem' && (it.clipping || it.guides))) continue;
            if (it.opacity <= 0 || (t === 'GroupItem' && it.pageItems.length === 0) ||
                (t === 'TextFrame' && it.contents.replace(/\s+/g, '') === '') ||
                (t === 'PathItem' && !it.filled && !it.stroked)) found.push(it);
        }
        if (apply) for (i = 0; i < found.length; i++) try { found[i].remove(); } catch (e) { } // one inside a removed group is gone already
        return { found: found.length };
    });
};
