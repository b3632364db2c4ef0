// Wspólny skrypt stron programu: wywołania API, powrót do logowania po 401,
// blokada po bezczynności i wydruk (w programie przez WebView2, poza nim window.print()).
const Sydelin = (() => {
  async function api(path, body) {
    const options = body === undefined
      ? { credentials: 'same-origin' }
      : { method: 'POST', credentials: 'same-origin', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) };
    const response = await fetch('/api/' + path, options);
    const data = await response.json().catch(() => ({}));
    if (response.status === 401 && !location.pathname.endsWith('/login.html')) {
      location.href = 'login.html';
    }
    if (!response.ok) {
      throw new Error(data.message || 'Błąd ' + response.status);
    }
    return data;
  }

  function startInactivityLock(minutes) {
    if (!minutes) return;
    let timer;
    const reset = () => {
      clearTimeout(timer);
      timer = setTimeout(async () => {
        await api('auth/logout', {}).catch(() => {});
        location.href = 'login.html';
      }, minutes * 60000);
    };
    ['mousemove', 'keydown', 'click', 'scroll'].forEach(name => window.addEventListener(name, reset, { passive: true }));
    reset();
  }

  // Sprawdza sesję, wczytuje ustawienia, uruchamia blokadę i rysuje pasek z użytkownikiem.
  async function requireLogin() {
    const status = await api('auth/status');
    if (!status.authenticated) {
      location.href = 'login.html';
      throw new Error('Zaloguj się.');
    }
    const settings = await api('settings');
    startInactivityLock(settings.inactivityLockMinutes);
    const bar = document.createElement('header');
    bar.className = 'topbar no-print';
    bar.innerHTML = `<a href="menu.html">← Menu</a><span>${escapeHtml(status.currentUser.displayName)}</span><button type="button">Wyloguj</button>`;
    bar.querySelector('button').onclick = logout;
    document.body.prepend(bar);
    return { user: status.currentUser, settings };
  }

  async function logout() {
    await api('auth/logout', {}).catch(() => {});
    location.href = 'login.html';
  }

  function print(fileName) {
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ type: 'print-pdf', fileName });
    else window.print();
  }

  function savePdf(fileName) {
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ type: 'save-pdf', fileName });
    else window.print();
  }

  function escapeHtml(value) {
    return String(value ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
  }

  function show(element, text, isError) {
    element.textContent = text;
    element.classList.add('message');
    element.classList.toggle('error', !!isError);
  }

  function options(values, selected) {
    return (values || []).map(v => `<option${v === selected ? ' selected' : ''}>${escapeHtml(v)}</option>`).join('');
  }

  return { api, requireLogin, logout, print, savePdf, escapeHtml, show, options };
})();
