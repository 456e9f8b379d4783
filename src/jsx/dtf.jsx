/*
 * dtf.jsx: the DTF film layout's side in Illustrator. Designs are marked with the MuhaNest tag
 * "dtf:<id>" (dtfTagSelection) and found again by it (dtfSelectByIds, dtfSelectById, dtfRegions,
 * dtfBuild). dtfRegions reads each design's outline (its CutContour when it has one) or box for the
 * layout engine; dtfBuild draws the engine's placements as copies in one group, with frames, corner
 * marks and CutContour borders, fits the artboard and deletes the originals. dtfSpotCheck sets
 * overprint on the White, Clear and Promoter spots and stacks them on top. drawFrameMm and
 * fitArtboard serve the older single-frame layout. Lengths are document mm (Y up), angles CCW.
 */

// The id of a "dtf:<id>" tag value, or null.
MUHA.dtfIdOf = function (value) {
    return value !== null && /^dtf:\d+$/.test(value) ? parseInt(value.substring(4), 10) : null;
};

// Map id -> the first item of doc tagged "dtf:<id>" (copies carry no tags).
MUHA.dtfMap = function (doc) {
    var map = {}, all = doc.pageItems, i, id;
    for (i = 0; i < all.length; i++) {
        if (all[i].tags.length === 0) continue;
        id = MUHA.dtfIdOf(MUHA.getTag(all[i]));
        if (id !== null && !map[id]) map[id] = all[i];
    }
    return map;
};

// The tagged designs for ids, in order; throws naming the first id that is gone.
MUHA.dtfFind = function (doc, ids) {
    var map = MUHA.dtfMap(doc), out = [], i;
    for (i = 0; i < ids.length; i++) {
        if (!map[ids[i]]) MUHA.fail('Tasarım #' + ids[i] + ' belgede artık yok.');
        out.push(map[ids[i]]);
    }
    return out;
};

// {l, b, r, t} mm of a design: its CutContour paths' geometric bounds, else its visible bounds.
MUHA.dtfBounds = function (item) {
    var cut = MUHA.cutPaths([item]);
    return cut.length ? MUHA.boundsOf(cut, true) : MUHA.bounds(item);
};

// Tags every selected object "dtf:<id>": one already tagged keeps its id, new ones get nextId on
// (past any id the document already uses). {items:[{id,name,widthMm,heightMm}], fresh}.
MUHA.dtfTagSelection = function (nextId) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), id = Math.max(1, Math.floor(MUHA.num(nextId, 1))), fresh = 0, items = [], map = MUHA.dtfMap(doc), k, i, n, b;
        for (k in map) if (map.hasOwnProperty(k) && +k >= id) id = +k + 1;
        for (i = 0; i < sel.length; i++) {
            n = MUHA.dtfIdOf(MUHA.getTag(sel[i]));
            if (n === null) { n = id++; fresh++; MUHA.setTag(sel[i], 'dtf:' + n); }
            b = MUHA.dtfBounds(sel[i]);
            items.push({ id: n, name: sel[i].name || '', widthMm: b.r - b.l, heightMm: b.t - b.b });
        }
        return { items: items, fresh: fresh };
    });
};

// Selects the designs of a JSON id list; {missing:[ids not in the document], selected}.
MUHA.dtfSelectByIds = function (idsJson) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), ids = MUHA.parse(idsJson) || [], map = MUHA.dtfMap(doc), missing = [], n = 0, i;
        doc.selection = null;
        for (i = 0; i < ids.length; i++) {
            if (!map[ids[i]]) { missing.push(ids[i]); continue; }
            try { map[ids[i]].selected = true; n++; } catch (e) { }
        }
        return { missing: missing, selected: n };
    });
};

// Selects one design and centres the view on it; {ok:false} when it is not in the document.
MUHA.dtfSelectById = function (id) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), it = MUHA.dtfMap(doc)[MUHA.num(id, -1)], b;
        if (!it) return { ok: false };
        doc.selection = null;
        it.selected = true;
        b = MUHA.bounds(it);
        try { doc.views[0].centerPoint = [MUHA.toPt((b.l + b.r) / 2), MUHA.toPt((b.b + b.t) / 2)]; } catch (e) { }
        return { ok: true };
    });
};

// Adds the outline of items to rec.rings / rec.open (flat mm lists): closed or filled paths as
// rings, stroked open paths as open lines, a clipped group as its clipping path. Text, images,
// symbols and the like have no outline here: then both lists are emptied (the box is used).
MUHA.dtfOutline = function (items, rec, tolMm) {
    var ok = true, i;
    function add(p) {
        if (p.guides || (!p.filled && !p.stroked && !p.clipping)) return;
        var pts = MUHA.pathPoints(p, tolMm);
        if (pts.length < 2) return;
        if (p.closed || p.filled || p.clipping) rec.rings.push(pts); else rec.open.push(pts);
    }
    function visit(it) {
        var t = it.typename, kids, k;
        if (t === 'PathItem') add(it);
        else if (t === 'CompoundPathItem') { kids = MUHA.list(it.pathItems); for (k = 0; k < kids.length; k++) add(kids[k]); }
        else if (t === 'GroupItem') {
            kids = MUHA.list(it.pageItems);
            if (it.clipped) {
                for (k = 0; k < kids.length; k++) {
                    if ((kids[k].typename === 'PathItem' && kids[k].clipping) ||
                        (kids[k].typename === 'CompoundPathItem' && kids[k].pathItems.length && kids[k].pathItems[0].clipping)) { visit(kids[k]); return; }
                }
            }
            for (k = 0; k < kids.length; k++) visit(kids[k]);
        } else ok = false;
    }
    for (i = 0; i < items.length; i++) visit(items[i]);
    if (!ok) { rec.rings = []; rec.open = []; }
    return ok;
};

