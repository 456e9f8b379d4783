/*
 * label.jsx: Etiket Çoğalt (label duplication) in the MUHA library. labelSource measures the
 * selected design by its CutContour line, selectionComplexity counts its leaf objects,
 * rotateSelection turns it, and labelLayout (LabelRunner) and labelLayout2 (the form) copy it
 * onto boards ("tahta") of columns × rows labels that repeat sheetsX × sheetsY times, in a group
 * named "Etiket Çoğalt". Lengths are mm in document coordinates (Y up).
 */

// The selected designs: each top-level item holding a CutContour path starts one, unless its cut
// box lies inside or overlaps an earlier design's cut box (an inner window cut): it then joins that
// design, whose cut box grows to hold it. Every other item joins the first design whose cut box it
// overlaps (else the first design). With no cut line the whole selection is one design. Each is
// {items (selection order), cut: {l,b,r,t} or null}.
MUHA.labelDesigns = function (sel) {
    var ds = [], owner = [], i, k, c, b, x;
    for (i = 0; i < sel.length; i++) {
        c = MUHA.cutPaths([sel[i]]);
        owner[i] = -1;
        if (!c.length) continue;
        b = MUHA.boundsOf(c, true);
        for (k = 0; k < ds.length; k++) {
            x = ds[k].cut;
            if (b.l < x.r && b.r > x.l && b.b < x.t && b.t > x.b) break;
        }
        owner[i] = k;
        if (k === ds.length) { ds.push({ items: [], cut: b }); continue; }
        x.l = Math.min(x.l, b.l); x.b = Math.min(x.b, b.b); x.r = Math.max(x.r, b.r); x.t = Math.max(x.t, b.t);
    }
    if (!ds.length) return [{ items: sel, cut: null }];
    for (i = 0; i < sel.length; i++) {
        if (owner[i] < 0) {
            b = MUHA.bounds(sel[i], true);
            owner[i] = 0;
            for (k = 0; k < ds.length; k++) {
                x = ds[k].cut;
                if (b.l < x.r && b.r > x.l && b.b < x.t && b.t > x.b) { owner[i] = k; break; }
            }
        }
        ds[owner[i]].items.push(sel[i]);
    }
    return ds;
};

// A copy of the items in a new group at the end of container, turned by angle (degrees, CCW) and
// moved so that its reference box (the CutContour bounds, else its bounds) has its top-left corner
// at (l, t). With clearNames the copied items lose their names, so a lookup by name still finds
// the original.
MUHA.labelCopy = function (items, container, angle, l, t, clearNames) {
    var g = container.groupItems.add(), i, d, cuts, ref;
    for (i = 0; i < items.length; i++) {
        d = MUHA.duplicate(items[i], g, ElementPlacement.PLACEATEND);
        if (clearNames) d.name = '';
    }
    if (angle) g.rotate(angle);
    cuts = MUHA.cutPaths([g]);
    ref = MUHA.boundsOf(cuts.length ? cuts : [g], true);
    g.translate(MUHA.toPt(l - ref.l), MUHA.toPt(t - ref.t));
    return g;
};

// Point text of size pt in container with its top-left corner at (l, t).
MUHA.labelText = function (container, contents, size, l, t) {
    var tf = container.textFrames.add();
    tf.contents = contents;
    tf.textRange.characterAttributes.size = size;
    tf.left = MUHA.toPt(l);
    tf.top = MUHA.toPt(t);
    return tf;
};

// Whole counts of a layout plan; refuses zero or negative ones.
MUHA.labelCounts = function (p) {
    var n = [p.columns, p.rows, p.sheetsX, p.sheetsY], i;
    for (i = 0; i < 4; i++) {
        n[i] = Math.floor(MUHA.num(n[i]));
        if (n[i] < 1) MUHA.fail('Etiket ve tabaka adetleri en az 1 olmalıdır.');
    }
    if (!(MUHA.num(p.stepX) > 0 && MUHA.num(p.stepY) > 0)) MUHA.fail('Kopyalama adımları sıfırdan büyük olmalıdır.');
    return n;
};

// Size of the selected design from its CutContour line (geometric bounds); with several designs
// the largest width and height. count = number of designs.
MUHA.labelSource = function () {
    return MUHA.run(function () {
        var ds = MUHA.labelDesigns(MUHA.needSelection()), w = 0, h = 0, i;
        if (!ds[0].cut) MUHA.fail('Seçimde CutContour kesim çizgisi yok; etiket ölçüsü CutContour çizgisinden alınır.');
        for (i = 0; i < ds.length; i++) {
            w = Math.max(w, ds[i].cut.r - ds[i].cut.l);
            h = Math.max(h, ds[i].cut.t - ds[i].cut.b);
        }
        return { widthMm: MUHA.round(w), heightMm: MUHA.round(h), count: ds.length };
    });
};

