/*
 * Builds a self-contained HTML page that draws a boot power-up map as one large SVG: stations
 * (rows) grouped into stage bands, wires between entity boxes placed in fixed columns, a separate
 * SVG lane of row numbers, and an embedded script for panning, zooming, selection and analysis
 * highlights. BuildPage calls Body first to lay out and render both SVGs, then wraps them with
 * theme CSS from Style, the shared CSS, a header of stage chips, and JSON globals the script reads
 * on load. Body repeats its row layout up to three times, dropping the source end of any wire that
 * would cross another entity's body, then draws bands, boxes, function blocks, wires, labels and
 * the boot ladder. Clicks in the page are reported back by navigating to BaseUrl plus a path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;

namespace PmicDiagram;

/// <summary>
/// Every member is static and the class keeps no mutable state of its own, so each call builds its
/// page from its arguments plus the current Theme and Bahasa settings.
/// </summary>
internal static class BoardviewPage
{
    /// <summary>
    /// Serialized into the script as PINTU; kirim sets location.href to this prefix plus a path
    /// such as stasiun/3, ic/CODE or info/NET, so every row, number, search-button and info click
    /// leaves the page as a navigation to this address.
    /// </summary>
    public const string BaseUrl = "https://valrorio.local/";

    // x kiri dan lebar tiap kolom entitas
    private static readonly int[] KolomKiri = { 30, 330, 620, 1160, 1690, 2110, 2640 };
    /// <summary>
    /// Paired by index with KolomKiri: an entity's Kolom indexes both arrays, so valid columns are
    /// 0 to 6. For example column 2 spans x 620 to 950 and column 6 spans 2640 to 2970. Any other
    /// Kolom makes the array lookups throw.
    /// </summary>
    private static readonly int[] KolomLebar = { 130, 150, 330, 330, 170, 330, 330 };
    /// <summary>
    /// Inset from each side of a block column where function blocks sit; a block is the column
    /// width minus 2 × 106, so a 330 px column gives a 118 px block starting 106 px in.
    /// </summary>
    private const int SisiBlok = 106;
    /// <summary>
    /// Left x of the boot-ladder pills; with SLebarTangga they end at 3200, inside the STotal
    /// width.
    /// </summary>
    private const int STangga = 3030;
    private const int SLebarTangga = 170;
    /// <summary>
    /// Width of the map SVG; every stage band and every row hit rectangle spans the full width.
    /// </summary>
    private const int STotal = 3230;
    /// <summary>
    /// Width of the number-lane SVG; it matches LAJUR=30 in the script, which sizes the lane
    /// element and offsets the map's left edge, so the two values change together.
    /// </summary>
    private const int TingLajur = 30;
    /// <summary>
    /// Space added above the first row of each stage for the band heading text.
    /// </summary>
    private const int TinggiPita = 44;
    /// <summary>
    /// Extra gap inserted before a row that brings in a new entity from a shared column, and also
    /// the bottom padding after the memory lanes.
    /// </summary>
    private const int SisaSisi = 40;
    /// <summary>
    /// X where memory-bound rows end their wire and start the vertical lead to their memory lane;
    /// each lead is moved 10 px further right per memory row.
    /// </summary>
    private const int XMem = 1900;
    /// <summary>
    /// Row pitch; also the height of each row's hit rectangle, the top offset of the dashed inner
    /// outline in block entities, and the character limit passed to Batas for an entity's input
    /// text.
    /// </summary>
    private const int TinggiBaris = 30;
    /// <summary>
    /// Attribute string appended to every icon shape so all glyphs share the .ik stroke style.
    /// </summary>
    private const string KelasIkon = " class=\"ik\"";

    // konsep rail → kategori singkat
    private static readonly Dictionary<string, string> KategoriKonsep = new(StringComparer.Ordinal)
    {
        { "rail-core-soc", "CORE" }, { "rail-cpu", "CPU" }, { "rail-gpu", "GPU" }, { "rail-sram", "SRAM" },
        { "rail-modem", "MODEM" }, { "rail-io18", "IO 1V8" }, { "rail-dram", "DRAM" }, { "rail-storage", "STORAGE" },
        { "rail-analog", "ANALOG" }, { "rail-xo", "XO" }, { "rail-usb", "USB" }, { "rail-efuse", "eFUSE" },
        { "rtc", "RTC" }, { "mtk-vs", "VS PRE" }, { "rail-sistem", "VSYS" }, { "pmic-masuk", "VSYS" },
        { "baterai", "BATT" }, { "bypass", "INT" }, { "referensi", "VREF" },
    };

    // konsep → { ikon, nama blok fungsi }
    private static readonly Dictionary<string, string[]> BlokKonsep = new(StringComparer.Ordinal)
    {
        { "tombol-power", new[] { "cmp", "PWRKEY DEB" } },
        { "resin", new[] { "cmp", "RESIN" } },
        { "tombol-lain", new[] { "cmp", "KEY" } },
        { "kendali-power-on", new[] { "logic", "PON CTRL" } },
        { "power-hold", new[] { "logic", "PS_HOLD" } },
        { "reset-pmic", new[] { "logic", "RESET GEN" } },
        { "reset-hangat", new[] { "logic", "WATCHDOG" } },
        { "bus-pmic", new[] { "bus", "SPMI / PWRAP" } },
        { "ext-pmic-en", new[] { "logic", "EXT EN" } },
        { "boot-mode", new[] { "logic", "BOOT STRAP" } },
        { "hw-id", new[] { "logic", "BOARD ID" } },
        { "status-fault", new[] { "logic", "FAULT" } },
        { "clock-32k", new[] { "osc", "RTC 32K" } },
        { "clock-request", new[] { "osc", "CLK REQ" } },
        { "clock-buffer", new[] { "osc", "XO BUFFER" } },
        { "xtal", new[] { "osc", "XO / DCXO" } },
        { "reset-dram", new[] { "logic", "DRAM RESET" } },
        { "bus-dram", new[] { "bus", "DRAM BUS" } },
        { "reset-storage", new[] { "logic", "MMC RESET" } },
        { "bus-storage", new[] { "bus", "MMC BUS" } },
        { "deteksi-charger", new[] { "cmp", "CHG DETECT" } },
        { "charger-kendali", new[] { "logic", "CHG CTRL" } },
        { "usb-cc", new[] { "cmp", "CC / BC1.2" } },
        { "sense-baterai", new[] { "adc", "BATT SENSE" } },
        { "suhu-baterai", new[] { "adc", "NTC / THERM" } },
        { "id-baterai", new[] { "adc", "BATT ID" } },
        { "termistor-papan", new[] { "adc", "NTC" } },
        { "vbus", new[] { "fet", "VBUS / OVP" } },
        { "ovp", new[] { "fet", "OVP FET" } },
        { "pmid-otg", new[] { "fet", "PMID / OTG" } },
        { "power-path", new[] { "fet", "BATFET" } },
        { "lx", new[] { "buck", "BUCK LX" } },
        { "flycap", new[] { "buck", "FLY CAP" } },
        { "enable", new[] { "logic", "ENABLE" } },
        { "load-switch", new[] { "fet", "LOAD SW" } },
        { "feedback", new[] { "adc", "FB SENSE" } },
    };

    // kategori masukan SoC → { ikon, nama blok fungsi }
    private static readonly Dictionary<string, string[]> BlokSoc = new(StringComparer.Ordinal)
    {
        { "CORE", new[] { "cpu", "SOC CORE" } },
        { "CPU", new[] { "cpu", "CPU CLUSTER" } },
        { "GPU", new[] { "cpu", "GPU" } },
        { "SRAM", new[] { "mem", "SRAM" } },
        { "MODEM", new[] { "cpu", "MODEM" } },
        { "IO 1V8", new[] { "logic", "IO RING 1V8" } },
        { "DRAM", new[] { "mem", "DRAM CTRL" } },
        { "STORAGE", new[] { "mem", "STORAGE CTRL" } },
        { "ANALOG", new[] { "osc", "PLL / ANALOG" } },
        { "XO", new[] { "osc", "XO IN" } },
        { "USB", new[] { "usb", "USB PHY" } },
        { "eFUSE", new[] { "logic", "eFUSE" } },
    };

    /// <summary>
    /// The classes defined here are toggled by the script: sel, on, dim, sus, imbas and bukti on
    /// .st rows and .gn numbers, sus and imbas on .pita bands, and the result classes on .tg ladder
    /// pills, while body gets fokus and hasil. Colour variables come from Style(), which BuildPage
    /// writes before this block; each row sets --c inline to one of --cv, --ck, --cd or --cc.
    /// </summary>
    private const string CommonStyle = """

*{box-sizing:border-box}
html,body{margin:0;height:100%;background:var(--bg);color:var(--ink);overflow:hidden;
 font:13px system-ui,'Segoe UI',Roboto,Arial,sans-serif}
/* teks tidak bisa diblok: seret dan klik ganda dipakai untuk geser peta */
*{-webkit-user-select:none;user-select:none}
#kepala{position:absolute;left:0;right:0;top:0;height:40px;display:flex;align-items:center;gap:14px;
 padding:0 12px;background:var(--panel);border-bottom:1px solid var(--line);white-space:nowrap;overflow:hidden}
#kepala .jd{font-size:12.5px;letter-spacing:.6px}
.leg{display:flex;gap:10px;color:var(--sub);font-size:11.5px}
.leg i{display:inline-block;width:16px;height:3px;margin-right:5px;vertical-align:middle}
.chips{display:flex;gap:5px;overflow-x:auto}
.chips button{background:transparent;color:var(--ink);border:1px solid var(--line);border-radius:13px;
 padding:3px 10px;font:inherit;font-size:11.5px;cursor:pointer;white-space:nowrap}
.chips button.on{background:var(--acc);border-color:var(--acc);color:#fff}
#bidang{position:absolute;left:0;right:0;top:40px;bottom:24px;overflow:hidden;cursor:grab;touch-action:none}
#bidang.geser{cursor:grabbing}
#pentas{position:absolute;left:0;top:0;transform-origin:0 0}
/* lajur nomor urut: tetap di tepi kiri waktu peta digeser ke samping */
#lajur{position:absolute;left:0;top:0;bottom:0;overflow:hidden;z-index:6;background:var(--panel);
 border-right:1px solid var(--line)}
