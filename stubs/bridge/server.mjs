// Stand-in for the Orchestratus bridge process, which is not part of this repository.
// SessionBridgeClient starts it as `node bridge/server.mjs --parent=PID --version=V` and talks HTTP
// to it. It keeps real state (sessions, events, drafts, groups, flags, files, clients, selections,
// log) but has no model: a sent turn is recorded, runs for a while so that stop and the send modes
// have something to act on, and ends with one assistant event saying that no model is connected.
// Node's built-in modules only.
import http from 'node:http';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import crypto from 'node:crypto';
import { fileURLToPath } from 'node:url';

const args = Object.fromEntries(process.argv.slice(2)
  .filter((arg) => arg.startsWith('--'))
  .map((arg) => { const [key, ...rest] = arg.slice(2).split('='); return [key, rest.join('=')]; }));
const here = path.dirname(fileURLToPath(import.meta.url));
const dataDir = path.resolve(process.env.ORCHESTRATUS_BRIDGE_DATA || path.join(here, 'data'));
const sessionsDir = path.join(dataDir, 'sessions');
const logPath = path.join(dataDir, 'bridge.log');
const localToken = process.env.ORCHESTRATUS_TOKEN || '';
const turnMs = Number(process.env.ORCHESTRATUS_BRIDGE_TURN_MS || 1500);
const rulesFolder = process.env.ORCHESTRATUS_RULES_FOLDER || '';
const noModel = 'Модель не подключена: это заместитель моста,';
const noModelTail = ' ответ не сгенерирован.';

fs.mkdirSync(sessionsDir, { recursive: true });

function log(text) {
  try { fs.appendFileSync(logPath, `${new Date().toISOString()} ${text}\n`); } catch { }
}

function writeJson(file, value) {
  fs.writeFileSync(file + '.tmp', JSON.stringify(value, null, 1));
  fs.renameSync(file + '.tmp', file);
}

function readJson(file, fallback) {
  try { return JSON.parse(fs.readFileSync(file, 'utf8')); } catch { return fallback; }
}

// The server id is kept across restarts: the client prefixes its per-session settings with it.
const serverFile = path.join(dataDir, 'server.json');
const serverId = readJson(serverFile, null)?.id || crypto.randomBytes(6).toString('hex');
writeJson(serverFile, { id: serverId });

// ---- sessions ---------------------------------------------------------------------------------

const sessions = new Map();
for (const name of fs.readdirSync(sessionsDir).filter((file) => file.endsWith('.json'))) {
  const record = readJson(path.join(sessionsDir, name), null);
  if (record?.id) sessions.set(record.id, record);
}
const turns = new Map(); // sessionId -> { client, timers, queue }

function sessionFile(id) { return path.join(sessionsDir, id + '.json'); }
// Only what happens in the transcript (a turn, its answer, an erase, an import) is use and moves
// the session up the list; flags, names, groups and drafts are not.
function save(session, used = false) {
  if (used) session.updatedAt = new Date().toISOString();
  writeJson(sessionFile(session.id), session);
}

function newSession(title, from = {}) {
  const id = crypto.randomUUID();
  const now = new Date().toISOString();
  const session = {
    title: '', group: '', favorite: false, archived: false, unread: false, draft: '', files: [], events: [],
    approvals: [], seq: 0, mode: 'act', tools: [], ...from,
    id, cwd: path.join(dataDir, 'work', id), createdAt: from.createdAt || now, updatedAt: now,
  };
  session.title = title || session.title || 'Новая сессия';
  fs.mkdirSync(session.cwd, { recursive: true });
  sessions.set(id, session);
  save(session);
  return session;
}

function normalizeGroup(name) { return String(name ?? '').replace(/\s+/g, ' ').trim(); }

