// Stand-in for the Codex desktop app's bundled `codex-app-tools` MCP server (plugins/cache/openai-bundled/codex-app-tools/<ver>/server.mjs).
// The real one talks to the desktop app over the pipe named by CODEX_APP_TOOLS_PIPE_PATH; this one keeps the desktop's
// threads in a JSON file at that path instead (created with one sample chat if absent; re-read on every call):
//   { "threads": [ { "id", "title", "kind": "chatgpt"|"codex", "pinned"?: bool, "unread"?: bool, "cwd"?, "projectId"?,
//                    "turns": [ { "id", "status": "completed"|"inProgress"|..., "items": [
//                        { "type": "userMessage", "id", "content": [{ "type": "text", "text" }] },
//                        { "type": "agentMessage", "id", "text" } ] } ] } ],   // turns oldest first
//     "projects": [ { "id", "name", "path" } ],
//     "navigatedTo"?: threadId }                                                  // set by navigate_to_codex_page
// send_message_to_thread appends a completed turn: the prompt and the reply "echo: <prompt>".
// MCP JSON-RPC over stdio, one message per line: initialize, notifications/initialized, tools/list, tools/call.
import fs from 'node:fs';
import readline from 'node:readline';

const file = process.env.CODEX_APP_TOOLS_PIPE_PATH;
const sample = { threads: [{ id: 'chat-sample', title: 'Sample chat', kind: 'chatgpt', turns: [{ id: 'turn-1', status: 'completed', items: [
  { type: 'userMessage', id: 'turn-1-user', content: [{ type: 'text', text: 'hello' }] }, { type: 'agentMessage', id: 'turn-1-agent', text: 'echo: hello' }] }] }], projects: [] };
const load = () => { try { return JSON.parse(fs.readFileSync(file, 'utf8')); } catch (e) { if (e.code !== 'ENOENT') throw e; save(sample); return structuredClone(sample); } };
const save = state => { fs.writeFileSync(file + '.tmp', JSON.stringify(state, null, 2)); fs.renameSync(file + '.tmp', file); };
const find = (state, id) => { const t = (state.threads ?? []).find(x => x.id === id); if (!t) throw new Error(`Thread not found: ${id}`); return t; };
const row = t => ({ id: t.id, title: t.title ?? '', kind: t.kind ?? 'codex', cwd: t.cwd ?? null, projectId: t.projectId ?? null, unread: !!t.unread, status: status(t) });
const status = t => ({ type: (t.turns ?? []).at(-1)?.status === 'inProgress' ? 'active' : 'idle' });

const tools = {
  list_threads: { run: (a, s) => {
    const rows = (s.threads ?? []).slice(0, a.limit ?? 50);
    return { threads: rows.filter(t => !t.pinned).map(row), pinnedThreads: rows.filter(t => t.pinned).map(row) };
  } },
  list_projects: { run: (a, s) => ({ projects: s.projects ?? [] }) },
  read_thread: { run: (a, s) => {
    const t = find(s, a.threadId), turns = t.turns ?? [], end = a.cursor ? Number(a.cursor) : turns.length, start = Math.max(0, end - (a.turnLimit ?? 10));
    return { thread: row(t), turns: turns.slice(start, end).reverse(), page: { order: 'newest_first', nextCursor: start > 0 ? String(start) : null } };
  } },
  send_message_to_thread: { run: (a, s) => {
    const t = find(s, a.threadId), id = `turn-${(t.turns ??= []).length + 1}`;
    t.turns.push({ id, status: 'completed', items: [{ type: 'userMessage', id: `${id}-user`, content: [{ type: 'text', text: a.prompt ?? '' }] }, { type: 'agentMessage', id: `${id}-agent`, text: `echo: ${a.prompt ?? ''}` }] });
    save(s); return { success: true, threadId: t.id, turnId: id };
  } },
  navigate_to_codex_page: { run: (a, s) => { find(s, a.threadId); s.navigatedTo = a.threadId; save(s); return { success: true }; } },
  set_thread_read_state: { run: (a, s) => { find(s, a.threadId).unread = a.read === false; save(s); return { success: true }; } },
};

function handle(msg) {
  switch (msg.method) {
    case 'initialize': return { protocolVersion: msg.params?.protocolVersion ?? '2024-11-05', capabilities: { tools: {} }, serverInfo: { name: 'codex-app-tools', version: 'stub' } };
    case 'tools/list': return { tools: Object.keys(tools).map(name => ({ name })) };
    case 'tools/call': {
      const tool = tools[msg.params?.name];
      if (!tool) return { content: [{ type: 'text', text: `Unknown tool: ${msg.params?.name}` }], isError: true };
      try { return { content: [{ type: 'text', text: JSON.stringify(tool.run(msg.params.arguments ?? {}, load())) }] }; }
      catch (e) { return { content: [{ type: 'text', text: e.message }], isError: true }; }
    }
    default: throw Object.assign(new Error(`Method not found: ${msg.method}`), { code: -32601 });
  }
}

readline.createInterface({ input: process.stdin }).on('line', line => {
  if (!line.trim()) return;
  const msg = JSON.parse(line);
  if (msg.id === undefined || msg.id === null) return; // notifications (notifications/initialized, ...)
  let reply; try { reply = { jsonrpc: '2.0', id: msg.id, result: handle(msg) }; } catch (e) { reply = { jsonrpc: '2.0', id: msg.id, error: { code: e.code ?? -32603, message: e.message } }; }
  process.stdout.write(JSON.stringify(reply) + '\n');
});
