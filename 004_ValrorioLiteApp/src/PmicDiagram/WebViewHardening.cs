using System;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel;
using Windows.Storage;
using Microsoft.Maui.Handlers;
using Microsoft.Web.WebView2.Core;

namespace PmicDiagram;

internal static class WebViewHardening
{
    private static bool terdaftar;

    public static void RegisterMappings()
    {
        // Mapping is appended once; a second call would add a second mapper entry.
        if (terdaftar) return;
        terdaftar = true;

        // Every web view the app creates has the WebView2's built-in browser
        // surfaces turned off: the default context menu, browser accelerator
        // keys, DevTools, the status bar, autofill and password saving.
        WebViewHandler.Mapper.AppendToMapping("PagarValrorio", (handler, view) =>
        {
            var asli = handler.PlatformView as WebView2;
            // The native view may not exist yet; the next mapping run covers it.
            if (asli is null) return;

            // Re-applied on every initialisation; removed before being added so
            // one control never carries the handler twice.
            asli.CoreWebView2Initialized -= OnCoreWebView2Initialized;
            // Covers a core created later, or recreated after a process failure.
            asli.CoreWebView2Initialized += OnCoreWebView2Initialized;
            // A WebView2 that already has its core is hardened at once.
            if (asli.CoreWebView2 is not null)
                ApplySecuritySettings(asli.CoreWebView2);
        });
    }

    private static void OnCoreWebView2Initialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
    {
        try
        {
            // A failed initialisation has no usable core to configure.
            if (args.Exception is null)
                ApplySecuritySettings(sender.CoreWebView2);
        }
        catch (Exception)
        {
            // The WebView going without a native menu beats the app not starting.
        }
    }

    /// <summary>
    /// Idempotent: settings persist on the CoreWebView2 and each handler is
    /// removed before it is added, so repeated calls leave one of each.
    /// </summary>
    public static void ApplySecuritySettings(CoreWebView2 aa)
    {
        // Null-tolerant so callers can pass a core that is not there.
        if (aa is null) return;

        var ab = aa.Settings;
        ab.AreDefaultContextMenusEnabled = false;
        ab.IsStatusBarEnabled = false;
        ab.AreBrowserAcceleratorKeysEnabled = false;
        ab.AreDevToolsEnabled = false;
        ab.IsGeneralAutofillEnabled = false;
        ab.IsPasswordAutosaveEnabled = false;

        // Downloads, new windows and the browser's own menu belong to the
        // native host and are cancelled.
        aa.DownloadStarting    -= OnDownloadStarting;
        aa.DownloadStarting    += OnDownloadStarting;
        aa.NewWindowRequested  -= OnNewWindowRequested;
        aa.NewWindowRequested  += OnNewWindowRequested;
        aa.ContextMenuRequested -= OnContextMenuRequested;
        aa.ContextMenuRequested += OnContextMenuRequested;
    }

    private static void OnDownloadStarting(object? aa, Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs ab)
    {
        // Handled suppresses the default download UI; Cancel stops the transfer itself.
        ab.Cancel = true;
        ab.Handled = true;
    }

    private static void OnNewWindowRequested(object? aa, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs ab)
        => ab.Handled = true;            // nowhere to put a second window

    private static void OnContextMenuRequested(object? aa, Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuRequestedEventArgs ab)
        => ab.Handled = true;            // cancels the browser's own menu only; JS listener unaffected
}
