// Stand-in for the Codex HUD relay server (relay.php and its realtime socket /ws), which these machines cannot reach.
// Written from RelayService's calls (device side) plus a plain phone side for tests and curl. State lives in memory.
// Start: node stubs/relay/server.mjs [port]   (or RELAY_PORT; 0 = a free port). First stdout line: "listening <port>".
// Env: RELAY_CLAIM_TTL (claim code seconds, 600).
import http from 'node:http';
import { randomBytes, timingSafeEqual } from 'node:crypto';
import { WebSocketServer } from 'ws';

const env = process.env;
const claimTtl = Number(env.RELAY_CLAIM_TTL || 600);
const heartbeatMs = 15000, commandTimeout = 60000;
const devices = new Map();   // deviceId -> device
const claims = new Map();    // code -> { deviceId, expiresAt (s) }
const tickets = new Map();   // ticket -> { deviceId, expiresAt (ms) }
const hex = n => randomBytes(n).toString('hex');
const now = () => Math.floor(Date.now() / 1000);
const fail = (status, error) => Object.assign(new Error(error), { status });
const same = (a, b) => typeof a === 'string' && typeof b === 'string' && a.length === b.length && timingSafeEqual(Buffer.from(a), Buffer.from(b));
const bool = v => v === true;

function split(header) {
  const [id, token] = String(header || '').split('.');
  return /^[0-9a-f]{32}$/.test(id || '') && /^[0-9a-f]{64}$/.test(token || '') ? [id, token] : [null, null];
}
function deviceOf(req) {
  const [id, token] = split(req.headers['x-hud-device']);
  const device = id && devices.get(id);
  if (!device || !same(device.deviceToken, token)) throw fail(401, '设备未注册或凭据无效');
  return device;
}
// Phone identity: X-Hud-Pair: deviceId.phoneToken, or X-Hud-User: userId (+ deviceId in query or body).
function phoneOf(req, url, body) {
  if (req.headers['x-hud-pair']) {
    const [id, token] = split(req.headers['x-hud-pair']);
    const device = id && devices.get(id);
    if (!device || !same(device.phoneToken, token)) throw fail(401, '配对码无效');
    return { device, userId: null };
  }
  const userId = String(req.headers['x-hud-user'] || '');
  if (!/^[A-Za-z0-9_.@-]{1,200}$/.test(userId)) throw fail(401, '需要 X-Hud-Pair 或 X-Hud-User');
  const deviceId = url.searchParams.get('deviceId') || body.deviceId;
  return { device: deviceId ? devices.get(deviceId) : null, userId };
}
function requireAccess(phone, ownerOnly) {
  const { device, userId } = phone;
  if (!device) throw fail(404, '设备不存在');
  if (userId === null) { if (ownerOnly) throw fail(403, '只有设备所有者可以操作'); return; }
  if (device.ownerUserId !== userId && (ownerOnly || !device.grants.has(userId))) throw fail(403, '没有此设备的权限');
}
// The permission `authorize` hands the device for a user's command (the shape NativeRuntime.Authorize reads).
function permissionFor(device, userId, commandId) {
  const base = { userId, grantVersion: String(device.grantVersion), commandId, sessionId: 'relay-stub' };
  if (userId === device.ownerUserId) return { ...base, owner: true, chatRead: true, chatSend: true, fileDownload: true, projects: [] };
  const grant = device.grants.get(userId);
  if (!grant) return null;
  const projects = (grant.projects || []).map(p => {
    const known = device.catalog.find(c => c.id === p.id);
    return known && { id: known.id, name: known.name || '', cwd: known.cwd, read: bool(p.read), send: bool(p.send) };
  }).filter(Boolean).slice(0, 20);
  return { ...base, owner: false, chatRead: bool(grant.chatRead), chatSend: bool(grant.chatSend), fileDownload: bool(grant.fileDownload), projects };
}
function notify(device, message) {
  for (const socket of device.sockets) if (socket.readyState === 1) socket.send(JSON.stringify({ ...message, deviceId: device.deviceId }));
}

