/*
 * Hosts the online game's web client in a WebView2 control inside a Windows Forms window, with a
 * hidden menu, a status strip and a fallback panel shown when the browser engine cannot start.
 * Startup runs once the form is shown: it builds a WebView2 environment on
 * Program.ProfileDirectory, locks down browser features, attaches navigation and message handlers,
 * and then loads the pending route. Navigations outside the game are cancelled, and the user may
 * open them in the system browser after confirming. A 30 second timer and every finished
 * navigation call a health endpoint to colour the connection label. Full screen follows the page's
 * fullscreen state and scene messages until the user presses F11, after which only manual toggles
 * apply.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Every handler here runs on the UI thread or is marshalled back to it with BeginInvoke, so the
/// plain bool fields below are shared without locks.
/// </summary>
internal sealed class GameClient : Form
{
    private readonly WebView2 game;
    private readonly MenuStrip menu;
    private readonly StatusStrip status;
    private readonly ToolStripStatusLabel connection;
    private readonly ToolStripStatusLabel address;
    private readonly ToolStripDropDownButton reconnect;
    private readonly Timer pulse;
    private readonly HttpClient http;
    private readonly Panel failure;
    private readonly Label failureMessage;
    /// <summary>
    /// Set while a health request is in flight, so an overlapping timer tick, navigation completion
    /// or reconnect returns at once instead of sending a second request.
    /// </summary>
    private bool checking;
    /// <summary>
    /// Guards InitializeGameAsync against a second start, for example a Reconnect click while the
    /// first environment is still being created.
    /// </summary>
    private bool initializing;
    /// <summary>
    /// Becomes true only after every CoreWebView2 handler is attached; until then, Navigate just
    /// records the route and ReconnectAsync retries the whole startup.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Set in FormClosing; async continuations check it after each await so they don't touch
    /// controls that FormClosed is about to dispose.
    /// </summary>
    private bool closing;
    private bool fullScreen;
    private Rectangle windowBounds;
    private FormWindowState previousWindowState;
    /// <summary>
    /// Route loaded once initialization finishes, so a menu choice made before the engine is ready
    /// is kept and used then.
    /// </summary>
    private string pendingRoute = "#home";
    /// <summary>
    /// Starts at MinValue so the first toggle always passes the 300 ms check.
    /// </summary>
    private DateTime lastFullScreenToggle = DateTime.MinValue;
    /// <summary>
    /// Set by the first F11 toggle and never cleared in this class, so from then on scene messages
    /// from the page no longer change full screen.
    /// </summary>
    private bool manualFullScreenOverride;

    internal GameClient()
    {
        Text = "Pokemon Mystery Dungeon Online — Client";
        Width = 1440;
        Height = 1000;
        MinimumSize = new Size(800, 560);
        WindowState = FormWindowState.Maximized;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(237, 247, 245);
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        game = new WebView2();
        menu = new MenuStrip();
        status = new StatusStrip();
        connection = new ToolStripStatusLabel("Connecting to game server...");
        address = new ToolStripStatusLabel(Program.ServerAddress);
        reconnect = new ToolStripDropDownButton("Reconnect");
        pulse = new Timer();
        http = new HttpClient();
        failure = new Panel();
        failureMessage = new Label();
        menu.Items.Add(Item("Home", "#home", Keys.Alt | Keys.H));
        menu.Items.Add(Item("Explore", "#dungeons", Keys.Alt | Keys.E));
        menu.Items.Add(Item("Map editor", "#world-editor", Keys.None));
        menu.Items.Add(Item("Staff", "#staff", Keys.None));
        ToolStripMenuItem window = new ToolStripMenuItem("Window");
        window.DropDownItems.Add(new ToolStripMenuItem("Reconnect", null, async (s, e) => await ReconnectAsync()) { ShortcutKeys = Keys.Control | Keys.R });
        window.DropDownItems.Add(new ToolStripMenuItem("Full screen", null, (s, e) => ToggleFullScreen()) { ShortcutKeys = Keys.F11 });
        window.DropDownItems.Add(new ToolStripSeparator());
        window.DropDownItems.Add(new ToolStripMenuItem("About this client", null, (s, e) => MessageBox.Show("Pokemon Mystery Dungeon Online\r\nDesktop client 1.1\r\n\r\nConnects directly to the online game server.\r\nYour sign-in stays in this client's own Windows profile.\r\n\r\nBattles enter full screen automatically.\r\nF11: choose full screen or windowed mode\r\nMenu: leave battle focus\r\nCtrl+R: reconnect\r\n\r\nhttps://game-server.example", "About the client", MessageBoxButtons.OK, MessageBoxIcon.Information)));
        window.DropDownItems.Add(new ToolStripMenuItem("Exit", null, (s, e) => Close()));
        menu.Items.Add(window);
        MainMenuStrip = menu;
        connection.ForeColor = Color.FromArgb(111, 94, 41);
        connection.Spring = true;
        connection.TextAlign = ContentAlignment.MiddleLeft;
        reconnect.ShowDropDownArrow = false;
        reconnect.Click += async (s, e) => await ReconnectAsync();
        status.Items.Add(connection);
        status.Items.Add(address);
        status.Items.Add(reconnect);
        game.Dock = DockStyle.Fill;
        game.DefaultBackgroundColor = BackColor;
        game.ZoomFactor = 1.0;
        // The WebView2 control can take keystrokes before the form sees them, so F11 and Ctrl+R
        // are also caught here; if one press reaches both this handler and ProcessCmdKey, the 300
        // ms window in ToggleFullScreen drops the second toggle.
        game.KeyDown += (sender, e) =>
        {
            if (e.KeyCode == Keys.F11)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BeginInvoke(new Action(ToggleFullScreen));
            }
            else if (e.Control && e.KeyCode == Keys.R)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BeginInvoke(new Action(async () => await ReconnectAsync()));
            }
        };
        failure.Dock = DockStyle.Fill;
        failure.BackColor = BackColor;
        failure.Visible = false;
        failureMessage.AutoSize = false;
        failureMessage.Dock = DockStyle.Fill;
        failureMessage.TextAlign = ContentAlignment.MiddleCenter;
        failureMessage.Font = new Font("Segoe UI", 14);
        failure.Controls.Add(failureMessage);
        FlowLayoutPanel actions = new FlowLayoutPanel();
        actions.Dock = DockStyle.Bottom;
        actions.Height = 64;
        actions.FlowDirection = FlowDirection.LeftToRight;
        actions.Padding = new Padding(20, 8, 20, 8);
        Button retry = new Button();
        retry.Text = "Try again";
        retry.AutoSize = true;
        retry.Click += async (s, e) => await ReconnectAsync();
        Button install = new Button();
        install.Text = "Get Microsoft WebView2";
        install.AutoSize = true;
        install.Click += (s, e) => OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/#download-section");
        actions.Controls.Add(retry);
        actions.Controls.Add(install);
        failure.Controls.Add(actions);
        // Control order sets docking order: the menu and status strip, added last, claim their
        // edges first and the fill controls take the space left over.
        Controls.Add(game);
        Controls.Add(failure);
        Controls.Add(status);
        Controls.Add(menu);
        // The menu stays hidden; its entries stay reachable through the F11 and Ctrl+R handling in
        // ProcessCmdKey and the WebView2 KeyDown handler.
        menu.Visible = false;
        pulse.Interval = 30000;
        pulse.Tick += async (s, e) => await CheckServerAsync();
        // Eight seconds bounds each health check; a timeout raises an exception, which
        // CheckServerAsync reports as offline.
        http.Timeout = TimeSpan.FromSeconds(8);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PMDOnline-Desktop/1.1");
        Shown += async (s, e) => await InitializeGameAsync();
        FormClosing += (s, e) => { closing = true; pulse.Stop(); };
        FormClosed += (s, e) => { pulse.Dispose(); http.Dispose(); game.Dispose(); };
    }

    private ToolStripMenuItem Item(string label, string route, Keys shortcut)
    {
        ToolStripMenuItem item = new ToolStripMenuItem(label, null, (s, e) => Navigate(route));
        if (shortcut != Keys.None) { item.ShortcutKeys = shortcut; }
        return item;
    }

    private async Task InitializeGameAsync()
    {
        if (initializing || closing) { return; }
        initializing = true;

        try
        {
            // The result is discarded; when no runtime is installed, this call throws
            // WebView2RuntimeNotFoundException, which the first catch turns into the install
            // message.
            _ = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
            Directory.CreateDirectory(Program.ProfileDirectory);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Program.ProfileDirectory, null);
            // The form may have started closing during the await, and the engine must not be set
            // up on a form being torn down.
            if (closing) { return; }

            await game.EnsureCoreWebView2Async(environment);
            if (closing) { return; }

            game.CoreWebView2.Settings.IsStatusBarEnabled = false;
            game.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            game.CoreWebView2.Settings.IsZoomControlEnabled = false;
            game.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            game.CoreWebView2.Settings.IsWebMessageEnabled = true;
            game.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Every permission request from the page is refused, whatever it asks for.
            game.CoreWebView2.PermissionRequested += (sender, e) => e.State = CoreWebView2PermissionState.Deny;
            game.CoreWebView2.DownloadStarting += (sender, e) => { e.Cancel = true; e.Handled = true; SetConnection("Use your browser for downloads.", false); };
            game.CoreWebView2.ContainsFullScreenElementChanged += (sender, e) => SetFullScreen(game.CoreWebView2.ContainsFullScreenElement);
            game.CoreWebView2.WebMessageReceived += (sender, e) =>
            {
                bool desired;
                // A scene message sets full screen only when Program.TrySceneMessage accepts the
                // sender and payload and the user hasn't yet toggled manually.
                if (Program.TrySceneMessage(e.Source, e.WebMessageAsJson, out desired) && !manualFullScreenOverride) { SetFullScreen(desired); }
            };
            game.CoreWebView2.NavigationStarting += NavigationStarting;
            game.CoreWebView2.NavigationCompleted += NavigationCompleted;
            game.CoreWebView2.NewWindowRequested += (sender, e) =>
            {
                e.Handled = true;
                // A popup for a game address opens in this same view; any other popup opens
                // externally, and only when the user triggered it.
                if (Program.IsGameAddress(e.Uri)) { game.CoreWebView2.Navigate(e.Uri); }
                else if (e.IsUserInitiated) { BeginInvoke(new Action(() => OpenExternal(e.Uri))); }
            };
            game.CoreWebView2.ProcessFailed += (sender, e) => SetConnection("Game renderer stopped. Select Reconnect to try again.", false);

            initialized = true;
            failure.Visible = false;
            game.Visible = true;
            // Only now is the first page loaded, after all navigation handlers are in place, so
            // even the first load passes through NavigationStarting.
            game.CoreWebView2.Navigate(Program.GameAddress(pendingRoute));
            pulse.Start();
            await CheckServerAsync();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowStartupFailure("Microsoft Edge WebView2 Runtime is required.\r\n\r\nInstall the Microsoft runtime from:\r\nhttps://developer.microsoft.com/microsoft-edge/webview2/#download-section\r\n\r\nThen select Reconnect.");
        }
        catch (Exception e)
        {
            ShowStartupFailure("The game window could not start.\r\n\r\n" + e.Message + "\r\n\r\nSelect Reconnect to try again.");
        }
        finally
        {
            initializing = false;
        }
    }

    private void ShowStartupFailure(string message)
    {
        if (closing) { return; }
        failureMessage.Text = message;
        game.Visible = false;
        failure.Visible = true;
        failure.BringToFront();
        menu.BringToFront();
        status.BringToFront();
        SetConnection("Client needs attention", false);
    }

    /// <summary>
    /// Gatekeeper for every navigation: foreign addresses are blocked, and the site's entry pages
    /// are rewritten to carry app=desktop.
    /// </summary>
    private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Program.IsGameAddress(e.Uri)) {
            e.Cancel = true;
            if (e.IsUserInitiated) { BeginInvoke(new Action(() => OpenExternal(e.Uri))); }
            return;
        }

        Uri parsed;
        // From here on, only addresses that Program.IsGameAddress accepted are parsed.
        Uri.TryCreate(e.Uri, UriKind.Absolute, out parsed);
        if (parsed.AbsolutePath == "/" || parsed.AbsolutePath == "/index.html" || parsed.AbsolutePath == "/client.html") {
            string query = parsed.Query.TrimStart('?');
            string[] parts = query.Split('&');
            // The marker must be a whole query part, so "app=desktop2" or "xapp=desktop" doesn't
            // count and triggers the redirect.
            if (!Array.Exists(parts, delegate(string part) { return part == "app=desktop"; })) {
                e.Cancel = true;
                // Example: "/?room=2#top" has Query "?room=2" (length 7 > 1), giving ServerAddress
                // + "/client.html?app=desktop&room=2#top"; an empty or bare "?" query adds
                // nothing. The rewritten address contains the marker, so the redirect happens only
                // once.
                string address = Program.ServerAddress + "/client.html?app=desktop" + (parsed.Query.Length > 1 ? "&" + parsed.Query.Substring(1) : "") + parsed.Fragment;
                // The new navigation is queued until after this handler returns, and is skipped if
                // the window began closing meanwhile.
                BeginInvoke(new Action(delegate {
                    if (!closing) { game.CoreWebView2.Navigate(address); }
                }));
                return;
            }
        }
        connection.Text = "Loading game...";
        connection.ForeColor = Color.FromArgb(111, 94, 41);
    }

    /// <summary>
    /// async void because it is an event handler; CheckServerAsync catches its own exceptions, so
    /// none escape here.
    /// </summary>
    private async void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (closing) { return; }

        if (!e.IsSuccess)
        {
            SetConnection("Connection interrupted. Select Reconnect. (" + e.WebErrorStatus + ")", false);
        }
        else
        {
            // A page that loads doesn't mean the server is healthy, so the status label is always
            // refreshed from the health endpoint.
            await CheckServerAsync();
        }
    }

    private void Navigate(string route)
    {
        pendingRoute = route;
        if (initialized && !closing) {
            game.CoreWebView2.Navigate(Program.GameAddress(route));
        }
    }

    /// <summary>
    /// Before the engine exists, a reconnect restarts the full startup; afterwards it reloads the
    /// current page and rechecks the server.
    /// </summary>
    private async Task ReconnectAsync()
    {
        if (closing) { return; }

        if (!initialized)
        {
            await InitializeGameAsync();
            return;
        }

        try
        {
            game.CoreWebView2.Reload();
            await CheckServerAsync();
        }
        catch (Exception e)
        {
            SetConnection("Reconnect failed: " + e.Message, false);
        }
    }

    private async Task CheckServerAsync()
    {
        if (checking || closing) { return; }
        checking = true;

        try
        {
            // Only the status code is needed, so the response is returned once headers arrive and
            // the body is never read.
            using (HttpResponseMessage response = await http.GetAsync(Program.ServerAddress + "/api/health", HttpCompletionOption.ResponseHeadersRead))
            {
                if (closing) { return; }
                // Any non-success status, such as 503, shows as unavailable in the warning colour;
                // a thrown exception, including the 8 s timeout, shows as offline.
                SetConnection(response.IsSuccessStatusCode ? "Online · Connected to the game server" : "Server unavailable. Select Reconnect.", response.IsSuccessStatusCode);
            }
        }
        catch (Exception)
        {
            if (!closing) { SetConnection("Offline · Check your connection, then select Reconnect.", false); }
        }
        finally
        {
            checking = false;
        }
    }

    private void SetConnection(string text, bool online)
    {
        // Labels may be disposed once closing has begun, so late status updates are dropped.
        if (closing) { return; }

        connection.Text = text;
        connection.ForeColor = online ? Color.FromArgb(34, 112, 78) : Color.FromArgb(153, 77, 45);
    }

    private void OpenExternal(string address)
    {
        Uri target;
        // Only absolute https addresses without user info are offered; anything else, such as an
        // http or mailto link, is silently ignored.
        if (closing || !Uri.TryCreate(address, UriKind.Absolute, out target) || target.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(target.UserInfo)) { return; }
        if (MessageBox.Show(this, "Open this link in your web browser?\r\n\r\n" + target.AbsoluteUri, "Leave the game client", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private async void ToggleFullScreen()
    {
        if (closing) { return; }
        // Example: F11 presses 100 ms apart toggle once; the second returns without changing
        // anything.
        if (DateTime.UtcNow - lastFullScreenToggle < TimeSpan.FromMilliseconds(300)) { return; }
        lastFullScreenToggle = DateTime.UtcNow;
        manualFullScreenOverride = true;
        bool enter = !fullScreen;
        // When the page itself holds a fullscreen element, it is released first, so leaving full
        // screen doesn't leave the page in its own fullscreen state.
        if (!enter && initialized && game.CoreWebView2.ContainsFullScreenElement)
        {
            await game.CoreWebView2.ExecuteScriptAsync("if(document.fullscreenElement)document.exitFullscreen();");
        }
        // The ContainsFullScreenElementChanged event may also call SetFullScreen(false); whichever
        // comes second is a no-op because the state already matches.
        SetFullScreen(enter);
    }

    private void SetFullScreen(bool enter)
    {
        // A repeated request for the current state, say two scene messages both asking to enter,
        // does nothing, so the saved bounds aren't overwritten with full-screen values.
        if (closing || enter == fullScreen) { return; }

        if (enter)
        {
            // The normal bounds and state are saved before the state is forced to Normal, because a
            // maximized form ignores a new Bounds. Leaving restores them in reverse order.
            windowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            previousWindowState = WindowState;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            // The borderless window covers the entire monitor that holds most of the form, taskbar
            // area included.
            Bounds = Screen.FromControl(this).Bounds;
            menu.Visible = false;
            status.Visible = false;
            fullScreen = true;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = windowBounds;
            // If the form was maximized before, setting WindowState after Bounds maximizes it
            // again, and the saved bounds become its restore size.
            WindowState = previousWindowState;
            menu.Visible = false;
            status.Visible = true;
            fullScreen = false;
        }
    }

    /// <summary>
    /// Runs before focused controls handle keys; returning true consumes F11 and Ctrl+R so they
    /// don't also reach the focused control. The work is deferred with BeginInvoke so it runs after
    /// key processing ends.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F11)
        {
            BeginInvoke(new Action(ToggleFullScreen));
            return true;
        }
        if (keyData == (Keys.Control | Keys.R))
        {
            BeginInvoke(new Action(async () => await ReconnectAsync()));
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }
}
