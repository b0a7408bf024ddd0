/*
 * Starts the game client form on an STA thread and keeps the rules the form and the tests share:
 * which server to use, where the browser profile lives, how a route becomes a page address, which
 * addresses belong to that server, and how a scene message from the page becomes a full-screen
 * wish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new GameClient());
    }

    // The game server, unless the GAME_SERVER environment variable points the client elsewhere.
    internal static string ServerAddress
    {
        get { return Environment.GetEnvironmentVariable("GAME_SERVER") ?? "https://game-server.example"; }
    }

    // The client's own WebView2 profile, where the sign-in stays.
    internal static string ProfileDirectory
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameClient", "WebView2"); }
    }

    internal static string GameAddress(string route)
    {
        // The route is appended unchanged, so "#home" gives the server address followed by
        // /client.html?app=desktop#home.
        return ServerAddress + "/client.html?app=desktop" + route;
    }

    internal static bool IsGameAddress(string address)
    {
        Uri target;
        Uri server = new Uri(ServerAddress);
        // Only scheme, host and port are compared, so any path passes; against an https server on
        // the default port 443, an http address or one with :8443 fails.
        return Uri.TryCreate(address, UriKind.Absolute, out target) && target.Scheme == server.Scheme && target.Host == server.Host && target.Port == server.Port;
    }

    // The page posts {"scene":"battle"} and the like; battles want full screen, other scenes do not.
    internal static bool TrySceneMessage(string source, string json, out bool desired)
    {
        desired = false;
        if (!IsGameAddress(source)) { return false; }
        try
        {
            Dictionary<string, object> message = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object scene;
            // A missing or non-string scene, JSON that is not an object, and unreadable JSON all
            // return false and leave desired false.
            if (message == null || !message.TryGetValue("scene", out scene) || !(scene is string)) { return false; }
            desired = (string)scene == "battle";
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