function holderFor(session, client) {
  const turn = turns.get(session.id);
  // A released turn has no holder: it is nobody's, not everybody else's.
  if (turn?.client && turn.client === client) return 'ours';
  if (selectors(session.id).includes(client)) return 'selected';
  if (turn?.client || selectors(session.id).length > 0) return 'remote-selected';
  return 'none';
}

function row(session, client) {
  return {
    id: session.id, title: session.title, holder: holderFor(session, client), server: serverId,
    group: session.group, isFavorited: session.favorite, isRunning: turns.has(session.id), occupied: false,
    archived: session.archived, unread: session.unread, hasDraft: session.draft.length > 0, contextPercent: null,
    updatedAt: session.updatedAt, startedAt: session.createdAt, planned: false,
    status: turns.has(session.id) ? 'идёт ход' : '', source: 'stand-in', model: '', cwd: session.cwd,
  };
}

function rows(client, limit = Infinity) {
  return [...sessions.values()]
    .sort((a, b) => String(b.updatedAt).localeCompare(String(a.updatedAt)))
    .slice(0, limit)
    .map((session) => row(session, client));
}

// ---- clients and the stream -------------------------------------------------------------------

const clients = new Map(); // id -> { id, remote, selections: Map(key -> sessionId), streams: Set(res) }

function clientOf(id, remote) {
  let client = clients.get(id);
  if (!client) clients.set(id, client = { id, remote, selections: new Map(), streams: new Set() });
  client.remote = remote;
  return client;
}

function selectors(sessionId) {
  return [...clients.values()].filter((client) => [...client.selections.values()].includes(sessionId)).map((client) => client.id);
}

function send(res, message) { res.write(`data: ${JSON.stringify(message)}\n\n`); }

function toClient(client, message) { for (const res of client.streams) send(res, message); }

function toSelectors(sessionId, message) {
  for (const id of selectors(sessionId)) toClient(clients.get(id), message);
}

let rowsPending = false;
function pushRows() {
  if (rowsPending) return;
  rowsPending = true;
  setTimeout(() => {
    rowsPending = false;
    for (const client of clients.values()) toClient(client, { type: 'sessions', server: serverId, sessions: rows(client.id) });
  }, 30);
}

function pushSnapshot(session, client) {
  const message = { type: 'snapshot', sessionId: session.id, events: session.events };
  if (client) toClient(client, message); else toSelectors(session.id, message);
  for (const approval of session.approvals) {
    const ask = { type: 'approval', sessionId: session.id, ...approval };
    if (client) toClient(client, ask); else toSelectors(session.id, ask);
  }
}

function append(session, ...events) {
  session.events.push(...events);
  save(session, true);
  toSelectors(session.id, { type: 'patch', sessionId: session.id, appended: events, updated: [], indexes: [] });
}

function sayBye(client, reason) {
  for (const res of client.streams) { send(res, { type: 'bye', reason }); res.end(); }
  const closed = client.streams.size;
  client.streams.clear();
  return closed;
}

// ---- turns ------------------------------------------------------------------------------------

function textEvent(session, kind, text) {
  return { id: `e${++session.seq}#0`, kind, text, ts: Date.now() };
}

function startTurn(session, client, text) {
  const turn = { client, timers: [], queue: [] };
  turns.set(session.id, turn);
  session.unread = false;
  append(session, textEvent(session, 'user', text));
  // No model answers: halfway the turn says so, and the rest of the sentence grows in at its end.
  turn.timers.push(setTimeout(() => append(session, turn.answer = textEvent(session, 'assistant', noModel)), turnMs / 2));
  turn.timers.push(setTimeout(() => endTurn(session), turnMs));
  log(`ход начат: ${session.id}`);
  pushRows();
}

// The turn's answer is finished: grown to its whole sentence, or given whole when it had not begun.
function finish(session) {
  const turn = turns.get(session.id);
  if (!turn) return null;
  turn.timers.forEach(clearTimeout);
  turns.delete(session.id);
  if (turn.answer) {
    turn.answer.text += noModelTail;
    toSelectors(session.id, { type: 'grown', sessionId: session.id, chunks: [{ id: turn.answer.id, text: noModelTail, ts: Date.now() }] });
  } else {
    append(session, textEvent(session, 'assistant', noModel + noModelTail));
  }
  return turn;
}

