// Stand-in for Google Drive v3 and the userinfo call of OAuth2 v2, for tests and tries on this
// machine only. It serves, over plain HTTP, the calls that the GDrive cloud's Connection and Options make:
// about, files list/get/create/update/delete (media download and resumable upload included),
// permissions, changes, team drives and userinfo, doing the work on files kept in memory.
// Requests must carry the bearer token given at start; any other token is refused with 401.
// Usage: node server.js <port> <token>
'use strict';
const http = require('http');
const zlib = require('zlib');
const [port, token] = process.argv.slice(2);
const FOLDER = 'application/vnd.google-apps.folder';
const files = new Map();
const changes = [];
const sessions = new Map();
let next = 1;

files.set('root', { id: 'root', name: 'My Drive', mimeType: FOLDER, parents: [], createdTime: now(), modifiedTime: now(), permissions: [] });

function now() { return new Date().toISOString(); }
function changed(id, removed) { changes.push({ fileId: id, removed, time: now() }); }
function meta(f) {
  const { content, permissions, ...rest } = f;
  return f.mimeType === FOLDER || f.mimeType.startsWith('application/vnd.google-apps.')
    ? rest : { ...rest, size: String(content ? content.length : 0) };
}
function send(res, code, body, headers = {}) {
  res.writeHead(code, { 'Content-Type': 'application/json', ...headers });
  res.end(body === undefined ? '' : JSON.stringify(body));
}
function fail(res, code, reason, message) {
  send(res, code, { error: { code, message, errors: [{ reason, message, domain: 'global' }] } });
}
function unquote(s) { return s.replace(/\\(.)/g, '$1'); }

// The query forms the connection sends: "'<id>' in parents", "name = '<name>'",
// "sharedWithMe = true" and "trashed = false", joined by "and".
function matches(f, q) {
  if (!q) return true;
  const parent = /'((?:\\.|[^'\\])*)' in parents/.exec(q);
  const name = /name = '((?:\\.|[^'\\])*)'/.exec(q);
  if (parent && !f.parents.includes(unquote(parent[1]) === 'root' ? 'root' : unquote(parent[1]))) return false;
  if (name && f.name !== unquote(name[1])) return false;
  if (/sharedWithMe = true/.test(q) && !f.sharedWithMe) return false;
  if (/trashed = false/.test(q) && f.trashed) return false;
  return true;
}

function update(f, body, query) {
  for (const k of ['name', 'mimeType', 'trashed']) if (body[k] !== undefined) f[k] = body[k];
  if (query.get('addParents')) f.parents.push(...query.get('addParents').split(','));
  if (query.get('removeParents')) {
    const removed = query.get('removeParents').split(',');
    f.parents = f.parents.filter(p => !removed.includes(p));
  }
  f.modifiedTime = now();
  changed(f.id, false);
}

function create(body) {
  const id = 'f' + next++;
  const parents = (body.parents || ['root']).map(p => (p === files.get('root').id ? 'root' : p));
  const f = { id, name: body.name || 'Untitled', mimeType: body.mimeType || 'application/octet-stream', parents,
    createdTime: now(), modifiedTime: now(), content: Buffer.alloc(0), permissions: [] };
  files.set(id, f);
  changed(id, false);
  return f;
}

