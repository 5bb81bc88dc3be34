/*
 * Loads per-family block layouts from a JSON file located through CsvRingkas.CariBerkas and keeps
 * them in static state. Untuk and JsonMentah call Muat first, and Muat parses the file only once
 * until Lupakan clears the cache. Simpan first writes any base64 images in the edited family to a
 * folder next to the path from JalurTulis. It then merges that family's object into the existing
 * file and writes the result through a temporary file. Finally it calls Lupakan so that the next
 * read reloads the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Letak satu teks dalam tata blok: sudut kiri‑atas, lebar/tinggi,
    /// ukuran huruf, isi dan warna.
    /// </summary>
    public sealed class LetakTeks
    {
        /// <summary>
        /// Read from "x", "y", "w" and "h"; a missing or unreadable value becomes 0.
        /// </summary>
        public double X, Y, W, H;
        public double Ukuran;
        /// <summary>
        /// BacaTeks keeps an entry only when Isi is non-empty, so a stored LetakTeks always has
        /// text.
        /// </summary>
        public string Isi = "", Warna = "";
    }

    /// <summary>
    /// Letak objek gambar dalam tata blok: sudut kiri‑atas, lebar/tinggi,
    /// alas dan alpha.
    /// </summary>
    public sealed class LetakGambar
    {
        public double X, Y, W, H;
        /// <summary>
        /// Taken from "alas", either as a JSON boolean or as text that is exactly "true".
        /// </summary>
        public bool Alas;
        /// <summary>
        /// Read from "alpha"; it becomes 0 when the key is absent.
        /// </summary>
        public double Alpha;
        /// <summary>nama berkas gambarnya</summary>
        public string Berkas = "";
    }

    /// <summary>Tata satu keluarga — ukuran kanvas acuan dan letak wadah</summary>
    public sealed class TataKeluarga
    {
        public double KanvasW, KanvasH;   // 0 = tiada acuan
        /// <summary>
        /// Read from "bawaan" with the same boolean rule as Alas.
        /// </summary>
        public bool Bawaan;
        /// <summary>
        /// True only when every collection is empty and neither canvas dimension is positive;
        /// Bawaan is not considered.
        /// </summary>
        public bool Kosong
        {
            get
            {
                return Rumah.Count == 0 && Peran.Count == 0 && Panel.Count == 0
                    && Jalur.Count == 0 && Teks.Count == 0 && Gambar.Count == 0
                    && KanvasW <= 0 && KanvasH <= 0;
            }
        }
        /// <summary>
        /// These keys use ordinal comparison and keep their case, while family names are lowercased
        /// when they are loaded.
        /// </summary>
        public Dictionary<string, LetakKotak> Rumah = new Dictionary<string, LetakKotak>(StringComparer.Ordinal);
        public Dictionary<string, LetakKotak> Peran = new Dictionary<string, LetakKotak>(StringComparer.Ordinal);
        public Dictionary<string, LetakKotak> Panel = new Dictionary<string, LetakKotak>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only routes that ended up with at least two valid points.
        /// </summary>
        public List<RuasJalur> Jalur = new List<RuasJalur>();
        public Dictionary<string, LetakTeks> Teks = new Dictionary<string, LetakTeks>(StringComparer.Ordinal);
        /// <summary>Objek gambar per keluarga.</summary>
        public Dictionary<string, LetakGambar> Gambar = new Dictionary<string, LetakGambar>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Tata blok keluarga alat (tata-blok.json).
    ///
    /// Unsur (semua opsional — tanpa berkas atau tanpa kunci = tata kosong):
    ///   {
    ///     "versi": 1,
    ///     "keluarga": {
    ///       "ecg": {
    ///         "kanvas": { "w": 720, "h": 470 },
    ///         "peran": { "d0": { "x":0,"y":0,"w":18,"h":12,"label":"TS" }, ... },
    ///         "rumah": { "peralatan": { "x":150,"y":92,"w":400,"h":160,"label":"bungkus…" } },
    ///         "panel": { "?": { "x":150,"y":92,"w":400,"h":160 } },
    ///         "jalur": [ { "id":"ruas1","label":"vmet","jenis":"gelombang",
    ///                      "titik":[[120,72],[260,72],[300,40],[360,40]] } ]
    ///       }
    ///     }
    ///   }
    /// </summary>
    public static class TataBlok
    {
        /// <summary>Nama berkas tata blok</summary>
        public const string NamaBerkas = "tata-blok.json";

        /// <summary>
        /// This is set before any reading, so a failed load is not retried until Lupakan resets it.
        /// </summary>
        static bool sudahDimuat;
        /// <summary>
        /// Null until the first Muat; keys are lowercased family names, and "*" serves as the
        /// fallback entry.
        /// </summary>
        static Dictionary<string, TataKeluarga> tataPerKeluarga;

        /// <summary>
        /// Looks up the lowercased name, so "ECG" finds "ecg". An empty or unknown name falls back
        /// to "*", and without that a new empty TataKeluarga is returned that is not cached.
        /// </summary>
        public static TataKeluarga Untuk(string keluarga)
        {
            Muat();
            string key=(keluarga??"").ToLowerInvariant();
            TataKeluarga t;
            if(key.Length>0&&tataPerKeluarga.TryGetValue(key,out t))return t;
            if(tataPerKeluarga.TryGetValue("*",out t))return t;
            return new TataKeluarga();
        }

        /// <summary>
        /// Re-reads and re-parses SumberBerkas from disk instead of using the cache, so edits made
        /// on disk after loading appear here but not in Untuk. It returns the family's JSON text,
        /// the "*" entry, or the literal "null" on any failure or miss.
        /// </summary>
        public static string JsonMentah(string keluarga)
        {
            Muat();
            if(SumberBerkas.Length==0)return"null";
            string key=(keluarga??"").ToLowerInvariant();
            try
            {
                JsonNode n=JsonNode.Parse(File.ReadAllText(SumberBerkas,new UTF8Encoding(false)));
                JsonObject keu=n==null?null:n["keluarga"] as JsonObject;
                if(keu==null)return"null";
                JsonNode v;
                if(key.Length>0&&keu.TryGetPropertyValue(key,out v)&&v!=null)return v.ToJsonString();
                if(keu.TryGetPropertyValue("*",out v)&&v!=null)return v.ToJsonString();
            }
            catch(Exception){}
            return"null";
        }

        /// <summary>supaya dimuat ulang pada pemakaian berikutnya</summary>
        public static void Lupakan()
        {
            sudahDimuat=false;
            tataPerKeluarga=null;
        }

        /// <summary>
        /// Each load clears SumberBerkas and Masalah. When no file is found or the lookup throws,
        /// the layout is empty and Masalah stays "". A read or parse error fills Masalah instead.
        /// </summary>
        static void Muat()
        {
            if(sudahDimuat)return;
            sudahDimuat=true;
            tataPerKeluarga=new Dictionary<string,TataKeluarga>(StringComparer.Ordinal);
            SumberBerkas="";
            Masalah="";
            string f;
            try{f=CsvRingkas.CariBerkas(NamaBerkas);}
            catch(Exception)
            {
                return;
            }
            if(string.IsNullOrEmpty(f))return;
            string b;
            JsonNode kar;
            JsonObject keu;
            try{b=File.ReadAllText(f,new UTF8Encoding(false));}
            catch(Exception ex)
            {
                Masalah=ex.GetType().Name+": "+ex.Message;
                return;
            }
            // This is set after a successful read but before parsing, so a file with broken JSON
            // is still reported as the source while Masalah holds the parse error.
            SumberBerkas=f;
            try{kar=JsonNode.Parse(b);}
            catch(Exception ex)
            {
                Masalah="The JSON could not be read — "+ex.Message;
                return;
            }
            // A missing or non-object "keluarga" is not treated as a problem and simply yields no
            // layouts.
            keu=kar==null?null:kar["keluarga"] as JsonObject;
            if(keu==null)
            {
                return;
            }
            foreach(KeyValuePair<string,JsonNode> a in keu)
            {
                JsonObject o=a.Value as JsonObject;
                // Non-object entries are skipped. Because keys are lowercased, "ECG" and "ecg" map
                // to one entry and the later one wins.
                if(o!=null)tataPerKeluarga[(a.Key??"").ToLowerInvariant()]=BacaKeluarga(o);
            }
        }

        static TataKeluarga BacaKeluarga(JsonObject b)
        {
            TataKeluarga t=new TataKeluarga();
            BacaKotak(b["rumah"] as JsonObject,t.Rumah);
            BacaKotak(b["peran"] as JsonObject,t.Peran);
            BacaKotak(b["panel"] as JsonObject,t.Panel);
            JsonNode bw=b["bawaan"];
            if(bw!=null)
            {
                // A JSON boolean is used as is; otherwise the node text must equal "true", so
                // "True" or 1 gives false.
                try{t.Bawaan=bw.GetValue<bool>();}
                catch(Exception){t.Bawaan=bw.ToString()=="true";}
            }
            JsonObject kv=b["kanvas"] as JsonObject;
            if(kv!=null)
            {
                t.KanvasW=BacaAngka(kv["w"]);
                t.KanvasH=BacaAngka(kv["h"]);
            }
            BacaTeks(b["teks"] as JsonObject,t.Teks);
            BacaGambar(b["gambar"] as JsonObject,t.Gambar);
            JsonArray ja=b["jalur"] as JsonArray;
            if(ja!=null)
                for(int i=0;i<ja.Count;i++)
                {
                    JsonObject j=ja[i] as JsonObject;
                    if(j==null)continue;
                    RuasJalur r=new RuasJalur();
                    r.Id=BacaString(j["id"]);
                    r.Jenis=BacaString(j["jenis"]);
                    r.Label=BacaString(j["label"]);
                    // A route without "jenis" defaults to "tegangan".
                    if(r.Jenis.Length==0)r.Jenis="tegangan";
                    JsonArray to=j["titik"] as JsonArray;
                    if(to!=null)
                    {
                        for(int k=0;k<to.Count;k++)
                        {
                            JsonArray xy=to[k] as JsonArray;
                            // A point needs at least two elements; only the first two are read,
                            // and any extra elements are ignored.
                            if(xy==null||xy.Count<2)continue;
                            r.Titik.Add(new double[]{BacaAngka(xy[0]),BacaAngka(xy[1])});
                        }
                    }
                    // If fewer than two points survive, the whole route is dropped.
                    if(r.Titik.Count>=2)t.Jalur.Add(r);
                }
            return t;
        }

        /// <summary>
        /// Entries with an empty key, a non-object value or an empty "isi" are dropped.
        /// </summary>
        static void BacaTeks(JsonObject b,Dictionary<string,LetakTeks> c)
        {
            if(b==null)return;
            foreach(KeyValuePair<string,JsonNode> a in b)
            {
                JsonObject v=a.Value as JsonObject;
                if(v==null||string.IsNullOrEmpty(a.Key))continue;
                LetakTeks l=new LetakTeks();
                l.X=BacaAngka(v["x"]);l.Y=BacaAngka(v["y"]);l.W=BacaAngka(v["w"]);l.H=BacaAngka(v["h"]);
                l.Isi=BacaString(v["isi"]);l.Ukuran=BacaAngka(v["ukuran"]);l.Warna=BacaString(v["warna"]);
                if(l.Isi.Length!=0)c[a.Key]=l;
            }
        }

        static void BacaGambar(JsonObject b,Dictionary<string,LetakGambar> c)
        {
            if(b==null)return;
            foreach(KeyValuePair<string,JsonNode> a in b)
            {
                JsonObject v=a.Value as JsonObject;
                if(v==null||string.IsNullOrEmpty(a.Key))continue;
                LetakGambar g=new LetakGambar();
                g.X=BacaAngka(v["x"]);g.Y=BacaAngka(v["y"]);g.W=BacaAngka(v["w"]);g.H=BacaAngka(v["h"]);
                g.Berkas=BacaString(v["berkas"]);g.Alpha=BacaAngka(v["alpha"]);
                JsonNode al=v["alas"];
                if(al!=null)
                {
                    try{g.Alas=al.GetValue<bool>();}
                    catch(Exception){g.Alas=al.ToString()=="true";}
                }
                // An image is kept only when "berkas" is non-empty and passes IsSafeFileName,
                // which rejects any slash, backslash or space.
                if(g.Berkas.Length!=0&&IsSafeFileName(g.Berkas))c[a.Key]=g;
            }
        }

        /// <summary>nama berkas aman: hanya huruf, angka, titik, tanda hubung dan garis bawah</summary>
        internal static bool IsSafeFileName(string n)
        {
            // Names longer than 120 characters and the names "." and ".." are rejected. After
            // that, each character must be an ASCII letter, a digit, a dot, a hyphen or an
            // underscore.
            if(string.IsNullOrEmpty(n)||n.Length>120)return false;
            if(n=="."||n=="..")return false;
            for(int i=0;i<n.Length;i++)
            {
                char c=n[i];
                if(!((c>='a'&&c<='z')||(c>='A'&&c<='Z')||(c>='0'&&c<='9')
                    ||c=='.'||c=='-'||c=='_'))return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike text and image entries, a box is kept even when all its fields are missing; it
        /// then has zero size and an empty label.
        /// </summary>
        static void BacaKotak(JsonObject b,Dictionary<string,LetakKotak> c)
        {
            if(b==null)return;
            foreach(KeyValuePair<string,JsonNode> k in b)
            {
                JsonObject o=k.Value as JsonObject;
                if(o==null||string.IsNullOrEmpty(k.Key))continue;
                LetakKotak l=new LetakKotak();
                l.X=BacaAngka(o["x"]);
                l.Y=BacaAngka(o["y"]);
                // The JSON keys "w" and "h" map to Width and Height.
                l.Width=BacaAngka(o["w"]);
                l.Height=BacaAngka(o["h"]);
                l.Label=BacaString(o["label"]);
                JsonNode br=o["baru"];
                if(br!=null)
                {
                    try{l.Baru=br.GetValue<bool>();}
                    catch(Exception){l.Baru=br.ToString()=="true";}
                }
                c[k.Key]=l;
            }
        }

        /// <summary>
        /// A non-string value returns its JSON text, so the number 5 becomes "5".
        /// </summary>
        static string BacaString(JsonNode n)
        {
            if(n==null)return"";
            try{return n.GetValue<string>()??"";}
            catch(Exception){return n.ToString();}
        }

        /// <summary>
        /// A string such as "12.5" is parsed with the invariant culture, giving 12.5; unparsable
        /// text gives 0.
        /// </summary>
        static double BacaAngka(JsonNode n)
        {
            if(n==null)return 0;
            try{return n.GetValue<double>();}
            catch(Exception)
            {
                double v;
                return double.TryParse(n.ToString(),NumberStyles.Any,CultureInfo.InvariantCulture,out v)?v:0;
            }
        }

        /// <summary>
        /// Menyimpan tata blok suatu keluarga ke berkas di Dokumen.
        /// Hanya blok keluarga ini yang diganti; keluarga lain tetap.
        /// Gambar yang dikirim sebagai data URI ditulis ke folder gambar di sampingnya.
        /// Kembali false + "masalah" bila gagal.
        /// </summary>
        public static bool Simpan(string keluarga,string jsonKeluarga,out string jalurTersimpan,out string masalah)
        {
            // Both outputs are set to "" up front so that every early return leaves them defined.
            jalurTersimpan="";
            masalah="";
            string key=(keluarga??"").ToLowerInvariant();
            // An empty family name is saved under "*", the same fallback key that Untuk and
            // JsonMentah read.
            if(key.Length==0)key="*";
            JsonNode n;
            try{n=JsonNode.Parse(jsonKeluarga??"");}
            catch(Exception ex)
            {
                masalah="The editor content is not readable JSON — "+ex.Message;
                return false;
            }
            // The JSON literal null parses to a null node and is refused here.
            if(n==null)
            {
                masalah="The editor sent nothing.";
                return false;
            }
            // This runs before the write path is checked and rewrites n in place, replacing "data"
            // with "berkas". If n is not an object, it gets null and returns "".
            string gm=SimpanGambar(n as JsonObject);
            if(gm.Length>0)
            {
                masalah=gm;
                return false;
            }
            string f=JalurTulis();
            if(f.Length==0)
            {
                masalah="The Documents folder cannot be used.";
                return false;
            }
            JsonObject kr=null;
            try
            {
                // IO and access errors abort the save so an existing file that cannot be read is
                // not overwritten. A parse failure or a non-object root falls to the next catch
                // and is replaced, which drops the other families in it.
                if(File.Exists(f))kr=JsonNode.Parse(File.ReadAllText(f,new UTF8Encoding(false)))as JsonObject;
            }
            catch(Exception ex) when (ex is IOException||ex is UnauthorizedAccessException)
            {
                masalah=ex.GetType().Name+": "+ex.Message;
                return false;
            }
            catch(Exception)
            {
                kr=null;   // berkas rusak: diganti
            }
            if(kr==null)kr=new JsonObject();
            // The version is written as 1 on every save.
            kr["versi"]=1;
            JsonObject keu=kr["keluarga"] as JsonObject;
            if(keu==null)kr["keluarga"]=keu=new JsonObject();
            // Only this family's key is replaced; the other families stay as they were.
            keu[key]=n;
            try
            {
                string dir=Path.GetDirectoryName(f);
                if(!string.IsNullOrEmpty(dir))Directory.CreateDirectory(dir);
                var op=new System.Text.Json.JsonSerializerOptions{WriteIndented=true};
                // The content is written to a ".baru" sibling and then moved over the target with
                // overwrite, so the target is replaced as a whole rather than left half-written.
                string t=f+".baru";
                File.WriteAllText(t,kr.ToJsonString(op),new System.Text.UTF8Encoding(false));
                File.Move(t,f,true);
            }
            catch(Exception ex)
            {
                masalah=ex.GetType().Name+": "+ex.Message;
                return false;
            }
            jalurTersimpan=f;
            // Clears the cache so the next Untuk or Muat reads the file again.
            Lupakan();
            return true;
        }

        /// <summary>
        /// Folder gambar Editor — di samping tata-blok.json.
        /// </summary>
        public static string FolderGambar()
        {
            // The folder is "blok-gambar" beside the write path, or "" when there is no write
            // path.
            string f=JalurTulis();
            if(f.Length==0)return"";
            string dir=Path.GetDirectoryName(f);
            if(string.IsNullOrEmpty(dir))return"";
            return Path.Combine(dir,"blok-gambar");
        }

        /// <summary>
        /// Menulis gambar yang dikirim sebagai data URI base64 ke folder gambar
        /// dan mengganti "data" dengan "berkas". Kembali pesan masalah, atau "" bila berhasil.
        /// </summary>
        static string SimpanGambar(JsonObject b)
        {
            JsonObject geb=b==null?null:b["gambar"] as JsonObject;
            if(geb==null)return"";
            // daftar nama disalin dulu, karena objeknya diubah di dalam putaran
            List<string> nama=new List<string>();
            foreach(KeyValuePair<string,JsonNode> k in geb)nama.Add(k.Key);
            for(int i=0;i<nama.Count;i++)
            {
                JsonObject o=geb[nama[i]] as JsonObject;
                if(o==null)continue;
                string d=BacaString(o["data"]);
                // An empty "data" value is removed and the entry is otherwise left unchanged.
                if(d.Length==0)
                {
                    o.Remove("data");
                    continue;
                }
                int c=d.IndexOf(',');
                // The value needs a comma and the text "base64" anywhere in it. For
                // "data:image/png;base64,AAAA", everything after the first comma is decoded.
                if(c<0||d.IndexOf("base64",StringComparison.OrdinalIgnoreCase)<0)
                    return"Image \""+nama[i]+"\" was not sent as a base64 data URI.";

                byte[] by;
                try{by=Convert.FromBase64String(d.Substring(c+1));}
                catch(Exception ex)
                {
                    return"Image \""+nama[i]+"\" could not be read — "+ex.Message;
                }
                if(by.Length==0)return"Image \""+nama[i]+"\" is empty.";

                string folder=FolderGambar();
                if(folder.Length==0)return"The Documents folder cannot be used.";
                // The file name is "g", then the local time to the second, then "-", the 1-based
                // entry index and ".png". The index keeps names apart within one save, and the
                // extension is always .png.
                string berkas="g"+DateTime.Now.ToString("yyyyMMddHHmmss")
                    +"-"+(i+1).ToString(CultureInfo.InvariantCulture)+".png";
                try
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder,berkas),by);
                }
                catch(Exception ex)
                {
                    return"The image could not be written — "
                        +ex.GetType().Name+": "+ex.Message;
                }
                // On the first error this method returns at once, and images already written for
                // earlier entries stay on disk with their entries already rewritten.
                o.Remove("data");
                o["berkas"]=berkas;
            }
            return"";
        }

        /// <summary>Jalur tulis tata-blok.json: Dokumen/Valrorio, atau folder data aplikasi.</summary>
        public static string JalurTulis()
        {
            try
            {
                // The Documents/Valrorio folder is tried first, then
                // AppDataDirectory/profil-referensi; when neither is available the result is "".
                string mis=Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if(!string.IsNullOrEmpty(mis))
                    return Path.Combine(mis,"Valrorio",NamaBerkas);
            }
            catch(Exception){}
            try
            {
                string kerja=FileSystem.AppDataDirectory;
                if(!string.IsNullOrEmpty(kerja))
                    return Path.Combine(kerja,"profil-referensi",NamaBerkas);
            }
            catch(Exception){}
            return"";
        }
        /// <summary>Jalur berkas tata-blok yang terakhir dimuat; "" bila tiada.</summary>
        public static string SumberBerkas="";
        /// <summary>Pesan bila berkas tata-blok ada tetapi tak bisa dibaca.</summary>
        public static string Masalah="";
    }
}
