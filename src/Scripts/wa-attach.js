// Clicks the attach control of the open chat's footer, found by its label or icon; false, and no
// click, when there is none or more than one.
(() => {
  const candidates = [...document.querySelectorAll('#main footer button, #main footer [role=button]')].filter(el =>
    /^(attach|ekle|dosya ekle|ekler)$/i.test((el.getAttribute('aria-label') || el.getAttribute('title') || '').trim())
    || [...el.querySelectorAll('[data-icon]')].some(i => /attach|clip|plus/i.test(i.getAttribute('data-icon'))));
  if (candidates.length !== 1) return false;
  candidates[0].click();
  return true;
})()
