/*
 * Starts the workbench as Program.Main does, on a UI thread of its own, and talks to Studio.Message
 * through the WebView2 stand-in's bridge as the page does: requests posted to /post, replies and
 * the timer's events read from /poll.
 */
using System;
using System.Collections.Generic;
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
    static int seq, starts;
    public static readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();
    /// <summary>Opens a fresh Data folder through Program.Main and waits for the page.</summary>
    public static Vault Start(Action<Vault> prepare = null)
    {
        Vault vault = Workbench.Open();
        prepare?.Invoke(vault);
        Events.Clear();
        // Each start takes a port of its own, so no reply can come from a window already closed.
        string port = (18750 + starts++).ToString();
        Environment.SetEnvironmentVariable("STEAMPOWER_PAGE_PORT", port);
        Address = "http://127.0.0.1:" + port + "/";
        ui = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        for (DateTime until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try { if (Get("").Contains("chrome.webview")) return vault; }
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
        return ui.Join(wait);
    }
}
