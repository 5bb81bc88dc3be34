using System;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Security;

namespace PmicDiagram
{
    internal static class SecurityGate
    {
        private static volatile bool _diblok;
        private static int _sedangPeriksa;
        private static Timer _tepi;
        private static string _sidikTerakhir = "";

        /// <summary>True bila pemeriksaan terakhir meminta penampil skema diblokir.</summary>
        public static bool SkemaDiblok => _diblok;

        /// <summary>Mulai pemeriksaan berkala: 3 detik setelah mulai, lalu tiap 5 menit.</summary>
        public static void StartTimer()
        {
            // The timer is kept in a static field so it stays referenced for as long as the checks
            // need to run.
            _tepi = new Timer(_ => RunScan(), null, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(5));
        }

        /// <summary>Jalankan pemeriksaan di latar belakang bila belum berjalan; hasilnya
        /// menentukan <see cref="SkemaDiblok"/>.</summary>
        public static void RunScan()
        {
            // Only one check runs at a time; a call that arrives while a check is in progress
            // returns immediately without queueing another.
            if (Interlocked.Exchange(ref _sedangPeriksa, 1) != 0) return;
            Task.Run(async () =>
            {
                try
                {
                    var h = await DeteksiAncaman.PeriksaAsync().ConfigureAwait(false);
                    // The flag follows the latest result, so a later clean result lifts the block
                    // again.
                    _diblok = h.Degrade;
                    if (h.Degrade || h.Laporkan)
                    {
                        // laporkan hanya bila sidiknya berubah
                        if (h.Sidik != _sidikTerakhir) { _sidikTerakhir = h.Sidik; Laporkan(h); }
                    }
                }
                catch { }
                finally { Interlocked.Exchange(ref _sedangPeriksa, 0); }
            });
        }

        private static void Laporkan(HasilDeteksi hasil)
        {
        }
    }
}