// One record per id, in order: {rings, open, box:[x,y,w,h], usedCut}. "contour" reads the shape
// (the CutContour paths when the design has any), "box" only the box; tolMm flattens curves.
MUHA.dtfRegions = function (idsJson, mode, tolMm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), items = MUHA.dtfFind(doc, MUHA.parse(idsJson) || []), out = [], i, cut, b, rec;
        for (i = 0; i < items.length; i++) {
            cut = MUHA.cutPaths([items[i]]);
            b = cut.length ? MUHA.boundsOf(cut, true) : MUHA.bounds(items[i]);
            rec = { rings: [], open: [], box: [b.l, b.b, b.r - b.l, b.t - b.b], usedCut: cut.length > 0 };
            if (mode === 'contour') MUHA.dtfOutline(cut.length ? cut : [items[i]], rec, MUHA.num(tolMm, 0.5));
            out.push(rec);
        }
        return { items: out };
    });
};

// Rotates item (top level of its layer or group) by angle degrees CCW about (cx, cy) mm. The
// pivot is tracked with a tiny marker turned together with the item, so the result does not hang
// on which centre Illustrator turns about.
MUHA.dtfTurn = function (item, angle, cx, cy) {
    if (!(angle % 360)) return item;
    var holder = item.parent.groupItems.add(), mk, b;
    item.move(holder, ElementPlacement.PLACEATEND);
    mk = MUHA.rect(holder, cx - 0.05, cy - 0.05, 0.1, 0.1);
    holder.rotate(angle, true, true, true, true, Transformation.CENTER);
    b = mk.geometricBounds;
    item.move(holder, ElementPlacement.PLACEBEFORE);
    holder.remove();
    item.translate(MUHA.toPt(cx) - (b[0] + b[2]) / 2, MUHA.toPt(cy) - (b[1] + b[3]) / 2);
    return item;
};

// Draws a layout (DtfRunner's record): a group `name` holding a copy (or a symbol instance with
// useSymbols) of design items[p.item] per placement, turned by angle about (cx, cy) and moved by
// (dx, dy); frames "DTF Çerçeve" (with four overprinted "DTF Köşe İşareti" marks when marks),
// borders "DTF CutContour". The artboard becomes filmMm × pageHeightMm from (ox, oy); the
// originals are deleted.
MUHA.dtfBuild = function (recordJson) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), rec = MUHA.parse(recordJson), src = MUHA.dtfFind(doc, rec.items || []), pl = rec.placements || [];
        if (src.length === 0) MUHA.fail('Dizilecek tasarım yok.');
        var layer = src[0].layer, g = layer.groupItems.add(), protos = {}, syms = {}, i, p, key, proto, s, sb, pb, copy, f, b, path;
        g.name = rec.name || 'DTF Dizim';
        for (i = 0; i < pl.length; i++) {
            p = pl[i];
            key = p.item + '|' + p.angle;
            proto = protos[key];
            if (!proto) {
                if (rec.useSymbols) {
                    if (!syms[p.item]) syms[p.item] = doc.symbols.add(src[p.item]);
                    proto = layer.symbolItems.add(syms[p.item]);
                    sb = src[p.item].visibleBounds; pb = proto.visibleBounds;
                    proto.translate(sb[0] - pb[0], sb[1] - pb[1]);
                } else proto = MUHA.duplicate(src[p.item], layer);
                protos[key] = MUHA.dtfTurn(proto, MUHA.num(p.angle, 0), MUHA.num(p.cx, 0), MUHA.num(p.cy, 0));
                proto = protos[key];
            }
            copy = proto.duplicate(g, ElementPlacement.PLACEATEND);
            copy.translate(MUHA.toPt(MUHA.num(p.dx, 0)), MUHA.toPt(MUHA.num(p.dy, 0)));
        }
        for (key in protos) if (protos.hasOwnProperty(key)) protos[key].remove();
        var frames = rec.frames || [], borders = rec.borders || [], black = MUHA.cmyk(0, 0, 0, 100), m = 5, c, corners;
        for (i = 0; i < frames.length; i++) {
            f = frames[i];
            path = MUHA.rect(g, f.x, f.y, f.w, f.h);
            path.name = 'DTF Çerçeve'; path.filled = false; path.stroked = true; path.strokeColor = black; path.strokeWidth = 0.5;
            if (!rec.marks) continue;
            // Square marks just inside each corner, in the 10 mm edge margin.
            corners = [[f.x + 2.5, f.y + 2.5], [f.x + f.w - 2.5 - m, f.y + 2.5], [f.x + 2.5, f.y + f.h - 2.5 - m], [f.x + f.w - 2.5 - m, f.y + f.h - 2.5 - m]];
            for (c = 0; c < 4; c++) {
                path = MUHA.rect(g, corners[c][0], corners[c][1], m, m);
                path.name = 'DTF Köşe İşareti'; path.stroked = false; path.filled = true; path.fillColor = black; path.fillOverprint = true;
            }
        }
        for (i = 0; i < borders.length; i++) {
            b = borders[i];
            path = MUHA.makeCut(MUHA.rect(g, b.l, b.b, b.r - b.l, b.t - b.b), doc);
            path.name = 'DTF CutContour';
        }
        var ab = doc.artboards[doc.artboards.getActiveArtboardIndex()], ox = MUHA.num(rec.ox, 0), oy = MUHA.num(rec.oy, 0);
        ab.artboardRect = [MUHA.toPt(ox), MUHA.toPt(oy + MUHA.num(rec.pageHeightMm, 0)), MUHA.toPt(ox + MUHA.num(rec.filmMm, 0)), MUHA.toPt(oy)];
        for (i = 0; i < src.length; i++) src[i].remove();
        return { placed: pl.length, frames: frames.length, borders: borders.length };
    });
};

