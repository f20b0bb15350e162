// Command palette keys: one document keydown listener hands every key to CommandPalette.OnKey.
let dotnet = null;
let paletteOpen = false;

function isEditable(el) {
  if (!el) return false;
  const tag = el.tagName;
  return el.isContentEditable || tag === 'INPUT' || tag === 'TEXTAREA' || tag === 'SELECT';
}

function onKeyDown(e) {
  if (!dotnet) return;
  const mod = e.ctrlKey || e.metaKey;
  // Keep the browser's own Ctrl/Cmd+K, and the list keys of the open palette, from acting too.
  if ((mod && e.key.toLowerCase() === 'k') || (paletteOpen && ['ArrowUp', 'ArrowDown', 'Enter', 'Escape'].includes(e.key))) e.preventDefault();
  dotnet.invokeMethodAsync('OnKey', e.key, e.ctrlKey, e.metaKey, e.altKey, e.shiftKey, isEditable(e.target));
}

export function init(ref) {
  dotnet = ref;
  document.addEventListener('keydown', onKeyDown);
}

export function setPaletteOpen(open) { paletteOpen = open; }

export function dispose() {
  document.removeEventListener('keydown', onKeyDown);
  dotnet = null;
}