function endTurn(session) {
  const turn = finish(session);
  if (!turn) return;
  // The answer is unread only where no client has the session open.
  if (selectors(session.id).length === 0) session.unread = true;
  save(session, true);
  log(`ход закончен: ${session.id}`);
  if (turn.queue.length > 0) startTurn(session, turn.client, turn.queue.join('\n\n'));
  pushRows();
}

// Stop ends the turn at once; tools still running are marked interrupted.
function stopTurn(session) {
  if (!finish(session)) return;
  const updated = [];
  const indexes = [];
  session.events.forEach((event, index) => {
    if (event.status !== 'running') return;
    event.status = 'interrupted';
    updated.push(event);
    indexes.push(index);
  });
  save(session, true);
  if (updated.length > 0) toSelectors(session.id, { type: 'patch', sessionId: session.id, appended: [], updated, indexes });
  log(`ход остановлен: ${session.id}`);
  pushRows();
}

function sendTurn(session, client, body) {
  session.mode = body.mode === 'plan' ? 'plan' : 'act';
  try { session.tools = typeof body.tools === 'string' ? JSON.parse(body.tools) : body.tools ?? []; } catch { session.tools = []; }
  const text = String(body.text ?? '');
  const turn = turns.get(session.id);
  if (!turn) { startTurn(session, client, text); return 'started'; }
  if (body.send === 'queue') { turn.queue.push(text); save(session); return 'queued'; }
  if (body.send === 'abort') { turn.queue = []; stopTurn(session); startTurn(session, client, text); return 'interrupted'; }
  // Steer: the text joins the running turn at once.
  append(session, textEvent(session, 'user', text));
  return 'steered';
}

// ---- requests ---------------------------------------------------------------------------------

function remoteSettings() {
  const base = process.env.LOCALAPPDATA || process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share');
  const file = process.env.ORCHESTRATUS_REMOTE_FILE?.trim() || path.join(base, 'Orchestratus', 'remote.json');
  return readJson(file, {});
}

// The local token, or the inbound token of the remote settings from an allowed address.
function authorize(req) {
  let token = '';
  try { token = decodeURIComponent(req.headers['x-orchestratus-token'] || ''); } catch { }
  if (localToken.length > 0 && token === localToken) return { remote: false };
  const settings = remoteSettings();
  const address = String(req.socket.remoteAddress || '').replace(/^::ffff:/, '');
  const allowed = String(settings.allow || '').split(/[\s,;]+/).filter(Boolean);
  if (settings.token && token === settings.token && allowed.includes(address)) return { remote: true };
  return null;
}

function cookieClient(req) {
  const match = /(?:^|;\s*)orch_client=([^;]+)/.exec(req.headers.cookie || '');
  return match ? decodeURIComponent(match[1]) : '';
}

function reply(res, status, value) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify(value));
}

async function body(req) {
  let text = '';
  for await (const chunk of req) text += chunk;
  return text;
}

function fileIn(session, file) {
  return path.resolve(session.cwd, String(file ?? ''));
}

function rulesCheck(name) {
  if (!name) return { name: '', ok: true, reason: '' };
  const places = [rulesFolder && path.join(rulesFolder, name), path.join(process.cwd(), name)].filter(Boolean);
  const ok = places.some((place) => fs.existsSync(place));
  return { name, ok, reason: ok ? '' : `файл правил «${name}» не найден` };
}

