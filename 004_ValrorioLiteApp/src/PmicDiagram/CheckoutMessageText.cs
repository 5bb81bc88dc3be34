/*
 * Turns the outcome of a checkout attempt, or of a reseller-code check, into one translated
 * sentence for the user, and also decides whether a fresh ticket must be requested.
 * AccountStatusMessage first handles a missing result, an expired sign-in and rate limiting. It
 * then routes by the stage that failed (Tahap), passing the two checkout stages to private helpers
 * that match on the error code. NeedsTicketRefresh reads the same result type on its own, and
 * ResellerCodeMessage handles a separate reply type. Nothing is stored between calls, so they can
 * be made in any order.
 */
using System;
using Valrorio.Lite.App;

namespace PmicDiagram {
    internal static class CheckoutMessageText {
        public static string AccountStatusMessage(Valrorio.App.Akun.HasilCheckout result) {
            // A null result is treated as a lost connection to the server.
            if (result == null) {
                return Bahasa.Translate("Tidak ada sambungan ke server.");
            }
            // A null Kode becomes an empty string, so the comparisons and the {0} placeholders
            // below never receive null.
            string code = result.Kode ?? "";
            if (code == "perlu_masuk") {
                return Bahasa.Translate("Sesi akun sudah tidak berlaku. Tutup aplikasi, buka lagi, lalu masuk dengan akun Anda.");
            }
            // Rate limiting is recognised either by its code or by HTTP status 429. It is checked
            // before the stage switch, so it wins at every stage.
            if (code == "rate_limited" || result.Status == 429) {
                return Bahasa.Translate("Terlalu sering. Tunggu beberapa menit, lalu coba lagi.");
            }
            // Each case returns its own message. Only the "sesi" stage without a network failure
            // breaks out to the generic account-check sentence at the end.
            switch (result.Tahap) {
                case "sesi":
                    if (result.Jaringan) {
                        return Bahasa.Translate("Tidak ada sambungan ke layanan akun. Periksa koneksi internet.");
                    }
                    break;
                case "tiket":
                    if (result.Jaringan) {
                        return Bahasa.Translate("Tidak ada sambungan ke layanan pendaftaran. Periksa koneksi internet.");
                    }
                    if (code == "lisensi-kode") {
                        return Bahasa.Translate("Lisensi akun ini berasal dari kode lisensi. Perpanjangannya lewat seller GSM PAY atau admin, belum bisa dari layar ini.");
                    }
                    if (code == "belum_aktivasi") {
                        return Bahasa.Translate("Layanan konten belum siap. Tutup aplikasi lalu buka lagi.");
                    }
                    // Any other ticket-stage code is shown inside the message: Kode "x" gives
                    // "(x)", and an empty code gives "()".
                    return string.Format(Bahasa.Translate("Bukti akun tidak bisa diambil ({0}). Coba lagi nanti."), code);
                case "tiket-checkout":
                    return TicketCheckoutMessage(result, code);
                case "buka":
                    return OpenCheckoutMessage(result, code);
                // An unrecognised stage lands here, and so does a null Tahap, because a null
                // string matches no case label.
                default:
                    return string.Format(Bahasa.Translate("Pembayaran tidak bisa dibuka ({0}). Hubungi admin."), code);
            }
            // Reached only from the "sesi" stage when Jaringan is false.
            return string.Format(Bahasa.Translate("Akun tidak bisa diperiksa ({0}). Coba lagi nanti."), code);
        }

        /// <summary>Tahap tiket-checkout.</summary>
        private static string TicketCheckoutMessage(Valrorio.App.Akun.HasilCheckout result, string code) {
            // A network failure takes priority over whatever code came back.
            if (result.Jaringan) {
                return Bahasa.Translate("Tidak ada sambungan ke server.");
            }
            // These three codes mean the server rejected this machine's signature, nonce or
            // access, so the user is told to restart rather than retry.
            if (code == "denied" || code == "bad_sig" || code == "bad_nonce") {
                return Bahasa.Translate("Server menolak komputer ini. Tutup aplikasi lalu buka lagi; kalau tetap ditolak, hubungi admin.");
            }
            if (code == "belum_registrasi" || code == "belum_aktivasi") {
                return Bahasa.Translate("Pendaftaran akun untuk unit ini belum selesai. Tutup aplikasi, buka lagi, lalu masuk dengan akun Anda.");
            }
            if (code == "license_id_unavailable") {
                return Bahasa.Translate("Nomor lisensi belum tersedia. Coba lagi nanti.");
            }
            if (code == "legacy_checkout_requires_seller") {
                return Bahasa.Translate("Lisensi akun ini berasal dari kode lisensi. Perpanjangannya lewat seller GSM PAY atau admin, belum bisa dari layar ini.");
            }
            if (code == "license_account_mismatch") {
                return Bahasa.Translate("Lisensi komputer ini milik akun lain. Masuk dengan akun yang benar, atau hubungi admin.");
            }
            if (code == "ticket_key_unavailable" || code == "checkout_unavailable") {
                return Bahasa.Translate("Pembayaran di aplikasi belum dibuka. Coba lagi nanti.");
            }
            if (code == "bad_ticket") {
                return Bahasa.Translate("Bukti akun ditolak server. Tekan COBA LAGI; kalau tetap ditolak, tutup aplikasi lalu masuk lagi.");
            }
            if (code == "bad_reply" || code == "tiket_checkout_tidak_sah") {
                return Bahasa.Translate("Jawaban server tidak bisa dipakai. Jangan lanjut; laporkan ke admin.");
            }
            // Order matters here. Exact codes such as ticket_key_unavailable are matched above, so
            // only the remaining codes that start with "ticket" get this retry message.
            if (code.StartsWith("ticket", StringComparison.Ordinal)) {
                return Bahasa.Translate("Bukti akun ditolak server. Tekan COBA LAGI; kalau tetap ditolak, tutup aplikasi lalu masuk lagi.");
            }
            return string.Format(Bahasa.Translate("Server menolak permintaan ({0}). Hubungi admin."), code);
        }

