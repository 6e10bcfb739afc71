/*
 * Entry point and shared helpers for the workbench: Main takes an exclusive lock on the Data
 * folder and runs the Studio form, and the static members serve the rest of the program. Data is
 * stored as JSON dictionaries through Write and Read, and fields are read with GetString and
 * GetBool. Id, Key and Account check their input against fixed patterns. Vdf turns one item's
 * fields into the uploader's description text, and SessionBusy probes a second lock file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program
{
    public static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Data = Path.Combine(Home, "Data");
    public static readonly string Jobs = Path.Combine(Data, "Jobs");
    public static readonly string SessionLock = Path.Combine(Data, "steam-session.lock");
    public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    [STAThread]
    static void Main(string[] args)
    {
        if (Releases.ApplyArg(args)) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            Directory.CreateDirectory(Data);
            // The lock file is held with no sharing until Studio closes, so a second copy using
            // the same folder fails here and reaches the error dialog.
            using (new FileStream(Path.Combine(Data, "workspace.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                Application.Run(new Studio());
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法打开工作台。请确认已解压到可写目录，且没有其他蒸汽动力实例正在使用此目录。\r\n\r\n" + ex.Message, "蒸汽动力", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 60 }; }
    public static void Write(string path, object obj)
    {
        string tmp = path + ".writing";
        File.WriteAllText(tmp, Json().Serialize(obj), Utf8);
        // Writing to a temporary file first means a failed serialize or write leaves the existing
        // file untouched; an existing file is kept as .bak.
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path);
    }
    public static Dictionary<string, object> Read(string path) { return Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
    public static Dictionary<string, object> DictionaryOf(params object[] args)
    {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < args.Length; i += 2) d[(string)args[i]] = args[i + 1];
        return d;
    }
    public static string GetString(Dictionary<string, object> d, string k)
    {
        // A null dictionary, a missing key and a null value all give "", so callers never get null
        // back.
        object v; return d == null || !d.TryGetValue(k, out v) || v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only text equal to "true", in any case, counts; "1" or "yes" gives false.
    /// </summary>
    public static bool GetBool(Dictionary<string, object> d, string k) { return GetString(d, k).Equals("true", StringComparison.OrdinalIgnoreCase); }
    public static string Now() { return DateTime.UtcNow.ToString("o"); }
    public static bool Key(string x) { return Regex.IsMatch(x ?? "", @"\A[0-9a-f]{32}\z"); }
    public static bool Id(string x)
    {
        // The pattern allows 20 digits, so TryParse also rejects values above ulong's maximum,
        // such as 99999999999999999999.
        ulong v; return Regex.IsMatch(x ?? "", @"\A[1-9][0-9]{0,19}\z") && ulong.TryParse(x, out v) && v != 0;
    }
    /// <summary>
    /// Allows 2 to 64 characters, and the first character may not be '.', '@' or '-'.
    /// </summary>
    public static bool Account(string x) { return Regex.IsMatch(x ?? "", @"\A[A-Za-z0-9_][A-Za-z0-9_.@-]{1,63}\z"); }
    /// <summary>
    /// Backslashes before a quote are doubled and the quote is escaped, so a\"b becomes "a\\\"b".
    /// Trailing backslashes are also doubled so they cannot escape the closing quote.
    /// </summary>
    public static string Quote(string arg) { return "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)\""", @"$1$1\""" ), @"(\\+)$", "$1$1") + "\""; }
    public static bool Engine(string path)
    {
        try { return Path.GetFileName(path).Equals("steamcmd.exe", StringComparison.OrdinalIgnoreCase) && Path.IsPathRooted(path) && File.Exists(path); }
        catch { return false; }
    }
    /// <summary>
    /// Any read failure, or a number that fails Id, gives "".
    /// </summary>
    public static string ReadId(string p) { try { var m = Regex.Match(File.ReadAllText(p), "\"publishedfileid\"\\s+\"([0-9]+)\"", RegexOptions.IgnoreCase); return m.Success && Id(m.Groups[1].Value) ? m.Groups[1].Value : ""; } catch { return ""; } }
    static string Esc(string x) { return x.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "\n").Replace("\r", "\n"); }
    public static string Vdf(Dictionary<string, object> p, string content, string preview)
    {
        string itemId = GetString(p, "publishedId");
        // A valid publishedId means an update. metaOnly updates only title, description and
        // preview. New items always include title and description.
        bool editing = Id(itemId), metaOnly = editing && GetBool(p, "metadataOnly"), includes = !editing || GetBool(p, "sync") || metaOnly;
        var r = DictionaryOf("appid", GetString(p, "appid"), "publishedfileid", (editing ? itemId : "0"));
        if (!metaOnly) r["contentfolder"] = content;
        if (includes)
        {
            r["title"] = GetString(p, "title"); r["description"] = GetString(p, "description");
            if (!metaOnly) r["visibility"] = GetString(p, "visibility");
        }
        if (!string.IsNullOrEmpty(preview) && (!editing || GetBool(p, "syncPreview") || metaOnly)) r["previewfile"] = preview;
        if (!metaOnly && GetString(p, "note").Length > 0) r["changenote"] = GetString(p, "note");
        // Entries are written in insertion order, each as a tab, the quoted key, a space and the
        // quoted, escaped value.
        return "\"workshopitem\"\n{\n" + string.Join("\n", r.Select(k => "\t\"" + k.Key + "\" \"" + Esc((string)k.Value) + "\"")) + "\n}\n";
    }
    public static bool SessionBusy()
    {
        // The probe lock is released straight away, so it reports only whether another handle
        // holds the file at this moment.
        try { using (File.Open(SessionLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) return false; }
        catch (IOException) { return true; }
    }
}