// Number of leaf objects in the selection, groups opened (a compound path counts once).
MUHA.selectionComplexity = function () {
    return MUHA.run(function () {
        function count(items) {
            var n = 0, i;
            for (i = 0; i < items.length; i++) n += items[i].typename === 'GroupItem' ? count(MUHA.list(items[i].pageItems)) : 1;
            return n;
        }
        return { leaves: count(MUHA.selection()) };
    });
};

// Turns the selection as one block by degrees (CCW) about the centre of its bounds.
MUHA.rotateSelection = function (degrees) {
    return MUHA.run(function () {
        var sel = MUHA.needSelection(), deg = MUHA.num(degrees), a = deg * Math.PI / 180,
            u = MUHA.boundsOf(sel, true), cx = (u.l + u.r) / 2, cy = (u.b + u.t) / 2, i, b, x, y;
        for (i = 0; i < sel.length; i++) {
            b = MUHA.bounds(sel[i], true);
            x = (b.l + b.r) / 2 - cx;
            y = (b.b + b.t) / 2 - cy;
            sel[i].rotate(deg, true, true, true, true, Transformation.CENTER);
            sel[i].translate(MUHA.toPt(x * Math.cos(a) - y * Math.sin(a) - x), MUHA.toPt(x * Math.sin(a) + y * Math.cos(a) - y));
        }
        return { rotated: sel.length };
    });
};

// For LabelRunner.Layout: copies the selection, the original staying in place, to the right of
// it. Every label copy is a direct child group of the layout group; frames gives each board a
// "Tabaka" CutContour frame (sheetW × sheetH), and info one text line under the boards.
MUHA.labelLayout = function (planJson) {
    return MUHA.run(function () {
        var p = MUHA.parse(planJson), doc = MUHA.doc(), sel = MUHA.needSelection(doc), n = MUHA.labelCounts(p),
            sx = MUHA.num(p.stepX), sy = MUHA.num(p.stepY), bx = MUHA.num(p.boardX), by = MUHA.num(p.boardY),
            sw = MUHA.num(p.sheetW, bx), sh = MUHA.num(p.sheetH, by), m = MUHA.num(p.margin),
            u = MUHA.boundsOf(sel, false), l = u.r + 10, t = u.t, copies = 0,
            g = sel[0].layer.groupItems.add(), proto, i, j, x, y;
        g.name = p.name || 'Etiket Çoğalt';
        proto = MUHA.labelCopy(sel, g, p.rotate ? 90 : 0, l + m, t - m, true);
        for (y = 0; y < n[3]; y++) for (x = 0; x < n[2]; x++) {
            if (p.frames) MUHA.makeCut(MUHA.rect(g, l + x * bx, t - y * by - sh, sw, sh), doc).name = 'Tabaka';
            for (j = 0; j < n[1]; j++) for (i = 0; i < n[0]; i++) {
                if (copies++ === 0) continue;
                proto.duplicate(g, ElementPlacement.PLACEATEND).translate(MUHA.toPt(x * bx + i * sx), -MUHA.toPt(y * by + j * sy));
            }
        }
        if (p.info) MUHA.labelText(g, String(p.info), 5, l, t - (n[3] - 1) * by - sh - 2);
        return { copies: copies };
    });
};

