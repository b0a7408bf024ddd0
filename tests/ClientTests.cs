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

    [Fact]
    public void StartLoadsHomeAndReadsOnline()
    {
        using (Server server = new Server())
        {
            Run(server.Address, async client =>
            {
                client.Show();
                await Until(() => View(client).Source == Program.GameAddress("#home") && Connection(client).Text == Online);
            });
        }
    }

    [Fact]
    public void ProgramRules()
    {
        Environment.SetEnvironmentVariable("GAME_SERVER", null);
        bool desired;
        Assert.True(Program.IsGameAddress("https://game-server.example/client.html"));
        Assert.False(Program.IsGameAddress("https://other.example/client.html"));
        Assert.False(Program.IsGameAddress("http://game-server.example/client.html"));
        Assert.False(Program.IsGameAddress("https://game-server.example:8443/client.html"));
        Assert.True(Program.TrySceneMessage(Program.GameAddress("#home"), "{\"scene\":\"battle\"}", out desired) && desired);
        Assert.True(Program.TrySceneMessage(Program.GameAddress("#home"), "{\"scene\":\"town\"}", out desired) && !desired);
        Assert.False(Program.TrySceneMessage("https://other.example/", "{\"scene\":\"battle\"}", out desired));
        Assert.False(Program.TrySceneMessage(Program.GameAddress("#home"), "{\"scene\":1}", out desired));
        Assert.False(Program.TrySceneMessage(Program.GameAddress("#home"), "[\"battle\"]", out desired));
        Assert.False(Program.TrySceneMessage(Program.GameAddress("#home"), "{scene", out desired));
    }

    // Runs each test on the one UI thread with a GameClient made as Main makes it, pointed at server.
    private static void Run(string server, Func<GameClient, Task> test)
    {
        Environment.SetEnvironmentVariable("GAME_SERVER", server);
        Ui.Run(async () =>
        {
            GameClient client = new GameClient();
            try { await test(client); }
            finally { client.Close(); }
        });
    }

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) { await Task.Delay(50); }
        Assert.True(condition());
    }

    private static T Field<T>(GameClient client, string name)
    {
        return (T)typeof(GameClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
    }

    private static CoreWebView2 View(GameClient client)
    {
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
        typeof(GameClient).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, new object[] { Message.Create(IntPtr.Zero, 0x100, IntPtr.Zero, IntPtr.Zero), keys });
    }

    private static string FreeAddress()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port;
    }

    // The game server's part on 127.0.0.1: pages answer 200, /api/health answers Health.
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        internal readonly string Address = FreeAddress();
        internal volatile int Health = 200;
        internal int Pages;

        internal Server()
        {
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(async () =>
            {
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
        private static readonly SynchronizationContext context = Start();

        private static SynchronizationContext Start()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "GameClient.Tests-" + Guid.NewGuid()));
            TaskCompletionSource<SynchronizationContext> ready = new TaskCompletionSource<SynchronizationContext>();
            Thread thread = new Thread(() =>
            {
                ready.SetResult(new WindowsFormsSynchronizationContext());
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return ready.Task.Result;
        }

        internal static void Run(Func<Task> test)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            context.Post(async state =>
            {
                try { await test(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "the test did not finish");
        }
    }
}
