/*
 * The Steam store's app search, the online probe and the managed engine's install, against the
 * Steam stand-in that this machine's app config points Services at.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// Each test starts the steam/server.py script on port 8751 and ends it afterwards. Workbench.Serve
/// returns only once a TCP connect to that port succeeds, so the first call in each test finds the
/// server already listening.
/// </summary>
public class SteamWebTests
{
    [Fact]
    public void LookupFindsMatchingGamesOnly()
    {
        using (var steam = Workbench.Serve("steam/server.py", "8751"))
            try
            {
                // The query has padding spaces and is a lower-case fragment. Exactly one game must
                // come back, Terraria with appid 105600, and a query that matches nothing gives an
                // empty list.
                var found = Services.Find(" terra ");
                Assert.Single(found);
                Assert.Equal("105600", found[0]["appid"]);
                Assert.Equal("Terraria", found[0]["name"]);
                Assert.Empty(Services.Find("no such game"));
            }
            finally { steam.Kill(); }
    }

    [Fact]
    public void OnlineFollowsTheStore()
    {
        var steam = Workbench.Serve("steam/server.py", "8751");
        Assert.True(Services.SteamOnline());
        // WaitForExit makes sure the server has gone before probing again, so the offline check
        // cannot reach a process that is still shutting down.
        steam.Kill(); steam.WaitForExit();
        Assert.False(Services.SteamOnline());
        // With the store unreachable, Find raises IOException rather than returning an empty list.
        Assert.Throws<IOException>(() => Services.Find("Spacewar"));
    }

    [Fact]
    public void EngineInstallsManagedButSignInRefusesIt()
    {
        using (var steam = Workbench.Serve("steam/server.py", "8751"))
        {
            Page.Start();
            try
            {
                // The install goes through the page's back end, and the reply's "result" holds the
                // workbench state, including the settings that now name the managed engine.
                var state = (Dictionary<string, object>)Page.Call("engine-install", new Dictionary<string, object>())["result"];
                Assert.True(File.Exists(Path.Combine(Services.EngineDir, "steamcmd.exe")));
                Assert.Equal(true, state["steamManaged"]);
                Assert.Equal(true, state["steamOk"]);
                Assert.Equal("managed", ((Dictionary<string, object>)state["settings"])["engineMode"]);
                // The installed steamcmd.exe does not pass the Valve signature check. Sign-in is
                // therefore refused with the signature message, upload is refused, and the account
                // phase stays idle.
                Assert.False(Services.SignedByValve(Services.ManagedExe));
                Assert.StartsWith("未能验证这个 SteamCMD 的 Valve 签名。", (string)Page.Call("account-login", Program.DictionaryOf("account", "alice", "remember", false))["error"]);
                Assert.Equal("未能验证官方 SteamCMD，请在设置中配置后重试。", Page.Call("upload", Program.DictionaryOf("account", "alice", "remember", false, "project", new Dictionary<string, object>()))["error"]);
                Assert.Equal("idle", ((Dictionary<string, object>)Page.Call("account-status", new Dictionary<string, object>())["result"])["phase"]);
            }
            finally { Page.Close(); steam.Kill(); }
        }
    }
}
