#!/usr/bin/env node
// STAND-IN for the Velrivia game server, for trying and testing the launcher on this machine.
// It is not the real server: state lives in memory, files come from the data folder given on the
// command line, and it listens only on 127.0.0.1:39511. Node.js, no packages.
//   node stubs/server.js stubs/data [--prefix /api/v1/mac-import]
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const args = process.argv.slice(2);
const prefixAt = args.indexOf('--prefix');
const prefix = prefixAt >= 0 ? args[prefixAt + 1] : '/api/v1/mac-import';
const dataDir = path.resolve(args.find((a, i) => !a.startsWith('--') && args[i - 1] !== '--prefix') || path.join(__dirname, 'data'));
const port = 39511;
const aa = 'Client/Velrivia_Data/StreamingAssets/aa/StandaloneWindows64/';

const accounts = new Map();  // login -> account
const sessions = new Map();  // token -> login

function sha256(buffer) { return crypto.createHash('sha256').update(buffer).digest('hex'); }
function send(res, status, value) {
  if (value === undefined) { res.writeHead(status, { 'Content-Length': 0 }); return res.end(); }
  const body = Buffer.from(JSON.stringify(value), 'utf8');
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': body.length });
  res.end(body);
}
function sendFile(res, file) {
  const body = fs.readFileSync(file);
  res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': body.length });
  res.end(body);
}
function files(dir) {
  try { return fs.readdirSync(dir).filter(n => fs.statSync(path.join(dir, n)).isFile()).sort(); } catch (e) { return []; }
}
function contentManifest() {
  const dir = path.join(dataDir, 'content');
  const list = files(dir).map(n => { const b = fs.readFileSync(path.join(dir, n)); return { path: aa + n, bytes: b.length, sha256: sha256(b) }; });
  return { releaseId: 'content-' + sha256(JSON.stringify(list)).slice(0, 12), files: list };
}
function dataRelease() {
  const dir = path.join(dataDir, 'data');
  const name = files(dir)[0];
  if (!name) return null;
  const b = fs.readFileSync(path.join(dir, name));
  return { file: path.join(dir, name), releaseId: 'data-' + sha256(b).slice(0, 12), bytes: b.length, sha256: sha256(b) };
}
// 1.2.0 > 1.1.0 > 1.1.0-tester.15 > 1.1.0-tester.9
function compare(a, b) {
  const split = v => { const i = v.indexOf('-'); return [(i < 0 ? v : v.slice(0, i)).split('.'), i < 0 ? null : v.slice(i + 1).split('.')]; };
  const part = (x, y) => { const nx = /^\d+$/.test(x), ny = /^\d+$/.test(y); return nx && ny ? Math.sign(Number(x) - Number(y)) : nx !== ny ? (nx ? -1 : 1) : x < y ? -1 : x > y ? 1 : 0; };
  const [ca, pa] = split(a), [cb, pb] = split(b);
  for (let i = 0; i < Math.max(ca.length, cb.length); i++) { const c = part(ca[i] || '0', cb[i] || '0'); if (c) return c; }
  if (!pa || !pb) return (pa ? 0 : 1) - (pb ? 0 : 1);
  for (let i = 0; i < Math.min(pa.length, pb.length); i++) { const c = part(pa[i], pb[i]); if (c) return c; }
  return Math.sign(pa.length - pb.length);
}
function channel() {
  const names = files(path.join(dataDir, 'channel')).map(n => /^update-([A-Za-z0-9._-]+)\.zip$/.exec(n)).filter(Boolean);
  names.sort((x, y) => compare(y[1], x[1]));
  return names.length ? { name: names[0][0], version: names[0][1] } : null;
}
function shop() { return JSON.parse(fs.readFileSync(path.join(dataDir, 'shop.json'), 'utf8')); }
function profile(account) {
  const { login, accountId, profileId, nativeProfileId, revision, generation } = account;
  return { login, accountId, profileId, nativeProfileId, revision, generation };
}

