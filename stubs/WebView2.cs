// Stand-in for the Microsoft Edge WebView2 WinForms control and its runtime, which do not run
// under Mono. It has only the members that src/ uses: it fetches each address over HTTP for real
// and shows the address and the answer's status, but it has no page and no script engine, so
// nothing in it raises the page's own events.
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Label
    {
        public WebView2()
        {
            TextAlign = ContentAlignment.MiddleCenter;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get; set; }

        /// <summary>
        /// Starts at 0 in this stub, while the real control starts at a zoom factor of 1.0.
        /// </summary>
        public double ZoomFactor { get; set; }

        /// <summary>
        /// The environment argument is ignored here and the call completes at once, while the real
        /// control starts its browser from that environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2Environment
    {
        // The stand-in is the installed runtime.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder)
        {
            return "stand-in";
        }

        /// <summary>
        /// Both folders and the options are ignored in this stub, while the real method builds its
        /// browser environment on that user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly Control view;

        internal CoreWebView2(Control view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // The page's own events: with no page script, nothing here raises them.
#pragma warning disable 0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 0067

        public CoreWebView2Settings Settings { get; private set; }

        public bool ContainsFullScreenElement { get; set; }

        // The address of the last navigation that was not cancelled.
        public string Source { get; private set; }

        /// <summary>
        /// The real control throws on a malformed address; here it passes unchecked and ends as a
        /// failed load with CannotConnect.
        /// </summary>
        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { return; }
            Source = uri;
            Load(uri);
        }

        public void Reload()
        {
            Navigate(Source);
        }

        // There is no script engine: the script runs nothing and its result is null.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        private async void Load(string uri)
        {
            CoreWebView2NavigationCompletedEventArgs completed = new CoreWebView2NavigationCompletedEventArgs();
            try
            {
                using (HttpResponseMessage response = await http.GetAsync(uri))
                {
                    view.Text = uri + "\r\n\r\n" + (int)response.StatusCode + " " + response.ReasonPhrase;
                    completed.IsSuccess = response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                view.Text = uri + "\r\n\r\nNo answer from the server.";
                completed.WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect;
            }
            NavigationCompleted?.Invoke(this, completed);
        }
    }
}