#nomor{position:absolute;left:0;top:0;display:block}
.gn{fill:var(--sub);font-size:11px;font-weight:700;font-family:Consolas,monospace;text-anchor:end;cursor:pointer}
.gn:hover{fill:var(--ink)}
.gn.sel{fill:var(--acc)}
.gn.dim{opacity:.45}
.gn.sus{fill:var(--sus)}
.gn.imbas{fill:var(--imbas)}
.gn.bukti{fill:var(--bukti)}
body.fokus .gn:not(.on){opacity:.25}
.gt{fill:var(--acc);font-size:10px;font-weight:700;text-anchor:middle;letter-spacing:.5px}
#peta{display:block}
#peta text{pointer-events:none}
/* pita tahap satu warna dengan latar: tanpa pemisah warna antartahap */
.band{fill:var(--bg)}
.th{fill:var(--ink);font-weight:700;font-size:12px;letter-spacing:1px}
.ts{fill:var(--sub);font-size:11.5px}
.chip{fill:var(--chip);stroke:var(--chipS);stroke-width:1.3}
/* blok fungsi di dalam IC, gaya gambar datasheet */
.blk{fill:var(--panel);stroke:var(--chipS);stroke-width:.9;stroke-opacity:.8}
.fbt{fill:var(--ink);font-size:9.5px;font-weight:700;letter-spacing:.3px}
.ik{fill:none;stroke:var(--ink);stroke-width:1.1;stroke-linejoin:round}
.p1{fill:var(--chipS)}
/* tombol cari letak IC di boardview, pojok kanan atas kotak */
.cari{cursor:pointer}
.cari .cb{fill:var(--acc);stroke:var(--bg);stroke-width:1.5}
.cari .cr{fill:none;stroke:#fff;stroke-width:1.5;stroke-linecap:round}
.cari .cd{fill:#fff}
.cari:hover .cb{filter:brightness(1.25)}
.dlm{fill:none;stroke:var(--chipS);stroke-opacity:.45;stroke-dasharray:4 3}
.fb.dim{opacity:.4}
.en .es1{fill:var(--sub);font-weight:400;font-size:10.5px;letter-spacing:0}
.en{fill:var(--ink);font-weight:700;font-size:12.5px;text-anchor:middle;letter-spacing:.8px}
.es{fill:var(--sub);font-size:10.5px;text-anchor:middle}
.ex{fill:var(--dim);font-size:10px}
.pn{fill:var(--pin);font-size:10px;font-family:Consolas,monospace}
.nt{fill:var(--sub);font-size:10.5px;font-style:italic}
.w{stroke:var(--c);stroke-width:1.8;fill:none}
.jn{fill:var(--c)}
.tpo{fill:var(--bg);stroke:var(--c);stroke-width:1.5}
.ml{fill:var(--c);font-size:10px;font-weight:700;text-anchor:end}
.lb{fill:var(--ink);font-size:11.5px;font-family:Consolas,monospace;font-weight:600}
.lb .mt{fill:var(--sub);font-family:system-ui,'Segoe UI',sans-serif;font-weight:400;font-size:10.5px}
.ud{fill:var(--dim);font-size:10px}
.hit{fill:transparent;cursor:pointer}
.st:hover .hit{fill:var(--acc);fill-opacity:.06}
.st.sel .hit{fill:var(--acc);fill-opacity:.14}
.st.dim{opacity:.4}
.st.belum .ud{fill:var(--warn)}
.tg{fill:var(--chip);stroke:var(--chipS)}
.tgt{fill:var(--ink);font-size:10.5px;font-weight:700;text-anchor:middle;letter-spacing:.5px}
.tga{stroke:var(--chipS);stroke-width:1.4;fill:none}
/* fokus satu tahap (tombol di kepala) */
body.fokus .st{opacity:.18}
body.fokus .st.on{opacity:1}
body.fokus .st.on.dim{opacity:.45}
/* hasil analisa: tersangka merah berkedip, imbas kuning putus-putus, terbukti hijau */
body.hasil .st{opacity:.4}
body.hasil .st.sus,body.hasil .st.imbas,body.hasil .st.bukti{opacity:1}
body.fokus.hasil .st:not(.on){opacity:.18}
.st.sus .w{stroke:var(--sus);stroke-width:2.6;stroke-dasharray:6 4;animation:kedip 1s steps(2) infinite}
.st.sus .lb{fill:var(--sus)}
.st.imbas .w{stroke:var(--imbas);stroke-dasharray:3 4}
.st.bukti .w{stroke:var(--bukti)}
.tg.sus{stroke:var(--sus);stroke-width:2.5;animation:kedip 1s steps(2) infinite}
/* rail yang disebut hasil tapi tidak punya kawat di papan ini: tahapnya yang disorot */
.pita.sus .band{fill:var(--sus);fill-opacity:.10}
.pita.sus .th{fill:var(--sus)}
.pita.imbas .band{fill:var(--imbas);fill-opacity:.08}
.tg.imbas{stroke:var(--imbas);stroke-dasharray:3 3}
.tg.bukti{stroke:var(--bukti);stroke-width:2}
@keyframes kedip{50%{opacity:.35}}
#kaki{position:absolute;left:0;right:0;bottom:0;height:24px;padding:4px 10px;font-size:11px;
 color:var(--sub);background:var(--panel);border-top:1px solid var(--line);
 white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
#zoom{position:absolute;right:12px;bottom:10px;z-index:8;display:flex;gap:4px;
 background:var(--panel);border:1px solid var(--line);border-radius:8px;padding:5px}
#zoom button{width:30px;height:28px;border:1px solid var(--line);background:var(--chip);
 color:var(--sub);border-radius:5px;cursor:pointer;font:700 13px system-ui}
#zoom button:hover{border-color:var(--acc);color:var(--acc)}
#zoom b{align-self:center;color:var(--sub);font-size:11px;min-width:42px;text-align:center;cursor:pointer}
#kartu{position:absolute;right:12px;top:12px;width:330px;max-height:calc(100% - 70px);overflow:auto;z-index:9;
 background:var(--panel);border:1px solid var(--acc);border-radius:8px;padding:10px 12px;font-size:12px;display:none}
#kartu h5{margin:0 0 6px;padding-right:18px;font-size:12.5px;color:var(--acc);word-break:break-all}
#kartu .x{position:absolute;right:8px;top:4px;cursor:pointer;color:var(--sub);font-size:16px}
#kartu table{border-collapse:collapse;width:100%}
#kartu td{padding:2px 4px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word}
#kartu td:first-child{color:var(--sub);width:84px}
#kartu .warn{background:var(--warnBg);border:1px solid var(--warn);color:var(--ink);border-radius:4px;
 padding:6px 8px;margin-top:8px}
#kartu .ki{margin-left:7px;width:18px;height:18px;padding:0;border:0;border-radius:50%;background:var(--acc);
 color:#fff;font:italic 700 12px/18px Georgia,serif;cursor:pointer;vertical-align:middle}
