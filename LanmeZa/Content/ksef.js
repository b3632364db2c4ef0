// KSeF na stronie faktur zakupu: zapis certyfikatu, pobieranie faktur, w których firma jest nabywcą,
// przyjęcie wybranych pozycji na magazyn i kod QR weryfikacji faktury (KOD I).
(async () => {
  const section = document.getElementById('ksef-section');
  if (!section) return;
  const [settings, status] = await Promise.all([Sydelin.api('settings'), Sydelin.api('auth/status')]).catch(() => []);
  if (!settings || !(settings.enabledModules || []).includes('ksef')) return;
  section.hidden = false;
  section.className = 'card no-print';
  if (!status.currentUser || !status.currentUser.canManageInventory) {
    section.innerHTML = '<h2>KSeF</h2><p>Pobieranie faktur z KSeF wymaga uprawnienia do zarządzania magazynem.</p>';
    return;
  }

  const e = Sydelin.escapeHtml;
  const money = v => Number(v || 0).toLocaleString('pl-PL', { minimumFractionDigits: 2, maximumFractionDigits: 2 });
  const today = new Date().toLocaleDateString('sv-SE');
  section.innerHTML = `<h2>KSeF – faktury zakupu</h2>
    <form id="ksef-import">
      <div class="grid">
        <label>NIP firmy <input type="text" name="nip" value="${e(settings.ksefNip)}" required></label>
        <label>Środowisko <select name="environment">${Sydelin.options(['PROD', 'DEMO', 'TEST'], (settings.ksefEnvironment || 'PROD').toUpperCase())}</select></label>
        <label>Uwierzytelnianie <select name="authenticationMode"><option value="token">Token KSeF</option><option value="certificate">Zapisany certyfikat</option></select></label>
        <label>Token KSeF <input type="password" name="ksefToken" autocomplete="off"></label>
        <label>Od dnia (pobieranie bieżące) <input type="date" name="from"></label>
        <label>Do dnia <input type="date" name="to" value="${today}"></label>
        <label>Zakres <select name="syncMode"><option value="current">Bieżące (ostatnie 30 dni)</option><option value="history">Cała historia (od 2022 r.)</option></select></label>
      </div>
      <p><button type="submit">Pobierz faktury z KSeF</button></p>
    </form>
    <p id="ksef-message" class="message"></p>
    <div id="ksef-list"></div>
    <div id="ksef-detail"></div>
    <details><summary>Certyfikat KSeF</summary>
      <form id="ksef-certificate">
        <div class="grid">
          <label>Certyfikat (.crt, PEM) <input type="file" style="max-width:100%" name="certificatePem" accept=".crt,.pem,.cer"></label>
          <label>Klucz prywatny (.key, PEM) <input type="file" style="max-width:100%" name="privateKeyPem" accept=".key,.pem"></label>
          <label>Hasło klucza <input type="password" name="password" autocomplete="off"></label>
          <label>Certyfikat offline (.crt, PEM) <input type="file" style="max-width:100%" name="offlineCertificatePem" accept=".crt,.pem,.cer"></label>
        </div>
        <p><button type="submit">Zapisz certyfikat</button></p>
      </form>
    </details>`;
  const message = section.querySelector('#ksef-message');
  const list = section.querySelector('#ksef-list');
  const detail = section.querySelector('#ksef-detail');
  let invoices = [];

  // Pozycja już przyjęta: ten sam identyfikator wiersza albo ta sama nazwa, ilość i cena.
  const taken = (invoice, line) => (invoice.items || []).some(i => i.sourceLineId && line.sourceLineId
    ? i.sourceLineId === line.sourceLineId
    : i.name === line.name && i.quantity === line.quantity && i.netPrice === line.netPrice);

  async function loadList() {
    invoices = (await Sydelin.api('purchase-invoices')).filter(i => i.source === 'ksef');
    list.innerHTML = invoices.length ? `<table><thead><tr><th>Numer</th><th>Numer KSeF</th><th>Data</th><th>Sprzedawca</th><th class="num">Brutto</th><th>Przyjęto</th><th></th></tr></thead><tbody>
      ${invoices.map(i => `<tr><td>${e(i.invoiceNumber)}</td><td>${e(i.ksefNumber)}</td><td>${e(i.issueDateIso)}</td><td>${e(i.supplierName)}<br>NIP ${e(i.supplierNip)}</td>
        <td class="num">${money(i.grossTotal)}</td><td>${(i.documentItems || []).filter(l => taken(i, l)).length} z ${(i.documentItems || []).length}</td>
        <td><button type="button" data-lines="${e(i.id)}">Pozycje</button> <button type="button" class="secondary" data-qr="${e(i.id)}">Kod QR</button></td></tr>`).join('')}
      </tbody></table>` : '<p>Brak faktur pobranych z KSeF.</p>';
  }

  function showLines(invoice) {
    const lines = invoice.documentItems || [];
    detail.innerHTML = `<h3>Pozycje faktury ${e(invoice.invoiceNumber)}</h3>
      <table><thead><tr><th></th><th>Nazwa</th><th>Kod</th><th class="num">Ilość</th><th class="num">Cena netto</th><th class="num">VAT</th><th class="num">Cena sprzedaży brutto</th></tr></thead><tbody>
      ${lines.map((l, n) => taken(invoice, l)
        ? `<tr><td>✓</td><td>${e(l.name)}</td><td>${e(l.code)}</td><td class="num">${e(l.quantity)} ${e(l.unit)}</td><td class="num">${money(l.netPrice)}</td><td class="num">${e(l.vatRate)}%</td><td>przyjęto</td></tr>`
        : `<tr><td><input type="checkbox" data-line="${n}" checked></td><td>${e(l.name)}</td><td>${e(l.code)}</td><td class="num">${e(l.quantity)} ${e(l.unit)}</td>
          <td class="num">${money(l.netPrice)}</td><td class="num">${e(l.vatRate)}%</td><td><input type="number" min="0" step="0.01" data-sale="${n}" value="0"></td></tr>`).join('')}
      </tbody></table>
      <p><button type="button" id="ksef-take">Przyjmij zaznaczone na magazyn</button> <button type="button" class="secondary" id="ksef-close">Zamknij</button></p>`;
    detail.querySelector('#ksef-close').onclick = () => { detail.innerHTML = ''; };
    detail.querySelector('#ksef-take').onclick = async () => {
      const items = [...detail.querySelectorAll('[data-line]:checked')].map(box => {
        const n = box.dataset.line;
        return { ...lines[n], salePrice: Number(detail.querySelector(`[data-sale="${n}"]`).value || 0) };
      });
      if (!items.length) return Sydelin.show(message, 'Zaznacz pozycje do przyjęcia na magazyn.', true);
      try {
        const result = await Sydelin.api('purchase-invoices/save', { ...invoice, source: 'ksef', items });
        Sydelin.show(message, result.message);
        detail.innerHTML = '';
        await refresh();
      } catch (error) {
        Sydelin.show(message, error.message, true);
      }
    };
  }

  async function showQr(invoice) {
    try {
      const qr = await Sydelin.api('ksef/qr?invoiceId=' + encodeURIComponent(invoice.id));
      detail.innerHTML = `<h3>Kod QR weryfikacji faktury ${e(invoice.invoiceNumber)}</h3>
        <figure style="margin:0;display:inline-block;text-align:center"><img src="${e(qr.imageDataUrl)}" alt="Kod QR KSeF" width="200"><figcaption>${e(qr.ksefNumber)}</figcaption></figure>
        <p><a href="${e(qr.url)}" target="_blank" rel="noopener">${e(qr.url)}</a></p>
        <p><button type="button" class="secondary" id="ksef-close">Zamknij</button></p>`;
      detail.querySelector('#ksef-close').onclick = () => { detail.innerHTML = ''; };
    } catch (error) {
      Sydelin.show(message, error.message, true);
    }
  }

  async function refresh() {
    await loadList();
    if (window.reloadInvoices) await window.reloadInvoices();
  }

  list.onclick = event => {
    const { lines, qr } = event.target.dataset;
    const invoice = invoices.find(i => i.id === (lines || qr));
    if (invoice) lines ? showLines(invoice) : showQr(invoice);
  };

  section.querySelector('#ksef-import').onsubmit = async event => {
    event.preventDefault();
    const form = event.target;
    const request = Object.fromEntries(new FormData(form));
    const button = form.querySelector('button');
    button.disabled = true;
    let count = 0;
    try {
      // Liczone są tylko faktury nowe; dzień zakładki pobierany ponownie nie zawyża wyniku.
      const known = new Set((await Sydelin.api('purchase-invoices')).map(i => i.id));
      // Długi zakres przychodzi partiami: kolejne wywołania idą dalej od zapisanego postępu.
      for (let round = 0; round < 50; round++) {
        Sydelin.show(message, `Pobieranie faktur z KSeF… (pobrano ${count})`);
        const result = await Sydelin.api('ksef/import', request);
        count += result.invoices.filter(i => !known.has(i.id)).length;
        if (result.alreadyCurrent) {
          Sydelin.show(message, 'Faktury są aktualne – ostatnie pobranie zakończyło się mniej niż 15 minut temu.');
          break;
        }
        if (!result.truncated) {
          Sydelin.show(message, `Pobrano faktur z KSeF: ${count}.`);
          break;
        }
        if (round === 49) Sydelin.show(message, `Pobrano faktur z KSeF: ${count}. Pozostały jeszcze faktury do pobrania – uruchom import ponownie.`);
      }
    } catch (error) {
      Sydelin.show(message, (count ? `Pobrano faktur: ${count}. ` : '') + error.message, true);
    } finally {
      button.disabled = false;
      await refresh().catch(() => {});
    }
  };

  section.querySelector('#ksef-certificate').onsubmit = async event => {
    event.preventDefault();
    const form = event.target;
    const request = { password: form.password.value };
    for (const name of ['certificatePem', 'privateKeyPem', 'offlineCertificatePem']) {
      request[name] = form[name].files[0] ? await form[name].files[0].text() : '';
    }
    try {
      Sydelin.show(message, (await Sydelin.api('ksef/certificate', request)).message);
      form.reset();
    } catch (error) {
      Sydelin.show(message, error.message, true);
    }
  };

  await loadList().catch(error => Sydelin.show(message, error.message, true));
})();