// Document-wide: every path filled or stroked with the spot White, Clear or Promoter is counted,
// gets fill / stroke overprint, and is brought to the front of its layer or group, White first,
// then Clear, then Promoter (so Promoter ends on top). A compound path is one object, read and set
// through its first sub-path (its paint is shared). {White, Clear, Promoter, FillOverprints,
// OutlineOverprints}.
MUHA.dtfSpotCheck = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), all = MUHA.list(doc.pathItems), cps = doc.compoundPathItems, paths = [], names = ['White', 'Clear', 'Promoter'], found = { White: [], Clear: [], Promoter: [] };
        var r = { White: 0, Clear: 0, Promoter: 0, FillOverprints: 0, OutlineOverprints: 0 }, i, k, p, fill, stroke;
        for (i = 0; i < all.length; i++) if (all[i].parent.typename !== 'CompoundPathItem') paths.push(all[i]);
        for (i = 0; i < cps.length; i++) if (cps[i].pathItems.length) paths.push(cps[i].pathItems[0]);
        function spot(col) {
            var n, j;
            try { if (col.typename !== 'SpotColor') return null; n = col.spot.name.toLowerCase(); } catch (e) { return null; }
            for (j = 0; j < names.length; j++) if (names[j].toLowerCase() === n) return names[j];
            return null;
        }
        for (i = 0; i < paths.length; i++) {
            p = paths[i];
            fill = p.filled ? spot(p.fillColor) : null;
            stroke = p.stroked ? spot(p.strokeColor) : null;
            if (!fill && !stroke) continue;
            try {
                if (fill) { p.fillOverprint = true; r.FillOverprints++; }
                if (stroke) { p.strokeOverprint = true; r.OutlineOverprints++; }
            } catch (e1) { }
            k = fill === 'Promoter' || stroke === 'Promoter' ? 'Promoter' : fill === 'Clear' || stroke === 'Clear' ? 'Clear' : 'White';
            r[k]++;
            found[k].push(p);
        }
        for (k = 0; k < names.length; k++)
            for (i = found[names[k]].length - 1; i >= 0; i--) {
                p = found[names[k]][i];
                try { (p.parent.typename === 'CompoundPathItem' ? p.parent : p).zOrder(ZOrderMethod.BRINGTOFRONT); } catch (e2) { }
            }
        return r;
    });
};

// A rectangle named name (the film outline), outside any layout group, in the active layer.
MUHA.drawFrameMm = function (xMm, yMm, wMm, hMm, name) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), path = MUHA.rect(doc.activeLayer, MUHA.num(xMm, 0), MUHA.num(yMm, 0), MUHA.num(wMm, 0), MUHA.num(hMm, 0));
        path.name = name || 'DTF Folyo';
        path.filled = false; path.stroked = true; path.strokeColor = MUHA.cmyk(0, 0, 0, 100); path.strokeWidth = 0.5;
        return { widthMm: MUHA.num(wMm, 0), heightMm: MUHA.num(hMm, 0) };
    });
};

// Resizes the active artboard to wMm × hMm, keeping its left/bottom corner.
MUHA.fitArtboard = function (wMm, hMm) {
    return MUHA.run(function () {
        var a = MUHA.artboard(MUHA.doc()), doc = MUHA.doc();
        doc.artboards[a.index].artboardRect = [MUHA.toPt(a.l), MUHA.toPt(a.b + MUHA.num(hMm, 0)), MUHA.toPt(a.l + MUHA.num(wMm, 0)), MUHA.toPt(a.b)];
        return { widthMm: MUHA.num(wMm, 0), heightMm: MUHA.num(hMm, 0) };
    });
};
