/*
 * A switch with a label that commands a board's supply rail through ProbeService and sends every
 * user-facing message to the Lapor callback. User toggles and RUN requests go through Nyalakan and
 * ArahkanKeCatu, and KirimIni sends frames whose rail bit is the current Diminta. Each Detak call
 * sends a rate-limited heartbeat, resolves a pending unlock wait and calls Segarkan. Segarkan
 * reconciles the switch and label with the connection, the board's status flags and the measured
 * rail voltage, and it drops a request the board hasn't acknowledged after the grace window.
 * KabariSaklar changes the switch from code, and kabariJangan keeps OnToggled from treating that
 * change as user input.
 */
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Hal.Protocol;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Controls;

public sealed class SaklarRel : HorizontalStackLayout
{
    /// <summary>
    /// Measured rail millivolts at or above this set Hidup; MilliVoltRel has already doubled the
    /// raw reading, so a raw 250 becomes 500 and counts as on.
    /// </summary>
    const double AmbangRelMv = 500.0;

    /// <summary>
    /// Grace window after an ON or OFF command. Inside it, Segarkan doesn't treat a missing RailOn
    /// flag as a refusal and shows only NAK text.
    /// </summary>
    const double JedaSetelahMenyalakanMs = 1500.0;

    const double GerbangRusakMs = 2.0;

    const int LebarSaklarMasuk = 500;

    /// <summary>
    /// If Detak runs later than this after an unlock frame was sent, the follow-up ON is abandoned
    /// and a warning is reported instead.
    /// </summary>
    const double BatasTungguOnMs = 400.0;

    /// <summary>
    /// True from sending the unlock frame until the next Detak, which either sends the ON or
    /// abandons it.
    /// </summary>
    bool menunggu;

    /// <summary>
    /// Records whether the pending ON came from RUN, so the ON sent later by Detak uses the
    /// matching message.
    /// </summary>
    bool menindheAwalDitampilkan;

    const double JarakMinimumAntarDenyutHidupMs = 400.0;

    static readonly string LabelHidup = Bahasa.Translate("CATU MENYALA");

    static readonly string LabelMati = Bahasa.Translate("CATU MATI");

    readonly ProbeService probe;

    public Action<string> Lapor;

    DateTime mulaiTungguOn = DateTime.MinValue;

    readonly Switch saklar = new();
    readonly Label label = new();

    /// <summary>
    /// Time of the last heartbeat sent. MinValue makes the first connected Detak send one at once.
    /// </summary>
    DateTime detakHidupTerakhir = DateTime.MinValue;

    /// <summary>
    /// Start of the grace window. MinValue puts the window long in the past, so Segarkan can judge
    /// refusals right away.
    /// </summary>
    DateTime diizinkanSejakUtc = DateTime.MinValue;

    public SaklarRel(ProbeService probe, Action<string> lapor)
    {
        this.probe = probe;
        Lapor = lapor;

        Spacing = 2;

        HorizontalOptions = LayoutOptions.Start;

        VerticalOptions = LayoutOptions.Center;

        saklar.OnColor = Theme.Current.Danger;

        saklar.ThumbColor = Theme.Current.TextPrimary;

        saklar.VerticalOptions = LayoutOptions.Center;

        saklar.WidthRequest = 46;

        saklar.MinimumWidthRequest = 46;

        saklar.Toggled += OnToggled;

        Add(saklar);

        label.Text = LabelMati;

        label.FontSize = 11;

        label.FontAttributes = FontAttributes.Bold;

        label.VerticalOptions = LayoutOptions.Center;

        Add(label);
    }

    /// <summary>
    /// The rail request. KirimIni sends it as the second argument of SendOutputs.
    /// </summary>
    public bool Diminta { get; private set; }

