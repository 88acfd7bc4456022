// Called with {number, header, text, attachment}: {ready, reason} right before a send. Ready needs
// no warning, the right recipient, for text the exact draft in the composer, and one send target.
((args) => {
  const sendTarget = /*SEND_TARGET*/;
  const recipient = /*RECIPIENT*/;
  const state = /*WA_STATE*/;
  const norm = s => (s || '').replace(/[\u200e\u200f\u202a-\u202e]/g, '').replace(/\u00a0/g, ' ').replace(/\r/g, '').trim();
  if (state.blocked || state.login) return { ready: false, reason: 'blocked' };
  if (!recipient(args)) return { ready: false, reason: 'recipient' };
  if (!args.attachment) {
    const box = document.querySelector('#main footer [contenteditable=true][role=textbox]');
    if (!box || norm(box.innerText) !== norm(args.text)) return { ready: false, reason: 'text-draft' };
  }
  return sendTarget(!!args.attachment) ? { ready: true, reason: '' } : { ready: false, reason: 'send-target' };
})
