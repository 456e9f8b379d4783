/*
 * serial.jsx: Seri Etiket (serial labels). serialTemplate tags the selected label design
 * (MuhaNest = serial:template) and reports its placeholders; serialPages adds the page artboards
 * to the right of the existing ones; serialPlace copies the template once per value into a group
 * "<prefix> <value>" at the label's top-left and fills its texts: @ the value, # the barcode text
 * in the barcode font, {n} the n-th column, and a '$' text becomes the value's QR code in that
 * text's box. Without a template a label is the QR code alone. Lengths are document mm (Y up).
 */

MUHA.SERIAL_TAG = 'serial:template';

// Text frames among items and inside their groups.
MUHA.serialTexts = function (items) {
    var out = [];
    MUHA.walk(items, function (it) { if (it.typename === 'TextFrame') out.push(it); });
    return out;
};

// Registers the selection as the template; {widthMm, heightMm, items, placeholders, qr}.
MUHA.serialTemplate = function () {
    return MUHA.run(function () {
        var doc = MUHA.doc(), sel = MUHA.needSelection(doc), old = MUHA.tagged(doc, MUHA.SERIAL_TAG), texts, ph = 0, qr = 0, i, b;
        for (i = 0; i < old.length; i++) MUHA.clearTag(old[i]);
        for (i = 0; i < sel.length; i++) MUHA.setTag(sel[i], MUHA.SERIAL_TAG);
        texts = MUHA.serialTexts(sel);
        for (i = 0; i < texts.length; i++) {
            if (/[@#$]|\{\d+\}/.test(texts[i].contents)) ph++;
            if (texts[i].contents.indexOf('$') >= 0) qr++;
        }
        b = MUHA.boundsOf(sel, true);
        return { widthMm: b.r - b.l, heightMm: b.t - b.b, items: sel.length, placeholders: ph, qr: qr };
    });
};

// Forgets the template (removes its tags); {cleared}.
MUHA.serialClearTemplate = function () {
    return MUHA.run(function () {
        var old = MUHA.tagged(MUHA.doc(), MUHA.SERIAL_TAG), i;
        for (i = 0; i < old.length; i++) MUHA.clearTag(old[i]);
        return { cleared: old.length };
    });
};

// Adds count artboards of w × h mm named "Seri 1…", gapMm apart, to the right of the existing
// ones (rows of at most 2.5 m, later rows below); {pages: [{left, top}]} in document mm. Fails
// before adding any when the old and new artboards together pass Illustrator's canvas (16383 pt,
// about 5779 mm, each way).
MUHA.serialPages = function (count, w, h, gapMm) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), n = Math.floor(MUHA.num(count)), gap = MUHA.num(gapMm), pages = [], right = null, top = null, left = null, bottom = null, i, a, perRow, l, t, ew, eh, canvas = MUHA.toMm(16383);
        w = MUHA.num(w); h = MUHA.num(h);
        if (w <= 0 || h <= 0) MUHA.fail('Sayfa ölçüsü geçersiz.');
        if (doc.artboards.length + n > 1000) MUHA.fail('Illustrator bir belgede en çok 1000 artboard açar; ' + n + ' yeni sayfa sığmıyor.');
        for (i = 0; i < doc.artboards.length; i++) {
            a = MUHA.artboard(doc, i);
            if (right === null || a.r > right) right = a.r;
            if (top === null || a.t > top) top = a.t;
            if (left === null || a.l < left) left = a.l;
            if (bottom === null || a.b < bottom) bottom = a.b;
        }
        perRow = Math.max(1, Math.floor((2500 + gap) / (w + gap)));
        ew = right + gap + Math.min(n, perRow) * (w + gap) - gap - left;
        eh = top - Math.min(bottom, top - Math.ceil(n / perRow) * (h + gap) + gap);
        if (ew > canvas || eh > canvas) MUHA.fail('Sayfalar Illustrator tuvaline (en çok ' + Math.floor(canvas) + ' × ' + Math.floor(canvas) + ' mm) sığmıyor: ' + Math.ceil(ew) + ' × ' + Math.ceil(eh) + ' mm gerekiyor. Adedi azaltın ya da işi birkaç belgeye bölün.');
        for (i = 0; i < n; i++) {
            l = right + gap + (i % perRow) * (w + gap);
            t = top - Math.floor(i / perRow) * (h + gap);
            doc.artboards.add([MUHA.toPt(l), MUHA.toPt(t), MUHA.toPt(l + w), MUHA.toPt(t - h)]).name = 'Seri ' + (i + 1);
            pages.push({ left: l, top: t });
        }
        return { pages: pages };
    });
};

