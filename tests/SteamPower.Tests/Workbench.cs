/*
 * What the tests share: a fresh folder outside the workbench for content and pictures, paths in
 * the backslash form a Windows user gives (MONO_IOMAP=all maps them here), and a Vault opened on
 * Program.Data as Studio opens it. The tests share Data, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Workbench
{
    /// <summary>The checkout's stubs/ folder, found above the test's own.</summary>
    public static string Stubs()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "steamcmd"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return Path.Combine(dir, "stubs");
    }
    /// <summary>Starts a stand-in server from stubs/ and waits until its port answers.</summary>
    public static System.Diagnostics.Process Serve(string script, params string[] args)
    {
        var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "\"" + Path.Combine(Stubs(), script) + "\" " + string.Join(" ", args)) { UseShellExecute = false });
        int port = int.Parse(args[args.Length - 1]);
        for (DateTime until = DateTime.UtcNow.AddSeconds(20); ; System.Threading.Thread.Sleep(100))
        {
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return server; }
            catch (System.Net.Sockets.SocketException) { if (DateTime.UtcNow > until || server.HasExited) throw; }
        }
    }
    public static string Folder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "steam-power-test", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
    /// <summary>Gives a folder as the page would send it from Windows: "\\tmp\...".</summary>
    public static string Windows(string path) { return "\\" + path.Replace('/', '\\'); }
    public static string Png(string dir, int width = 640, int height = 360)
    {
        string file = Path.Combine(dir, "cover.png");
        using (var image = new Bitmap(width, height)) { using (var g = Graphics.FromImage(image)) g.Clear(Color.SteelBlue); image.Save(file, ImageFormat.Png); }
        return file;
    }
    /// <summary>A mod folder with a file at its root and one in a subfolder.</summary>
    public static string Content(string dir)
    {
        string content = Path.Combine(dir, "A");
        Directory.CreateDirectory(Path.Combine(content, "sub"));
        File.WriteAllText(Path.Combine(content, "a.txt"), "mod");
        File.WriteAllText(Path.Combine(content, "sub", "b.txt"), "inner");
        return content;
    }
    /// <summary>A fresh Data folder, opened as Studio opens it.</summary>
    public static Vault Open()
    {
        if (Directory.Exists(Program.Data)) Directory.Delete(Program.Data, true);
        return new Vault(Program.Data);
    }
    public static Dictionary<string, object> Project(string content, string preview, string title = "示例模组")
    {
        return Program.DictionaryOf("id", "", "title", title, "game", "示例游戏", "category", "地图", "appid", "480", "publishedId", "", "visibility", "0",
            "content", content, "preview", preview, "description", "简介", "note", "首发", "sync", true, "syncPreview", true);
    }
}
