/*
 * Uses the shared schema page in book mode through a fixed constructor argument.
 */
namespace Valrorio.Lite.App.Pages;

public sealed class PustakaBukuPage : PustakaSkemaPage
{
    public PustakaBukuPage() : base (inBook: true) { }
}
