// The structure of the WhatsApp page for the diagnostics file, with no conversation or editor text:
// which parts exist, and the labels and icons of the controls.
(() => {
  const visible = el => !!el && el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
  const main = document.querySelector('#main');
  return {
    mainPresent: !!main,
    path: location.pathname,
    footers: document.querySelectorAll('footer').length,
    composers: [...document.querySelectorAll('[contenteditable=true][role=textbox]')].map(el => ({ visible: visible(el), inFooter: !!el.closest('footer') })),
    controls: [...document.querySelectorAll('footer button, footer [role=button], [role=dialog] button')].map(el => ({
      label: el.getAttribute('aria-label') || el.getAttribute('title') || '',
      icons: [...el.querySelectorAll('[data-icon]')].map(i => i.getAttribute('data-icon')),
      disabled: !!el.disabled || el.getAttribute('aria-disabled') === 'true'
    })),
    dialogs: document.querySelectorAll('[role=dialog]').length,
    progress: !!document.querySelector('[role=progressbar]')
  };
})()
