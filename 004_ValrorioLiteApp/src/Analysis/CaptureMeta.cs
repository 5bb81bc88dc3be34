/*
 * Parses the '#'-prefixed key/value header at the top of a capture file into a CaptureMeta, builds
 * a side-by-side per-phase charge table for two recordings, and holds per-chipset rows. Read
 * passes each header line to Assign. Assign fills scalar fields at once but only collects the
 * window list and the window endpoint lines. AssignWindows and DeriveSupply therefore run after
 * every line has been seen, and AssignWindows ends by calling CheckWindowOrder. Problems are
 * appended to HeaderProblems as translated text rather than thrown. ChargeBudget.Build sums
 * segment charges per phase from each recording's WaveSignature and BootPhaseMap, with warnings
 * that limit how its ratios may be read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// The metadata block written at the top of every capture file.
    ///
    /// A file with NONE of these lines reads an empty CaptureMeta.
    /// </summary>
    public sealed class CaptureMeta
    {
        /// <summary>
        /// Window names as they appear in nx.run.windows. Every comparison against them ignores
        /// case, and WindowKeys lists all four as the names this class treats as known.
        /// </summary>
        public const string WindowRailOff = "rail_off";
        public const string WindowPre = "pre";
        public const string WindowLeak = "leak";
        public const string WindowBoot = "boot";

        /// <summary>
        /// Channel role strings that ChannelWithRole looks for among the values of Channels. Stored
        /// roles pass through Norm and so are lower case, but the lookup ignores case either way.
        /// </summary>
        public const string ChannelShuntCurrent = "shunt_ma";
        public const string ChannelRailVolts = "rail_v";
        public const string ChannelKeySenseVolts = "key_sense_v";
        public const string ChannelVsysSenseVolts = "vsys_sense_v";

        // ---- Identity ----

        public string Brand = "";
        /// <summary>
        /// Identity fields hold the header value exactly as trimmed by Read. They are not
        /// lower-cased, unlike RailInput, Pola and the other normalised fields.
        /// </summary>
        public string Model = "";
        public string Platform = "";
        public string Chipset = "";
        public string Condition = "";
        public string Procedure = "";
        public string Note = "";

        /// <summary>How this board was identified (nx.identity), or empty for a
        /// recording that was never given one.</summary>
        public string IdentitySource = "";

        /// <summary>The per-recording identifier, nx.capture_id. A recording
        /// written without one reads empty here.</summary>
        public string CaptureId = "";

        /// <summary>The board's identity, nx.board_id. When it is absent,
        /// BoardKey falls back to a hash of model, platform and chipset.</summary>
        public string BoardId = "";

        // ---- How the rig was run ----

        public string RunId = "";        // nx.run.id

        /// <summary>The run's windows, in the order nx.run.windows names them, in
        /// seconds. Empty for a recording that names none.</summary>
        public List<CaptureWindow> Windows = new List<CaptureWindow>();

        /// <summary>Masalah yang ditemukan dalam header catatan ini — cara ia
        /// menamai jendela dan kanalnya.</summary>
        public List<string> HeaderProblems = new List<string>();

        /// <summary>
        /// Raw nx.run.windows value. It is only kept here until AssignWindows splits it, because
        /// the endpoint lines it refers to may come before or after it in the header.
        /// </summary>
        private string windowList = "";   // nx.run.windows — daftar yang DIKLAIM
        /// <summary>
        /// Endpoint lines in header order, keyed by their lower-cased window name. TakeWindowLine
        /// removes each line it consumes, so whatever remains after AssignWindows was never named
        /// in the list.
        /// </summary>
        private List<KeyValuePair<string, string>> windowLines = new List<KeyValuePair<string, string>>();  // nx.win.<nama> — batasnya, belum dicocokkan

        /// <summary>
        /// Dbl turns an unreadable value into NaN, so NaN in any of these doubles means either that
        /// the key was absent or that its value was not a number.
        /// </summary>
        public double RailOnSeconds = double.NaN;   // nx.run.rail_on_s — moment the rail came up
        public double KeyPressSeconds = double.NaN; // nx.run.key_press_s
        /// <summary>nx.run.abort_s — when the run was aborted; NaN when not recorded.</summary>
        public double AbortSeconds = double.NaN;
        /// <summary>nx.run.ocp_limit_ma — the over-current trip limit the run was
        /// armed with. NaN when not recorded.</summary>
        public double OcpLimitMilliAmps = double.NaN;   // nx.run.ocp_limit_ma
        /// <summary>
        /// Like the OCP limit, this stays NaN unless nx.supply_limit_ma held a number that parses
        /// under the invariant culture.
        /// </summary>
        public double SupplyLimitMilliAmps = double.NaN; // nx.supply_limit_ma
        /// <summary>
        /// Stays at the enum's default when no nx.run.abort line exists. RunLabel treats that
        /// default as nothing to report, while a blank nx.run.abort value maps to NotRecorded.
        /// </summary>
        public RunAbortReason Abort;     // nx.run.abort

        /// <summary>Channel roles by channel number (nx.chan.<n>). Empty roles are
        /// not entered at all.</summary>
        public Dictionary<int, string> Channels = new Dictionary<int, string>();

        /// <summary>Role of channel n, or empty if it was not recorded.</summary>
        public string ChannelRole(int n)
        {
            string r;
            // A channel that was never entered, including one whose nx.chan line was blank or
            // rejected, yields the empty string rather than null.
            return Channels.TryGetValue(n, out r) ? r : "";
        }

        /// <summary>Channel carrying a role, or -1.</summary>
        public int ChannelWithRole(string role)
        {
            // A null or empty role never matches, so callers may pass an unset role and simply get
            // -1.
            if (string.IsNullOrEmpty(role)) return -1;
            // Linear search over the dictionary. If two channels carry the same role, whichever
            // one the dictionary yields first is returned.
            foreach (var kv in Channels)
                if (Eq(kv.Value, role)) return kv.Key;
            return -1;
        }
        /// <summary>
        /// TapPoint, ProbeFirmware and RunMode are copied from their header keys; only RunMode is
        /// trimmed and lower-cased on assignment.
        /// </summary>
        public string TapPoint = "";               // nx.tap
        public string ProbeFirmware = "";          // nx.probe_fw
        public string RunMode = "";                // nx.run.mode

        /// <summary>
        /// Lower-cased by Assign. DeriveSupply reads it after parsing, and "battery" or "usb" there
        /// overrides whatever nx.battery said.
        /// </summary>
        public string RailInput = "";          // "" | "usb" | "battery"
        public double SupplyVolts = double.NaN; // nx.supply_v

        /// <summary>
        /// Both sense flags depend only on some channel carrying the matching role; nothing checks
        /// the data columns themselves.
        /// </summary>
        public bool KeySenseRecorded { get { return ChannelWithRole(ChannelKeySenseVolts) >= 0; } }

        public bool VsysSenseRecorded { get { return ChannelWithRole(ChannelVsysSenseVolts) >= 0; } }
        /// <summary>
        /// NaN unless nx.run.trigger_s held a readable number.
        /// </summary>
        public double TriggerSeconds = double.NaN; // nx.run.trigger_s
        public double TriggerMilliAmps = double.NaN;
        /// <summary>
        /// True only for the exact word "true" in any case; "1", "yes" or a missing key all leave
        /// it false.
        /// </summary>
        public bool TriggerArmedAbove = false; // nx.run.trigger_armed_above — threshold direction

        /// <summary>
        /// Int falls back to 0, so 0 means absent or unreadable. ValidateAgainstData then uses a
        /// 1e-6 s end tolerance instead of one sample period.
        /// </summary>
        public int SampleRateSps;        // nx.sample_rate_sps
        public int KeyHoldMillis;        // nx.run.key_hold_ms

        // ---- The state of the board ----

        public BatteryPresence Battery;
        /// <summary>
        /// Lower-cased by Assign, so PolaDiketahui only has to test the empty string and "unknown".
        /// </summary>
        public string Pola = "";        // as recorded: "positive" | "negative" | "unknown"
        public LcdPresence Lcd;

        /// <summary>
        /// Any non-empty value other than "unknown" counts as known, including words outside
        /// positive and negative.
        /// </summary>
        public bool PolaDiketahui { get { return Pola.Length > 0 && !Eq(Pola, "unknown"); } }

        /// <summary>A trigger recording — nx.run.mode = trigger.</summary>
        public bool IsTrigger { get { return Eq(RunMode, "trigger"); } }
        /// <summary>
        /// UsbPc and Bootloader are trimmed and lower-cased on assignment, like RailInput.
        /// </summary>
        public string UsbPc = "";       // nx.usb_pc
        public string Bootloader = "";  // nx.bootloader

        // ---- Probe and supply ----

        public double ShuntCeilingMilliAmps = double.NaN; // nx.shunt_ceiling_ma
        /// <summary>
        /// ProbeHardwareRevision and SupplyType keep the header value as trimmed by Read, without
        /// lower-casing.
        /// </summary>
        public string ProbeHardwareRevision = "";         // nx.probe_hw_rev
        public BoardSetup Setup;
        public string SupplyType = "";   // nx.supply_type
        /// <summary>
        /// Also 0 when nx.schema is present but not an integer. A value of 3 or more makes
        /// DeriveSupply assume BMS-only when no supply was named.
        /// </summary>
        public int Schema;               // nx.schema — 0 when the block is absent entirely

        /// <summary>No metadata block at all.</summary>
        public bool Absent { get { return Schema <= 0; } }

        /// <summary>
        /// Never set by Read. The caller fills it, and ShortLabel falls back to it when Model is
        /// empty.
        /// </summary>
        public string SourceName = "";   // the file name this was read from

        public bool HasWindows { get { return Windows.Count > 0; } }

        /// <summary>A boot window is PRESENT — or no windows were recorded that could
        /// have excluded one.</summary>
        public bool BootAttempted
        {
            // With no windows at all there is nothing that could have ruled out a boot, so this
            // returns true. With windows present it needs a boot window among the accepted ones.
            get { return !HasWindows || HasWindow(WindowBoot); }
        }

        /// <summary>Both the leak window and the rail-off reference were recorded.</summary>
        public bool LeakageMeasurable { get { return HasWindow(WindowLeak) && HasWindow(WindowRailOff); } }

        /// <summary>Is a window of that name present?</summary>
        public bool HasWindow(string name)
        {
            // Only windows that survived AssignWindows are searched, so a name listed in
            // nx.run.windows but rejected there is reported absent.
            return FindWindow(name) != null;
        }

        public CaptureWindow FindWindow(string name)
        {
            // Names are compared ignoring case; the first accepted window with a matching name is
            // returned, and AssignWindows never accepts the same name twice.
            if (string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < Windows.Count; i++)
                if (Eq(Windows[i].Name, name)) return Windows[i];
            return null;
        }

        // ---- Parsing ----

        public static CaptureMeta Read(string text)
        {
            // A null or empty text still returns a usable object: empty strings, NaN doubles and
            // Schema 0, so Absent is true.
            var m = new CaptureMeta();
            if (string.IsNullOrEmpty(text)) return m;

            using (var sr = new StringReader(text)) {
                string ln;
                while ((ln = sr.ReadLine()) != null) {
                    // Blank lines are skipped anywhere in the block, so they neither end the
                    // header nor count as data.
                    if (ln.Length == 0) continue;
                    // Any non-empty line not starting with '#' ends parsing, so nx. lines placed
                    // after the first data row are never read.
                    if (ln[0] != '#') break;               // header block ends at the first data row
                    int colon = ln.IndexOf(':');
                    // Comment lines without a colon are ignored.
                    if (colon < 0) continue;
                    // The key runs from after '#' to the first colon and the value is everything
                    // after it, so a value may contain further colons. For "# nx.model : X1" the
                    // key is "nx.model" and the value "X1".
                    string key  = ln.Substring(1, colon - 1).Trim();
                    string val  = ln.Substring(colon + 1).Trim();
                    Assign(m, key, val);
                }
            }
            // Windows are resolved only now because nx.run.windows and the nx.win lines can appear
            // in any order. DeriveSupply also needs Schema, RailInput and Battery all final.
            m.AssignWindows();
            m.DeriveSupply();
            return m;
        }

        private static void Assign(CaptureMeta m, string key, string val)
        {
            // Keys match ignoring case. A scalar key written twice keeps its last value, unlike
            // nx.chan and nx.win where the first line wins. Keys not listed here are dropped
            // without a header problem.
            if      (Eq(key, "nx.schema"))   { m.Schema = Int(val, 0); }
            else if (Eq(key, "nx.capture_id")) { m.CaptureId = val; }
            else if (Eq(key, "nx.board_id")) { m.BoardId = val; }
            else if (Eq(key, "nx.brand"))    { m.Brand    = val; }
            else if (Eq(key, "nx.model"))    { m.Model    = val; }
            else if (Eq(key, "nx.platform")) { m.Platform = val; }
            else if (Eq(key, "nx.chipset"))  { m.Chipset  = val; }
            else if (Eq(key, "nx.condition")){ m.Condition= val; }
            else if (Eq(key, "nx.procedure")){ m.Procedure= val; }
            else if (Eq(key, "nx.note"))     { m.Note     = val; }
            else if (Eq(key, "nx.identity")) { m.IdentitySource = val; }
            else if (Eq(key, "nx.probe_hw_rev")) { m.ProbeHardwareRevision = val; }
            else if (Eq(key, "nx.sample_rate_sps")) { m.SampleRateSps = Int(val, 0); }
            else if (Eq(key, "nx.supply_v")) { m.SupplyVolts = Dbl(val); }
            else if (Eq(key, "nx.shunt_ceiling_ma")) { m.ShuntCeilingMilliAmps = Dbl(val); }
            else if (Eq(key, "nx.battery")) { m.Battery = ParseBattery(val); }
            else if (Eq(key, "nx.rail_input")) { m.RailInput = (val ?? "").Trim().ToLowerInvariant(); }
            else if (Eq(key, "nx.pola"))     { m.Pola     = (val ?? "").Trim().ToLowerInvariant(); }
            else if (Eq(key, "nx.lcd"))      { m.Lcd      = ParseLcd(val); }
            else if (Eq(key, "nx.usb_pc"))   { m.UsbPc    = (val ?? "").Trim().ToLowerInvariant(); }
            else if (Eq(key, "nx.bootloader")){ m.Bootloader = (val ?? "").Trim().ToLowerInvariant(); }
            else if (Eq(key, "nx.setup"))    { m.Setup    = ParseSetup(val); }
            else if (Eq(key, "nx.run.id"))   { m.RunId    = val; }
            else if (Eq(key, "nx.run.mode"))  { m.RunMode  = (val ?? "").Trim().ToLowerInvariant(); }
            else if (Eq(key, "nx.run.trigger_s")) { m.TriggerSeconds   = Dbl(val); }
            else if (Eq(key, "nx.run.trigger_ma")) { m.TriggerMilliAmps = Dbl(val); }
            else if (Eq(key, "nx.run.trigger_armed_above")) { m.TriggerArmedAbove = Eq((val ?? "").Trim(), "true"); }
            else if (Eq(key, "nx.run.windows")) { m.windowList = val; }
            else if (Eq(key, "nx.run.rail_on_s")) { m.RailOnSeconds = Dbl(val); }
            else if (Eq(key, "nx.run.key_press_s")) { m.KeyPressSeconds = Dbl(val); }
            else if (Eq(key, "nx.run.key_hold_ms")) { m.KeyHoldMillis = Int(val, 0); }
            else if (Eq(key, "nx.run.abort")) { m.Abort = ParseAbort(val); }
            else if (Eq(key, "nx.run.abort_s"))   { m.AbortSeconds = Dbl(val); }
            else if (Eq(key, "nx.run.ocp_limit_ma")) { m.OcpLimitMilliAmps = Dbl(val); }
            else if (Eq(key, "nx.supply_limit_ma")) { m.SupplyLimitMilliAmps = Dbl(val); }
            else if (Eq(key, "nx.supply_type")) { m.SupplyType = val; }
            else if (Eq(key, "nx.tap")) { m.TapPoint = val; }
            else if (Eq(key, "nx.probe_fw")) { m.ProbeFirmware = val; }
            else if (StartsWith(key, "nx.win.")) { m.windowLines.Add(new KeyValuePair<string, string>(Norm(key.Substring(7).Trim()), val)); }
            else if (StartsWith(key, "nx.chan.")) { m.ParseChannel(key.Substring(8).Trim(), val); }
        }

        /// <summary>nx.chan.[nomor] — peran kanal itu.</summary>
        private void ParseChannel(string key, string val)
        {
            // The text after "nx.chan." must be an integer in the invariant culture, for example
            // "2" in "nx.chan.2".
            int n;
            if (!int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) {
                HeaderProblems.Add(string.Format(Bahasa.Translate("nx.chan.{0} — nomor kanalnya tidak dapat dibaca"), key));
                return;
            }
            // Channel numbers start at 1; 0 and negatives are reported and not stored.
            if (n < 1) {
                HeaderProblems.Add(string.Format(Bahasa.Translate("nx.chan.{0} — nomor kanal harus 1 atau lebih"), key));
                return;
            }
            // The role is trimmed and lower-cased, so "Shunt_mA" is stored as "shunt_ma" and
            // matches ChannelShuntCurrent.
            string role = Norm(val);
            // A blank role is reported and left out of Channels, so the channel reads as not
            // recorded.
            if (role.Length == 0) {
                HeaderProblems.Add(string.Format(Bahasa.Translate("nx.chan.{0} ada tetapi kosong — kanalnya dihitung TIDAK DIREKAM"), n));
                return;
            }
            // The first role written for a channel is kept; a later line with the same number only
            // adds a problem.
            if (Channels.ContainsKey(n)) {
                HeaderProblems.Add(string.Format(Bahasa.Translate("nx.chan.{0} ditulis dua kali — yang pertama yang dipakai"), n));
                return;
            }
            Channels[n] = role;
        }

        /// <summary>
        /// The battery state that nx.rail_input implies. A schema-3 file that names
        /// no supply is taken as BMS-only, and that is recorded as a header problem.
        /// </summary>
        private void DeriveSupply()
        {
            // An explicit battery rail input forces BmsOnly, replacing any value nx.battery set.
            if (Eq(RailInput, "battery")) { Battery = BatteryPresence.BmsOnly; return; }
            if (Eq(RailInput, "usb")) {
                // A USB rail sets RailFromUsb and resets Battery to Unknown, again overriding
                // nx.battery.
                RailFromUsb = true;
                Battery = BatteryPresence.Unknown;
                return;
            }
            // Only when no rail input was named, Schema is 3 or more and Battery still holds the
            // enum's default is BmsOnly assumed, with a header problem recording the assumption.
            if (Schema >= 3 && Battery == default(BatteryPresence)) {
                Battery = BatteryPresence.BmsOnly;
                HeaderProblems.Add(Bahasa.Translate("supply tak terekam — dianggap BMS (rig schema 3)"));
            }
        }

        /// <summary>
        /// Set only by DeriveSupply when nx.rail_input is "usb"; every other path leaves it false.
        /// </summary>
        public bool RailFromUsb;

        // ---- Window endpoints ----
        //
        // nx.run.windows names the run's windows; each name's endpoint line
        // nx.win.<name> holds "start,end" in seconds.

        /// <summary>The window names this program analyses.</summary>
        public static readonly string[] WindowKeys = { WindowRailOff, WindowLeak, WindowBoot, WindowPre };

        /// <summary>DAFTAR nx.run.windows yang menentukan jendela mana yang ada;
        /// baris nx.win.* yang berdiri sendiri tidak pernah membuat jendela.</summary>
        private void AssignWindows()
        {
            // Without a window list, no window is created even if nx.win lines exist; those lines
            // are counted in one problem and ignored.
            string nm = windowList == null ? "" : windowList.Trim();
            if (nm.Length == 0) {
                if (windowLines.Count > 0)
                    HeaderProblems.Add(string.Format(Bahasa.Translate("{0} baris nx.win.* tanpa nx.run.windows — semuanya diabaikan. DAFTAR ITU yang menentukan jendela mana yang ada, bukan baris-baris ini."), windowLines.Count));
                return;
            }

            // Names are split on commas, trimmed and lower-cased, and empty entries such as those
            // from "rail_off,,leak" are skipped.
            string[] parts = nm.Split(',');
            // Holds only names whose window was accepted, so a name repeated after being rejected
            // is tried again rather than reported as a repeat.
            var sn = new List<string>();
            for (int i = 0; i < parts.Length; i++) {
                string q = Norm(parts[i].Trim());
                if (q.Length == 0) continue;
                if (sn.Contains(q)) { HeaderProblems.Add(string.Format(Bahasa.Translate("nx.run.windows menyebut \"{0}\" dua kali — yang kedua diabaikan"), q)); continue; }
                // Removes the matching endpoint line from windowLines, leaving only unclaimed
                // lines for the report after the loop.
                string nx = TakeWindowLine(q);
                if (nx == null) { HeaderProblems.Add(string.Format(Bahasa.Translate("jendela \"{0}\" terdaftar di nx.run.windows tetapi baris nx.win.{0} tidak ada — jendela ini tidak dapat dipakai"), q)); continue; }
                string[] endp = nx.Split(',');
                // Only the first two comma parts are read; "0,1.5,9" gives a window from 0 to 1.5
                // s.
                if (endp.Length < 2) { HeaderProblems.Add(string.Format(Bahasa.Translate("nx.win.{0} harus berisi \"awal,akhir\" — terbaca \"{1}\""), q, nx)); continue; }
                // For "nx.win.leak: 1.0, 2.5" this gives s = 1.0 and e = 2.5. Dbl trims each part,
                // so spaces after the comma are accepted.
                double s = Dbl(endp[0]), e = Dbl(endp[1]);
                if (double.IsNaN(s) || double.IsNaN(e)) { HeaderProblems.Add(string.Format(Bahasa.Translate("nx.win.{0} — batasnya bukan angka: \"{1}\""), q, nx)); continue; }
                // Garis terbalik atau kosong: jendela itu tidak disimpan.
                if (!(s < e)) { HeaderProblems.Add(string.Format(Bahasa.Translate("nx.win.{0} — awalnya ({1}) tidak lebih kecil daripada akhirnya ({2})"), q, Num(s), Num(e))); continue; }
                // A window that passes every check is added even when its name is unknown; Known
                // marks whether the name is in WindowKeys.
                var cw = new CaptureWindow();
                cw.Name = q; cw.Start = s; cw.End = e;
                cw.Known = IsKnownWindow(q);
                if (!cw.Known) HeaderProblems.Add(string.Format(Bahasa.Translate("jendela \"{0}\" di luar kosakata (rail_off · leak · boot) — dibaca tetapi tidak dianalisis"), q));
                Windows.Add(cw);
                sn.Add(q);
            }
            // Whatever is still in windowLines was never claimed by a listed name, and each
            // leftover line gets its own problem.
            for (int i = 0; i < windowLines.Count; i++) HeaderProblems.Add(string.Format(Bahasa.Translate("nx.win.{0} ada tetapi tidak disebut di nx.run.windows — diabaikan"), windowLines[i].Key));
            // The order check runs last because it can only judge the final accepted list, not the
            // names as written.
            CheckWindowOrder();
        }

        /// <summary>Nilai baris nx.win.&lt;nama&gt;, atau null — dan membuang baris
        /// yang cocok beserta duplikatnya.</summary>
        private string TakeWindowLine(string b)
        {
            // The first line with this name wins; its value is returned and the line removed.
            for (int i = 0; i < windowLines.Count; i++) {
                if (!Eq(windowLines[i].Key, b)) continue;
                string v = windowLines[i].Value;
                windowLines.RemoveAt(i);                                // setelah ini hanya sisa yang harus diperiksa
                // Later duplicates of the same name are removed here so they are not reported
                // again as unlisted leftovers.
                for (int j = i; j < windowLines.Count; j++) {           // duplikat di belakang kalah
                    if (!Eq(windowLines[j].Key, b)) continue;
                    HeaderProblems.Add(string.Format(Bahasa.Translate("nx.win.{0} ditulis lebih dari sekali — yang pertama yang dipakai"), b));
                    windowLines.RemoveAt(j);
                    // Stepping j back keeps the element that slid into position j after RemoveAt
                    // from being skipped.
                    j--;
                }
                return v;
            }
            // Null tells AssignWindows that the listed window has no endpoint line.
            return null;
        }

        /// <summary>Yang hanya dapat dikatakan atas Windows yang sudah utuh.</summary>
        private void CheckWindowOrder()
        {
            if (Windows.Count == 0) return;
            // A non-trigger run must open with rail_off. The message explains that without that
            // reference there is no real zero line to measure leakage against.
            if (!IsTrigger && !Eq(Windows[0].Name, WindowRailOff))
                HeaderProblems.Add(string.Format(Bahasa.Translate("jendela pertama \"{0}\", seharusnya {1} — tidak ada garis nol yang sungguhan, dan kebocoran tidak dapat diukur di atas nol yang tidak pernah direkam"), Windows[0].Name, WindowRailOff));
            // A trigger recording must open with pre or boot instead, since it starts from the
            // pre-trigger ring rather than from the rail state.
            if (IsTrigger && !Eq(Windows[0].Name, WindowPre) && !Eq(Windows[0].Name, WindowBoot))
                HeaderProblems.Add(string.Format(Bahasa.Translate("jendela pertama \"{0}\", seharusnya {1} or {2} — rekaman berpemicu mulai dari cincin pra-pemicu, bukan dari keadaan rel"), Windows[0].Name, WindowPre, WindowBoot));
            // Jendela yang berurutan harus bersambung: tindihan dan celah dicatat.
            for (int i = 1; i < Windows.Count; i++) {
                var prev = Windows[i - 1];
                var cur = Windows[i];
                // Adjacent windows should meet end to start within 1e-6 s. With prev.End 2.0, a
                // start of 2.5 reports a 0.5 s gap and a start of 1.8 reports a 0.2 s overlap.
                double gap = cur.Start - prev.End;
                if (gap < -1e-6) HeaderProblems.Add(string.Format(Bahasa.Translate("jendela \"{0}\" mulai {1} s BEFORE \"{2}\" berakhir — keduanya bertindihan"), cur.Name, Num(-gap), prev.Name));
                else if (gap > 1e-6) HeaderProblems.Add(string.Format(Bahasa.Translate("a {0} s celah antara \"{1}\" dan \"{2}\" — sebagian rekaman tidak punya jendela"), Num(gap), prev.Name, cur.Name));
            }
        }

        /// <summary>Memeriksa jendela-jendela terhadap rentang waktu yang benar-benar
        /// ada di data.</summary>
        public void ValidateAgainstData(double firstT, double lastT)
        {
            // Call after the data rows are read; firstT and lastT are the first and last sample
            // times, and NaN for either skips the check.
            if (Windows.Count == 0) return;
            if (double.IsNaN(firstT) || double.IsNaN(lastT)) return;
            // The end may overshoot the last sample by one sample period; at 1000 sps that is
            // 0.001001 s. Starts get only the fixed 1e-6 s.
            double tolerance = SampleRateSps > 0 ? 1.0 / SampleRateSps + 1e-6 : 1e-6;
            for (int i = 0; i < Windows.Count; i++) {
                var w = Windows[i];
                // Problems are appended to HeaderProblems; no window is removed or clipped here.
                if (w.Start < firstT - 1e-6)
                    HeaderProblems.Add(string.Format(Bahasa.Translate("jendela \"{0}\" mulai di {1} s, sebelum titik pertama di berkas ({2} s)"), w.Name, Num(w.Start), Num(firstT)));
                if (w.End > lastT + tolerance)
                    HeaderProblems.Add(string.Format(Bahasa.Translate("jendela \"{0}\" berakhir di {1} s, sesudah titik terakhir di berkas ({2} s)"), w.Name, Num(w.End), Num(lastT)));
            }
        }

        /// <summary>The boot window. A recording that names no windows at all gets
        /// the whole data span, with <paramref name="assumed"/> set.</summary>
        public CaptureWindow ResolveBootWindow(double firstT, double lastT, out bool assumed)
        {
            // Three outcomes: the recorded boot window, null, or an assumed window spanning all
            // data with assumed set to true.
            assumed = false;
            CaptureWindow boot = FindWindow(WindowBoot);
            if (boot != null) return boot;
            // Windows were recorded but none is boot, so the run had no boot window and none is
            // invented.
            if (HasWindows) return null;
            // A missing or empty data span leaves nothing to assume, so null is returned with
            // assumed still false.
            if (double.IsNaN(firstT) || double.IsNaN(lastT) || !(firstT < lastT)) return null;
            assumed = true;
            // The assumed window is a new object and is not added to Windows, so HasWindows and
            // FindWindow are unchanged.
            return new CaptureWindow { Name = WindowBoot, Start = firstT, End = lastT, Known = true };
        }

        private static bool IsKnownWindow(string name)
        {
            // Case-insensitive membership test against WindowKeys.
            for (int i = 0; i < WindowKeys.Length; i++)
                if (Eq(WindowKeys[i], name)) return true;
            return false;
        }

        private static string Num(double v)
        {
            // At least three and at most six decimals in the invariant culture: 1.5 gives "1.500"
            // and 0.1234567 gives "0.123457".
            return v.ToString("0.000###", CultureInfo.InvariantCulture);
        }

        private static string Norm(string s)
        {
            // Null becomes the empty string, so callers can test Length without a null check.
            return s != null ? s.Trim().ToLowerInvariant() : "";
        }

        private static bool StartsWith(string s, string prefix)
        {
            // Prefix test ignoring case; used only for the nx.win. and nx.chan. families.
            return s != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Eq(string a, string b)
        {
            // Ordinal comparison ignoring case; two nulls compare equal and null never equals a
            // non-null string.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank value gives NotRecorded and an unmatched word gives Unrecognized, which RunLabel
        /// reports as an unknown reason.
        /// </summary>
        private static RunAbortReason ParseAbort(string s)
        {
            if (s == null || s.Trim().Length == 0) return RunAbortReason.NotRecorded;
            if (Eq(s, "none")) return RunAbortReason.None;
            if (Eq(s, "ocp")) return RunAbortReason.Ocp;
            if (Eq(s, "user")) return RunAbortReason.User;
            if (Eq(s, "timeout")) return RunAbortReason.Timeout;
            return RunAbortReason.Unrecognized;
        }

        /// <summary>
        /// Values are matched without trimming beyond what Read already did, and any unmatched word
        /// maps to Unknown.
        /// </summary>
        private static BatteryPresence ParseBattery(string s)
        {
            if (string.IsNullOrEmpty(s)) return BatteryPresence.Unknown;
            if (Eq(s, "out")) return BatteryPresence.Removed;
            if (Eq(s, "in")) return BatteryPresence.Fitted;
            if (Eq(s, "bms_only")) return BatteryPresence.BmsOnly;
            return BatteryPresence.Unknown;
        }

        /// <summary>
        /// Missing and unmatched values both map to Unknown.
        /// </summary>
        private static LcdPresence ParseLcd(string s)
        {
            if (Eq(s, "connected")) return LcdPresence.Connected;
            if (Eq(s, "disconnected")) return LcdPresence.Disconnected;
            return LcdPresence.Unknown;
        }

        /// <summary>
        /// "board_lcd" maps to BoardAndDisplay; any other value, including an empty one, gives
        /// Unknown.
        /// </summary>
        private static BoardSetup ParseSetup(string s)
        {
            if (Eq(s, "board_only")) return BoardSetup.BoardOnly;
            if (Eq(s, "board_lcd")) return BoardSetup.BoardAndDisplay;
            if (Eq(s, "full")) return BoardSetup.FullPhone;
            return BoardSetup.Unknown;
        }

        /// <summary>
        /// Used for schema, sample rate and key hold, where the fallback 0 also stands for absent.
        /// </summary>
        private static int Int(string s, int fallback)
        {
            int v;
            if (!int.TryParse(s == null ? "" : s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return fallback;
            return v;
        }

        /// <summary>
        /// NaN is the only failure signal, so callers test with double.IsNaN rather than comparing
        /// to a sentinel.
        /// </summary>
        private static double Dbl(string s)
        {
            double v;
            if (!double.TryParse(s == null ? "" : s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return double.NaN;
            return v;
        }

        // ---- Labels ----

        public string ShortLabel()
        {
            // Builds, for example, "B X1  ·  dead  ·  reflow" from brand, model, condition and
            // procedure, leaving out empty parts.
            var sb = new StringBuilder();
            if (Brand.Length > 0) { sb.Append(Brand); sb.Append(' '); }
            // The middle part always appears: Model, else SourceName, else "(unnamed)".
            sb.Append(Model.Length > 0 ? Model : SourceName.Length > 0 ? SourceName : "(unnamed)");
            if (Condition.Length > 0) { sb.Append("  ·  "); sb.Append(Condition); }
            if (Procedure.Length > 0) { sb.Append("  ·  "); sb.Append(Procedure); }
            return sb.ToString();
        }

        public string RunLabel()
        {
            // Nothing to say when there are no windows and no nx.run.abort line was read.
            if (!HasWindows && Abort == default(RunAbortReason)) return "";
            var sb = new StringBuilder(64);
            // Each window is written as name, Duration with Num's format, and " s", joined by
            // arrows, for example "rail_off 1.000 s → boot 4.500 s".
            for (int i = 0; i < Windows.Count; i++) {
                if (i > 0) sb.Append(" → ");
                sb.Append(Windows[i].Name);
                sb.Append(' ');
                sb.Append(Num(Windows[i].Duration));
                sb.Append(" s");
            }
            // Only the OCP case appends the limit and the note about the power key. None and
            // NotRecorded append nothing.
            if (Abort == RunAbortReason.Ocp) {
                sb.Append("  ·  ABORTED on over-current");
                if (!double.IsNaN(OcpLimitMilliAmps)) {
                    sb.Append(" (limit ");
                    sb.Append(OcpLimitMilliAmps.ToString("0.#", CultureInfo.InvariantCulture));
                    sb.Append(" mA)");
                }
                sb.Append(" — the power key was never pressed");
            }
            else if (Abort == RunAbortReason.User) sb.Append("  ·  aborted by operator");
            else if (Abort == RunAbortReason.Timeout) sb.Append("  ·  aborted on timeout");
            else if (Abort == RunAbortReason.Unrecognized) sb.Append("  ·  aborted for a reason this version does not know");
            return sb.ToString();
        }

        /// <summary>nx.board_id, or a hash of the normalised model, platform and chipset.</summary>
        public string BoardKey()
        {
            // An explicit nx.board_id wins; otherwise the identity is derived so recordings of the
            // same board can still be grouped.
            if (BoardId.Length > 0) return BoardId;
            return ComputeBoardId(Model, Platform, Chipset);
        }

        /// <summary>64-bit FNV-1a of the normalised identity fields, or empty when
        /// all three are empty.</summary>
        public static string ComputeBoardId(string model, string platform, string chipset)
        {
            // Fields are normalised and joined with '|', so "X-1" and "x 1" give the same key. All
            // three empty leaves exactly "||".
            string key = NormalizeIdentity(model) + "|" + NormalizeIdentity(platform) + "|" + NormalizeIdentity(chipset);
            if (key == "||") return "";
            // These are the standard 64-bit FNV-1a offset basis and prime. Each character is cast
            // to a byte, XORed in, then multiplied.
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < key.Length; i++) {
                hash ^= (byte)key[i];
                hash *= 1099511628211UL;
            }
            // Sixteen lowercase hex digits, including leading zeros.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>Lower case; runs of spaces, hyphens and underscores become one
        /// space, and none is kept at either end.</summary>
        private static string NormalizeIdentity(string s)
        {
            // Null or empty input yields empty, which lets ComputeBoardId detect an identity with
            // no fields.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool pendingSpace = false;
            for (int i = 0; i < s.Length; i++) {
                char c = char.ToLowerInvariant(s[i]);
                // A separator only sets a flag, and only once something has been written, so
                // leading separators vanish.
                if (c == ' ' || c == '-' || c == '_') {
                    if (sb.Length > 0) pendingSpace = true;
                    continue;
                }
                // The pending space is written before the next real character, so trailing
                // separators never produce one. " Galaxy--S_10 " becomes "galaxy s 10".
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public string BatteryText()
        {
            // Unknown and any other value read as "not recorded".
            if (Battery == BatteryPresence.Removed) return "removed";
            if (Battery == BatteryPresence.Fitted) return "FITTED";
            if (Battery == BatteryPresence.BmsOnly) return "cell removed, BMS still fitted";
            return "not recorded";
        }
    }

    /// <summary>Satu baris pada Charge budget — satu fase boot, atau bagian yang
    /// TIDAK DITANDAI (nomor -1).</summary>
    public sealed class ChargeBudgetRow
    {
        /// <summary>Fase ini ada di rekaman A / B.</summary>
        public bool InA, InB;

        /// <summary>Jumlah segmen fase itu di masing-masing rekaman.</summary>
        public int SegmentsA, SegmentsB;

        /// <summary>
        /// A row with InBoth false has NaN for the missing side's charge and duration, so its Ratio
        /// is NaN too.
        /// </summary>
        public bool InBoth { get { return InA && InB; } }

        /// <summary>
        /// Defaults to the unnumbered marker; Build overwrites it for rows of phases 0 to 5.
        /// </summary>
        public int Phase = ChargeBudget.UnnumberedPhase;
        public string Name = "";

        /// <summary>
        /// Charges are sums of segment ChargeMicroCoulomb values; NaN means the phase is missing
        /// from that recording.
        /// </summary>
        public double ChargeA = double.NaN, ChargeB = double.NaN;

        public double DurationA = double.NaN, DurationB = double.NaN;
        /// <summary>
        /// ChargeB divided by ChargeA, or NaN when RatioOf declines.
        /// </summary>
        public double Ratio = double.NaN;

        public ChargeBudgetRow()
        {
        }
    }

    /// <summary>Beban muatan per fase boot untuk dua rekaman, berdampingan.
    /// Setiap muatan diukur di atas arus diam berkasnya sendiri.</summary>
    public sealed class ChargeBudget
    {
        /// <summary>
        /// Marks the row for segments after the last numbered phase.
        /// </summary>
        public const int UnnumberedPhase = -1;

        public List<ChargeBudgetRow> Rows = new List<ChargeBudgetRow>();
        public double TotalA;
        public double TotalB;
        public double TotalRatio = double.NaN;
        /// <summary>
        /// True only once both recordings have phase maps with at least one span; before that
        /// RefusalReason explains why.
        /// </summary>
        public bool Comparable;
        public bool HasUnnumbered;
        public string RefusalReason = "";
        public List<string> Warnings = new List<string>();
        public bool BaselineDoubt;
        public string BaselineDoubtWhich = "";

        /// <summary>
        /// Ratios are treated as meaningful only when neither recording's baseline is in doubt.
        /// </summary>
        public bool RatioBerarti { get { return !BaselineDoubt; } }

        public static ChargeBudget Build(WaveSignature sa, BootPhaseMap ma, WaveSignature sb, BootPhaseMap mb)
        {
            var budget = new ChargeBudget();
            // Any missing signature or map refuses the comparison and leaves Rows empty.
            if (sa == null || sb == null || ma == null || mb == null) {
                budget.RefusalReason = "one of the two recordings has no phase map.";
                return budget;
            }
            if (ma.Spans.Count == 0 || mb.Spans.Count == 0) {
                budget.RefusalReason = ma.Spans.Count == 0 && mb.Spans.Count == 0
                    ? "neither recording has enough markers to number a single phase."
                    : (ma.Spans.Count == 0 ? "this recording" : "the comparison recording") + " has too few markers to number a single phase.";
                return budget;
            }
            // Past the refusal checks, every later step only adds warnings and rows.
            budget.Comparable = true;

            bool doubtA = !ma.BaselineTrusted;
            bool doubtB = !mb.BaselineTrusted;
            if (doubtA || doubtB) {
                budget.BaselineDoubt = true;
                // "keduanya" stands for both; otherwise the letter of the one recording whose
                // baseline is not trusted.
                budget.BaselineDoubtWhich = doubtA && doubtB ? "keduanya" : doubtA ? "A" : "B";
                budget.Warnings.Add("ZERO LINE NOT TRUSTED in " + (doubtA && doubtB ? "BOTH recordings" : doubtA ? "this recording" : "the comparison recording") + ". Every charge in this table is the area ABOVE that file's idle, and on a board that draws steadily because of a fault, the idle IS the fault. The quiet stretches then count as work while the real events count as little. Read the numbers as sums, not as effort, and do not read the ratio column as a comparison of work.");
            }

            bool threeA = OpensOnMarkerThree(ma);
            bool threeB = OpensOnMarkerThree(mb);
            // The numbering note of each map decides whether phase 3 opened on marker #3 or #4,
            // and a mismatch is warned because phases 2 and 3 then cover different time.
            if (threeA != threeB) {
                budget.Warnings.Add("The two recordings are numbered DIFFERENTLY: phase 3 opens on marker #" + (threeA ? "3" : "4") + " here and marker #" + (threeB ? "3" : "4") + " in the comparison. Phase 2 and 3 therefore cover different stretches of time in the two files, and their charges are NOT measuring the same thing.");
            }

            // Idle current is compared only when both are positive. For 3 mA and 7 mA, 7 > 2 × 3,
            // so the warning is added.
            if (sa.IdleMilliAmps > 0 && sb.IdleMilliAmps > 0) {
                double low = Math.Min(sa.IdleMilliAmps, sb.IdleMilliAmps);
                if (Math.Max(sa.IdleMilliAmps, sb.IdleMilliAmps) > 2 * low) {
                    budget.Warnings.Add("Idle current differs by more than 2x between the two files (" + Fmt(sa.IdleMilliAmps) + " mA vs " + Fmt(sb.IdleMilliAmps) + " mA). Every charge below is measured ABOVE ITS OWN FILE'S idle, so the whole column is shifted, not just one row.");
                }
            }
            if (sa.SaturatedFraction > 0 || sb.SaturatedFraction > 0) {
                budget.Warnings.Add("At least one file touches the shunt ceiling, so its charge is UNDER-counted by an unknown amount. Ratios that involve a saturated stretch are lower bounds, not measurements.");
            }

            // Only phases 0 to 5 are looked up; a span with any other phase number is not given a
            // row here.
            for (int phase = 0; phase <= 5; phase++) {
                PhaseSpan pa = FindSpan(ma, phase);
                PhaseSpan pb = FindSpan(mb, phase);
                if (pa == null && pb == null) continue;
                var row = new ChargeBudgetRow();
                row.Phase = phase;
                // The name comes from A's span when both exist.
                row.Name = pa != null ? pa.Name : pb.Name;
                if (pa != null) {
                    row.InA = true;
                    row.ChargeA = ChargeOver(sa, pa.FirstSegment, pa.LastSegment);
                    row.DurationA = pa.EndMilliseconds - pa.StartMilliseconds;
                    // Segment indices are inclusive, so a span from segment 4 to 6 counts three
                    // segments.
                    row.SegmentsA = pa.LastSegment - pa.FirstSegment + 1;
                }
                if (pb != null) {
                    row.InB = true;
                    row.ChargeB = ChargeOver(sb, pb.FirstSegment, pb.LastSegment);
                    row.DurationB = pb.EndMilliseconds - pb.StartMilliseconds;
                    row.SegmentsB = pb.LastSegment - pb.FirstSegment + 1;
                }
                row.Ratio = RatioOf(row.ChargeA, row.ChargeB);
                budget.Rows.Add(row);
            }

            // -1 when no span has a last segment of 0 or more, in which case the rest starts at
            // segment 0.
            int lastA = LastNumberedSegment(ma);
            int lastB = LastNumberedSegment(mb);
            double restChargeA = ChargeOver(sa, lastA + 1, sa.Segments.Count - 1);
            double restChargeB = ChargeOver(sb, lastB + 1, sb.Segments.Count - 1);
            // Segments after the highest numbered one; for 10 segments and lastA = 7 this is 2.
            int restA = sa.Segments.Count - 1 - lastA;
            int restB = sb.Segments.Count - 1 - lastB;
            if (restA > 0 || restB > 0) {
                budget.HasUnnumbered = true;
                var rest = new ChargeBudgetRow();
                rest.Phase = UnnumberedPhase;
                rest.Name = "not numbered";
                if (restA > 0) {
                    rest.InA = true;
                    rest.ChargeA = restChargeA;
                    rest.SegmentsA = restA;
                }
                if (restB > 0) {
                    rest.InB = true;
                    rest.ChargeB = restChargeB;
                    rest.SegmentsB = restB;
                }
                rest.Ratio = RatioOf(rest.ChargeA, rest.ChargeB);
                budget.Rows.Add(rest);
            }

            // Only sides present in a row add to the totals, so NaN charges of missing phases
            // never reach the sums.
            for (int i = 0; i < budget.Rows.Count; i++) {
                if (budget.Rows[i].InA) budget.TotalA += budget.Rows[i].ChargeA;
                if (budget.Rows[i].InB) budget.TotalB += budget.Rows[i].ChargeB;
            }
            budget.TotalRatio = RatioOf(budget.TotalA, budget.TotalB);
            return budget;
        }

        private static bool OpensOnMarkerThree(BootPhaseMap map)
        {
            // Depends on the exact, case-sensitive phrase "opened by marker #3" in the map's
            // numbering note.
            return map.NumberingNote != null && map.NumberingNote.IndexOf("opened by marker #3", StringComparison.Ordinal) >= 0;
        }

        private static PhaseSpan FindSpan(BootPhaseMap map, int phase)
        {
            for (int i = 0; i < map.Spans.Count; i++)
                if (map.Spans[i].Phase == phase) return map.Spans[i];
            return null;
        }

        /// <summary>
        /// The highest last-segment index over all spans, not that of the last span in the list.
        /// </summary>
        private static int LastNumberedSegment(BootPhaseMap map)
        {
            int last = -1;
            for (int i = 0; i < map.Spans.Count; i++)
                if (map.Spans[i].LastSegment > last) last = map.Spans[i].LastSegment;
            return last;
        }

        private static double ChargeOver(WaveSignature sig, int first, int last)
        {
            // Indices are clamped to the segment list; when first is past last the loop does not
            // run and 0 is returned.
            if (sig.Segments == null) return 0;
            if (first < 0) first = 0;
            if (last >= sig.Segments.Count) last = sig.Segments.Count - 1;
            double sum = 0;
            for (int i = first; i <= last; i++) sum += sig.Segments[i].ChargeMicroCoulomb;
            return sum;
        }

        /// <summary>b / a, or NaN when either is missing or a is too small to divide by.</summary>
        private static double RatioOf(double a, double b)
        {
            if (double.IsNaN(a) || double.IsNaN(b)) return double.NaN;
            // A base below 100 in absolute value gives NaN. With a = 50 the result is NaN, and
            // with a = 200 and b = 300 it is 1.5.
            if (Math.Abs(a) < 100) return double.NaN;
            return b / a;
        }

        private static string Fmt(double v)
        {
            // Up to two decimals in the invariant culture; 2.5 prints as "2.5".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public ChargeBudget()
        {
        }
    }

    /// <summary>Satu baris per chipset.</summary>
    public sealed class BarisChipset
    {
        /// <summary>Apakah arah TERBACA?</summary>
        public bool PolaDiketahui
        {
            get
            {
                // Same rule as CaptureMeta.PolaDiketahui, but Pola is not lower-cased here, so the
                // comparison itself ignores case.
                return Pola.Length > 0
                    && !string.Equals(Pola, "unknown", StringComparison.OrdinalIgnoreCase);
            }
        }

        public string Chipset = "";
        public string Pabrikan = "";

        /// <summary>"positive" | "negative" | "unknown".</summary>
        public string Pola = "";

        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public string[] Alias = new string[0];

        public string Sumber = "";

        public string Catatan = "";

        public BarisChipset()
        {
        }

        public bool Contoh
        {
            get
            {
                // A source that begins with "CONTOH" in any case marks the row as an example.
                return Sumber.StartsWith("CONTOH", StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool Terperiksa
        {
            // A row counts as checked only when it is not an example and its source is not blank.
            get { return !Contoh && Sumber.Trim().Length > 0; }
        }
    }
}
