// Penampil skema di pdf.html: PDF.js (pdf.min.js dan pdf.worker.min.js dari pdfjs-dist 2.8.335)
// menggambar dokumen yang dipegang aplikasi.
// Alamat: pdf.html?file=mem:TOKEN[&cari=skema][&info=app]&tema=N[&kertas=gelap] (PenampilSkema.Alamat).
// Bita dokumen diminta lewat WebMessage {minta: TOKEN}; aplikasi menjawab {skema: TOKEN, b64: ...}
// (PenampilSkema.JawabMinta). Warna tema sudah tertulis di pdf.html, jadi tema dan info tidak dibaca.
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var q = new URLSearchParams(location.search);
  var file = q.get('file') || '';
  var token = file.indexOf('mem:') === 0 ? file.substring(4) : '';
  var skematik = q.get('cari') === 'skema';
  if (q.get('kertas') === 'gelap') document.body.classList.add('gelap');
  pdfjsLib.GlobalWorkerOptions.workerSrc = 'pdf.worker.min.js';

  var halaman = [];   // tiap halaman: {div, viewport, teks}
  var temuan = [], ke = -1, dicari = '';

  function pesan(t) { $('hasil').textContent = t; }

  function buka(b64) {
    var bin = atob(b64), data = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) data[i] = bin.charCodeAt(i);
    return pdfjsLib.getDocument({ data: data }).promise.then(function (doc) {
      var urut = Promise.resolve();
      for (var n = 1; n <= doc.numPages; n++) urut = urut.then(gambar.bind(null, doc, n));
      return urut;
    });
  }

  // Satu halaman selebar penampil: kanvas di dalam div.page, teksnya disimpan untuk pencarian.
  function gambar(doc, n) {
    return doc.getPage(n).then(function (page) {
      var lebar = Math.max(200, $('viewer').clientWidth - 16);
      var viewport = page.getViewport({ scale: lebar / page.getViewport({ scale: 1 }).width });
      var rasio = window.devicePixelRatio || 1;
      var div = document.createElement('div'), kanvas = document.createElement('canvas');
      div.className = 'page';
      div.style.width = kanvas.style.width = viewport.width + 'px';
      div.style.height = kanvas.style.height = viewport.height + 'px';
      kanvas.width = Math.floor(viewport.width * rasio);
      kanvas.height = Math.floor(viewport.height * rasio);
      div.appendChild(kanvas);
      $('viewer').appendChild(div);
      var h = { div: div, viewport: viewport, teks: [] };
      halaman.push(h);
      return Promise.all([
        page.render({ canvasContext: kanvas.getContext('2d'), viewport: viewport, transform: [rasio, 0, 0, rasio, 0, 0] }).promise,
        page.getTextContent().then(function (t) { h.teks = t.items; })
      ]);
    });
  }

  function memuat(h, kata) {
    return h.teks.some(function (it) { return it.str.toUpperCase().indexOf(kata) >= 0; });
  }

  // Cari kata di teks semua halaman; pada skema, halaman yang juga memuat komponennya didahulukan.
  function cari(kata, komp) {
    kata = (kata || '').trim();
    komp = (komp || '').trim().toUpperCase();
    $('find').value = kata;
    var k = dicari = kata.toUpperCase();
    temuan = []; ke = -1;
    if (!k) { tandai(null); pesan(''); return; }
    halaman.forEach(function (h) {
      h.teks.forEach(function (it) { if (it.str.toUpperCase().indexOf(k) >= 0) temuan.push({ h: h, it: it }); });
    });
    if (skematik && komp) {
      temuan = temuan.filter(function (t) { return memuat(t.h, komp); })
        .concat(temuan.filter(function (t) { return !memuat(t.h, komp); }));
    }
    lanjut();
  }

  function lanjut() {
    if (!temuan.length) { tandai(null); pesan('Tidak ketemu'); return; }
    ke = (ke + 1) % temuan.length;
    tandai(temuan[ke]);
    pesan((ke + 1) + ' / ' + temuan.length);
  }

  function tandai(t) {
    var lama = document.querySelector('.tanda');
    if (lama) lama.remove();
    if (!t) return;
    var m = pdfjsLib.Util.transform(t.h.viewport.transform, t.it.transform);
    var tinggi = Math.hypot(m[2], m[3]);
    var d = document.createElement('div');
    d.className = 'tanda';
    d.style.left = m[4] + 'px';
    d.style.top = (m[5] - tinggi) + 'px';
    d.style.width = (t.it.width * t.h.viewport.scale) + 'px';
    d.style.height = tinggi + 'px';
    t.h.div.appendChild(d);
    d.scrollIntoView({ block: 'center', inline: 'center' });
  }

  $('find').addEventListener('keydown', function (e) {
    if (e.key !== 'Enter') return;
    if (temuan.length && $('find').value.trim().toUpperCase() === dicari) lanjut();
    else cari($('find').value, '');
  });
  document.addEventListener('keydown', function (e) {
    if (!(e.ctrlKey && e.key === 'f')) return;
    e.preventDefault();
    $('find').focus();
    $('find').select();
  });

  if (!token || !window.chrome || !chrome.webview) { pesan('Dokumen tidak tersedia.'); return; }
  chrome.webview.addEventListener('message', function terima(e) {
    var d = e.data;
    if (!d || d.skema !== token) return;
    chrome.webview.removeEventListener('message', terima);
    if (!d.b64) { pesan('Dokumen tidak tersedia.'); return; }
    buka(d.b64).then(function () {
      // cariNet ada sesudah teks termuat; permintaan yang datang lebih dulu menunggu di __netTertunda.
      globalThis.cariNet = cari;
      var t = globalThis.__netTertunda;
      globalThis.__netTertunda = null;
      if (t) cari(t.net, t.komp);
    }, function () { pesan('Berkas skema ini tidak dapat dibuka.'); });
  });
  chrome.webview.postMessage({ minta: token });
})();