function handle(req, res, data) {
  const url = new URL(req.url, 'http://localhost');
  const q = url.searchParams;
  const path = url.pathname;
  let m;
  if (req.headers.authorization !== 'Bearer ' + token) return fail(res, 401, 'authError', 'Invalid Credentials');
  const json = () => (data.length ? JSON.parse(data.toString()) : {});

  if (/\/(oauth2\/v2\/userinfo|userinfo\/v2\/me)$/.test(path)) return send(res, 200, { id: 'u1', name: 'Test User', email: 'user@localhost' });
  if (/\/about$/.test(path)) {
    const usage = [...files.values()].reduce((n, f) => n + (f.content ? f.content.length : 0), 0);
    return send(res, 200, { storageQuota: { limit: String(1 << 30), usage: String(usage) }, maxUploadSize: String(1 << 28) });
  }
  if (/\/(teamdrives|drives)$/.test(path)) return send(res, 200, { teamDrives: [], drives: [] });
  if (/\/changes\/startPageToken$/.test(path)) return send(res, 200, { startPageToken: String(changes.length) });
  if (/\/changes$/.test(path)) {
    const from = Number(q.get('pageToken'));
    const list = changes.slice(from).map(c => {
      const f = files.get(c.fileId);
      return c.removed || !f ? { kind: 'drive#change', type: 'file', fileId: c.fileId, removed: true, time: c.time }
        : { kind: 'drive#change', type: 'file', fileId: c.fileId, removed: false, time: c.time, file: meta(f) };
    });
    return send(res, 200, { changes: list, newStartPageToken: String(changes.length) });
  }
  // Resumable upload: the session is opened on .../upload/.../files[/id] and the bytes are put to
  // the address it gives.
  if ((m = /\/upload\/.*\/files(?:\/([^/]+))?$/.exec(path))) {
    if (q.get('upload_id')) {
      const s = sessions.get(q.get('upload_id'));
      if (!s) return fail(res, 404, 'notFound', 'Upload session not found');
      const f = s.id ? files.get(s.id) : create(s.body);
      if (!f) return fail(res, 404, 'notFound', 'File not found: ' + s.id);
      if (s.id) update(f, s.body, s.query);
      f.content = data;
      sessions.delete(q.get('upload_id'));
      return send(res, 200, meta(f));
    }
    if (m[1] && !files.has(m[1])) return fail(res, 404, 'notFound', 'File not found: ' + m[1]);
    const sid = 's' + next++;
    sessions.set(sid, { id: m[1], body: json(), query: q });
    return send(res, 200, undefined, { Location: `http://${req.headers.host}${path}?uploadType=resumable&upload_id=${sid}` });
  }
  if ((m = /\/files\/([^/]+)\/permissions$/.exec(path))) {
    const f = files.get(m[1]);
    if (!f) return fail(res, 404, 'notFound', 'File not found: ' + m[1]);
    if (req.method === 'POST') {
      const p = { id: 'p' + next++, ...json() };
      f.permissions.push(p);
      return send(res, 200, p);
    }
    return send(res, 200, { permissions: f.permissions });
  }
  if ((m = /\/files\/([^/]+)$/.exec(path))) {
    const f = files.get(m[1]);
    if (!f) return fail(res, 404, 'notFound', 'File not found: ' + m[1]);
    switch (req.method) {
      case 'GET':
        if (q.get('alt') === 'media') {
          res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': f.content.length });
          return res.end(f.content);
        }
        return send(res, 200, { ...meta(f), webViewLink: `http://${req.headers.host}/open?id=${f.id}` });
      case 'PATCH':
        update(f, json(), q);
        return send(res, 200, meta(f));
      case 'DELETE':
        for (const c of [...files.values()].filter(c => c.parents.includes(f.id))) files.delete(c.id);
        files.delete(f.id);
        changed(f.id, true);
        return send(res, 204);
    }
  }
  if (/\/files$/.test(path)) {
    if (req.method === 'POST') return send(res, 200, meta(create(json())));
    const all = [...files.values()].filter(f => f.id !== 'root' && matches(f, q.get('q')));
    const size = Number(q.get('pageSize') || 100);
    const from = Number(q.get('pageToken') || 0);
    const page = all.slice(from, from + size).map(meta);
    return send(res, 200, { kind: 'drive#fileList', files: page, nextPageToken: from + size < all.length ? String(from + size) : undefined });
  }
  fail(res, 404, 'notFound', 'No such call: ' + req.method + ' ' + path);
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', () => {
    const body = Buffer.concat(chunks);
    try { handle(req, res, req.headers['content-encoding'] === 'gzip' ? zlib.gunzipSync(body) : body); } catch (e) { fail(res, 500, 'backendError', String(e)); }
  });
}).listen(Number(port), '127.0.0.1');
