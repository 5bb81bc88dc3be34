/*
 * Builds a layered power diagram: NetGraph blocks are placed in columns, pin-to-pin connections
 * are recorded, and the result is drawn onto a BoardDiagram. The expected call order is AddColumn
 * and PlaceBlock, then AddConnection, then RouteConnections, optionally SplitTallColumns, and
 * finally RenderLayout. RouteConnections splits any pin that is wired to both sides into two pins
 * and gives every pin a SideWeight. RenderLayout runs BuildCanvas three times, so later passes can
 * use the sides and column heights measured by earlier ones. Static helpers draw the legend, join
 * short text lists and index board document data by reference or net name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrorio.Lite.App.Analysis;

#nullable enable
namespace PmicDiagram
{
  // ================================================================
  //  TATA LETAK DIAGRAM DAYA
  //  Blok disusun dalam kolom, sambungan antar pin dirutekan, lalu
  //  semuanya digambar ke BoardDiagram.
  // ================================================================
  internal sealed class DiagramLayout
  {
    // Warna garis
    public const string ColorRed = "#FF7A7A";
    public const string ColorPink = "#FFA8DC";
    public const string ColorBlue = "#8CC6FF";
    public const string ColorGray = "#C3C9D4";
    public const string ColorOrange = "#FFB454";
    public const string ColorCyan = "#5BD1D7";
    public const string ColorLight = "#E2E6EE";
    public const string ColorViolet = "#A78BFA";
    public const string ColorPurple = "#AF44F0";
    public const string ColorAmber = "#E0973A";
    public const string ColorTeal = "#2FB3C4";

    /// <summary>
    /// Blocks are keyed by NetGraph.Key and columns store only those keys. A block is drawn only if
    /// some column lists it.
    /// </summary>
    public readonly Dictionary<string, NetGraph> Blocks = new Dictionary<string, NetGraph>(StringComparer.Ordinal);
    public List<Column> Columns = new List<Column>();
    public readonly List<Connection> Connections = new List<Connection>();

    // Lebar kolom
    public const float ColumnWidthDefault = 124f, ColumnWidthNarrow = 104f, ColumnWidthWide = 108f;

    // ================================================================
    //  PENATAAN BERLAPIS
    // ================================================================
    public int AddColumn(string title, float width)
    {
      // The returned index is what PlaceBlock expects. It stops being valid after SplitTallColumns
      // rebuilds Columns.
      Columns.Add(new Column { Title = title, Width = width });
      return Columns.Count - 1;
    }

    public void PlaceBlock(int column, NetGraph block, string? subtitle = null)
    {
      // If a block is not first in its column, BuildCanvas draws its subtitle as a heading above
      // it. After a split, the subtitle can also become a column title.
      Blocks[block.Key] = block;
      if (!string.IsNullOrEmpty(subtitle))
        Columns[column].Subtitles[block.Key] = subtitle;  // label kolom khusus untuk blok ini
      Columns[column].BlockIds.Add(block.Key);
    }

    public void AddConnection(string fromBlock, string fromPin, string toBlock, string toPin, string label, int direction = 1, bool highlight = false, List<string>? waypoints = null, string caption = "", IEnumerable<string>? extraTargets = null)
    {
      // Connections with an empty end, an empty pin or the same block at both ends are dropped
      // without notice.
      if (string.IsNullOrEmpty(fromBlock) || string.IsNullOrEmpty(toBlock) || fromBlock == toBlock || string.IsNullOrEmpty(fromPin) || string.IsNullOrEmpty(toPin))
        return;

      // ExtraTargets is copied to a new list at this point, so later changes to the caller's
      // sequence do not reach the connection.
      Connections.Add(new Connection
      {
        FromBlock = fromBlock,
        FromPin = fromPin,
        ToBlock = toBlock,
        ToPin = toPin,
        Label = label,
        Direction = direction,
        Highlight = highlight,
        Waypoints = waypoints,
        Caption = caption,
        ExtraTargets = extraTargets is not null ? extraTargets.ToList() : null
      });
    }

    /// <summary>
    /// resolveBlock maps a net name to the key of the block that owns it. It is used only to orient
    /// pins that have no connection of their own.
    /// </summary>
    public void RouteConnections(Func<string, string?> resolveBlock)
    {
      // If a block id appears in several columns, the last column wins.
      Dictionary<string, int> columnOf = new Dictionary<string, int>(StringComparer.Ordinal);
      for (int col = 0; col < Columns.Count; col++)
      {
        foreach (string blockId in Columns[col].BlockIds)
          columnOf[blockId] = col;
      }

      // The side map is snapshotted because the loop rewrites connection pins. A pin is split only
      // when it has wires on both sides: a pin in column 2 wired to columns 1 and 3 has sides [1,
      // -1], two distinct values, so it is split.
      foreach (KeyValuePair<ValueTuple<string, string>, List<int>> entry in CollectPinSides(columnOf).ToList())
      {
        if (entry.Value.Distinct().Count() < 2)
          continue;

        string blockId = entry.Key.Item1;
        string pinName = entry.Key.Item2;
        NetGraph block = Blocks[blockId];
        BoardDiagram.ComponentGroup? group = null;
        int pinIndex = -1;

        foreach (BoardDiagram.ComponentGroup candidate in block.Groups)
        {
          // A pin is matched by AltName when set, otherwise by NetName. The same rule is used when
          // sides are read back below.
          pinIndex = candidate.Pins.FindIndex((BoardDiagram.NetPin pin) => (pin.AltName ?? pin.NetName) == pinName);
          if (pinIndex >= 0)
          {
            group = candidate;
            break;
          }
        }

        if (group is null)
          continue;

        BoardDiagram.NetPin original = group.Pins[pinIndex];
        string splitName = pinName + "\u0001<";
        while (block.Mappings.ContainsKey(splitName))
          splitName += '<';

        List<string> leftTargets = new List<string>();
        List<string> rightTargets = new List<string>();

        foreach (Connection conn in Connections)
        {
          if (!columnOf.TryGetValue(conn.FromBlock, out int fromCol) || !columnOf.TryGetValue(conn.ToBlock, out int toCol) || fromCol == toCol)
            continue;

          string otherBlock;
          bool goesLeft;

          // Wires whose other end is to the left are moved onto the new split pin. Wires going
          // right stay on the original pin. For the from end, "left" means the target column is
          // lower; for the to end, it means the source column is lower.
          if (conn.FromBlock == blockId && conn.FromPin == pinName)
          {
            otherBlock = conn.ToBlock;
            goesLeft = toCol < fromCol;
            if (goesLeft)
              conn.FromPin = splitName;
          }
          else if (conn.ToBlock == blockId && conn.ToPin == pinName)
          {
            otherBlock = conn.FromBlock;
            goesLeft = fromCol < toCol;
            if (goesLeft)
              conn.ToPin = splitName;
          }
          else
            continue;

          // Labels of the far blocks are gathered per side without duplicates, to rewrite the pin
          // subtitles below.
          string otherLabel = Blocks[otherBlock].Label;
          List<string> targets = goesLeft ? leftTargets : rightTargets;
          if (!targets.Contains(otherLabel))
            targets.Add(otherLabel);
        }

        string? leftSubtitle = original.Subtitle;
        string? rightSubtitle = original.Subtitle;
        // Only subtitles that start with "→ " are rewritten with their own side's targets, for
        // example "→ A, B +1". Any other subtitle is copied to both pins as is.
        if (original.Subtitle is not null && original.Subtitle.StartsWith("→ ", StringComparison.Ordinal))
        {
          leftSubtitle = "→ " + JoinLimited(leftTargets);
          rightSubtitle = "→ " + JoinLimited(rightTargets);
        }

        // The new pin is inserted right after the original so the two sit together. The new pin
        // carries the left-side subtitle and the original keeps the right-side one.
        group.Pins.Insert(pinIndex + 1, new BoardDiagram.NetPin
        {
          NetName = original.NetName,
          Label = original.Label,
          Subtitle = leftSubtitle,
          Note = original.Note,
          IsDimmed = original.IsDimmed,
          AltName = splitName
        });
        original.Subtitle = rightSubtitle;
        // Copying Mappings and Resolved lets the split name resolve to the same net as the
        // original pin, both here and in ResolveAlias when wires are drawn.
        block.Mappings[splitName] = original.NetName;

        if (block.Resolved.TryGetValue(pinName, out string? resolved))
          block.Resolved[splitName] = resolved;
      }

      // Sides are collected again because the split rewired connections to the new pin names.
      Dictionary<ValueTuple<string, string>, List<int>> pinSides = CollectPinSides(columnOf);

      foreach (KeyValuePair<string, NetGraph> kvp in Blocks)
      {
        string blockKey = kvp.Key;
        NetGraph graph = kvp.Value;
        bool placed = columnOf.TryGetValue(blockKey, out int ownColumn);

        foreach (BoardDiagram.ComponentGroup grp in graph.Groups)
        {
          // Pins with no connection default to the group's rank from Ranks, keyed by group title.
          // If the title has no rank, graph.Depth is used.
          int defaultSide = graph.Ranks.TryGetValue(grp.Title, out int rank) ? rank : graph.Depth;
          foreach (BoardDiagram.NetPin pin in grp.Pins)
          {
            string name = pin.AltName ?? pin.NetName ?? "";

            if (pinSides.TryGetValue(new ValueTuple<string, string>(blockKey, name), out List<int>? sides))
            {
              // For a pin with connections, the first recorded side becomes its weight.
              pin.SideWeight = sides[0];
            }
            else
            {
              // For a pin with no connection, its net is resolved to a block. If that block sits
              // in another column and this block is placed, the pin faces it: +1 for right, -1 for
              // left. Otherwise the default side applies.
              string? target = graph.Resolved.TryGetValue(name, out string? found) ? found : null;
              string? targetBlock = string.IsNullOrEmpty(target) ? null : resolveBlock(target);

              if (targetBlock is not null && columnOf.TryGetValue(targetBlock, out int targetColumn) && placed && targetColumn != ownColumn)
                pin.SideWeight = targetColumn > ownColumn ? 1 : -1;
              else
                pin.SideWeight = defaultSide;
            }
          }
        }
      }
    }

    /// <summary>
    /// Block heights are estimated, with a 24 gap added to each. A column taller than maxHeight
    /// that has at least two blocks is cut into ceil(total / maxHeight) parts of roughly equal
    /// height, keeping block order. Heights 800, 900, 700 and 600 with max 2000 give 2 parts with a
    /// target of 1500, split as [800, 900] and [700, 600].
    /// </summary>
    public void SplitTallColumns(int maxHeight = 2000)
    {
      List<Column> result = new List<Column>();

      int BlockHeightWithGap(string blockId) => EstimateBlockHeight(Blocks[blockId]) + 24;

      foreach (Column column in Columns)
      {
        List<int> heights = column.BlockIds.Select(BlockHeightWithGap).ToList();
        int total = heights.Sum();

        if (total <= maxHeight || column.BlockIds.Count < 2)
        {
          result.Add(column);
          continue;
        }

        int parts = (total + maxHeight - 1) / maxHeight;
        double target = (double)total / parts;

        List<List<string>> chunks = new List<List<string>>();
        List<string> current = new List<string>();
        int filled = 0;

        for (int i = 0; i < column.BlockIds.Count; i++)
        {
          int height = heights[i];
          // A new chunk starts when half of the next block would push past the target, but never
          // beyond parts chunks. With filled 1700 and a 700 block, 1700 + 350 > 1500, so the split
          // happens there.
          if (current.Count > 0 && filled + (height / 2.0) > target && chunks.Count < parts - 1)
          {
            chunks.Add(current);
            current = new List<string>();
            filled = 0;
          }

          current.Add(column.BlockIds[i]);
          filled += height;
        }

        chunks.Add(current);

        for (int n = 0; n < chunks.Count; n++)
        {
          List<string> chunk = chunks[n];
          // The first chunk keeps the column title. Each later chunk takes its first block's
          // subtitle as its title, or "" if that block has none.
          string? title = (n == 0) ? column.Title : (column.Subtitles.TryGetValue(chunk[0], out string? sub) ? sub : "");

          Column split = new Column
          {
            Title = title,
            BlockIds = chunk,
            Width = column.Width
          };

          // The first block's subtitle is left out here because it has already become the chunk's
          // title and would otherwise be drawn twice.
          foreach (KeyValuePair<string, string> subtitle in column.Subtitles)
          {
            if (chunk.Contains(subtitle.Key) && subtitle.Key != chunk[0])
              split.Subtitles[subtitle.Key] = subtitle.Value;
          }

          result.Add(split);
        }
      }

      // The list is replaced, so column indexes handed out earlier no longer line up.
      Columns = result;
    }

    // ================================================================
    //  GAMBAR DIAGRAM LETAK
    // ================================================================
    private static int EstimateBlockHeight(NetGraph block)
    {
      // The estimate is 62, plus 22 + 13 per pin + 14 for each group that has pins, plus 6, with a
      // floor of 70. One group of 4 pins gives 62 + 22 + 52 + 14 + 6 = 156.
      int height = 62;
      foreach (BoardDiagram.ComponentGroup group in block.Groups)
      {
        if (group.Pins.Count > 0)
          height += 22 + group.Pins.Count * 13 + 6 + 8;
      }
      return Math.Max(height + 6, 70);
    }

    /// <summary>
    /// Columns are drawn left to right from x = 160, and blocks are stacked down from top with a 24
    /// gap. Empty columns are skipped and do not advance drawnColumns. Wires are added only after
    /// all boxes exist, because they look up pin positions in BoxesByName.
    /// </summary>
    public static BoardDiagram BuildCanvas(DiagramLayout layout, float[]? columnHeights, Dictionary<string, ValueTuple<int, int>>? sisi, float top, float minTrackX)
    {
      BoardDiagram init = new BoardDiagram();
      init.ColumnHeightHints = columnHeights;
      init.SideHints = sisi;
      init.ShowPinLabels = true;
      init.MinTrackX = minTrackX;
      init.ShowArrows = true;
      BoardDiagram diagram = init;
      float x = 160f;
      Dictionary<string, int> columnOfBlock = new Dictionary<string, int>(StringComparer.Ordinal);
      int drawnColumns = 0;

      for (int col = 0; col < layout.Columns.Count; col++)
      {
        Column column = layout.Columns[col];
        if (column.BlockIds.Count == 0)
          continue;

        // With top above 124 the titles stay at 104. Otherwise they sit 18 above top, which is 106
        // for the default top of 124.
        diagram.AddTitle(x, (top > 124f) ? 104f : (top - 18f), Valrorio.Lite.App.Bahasa.Translate(column.Title));

        float y = top;
        foreach (string blockId in column.BlockIds)
        {
          NetGraph block = layout.Blocks[blockId];
          string? subtitle;
          // A subtitle heading is drawn only when y > top, so it never appears above the first
          // block of a column. It adds 14 of space and an obstacle rectangle for wire routing.
          if (column.Subtitles.TryGetValue(blockId, out subtitle) && y > top)
          {
            y += 14f;
            diagram.AddTitle(x, y - 18f, Valrorio.Lite.App.Bahasa.Translate(subtitle));
            diagram.ObstacleRects.Add((x, y - 31f, x + column.Width, y - 15f));
          }

          BoardDiagram.ComponentBox box = diagram.AddComponent(blockId, x, y, column.Width, block.Label, block.Subtitle, block.Caption, block.Groups, 60, block.Extra, block.Summary);
          columnOfBlock[blockId] = col;
          y += box.Height + 24f;
        }

        // The value from GetColumnHeight is used here as the horizontal gap after each drawn
        // column, indexed by the count of drawn columns rather than by the layout index.
        x += column.Width + diagram.GetColumnHeight(drawnColumns);
        drawnColumns++;
      }

      foreach (Connection conn in layout.Connections)
      {
        BoardDiagram.ComponentBox? fromBox;
        BoardDiagram.ComponentBox? toBox;
        // A connection is skipped if either block or pin did not end up on the canvas.
        if (!diagram.BoxesByName.TryGetValue(conn.FromBlock, out fromBox) || !diagram.BoxesByName.TryGetValue(conn.ToBlock, out toBox) || !fromBox.PinRects.ContainsKey(conn.FromPin) || !toBox.PinRects.ContainsKey(conn.ToPin))
          continue;

        // Wire ends attach 5 units below the top of each pin rectangle.
        float fromY = fromBox.PinRects[conn.FromPin].Y + 5f;
        float toY = toBox.PinRects[conn.ToPin].Y + 5f;
        int fromCol = columnOfBlock[conn.FromBlock];
        int toCol = columnOfBlock[conn.ToBlock];
        if (fromCol == toCol)
          continue;

        string fromPin = conn.FromPin;
        string toPin = conn.ToPin;
        int direction = conn.Direction;
        List<string>? waypoints = conn.Waypoints;
        // Every wire is normalized to run left to right. The ends are swapped, a direction of 1 or
        // -1 is inverted (other values are kept), and the waypoints are reversed so the path still
        // runs from the source end.
        if (fromCol > toCol)
        {
          BoardDiagram.ComponentBox swapBox = toBox;
          toBox = fromBox;
          fromBox = swapBox;
          float swapY = toY;
          toY = fromY;
          fromY = swapY;
          string swapPin = toPin;
          toPin = fromPin;
          fromPin = swapPin;
          direction = ((direction == 1) ? (-1) : ((direction == -1) ? 1 : direction));
          waypoints = ((waypoints == null) ? null : waypoints.AsEnumerable().Reverse().ToList());
        }

        // Aliases are resolved so that split pin names map back to real nets. The targets are the
        // resolved to-pin followed by ExtraTargets, with empties, duplicates and the source net
        // removed.
        string fromName = layout.Blocks[fromBox!.Id].ResolveAlias(fromPin);
        List<string> targets = new List<string>();
        foreach (string target in new string[] { layout.Blocks[toBox!.Id].ResolveAlias(toPin) }.Concat(conn.ExtraTargets ?? new List<string>()))
        {
          if (!string.IsNullOrEmpty(target) && target != fromName && !targets.Contains(target))
            targets.Add(target);
        }

        diagram.AddWire(fromBox, fromY, toBox, toY, conn.Label, fromName, conn.Caption, true, waypoints, conn.Highlight, direction, null, fromPin, toPin, targets);
      }

      return diagram;
    }

    /// <summary>
    /// Pass one records the pin sides actually used. Pass two reuses those sides to measure column
    /// heights and count columns left of x = 116. Pass three uses those heights and pass one's
    /// sides, and lowers top by 6 × (count + 1) when the count is nonzero: a count of 2 gives top
    /// 142 and minTrackX 108.
    /// </summary>
    public static BoardDiagram RenderLayout(DiagramLayout layout)
    {
      BoardDiagram first = BuildCanvas(layout, null, null, 124f, 24f);
      BoardDiagram second = BuildCanvas(layout, null, first.SisiTerpakai, 124f, 24f);
      float[]? heights = second.GetColumnHeights();
      int leftCount = second.CountColumnsLeftOf(116f);
      float top = (leftCount == 0) ? 124f : (124f + (6 * (leftCount + 1)));
      return BuildCanvas(layout, heights, first.SisiTerpakai, top, (leftCount > 0) ? 108f : 24f);
    }

    /// <summary>
    /// Each legend item is a 24-wide line sample in color Item1, 5 wide when Item3 is true and 2
    /// otherwise, followed by the translated label Item2. Items are placed 118 apart horizontally
    /// on one row.
    /// </summary>
    public static void DrawLegend(BoardDiagram diagram, float x, float y, (string, string, bool)[] isi)
    {
      for (int i = 0; i < isi.Length; i++)
      {
        float itemX = x + (i * 118);
        diagram.LabelBuffer.Append("<path d=\"M").Append(PmicRenderer.FormatNumber(itemX)).Append(' ').Append(PmicRenderer.FormatNumber(y - 4f)).Append(" L").Append(PmicRenderer.FormatNumber(itemX + 24f)).Append(' ').Append(PmicRenderer.FormatNumber(y - 4f))
          .Append("\" stroke=\"").Append(isi[i].Item1).Append("\" stroke-width=\"")
          .Append(isi[i].Item3 ? 5 : 2)
          .Append("\" opacity=\".85\"/>");
        PmicRenderer.AppendText(diagram.LabelBuffer, itemX + 30f, y, Valrorio.Lite.App.Bahasa.Translate(isi[i].Item2), "var(--sub)", 11f, "700", "start", 0f, false);
      }
    }

    /// <summary>
    /// ["A","B","C","D"] gives "A, B +2". An empty input gives "".
    /// </summary>
    public static string JoinLimited(IEnumerable<string> items, int limit = 2)
    {
      List<string> list = items.ToList();
      return string.Join(", ", list.Take(limit)) + ((list.Count > limit) ? (" +" + (list.Count - limit).ToString()) : "");
    }

    /// <summary>
    /// Unlike JoinLimited, this joins with a single space. ["A","B","C"] gives "A B +1", and null
    /// or empty gives "".
    /// </summary>
    public static string JoinFirstTwo(List<string>? items)
    {
      if (items is null || items.Count == 0)
        return "";

      return string.Join(" ", items.Take(2)) + ((items.Count > 2) ? (" +" + (items.Count - 2).ToString()) : "");
    }

    /// <summary>
    /// "1.8" gives "1.8 V", "var" passes through unchanged, and null or empty gives null.
    /// </summary>
    public static string? FormatRailLabel(string? voltage)
    {
      if (string.IsNullOrEmpty(voltage))
        return null;
      if (voltage == "var")
        return "var";
      return voltage + " V";
    }

    public static bool HasText(string? text)
    {
      return !string.IsNullOrEmpty(text);
    }

    public static string? ResolveIcClass(BerkasPmic.ChipEntry? chip)
    {
      return (chip is not null) ? BerkasPmic.Baru(chip.Kelas) : null;
    }

    /// <summary>
    /// A null document or list gives an empty map. Entries without a Ref are skipped, and a later
    /// chip with the same Ref replaces an earlier one.
    /// </summary>
    public static Dictionary<string, BerkasPmic.ChipEntry> IndexIcByRef(BerkasPmic.BoardDocument? document)
    {
      Dictionary<string, BerkasPmic.ChipEntry> dictionary = new Dictionary<string, BerkasPmic.ChipEntry>(StringComparer.Ordinal);

      if (document?.Ic is not null)
      {
        foreach (BerkasPmic.ChipEntry ic in document.Ic)
        {
          if (ic is not null && HasText(ic.Ref))
            dictionary[ic.Ref!] = ic;
        }
      }
      return dictionary;
    }

    /// <summary>
    /// Rows missing Ic or Netname are skipped. Within each net, rows keep the order of the
    /// document.
    /// </summary>
    public static Dictionary<string, List<BerkasPmic.Baris>> GroupRowsByNetname(BerkasPmic.BoardDocument? document)
    {
      Dictionary<string, List<BerkasPmic.Baris>> dictionary = new Dictionary<string, List<BerkasPmic.Baris>>(StringComparer.Ordinal);

      if (document?.Baris is not null)
      {
        foreach (BerkasPmic.Baris item in document.Baris)
        {
          if (item is not null && HasText(item.Ic) && HasText(item.Netname))
          {
            List<BerkasPmic.Baris>? list;
            if (!dictionary.TryGetValue(item.Netname!, out list))
            {
              dictionary[item.Netname!] = (list = new List<BerkasPmic.Baris>());
            }
            list.Add(item);
          }
        }
      }
      return dictionary;
    }

    // ================================================================
    //  KELAS PENDUKUNG
    // ================================================================
    public sealed class Column
    {
      public string? Title;
      public List<string> BlockIds = new List<string>();
      public float Width;
      /// <summary>
      /// Keyed by block id. These are the per-block headings drawn inside the column and reused as
      /// titles by SplitTallColumns.
      /// </summary>
      public Dictionary<string, string> Subtitles = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class Connection
    {
      public string? FromBlock;
      public string? FromPin;
      public string? ToBlock;
      public string? ToPin;
      public string? Label;
      public string? Caption;
      /// <summary>
      /// Only 1 and -1 are inverted when BuildCanvas flips a right-to-left wire. Any other value is
      /// passed through unchanged.
      /// </summary>
      public int Direction = 1;
      public bool Highlight;
      public List<string>? Waypoints;
      public List<string>? ExtraTargets;
    }

    /// <summary>
    /// For each wire between two placed blocks in different columns, the from pin gets +1 if the
    /// target lies to the right and -1 otherwise, and the to pin gets the opposite. A wire from
    /// column 0 to column 2 records +1 on its source pin and -1 on its target pin. Wires in the
    /// same column or touching unplaced blocks add nothing.
    /// </summary>
    private Dictionary<ValueTuple<string, string>, List<int>> CollectPinSides(Dictionary<string, int> blockIndexes)
    {
      Dictionary<ValueTuple<string, string>, List<int>> sidesByPin = new Dictionary<ValueTuple<string, string>, List<int>>();

      foreach (Connection conn in Connections)
      {
        int fromCol;
        int toCol;
        if (blockIndexes.TryGetValue(conn.FromBlock!, out fromCol) && blockIndexes.TryGetValue(conn.ToBlock!, out toCol) && fromCol != toCol)
        {
          int side = ((toCol > fromCol) ? 1 : (-1));
          List<int>? fromSides;
          if (!sidesByPin.TryGetValue(new ValueTuple<string, string>(conn.FromBlock!, conn.FromPin!), out fromSides))
          {
            sidesByPin[new ValueTuple<string, string>(conn.FromBlock!, conn.FromPin!)] = (fromSides = new List<int>());
          }
          fromSides.Add(side);
          List<int>? toSides;
          if (!sidesByPin.TryGetValue(new ValueTuple<string, string>(conn.ToBlock!, conn.ToPin!), out toSides))
          {
            sidesByPin[new ValueTuple<string, string>(conn.ToBlock!, conn.ToPin!)] = (toSides = new List<int>());
          }
          toSides.Add(-side);
        }
      }
      return sidesByPin;
    }
  }
}
