// Stand-in for the Microsoft Edge WebView2 control and runtime, which need Windows: it is not a
// browser and renders nothing. Built only off Windows (see TropoScope.csproj); it holds just the
// members that src/TropoScopeHost.cs calls, and shows the text that the page's address answers.
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // No runtime to find and no profile to open: the folders are not used.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly CoreWebView2Settings settings = new CoreWebView2Settings();
        public CoreWebView2Settings Settings { get { return settings; } }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // A Panel, not a bare Control: under Mono a bare Control does not lay out its docked TextBox.
    public class WebView2 : Panel
    {
        private readonly TextBox page;
        private CoreWebView2 core;
        private Uri source;

        public WebView2()
        {
            page = new TextBox();
            page.Multiline = true;
            page.ReadOnly = true;
            page.ScrollBars = ScrollBars.Both;
            page.Dock = DockStyle.Fill;
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get { return core; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (core == null) core = new CoreWebView2();
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                // The page's own text stands where a browser would draw it.
                using (WebClient client = new WebClient())
                    page.Text = client.DownloadString(value);
            }
        }
    }
}
