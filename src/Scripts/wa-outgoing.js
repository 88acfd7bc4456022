// Spliced into wa-state: lists the outgoing message bubbles of the open chat with their id and
// whether a delivery mark (and no pending clock) shows that they were sent. A bubble is outgoing
// by its data-id (true_…), its message-out class or its outgoing tail.
(main => {
  const direction = el => {
    const id = el.getAttribute('data-id') || '';
    if (id.startsWith('true_')) return 'out';
    if (id.startsWith('false_')) return 'in';
    if (el.matches('.message-out') || el.querySelector('.message-out, [data-icon^="tail-out"]')) return 'out';
    if (el.matches('.message-in') || el.querySelector('.message-in, [data-icon^="tail-in"]')) return 'in';
    return '';
  };
  const marks = el => [...el.querySelectorAll('[data-icon], [aria-label]')]
    .map(m => (m.getAttribute('data-icon') || '') + ' ' + (m.getAttribute('aria-label') || '')).join(' ');
  return [...(main?.querySelectorAll('[data-id]') || [])]
    .filter(el => !el.closest('footer') && direction(el) === 'out')
    .map(el => ({ id: el.getAttribute('data-id'), sent: !/msg-time|bekliyor|pending/i.test(marks(el))
      && /check|read|ack|teslim edildi|delivered|okundu|gönderildi|sent/i.test(marks(el)) }));
})
