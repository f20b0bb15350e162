// MineTia page globals the UI calls through JS interop.
window.obveto = {
  /** "" (dark) or "light". */
  setTheme: function (theme) {
    if (theme === 'light') document.documentElement.setAttribute('data-theme', 'light');
    else document.documentElement.removeAttribute('data-theme');
  },
  capturePointer: function (el, pointerId) { if (el && el.setPointerCapture) el.setPointerCapture(pointerId); },
  releasePointer: function (el, pointerId) { if (el && el.releasePointerCapture && el.hasPointerCapture(pointerId)) el.releasePointerCapture(pointerId); }
};
