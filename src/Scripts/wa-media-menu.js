// Called with pdf: clicks the attach menu's "Belge" (Document) item for a PDF, else "Fotoğraflar
// ve Videolar" (Photos & videos), whose upload field then opens; false when the item is not there
// or not unique.
((pdf) => {
  const label = pdf ? /^(belge|document)$/i : /^(fotoğraflar ve videolar|photos (&|and) videos)$/i;
  const items = [...document.querySelectorAll('[role=menuitem], [role=button], li')].filter(el => label.test((el.innerText || '').trim()));
  const innermost = items.filter(el => !items.some(other => other !== el && el.contains(other)));
  if (innermost.length !== 1) return false;
  innermost[0].click();
  return true;
})
