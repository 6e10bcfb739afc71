/*
 * The workbench's small outside services: the managed SteamCMD (its folder, its install from
 * Valve's download and the signature check that guards every sign-in), the Steam store's app
 * search and online probe, the background picture, and the remembered account with its saved
 * password. Everything kept lives in Data as JSON through Program.Write and Read; the Steam
 * addresses come from appSettings, with Valve's own as defaults.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class Services
{
    /// <summary>
    /// Beside Data rather than under it, so Vault.Source refuses each folder on its own and an
    /// update leaves both alone.
    /// </summary>
    public static readonly string EngineDir = Path.Combine(Program.Home, "SteamCMD");
    public static readonly string ManagedExe = Path.Combine(EngineDir, "steamcmd.exe");
    static readonly string AccountFile = Path.Combine(Program.Data, "account.json");
    static readonly string PasswordFile = Path.Combine(Program.Data, "passwords.json");
    static readonly string WallpaperFile = Path.Combine(Program.Data, "wallpaper.json");
    static string Store { get { return ConfigurationManager.AppSettings["steamStore"] ?? "https://store.steampowered.com"; } }
    static string Download { get { return ConfigurationManager.AppSettings["steamcmdDownload"] ?? "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip"; } }

    /// <summary>
    /// Replaces the managed copy with the steamcmd.exe from Valve's zip; the file is written beside
    /// the old one first, so a failed download or extract leaves the old engine in place.
    /// </summary>
    public static string Install()
    {
        byte[] zip = Releases.Receive(new Uri(Download), 16 * 1024 * 1024, 20000);
        Directory.CreateDirectory(EngineDir);
        string tmp = ManagedExe + ".download";
        using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
        {
            ZipArchiveEntry entry = archive.GetEntry("steamcmd.exe");
            if (entry == null) throw new IOException("下载的 SteamCMD 压缩包中没有 steamcmd.exe。");
            using (Stream input = entry.Open()) using (var output = new FileStream(tmp, FileMode.Create)) input.CopyTo(output);
        }
        if (File.Exists(ManagedExe)) File.Replace(tmp, ManagedExe, null); else File.Move(tmp, ManagedExe);
        return ManagedExe;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TrustFile { public int size; public string path; public IntPtr file, subject; }
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData { public int size; public IntPtr policy, sip; public int ui, revocation, choice; public IntPtr file; public int action; public IntPtr state, url; public int flags, context; public IntPtr settings; }
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    /// <summary>
    /// WinVerifyTrust checks the Authenticode signature and its chain with no UI; only then is the
    /// signer's name compared. Any failure, a missing wintrust included, gives false.
    /// </summary>
    public static bool SignedByValve(string engine)
    {
        IntPtr info = IntPtr.Zero;
        try
        {
            var file = new TrustFile { size = Marshal.SizeOf(typeof(TrustFile)), path = Path.GetFullPath(engine) };
            info = Marshal.AllocHGlobal(file.size);
            Marshal.StructureToPtr(file, info, false);
            var data = new TrustData { size = Marshal.SizeOf(typeof(TrustData)), ui = 2, choice = 1, file = info };
            Guid verify = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            if (WinVerifyTrust(new IntPtr(-1), ref verify, ref data) != 0) return false;
            using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(engine)))
                return new[] { "Valve Corp.", "Valve Corporation" }.Contains(signer.GetNameInfo(X509NameType.SimpleName, false));
        }
        catch { return false; }
        finally { if (info != IntPtr.Zero) { Marshal.DestroyStructure(info, typeof(TrustFile)); Marshal.FreeHGlobal(info); } }
    }

    /// <summary>
    /// The store's public app search; each item becomes {appid, name}. An empty term asks nothing.
    /// </summary>
    public static List<Dictionary<string, object>> Find(string term)
    {
        var found = new List<Dictionary<string, object>>();
        term = (term ?? "").Trim();
        if (term.Length == 0) return found;
        Dictionary<string, object> reply;
        try { reply = Program.Json().Deserialize<Dictionary<string, object>>(Program.Utf8.GetString(Releases.Receive(new Uri(Store + "/api/storesearch/?l=schinese&term=" + Uri.EscapeDataString(term)), 1024 * 1024, 9000))); }
        catch (Exception e) when (e is IOException || e is System.Net.WebException || e is ArgumentException) { throw new IOException("无法连接 Steam 商店搜索，请稍后重试或手动填写 AppID。"); }
        object items;
        if (reply != null && reply.TryGetValue("items", out items) && items is System.Collections.IEnumerable)
            foreach (var item in ((System.Collections.IEnumerable)items).OfType<Dictionary<string, object>>())
                if (Program.Id(Program.GetString(item, "id"))) found.Add(Program.DictionaryOf("appid", Program.GetString(item, "id"), "name", Program.GetString(item, "name")));
        return found;
    }
    public static bool SteamOnline()
    {
        try { Releases.Receive(new Uri(Store + "/api/storesearch/?term=steam"), 1024 * 1024, 5000); return true; }
        catch { return false; }
    }

    /// <summary>
    /// The picture is kept as a data URL, so the page shows it without reaching the disk; the
    /// stamp is the file's write time and changes with every import.
    /// </summary>
    public static void ImportWallpaper(string file)
    {
        string ext = Path.GetExtension(file).ToLowerInvariant(), type = ext == ".png" ? "image/png" : ext == ".bmp" ? "image/bmp" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "";
        if (type.Length == 0 || !File.Exists(file)) throw new ArgumentException("背景图只接受 JPG、PNG 或 BMP。");
        byte[] bytes = File.ReadAllBytes(file);
        try { using (System.Drawing.Image.FromStream(new MemoryStream(bytes), false, true)) { } }
        catch (ArgumentException) { throw new ArgumentException("无法读取这张背景图。"); }
        Program.Write(WallpaperFile, Program.DictionaryOf("data", "data:" + type + ";base64," + Convert.ToBase64String(bytes)));
        File.Delete(WallpaperFile + ".bak");
    }
    public static string WallpaperData() { try { return Program.GetString(Program.Read(WallpaperFile), "data"); } catch { return ""; } }
    public static string WallpaperStamp() { return File.Exists(WallpaperFile) ? File.GetLastWriteTimeUtc(WallpaperFile).Ticks.ToString() : ""; }
    public static void RemoveWallpaper() { File.Delete(WallpaperFile); File.Delete(WallpaperFile + ".bak"); }

    public static void Remember(string account)
    {
        if (!Program.Account(account)) throw new ArgumentException("请输入有效的登录账号名。");
        Program.Write(AccountFile, Program.DictionaryOf("account", account));
    }
    public static string AccountName() { try { return Program.GetString(Program.Read(AccountFile), "account"); } catch { return ""; } }
    public static void Forget()
    {
        string account = AccountName();
        if (account.Length > 0) ForgetPassword(account);
        File.Delete(AccountFile); File.Delete(AccountFile + ".bak");
    }

    /// <summary>
    /// Saved passwords are protected for the current Windows user and keyed by the account in
    /// lower case, as Steam treats names; the .bak that Program.Write leaves is removed each time,
    /// so no older blob outlives a change.
    /// </summary>
    static Dictionary<string, object> Passwords() { try { return Program.Read(PasswordFile); } catch { return new Dictionary<string, object>(); } }
    static void Keep(Dictionary<string, object> all)
    {
        if (all.Count == 0) File.Delete(PasswordFile); else Program.Write(PasswordFile, all);
        File.Delete(PasswordFile + ".bak");
    }
    public static void SavePassword(string account, byte[] password)
    {
        if (!Program.Account(account)) throw new ArgumentException("请输入有效的登录账号名。");
        var all = Passwords();
        all[account.ToLowerInvariant()] = Convert.ToBase64String(ProtectedData.Protect(password, null, DataProtectionScope.CurrentUser));
        Keep(all);
    }
    public static string LoadPassword(string account)
    {
        try { return Program.Utf8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Program.GetString(Passwords(), (account ?? "").ToLowerInvariant())), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
    public static bool HasPassword(string account) { return !string.IsNullOrEmpty(account) && Passwords().ContainsKey(account.ToLowerInvariant()); }
    public static void ForgetPassword(string account)
    {
        var all = Passwords();
        if (all.Remove((account ?? "").ToLowerInvariant())) Keep(all);
    }
}
