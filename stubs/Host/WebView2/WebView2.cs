// Stands in for WebView2 (Microsoft.Web.WebView2.Core and the WinUI control Microsoft.UI.Xaml.Controls.WebView2):
// the members 004 calls, plain. There is no browser engine here: the control keeps what it was last navigated to
// (an address or an HTML string), the core its settings, cookies, folder mappings and posted messages; page scripts
// don't run. The page events a load, a click or the page's script would raise (NavigationStarting, WebMessageReceived)
// are raised on a load of the MAUI view's Source and on the host's typed `go` and `post`.
using Windows.Foundation;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CookieSameSiteKind { None = 0, Lax = 1, Strict = 2 }
    public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }

    public sealed class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public sealed class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path) { Name = name; Value = value; Domain = domain; Path = path; }
        public string Name { get; }
        public string Value { get; set; }
        public string Domain { get; }
        public string Path { get; }
        public bool IsSecure { get; set; }
        public bool IsHttpOnly { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; } = CoreWebView2CookieSameSiteKind.Lax;
    }

    public sealed class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> kue = new();

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) => new(name, value, domain, path);

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            kue.RemoveAll(k => k.Name == cookie.Name && k.Domain == cookie.Domain && k.Path == cookie.Path);
            kue.Add(cookie);
        }

        public void DeleteCookiesWithDomainAndPath(string name, string domain, string path)
            => kue.RemoveAll(k => k.Name == name && k.Domain == domain && k.Path == path);
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) { WebMessageAsJson = webMessageAsJson; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2InitializedEventArgs : EventArgs
    {
        public Exception? Exception { get; init; }
    }

    public sealed class CoreWebView2
    {
        private readonly Dictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Access)> peta = new(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        /// <summary>Messages posted to the page, oldest first.</summary>
        internal List<string> PostedMessages { get; } = new();

        public event TypedEventHandler<CoreWebView2, CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event TypedEventHandler<CoreWebView2, CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event TypedEventHandler<CoreWebView2, CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event TypedEventHandler<CoreWebView2, CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event TypedEventHandler<CoreWebView2, CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => peta[hostName] = (folderPath, accessKind);

        public void PostWebMessageAsJson(string webMessageAsJson) => PostedMessages.Add(webMessageAsJson);

        /// <summary>What the engine raises when the page starts to navigate (a link clicked).</summary>
        internal void Mulai(CoreWebView2NavigationStartingEventArgs a) => NavigationStarting?.Invoke(this, a);

        /// <summary>What the engine raises when the page's script posts a message.</summary>
        internal void Terima(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The WinUI WebView2 control: creates its core once on EnsureCoreWebView2Async.</summary>
    public sealed class WebView2 : Control
    {
        private Uri? sumber;

        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>The last navigation: an address, or the HTML given to NavigateToString.</summary>
        internal string? Laman { get; private set; }

        public Uri? Source
        {
            get => sumber;
            set { sumber = value; Laman = value?.ToString(); }
        }

        public void NavigateToString(string htmlContent) { sumber = null; Laman = htmlContent; }
        public event TypedEventHandler<WebView2, CoreWebView2InitializedEventArgs>? CoreWebView2Initialized;

        public IAsyncAction EnsureCoreWebView2Async()
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2Initialized?.Invoke(this, new CoreWebView2InitializedEventArgs());
            }
            return new TaskAction(Task.CompletedTask);
        }
    }
}
