// Stand-in for Microsoft Graph's OneDrive calls and for the Microsoft sign-in's token endpoint,
// for tests and tries on this machine only. It serves, over plain HTTP, the calls that the
// OneDrive connection makes: me/drive with its quota, an item by id or by path, children,
// content download and upload, create folder, copy, move/rename by update, delete; the files lie
// in the folder given at start. The sign-in is not rebuilt: the token endpoint gives tokens for
// any authorization code, the code naming the account, and Graph calls must carry one of them.
// Usage: node server.js <port> <folder>
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const [port, root] = process.argv.slice(2);
const tokens = new Map();   // access or refresh token -> account
const ids = new Map();      // item id -> path below root ('' is the root)
let next = 1;

function b64(o) { return Buffer.from(JSON.stringify(o)).toString('base64url'); }
function send(res, code, body) {
  res.writeHead(code, { 'Content-Type': 'application/json' });
  res.end(body === undefined ? '' : JSON.stringify(body));
}
function fail(res, code, reason) { send(res, code, { error: { code: reason, message: reason } }); }
function idOf(rel) {
  for (const [id, p] of ids) if (p === rel) return id;
  const id = rel === '' ? 'root' : 'item' + next++;
  ids.set(id, rel);
  return id;
}
function home(account) { const dir = path.join(root, account); fs.mkdirSync(dir, { recursive: true }); return dir; }
function item(account, rel) {
  const full = path.join(home(account), rel);
  const stat = fs.statSync(full);
  const parent = rel === '' ? undefined : { id: idOf(path.dirname(rel) === '.' ? '' : path.dirname(rel)), driveId: account };
  const base = { id: idOf(rel), name: rel === '' ? 'root' : path.basename(rel), parentReference: parent,
    lastModifiedDateTime: stat.mtime.toISOString(), size: stat.isDirectory() ? 0 : stat.size };
  return stat.isDirectory() ? { ...base, folder: { childCount: fs.readdirSync(full).length } } : { ...base, file: {} };
}
function used(dir) {
  return fs.readdirSync(dir, { withFileTypes: true })
    .reduce((n, e) => n + (e.isDirectory() ? used(path.join(dir, e.name)) : fs.statSync(path.join(dir, e.name)).size), 0);
}
function body(req) {
  return new Promise(resolve => { const parts = []; req.on('data', d => parts.push(d)); req.on('end', () => resolve(Buffer.concat(parts))); });
}

// The sign-in's token endpoint: an authorization code or a refresh token gives new tokens.
async function token(req, res) {
  const form = new URLSearchParams((await body(req)).toString());
  const account = form.get('grant_type') === 'refresh_token' ? tokens.get(form.get('refresh_token')) : form.get('code');
  if (!account) return send(res, 400, { error: 'invalid_grant', error_description: 'unknown code or refresh token' });
  const access = crypto.randomUUID(), refresh = crypto.randomUUID();
  tokens.set(access, account).set(refresh, account);
  const now = Math.floor(Date.now() / 1000);
  const idToken = b64({ alg: 'none', typ: 'JWT' }) + '.' + b64({
    aud: form.get('client_id'), iss: 'https://login.microsoftonline.com/tenant/v2.0', iat: now, nbf: now, exp: now + 3600,
    oid: account, sub: account, tid: 'tenant', name: account, preferred_username: account + '@localhost', ver: '2.0' }) + '.';
  send(res, 200, { token_type: 'Bearer', scope: form.get('scope'), expires_in: 3600, ext_expires_in: 3600,
    access_token: access, refresh_token: refresh, id_token: idToken, client_info: b64({ uid: account, utid: 'tenant' }) });
}

async function graph(req, res, account, url) {
  const dir = home(account);
  if (url.pathname === '/v1.0/me/drive') {
    const total = Number(fs.statfsSync(dir).bsize) * Number(fs.statfsSync(dir).bavail) + used(dir);
    return send(res, 200, { id: account, driveType: 'personal', owner: { user: { displayName: account } },
      quota: { total, used: used(dir), remaining: total - used(dir) } });
  }
  // /v1.0/drives/{drive}/items/{id}[:/{path}:][/children|/content|/copy], or .../root
  const m = /^\/v1\.0\/drives\/[^/]+\/(?:root|items\/([^/:]+))(?::\/(.*?):?)?(\/children|\/content|\/copy)?$/.exec(decodeURIComponent(url.pathname));
  if (!m) return fail(res, 400, 'invalidRequest');
  const [, id = 'root', sub, action] = m;
  if (!ids.has(id) && id !== 'root') return fail(res, 404, 'itemNotFound');
  const base = id === 'root' ? '' : ids.get(id);
  const rel = sub ? path.join(base, sub) : base;
  const full = path.join(dir, rel);
  const exists = fs.existsSync(full);
  if (req.method === 'PUT' && action === '/content') {
    fs.writeFileSync(full, await body(req));
    return send(res, exists ? 200 : 201, item(account, rel));
  }
  if (!exists) return fail(res, 404, 'itemNotFound');
  if (req.method === 'GET' && !action) return send(res, 200, item(account, rel));
  if (req.method === 'GET' && action === '/children')
    return send(res, 200, { value: fs.readdirSync(full).map(n => item(account, path.join(rel, n))) });
  if (req.method === 'GET' && action === '/content') {
    res.writeHead(200, { 'Content-Type': 'application/octet-stream' });
    return res.end(fs.readFileSync(full));
  }
  if (req.method === 'POST' && action === '/children') {
    const { name } = JSON.parse((await body(req)).toString());
    if (fs.existsSync(path.join(full, name))) return fail(res, 409, 'nameAlreadyExists');
    fs.mkdirSync(path.join(full, name));
    return send(res, 201, item(account, path.join(rel, name)));
  }
  const { name, parentReference } = JSON.parse((await body(req)).toString() || '{}');
  const parent = parentReference && parentReference.id ? ids.get(parentReference.id) : path.dirname(rel);
  if (parent === undefined && req.method !== 'DELETE') return fail(res, 404, 'itemNotFound');
  const target = path.join(parent === '.' ? '' : parent || '', name || path.basename(rel));
  if (req.method === 'POST' && action === '/copy') {
    fs.cpSync(full, path.join(dir, target), { recursive: true });
    res.writeHead(202, { Location: `http://127.0.0.1:${port}/monitor` });
    return res.end();
  }
  if (req.method === 'PATCH') {
    fs.renameSync(full, path.join(dir, target));
    for (const [key, p] of ids)
      if (p === rel || p.startsWith(rel + path.sep)) ids.set(key, target + p.slice(rel.length));
    return send(res, 200, item(account, target));
  }
  if (req.method === 'DELETE') {
    fs.rmSync(full, { recursive: true });
    for (const [key, p] of ids) if (p === rel || p.startsWith(rel + path.sep)) ids.delete(key);
    res.writeHead(204);
    return res.end();
  }
  fail(res, 405, 'invalidRequest');
}

http.createServer((req, res) => {
  const url = new URL(req.url, `http://127.0.0.1:${port}`);
  if (url.pathname.endsWith('/oauth2/v2.0/token')) return token(req, res).catch(e => fail(res, 500, String(e)));
  const account = tokens.get((req.headers.authorization || '').replace(/^Bearer /, ''));
  if (!account) return fail(res, 401, 'InvalidAuthenticationToken');
  graph(req, res, account, url).catch(e => fail(res, 500, String(e)));
}).listen(Number(port), '127.0.0.1');
