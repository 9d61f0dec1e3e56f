'use strict';
// DOM helper shared by the page scripts: h('div', {class: 'x', onclick: f}, child, 'text').
function h(tag, props, ...kids) {
  const node = document.createElement(tag);
  for (const kid of kids.flat(2)) if (kid != null && kid !== false) node.append(kid instanceof Node ? kid : String(kid));
  for (const [key, value] of Object.entries(props || {})) {
    if (value == null || value === false) continue;
    if (key.startsWith('on')) node.addEventListener(key.slice(2), value);
    else if (key === 'class') node.className = value;
    else if (['value', 'checked', 'disabled', 'hidden', 'selected', 'open'].includes(key)) node[key] = value;
    else node.setAttribute(key, value === true ? '' : value);
  }
  return node;
}

// Owner token (X-Codex-Hud-Token): from the link the HUD shows (http://host:port/#token=<64 hex>) or typed once.
const Pairing = {
  key: 'codexHudToken',
  get token() { try { return localStorage.getItem(this.key) || ''; } catch (e) { return ''; } },
  save(token) { localStorage.setItem(this.key, token); },
  clear() { try { localStorage.removeItem(this.key); } catch (e) { /* storage disabled */ } },
  parse(text) { const m = /(?:^|[#&?\s]|token=)([a-f0-9]{64})(?:$|[&\s])/i.exec(String(text || '').trim()); return m ? m[1].toLowerCase() : ''; },
  fromLink() {
    const m = /[#&]token=([a-f0-9]{64})(?:&|$)/i.exec(location.hash);
    if (!m) return;
    this.save(m[1].toLowerCase());
    history.replaceState(null, '', location.pathname + '#/');
  },
  form(message, done) {
    const input = h('input', { type: 'text', autocomplete: 'off', autocapitalize: 'off', spellcheck: 'false', placeholder: '64 位访问令牌或手机链接' });
    const note = h('p', { class: 'hint' }, message || '在电脑 HUD 上打开“手机链接”，或在这里输入 HUD 显示的访问令牌。');
    return h('form', { class: 'card pairing', onsubmit: event => {
      event.preventDefault();
      const token = this.parse(input.value);
      if (!token) { note.textContent = '令牌应为 64 位十六进制字符，请检查后重试。'; return; }
      this.save(token); done();
    } }, h('h2', {}, '连接电脑 HUD'), note, input, h('button', { type: 'submit', class: 'primary' }, '保存并连接'));
  }
};
