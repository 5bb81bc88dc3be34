using System.Reflection;
using Microsoft.Maui.Controls;
using Valrorio.Lite.App;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Pages;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>The account card's REWARDS and pairing buttons; Board View's ☰ snapshot to the image editor.</summary>
public class HadiahSnapshotTests
{
    [Fact]
    public void AccountCard_RewardsOpensTheRewardPage_PairingButtonOpensThePairingPage()
    {
        using var host = new SesiHost();
        host.TampilShell();
        // The account card is on the choices page, which the rail's MENU opens.
        AppShell.MintaBukaTab("inspector");
        Assert.True(host.Tunggu("[button: PINDAI]", 0), host.Teks);
        int dari = host.Ketik("tap MENU");
        Assert.True(host.Tunggu("[button: " + Bahasa.Translate("HADIAH") + "]", dari), host.Teks[dari..]);
        dari = host.Ketik("tap " + Bahasa.Translate("HADIAH"));
        Assert.True(host.Tunggu("== " + Bahasa.Translate("Hadiah saya") + " ==", dari), host.Teks[dari..]);
        dari = host.Ketik("back");
        Assert.True(host.Tunggu("[button: " + Bahasa.Translate("Pasang HP Android") + "]", dari), host.Teks[dari..]);
        dari = host.Ketik("tap " + Bahasa.Translate("Pasang HP Android"));
        Assert.True(host.Tunggu("== " + Bahasa.Translate("Pasang HP Android") + " ==", dari), host.Teks[dari..]);
    }

    [Fact]
    public void MenuSnapshot_OpensTheImageEditorWithTheBoardsPictureAtItsSize()
    {
        using var host = new SesiHost();
        var page = host.TampilHalaman<BoardViewPage>();
        Assert.True(host.Tunggu("[button: ☰]", 0));
        const BindingFlags semua = BindingFlags.NonPublic | BindingFlags.Instance;
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "Valrorio.sln"))) d = d.Parent;
        var json = Path.Combine(d.FullName, "stubs/Server/content/boards/8dca7fe985c36d4702a5245c/bitmap/BitmapBoardFiles/PapanDemo.json");
        host.DiUi(() => typeof(BoardViewPage).GetMethod("LoadBoard", semua, [typeof(BoardData)])!
            .Invoke(page, [BoardData.Parse(File.ReadAllBytes(json), "Papan Demo")]));
        host.Ketik("tap ☰");
        int dari = host.Ketik("tap Snapshot to image editor");
        Assert.True(host.Tunggu("== Image Editor ==", dari), host.Teks[dari..]);
        // The editor holds the board canvas's picture, at the canvas's laid-out size.
        var (w, h) = host.DiUi(() =>
        {
            var k = (GraphicsView)typeof(BoardViewPage).GetField("boardCanvas", semua)!.GetValue(page)!;
            return ((int)Math.Ceiling(k.Width), (int)Math.Ceiling(k.Height));
        });
        Assert.True(host.Tunggu($"Board View — Papan Demo   ·   {w} × {h} px", dari), host.Teks[dari..]);
    }
}
