// Chromeless window: dragging the title bar moves the window through WindowInterop, and a
// double-click on it toggles maximize.
(function () {
  const call = (name, ...args) => DotNet.invokeMethodAsync('MineTia.Desktop', name, ...args);
  const onBar = (e) => e.target.closest && e.target.closest('.titlebar') && !e.target.closest('button, .tab, input, select, .ac-panel');
  let drag = null;
  document.addEventListener('mousedown', async (e) => {
    if (e.button !== 0 || !onBar(e)) return;
    const start = { x: e.screenX, y: e.screenY };
    drag = { start, origin: null };
    const [left, top] = await call('GetPosition');
    if (drag && drag.start === start) drag.origin = { left, top };
  });
  document.addEventListener('mousemove', (e) => {
    if (!drag || !drag.origin) return;
    call('MoveTo', drag.origin.left + e.screenX - drag.start.x, drag.origin.top + e.screenY - drag.start.y);
  });
  document.addEventListener('mouseup', () => { drag = null; });
  document.addEventListener('dblclick', (e) => { if (onBar(e)) call('ToggleMaximize'); });
})();