    /// <summary>
    /// True when the status flags show VsetMismatch or HeartbeatLost, or when the last NAK text
    /// contains "kuncian" in any case. Without a probe it is false.
    /// </summary>
    bool SedangTerkunci
    {
        get
        {
            if (probe is null)
            {
                return false;
            }

            ProbeStatusFlags f = probe.LastStatus;

            if ((f & ProbeStatusFlags.VsetMismatch) != 0 ||
                (f & ProbeStatusFlags.HeartbeatLost) != 0)
            {
                return true;
            }

            string? teks = probe.LastNakText;

            return teks != null &&
                   teks.IndexOf(
                       "kuncian",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Derived in Segarkan from the measured voltage, not from the request.
    /// </summary>
    public bool Hidup { get; private set; }

    /// <summary>
    /// Resets everything to off, sends an off frame and refreshes. Clearing teksTerakhir makes the
    /// next note reported even if it repeats the one before the reset.
    /// </summary>
    public void Bangun()
    {
        Diminta = false;
        menunggu = false;
        diizinkanSejakUtc = DateTime.MinValue;
        detakHidupTerakhir = DateTime.MinValue;
        teksTerakhir = "";
        KirimIni(false);
        Segarkan();
    }

    /// <summary>
    /// Drops the request, clears the NAK and sends an off frame. It doesn't call Segarkan, so the
    /// switch and label catch up on the next refresh.
    /// </summary>
    public void Padam()
    {
        menunggu = false;
        Diminta = false;

        if (probe is not null)
        {
            probe.ClearNak();
        }

        KirimIni(false);
    }

    public void Detak()
    {
        if (probe is not null && probe.IsConnected)
        {
            DateTime sekarang = DateTime.UtcNow;
            // Example: calls at 0, 200 and 450 ms send heartbeats at 0 and 450 ms only.
            if ((sekarang - detakHidupTerakhir).TotalMilliseconds
                >= JarakMinimumAntarDenyutHidupMs)
            {
                detakHidupTerakhir = sekarang;
                probe.SendHeartbeat();
            }
        }

        if (menunggu)
        {
            bool terlambat =
                (DateTime.UtcNow - mulaiTungguOn).TotalMilliseconds
                > BatasTungguOnMs;

            // Cleared before branching, so a wait resolves in exactly one Detak whether it sends
            // the ON or abandons it.
            menunggu = false;

            if (terlambat)
            {
                Render(
                    Bahasa.Translate(
                        "PERINGATAN — menyalakan rel dibatalkan, tautannya "
                        + "macet. Tekan RUN lagi."));
            }
            else if (probe is not null
                  && probe.IsConnected
                  && !Diminta)
            {
                // Follows the unlock frame with the real ON. The Diminta check skips this if a
                // request is already active.
                ArahkanKeCatu(menindheAwalDitampilkan);
            }
        }

        Segarkan();
    }

    public void Nyalakan()
    {
        Nyalakan(true);
    }

    void Nyalakan(bool dariRunAwal)
    {
        // A repeated request while one is active or pending is ignored.
        if (Diminta || menunggu)
        {
            return;
        }

        if (probe is null)
        {
            return;
        }

        menindheAwalDitampilkan = dariRunAwal;

        // While locked, the first frame carries only the unlock flag with Diminta still false. The
        // ON comes from the next Detak, if that runs within BatasTungguOnMs.
        if (SedangTerkunci)
        {
            probe.ClearNak();
            KirimIni(true);

            menunggu = true;

            mulaiTungguOn = DateTime.UtcNow;

            Segarkan();

            Render(
                Bahasa.Translate(
                    "Kuncian papan dilepas di bingkainya sendiri; "
                    + "perintah ON menyusul."));

            return;
        }

        ArahkanKeCatu(dariRunAwal);
    }

    /// <summary>
    /// Sets the request and starts the grace window. It clears the old NAK so a stale refusal isn't
    /// shown, moves the switch, then sends a frame with the rail bit set and the unlock flag clear.
    /// </summary>
    void ArahkanKeCatu(bool menindheAwal)
    {
        Diminta = true;
        diizinkanSejakUtc = DateTime.UtcNow;

        if (probe is not null)
        {
            probe.ClearNak();
        }

        KabariSaklar(true);
        KirimIni(false);
        Segarkan();

        Render(
            menindheAwal
            ? Bahasa.Translate(
                "Catu diperintahkan ON oleh urutan RUN — "
                + "4,00 V nominal, tanpa proteksi arus lebih.")
            : Bahasa.Translate(
                "Catu diperintahkan ON — 4,00 V nominal, "
                + "tanpa proteksi arus lebih."));
    }

    void OnToggled(
        object? s,
        ToggledEventArgs e)
    {
        // A Toggled event caused by KabariSaklar is consumed once and otherwise ignored.
        if (kabariJangan)
        {
            kabariJangan = false;
            return;
        }

        if (e.Value)
        {
            // The switch goes back to OFF unless a request or wait is really active.
            Nyalakan(false);
            KabariSaklar(Diminta || menunggu);
        }
        else
        {
            menunggu = false;
            Diminta = false;
            // OFF also restarts the grace window, so for that window Segarkan shows only a NAK
            // rather than voltage warnings.
            diizinkanSejakUtc = DateTime.UtcNow;

            if (probe is not null)
            {
                probe.ClearNak();
            }

            KirimIni(false);
            Segarkan();

            Render(
                Bahasa.Translate(
                    "Catu diperintahkan OFF."));
        }
    }

    /// <summary>
    /// The first argument is the unlock flag and the second is always the current Diminta, so
    /// callers must set Diminta before calling.
    /// </summary>
    void KirimIni(bool suluhAktif)
    {
        if (probe is null)
        {
            return;
        }

        probe.SendOutputs(suluhAktif, Diminta);
    }

    void Segarkan()
    {
        bool terhubung = probe is not null && probe.IsConnected;

        bool tertahan = GerbangJeda.Menahan;

        saklar.IsEnabled = terhubung && !tertahan;

        // Without a connection, request, wait and Hidup are all reset and the switch is disabled.
        if (!terhubung)
        {
            menunggu = false;
            Diminta = false;
            Hidup = false;
            KabariSaklar(false);
            label.Text = LabelMati;
            label.TextColor = Theme.Current.TextDim;
            TulisCatatan(
                "");
            return;
        }

        bool papanMasih = ((probe!.LastStatus) & ProbeStatusFlags.RailOn) != 0;

        double mv = MilliVoltRel;
        Hidup = !double.IsNaN(mv) && mv >= AmbangRelMv;

        bool jangan;
        {
            // Example: with a request at t, a refresh at t+1000 ms is still inside the window. At
            // t+1600 ms with RailOn clear, ditolakPapan becomes true.
            jangan = (DateTime.UtcNow - diizinkanSejakUtc).TotalMilliseconds
                   < JedaSetelahMenyalakanMs;
        }

        bool ditolakPapan =
            !jangan
            && Diminta
            && !papanMasih;

        // Drops the request the board refused and sends an off frame so app and board agree.
        if (ditolakPapan)
        {
            Diminta = false;
            KirimIni(false);
        }

        // A pending unlock wait also shows as ON, so the switch doesn't flicker off between the
        // two frames.
        bool suluh = Diminta || menunggu;

        KabariSaklar(suluh);

        label.Text = suluh ? LabelHidup : LabelMati;
        label.TextColor = suluh ? Theme.Current.Danger : Theme.Current.TextPrimary;

        Valrorio.Core.Ports.ProbeStatusFlags f = probe.LastStatus;

        // Lock states win over every other note and return before any voltage text.
        if ((f & ProbeStatusFlags.VsetMismatch) != 0)
        {
            string? nak = probe.LastNakText;

            TulisCatatan(
                Bahasa.Translate(
                    "PAPAN TERKUNCI — tekan RUN lagi untuk melepas. "
                    + "Tegangan terukur tidak sesuai setelan.")
                + (nak == null || nak.Length == 0 ? "" : " " + nak));

            return;
        }

        if ((f & ProbeStatusFlags.HeartbeatLost) != 0)
        {
            TulisCatatan(
                Bahasa.Translate(
                    "PAPAN TERKUNCI — tekan RUN lagi untuk melepas. "
                    + "Denyut pengaman berhenti dan papan memutus relnya."));

            return;
        }

        // Inside the grace window, or while the gate holds, only a board refusal is shown, because
        // the board may not have answered yet.
        if (tertahan || jangan)
        {
            string? menolak = probe.LastNakText;

            TulisCatatan(
                menolak != null && menolak.Length > 0
                ? Bahasa.Translate("Papan MENOLAK: ") + menolak
                : "");

            return;
        }

        string catatan;

        // Order: board on without a request warns first, then the state of an active request, then
        // voltage present with the switch off.
        if (!Diminta && papanMasih)
        {
            catatan = Bahasa.Translate(
                "PAPAN MELAPORKAN CATU ON — PERINGATAN, aplikasi ini tidak "
                + "pernah memintanya.");
        }
        else if (Diminta)
        {
            catatan = Bahasa.Translate(
                "GPIO20 digerakkan — catu diperintahkan ON. "
                + "TANPA PROTEKSI ARUS LEBIH.");

            if (double.IsNaN(mv))
            {
                catatan += Bahasa.Translate(
                    " Tegangan rel: papan ini tidak punya kanalnya.");
            }
            else if (!Hidup)
            {
                catatan += string.Format(
                    Bahasa.Translate(
                        " Rel terbaca {0} V — catu tidak tersambung, atau "
                        + "EN tidak mengikuti."),
                    (mv / 1000.0).ToString("0.00"));
            }
            else
            {
                catatan += " " + (mv / 1000.0).ToString("0.00")
                        + Bahasa.Translate(" V di probe.");
            }
        }
        else if (Hidup)
        {
            catatan = Bahasa.Translate(
                "PERINGATAN — catu hidup selagi saklar OFF; ada yang lain "
                + "yang menyuplainya.");
        }
        else
        {
            catatan = "";
        }

        // A refusal replaces any note chosen above. Diminta is already false at this point, so the
        // NAK text below is appended to it.
        if (ditolakPapan)
        {
            catatan = string.Format(
                Bahasa.Translate(
                    "PAPAN MENOLAK rel — diperintahkan ON, tetapi papan tidak "
                    + "mengakui dalam {0} ms."),
                JedaSetelahMenyalakanMs.ToString("0"))
                + (double.IsNaN(mv)
                    ? ""
                    : string.Format(
                        Bahasa.Translate(" Rel terbaca {0} V."),
                        (mv / 1000.0).ToString("0.00")));
        }

        string? ditolak = probe.LastNakText;

        // A NAK is appended only while nothing is requested; an active request has just had its
        // NAK cleared.
        if (!Diminta && ditolak != null && ditolak.Length > 0)
        {
            catatan = (catatan.Length > 0 ? catatan + " " : "")
                    + Bahasa.Translate("Papan MENOLAK: ")
                    + ditolak;
        }

        TulisCatatan(catatan);
    }

    /// <summary>
    /// NaN when there are no conditions or no rail channel. Otherwise the raw value is doubled, so
    /// a raw 2100 gives 4200 mV and shows as 4.20 V.
    /// </summary>
    double MilliVoltRel
    {
        get
        {
            ConditionsMessage? kondisi =
                probe is null ? null : probe.LastConditions;

            if (kondisi is null || !kondisi.CurrentWaveRailPresent)
            {
                return double.NaN;
            }

            return kondisi.CurrentWaveRailMilliVolts * 2.0;
        }
    }

    bool kabariJangan;

    /// <summary>
    /// Returns early when the switch already matches, so the guard isn't raised for a change that
    /// raises no event.
    /// </summary>
    void KabariSaklar(bool nilai)
    {
        if (saklar.IsToggled == nilai)
        {
            return;
        }

        kabariJangan = true;

        saklar.IsToggled = nilai;

        // Set inside a Toggled handler, MAUI applies the value only after that handler returns;
        // the guard then stays up until OnToggled sees the change.
        kabariJangan = saklar.IsToggled != nilai;
    }

    string teksTerakhir = "";

    /// <summary>
    /// Skips a note equal to the last one once digits are ignored, so a voltage drifting from 3.98
    /// to 3.99 isn't re-reported. An empty note still updates the memory without being sent, so the
    /// same text reappearing later is reported again.
    /// </summary>
    void TulisCatatan(string teks)
    {
        string bersih = NormalkanCatatan(teks);

        if (bersih == teksTerakhir)
        {
            return;
        }

        teksTerakhir = bersih;

        if (teks.Length > 0)
        {
            Render(teks);
        }
    }

    /// <summary>
    /// Removes only ASCII digits. For example, "Rel terbaca 1.23 V" becomes "Rel terbaca . V".
    /// </summary>
    static string NormalkanCatatan(string teks)
    {
        if (teks == null || teks.Length == 0)
        {
            return "";
        }

        System.Text.StringBuilder hasil = new(teks.Length);

        foreach (char c in teks)
        {
            if (c >= '0' && c <= '9')
            {
                continue;
            }

            hasil.Append(c);
        }

        return hasil.ToString();
    }

    void Render(string teks)
    {
        // The delegate is copied before the null check, so a concurrent reassignment can't make
        // the call hit null.
        Action<string>? lapor = Lapor;

        if (lapor != null)
        {
            lapor(teks);
        }
    }
}