function route(req, res, body) {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (!url.pathname.startsWith(prefix + '/')) return send(res, 404, { ok: false, code: 'NOT_FOUND' });
  const at = url.pathname.slice(prefix.length);
  const m = req.method;
  let json = null;
  if (body.length) { try { json = JSON.parse(body.toString('utf8')); } catch (e) { return send(res, 400, { ok: false, code: 'BAD_JSON' }); } }
  const auth = /^Bearer (\S+)$/.exec(req.headers.authorization || '');
  const account = auth && sessions.has(auth[1]) ? accounts.get(sessions.get(auth[1])) : null;

  if (m === 'POST' && at === '/register') {
    if (!json || !json.login || !json.password) return send(res, 400, { ok: false, code: 'FIELD_REQUIRED' });
    if (accounts.has(json.login)) return send(res, 409, { ok: false, code: 'LOGIN_TAKEN' });
    accounts.set(json.login, { login: json.login, password: json.password, accountId: crypto.randomUUID(), profileId: crypto.randomUUID(),
      nativeProfileId: crypto.randomBytes(8).toString('hex'), revision: 1, generation: 1, balance: shop().balance, summary: null });
    return send(res, 201, { ok: true });
  }
  if (m === 'POST' && at === '/session') {
    const found = json && accounts.get(json.login);
    if (!found || found.password !== json.password) return send(res, 401, { ok: false, code: 'LOGIN_REJECTED' });
    const token = crypto.randomBytes(32).toString('base64url');
    sessions.set(token, found.login);
    return send(res, 200, { token });
  }
  if (m === 'GET' && at === '/launcher/channel') {
    const c = channel();
    if (!c) return send(res, 404, { ok: false, code: 'NO_CHANNEL' });
    const b = fs.readFileSync(path.join(dataDir, 'channel', c.name));
    const origin = 'http://' + req.headers.host + prefix;
    return send(res, 200, { version: c.version, address: origin + '/launcher/files/' + c.name, mirrorAddress: origin + '/launcher/mirror/' + c.name, sha256: sha256(b), bytes: b.length });
  }
  const pkg = /^\/launcher\/(files|mirror)\/(update-[A-Za-z0-9._-]+\.zip)$/.exec(at);
  if (m === 'GET' && pkg) {
    const file = path.join(dataDir, 'channel', pkg[2]);
    return fs.existsSync(file) ? sendFile(res, file) : send(res, 404, { ok: false, code: 'NOT_FOUND' });
  }

  if (!account) return send(res, 401, { ok: false, code: 'AUTH_REQUIRED' });
  if (m === 'DELETE' && at === '/session') { sessions.delete(auth[1]); return send(res, 204); }
  if (m === 'GET' && at === '/profile') return send(res, 200, profile(account));
  if (m === 'GET' && at === '/game/content/windows-x64/manifest') return send(res, 200, contentManifest());
  const content = /^\/game\/content\/windows-x64\/files\/([a-z0-9-]+)\/(.+)$/.exec(at);
  if (m === 'GET' && content) {
    const name = decodeURIComponent(content[2]);
    const entry = contentManifest().files.find(f => f.path === name);
    return entry ? sendFile(res, path.join(dataDir, 'content', name.slice(aa.length))) : send(res, 404, { ok: false, code: 'NOT_FOUND' });
  }
  if (m === 'GET' && at === '/game/data/windows-x64/release') {
    const r = dataRelease();
    return r ? send(res, 200, { releaseId: r.releaseId, bytes: r.bytes, sha256: r.sha256 }) : send(res, 404, { ok: false, code: 'NO_RELEASE' });
  }
  const data = /^\/game\/data\/windows-x64\/files\/([a-z0-9-]+)$/.exec(at);
  if (m === 'GET' && data) {
    const r = dataRelease();
    return r && r.releaseId === data[1] ? sendFile(res, r.file) : send(res, 404, { ok: false, code: 'NOT_FOUND' });
  }
  if (m === 'GET' && at === '/chaos-shop') {
    const s = shop();
    return send(res, 200, { balance: account.balance, rateNote: s.rateNote, packs: s.packs });
  }
  if (m === 'POST' && at === '/chaos-shop/purchases') {
    const pack = json && shop().packs.find(p => p.id === json.id);
    if (!pack) return send(res, 200, { ok: false, code: 'CHAOS_SHOP_UNKNOWN_PACK', balance: account.balance });
    if (account.balance < pack.price) return send(res, 200, { ok: false, code: 'CHAOS_SHOP_BALANCE', balance: account.balance });
    account.balance -= pack.price;
    account.revision++;
    return send(res, 200, { ok: true, balance: account.balance });
  }
  if (m === 'POST' && at === '/import-original') {
    const s = json && json.summary;
    if (!s || typeof s !== 'object') return send(res, 400, { ok: false, code: 'MIGRATE_SUMMARY' });
    account.summary = s;
    account.revision++;
    return send(res, 200, { ok: true, playerName: s.playerName || null, revision: account.revision, level: s.level || 0, heroesCount: s.heroesCount || 0 });
  }
  return send(res, 404, { ok: false, code: 'NOT_FOUND' });
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', () => {
    try { route(req, res, Buffer.concat(chunks)); }
    catch (e) { send(res, 500, { ok: false, code: 'SERVER_ERROR' }); }
  });
}).listen(port, '127.0.0.1', () => console.log('stand-in server on http://127.0.0.1:' + port + prefix + ' with data ' + dataDir));
