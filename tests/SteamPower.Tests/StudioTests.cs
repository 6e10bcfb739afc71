/*
 * The workbench as Program starts it: the lock, the page through the WebView2 stand-in, the
 * back end's replies and refusals, the timer's events, and closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class StudioTests
{
    [Fact]
    public void StartsWithLockServesPageAndClosesWhenIdle()
    {
        Page.Start();
        try
        {
            // While the workbench runs it holds workspace.lock, so an exclusive open
            // (FileShare.None) of that file must throw IOException.
            Assert.Throws<IOException>(() => new FileStream(Path.Combine(Program.Data, "workspace.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());
            // The page served at the root must carry the postMessage bridge that the page's script
            // uses to reach the back end.
            Assert.Contains("window.chrome.webview.postMessage", Page.Get(""));
            var state = (Dictionary<string, object>)Page.Call("state", new Dictionary<string, object>())["result"];
            Assert.Equal(Program.Data, state["dataPath"]);
            Assert.Empty((System.Collections.ArrayList)state["projects"]);
        }
        finally { Assert.True(Page.Close()); }
        // After closing, the lock is released, so the same exclusive open now succeeds.
        new FileStream(Path.Combine(Program.Data, "workspace.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public void SettingsRefuseBadEngineIgnoreUnknownThemeAndStoreSamples()
    {
        Page.Start();
        try
        {
            string notEngine = Path.Combine(Workbench.Folder(), "tool.exe");
            File.WriteAllText(notEngine, "");
            // A file that is not named steamcmd.exe is refused as the engine path, and the refusal
            // comes back under "error", not "result".
            Assert.Equal("请选择 Valve 的 steamcmd.exe。", Page.Call("settings", Program.DictionaryOf("steamcmd", notEngine))["error"]);
            var reply = Page.Call("settings", Program.DictionaryOf("theme", "neon", "showSamples", false));
            var settings = (Dictionary<string, object>)((Dictionary<string, object>)reply["result"])["settings"];
            // The unknown theme "neon" is ignored and lime stays in place, while showSamples in
            // the same call is still applied.
            Assert.Equal("lime", settings["theme"]);
            Assert.Equal(false, settings["showSamples"]);
            Page.Call("settings", Program.DictionaryOf("theme", "ember"));
            // Reading prefs through a new Vault on Program.Data checks that both the theme and
            // showSamples reached disk, not just the in-memory reply.
            Assert.Equal("ember", Program.GetString(new Vault(Program.Data).prefs, "theme"));
            Assert.Equal(false, new Vault(Program.Data).prefs["showSamples"]);
            string engine = Path.Combine(Workbench.Folder(), "steamcmd.exe");
            File.WriteAllText(engine, "");
            var chosen = (Dictionary<string, object>)Page.Call("settings", Program.DictionaryOf("steamcmd", engine))["result"];
            // Picking a file named steamcmd.exe sets engineMode to "manual" and steamOk to true.
            // Sending an empty path afterwards turns the mode to "disabled".
            Assert.Equal("manual", ((Dictionary<string, object>)chosen["settings"])["engineMode"]);
            Assert.Equal(true, chosen["steamOk"]);
            var cleared = (Dictionary<string, object>)Page.Call("settings", Program.DictionaryOf("steamcmd", ""))["result"];
            Assert.Equal("disabled", ((Dictionary<string, object>)cleared["settings"])["engineMode"]);
            // An action name the back end does not know gets an error reply rather than an
            // exception.
            Assert.Equal("未知操作。", Page.Call("dance", new Dictionary<string, object>())["error"]);
        }
        finally { Page.Close(); }
    }

    [Fact]
    public void ClosingWaitsForRunningUploadThatTimerThenReports()
    {
        string job = Guid.NewGuid().ToString("N"), project = "";
        // The callback prepares the Vault before the workbench starts. It writes a running create
        // record owned by this very process, with its pid and start time in UTC ticks, so the
        // owner appears alive.
        Vault vault = Page.Start(v =>
        {
            // An upload of this process is running, as Snapshot leaves it.
            project = Program.GetString(v.Save(Workbench.Project("", "")), "id");
            Directory.CreateDirectory(v.JobDir(job));
            using (var me = System.Diagnostics.Process.GetCurrentProcess())
                v.records.Insert(0, Program.DictionaryOf("id", job, "projectId", project, "type", "create", "status", "running", "publishedId", "", "pid", me.Id, "pidStart", me.StartTime.ToUniversalTime().Ticks.ToString()));
            v.Persist();
        });
        try
        {
            // Close(3000) returns false because the upload still runs, and a notice window that is
            // not the Studio form appears. That notice is then closed on its own UI thread through
            // BeginInvoke.
            Assert.False(Page.Close(3000));
            System.Windows.Forms.Form notice = Page.Window(typeof(System.Windows.Forms.Form));
            Assert.IsNotType<Studio>(notice);
            notice.BeginInvoke(new Action(notice.Close));
            // Writing progress.json into the job folder makes the timer send an event for this job
            // without "complete". The first job in that event's state shows the new stage.
            Program.Write(Path.Combine(vault.JobDir(job), "progress.json"), Program.DictionaryOf("stage", "processing"));
            var progress = Page.Event(e => Program.GetString(e, "jobId") == job && !e.ContainsKey("complete"));
            Assert.Equal("processing", ((Dictionary<string, object>)((System.Collections.ArrayList)((Dictionary<string, object>)progress["state"])["jobs"])[0])["stage"]);
            // A success result.json ends the job. The timer's final event carries the completion
            // message and the job id.
            Program.Write(Path.Combine(vault.JobDir(job), "result.json"), Program.DictionaryOf("status", "success", "publishedId", "3001234567", "result", "SteamCMD 已确认提交成功。"));
            var done = Page.Event(e => e.ContainsKey("complete"));
            Assert.Equal("上传完成。可在记录中打开工坊页面。", done["complete"]);
            Assert.Equal(job, done["jobId"]);
        }
        finally { Assert.True(Page.Close()); }
        // After closing, the published id from result.json has been written back to the project on
        // disk.
        Assert.Equal("3001234567", new Vault(Program.Data).Project(project)["publishedId"]);
    }

    [Fact]
    public void PickGivesChosenFileAndOpenRefusesMissingTargets()
    {
        string preview = Workbench.Png(Workbench.Folder());
        Page.Start();
        try
        {
            // The user types the file's path into the dialog and presses Return.
            var picked = System.Threading.Tasks.Task.Run(() => Page.Call("pick", Program.DictionaryOf("kind", "preview", "initial", "")));
            Page.Keys(3000, "type", "--delay", "20", preview);
            Page.Keys(0, "key", "Return");
            Assert.Equal(preview, picked.Result["result"]);
            // For a kind other than preview, the result is an empty string, and no keys are sent
            // for this call.
            Assert.Equal("", Page.Call("pick", Program.DictionaryOf("kind", "other", "initial", ""))["result"]);
            // A random job id has no folder to open. "12ab" is rejected as a Workshop ID, and an
            // unknown kind is refused.
            Assert.Equal("留存目录不存在，可能已移动。", Page.Call("open", Program.DictionaryOf("kind", "job", "value", Guid.NewGuid().ToString("N")))["error"]);
            Assert.Equal("请填写有效的 Workshop ID。", Page.Call("open", Program.DictionaryOf("kind", "item", "value", "12ab"))["error"]);
            Assert.Equal("未知目标。", Page.Call("open", Program.DictionaryOf("kind", "elsewhere", "value", ""))["error"]);
        }
        finally { Page.Close(); }
    }
}
