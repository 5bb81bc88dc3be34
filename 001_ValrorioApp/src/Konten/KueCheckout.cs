namespace Valrorio.App.Konten;

/// <summary>A catalogue checkout, ready to run.</summary>
public sealed class KueCheckout
{
    /// <summary>The field name, e.g. <c>method</c>.</summary>
    public string Nama { get; set; }

    /// <summary>The value to set, e.g. <c>GET</c>.</summary>
    public string Nilai { get; set; }

    /// <summary>The host the checkout talks to.</summary>
    public string Domain { get; set; }

    /// <summary>The path the checkout uses.</summary>
    public string Jalur { get; set; }

    /// <summary>Drive the checkout over plain HTTP only.</summary>
    public bool HanyaHttp { get; set; }
}
