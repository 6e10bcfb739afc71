/*
 * Keeps the workbench's saved state (preferences, local mod projects and upload records) in
 * loosely typed dictionaries that are loaded from workspace.json and written back to it. Project
 * edits go through Normalize and Save. Archives and uploads go through Validate and Snapshot,
 * which copy content and preview into a fresh folder under Jobs and, for uploads, pass the record
 * id to a SteamLogin session. RefreshProgress and Refresh are polled against the running record
 * and read progress.json and result.json from its folder. VerifyJob settles records left unknown,
 * and most changes end with Persist so the file matches memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Holds no locks; the "running" status on records is the only thing that keeps two uploads from
/// running at once and blocks edits or removal of a project mid-upload.
/// </summary>
internal class Vault
{
    /// <summary>
    /// Root data directory; the job folders and workspace.json both live under it.
    /// </summary>
    readonly string data;
    /// <summary>
    /// Parent of one folder per record id, built only through JobDir.
    /// </summary>
    readonly string jobs;
    /// <summary>
    /// Main state file; a ".bak" sibling is read when the main file fails to load.
    /// </summary>
    readonly string store;
    public Dictionary<string, object> prefs;
    public List<Dictionary<string, object>> projects;
    /// <summary>
    /// Newest first, because Snapshot inserts new records at index 0; VerifyJob relies on that
    /// order.
    /// </summary>
    public List<Dictionary<string, object>> records;
    /// <summary>
    /// Runs SteamSubmit.Cleanup on the folder of every record whose id passes Program.Key, whatever
    /// its status; other ids are skipped, so JobDir never throws here.
    /// </summary>
    public void RecoverAliases()
    {
        foreach (Dictionary<string, object> record in records)
        {
            string id = Program.GetString(record, "id");
            if (Program.Key(id))
                SteamSubmit.Cleanup(JobDir(id));
        }
    }
    public string DataPath => data;
    /// <summary>
    /// Rejects ids that fail Program.Key before combining, so every folder it returns is that id
    /// joined under Jobs.
    /// </summary>
    public string JobDir(string id)
    {
        if (!Program.Key(id))
            throw new ArgumentException("无效的记录编号。");
        return Path.Combine(jobs, id);
    }
    /// <summary>
    /// Set by Refresh to the id of the record it just finished; empty until the first one finishes.
    /// </summary>
    public string LastCompleted = "";

    /// <summary>
    /// Creates Jobs if it is missing and starts from default prefs, so keys absent from the saved
    /// settings keep their defaults.
    /// </summary>
    public Vault(string dir)
    {
        data = dir;
        jobs = Path.Combine(dir, "Jobs");
        store = Path.Combine(dir, "workspace.json");
        Directory.CreateDirectory(jobs);
        prefs = Program.DictionaryOf("theme", "lime", "steamcmd", "", "showSamples", true);
        projects = new List<Dictionary<string, object>>();
        records = new List<Dictionary<string, object>>();
        // If reading the main file throws, the .bak copy is read; if that also fails, the
        // exception leaves the constructor.
        if (File.Exists(store) || File.Exists(store + ".bak"))
        {
            Dictionary<string, object> loaded;
            try { loaded = Program.Read(store); }
            catch { loaded = Program.Read(store + ".bak"); }
            // Settings are merged key by key over the defaults, while projects and records are
            // replaced wholesale.
            foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)loaded["settings"])
                prefs[item.Key] = item.Value;
            projects = ((System.Collections.IEnumerable)loaded["projects"]).Cast<Dictionary<string, object>>().ToList();
            records = ((System.Collections.IEnumerable)loaded["jobs"]).Cast<Dictionary<string, object>>().ToList();
        }
        string current = Program.GetString(prefs, "steamcmd");
        string mode = Program.GetString(prefs, "engineMode");
        // Switches to the managed exe when engineMode is "managed", or when no mode is set, the
        // configured path fails Program.Engine and the managed exe passes it; any other explicit
        // mode keeps the user's path.
        if (mode == "managed" || (mode == "" && !Program.Engine(current) && Program.Engine(Services.ManagedExe)))
            prefs["steamcmd"] = Services.ManagedExe;
    }
    public void Persist()
    {
        // Writes records under the key "jobs", the same key the constructor reads them from.
        Program.Write(store, Program.DictionaryOf("settings", prefs, "projects", projects, "jobs", records));
    }
    /// <summary>
    /// Returns the live prefs, projects and records lists, not copies, plus status flags computed
    /// on each call.
    /// </summary>
    public Dictionary<string, object> State()
    {
        return Program.DictionaryOf(
            "account", Services.AccountName(),
            "passwordSaved", Services.HasPassword(Services.AccountName()),
            "wallpaperStamp", Services.WallpaperStamp(),
            "steamManaged", string.Equals(Program.GetString(prefs, "steamcmd"), Services.ManagedExe, StringComparison.OrdinalIgnoreCase),
            "settings", prefs, "projects", projects, "jobs", records,
            "steamOk", Program.Engine(Program.GetString(prefs, "steamcmd")), "dataPath", data);
    }
    public Dictionary<string, object> Project(string id)
    {
        // Returns null for an unknown id, including the empty string.
        return projects.FirstOrDefault(x => Program.GetString(x, "id") == id);
    }
    /// <summary>
    /// Trims unless told not to (description keeps its whitespace) and then checks the length, so
    /// "abc " passes with max 3. Tab, CR and LF are the only control characters allowed.
    /// </summary>
    private static string Text(Dictionary<string, object> p, string k, int max, bool trim = true)
    {
        string s = Program.GetString(p, k);
        if (trim) s = s.Trim();
        if (s.Length > max)
            throw new ArgumentException("输入超出长度限制：" + k);
        if (s.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t'))
            throw new ArgumentException("不支持输入控制字符。");
        return s;
    }
    public Dictionary<string, object> Remove(string id)
    {
        int i = projects.FindIndex(p => Program.GetString(p, "id") == id);
        if (i < 0) return State();
        // A project with a running record cannot be removed.
        if (records.Any(r => Program.GetString(r, "projectId") == id && Program.GetString(r, "status") == "running"))
            throw new InvalidOperationException("提交期间不能删除此项目，请等待完成后再试。");
        var old = projects[i];
        projects.RemoveAt(i);
        // If the write fails, the project goes back at its old index so memory still matches the
        // file.
        try { Persist(); }
        catch { projects.Insert(i, old); throw; }
        return State();
    }
    /// <summary>
    /// Builds a new dictionary holding only the listed fields, so extra keys such as lastStatus,
    /// cover, updated or metadataOnly are dropped from the result.
    /// </summary>
    public Dictionary<string, object> Normalize(Dictionary<string, object> p)
    {
        string id = Text(p, "id", 32);
        if (id.Length > 0 && !Program.Key(id)) throw new ArgumentException("无效的项目编号。");
        string appid = Text(p, "appid", 10);
        uint tmp;
        // The regex bars signs and leading zeros, and uint.TryParse caps the value, so
        // "4294967296" fails even though it has ten digits.
        if (appid.Length > 0 && (!System.Text.RegularExpressions.Regex.IsMatch(appid, @"\A[1-9][0-9]*\z") || !uint.TryParse(appid, out tmp) || tmp == 0))
            throw new ArgumentException("AppID 必须是有效的正整数。");
        string publishedId = Text(p, "publishedId", 20);
        if (publishedId.Length > 0 && !Program.Id(publishedId))
            throw new ArgumentException("Workshop ID 必须是有效的正整数；首次发布请留空。");
        // A value longer than one character throws; a single character other than 0 to 3 becomes
        // "2".
        string visibility = Text(p, "visibility", 1);
        if (!new[] { "0", "1", "2", "3" }.Contains(visibility))
            visibility = "2";
        // Quotes are stripped from content and preview after Text trims them, so "\"C:\\Mods\\A\""
        // becomes C:\Mods\A.
        return Program.DictionaryOf(
            "id", id, "title", Text(p, "title", 128),
            "game", Text(p, "game", 100), "category", Text(p, "category", 64),
            "appid", appid, "publishedId", publishedId, "visibility", visibility,
            "content", Text(p, "content", 1024).Trim('"'),
            "preview", Text(p, "preview", 1024).Trim('"'),
            "description", Text(p, "description", 8000, false),
            "note", Text(p, "note", 1000),
            "sync", Program.GetBool(p, "sync"),
            "syncPreview", Program.GetBool(p, "syncPreview"));
    }
    public Dictionary<string, object> Save(Dictionary<string, object> incoming, bool write = true)
    {
        Dictionary<string, object> project = Normalize(incoming);
        if (Program.GetString(project, "title").Length == 0)
            throw new ArgumentException("请为本地项目填写标题。");
        string id = Program.GetString(project, "id");
        // An empty id means a new project and gets a fresh GUID.
        if (id.Length == 0) { id = Guid.NewGuid().ToString("N"); project["id"] = id; }
        Dictionary<string, object> existing = Project(id);
        // The running check applies only to existing projects; a new id cannot have records yet.
        if (existing != null && records.Any(r => Program.GetString(r, "projectId") == id && Program.GetString(r, "status") == "running"))
            throw new InvalidOperationException("此项目正在上传，请完成后再修改。");
        project["updated"] = Program.Now();
        // lastStatus carries over only when the Workshop binding is unchanged; changing
        // publishedId clears it, which also lifts Validate's block on an "unknown" first publish.
        if (existing != null && Program.GetString(existing, "publishedId") == Program.GetString(project, "publishedId"))
            project["lastStatus"] = Program.GetString(existing, "lastStatus");
        string preview = Program.GetString(project, "preview");
        if (preview.Length > 0)
        {
            // If the preview fails verification or thumbnailing, the old cover is kept only when
            // the path is unchanged; otherwise the project has no cover, because Normalize dropped
            // it.
            try { VerifyPreview(preview); project["cover"] = Thumb(preview); }
            catch { if (existing != null && Program.GetString(existing, "preview") == preview) project["cover"] = Program.GetString(existing, "cover"); }
        }
        if (existing != null) projects.Remove(existing);
        projects.Insert(0, project);
        // Snapshot passes write false and persists once the record is added.
        if (write) Persist();
        return project;
    }
    /// <summary>
    /// Fills the 384x164 frame: the larger ratio is used and the overflow is centered. For a
    /// 1000x1000 image the scale is max(0.384, 0.164) = 0.384, so it is drawn at 384x384 at y =
    /// (164 − 384) / 2 = −110.
    /// </summary>
    static string Thumb(string path)
    {
        using (System.Drawing.Image image = System.Drawing.Image.FromFile(path))
        using (System.Drawing.Bitmap target = new System.Drawing.Bitmap(384, 164))
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(target))
        using (MemoryStream output = new MemoryStream())
        {
            double scale = Math.Max(384.0 / image.Width, 164.0 / image.Height);
            float w = (float)(image.Width * scale), h = (float)(image.Height * scale);
            g.Clear(System.Drawing.Color.FromArgb(22, 25, 36));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, (384 - w) / 2, (164 - h) / 2, w, h);
            target.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
            return "data:image/jpeg;base64," + Convert.ToBase64String(output.ToArray());
        }
    }
    /// <summary>
    /// Checks run from cheap to costly: absolute path and existence, size from 1 to 1,000,000
    /// bytes, extension, and then a header-only decode to compare the real format with the
    /// extension.
    /// </summary>
    static void VerifyPreview(string path)
    {
        if (!Path.IsPathRooted(path) || !File.Exists(path)) throw new ArgumentException("预览图不存在或路径不是绝对路径。");
        FileInfo info = new FileInfo(path);
        if (info.Length == 0 || info.Length > 1000000) throw new ArgumentException("预览图必须大于 0 且不超过 1 MB（1,000,000 字节）。");
        string ext = info.Extension.ToLowerInvariant();
        if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") throw new ArgumentException("预览图只接受 JPG 或 PNG。");
        try
        {
            using (FileStream input = info.OpenRead())
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(input, false, true))
                if (image.RawFormat.Guid != (ext == ".png" ? System.Drawing.Imaging.ImageFormat.Png.Guid : System.Drawing.Imaging.ImageFormat.Jpeg.Guid) || (long)image.Width * image.Height > 36000000L) throw new ArgumentException();
        }
        catch (ArgumentException)
        { throw new ArgumentException("无法读取预览图，或图片格式、尺寸不符合要求。请选择有效的 JPG / PNG。"); }
    }
    /// <summary>
    /// Drops trailing separators so "C:\Mods\" and "C:\Mods" compare equal in Under.
    /// </summary>
    static string Full(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    static bool Under(string a, string b)
    {
        // True when a equals b or lies inside it. Appending the separator stops "C:\Mods2" from
        // matching "C:\Mods".
        return a.Equals(b, StringComparison.OrdinalIgnoreCase) || a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    private string Source(string raw)
    {
        // Accepts only existing folders given as "X:\..." drive paths or "\\..." UNC paths.
        if (!Path.IsPathRooted(raw) || !Directory.Exists(raw) || (!raw.StartsWith(@"\\") && (raw.Length < 3 || raw[1] != ':' || raw[2] != '\\')))
            throw new ArgumentException("请选择有效的 Mod 内容目录。");
        var from = Full(raw);
        if (from.Equals(Full(Path.GetPathRoot(raw)), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("不能把盘符根目录作为 Mod 内容。");
        string current = Program.GetString(prefs, "steamcmd");
        // The SteamCMD folder is refused in both directions, whether it contains the content
        // folder or lies inside it.
        if (Program.Engine(current))
        {
            var tool = Full(Path.GetDirectoryName(current));
            if (Under(tool, from) || Under(from, tool))
                throw new ArgumentException("为避免上传 SteamCMD 自身文件或登录缓存，不能选择与 SteamCMD 目录重叠的路径。");
        }
        if (Path.GetDirectoryName(from) != null)
        {
            var eng = Full(Services.EngineDir);
            if (Under(eng, from) || Under(from, eng))
                throw new ArgumentException("不能将内置 SteamCMD 目录作为 Mod 源文件。");
        }
        // The data folder is refused in both directions too, so a snapshot can never copy Jobs
        // into itself.
        var vault = Full(data);
        if (Under(vault, from) || Under(from, vault))
            throw new ArgumentException("内容目录不能包含便携数据目录，也不能选用 Data 内部目录。请将 Mod 源文件放在工作台之外。");
        // Walks from the folder up to its root, so a link on any ancestor also rejects the path.
        for (DirectoryInfo link = new DirectoryInfo(from); link != null; link = link.Parent)
            if ((link.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new ArgumentException("内容目录通过联接点或符号链接访问。请复制到普通本地目录后重试。");
        return from;
    }
    /// <summary>
    /// Depth-first walk with an explicit stack. With into null it only measures; otherwise it
    /// mirrors the tree into into and counts the copied sizes.
    /// </summary>
    private static Scan Walk(string from, string into)
    {
        Scan totals = new Scan();
        var pending = new Stack<string>();
        pending.Push(from);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            // The root gives an empty relative path, so the first CreateDirectory makes into
            // itself.
            var relative = dir.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar);
            if (into != null) Directory.CreateDirectory(Path.Combine(into, relative));
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                var attrs = File.GetAttributes(entry);
                // A reparse entry anywhere in the tree aborts the whole walk, and for a copy it
                // leaves partial files behind for the caller to delete.
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                    throw new ArgumentException("内容中含有联接点、符号链接或云占位文件：" + entry);
                var name = Path.GetFileName(entry);
                // Sensitive-looking names are only flagged, never skipped, so they are still
                // copied and counted.
                if (name.Equals(".git", StringComparison.OrdinalIgnoreCase) || name.Equals(".env", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".pem", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase))
                    totals.Suspicious = true;
                if ((attrs & FileAttributes.Directory) != 0) pending.Push(entry);
                else
                {
                    if (into != null)
                    {
                        var copy = Path.Combine(into, relative, name);
                        // overwrite is false, so an existing target throws; Snapshot always copies
                        // into a new folder.
                        File.Copy(entry, copy, false);
                        totals.Bytes += new FileInfo(copy).Length;
                    }
                    else totals.Bytes += new FileInfo(entry).Length;
                    totals.Count++;
                }
            }
        }
        // A tree with only empty folders or zero-byte files counts as empty.
        if (totals.Count == 0 || totals.Bytes == 0) throw new ArgumentException("内容目录为空，请添加有效的 Mod 文件。");
        return totals;
    }
    /// <summary>
    /// Collects problems into lists instead of throwing, though Normalize can still throw on
    /// malformed fields. archive mode skips every Steam-related check.
    /// </summary>
    public Dictionary<string, object> Validate(Dictionary<string, object> raw, bool archive = false)
    {
        List<string> errors = new List<string>(), warnings = new List<string>();
        Dictionary<string, object> project = Normalize(raw);
        string appid = Program.GetString(project, "appid");
        string publishedId = Program.GetString(project, "publishedId");
        string preview = Program.GetString(project, "preview");
        Scan totals = null;
        // Read from raw because Normalize drops the flag; Snapshot sets it on the normalized
        // project before calling here.
        bool metadataOnly = !archive && Program.GetBool(raw, "metadataOnly");
        if (Program.GetString(project, "title").Length == 0) errors.Add("请填写标题。");
        if (!archive)
        {
            if (appid.Length == 0) errors.Add("请填写游戏 AppID。");
            if (!Program.Engine(Program.GetString(prefs, "steamcmd"))) errors.Add("请先在「工具设置」配置 Valve SteamCMD。");
            if (metadataOnly)
            {
                Dictionary<string, object> owner = Project(Program.GetString(project, "id"));
                // A metadata sync must target the stored project's existing binding, with both
                // publishedId and appid matching what is saved.
                if (owner == null || !Program.Id(publishedId) || publishedId != Program.GetString(owner, "publishedId") || appid != Program.GetString(owner, "appid"))
                    errors.Add("只能向此项目已绑定的 Workshop ID 同步资料。");
                if (string.IsNullOrWhiteSpace(Program.GetString(project, "description")))
                    errors.Add("请填写要同步的工坊简介，避免覆盖为空白。");
                warnings.Add("本次覆盖线上的标题、简介及预览图；保留 Mod 文件、可见性和更新说明。");
            }
            // A preview is required for metadata syncs, first publishes, or when syncPreview is
            // set.
            if (metadataOnly || publishedId.Length == 0 || Program.GetBool(project, "syncPreview"))
            {
                if (preview.Length == 0) errors.Add("请选择 JPG / PNG 预览图。");
                else
                {
                    try { VerifyPreview(preview); }
                    catch (Exception x) { errors.Add(x.Message); }
                }
            }
            Dictionary<string, object> old = Project(Program.GetString(project, "id"));
            // A first publish whose outcome was unknown blocks another create until the project is
            // bound or the record is marked failed, so no duplicate item is made.
            if (old != null && Program.GetString(old, "lastStatus") == "unknown" && publishedId.Length == 0)
                errors.Add("上次首次发布结果未知。请先核实工坊；若已生成条目，请绑定该 ID 后更新。若确认未生成，请在上传记录中标记未完成后重试。");
            if (!metadataOnly && publishedId.Length > 0 && Program.GetBool(project, "sync")) warnings.Add("会覆写线上标题、简介与可见性。");
            warnings.Add("游戏支持、账号权限、线上条款及大小配额由 Steam 最终判定。");
        }
        else if (preview.Length > 0)
        {
            try { VerifyPreview(preview); }
            catch (Exception x) { errors.Add(x.Message); }
        }
        // Metadata syncs upload no files, so the content folder is not walked.
        if (!metadataOnly)
            try { totals = Walk(Source(Program.GetString(project, "content")), null); if (totals.Suspicious) warnings.Add("检测到 .git、.env 或密钥类文件。它们会一起提交；建议返回移除这些文件。"); }
            catch (Exception x) { errors.Add(x.Message); }
        // Sizes use decimal megabytes: 2,500,000 bytes shows as "2.5 MB".
        return Program.DictionaryOf("errors", errors, "warnings", warnings,
            "summary", metadataOnly ? "仅同步资料，不上传文件" : totals == null ? "—" : totals.Count + " 个文件 · " + (totals.Bytes / 1000000.0).ToString("0.##") + " MB");
    }

    public Dictionary<string, object> Snapshot(Dictionary<string, object> raw, bool upload, string account, SteamLogin session = null)
    {
        if (upload)
        {
            // Uploads need a session, and no other record of any project may be running.
            if (session == null || records.Any(j => Program.GetString(j, "status") == "running"))
                throw new InvalidOperationException("已有 SteamCMD 上传在运行。请等待结束后重试。");
        }
        if (upload && !Program.Account(account)) throw new ArgumentException("Steam 登录账号名无效。");
        Dictionary<string, object> project = Normalize(raw);
        // Only uploads can be metadata-only, and the flag is stored on the project so Validate
        // sees it.
        bool metadataOnly = upload && Program.GetBool(raw, "metadataOnly");
        if (metadataOnly) project["metadataOnly"] = true;
        string projectId = Program.GetString(project, "id");
        if (records.Any(j => Program.GetString(j, "projectId") == projectId && Program.GetString(j, "status") == "running"))
            throw new InvalidOperationException("此项目正在上传，请稍后归档。");
        var validation = Validate(project, !upload);
        var errors = (List<string>)validation["errors"];
        if (errors.Count > 0) throw new ArgumentException(string.Join(" ｜ ", errors));
        // Each snapshot gets a new GUID folder, so the copy never meets existing files.
        string id = Guid.NewGuid().ToString("N"), folder = JobDir(id), content = Path.Combine(folder, "Content");
        string preview = Program.GetString(project, "preview"), copiedPreview = "";
        string from = metadataOnly ? null : Source(Program.GetString(project, "content"));
        // Archives always keep the preview; uploads copy it only for metadata syncs, first
        // publishes, or when syncPreview is set.
        bool packagePreview = preview.Length > 0 && (metadataOnly || !upload || !Program.Id(Program.GetString(project, "publishedId")) || Program.GetBool(project, "syncPreview"));
        var root = Path.GetPathRoot(folder);
        // Free space is checked only for drive roots such as "C:\", never for UNC paths, and needs
        // the content size plus 1,000,000 bytes.
        if (!metadataOnly && root.Length == 3 && Directory.Exists(root) && new DriveInfo(root).IsReady && new DriveInfo(root).AvailableFreeSpace < Walk(from, null).Bytes + 1000000) throw new IOException("空间不足，无法保存内容快照。");
        Directory.CreateDirectory(folder);
        Scan totals;
        try
        {
            totals = metadataOnly ? new Scan() : Walk(from, content);
            if (packagePreview)
            {
                // The preview is verified again before and after copying, so the copy that gets
                // packaged meets the same limits.
                VerifyPreview(preview);
                copiedPreview = Path.Combine(folder, "preview" + Path.GetExtension(preview).ToLowerInvariant());
                File.Copy(preview, copiedPreview);
                VerifyPreview(copiedPreview);
            }
            Program.Write(Path.Combine(folder, "project.json"), project);
            if (upload) File.WriteAllText(Path.Combine(folder, "workshop.vdf"), Program.Vdf(project, content, copiedPreview), Program.Utf8);
        }
        catch
        {
            // Deletes the partial folder only when its parent really is Jobs and the id passes
            // Program.Key; cleanup errors are swallowed so the original exception is the one
            // rethrown.
            try { if (Path.GetDirectoryName(Path.GetFullPath(folder)).Equals(Path.GetFullPath(jobs), StringComparison.OrdinalIgnoreCase) && Program.Key(id)) Directory.Delete(folder, true); } catch { }
            throw;
        }
        if (metadataOnly)
        {
            var old = Project(projectId);
            // Restores the stored values of fields a metadata sync must not change, so local
            // settings survive the Save below.
            foreach (string field in new[] { "game", "category", "content", "visibility", "note", "sync", "syncPreview" }) project[field] = Program.GetString(old, field);
        }
        Dictionary<string, object> saved = Save(project, false);
        var publishedId = Program.GetString(project, "publishedId");
        // The type is derived in order: not an upload gives archive, then metadata, then update
        // when Program.Id accepts publishedId, else create.
        string type = !upload ? "archive" : metadataOnly ? "metadata" : Program.Id(publishedId) ? "update" : "create";
        var job = Program.DictionaryOf("id", id, "projectId", Program.GetString(saved, "id"), "title", Program.GetString(project, "title"), "category", Program.GetString(project, "category"), "appid", Program.GetString(project, "appid"), "publishedId", publishedId, "note", metadataOnly ? "" : Program.GetString(project, "note"), "created", Program.Now(), "type", type, "status", upload ? "running" : "archived", "count", totals.Count, "bytes", totals.Bytes, "result", upload ? "已保存快照，正在准备提交。" : "完整内容快照已留存在本地。");
        records.Insert(0, job);
        Persist();
        if (upload)
        {
            try
            {
                // The process id and start ticks let Refresh tell a live owner from an exited one
                // or a reused id.
                using (var me = System.Diagnostics.Process.GetCurrentProcess())
                {
                job["pid"] = me.Id;
                job["pidStart"] = me.StartTime.ToUniversalTime().Ticks.ToString();
                }
                Persist();
                session.Queue(id);
            }
            catch (Exception x) { job["status"] = "error"; job["result"] = "未发送上传指令：" + x.Message; Persist(); }
        }
        return State();
    }
    /// <summary>
    /// Only records whose status is unknown can be confirmed by hand.
    /// </summary>
    public Dictionary<string, object> VerifyJob(string id, string decision, string manualId)
    {
        var job = records.FirstOrDefault(r => Program.GetString(r, "id") == id);
        if (job == null || Program.GetString(job, "status") != "unknown")
            throw new ArgumentException("只有待核实的上传记录可以人工确认。");
        if (decision != "manual-success" && decision != "manual-failed")
            throw new ArgumentException("请选择核实结果。");
        string publishedId = Program.GetString(job, "publishedId");
        // A manual Workshop ID is used only when the record has none of its own.
        if (decision == "manual-success" && !Program.Id(publishedId))
        {
            if (!Program.Id(manualId)) throw new ArgumentException("请填写工坊条目的有效 Workshop ID。");
            publishedId = manualId;
        }
        var project = Project(Program.GetString(job, "projectId"));
        // Records are newest first, so this is true only when the job is the project's most recent
        // create or update; confirming an older job leaves the project alone.
        bool latest = records.FirstOrDefault(r => Program.GetString(r, "projectId") == Program.GetString(job, "projectId") && Program.GetString(r, "type") != "archive" && Program.GetString(r, "type") != "metadata") == job;
        if (Program.Id(publishedId)) job["publishedId"] = publishedId;
        job["status"] = decision;
        job["verified"] = Program.Now();
        job["result"] = decision == "manual-success" ? "你已在 Steam 工坊手动确认本次上传成功。" : "你已手动确认本次上传未完成。";
        if (project != null && latest)
        {
            // An existing project binding is never replaced.
            if (decision == "manual-success" && Program.GetString(project, "publishedId") == "" && Program.Id(publishedId))
                project["publishedId"] = publishedId;
            project["lastStatus"] = decision;
            project["updated"] = Program.Now();
        }
        Persist();
        return State();
    }

    public string RefreshProgress()
    {
        // Looks only at the first running record, which is the single upload Snapshot allows at a
        // time.
        var job = records.FirstOrDefault(x => Program.GetString(x, "status") == "running");
        if (job == null) return null;
        string id = Program.GetString(job, "id");
        string progress = Path.Combine(JobDir(id), "progress.json");
        if (!File.Exists(progress)) return null;
        string stage = Program.GetString(Program.Read(progress), "stage");
        // Returns null and writes nothing when the stage is unchanged or unknown, so polling
        // persists only on real changes.
        if (stage == Program.GetString(job, "stage")) return null;
        string result;
        switch (stage)
        {
            case "auth": result = "等待 SteamCMD 登录。请在终端或「工具设置 → Steam 账号」完成验证。"; break;
            case "ready": result = "已登录，正在等待 SteamCMD 命令提示符。"; break;
            case "sending": result = "提交命令已发给终端，正在等待 SteamCMD 接收。"; break;
            case "processing": result = "SteamCMD 已接收命令，正在等待上传结果。"; break;
            default: return null;
        }
        job["stage"] = stage; job["result"] = result;
        Persist();
        // Returns the record id so the caller knows which entry changed.
        return id;
    }
    public string Refresh()
    {
        var job = records.FirstOrDefault(x => Program.GetString(x, "status") == "running");
        if (job == null) return null;
        string id = Program.GetString(job, "id"), dir = JobDir(id);
        string marker = Path.Combine(dir, "result.json");
        bool ended = false;
        int pid;
        long tick;
        // The job counts as ended when its pid data is missing, the process is gone or has exited,
        // or its start time differs because the pid was reused.
        if (!int.TryParse(Program.GetString(job, "pid"), out pid) || !long.TryParse(Program.GetString(job, "pidStart"), out tick)) ended = true;
        else try { using (var p = System.Diagnostics.Process.GetProcessById(pid)) ended = p.HasExited || p.StartTime.ToUniversalTime().Ticks != tick; }
        catch { ended = true; }
        // Waits while the owner is alive and no result file exists.
        if (!File.Exists(marker) && !ended) return null;
        if (ended) SteamSubmit.Cleanup(dir);
        // Without result.json the status becomes unknown, and any published id that
        // SteamSubmit.ReadId finds is kept for the later manual check.
        var result = File.Exists(marker) ? Program.Read(marker) : Program.DictionaryOf("status", "unknown", "publishedId", SteamSubmit.ReadId(dir), "result", "SteamCMD 窗口已提前退出。请到工坊核实是否已创建或更新项目。");
        string publishedId = Program.GetString(result, "publishedId");
        if (Program.Id(publishedId)) job["publishedId"] = publishedId;
        job["status"] = Program.GetString(result, "status");
        job["result"] = Program.GetString(result, "result");
        var project = Project(Program.GetString(job, "projectId"));
        // Metadata syncs do not change the project's lastStatus or binding.
        if (project != null && Program.GetString(job, "type") != "metadata")
        {
            if (Program.Id(publishedId) && Program.GetString(project, "publishedId") == "") project["publishedId"] = publishedId;
            project["lastStatus"] = Program.GetString(result, "status");
            project["updated"] = Program.Now();
        }
        Persist();
        LastCompleted = Program.GetString(job, "id");
        return Program.GetString(job, "status") == "success" ? (Program.GetString(job, "type") == "metadata" ? "工坊资料已同步。可打开原条目核对。" : "上传完成。可在记录中打开工坊页面。") : "SteamCMD 已结束，请查看上传记录。";
    }
    /// <summary>
    /// Running totals for Walk; Suspicious marks sensitive-looking names found during the walk.
    /// </summary>
    sealed class Scan { public int Count; public long Bytes; public bool Suspicious; }
}
