/*
 * ai-host.jsx: the base of the MUHA script library that IllustratorBridge sends to Illustrator
 * before every call (this file first, then the other .jsx files in name order, then
 * "MUHA.<name>(...);"). It creates the global MUHA object and the shared conventions: a JSON
 * writer for replies (ExtendScript is ES3 and has no JSON), a lenient reader for the arguments the
 * C# side writes, mm/pt, bounds in document mm (Y up), the CutContour spot, MuhaNest tags, the
 * selection, and MUHA.run, which turns every failure into {"error": "..."} so that no exception
 * reaches COM. The top level only defines things; it is re-sent and re-evaluated on every call.
 */
var MUHA = {};

// Points per millimetre (1 mm = 72/25.4 pt).
MUHA.MM = 72 / 25.4;
// Name of the spot swatch that marks cut lines.
MUHA.CUT = 'CutContour';
// Name of the PageItem tag that holds "<role>:<id>" state on items.
MUHA.TAG = 'MuhaNest';

// Points to millimetres.
MUHA.toMm = function (pt) { return pt / MUHA.MM; };
// Millimetres to points.
MUHA.toPt = function (mm) { return mm * MUHA.MM; };
// Rounds to d decimals (default 4); never gives -0.
MUHA.round = function (v, d) { var f = Math.pow(10, d == null ? 4 : d); var r = Math.round(v * f) / f; return r === 0 ? 0 : r; };
// Number from an argument (number or text); def when missing or not finite.
MUHA.num = function (v, def) { var n = typeof v === 'number' ? v : parseFloat(v); return isFinite(n) ? n : (def === undefined ? 0 : def); };
// Throws a user-facing (Turkish) message; MUHA.run turns it into {"error": msg}.
MUHA.fail = function (msg) { throw new Error(msg); };

// JSON text of a value: integers stay integers, other numbers get 6 decimals at most, NaN/Infinity
// become null, strings are escaped (non-ASCII kept raw), undefined and functions are skipped.
MUHA.json = function (v) {
    var t = typeof v, i, parts, k;
    if (v === null || v === undefined || t === 'function') return 'null';
    if (t === 'number') {
        if (!isFinite(v)) return 'null';
        if (v % 1 === 0 && Math.abs(v) < 1e15) return String(v === 0 ? 0 : v);
        return String(MUHA.round(v, 6));
    }
    if (t === 'boolean') return v ? 'true' : 'false';
    if (t === 'string') return MUHA.quote(v);
    if (v instanceof Array) {
        parts = [];
        for (i = 0; i < v.length; i++) parts.push(MUHA.json(v[i]));
        return '[' + parts.join(',') + ']';
    }
    parts = [];
    for (k in v) {
        if (!v.hasOwnProperty(k) || v[k] === undefined || typeof v[k] === 'function') continue;
        parts.push(MUHA.quote(k) + ':' + MUHA.json(v[k]));
    }
    return '{' + parts.join(',') + '}';
};

// A JSON string literal: escapes quote, backslash, control characters and U+2028/2029.
MUHA.quote = function (s) {
    return '"' + String(s).replace(/[\\"\x00-\x1f\u2028\u2029]/g, function (c) {
        var m = { '"': '\\"', '\\': '\\\\', '\n': '\\n', '\r': '\\r', '\t': '\\t', '\b': '\\b', '\f': '\\f' }[c];
        return m || '\\u' + ('0000' + c.charCodeAt(0).toString(16)).slice(-4);
    }) + '"';
};

// Reads a structured argument: JSON or a JS object/array literal in a string ("{width:true}",
// "[{tag:'a'}]"); a value that is already not a string passes through; "" and null give null.
MUHA.parse = function (s) {
    if (typeof s !== 'string') return s === undefined ? null : s;
    if (s.replace(/\s+/g, '') === '') return null;
    try { return eval('(' + s + ')'); } catch (e) { MUHA.fail('Geçersiz veri: ' + s.substring(0, 60)); }
};

// Message text of any thrown value.
MUHA.errorText = function (e) {
    if (e === null || e === undefined) return 'Bilinmeyen hata.';
    if (typeof e === 'object' && e.message) return String(e.message);
    return String(e);
};

// Runs fn and returns its result (an object; undefined gives {}) as JSON text; any exception
// becomes {"error": "..."}. Alerts are off meanwhile. Every MUHA entry point returns through this.
MUHA.run = function (fn) {
    var level = null, out;
    try { level = app.userInteractionLevel; app.userInteractionLevel = UserInteractionLevel.DONTDISPLAYALERTS; } catch (e0) { level = null; }
    try {
        var r = fn();
        out = MUHA.json(r === undefined || r === null || typeof r !== 'object' ? {} : r);
    } catch (e) {
        out = MUHA.json({ error: MUHA.errorText(e) });
    } finally {
        try { if (level !== null) app.userInteractionLevel = level; } catch (e1) { }
    }
    return out;
};