const deviceActions = {
  register(device, body, req) {
    const [id, token] = split(req.headers['x-hud-device']);
    if (!id || id !== body.deviceId || token !== body.deviceToken || !/^[0-9a-f]{64}$/.test(body.phoneToken || '')) throw fail(400, '设备凭据无效');
    let known = devices.get(id);
    if (known && !same(known.deviceToken, token)) throw fail(401, '设备凭据无效');
    if (!known) devices.set(id, known = { deviceId: id, deviceToken: token, ownerUserId: null, catalog: [], queue: [], pending: new Map(), grants: new Map(), grantVersion: 1, signals: [], notifications: [], sockets: new Set(), seq: 0 });
    Object.assign(known, { phoneToken: body.phoneToken, label: String(body.label || '').slice(0, 100) });
    return { ok: true, deviceId: id, ownerUserId: known.ownerUserId };
  },
  poll(device) {
    const command = device.queue.shift() || null;
    return { ownerUserId: device.ownerUserId, command: command && command.wire };
  },
  result(device, body) {
    const command = device.pending.get(body.id);
    if (!command) throw fail(404, '命令不存在或已过期');
    device.pending.delete(body.id);
    command.done({ id: body.id, status: body.status, body: body.body ?? null });
    return { ok: true };
  },
  authorize(device, body) {
    const command = device.pending.get(body.id);
    if (!command) throw fail(404, '命令不存在或已过期');
    if (command.userId === null) throw fail(403, '配对设备的命令无需授权');
    const permission = permissionFor(device, command.userId, body.id);
    if (!permission) throw fail(403, '该用户没有此设备的权限');
    return { permission };
  },
  catalog(device, body) {
    if (!Array.isArray(body.projects)) throw fail(400, 'projects 无效');
    device.catalog = body.projects.filter(p => p && typeof p.id === 'string' && typeof p.cwd === 'string').map(p => ({ id: p.id, name: p.name || '', cwd: p.cwd }));
    return { ok: true, count: device.catalog.length };
  },
  claim_code(device) {
    for (const [code, row] of claims) if (row.deviceId === device.deviceId) claims.delete(code);
    let code;
    do code = Array.from(randomBytes(8), b => 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789'[b % 32]).join(''); while (claims.has(code));
    const expiresAt = now() + claimTtl;
    claims.set(code, { deviceId: device.deviceId, expiresAt });
    return { code, expiresAt };
  },
  'realtime-ticket'(device, body, req) {
    const ticket = hex(24);
    tickets.set(ticket, { deviceId: device.deviceId, expiresAt: Date.now() + 60000 });
    return { enabled: true, url: `ws://127.0.0.1:${server.address().port}/ws`, ticket, expiresIn: 60 };
  },
  'realtime-signal'(device, body) {
    device.signals.push({ seq: ++device.seq, threadId: body.threadId, notificationState: body.notificationState || {}, at: Date.now() });
    if (device.signals.length > 500) device.signals.shift();
    return { ok: true };
  },
  'notification-event'(device, body) {
    if (!Array.isArray(body.events)) throw fail(400, 'events 无效');
    let accepted = 0;
    for (const event of body.events) {
      if (!event || device.notifications.some(e => e.eventId === event.eventId)) continue;
      device.notifications.push({ ...event, seq: ++device.seq, at: Date.now() }); accepted++;
    }
    if (device.notifications.length > 500) device.notifications.splice(0, device.notifications.length - 500);
    return { ok: true, accepted };
  }
};

const phoneActions = {
  // { method, path, body } -> waits for the device: { id, status, body }. From a user, the command carries permission: true.
  async phone_command(phone, body) {
    const { device, userId } = phone;
    requireAccess(phone, false);
    if (typeof body.method !== 'string' || typeof body.path !== 'string') throw fail(400, 'method 和 path 必填');
    const id = hex(16);
    const wire = { id, method: body.method, path: body.path, body: body.body ?? null };
    if (userId !== null) wire.permission = true;
    const answer = await new Promise(resolve => {
      const timer = setTimeout(() => {
        device.pending.delete(id);
        device.queue = device.queue.filter(c => c.wire.id !== id);
        resolve(null);
      }, commandTimeout);
      const command = { wire, userId, done: value => { clearTimeout(timer); resolve(value); } };
      device.queue.push(command);
      device.pending.set(id, command);
      notify(device, { type: 'request-ready' });
    });
    if (!answer) throw fail(504, '设备没有在时限内返回结果');
    return answer;
  },
  // { code } as X-Hud-User -> { deviceId, ownerUserId }
  claim(phone, body) {
    if (phone.userId === null) throw fail(401, '认领需要 X-Hud-User');
    const code = String(body.code || '').trim().toUpperCase(), row = claims.get(code);
    if (!row) throw fail(404, '认领码无效');
    if (row.expiresAt <= now()) throw fail(410, '认领码已过期');
    claims.delete(code);
    const device = devices.get(row.deviceId);
    if (device.ownerUserId !== phone.userId) { device.ownerUserId = phone.userId; device.grants.clear(); device.grantVersion++; }
    notify(device, { type: 'device-updated' });
    return { deviceId: device.deviceId, ownerUserId: device.ownerUserId };
  },
  // owner: { deviceId, userId, permission: { chatRead, chatSend, fileDownload, projects: [{ id, read, send }] } | null }
  grant(phone, body) {
    requireAccess(phone, true);
    const { device } = phone;
    if (typeof body.userId !== 'string' || !body.userId || body.userId === device.ownerUserId) throw fail(400, 'userId 无效');
    if (body.permission) device.grants.set(body.userId, body.permission); else device.grants.delete(body.userId);
    device.grantVersion++;
    notify(device, { type: 'device-updated' });
    return { ok: true, permission: permissionFor(device, body.userId, null) };
  },
  catalog(phone) { requireAccess(phone, true); return { projects: phone.device.catalog }; },
  signals(phone) { requireAccess(phone, false); return { signals: phone.device.signals }; },
  notifications(phone) { requireAccess(phone, false); return { events: phone.device.notifications }; }
};

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', chunk => chunks.push(chunk));
    req.on('end', () => {
      const text = Buffer.concat(chunks).toString('utf8');
      try { const value = text ? JSON.parse(text) : {}; resolve(value && typeof value === 'object' && !Array.isArray(value) ? value : {}); }
      catch { reject(fail(400, 'JSON 无效')); }
    });
    req.on('error', reject);
  });
}