        /// <summary>Tahap buka (checkout utama).</summary>
        private static string OpenCheckoutMessage(Valrorio.App.Akun.HasilCheckout result, string code) {
            // A network failure is reported before any code is examined.
            if (result.Jaringan) {
                return Bahasa.Translate("Tidak ada sambungan ke halaman pembayaran. Periksa koneksi internet.");
            }
            // Reseller and ticket codes are matched exactly. Any code not listed falls through to
            // the status check below.
            switch (code) {
                case "reseller_required":
                case "reseller_link_required":
                    return Bahasa.Translate("Pembayaran pertama memerlukan kode reseller. Tekan TUTUP, ketik kode reseller di layar Lisensi, lalu tekan PERPANJANG lagi.");
                case "reseller_link_unavailable":
                    return Bahasa.Translate("Kode reseller ini tidak aktif. Hubungi reseller Anda.");
                case "reseller_binding_conflict":
                    return Bahasa.Translate("Akun ini sudah terhubung ke reseller lain. Hubungi admin untuk memeriksanya.");
                case "reseller_inactive_contact_admin":
                    return Bahasa.Translate("Reseller akun ini sedang nonaktif. Hubungi admin sebelum membayar.");
                case "checkout_ticket_invalid":
                case "ticket_used_or_binding_conflict":
                    return Bahasa.Translate("Bukti pembayaran sudah tidak berlaku. Tekan COBA LAGI.");
                case "checkout_processing_contact_support":
                    return Bahasa.Translate("Permintaan pembayaran sedang diperiksa. Jangan membayar tagihan baru; hubungi admin.");
            }
            // A 404 status with an unlisted code is read as checkout not yet being open, the same
            // as the explicit closed code.
            if (result.Status == 404 || code == "checkout_temporarily_closed") {
                return Bahasa.Translate("Pembayaran di aplikasi belum dibuka. Coba lagi nanti.");
            }
            // When the code is empty, the numeric status is shown instead: Status 500 with no code
            // gives "(500)".
            return string.Format(Bahasa.Translate("Halaman pembayaran menolak permintaan ({0}). Hubungi admin."), code.Length > 0 ? code : result.Status.ToString());
        }

        /// <summary>Apakah bukti (ticket) perlu diminta ulang setelah hasil ini.</summary>
        public static bool NeedsTicketRefresh(Valrorio.App.Akun.HasilCheckout result) {
            // A null result or a network failure always requests a new ticket.
            if (result == null || result.Jaringan) {
                return true;
            }
            string code = result.Kode ?? "";
            switch (code) {
                case "bad_nonce":
                case "bad_ticket":
                case "checkout_ticket_invalid":
                case "ticket_used_or_binding_conflict":
                    return true;
                // This code is excluded explicitly because the "ticket" prefix rule below would
                // otherwise return true for it.
                case "ticket_key_unavailable":
                    return false;
            }
            // Any other code starting with "ticket" returns true. Everything else returns false,
            // including an empty code, "denied" and "bad_sig".
            return (result.Kode ?? "").StartsWith("ticket", StringComparison.Ordinal);
        }

        /// <summary>Kalimat untuk layar cek kode reseller.</summary>
        public static string ResellerCodeMessage(Valrorio.App.Konten.BalasCheckout reply) {
            // A null reply is handled like a network failure.
            if (reply == null || reply.Jaringan) {
                return Bahasa.Translate("Tidak ada sambungan ke halaman pembayaran. Periksa koneksi internet.");
            }
            // The closed error is checked before the status, so a 404 carrying that error shows
            // the not-yet-open sentence rather than the unknown-code one.
            if (reply.Error == "checkout_temporarily_closed") {
                return Bahasa.Translate("Pembayaran di aplikasi belum dibuka. Coba lagi nanti.");
            }
            if (reply.Status == 404) {
                return Bahasa.Translate("Kode reseller tidak dikenal atau tidak aktif. Periksa ketikannya, atau hubungi reseller Anda.");
            }
            if (reply.Status == 429) {
                return Bahasa.Translate("Terlalu sering. Tunggu beberapa menit, lalu coba lagi.");
            }
            // The error text is shown when it is non-empty; otherwise the numeric status is shown,
            // for example "(500)".
            return string.Format(Bahasa.Translate("Kode reseller tidak bisa diperiksa ({0}). Coba lagi nanti."), string.IsNullOrEmpty(reply.Error) ? reply.Status.ToString() : reply.Error);
        }
    }
}