// True when a document is open.
MUHA.hasDoc = function () { return app.documents.length > 0; };
// The active document; throws "Açık belge yok." when none is open.
MUHA.doc = function () {
    if (app.documents.length === 0) MUHA.fail('Açık belge yok.');
    return app.activeDocument;
};

// A plain JS array of an Illustrator collection (collections are live; copy before changing them).
MUHA.list = function (coll) {
    var a = [], i;
    if (!coll) return a;
    for (i = 0; i < coll.length; i++) a.push(coll[i]);
    return a;
};

// The top-level selected objects of doc (default: active) as an array; [] when none or when the
// selection is text inside a frame. A compound path counts as one object.
MUHA.selection = function (doc) {
    var sel = (doc || MUHA.doc()).selection;
    if (!sel || !(sel instanceof Array)) return [];
    return MUHA.list(sel);
};
// The selection, or throws "Seçili nesne yok." when nothing is selected.
MUHA.needSelection = function (doc) {
    var s = MUHA.selection(doc);
    if (s.length === 0) MUHA.fail('Seçili nesne yok.');
    return s;
};
// Replaces the selection of doc with the items (an array; empty clears it).
MUHA.select = function (doc, items) { doc.selection = null; if (items && items.length) doc.selection = items; };

// Calls fn(item) for every item and, depth first, for every item inside groups and compound paths.
MUHA.walk = function (items, fn) {
    var i, it;
    for (i = 0; i < items.length; i++) {
        it = items[i];
        fn(it);
        if (it.typename === 'GroupItem') MUHA.walk(MUHA.list(it.pageItems), fn);
        else if (it.typename === 'CompoundPathItem') MUHA.walk(MUHA.list(it.pathItems), fn);
    }
};

// Bounds [left, top, right, bottom] in pt as {l, b, r, t} in document mm (Y up). Visible bounds
// (stroke included) unless geometric; a clipped group gives its clipping path's bounds.
MUHA.bounds = function (item, geometric) {
    var src = item, i, kids, bb;
    if (item.typename === 'GroupItem' && item.clipped) {
        kids = item.pageItems;
        for (i = 0; i < kids.length; i++) {
            if ((kids[i].typename === 'PathItem' && kids[i].clipping) ||
                (kids[i].typename === 'CompoundPathItem' && kids[i].pathItems.length && kids[i].pathItems[0].clipping)) { src = kids[i]; break; }
        }
    }
    bb = geometric ? src.geometricBounds : src.visibleBounds;
    return { l: MUHA.toMm(bb[0]), t: MUHA.toMm(bb[1]), r: MUHA.toMm(bb[2]), b: MUHA.toMm(bb[3]) };
};
// Union {l, b, r, t} (mm) of several items' bounds; null for no items.
MUHA.boundsOf = function (items, geometric) {
    var u = null, i, b;
    for (i = 0; i < items.length; i++) {
        b = MUHA.bounds(items[i], geometric);
        if (!u) u = b;
        else { u.l = Math.min(u.l, b.l); u.b = Math.min(u.b, b.b); u.r = Math.max(u.r, b.r); u.t = Math.max(u.t, b.t); }
    }
    return u;
};

// Artboard (default: active) of doc as {index, name, l, b, r, t, widthMm, heightMm} in document mm.
MUHA.artboard = function (doc, index) {
    doc = doc || MUHA.doc();
    if (index === undefined || index === null) index = doc.artboards.getActiveArtboardIndex();
    var ab = doc.artboards[index], r = ab.artboardRect;
    var o = { index: index, name: ab.name, l: MUHA.toMm(r[0]), t: MUHA.toMm(r[1]), r: MUHA.toMm(r[2]), b: MUHA.toMm(r[3]) };
    o.widthMm = o.r - o.l; o.heightMm = o.t - o.b;
    return o;
};

// New rectangle path in container (layer, group or doc) from its left, bottom, width, height in mm.
MUHA.rect = function (container, l, b, w, h) {
    return container.pathItems.rectangle(MUHA.toPt(b + h), MUHA.toPt(l), MUHA.toPt(w), MUHA.toPt(h));
};

// New CMYKColor from channels 0-100.
MUHA.cmyk = function (c, m, y, k) {
    var col = new CMYKColor();
    col.cyan = c; col.magenta = m; col.yellow = y; col.black = k;
    return col;
};

