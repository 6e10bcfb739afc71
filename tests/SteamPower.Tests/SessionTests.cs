/*
 * SteamCMD sessions and uploads through SteamLogin, Vault and SteamSubmit as Studio joins them,
 * with the engine set to the SteamCMD stand-in and kernel32 served by its stand-in. Studio itself
 * never gets this far here: Services.SignedByValve refuses the stand-in, as it must.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class SessionTests
{
    /// <summary>A copy of the SteamCMD stand-in with two accounts, bob's behind Steam Guard.</summary>
    static string Engine()
    {
        string engine = Path.Combine(Workbench.Folder(), "steamcmd.exe");
        File.Copy(Path.Combine(Workbench.Stubs(), "steamcmd", "steamcmd.exe"), engine);
        // Later tests send exactly these values: alice gets through with a password only, while
        // bob's sign-in stops at "otp" until G7K2Q is sent.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(engine), "accounts.json"), "{\"alice\": {\"password\": \"pw-alice\"}, \"bob\": {\"password\": \"pw-bob\", \"guard\": \"G7K2Q\"}}");
        return engine;
    }
    static void Until(Func<bool> done, int seconds = 30)
    {
        // done() is checked before each 100 ms sleep, so a condition already true returns at once,
        // and a TimeoutException comes only once the deadline has passed with done() still false.
        for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
            if (DateTime.UtcNow > until) throw new TimeoutException();
    }
    static string Phase(SteamLogin login, params string[] wanted)
    {
        string phase = "";
        // The lambda stores each phase it reads, so the caller gets the one that matched;
        // Phase(login, "failed", "connected") returns whichever of the two came first.
        Until(() => wanted.Contains(phase = Program.GetString(login.State(), "phase")));
        return phase;
    }
    /// <summary>A fresh workbench on the stand-in engine, with alice's password saved.</summary>
    static Vault Prepared(out string engine)
    {
        engine = Engine();
        Vault vault = Workbench.Open();
        vault.prefs["steamcmd"] = engine;
        // Saving alice's password here lets later sessions sign in without Send.
        Services.SavePassword("alice", Program.Utf8.GetBytes("pw-alice"));
        return vault;
    }
    /// <summary>Runs the upload as Studio does and polls as its timer does, until the record ends.</summary>
    static Dictionary<string, object> Upload(Vault vault, Dictionary<string, object> project, SteamLogin login)
    {
        // The new record is read from index 0 right after Snapshot. It is held by reference, so
        // the status, type and ids filled in while Refresh is polled show up in the dictionary
        // returned.
        vault.Snapshot(project, true, "alice", login);
        var record = vault.records[0];
        Until(() => vault.Refresh() != null, 60);
        return record;
    }

    [Fact]
    public async Task SignsInWithPasswordAndRemembersIt()
    {
        Workbench.Open();
        var login = new SteamLogin(Engine(), "alice", true, false);
        Phase(login, "password");
        Assert.Throws<ArgumentException>(() => login.Send("", false));
        login.Send("pw-alice", true);
        Phase(login, "connected");
        Assert.True(Program.GetBool(login.State(), "connected"));
        // The password is saved only after a successful sign-in, so the test waits for it; the
        // wrong-password test below shows that a failure with the same flag saves nothing.
        Until(() => Services.HasPassword("alice"));
        Assert.Equal("alice", Services.AccountName());
        Assert.Equal("pw-alice", Services.LoadPassword("alice"));
        await login.StopAsync();
        // After StopAsync, neither this login nor Program's shared session flag is busy, so a
        // later session may start.
        Assert.False(login.Busy);
        Assert.False(Program.SessionBusy());
    }

    [Fact]
    public async Task SignsInWithSteamGuardCode()
    {
        Workbench.Open();
        var login = new SteamLogin(Engine(), "bob", false, false);
        Phase(login, "password");
        login.Send("pw-bob", false);
        Phase(login, "otp");
        login.Send("G7K2Q", false);
        Phase(login, "connected");
        // Bob's session, built with false as its third argument, leaves the remembered account
        // empty.
        Assert.Equal("", Services.AccountName());
        await login.StopAsync();
    }

    [Fact]
    public async Task WrongPasswordFailsAndSavedOneIsTriedOnce()
    {
        // One engine folder throughout, as the managed one is kept: its logs hold the earlier failures.
        Workbench.Open();
        string engine = Engine();
        var login = new SteamLogin(engine, "alice", false, false);
        Phase(login, "password");
        login.Send("wrong", true);
        Assert.Equal("failed", Phase(login, "failed", "connected"));
        await login.StopAsync();
        // The failed attempt saved nothing, even though Send was asked to remember.
        Assert.False(Services.HasPassword("alice"));

        Services.SavePassword("alice", Program.Utf8.GetBytes("stale"));
        // Nothing is sent here: the login tries the saved "stale" password on its own and ends in
        // "failed" instead of waiting at the "password" prompt.
        login = new SteamLogin(engine, "alice", false, false);
        Assert.Equal("failed", Phase(login, "failed", "connected"));
        await login.StopAsync();

        Services.SavePassword("alice", Program.Utf8.GetBytes("pw-alice"));
        login = new SteamLogin(engine, "alice", false, false);
        // With the right password saved, the same engine folder reaches "connected" without any
        // Send, despite the failures already in its logs.
        Phase(login, "connected");
        await login.StopAsync();
    }

    [Fact]
    public async Task ConsoleSessionLeavesTypingToTheUser()
    {
        Workbench.Open();
        Services.SavePassword("alice", Program.Utf8.GetBytes("pw-alice"));
        var login = new SteamLogin(Engine(), "alice", false, true);
        Phase(login, "password");
        Assert.True(Program.GetBool(login.State(), "visible"));
        // In a visible console session Send throws, and after the 500 ms pause the phase is still
        // "password", so the saved password was not typed in either.
        Assert.Throws<InvalidOperationException>(() => login.Send("pw-alice", false));
        Thread.Sleep(500);
        Assert.Equal("password", login.State()["phase"]);
        await login.StopAsync();
    }

    [Fact]
    public async Task UploadsCreateThenUpdateThenMetadataSync()
    {
        string dir = Workbench.Folder(), engine;
        Vault vault = Prepared(out engine);
        // The fourth argument is false here, because Prepared has already saved alice's password.
        var login = new SteamLogin(engine, "alice", true, !Services.HasPassword("alice"));
        var project = Workbench.Project(Workbench.Windows(Workbench.Content(dir)), Workbench.Png(dir));
        var created = Upload(vault, project, login);
        Assert.Equal("success", created["status"]);
        // With no publishedId the upload is a create, and the new item id is written back to the
        // stored project.
        Assert.Equal("create", created["type"]);
        string item = Program.GetString(created, "publishedId"), id = Program.GetString(created, "projectId");
        Assert.True(Program.Id(item));
        Assert.Equal(item, vault.Project(id)["publishedId"]);
        Assert.Contains("success", Program.GetString(vault.Project(id), "lastStatus"));

        // Copying the stored project carries its publishedId along, so this second upload is an
        // update.
        project = new Dictionary<string, object>(vault.Project(id)) { ["title"] = "第二版", ["note"] = "修复" };
        var updated = Upload(vault, project, login);
        Assert.Equal("update", updated["type"]);
        Assert.Equal("success", updated["status"]);

        // metadataOnly turns the third upload into a metadata sync; items.json beside the engine
        // then holds both the new description and the title from the update.
        project = new Dictionary<string, object>(vault.Project(id)) { ["description"] = "新的简介", ["metadataOnly"] = true };
        var synced = Upload(vault, project, login);
        Assert.Equal("metadata", synced["type"]);
        Assert.Equal("success", synced["status"]);
        string items = File.ReadAllText(Path.Combine(Path.GetDirectoryName(engine), "items.json"));
        Assert.Contains("新的简介", items);
        Assert.Contains("第二版", items);
        await login.StopAsync();
    }

    [Fact]
    public async Task ErrorReplyGivesErrorRecord()
    {
        string dir = Workbench.Folder(), engine;
        Vault vault = Prepared(out engine);
        var login = new SteamLogin(engine, "alice", false, false);
        var project = Workbench.Project(Workbench.Windows(Workbench.Content(dir)), Workbench.Png(dir));
        project["publishedId"] = "3000000001";
        var record = Upload(vault, project, login);
        Assert.Equal("error", record["status"]);
        // The error reply becomes the record's status with this fixed message and is also copied
        // into the project's lastStatus.
        Assert.Equal("SteamCMD 报告本次提交失败，请检查终端和工坊。", record["result"]);
        Assert.Equal("error", vault.projects[0]["lastStatus"]);
        // The same session's next upload is judged by its own log lines, not the earlier ERROR!.
        project = new Dictionary<string, object>(vault.projects[0]) { ["publishedId"] = "" };
        Assert.Equal("success", Upload(vault, project, login)["status"]);
        await login.StopAsync();
    }

    [Fact]
    public async Task EndingTheWaitLeavesUnknownRecordThatBlocksAnotherCreate()
    {
        string dir = Workbench.Folder(), engine;
        Vault vault = Prepared(out engine);
        string content = Workbench.Content(dir);
        // Three million zero bytes make the upload run long enough for the test to catch it in
        // "processing".
        File.WriteAllBytes(Path.Combine(content, "big.bin"), new byte[3000000]);
        var login = new SteamLogin(engine, "alice", false, false);
        vault.Snapshot(Workbench.Project(Workbench.Windows(content), Workbench.Png(dir)), true, "alice", login);
        string job = Program.GetString(vault.records[0], "id");
        Until(() => { vault.RefreshProgress(); return Program.GetString(vault.records[0], "stage") == "processing"; });
        // Cancelling mid-upload ends the wait without a reply, so the record can only be marked
        // "unknown".
        await login.CancelJob(job);
        Assert.NotNull(vault.Refresh());
        Assert.Equal("unknown", vault.records[0]["status"]);
        Assert.StartsWith("你已结束等待。", Program.GetString(vault.records[0], "result"));
        var again = vault.Validate(new Dictionary<string, object>(vault.projects[0]) { ["publishedId"] = "" }, false);
        // Validate reports an error starting with this text, so a second first-time publish is
        // refused while the first one's outcome is unknown.
        Assert.Contains((List<string>)again["errors"], e => e.StartsWith("上次首次发布结果未知。"));
    }
}
