/*
 * Holds one net's Id, Name and pad list, and the Name init derives IsGround and IsNc once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrorio.Lite.App.BoardViewer;

public sealed class NetInfo
{
    public required int Id { get; init; }
    public required string Name
    {
        get => _name;
        init
        {
            _name = value ?? "";
            // Substring match, so names like AGND count as ground, while IsNc needs the whole name
            // to equal NC.
            IsGround = _name.Contains("GND", StringComparison.OrdinalIgnoreCase);
            IsNc = _name.Equals("NC", StringComparison.OrdinalIgnoreCase);
        }
    }

    public List<Pad> Pads { get; } = new();
    private string _name = "";
    public bool IsGround { get; private set; }
    public bool IsNc { get; private set; }
}
