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

// Theme tokens for canvas charts, which can't read CSS variables: { "--name": "#rrggbb" }.
window.obvetoTheme = {
  read: function (keys) {
    const css = getComputedStyle(document.documentElement), out = {};
    keys.forEach(function (k) { out[k] = css.getPropertyValue(k).trim(); });
    return out;
  }
};

// Popovers anchored under a button; watch closes the open one when the page resizes or scrolls.
window.obvetoPop = {
  anchor: function (btn, w, h) {
    const r = btn.getBoundingClientRect();
    const left = Math.max(4, Math.min(r.left, window.innerWidth - w - 4));
    const top = r.bottom + h + 4 > window.innerHeight ? Math.max(4, r.top - h - 4) : r.bottom + 4;
    return 'position:fixed;left:' + left + 'px;top:' + top + 'px;width:' + w + 'px';
  },
  watch: function (ref) {
    obvetoPop.unwatch();
    obvetoPop._close = function () { ref.invokeMethodAsync('ClosePopover'); obvetoPop.unwatch(); };
    window.addEventListener('resize', obvetoPop._close);
    window.addEventListener('wheel', obvetoPop._close, { passive: true });
  },
  unwatch: function () {
    if (!obvetoPop._close) return;
    window.removeEventListener('resize', obvetoPop._close);
    window.removeEventListener('wheel', obvetoPop._close);
    obvetoPop._close = null;
  }
};

// Sonar: market events as short Web Audio tones, per-symbol gain and mute, and a scope canvas.
window.obvetoSonar = (function () {
  let ctx = null, master = null, analyser = null, scope = null, raf = 0, eyesOff = false;
  const chans = {};
  function tone(freq, dur, gain, type) {
    if (!ctx || !master) return;
    const o = ctx.createOscillator(), g = ctx.createGain(), t = ctx.currentTime;
    o.type = type || 'sine';
    o.frequency.setValueAtTime(freq, t);
    g.gain.setValueAtTime(Math.max(0.0001, gain), t);
    g.gain.exponentialRampToValueAtTime(0.0001, t + dur);
    o.connect(g); g.connect(master);
    o.start(t); o.stop(t + dur);
  }
  function draw() {
    if (!scope || !analyser) return;
    const c = scope.getContext('2d'), data = new Uint8Array(analyser.fftSize);
    analyser.getByteTimeDomainData(data);
    c.clearRect(0, 0, scope.width, scope.height);
    c.strokeStyle = getComputedStyle(document.documentElement).getPropertyValue('--acc-teal') || '#2ec4b6';
    c.beginPath();
    data.forEach(function (v, i) {
      const x = i / data.length * scope.width, y = v / 255 * scope.height;
      i ? c.lineTo(x, y) : c.moveTo(x, y);
    });
    c.stroke();
    raf = requestAnimationFrame(draw);
  }
  return {
    arm: function () {
      if (ctx) return ctx.resume();
      ctx = new (window.AudioContext || window.webkitAudioContext)();
      master = ctx.createGain(); analyser = ctx.createAnalyser();
      master.connect(analyser); analyser.connect(ctx.destination);
    },
    setMaster: function (on) { if (master) master.gain.value = on ? 1 : 0; },
    configure: function (list) { list.forEach(function (c) { chans[c.sym] = { g: c.g, m: c.m }; }); },
    setChannel: function (sym, gain, muted) { chans[sym] = { g: gain, m: muted }; },
    eyesOff: function (on) { eyesOff = !!on; },
    tick: function (sym, dir, mag) {
      const ch = chans[sym] || { g: 0.6, m: false };
      if (ch.m) return;
      tone(dir > 0 ? 880 : 660, 0.06, 0.15 * ch.g * Math.min(1, 0.3 + Math.abs(mag || 0)), 'triangle');
    },
    fill: function (side) { tone(side === 'Buy' ? 990 : 740, 0.18, 0.3, 'sine'); },
    reject: function () { tone(220, 0.25, 0.3, 'square'); },
    drop: function () { tone(330, 0.2, 0.3, 'sawtooth'); setTimeout(function () { tone(220, 0.3, 0.3, 'sawtooth'); }, 180); },
    recover: function () { tone(440, 0.15, 0.3, 'sine'); setTimeout(function () { tone(660, 0.2, 0.3, 'sine'); }, 140); },
    attachScope: function (canvas) { scope = canvas; if (!eyesOff) { cancelAnimationFrame(raf); draw(); } },
    detachScope: function () { cancelAnimationFrame(raf); scope = null; }
  };
})();
