// Stand-in for the OpenAI model service (Responses API over SSE) that `codex` 0.171.0 calls; the real service is
// not reachable here. Replies are computed from the last input so tests can predict them:
//   "run: <cmd>"          -> a call to codex's shell tool (exec_command, require_escalated so the app-server asks approval);
//                            the next request carries its function_call_output and the reply is "ran: <output>"
//   "wait: <secs> <text>" -> "echo: <text>" after <secs> seconds (a turn that stays running)
//   anything else         -> "echo: <text>"
// Every response carries x-codex-primary-* / x-codex-secondary-* rate-limit headers: used percent = tokens counted so
// far (input ~ body chars/4, output ~ item chars/4) over 500,000 (primary, 300 min) or 5,000,000 (secondary, 10080 min),
// floored to an integer (the app-server's usedPercent is an int); reset-at = server start + window.
// Usage: node server.mjs --codex-home DIR   (listens on a free port, printed as stdout's first line, and writes
// DIR/config.toml naming this server as the model provider).
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';

const home = process.argv[process.argv.indexOf('--codex-home') + 1];
const started = Math.floor(Date.now() / 1000), windows = { primary: [500000, 300], secondary: [5000000, 10080] };
let counted = 0, seq = 0;

const text = content => (Array.isArray(content) ? content : []).map(c => c.text ?? '').join('');
function plan(body) {
  const input = Array.isArray(body.input) ? body.input : [], last = input[input.length - 1] ?? {};
  if (last.type === 'function_call_output') {
    const out = typeof last.output === 'string' ? last.output : text(last.output?.content ?? last.output);
    const i = out.indexOf('Output:\n');
    return { reply: 'ran: ' + (i >= 0 ? out.slice(i + 8) : out).trim() };
  }
  const user = [...input].reverse().find(x => x.type === 'message' && x.role === 'user');
  const said = text(user?.content).trim();
  let m = /^run:\s*([\s\S]+)$/.exec(said);
  if (m) {
    return { call: { name: 'exec_command', arguments: { cmd: m[1].trim(), sandbox_permissions: 'require_escalated', justification: 'Stub model wants to run this command' } } };
  }
  m = /^wait:\s*([\d.]+)\s*([\s\S]*)$/.exec(said);
  if (m) return { delay: Number(m[1]) * 1000, reply: 'echo: ' + m[2].trim() };
  return { reply: 'echo: ' + said };
}

function limits() {
  const h = {};
  for (const [name, [budget, minutes]] of Object.entries(windows)) {
    h[`x-codex-${name}-used-percent`] = String(Math.min(100, Math.floor(100 * counted / budget)));
    h[`x-codex-${name}-window-minutes`] = String(minutes);
    h[`x-codex-${name}-reset-at`] = String(started + minutes * 60);
  }
  return h;
}

const server = http.createServer((req, res) => {
  let raw = '';
  req.on('data', c => raw += c);
  req.on('end', () => {
    if (req.method !== 'POST' || !/\/responses$/.test(req.url.split('?')[0])) { res.writeHead(404, { 'content-type': 'application/json' }); return res.end('{"error":{"message":"not found"}}'); }
    let body; try { body = JSON.parse(raw); } catch { res.writeHead(400); return res.end(); }
    const n = ++seq, p = plan(body), id = `resp_${n}`;
    const item = p.call
      ? { type: 'function_call', id: `fc_${n}`, call_id: `call_${n}`, name: p.call.name, arguments: JSON.stringify(p.call.arguments) }
      : { type: 'message', role: 'assistant', id: `msg_${n}`, content: [{ type: 'output_text', text: p.reply, annotations: [] }] };
    const usage = { input_tokens: Math.ceil(raw.length / 4), input_tokens_details: { cached_tokens: 0 }, output_tokens: Math.ceil(JSON.stringify(item).length / 4), output_tokens_details: { reasoning_tokens: 0 } };
    usage.total_tokens = usage.input_tokens + usage.output_tokens; counted += usage.total_tokens;
    res.writeHead(200, { 'content-type': 'text/event-stream', 'cache-control': 'no-cache', ...limits() });
    const send = ev => res.write(`event: ${ev.type}\ndata: ${JSON.stringify(ev)}\n\n`);
    send({ type: 'response.created', response: { id, status: 'in_progress' } });
    const finish = () => {
      if (item.type === 'message') {
        send({ type: 'response.output_item.added', output_index: 0, item: { ...item, content: [] } });
        send({ type: 'response.output_text.delta', output_index: 0, content_index: 0, item_id: item.id, delta: p.reply });
      }
      send({ type: 'response.output_item.done', output_index: 0, item });
      send({ type: 'response.completed', response: { id, status: 'completed', output: [item], usage } });
      res.end();
    };
    const timer = setTimeout(finish, p.delay ?? 0);
    res.on('close', () => clearTimeout(timer));
  });
});

server.listen(0, '127.0.0.1', () => {
  const actual = server.address().port;
  fs.mkdirSync(home, { recursive: true });
  fs.writeFileSync(path.join(home, 'config.toml'), `model = "stub-model"
model_provider = "stub"
approval_policy = "on-request"
sandbox_mode = "workspace-write"
check_for_update_on_startup = false

[model_providers.stub]
name = "Stub model"
base_url = "http://127.0.0.1:${actual}/v1"
wire_api = "responses"
request_max_retries = 0
stream_max_retries = 0
`);
  process.stdout.write(actual + '\n');
});
