// Called with attachment: the one send control to click, or null. For text it is the send control
// of the footer holding the visible chat composer; for a file it is the send control outside such
// a footer (the media preview's). Several candidates, or a disabled one, give null.
((attachment) => {
  const visible = el => !!el && el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
  const isSend = el => /^(gönder|send)$/i.test((el.getAttribute('aria-label') || el.getAttribute('title') || '').trim())
    || [...el.querySelectorAll('[data-icon]')].some(i => /send/i.test(i.getAttribute('data-icon')));
  const inChat = el => { const footer = el.closest('footer'); return !!footer && [...footer.querySelectorAll('[contenteditable=true][role=textbox]')].some(visible); };
  const candidates = [...document.querySelectorAll('button, [role=button]')].filter(el => isSend(el) && inChat(el) !== attachment);
  if (candidates.length !== 1) return null;
  const target = candidates[0];
  return target.disabled || target.getAttribute('aria-disabled') === 'true' ? null : target;
})
