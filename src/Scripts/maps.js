// Reads the businesses of the open Google Maps or Yandex Maps page: the result cards of a search,
// or the one business of a place / organisation page. A verification or unusual-traffic page gives
// blocked and no rows.
(() => {
  const text = (root, selector) => (root.querySelector(selector)?.innerText || '').trim();
  const link = (root, selector) => root.querySelector(selector)?.href || '';
  const page = (document.body?.innerText || '').slice(0, 5000);
  if (/olağan\s*dışı trafik|unusual traffic|robot olmadığınızı|not a robot|captcha/i.test(page) || /captcha/i.test(location.pathname)
      || document.querySelector('form#captcha-form, iframe[src*="recaptcha"], .CheckboxCaptcha, .AdvancedCaptcha'))
    return { blocked: true, rows: [] };
  const google = location.hostname.includes('google');
  const source = google ? 'Google Maps' : 'Yandex Maps';
  const rows = [];
  if (google && !location.pathname.includes('/maps/place/')) {
    for (const card of document.querySelectorAll('div[role=article]')) {
      const anchor = card.querySelector('a[aria-label]');
      const phone = text(card, '.UsdlK');
      const address = [...card.querySelectorAll('.W4Efsd')].map(e => e.innerText)
        .filter(t => t.includes('·') && !(phone && t.includes(phone))).map(t => t.split('·').pop().trim())[0] || '';
      rows.push({ name: anchor?.getAttribute('aria-label') || card.getAttribute('aria-label') || '', phone, address, source,
        website: link(card, 'a[data-value="Web sitesi"], a[data-value="Website"]'), mapUrl: anchor?.href || '' });
    }
  } else if (google) {
    rows.push({ name: text(document, 'h1'), phone: text(document, '[data-item-id^="phone:tel:"]'), website: link(document, 'a[data-item-id="authority"]'),
      address: text(document, '[data-item-id="address"]'), source, mapUrl: location.href });
  } else if (!location.pathname.includes('/maps/org/')) {
    for (const card of document.querySelectorAll('.search-snippet-view')) {
      rows.push({ name: text(card, '.search-business-snippet-view__title'), phone: text(card, '.search-business-snippet-view__phone'),
        website: '', address: text(card, '.search-business-snippet-view__address'), source, mapUrl: link(card, 'a.search-snippet-view__link-overlay') });
    }
  } else {
    rows.push({ name: text(document, 'h1'), phone: text(document, '[itemprop=telephone], .orgpage-phones-view__phone-number'),
      website: link(document, 'a.business-urls-view__link, a[itemprop=url]'), address: text(document, '[itemprop=address], .orgpage-header-view__address'),
      source, mapUrl: location.href });
  }
  return { blocked: false, rows };
})()
