// Scrolls the result list of the map page to its end so that the site loads more results; true
// when the list moved.
(() => {
  const feed = document.querySelector('div[role=feed], .scroll__container') || document.scrollingElement;
  if (!feed) return false;
  const before = feed.scrollTop;
  feed.scrollTop = feed.scrollHeight;
  feed.dispatchEvent(new Event('scroll'));
  return feed.scrollTop !== before;
})()
