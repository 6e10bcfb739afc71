/*
 * Prepares the uploader's description file for a workbench folder so the uploader can reach it
 * through a plain ASCII path. If the folder's workshop.vdf path is already printable ASCII and
 * short, that file is used as is. Otherwise it tries the folder's Windows short name and, failing
 * that, maps a free drive letter from Z down to D onto the folder. It then writes steam-submit.vdf
 * with content and preview paths under that prefix and checks that they resolve. A marker file
 * records any mapped letter so Cleanup can remove it, including one left by an earlier run.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal sealed class SteamSubmit : IDisposable {
  /// <summary>
  /// Flag bits for DefineDosDeviceW; Map creates a mapping with Raw | Quiet, and every removal adds
  /// Remove | Exact.
  /// </summary>
  const uint Raw = 0x0001, Remove = 0x0002, Exact = 0x0004, Quiet = 0x0008;
  readonly string dir;
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern int GetShortPathNameW(string path, StringBuilder name, int size);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern uint QueryDosDeviceW(string name, [Out] char[] target, uint size);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool DefineDosDeviceW(uint flags, string name, string target);
  static Mutex Gate() { return new Mutex(false, @"Local\SteamPower_WorkshopPath_v1"); }
  static string RawPath(string dir) { return @"\??\" + dir; }
  /// <summary>
  /// Accepts only characters from space through tilde and fewer than 185 characters in total, so a
  /// path holding a Chinese character or a tab fails.
  /// </summary>
  static bool Ascii(string path) {
    foreach (char ch in path) if (ch < ' ' || ch > '~') return false;
    return path.Length < 185;
  }
  /// <summary>
  /// Returns the first target string of a device name, "" when the query fails with error 2, which
  /// Map treats as a free letter, and null on any other failure.
  /// </summary>
  static string Target(string name) {
    var buffer = new char[32768];
    uint length = QueryDosDeviceW(name, buffer, (uint)buffer.Length);
    if (length == 0) return Marshal.GetLastWin32Error() == 2 ? "" : null;
    int end = Array.IndexOf(buffer, '\0');
    return new string(buffer, 0, end >= 0 ? end : (int)length);
  }
  /// <summary>
  /// Letter mapped by this instance, or empty when none; Dispose cleans up only when it is set.
  /// </summary>
  string alias = "";
  public string Argument { get; private set; }
  public string ResultPath { get; private set; }
  string Marker { get { return Path.Combine(dir, "steam-drive.txt"); } }
  SteamSubmit(string path) { dir = path; }
  /// <summary>
  /// The full path is stored so the mapping target and the marker match what Cleanup recomputes
  /// later; if Initialise throws after mapping a letter, Dispose removes that mapping before the
  /// exception is rethrown.
  /// </summary>
  public static SteamSubmit Prepare(string dir) {
    var result = new SteamSubmit(Path.GetFullPath(dir));
    try { result.Initialise(); return result; }
    catch { result.Dispose(); throw; }
  }
  /// <summary>
  /// Argument is the path handed to the uploader and ResultPath is where the file really lives;
  /// both stay on workshop.vdf when its path is already ASCII.
  /// </summary>
  void Initialise() {
    string raw = Path.Combine(dir, "workshop.vdf");
    Argument = ResultPath = raw;
    if (Ascii(raw)) return;
    var shortPath = new StringBuilder(32768);
    int length = GetShortPathNameW(dir, shortPath, shortPath.Capacity);
    // The short name is used only when the call succeeded, fit the buffer and gives an ASCII
    // steam-submit.vdf path; an empty prefix makes Map supply a drive letter instead.
    string prefix = length > 0 && length < shortPath.Capacity && Ascii(shortPath + @"\steam-submit.vdf") ? shortPath.ToString() : "";
    if (prefix.Length == 0) { alias = Map(); prefix = alias + @"\"; }
    var project = Program.Read(Path.Combine(dir, "project.json"));
    string preview = "";
    foreach (var name in new[] { "preview.png", "preview.jpg", "preview.jpeg" }) if (File.Exists(Path.Combine(dir, name))) { preview = Path.Combine(prefix, name); break; }
    ResultPath = Path.Combine(dir, "steam-submit.vdf");
    Argument = Path.Combine(prefix, "steam-submit.vdf");
    // The file is written through its real path, but the content and preview paths inside it use
    // the prefix, so the uploader reads everything through the short name or the letter.
    File.WriteAllText(ResultPath, Program.Vdf(project, Path.Combine(prefix, "Content"), preview), Program.Utf8);
    // Checks that the prefix really reaches the files; the Content folder is required only when
    // metadataOnly is false.
    if (!File.Exists(Argument) || (!Program.GetBool(project, "metadataOnly") && !Directory.Exists(Path.Combine(prefix, "Content"))) || (preview.Length > 0 && !File.Exists(preview)))
      throw new IOException("SteamCMD 兼容路径不可用。本次未发送；请将工作台移至较短的纯英文路径后重试。");
  }
  /// <summary>
  /// Network paths are rejected before any letter is touched, and the named mutex keeps two
  /// workbenches from claiming the same letter at once; an abandoned mutex counts as acquired.
  /// </summary>
  string Map() {
    if (dir.StartsWith(@"\\", StringComparison.Ordinal))
      throw new IOException("请将工作台解压到本机可写目录再上传，不要从网络路径运行。");
    using (var gate = Gate()) {
      bool owned = false;
      try {
        try { owned = gate.WaitOne(2500); } catch (AbandonedMutexException) { owned = true; }
        if (!owned) throw new IOException("另一个工作台正在分配提交路径，请稍后重试。");
        string raw = RawPath(dir);
        // A letter is skipped when it already has a target or cannot be queried. The marker is
        // written before the mapping so that Cleanup can still find a mapping left by an
        // interrupted run. A letter is kept only if it reads back as exactly this folder and
        // workshop.vdf is visible through it; otherwise the mapping is removed and the marker
        // deleted.
        for (char letter = 'Z'; letter >= 'D'; letter--) {
          string value = letter + ":";
          if (Target(value) != "") continue;
          File.WriteAllText(Marker, value, Program.Utf8);
          if (!DefineDosDeviceW(Raw | Quiet, value, raw)) { File.Delete(Marker); continue; }
          if (string.Equals(Target(value), raw, StringComparison.OrdinalIgnoreCase) && File.Exists(value + @"\workshop.vdf")) return value;
          DefineDosDeviceW(Raw | Remove | Exact | Quiet, value, raw);
          File.Delete(Marker);
        }
      } finally { if (owned) gate.ReleaseMutex(); }
    }
    throw new IOException("无法为这个目录建立 SteamCMD 兼容路径。本次未发送；请在较短的纯英文目录（例如 D:\\SteamPower）运行工作台。");
  }
  /// <summary>
  /// Static, so it can clear a letter from an earlier run. The marker must be two bytes, a letter
  /// from D to Z followed by a colon. After removal the marker is deleted only if the letter is now
  /// free or points elsewhere; if the mapping remains or cannot be queried, it is kept for a later
  /// attempt.
  /// </summary>
  public static void Cleanup(string dir) {
    try {
        string marker = Path.Combine(dir, "steam-drive.txt");
        if (!File.Exists(marker) || new FileInfo(marker).Length != 2) return;
        string value = File.ReadAllText(marker, Program.Utf8);
        if (value.Length != 2 || value[0] < 'D' || value[0] > 'Z' || value[1] != ':') return;
        string expected = RawPath(Path.GetFullPath(dir));
        DefineDosDeviceW(Raw | Remove | Exact | Quiet, value, expected);
        string target = Target(value);
        if (target != null && !string.Equals(target, expected, StringComparison.OrdinalIgnoreCase)) File.Delete(marker);
    } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Prefers the id in steam-submit.vdf when Program.Id accepts it, and otherwise falls back to
  /// workshop.vdf.
  /// </summary>
  public static string ReadId(string dir) {
    string id = Program.ReadId(Path.Combine(dir, "steam-submit.vdf"));
    return Program.Id(id) ? id : Program.ReadId(Path.Combine(dir, "workshop.vdf"));
  }
  /// <summary>
  /// Clearing alias makes a second Dispose do nothing.
  /// </summary>
  public void Dispose() { if (alias.Length > 0) { Cleanup(dir); alias = ""; } }
}