const server = http.createServer(async (req, res) => {
  const send = (status, value) => { const text = JSON.stringify(value); res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': Buffer.byteLength(text), 'Cache-Control': 'no-store' }); res.end(text); };
  try {
    const url = new URL(req.url, 'http://127.0.0.1');
    if (!url.pathname.endsWith('/relay.php')) throw fail(404, 'not found');
    const action = url.searchParams.get('action') || '';
    const body = req.method === 'POST' ? await readBody(req) : {};
    if (Object.hasOwn(deviceActions, action) && req.headers['x-hud-device'])
      return send(200, await deviceActions[action](action === 'register' ? null : deviceOf(req), body, req));
    if (Object.hasOwn(phoneActions, action)) return send(200, await phoneActions[action](phoneOf(req, url, body), body));
    throw Object.hasOwn(deviceActions, action) ? fail(401, '缺少 X-Hud-Device') : fail(400, '未知操作');
  } catch (error) {
    if (!res.headersSent) send(error.status || 500, { error: error.message });
  }
});

const sockets = new WebSocketServer({ server, path: '/ws' });
sockets.on('connection', socket => {
  let device = null;
  const deadline = setTimeout(() => { if (!device) socket.close(4401, 'authenticate timeout'); }, 8000);
  socket.on('message', data => {
    let message; try { message = JSON.parse(String(data)); } catch { return; }
    if (message.type === 'authenticate' && !device) {
      const row = tickets.get(message.ticket);
      tickets.delete(message.ticket);
      const target = row && row.expiresAt > Date.now() && devices.get(row.deviceId);
      if (!target) { socket.send(JSON.stringify({ type: 'error', error: 'ticket 无效' })); return socket.close(4401, 'bad ticket'); }
      device = target; clearTimeout(deadline); device.sockets.add(socket);
      socket.send(JSON.stringify({ type: 'ready', deviceId: device.deviceId, heartbeatMs }));
      if (device.queue.length) socket.send(JSON.stringify({ type: 'request-ready', deviceId: device.deviceId }));
    } else if (message.type === 'ping' && device) socket.send(JSON.stringify({ type: 'pong' }));
  });
  socket.on('close', () => { clearTimeout(deadline); if (device) device.sockets.delete(socket); });
  socket.on('error', () => {});
});

function stop() {
  for (const client of sockets.clients) client.terminate();
  sockets.close(); server.close(); server.closeAllConnections();
  process.exit(0);
}
process.on('SIGTERM', stop);
process.on('SIGINT', stop);
server.listen(Number(process.argv[2] ?? env.RELAY_PORT ?? 0), '127.0.0.1', () => console.log(`listening ${server.address().port}`));
