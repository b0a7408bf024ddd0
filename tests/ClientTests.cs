using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class ClientTests
{
    private const string Online = "Online · Connected to the game server";

    // The client's profile folder lies under a temporary folder for the whole run.
    static ClientTests()
    {
        // On Mono, LocalApplicationData follows XDG_DATA_HOME, so ProfileDirectory lands inside
        // this new temporary folder rather than a real user's profile.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GameClient.Tests-" + Guid.NewGuid())).FullName);
    }

    [Fact]
    public void StartLoadsHomeAndReadsOnline()
    {
        Run(async (client, server) =>
        {
            client.Show();
            // Both must hold at once: the view has reached the home route and the status label
            // reads Online.
            await Until(() => View(client).Source == Program.GameAddress("#home") && Connection(client).Text == Online);
        });
    }

    [Fact]
    public void ProgramRules()
    {
        // Cleared so ServerAddress falls back to its built-in default, which the literal addresses
        // below assume.
        Environment.SetEnvironmentVariable("GAME_SERVER", null);
        bool desired;
        Assert.True(Program.IsGameAddress("https://game-server.example/client.html"));
        Assert.False(Program.IsGameAddress("https://other.example/client.html"));
        Assert.False(Program.IsGameAddress("http://game-server.example/client.html"));
        Assert.False(Program.IsGameAddress("https://game-server.example:8443/client.html"));
        Assert.True(Program.TrySceneMessage(Program.GameAddress("#home"), "{\"scene\":\"battle\"}", out desired) && desired);
        Assert.True(Program.TrySceneMessage(Program.GameAddress("#home"), "{\"scene\":\"town\"}", out desired) && !desired);
        Assert.False(Program.TrySceneMessage("https://other.example/", "{\"scene\":\"battle\"}", out desired));
        // A number as scene, a JSON array and broken JSON are refused rather than read as a
        // non-battle scene.
        Assert.False(Program.TrySceneMessage(Program.GameAddress("#home"), "{\"scene\":1}", out desired));
        Assert.False(Program.TrySceneMessage(Program.GameAddress("#home"), "[\"battle\"]", out desired));
        Assert.False(Program.TrySceneMessage(Program.GameAddress("#home"), "{scene", out desired));
    }

    [Fact]
    public void SectionShortcutsLoadTheirPage()
    {
        Run(async (client, server) =>
        {
            // Sent before Show, while View is still null; the wait below still expects the view to
            // reach the dungeons route.
            Key(client, Keys.Alt | Keys.E);
            client.Show();
            await Until(() => View(client) != null && View(client).Source == Program.GameAddress("#dungeons"));
            Key(client, Keys.Alt | Keys.H);
            Assert.Equal(Program.GameAddress("#home"), View(client).Source);
        });
    }

    [Fact]
    public void StatusFollowsHealthAndReconnectReloads()
    {
        Run(async (client, server) =>
        {
            // Pages counts only non-health requests, so Pages == 1 means one page load and Pages
            // == 2 below means Reconnect reloaded the page.
            server.Health = 503;
            client.Show();
            await Until(() => Connection(client).Text == "Server unavailable. Select Reconnect." && server.Pages == 1);
            server.Health = 200;
            Key(client, Keys.Control | Keys.R);
            await Until(() => Connection(client).Text == Online && server.Pages == 2);
        });
    }

    [Fact]
    public void NothingListeningReadsOfflineAndInterrupted()
    {
        Run(async (client, server) =>
        {
            // Closing the listener leaves the port unanswered, so both the page load and the
            // health check fail.
            server.Dispose();
            List<string> texts = new List<string>();
            // Every text is collected, since the final one depends on which failure reports last.
            Connection(client).TextChanged += (s, e) => texts.Add(Connection(client).Text);
            client.Show();
            await Until(() => texts.Contains("Offline · Check your connection, then select Reconnect.") && texts.Contains("Connection interrupted. Select Reconnect. (CannotConnect)"));
        });
    }

    [Fact]
    public void FullScreenFollowsPageUntilF11()
    {
        Run(async (client, server) =>
        {
            await Start(client);
            // Saved before any full screen, so leaving it can be checked against the original
            // bounds and window state.
            Rectangle bounds = client.Bounds;
            FormWindowState state = client.WindowState;
            Action<bool> assertFullScreen = full =>
            {
                Assert.Equal(full ? FormBorderStyle.None : FormBorderStyle.Sizable, client.FormBorderStyle);
                Assert.Equal(!full, Field<StatusStrip>(client, "status").Visible);
                Assert.Equal(full ? Screen.FromControl(client).Bounds : bounds, client.Bounds);
                if (!full) { Assert.Equal(state, client.WindowState); }
            };
            // The source is a game address, so TrySceneMessage accepts these messages.
            Action<string> scene = name => Raise(client, "WebMessageReceived", new CoreWebView2WebMessageReceivedEventArgs { Source = Program.GameAddress("#home"), WebMessageAsJson = "{\"scene\":\"" + name + "\"}" });
            scene("battle");
            assertFullScreen(true);
            scene("town");
            assertFullScreen(false);
            View(client).ContainsFullScreenElement = true;
            Raise(client, "ContainsFullScreenElementChanged", EventArgs.Empty);
            assertFullScreen(true);
            View(client).ContainsFullScreenElement = false;
            Raise(client, "ContainsFullScreenElementChanged", EventArgs.Empty);
            assertFullScreen(false);
            // F11 is posted, and a second press within 300 ms of the first is dropped.
            Key(client, Keys.F11);
            await Until(() => Field<bool>(client, "fullScreen"));
            // After F11 the page no longer decides: a town scene leaves the window full screen.
            scene("town");
            assertFullScreen(true);
            // Waits out the 300 ms window so the second F11 is not dropped.
            await Task.Delay(300);
            Key(client, Keys.F11);
            await Until(() => !Field<bool>(client, "fullScreen"));
            scene("battle");
            assertFullScreen(false);
        });
    }

    [Fact]
    public void NavigationRules()
    {
        Run(async (client, server) =>
        {
            await Start(client);
            // An address on the server but off the client page is rewritten: its query joins
            // client.html?app=desktop and the fragment is kept.
            View(client).Navigate(server.Address + "/?x=1#home");
            await Until(() => View(client).Source == server.Address + "/client.html?app=desktop&x=1#home");
            View(client).Navigate("https://elsewhere.example/");
            Assert.Equal(server.Address + "/client.html?app=desktop&x=1#home", View(client).Source);
            CoreWebView2NewWindowRequestedEventArgs popup = new CoreWebView2NewWindowRequestedEventArgs { Uri = Program.GameAddress("#staff") };
            // A popup to a game address stays in this view: Handled is set and the view navigates
            // there itself.
            Raise(client, "NewWindowRequested", popup);
            Assert.True(popup.Handled);
            Assert.Equal(Program.GameAddress("#staff"), View(client).Source);
        });
    }

    [Fact]
    public void PageLimits()
    {
        Run(async (client, server) =>
        {
            await Start(client);
            CoreWebView2PermissionRequestedEventArgs permission = new CoreWebView2PermissionRequestedEventArgs();
            Raise(client, "PermissionRequested", permission);
            Assert.Equal(CoreWebView2PermissionState.Deny, permission.State);
            CoreWebView2DownloadStartingEventArgs download = new CoreWebView2DownloadStartingEventArgs();
            Raise(client, "DownloadStarting", download);
            Assert.True(download.Cancel && download.Handled);
            Assert.Equal("Use your browser for downloads.", Connection(client).Text);
            Raise(client, "ProcessFailed", new CoreWebView2ProcessFailedEventArgs());
            Assert.Equal("Game renderer stopped. Select Reconnect to try again.", Connection(client).Text);
        });
    }

    [Fact]
    public void StartupFailureOffersTryAgain()
    {
        // A file where the profile's parent folder belongs keeps the folder from being created.
        string blocker = Path.GetDirectoryName(Program.ProfileDirectory);
        // A file cannot be written where a directory stands, so any earlier folder is removed
        // first.
        if (Directory.Exists(blocker)) { Directory.Delete(blocker, true); }
        File.WriteAllText(blocker, "");
        Run(async (client, server) =>
        {
            client.Show();
            await Until(() => Field<Panel>(client, "failure").Visible);
            Assert.Contains("The game window could not start.", Field<Label>(client, "failureMessage").Text);
            Assert.True(Field<StatusStrip>(client, "status").Visible);
            Assert.Equal("Client needs attention", Connection(client).Text);
            Button[] buttons = Field<Panel>(client, "failure").Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToArray();
            Assert.Equal(new[] { "Try again", "Get Microsoft WebView2" }, buttons.Select(b => b.Text));
            // With the blocker gone, Try again must load the home route, hide the failure panel
            // and show the game view.
            File.Delete(blocker);
            buttons[0].PerformClick();
            await Until(() => View(client) != null && View(client).Source == Program.GameAddress("#home") && !Field<Panel>(client, "failure").Visible && Field<WebView2>(client, "game").Visible);
        });
    }

    // Runs a test on the one UI thread with a GameClient made as Main makes it, pointed at a server
    // of the test's own.
    private static void Run(Func<GameClient, Server, Task> test)
    {
        using (Server server = new Server())
        {
            // Set before the client is built; ServerAddress reads the variable on every access.
            Environment.SetEnvironmentVariable("GAME_SERVER", server.Address);
            Ui.Run(async () =>
            {
                GameClient client = new GameClient();
                // Closed even when the body throws, so no form stays open on the shared UI thread.
                try { await test(client, server); }
                finally { client.Close(); }
            });
        }
    }

    private static async Task Start(GameClient client)
    {
        client.Show();
        // Source turns non-null once the client's first Navigate gets past NavigationStarting,
        // which marks the view as ready.
        await Until(() => View(client) != null && View(client).Source != null);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Up to 200 tries 50 ms apart, about 10 seconds; the final check turns a timeout into a
        // failed assertion.
        for (int i = 0; i < 200 && !condition(); i++) { await Task.Delay(50); }
        Assert.True(condition());
    }

    private static T Field<T>(GameClient client, string name)
    {
        // Reads a private instance field by name; a wrong name gives a null FieldInfo and so a
        // NullReferenceException.
        return (T)typeof(GameClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
    }

    private static CoreWebView2 View(GameClient client)
    {
        // Null until the form has called EnsureCoreWebView2Async on its game control.
        return Field<WebView2>(client, "game").CoreWebView2;
    }

    private static ToolStripStatusLabel Connection(GameClient client)
    {
        return Field<ToolStripStatusLabel>(client, "connection");
    }

    // The page's part: raises one of the stand-in's events as the page would.
    private static void Raise(GameClient client, string name, EventArgs args)
    {
        ((Delegate)typeof(CoreWebView2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(View(client))).DynamicInvoke(View(client), args);
    }

    // A key through the form's own key handling.
    private static void Key(GameClient client, Keys keys)
    {
        // 0x100 is the Win32 WM_KEYDOWN message; reading client.Handle creates the window handle
        // if the form has not been shown yet.
        typeof(GameClient).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, new object[] { Message.Create(client.Handle, 0x100, IntPtr.Zero, IntPtr.Zero), keys });
    }

    // The game server's part on 127.0.0.1: pages answer 200, /api/health answers Health.
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        internal readonly string Address;
        /// <summary>
        /// Read by the listener loop on a thread-pool thread while the test sets it on the UI
        /// thread.
        /// </summary>
        internal volatile int Health = 200;
        internal int Pages;

        internal Server()
        {
            // Port 0 lets the system pick a free port, which is read off and then handed to
            // HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(async () =>
            {
                // The loop ends only when Dispose closes the listener and the pending
                // GetContextAsync throws inside this task.
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    bool health = context.Request.Url.AbsolutePath == "/api/health";
                    if (!health) { Interlocked.Increment(ref Pages); }
                    context.Response.StatusCode = health ? Health : 200;
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    // Mono's Windows Forms binds itself to the first thread that uses it, so every form and message
    // pump of the run lives on this one thread.
    private static class Ui
    {
        /// <summary>
        /// Runs on the first use of Ui, starting the thread and blocking until its context exists.
        /// </summary>
        private static readonly SynchronizationContext context = Start();

        private static SynchronizationContext Start()
        {
            TaskCompletionSource<SynchronizationContext> ready = new TaskCompletionSource<SynchronizationContext>();
            Thread thread = new Thread(() =>
            {
                // The context is created on the new thread before Application.Run starts the
                // message pump that carries out its posts.
                ready.SetResult(new WindowsFormsSynchronizationContext());
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // Background, so the process can end while Application.Run still holds this thread.
            thread.IsBackground = true;
            thread.Start();
            return ready.Task.Result;
        }

        internal static void Run(Func<Task> test)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // The body runs inside the UI thread's message pump; its outcome reaches the blocked
            // test thread through done.
            context.Post(async state =>
            {
                try { await test(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            // A hung test fails after 60 seconds; an exception from the body comes back from Wait
            // wrapped in an AggregateException.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "the test did not finish");
        }
    }
}
