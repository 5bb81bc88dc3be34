/*
 * Builds an SVG schematic in which component boxes list their pins in titled sections and wires
 * run between boxes through the gaps between columns. AddComponent draws each box straight into
 * ComponentBuffer and OverlayBuffer and records where its pins sit, while AddWire only records
 * deduplicated wires and counts which pins act as sources or targets. LayOut runs lazily from
 * GetColumnHeights, CountColumnsLeftOf or RenderSvg. It groups boxes into columns by X, gives
 * wires vertical lanes in the gaps and free horizontal tracks, then writes paths into WireBuffer
 * and captions and pin-label chips into LabelBuffer. Boxes must exist before the wires that use
 * them, and every wire must be added before the first of those calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Maui.Graphics;

namespace PmicDiagram
{
    /// <summary>
    /// Holds the drawing state for one diagram; buffers, extents and the layout flag are never
    /// reset, so an instance is filled once and rendered once.
    /// </summary>
    internal sealed class BoardDiagram
    {
        /// <summary>
        /// Vertical pitch of one pin row; pin rectangles are 11 high, so adjacent rows are 2 apart.
        /// </summary>
        public const int RowHeight = 13;
        public const float MaxColumnHeight = 520f;
        public const float DefaultBoxWidth = 160f;
        /// <summary>
        /// Spacing between pin-label chips beside a wire's source; chips are 46 wide, leaving 8
        /// between neighbours, and LayOut reserves count × 54 + 10 to the right of the source
        /// column.
        /// </summary>
        private const float PinLabelPitch = 54f;

        /// <summary>
        /// Id prefixes FindBox tries in this order; the order decides which box wins when several
        /// share a name.
        /// </summary>
        private static readonly string[] BoxPrefixes = { "p:", "s:", "i:", "c:", "r:", "b:", "k:" };

        /// <summary>
        /// Output buffers that RenderSvg concatenates as wires, components, labels, overlay, so
        /// each later buffer paints on top of the earlier ones.
        /// </summary>
        public readonly StringBuilder ComponentBuffer = new StringBuilder(65536);
        public readonly StringBuilder WireBuffer = new StringBuilder(32768);
        public readonly StringBuilder LabelBuffer = new StringBuilder(16384);
        public readonly StringBuilder OverlayBuffer = new StringBuilder(4096);
        /// <summary>
        /// Every box keyed by the full id given to AddComponent; a repeated id replaces the entry,
        /// but the earlier box's markup stays in ComponentBuffer.
        /// </summary>
        public readonly Dictionary<string, ComponentBox> BoxesByName = new Dictionary<string, ComponentBox>(StringComparer.Ordinal);
        /// <summary>
        /// Running bottom and right extents of everything drawn; RenderSvg sizes the canvas from
        /// them, and LayOut extends them for tracks and lanes.
        /// </summary>
        public float MaxBottom;
        public float MaxRight;
        /// <summary>
        /// When true, AppendPins shows each pin's Subtitle beside its label, shortening the label
        /// to make room.
        /// </summary>
        public bool ShowPinLabels;
        /// <summary>
        /// FindFreeTrack's nearby search skips track coordinates at or below this value; its
        /// fallback search does not check it.
        /// </summary>
        public float MinTrackX = 24f;
        /// <summary>
        /// When true, arrowheads are drawn as separate filled paths instead of marker references on
        /// the wire path.
        /// </summary>
        public bool ShowArrows;
        /// <summary>
        /// Extra regions tracks must avoid, read as (left, top, right, bottom); IsTrackFree pads
        /// them by 3 above and below.
        /// </summary>
        public readonly List<(float, float, float, float)> ObstacleRects = new List<(float, float, float, float)>();
        /// <summary>
        /// Optional per-pin (source, target) counts keyed as box id, a U+0001 separator and pin
        /// name, the same form SisiTerpakai produces; PlaceOnRight reads them to choose a pin's
        /// side.
        /// </summary>
        public Dictionary<string, (int, int)> SideHints;
        /// <summary>
        /// Optional per-column heights read by GetColumnHeight; indices outside the array fall back
        /// to 520.
        /// </summary>
        public float[] ColumnHeightHints;

        /// <summary>
        /// Per-pin (source, target) use counts built up by CountSide as wires are added.
        /// </summary>
        private readonly Dictionary<string, (int, int)> usedSides = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        /// <summary>
        /// Per-column widths computed by LayOut; stays empty until layout runs with at least one
        /// wire.
        /// </summary>
        private float[] columnWidths = new float[0];
        private readonly List<Wire> wires = new List<Wire>();
        /// <summary>
        /// Horizontal track claims as (y, minX, maxX); LayOut swaps in its own list so
        /// CountColumnsLeftOf sees the tracks just placed.
        /// </summary>
        private List<(float, float, float)> placedTracks = new List<(float, float, float)>();
        /// <summary>
        /// Dedupe keys of accepted wires, built in AddWire.
        /// </summary>
        private readonly HashSet<string> wireKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set by the first LayOut call that finds wires; later calls then do nothing.
        /// </summary>
        private bool laidOut;

        /// <summary>
        /// Looks the name up under each prefix in turn and returns the first box whose PinRects has
        /// the pin; with no pin the first box found wins. If boxes exist but none has the pin, the
        /// first found is returned, e.g. only "p:U1" without VDD still returns "p:U1". Null or
        /// empty names give null.
        /// </summary>
        public ComponentBox FindBox(string name, string pin = null)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            ComponentBox fallback = null;
            foreach (var prefix in BoxPrefixes)
            {
                if (BoxesByName.TryGetValue(prefix + name, out var box))
                {
                    if (pin == null || box.PinRects.ContainsKey(pin))
                        return box;
                    if (fallback == null)
                        fallback = box;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Number of wires accepted by AddWire, after duplicates were dropped.
        /// </summary>
        public int JumlahKabel =>
            wires.Count;

        /// <summary>
        /// Draws a box at (x, y) with a header and one section per non-empty group, registers it
        /// under id and returns it with Height and pin rectangles filled in. The returned box is
        /// what AddWire and FindBox later use as a wire end.
        /// </summary>
        public ComponentBox AddComponent(string id, float x, float y, float width, string title, string value, string subtitle, List<ComponentGroup> groups, int maxRows = 40, string stroke = null, string tint = null)
        {
            var box = new ComponentBox
            {
                Id = id,
                X = x,
                Y = y,
                Width = width
            };
            // Sections start 62 below the box top, leaving room for the title, value and subtitle
            // lines.
            var top = y + 62f;
            var sections = new StringBuilder();
            // Sections are inset 11 per side and pin rows 18 per side, so rows get the width minus
            // 36, e.g. 124 for a 160-wide box.
            var inner = width - 36f;
            const float gap = 6f;
            foreach (var group in groups)
            {
                // Empty groups draw nothing, not even a header, and take no height.
                if (group.Pins.Count == 0)
                    continue;
                var leftPins = new List<NetPin>();
                var rightPins = new List<NetPin>();
                foreach (var pin in group.Pins)
                    (PlaceOnRight(id, pin) ? rightPins : leftPins).Add(pin);
                // Each side shows at most maxRows pins; the rest are summed in a "+N …" line that
                // takes one extra row.
                int leftRows = Math.Min(leftPins.Count, maxRows);
                int rightRows = Math.Min(rightPins.Count, maxRows);
                bool overflow = leftPins.Count > leftRows || rightPins.Count > rightRows;
                int rows = Math.Max(leftRows, rightRows);
                // Section height is a 22 header, one 13 row per shown pin, an optional overflow
                // row and 6 padding; e.g. 50 left and 3 right pins with maxRows 40 give 22 + 520 +
                // 13 + 6 = 561.
                float sectionHeight = 22 + rows * RowHeight + (overflow ? RowHeight : 0) + 6;
                // Dashed groups get a dashed outline and their header shows no pin count.
                if (group.IsDashed)
                    sections.Append("<rect x=\"").Append(PmicRenderer.FormatNumber(x + 11f)).Append("\" y=\"").Append(PmicRenderer.FormatNumber(top)).Append("\" width=\"").Append(PmicRenderer.FormatNumber(width - 22f)).Append("\" height=\"").Append(PmicRenderer.FormatNumber(sectionHeight)).Append("\" rx=\"9\" fill=\"var(--sec-bg)\" stroke=\"var(--sec-s)\" stroke-dasharray=\"4 3\"/>");
                else
                    sections.Append(PmicRenderer.RectMarkup(x + 11f, top, width - 22f, sectionHeight, 9, "var(--sec-bg)", "var(--sec-s)", null));
                // The tint is a translucent layer over the section, with pointer events off so pin
                // hover and clicks still reach the pins.
                if (tint != null)
                    sections.Append("<rect x=\"").Append(PmicRenderer.FormatNumber(x + 11f)).Append("\" y=\"").Append(PmicRenderer.FormatNumber(top)).Append("\" width=\"").Append(PmicRenderer.FormatNumber(width - 22f)).Append("\" height=\"").Append(PmicRenderer.FormatNumber(sectionHeight)).Append("\" rx=\"9\" fill=\"").Append(tint).Append("\" fill-opacity=\".10\" pointer-events=\"none\"/>");
                PmicRenderer.AppendText(sections, x + 22f, top + 15f, group.Title + (group.IsDashed ? "" : "  " + group.Pins.Count), "var(--sec)", 9f, "700", "start", 1.4f, false);
                // Records each section's top by group title; a repeated title keeps the last
                // section's top.
                box.PinOffsets[group.Title] = top;
                // A side takes the full inner width when the other side is empty, otherwise half
                // of it minus a 6 gap; with inner 124 both halves are 59.
                float leftWidth = rightRows == 0 ? inner : (inner - gap) / 2f;
                float rightWidth = leftRows == 0 ? inner : (inner - gap) / 2f;
                AppendPins(sections, box, leftPins, leftRows, x + 18f, top + 22f, leftWidth, false, ShowPinLabels);
                // The right column's left edge is the inner right edge minus its width, e.g. x +
                // 18 + 124 − 59 = x + 83, leaving 6 after the left column ending at x + 77.
                AppendPins(sections, box, rightPins, rightRows, x + 18f + inner - rightWidth, top + 22f, rightWidth, true, ShowPinLabels);
                if (overflow)
                {
                    float moreY = top + 22f + rows * RowHeight;
                    if (leftPins.Count > leftRows)
                        PmicRenderer.AppendText(sections, x + 22f, moreY + 8.5f, "+" + (leftPins.Count - leftRows) + " …", "var(--sub)", 7f, "700", "start", 0f, false);
                    if (rightPins.Count > rightRows)
                        PmicRenderer.AppendText(sections, x + width - 22f, moreY + 8.5f, "+" + (rightPins.Count - rightRows) + " …", "var(--sub)", 7f, "700", "end", 0f, false);
                }
                // Sections are stacked with 8 between them.
                top += sectionHeight + 8f;
            }
            // Height covers the last section plus 6 with a floor of 70; a box with no drawn
            // sections gets 62 + 6 = 68, raised to 70.
            box.Height = Math.Max(top - y + 6f, 70f);
            // The frame is appended before the sections below, so sections paint over it.
            ComponentBuffer.Append("<rect x=\"").Append(PmicRenderer.FormatNumber(x)).Append("\" y=\"").Append(PmicRenderer.FormatNumber(y)).Append("\" width=\"").Append(PmicRenderer.FormatNumber(width)).Append("\" height=\"").Append(PmicRenderer.FormatNumber(box.Height)).Append("\" rx=\"14\" fill=\"var(--die)\" stroke=\"").Append(stroke ?? "var(--dieS)").Append("\" stroke-width=\"2\"/>");
            if (tint != null)
                ComponentBuffer.Append("<rect x=\"").Append(PmicRenderer.FormatNumber(x)).Append("\" y=\"").Append(PmicRenderer.FormatNumber(y)).Append("\" width=\"").Append(PmicRenderer.FormatNumber(width)).Append("\" height=\"").Append(PmicRenderer.FormatNumber(box.Height)).Append("\" rx=\"14\" fill=\"").Append(tint).Append("\" fill-opacity=\".16\" pointer-events=\"none\"/>");
            // Title length scales with width, e.g. 160 / 11 gives 14 characters; the subtitle
            // below gets 160 / 7.5, i.e. 21.
            PmicRenderer.AppendText(ComponentBuffer, x + 20f, y + 30f, PmicRenderer.Truncate(title, (int)(width / 11f)), "var(--jdl)", 11f, "700", "start", 1.2f, false);
            if (!string.IsNullOrEmpty(value))
                PmicRenderer.AppendText(ComponentBuffer, x + width - 18f, y + 30f, PmicRenderer.Truncate(value, 22), "var(--ink)", 14f, "700", "end", 0.8f, false);
            if (!string.IsNullOrEmpty(subtitle))
                PmicRenderer.AppendText(ComponentBuffer, x + 20f, y + 49f, PmicRenderer.Truncate(subtitle, (int)(width / 7.5f)), "var(--ink)", 12f, "700", "start", 0.6f, false);
            ComponentBuffer.Append(sections);
            // Registered only after AppendPins filled PinRects and NetNames, which the overlay's
            // data-nets reads.
            BoxesByName[id] = box;
            // Titled boxes get two overlay buttons at the top-right corner: one carries the title
            // in data-ic, the other 24 to its left carries the title and every net name joined
            // with "|".
            if (!string.IsNullOrEmpty(title))
                OverlayBuffer.Append("<g class=\"cari\" data-ic=\"").Append(PmicRenderer.EscapeXml(title)).Append("\" transform=\"translate(").Append(FormatNumber(x + width)).Append(',').Append(FormatNumber(y)).Append(")\"><title>").Append(PmicRenderer.EscapeXml(Valrorio.Lite.App.Bahasa.Translate("Cari letak IC ini di boardview") + " · " + title)).Append("</title><circle r=\"9\" class=\"cb\"/><circle r=\"4\" class=\"cr\"/>").Append("<path d=\"M0-7V-4M0 4V7M-7 0H-4M4 0H7\" class=\"cr\"/><circle r=\"1.4\" class=\"cd\"/></g>");
            if (!string.IsNullOrEmpty(title))
                OverlayBuffer.Append("<g class=\"semua\" data-all=\"").Append(PmicRenderer.EscapeXml(title)).Append("\" data-nets=\"").Append(PmicRenderer.EscapeXml(string.Join("|", box.NetNames))).Append("\" transform=\"translate(").Append(FormatNumber(x + width - 24f)).Append(',').Append(FormatNumber(y)).Append(")\"><title>").Append(PmicRenderer.EscapeXml(Valrorio.Lite.App.Bahasa.Translate("Tampilkan semua netname IC ini di boardview") + " · " + title)).Append("</title><circle r=\"9\" class=\"sb\"/>").Append("<path d=\"M-4-3H4M-4 0H4M-4 3H4\" class=\"sr\"/></g>");
            // Extents grow only here and in LayOut; RenderSvg pads them for the canvas size.
            MaxBottom = Math.Max(MaxBottom, y + box.Height);
            MaxRight = Math.Max(MaxRight, x + width);
            return box;
        }

        /// <summary>
        /// Exposes the source and target counts gathered while adding wires, keyed like SideHints.
        /// </summary>
        public Dictionary<string, (int, int)> SisiTerpakai =>
            usedSides;

        /// <summary>
        /// Hint counts win over the pin's own weight: more source uses than target uses puts the
        /// pin right, otherwise any target use puts it left. With no hint, or zero counts on both
        /// sides, a positive SideWeight decides.
        /// </summary>
        private bool PlaceOnRight(string id, NetPin pin)
        {
            string text = pin.AltName ?? pin.NetName;
            if (text != null && SideHints != null && SideHints.TryGetValue(id + "\u0001" + text, out (int, int) value))
            {
                if (value.Item1 > value.Item2)
                    return true;
                if (value.Item2 > 0)
                    return false;
            }
            return pin.SideWeight > 0;
        }

        /// <summary>
        /// Draws the first count pins in rows from top and, for pins with a net, adds a hover
        /// rectangle and registers its position on the box. Pins without a net still get their
        /// label text but cannot be found by wires.
        /// </summary>
        private static void AppendPins(StringBuilder output, ComponentBox box, List<NetPin> pins, int count, float x, float top, float width, bool alignRight, bool showSubtitles)
        {
            // Character budget from the column width at about 4.6 per character, never below 12;
            // width 59 gives 11, raised to 12, and width 124 gives 25.
            int maxChars = Math.Max(12, (int)((width - 8f) / 4.6f));
            for (int i = 0; i < count; i++)
            {
                NetPin pin = pins[i];
                float rowY = top + (float)(i * RowHeight);
                // Only pins with a net get the rectangle, the data attributes and an entry in
                // PinRects and NetNames.
                if (pin.NetName != null)
                {
                    // Hover info is the Note alone when there is no Subtitle, otherwise Subtitle
                    // and Note joined with " · ".
                    string info = (string.IsNullOrEmpty(pin.Subtitle) ? (pin.Note ?? "") : (pin.Subtitle + " · " + pin.Note));
                    output.Append("<rect x=\"").Append(PmicRenderer.FormatNumber(x)).Append("\" y=\"").Append(PmicRenderer.FormatNumber(rowY)).Append("\" width=\"").Append(PmicRenderer.FormatNumber(width)).Append("\" height=\"").Append(11)
                        .Append("\" rx=\"3\" fill=\"var(--leaf)\" stroke=\"var(--leafS)\" class=\"lf\" data-nt=\"")
                        .Append(PmicRenderer.EscapeXml(pin.NetName))
                        .Append("\" data-info=\"")
                        .Append(PmicRenderer.EscapeXml(info))
                        .Append("\"");
                    // The owner attribute is added only when the box id yields one.
                    string owner = OwnerFromId(box.Id);
                    if (owner != null)
                        output.Append(" data-ow=\"").Append(PmicRenderer.EscapeXml(owner)).Append("\"");
                    output.Append("/>");
                    // AltName takes precedence as the lookup key; the first rectangle for a key is
                    // kept, so a repeated pin name resolves to its first row.
                    string rectKey = pin.AltName ?? pin.NetName;
                    if (!box.PinRects.ContainsKey(rectKey))
                        box.PinRects[rectKey] = new RectF(x, rowY, width, 11f);
                    // NetNames keeps each net once, in first-seen order.
                    if (!box.NetNames.Contains(pin.NetName))
                        box.NetNames.Add(pin.NetName);
                }
                // Dimmed pins use the secondary text colour.
                string labelColor = ((!pin.IsDimmed) ? "var(--ink)" : "var(--sub)");
                string subtitle = (showSubtitles ? (pin.Subtitle ?? "") : "");
                // The subtitle takes at most half the budget (at least 6), and the label keeps the
                // rest minus 2 but never under 8; e.g. budget 25 and a 5-character subtitle leave
                // 18 for the label.
                if (subtitle.Length > 0)
                    subtitle = PmicRenderer.Truncate(subtitle, Math.Max(6, maxChars / 2));
                int labelChars = ((subtitle.Length > 0) ? Math.Max(8, maxChars - subtitle.Length - 2) : maxChars);
                // Right-side pins put the label against the right edge and the subtitle at the
                // left, mirroring left-side pins.
                if (alignRight)
                {
                    PmicRenderer.AppendText(output, x + width - 4f, rowY + 8.5f, PmicRenderer.Truncate(pin.Label, labelChars), labelColor, 7.5f, "600", "end", 0f, false);
                    if (subtitle.Length > 0)
                        PmicRenderer.AppendText(output, x + 4f, rowY + 8.5f, subtitle, "var(--sub)", 6.8f, "700", "start", 0f, false);
                }
                else
                {
                    PmicRenderer.AppendText(output, x + 4f, rowY + 8.5f, PmicRenderer.Truncate(pin.Label, labelChars), labelColor, 7.5f, "600", "start", 0f, false);
                    if (subtitle.Length > 0)
                        PmicRenderer.AppendText(output, x + width - 4f, rowY + 8.5f, subtitle, "var(--sub)", 6.8f, "700", "end", 0f, false);
                }
            }
        }

        /// <summary>
        /// Returns the text after the first colon, e.g. "p:U1" gives "U1"; returns null when there
        /// is no colon, nothing follows it, or the text contains "|".
        /// </summary>
        private static string OwnerFromId(string id)
        {
            int index = id.IndexOf(':');
            if (index < 0)
                return null;
            string result = id.Substring(index + 1);
            return (result.Length == 0 || result.Contains("|")) ? null : result;
        }

        /// <summary>Pin pada kotak dengan sumbu-Y tertentu → nama pin (null bila tidak terdeteksi).</summary>
        private static string PinAtY(ComponentBox box, float y)
        {
            // Matches a rectangle whose top + 5 lies within 0.5 of y, the same centre
            // GetPinCenterY returns; the first match in dictionary order wins.
            foreach (KeyValuePair<string, RectF> item in box.PinRects)
            {
                if (Math.Abs(item.Value.Y + 5f - y) < 0.5f)
                    return item.Key;
            }
            return null;
        }

        /// <summary>
        /// Adds one to the source or target count of the pin, named directly or found from y. When
        /// neither resolves, the wire is not counted.
        /// </summary>
        private void CountSide(ComponentBox box, float y, bool isSource, string pin = null)
        {
            string text = ((!string.IsNullOrEmpty(pin)) ? pin : PinAtY(box, y));
            if (text != null)
            {
                string key = box.Id + "\u0001" + text;
                usedSides.TryGetValue(key, out var value);
                usedSides[key] = (isSource ? (value.Item1 + 1, value.Item2) : (value.Item1, value.Item2 + 1));
            }
        }

        /// <summary>
        /// Writes one wire path. Thick wires never get arrows; hidden paths are fully transparent
        /// and stop after data-net, so they carry no info or markers.
        /// </summary>
        private void AppendWirePath(string path, string color, string net, string info, bool hasArrow, bool isThick = false, bool twoWay = false, bool hidden = false)
        {
            bool arrowed = hasArrow && !isThick;
            WireBuffer.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"")
                .Append(color)
                .Append("\" stroke-width=\"")
                .Append(isThick ? "5" : "1.5")
                .Append("\" opacity=\"")
                .Append(hidden ? "0" : (isThick ? ".55" : ".75"))
                .Append("\" class=\"")
                .Append(arrowed ? (twoWay ? "wr dua" : "wr") : "wr tanpa")
                .Append("\" data-net=\"")
                .Append(PmicRenderer.EscapeXml(net ?? ""))
                .Append("\"");
            if (hidden)
            {
                WireBuffer.Append("/>");
                return;
            }
            WireBuffer.Append(" data-info=\"").Append(PmicRenderer.EscapeXml(info ?? "")).Append("\"");
            // Marker ids come from the colour minus its first character, so the colour must have a
            // matching marker defined in RenderSvg; with ShowArrows on, LayOut draws heads itself
            // instead.
            if (arrowed && !ShowArrows)
                WireBuffer.Append(" marker-end=\"url(#m").Append(color.Substring(1)).Append(")\"");
            if (arrowed & twoWay && !ShowArrows)
                WireBuffer.Append(" marker-start=\"url(#m").Append(color.Substring(1)).Append(")\"");
            WireBuffer.Append("/>");
        }

        /// <summary>
        /// Draws a filled triangle pointing from dari towards ujung. Its tip sits 1 past ujung, its
        /// base 9 back with half-width 5; e.g. dari (0,0) and ujung (10,0) give points (1,−5),
        /// (11,0), (1,5). Segments shorter than 0.01 draw nothing, which avoids dividing by zero.
        /// </summary>
        private static void AppendArrowHead(StringBuilder output, (float X, float Y) ujung, (float X, float Y) dari, string color)
        {
            float dx = ujung.X - dari.X;
            float dy = ujung.Y - dari.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (!(length < 0.01f))
            {
                float ux = dx / length;
                float uy = dy / length;
                float baseX = ujung.X - 9f * ux;
                float baseY = ujung.Y - 9f * uy;
                output.Append("<path d=\"M").Append(FormatNumber(baseX + 5f * uy)).Append(' ').Append(FormatNumber(baseY - 5f * ux))
                    .Append(" L")
                    .Append(FormatNumber(ujung.X + ux))
                    .Append(' ')
                    .Append(FormatNumber(ujung.Y + uy))
                    .Append(" L")
                    .Append(FormatNumber(baseX - 5f * uy))
                    .Append(' ')
                    .Append(FormatNumber(baseY + 5f * ux))
                    .Append(" Z\" fill=\"")
                    .Append(color)
                    .Append("\" opacity=\".75\" pointer-events=\"none\"/>");
            }
        }

        /// <summary>
        /// Returns the hinted height for the column, or 520 when there are no hints or the index is
        /// out of range.
        /// </summary>
        public float GetColumnHeight(int column)
        {
            if (ColumnHeightHints == null || column < 0 || column >= ColumnHeightHints.Length)
                return 520f;
            return ColumnHeightHints[column];
        }

        /// <summary>
        /// Triggers layout and returns the per-column widths it computed; the array is empty when
        /// no wires exist.
        /// </summary>
        public float[] GetColumnHeights()
        {
            LayOut();
            return columnWidths;
        }

        /// <summary>
        /// Triggers layout, then counts distinct placed track coordinates below limit, rounded to
        /// whole units so tracks within rounding of each other count once.
        /// </summary>
        public int CountColumnsLeftOf(float limit)
        {
            LayOut();
            return placedTracks.Where(h => h.Item1 < limit).Select(h => (int)Math.Round(h.Item1)).Distinct().Count();
        }

        /// <summary>
        /// Records a wire from the right edge of from at fromY to the left edge of to at toY;
        /// nothing is drawn until LayOut. Direction −1 reverses the drawn path and 2 adds arrows at
        /// both ends. fromPin and toPin name pins for side counting, otherwise the pin is found
        /// from the y value.
        /// </summary>
        public void AddWire(ComponentBox from, float fromY, ComponentBox to, float toY, string color, string net, string info, bool hasArrow, List<string> pinLabels = null, bool isThick = false, int direction = 1, string caption = null, string fromPin = null, string toPin = null, IEnumerable<string> extraNets = null)
        {
            // Missing ends and wires from a box to itself are dropped without notice.
            if (from == null || to == null || from == to)
                return;
            // Two wires with the same boxes, net and y values to two decimals count as one; a
            // second wire differing only in colour, info or arrows is ignored, e.g. toY 100.001
            // and 100.004 both give "100".
            string item = from.Id + "\u0001" + to.Id + "\u0001" + net + "\u0001" + FormatNumber(fromY) + "\u0001" + FormatNumber(toY);
            if (!wireKeys.Add(item))
                return;
            // Counting happens only for accepted wires, so duplicates do not inflate SisiTerpakai.
            CountSide(from, fromY, true, fromPin);
            CountSide(to, toY, false, toPin);
            // Empty label lists become null, which LayOut reads as no chips; extra nets drop empty
            // names, the wire's own net and repeats.
            wires.Add(new Wire
            {
                From = from,
                To = to,
                FromY = fromY,
                ToY = toY,
                Color = color,
                Net = net ?? "",
                Info = info,
                HasArrow = hasArrow,
                PinLabels = ((pinLabels != null && pinLabels.Count > 0) ? pinLabels : null),
                IsThick = isThick,
                Direction = direction,
                Caption = caption,
                ExtraNets = ((extraNets != null) ? extraNets.Where(other => !string.IsNullOrEmpty(other) && other != net).Distinct().ToList() : null)
            });
        }

        /// <summary>
        /// Routes every wire in one pass and writes the results into the buffers. Gap k is the
        /// space right of column k, and gap −1 is the space left of the first column.
        /// </summary>
        private void LayOut()
        {
            // Runs at most once: later calls stop here, so wires added after the first call with
            // wires are never routed or drawn. With no wires nothing is set and a later call can
            // still lay out.
            if (laidOut || wires.Count == 0)
                return;
            laidOut = true;
            var columnXs = new List<float>();
            // Sorted box X values form columns: a value more than 1 past the previous column start
            // opens a new one, e.g. 40, 40.5 and 300 give columns at 40 and 300.
            foreach (float boxX in BoxesByName.Values.Select(box => box.X).OrderBy(value => value))
            {
                if (columnXs.Count == 0 || boxX - columnXs[columnXs.Count - 1] > 1f)
                    columnXs.Add(boxX);
            }
            int columnCount = columnXs.Count;
            var columnRight = new float[columnCount];
            var boxColumns = new Dictionary<ComponentBox, int>();
            foreach (ComponentBox box in BoxesByName.Values)
                boxColumns[box] = ColumnIndexAt(box.X);
            // Each box blocks its column for its height plus 8 above and below.
            List<(int, float, float)> boxObstacles = BoxesByName.Values.Select(BoxObstacle).ToList();
            foreach (ComponentBox box in BoxesByName.Values)
                columnRight[ColumnOf(box)] = Math.Max(columnRight[ColumnOf(box)], box.X + box.Width);
            var columnExtra = new float[columnCount];
            // A column whose wires carry pin labels is widened by the longest chip row, e.g. three
            // labels reserve 3 × 54 + 10 = 172.
            foreach (Wire wire in wires)
            {
                if (wire.PinLabels != null)
                {
                    int column = ColumnOf(wire.From);
                    columnExtra[column] = Math.Max(columnExtra[column], (float)wire.PinLabels.Count * PinLabelPitch + 10f);
                }
            }
            var spanByKey = new Dictionary<string, TrackSpan>(StringComparer.Ordinal);
            var trackClaims = new List<(float, float, float)>();
            var trackCache = new Dictionary<string, float>(StringComparer.Ordinal);
            // Published before routing so CountColumnsLeftOf reads the same list IsTrackFree
            // fills.
            placedTracks = trackClaims;
            foreach (Wire wire in wires)
            {
                int fromColumn = ColumnOf(wire.From);
                int toColumn = ColumnOf(wire.To);
                // Wires sharing source box, net and source y share one vertical segment, which
                // grows to cover every y it must reach.
                string spanKey = "T|" + wire.From.Id + "|" + wire.Net + "|" + FormatNumber(wire.FromY);
                wire.SourceSpan = GetOrAddSpan(spanKey, fromColumn, true);
                wire.SourceSpan.Extend(wire.FromY);
                // A target in the next column needs only that shared segment stretched to toY,
                // with no track or target span.
                if (toColumn == fromColumn + 1)
                {
                    wire.SourceSpan.Extend(wire.ToY);
                    continue;
                }
                // Otherwise the wire leaves through its source gap, crosses on a horizontal track
                // and drops to toY in the gap just left of the target column.
                int lastColumn = toColumn - 1;
                // The track spans from the nearer gap start to the farther gap end, covering both
                // gaps whichever way the wire runs.
                float minX = Math.Min(ColumnEndX(fromColumn), ColumnEndX(lastColumn));
                float maxX = Math.Max(ColumnNextX(fromColumn), ColumnNextX(lastColumn));
                // Wires from one source segment into the same target gap reuse a single track,
                // which is claimed once.
                string trackKey = spanKey + "|" + lastColumn;
                if (!trackCache.TryGetValue(trackKey, out var trackY))
                {
                    // Forward wires check boxes in the columns strictly between the two gaps;
                    // backward or same-column wires check the target column through the source
                    // column. The search starts at toY, so the track sits near the target pin when
                    // free.
                    trackY = ((toColumn > fromColumn)
                        ? FindFreeTrack(wire.ToY, fromColumn + 1, toColumn - 1, minX, maxX)
                        : FindFreeTrack(wire.ToY, toColumn, fromColumn, minX, maxX));
                    trackCache[trackKey] = trackY;
                    trackClaims.Add((trackY, minX, maxX));
                }
                // TrackX holds the track's y coordinate.
                wire.TrackX = trackY;
                wire.SourceSpan.Extend(trackY);
                // Target segments belong to the left side of their gap and reach from the track to
                // toY.
                wire.TargetSpan = GetOrAddSpan("D|" + wire.To.Id + "|" + wire.Net + "|" + FormatNumber(wire.ToY), lastColumn, false);
                wire.TargetSpan.Extend(trackY);
                wire.TargetSpan.Extend(wire.ToY);
            }
            float rightmost = 0f;
            columnWidths = new float[columnCount];
            // Base width per column is 140, or the label reserve plus 60 when that is larger.
            for (int i = 0; i < columnCount; i++)
                columnWidths[i] = Math.Max(140f, columnExtra[i] + 60f);
            // In each gap, source segments take lanes counted from the left edge and target
            // segments from the right edge; within a side, segments share a lane only when their y
            // ranges do not overlap.
            foreach (IGrouping<int, TrackSpan> group in spanByKey.Values.GroupBy(span => span.Index))
            {
                Dictionary<TrackSpan, int> rightLanes = AssignLanes(group.Where(span => span.IsRightSide));
                Dictionary<TrackSpan, int> leftLanes = AssignLanes(group.Where(span => !span.IsRightSide));
                float start = ColumnEndX(group.Key) + 14f;
                float end = ColumnNextX(group.Key) - 14f;
                // Counts segments, not distinct lanes, since the dictionaries hold one entry per
                // segment.
                int laneCount = Math.Max(1, rightLanes.Count + leftLanes.Count);
                // Lane spacing is the free width per segment clamped to 1.5–6; e.g. start 214, end
                // 286 and 4 segments give 72 / 4 = 18, clamped to 6, so source lanes sit at 214,
                // 220, … and target lanes at 286, 280, ….
                float step = Math.Max(1.5f, Math.Min(6f, (end - start) / (float)laneCount));
                foreach (KeyValuePair<TrackSpan, int> lane in rightLanes)
                    lane.Key.Position = start + (float)lane.Value * step;
                foreach (KeyValuePair<TrackSpan, int> lane in leftLanes)
                    lane.Key.Position = end - (float)lane.Value * step;
                foreach (TrackSpan span in group)
                    rightmost = Math.Max(rightmost, span.Position);
                // The gap −1 has no column entry; otherwise the width grows to fit the lanes,
                // capped at 520, e.g. a 172 reserve and 4 segments give 172 + 28 + 24 + 40 = 264.
                if (group.Key >= 0 && group.Key < columnCount)
                    columnWidths[group.Key] = Math.Min(520f, Math.Max(columnWidths[group.Key], columnExtra[group.Key] + 28f + laneCount * 6 + 40f));
            }
            MaxRight = Math.Max(MaxRight, rightmost + 20f);
            HashSet<string> captionKeys = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder arrowHeads = new StringBuilder();
            // Marks where this pass's wire paths start, so arrowheads can be placed ahead of them.
            int length = WireBuffer.Length;
            foreach (Wire wire in wires)
            {
                // The polyline leaves the source's right edge, runs to the source segment, then
                // either drops straight to toY or goes by the track to the target segment, and
                // ends at the target's left edge.
                float startX = wire.From.X + wire.From.Width;
                float endX = wire.To.X;
                List<(float, float)> points = new List<(float, float)>
                {
                    (startX, wire.FromY),
                    (wire.SourceSpan.Position, wire.FromY)
                };
                if (wire.TargetSpan == null)
                    points.Add((wire.SourceSpan.Position, wire.ToY));
                else
                {
                    points.Add((wire.SourceSpan.Position, wire.TrackX));
                    points.Add((wire.TargetSpan.Position, wire.TrackX));
                    points.Add((wire.TargetSpan.Position, wire.ToY));
                    MaxBottom = Math.Max(MaxBottom, wire.TrackX);
                }
                points.Add((endX, wire.ToY));
                // Reversing makes the path start at the target, so marker-end and the drawn head
                // land on the source.
                if (wire.Direction == -1)
                    points.Reverse();
                StringBuilder path = new StringBuilder();
                for (int j = 0; j < points.Count; j++)
                    path.Append((j == 0) ? "M" : " L").Append(FormatNumber(points[j].Item1)).Append(' ')
                        .Append(FormatNumber(points[j].Item2));
                AppendWirePath(path.ToString(), wire.Color, wire.Net, wire.Info, wire.HasArrow, wire.IsThick, wire.Direction == 2);
                // Heads follow the direction of the last segment and, for two-way wires, of the
                // first.
                if (ShowArrows && wire.HasArrow && !wire.IsThick)
                {
                    AppendArrowHead(arrowHeads, points[points.Count - 1], points[points.Count - 2], wire.Color);
                    if (wire.Direction == 2)
                        AppendArrowHead(arrowHeads, points[0], points[1], wire.Color);
                }
                // Each extra net gets an invisible copy of the same path whose data-net carries
                // that net.
                if (wire.ExtraNets != null)
                {
                    foreach (string extraNet in wire.ExtraNets)
                        AppendWirePath(path.ToString(), wire.Color, extraNet, wire.Info, wire.HasArrow, wire.IsThick, wire.Direction == 2, hidden: true);
                }
                // One caption per target box and target y, from the first wire that has one; it
                // sits midway along the final horizontal run, 5 above it.
                if (!string.IsNullOrEmpty(wire.Caption) && captionKeys.Add(wire.To.Id + "|" + FormatNumber(wire.ToY)))
                {
                    float captionX = (((wire.TargetSpan == null) ? wire.SourceSpan.Position : wire.TargetSpan.Position) + endX) / 2f;
                    LabelBuffer.Append("<text x=\"").Append(FormatNumber(captionX)).Append("\" y=\"").Append(FormatNumber(wire.ToY - 5f))
                        .Append("\" fill=\"")
                        .Append(wire.Color)
                        .Append("\" font-size=\"7.5\" font-weight=\"700\" text-anchor=\"middle\"")
                        .Append(" paint-order=\"stroke\" stroke=\"var(--bg)\" stroke-width=\"3\"")
                        .Append(" font-family=\"ui-monospace,Consolas,monospace\" class=\"nl\">")
                        .Append(PmicRenderer.EscapeXml(wire.Caption))
                        .Append("</text>");
                }
            }
            // Arrowheads are inserted ahead of all paths written in this pass, so the paths paint
            // over them.
            if (arrowHeads.Length > 0)
                WireBuffer.Insert(length, arrowHeads.ToString());
            // Chips sit in a row right of the source box at the source y, one per label index;
            // repeats with the same box, y, index and text are drawn once.
            HashSet<string> pinLabelKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (Wire wire in wires)
            {
                if (wire.PinLabels == null)
                    continue;
                for (int i = 0; i < wire.PinLabels.Count; i++)
                {
                    if (pinLabelKeys.Add(wire.From.Id + "|" + FormatNumber(wire.FromY) + "|" + i + "|" + wire.PinLabels[i]))
                    {
                        // Chip i starts 8 past the box edge plus i × 54; e.g. i = 2 starts 116
                        // out, inside the 172 reserved for three labels.
                        float labelX = wire.From.X + wire.From.Width + 8f + (float)i * PinLabelPitch;
                        LabelBuffer.Append("<rect x=\"").Append(FormatNumber(labelX)).Append("\" y=\"").Append(FormatNumber(wire.FromY - 6f))
                            .Append("\" width=\"")
                            .Append(FormatNumber(46f))
                            .Append("\" height=\"12\" rx=\"2\" fill=\"var(--die)\" stroke=\"")
                            .Append(wire.Color)
                            .Append("\" stroke-width=\"1\" pointer-events=\"none\"/>");
                        LabelBuffer.Append("<text x=\"").Append(FormatNumber(labelX + 23f)).Append("\" y=\"").Append(FormatNumber(wire.FromY + 2.5f))
                            .Append("\" fill=\"var(--ink)\" font-size=\"6.5\" font-weight=\"700\" text-anchor=\"middle\"")
                            .Append(" font-family=\"ui-monospace,Consolas,monospace\" pointer-events=\"none\">")
                            .Append(PmicRenderer.EscapeXml(PmicRenderer.Truncate(wire.PinLabels[i], 10)))
                            .Append("</text>");
                    }
                }
            }

            // Returns the first column whose start is within 1 of the value, or −1 when none is.
            int ColumnIndexAt(float target) =>
                columnXs.FindIndex(value => Math.Abs(value - target) <= 1f);

            // Boxes not in the precomputed map are placed by their X instead.
            int ColumnOf(ComponentBox box) =>
                boxColumns.TryGetValue(box, out var column) ? column : ColumnIndexAt(box.X);

            (int, float, float) BoxObstacle(ComponentBox box) =>
                (boxColumns[box], box.Y - 8f, box.Y + box.Height + 8f);

            // Right boundary of a column, including its label reserve; for gap −1 it is 140 left
            // of the first column but never below 8.
            float ColumnEndX(int column) =>
                column >= 0 ? columnRight[column] + columnExtra[column] : Math.Max(8f, columnXs[0] - 140f);

            // Left boundary of the next column, or 140 past this column's end for the last column.
            float ColumnNextX(int column) =>
                column + 1 < columnCount ? columnXs[column + 1] : ColumnEndX(column) + 140f;

            // Returns the existing segment for the key, or creates one for the gap and side; the
            // first caller fixes its gap and side.
            TrackSpan GetOrAddSpan(string key, int column, bool isRightSide)
            {
                if (!spanByKey.TryGetValue(key, out var span))
                {
                    span = new TrackSpan
                    {
                        Index = column,
                        IsRightSide = isRightSide
                    };
                    spanByKey[key] = span;
                }
                return span;
            }

            // A y is rejected when it falls inside a padded box in the checked columns, lies
            // within 6 of an existing track whose x range overlaps, or falls inside an obstacle
            // rectangle padded by 3 whose x range overlaps.
            bool IsTrackFree(float y, int fromColumn, int toColumn, float minX, float maxX)
            {
                foreach ((int, float, float) obstacle in boxObstacles)
                {
                    if (obstacle.Item1 >= fromColumn && obstacle.Item1 <= toColumn && y >= obstacle.Item2 && y <= obstacle.Item3)
                        return false;
                }
                foreach ((float, float, float) claim in trackClaims)
                {
                    if (Math.Abs(claim.Item1 - y) < 6f && claim.Item2 < maxX && minX < claim.Item3)
                        return false;
                }
                foreach ((float, float, float, float) rect in ObstacleRects)
                {
                    if (y >= rect.Item2 - 3f && y <= rect.Item4 + 3f && rect.Item1 < maxX && minX < rect.Item3)
                        return false;
                }
                return true;
            }

            // Tries coordinates around start and, if none of 600 is free, steps down from 30 below
            // MaxBottom until one is.
            float FindFreeTrack(float start, int fromColumn, int toColumn, float minX, float maxX)
            {
                for (int i = 0; i < 600; i++)
                {
                    // Candidates alternate around start in steps of 6: start, −6, +6, −12, +12, …,
                    // so 600 tries reach about ±1800.
                    float candidate = start + (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 6;
                    if (candidate > MinTrackX && IsTrackFree(candidate, fromColumn, toColumn, minX, maxX))
                        return candidate;
                }
                float fallback = MaxBottom + 30f;
                while (!IsTrackFree(fallback, fromColumn, toColumn, minX, maxX))
                    fallback += 6f;
                return fallback;
            }
        }

        /// <summary>
        /// Greedy interval packing over y ranges: segments sorted by MinX then MaxX each take the
        /// first lane whose last end lies more than 4 before their start, else a new lane. E.g.
        /// [10,50], [30,80], [60,90] get lanes 0, 1 and 0.
        /// </summary>
        private static Dictionary<TrackSpan, int> AssignLanes(IEnumerable<TrackSpan> spans)
        {
            Dictionary<TrackSpan, int> dictionary = new Dictionary<TrackSpan, int>();
            List<float> laneEnds = new List<float>();
            foreach (TrackSpan span in spans.OrderBy(s => s.MinX).ThenBy(s => s.MaxX))
            {
                int lane = laneEnds.FindIndex(end => end + 4f < span.MinX);
                if (lane < 0)
                {
                    laneEnds.Add(span.MaxX);
                    lane = laneEnds.Count - 1;
                }
                else
                {
                    laneEnds[lane] = span.MaxX;
                }
                dictionary[span] = lane;
            }
            return dictionary;
        }

        /// <summary>
        /// Appends free text with a background-coloured stroke behind it for legibility.
        /// </summary>
        public void AddLabel(float x, float y, string text, string color, string anchor = "start")
        {
            LabelBuffer.Append("<text x=\"").Append(PmicRenderer.FormatNumber(x))
                .Append("\" y=\"")
                .Append(PmicRenderer.FormatNumber(y))
                .Append("\" fill=\"")
                .Append(color)
                .Append("\" font-size=\"7.5\" font-weight=\"700\" text-anchor=\"")
                .Append(anchor)
                .Append("\" paint-order=\"stroke\" stroke=\"var(--bg)\" stroke-width=\"2.6\"")
                .Append(" font-family=\"ui-monospace,Consolas,monospace\" class=\"nl\">")
                .Append(PmicRenderer.EscapeXml(text))
                .Append("</text>");
        }

        /// <summary>
        /// Draws an uppercase heading into ComponentBuffer; text must not be null.
        /// </summary>
        public void AddTitle(float x, float y, string text)
        {
            PmicRenderer.AppendText(ComponentBuffer, x, y, text.ToUpperInvariant(), "var(--jdl)", 12f, "700", "start", 1.8f, false);
        }

        /// <summary>
        /// Lays out any pending wires and wraps the buffers in an SVG sized to the extents plus 80
        /// right and 70 bottom margins.
        /// </summary>
        public string RenderSvg(IEnumerable<string> markerColors)
        {
            LayOut();
            float width = MaxRight + 80f;
            float height = MaxBottom + 70f;
            StringBuilder stringBuilder = new StringBuilder(ComponentBuffer.Length + WireBuffer.Length + LabelBuffer.Length + 2048);
            stringBuilder.Append("<svg id=\"dg\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(PmicRenderer.FormatNumber(width))
                .Append(' ')
                .Append(PmicRenderer.FormatNumber(height))
                .Append("\" width=\"")
                .Append(PmicRenderer.FormatNumber(width))
                .Append("\" height=\"")
                .Append(PmicRenderer.FormatNumber(height))
                .Append("\" font-family=\"system-ui,Segoe UI,Roboto,Arial,sans-serif\"><defs>");
            // One marker per colour the caller passes; the colours must cover every wire colour
            // for marker references to resolve.
            foreach (string item in markerColors)
                stringBuilder.Append(PmicRenderer.MarkerDef(item));
            stringBuilder.Append("<marker id=\"mpilih\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerUnits=\"strokeWidth\" markerWidth=\"3.5\" markerHeight=\"3.5\" orient=\"auto-start-reverse\"><path d=\"M0,0 L10,5 L0,10 z\" style=\"fill:#FFD84D\"/></marker>");
            stringBuilder.Append("</defs><rect width=\"").Append(PmicRenderer.FormatNumber(width)).Append("\" height=\"")
                .Append(PmicRenderer.FormatNumber(height))
                .Append("\" fill=\"var(--bg)\" pointer-events=\"none\"/>");
            // Wires come first so box frames cover wire ends beneath them; labels and overlay
            // buttons follow on top.
            stringBuilder.Append(WireBuffer).Append(ComponentBuffer).Append(LabelBuffer).Append(OverlayBuffer)
                .Append("</svg>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Formats with at most two decimals and a dot separator regardless of locale, e.g. 3.5
        /// gives "3.5" and 4 gives "4"; dedupe keys depend on this rounding.
        /// </summary>
        public static string FormatNumber(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One pin row: label text, optional net and display details.
        /// </summary>
        public sealed class NetPin
        {
            public string NetName;
            public string Label;
            public string Subtitle;
            public string Note;
            /// <summary>
            /// Positive values put the pin on the right when no side hint decides.
            /// </summary>
            public int SideWeight;
            public bool IsDimmed;
            /// <summary>
            /// When set, replaces NetName as the PinRects key and the side-hint key.
            /// </summary>
            public string AltName;
        }

        public sealed class ComponentGroup
        {
            public string Title;
            public bool IsDashed;
            public List<NetPin> Pins = new List<NetPin>();
        }

        /// <summary>
        /// A drawn box's geometry and pin lookup, filled by AddComponent and used by wire routing.
        /// </summary>
        public sealed class ComponentBox
        {
            public string Id;
            public float X;
            public float Y;
            public float Width;
            public float Height;
            /// <summary>
            /// Pin rectangles by AltName or net name, first row wins; wires locate pins through
            /// these.
            /// </summary>
            public Dictionary<string, RectF> PinRects = new Dictionary<string, RectF>(StringComparer.Ordinal);
            public readonly List<string> NetNames = new List<string>();
            public Dictionary<string, float> PinOffsets = new Dictionary<string, float>(StringComparer.Ordinal);

            /// <summary>
            /// Returns the pin rectangle's top + 5, which PinAtY recognises; a null or unknown pin
            /// gives 40 below the box top.
            /// </summary>
            public float GetPinCenterY(string pin)
            {
                if (pin == null || !PinRects.TryGetValue(pin, out var rect))
                    return Y + 40f;
                return rect.Y + 5f;
            }
        }

        /// <summary>
        /// A vertical wire segment in gap Index whose y range grows through Extend; Position is its
        /// x, set by lane assignment.
        /// </summary>
        private sealed class TrackSpan
        {
            public int Index;
            public bool IsRightSide;
            public float Position;
            /// <summary>
            /// Start at opposite extremes so the first Extend sets both bounds.
            /// </summary>
            public float MinX = float.MaxValue;
            public float MaxX = float.MinValue;

            public void Extend(float value)
            {
                MinX = Math.Min(MinX, value);
                MaxX = Math.Max(MaxX, value);
            }
        }

        /// <summary>
        /// A recorded wire and its routing results; TargetSpan and TrackX are set only for wires
        /// that skip columns.
        /// </summary>
        private sealed class Wire
        {
            public ComponentBox From;
            public ComponentBox To;
            public float FromY;
            public float ToY;
            public float TrackX;
            public string Color;
            public string Net;
            public string Info;
            public bool HasArrow;
            public List<string> PinLabels;
            public TrackSpan SourceSpan;
            public TrackSpan TargetSpan;
            public bool IsThick;
            public string Caption;
            public List<string> ExtraNets;
            /// <summary>
            /// 1 draws from source to target, −1 reverses the path, 2 adds arrows at both ends.
            /// </summary>
            public int Direction = 1;
        }
    }
}
