using System;
using Valrorio.App.Services;
using System.Text.Json;
using System.Threading.Tasks;

namespace Valrorio.App.Konten
{
    /// <summary>
    /// Kunci device: pasangan Ed25519 dan X25519, masing-masing 32 byte.
    /// </summary>
    public sealed class KunciDevice : IDisposable
    {
        private byte[] edPriv;
        /// <summary>Ed25519 privat (32 byte).</summary>
        public byte[] EdPriv { get { return edPriv; } set { edPriv = value; } }
        /// <summary>Ed25519 publik (32 byte).</summary>
        private byte[] edPub;
        public byte[] EdPub { get { return edPub; } set { edPub = value; } }
        /// <summary>X25519 privat (32 byte).</summary>
        private byte[] xPriv;
        public byte[] XPriv { get { return xPriv; } set { xPriv = value; } }
        private byte[] xPub;
        public byte[] XPub { get { return xPub; } set { xPub = value; } }
        /// <summary>
        /// Complete only when all four parts exist and each is exactly 32 bytes.
        /// </summary>
        public bool Lengkap
        {
            get { return Ada(EdPriv) && Ada(EdPub) && Ada(XPriv) && Ada(XPub); }
        }
        private static bool Ada(byte[] c) { return c != null && c.Length == 32; }

        /// <summary>Nolkan seluruh bahan kunci.</summary>
        public void Hapus()
        {
            // The buffers are zeroed before the references are dropped, so key bytes do not stay
            // in memory until garbage collection.
            Kosongkan(EdPriv); Kosongkan(EdPub);
            Kosongkan(XPriv); Kosongkan(XPub);
            EdPriv = null; EdPub = null; XPriv = null; XPub = null;
        }

        public void Dispose() { Hapus(); }

        private static void Kosongkan(byte[] c)
        {
            if (c != null) Array.Clear(c, 0, c.Length);
        }
    }

    /// <summary>
    /// Simpanan kunci device di brankas rahasia: satu blob base64 berisi
    /// EdPriv, EdPub, XPriv, XPub berturut-turut (4 × 32 byte).
    /// </summary>
    public sealed class SimpananKunciDevice
    {
        private const string Kunci = "valrorio.konten.device";
        private readonly ISecretStore store;

        public SimpananKunciDevice(ISecretStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            this.store = store;
        }

        /// <summary>Baca kunci tersimpan; null kalau tak ada/rusak.</summary>
        public async Task<KunciDevice> MuatAsync()
        {
            string dasar64;
            // A storage failure is treated as "no key", so PastikanAsync then creates a new device
            // identity.
            try { dasar64 = await store.GetAsync(Kunci).ConfigureAwait(false); }
            catch (Exception) { return null; }  // kesalahan penyimpanan = ANGGAP tak ada (aman: dibuat ulang)
            return Parse(dasar64);
        }

        private static KunciDevice Parse(string dasar64)
        {
            if (string.IsNullOrEmpty(dasar64)) return null;   // nonfungsional = tiada
            try
            {
                var raw = Convert.FromBase64String(dasar64);
                // The blob must hold exactly four 32-byte parts in the order EdPriv, EdPub, XPriv,
                // XPub.
                if (raw.Length != 4 * 32) return null;
                var k = new KunciDevice();
                k.EdPriv = Potong(raw, 0);
                k.EdPub  = Potong(raw, 1);
                k.XPriv  = Potong(raw, 2);
                k.XPub   = Potong(raw, 3);
                // Potong copies each part out, so the decoded buffer can be zeroed safely before
                // returning.
                Array.Clear(raw, 0, raw.Length);
                return k.Lengkap ? k : null;
            }
            catch (FormatException) { return null; }          // format salah = dibuat ulang (bukan crash)
        }

        /// <summary>Buat identitas baru (baru pertama kali ada device butuh).</summary>
        public async Task<KunciDevice> BuatAsync()
        {
            byte[] edPriv, edPub, xPriv, xPub;
            KontenKripto.BuatEd25519(out edPriv, out edPub);
            KontenKripto.BuatX25519(out xPriv, out xPub);
            var k = new KunciDevice();
            k.EdPriv = edPriv; k.EdPub = edPub; k.XPriv = xPriv; k.XPub = xPub;
            var raw = new byte[4 * 32];
            Buffer.BlockCopy(k.EdPriv, 0, raw, 0, 32);
            Buffer.BlockCopy(k.EdPub,  0, raw, 32, 32);
            Buffer.BlockCopy(k.XPriv,  0, raw, 64, 32);
            Buffer.BlockCopy(k.XPub,   0, raw, 96, 32);
            var rahasia = Convert.ToBase64String(raw);
            // The raw buffer is zeroed in finally, so it is wiped even if saving fails, and the
            // exception then propagates.
            try { await store.SetAsync(Kunci, rahasia).ConfigureAwait(false); }
            finally { Array.Clear(raw, 0, raw.Length); }
            return k;
        }

        /// <summary>Muat kunci tersimpan; buat baru kalau belum ada.</summary>
        public async Task<KunciDevice> PastikanAsync()
        {
            var k = await MuatAsync().ConfigureAwait(false);
            if (k != null) return k;
            // A missing or corrupt stored key is replaced by a new one, which changes the device's
            // identity.
            return await BuatAsync().ConfigureAwait(false);
        }

        /// <summary>Hapus kunci tersimpan; kesalahan penyimpanan diabaikan.</summary>
        public async Task LupakanAsync()
        {
            // Storage errors are ignored, so the call succeeds even if the stored key was not
            // removed.
            try { await store.RemoveAsync(Kunci).ConfigureAwait(false); }
            catch (Exception) { }
        }

        private static byte[] Potong(byte[] b, int indeks)
        {
            var o = new byte[32];
            Buffer.BlockCopy(b, indeks * 32, o, 0, 32);
            return o;
        }

        /// <summary>Bakukan unit id: tanpa spasi tepi dan tanda hubung, huruf kecil.</summary>
        public static string Baku(string unitId)
        {
            // Trimming, removing dashes and lowercasing make a dashed GUID-style id match the
            // 32-character lowercase hex UnitId.
            return (unitId ?? "").Trim().Replace("-", "").ToLowerInvariant();
        }
    }
}
