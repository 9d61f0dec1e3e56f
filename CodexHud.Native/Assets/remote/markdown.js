'use strict';
// Message text through markdown-it (raw HTML off); links to project files and sandbox: files download through /api/file.
const Markdown = (() => {
  const md = window.markdownit({ html: false, linkify: true, breaks: true });
  // Images reach the page through /api/chat-images; in the text an image stays its alt text.
  md.renderer.rules.image = (tokens, i) => '<em>[图片 ' + md.utils.escapeHtml(tokens[i].content) + ']</em>';
  md.validateLink = url => !/^\s*(javascript|vbscript|data):/i.test(url);
  md.core.ruler.push('no_style', state => { for (const t of state.tokens) if (t.attrs) t.attrs = t.attrs.filter(a => a[0] !== 'style'); });
  function filePath(href, cwd) {
    let raw = href;
    try { raw = decodeURIComponent(href); } catch (e) { /* keep as written */ }
    if (/^sandbox:/i.test(raw)) return raw;
    if (/^file:\/\//i.test(raw)) raw = raw.slice(7);
    raw = raw.replace(/#L\d+(?:C\d+)?(?:-L?\d+(?:C\d+)?)?$/, '');
    if (/^[a-z]:[\\/]/i.test(raw) || /^\/[^/]/.test(raw)) return raw;
    if (/^[a-z][a-z0-9+.-]*:/i.test(raw) || /^[#/?]/.test(raw) || !cwd) return null;
    return cwd.replace(/[\\/]+$/, '') + '/' + raw.replace(/^\.\//, '');
  }
  async function download(threadId, path, link) {
    link.classList.add('busy');
    try { const file = await Transport.readAll('/api/file', { threadId, path }); Transport.save(file.blob, file.name); }
    catch (e) { App.error(e); }
    finally { link.classList.remove('busy'); }
  }
  function render(text, thread) {
    const box = h('div', { class: 'md' });
    box.innerHTML = md.render(text || '');
    for (const a of box.querySelectorAll('a[href]')) {
      const path = filePath(a.getAttribute('href'), thread && thread.cwd);
      if (path == null) { a.target = '_blank'; a.rel = 'noopener noreferrer'; continue; }
      a.classList.add('file'); a.title = '下载 ' + path; a.href = '#';
      a.addEventListener('click', event => { event.preventDefault(); download(thread.id, path, a); });
    }
    return box;
  }
  return { render, filePath };
})();
