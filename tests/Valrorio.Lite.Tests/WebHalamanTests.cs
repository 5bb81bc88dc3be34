using Microsoft.Extensions.DependencyInjection;
using Valrorio.Lite.App.Pages;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>What a web page's clicks and script send to the app, through the pages that listen.</summary>
public class WebHalamanTests
{
    [Fact]
    public void FaultMapping_RoleLink_IsHandledByTheRole_OtherLinksStay()
    {
        using var host = new SesiHost();
        var page = host.DiUi(() => App.App.Services!.GetRequiredService<BlockDiagramWebPage>());
        host.DiUi(() => { App.App.ShowPage(page); return 0; });
        Assert.True(host.Tunggu("[web 1: html]", 0), host.Teks);
        // A foreign link is cancelled: the diagram stays.
        int dari = host.Ketik("go https://example.com/");
        host.Ketik("show");
        Assert.True(host.Tunggu("[web 1: html]", dari), host.Teks[dari..]);
        // A role's link is cancelled and handled: with no board picked, the page says so.
        dari = host.Ketik("go https://valrorio.local/peran/ifpm_batfet");
        Assert.True(host.Tunggu("== No board picked yet ==", dari), host.Teks[dari..]);
    }
}
