/*
 * Turns one current-wave capture into two self-contained HTML result pages: an observation view
 * and an analysis view. The capture is wrapped once in a WaveContext, which merges the phase
 * spans, measures the duration and finds the peak. BuildData then fills a single dictionary, which
 * WriteJson serialises and Render injects into the template's data script element. The template's
 * script reads that JSON and chooses which sections to draw from the "mode" key. Both renders
 * share the one dictionary, and each call overwrites "mode" just before serialising. The
 * phase-related entries are emptied when there is no phase map or when the top pattern reads as a
 * short.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;

namespace PmicDiagram
{
    /// <summary>
    /// Panel hasil Current Wave.
    ///
    /// Dua halaman dari data yang sama:
    ///   1. OBSERVASI — arus, tahap boot, dan angka-angka yang terbaca
    ///   2. ANALISIS  — vonis, per tahap boot, pola yang cocok, tersangka, tindakan
    /// </summary>
    internal static class BootReport
    {
        /// <summary>
        /// Tolerance in seconds around a reference range, used by Vs, VsSelesai and ComparisonText.
        /// With a maximum of 2.00 s, an end at 2.04 s still counts as inside the range, but 2.06 s
        /// counts as late.
        /// </summary>
        const double SlackSeconds = 0.05;
        /// <summary>
        /// Relative distance from the nearest bound up to which VsTanda says "slightly". With a high
        /// bound of 273, a value of 330 is 0.21 away, which is slightly above; 350 is 0.28 away,
        /// which is above.
        /// </summary>
        const double SlightFraction = 0.25;

        /// <summary>
        /// The page reads its JSON from the #data script element, so __DATA__ is the only text that
        /// Render replaces. tx() falls back to the built-in default when D.teks lacks a key. f()
        /// formats numbers with D.desimal as the decimal mark. lapor() navigates only when
        /// D.jembatan is true, and BuildData always sets it to true. Fields that the script inserts
        /// without esc() must already be escaped on the C# side. This holds for note cells, event
        /// text, verdict sub-text, checklists and warnings. A phase whose mulai is null draws no
        /// band and has no measured bar.
        /// </summary>
        const string Template = """
<!DOCTYPE html>
<html><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<title>Current Wave</title>
<style>
/* Panel hasil Current Wave, gaya artikel boot. Datanya disuntik C# ke tag script #data. */
:root{
  --bg:#0d131b; --surface:#151e29; --sunk:#1b2633; --ink:#e5ebf1; --muted:#93a2b1; --faint:#5f6f80; --line:#2b3846;
  --obs:#4fc6e6; --ana:#b09ae0; --accent:var(--obs);
  --ok:#5cc085; --warn:#e3a93a; --bad:#e58373; --info:#6ea8e8;
  --f0:#8aa3bd; --f1:#6fb593; --f2:#e0aa3e; --f3:#a98ad6; --f4:#e07a7a; --f5:#56b0c8; --fx:#9aa1a9;
  --trace:#9cc4e8; --trace-env:rgba(156,196,232,.20);
  --body:"Segoe UI",system-ui,-apple-system,sans-serif; --mono:Consolas,"Cascadia Mono",ui-monospace,monospace;
  color-scheme:dark;
}
body.ana{--accent:var(--ana)}
*{box-sizing:border-box}
body{margin:0;background:var(--bg);color:var(--ink);font:14px/1.55 var(--body)}
.wrap{padding:14px 16px 40px;display:flex;flex-direction:column;gap:16px;max-width:760px}
h2{font:600 13px var(--body);letter-spacing:.09em;text-transform:uppercase;color:var(--accent);margin:0}
h3{font:600 15px/1.25 var(--body);margin:0}
p{margin:0}
.kecil{font-size:12.5px;color:var(--muted)}
.num{font-family:var(--mono);font-variant-numeric:tabular-nums}
.kartu{background:var(--surface);border:1px solid var(--line);border-radius:10px;padding:12px 14px;display:flex;flex-direction:column;gap:10px;min-width:0}
.bagian{display:flex;flex-direction:column;gap:8px}
.chips{display:flex;flex-wrap:wrap;gap:6px}
.chip{font-size:12px;padding:2px 9px;border-radius:999px;border:1px solid var(--line);background:var(--sunk);color:var(--ink);white-space:nowrap}
.chip.kosong{border-color:var(--warn);color:var(--warn);background:transparent}
.chip b{font-weight:600;color:var(--muted);margin-right:4px}
.label{font:600 11px var(--body);letter-spacing:.08em;text-transform:uppercase;color:var(--muted)}
.vonis{border-radius:10px;padding:14px;border:1px solid var(--line);border-left:5px solid var(--c);background:var(--surface);display:flex;flex-direction:column;gap:6px}
.vonis .judul{font:700 19px/1.2 var(--body);color:var(--c);display:flex;flex-wrap:wrap;gap:8px;align-items:center}
.vonis .fase{font:600 12px var(--body);letter-spacing:.07em;text-transform:uppercase;color:var(--muted)}
.sh-pw{font:700 13px var(--body);letter-spacing:.05em;text-transform:uppercase;padding:4px 12px;border-radius:7px;color:#fff;white-space:nowrap}
.sh-pw.sebelum{background:var(--bad)} .sh-pw.setelah{background:var(--warn)}
.kartu-short{border-radius:10px;padding:15px;border:1px solid var(--line);border-left:5px solid var(--bad);background:var(--surface);display:flex;flex-direction:column;gap:11px}
.kartu-short .sh-head{display:flex;flex-wrap:wrap;gap:10px;align-items:center}
.kartu-short .sh-judul{font:700 21px/1.1 var(--body);color:var(--bad)}
.kartu-short .sh-arti{font-size:13.5px;color:var(--ink)}
.kartu-short .sh-bukti{font-size:13px;background:var(--sunk);border-radius:8px;padding:9px 12px}
.kartu-short .sh-periksa .label{margin-bottom:5px}
.kartu-short .sh-periksa ul{margin:0;padding-left:18px;display:flex;flex-direction:column;gap:5px;font-size:13px}
.kanvas{position:relative}
.kanvas canvas{display:block;width:100%;height:230px}
.baca{position:absolute;top:2px;transform:translateX(-50%);pointer-events:none;background:var(--sunk);border:1px solid var(--line);border-radius:6px;padding:4px 8px;font:12px/1.35 var(--mono);white-space:nowrap}
.gw{display:flex;flex-direction:column;gap:6px}
.gw-baris{display:grid;grid-template-columns:128px minmax(0,1fr);gap:8px;align-items:center;cursor:pointer;border-radius:6px;padding:2px 0}
.gw-baris[aria-pressed="true"]{background:var(--sunk)}
.gw-nama{font-size:12.5px;line-height:1.2}
.gw-nama small{display:block;color:var(--muted);font:11px var(--mono)}
.gw-lajur{position:relative;height:22px;background:var(--sunk);border-radius:4px;overflow:hidden}
.gw-acuan{position:absolute;top:3px;height:16px;border-radius:3px;opacity:.22}
.gw-ukur{position:absolute;top:7px;height:8px;border-radius:3px}
.gw-tik{display:grid;grid-template-columns:128px minmax(0,1fr);gap:8px}
.gw-tik div{position:relative;height:14px;font:10.5px var(--mono);color:var(--faint)}
.gw-tik span{position:absolute;transform:translateX(-50%)}
.legenda{display:flex;flex-wrap:wrap;gap:4px 14px;font-size:12px;color:var(--muted)}
.legenda i{display:inline-block;width:18px;height:8px;border-radius:3px;margin-right:6px;vertical-align:middle}
table{border-collapse:collapse;width:100%;font-size:13px}
td{padding:6px 4px;border-bottom:1px solid var(--line);vertical-align:top}
tr:last-child td{border-bottom:0}
td.v{font-family:var(--mono);white-space:nowrap;text-align:right}
td.a{color:var(--muted);font-size:12px}
.tanda-ok{color:var(--ok)} .tanda-warn{color:var(--warn)} .tanda-bad{color:var(--bad)}
.kej{display:flex;flex-direction:column;gap:0}
.kej div{display:grid;grid-template-columns:58px 16px minmax(0,1fr);gap:8px;padding:5px 0;border-bottom:1px dashed var(--line);font-size:13px}
.kej div:last-child{border-bottom:0}
.kej .t{font-family:var(--mono);color:var(--muted);text-align:right}
.kej div[data-t],.penanda div[data-t]{cursor:pointer}
.kej div[data-t]:hover,.penanda div[data-t]:hover{background:var(--sunk)}
.tahap{display:grid;grid-template-columns:repeat(auto-fit,minmax(78px,1fr));gap:6px}
.tb{all:unset;cursor:pointer;display:flex;flex-direction:column;gap:2px;padding:7px 8px;border-radius:7px;background:var(--surface);border:1px solid var(--line);border-top:4px solid var(--c);min-width:0}
.tb[aria-pressed="true"]{background:var(--sunk);border-color:var(--c)}
.tb .no{font:600 10.5px var(--body);letter-spacing:.08em;color:var(--muted)}
.tb .nm{font:600 12.5px/1.15 var(--body);overflow-wrap:anywhere}
.tb .st{font-size:11.5px}
.st.lewat{color:var(--ok)} .st.henti{color:var(--bad)} .st.akhir{color:var(--ok)} .st.masuk{color:var(--warn)} .st.belum{color:var(--faint)}
.detail{display:flex;flex-direction:column;gap:12px}
.detail ul{margin:0;padding-left:18px;display:flex;flex-direction:column;gap:4px}
.kotak{background:var(--sunk);border-radius:8px;padding:10px 12px;display:flex;flex-direction:column;gap:6px}
.kotak.periksa{border-left:4px solid var(--bad)}
.periksa ol{margin:0;padding-left:20px;display:flex;flex-direction:column;gap:6px}
.uji{display:grid;grid-template-columns:auto minmax(0,1fr);gap:4px 10px;font-size:13px}
.uji b{font-weight:600;color:var(--accent);white-space:nowrap}
.yakin{font:600 10.5px var(--body);letter-spacing:.07em;text-transform:uppercase;padding:1px 7px;border-radius:999px;border:1px solid currentColor}
.yakin.kuat{color:var(--ok)} .yakin.sedang{color:var(--warn)} .yakin.dugaan{color:var(--bad)}
details{background:var(--surface);border:1px solid var(--line);border-radius:10px;padding:10px 14px}
summary{cursor:pointer;font:600 12px var(--body);letter-spacing:.07em;text-transform:uppercase;color:var(--muted)}
details[open] summary{margin-bottom:8px}
.penanda div{display:grid;grid-template-columns:18px 34px minmax(0,1fr);gap:6px;padding:4px 0;font-size:13px}
.penanda small{display:block;color:var(--muted);font:11.5px var(--mono)}
code{font-family:var(--mono);font-size:12.5px;background:var(--sunk);padding:0 4px;border-radius:3px}
</style></head>
<body>
<div class="wrap" id="isi"></div>
<script type="application/json" id="data">__DATA__</script>
<script>
(function(){
"use strict";
var D=JSON.parse(document.getElementById('data').textContent);
var W=['--f0','--f1','--f2','--f3','--f4','--f5','--fx'];
var DES=D.desimal||',';
function tx(k,d){return (D.teks&&D.teks[k])||d;}
function css(v){return getComputedStyle(document.documentElement).getPropertyValue(v).trim();}
function esc(s){return String(s==null?'':s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');}
function f(x,d){return (x==null||isNaN(x))?'–':x.toFixed(d).replace('.',DES);}
function lapor(j){ if(!D.jembatan) return; try{ window.location.href='https://valrorio.local/wave/'+j; }catch(e){} }
function rgba(hex,a){hex=hex.replace('#','');var n=parseInt(hex,16);return 'rgba('+((n>>16)&255)+','+((n>>8)&255)+','+(n&255)+','+a+')';}
var FASE=tx('fase','FASE');
var FS=D.fase||[], root=document.getElementById('isi'), h='';
if(D.mode==='analisis') document.body.className='ana';

/* kepala: identitas rekaman */
function kepala(judul){
  var r=D.rekaman||{kondisi:[]}, s='<div class="bagian"><h2>'+esc(judul)+'</h2><div class="kecil">'+esc(r.nama)+'</div><div class="chips">';
  (r.kondisi||[]).forEach(function(k){ s+='<span class="chip'+(k[2]?' kosong':'')+'"><b>'+esc(k[0])+'</b>'+esc(k[1])+'</span>'; });
  s+='</div>';
  if(r.peringatan) s+='<div class="kecil" style="color:var(--warn)">'+r.peringatan+'</div>';
  return s+'</div>';
}

/* OBSERVASI */
if(D.mode==='observasi'){
  h+=kepala(tx('judulObs','Apa yang terlihat di rekaman ini'));
  if(D.short){var S=D.short;
    h+='<div class="kartu-short"><div class="sh-head"><div class="sh-judul">'+esc(S.judul)+'</div>'
      +(S.pwTeks?'<span class="sh-pw '+(S.pw===0?'sebelum':'setelah')+'">'+esc(S.pwTeks)+'</span>':'')+'</div>';
    if(S.pwArti) h+='<div class="sh-arti">'+esc(S.pwArti)+'</div>';
    if(S.bukti) h+='<div class="sh-bukti">'+S.bukti+'</div>';
    if(S.periksa&&S.periksa.length){h+='<div class="sh-periksa"><div class="label">'+esc(tx('labPeriksa','Yang diperiksa'))+'</div><ul>';
      S.periksa.forEach(function(p){h+='<li>'+p+'</li>';}); h+='</ul></div>';}
    h+='</div>';
  }
  if(D.trace&&D.trace.t&&D.trace.t.length)
    h+='<div class="kartu"><div class="label">'+esc(tx('labArus','Arus catu dan tahap boot'))+'</div><div class="kanvas"><canvas id="c"></canvas><div class="baca" id="baca" hidden></div></div><div class="legenda" id="leg"></div></div>';
  if(FS.length)
    h+='<div class="kartu"><div class="label">'+esc(tx('labTahapAcuan','Tahap demi tahap, dibandingkan acuan'))+'</div><div class="gw" id="gw"></div>'
      +'<div class="legenda"><span><i style="background:var(--muted);opacity:.35"></i>'+esc(tx('legAcuan','rentang acuan dari riset'))+'</span><span><i style="background:var(--muted)"></i>'+esc(tx('legUkur','terukur di rekaman ini'))+'</span></div>'
      +'<div class="kecil" id="gwKet"></div></div>';
  if(D.angka&&D.angka.length){
    h+='<div class="kartu"><div class="label">'+esc(tx('labAngka','Angka yang penting'))+'</div><table>';
    D.angka.forEach(function(a){ h+='<tr><td>'+esc(a[0])+'</td><td class="v">'+esc(a[1])+'</td><td class="a">'+a[2]+'</td></tr>'; });
    h+='</table></div>';
  }
  if(D.kejadian&&D.kejadian.length){
    h+='<div class="kartu"><div class="label">'+esc(tx('labKejadian','Kejadian yang terbaca'))+'</div><div class="kej" id="kej">';
    D.kejadian.forEach(function(k){ h+='<div'+(k[3]!=null?' data-t="'+k[3]+'"':'')+'><span class="t">'+esc(k[0])+'</span><span class="'+(k[2]==='ok'?'tanda-ok':k[2]==='bad'?'tanda-bad':'tanda-warn')+'">'+(k[2]==='ok'?'✓':k[2]==='bad'?'■':'•')+'</span><span>'+k[1]+'</span></div>'; });
    h+='</div></div>';
  }
}

/* ANALISIS */
if(D.mode==='analisis'){
  var V=D.vonis||{warna:'warn',fase:'',judul:'',sub:''};
  h+=kepala(tx('judulAna','Apa artinya'));
  h+='<div class="vonis" style="--c:var(--'+V.warna+')"><div class="fase">'+esc(V.fase)+'</div><div class="judul">'+esc(V.judul)+(V.pwTeks?'<span class="sh-pw '+(V.pw===0?'sebelum':'setelah')+'">'+esc(V.pwTeks)+'</span>':'')+'</div><p>'+V.sub+'</p></div>';
  if(FS.length){
    h+='<div class="bagian"><div class="label">'+esc(tx('labTahapKetuk','Tahap boot — ketuk untuk detail'))+'</div><div class="tahap" id="tahap"></div></div>';
    h+='<div class="kartu detail" id="detail"></div>';
  }
  if(D.pola&&D.pola.length){
    h+='<div class="kartu"><div class="label">'+esc(tx('labPola','Pola arus yang paling cocok'))+'</div>';
    D.pola.forEach(function(p){ h+='<div><div style="display:flex;gap:8px;align-items:center;flex-wrap:wrap"><h3>'+esc(p.judul)+'</h3><span class="yakin '+p.yakin+'">'+esc(p.yakinTeks)+'</span></div><p class="kecil" style="margin-top:3px">'+p.arti+'</p></div>'; });
    h+='</div>';
  }
  if(D.catatan&&D.catatan.length){
    h+='<div class="kartu"><div class="label">'+esc(tx('labCatatan','Catatan rekaman'))+'</div><ul style="margin:0;padding-left:18px;display:flex;flex-direction:column;gap:4px;font-size:13px">';
    D.catatan.forEach(function(c){ h+='<li>'+c+'</li>'; });
    h+='</ul></div>';
  }
  if(D.penanda&&D.penanda.length){
    h+='<details><summary>'+esc(tx('labPenanda','Penanda dan buktinya'))+'</summary><div class="penanda" id="pen">';
    D.penanda.forEach(function(p){ h+='<div'+(p.t!=null?' data-t="'+p.t+'"':'')+'><span class="'+(p.ada?'tanda-ok':'tanda-bad')+'">'+(p.ada?'✓':'✗')+'</span><span class="num">#'+esc(p.n)+'</span><span>'+esc(p.teks)+'<small>'+esc(p.bukti)+'</small></span></div>'; });
    h+='</div></details>';
  }
}
root.innerHTML=h;

/* klik waktu: kejadian dan penanda membawa ScottPlot ke sana */
['kej','pen'].forEach(function(id){ var el=document.getElementById(id); if(!el) return;
  el.addEventListener('click',function(e){ var r=e.target.closest('[data-t]'); if(r) lapor('t/'+r.getAttribute('data-t')); }); });

/* grafik arus */
var c=document.getElementById('c');
if(D.mode==='observasi'&&c){
  var baca=document.getElementById('baca'), hov=null, sorot=-1, T=D.trace;
  var xs=T.xStep||0.5;
  function draw(){
    var dpr=window.devicePixelRatio||1, Wd=c.clientWidth, H=230; c.width=Wd*dpr; c.height=H*dpr;
    var g=c.getContext('2d'); g.setTransform(dpr,0,0,dpr,0,0); g.clearRect(0,0,Wd,H);
    var L=42,R=8,Tp=24,B=20,pw=Wd-L-R,ph=H-Tp-B, x1=T.durasi>0?T.durasi:1, ym=T.yMax>0?T.yMax:100;
    function X(t){return L+t/x1*pw;} function Y(v){return Tp+ph-Math.max(0,Math.min(v,ym))/ym*ph;}
    FS.forEach(function(s,i){ if(s.mulai==null) return; var col=css(W[s.warna]);
      g.fillStyle=rgba(col,i===sorot?.30:.13); g.fillRect(X(s.mulai),Tp,X(s.selesai)-X(s.mulai),ph);
      g.fillStyle=rgba(col,.95); g.fillRect(X(s.mulai),Tp-5,X(s.selesai)-X(s.mulai),3);
      var w=X(s.selesai)-X(s.mulai); if(w>26){g.fillStyle=css('--ink');g.font='600 11px Segoe UI';g.textAlign='center';g.fillText(s.pendek,X(s.mulai)+w/2,Tp-9);} });
    g.strokeStyle=css('--line'); g.fillStyle=css('--faint'); g.font='10.5px Consolas'; g.textAlign='right'; g.textBaseline='middle';
    var st=T.yStep>0?T.yStep:ym; for(var v=0;v<=ym+1e-9;v+=st){var y=Math.round(Y(v))+.5; g.globalAlpha=.5; g.beginPath(); g.moveTo(L,y); g.lineTo(L+pw,y); g.stroke(); g.globalAlpha=1; g.fillText(v,L-5,y);}
    g.textAlign='center'; g.textBaseline='top'; for(var t=0;t<=x1+1e-9;t+=xs){g.fillText(f(t,t%1?1:0),X(t),Tp+ph+5);}
    g.save(); g.beginPath(); g.rect(L,Tp,pw,ph); g.clip(); var i;
    if(T.max&&T.min){ g.beginPath(); for(i=0;i<T.t.length;i++){ i?g.lineTo(X(T.t[i]),Y(T.max[i])):g.moveTo(X(T.t[i]),Y(T.max[i])); }
      for(i=T.t.length-1;i>=0;i--) g.lineTo(X(T.t[i]),Y(T.min[i])); g.closePath(); g.fillStyle=css('--trace-env'); g.fill(); }
    g.beginPath(); for(i=0;i<T.t.length;i++){ i?g.lineTo(X(T.t[i]),Y(T.mean[i])):g.moveTo(X(T.t[i]),Y(T.mean[i])); }
    g.strokeStyle=css('--trace'); g.lineWidth=1.3; g.stroke(); g.restore();
    (D.tanda||[]).forEach(function(m,j){ var xx=Math.round(X(m.t))+.5; g.strokeStyle=css('--accent'); g.setLineDash([4,3]); g.beginPath(); g.moveTo(xx,Tp); g.lineTo(xx,Tp+ph); g.stroke(); g.setLineDash([]);
      g.fillStyle=css('--accent'); g.font='600 10.5px Consolas'; g.textAlign='left'; g.textBaseline='top'; g.fillText(m.n,xx+3,Tp+3+12*(j%3)); });
    if(hov!==null&&hov>=L&&hov<=L+pw){ var tt=(hov-L)/pw*x1, b=0, bd=1e9; for(i=0;i<T.t.length;i++){var dd=Math.abs(T.t[i]-tt); if(dd<bd){bd=dd;b=i;}}
      var fs=''; FS.forEach(function(s){ if(s.mulai!=null&&tt>=s.mulai&&tt<s.selesai) fs=FASE+' '+s.no+' · '+s.nama; });
      g.strokeStyle=css('--ink'); g.globalAlpha=.4; g.beginPath(); g.moveTo(hov+.5,Tp); g.lineTo(hov+.5,Tp+ph); g.stroke(); g.globalAlpha=1;
      baca.innerHTML=f(tt,2)+' s · '+Math.round(T.mean[b])+' mA'+(fs?'<br>'+esc(fs):''); baca.hidden=false; baca.style.left=Math.max(80,Math.min(Wd-80,hov))+'px'; }
    else baca.hidden=true;
  }
  c.addEventListener('pointermove',function(e){hov=e.clientX-c.getBoundingClientRect().left;draw();});
  c.addEventListener('pointerleave',function(){hov=null;draw();});
  c.addEventListener('click',function(e){ var L=42,R=8,pw=c.clientWidth-L-R, x=e.clientX-c.getBoundingClientRect().left; if(x<L||x>L+pw) return; var x1=T.durasi>0?T.durasi:1; lapor('t/'+((x-L)/pw*x1).toFixed(4)); });
  window.addEventListener('resize',draw);
  var lg={}; FS.forEach(function(s){ if(s.mulai!=null) lg[FASE+' '+s.no+' '+s.nama]=s.warna; });
  document.getElementById('leg').innerHTML=Object.keys(lg).map(function(k){return '<span><i style="background:var('+W[lg[k]]+')"></i>'+esc(k)+'</span>';}).join('');

  /* tahap vs acuan */
  var G=document.getElementById('gw');
  if(G){
    var mx=D.gwMaks>0?D.gwMaks:1, ls=D.gwLangkah>0?D.gwLangkah:1, gw='';
    function p(x){return Math.max(0,Math.min(100,x/mx*100));}
    FS.forEach(function(s,i){ var col='var('+W[s.warna]+')';
      gw+='<div class="gw-baris" data-i="'+i+'" aria-pressed="false"><div class="gw-nama">'+FASE+' '+s.no+' · '+esc(s.nama)+'<small>'+esc(s.ukurTeks)+'</small></div><div class="gw-lajur">';
      if(s.acuan) gw+='<div class="gw-acuan" style="left:'+p(s.acuan[0])+'%;width:'+Math.max(1,p(s.acuan[1])-p(s.acuan[0]))+'%;background:'+col+'"></div>';
      if(s.mulai!=null) gw+='<div class="gw-ukur" style="left:'+p(s.mulai)+'%;width:max(3px,'+(p(s.selesai)-p(s.mulai))+'%);background:'+col+'"></div>';
      gw+='</div></div>'; });
    gw+='<div class="gw-tik"><div></div><div>'; for(var t=0;t<=mx+1e-9;t+=ls) gw+='<span style="left:'+p(t)+'%">'+f(t,t%1?1:0)+(t+ls>mx+1e-9?' s':'')+'</span>'; gw+='</div></div>';
    G.innerHTML=gw;
    G.addEventListener('click',function(e){ var r=e.target.closest('.gw-baris'); if(!r) return; var i=+r.dataset.i; sorot=(sorot===i?-1:i);
      G.querySelectorAll('.gw-baris').forEach(function(x){x.setAttribute('aria-pressed',+x.dataset.i===sorot);});
      document.getElementById('gwKet').innerHTML=sorot<0?'':FS[sorot].acuanTeks; draw();
      lapor(sorot<0?'penuh':'fase/'+FS[sorot].no); });
  }
  draw();
}

/* kartu fase (analisis) */
var TB=document.getElementById('tahap');
if(D.mode==='analisis'&&TB){
  var DT=document.getElementById('detail');
  var ST={lewat:tx('stLewat','✓ bekerja'),henti:tx('stHenti','■ berhenti'),akhir:tx('stAkhir','✓ bekerja, rekaman habis'),masuk:tx('stMasuk','◐ belum dapat dinilai'),belum:tx('stBelum','○ belum terlihat')};
  TB.innerHTML=FS.map(function(s,i){return '<button class="tb" data-i="'+i+'" aria-pressed="false" style="--c:var('+W[s.warna]+')"><span class="no">'+FASE+' '+s.no+'</span><span class="nm">'+esc(s.nama)+'</span><span class="st '+s.status+'">'+esc(ST[s.status]||'')+'</span></button>';}).join('');
  function pilih(i){ var s=FS[i]; if(!s) return;
    TB.querySelectorAll('.tb').forEach(function(b){b.setAttribute('aria-pressed',+b.dataset.i===i);});
    var x='<div style="display:flex;gap:8px;align-items:baseline;flex-wrap:wrap"><h3>'+FASE+' '+s.no+' · '+esc(s.nama)+'</h3><span class="kecil num">'+esc(s.ukurTeks)+'</span></div>';
    if(s.periksa&&s.periksa.length){ x+='<div class="kotak periksa"><div class="label" style="color:var(--bad)">'+esc(tx('labPeriksa','Yang patut diperiksa'))+'</div><ol>'+s.periksa.map(function(a){return '<li>'+a+'</li>';}).join('')+'</ol>';
      if(s.uji&&s.uji.length) x+='<div class="label" style="margin-top:4px">'+esc(tx('labUji','Uji pemastian'))+'</div><div class="uji">'+s.uji.map(function(u){return '<b>'+esc(u[0])+'</b><span>'+u[1]+'</span>';}).join('')+'</div>';
      x+='</div>'; }
    if(s.apa&&s.apa.length) x+='<div><div class="label" style="margin-bottom:4px">'+esc(tx('labApa','Yang terjadi di tahap ini'))+'</div><ul>'+s.apa.map(function(a){return '<li>'+a+'</li>';}).join('')+'</ul></div>';
    if(s.banding) x+='<div class="kotak"><div class="label">'+esc(tx('labBanding','Rekaman ini dibanding acuan'))+'</div><p>'+s.banding+'</p></div>';
    if(s.arus) x+='<div class="kotak"><div class="label">'+esc(tx('labArusNormal','Bentuk arus yang normal'))+'</div><p>'+s.arus+'</p></div>';
    DT.innerHTML=x; }
  TB.addEventListener('click',function(e){var b=e.target.closest('.tb'); if(!b) return; var i=+b.dataset.i; pilih(i); lapor('fase/'+FS[i].no);});
  var awal=0; FS.forEach(function(s,i){ if(s.status==='henti'||s.status==='akhir'||s.status==='masuk') awal=i; }); pilih(awal);
}
})();
</script>
</body></html>
""";

        /// <summary>
        /// Invariant culture, so that JSON numbers and formatted labels never pick up the decimal
        /// or digit rules of the thread culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Candidate gridline steps in milliamps, in ascending order. ChooseYMax and ChooseTickStep
        /// both take the first step that splits the value into at most six divisions.
        /// </summary>
        static readonly double[] YSteps = { 50, 100, 200, 250, 500, 1000, 2000, 5000 };

        /// <summary>
        /// Builds the data once and renders it twice. Element 0 is the observation page and element
        /// 1 is the analysis page.
        /// </summary>
        internal static string[] BuildReports(CaptureInput input)
        {
            // WaveContext does all of the per-capture derivation up front, so both pages show the
            // same numbers.
            var data = BuildData(new WaveContext(input));
            // Both Render calls receive the same dictionary. The second call overwrites "mode", so
            // each returned string is complete before the next render starts.
            return new[] { Render(data, "observasi"), Render(data, "analisis") };
        }

        /// <summary>
        /// Stamps the mode into the shared dictionary, serialises the whole dictionary, and splices
        /// it into the template. 65536 is only an initial StringBuilder capacity; the builder grows
        /// as needed for long traces.
        /// </summary>
        static string Render(Dictionary<string, object> data, string mode)
        {
            // This is a mutation of the caller's dictionary, not a copy. Whatever mode was written
            // last stays in the dictionary after the call.
            data["mode"] = mode;
            var json = new StringBuilder(65536);
            WriteJson(json, data);
            return Template.Replace("__DATA__", json.ToString());
        }

        /// <summary>
        /// Maps a phase map to six status strings, one per phase 0–5, which the template uses as
        /// CSS classes and label keys. With StopIsReal true, StoppedAtPhase 2 and ReachedPhase 2,
        /// the result is lewat, lewat, henti, belum, belum, belum. With no real stop, ReachedPhase
        /// 3 and KerjaTerlihat true, the result is lewat ×3, then akhir, then belum ×2.
        /// </summary>
        internal static string[] PhaseStatusesFor(BootPhaseMap map)
        {
            var statuses = new string[6];
            for (int i = 0; i < 6; i++) statuses[i] = "belum";
            // No usable map leaves every phase as "belum". WaveContext passes null here for
            // charging captures and for captures where power was never pressed.
            if (map == null || !map.Usable || map.ReachedPhase < 0) return statuses;

            for (int i = 0; i < 6; i++)
            {
                // The real stopped phase is tested first, so it wins over the "lewat" and
                // reached-phase branches. Phases after ReachedPhase keep "belum".
                if (map.StopIsReal && map.StoppedAtPhase >= 0 && i == map.StoppedAtPhase) statuses[i] = "henti";
                else if (i < map.ReachedPhase) statuses[i] = "lewat";
                else if (i == map.ReachedPhase) statuses[i] = map.StopIsReal ? "henti" : map.KerjaTerlihat ? "akhir" : "masuk";
            }
            return statuses;
        }

        /// <summary>
        /// Assembles the single JSON payload for both pages. hasMap is false for charging and
        /// never-pressed captures. showPhases is also false when the top pattern is a short,
        /// because a phase map drawn from a short's current shape is not meaningful. Disabled lists
        /// become empty rather than null, so the template's length checks skip those sections. For
        /// a 20 s capture, gwMaks is ceil(20)=20 and gwLangkah is 5, which gives stage-lane ticks
        /// at 0, 5, 10, 15 and 20 s. "short" is null unless IsShort holds, and WriteJson then
        /// writes null so the template omits the card.
        /// </summary>
        static Dictionary<string, object> BuildData(WaveContext d)
        {
            bool hasMap = d.Phases != null;
            bool showPhases = hasMap && !IsShort(d);
            return new Dictionary<string, object>
            {
                ["desimal"] = Bahasa.Inggris ? "." : ",",
                ["jembatan"] = true,
                ["teks"] = Strings(),
                ["rekaman"] = BuildRecording(d),
                ["trace"] = Series(d),
                ["fase"] = showPhases ? TicksAndCursor(d) : new List<object>(),
                ["gwMaks"] = Math.Max(1.0, Math.Ceiling(d.DurationSeconds)),
                ["gwLangkah"] = d.DurationSeconds <= 6 ? 1.0 : d.DurationSeconds <= 15 ? 2.0 : d.DurationSeconds <= 30 ? 5.0 : 10.0,
                ["tanda"] = showPhases ? Marks(d) : new List<object>(),
                ["angka"] = BuildNumbers(d),
                ["kejadian"] = showPhases ? BuildTimeline(d) : new List<object>(),
                ["vonis"] = Verdict(d),
                ["short"] = IsShort(d) ? BuildShortCard(d) : null,
                ["pola"] = hasMap ? BuildMatches(d) : new List<object>(),
                ["catatan"] = BuildNotes(d),
                ["penanda"] = showPhases ? BuildMarkers(d) : new List<object>()
            };
        }

        /// <summary>
        /// Builds the header block. "nama" is the recording name plus device. "kondisi" is a list
        /// of [label, value, wasEmpty] triples. The optional "peringatan" is a warning, chosen with
        /// charging first, then never-pressed, then an untrusted baseline, so at most one warning
        /// is shown.
        /// </summary>
        static Dictionary<string, object> BuildRecording(WaveContext d)
        {
            CaptureMeta meta = d.Input.Meta;
            string name = string.IsNullOrEmpty(d.Input.RecordingName) ? Bahasa.Translate("rekaman tanpa nama") : d.Input.RecordingName;
            if (meta != null)
            {
                // Trim removes the joining space when Brand or Model is missing. When both are
                // missing the length is zero and the name is left alone.
                string device = (meta.Brand + " " + meta.Model).Trim();
                if (device.Length > 0) name = name + " · " + device;
            }

            var conditions = new List<object>();
            // The meta null test short-circuits before meta.Platform or meta.Chipset is read. The
            // chipset is appended only when a platform exists.
            string platform = meta == null || string.IsNullOrEmpty(meta.Platform) ? "" : meta.Platform;
            if (platform.Length > 0 && !string.IsNullOrEmpty(meta.Chipset)) platform = platform + " · " + meta.Chipset;
            conditions.Add(Condition(Bahasa.Translate("Platform"), platform));
            conditions.Add(Condition(Bahasa.Translate("Baterai"), BatteryStateText(meta)));
            conditions.Add(Condition(Bahasa.Translate("LCD"), LcdStateText(meta)));
            conditions.Add(Condition(Bahasa.Translate("USB ke PC"), UsbPcText(meta)));
            conditions.Add(Condition(Bahasa.Translate("Bootloader"), BootloaderText(meta)));

            string capture = "";
            // Shown only when the signature reports a positive rate. At 2000 Sps over 8.34 s,
            // Indonesian formatting gives "2,0 kSps · 8,3 s".
            if (d.Wave != null && d.Wave.SampleRateSps > 0)
                capture = HitungKSps(d.Wave.SampleRateSps) + " · " + Hitung(d.DurationSeconds, 1) + " s";
            conditions.Add(Condition(Bahasa.Translate("Rekaman"), capture));

            var recording = new Dictionary<string, object>();
            recording["nama"] = name;
            recording["kondisi"] = conditions;

            string warning = "";
            if (d.Input.IsCharging) warning = Bahasa.Translate("Rekaman pengisian — tahap boot tidak dianalisa.");
            else if (d.Input.PowerNeverPressed) warning = Bahasa.Translate("Tombol power tidak pernah ditekan di rekaman ini — tahap boot tidak dianalisa.");
            else if (d.Phases != null && !d.Phases.BaselineTrusted) warning = Bahasa.Translate("Garis nol rekaman ini tidak dapat dipercaya, jadi tidak ada tahap yang dituduh.");
            // The template inserts peringatan without esc(), so the text is escaped here.
            if (warning.Length > 0) recording["peringatan"] = Bhs(warning);
            return recording;
        }

        /// <summary>
        /// Returns one chip triple. An empty value is replaced by the "not recorded" text, and the
        /// third element becomes true so the template draws the chip with the warning border.
        /// </summary>
        static object[] Condition(string label, string value)
        {
            bool empty = string.IsNullOrEmpty(value);
            return new object[] { label, empty ? Bahasa.Translate("tidak tercatat") : value, empty };
        }

        /// <summary>
        /// Sumbu Y diisi dalam milliampere sebulat mungkin; hanya kalau puncaknya lebih
        /// dari 6 langkah ukuran itu yang dipakai satuan lebih besar.
        /// </summary>
        static double ChooseYMax(double peakMilliAmps)
        {
            // A missing or non-positive peak falls back to a 100 mA axis. For a 730 mA peak:
            // 730/50=14.6 and 730/100=7.3 both exceed six, and 730/200=3.65 fits, so the axis ends
            // at ceil(3.65)·200 = 800 mA. Peaks above 30 A pass every step and reach the final
            // line, which rounds up to a multiple of 5000.
            if (double.IsNaN(peakMilliAmps) || peakMilliAmps <= 0) return 100;
            foreach (var step in YSteps)
                if (peakMilliAmps / step <= 6) return Math.Ceiling(peakMilliAmps / step) * step;
            return Math.Ceiling(peakMilliAmps / 5000.0) * 5000;
        }

        /// <summary>
        /// Series passes the already chosen axis maximum here, not the raw peak. For 800:
        /// 800/50=16, 800/100=8 and 800/200=4, so gridlines fall every 200 mA from 0 to 800. A NaN
        /// input fails every comparison and yields 5000.
        /// </summary>
        static double ChooseTickStep(double peakMilliAmps)
        {
            foreach (var step in YSteps)
                if (peakMilliAmps / step <= 6) return step;
            return 5000;
        }

        /// <summary>
        /// Produces the six phase rows of the "fase" list that the chart bands, the stage lanes and
        /// the analysis cards all read. It dereferences d.Phases, so it runs only when showPhases
        /// is true. "acuan" is null when the rule has no reference range, and the template then
        /// draws no reference bar. Start and end are rounded to milliseconds. "periksa" (checklist)
        /// and "uji" are attached only to the real stopped phase, only when the baseline is
        /// trusted, and only when HonestExpectation allows it. The template shows "uji" only inside
        /// the "periksa" block.
        /// </summary>
        static List<object> TicksAndCursor(WaveContext d)
        {
            var list = new List<object>();
            for (int i = 0; i < 6; i++)
            {
                var a = d.PhaseRules[i];
                bool found = !double.IsNaN(d.PhaseStartSeconds[i]);
                var status = d.PhaseStatuses[i];
                var row = new Dictionary<string, object>();
                row["no"] = i;
                row["nama"] = d.PhaseNames[i];
                row["pendek"] = "F" + i.ToString(Inv);
                row["warna"] = i;
                row["status"] = status;
                row["acuan"] = double.IsNaN(a.MinSeconds) ? null : new[] { a.MinSeconds, a.MaxSeconds };
                row["acuanTeks"] = a.TimingNote;
                row["apa"] = a.Steps;
                row["arus"] = a.CurrentNote;
                // The (double?) cast gives the conditional a common type with null. The boxed
                // value reaches WriteJson as either a double or null.
                row["mulai"] = found ? (double?)Math.Round(d.PhaseStartSeconds[i], 3) : null;
                row["selesai"] = found ? (double?)Math.Round(d.PhaseEndSeconds[i], 3) : null;
                row["ukurTeks"] = MeasuredText(d, i);
                row["banding"] = ComparisonText(d, i);
                if (d.Phases.StopIsReal && i == d.Phases.StoppedAtPhase && d.Phases.BaselineTrusted && HonestExpectation(d.Phases, i))
                {
                    // The phase rule's own pitfall list takes priority. TeksHasil.AttemptVerdict
                    // supplies a single-line fallback only when the rule has none.
                    string[] check = a.Pitfalls;
                    if (check == null)
                    {
                        string prediction = TeksHasil.AttemptVerdict(i, d.Phases.Collapsed, d.Platform);
                        if (!string.IsNullOrEmpty(prediction)) check = new[] { Bhs(prediction) };
                    }
                    if (check != null)
                    {
                        row["periksa"] = check;
                        // Probes are attached only alongside a checklist, matching the template,
                        // which nests "uji" inside the "periksa" box.
                        if (a.Probes != null) row["uji"] = a.Probes;
                    }
                }
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Short "measured" label under each phase name. A located span reads like "1,25 – 3,40 s".
        /// A phase marked "lewat" with no span of its own gets the "not separated" wording.
        /// Otherwise the wording depends on whether the phase lies after a real stop.
        /// </summary>
        static string MeasuredText(WaveContext d, int i)
        {
            if (!double.IsNaN(d.PhaseStartSeconds[i])) return Hitung(d.PhaseStartSeconds[i], 2) + " – " + Hitung(d.PhaseEndSeconds[i], 2) + " s";
            if (d.PhaseStatuses[i] == "lewat") return Bahasa.Translate("tidak terpisah");
            int blockedAt = d.Phases.StopIsReal ? d.Phases.StoppedAtPhase : -1;
            return blockedAt >= 0 && i > blockedAt ? Bahasa.Translate("tidak tercapai") : Bahasa.Translate("tidak terlihat");
        }

        /// <summary>
        /// Long comparison paragraph for one phase card, chosen by status. The order of checks
        /// decides the reason shown: first "belum", then a status without a measured span, then
        /// "lewat", "henti", "akhir", and finally the "masuk" fallback. The average current is
        /// appended whenever samples exist in the span.
        /// </summary>
        static string ComparisonText(WaveContext d, int i)
        {
            var rule = d.PhaseRules[i];
            string status = d.PhaseStatuses[i];
            double start = d.PhaseStartSeconds[i];
            double end = d.PhaseEndSeconds[i];
            bool measured = !double.IsNaN(start);
            int stoppedAt = d.Phases.StopIsReal ? d.Phases.StoppedAtPhase : -1;

            // For a phase not yet seen, the reasons are tested in this order: beyond a real stop,
            // then an unnumbered map, then phase 5 in a capture shorter than 10 s, then a generic
            // message.
            if (status == "belum")
            {
                if (stoppedAt >= 0 && i > stoppedAt) return Bahasa.Translate("Tidak tercapai: boot berhenti sebelum tahap ini.");
                if (d.Phases.ReachedPhase < 0 || !d.Phases.Usable) return Bahasa.Translate("Tahap boot tidak dapat dinomori di rekaman ini.");
                if (i == 5 && d.DurationSeconds < 10)
                    return string.Format(Bahasa.Translate("Tidak terlihat: rekaman cuma {0} s, padahal tahap ini baru muncul sekitar 8 s sesudah kernel mulai."), Hitung(d.DurationSeconds, 1));
                return Bahasa.Translate("Tidak terlihat di rekaman ini.");
            }
            if (!measured) return Bahasa.Translate("Tidak terpisah dari tahap di sebelahnya: batasnya tidak terbaca di rekaman ini.");

            string average = "";
            double mean = d.AverageCurrent(start, end);
            // The leading space lets the average sentence be concatenated straight after the
            // previous sentence.
            if (!double.IsNaN(mean)) average = " " + string.Format(Bahasa.Translate("Rata-rata <b>{0}</b>."), HitungNatural(mean));

            // Passed phases give range, duration and verdict. A span from 1.20 to 3.45 s reads
            // "1,20–3,45 s (2,25 s).", followed by the average and the Vs sentence.
            if (status == "lewat")
                return Hitung(start, 2) + "–" + Hitung(end, 2) + " s (" + Hitung(end - start, 2) + " s)." + average + " " + Vs(rule, start, end);

            if (status == "henti")
            {
                string text = string.Format(Bahasa.Translate("Mulai {0} s dan tidak pernah selesai sampai rekaman habis di {1} s."), Hitung(start, 2), Hitung(end, 2)) + average;
                // LastChangeMilliseconds is converted to seconds. A NaN from a missing signature
                // suppresses the "current stopped changing" sentence.
                double since = d.Wave == null ? double.NaN : d.Wave.LastChangeMilliseconds / 1000.0;
                if (!double.IsNaN(since))
                    text += " " + string.Format(Bahasa.Translate("Arus berhenti berubah sejak <b>{0} s</b>."), Hitung(since, 2));
                // Steady-state phases are judged only on their start. Other phases are flagged
                // only when the recording end passes the reference maximum plus the slack.
                if (!double.IsNaN(rule.MinSeconds))
                {
                    if (rule.IsSteadyState) text += " " + VsSelesai(rule, start);
                    else if (end > rule.MaxSeconds + SlackSeconds)
                        text += " " + string.Format(Bahasa.Translate("Normalnya tahap ini sudah selesai paling lambat sekitar {0} s."), Hitung(rule.MaxSeconds, 2));
                }
                // When the baseline cannot be trusted, TicksAndCursor omits the checklist, and
                // this sentence tells the reader why.
                if (!d.Phases.BaselineTrusted)
                    text += " " + Bahasa.Translate("Daftar periksa ditahan: garis nol rekaman ini tidak dapat dipercaya.");
                return text;
            }

            if (status == "akhir")
                return string.Format(Bahasa.Translate("Mulai {0} s dan masih bekerja saat rekaman habis di {1} s."), Hitung(start, 2), Hitung(end, 2)) + average + " " + VsSelesai(rule, start);

            // Remaining status is "masuk". The explanation depends on whether the battery was
            // recorded as fitted.
            string why = d.Input.Meta != null && d.Input.Meta.Battery == BatteryPresence.Fitted
                ? Bahasa.Translate("baterai terpasang, riak kerja tidak sampai ke probe")
                : Bahasa.Translate("keadaan baterai tidak tercatat");
            return string.Format(Bahasa.Translate("Mulai {0} s, rekaman habis di {1} s."), Hitung(start, 2), Hitung(end, 2)) + average + " "
                + string.Format(Bahasa.Translate("Apakah tahap ini bekerja tidak dapat dipastikan: {0}."), why);
        }

        /// <summary>
        /// Satu kalimat yang membandingkan rentang acuan tahap ini dengan rekaman ini.
        /// Selisih di bawah 0,05 detik dianggap masih di dalam rentang.
        /// </summary>
        static string Vs(BootProfiles.BootPhase acuan, double mulai, double selesai)
        {
            if (double.IsNaN(acuan.MinSeconds)) return Bahasa.Translate("Belum ada rentang acuan untuk tahap ini.");
            if (acuan.IsSteadyState) return VsSelesai(acuan, mulai);
            string rentang = Rentang(acuan);
            if (selesai > acuan.MaxSeconds + SlackSeconds) return string.Format(Bahasa.Translate("Selesai lebih lambat dari rentang acuan {0}."), rentang);
            if (mulai < acuan.MinSeconds - SlackSeconds) return string.Format(Bahasa.Translate("Mulai lebih awal dari rentang acuan {0}."), rentang);
            return string.Format(Bahasa.Translate("Masih di dalam rentang acuan {0}."), rentang);
        }

        /// <summary>
        /// Compares only the start against the reference range widened by the slack. With a range
        /// of 5,00–8,00 s, a start of 8.04 s is inside, 8.10 s is late and 4.90 s is early.
        /// </summary>
        static string VsSelesai(BootProfiles.BootPhase acuan, double mulai)
        {
            if (double.IsNaN(acuan.MinSeconds)) return Bahasa.Translate("Belum ada rentang acuan untuk tahap ini.");
            string rentang = Rentang(acuan);
            if (mulai > acuan.MaxSeconds + SlackSeconds) return string.Format(Bahasa.Translate("Mulai lebih lambat dari rentang acuan {0}."), rentang);
            if (mulai < acuan.MinSeconds - SlackSeconds) return string.Format(Bahasa.Translate("Mulai lebih awal dari rentang acuan {0}."), rentang);
            return string.Format(Bahasa.Translate("Mulainya di dalam rentang acuan {0}."), rentang);
        }

        /// <summary>
        /// Formats a reference range as "min–max s" with two decimals, for example "0,80–2,00 s".
        /// </summary>
        static string Rentang(BootProfiles.BootPhase a) { return Hitung(a.MinSeconds, 2) + "–" + Hitung(a.MaxSeconds, 2) + " s"; }

        /// <summary>
        /// Dashed vertical markers on the current chart. Only found anchors with a time are kept,
        /// and those labelled "1" or "3" are skipped. The template staggers the labels over three
        /// rows by list index, so nearby markers do not overprint one another.
        /// </summary>
        static List<object> Marks(WaveContext d)
        {
            var list = new List<object>();
            foreach (var pa in d.Phases.Anchors)
            {
                if (!pa.Found || double.IsNaN(pa.AtMilliseconds)) continue;
                string id = PhaseName(pa);
                if (id == "1" || id == "3") continue;
                var row = new Dictionary<string, object>();
                row["t"] = Math.Round(pa.AtMilliseconds / 1000.0, 3);
                row["n"] = AnchorLabel(pa);
                list.Add(row);
            }
            return list;
        }

        // ---------------------------------------------------------------
        // OBSERVASI
        // ---------------------------------------------------------------

        static List<object> BuildNumbers(WaveContext d)
        {
            // Rows for the "important numbers" table. Each row is [label, value, noteHtml]. The
            // template escapes the first two cells but inserts the note as it stands, so every
            // note is built from Bhs-escaped text plus intentional markup. The peak row always
            // comes first when a peak exists. Phase-specific rows need showPhases. The final
            // current, battery voltage and sample-rate rows are attempted in every case.
            var list = new List<object>();
            bool showPhases = d.Phases != null && !IsShort(d);
            if (!double.IsNaN(d.PeakMa))
            {
                string sub = string.Format(Bahasa.Translate("di {0} s"), Hitung(d.PeakAtSeconds, 2));
                // The phase at the peak comes from PhaseAt on the merged spans. It is omitted when
                // the peak lies outside every span or when phases are hidden.
                int phaseAtPeak = showPhases ? d.PhaseAt(d.PeakAtSeconds) : -1;
                if (phaseAtPeak >= 0) sub += " · " + Bahasa.Translate("FASE") + " " + phaseAtPeak.ToString(Inv);
                if (d.IsMtk & showPhases) sub += " · " + Bahasa.Translate("rekaman VALRORIO sampai ~1 A");
                list.Add(Cell(Bahasa.Translate("Puncak"), HitungNatural(d.PeakMa), Bhs(sub)));
            }

            if (showPhases)
            {
                // Each of these three helpers falls back to AddPhase for its phase (2, 3 or 4)
                // when the platform-specific anchors are missing. Phase 5 always uses the generic
                // average.
                AddPreloaderBuzz(d, list);
                AddBootScreen(d, list);
                AddBacklightJump(d, list);
                AddPhase(d, 5, list);
            }

            AddSettleTail(d, list);
            AddVBatLine(d, list);
            AddUsbRateLine(d, list);
            return list;
        }

        static object[] Cell(string label, string value, string note) { return new object[] { label, value, note }; }

        static void AddPreloaderBuzz(WaveContext d, List<object> list)
        {
            // The busy window runs from anchor "2" to the start of the quiet plateau recorded on
            // anchor "3b". The plateau itself runs from that start to the "3b" time.
            PhaseAnchor start = d.FindAnchor("2");
            PhaseAnchor lk = d.FindAnchor("3b");
            // Without an MTK platform or a located plateau start, the row degrades to the plain
            // phase-2 average.
            if (!d.IsMtk || lk == null || !lk.Found || double.IsNaN(lk.DataranMulaiMs))
            {
                AddPhase(d, 2, list);
                return;
            }

            double plateauStart = lk.DataranMulaiMs / 1000.0;
            double plateauEnd = lk.AtMilliseconds / 1000.0;

            if (start != null && start.Found && !double.IsNaN(start.AtMilliseconds))
            {
                double busyStart = start.AtMilliseconds / 1000.0;
                double busySeg = d.AverageCurrent(busyStart, plateauStart);
                // Reference bands are fixed numbers compared by VsTanda. The first string is escaped
                // and the VsTanda markup is appended after it, so the tick stays HTML.
                if (!double.IsNaN(busySeg))
                    list.Add(Cell(Bahasa.Translate("Masa sibuk preloader"), HitungNatural(busySeg),
                        Bhs(string.Format(Bahasa.Translate("rata-rata {0}–{1} s · rekaman VALRORIO {2}"),
                            Hitung(busyStart, 2), Hitung(plateauStart, 2), "216–273 mA")) + " " + VsTanda(busySeg, 216, 273)));
            }

            // The plateau row uses the level stored on the anchor, not a recomputed average. A 180
            // mA level falls inside 145–220 and gets a tick.
            if (!double.IsNaN(lk.ArasMa))
                list.Add(Cell(Bahasa.Translate("Dataran tenang"), HitungNatural(lk.ArasMa),
                    Bhs(string.Format(Bahasa.Translate("{0}–{1} s · rekaman VALRORIO {2}"),
                        Hitung(plateauStart, 2), Hitung(plateauEnd, 2), "145–220 mA")) + " " + VsTanda(lk.ArasMa, 145, 220)));
        }

        /// <summary>
        /// Needs anchor "4" to be the logo step, recognised by the fixed English prefix of its
        /// Text, with both the before and after levels known. Otherwise the row falls back to the
        /// phase-3 average.
        /// </summary>
        static void AddBootScreen(WaveContext d, List<object> list)
        {
            PhaseAnchor logo = d.FindAnchor("4");
            bool hasLogo = logo != null && logo.Found && !double.IsNaN(logo.AtMilliseconds) && (logo.Text ?? "").StartsWith("step up onto the logo", StringComparison.Ordinal);
            if (!d.IsMtk || !hasLogo || double.IsNaN(logo.ArasMa) || double.IsNaN(logo.ArasSebelumMa))
            {
                AddPhase(d, 3, list);
                return;
            }

            double logoAt = logo.AtMilliseconds / 1000.0;
            // The step is the difference between the two plateau levels. From 180 mA to 300 mA
            // gives "+120 mA", which lies inside 85–150 and so gets a tick.
            double elevation = logo.ArasMa - logo.ArasSebelumMa;
            list.Add(Cell(Bahasa.Translate("Undakan logo"), "+" + Hitung(elevation, 0) + " mA",
                Bhs(string.Format(Bahasa.Translate("dari dataran awal {0} ke dataran logo {1}, di {2} s · rekaman VALRORIO {3}"),
                        HitungNatural(logo.ArasSebelumMa), HitungNatural(logo.ArasMa),
                        Hitung(logoAt, 2), "+85–150 mA")) + " " + VsTanda(elevation, 85, 150)));

            PhaseAnchor kernel = d.FindAnchor("5");
            // The post-logo window ends at the kernel anchor when it exists, and at the end of the
            // recording otherwise.
            double boundary = kernel != null && kernel.Found && !double.IsNaN(kernel.AtMilliseconds) ? kernel.AtMilliseconds / 1000.0 : d.DurationSeconds;
            double segment = d.AverageCurrent(logoAt, boundary);
            if (!double.IsNaN(segment))
                list.Add(Cell(Bahasa.Translate("Sesudah logo"), HitungNatural(segment),
                    Bhs(string.Format(Bahasa.Translate("rata-rata {0}–{1} s · rekaman VALRORIO {2}"),
                        Hitung(logoAt, 2), Hitung(boundary, 2), "276–423 mA")) + " " + VsTanda(segment, 276, 423)));
        }

        /// <summary>
        /// Adds a "Kernel" row averaged from anchor "5" to the end of phase 4, or to the end of the
        /// recording when phase 4 has no span. Without an MTK platform or the anchor, it falls back
        /// to the phase-4 average.
        /// </summary>
        static void AddBacklightJump(WaveContext d, List<object> list)
        {
            PhaseAnchor kernel = d.FindAnchor("5");
            if (!d.IsMtk || kernel == null || !kernel.Found || double.IsNaN(kernel.AtMilliseconds))
            {
                AddPhase(d, 4, list);
                return;
            }

            double androidAt = kernel.AtMilliseconds / 1000.0;
            double segmentEnd = double.IsNaN(d.PhaseEndSeconds[4]) ? d.DurationSeconds : d.PhaseEndSeconds[4];
            double segment = d.AverageCurrent(androidAt, segmentEnd);
            if (!double.IsNaN(segment))
                list.Add(Cell(Bahasa.Translate("Kernel"), HitungNatural(segment),
                    Bhs(string.Format(Bahasa.Translate("rata-rata {0}–{1} s"), Hitung(androidAt, 2), Hitung(segmentEnd, 2)))));
        }

        /// <summary>
        /// Generic row with a phase's mean current. It is skipped silently when the phase has no
        /// span or the span holds no finite samples.
        /// </summary>
        static void AddPhase(WaveContext d, int phase, List<object> list)
        {
            if (double.IsNaN(d.PhaseStartSeconds[phase])) return;
            double avg = d.AverageCurrent(d.PhaseStartSeconds[phase], d.PhaseEndSeconds[phase]);
            if (double.IsNaN(avg)) return;

            list.Add(Cell(Bahasa.Translate("FASE") + " " + phase.ToString(Inv) + " · " + d.PhaseNames[phase], HitungNatural(avg),
                Bhs(string.Format(Bahasa.Translate("rata-rata {0}–{1} s"), Hitung(d.PhaseStartSeconds[phase], 2), Hitung(d.PhaseEndSeconds[phase], 2)))));
        }

        static void AddSettleTail(WaveContext d, List<object> list)
        {
            // Aras akhir dari rekaman dipakai, bukan rata-rata ekor 0,2 s, bila tersedia.
            if (d.Wave == null) return;
            // NaN from the signature triggers the fallback. AverageCurrent returns NaN when the
            // window holds no finite sample, and then no row is added.
            double tail = d.Wave.FinalLevelMilliAmps;
            if (double.IsNaN(tail)) tail = d.AverageCurrent(Math.Max(0, d.DurationSeconds - 0.2), d.DurationSeconds);
            if (double.IsNaN(tail)) return;

            string note;
            // The note is chosen by a fixed order: no phase map, then a real stop, then an end
            // still changing, and otherwise a quiet end that cannot be judged.
            if (d.Phases == null) note = Bhs(Bahasa.Translate("aras saat rekaman habis"));
            else if (d.Phases.StopIsReal)
            {
                double since = d.Wave.LastChangeMilliseconds / 1000.0;
                note = (double.IsNaN(since) ? Bhs(Bahasa.Translate("datar sampai rekaman habis")) : Bhs(string.Format(Bahasa.Translate("datar sejak {0} s sampai rekaman habis"), Hitung(since, 2))))
                    + " <span class=\"tanda-bad\">" + Bhs(Bahasa.Translate("macet")) + "</span>";
            }
            else if (!d.Wave.EndsSteady)
                note = Bhs(d.Wave.FrozenJudgeable ? Bahasa.Translate("masih berubah — ponsel belum berhenti") : Bahasa.Translate("masih berubah saat rekaman habis"));
            else
                note = Bhs(Bahasa.Translate("tenang di akhir, belum dapat dinilai"));

            list.Add(Cell(Bahasa.Translate("Arus akhir"), HitungNatural(tail), note));
        }

        /// <summary>
        /// Battery-rail row. The value is the resting voltage. The note gives the lowest voltage
        /// under load and the drop. With a rest of 4200 mV and a sag of 350 mV, the cells read
        /// "4,20 V" and "3,85 V", with a 350 mV drop.
        /// </summary>
        static void AddVBatLine(WaveContext d, List<object> list)
        {
            if (d.Wave == null || double.IsNaN(d.Wave.RailRestMilliVolts)) return;
            double rest = d.Wave.RailRestMilliVolts;
            double sag = d.Wave.RailSagMilliVolts;

            string note;
            if (double.IsNaN(sag)) note = Bhs(Bahasa.Translate("tegangan input saat tenang"));
            else
            {
                double lowest = rest - sag;
                note = Bhs(string.Format(Bahasa.Translate("turun ke {0} saat beban berat — selisih {1} mV"), VBatValueHtml(lowest), Hitung(sag, 0)));
                // The big-drop threshold is read from BerkasBobotPola.Muat() on each call. A sag
                // equal to the threshold already gets the flag.
                double jumpThreshold = BerkasBobotPola.Muat().RailSagMilliVolts;
                if (sag >= jumpThreshold)
                    note += " <span class=\"tanda-bad\">" + Bhs(Bahasa.Translate("drop besar — khas rail short")) + "</span>";
            }
            list.Add(Cell(Bahasa.Translate("Tegangan Battery"), VBatValueHtml(rest), note));
        }

        /// <summary>
        /// Converts millivolts to volts with two decimals, with a dash for a missing value.
        /// </summary>
        static string VBatValueHtml(double mv)
        {
            if (double.IsNaN(mv)) return "—";
            return Hitung(mv / 1000.0, 2) + " V";
        }

        static void AddUsbRateLine(WaveContext d, List<object> list)
        {
            if (d.Wave == null || d.Wave.SampleRateSps <= 0) return;

            // Rates below 1000 Sps get a warning with the Nyquist limit, half the sample rate. At
            // 500 Sps the note says activity above 250 Hz is not visible.
            string note = d.Wave.SampleRateSps >= 1000
                ? Bhs(Bahasa.Translate("cukup rapat untuk melihat ledakan cepat"))
                : "<span class=\"tanda-warn\">" + Bhs(string.Format(Bahasa.Translate("aktivitas di atas {0} Hz tidak terlihat"), Hitung(d.Wave.SampleRateSps / 2.0, 0))) + "</span>";

            list.Add(Cell(Bahasa.Translate("Laju sampel"), HitungKSps(d.Wave.SampleRateSps), note));
        }

        /// <summary>Tanda apakah nilai terukur masuk rentang rekaman acuan.</summary>
        static string VsTanda(double value, double low, double high)
        {
            // A value exactly on a bound is inside. Outside the range, the distance is taken
            // relative to the nearer bound, and the Math.Max(1, …) guard avoids dividing by a zero
            // bound. With a 145–220 range and a value of 120: (145−120)/145 ≈ 0.17, which is
            // within SlightFraction, so the wording is "sedikit di bawah".
            if (double.IsNaN(value)) return "";
            if (value >= low && value <= high) return "<span class=\"tanda-ok\">✓</span>";
            bool above = value > high;
            double off = value > high
                ? (value - high) / Math.Max(1.0, Math.Abs(high))
                : (low - value) / Math.Max(1.0, Math.Abs(low));
            string word = above
                ? (off <= SlightFraction ? Bahasa.Translate("sedikit di atas") : Bahasa.Translate("di atas"))
                : (off <= SlightFraction ? Bahasa.Translate("sedikit di bawah") : Bahasa.Translate("di bawah"));
            return "<span class=\"tanda-warn\">" + Bhs(word) + "</span>";
        }

        /// <summary>
        /// Event list for the observation page. Each entry is [time text, html text, tone, seconds
        /// or null]. A non-null seconds value becomes data-t, which makes the row clickable.
        /// Anchor-derived rows are gathered with their times, sorted, and then followed by a
        /// closing row added after the sort, so the closing row is always last. This method reads
        /// d.Phases directly and runs only when showPhases is true.
        /// </summary>
        static List<object> BuildTimeline(WaveContext d)
        {
            var rows = new List<KeyValuePair<double, object[]>>();

            // The inrush row needs a signature with a timed inrush event.
            if (d.Wave != null && d.Wave.Inrush != null && !double.IsNaN(d.Wave.Inrush.TimeMilliseconds))
                Step(rows, d.Wave.Inrush.TimeMilliseconds / 1000.0, Bhs(Bahasa.Translate("Arus mulai naik: PMIC menyalakan rail")), "ok");

            foreach (var p in d.Phases.Anchors)
            {
                if (!p.Found || double.IsNaN(p.AtMilliseconds)) continue;
                double t = p.AtMilliseconds / 1000.0;
                string id = PhaseName(p);
                string text;
                // Translated strings that carry <b> markup are used without Bhs because the markup
                // is meant to render. Plain texts are escaped.
                if (id == "1") text = Bhs(Bahasa.Translate("Dataran tahap ROM (#1)"));
                else if (id == "2")
                    text = Bhs(d.IsMtk ? Bahasa.Translate("Preloader mulai (#2)") : (d.Platform == "QCOM" ? Bahasa.Translate("XBL mulai (#2)") : Bahasa.Translate("Bootloader tahap-1 mulai (#2)")));
                else if (id == "3") text = Bhs(Bahasa.Translate("Riak membesar: kode berjalan (#3)"));
                else if (id == "3b")
                {
                    // Anchor "3b" adds two rows: one at the plateau start (end of the busy period)
                    // and one at the anchor time itself.
                    if (!double.IsNaN(p.DataranMulaiMs) && !double.IsNaN(p.ArasMa))
                        Step(rows, p.DataranMulaiMs / 1000.0, Bhs(string.Format(Bahasa.Translate("Masa sibuk selesai, turun ke dataran tenang {0}"), HitungNatural(p.ArasMa))), "ok");
                    text = Bahasa.Translate("Dataran tenang berakhir: <b>LK mulai</b> (#3b)");
                }
                else if (p.Number == 4)
                {
                    // The logo wording is used only when the anchor text begins with the fixed
                    // prefix. The step size is added only when both plateau levels are known.
                    bool logoStep = (p.Text ?? "").StartsWith("step up onto the logo", StringComparison.Ordinal);
                    if (logoStep && !double.IsNaN(p.ArasMa) && !double.IsNaN(p.ArasSebelumMa))
                        text = string.Format(Bahasa.Translate("<b>Logo</b>: undakan +{0} mA (#4)"), Hitung(p.ArasMa - p.ArasSebelumMa, 0));
                    else if (logoStep) text = Bahasa.Translate("<b>Logo</b> (#4)");
                    else text = Bhs(Bahasa.Translate("Lompatan arus terbesar: display/backlight (#4)"));
                }
                else if (p.Number == 5) text = Bahasa.Translate("<b>Kernel mulai</b>: arus tidak tenang lagi (#5)");
                else text = Bhs(TeksHasil.AnchorDescription(p)) + " (#" + Bhs(id) + ")";
                Step(rows, t, text, "ok");
            }
            rows.Sort((x, y) => x.Key.CompareTo(y.Key));

            var arr = new List<object>();
            foreach (var r in rows) arr.Add(r.Value);

            // The closing row is chosen by a real stop first, then a signature that ends still
            // changing, and otherwise a quiet, unjudged end.
            if (d.Phases.StopIsReal)
            {
                double since = d.Wave == null ? double.NaN : d.Wave.LastChangeMilliseconds / 1000.0;
                arr.Add(new object[] { double.IsNaN(since) ? "—" : Hitung(since, 2) + " s",
                    Bahasa.Translate("<b>Arus berhenti berubah</b>, datar sampai rekaman habis"), "bad", double.IsNaN(since) ? null : (object)Math.Round(since, 3) });
                // For a real stop, a second row lists the key anchors that never appeared. It is
                // omitted when none are missing.
                string missing = MissingWhenDead(d);
                if (missing.Length > 0)
                    arr.Add(new object[] { "—", Bhs(string.Format(Bahasa.Translate("Tidak terlihat: {0}"), missing)), "bad", null });
            }
            else if (d.Wave != null && !d.Wave.EndsSteady)
                arr.Add(new object[] { Hitung(d.DurationSeconds, 2) + " s", Bhs(d.Wave.FrozenJudgeable ? Bahasa.Translate("Rekaman habis, ponsel masih bekerja") : Bahasa.Translate("Rekaman habis, arus masih berubah")), "warn", Math.Round(d.DurationSeconds, 3) });
            else
                arr.Add(new object[] { Hitung(d.DurationSeconds, 2) + " s", Bhs(Bahasa.Translate("Rekaman habis dalam keadaan tenang, belum dapat dinilai")), "warn", Math.Round(d.DurationSeconds, 3) });

            return arr;
        }

        /// <summary>
        /// Adds one row keyed by its time for sorting. The time is rounded to milliseconds for the
        /// click target and formatted with two decimals for display.
        /// </summary>
        static void Step(List<KeyValuePair<double, object[]>> rows, double t, string text, string tone)
        {
            rows.Add(new KeyValuePair<double, object[]>(t, new object[] { Hitung(t, 2) + " s", text, tone, Math.Round(t, 3) }));
        }

        /// <summary>
        /// Names the missing anchors "3b", 4 and 5, in anchor order, joined by ", ". Anchor 4 is
        /// left out when its evidence begins with "not applicable". An empty result tells
        /// BuildTimeline to skip the row.
        /// </summary>
        static string MissingWhenDead(WaveContext d)
        {
            var miss = new List<string>();
            foreach (var p in d.Phases.Anchors)
            {
                if (p.Found) continue;
                string id = PhaseName(p);
                if (id == "3b") miss.Add(Bahasa.Translate("awal LK"));
                else if (p.Number == 4 && !(p.Evidence ?? "").StartsWith("not applicable", StringComparison.Ordinal)) miss.Add(Bahasa.Translate("undakan logo"));
                else if (p.Number == 5) miss.Add(Bahasa.Translate("kernel"));
            }
            return string.Join(", ", miss);
        }

        // ---------------------------------------------------------------
        // ANALISIS
        // ---------------------------------------------------------------

        static Dictionary<string, object> Verdict(WaveContext d)
        {
            // Chooses the verdict banner with the first matching case: charging, power never
            // pressed, no usable map, short pattern, real stop, still working at the end, still
            // moving at the end, and otherwise a quiet end. The "warna" value names a CSS colour
            // variable in the template (ok, warn, bad or info).
            if (d.Input.IsCharging) return V("warn", Bahasa.Translate("Rekaman pengisian"), Bahasa.Translate("Tidak divonis"), Bhs(Bahasa.Translate("Daya masuk lewat port pengisian (USB), jadi rekaman ini untuk memeriksa pengisian, bukan boot. Tahap boot tidak dinilai; kurva arus dan angkanya tetap pengukuran sungguhan.")));
            if (d.Input.PowerNeverPressed) return V("warn", Bahasa.Translate("Boot tidak pernah dicoba"), Bahasa.Translate("Tidak divonis"), Bhs(Bahasa.Translate("Tombol power tidak pernah ditekan di rekaman ini, jadi tidak ada urutan boot untuk dinilai.") + AbortNote(d.Input.Meta)));

            BootPhaseMap map = d.Phases;
            // After this guard, map is non-null, usable and has ReachedPhase ≥ 0, which the later
            // branches rely on when indexing PhaseNames.
            if (map == null || !map.Usable || map.ReachedPhase < 0)
                return V("warn", Bahasa.Translate("Tahap boot tidak dapat dinomori"), Bahasa.Translate("Belum dapat dinilai"), Bhs(Bahasa.Translate("Penanda di rekaman ini terlalu sedikit untuk memetakan urutan boot. Baca grafik dan angkanya langsung.")));

            if (IsShort(d))
            {
                string txt = Bahasa.Translate("Peta fase di bawah menandai tahap dari bentuk arus; pada papan short itu menyesatkan. Vonis selengkapnya di tab ANALISIS.");
                // -1 means the power-on side is unknown. Only the generic text is shown then, and
                // no badge is added.
                int pw = ShortPowerOnSide(d);
                string explain = pw < 0 ? txt : (pw == 0
                    ? Bahasa.Translate("Arus sudah tinggi sejak awal rekaman — khas short yang ada SEBELUM Power On (sisi standby/always-on).")
                    : Bahasa.Translate("Ada idle dulu lalu arus melonjak — short muncul SETELAH Power On ditekan (rail yang hidup saat boot).")) + " " + txt;
                var shortResult = V("bad", Bahasa.Translate("Pola arus terbaca short"), Bahasa.Translate("Ini short, bukan boot yang sehat"), Bhs(explain));
                // The badge fields are added only when the side is known. The template shows the
                // badge only when pwTeks is non-empty. pw 0 uses the "sebelum" class and any other
                // value uses "setelah".
                if (pw >= 0) { shortResult["pw"] = pw; shortResult["pwTeks"] = pw == 0 ? Bahasa.Translate("Sebelum Power On") : Bahasa.Translate("Setelah Power On"); }
                return shortResult;
            }

            // A real stop with a known phase index produces a red banner naming that phase.
            if (map.StopIsReal && map.StoppedAtPhase >= 0)
            {
                int n = map.StoppedAtPhase;
                string phaseName = d.PhaseNames[n];
                // Collapsed maps use the "rose then collapsed" wording. Otherwise the phase is
                // described as stuck.
                string h = map.Collapsed ? string.Format(Bahasa.Translate("Naik lalu runtuh di tahap {0}"), phaseName) : string.Format(Bahasa.Translate("Macet di tahap {0}"), phaseName);
                var sub = new StringBuilder();
                double since = d.Wave == null ? double.NaN : d.Wave.LastChangeMilliseconds / 1000.0;
                if (!double.IsNaN(since)) sub.Append(Bhs(string.Format(Bahasa.Translate("Arus datar sejak {0} s sampai rekaman habis."), Hitung(since, 2))));
                // An untrusted baseline withholds suspects and the checklist hint. Otherwise they
                // appear only for phases that HonestExpectation accepts.
                if (!map.BaselineTrusted) sub.Append(' ').Append(Bhs(Bahasa.Translate("Daftar periksa ditahan: garis nol rekaman ini tidak dapat dipercaya. Rekam ulang dari keadaan diam.")));
                else if (HonestExpectation(map, n))
                {
                    string who = d.PhaseRules[n].Suspects;
                    if (!string.IsNullOrEmpty(who)) sub.Append(' ').Append(string.Format(Bahasa.Translate("Tersangka utama: <b>{0}</b>."), Bhs(who)));
                    sub.Append(' ').Append(Bhs(string.Format(Bahasa.Translate("Ketuk kartu FASE {0} di bawah untuk daftar periksa."), n)));
                }
                return V("bad", string.Format(Bahasa.Translate("Berhenti di FASE {0} · {1}"), n, phaseName), h, sub.ToString().Trim());
            }

            // With no real stop, the banner names the highest phase reached.
            int reached = map.ReachedPhase;
            string phaseNameOk = d.PhaseNames[reached];
            string headOk = string.Format(Bahasa.Translate("Boot sampai FASE {0} · {1}"), reached, phaseNameOk);
            // An end that is still changing with visible work counts as a healthy, unfinished
            // boot. Still changing without visible work gives an "info" banner. A steady end falls
            // through to the "warn" banner below.
            if (d.Wave != null && !d.Wave.EndsSteady && map.KerjaTerlihat)
            {
                string later = Bhs(Bahasa.Translate("Tidak ada yang dituduh: rekaman habis saat ponsel masih bekerja."));
                // The advice depends on how far the boot got. Reaching phase 4 suggests recording
                // at least 30 s to see phase 5.
                if (reached == 4) later += " " + Bhs(Bahasa.Translate("Untuk melihat Android (FASE 5), rekam paling sedikit 30 detik."));
                else if (reached < 4) later += " " + Bhs(Bahasa.Translate("Rekam lebih lama untuk melihat tahap berikutnya."));
                return V("ok", headOk, string.Format(Bahasa.Translate("Boot berjalan sampai {0}"), phaseNameOk), later);
            }
            if (d.Wave != null && !d.Wave.EndsSteady)
            {
                bool batteryFitted = d.Input.Meta != null && d.Input.Meta.Battery == BatteryPresence.Fitted;
                string later = Bhs(Bahasa.Translate("Arus masih bergerak di akhir rekaman, jadi tidak ada yang dituduh."))
                    + " " + (batteryFitted ? Bhs(Bahasa.Translate("Baterai terpasang: riak kerja tidak sampai ke probe, jadi tahap terakhir tidak dapat dipastikan bekerja.")) : Bhs(Bahasa.Translate("Keadaan baterai tidak tercatat, jadi tahap terakhir tidak dapat dipastikan bekerja.")));
                return V("info", headOk, Bahasa.Translate("Masih berubah saat rekaman habis"), later);
            }

            // BlockedReason maps the signature's English reason code to display text. The reason
            // sentence is added only when that text is non-empty.
            string why = BlockedReason(d.Wave == null ? "" : d.Wave.FrozenBlockedReason);
            string tail = Bahasa.Translate("Rekaman berakhir di dataran tenang, dan alat belum dapat memastikan ponselnya berhenti atau tidak.");
            if (why.Length > 0) tail += " " + string.Format(Bahasa.Translate("Sebabnya: {0}."), why);
            return V("warn", headOk, Bahasa.Translate("Tenang di akhir — belum dapat dinilai"), Bhs(tail));
        }

        /// <summary>
        /// Looks only at the top hit. The Shown list is preferred when it has entries, and Ranked
        /// is used otherwise. Ids P2 and P11 count as shorts. A null result or an empty list means
        /// no short.
        /// </summary>
        internal static bool IsShortPattern(PatternResult result)
        {
            if (result == null) return false;
            List<PatternHit> hits = result.Shown != null && result.Shown.Count > 0 ? result.Shown : result.Ranked;
            if (hits == null || hits.Count == 0) return false;
            string id = hits[0].Id;
            return id == "P2" || id == "P11";
        }

        /// <summary>
        /// Shared gate for hiding phases and showing the short card. A null Input counts as no
        /// short.
        /// </summary>
        static bool IsShort(WaveContext d)
        {
            return d.Input != null && IsShortPattern(d.Input.Pattern);
        }

        static int ShortPowerOnSide(WaveContext d)
        {
            return ShortTimingFrom(d.Input == null ? null : d.Input.Pattern, d.Wave);
        }

        /// <summary>0 = short sudah ada sebelum Power On, 1 = sesudahnya, -1 = tidak diketahui.</summary>
        internal static int ShortTimingFrom(PatternResult result, WaveSignature signature)
        {
            // Gives a timing only for short patterns with a known pre-idle fraction. 0.10 is below
            // 0.25 and yields 0 (short present before power on). 0.40 yields 1.
            if (!IsShortPattern(result)) return -1;
            double preIdle = signature == null ? double.NaN : signature.PreIdleFraction;
            if (double.IsNaN(preIdle)) return -1;
            return preIdle < 0.25 ? 0 : 1;
        }

        /// <summary>
        /// Card data for the observation page. It picks the top hit the same way IsShortPattern
        /// does, so the card and the verdict agree on the pattern. Returns null when there are no
        /// hits.
        /// </summary>
        static Dictionary<string, object> BuildShortCard(WaveContext d)
        {
            PatternResult result = d.Input == null ? null : d.Input.Pattern;
            List<PatternHit> hits = result == null ? null : result.Shown != null && result.Shown.Count > 0 ? result.Shown : result.Ranked;
            if (hits == null || hits.Count == 0) return null;

            PatternHit top = hits[0];
            int side = ShortPowerOnSide(d);
            double sag = d.Wave == null ? double.NaN : d.Wave.RailSagMilliVolts;
            var card = new Dictionary<string, object>();
            card["judul"] = TeksHasil.NamaPola(top.Id);
            card["pw"] = side;
            card["pwTeks"] = side == 1 ? Bahasa.Translate("Setelah Power On")
                : side == 0 ? Bahasa.Translate("Sebelum Power On") : "";
            card["pwArti"] = side == 1 ? Bahasa.Translate("Short baru muncul setelah tombol power ditekan — rail yang hidup saat boot.")
                : side == 0 ? Bahasa.Translate("Short sudah ada begitu supply disambung, sebelum tombol ditekan — sisi standby / always-on.") : "";
            // The sag evidence line is left empty when the signature has no sag value.
            card["bukti"] = double.IsNaN(sag) ? "" : Bhs(string.Format(Bahasa.Translate("Tegangan Battery jatuh {0} mV di bawah beban — bukti kuat short."), Hitung(sag, 0)));

            var checks = new List<object>();
            // The pattern checklist is one newline-separated string. Bullet characters are
            // stripped, blank lines dropped, and each item escaped because the template inserts
            // items without esc().
            foreach (string line in TeksHasil.PatternChecklist(top.Id).Split('\n'))
            {
                string item = line.Replace("•", "").Trim();
                if (item.Length > 0) checks.Add(Bhs(item));
            }
            card["periksa"] = checks;
            return card;
        }

        /// <summary>
        /// Phases 0–3 always allow suspects and checklists. Phases 4 and 5 allow them only when the
        /// map shows a collapse.
        /// </summary>
        static bool HonestExpectation(BootPhaseMap map, int phase)
        {
            return phase < 4 || map.Collapsed;
        }

        /// <summary>
        /// Suffix appended to the never-pressed verdict. The leading space joins it to the previous
        /// sentence. Abort reasons without a case here add nothing.
        /// </summary>
        static string AbortNote(CaptureMeta meta)
        {
            if (meta == null) return "";
            // The OCP sentence includes the limit in whole mA when meta records one, and falls
            // back to a generic sentence when the limit is NaN.
            if (meta.Abort == RunAbortReason.Ocp)
                return " " + (double.IsNaN(meta.OcpLimitMilliAmps)
                    ? Bahasa.Translate("RUN dihentikan karena arus melewati ambang.")
                    : string.Format(Bahasa.Translate("RUN dihentikan karena arus melewati ambang {0} mA."), Hitung(meta.OcpLimitMilliAmps, 0)));
            if (meta.Abort == RunAbortReason.User)
                return " " + Bahasa.Translate("RUN dibatalkan operator sebelum tombol ditekan.");
            if (meta.Abort == RunAbortReason.Timeout)
                return " " + Bahasa.Translate("RUN berhenti karena batas waktu sebelum tombol ditekan.");
            return "";
        }

        /// <summary>
        /// Maps reason codes by prefix. For "final plateau only …", the rest of the code is carried
        /// into the sentence. Unrecognised reasons are returned trimmed and unchanged. A null or
        /// blank reason returns "" so the caller adds no sentence.
        /// </summary>
        static string BlockedReason(string reason)
        {
            string r = (reason ?? "").Trim();
            if (r.Length == 0) return "";
            if (r.StartsWith("battery fitted", StringComparison.Ordinal))
                return Bahasa.Translate("baterai terpasang, riak tidak sampai ke probe");
            if (r.StartsWith("battery state not recorded", StringComparison.Ordinal))
                return Bahasa.Translate("keadaan baterai tidak tercatat di berkas");
            if (r.StartsWith("final segment clipped", StringComparison.Ordinal))
                return Bahasa.Translate("ujung rekaman menabrak batas shunt, riaknya tidak terbaca");
            if (r.StartsWith("final plateau only ", StringComparison.Ordinal))
                return string.Format(Bahasa.Translate("dataran terakhir cuma {0}"), r.Substring("final plateau only ".Length));
            return r;
        }

        /// <summary>
        /// At most the first two Shown hits appear in the analysis page, and Ranked is not
        /// consulted. Scores of 0.85 and above map to "kuat", 0.7 and above to "sedang", and lower
        /// scores to "dugaan", so 0.9, 0.75 and 0.6 land in one tier each. A hit with a twin id
        /// lists both pattern names and adds a note that they cannot be told apart.
        /// </summary>
        static List<object> BuildMatches(WaveContext d)
        {
            var list = new List<object>();
            var r = d.Input.Pattern;
            if (r == null || r.Shown == null) return list;
            foreach (var h in r.Shown)
            {
                if (list.Count >= 2) break;
                bool twin = !string.IsNullOrEmpty(h.TwinId);
                string yakin = h.Score >= 0.85 ? "kuat" : h.Score >= 0.7 ? "sedang" : "dugaan";
                var row = new Dictionary<string, object>();
                row["judul"] = twin
                    ? string.Format(Bahasa.Translate("{0} atau {1}"), TeksHasil.NamaPola(h.Id), TeksHasil.NamaPola(h.TwinId))
                    : TeksHasil.NamaPola(h.Id);
                row["yakin"] = yakin;
                row["yakinTeks"] = yakin == "kuat" ? Bahasa.Translate("keyakinan kuat") : yakin == "sedang" ? Bahasa.Translate("keyakinan sedang") : Bahasa.Translate("dugaan");
                row["arti"] = Bhs(TeksHasil.PatternExplanation(h.Id)) + (twin ? " " + Bhs(Bahasa.Translate("Dua kemungkinan ini tidak dapat dibedakan di rekaman ini.")) : "");
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Notes list for the analysis page. Caveat texts come first, de-duplicated by exact text,
        /// then the charging note, then a note about metadata that was not recorded.
        /// </summary>
        static List<object> BuildNotes(WaveContext d)
        {
            var lines = new List<object>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            if (d.Phases != null)
            foreach (var c in d.Phases.Caveats)
            {
                string k = TeksHasil.CaveatText(c);
                if (string.IsNullOrEmpty(k)) continue;
                // HashSet.Add returns false for text already seen, so two caveats that map to the
                // same sentence appear once.
                if (!seen.Add(k)) continue;
                lines.Add(Bhs(k));
            }

            if (d.Input.IsCharging) lines.Add(Bhs(Bahasa.Translate("Vonis beku atau hidup juga ditahan: titik ukurnya di jalur USB, jadi ada IC pengisi ponsel di antara probe dan papan.")));

            var meta = d.Input.Meta;
            // Missing USB or bootloader fields are reported only for non-charging captures. Both
            // are named in one sentence, joined with the translated " dan ".
            if (meta != null && !d.Input.IsCharging)
            {
                var gap = new List<string>();
                if (UsbPcText(meta).Length == 0) gap.Add(Bahasa.Translate("USB ke PC"));
                if (BootloaderText(meta).Length == 0) gap.Add(Bahasa.Translate("bootloader"));
                if (gap.Count > 0) lines.Add(Bhs(string.Format(Bahasa.Translate("{0} tidak tercatat di berkas ini. Isi saat menyimpan rekaman berikutnya."), string.Join(Bahasa.Translate(" dan "), gap))));
            }

            return lines;
        }

        /// <summary>
        /// One entry per anchor, found or not, in map order. Missing anchors get a null "t", so the
        /// template gives them no data-t and they are not clickable.
        /// </summary>
        static List<object> BuildMarkers(WaveContext d)
        {
            var list = new List<object>();
            foreach (var p in d.Phases.Anchors)
            {
                var row = new Dictionary<string, object>();
                row["n"] = PhaseName(p);
                row["ada"] = p.Found;
                row["teks"] = TeksHasil.AnchorDescription(p);
                row["bukti"] = p.Evidence ?? "";
                row["t"] = p.Found && !double.IsNaN(p.AtMilliseconds) ? (object)Math.Round(p.AtMilliseconds / 1000.0, 3) : null;
                list.Add(row);
            }
            return list;
        }

        // ---------------------------------------------------------------
        // Utilitas
        // ---------------------------------------------------------------

        static Dictionary<string, object> V(string warna, string fase, string judul, string sub)
        {
            // The verdict object the template reads. The optional pw and pwTeks keys are added by
            // the caller afterwards.
            return new Dictionary<string, object> { ["warna"] = warna, ["fase"] = fase, ["judul"] = judul, ["sub"] = sub };
        }

        /// <summary>
        /// Translated UI labels. The keys match the tx() lookups in the template, which falls back
        /// to its own Indonesian defaults only when a key is absent.
        /// </summary>
        static Dictionary<string, object> Strings()
        {
            var d = new Dictionary<string, object>();
            d["judulObs"] = Bahasa.Translate("Apa yang terlihat di rekaman ini");
            d["judulAna"] = Bahasa.Translate("Apa artinya");
            d["labArus"] = Bahasa.Translate("Arus catu dan tahap boot");
            d["labTahapAcuan"] = Bahasa.Translate("Tahap demi tahap, dibandingkan acuan");
            d["legAcuan"] = Bahasa.Translate("rentang acuan dari riset");
            d["legUkur"] = Bahasa.Translate("terukur di rekaman ini");
            d["labAngka"] = Bahasa.Translate("Angka yang penting");
            d["labKejadian"] = Bahasa.Translate("Kejadian yang terbaca");
            d["labTahapKetuk"] = Bahasa.Translate("Tahap boot — ketuk untuk detail");
            d["labPola"] = Bahasa.Translate("Pola arus yang paling cocok");
            d["labCatatan"] = Bahasa.Translate("Catatan rekaman");
            d["labPenanda"] = Bahasa.Translate("Penanda dan buktinya");

            d["labPeriksa"] = Bahasa.Translate("Yang patut diperiksa");
            d["labUji"] = Bahasa.Translate("Uji pemastian");
            d["labApa"] = Bahasa.Translate("Yang terjadi di tahap ini");
            d["labBanding"] = Bahasa.Translate("Rekaman ini dibanding acuan");
            d["labArusNormal"] = Bahasa.Translate("Bentuk arus yang normal");
            d["stLewat"] = StatusLabel("lewat");
            d["stHenti"] = StatusLabel("henti");
            d["stAkhir"] = StatusLabel("akhir");
            d["stMasuk"] = StatusLabel("masuk");
            d["stBelum"] = StatusLabel("belum");
            d["fase"] = Bahasa.Translate("FASE");
            return d;
        }

        internal static string StatusLabel(string s)
        {
            // Any status outside the four named cases, including "belum", gets the "not yet seen"
            // label.
            switch (s)
            {
                case "lewat": return Bahasa.Translate("✓ bekerja");
                case "henti": return Bahasa.Translate("■ berhenti");
                case "akhir": return Bahasa.Translate("✓ bekerja, rekaman habis");
                case "masuk": return Bahasa.Translate("◐ belum dapat dinilai");
                default: return Bahasa.Translate("○ belum terlihat");
            }
        }

        internal static string PhaseColor(int phase)
        {
            // These hex values equal the template's --f0 to --f5 and --fx custom properties. Any
            // index outside 0–5 gets the --fx value.
            switch (phase)
            {
                case 0: return "#8AA3BD";
                case 1: return "#6FB593";
                case 2: return "#E0AA3E";
                case 3: return "#A98AD6";
                case 4: return "#E07A7A";
                case 5: return "#56B0C8";
                default: return "#9AA1A9";
            }
        }

        internal static string AnchorLabel(PhaseAnchor p)
        {
            // Examples of the result: "#3b LK", "#5 kernel", and "#4 logo" when anchor 4's text
            // has the logo prefix. Anything else becomes "#" plus the label or number, such as
            // "#2".
            string id = PhaseName(p);
            if (id == "3b") return "#3b LK";
            if (p.Number == 5) return "#5 kernel";
            if (p.Number == 4 && (p.Text ?? "").StartsWith("step up onto the logo", StringComparison.Ordinal)) return "#4 logo";
            return "#" + id;
        }

        /// <summary>Label tampilan FASE, atau angka biasa untuk penanda non-FASE.</summary>
        static string PhaseName(PhaseAnchor p)
        {
            // A missing label falls back to the anchor number in invariant form, so sub-anchors
            // such as "3b" are told apart from numbered ones only by their label.
            return string.IsNullOrEmpty(p.Label) ? p.Number.ToString(Inv) : p.Label;
        }

        static string BatteryStateText(CaptureMeta m)
        {
            if (m == null) return "";
            // An unrecognised battery state is described as USB-fed only when the rail comes from
            // USB. Otherwise it stays empty and the chip shows as not recorded.
            switch (m.Battery)
            {
                case BatteryPresence.Removed: return Bahasa.Translate("dilepas");
                case BatteryPresence.Fitted: return Bahasa.Translate("terpasang");
                case BatteryPresence.BmsOnly: return Bahasa.Translate("tanpa sel, lewat konektor baterai");
                default:
                    if (m.RailFromUsb) return Bahasa.Translate("lewat USB (pengisian)");
                    return "";
            }
        }

        static string LcdStateText(CaptureMeta m)
        {
            if (m == null) return "";
            if (m.Lcd == LcdPresence.Connected) return Bahasa.Translate("tersambung");
            if (m.Lcd == LcdPresence.Disconnected) return Bahasa.Translate("tidak tersambung");
            return "";
        }

        static string UsbPcText(CaptureMeta m)
        {
            // Matching ignores case and surrounding spaces. Only "pc" and "no_pc" are recognised.
            // Anything else returns "", which BuildNotes reports as not recorded.
            string p = m == null ? "" : (m.UsbPc ?? "").Trim().ToLowerInvariant();
            if (p == "pc") return Bahasa.Translate("tersambung");
            if (p == "no_pc") return Bahasa.Translate("tidak");
            return "";
        }

        static string BootloaderText(CaptureMeta m)
        {
            // Only "locked" and "unlocked" are recognised after trimming and lower-casing. Other
            // values give "".
            string b = m == null ? "" : (m.Bootloader ?? "").Trim().ToLowerInvariant();
            if (b == "locked") return Bahasa.Translate("terkunci");
            if (b == "unlocked") return Bahasa.Translate("terbuka");
            return "";
        }

        /// <summary>
        /// Downsamples the capture to at most 600 chart points. Each point is the mean, minimum and
        /// maximum of one bucket of consecutive samples. The template draws the min/max envelope
        /// and the mean line from these lists. Buckets with no finite sample are dropped from all
        /// four lists together, so the lists stay the same length. Returns null when there are
        /// fewer than two samples or fewer than two usable points, and the template then omits the
        /// chart.
        /// </summary>
        static Dictionary<string, object> Series(WaveContext d)
        {
            int total = d.SampleCount;
            if (total < 2) return null;

            const int Points = 600;
            int n = Math.Min(Points, total);
            // Waktu relatif terhadap sampel pertama.
            double t0 = d.Input.SampleTimes[0];

            var xs = new List<double>(n);
            var mean = new List<double>(n);
            var lo = new List<double>(n);
            var hi = new List<double>(n);

            for (int k = 0; k < n; k++)
            {
                // Bucket k covers samples [k·total/n, (k+1)·total/n). With 1500 samples and n=600,
                // bucket 0 is 0–1 and bucket 1 is 2–4. The long multiplication keeps k·total from
                // overflowing int on very long captures.
                int a = (int)((long)k * total / n);
                int b = (int)((long)(k + 1) * total / n);
                if (b <= a) continue;

                double mn = double.MaxValue, mx = double.MinValue, sum = 0;
                int cnt = 0;
                for (int i = a; i < b; i++)
                {
                    double v = d.Input.SampleCurrents[i];
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    if (v < mn) mn = v;
                    if (v > mx) mx = v;
                    sum += v; cnt++;
                }
                if (cnt == 0) continue;

                // The x value is the time of the bucket's middle sample, relative to the first
                // sample. For samples 2–4, index (2+5−1)/2 = 3.
                xs.Add(Math.Round(d.Input.SampleTimes[(a + b - 1) / 2] - t0, 4));
                mean.Add(Math.Round(sum / cnt, 1));
                lo.Add(Math.Round(mn, 1));
                hi.Add(Math.Round(mx, 1));
            }

            if (xs.Count < 2) return null;
            // The axis is sized from the true peak over all samples, not from the bucket maxima,
            // and the tick step is then derived from that axis maximum.
            double yMax = ChooseYMax(d.PeakMa);
            // xStep picks the time-axis tick spacing by duration. An 8 s capture gets ticks every
            // 1 s, and a 45 s capture every 5 s.
            return new Dictionary<string, object> {
                { "t", xs },
                { "mean", mean },
                { "min", lo },
                { "max", hi },
                { "durasi", Math.Round(d.DurationSeconds, 3) },
                { "yMax", yMax },
                { "yStep", ChooseTickStep(yMax) },
                { "xStep", d.DurationSeconds <= 6 ? 0.5 : d.DurationSeconds <= 12 ? 1 : d.DurationSeconds <= 30 ? 2 : d.DurationSeconds <= 60 ? 5 : 10 }
            };
        }

        /// <summary>
        /// Fixed-decimal formatting. It always formats invariantly and then swaps the point for a
        /// comma unless the language is English. The "F" format adds no group separators, so the
        /// only '.' replaced is the decimal mark. 3.456 with two decimals gives "3,46". NaN and
        /// infinity give an en dash.
        /// </summary>
        static string Hitung(double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "–";
            string text = value.ToString("F" + decimals.ToString(Inv), Inv);
            if (!Bahasa.Inggris) return text.Replace(".", ",");
            return text;
        }

        /// <summary>
        /// Milliamps for display. Values of 1000 mA or more switch to amps with two decimals. 1234
        /// gives "1,23 A", and 456.7 gives "457 mA".
        /// </summary>
        static string HitungNatural(double milliAmps)
        {
            if (double.IsNaN(milliAmps)) return "–";
            if (Math.Abs(milliAmps) >= 1000) return Hitung(milliAmps / 1000.0, 2) + " A";
            return Hitung(milliAmps, 0) + " mA";
        }

        /// <summary>
        /// Sample rates of 1000 Sps or more show in kSps with one decimal. 2400 gives "2,4 kSps",
        /// and 800 gives "~800 Sps".
        /// </summary>
        static string HitungKSps(double sps)
        {
            if (sps >= 1000) return Hitung(sps / 1000.0, 1) + " kSps";
            return "~" + Hitung(sps, 0) + " Sps";
        }

        static string Bhs(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Escapes the HTML-significant characters. '&' is replaced first so the entities
            // produced by the later replacements are not escaped again. Null and empty input give
            // "".
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Minimal JSON writer for the payload's own shapes: null, string, bool, int, double,
        /// Dictionary&lt;string, object&gt; and any other IEnumerable. The string test must come
        /// before the IEnumerable test, because a string would otherwise be written as an array of
        /// characters. The dictionary test must also come before it, because a dictionary would
        /// otherwise be written as its key/value pairs. A boxed double? arrives here as either null
        /// or a double. Other types, such as long, are written as a JSON string of their invariant
        /// text.
        /// </summary>
        static void WriteJson(StringBuilder sb, object value)
        {
            if (value == null)
            {
                sb.Append("null");
                return;
            }
            string text = value as string;
            if (text != null)
            {
                WriteString(sb, text);
                return;
            }
            if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
                return;
            }
            if (value is int)
            {
                sb.Append(((int)value).ToString(Inv));
                return;
            }
            if (value is double)
            {
                WriteNumber(sb, (double)value);
                return;
            }
            var map = value as Dictionary<string, object>;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (var pair in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, pair.Key);
                    sb.Append(':');
                    WriteJson(sb, pair.Value);
                }
                sb.Append('}');
                return;
            }
            var items = value as IEnumerable;
            if (items != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteJson(sb, item);
                }
                sb.Append(']');
                return;
            }
            // Anything not matched above, for example an enum or a long, ends up quoted as a
            // string rather than as a JSON number.
            WriteString(sb, Convert.ToString(value, Inv));
        }

        static void WriteNumber(StringBuilder sb, double value)
        {
            // JSON has no NaN or Infinity. Writing null lets the template's f() show a dash and
            // its null checks skip the value.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                sb.Append("null");
                return;
            }
            // "R" gives the shortest text that parses back to the same double. Exponent forms such
            // as "1E-07" are still valid JSON numbers.
            sb.Append(value.ToString("R", Inv));
        }

        static void WriteString(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    case '\n': sb.Append("\\n"); continue;
                    case '\r': sb.Append("\\r"); continue;
                    case '\t': sb.Append("\\t"); continue;
                    case '<': sb.Append("\\u003c"); continue;
                    case '>': sb.Append("\\u003e"); continue;
                    case '&': sb.Append("\\u0026"); continue;
                    case '\u2028': sb.Append("\\u2028"); continue;
                    case '\u2029': sb.Append("\\u2029"); continue;
                }
                if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4", Inv));
                else sb.Append(ch);
            }
            sb.Append('"');
        }

        /// <summary>
        /// Raw inputs supplied by the caller. SampleTimes is treated as seconds and must be
        /// ascending, because AverageCurrent binary-searches it. SampleCurrents is treated as
        /// milliamps. Only the first min(length) pairs of the two arrays are used. IsCharging or
        /// PowerNeverPressed make WaveContext drop the phase map.
        /// </summary>
        internal sealed class CaptureInput
        {
            public CaptureMeta Meta;
            public WaveSignature Signature;
            public BootPhaseMap PhaseMap;
            public PatternResult Pattern;
            public double[] SampleTimes;
            public double[] SampleCurrents;
            public bool IsCharging;
            public bool PowerNeverPressed;
            public string RecordingName = "";
        }

        /// <summary>
        /// Per-capture values computed once in the constructor and then only read by the builders.
        /// These include the normalised platform, phase names, rules and statuses, the merged span
        /// bounds per phase, the duration and the peak.
        /// </summary>
        private sealed class WaveContext
        {
            public readonly CaptureInput Input;
            public readonly BootPhaseMap Phases;
            public readonly WaveSignature Wave;
            public readonly string Platform;
            public readonly bool IsMtk;
            public readonly string[] PhaseNames;
            public readonly BootProfiles.BootPhase[] PhaseRules;
            public readonly string[] PhaseStatuses;
            public readonly int SampleCount;
            public readonly double DurationSeconds;
            public readonly double[] PhaseStartSeconds = new double[6];
            public readonly double[] PhaseEndSeconds = new double[6];
            public readonly double PeakMa = double.NaN;
            public readonly double PeakAtSeconds = double.NaN;

            public WaveContext(CaptureInput input)
            {
                Input = input;
                // Dropping the map here turns off every phase section downstream, and it gives
                // PhaseStatusesFor null, so every phase reads "belum".
                Phases = input.IsCharging || input.PowerNeverPressed ? null : input.PhaseMap;
                Wave = input.Signature;
                string platform = input.Meta != null ? input.Meta.Platform ?? "" : "";
                // The platform is trimmed and upper-cased, so any casing of "mtk" enables the
                // MTK-specific rows.
                Platform = platform.Trim().ToUpperInvariant();
                IsMtk = Platform == "MTK";
                PhaseNames = BootPhaseMap.PhaseNamesFor(Platform);
                PhaseRules = BootProfiles.ForChipset(Platform);
                PhaseStatuses = PhaseStatusesFor(Phases);

                // NaN marks a phase with no span. Every consumer tests PhaseStartSeconds with
                // IsNaN before using the end value.
                for (int i = 0; i < 6; i++)
                {
                    PhaseStartSeconds[i] = double.NaN;
                    PhaseEndSeconds[i] = double.NaN;
                }
                if (Phases != null)
                {
                    // Several spans for the same phase are merged into one envelope. Spans at
                    // 1.0–1.5 s and 1.8–2.4 s become 1.0–2.4 s. Phase numbers outside 0–5 are
                    // ignored.
                    foreach (PhaseSpan span in Phases.Spans)
                    {
                        int phase = span.Phase;
                        if (phase < 0 || phase > 5) continue;
                        double start = span.StartMilliseconds / 1000.0;
                        double end = span.EndMilliseconds / 1000.0;
                        PhaseStartSeconds[phase] = double.IsNaN(PhaseStartSeconds[phase]) ? start : Math.Min(PhaseStartSeconds[phase], start);
                        PhaseEndSeconds[phase] = double.IsNaN(PhaseEndSeconds[phase]) ? end : Math.Max(PhaseEndSeconds[phase], end);
                    }
                }

                // The duration comes from the first and last usable samples. With fewer than two
                // samples, it falls back to the signature's duration, or to 0 when there is no
                // signature.
                SampleCount = input.SampleTimes == null || input.SampleCurrents == null ? 0 : Math.Min(input.SampleTimes.Length, input.SampleCurrents.Length);
                if (SampleCount >= 2) DurationSeconds = input.SampleTimes[SampleCount - 1] - input.SampleTimes[0];
                else DurationSeconds = Wave == null ? 0 : Wave.DurationMilliseconds / 1000.0;

                // The strict '>' keeps the first sample at the maximum. NaN and infinite samples
                // are skipped. The peak time is measured from the first sample.
                for (int i = 0; i < SampleCount; i++)
                {
                    double v = input.SampleCurrents[i];
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    if (double.IsNaN(PeakMa) || v > PeakMa)
                    {
                        PeakMa = v;
                        PeakAtSeconds = input.SampleTimes[i] - input.SampleTimes[0];
                    }
                }
            }

            /// <summary>
            /// Returns the first anchor whose PhaseName equals id, such as "2", "3b" or "5", or
            /// null when there is no map or no match.
            /// </summary>
            public PhaseAnchor FindAnchor(string id)
            {
                if (Phases == null) return null;
                foreach (PhaseAnchor anchor in Phases.Anchors)
                    if (PhaseName(anchor) == id) return anchor;
                return null;
            }

            /// <summary>
            /// Mean of the finite samples whose relative time lies in [from, to], with both ends
            /// included. NaN bounds, an empty or reversed range, or a window with no finite samples
            /// give NaN.
            /// </summary>
            public double AverageCurrent(double fromSeconds, double toSeconds)
            {
                if (SampleCount < 2 || double.IsNaN(fromSeconds) || double.IsNaN(toSeconds) || toSeconds <= fromSeconds) return double.NaN;
                double t0 = Input.SampleTimes[0];
                // BinarySearch over the ascending times finds the first sample at or after the
                // start. A miss returns the bitwise complement of the insertion point, which ~i
                // turns back into that index. With samples every 0.01 s, a start of 0.015 s lands
                // on index 2.
                int i = Array.BinarySearch(Input.SampleTimes, 0, SampleCount, t0 + fromSeconds);
                if (i < 0) i = ~i;
                double sum = 0;
                int count = 0;
                for (; i < SampleCount && Input.SampleTimes[i] - t0 <= toSeconds; i++)
                {
                    double v = Input.SampleCurrents[i];
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    sum += v;
                    count++;
                }
                return count != 0 ? sum / count : double.NaN;
            }

            /// <summary>
            /// Returns the lowest-numbered phase whose merged span contains the time, with both
            /// ends included, or -1 when none does. If spans overlap, the earlier phase wins.
            /// </summary>
            public int PhaseAt(double seconds)
            {
                for (int i = 0; i < 6; i++)
                    if (!double.IsNaN(PhaseStartSeconds[i]) && seconds >= PhaseStartSeconds[i] && seconds <= PhaseEndSeconds[i]) return i;
                return -1;
            }
        }
    }
}
