// Called with a text: how many messages of the open chat show exactly that text (emoji images read
// as their alt text, a trailing time ignored), counting each message once.
((wanted) => {
  const textOf = node => [...node.childNodes].map(n => n.nodeType === 3 ? n.data : n.nodeName === 'IMG' ? n.alt || '' : n.nodeName === 'BR' ? '\n' : n.nodeType === 1 ? textOf(n) : '').join('');
  const norm = s => (s || '').replace(/[\u200e\u200f\u202a-\u202e]/g, '').replace(/\u00a0/g, ' ').replace(/\r/g, '').trim().replace(/\s*\d{1,2}:\d{2}$/, '').trim();
  const target = norm(wanted);
  const main = document.querySelector('#main');
  if (!main || !target) return 0;
  const matches = [...main.querySelectorAll('*')].filter(el => !el.closest('footer, header') && norm(textOf(el)) === target);
  return matches.filter(el => !matches.some(other => other !== el && el.contains(other))).length;
})