// The doc's spot swatch called name, or null when it does not exist.
MUHA.findSpot = function (doc, name) {
    var i, s = doc.spots;
    for (i = 0; i < s.length; i++) if (s[i].name === name) return s[i];
    return null;
};
// The "CutContour" spot of doc; created (spot, CMYK M=100) when missing unless noCreate.
MUHA.cutSpot = function (doc, noCreate) {
    var s = MUHA.findSpot(doc, MUHA.CUT);
    if (s || noCreate) return s;
    s = doc.spots.add();
    s.name = MUHA.CUT;
    s.colorType = ColorModel.SPOT;
    s.color = MUHA.cmyk(0, 100, 0, 0);
    return s;
};
// A SpotColor of the CutContour spot at tint 100 (the swatch is created when missing).
MUHA.cutColor = function (doc) {
    var c = new SpotColor();
    c.spot = MUHA.cutSpot(doc);
    c.tint = 100;
    return c;
};
// Makes path a cut line: unfilled, stroked 0.25 pt with CutContour. Returns the path.
MUHA.makeCut = function (path, doc) {
    path.filled = false;
    path.stroked = true;
    path.strokeColor = MUHA.cutColor(doc || MUHA.doc());
    path.strokeWidth = 0.25;
    return path;
};
// True when item is a path (or compound path) stroked with the CutContour spot.
MUHA.isCut = function (item) {
    try {
        var p = item.typename === 'CompoundPathItem' ? (item.pathItems.length ? item.pathItems[0] : null) : item;
        if (!p || p.typename !== 'PathItem') return false;
        return p.strokeColor.typename === 'SpotColor' && p.strokeColor.spot.name === MUHA.CUT;
    } catch (e) { return false; }
};
// Every CutContour PathItem among items and inside their groups / compound paths.
MUHA.cutPaths = function (items) {
    var out = [];
    MUHA.walk(items, function (it) { if (it.typename === 'PathItem' && MUHA.isCut(it)) out.push(it); });
    return out;
};

// The item's MuhaNest tag value, or null.
MUHA.getTag = function (item) {
    var t = item.tags, i;
    for (i = 0; i < t.length; i++) if (t[i].name === MUHA.TAG) return t[i].value;
    return null;
};
// Sets the item's MuhaNest tag to value (replacing an earlier one).
MUHA.setTag = function (item, value) {
    MUHA.clearTag(item);
    var t = item.tags.add();
    t.name = MUHA.TAG;
    t.value = String(value);
};
// Removes the item's MuhaNest tag(s).
MUHA.clearTag = function (item) {
    var t = item.tags, i;
    for (i = t.length - 1; i >= 0; i--) if (t[i].name === MUHA.TAG) t[i].remove();
};
// Removes MuhaNest tags from item and everything inside it (use on every duplicate()).
MUHA.clearTagsDeep = function (item) { MUHA.walk([item], MUHA.clearTag); };
// Items of doc whose MuhaNest tag equals match (a string) or satisfies match(value) (a function).
MUHA.tagged = function (doc, match) {
    var all = doc.pageItems, out = [], i, v;
    for (i = 0; i < all.length; i++) {
        if (all[i].tags.length === 0) continue;
        v = MUHA.getTag(all[i]);
        if (v !== null && (typeof match === 'function' ? match(v) : v === match)) out.push(all[i]);
    }
    return out;
};
// Duplicate of item without MuhaNest tags; into container at placement (default: in front of
// item, or at the container's end).
MUHA.duplicate = function (item, container, placement) {
    var d = container ? item.duplicate(container, placement || ElementPlacement.PLACEATEND) : item.duplicate();
    MUHA.clearTagsDeep(d);
    return d;
};

// Anchors of a PathItem as a flat [x0,y0,x1,y1,...] list in document mm, curves flattened into
// steps of about stepMm (default 0.5); a closed path does not repeat its first point.
MUHA.pathPoints = function (path, stepMm) {
    var pts = path.pathPoints, n = pts.length, out = [], step = MUHA.toPt(stepMm || 0.5), i, j, k, a, b, c1, c2, len, t, u;
    var segs = path.closed ? n : n - 1;
    function d(p, q) { return Math.sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1])); }
    for (i = 0; i < n; i++) {
        a = pts[i].anchor;
        out.push(MUHA.toMm(a[0]), MUHA.toMm(a[1]));
        if (i >= segs) break;
        b = pts[(i + 1) % n].anchor; c1 = pts[i].rightDirection; c2 = pts[(i + 1) % n].leftDirection;
        if (d(a, c1) < 0.01 && d(b, c2) < 0.01) continue;
        len = d(a, c1) + d(c1, c2) + d(c2, b);
        k = Math.max(2, Math.min(64, Math.ceil(len / step)));
        for (j = 1; j < k; j++) {
            t = j / k; u = 1 - t;
            out.push(MUHA.toMm(u * u * u * a[0] + 3 * u * u * t * c1[0] + 3 * u * t * t * c2[0] + t * t * t * b[0]),
                MUHA.toMm(u * u * u * a[1] + 3 * u * u * t * c1[1] + 3 * u * t * t * c2[1] + t * t * t * b[1]));
        }
    }
    return out;
};

// Creates folder (a Folder) and any missing parents; throws when it cannot.
MUHA.makeFolder = function (folder) {
    if (folder.exists) return folder;
    if (folder.parent && !folder.parent.exists) MUHA.makeFolder(folder.parent);
    if (!folder.create()) MUHA.fail('Klasör oluşturulamadı: ' + folder.fsName);
    return folder;
};
