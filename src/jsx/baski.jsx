/*
 * baski.jsx: Baskı Birleştir (print merge) in the MUHA library. Every artboard of every open
 * document is one design: baskiSources lists them with their size (the CutContour bounds when the
 * artboard holds a cut line, else the artwork's visible bounds), and baskiBuild copies them into a
 * new document, one artboard per planned page, each copy centred on its cell. Source documents stay
 * unchanged. Lengths are mm; a cell's x, y is its left and bottom edge from the page's bottom-left
 * corner (Y up), as BaskiNestEngine gives them.
 */

// The open documents in a fixed order (by path, else name), so that "doc" indices do not change
// when another document is brought to the front.
MUHA.baskiDocs = function () {
    var d = MUHA.list(app.documents), i;
    function key(x) { try { return String(x.fullName.fsName); } catch (e) { return String(x.name); } }
    for (i = 0; i < d.length; i++) d[i] = { k: key(d[i]), doc: d[i] };
    d.sort(function (a, b) { return a.k < b.k ? -1 : a.k > b.k ? 1 : 0; });
    for (i = 0; i < d.length; i++) d[i] = d[i].doc;
    return d;
};

// The visible top-level items of doc whose centre lies on artboard index (top of the stack first).
MUHA.baskiItems = function (doc, index) {
    var ab = MUHA.artboard(doc, index), out = [], i;
    function take(layer) {
        var items, i, it, b, x, y;
        if (!layer.visible) return;
        items = MUHA.list(layer.pageItems);
        for (i = 0; i < items.length; i++) {
            it = items[i];
            if (it.hidden || (it.typename === 'PathItem' && it.guides)) continue;
            b = MUHA.bounds(it);
            x = (b.l + b.r) / 2; y = (b.b + b.t) / 2;
            if (x >= ab.l && x <= ab.r && y >= ab.b && y <= ab.t) out.push(it);
        }
        for (i = 0; i < layer.layers.length; i++) take(layer.layers[i]);
    }
    for (i = 0; i < doc.layers.length; i++) take(doc.layers[i]);
    return out;
};

// The reference box {l,b,r,t} of a design's items: the CutContour paths' geometric bounds, else
// the items' visible bounds.
MUHA.baskiBox = function (items) {
    var cuts = MUHA.cutPaths(items);
    return cuts.length ? MUHA.boundsOf(cuts, true) : MUHA.boundsOf(items);
};

// {sources: [{doc, ab, label, widthMm, heightMm}]}: one entry per artboard that holds artwork.
// label is the document name, with the artboard name when the document has several.
MUHA.baskiSources = function () {
    return MUHA.run(function () {
        var docs = MUHA.baskiDocs(), out = [], i, j, d, items, b;
        for (i = 0; i < docs.length; i++) {
            d = docs[i];
            for (j = 0; j < d.artboards.length; j++) {
                items = MUHA.baskiItems(d, j);
                if (!items.length) continue;
                b = MUHA.baskiBox(items);
                out.push({ doc: i, ab: j, label: d.artboards.length > 1 ? d.name + ' / ' + d.artboards[j].name : d.name,
                    widthMm: MUHA.round(b.r - b.l), heightMm: MUHA.round(b.t - b.b) });
            }
        }
        return { sources: out };
    });
};

// Builds the plan {pages: [{w, h, placements: [{doc, ab, x, y, w, h, rotated, label}]}]} in a new
// document: pages side by side 20 mm apart, and one top-level group per copy on the first layer,
// named by its label and turned 90° when rotated. Returns {placed, pages, document}.
MUHA.baskiBuild = function (planJson) {
    return MUHA.run(function () {
        var p = MUHA.parse(planJson), pages = (p && p.pages) || [], docs = MUHA.baskiDocs(), templates = {}, list = [],
            doc, layer, i, j, k, items, pg, pl, rect, left, top, w, h, pageL, pageB, key, src, tpl, g, ref, placed = 0;
        if (!pages.length) MUHA.fail('Birleştirilecek sayfa yok.');
        doc = app.documents.add(DocumentColorSpace.CMYK, MUHA.toPt(MUHA.num(pages[0].w, 1)), MUHA.toPt(MUHA.num(pages[0].h, 1)));
        layer = doc.layers[0];
        rect = doc.artboards[0].artboardRect;
        left = rect[0]; top = rect[1];
        for (i = 0; i < pages.length; i++) {
            pg = pages[i];
            w = MUHA.toPt(MUHA.num(pg.w, 1)); h = MUHA.toPt(MUHA.num(pg.h, 1));
            if (i > 0) doc.artboards.add([left, top, left + w, top - h]);
            pageL = MUHA.toMm(left); pageB = MUHA.toMm(top - h);
            for (j = 0; j < (pg.placements || []).length; j++) {
                pl = pg.placements[j];
                key = pl.doc + ':' + pl.ab;
                tpl = templates[key];
                if (!tpl) {
                    src = docs[pl.doc];
                    if (!src || pl.ab < 0 || pl.ab >= src.artboards.length) MUHA.fail('Kaynak tasarım bulunamadı: ' + pl.label);
                    tpl = layer.groupItems.add();
                    items = MUHA.baskiItems(src, pl.ab);
                    for (k = 0; k < items.length; k++) MUHA.duplicate(items[k], tpl, ElementPlacement.PLACEATEND);
                    templates[key] = tpl; list.push(tpl);
                }
                g = MUHA.duplicate(tpl, layer, ElementPlacement.PLACEATEND);
                g.name = String(pl.label || '');
                if (pl.rotated) g.rotate(90);
                ref = MUHA.baskiBox([g]);
                g.translate(MUHA.toPt(pageL + MUHA.num(pl.x) + MUHA.num(pl.w) / 2 - (ref.l + ref.r) / 2),
                    MUHA.toPt(pageB + MUHA.num(pl.y) + MUHA.num(pl.h) / 2 - (ref.b + ref.t) / 2));
                placed++;
            }
            left += w + MUHA.toPt(20);
        }
        for (i = 0; i < list.length; i++) list[i].remove();
        doc.artboards.setActiveArtboardIndex(0);
        return { placed: placed, pages: pages.length, document: doc.name };
    });
};
