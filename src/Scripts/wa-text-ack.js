// Called with {text, before} after a send: true when a new outgoing bubble (not listed in before,
// not in the last snapshot, and not still pending) shows the text. Called with {text, snapshot:
// true} before the send: remembers the outgoing bubbles on screen.
((args) => {
  const textOf = node => [...node.childNodes].map(n => n.nodeType === 3 ? n.data : n.nodeName === 'IMG' ? n.alt || '' : n.nodeName === 'BR' ? '\n' : n.nodeType === 1 ? textOf(n) : '').join('');
  const norm = s => (s || '').replace(/[\u200e\u200f\u202a-\u202e]/g, '').replace(/\u00a0/g, ' ').replace(/\r/g, '').trim().replace(/\s*\d{1,2}:\d{2}$/, '').trim();
  const main = document.querySelector('#main');
  const bubbles = main ? [...new Set([...main.querySelectorAll('[data-id], .message-out, .message-in, [data-icon^="tail-out"], [data-icon^="tail-in"]')]
    .map(el => el.matches('[data-icon]') ? el.parentElement : el))].filter(el => el && !el.closest('footer')) : [];
  const outgoing = el => {
    const id = el.getAttribute('data-id') || '';
    if (id) return id.startsWith('true_') || !id.startsWith('false_') && !!el.querySelector('.message-out') || el.matches('.message-out');
    return el.matches('.message-out') || !!el.querySelector(':scope > [data-icon^="tail-out"], .message-out');
  };
  const sent = bubbles.filter(outgoing);
  if (args.snapshot) { window.__renteVelSnapshot = new Set(sent); return true; }
  const before = new Set(args.before || []);
  const snapshot = window.__renteVelSnapshot || new Set();
  return sent.some(el => !before.has(el.getAttribute('data-id')) && !snapshot.has(el) && !snapshot.has(el.closest('[data-id]'))
    && !el.querySelector('[data-icon="msg-time"]') && norm(textOf(el)) === norm(args.text));
})
