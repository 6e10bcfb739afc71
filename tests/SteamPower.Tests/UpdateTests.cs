/*
 * The update source, the signed check and the installs from it or from a local package, through
 * Releases and the page as Studio calls them. A publisher's source is served by the HTTPS stand-in
 * (stubs/updates/serve.py, trusted for the run by stubs/updates/trust); the packages hold the
 * program built again with a higher version (bin/.../next).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// A single 2048-bit RSA key signs every manifest served here. Trust stores only its public
    /// half, so signatures verify only for payloads signed by this key.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static readonly string Next = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "next");
    const string Source = "https://127.0.0.1:8752/";

    /// <summary>A package as a publisher lays it out: the four files of Releases.Files at its root.</summary>
    static byte[] Package(string from)
    {
        // The bytes are read only after the ZipArchive is disposed, because disposing is what
        // writes the archive's directory. Reading inside that using block would give an incomplete
        // zip.
        using (var bytes = new MemoryStream())
        {
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
                foreach (string file in Releases.Files) zip.CreateEntryFromFile(Path.Combine(from, file), file);
            return bytes.ToArray();
        }
    }
    /// <summary>
    /// Produces lower-case hex with the dashes removed, for example "AB-CD" becomes "abcd", to
    /// match the form written into the manifest.
    /// </summary>
    static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>Serves the package and its signed envelope; the payload is changed after signing when asked.</summary>
    static Process Publish(byte[] package, string sha = null, string changed = null)
    {
        string served = Workbench.Folder();
        File.WriteAllBytes(Path.Combine(served, "package.zip"), package);
        byte[] payload = Program.Utf8.GetBytes(Program.Json().Serialize(Program.DictionaryOf("product", "steam-power.windows-x64", "version", "1.1.0.0", "sha256", sha ?? Hash(package), "packageUrl", Source + "package.zip", "notes", "修复上传进度")));
        // The signature covers the exact payload bytes with SHA-256. Any byte changed afterwards
        // breaks verification.
        byte[] signature = Key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
        // Swapping the version text after signing keeps the old signature, so a check against this
        // payload must fail.
        if (changed != null) payload = Program.Utf8.GetBytes(Program.Utf8.GetString(payload).Replace("1.1.0.0", changed));
        Program.Write(Path.Combine(served, "manifest.json"), Program.DictionaryOf("payload", Convert.ToBase64String(payload), "signature", Convert.ToBase64String(signature)));
        // The folder and port 8752 go to the server script, and Serve returns once that port
        // accepts connections.
        return Workbench.Serve("updates/serve.py", served, "8752");
    }
    /// <summary>updates.json as Releases.Import keeps it once the user trusts the source.</summary>
    static void Trust(string root) { Program.Write(Path.Combine(root, "updates.json"), Program.DictionaryOf("manifestUrl", Source + "manifest.json", "publicKey", Key.ToXmlString(false))); }

    [Fact]
    public void ImportRefusesHttpAndPrivateKeyBeforeAnyDialog()
    {
        string dir = Workbench.Folder(), plain = Path.Combine(dir, "plain.json"), secret = Path.Combine(dir, "secret.json");
        // The plain file uses an http URL, and the secret file includes the private key through
        // ToXmlString(true). Both are rejected with IOException before any dialog opens, which is
        // why the owner can be null.
        Program.Write(plain, Program.DictionaryOf("manifestUrl", "http://127.0.0.1:8752/manifest.json", "publicKey", Key.ToXmlString(false)));
        Program.Write(secret, Program.DictionaryOf("manifestUrl", Source + "manifest.json", "publicKey", Key.ToXmlString(true)));
        Assert.Equal("更新地址必须是有效的 HTTPS URL。", Assert.Throws<IOException>(() => Releases.Import(null, plain)).Message);
        Assert.Equal("更新源必须提供 RSA 公开密钥。", Assert.Throws<IOException>(() => Releases.Import(null, secret)).Message);
        Assert.False(Releases.Configured);
    }

    [Fact]
    public void StatusShowsSourceUntilCleared()
    {
        // Trust runs in the setup callback, so the source is already configured when the page
        // starts.
        Page.Start(vault => Trust(Program.Home));
        try
        {
            var status = (Dictionary<string, object>)Page.Call("update-status", new Dictionary<string, object>())["result"];
            Assert.Equal("1.0", status["current"]);
            Assert.Equal(true, status["configured"]);
            status = (Dictionary<string, object>)Page.Call("update-clear", new Dictionary<string, object>())["result"];
            Assert.Equal(false, status["configured"]);
            // update-clear deletes updates.json from Home, and the status then reports that no
            // source is configured.
            Assert.False(File.Exists(Path.Combine(Program.Home, "updates.json")));
        }
        finally { Page.Close(); Releases.Clear(); }
    }

    [Fact]
    public void CheckReportsSignedVersionAndRefusesChangedPayload()
    {
        Trust(Program.Home);
        try
        {
            using (var source = Publish(Package(Next)))
                try
                {
                    // Check fetches the manifest over HTTPS, verifies it with the stored public
                    // key, and reports the signed version and notes.
                    var found = Releases.Check();
                    Assert.Equal(true, found["available"]);
                    Assert.Equal("1.1.0.0", found["version"]);
                    Assert.Equal("修复上传进度", found["notes"]);
                }
                finally { source.Kill(); source.WaitForExit(); }
            using (var source = Publish(Package(Next), changed: "1.2.0.0"))
                try { Assert.StartsWith("版本清单签名校验失败", Assert.Throws<IOException>(() => Releases.Check()).Message); }
                finally { source.Kill(); source.WaitForExit(); }
        }
        finally { Releases.Clear(); }
    }

    [Fact]
    public void PackageWithWrongHashIsRefusedAndNothingChanges()
    {
        Trust(Program.Home);
        try
        {
            // The manifest's hash is taken from a package built from the current program, so the
            // downloaded 1.1 package does not match it and Prepare refuses.
            using (var source = Publish(Package(Next), sha: Hash(Package(AppDomain.CurrentDomain.BaseDirectory))))
                try { Assert.Equal("更新包 SHA-256 校验失败；原版本未修改。", Assert.Throws<IOException>(() => Releases.Prepare("1.1.0.0")).Message); }
                finally { source.Kill(); source.WaitForExit(); }
            Assert.Equal(new Version(1, 0, 0, 0), System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(Program.Home, Releases.AppName)).Version);
        }
        finally { Releases.Clear(); }
    }

    [Fact]
    public void ApplySwapsFilesThroughHelperAndRelaunches()
    {
        // The update swaps files inside root, a fresh copy, so the test's own binaries stay
        // untouched.
        string root = Install();
        Trust(root);
        using (var source = Publish(Package(Next)))
        using (var program = Page.Launch(root, 18790))
            try
            {
                var found = (Dictionary<string, object>)Page.Call("update-check", new Dictionary<string, object>())["result"];
                Assert.Equal(true, found["available"]);
                var reply = (Dictionary<string, object>)Page.Call("update-apply", Program.DictionaryOf("version", "1.1.0.0"))["result"];
                Assert.Equal(true, reply["restarting"]);
                // The running copy must exit within 20 s so the helper can replace its files.
                Assert.True(program.WaitForExit(20000));
                // The helper swaps the files and starts the new version, which serves its page again.
                Page.Attach(18790, 90);
                var status = (Dictionary<string, object>)Page.Call("update-status", new Dictionary<string, object>())["result"];
                Assert.Equal("已更新至 1.1，便携数据和 SteamCMD 未改动。", status["message"]);
                Assert.Equal(new Version(1, 1, 0, 0), System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(root, Releases.AppName)).Version);
                // Each folder under .updates is searched for backup/AppName. Exactly one must
                // exist, and it must still hold version 1.0.0.0.
                string backup = Directory.GetDirectories(Path.Combine(root, ".updates")).Select(d => Path.Combine(d, "backup", Releases.AppName)).Single(File.Exists);
                Assert.Equal(new Version(1, 0, 0, 0), System.Reflection.AssemblyName.GetAssemblyName(backup).Version);
            }
            finally { source.Kill(); Stop(program, root); }
    }

    [Fact]
    public void LocalPackageOfSameVersionIsRefusedAndNewerOneInstalls()
    {
        string dir = Workbench.Folder(), same = Path.Combine(dir, "same.zip"), newer = Path.Combine(dir, "newer.zip");
        File.WriteAllBytes(same, Package(AppDomain.CurrentDomain.BaseDirectory));
        File.WriteAllBytes(newer, Package(Next));
        // A package at the current version is refused by InspectLocal directly, without any
        // running program.
        Assert.Equal("请选择比当前版本更新的包，不能覆盖同版本或降级。", Assert.Throws<IOException>(() => Releases.InspectLocal(same)).Message);
        string root = Install();
        using (var program = Page.Launch(root, 18791))
            try
            {
                // The user picks the package in the file dialog and confirms with Yes, not the default No.
                var reply = System.Threading.Tasks.Task.Run(() => Page.Call("update-local", new Dictionary<string, object>()));
                Page.Keys(3000, "type", "--delay", "20", newer);
                Page.Keys(0, "key", "Return");
                // The confirmation's default button is No, so shift+Tab moves focus to Yes before
                // Return.
                Page.Keys(3000, "key", "shift+Tab", "Return");
                Assert.Equal(true, ((Dictionary<string, object>)reply.Result["result"])["restarting"]);
                Assert.True(program.WaitForExit(20000));
                Page.Attach(18791, 90);
                var status = (Dictionary<string, object>)Page.Call("update-status", new Dictionary<string, object>())["result"];
                Assert.Equal("已更新至 1.1，便携数据和 SteamCMD 未改动。", status["message"]);
                Assert.Equal("1.1", status["current"]);
            }
            finally { Stop(program, root); }
    }

    /// <summary>The program as a user unpacks it: the four files, with what it needs here beside them.</summary>
    static string Install()
    {
        string root = Workbench.Folder();
        // Besides Releases.Files, the config file and the kernel32 library are copied so the
        // program can run from root.
        foreach (string file in Releases.Files.Concat(new[] { "蒸汽动力.exe.config", "libkernel32-standin.so" }))
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(root, file));
        return root;
    }
    /// <summary>Ends the program, and the copy the update helper started.</summary>
    static void Stop(Process program, string root)
    {
        if (!program.HasExited) program.Kill();
        // pkill -f matches any process whose command line contains root. That also ends the
        // relaunched copy, for which the test holds no Process handle.
        Process.Start("pkill", "-f \"" + root + "\"").WaitForExit();
    }
}