// For the form: the selected originals are replaced by the layout. Each board is a child group
// with a "Tabaka" frame (0.4 mm black), its labels and, with addInfo, the info text (5 pt) in a
// CutContour "Bilgi kutusu"; the other boards are copies of the first. Several designs take the
// cells in turn, or with separate each gets its own layout, appended to the right
// (appendHorizontal) or below. asSymbol places symbol instances. The page is fitted to the layouts
// with 10 mm around them and named "dd.MM.yyyy - Baski - <total>".
MUHA.labelLayout2 = function (layoutJson) {
    return MUHA.run(function () {
        var p = MUHA.parse(layoutJson), doc = MUHA.doc(), sel = MUHA.needSelection(doc), n = MUHA.labelCounts(p),
            ds = MUHA.labelDesigns(sel), runs = [], made = [], copies = 0, u = MUHA.boundsOf(sel, false),
            l = u.l, t = u.t, total = Math.round(MUHA.num(p.total)), now = new Date(), text = '', i, g, b, ab, name;
        function two(v) { return (v < 10 ? '0' : '') + v; }
        if (p.addInfo) text = (p.info ? p.info + ' - ' : '') + p.widthText + 'x' + p.heightText + ' mm. ' + total + ' Adet' + (p.productLabel ? '_' + p.productLabel : '');
        if (p.separate) for (i = 0; i < ds.length; i++) runs.push([ds[i]]);
        else if (ds.length > n[0] * n[1]) MUHA.fail('Tasarım sayısı (' + ds.length + ') bir tahtadaki etiket sayısından (' + n[0] * n[1] + ') fazla; sütun ya da satır sayısını artırın veya "Hepsini Dizilime Başla" ile her tasarımı ayrı dizin.');
        else runs.push(ds);
        for (i = 0; i < runs.length; i++) {
            g = sel[0].layer.groupItems.add();
            g.name = 'Etiket Çoğalt';
            copies += MUHA.labelBoards(doc, g, runs[i], p, n, l, t, text);
            made.push(g);
            b = MUHA.bounds(g, false);
            if (p.appendHorizontal) l = b.r + 10; else t = b.b - 10;
        }
        for (i = 0; i < sel.length; i++) sel[i].remove();
        b = MUHA.boundsOf(made, false);
        ab = doc.artboards[doc.artboards.getActiveArtboardIndex()];
        ab.artboardRect = [MUHA.toPt(b.l - 10), MUHA.toPt(b.t + 10), MUHA.toPt(b.r + 10), MUHA.toPt(b.b - 10)];
        name = two(now.getDate()) + '.' + two(now.getMonth() + 1) + '.' + now.getFullYear() + ' - Baski - ' + total;
        ab.name = name;
        MUHA.select(doc, made);
        return { copies: copies, pageName: name };
    });
};

// The boards of one labelLayout2 layout in group g with the top-left corner of the first at (l, t); design k
// fills cell k and its copies every ds.length-th cell after it. Returns the number of labels.
MUHA.labelBoards = function (doc, g, ds, p, n, l, t, text) {
    var sx = MUHA.num(p.stepX), sy = MUHA.num(p.stepY), bw = MUHA.num(p.boardX), bh = MUHA.num(p.boardY),
        cx = MUHA.num(p.boardCopyX) || bw, cy = MUHA.num(p.boardCopyY) || bh, m = MUHA.num(p.margin),
        b0 = g.groupItems.add(), protos = [], f, tf, tb, k, q, i, j, x, y, mid;
    f = MUHA.rect(b0, l, t - bh, bw, bh);
    f.name = 'Tabaka';
    f.filled = false;
    f.stroked = true;
    f.strokeColor = MUHA.cmyk(0, 0, 0, 100);
    f.strokeWidth = MUHA.toPt(0.4);
    for (q = 0; q < n[0] * n[1]; q++) {
        i = q % n[0]; j = Math.floor(q / n[0]); k = q % ds.length;
        if (q < ds.length) {
            protos.push(MUHA.labelCopy(ds[q].items, b0, 0, l + m + i * sx, t - m - j * sy));
            if (p.asSymbol) protos[q] = MUHA.labelSymbol(doc, protos[q], b0);
        } else {
            protos[k].duplicate(b0, ElementPlacement.PLACEATEND).translate(MUHA.toPt((i - k % n[0]) * sx), -MUHA.toPt((j - Math.floor(k / n[0])) * sy));
        }
    }
    if (text) {
        // centred in the band between the last label row and the bottom of the frame
        mid = (t - bh + t - m - (n[1] - 1) * sy - MUHA.num(p.height)) / 2;
        tf = MUHA.labelText(b0, text, 5, l + m, t);
        tb = MUHA.bounds(tf, true);
        tf.translate(0, MUHA.toPt(mid - (tb.t + tb.b) / 2));
        tb = MUHA.bounds(tf, true);
        MUHA.makeCut(MUHA.rect(b0, tb.l - 0.5, tb.b - 0.5, tb.r - tb.l + 1, tb.t - tb.b + 1), doc).name = 'Bilgi kutusu';
    }
    for (y = 0; y < n[3]; y++) for (x = 0; x < n[2]; x++)
        if (x || y) b0.duplicate(g, ElementPlacement.PLACEATEND).translate(MUHA.toPt(x * cx), -MUHA.toPt(y * cy));
    return n[0] * n[1] * n[2] * n[3];
};

// Replaces the copy by an instance of a new symbol made from it, at the same place in container.
MUHA.labelSymbol = function (doc, copy, container) {
    var sym = doc.symbols.add(copy), inst = doc.symbolItems.add(sym), a = copy.geometricBounds, b;
    inst.move(container, ElementPlacement.PLACEATEND);
    b = inst.geometricBounds;
    inst.translate(a[0] - b[0], a[1] - b[1]);
    copy.remove();
    return inst;
};
