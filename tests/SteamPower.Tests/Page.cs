/*
 * Starts the workbench as Program.Main does, on a UI thread of its own, and talks to Studio.Message
 * through the WebView2 stand-in's bridge as the page does: requests posted to /post, replies and
 * the timer's events read from /poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Page
{
    static string Address;
    static Thread ui;
    static readonly System.Collections.Concurrent.BlockingCollection<bool> starts = new System.Collections.Concurrent.BlockingCollection<bool>();
    static readonly ManualResetEventSlim stopped = new ManualResetEventSlim(true);
    static int seq, launches;
    public static readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();
    /// <summary>Opens a fresh Data folder through Program.Main and waits for the page.</summary>
    public static Vault Start(Action<Vault> prepare = null)
    {
        Vault vault = Workbench.Open();
        prepare?.Invoke(vault);
        Events.Clear();
        // Each start takes a port of its own, so no reply can come from a window already closed.
        int port = 18750 + launches++;
        Environment.SetEnvironmentVariable("STEAMPOWER_PAGE_PORT", port.ToString());
        // One UI thread runs every start: Mono's WinForms posts await continuations to the first
        // thread that ran a message loop.
        if (ui == null)
        {
            ui = new Thread(() => { foreach (bool start in starts.GetConsumingEnumerable()) try { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }); } finally { stopped.Set(); } });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
        }
        stopped.Reset();
        starts.Add(true);
        Attach(port);
        return vault;
    }
    /// <summary>Runs the program installed in root as a process of its own, as a user starts it.</summary>
    public static Process Launch(string root, int port)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(root, Releases.AppName) + "\"") { UseShellExecute = false, WorkingDirectory = root };
        start.EnvironmentVariables["STEAMPOWER_PAGE_PORT"] = port.ToString();
        // Mono loads Studio's field types with Main, so the update helper finds them through MONO_PATH.
        start.EnvironmentVariables["MONO_PATH"] = root;
        Process program = Process.Start(start);
        Attach(port);
        return program;
    }
    /// <summary>Waits for the page on the port and talks to it from then on.</summary>
    public static void Attach(int port, int seconds = 30)
    {
        Address = "http://127.0.0.1:" + port + "/";
        for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(200))
        {
            try { if (Get("").Contains("chrome.webview")) return; }
            catch (WebException) { if (DateTime.UtcNow > until) throw; }
        }
    }
    public static string Get(string path) { using (var web = new WebClient { Encoding = Encoding.UTF8 }) return web.DownloadString(Address + path); }
    /// <summary>Posts one message and returns its reply, keeping any events that come first.</summary>
    public static Dictionary<string, object> Call(string action, Dictionary<string, object> data)
    {
        int id = Interlocked.Increment(ref seq);
        using (var web = new WebClient { Encoding = Encoding.UTF8 })
            web.UploadString(Address + "post", Program.Json().Serialize(Program.DictionaryOf("id", id, "action", action, "data", data)));
        for (DateTime until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until;)
        {
            Dictionary<string, object> reply = null;
            foreach (var message in Program.Json().Deserialize<List<Dictionary<string, object>>>(Get("poll")))
                if (message.ContainsKey("event")) Events.Add(message); else if (Program.GetString(message, "id") == id.ToString()) reply = message;
            if (reply != null) return reply;
        }
        throw new TimeoutException(action);
    }
    /// <summary>Waits for a timer event, reading the bridge as the page does.</summary>
    public static Dictionary<string, object> Event(Func<Dictionary<string, object>, bool> match)
    {
        for (DateTime until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until;)
        {
            var found = Events.FirstOrDefault(match);
            if (found != null) return found;
            Events.AddRange(Program.Json().Deserialize<List<Dictionary<string, object>>>(Get("poll")).Where(m => m.ContainsKey("event")));
        }
        throw new TimeoutException("event");
    }
    /// <summary>The first open window of the type that is not the workbench itself, or the workbench.</summary>
    public static Form Window(Type type) { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => type.IsInstanceOfType(f) && (type == typeof(Studio) || !(f is Studio))); }
    /// <summary>Asks the window to close, as its close box does; true when it did.</summary>
    public static bool Close(int wait = 15000)
    {
        Form studio = Window(typeof(Studio));
        if (studio != null) studio.BeginInvoke(new Action(studio.Close));
        return stopped.Wait(wait);
    }
    /// <summary>Presses keys on the program's display, as a user does, after a pause for its dialog to open.</summary>
    public static void Keys(int pause, params string[] args)
    {
        Thread.Sleep(pause);
        Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }).WaitForExit();
    }
}
