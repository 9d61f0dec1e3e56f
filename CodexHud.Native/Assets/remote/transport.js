'use strict';
// Same-origin JSON requests to /api/* with the owner token, chunked reads and chunked uploads.
const Transport = {
  chunk: 192 * 1024,
  onUnauthorized: null,
  async request(method, path, query, body) {
    const url = new URL(path, location.origin);
    for (const [key, value] of Object.entries(query || {})) if (value != null && value !== '') url.searchParams.set(key, value);
    const init = { method, cache: 'no-store', headers: { 'X-Codex-Hud-Token': Pairing.token } };
    if (body) { init.headers['Content-Type'] = 'application/json'; init.body = JSON.stringify(body); }
    let response;
    try { response = await fetch(url, init); } catch (e) { throw new Error('无法连接电脑 HUD，请检查网络'); }
    let data = null;
    try { data = await response.json(); } catch (e) { data = null; }
    if (response.status === 401) { if (this.onUnauthorized) this.onUnauthorized(); throw Object.assign(new Error('访问令牌无效，请重新连接'), { status: 401 }); }
    if (!response.ok) throw Object.assign(new Error((data && data.error) || '请求失败（' + response.status + '）'), { status: response.status });
    return data || {};
  },
  get(path, query) { return this.request('GET', path, query); },
  post(path, body) { return this.request('POST', path, null, body || {}); },
  // /api/file and /api/chat-images answer {data, offset, nextOffset, done, name, mime}.
  async readAll(path, query) {
    const parts = []; let offset = 0, row;
    for (;;) {
      row = await this.get(path, Object.assign({}, query, { offset }));
      parts.push(Uint8Array.from(atob(row.data || ''), c => c.charCodeAt(0)));
      if (row.done || !(row.nextOffset > offset)) break;
      offset = row.nextOffset;
    }
    return { name: row.name || 'download', blob: new Blob(parts, { type: row.mime || 'application/octet-stream' }) };
  },
  async base64(blob) {
    const bytes = new Uint8Array(await blob.arrayBuffer()); let text = '';
    for (let i = 0; i < bytes.length; i += 0x8000) text += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
    return btoa(text);
  },
  // /api/attachments: {threadId, uploadId, name, size, offset, final, base64} per chunk; answers {uploadId, offset, complete, attachmentId}.
  async upload(threadId, file, progress) {
    if (!file.size) throw new Error('不能上传空文件');
    let uploadId = null, offset = 0, row = null;
    while (offset < file.size) {
      const slice = file.slice(offset, offset + this.chunk);
      row = await this.post('/api/attachments', { threadId, uploadId, name: file.name, size: file.size, offset, final: offset + slice.size === file.size, base64: await this.base64(slice) });
      if (!(row.offset > offset)) throw new Error('附件上传没有进展，请重试');
      uploadId = row.uploadId; offset = row.offset;
      if (progress && progress(uploadId, offset / file.size) === false) throw new Error('附件上传已取消');
    }
    return row;
  },
  remove(threadId, uploadId) { return this.post('/api/attachments', { threadId, uploadId, operation: 'delete' }); },
  save(blob, name) {
    const url = URL.createObjectURL(blob);
    h('a', { href: url, download: name }).click();
    setTimeout(() => URL.revokeObjectURL(url), 60000);
  }
};
