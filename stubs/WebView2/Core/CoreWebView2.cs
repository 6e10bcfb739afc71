/*
 * Stand-in for the Edge renderer behind WebView2, which can't run here: only the members the
 * workbench uses. NavigateToString serves the page to a browser on 127.0.0.1 (port from
 * STEAMPOWER_PAGE_PORT, 8750 by default) with a small script that gives it window.chrome.webview:
 * postMessage reaches WebMessageReceived on the UI thread as JSON from "about:blank", and
 * PostWebMessageAsJson reaches the page's "message" event through a long poll of the page served last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }
    public class CoreWebView2
    {
        const string Bridge = "<script>(function(){var l=[];function poll(){fetch('/poll').then(function(r){return r.json();}).then(function(a){a.forEach(function(m){l.forEach(function(f){f({data:m});});});poll();},function(){setTimeout(poll,1000);});}" +
            "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){fetch('/post',{method:'POST',body:JSON.stringify(m)});},addEventListener:function(t,f){if(t==='message')l.push(f);},removeEventListener:function(t,f){var i=l.indexOf(f);if(i>=0)l.splice(i,1);}};poll();})();</script>";
        readonly Action<Action> ui;
        readonly List<string> outbox = new List<string>();
        HttpListener listener;
        string page;
        int served;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The page's address once it is served, else "".</summary>
        public string Source { get; private set; } = "";
        internal event EventHandler SourceChanged;
        /// <summary>ui runs an action on the control's own thread.</summary>
        internal CoreWebView2(Action<Action> dispatch) { ui = dispatch; }
        public void NavigateToString(string html)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = "about:blank" };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            page = head < 0 ? Bridge + html : html.Insert(head + 6, Bridge);
            if (listener != null) return;
            string port = Environment.GetEnvironmentVariable("STEAMPOWER_PAGE_PORT");
            string address = "http://127.0.0.1:" + (string.IsNullOrEmpty(port) ? "8750" : port) + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Source = address;
            SourceChanged?.Invoke(this, EventArgs.Empty);
            new Thread(Serve) { IsBackground = true, Name = "WebView2 stand-in" }.Start();
        }
        public void PostWebMessageAsJson(string json)
        {
            lock (outbox) { outbox.Add(json); Monitor.PulseAll(outbox); }
        }
        internal void Close() { try { listener?.Close(); } catch (ObjectDisposedException) { } }
        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { try { Answer(context); } catch (Exception) { } });
            }
        }
        void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath, body = "", type = "application/json";
            if (path == "/post" && context.Request.HttpMethod == "POST")
            {
                string json;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
                ui(delegate { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = "about:blank", WebMessageAsJson = json }); });
            }
            else if (path == "/poll")
            {
                // Waits up to 20 s for messages, then hands over all that are queued as one array. A poll
                // begun before the page was served again belongs to a page that is gone: it gets "[]" and
                // leaves the queue to the newest page's poll.
                lock (outbox)
                {
                    int seen = served;
                    if (outbox.Count == 0) Monitor.Wait(outbox, 20000);
                    body = "[]";
                    if (seen == served) { body = "[" + string.Join(",", outbox) + "]"; outbox.Clear(); }
                }
            }
            else if (path == "/") { lock (outbox) served++; body = page; type = "text/html; charset=utf-8"; }
            else context.Response.StatusCode = 404;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
