'use strict';
// The phone page: thread list, new thread, a thread (messages, pending action, queue, send, stop), status line.
const App = (() => {
  const $ = id => document.getElementById(id);
  const STATUS = { WORKING: '运行中', RESPONDING: '回复中', THINKING: '思考中', RUNNING: '运行中', EDITING: '修改中', COMMAND: '执行命令', TOOL: '调用工具', PLANNING: '规划中', 'NEED ACTION': '等待处理', READY: '就绪', IDLE: '空闲', DONE: '已完成', ERROR: '出错', STOPPED: '已停止', OFFLINE: '离线', completed: '已完成', interrupted: '已中断', failed: '失败', inProgress: '进行中' };
  const label = status => STATUS[status] || status || '';
  const busy = t => !!t && !['READY', 'IDLE', 'DONE', 'ERROR', 'STOPPED', 'OFFLINE', ''].includes(t.status || '');
  const badge = t => h('span', { class: 'badge s-' + String(t.status || '').replace(/\W/g, '') }, label(t.status));
  const where = (...parts) => h('small', {}, parts.filter(Boolean).join(' · '));
  const kind = t => t.source === 'chatgpt' ? '桌面聊天' : t.mode === 'chat' ? '聊天' : '';
  const api = Transport;
  let S = {}; // state of the open view; replaced on every route
  let errorTimer = 0, stateTimer = 0;

  function error(e) {
    if (e && e.status === 401) return;
    const box = $('error');
    box.textContent = e && e.message ? e.message : String(e); box.hidden = false;
    clearTimeout(errorTimer); errorTimer = setTimeout(() => { box.hidden = true; }, 8000);
  }
  function header(title, back, action) {
    $('title').textContent = title; $('back').hidden = !back;
    const button = $('action'); button.hidden = !action;
    if (action) { button.textContent = action[0]; button.title = action[1]; button.onclick = action[2]; }
  }
  const view = (...kids) => $('view').replaceChildren(...kids);
  function when(v) { // epoch seconds, epoch ms or an ISO string
    v = isNaN(v) ? Date.parse(v) : +v < 1e12 ? v * 1000 : +v;
    return v ? new Date(v).toLocaleString('zh-CN', { month: 'numeric', day: 'numeric', hour: '2-digit', minute: '2-digit' }) : '';
  }
  function seconds(ms) { return ms == null ? '' : ms < 1000 ? ms + ' 毫秒' : ms < 60000 ? (ms / 1000).toFixed(1) + ' 秒' : Math.floor(ms / 60000) + ' 分 ' + Math.round(ms % 60000 / 1000) + ' 秒'; }

  async function pollState() {
    clearTimeout(stateTimer);
    if (!Pairing.token) return;
    try {
      const s = (await api.get('/api/state')).state || {};
      $('status').textContent = s.connected ? 'Codex 已连接 · ' + label(s.status) + (s.statusDetail ? ' · ' + s.statusDetail : '') : 'Codex 未连接' + (s.statusDetail || s.error ? ' · ' + (s.statusDetail || s.error) : '');
      $('status').className = 'status' + (s.connected ? ' on' : '');
    } catch (e) { $('status').textContent = e.message; $('status').className = 'status'; }
    stateTimer = setTimeout(pollState, document.hidden ? 30000 : 5000);
  }

  // ---- attachments (used by a thread and by a new thread) ----
  function attachments(threadId) {
    const items = [];
    const chips = h('div', { class: 'chips' });
    const input = h('input', { type: 'file', multiple: true, hidden: true, onchange: () => { for (const file of input.files) add(file); input.value = ''; } });
    function draw() {
      chips.replaceChildren(...items.map(item => h('span', { class: 'chip' + (item.id ? '' : ' busy') },
        item.name + (item.id ? '' : ' ' + Math.round(item.progress * 100) + '%'),
        h('button', { type: 'button', 'aria-label': '移除', onclick: () => drop(item) }, '×'))));
    }
    async function add(file) {
      if (items.length >= 8) return error('每条消息最多 8 个附件');
      const item = { name: file.name, progress: 0 }; items.push(item); draw();
      try { item.id = (await api.upload(threadId, file, (uploadId, p) => { item.uploadId = uploadId; item.progress = p; draw(); return !item.gone; })).attachmentId; }
      catch (e) { if (!item.gone) error(e); item.gone = true; }
      item.done = true; if (item.gone) drop(item); else draw();
    }
    function drop(item) { // × during an upload stops it; the partial or finished upload is then deleted
      item.gone = true; if (items.includes(item)) { items.splice(items.indexOf(item), 1); draw(); }
      if (item.done && item.uploadId) api.remove(threadId, item.uploadId).catch(() => {});
    }
    return {
      chips, button: h('label', { class: 'icon' }, '附件', input),
      ids() { if (items.some(item => !item.id)) throw new Error('附件仍在上传，请稍候'); return items.map(item => item.id); },
      clear() { items.length = 0; draw(); }
    };
  }

  // ---- thread list ----
  async function list(more) {
    header('Codex 会话', false, ['＋', '新建会话', () => { location.hash = '#/new'; }]);
    if (!more) {
      const refresh = h('button', { type: 'button', onclick: async () => {
        refresh.disabled = true;
        try { const r = await api.post('/api/desktop-refresh'); await list(); if (r.notice && !S.notice.textContent) { S.notice.textContent = r.notice; S.notice.hidden = false; } } catch (e) { error(e); } finally { refresh.disabled = false; }
      } }, '刷新桌面会话');
      S = { rows: h('ul', { class: 'threads' }), notice: h('p', { class: 'notice', hidden: true }), more: h('button', { type: 'button', hidden: true, onclick: () => list(true) }, '加载更多') };
      view(h('div', { class: 'tools' }, refresh), S.notice, S.rows, S.more);
    }
    const mine = S; mine.more.disabled = true;
    try {
      const d = await api.get('/api/threads', { cursor: more ? mine.cursor : null });
      if (S !== mine) return;
      if (!more) mine.rows.replaceChildren();
      mine.notice.hidden = !d.desktopNotice; mine.notice.textContent = d.desktopNotice || '';
      for (const t of d.threads || []) {
        mine.rows.append(h('li', {}, h('a', { href: '#/thread/' + encodeURIComponent(t.id) },
          h('span', { class: 'name' }, t.title || t.preview || '未命名会话'),
          badge(t), where(kind(t), t.projectName || (t.cwd || '').split(/[\\/]/).pop(), when(t.updatedAt || t.createdAt)))));
      }
      if (!mine.rows.children.length) mine.rows.append(h('li', { class: 'empty' }, '还没有会话'));
      mine.cursor = d.nextCursor; mine.more.hidden = !d.nextCursor;
    } catch (e) { error(e); } finally { mine.more.disabled = false; }
  }

  // ---- new thread ----
  async function create() {
    header('新建会话', true);
    const draft = 'draft-' + Array.from(crypto.getRandomValues(new Uint8Array(12)), b => b.toString(16).padStart(2, '0')).join('');
    const files = attachments(draft);
    const project = h('select', {}, h('option', { value: '' }, '不选择项目'));
    const pick = h('label', {}, '项目', project);
    const mode = h('select', { onchange: () => { pick.hidden = mode.value !== 'work'; } }, h('option', { value: 'work' }, '工作（Codex 项目）'), h('option', { value: 'chat' }, '聊天'));
    const text = h('textarea', { rows: 5, placeholder: '第一条消息' });
    const go = h('button', { type: 'submit', class: 'primary' }, '创建并发送');
    S = {};
    view(h('form', { class: 'card', onsubmit: async event => {
      event.preventDefault(); go.disabled = true;
      try {
        const body = { mode: mode.value, message: text.value.trim() }, ids = files.ids();
        const p = pick.hidden ? null : (S.projects || []).find(x => x.id === project.value);
        if (p) { body.projectId = p.id; body.cwd = p.cwd; }
        if (ids.length) { body.attachments = ids; body.baseThreadId = draft; }
        const r = await api.post('/api/threads', body);
        const id = (r.thread && r.thread.id) || r.threadId || r.id;
        location.hash = id ? '#/thread/' + encodeURIComponent(id) : '#/';
      } catch (e) { error(e); go.disabled = false; }
    } }, h('label', {}, '类型', mode), pick, text, files.chips, h('div', { class: 'row' }, files.button, go)));
    try {
      S.projects = (await api.get('/api/account-projects')).projects || [];
      for (const p of S.projects) project.append(h('option', { value: p.id }, p.name || p.cwd));
    } catch (e) { error(e); }
  }

  // ---- a thread ----
  function thread(id) {
    header('会话', true);
    const files = attachments(id);
    const st = S = { id, messages: [], open: new Set(), images: new Map() };
    st.meta = h('div', { class: 'meta' });
    st.notice = h('p', { class: 'notice', hidden: true });
    st.older = h('button', { type: 'button', class: 'older', hidden: true, onclick: older }, '加载更早的消息');
    st.list = h('div', { class: 'messages' });
    st.pending = h('div', { class: 'pending' });
    st.queue = h('div', { class: 'queue' });
    st.text = h('textarea', { rows: 2, placeholder: '输入消息', onkeydown: event => { if (event.key === 'Enter' && (event.ctrlKey || event.metaKey)) send(); } });
    st.sendButton = h('button', { type: 'submit', class: 'primary' }, '发送');
    st.stop = h('button', { type: 'button', class: 'danger', hidden: true, onclick: stop }, '停止');
    st.panel = h('div', { class: 'options', hidden: true });
    st.tune = h('button', { type: 'button', class: 'icon', hidden: true, onclick: () => { st.panel.hidden = !st.panel.hidden; } }, '选项');
    st.files = files;
    view(st.meta, st.notice, st.older, st.list, st.pending, st.queue,
      h('form', { class: 'compose', onsubmit: event => { event.preventDefault(); send(); } }, st.panel, files.chips, st.text,
        h('div', { class: 'row' }, files.button, st.tune, st.stop, st.sendButton)));
    poll(); loadOptions();
  }

  async function poll() {
    const st = S, seq = st.seq = (st.seq || 0) + 1; clearTimeout(st.timer);
    try { const d = await api.get('/api/thread', { threadId: st.id, revision: st.revision }); if (seq === st.seq) apply(st, d); }
    catch (e) { if (S === st && seq === st.seq) error(e); }
    if (S === st && seq === st.seq) st.timer = setTimeout(poll, document.hidden ? 10000 : busy(st.thread) ? 1500 : 3000);
  }

  function apply(st, d) {
    if (S !== st) return;
    if (d.thread) st.thread = Object.assign({ id: st.id }, d.thread);
    const t = st.thread || {};
    header(t.title || '未命名会话', true);
    st.meta.replaceChildren(badge(t), where(kind(t), t.projectName || t.cwd));
    st.stop.hidden = !busy(t);
    st.notice.hidden = !d.imageCacheNotice; st.notice.textContent = typeof d.imageCacheNotice === 'string' ? d.imageCacheNotice : '';
    pending(st, t.pendingAction);
    queue(st, d.queuedMessages || [], d.queueAvailable);
    if (d.unchanged) {
      for (const row of d.timings || []) {
        const m = st.messages.find(x => x.id === row.id); if (m) m.durationMs = row.durationMs;
        const node = st.list.querySelector('[data-turn="' + CSS.escape(row.id) + '"]'); if (node && m) node.textContent = turnText(m);
      }
      return;
    }
    st.revision = d.revision;
    const page = d.messages || [];
    const first = page.length && page[0].id ? st.messages.findIndex(x => x.id === page[0].id) : -1;
    st.messages = (first >= 0 ? st.messages.slice(0, first) : []).concat(page);
    if (st.cursor === undefined) st.cursor = d.nextCursor || null;
    st.older.hidden = !st.cursor;
    draw(st, true);
  }

  async function older() {
    const st = S; st.older.disabled = true;
    try {
      const d = await api.get('/api/thread', { threadId: st.id, cursor: st.cursor });
      if (S !== st) return;
      const known = new Set(st.messages.map(x => x.id));
      st.messages = (d.messages || []).filter(x => !x.id || !known.has(x.id)).concat(st.messages);
      st.cursor = d.nextCursor || null; st.older.hidden = !st.cursor;
      const scroller = document.scrollingElement, before = scroller.scrollHeight;
      draw(st, false); scroller.scrollTop += scroller.scrollHeight - before;
    } catch (e) { error(e); } finally { st.older.disabled = false; }
  }

  function turnText(m) { return ['回合', label(m.status), seconds(m.durationMs)].filter(Boolean).join(' · '); }

  function draw(st, follow) {
    const scroller = document.scrollingElement;
    const bottom = !st.drawn || scroller.scrollHeight - scroller.scrollTop - scroller.clientHeight < 120;
    st.list.replaceChildren(...st.messages.map(m => message(st, m)));
    if (!st.messages.length) st.list.append(h('p', { class: 'empty' }, '还没有消息'));
    if (follow && bottom) scroller.scrollTop = scroller.scrollHeight;
    st.drawn = true;
  }

  function message(st, m) {
    if (m.kind === 'turn') return h('div', { class: 'turn', 'data-turn': m.id }, turnText(m));
    if (m.role === 'activity') {
      const box = h('details', { class: 'activity', open: st.open.has(m.id), ontoggle: () => { box.open ? st.open.add(m.id) : st.open.delete(m.id); } },
        h('summary', {}, m.text || m.kind || '活动', m.durationMs != null ? h('small', {}, ' ' + seconds(m.durationMs)) : null));
      if (m.detail) box.append(h('pre', {}, m.detail));
      return box;
    }
    const box = h('div', { class: 'msg ' + (m.role === 'user' ? 'user' : 'assistant') });
    if (m.text) box.append(m.role === 'user' ? h('div', { class: 'plain' }, m.text) : Markdown.render(m.text, st.thread));
    for (const image of m.images || []) box.append(picture(st, image));
    return box;
  }

  function picture(st, image) {
    const img = h('img', { alt: image.name || '图片', class: 'loading' });
    if (!st.images.has(image.id)) st.images.set(image.id, api.readAll('/api/chat-images', { threadId: st.id, imageId: image.id }).then(f => URL.createObjectURL(f.blob)));
    st.images.get(image.id).then(url => {
      const el = document.scrollingElement, stick = el.scrollHeight - el.scrollTop - el.clientHeight < 120;
      img.onload = () => { if (stick) el.scrollTop = el.scrollHeight; };
      img.src = url; img.className = ''; img.onclick = () => window.open(url, '_blank');
    },
      e => { st.images.delete(image.id); img.replaceWith(h('span', { class: 'notice' }, (image.name || '图片') + '：' + e.message)); });
    return img;
  }

  // thread.pendingAction {requestId, type, detail, questions[{id, header, question, options[{label}]}]}; answer {questionId: label}.
  function pending(st, action) {
    const key = action ? String(action.requestId || action.id) : '';
    if (st.pendingKey === key) return;
    st.pendingKey = key; st.pending.replaceChildren();
    if (!action) return;
    const answer = {}, questions = action.questions || [], buttons = [];
    const title = { command: '命令需要批准', commandExecution: '命令需要批准', fileChange: '文件修改需要批准', input: '需要回答', permissions: '权限需要批准' }[action.type] || '需要处理';
    async function submit() {
      buttons.forEach(b => { b.disabled = true; });
      try { await api.post('/api/action', { threadId: st.id, requestId: action.requestId || action.id, answer }); st.pending.replaceChildren(h('p', { class: 'hint' }, '已回答')); poll(); }
      catch (e) { error(e); buttons.forEach(b => { b.disabled = false; }); }
    }
    const ready = () => questions.every(q => answer[q.id] != null && answer[q.id] !== '');
    const card = h('div', { class: 'card action' }, h('h3', {}, title), action.detail ? h(action.type === 'input' ? 'p' : 'pre', { class: 'plain' }, action.detail) : null);
    for (const q of questions) {
      card.append(h('p', { class: 'question' }, q.header && q.header !== q.question ? h('b', {}, q.header + ' ') : null, q.question && q.question !== action.detail ? q.question : ''));
      if ((q.options || []).length) {
        const group = h('div', { class: 'choices' });
        for (const o of q.options) {
          const b = h('button', { type: 'button', title: o.description || '', onclick: () => {
            answer[q.id] = o.label; for (const x of group.children) x.classList.toggle('picked', x === b);
            if (ready() && questions.every(x => (x.options || []).length)) submit();
          } }, o.label);
          buttons.push(b); group.append(b);
        }
        card.append(group);
      } else card.append(h('input', { type: 'text', oninput: e => { answer[q.id] = e.target.value; } }));
    }
    if (!questions.every(q => (q.options || []).length)) {
      const b = h('button', { type: 'button', class: 'primary', onclick: () => ready() ? submit() : error('请先回答全部问题') }, '提交');
      buttons.push(b); card.append(b);
    }
    st.pending.append(card);
  }

  // queuedMessages [{id, clientUserMessageId, content, files, attachmentCount}]
  function queue(st, rows, available) {
    const key = JSON.stringify([rows, available]);
    if (st.queueKey === key) return;
    st.queueKey = key; st.queueAvailable = available !== false;
    st.queue.replaceChildren(...rows.map(q => h('div', { class: 'card queued' },
      h('div', { class: 'plain' }, q.content || '（仅附件）'),
      q.attachmentCount ? h('small', {}, '附件 ' + q.attachmentCount + ' 个：' + (q.files || []).map(f => f.name).join('、')) : null,
      h('div', { class: 'row' },
        String(q.id).startsWith('local-') ? null : h('button', { type: 'button', onclick: event => queueAction(event, '/api/send', { threadId: st.id, sendMode: 'steer', queuedSubmissionId: q.id }) }, '立即引导'),
        h('button', { type: 'button', class: 'danger', onclick: event => queueAction(event, '/api/queue/cancel', { threadId: st.id, queuedSubmissionId: q.id, clientUserMessageId: q.clientUserMessageId }) }, '取消')))));
    if (rows.length) st.queue.prepend(h('p', { class: 'hint' }, '排队中的消息'));
  }
  async function queueAction(event, path, body) {
    event.target.disabled = true;
    try { await api.post(path, body); poll(); } catch (e) { error(e); event.target.disabled = false; }
  }

  // /api/options {models, skills, collaborationModes, current, capabilities}
  async function loadOptions() {
    const st = S;
    let o; try { o = await api.get('/api/options', { threadId: st.id }); } catch (e) { return; }
    if (S !== st) return;
    const cur = o.current || {}, models = o.models || [], skills = o.skills || [];
    const modelId = m => typeof m === 'string' ? m : m.model || m.id || m.slug;
    const efforts = m => ((m && m.supportedReasoningEfforts) || []).map(e => typeof e === 'string' ? e : e.reasoningEffort || e.effort || e.id).filter(Boolean);
    const model = h('select', {}, h('option', { value: '' }, '默认模型'), models.map(m => h('option', { value: modelId(m) }, (m.displayName || m.name || modelId(m)))));
    const effort = h('select', {});
    const fillEffort = () => {
      const m = models.find(x => modelId(x) === (model.value || cur.model)) || models.find(x => x.isDefault);
      const keep = effort.value || cur.effort || cur.reasoningEffort || '';
      effort.replaceChildren(h('option', { value: '' }, '默认推理强度'), ...efforts(m).map(e => h('option', { value: e }, e)));
      effort.value = efforts(m).includes(keep) ? keep : '';
    };
    model.onchange = fillEffort; model.value = models.some(m => modelId(m) === cur.model) ? cur.model : ''; fillEffort();
    const mode = h('select', {}, h('option', { value: '' }, '自动（空闲时开始，运行中排队）'), h('option', { value: 'start' }, '开始新回合'), h('option', { value: 'queue' }, '排队'), h('option', { value: 'steer' }, '引导当前回合'));
    const planAvailable = (o.collaborationModes || []).some(c => /plan/i.test(typeof c === 'string' ? c : c.mode || c.name || c.id || ''));
    const plan = h('input', { type: 'checkbox', checked: /plan/i.test(cur.collaborationMode || '') });
    const picks = skills.map(s => ({ name: typeof s === 'string' ? s : s.name, box: h('input', { type: 'checkbox' }), description: s.description || '' })).filter(s => s.name);
    st.panel.replaceChildren(...[
      models.length ? h('label', {}, '模型', model) : null, models.length ? h('label', {}, '推理', effort) : null,
      h('label', {}, '发送方式', mode), planAvailable ? h('label', { class: 'check' }, plan, '计划模式') : null,
      picks.length ? h('details', {}, h('summary', {}, '技能'), picks.map(s => h('label', { class: 'check', title: s.description }, s.box, s.name))) : null].filter(Boolean));
    st.tune.hidden = false;
    st.options = () => {
      const r = {};
      if (model.value) r.model = model.value;
      if (effort.value) r.effort = effort.value;
      if (mode.value) r.sendMode = mode.value;
      if (planAvailable) r.collaborationMode = plan.checked ? 'plan' : 'default';
      const names = picks.filter(s => s.box.checked).map(s => s.name); if (names.length) r.skillNames = names;
      return r;
    };
  }

  async function send() {
    const st = S, text = st.text.value.trim();
    let body;
    try { body = Object.assign({ threadId: st.id, message: text }, st.options ? st.options() : {}); const ids = st.files.ids(); if (ids.length) body.attachments = ids; }
    catch (e) { return error(e); }
    if (!text && !body.attachments) return;
    if (!body.sendMode && busy(st.thread)) body.sendMode = st.queueAvailable ? 'queue' : 'steer';
    st.sendButton.disabled = true;
    try { await api.post('/api/send', body); if (S === st) { st.text.value = ''; st.files.clear(); poll(); } }
    catch (e) { error(e); } finally { st.sendButton.disabled = false; }
  }

  async function stop() {
    const st = S, t = st.thread || {}; st.stop.disabled = true;
    try { await api.post('/api/interrupt', { threadId: st.id, turnId: (t.latestTurn && t.latestTurn.id) || t.activeTurnId || undefined }); poll(); }
    catch (e) { error(e); } finally { st.stop.disabled = false; }
  }

  function pair(message) {
    clearTimeout(S.timer); S = {};
    header('Codex HUD', false); $('status').textContent = ''; $('status').className = 'status';
    view(Pairing.form(message, () => { pollState(); route(); }));
  }

  function route() {
    clearTimeout(S.timer); $('error').hidden = true;
    if (!Pairing.token) return pair();
    const m = /^#\/thread\/(.+)$/.exec(location.hash);
    if (m) thread(decodeURIComponent(m[1]));
    else if (location.hash === '#/new') create();
    else list();
  }

  Transport.onUnauthorized = () => { Pairing.clear(); pair('访问令牌无效或已更换，请重新打开电脑 HUD 的手机链接或输入新令牌。'); };
  $('back').onclick = () => { location.hash = '#/'; };
  $('error').onclick = () => { $('error').hidden = true; };
  window.addEventListener('hashchange', route);
  document.addEventListener('visibilitychange', () => { if (!document.hidden) { pollState(); if (S.id) poll(); } });
  Pairing.fromLink(); route(); pollState();
  return { error };
})();
