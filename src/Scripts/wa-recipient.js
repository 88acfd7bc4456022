// Called with {number, header}: true while the open chat belongs to that number. The address's
// phone must be the number; once WhatsApp has rewritten the address, the chat header must still be
// the header read when the chat opened (or show the number itself).
((args) => {
  const phone = (new URL(location.href).searchParams.get('phone') || '').replace(/\D/g, '');
  if (phone && phone !== args.number) return false;
  const h = document.querySelector('#main header');
  const header = (h?.querySelector('[title]')?.getAttribute('title') || h?.innerText || '').trim().split('\n')[0].trim();
  if (args.header && header !== args.header) return false;
  return !!phone || !!args.header || header.replace(/\D/g, '') === args.number;
})
