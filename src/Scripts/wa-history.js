// Whether the open chat already holds messages: existing for any incoming or outgoing message,
// empty for none once the chat has loaded, unknown while messages still load, without a chat, or
// while the composer is hidden (reason composer-hidden), as during a media preview.
(() => {
  const visible = el => !!el && el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
  const main = document.querySelector('#main');
  if (!main) return { state: 'unknown', reason: 'no-chat' };
  const messages = [...main.querySelectorAll('.message-in, .message-out, [data-id^="true_"], [data-id^="false_"], [data-icon^="tail-in"], [data-icon^="tail-out"]')]
    .filter(el => !el.closest('footer'));
  if (messages.length > 0) return { state: 'existing', reason: '' };
  if (main.querySelector('[role=progressbar]')) return { state: 'unknown', reason: 'loading' };
  if (![...main.querySelectorAll('footer [contenteditable=true][role=textbox]')].some(visible)) return { state: 'unknown', reason: 'composer-hidden' };
  return { state: 'empty', reason: '' };
})()
