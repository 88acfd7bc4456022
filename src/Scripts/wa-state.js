// The state of WhatsApp Web: ready when the open chat's composer is visible, invalid when an
// invalid-number dialog shows, blocked for a ban or connection warning, login while the QR code
// waits; outgoingIds are the outgoing bubbles on screen and sentIds the delivered ones.
(() => {
  const outgoing = /*OUTGOING*/;
  const visible = el => !!el && el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
  const main = document.querySelector('#main');
  const dialogs = [...document.querySelectorAll('[role=dialog], [data-animate-modal-popup]')].map(d => d.innerText).join(' ');
  const page = (document.body?.innerText || '').slice(0, 3000);
  const messages = outgoing(main);
  return {
    ready: !!main && [...main.querySelectorAll('footer [contenteditable=true][role=textbox]')].some(visible),
    invalid: /invalid|geçersiz|geçerli değil/i.test(dialogs),
    blocked: /banned|yasaklandı|not allowed to use whatsapp|kullanma izniniz yok|phone not connected|telefon bağlı değil|computer not connected|bilgisayar bağlı değil/i.test(page),
    login: !main && (!!document.querySelector('canvas[aria-label], [data-ref], [data-testid=qrcode]') || /scan the qr|qr kodu|qr code/i.test(page)),
    outgoingIds: messages.map(m => m.id),
    sentIds: messages.filter(m => m.sent).map(m => m.id)
  };
})()