/* tombol i di ujung nama baris yang dipilih: satu-satunya jalan membuka kartu stasiun */
.tbi{cursor:pointer}
.tbi circle{fill:var(--acc)}
.tbi text{fill:#fff;font:italic 700 11px Georgia,serif;text-anchor:middle}

""";

    /// <summary>
    /// The script needs PINTU, INFO, TKS, DATA and KEADAAN defined by the earlier script tag. Z is
    /// the zoom clamped to 0.12..4, PX and PY the pixel translation of the map, and jauh the
    /// pointer travel of the last drag, so clicks after more than 4 px of movement are ignored.
    /// batas keeps the map on screen: at Z=1 in a 1000 px wide field, kiri() is 36 and PX stays
    /// between min(36, 1000−3230−12) = −2242 and 36. zoomDi rescales the offset around the cursor
    /// so the point under it stays fixed; one 100 px wheel step zooms by exp(−0.22) ≈ 0.80.
    /// </summary>
    private const string Skrip = """

var Z=1,PX=12,PY=12,seret=null,jauh=0,VBW=0,VBH=0,PILIH=0,DISENTUH=false,LAJUR=30;
var bidang=document.getElementById('bidang'), pentas=document.getElementById('pentas');
var svg=pentas.querySelector('svg'), lajur=document.getElementById('lajur'), nomor=document.getElementById('nomor');
// tepi kiri peta: sesudah lajur nomor
function kiri(){return LAJUR*Z+6;}
var perNo={}; DATA.forEach(function(s){perNo[s.no]=s;});
if(svg){var vb=svg.getAttribute('viewBox').split(' ').map(Number); VBW=vb[2]; VBH=vb[3];}
// peta tidak boleh digeser sampai hilang dari layar
function batas(){var r=bidang.getBoundingClientRect(), w=VBW*Z, h=VBH*Z;
  var minX=Math.min(kiri(),r.width-w-12), minY=Math.min(12,r.height-h-12);
  PX=Math.max(minX,Math.min(kiri(),PX)); PY=Math.max(minY,Math.min(12,PY));}
function terap(){
  batas();
  // ukuran SVG yang diubah, bukan scale(): vektornya digambar ulang, tidak pecah
  if(svg){svg.style.width=(VBW*Z)+'px'; svg.style.height=(VBH*Z)+'px';}
  pentas.style.transform='translate('+PX+'px,'+PY+'px)';
  if(lajur&&nomor){lajur.style.width=(LAJUR*Z)+'px'; nomor.style.width=(LAJUR*Z)+'px'; nomor.style.height=(VBH*Z)+'px';
    nomor.style.transform='translate(0px,'+PY+'px)';}
  document.getElementById('zpct').textContent=Math.round(Z*100)+'%';}
function zoomDi(f,cx,cy){DISENTUH=true; var z2=Math.min(4,Math.max(.12,Z*f)); if(z2===Z)return;
  var r=bidang.getBoundingClientRect(), x=cx-r.left, y=cy-r.top;
  PX=x-(x-PX)*(z2/Z); PY=y-(y-PY)*(z2/Z); Z=z2; terap();}
// pas lebar: peta ini memanjang ke bawah, jadi yang dicocokkan lebarnya
function pas(){if(!svg)return; var r=bidang.getBoundingClientRect();
  Z=Math.max(.12,Math.min(1.25,(r.width-24)/(VBW+LAJUR))); PX=kiri(); PY=12; terap();}
// ukuran asli seperti mockup: tulisan terbaca, peta digulir
function asli(){Z=1; PX=kiri(); PY=12; terap();}
// bawa satu baris SVG (koordinat y) ke dekat atas layar
function keY(y){PY=12-(y-10)*Z; terap();}
document.getElementById('zoom').onclick=function(e){var z=e.target.getAttribute('data-z');
  if(!z)return; if(z==='f')return pas(); if(z==='1')return asli();
  var r=bidang.getBoundingClientRect();
  zoomDi(z==='+'?1.25:1/1.25, r.left+r.width/2, r.top+r.height/2);};
// roda = zoom di titik kursor (sama dengan peta VALRORIO lain), Shift + roda = geser ke samping; geser bebas lewat seret
bidang.addEventListener('wheel',function(e){e.preventDefault(); DISENTUH=true;
  var k=e.deltaMode===1?33:e.deltaMode===2?300:1, dy=e.deltaY*k;
  if(e.shiftKey){PX-=(e.deltaX||dy); terap(); return;}
  zoomDi(Math.exp(-Math.max(-150,Math.min(150,dy))*0.0022), e.clientX, e.clientY);},{passive:false});
function gerak(e){if(!seret)return; PX=seret.px+(e.clientX-seret.x); PY=seret.py+(e.clientY-seret.y);
  jauh=Math.abs(e.clientX-seret.x)+Math.abs(e.clientY-seret.y); terap();}
function selesai(){seret=null; bidang.classList.remove('geser');
  removeEventListener('pointermove',gerak); removeEventListener('pointerup',selesai); removeEventListener('pointercancel',selesai);}
bidang.addEventListener('pointerdown',function(e){
  if(e.button!==0||(e.target.closest&&e.target.closest('#zoom,#kartu')))return;
  seret={x:e.clientX,y:e.clientY,px:PX,py:PY}; jauh=0; DISENTUH=true; bidang.classList.add('geser');
  addEventListener('pointermove',gerak); addEventListener('pointerup',selesai); addEventListener('pointercancel',selesai);});
// cubitan dua jari = zoom (touch-action none mematikan pinch bawaan) — Dodi 7 Okt 2026
// mouse cuma satu pointer, jadi cabang ini tak pernah kena di Windows
var jari={}, cubit=false, jarakAwal=0, zAwal=1;
function nJari(){var n=0; for(var k in jari)n++; return n;}
bidang.addEventListener('pointerdown',function(e){
  jari[e.pointerId]={x:e.clientX,y:e.clientY};
  if(nJari()>=2){var ps=[]; for(var k in jari)ps.push(jari[k]);
    var dx=ps[0].x-ps[1].x, dy=ps[0].y-ps[1].y;
    jarakAwal=Math.sqrt(dx*dx+dy*dy)||1; zAwal=Z; cubit=true; seret=null; e.stopPropagation();}},true);
addEventListener('pointermove',function(e){
  if(jari[e.pointerId]){jari[e.pointerId].x=e.clientX; jari[e.pointerId].y=e.clientY;}
  if(!cubit||nJari()<2)return;
  var ps=[]; for(var k in jari)ps.push(jari[k]);
  var dx=ps[0].x-ps[1].x, dy=ps[0].y-ps[1].y, jarak=Math.sqrt(dx*dx+dy*dy)||1;
  var z2=Math.min(4,Math.max(.12,zAwal*jarak/jarakAwal));
  if(Z>0)zoomDi(z2/Z,(ps[0].x+ps[1].x)/2,(ps[0].y+ps[1].y)/2);},true);
function lepasCubit(e){if(jari[e.pointerId])delete jari[e.pointerId]; if(cubit&&nJari()<2)cubit=false;}
addEventListener('pointerup',lepasCubit); addEventListener('pointercancel',lepasCubit);
function tiap(q,f){[].forEach.call(document.querySelectorAll(q),f);}
// nomor di lajur kiri ikut keadaan barisnya: dipilih, fokus, hasil analisa
function salinKelas(){tiap('.gn',function(t){var g=document.querySelector('.st[data-no="'+t.getAttribute('data-no')+'"]'); if(!g)return;
  ['sel','on','sus','imbas','bukti'].forEach(function(c){t.classList.toggle(c,g.classList.contains(c));});});}
function esc(t){return String(t==null?'':t).replace(/[&<>"]/g,function(c){return {'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'}[c];});}
function kirim(jalan){location.href=PINTU+jalan;}
// ── fokus tahap dari tombol kepala ──
function fokus(t){
  tiap('.chips button',function(b){b.classList.toggle('on',+b.getAttribute('data-t')===t);});
  document.body.classList.toggle('fokus',t>0);
  tiap('.st',function(g){g.classList.toggle('on',t>0&&+g.getAttribute('data-t')===t);}); salinKelas();
  if(t>0){var p=document.querySelector('.pita[data-t="'+t+'"] rect'); if(p)keY(+p.getAttribute('y')); keX(t);}}
// bawa stasiun pertama tahap t ke sisi kiri layar, dengan sedikit hulu tetap terlihat
function keX(t){var n=document.querySelector('.st[data-t="'+t+'"] .lb'); if(!n)return;
  PX=kiri()-Math.max(0,+n.getAttribute('x')-360)*Z; terap();}
tiap('.chips button',function(b){b.onclick=function(){fokus(+b.getAttribute('data-t'));};});
// bawa satu stasiun ke layar: agak ke bawah dari atas, dengan sedikit hulu di kirinya
function keStasiun(no){var n=document.querySelector('.st[data-no="'+no+'"] .lb'); if(!n)return;
  PY=12-(+n.getAttribute('y')-120)*Z; PX=kiri()-Math.max(0,+n.getAttribute('x')-360)*Z; terap();}
// ── kartu stasiun ──
var kartu=document.getElementById('kartu'), isi=document.getElementById('isi');
document.querySelector('#kartu .x').onclick=function(){kartu.style.display='none';};
// tombol i satu buah, dipindah ke ujung nama baris yang dipilih
var tbi=svg?(function(){var NS='http://www.w3.org/2000/svg', g=document.createElementNS(NS,'g');
  function anak(nama,atur){var e=document.createElementNS(NS,nama); atur(e); g.appendChild(e);}
  g.setAttribute('class','tbi'); g.style.display='none';
  anak('circle',function(e){e.setAttribute('r','8');});
  anak('text',function(e){e.setAttribute('y','4'); e.textContent='i';});
  anak('title',function(e){e.textContent=TKS.rinci||'';});
  g.addEventListener('click',function(ev){ev.stopPropagation(); if(jauh>4)return; if(PILIH)bukaKartu(PILIH);});
  svg.appendChild(g); return g;})():null;
function tombolI(no){if(!tbi)return; var t=no?document.querySelector('.st[data-no="'+no+'"] .lb'):null;
  if(!t){tbi.style.display='none'; return;}
  var b=t.getBBox(), x=b.x+b.width+14, w=t.parentNode.querySelector('line.w');
  // kawat berujung kotak: tombol tidak boleh masuk ke kotaknya
  if(w&&(w.getAttribute('marker-end')||w.getAttribute('marker-start')))x=Math.min(x,+w.getAttribute('x2')-12);
  // kawat berujung terbuka: jangan menimpa lingkaran ujungnya
  else if(w){var e=+w.getAttribute('x2'); if(x>e-8&&x<e+20)x=e+20;}
  tbi.setAttribute('transform','translate('+x+','+(b.y+b.height/2)+')'); tbi.style.display='';}
// pilih baris: kartu yang terbuka ditutup, kartu hanya dibuka lewat tombol i
function pilih(no){if(no!==PILIH)kartu.style.display='none'; PILIH=no; tiap('.st.sel',function(e){e.classList.remove('sel');});
  if(no){var g=document.querySelector('.st[data-no="'+no+'"]'); if(g)g.classList.add('sel');} salinKelas(); tombolI(no);}
function baris(k,v){return v?'<tr><td>'+esc(TKS[k])+'</td><td>'+esc(v)+'</td></tr>':'';}
function bukaKartu(no){var s=perNo[no]; if(!s)return;
  var h='<h5>'+s.no+' · '+esc(s.label)+(INFO&&s.net?'<button id="kinfo" class="ki" title="'+esc(TKS.info)+'">i</button>':'')+'</h5><table>';
  h+=baris('tahap',s.t+' · '+TKS['t'+s.t]);
  h+=baris('dari',s.dari||s.cat); h+=baris('ke',s.ke); h+=baris('mem',s.mem);
  h+=baris('nilai',s.nilai); h+=baris('daya',s.daya); h+=baris('aktif',s.aktif); h+=baris('dioda',s.dioda);
  h+=baris('tp',s.tp); h+=baris('konsep',s.konsep||TKS.kosong);
  if(s.urut)h+=baris('urut',s.urut==='datasheet'?TKS.ds:TKS.umum);
  var kd=KEADAAN&&KEADAAN.st?KEADAAN.st[s.no]:null; if(kd)h+=baris('hasil',TKS[{s:'sus',i:'imbas',b:'bukti'}[kd]]);
  if(s.dari&&s.cat)h+=baris('cat',s.cat); h+=baris('juga',s.juga);
  if(s.anggota&&s.anggota.length>1)h+=baris('anggota',s.anggota.join(' · '));
  h+='</table>';
  if(s.belum)h+='<div class="warn">'+esc(TKS.belum)+'</div>';
  if(s.redup)h+='<div class="warn">'+esc(TKS.redup)+'</div>';
  isi.innerHTML=h; kartu.style.display='block';
  var t=document.getElementById('kinfo');
  if(t)t.onclick=function(ev){ev.stopPropagation(); kirim('info/'+encodeURIComponent(s.net));};}
// tombol cari letak IC: boardview mencari komponennya
tiap('.cari',function(g){g.addEventListener('click',function(ev){ev.stopPropagation(); if(jauh>4)return;
  kirim('ic/'+encodeURIComponent(g.getAttribute('data-ic')));});});
tiap('.st',function(g){g.addEventListener('click',function(ev){ev.stopPropagation(); if(jauh>4)return;
  var no=+g.getAttribute('data-no'); pilih(no); kirim('stasiun/'+no);});});
// ketuk nomor di lajur kiri = ketuk barisnya
tiap('.gn',function(t){t.addEventListener('click',function(ev){ev.stopPropagation(); if(jauh>4)return;
  var no=+t.getAttribute('data-no'); pilih(no); kirim('stasiun/'+no);});});
bidang.addEventListener('click',function(e){
  if(jauh>4||(e.target.closest&&e.target.closest('#zoom,#kartu')))return;
  kartu.style.display='none'; pilih(0);});
// ── dipanggil aplikasi ──
// cari stasiun ber-net ini (net sendiri atau anggota bus), pilih, dan bawa ke layar
function valrorioCari(net){for(var i=0;i<DATA.length;i++){var s=DATA[i];
  if(s.net===net||(s.anggota&&s.anggota.indexOf(net)>=0)){pilih(s.no); keStasiun(s.no); return true;}}
  return false;}
// pandangan peta untuk tab tipe: zoom, geser, dan baris terpilih; dipulihkan waktu tabnya dibuka lagi
function valrorioPandang(){return Z+','+PX+','+PY+','+PILIH;}
function valrorioPulih(z,px,py,no){if(!(z>0))return; DISENTUH=true; Z=Math.min(4,Math.max(.12,z)); PX=px; PY=py; terap();
  if(no&&perNo[no])pilih(no);}
// hasil analisa dari aplikasi: {st:{no:'s'|'i'|'b'}, th:{tahap:..}, tg:['s'|'i'|'b'|''], ke:no, kt:tahap}
function valrorioKeadaan(k,gulir){KEADAAN=k||{st:{},th:{},tg:[],ke:0,kt:0};
  var kelas={s:'sus',i:'imbas',b:'bukti'};
  tiap('.st',function(g){g.classList.remove('sus','imbas','bukti');});
  tiap('.tg',function(r){r.classList.remove('sus','imbas','bukti');});
  tiap('.pita',function(p){p.classList.remove('sus','imbas','bukti');});
  var st=KEADAAN.st||{}, th=KEADAAN.th||{}, tg=KEADAAN.tg||[], ada=Object.keys(st).length>0||Object.keys(th).length>0;
  Object.keys(th).forEach(function(t){var p=document.querySelector('.pita[data-t="'+t+'"]'); if(p&&kelas[th[t]])p.classList.add(kelas[th[t]]);});
  Object.keys(st).forEach(function(no){var g=document.querySelector('.st[data-no="'+no+'"]'); if(g&&kelas[st[no]])g.classList.add(kelas[st[no]]);});
  tg.forEach(function(v,i){var r=document.querySelector('.tg[data-i="'+i+'"]'); if(r&&kelas[v]){r.classList.add(kelas[v]); ada=true;}});
  document.body.classList.toggle('hasil',Object.keys(st).length>0); salinKelas();
  if(PILIH&&kartu.style.display==='block')bukaKartu(PILIH);
  if(gulir&&KEADAAN.ke)keStasiun(KEADAAN.ke);
  else if(gulir&&KEADAAN.kt){var r=document.querySelector('.pita[data-t="'+KEADAAN.kt+'"] rect'); if(r)keY(+r.getAttribute('y')); keX(KEADAAN.kt);}
  return ada;}
asli();
valrorioKeadaan(KEADAAN,true);
// jendela berubah ukuran: posisi dijaga tetap di dalam layar
addEventListener('resize',function(){terap();});

""";

    // blok fungsi di dalam kotak entitas ala datasheet, alih-alih kawat panjang
    private static bool Blok(int kolom) => kolom == 2 || kolom == 3 || kolom == 5 || kolom == 6;

    /// <summary>
    /// Stage names and descriptions come from TahapKategori; the plain variants pass an empty set
    /// name, while BuildPage and Body use the In variants with the set of the result.
    /// </summary>
    public static string StageName(int t) => TahapKategori.NamaTahap("", t);
    public static string StageNameIn(string set, int t) => TahapKategori.NamaTahap(set, t);
    public static string StageDescription(int t) => TahapKategori.KetTahap("", t);
    public static string StageDescriptionIn(string set, int t) => TahapKategori.KetTahap(set, t);

    /// <summary>
    /// Returns the whole page as one string. A null result still gives a working page: Body returns
    /// empty SVG strings, the footer is empty and the chip count comes from TahapKategori.Jumlah
    /// for the empty set. A null sorotan becomes empty highlight maps, so nothing is marked and
    /// nothing is scrolled.
    /// </summary>
    public static string BuildPage(PetaBoot.Hasil? h, string kunci, PetaBoot.Sorotan? sorotan = null)
    {
        // Body runs first because its output sizes the builder and it also returns the number-lane
        // SVG through an out parameter.
        string bawah = Body(h, out int tinggi, out string lajur);
        // Capacity is the body length plus room for the CSS, header, JSON data and script appended
        // around it.
        var x = new StringBuilder(bawah.Length + 16 * 1024);
        x.Append("<!doctype html><html><head><meta charset=\"utf-8\"><style>");
        // Style() comes before CommonStyle because it defines the :root colour variables that the
        // shared rules read.
        x.Append(Style());
        x.Append(CommonStyle);
        x.Append("</style></head><body>");

        // The bold title is the kunci argument, HTML-escaped.
        x.Append("<div id=\"kepala\"><b class=\"jd\">").Append(Kode(kunci)).Append("</b>");
        // Legend swatches use the four wire colours; rows pick their colour with --c:var(--c +
        // Jenis), so a Jenis of v, k, d or c matches voltage, control, data or clock here.
        x.Append("<span class=\"leg\"><span><i style=\"background:var(--cv)\"></i>")
         .Append(Kode(T("tegangan", "voltage"))).Append("</span><span><i style=\"background:var(--ck)\"></i>")
         .Append(Kode(T("kendali", "control"))).Append("</span><span><i style=\"background:var(--cd)\"></i>data</span><span><i style=\"background:var(--cc)\"></i>clock</span></span>");
        // The first chip has data-t 0, which fokus treats as "no focus" and uses to clear the
        // dimming.
        x.Append("<span class=\"chips\"><button class=\"on\" data-t=\"0\">").Append(Kode(T("SEMUA", "ALL"))).Append("</button>");
        // Set name of the result; empty when there is no result.
        string kumpul = h?.Set ?? "";
        // The same n also feeds Terjemahan, so the TKS keys t1..tn line up with the chips built
        // below.
        int n = h?.JumlahTahap ?? TahapKategori.Jumlah(kumpul);
        // One chip per stage 1..n, showing "number · name", with the stage description as a
        // tooltip.
        for (int i = 1; i <= n; i++)
            x.Append("<button data-t=\"").Append(i).Append("\" title=\"").Append(Kode(StageDescriptionIn(kumpul, i))).Append("\">")
             .Append(i).Append(" · ").Append(Kode(StageNameIn(kumpul, i))).Append("</button>");
        x.Append("</span></div>");

        // #pentas wraps the map SVG; the script moves it with a CSS translate and resizes the SVG
        // for zoom.
        x.Append("<div id=\"bidang\"><div id=\"pentas\">").Append(bawah).Append("</div>");
        // lajur nomor di luar pentas: tetap terlihat waktu peta digeser ke samping
        x.Append("<div id=\"lajur\">").Append(lajur).Append("</div>");
        // The zoom handler reads data-z: "-" and "+" zoom around the field centre, "f" fits the
        // width, and "1" on the percentage label returns to 100%; terap rewrites the zpct text.
        x.Append("<div id=\"zoom\"><button data-z=\"-\">&minus;</button><b id=\"zpct\" data-z=\"1\" title=\"100%\">100%</b>")
         .Append("<button data-z=\"+\">+</button><button data-z=\"f\">FIT</button></div>");
        // The card stays hidden by its CSS until bukaKartu fills #isi and shows it.
        x.Append("<div id=\"kartu\"><span class=\"x\">&times;</span><div id=\"isi\"></div></div>");
        // Closes #bidang, then writes the footer statistics.
        x.Append("</div><div id=\"kaki\">").Append(Kode(Statistik(h))).Append("</div>");
        x.Append("<script>var PINTU=").Append(JsonSerializer.Serialize(BaseUrl))
         .Append(";var INFO=").Append(InfoNet.Aktif ? "1" : "0")
         .Append(";var TKS=").Append(Terjemahan(kumpul, n))
         .Append(";var DATA=").Append(DataStasiun(h))
         .Append(";var KEADAAN=").Append(KeystateJson(sorotan))
         .Append(";</script>");
        // The script sits at the end of body, so the elements it looks up by id already exist when
        // it runs.
        x.Append("<script>").Append(Skrip).Append("</script></body></html>");
        return x.ToString();
    }

    /// <summary>
    /// Minimal themed page with only the escaped message centred; it carries no script, so it has
    /// no zoom and reports no clicks.
    /// </summary>
    public static string ErrorPage(string pesan) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><style>" + Style() +
        "html,body{margin:0;height:100%;display:grid;place-items:center;text-align:center;" +
        "background:var(--bg);color:var(--sub);padding:0 24px;box-sizing:border-box;" +
        "font:13px system-ui,'Segoe UI',sans-serif}</style></head><body>" +
        Kode(pesan) + "</body></html>";

    /// <summary>
    /// Footer counts for stations, SoC and memory inputs, unclassified and non-boot-critical rows;
    /// a null result gives an empty footer.
    /// </summary>
    private static string Statistik(PetaBoot.Hasil? h)
    {
        if (h == null) return "";
        // UrutDatasheet above zero means the stage order came from a PMIC datasheet; otherwise the
        // footer says the generic order is used.
        string urut = h.UrutDatasheet > 0
            ? T("urutan PON dari datasheet", "PON order from datasheet")
            : T("urutan umum — PMIC ini belum punya urutan PON datasheet", "generic order — no datasheet PON order for this PMIC yet");
        return h.Stasiun.Count + T(" stasiun · ", " stations · ") +
               h.MasukSoc + T(" masukan daya SoC · ", " SoC power inputs · ") +
               h.MasukMem + T(" masukan memori · ", " memory inputs · ") +
               h.Belum + T(" belum tergolong · ", " not classified · ") +
               h.Redup + T(" bukan syarat boot · ", " not boot-critical · ") + urut;
    }

    /// <summary>
    /// Lays out and draws the map. It returns the map SVG, sets tinggi to its height and lajurNomor
    /// to the number-lane SVG. A null result gives a height of 200 and two empty strings.
    /// </summary>
    private static string Body(PetaBoot.Hasil? h, out int tinggi, out string lajurNomor)
    {
        if (h == null) { tinggi = 200; lajurNomor = ""; return ""; }

        // Rows are drawn in list order; stage bands assume rows of the same stage are next to each
        // other.
        var list = h.Stasiun;
        var entitas = h.Entitas;
        int n = list.Count;
        // Src, Dst, Catatan and Arah are copied into arrays because the layout passes may clear a
        // source, add a note and turn an arrow without touching the station objects.
        var asal = new string[n];
        var tujuan = new string[n];
        var catatan = new string[n];
        var arah = new char[n];
        var badT = new int[n];      // y badan tiap baris
        var midY = new int[n];      // y jalur memori tiap baris (hanya baris yang punya)
        // A null Catatan becomes an empty string so later length checks and concatenation work.
        for (int i = 0; i < n; i++)
        {
            asal[i] = list[i].Src; tujuan[i] = list[i].Dst;
            catatan[i] = list[i].Catatan ?? ""; arah[i] = list[i].Arah;
        }
        // Groups entity keys by column; a column holding more than one entity is shared, and its
        // rows get extra spacing and split bodies.
        var perKolom = new Dictionary<int, List<string>>();
        foreach (var kv in entitas)
        {
            if (!perKolom.TryGetValue(kv.Value.Kolom, out var l)) { l = new List<string>(); perKolom[kv.Value.Kolom] = l; }
            l.Add(kv.Key);
        }
        // Every Src, Dst and MemKe used below must be a key of Entitas, since these lookups throw
        // for unknown keys.
        int Kol(string s) => entitas[s].Kolom;
        int X(string s) => KolomKiri[Kol(s)];
        int W(string s) => KolomLebar[Kol(s)];
        int Kanan(string s) => X(s) + W(s);

        // ── tata baris; diulang bila ada badan entitas yang menimpa kawat ──
        var pita = new SortedDictionary<int, int>();
        // For each entity, the vertical spans of its box, built from the y values of the rows that
        // touch it.
        var geometri = new Dictionary<string, List<BodySpan>>(StringComparer.Ordinal);
        // Indices of the rows that also go to memory, in station order; each gets its own lane
        // below the stages.
        var memBanding = new List<int>();
        // tBawah is the end of the station rows, klBawah the baseline of the memory caption,
        // tAkhir the total height.
        int tBawah = 0, klBawah = 0, tAkhir = 0;
        // At most three passes: each lays out rows, builds entity bodies, then removes the source
        // end of any wire crossing another entity's body; a pass with no removals ends the loop.
        for (int ulang = 0; ulang < 3; ulang++)
        {
            // The first stage band starts 20 px below the top.
            int y = 20;
            int tahap = -1;
            var sisiIni = new HashSet<string>(StringComparer.Ordinal);
            pita.Clear();
            for (int i = 0; i < n; i++)
            {
                // A change of Tahap opens a new band at the current y; a stage that reappears
                // later overwrites its band start with the later position.
                if (list[i].Tahap != tahap)
                {
                    pita[list[i].Tahap] = y;            // y pita tahap = baris pertamanya
                    y += TinggiPita;
                    tahap = list[i].Tahap;
                    // A fresh set at each stage start, so the first row of a band never gets the
                    // shared-column gap.
                    sisiIni = new HashSet<string>(StringComparer.Ordinal);
                }
                // sisi yang berbagi kolom dengan entitas lain butuh ruang tambahan bila baru muncul
                var sisiBaris = new HashSet<string>(StringComparer.Ordinal);
                // Only endpoints in a shared column count toward the extra gap.
                foreach (var sisi in new[] { asal[i], tujuan[i] })
                {
                    if (sisi == null || perKolom[Kol(sisi)].Count <= 1) continue;
                    sisiBaris.Add(sisi);
                }
                bool ada = false;
                foreach (var sisi in sisiBaris) if (!sisiIni.Contains(sisi)) { ada = true; break; }
                // Example: the previous row used entity B and this row uses A, which shares a
                // column with B; A is new, so 40 px is added, unless this is the band's first row
                // at y = band top + 44.
                if (ada && y > pita[tahap] + TinggiPita) y += SisaSisi;
                // The set is rebuilt from this row alone, so the next row is compared with its
                // immediate predecessor, not with the whole stage.
                sisiIni = new HashSet<string>(sisiBaris, StringComparer.Ordinal);
                if (asal[i] != null) sisiIni.Add(asal[i]);
                if (tujuan[i] != null) sisiIni.Add(tujuan[i]);
                // The wire sits 16 px below the row top; with the first band at 20, the first wire
                // is at 20 + 44 + 16 = 80.
                badT[i] = y + 16;
                y += TinggiBaris;
            }
            // After the last row: 26 px to the memory caption baseline, then 14 px more before the
            // first memory lane.
            tBawah = y;
            y += 26;
            klBawah = y;
            y += 14;
            memBanding.Clear();
            // Each memory row gets its own lane 30 px apart, with the lane wire 14 px below the
            // lane top.
            for (int i = 0; i < n; i++) if (list[i].Mem) { midY[i] = y + 14; y += TinggiBaris; memBanding.Add(i); }
            // The total height adds 40 px of bottom padding.
            tAkhir = y + SisaSisi;

            // badan entitas: baris yang menyentuhnya, dipecah bila entitas lain sekolom menyela
            var masuk = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // Records one y per row that touches the entity; the list therefore always holds at
            // least one value.
            void catat(string s, int yy)
            {
                if (!masuk.TryGetValue(s, out var l)) { l = new List<int>(); masuk[s] = l; }
                l.Add(yy);
            }
            for (int i = 0; i < n; i++)
            {
                if (asal[i] != null) catat(asal[i], badT[i]);
                if (tujuan[i] != null) catat(tujuan[i], badT[i]);
            }
            // Memory lanes count toward the memory entity's body only when MemKe names a known
            // entity.
            foreach (int i in memBanding) if (!string.IsNullOrEmpty(list[i].MemKe) && entitas.ContainsKey(list[i].MemKe)) catat(list[i].MemKe, midY[i]);
            geometri.Clear();
            foreach (var kv in masuk)
            {
                // Sorted y values of the entity plus, in campur, all y values of the other
                // entities in its column.
                var ys = new List<int>(kv.Value); ys.Sort();
                var campur = new List<int>();
                foreach (string lain in perKolom[Kol(kv.Key)])
                    if (lain != kv.Key && masuk.TryGetValue(lain, out var lain2)) campur.AddRange(lain2);
                var serpih = new List<List<int>>();
                var cur = new List<int> { ys[0] };
                // A body is split wherever a column mate has a row strictly between two
                // consecutive rows. Example: A at 80 and 200, mate at 140, gives A two bodies,
                // 48..94 and 168..214; with no mate in between A gets one body, 48..214.
                for (int k = 1; k < ys.Count; k++)
                {
                    int atas = cur[cur.Count - 1];
                    bool tutupi = false;
                    foreach (int cy in campur) if (atas < cy && cy < ys[k]) { tutupi = true; break; }
                    if (tutupi) { serpih.Add(cur); cur = new List<int> { ys[k] }; }
                    else cur.Add(ys[k]);
                }
                serpih.Add(cur);
                // entitas bermasukan: badan diperpanjang untuk teks masukannya
                int tambah = string.IsNullOrEmpty(entitas[kv.Key].Masuk) ? 0 : 12;
                var blok = new List<BodySpan>();
                // Each body starts 32 px above its first wire and ends 14 px below its last.
                foreach (var sp in serpih) blok.Add(new BodySpan { Top = sp[0] - 32, Bottom = sp[sp.Count - 1] + 14 + tambah });
                geometri[kv.Key] = blok;
            }
            bool perluUlang = false;
            for (int i = 0; i < n; i++)
            {
                // Only rows with both ends can cross a third entity.
                string a = asal[i], b = tujuan[i];
                if (a == null || b == null) continue;
                // lo is the right edge of the left entity and hi the left edge of the right one.
                // Example: column 1 (330..480) to column 3 (1160..1490) gives lo 480 and hi 1160,
                // so a column 2 entity at 620..950 lies in between.
                int lo = Math.Min(Kanan(a), Kanan(b)), hi = Math.Max(X(a), X(b));
                foreach (var kv in geometri)
                {
                    string lain = kv.Key;
                    // Skips the wire's own ends and any entity not strictly inside the gap.
                    if (lain == a || lain == b || Kanan(lain) <= lo || X(lain) >= hi) continue;
                    bool kena = false;
                    // A crossing counts only where the wire's y falls inside one of that entity's
                    // bodies.
                    foreach (var g in kv.Value) if (g.Top <= badT[i] && badT[i] <= g.Bottom) { kena = true; break; }
                    if (!kena) continue;
                    // The source name is kept as a note, unless a note already exists; the next
                    // pass then draws the row as a stub entering the destination, and an 'l'
                    // direction becomes 'r'.
                    if (catatan[i].Length == 0) catatan[i] = "← " + entitas[a].Nama + " " + Sub(entitas[a].Sub);
                    asal[i] = null;
                    if (arah[i] == 'l') arah[i] = 'r';
                    perluUlang = true;
                    // One crossing is enough to change a row, so the scan stops at the first hit.
                    break;
                }
            }
            if (!perluUlang) break;
        }
        // The height of the last pass sets the SVG size.
        tinggi = tAkhir;

        // Capacity is a rough estimate of 900 characters per row plus fixed room.
        var s = new StringBuilder(n * 900 + 8192);
        // Drawn at native size STotal × tinggi; the script reads the viewBox for VBW and VBH and
        // changes width and height to zoom, so vectors are redrawn rather than scaled.
        s.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(STotal)
         .Append(' ').Append(tinggi).Append("\" width=\"").Append(STotal).Append("\" height=\"").Append(tinggi)
         .Append("\" id=\"peta\">");
        // The arrowhead uses context-stroke, so it takes each row's wire colour;
        // auto-start-reverse flips it when used as marker-start, making it point back toward the
        // left end.
        s.Append("<defs><marker id=\"ar\" viewBox=\"0 0 8 8\" refX=\"7\" refY=\"4\" markerWidth=\"7\" markerHeight=\"7\" ")
         .Append("orient=\"auto-start-reverse\"><path d=\"M0,0 L8,4 L0,8 z\" fill=\"context-stroke\"/></marker></defs>");
        // pita per tahap: nama + keterangan
        var pitaSanak = new List<int>(pita.Keys);
        // pita is a SortedDictionary, so bands are drawn by ascending stage number.
        for (int k = 0; k < pitaSanak.Count; k++)
        {
            int th = pitaSanak[k];
            int yAtas = pita[th];
            // A band reaches the next stage's start, or tBawah for the last stage.
            int yBawah = k + 1 < pitaSanak.Count ? pita[pitaSanak[k + 1]] : tBawah;
            // The description is placed after an estimated heading width of 9.2 px per character
            // plus 14 px margins on both sides.
            string label = T("TAHAP ", "STAGE ") + th + " · " + StageNameIn(h.Set, th);
            // pita satu warna dengan latar: nama tahap tetap terbaca tanpa pemisah warna
            s.Append("<g class=\"pita\" data-t=\"").Append(th).Append("\">")
             .Append("<rect x=\"0\" y=\"").Append(yAtas).Append("\" width=\"").Append(STotal).Append("\" height=\"").Append(yBawah - yAtas).Append("\" class=\"band\"/>")
             .Append("<text x=\"14\" y=\"").Append(yAtas + 18).Append("\" class=\"th\">").Append(Kode(label)).Append("</text>")
             .Append("<text x=\"").Append(Isi(14.0 + 9.2 * label.Length + 14.0)).Append("\" y=\"").Append(yAtas + 18)
             .Append("\" class=\"ts\">").Append(Kode(StageDescriptionIn(h.Set, th))).Append("</text></g>");
        }

        // kotak entitas dan tombol cari letak IC
        var cari = new StringBuilder();
        // Tooltip text shared by all search buttons; each adds its own IC code.
        string teksCari = T("Cari letak IC ini di boardview", "Find this IC on the boardview");
        // Only entities touched by at least one row have a body, so unused entities get no box.
        foreach (var kv in geometri)
        {
            var ent = entitas[kv.Key];
            int kolX = KolomKiri[ent.Kolom], kolW = KolomLebar[ent.Kolom];
            bool fungsi = Blok(ent.Kolom);
            // A search button appears only when TestPointOf yields a letter-first code with a
            // digit; one is drawn at the top-right corner of each body.
            string kode = TestPointOf(kv.Key, ent);
            if (kode.Length > 0)
                foreach (var m in kv.Value)
                    cari.Append("<g class=\"cari\" data-ic=\"").Append(Kode(kode)).Append("\" transform=\"translate(").Append(kolX + kolW).Append(',').Append(m.Top)
                        .Append(")\"><title>").Append(Kode(teksCari + " · " + kode)).Append("</title><circle r=\"9\" class=\"cb\"/><circle r=\"4\" class=\"cr\"/>")
                        .Append("<path d=\"M0-7V-4M0 4V7M-7 0H-4M4 0H7\" class=\"cr\"/><circle r=\"1.4\" class=\"cd\"/></g>");
            foreach (var m in kv.Value)
            {
                // One rounded box per body, so a split entity shows several boxes in its column.
                s.Append("<g class=\"ent\"><rect x=\"").Append(kolX).Append("\" y=\"").Append(m.Top).Append("\" width=\"").Append(kolW).Append("\" height=\"").Append(m.Bottom - m.Top).Append("\" rx=\"4\" class=\"chip\"/>");
                if (fungsi)
                {
                    // nama blok dan fungsinya disingkat dalam satu baris
                    int maks = (int)Math.Max(0, (kolW - 24 - ent.Nama.Length * 8.4) / 6.2);
                    // Example: 330 px column, 6-character name: (330 − 24 − 50.4) / 6.2 ≈ 41, so a
                    // longer subtitle is cut to 40 characters plus "…".
                    string ringkas = ent.Sub.Length <= maks ? ent.Sub : ent.Sub.Substring(0, Math.Max(0, maks - 1)) + "…";
                    // Name and shortened subtitle share one centred line at the top of the box.
                    s.Append("<text x=\"").Append(Isi(kolX + kolW / 2.0)).Append("\" y=\"").Append(m.Top + 14).Append("\" class=\"en\">").Append(Kode(ent.Nama))
                        .Append("<tspan class=\"es1\">  ").Append(Kode(ringkas)).Append("</tspan></text>");
                    // Pin-1 dot at the top-left corner of the box.
                    s.Append("<circle cx=\"").Append(kolX + 9).Append("\" cy=\"").Append(m.Top + 9).Append("\" r=\"2.5\" class=\"p1\"/>");
                    // The dashed inner outline is drawn only on bodies taller than 60 px and spans
                    // from 100 px in on each side.
                    if (m.Bottom - m.Top > 60)
                        s.Append("<rect x=\"").Append(kolX + SisiBlok - 6).Append("\" y=\"").Append(m.Top + TinggiBaris).Append("\" width=\"")
                            .Append(kolW - 2 * SisiBlok + 12).Append("\" height=\"").Append(m.Bottom - m.Top - 36).Append("\" class=\"dlm\"/>");
                }
                else
                {
                    // Non-block entities show the name on one line and the subtitle, cut to 34
                    // characters without an ellipsis, below it.
                    s.Append("<text x=\"").Append(Isi(kolX + kolW / 2.0)).Append("\" y=\"").Append(m.Top + 13).Append("\" class=\"en\">").Append(Kode(ent.Nama)).Append("</text>");
                    s.Append("<text x=\"").Append(Isi(kolX + kolW / 2.0)).Append("\" y=\"").Append(m.Top + 24).Append("\" class=\"es\">").Append(Kode(Batas(ent.Sub, 34))).Append("</text>");
                    // The icon sits 30 px left of the estimated start of the centred name and is
                    // skipped if it would fall within 4 px of the box edge. Example: column 0 (x
                    // 30, width 130) with an 8-character name gives 31, which is below 34, so no
                    // icon is drawn.
                    int ikX = (int)(kolX + kolW / 2.0 - ent.Nama.Length * 8.4 / 2.0 - 30);
                    if (ikX >= kolX + 4) Ikon(s, Ragam(kv.Key, ent), ikX, m.Top + 13);
                }
                // Input text sits 4 px above the bottom of the body, in the 12 px added for it,
                // cut to 30 characters.
                if (!string.IsNullOrEmpty(ent.Masuk))
                    s.Append("<text x=\"").Append(kolX + 6).Append("\" y=\"").Append(m.Bottom - 4).Append("\" class=\"ex\">").Append(Kode(Batas(ent.Masuk, TinggiBaris))).Append("</text>");
                s.Append("</g>");
            }
        }

        // blok fungsi di dalam IC, gaya gambar datasheet; satu blok per badan dan baris
        var serpihTergambar = new HashSet<string>(StringComparer.Ordinal);
        // Draws one function block inside a block-column entity at a given y. Null, unknown or
        // non-block entities are skipped, and serpihTergambar allows at most one block per entity
        // and y.
        void digambarSerpih(string bus, int yy, PetaBoot.Stasiun stasiun, bool sisiSumber)
        {
            if (bus == null || !entitas.ContainsKey(bus) || !Blok(entitas[bus].Kolom)) return;
            if (!serpihTergambar.Add(bus + "|" + yy.ToString(CultureInfo.InvariantCulture))) return;
            int kolX = X(bus), kolW = W(bus) - 2 * SisiBlok;
            // SerpihJalur picks the block label and icon from the row's concept, type and side.
            string massa; var arahnya = SerpihJalur(bus, stasiun, sisiSumber, out massa);
            // Rows that are not boot requirements get their blocks dimmed too.
            s.Append("<g class=\"fb").Append(stasiun.Redup ? " dim" : "").Append("\"><rect x=\"").Append(kolX + SisiBlok).Append("\" y=\"").Append(yy - 11)
                .Append("\" width=\"").Append(kolW).Append("\" height=\"22\" rx=\"2\" class=\"blk\"/>");
            // The icon starts 6 px into the block and the label 36 px in, cut to 13 characters.
            Ikon(s, massa, kolX + SisiBlok + 6, yy);
            s.Append("<text x=\"").Append(kolX + SisiBlok + 36).Append("\" y=\"").Append(yy + 3).Append("\" class=\"fbt\">").Append(Kode(Batas(arahnya, 13))).Append("</text></g>");
        }
        // Uses the arrays after layout, so a row whose source was cleared gets only a
        // destination-side block.
        for (int i = 0; i < n; i++)
        {
            var st = list[i];
            digambarSerpih(asal[i], badT[i], st, true);
            digambarSerpih(tujuan[i], badT[i], st, false);
        }
        // Memory lanes add a block on the memory entity at the lane's y.
        foreach (int i in memBanding) if (!string.IsNullOrEmpty(list[i].MemKe)) digambarSerpih(list[i].MemKe, midY[i], list[i], false);

        // Counts drawn memory leads so each one gets its own x.
        int memI = 0;
        for (int i = 0; i < n; i++)
        {
            var st = list[i];
            int y = badT[i];
            string pa = asal[i], pt = tujuan[i];
            string net = st.NetAsli;
            // Holds a note that could not fit left of its stub; it is moved to the line under the
            // label.
            string jatuh = "";
            // Pin labels are shortened to 16 characters in block columns and 22 elsewhere; the
            // destination prefers the station's own PinDst over the localizer.
            string pinA = Ringkas(PinLokal(h, net, pa), pa != null && Blok(entitas[pa].Kolom) ? 16 : 22);
            string pinT = Ringkas(st.PinDst.Length > 0 ? st.PinDst : PinLokal(h, net, pt),
                                pt != null && Blok(entitas[pt].Kolom) ? 16 : 22);
            // data-no and data-t are what the script uses to select, focus and highlight the row;
            // --c picks its wire colour from Jenis.
            s.Append("<g class=\"st").Append(st.Redup ? " dim" : "").Append(st.Belum ? " belum" : "").Append("\" data-no=\"").Append(st.No)
                .Append("\" data-t=\"").Append(st.Tahap).Append("\" style=\"--c:var(--c").Append(st.Jenis).Append(")\">");

            int sumber;     // x awal kawat; label stasiun dimulai dari sini
            // Both ends present: the wire runs from the left entity's right edge to the right
            // entity's left edge, whichever end is the source.
            if (pa != null && pt != null)
            {
                bool kiriAsal = X(pa) < X(pt);
                string ujungA = kiriAsal ? pa : pt, ujungT = kiriAsal ? pt : pa;
                int ikatA = Kanan(ujungA), ikatT = X(ujungT);
                string labA = kiriAsal ? pinA : pinT, labT = kiriAsal ? pinT : pinA;
                // The arrowhead goes at the destination's end: marker-end at the right when the
                // source is on the left, marker-start at the left otherwise, and both when Arah is
                // 'b'.
                bool panahA = kiriAsal || arah[i] == 'b', panahT = !kiriAsal || arah[i] == 'b';
                // Pin names sit just inside each box next to the wire: the left one right-aligned
                // 6 px before its right edge, the right one 6 px after its left edge.
                s.Append("<text x=\"").Append(ikatA - 6).Append("\" y=\"").Append(y + 4).Append("\" class=\"pn\" text-anchor=\"end\">").Append(Kode(labA)).Append("</text>");
                s.Append("<text x=\"").Append(ikatT + 6).Append("\" y=\"").Append(y + 4).Append("\" class=\"pn\">").Append(Kode(labT)).Append("</text>");
                s.Append("<line x1=\"").Append(ikatA).Append("\" y1=\"").Append(y).Append("\" x2=\"").Append(ikatT - 2).Append("\" y2=\"").Append(y).Append("\" class=\"w\"")
                 .Append(panahA ? " marker-end=\"url(#ar)\"" : "").Append(panahT ? " marker-start=\"url(#ar)\"" : "").Append("/>");
                sumber = ikatA;
            }
            else if (pa != null)
            {
                // Source only: a stub 110 px to the right ending in an open circle, or a wire to
                // XMem for memory rows, whose lead continues downward instead.
                int ax = Kanan(pa);
                int ujung = st.Mem ? XMem : ax + 110;
                s.Append("<text x=\"").Append(ax - 6).Append("\" y=\"").Append(y + 4).Append("\" class=\"pn\" text-anchor=\"end\">").Append(Kode(pinA)).Append("</text>");
                s.Append("<line x1=\"").Append(ax).Append("\" y1=\"").Append(y).Append("\" x2=\"").Append(ujung).Append("\" y2=\"").Append(y).Append("\" class=\"w\"/>");
                if (!st.Mem) s.Append("<circle cx=\"").Append(ujung + 4).Append("\" cy=\"").Append(y).Append("\" r=\"4\" class=\"tpo\"/>");
                sumber = ax;
            }
            else if (pt != null)
            {
                // Destination only: a 130 px stub with an open circle and an arrow into the box,
                // with the note to its left.
                int bx = X(pt), mulai = bx - 130;
                s.Append("<text x=\"").Append(bx + 6).Append("\" y=\"").Append(y + 4).Append("\" class=\"pn\">").Append(Kode(pinT)).Append("</text>");
                s.Append("<circle cx=\"").Append(mulai - 4).Append("\" cy=\"").Append(y).Append("\" r=\"3.5\" class=\"tpo\"/>");
                s.Append("<line x1=\"").Append(mulai).Append("\" y1=\"").Append(y).Append("\" x2=\"").Append(bx - 2).Append("\" y2=\"").Append(y).Append("\" class=\"w\" marker-end=\"url(#ar)\"/>");
                // Text width is estimated at 5.8 px per character. Example: destination in column
                // 3 (x 1160) gives a stub start of 1030; a 20-character note spans 902..1022,
                // clear of column 2 (620..950), so it stays inline unless another body is hit.
                if (Mengenai(geometri, entitas, mulai - 12 - (int)(catatan[i].Length * 5.8), mulai - 8, y))
                    jatuh = catatan[i];                                                // jatuh ke garis bawah
                else s.Append("<text x=\"").Append(mulai - 12).Append("\" y=\"").Append(y + 4).Append("\" class=\"nt\" text-anchor=\"end\">").Append(Kode(catatan[i])).Append("</text>");
                sumber = mulai;
            }
            else
            {
                // No ends left: a 130 px stub ending at XMem, with the note to its left.
                int ujung = XMem - 130;
                s.Append("<circle cx=\"").Append(ujung - 4).Append("\" cy=\"").Append(y).Append("\" r=\"3.5\" class=\"tpo\"/>");
                s.Append("<line x1=\"").Append(ujung).Append("\" y1=\"").Append(y).Append("\" x2=\"").Append(XMem).Append("\" y2=\"").Append(y).Append("\" class=\"w\"/>");
                if (Mengenai(geometri, entitas, ujung - 12 - (int)(catatan[i].Length * 5.8), ujung - 8, y))
                    jatuh = catatan[i];
                else s.Append("<text x=\"").Append(ujung - 12).Append("\" y=\"").Append(y + 4).Append("\" class=\"nt\" text-anchor=\"end\">").Append(Kode(catatan[i])).Append("</text>");
                sumber = ujung;
            }

            // kalung ke jalur memori
            if (st.Mem && !string.IsNullOrEmpty(st.MemKe) && entitas.ContainsKey(st.MemKe))
            {
                int xk = XMem + 10 * memI;      // kolom lead vertikal satu titik per jalur, bukan menumpuk di XMem
                // The lead runs down from the row at its own x, then across to 2 px before the
                // memory entity's left edge.
                int mulaiMem = X(st.MemKe);
                memI++;
                s.Append("<polyline points=\"").Append(xk).Append(',').Append(y).Append(' ').Append(xk).Append(',').Append(midY[i]).Append(' ').Append(mulaiMem - 2).Append(',').Append(midY[i])
                    .Append("\" class=\"w\" marker-end=\"url(#ar)\"/>");
                // A dot marks where the lead leaves the row's wire.
                s.Append("<circle cx=\"").Append(xk).Append("\" cy=\"").Append(y).Append("\" r=\"2.6\" class=\"jn\"/>");
                // The lane label falls back to the net name when no local pin is found.
                string lM = PinLokal(h, net, st.MemKe);
                s.Append("<text x=\"").Append(mulaiMem + 6).Append("\" y=\"").Append(midY[i] + 4).Append("\" class=\"pn\">").Append(Kode(Ringkas(lM.Length > 0 ? lM : net, 16))).Append("</text>");
                // The station number at the end of the lane matches the lane to its row.
                s.Append("<text x=\"").Append(mulaiMem - 10).Append("\" y=\"").Append(midY[i] - 4).Append("\" class=\"ml\">").Append(st.No).Append("</text>");
            }

            // label stasiun: sisihkan tempat tombol i (12), lalu keterangan daya
            int label = sumber + 12;
            // The label extra joins the voltage and the active condition, skipping empty parts.
            string aktif = Gabung(" · ", Tegangan(st), st.Aktif);
            // The right-hand entity limits the text for rows with both ends, the destination for
            // one-ended rows; source-only rows are not trimmed here.
            string tepi = pa != null && pt != null ? (X(pa) > X(pt) ? pa : pt) : pt;
            if (tepi != null && aktif.Length > 0)
            {
                // The limit is the entity's left edge; where the row passes through one of its
                // bodies it stays at the left edge minus 6 near the body top or in a block column,
                // and otherwise extends to the right edge minus 10.
                int ujungTek = X(tepi);
                // badan entitas di ujung baris membatasi panjang keterangan
                foreach (var b in geometri[tepi])
                    if (b.Top <= y && y <= b.Bottom)
                        ujungTek = y - b.Top < 40 || Blok(entitas[tepi].Kolom) ? X(tepi) - 6 : Kanan(tepi) - 10;
                // Characters left for the extra after the label at 6.9 px each and a 30 px margin.
                // Example: label at 492, limit 1154, 10-character label: (1154 − 492 − 69 − 30) /
                // 5.6 ≈ 100.
                int maks = (int)((ujungTek - label - st.Label.Length * 6.9 - 30) / 5.6);
                // With fewer than 8 characters of room the extra is dropped rather than shown as a
                // stub.
                if (aktif.Length > maks) aktif = maks >= 8 ? aktif.Substring(0, maks - 1).TrimEnd() + "…" : "";
            }
            // The label sits 6 px above the wire, at the same y as its number in the lane.
            s.Append("<text x=\"").Append(label).Append("\" y=\"").Append(y - 6).Append("\" class=\"lb\">").Append(Kode(st.Label));
            if (aktif.Length > 0) s.Append("<tspan class=\"mt\">  ").Append(Kode(aktif)).Append("</tspan>");
            s.Append("</text>");
            // Under-line parts in order: fallen note, test point, also-text, unclassified flag and
            // not-boot-critical flag.
            var tiga = new List<string>();
            // A test-point note, when present, replaces the plain "TP" code.
            string catat = st.TpCatatan.Length > 0 ? st.TpCatatan : st.Tp.Length > 0 ? "TP " + st.Tp : "";
            if (jatuh.Length > 0) tiga.Add(jatuh);
            if (catat.Length > 0) tiga.Add(catat);
            if (st.Juga.Length > 0) tiga.Add(st.Juga);
            if (st.Belum) tiga.Add(T("BELUM TERGOLONG", "NOT CLASSIFIED YET"));
            if (st.Redup) tiga.Add(T("bukan syarat boot", "not a boot requirement"));
            if (tiga.Count > 0)
            {
                // The under-line may reach the right-hand entity for two-ended rows, 260 px past
                // the source for source-only rows, or the full width.
                int maksPx = STotal;
                if (pa != null && pt != null) maksPx = Math.Max(X(pa), X(pt));
                else if (pa != null) maksPx = Kanan(pa) + 260;
                // 5.3 px per character; when cut, at least 4 characters are kept before the
                // ellipsis.
                int muat = (int)((maksPx - label - 7) / 5.3);
                string teks = string.Join("  ·  ", tiga);
                if (teks.Length > muat)
                    teks = teks.Substring(0, Math.Min(teks.Length, Math.Max(muat - 1, 4))) + "…";
                s.Append("<text x=\"").Append(label).Append("\" y=\"").Append(y + 12).Append("\" class=\"ud\">").Append(Kode(teks)).Append("</text>");
            }
            // A full-width transparent rectangle over the row makes the whole row clickable and
            // carries the hover and selection fill.
            s.Append("<rect x=\"0\" y=\"").Append(y - 20).Append("\" width=\"").Append(STotal).Append("\" height=\"").Append(TinggiBaris)
                .Append("\" class=\"hit\"/></g>");
        }

        // keterangan masukan daya memori
        foreach (int i in memBanding)
        {
            // The memory caption is drawn once, 280 px left of the first memory entity that
            // exists.
            string ke = list[i].MemKe;
            if (!string.IsNullOrEmpty(ke) && entitas.ContainsKey(ke))
            {
                s.Append("<text x=\"").Append(X(ke) - 280).Append("\" y=\"").Append(klBawah + 4)
                    .Append("\" class=\"ts\">").Append(Kode(T("masukan daya memori · cabang dari tahap ",
                    "memory power inputs · branched from stage ") + TahapKategori.Petakan(h.Set, 4).ToString(CultureInfo.InvariantCulture))).Append("</text>");
                break;
            }
        }
        // The boot ladder is drawn only for sets TahapKategori treats as phone sets, and only when
        // a stage 7 band exists; it starts at that band.
        if (TahapKategori.SamaPonsel(h.Set) && pita.ContainsKey(7))
        {
            int yAtas = pita[7] + 10;
            double tx = STangga + SLebarTangga / 2.0;
            // Default step labels; PetaBoot.LabelTangga replaces any step for which it returns
            // text.
            var araHulu = new[] { "BROM / EDL", "PRELOADER", "BOOTLOADER", "KERNEL", "ANDROID / iOS" };
            for (int t = 0; t < araHulu.Length; t++)
            {
                string dariPeta = PetaBoot.LabelTangga(t);
                if (!string.IsNullOrEmpty(dariPeta)) araHulu[t] = dariPeta;
            }
            s.Append("<text x=\"").Append(Isi(tx)).Append("\" y=\"").Append(yAtas - 4)
                .Append("\" class=\"en\">").Append(Kode(T("TANGGA BOOT", "BOOT LADDER"))).Append("</text>");
            s.Append("<text x=\"").Append(Isi(tx)).Append("\" y=\"").Append(yAtas + 8)
                .Append("\" class=\"es\">").Append(Kode(T("dibaca lewat USB · BOOT STAGE", "read over USB · BOOT STAGE"))).Append("</text>");
            for (int t = 0; t < araHulu.Length; t++)
            {
                // Pills 38 px apart and 26 px tall; data-i is the index the script matches against
                // the tg list of the analysis state.
                int ty = yAtas + 18 + t * 38;
                s.Append("<rect x=\"").Append(STangga).Append("\" y=\"").Append(ty)
                    .Append("\" width=\"").Append(SLebarTangga).Append("\" height=\"26\" rx=\"13\" class=\"tg\" data-i=\"").Append(t).Append("\"/>");
                s.Append("<text x=\"").Append(Isi(tx)).Append("\" y=\"").Append(ty + 17)
                    .Append("\" class=\"tgt\">").Append(Kode(araHulu[t])).Append("</text>");
                // A short arrow links each pill to the one above it.
                if (t > 0)
                    s.Append("<line x1=\"").Append(Isi(tx)).Append("\" y1=\"").Append(ty - 12)
                        .Append("\" x2=\"").Append(Isi(tx)).Append("\" y2=\"").Append(ty - 2)
                        .Append("\" class=\"tga\" marker-end=\"url(#ar)\"/>");
            }
        }
        // Search buttons are appended last so they draw over boxes and wires.
        s.Append(cari);
        s.Append("</svg>");

        // nomor urut stasiun di lajur kiri: terpisah dari pentas agar tetap terlihat
        // waktu peta digeser ke samping
        var lj = new StringBuilder(n * 90 + 512);
        // Same height as the map so number y values line up; the script moves this SVG vertically
        // with PY only.
        lj.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(TingLajur).Append(' ').Append(tinggi)
          .Append("\" width=\"").Append(TingLajur).Append("\" height=\"").Append(tinggi).Append("\" id=\"nomor\">");
        // Each band gets a "T" plus stage label, 18 px below its top.
        foreach (var kv in pita)
            lj.Append("<text x=\"").Append(TingLajur / 2).Append("\" y=\"").Append(kv.Value + 18)
                .Append("\" class=\"gt\">T").Append(kv.Key).Append("</text>");
        // Numbers are right-aligned at the label's y; data-no lets a click select the matching
        // row.
        for (int i = 0; i < n; i++)
            lj.Append("<text x=\"").Append(TingLajur - 4).Append("\" y=\"").Append(badT[i] - 6)
             .Append("\" class=\"gn").Append(list[i].Redup ? " dim" : "").Append("\" data-no=\"").Append(list[i].No).Append("\">")
             .Append(list[i].No).Append("</text>");
        lj.Append("</svg>");

        lajurNomor = lj.ToString();
        return s.ToString();
    }

    // keadaan hasil analisa untuk skrip: kode per stasiun, per tahap dan per anak tangga boot
    public static string KeystateJson(PetaBoot.Sorotan? sorotan)
    {
        // String keys keep the JSON an object keyed by number text, which the script looks up with
        // data-no and data-t values.
        var stasiun = new Dictionary<string, string>(StringComparer.Ordinal);
        var tahap = new Dictionary<string, string>(StringComparer.Ordinal);
        var tangga = new List<string>();
        // Without sorotan the maps stay empty and ke and kt are 0, so the script marks nothing and
        // does not scroll.
        if (sorotan != null)
        {
            foreach (var kv in sorotan.Stasiun)
                stasiun[kv.Key.ToString(CultureInfo.InvariantCulture)] = KodeKeadaan(kv.Value);
            foreach (var kv in sorotan.Tahap)
                tahap[kv.Key.ToString(CultureInfo.InvariantCulture)] = KodeKeadaan(kv.Value);
            // Ladder states keep their order, so index i marks the pill with data-i i.
            foreach (var a in sorotan.Tangga) tangga.Add(KodeKeadaan(a));
        }
        // The keys st, th, tg, ke and kt are the shape read by valrorioKeadaan in the script;
        // station and stage keys are invariant-culture strings.
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["st"] = stasiun, ["th"] = tahap, ["tg"] = tangga,
            ["ke"] = sorotan?.Pertama ?? 0, ["kt"] = sorotan?.TahapPertama ?? 0,
        });
    }

    /// <summary>
    /// Codes match the class map in the script; any other state becomes an empty code, which the
    /// script ignores.
    /// </summary>
    private static string KodeKeadaan(BlockState a) => a switch
    {
        BlockState.Suspect => "s", BlockState.Imbas => "i", BlockState.Proven => "b", _ => "",
    };

    // apakah rentang x teks menimpa badan entitas pada baris y
    private static bool Mengenai(Dictionary<string, List<BodySpan>> blok, Dictionary<string, PetaBoot.Entitas> entitas,
        int xKiri, int xKanan, int y)
    {
        // Tests the whole column width rather than the text's exact box, with 4 px of vertical
        // slack above and below each body.
        foreach (var kv in blok)
        {
            int kolKiri = KolomKiri[entitas[kv.Key].Kolom], kolKanan = kolKiri + KolomLebar[entitas[kv.Key].Kolom];
            if (xKanan < kolKiri || xKiri > kolKanan) continue;
            foreach (var b in kv.Value) if (b.Top - 4 <= y && y <= b.Bottom + 4) return true;
        }
        return false;
    }

    // data stasiun untuk kartu di skrip
    private static string DataStasiun(PetaBoot.Hasil? h)
    {
        // Field names match what bukaKartu and valrorioCari read; an empty dari makes the card
        // show cat instead.
        var o = new List<Dictionary<string, object>>();
        // A null result serializes to an empty array, so perNo stays empty and cards never open.
        if (h != null) foreach (var st in h.Stasiun)
        {
            var d = new Dictionary<string, object>
            {
                ["no"] = st.No, ["t"] = st.Tahap, ["label"] = st.Label, ["net"] = st.NetAsli,
                ["dari"] = EntStasiun(h, st.Src, st.NetAsli, ""),
                ["ke"] = EntStasiun(h, st.Dst, st.NetAsli, st.PinDst), ["cat"] = st.Catatan, ["nilai"] = Nilai(st),
                ["aktif"] = st.Aktif, ["daya"] = st.JenisDaya,
                ["dioda"] = st.Dioda, ["tp"] = st.Tp, ["konsep"] = st.Konsep, ["urut"] = st.Urut,
                ["juga"] = st.Juga, ["belum"] = st.Belum, ["redup"] = st.Redup,
                ["mem"] = st.MemKe.Length > 0 && h.Entitas.ContainsKey(st.MemKe) ? EntStasiun(h, st.MemKe, st.NetAsli, "") : "",
                ["anggota"] = st.Anggota ?? new List<string>(),
            };
            o.Add(d);
        }
        return JsonSerializer.Serialize(o);
    }

    // nama entitas dengan pin lokalnya untuk kartu
    private static string EntStasiun(PetaBoot.Hasil h, string sisi, string net, string pin)
    {
        // Empty side gives empty text, an unknown key is shown as is, and a known entity becomes
        // "name sub · pin" with the subtitle cut at " · ". Example: name PMIC, sub "A100 · main",
        // pin VCORE gives "PMIC A100 · VCORE".
        if (string.IsNullOrEmpty(sisi)) return "";
        if (!h.Entitas.TryGetValue(sisi, out var ent)) return sisi;
        var dip = pin.Length > 0 ? pin : PinLokal(h, net, sisi);
        var kode = ent.Nama + (ent.Sub.Length > 0 ? " " + Sub(ent.Sub) : "");
        return dip.Length > 0 ? kode + " · " + dip : kode;
    }

    // teks kartu dan nama tahap untuk skrip
    private static string Terjemahan(string set, int n)
    {
        // Keys match the baris calls and TKS fields used in the card script.
        var t = new Dictionary<string, string>
        {
            { "tahap", T("Tahap", "Stage") },
            { "dari", T("Dari", "From") },
            { "ke", T("Ke", "To") },
            { "mem", T("Ke memori", "To memory") },
            { "nilai", T("Tegangan", "Voltage") },
            { "aktif", T("Aktif", "Active") },
            { "daya", T("Jenis", "Type") },
            { "dioda", T("Dioda", "Diode") },
            { "tp", T("Titik ukur", "Test point") },
            { "konsep", T("Konsep", "Concept") },
            { "urut", T("Urutan", "Order") },
            { "cat", T("Catatan", "Note") },
            { "juga", T("Juga", "Also") },
            { "anggota", T("Anggota", "Members") },
            { "ds", T("urutan power-on dari datasheet PMIC", "power-on order from the PMIC datasheet") },
            { "umum", T("urutan umum per konsep — bukan datasheet", "generic order by concept — not datasheet") },
            { "belum", T("Belum tergolong: syarat ini ada di papan, tapi penghasil atau konsepnya belum diketahui. Tetap ditampilkan supaya tidak terlewat.",
                "Not classified yet: this requirement is on the board, but its source or concept is unknown. Shown so nothing is missed.") },
            { "redup", T("Masuk ke SoC/memori tapi bukan syarat boot (On Demand, RF, charging). Tetap ditampilkan, diredupkan.",
                "Feeds the SoC/memory but is not needed to boot (On Demand, RF, charging). Shown dimmed.") },
            { "info", T("Info netname", "Netname info") },
            { "rinci", T("Rincian stasiun", "Station details") },
            { "kosong", T("tidak ada di kamus", "not in the dictionary") },
            { "hasil", T("Hasil analisa", "Analysis result") },
            { "sus", T("TERSANGKA", "SUSPECT") },
            { "imbas", T("imbas (di hilir tersangka)", "knock-on (downstream of the suspect)") },
            { "bukti", T("terbukti bekerja", "proven working") },
        };
        // Stage names are added as t1..tn for the card's stage row.
        for (int i = 1; i <= n; i++)
            t["t" + i.ToString(CultureInfo.InvariantCulture)] = StageNameIn(set, i);
        return JsonSerializer.Serialize(t);
    }

    // pin entitas pada net ini, bila hasil punya pencarinya
    private static string PinLokal(PetaBoot.Hasil h, string net, string sisi)
    {
        // The localizer is optional; without it, or without a side, or when it returns null, no
        // pin is shown.
        if (h.Localizer == null || string.IsNullOrEmpty(sisi)) return "";
        return h.Localizer(net, sisi) ?? "";
    }

    // label pin ringkas: bus {a,b,..} jadi "awalan… ×n", daftar "a / b" jadi "a +n"
    private static string Ringkas(string s, int n = 22)
    {
        // Examples: "DQ_{0,1,2,3}" counts 3 commas and becomes "DQ… ×4"; "A / B / C" becomes "A
        // +2". The result is then cut to n − 1 characters plus "…".
        if (string.IsNullOrEmpty(s)) return "";
        int kurawal = s.IndexOf('{');
        if (kurawal >= 0)
        {
            int koma = 0;
            foreach (char ch in s) if (ch == ',') koma++;
            s = s.Substring(0, kurawal).TrimEnd('_') + "… ×" + (koma + 1).ToString(CultureInfo.InvariantCulture);
        }
        else if (s.IndexOf(" / ", StringComparison.Ordinal) >= 0)
        {
            string[] bagian = s.Split(new[] { " / " }, StringSplitOptions.None);
            s = bagian[0] + " +" + (bagian.Length - 1).ToString(CultureInfo.InvariantCulture);
        }
        // The length cut applies after the bus or list shortening.
        return s.Length > n ? s.Substring(0, n - 1) + "…" : s;
    }

    // konsep simpul daya yang tetap digambar sebagai jalur daya
    private static bool KonsepSakelar(string konsep) =>
        konsep == "lx" || konsep == "flycap" || konsep == "vbus" || konsep == "ovp" || konsep == "pmid-otg" || konsep == "power-path";

    // tegangan untuk kartu: DVFS, angka dengan V, atau kosong
    private static string Nilai(PetaBoot.Stasiun s)
    {
        // "var" is shown as DVFS; numbers are parsed with the invariant culture and written with
        // up to four decimals, so "0.80" becomes "0.8V"; anything else becomes empty.
        if (s.Nilai == "var") return "DVFS";
        return double.TryParse(s.Nilai, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? $"{v.ToString("0.####", CultureInfo.InvariantCulture)}V"
            : "";
    }

    // nama dan ikon blok fungsi tempat baris ini masuk atau keluar
    private static string SerpihJalur(string bus, PetaBoot.Stasiun st, bool sisiSumber, out string ikon)
    {
        string konsep = st.Konsep ?? "";
        KategoriKonsep.TryGetValue(konsep, out string kategori);
        kategori ??= "";
        string tegangan = Nilai(st);
        string[] blok;
        // && binds tighter than ||: rows that are not voltage rows, and voltage rows whose concept
        // has a table entry but is not a switch-node concept, get the concept's block or a generic
        // CLOCK, DATA or CTRL block.
        if (st.Jenis != 'v' || BlokKonsep.ContainsKey(konsep) && !KonsepSakelar(konsep))
        {
            if (BlokKonsep.TryGetValue(konsep, out blok)) { ikon = blok[0]; return blok[1]; }
            if (st.Jenis == 'c') { ikon = "osc"; return "CLOCK"; }
            if (st.Jenis == 'd') { ikon = "bus"; return "DATA"; }
            ikon = "logic"; return "CTRL";
        }
        // The part of the entity key before ':' picks the memory side, the SoC side or a
        // regulator.
        int titikDua = bus.IndexOf(':');
        string awalan = titikDua < 0 ? bus : bus.Substring(0, titikDua);
        // Memory inputs are named by category, e.g. rail-dram gives LPDDR; other categories give
        // "VCC" plus the voltage.
        if (awalan == "MEM")
        {
            if (kategori == "DRAM") { ikon = "mem"; return "LPDDR"; }
            if (kategori == "STORAGE") { ikon = "mem"; return "NAND / CTRL"; }
            if (kategori == "IO 1V8") { ikon = "logic"; return "IO 1V8"; }
            // Trim drops the trailing space when no voltage is known, leaving just "VCC".
            ikon = "mem"; return ("VCC " + tegangan).Trim();
        }
        // SoC inputs use BlokSoc by category, e.g. rail-cpu → CPU → "CPU CLUSTER" with the cpu
        // icon; unknown categories give "DOMAIN" plus the voltage.
        if (awalan == "SOC")
        {
            if (BlokSoc.TryGetValue(kategori, out blok)) { ikon = blok[0]; return blok[1]; }
            ikon = "cpu"; return ("DOMAIN " + tegangan).Trim();
        }
        // On the source side the regulator type comes from the JenisDaya text first, then from the
        // concept.
        if (sisiSumber)
        {
            string jenis = (st.JenisDaya ?? "").ToLowerInvariant();
            string nama;
            if (jenis.Contains("buck") || konsep == "lx" || konsep == "mtk-vs") { ikon = "buck"; nama = "BUCK"; }
            else if (jenis.Contains("boost")) { ikon = "buck"; nama = "BOOST"; }
            else if (jenis.Contains("switch") || konsep == "vbus" || konsep == "ovp" || konsep == "pmid-otg"
                     || konsep == "power-path" || konsep == "rail-sistem") { ikon = "fet"; nama = "SWITCH"; }
            else
            {
                if (BlokKonsep.TryGetValue(konsep, out blok)) { ikon = blok[0]; return blok[1]; }
                ikon = "ldo"; nama = "LDO";
            }
            // Example: a Buck on rail-cpu gives "BUCK CPU"; an LDO with no category at 1.8 V gives
            // "LDO 1.8V".
            return (nama + " " + (kategori.Length > 0 ? kategori : tegangan)).Trim();
        }
        // Switch-node concepts on the receiving side use their table entry; all four keys exist in
        // BlokKonsep.
        if (konsep == "vbus" || konsep == "ovp" || konsep == "pmid-otg" || konsep == "power-path")
        {
            blok = BlokKonsep[konsep];
            ikon = blok[0]; return blok[1];
        }
        // System and battery inputs become "VSYS IN" or "BATT IN".
        if (kategori == "VSYS" || kategori == "BATT") { ikon = "fet"; return kategori + " IN"; }
        if (konsep == "rtc") { ikon = "ldo"; return "RTC / COIN"; }
        // Fallback, e.g. "PWR IN 3.3V", or just "PWR IN" without a voltage.
        ikon = "fet"; return ("PWR IN " + tegangan).Trim();
    }

    // ikon kotak entitas non-blok
    private static string Ragam(string jalur, PetaBoot.Entitas e)
    {
        // Fixed keys are checked first, then key prefixes, then words in the subtitle; anything
        // left gets the FET icon.
        if (jalur == "USB") return "usb";
        if (jalur == "BAT") return "bat";
        if (jalur == "KEY") return "cmp";
        if (jalur == "XTAL") return "osc";
        if (jalur.StartsWith("OVP:", StringComparison.Ordinal)) return "fet";
        string u = (e.Sub ?? "").ToLowerInvariant();
        if (u.Contains("buck") || jalur.StartsWith("SUB:", StringComparison.Ordinal)) return "buck";
        if (u.Contains("ldo")) return "ldo";
        if (u.Contains("boost")) return "buck";
        return "fet";
    }

    // ikon gambar datasheet, 16 px di kiri labelnya
    private static void Ikon(StringBuilder s, string ragam, int x, int tengah)
    {
        // Every glyph is drawn relative to (x, tengah), about 16 px wide and up to 8 px above and
        // below; an unknown ragam draws nothing.
        string P(int ox) => ox.ToString(CultureInfo.InvariantCulture);
        switch (ragam)
        {
            // Regulator triangle pointing right.
            case "ldo": s.Append("<path d=\"M").Append(P(x)).Append(' ').Append(P(tengah - 7)).Append('L').Append(P(x + 14)).Append(' ').Append(P(tengah))
                .Append('L').Append(P(x)).Append(' ').Append(P(tengah + 7)).Append("Z\"").Append(KelasIkon).Append("/>"); break;
            // A rising step followed by three small arcs.
            case "buck": s.Append("<path d=\"M").Append(P(x)).Append(' ').Append(P(tengah + 4)).Append('L').Append(P(x + 5)).Append(' ').Append(P(tengah + 4))
                .Append('L').Append(P(x + 10)).Append(' ').Append(P(tengah - 4)).Append('M').Append(P(x + 10)).Append(' ').Append(P(tengah))
                .Append("q2.5 -5 5 0q2.5 -5 5 0q2.5 -5 5 0\"").Append(KelasIkon).Append("/>"); break;
            // Transistor symbol: gate line, channel bar, and two bent leads.
            case "fet": s.Append("<path d=\"M").Append(P(x)).Append(' ').Append(P(tengah + 5)).Append('L').Append(P(x + 6)).Append(' ').Append(P(tengah + 5))
                .Append('L').Append(P(x + 6)).Append(' ').Append(P(tengah - 5))
                .Append('M').Append(P(x + 9)).Append(' ').Append(P(tengah - 6)).Append('L').Append(P(x + 9)).Append(' ').Append(P(tengah + 6))
                .Append('M').Append(P(x + 9)).Append(' ').Append(P(tengah - 4)).Append('L').Append(P(x + 16)).Append(' ').Append(P(tengah - 4))
                .Append('L').Append(P(x + 16)).Append(' ').Append(P(tengah - 8))
                .Append('M').Append(P(x + 9)).Append(' ').Append(P(tengah + 4)).Append('L').Append(P(x + 16)).Append(' ').Append(P(tengah + 4))
                .Append('L').Append(P(x + 16)).Append(' ').Append(P(tengah + 8)).Append('"').Append(KelasIkon).Append("/>"); break;
            // Circle with one sine period inside.
            case "osc": s.Append("<circle cx=\"").Append(P(x + 8)).Append("\" cy=\"").Append(P(tengah)).Append("\" r=\"7\"")
                .Append(KelasIkon).Append("/><path d=\"M").Append(P(x + 3)).Append(' ').Append(P(tengah)).Append("q2.5 -5 5 0q2.5 5 5 0\"")
                .Append(KelasIkon).Append("/>"); break;
            // Pentagon pointing right.
            case "adc": s.Append("<path d=\"M").Append(P(x)).Append(' ').Append(P(tengah - 7)).Append('L').Append(P(x + 10)).Append(' ').Append(P(tengah - 7))
                .Append('L').Append(P(x + 16)).Append(' ').Append(P(tengah)).Append('L').Append(P(x + 10)).Append(' ').Append(P(tengah + 7))
                .Append('L').Append(P(x)).Append(' ').Append(P(tengah + 7)).Append("Z\"").Append(KelasIkon).Append("/>"); break;
            // Triangle with a short bar inside.
            case "cmp": s.Append("<path d=\"M").Append(P(x)).Append(' ').Append(P(tengah - 7)).Append('L').Append(P(x + 14)).Append(' ').Append(P(tengah))
                .Append('L').Append(P(x)).Append(' ').Append(P(tengah + 7)).Append("ZM").Append(P(x + 3)).Append(' ').Append(P(tengah))
                .Append('L').Append(P(x + 7)).Append(' ').Append(P(tengah)).Append('"').Append(KelasIkon).Append("/>"); break;
            // Three slanted strokes for a bus.
            case "bus": s.Append("<path d=\"M").Append(P(x)).Append(' ').Append(P(tengah - 6)).Append('L').Append(P(x + 3)).Append(' ').Append(P(tengah + 6))
                .Append('M').Append(P(x + 5)).Append(' ').Append(P(tengah - 6)).Append('L').Append(P(x + 8)).Append(' ').Append(P(tengah + 6))
                .Append('M').Append(P(x + 10)).Append(' ').Append(P(tengah - 6)).Append('L').Append(P(x + 13)).Append(' ').Append(P(tengah + 6))
                .Append('"').Append(KelasIkon).Append("/>"); break;
            // D-shaped gate outline.
            case "logic": s.Append("<path d=\"M").Append(P(x)).Append(' ').Append(P(tengah - 6)).Append("h8a6 6 0 0 1 0 12h-8z\"")
                .Append(KelasIkon).Append("/>"); break;
            // Square with three pins on the top and three on the bottom.
            case "cpu": s.Append("<rect x=\"").Append(P(x + 2)).Append("\" y=\"").Append(P(tengah - 6)).Append("\" width=\"12\" height=\"12\"")
                .Append(KelasIkon).Append("/><path d=\"");
                for (int i = 0; i < 3; i++)
                    s.Append('M').Append(P(x + 5 + i * 3)).Append(' ').Append(P(tengah - 8)).Append("v2")
                     .Append('M').Append(P(x + 5 + i * 3)).Append(' ').Append(P(tengah + 6)).Append("v2");
                s.Append('"').Append(KelasIkon).Append("/>"); break;
            // Three tall bars side by side.
            case "mem": s.Append("<path d=\"");
                for (int i = 0; i < 3; i++) s.Append('M').Append(P(x + 1 + i * 5)).Append(' ').Append(P(tengah - 6)).Append("h4v12h-4z");
                s.Append('"').Append(KelasIkon).Append("/>"); break;
            // Rounded plug outline with a centre line.
            case "usb": s.Append("<rect x=\"").Append(P(x)).Append("\" y=\"").Append(P(tengah - 5)).Append("\" width=\"16\" height=\"10\" rx=\"3\"")
                .Append(KelasIkon).Append("/><path d=\"M").Append(P(x + 4)).Append(' ').Append(P(tengah)).Append('L')
                .Append(P(x + 12)).Append(' ').Append(P(tengah)).Append('"').Append(KelasIkon).Append("/>"); break;
            // Cell body with a terminal nub and plus and minus marks.
            case "bat": s.Append("<rect x=\"").Append(P(x)).Append("\" y=\"").Append(P(tengah - 5)).Append("\" width=\"14\" height=\"10\" rx=\"1\"")
                .Append(KelasIkon).Append("/><path d=\"M").Append(P(x + 15)).Append(' ').Append(P(tengah - 2)).Append("v4M")
                .Append(P(x + 3)).Append(' ').Append(P(tengah)).Append("h4M").Append(P(x + 8)).Append(' ').Append(P(tengah)).Append("h4M")
                .Append(P(x + 10)).Append(' ').Append(P(tengah - 2)).Append("v4\"").Append(KelasIkon).Append("/>"); break;
        }
    }

    // tegangan untuk label baris: "var" jadi DVFS atau ikut baterai, angka diberi satuan
    private static string Tegangan(PetaBoot.Stasiun s)
    {
        // Differs from Nilai: "var" becomes DVFS only for Buck or LDO, otherwise "follows
        // battery"; numbers get a spaced " V" and non-numeric text is kept as is.
        string nilai = s.Nilai ?? "";
        if (nilai == "var")
            return s.JenisDaya == "Buck" || s.JenisDaya == "LDO" ? "DVFS" : T("ikut baterai", "follows battery");
        return nilai.Length > 0 && double.TryParse(nilai, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? v.ToString("0.####", CultureInfo.InvariantCulture) + " V" : nilai;
    }

    // gabung bagian yang tidak kosong dengan pemisah
    private static string Gabung(string sep, params string?[] isi)
    {
        // Null and empty parts are skipped, so no separator is left doubled or dangling.
        var list = new List<string>();
        foreach (var s in isi) if (!string.IsNullOrEmpty(s)) list.Add(s);
        return string.Join(sep, list);
    }

    // kode IC untuk pencarian di boardview: bagian sesudah ':' atau sub entitas, harus huruf diikuti angka tanpa spasi
    internal static string TestPointOf(string jalur, PetaBoot.Entitas? e)
    {
        // Examples: "SUB:U2" gives "U2"; a key without ':' uses the entity subtitle before " · ";
        // "MEM:DRAM" has no digit and "OVP:Q 1" has a space, so both give an empty code.
        if (string.IsNullOrEmpty(jalur)) return "";
        int i = jalur.IndexOf(':');
        string x = i >= 0 ? jalur.Substring(i + 1) : e == null ? "" : Sub(e.Sub);
        x = (x ?? "").Trim();
        bool angka = false;
        foreach (char ch in x)
        {
            if (char.IsWhiteSpace(ch)) return "";
            if (char.IsDigit(ch)) angka = true;
        }
        return angka && x.Length > 0 && char.IsLetter(x[0]) ? x : "";
    }

    // bagian sebelum " · "
    private static string Sub(string? s)
    {
        // Text before the first " · ", or the whole string when there is none.
        if (string.IsNullOrEmpty(s)) return "";
        int p = s.IndexOf(" · ", StringComparison.Ordinal);
        return p < 0 ? s : s[..p];
    }

    private static string Batas(string? s, int n)
    {
        // Hard cut to n characters with no ellipsis.
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= n ? s : s[..n];
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in SVG coordinates under any system locale.
    /// </summary>
    private static string Isi(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Kode(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // & is replaced first so the entities added afterwards are not escaped again; single
        // quotes are left alone because every attribute here uses double quotes.
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    /// <summary>
    /// Picks the English or Indonesian text from the current Bahasa setting at the time of the
    /// call.
    /// </summary>
    private static string T(string id, string en) => Bahasa.Inggris ? en : id;

    /// <summary>
    /// Writes #RRGGBB; the alpha channel is dropped.
    /// </summary>
    private static string Hex(Microsoft.Maui.Graphics.Color w) =>
        string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", ToByte(w.Red), ToByte(w.Green), ToByte(w.Blue));

    private static string Style()
    {
        // BidangTerang switches the background to PlotBg, the band colour, and the four wire
        // colours to their darker variants.
        bool r = Theme.BidangTerang;
        return ":root{--bg:" + Hex(PageBackground()) +
               ";--band:" + Hex(r ? Theme.Current.ControlQuiet : Theme.Current.Surface) +
               ";--panel:" + Hex(Theme.Current.Surface) + ";--chip:" + Hex(Theme.Current.Control) +
               ";--chipS:" + Hex(Theme.Current.TextGhost) + ";--line:" + Hex(Theme.Current.SurfaceStroke) +
               ";--ink:" + Hex(Theme.Current.TextPrimary) + ";--pin:" + Hex(Theme.Current.TextSecondary) +
               ";--sub:" + Hex(Theme.Current.TextDim) + ";--dim:" + Hex(Theme.Current.TextGhost) +
               ";--acc:" + Hex(Theme.Current.Accent) + ";--warn:" + Hex(Theme.Current.WarnAccent) +
               ";--warnBg:" + Hex(Theme.Current.WarnBg) +
               ";--sus:" + Hex(Theme.Diagram.SuspectStroke) + ";--imbas:" + Hex(Theme.Diagram.ImbasStroke) +
               ";--bukti:" + Hex(Theme.Diagram.ProvenStroke) +
               ";--cv:" + (r ? "#C0392B" : "#E5534B") + ";--ck:" + (r ? "#7E3FB0" : "#B07CD8") +
               ";--cd:" + (r ? "#1F63B0" : "#4C9BE8") + ";--cc:" + (r ? "#9A7400" : "#D9B44A") + ";}";
    }

    /// <summary>
    /// The same choice as the --bg variable, exposed so the host can match the page background.
    /// </summary>
    public static Microsoft.Maui.Graphics.Color PageBackground() =>
        Theme.BidangTerang ? Theme.Current.PlotBg : Theme.Current.PageBg;

    internal static int ToByte(float aa)
    {
        // Scales a 0..1 channel to 0..255; 0.5 × 255 = 127.5 rounds to even as 128, and
        // out-of-range values are clamped.
        return System.Math.Clamp((int)System.Math.Round(aa * 255f), 0, 255);
    }

    /// <summary>
    /// Vertical extent of one entity body in map y units, from 32 px above its first wire to 14 px
    /// (or 26 px with input text) below its last.
    /// </summary>
    private sealed class BodySpan
    {
        public int Top;
        public int Bottom;
    }
}