function tail(lines) {
  try {
    const text = fs.readFileSync(logPath, 'utf8').split('\n').filter(Boolean);
    return { size: fs.statSync(logPath).size, path: logPath, lines: text.slice(-lines) };
  } catch { return { size: 0, path: logPath, lines: [] }; }
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://bridge');
  const parts = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  const auth = authorize(req);
  if (!auth) return reply(res, 403, { error: 'неверный токен' });
  const text = req.method === 'POST' ? await body(req) : '';
  let input = {};
  try { input = text ? JSON.parse(text) : {}; } catch { return reply(res, 400, { error: 'тело запроса не JSON' }); }
  const route = `${req.method} ${parts[0] ?? ''}${parts.length > 2 ? ' ' + parts[2] : ''}`;

  if (route === 'POST handshake') {
    const id = String(req.headers['x-orchestratus-client'] || crypto.randomBytes(8).toString('hex'));
    clientOf(id, auth.remote);
    res.setHeader('Set-Cookie', `orch_client=${encodeURIComponent(id)}; Path=/; HttpOnly`);
    log(`рукопожатие: ${id}${auth.remote ? ' (удалённый)' : ''}`);
    return reply(res, 200, { client: id, server: serverId, rules: rulesCheck(String(input.rulesName ?? '')) });
  }
  // Only a handshake registers a client; a request without one acts for nobody in particular.
  const client = clients.get(cookieClient(req)) ?? { id: '', remote: auth.remote, selections: new Map(), streams: new Set() };

  if (route === 'GET stream') {
    res.writeHead(200, { 'Content-Type': 'text/event-stream', 'Cache-Control': 'no-cache' });
    client.streams.add(res);
    const ping = setInterval(() => res.write(': ping\n\n'), 15000);
    req.on('close', () => { clearInterval(ping); client.streams.delete(res); });
    send(res, { type: 'sessions', server: serverId, sessions: rows(client.id) });
    for (const id of new Set(client.selections.values())) if (sessions.has(id)) pushSnapshot(sessions.get(id), client);
    return;
  }
  if (route === 'GET sessions' && parts.length === 1) {
    const limit = Number(url.searchParams.get('limit')) || Infinity;
    return reply(res, 200, { sessions: rows(client.id, limit) });
  }
  if (route === 'POST sessions' && parts.length === 1) {
    const session = newSession(normalizeGroup(input.title));
    log(`создана сессия ${session.id}`);
    pushRows();
    return reply(res, 200, { sessionId: session.id, title: session.title });
  }
  if (route === 'POST sessions' && parts[1] === 'pack') {
    const session = newSession('', { ...input, id: undefined, cwd: undefined, approvals: input.approvals ?? [] });
    log(`сессия принята: ${session.id}`);
    pushRows();
    return reply(res, 200, { sessionId: session.id, title: session.title });
  }
  if (route === 'GET drafts') {
    const drafts = Object.fromEntries([...sessions.values()].filter((s) => s.draft).map((s) => [s.id, s.draft]));
    return reply(res, 200, { drafts });
  }
  if (route === 'POST select') {
    const key = String(input.key ?? '');
    const id = String(input.sessionId ?? '');
    if (id) client.selections.set(key, id); else client.selections.delete(key);
    if (sessions.has(id)) pushSnapshot(sessions.get(id), client);
    pushRows();
    return reply(res, 200, { ok: true });
  }
  if (route === 'POST groups' && parts[1] === 'rename') {
    const from = normalizeGroup(input.from).toLowerCase();
    let changed = 0;
    for (const session of sessions.values()) {
      if (!from || normalizeGroup(session.group).toLowerCase() !== from) continue;
      session.group = normalizeGroup(input.to);
      save(session);
      changed++;
    }
    pushRows();
    return reply(res, 200, { changed });
  }
  if (route === 'POST groups' && parts[1] === 'assign') {
    let changed = 0;
    for (const id of input.ids ?? []) {
      const session = sessions.get(id);
      if (!session || session.group === normalizeGroup(input.group)) continue;
      session.group = normalizeGroup(input.group);
      save(session);
      changed++;
    }
    pushRows();
    return reply(res, 200, { changed });
  }
  if (route === 'GET stats') {
    const remote = [...clients.values()].filter((item) => item.remote).length;
    return reply(res, 200, { ok: true, memory: { rss: process.memoryUsage().rss }, remote });
  }
  if (route === 'GET clients') {
    const list = [...clients.values()].filter((item) => item.remote).map((item) => ({
      client: item.id,
      sessions: [...sessions.values()]
        .filter((s) => turns.get(s.id)?.client === item.id || [...item.selections.values()].includes(s.id))
        .map((s) => ({ running: turns.has(s.id), id: s.id, title: s.title })),
    }));
    return reply(res, 200, { clients: list });
  }
  if (route === 'POST clients disconnect') {
    const target = clients.get(parts[1]);
    if (!target) return reply(res, 404, { error: 'клиент не найден' });
    const closed = sayBye(target, 'сервер отключил клиента');
    clients.delete(target.id);
    log(`клиент отключён: ${target.id}`);
    pushRows();
    return reply(res, 200, { closed });
  }
  if (route === 'GET server') {
    const events = [...sessions.values()].reduce((sum, s) => sum + s.events.length, 0);
    const messages = [...sessions.values()].reduce((sum, s) => sum + s.events.filter((e) => e.kind === 'user' || e.kind === 'assistant').length, 0);
    const memory = process.memoryUsage();
    return reply(res, 200, {
      id: serverId, version: args.version || '', port: server.address().port,
      clients: [...clients.values()].filter((item) => item.streams.size > 0).length,
      memory: { rss: memory.rss, heapUsed: memory.heapUsed }, caches: { events, messages },
      log: tail(Number(url.searchParams.get('lines')) || 200),
    });
  }
  if (route === 'POST bye') {
    sayBye(client, 'клиент попрощался');
    clients.delete(client.id);
    log(`клиент попрощался: ${client.id}`);
    pushRows();
    return reply(res, 200, { ok: true });
  }
  if (route === 'POST shutdown') {
    // Only this machine's own client may stop its bridge.
    if (auth.remote) return reply(res, 403, { error: 'остановить мост может только свой клиент' });
    reply(res, 200, { ok: true });
    return shutdown('мост остановлен');
  }

  if (parts[0] !== 'sessions' || parts.length < 3) return reply(res, 404, { error: 'нет такого запроса' });
  const session = sessions.get(parts[1]);
  if (!session) return reply(res, 404, { error: 'сессия не найдена' });
  const flag = (name) => { session[name] = input.value === true; save(session); pushRows(); return reply(res, 200, { ok: true }); };

  switch (route) {
    case 'POST sessions send': {
      const action = sendTurn(session, client.id, input);
      return reply(res, 200, { ok: true, action });
    }
    case 'POST sessions stop':
      stopTurn(session);
      return reply(res, 200, { ok: true });
    case 'POST sessions release':
      // The session is freed from every client's selection and its running turn from its holder.
      for (const other of clients.values()) for (const [key, id] of other.selections) if (id === session.id) other.selections.delete(key);
      if (turns.has(session.id)) turns.get(session.id).client = '';
      pushRows();
      return reply(res, 200, { ok: true });
    case 'POST sessions erase': {
      fs.copyFileSync(sessionFile(session.id), sessionFile(session.id) + '.bak');
      const gone = (event) => (input.blocks ?? []).some((ref) => ref.kind === 'tool'
        ? ref.callId && event.callId === ref.callId
        : event.id === `${ref.entry}#${ref.record}`);
      session.events = session.events.filter((event) => !gone(event));
      save(session, true);
      pushSnapshot(session);
      pushRows();
      return reply(res, 200, { ok: true });
    }
    case 'POST sessions delete':
      stopTurn(session);
      sessions.delete(session.id);
      fs.rmSync(sessionFile(session.id), { force: true });
      log(`удалена сессия ${session.id}`);
      pushRows();
      return reply(res, 200, { ok: true });
    case 'GET sessions pack':
      return reply(res, 200, session);
    case 'POST sessions retire':
      stopTurn(session);
      sessions.delete(session.id);
      fs.rmSync(sessionFile(session.id), { force: true });
      log(`сессия передана: ${session.id}`);
      pushRows();
      return reply(res, 200, { ok: true });
    case 'GET sessions draft':
      return reply(res, 200, { text: session.draft });
    case 'POST sessions draft': {
      const draft = String(input.text ?? '');
      const changed = draft !== session.draft;
      if (changed) {
        session.draft = draft;
        save(session);
        for (const other of clients.values()) if (other.id !== client.id) toClient(other, { type: 'draft', sessionId: session.id, text: draft });
        pushRows();
      }
      return reply(res, 200, { changed, text: draft });
    }
    case 'GET sessions events':
      return reply(res, 200, { events: session.events });
    case 'GET sessions calls': {
      const call = session.events.find((event) => event.kind === 'tool' && event.callId === parts[3]);
      if (!call) return reply(res, 404, { error: 'вызов не найден' });
      return reply(res, 200, { callId: call.callId, tool: call.tool ?? '', path: call.path ?? '', input: call.input ?? null, result: String(call.result ?? '') });
    }
    case 'GET sessions file': {
      const file = fileIn(session, url.searchParams.get('path'));
      const exists = fs.existsSync(file) && fs.statSync(file).isFile();
      return reply(res, 200, { path: url.searchParams.get('path') ?? '', text: exists ? fs.readFileSync(file, 'utf8') : '', exists });
    }
    case 'POST sessions file': {
      const file = fileIn(session, input.path);
      fs.mkdirSync(path.dirname(file), { recursive: true });
      fs.writeFileSync(file, String(input.text ?? ''));
      log(`записан файл ${file}`);
      return reply(res, 200, { ok: true });
    }
    case 'GET sessions files':
      return reply(res, 200, { files: session.files });
    case 'POST sessions files':
      session.files = (input.files ?? []).map(String);
      save(session);
      return reply(res, 200, { files: session.files });
    case 'POST sessions approval': {
      const index = session.approvals.findIndex((approval) => approval.id === input.id);
      if (index < 0) return reply(res, 404, { error: 'запрос подтверждения не найден' });
      session.approvals.splice(index, 1);
      save(session);
      log(`подтверждение ${input.id}: ${input.answer}`);
      return reply(res, 200, { ok: true });
    }
    case 'POST sessions title':
      session.title = normalizeGroup(input.title) || session.title;
      save(session);
      pushRows();
      return reply(res, 200, { ok: true });
    case 'POST sessions group':
      session.group = normalizeGroup(input.group);
      save(session);
      pushRows();
      return reply(res, 200, { ok: true });
    case 'POST sessions archive': return flag('archived');
    case 'POST sessions unread': return flag('unread');
    case 'POST sessions favorite': return flag('favorite');
  }
  return reply(res, 404, { error: 'нет такого запроса' });
}

const server = http.createServer((req, res) => {
  handle(req, res).catch((error) => {
    log(`ошибка: ${error.message}`);
    if (!res.headersSent) reply(res, 500, { error: error.message });
    else res.end();
  });
});

function shutdown(reason) {
  for (const client of clients.values()) sayBye(client, reason);
  log(reason);
  server.close();
  setTimeout(() => process.exit(0), 100);
}

// The bridge lives as long as the program that started it.
const parent = Number(args.parent);
if (parent > 0) {
  setInterval(() => {
    try { process.kill(parent, 0); } catch { shutdown('родительский процесс завершился'); }
  }, 1000).unref();
}

server.listen(Number(process.env.ORCHESTRATUS_BRIDGE_PORT || 0), '127.0.0.1', () => {
  log(`мост запущен: сервер ${serverId}, порт ${server.address().port}`);
  console.log(JSON.stringify({ ready: true, port: server.address().port }));
});
