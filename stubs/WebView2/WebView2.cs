// STAND-IN, not the WebView2 browser. The WebView2 runtime (Edge) does not exist under Mono on Linux,
// so this plain control takes the place of the Microsoft.Web.WebView2 package, with only the members
// that MainForm uses. It loads pages over HTTP, takes their <title>, raises the navigation events on
// the UI thread and paints the title, the address and the page's text. Scripts are kept, never run:
// there is no script engine here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public WebView2()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        // Null until EnsureCoreWebView2Async, as in the real control.
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        // Setting it navigates; reading it gives the address of the document shown.
        public Uri? Source
        {
            get => CoreWebView2?.Source is { } s ? new Uri(s) : null;
            set { if (value != null) CoreWebView2?.Navigate(value.AbsoluteUri); }
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, whereas
        /// the real control starts its browser process and finishes setup asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        // The document's text (tags, scripts and styles stripped) is the control's Text.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var titleFont = new Font(Font.FontFamily, 14f, FontStyle.Bold);
            e.Graphics.DrawString(CoreWebView2?.DocumentTitle ?? "", titleFont, Brushes.Black, 8, 8);
            e.Graphics.DrawString(CoreWebView2?.Source ?? "", Font, Brushes.Gray, 8, 36);
            e.Graphics.DrawString(Text, Font, Brushes.Black, new RectangleF(8, 60, Width - 16, Height - 68));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// The user data folder is ignored and nothing is created on disk, unlike the real
        /// CreateAsync, which uses that folder for the browser's profile data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    /// <summary>
    /// These settings are only stored and nothing here reads them, whereas in the real control each
    /// one turns a browser feature on or off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    /// <summary>
    /// This enum has only five members, while the real CoreWebView2WebErrorStatus has many more.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, ConnectionAborted, CannotConnect, OperationCanceled }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly WinForms.WebView2 _view;
        private readonly List<string> _documentScripts = new();

        internal CoreWebView2(WinForms.WebView2 view) => _view = view;

        internal string? Source { get; private set; }
        public CoreWebView2Settings Settings { get; } = new();
        public string DocumentTitle { get; private set; } = "";

        // Declared for MainForm; never raised, since no script opens a window here.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<object>? DocumentTitleChanged;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentScripts.Add(javaScript);
            return Task.FromResult(_documentScripts.Count.ToString());
        }

        public async void Navigate(string uri)
        {
            if (!Starting(uri)) return;
            string html;
            try
            {
                using var resp = await Http.GetAsync(uri);
                html = await resp.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Completed(false, ex is TaskCanceledException
                    ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.CannotConnect);
                return;
            }
            Show(uri, html);
        }

        public void NavigateToString(string htmlContent)
        {
            if (Starting("about:blank")) Show("about:blank", htmlContent);
        }

        private bool Starting(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            // A cancelled navigation ends here, as an unsuccessful one.
            if (args.Cancel) Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
            return !args.Cancel;
        }

        private void Show(string uri, string html)
        {
            const RegexOptions opts = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            Source = uri;
            string title = WebUtility.HtmlDecode(
                Regex.Match(html, @"<title[^>]*>(.*?)</title>", opts).Groups[1].Value).Trim();
            string text = WebUtility.HtmlDecode(
                Regex.Replace(html, @"<(script|style|title)\b.*?</\1\s*>|<[^>]*>", " ", opts));
            _view.Text = Regex.Replace(Regex.Replace(text, @"[ \t]+", " "), @"\s*\n\s*", "\n").Trim();
            _view.Invalidate();
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            }
            Completed(true, CoreWebView2WebErrorStatus.Unknown);
        }

        private void Completed(bool isSuccess, CoreWebView2WebErrorStatus status) =>
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess, status));
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status;
    }
}