// Text s with its placeholders filled from item it: @ value, # encoded, {n} cols[n-1] (kept
// when there is no such column). {text, marks: [[start, length]] of the encoded parts}.
MUHA.serialFill = function (s, it) {
    var out = '', marks = [], i = 0, c, m, k, enc = String(it.encoded);
    while (i < s.length) {
        c = s.charAt(i);
        m = c === '{' ? /^\{(\d+)\}/.exec(s.substring(i)) : null;
        if (c === '@') { out += it.value; i++; }
        else if (c === '#') { marks.push([out.length, enc.length]); out += enc; i++; }
        else if (m) { k = parseInt(m[1], 10) - 1; out += it.cols && k >= 0 && k < it.cols.length ? it.cols[k] : m[0]; i += m[0].length; }
        else { out += c; i++; }
    }
    return { text: out, marks: marks };
};

// The installed font of family name (tried first by its PostScript name), or null.
MUHA.findFont = function (family) {
    var f = app.textFonts, i;
    try { return f.getByName(family.replace(/ /g, '') + '-Regular'); } catch (e) { }
    for (i = 0; i < f.length; i++) if (f[i].family === family) return f[i];
    return null;
};

// Places the labels of itemsJson ([{x, y, value, encoded, font, cols, qr}], x/y the label's
// top-left in mm); QR codes get quiet modules of margin, qrSideMm is the side of a template-less
// label. {made, missingFont: the barcode font Illustrator lacks, or null}.
MUHA.serialPlace = function (itemsJson, quiet, qrSideMm, prefix) {
    return MUHA.run(function () {
        var doc = MUHA.doc(), items = MUHA.parse(itemsJson) || [], tpl = MUHA.tagged(doc, MUHA.SERIAL_TAG), layer = doc.activeLayer;
        var q = Math.max(0, Math.floor(MUHA.num(quiet))), side = MUHA.num(qrSideMm), box = tpl.length ? MUHA.boundsOf(tpl, true) : null;
        var fonts = {}, missing = null, made = 0, i, j, k, c, it, g, texts, tf, f, b, mod, font;
        function qr(container, rows, l, t, size) {
            mod = size / (rows.length + 2 * q);
            MUHA.qrPath(container, rows, mod, l + q * mod, t - q * mod, 'QR');
        }
        for (i = 0; i < items.length; i++) {
            it = items[i];
            g = layer.groupItems.add();
            g.name = (prefix || 'Seri') + ' ' + it.value;
            if (!box) { qr(g, it.qr, it.x, it.y, side); made++; continue; }
            for (j = 0; j < tpl.length; j++) MUHA.duplicate(tpl[j], g, ElementPlacement.PLACEATEND);
            g.translate(MUHA.toPt(it.x - box.l), MUHA.toPt(it.y - box.t));
            texts = MUHA.serialTexts(MUHA.list(g.pageItems));
            for (j = 0; j < texts.length; j++) {
                tf = texts[j];
                if (tf.contents.indexOf('$') >= 0) {
                    b = MUHA.bounds(tf, true);
                    tf.remove();
                    qr(g, it.qr, b.l, b.t, Math.min(b.r - b.l, b.t - b.b));
                    continue;
                }
                f = MUHA.serialFill(tf.contents, it);
                if (f.text === tf.contents) continue;
                tf.contents = f.text;
                if (!f.marks.length || !it.font) continue;
                if (!(it.font in fonts)) fonts[it.font] = MUHA.findFont(it.font);
                font = fonts[it.font];
                if (!font) { missing = it.font; continue; }
                for (k = 0; k < f.marks.length; k++)
                    for (c = f.marks[k][0]; c < f.marks[k][0] + f.marks[k][1]; c++) tf.characters[c].characterAttributes.textFont = font;
            }
            made++;
        }
        return { made: made, missingFont: missing };
    });
};
