// Stand-in for the OBS Track server (the desktop HTTP API, its link page, the cover store and the
// settings page) and its BGM socket (socket.io v4, namespace /bgm), which are not here.
// Accounts live in memory. Usage: node server.js PORT [NAME]  (listens on 127.0.0.1 only)
'use strict';
const http = require('http');
const crypto = require('crypto');
const { Server } = require('socket.io');

const port = Number(process.argv[2] || 8787);
const defaultName = process.argv[3] || 'streamer';
const accounts = new Map(); // uuid -> { name, room, track, covers: Map(hash -> { type, bytes }) }

const escape = (s) => String(s ?? '').replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);
const json = (res, status, body) => {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
};
const readBody = (req) => new Promise((resolve, reject) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', () => resolve(Buffer.concat(chunks)));
  req.on('error', reject);
});

// As the overlay shows it: cover, title, artist, album, player and progress.
function trackHtml(account) {
  const t = account.track;
  if (!t) return '<p class="track">（尚未收到）</p>';
  if (t.idle) return '<p class="track">idle（目前沒有播放音樂）</p>';
  const cover = account.covers.get(t.coverHash);
  const img = cover ? `<img alt="cover" src="data:${escape(cover.type)};base64,${cover.bytes.toString('base64')}">` : '';
  return `<div class="track">${img}<p>${t.paused ? '已暫停' : '播放中'}：${escape(t.title)} - ${escape(t.artist)}`
    + `（${escape(t.albumName)}）${escape(t.player)} ${t.progress}/${t.duration} 秒</p></div>`;
}

async function route(req, res) {
  const url = new URL(req.url, `http://127.0.0.1:${port}`);
  console.log(`${req.method} ${url.pathname}`);
  const parts = url.pathname.split('/').filter(Boolean);
  const account = accounts.get(parts[parts.length - 1]);

  if (req.method === 'GET' && url.pathname === '/desktop/link') {
    // The real page asks the user to press 連結; this one links at once.
    const uuid = crypto.randomUUID();
    accounts.set(uuid, { name: defaultName, room: crypto.randomUUID(), track: null, covers: new Map() });
    const back = new URL(`http://127.0.0.1:${Number(url.searchParams.get('port'))}/callback`);
    back.search = new URLSearchParams({ state: url.searchParams.get('state') ?? '', uuid, name: defaultName }).toString();
    res.writeHead(302, { Location: back.toString() });
    return res.end();
  }
  if (req.method === 'GET' && url.pathname === '/desktop') {
    const rows = [...accounts.values()].map((a) =>
      `<section><h2>${escape(a.name)}</h2><p>BGM room: ${escape(a.room)}</p>${trackHtml(a)}</section>`).join('');
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    return res.end(`<!DOCTYPE html><html lang="zh-TW"><head><meta charset="utf-8"><title>OBS Track</title></head><body><h1>OBS Track</h1>${rows}</body></html>`);
  }
  if (req.method === 'GET' && parts[1] === 'api' && parts.length === 4 && (parts[2] === 'ping' || parts[2] === 'bgm')) {
    if (!account) return json(res, 404, { status: 'error' });
    return json(res, 200, parts[2] === 'ping' ? { status: 'success', username: account.name } : { status: 'success', room: account.room });
  }
  if (req.method === 'POST' && parts.length === 3 && parts[1] === 'send') {
    if (!account) return json(res, 404, { status: 'error' });
    account.track = JSON.parse((await readBody(req)).toString('utf8'));
    const hash = account.track.coverHash;
    return json(res, 200, { status: 'success', needCover: Boolean(hash) && !account.covers.has(hash) });
  }
  if (req.method === 'POST' && parts.length === 3 && parts[1] === 'cover') {
    if (!account) return json(res, 404, { status: 'error' });
    account.covers.set(url.searchParams.get('hash'), { type: req.headers['content-type'], bytes: await readBody(req) });
    return json(res, 200, { status: 'success' });
  }
  if (req.method === 'POST' && parts[0] === 'bgm' && parts.length === 2) {
    // As the streamer's BGM source does: { state: "start" | "end", mode, volume, delay }.
    io.of('/bgm').to(parts[1]).emit('bgmDuck', JSON.parse((await readBody(req)).toString('utf8')));
    return json(res, 200, { status: 'success' });
  }
  json(res, 404, { status: 'error' });
}

const server = http.createServer((req, res) => {
  route(req, res).catch(() => json(res, 400, { status: 'error' }));
});
const io = new Server(server);
io.of('/bgm').use((socket, next) => {
  const room = socket.handshake.auth && socket.handshake.auth.track;
  const known = [...accounts.values()].some((a) => a.room === room);
  next(known ? undefined : new Error('unknown room'));
});
io.of('/bgm').on('connection', (socket) => socket.join(socket.handshake.auth.track));

server.listen(port, '127.0.0.1', () => console.log(`OBS Track stand-in listening on http://127.0.0.1:${port}`));
