/*
 * Hosts the workbench's embedded page in a WebView2 control and acts as its back end. The page
 * posts JSON messages; Message dispatches each one by its action to the Vault, Services, Releases
 * or a SteamLogin session, then posts back a reply carrying the same id. A polling timer also
 * pushes unprompted change events when a job finishes or makes progress. The locked flag is shared
 * by the handlers, the timer and closing: while a long request holds it, every request except a
 * few read-only ones is refused, the timer skips its ticks, and the window will not close. Closing
 * also waits for running uploads and stops a live sign-in session first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class Studio : Form
{
    private WebView2 view;
    private Vault vault;
    /// <summary>
    /// locked is set by the handler that owns a long request and cleared in that handler's finally.
    /// closing is true only while OnFormClosing awaits the session's stop. Both block new requests
    /// and further close attempts.
    /// </summary>
    private bool locked, closing;
    private System.Windows.Forms.Timer timer;
    /// <summary>
    /// The window's single SteamCMD session. It is null before one is started and after it is
    /// stopped or its job is cancelled. An upload reuses it when it is busy on the same connected
    /// account.
    /// </summary>
    private SteamLogin login;
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int len);
    /// <summary>
    /// Sets a DWM window attribute once the native handle exists. Attribute 20 is tried first, and
    /// 19 only if that call returns nonzero. Any exception is swallowed, so the window still opens
    /// without the attribute.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int on = 1;
            if (DwmSetWindowAttribute(Handle, 20, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(Handle, 19, ref on, sizeof(int));
        }
        catch { }
    }
    public Studio()
    {
        // The title is the product name shown in the title bar. The minimum size keeps the page
        // usable at 435x400.
        Text = "蒸汽动力 — Steam 创意工坊工作台"; StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(435, 400);
        AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.FromArgb(16, 18, 24);
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Takes about 88% by 91% of the primary working area, kept between floor and cap values
        // and never larger than the area itself. For example, a 1920x1040 area gives min(1760,
        // 1689) = 1689 wide and min(1120, 946) = 946 high. A 500-wide area gives max(480, 440) =
        // 480.
        Size = new Size(Math.Min(1760, Math.Min(wa.Width, Math.Max(480, (int)(wa.Width * 0.88)))), Math.Min(1120, Math.Min(wa.Height, Math.Max(440, (int)(wa.Height * 0.91)))));
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        vault = new Vault(Program.Data);
        vault.RecoverAliases();
        view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(view);
        // Shown fires after the window is first displayed, so the animation works on visible
        // bounds and Boot starts only after the animation ends. Because the handler is async void,
        // Boot's own catch is the only guard for startup errors.
        Shown += async (s, e) =>
        {
            // The animation is skipped when menu animation is off, when high contrast is on, or
            // when the primary working area is under 550 pixels wide.
            if (SystemInformation.IsMenuAnimationEnabled && !SystemInformation.HighContrast && Screen.PrimaryScreen.WorkingArea.Width >= 550)
                await PopWindow();
            await Boot();
        };
    }
    /// <summary>
    /// Plays an opening pop by resizing the window around its centre through the scale steps, about
    /// 16 ms apart. The steps overshoot to 1.023 and settle back to 1.000. The finally always
    /// restores the original bounds. For example, a 1689x946 window at step 0.865 becomes 1460x818,
    /// placed 114 and 64 pixels in from the original corner.
    /// </summary>
    private async Task PopWindow()
    {
        Rectangle full = Bounds;
        double[] steps = { 0.865, 0.895, 0.932, 0.971, 1.000, 1.019, 1.023, 1.014, 1.003, 0.997, 0.996, 1.000 };
        if (WindowState != FormWindowState.Normal) return;
        try
        {
            foreach (double step in steps)
            {
                // Stops early if the form is disposed or becomes minimized or maximized. The
                // finally then restores the bounds only if the window is still normal.
                if (IsDisposed || WindowState != FormWindowState.Normal) return;
                // Each scale is capped by the ratio of the screen's working area to the full size,
                // so no step grows beyond the screen.
                double scale = Math.Min(step, Math.Min((double)Screen.FromRectangle(full).WorkingArea.Width / full.Width, (double)Screen.FromRectangle(full).WorkingArea.Height / full.Height));
                int width = (int)(full.Width * scale), height = (int)(full.Height * scale);
                SetBounds(full.Left + (full.Width - width) / 2, full.Top + (full.Height - height) / 2, width, height);
                await Task.Delay(16);
            }
        }
        finally { if (!IsDisposed && WindowState == FormWindowState.Normal) Bounds = full; }
    }
    private async Task Boot()
    {
        if (IsDisposed) return;
        try
        {
            // Keeps the browser's user data under Program.Data, beside the app's other stored
            // data.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Data, "WebView"));
            await view.EnsureCoreWebView2Async(environment);
            view.ZoomFactor = 1;
            CoreWebView2 core = view.CoreWebView2;
            // Only the first navigation is allowed, and only when it is about:blank or a data HTML
            // URL, as NavigateToString produces. Every later navigation, including links clicked
            // in the page, is cancelled. Message relies on this when it accepts only messages
            // whose source is about:blank.
            bool initial = true;
            core.NavigationStarting += (s, e) =>
            {
                if (initial && (e.Uri == "about:blank" || e.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)))
                {
                    initial = false;
                    return;
                }
                e.Cancel = true;
            };
            // New-window requests are marked handled so no popup opens, and every permission
            // request is denied.
            core.NewWindowRequested += (s, e) => { e.Handled = true; };
            core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
            core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            core.WebMessageReceived += Message;
            // Reads the embedded UI resource as UTF-8 text and loads it as the page. If the
            // resource is missing, the null stream makes StreamReader throw, and the catch below
            // reports it and closes the window.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Forge.Ui"))
            using (StreamReader reader = new StreamReader(stream, Program.Utf8)) core.NavigateToString(reader.ReadToEnd());
            // A Forms timer ticks on the UI thread every 1.8 seconds, so its work never overlaps a
            // handler's synchronous steps.
            timer = new System.Windows.Forms.Timer { Interval = 1800 };
            timer.Tick += (s, e) =>
            {
                // Polling is skipped while a request holds the lock.
                if (locked) return;
                try
                {
                    // A non-null result from Refresh is sent as the completed value with
                    // vault.LastCompleted. Only when it is null is RefreshProgress asked, and an
                    // event is sent only if that returns a running job id. Exceptions are
                    // swallowed so one failed tick does not end the polling.
                    string completed = vault.Refresh();
                    if (completed != null) Send(Program.DictionaryOf("event", "changed", "state", vault.State(), "complete", completed, "jobId", vault.LastCompleted));
                    else
                    {
                        string running = vault.RefreshProgress();
                        if (running != null) Send(Program.DictionaryOf("event", "changed", "state", vault.State(), "jobId", running));
                    }
                }
                catch { }
            };
            timer.Start();
        }
        catch (Exception e)
        {
            // Shows an error dialog with the exception text, then closes, since the window is
            // useless without its page.
            MessageBox.Show(this, "无法加载界面。请确认 ZIP 已完整解压，且系统具备 Microsoft Edge WebView2 Runtime。\r\n\r\n" + e.Message, "无法启动蒸汽动力", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        // Checks run in order: an active lock or pending close, then running records, then a busy
        // session. Each one cancels this close.
        if (locked || closing) { e.Cancel = true; return; }
        if (vault.records.Any(delegate (Dictionary<string, object> j) { return Program.GetString(j, "status") == "running"; }))
        {
            e.Cancel = true;
            MessageBox.Show(this, "有任务尚未结束。请到「上传记录 → 详情」查看状态；若长时间无进展，可选择「结束等待」。", "SteamCMD 正在处理任务");
            return;
        }
        // e.Cancel is set before the first await because the caller reads it once the handler
        // first yields. When StopAsync ends, BeginInvoke(Close) starts a fresh close that runs all
        // the checks again with closing already cleared.
        if (login != null && login.Busy)
        {
            e.Cancel = true; closing = true;
            try { await login.StopAsync(); }
            finally { closing = false; if (!IsDisposed) BeginInvoke(new Action(Close)); }
            return;
        }
        // The timer is disposed only once the close is actually going ahead.
        if (timer != null) timer.Dispose();
        base.OnFormClosing(e);
    }
    private void Send(Dictionary<string, object> d)
    {
        // Serializes the dictionary and posts it as JSON. It is silently dropped if the form is
        // disposed or the browser core does not exist yet.
        if (!IsDisposed && view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(Program.Json().Serialize(d));
    }
    /// <summary>
    /// Replies are {id, result} or {id, error}, with id 0 when the message has no parseable id. A
    /// message whose source is not about:blank is ignored and gets no reply. Each handler sets
    /// locked before its first await. Because handlers run on the UI thread, a message arriving
    /// during that await sees the lock. ownsLock makes sure only the handler that took the lock
    /// releases it, so a refused request never frees another's lock.
    /// </summary>
    private async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (args.Source != "about:blank") { return; }
        int id = 0;
        Dictionary<string, object> outgoing = null;
        bool ownsLock = false;
        try
        {
            var d = Program.Json().Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
            int.TryParse(Program.GetString(d, "id"), out id);
            string act = Program.GetString(d, "action");
            var data = (Dictionary<string, object>)d["data"];
            // Lookups, online checks, reading the wallpaper, account status and state still answer
            // while another request is running.
            if ((locked || closing) && act != "lookup" && act != "online" && act != "wallpaper-get" && act != "account-status" && act != "state") throw new InvalidOperationException("正在处理另一个请求，请稍候。");
            object result = null;
            switch (act)
            {
                case "update-source":
                    {
                        // The lock is held across the modal dialog. Import runs only when a file
                        // is chosen, and the status is returned either way.
                        locked = ownsLock = true;
                        using (OpenFileDialog dialog = new OpenFileDialog { Title = "导入可信发布者的更新源", Filter = "更新源 JSON|*.json", CheckFileExists = true, Multiselect = false })
                        {
                            if (dialog.ShowDialog(this) == DialogResult.OK) Releases.Import(this, dialog.FileName);
                        }
                        result = Releases.Status();
                        break;
                    }
                case "update-clear": Releases.Clear(); result = Releases.Status(); break;
                case "update-local":
                    {
                        // Refuses while any record is running, or while a SteamCMD session other
                        // than this window's own busy login is active. The window's own session is
                        // stopped later, after confirmation.
                        if (vault.records.Any(delegate (Dictionary<string, object> j) { return Program.GetString(j, "status") == "running"; }) || ((login == null || !login.Busy) && Program.SessionBusy())) throw new IOException("请完成正在进行的 SteamCMD 任务，再安装更新。");
                        locked = ownsLock = true;
                        using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择蒸汽动力更新 ZIP", Filter = "ZIP 更新包|*.zip", CheckFileExists = true, Multiselect = false })
                        {
                            if (dialog.ShowDialog(this) == DialogResult.OK)
                            {
                                string selected = dialog.FileName;
                                // The package is inspected on a worker thread. The confirmation
                                // dialog shows the version, file name and hash, and defaults to
                                // No.
                                Releases.Local local = await Task.Run(() => Releases.InspectLocal(selected));
                                if (MessageBox.Show(this, "将更新到 " + local.Version + "，会结束本工具的 SteamCMD 会话并重启；项目数据和 SteamCMD 文件保持不变。\n\n文件：" + Path.GetFileName(selected) + "\n这是你手动选择的本地包，未验证发布者签名。请只安装从可信渠道取得的文件。\nSHA-256：" + local.Hash, "确认本地更新", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                                {
                                    // After the session stops and the package is prepared, the
                                    // reply is set to restarting. Close is queued through
                                    // BeginInvoke so the finally can post the reply and release
                                    // the lock before the window closes. return still runs the
                                    // finally.
                                    if (login != null && login.Busy) await login.StopAsync();
                                    await Task.Run(() => Releases.PrepareLocal(local));
                                    outgoing = Program.DictionaryOf("id", id, "result", Program.DictionaryOf("restarting", true));
                                    BeginInvoke(new Action(Close));
                                    return;
                                }
                            }
                        }
                        result = Releases.Status();
                        break;
                    }
                case "update-apply":
                    {
                        // Stricter than the local install: even this window's own busy session
                        // blocks it.
                        if ((login != null && login.Busy) || Program.SessionBusy() || vault.records.Any(delegate (Dictionary<string, object> j) { return Program.GetString(j, "status") == "running"; })) throw new IOException("请先完成上传或断开内置 SteamCMD 会话，再更新软件。");
                        locked = ownsLock = true;
                        string version = Program.GetString(data, "version");
                        await Task.Run(() => Releases.Prepare(version));
                        outgoing = Program.DictionaryOf("id", id, "result", Program.DictionaryOf("restarting", true));
                        BeginInvoke(new Action(Close));
                        return;
                    }
                case "lookup":
                    {
                        string term = Program.GetString(data, "term");
                        result = await Task.Run(() => Services.Find(term));
                        break;
                    }
                case "online": result = await Task.Run(() => Services.SteamOnline()); break;
                case "wallpaper-get": result = Services.WallpaperData(); break;
                // Pick returns an empty string when the dialog is cancelled, so nothing is
                // imported and the current state is returned.
                case "wallpaper-import": { locked = ownsLock = true; string file = Pick("wallpaper", ""); if (file.Length > 0) { await Task.Run(() => Services.ImportWallpaper(file)); } result = vault.State(); break; }
                case "wallpaper-remove": Services.RemoveWallpaper(); result = vault.State(); break;
                case "engine-install":
                    if (login != null && login.Busy) throw new InvalidOperationException("请先断开 SteamCMD 会话，再配置引擎。");
                    locked = ownsLock = true;
                    {
                        // Installs the managed engine on a worker thread and records its path with
                        // the managed mode before persisting.
                        string engine = await Task.Run(() => Services.Install());
                        vault.prefs["steamcmd"] = engine;
                        vault.prefs["engineMode"] = "managed";
                        vault.Persist();
                        result = vault.State();
                        break;
                    }
                case "account-save": Services.Remember(Program.GetString(data, "account")); result = vault.State(); break;
                case "password-forget":
                    {
                        string account = Program.GetString(data, "account");
                        if (!Program.Account(account)) throw new ArgumentException("请输入有效的登录账号名。");
                        Services.ForgetPassword(account);
                        result = vault.State();
                        break;
                    }
                case "account-forget": Services.Forget(); result = vault.State(); break;
                case "account-status": result = login == null ? Program.DictionaryOf("phase", "idle", "connected", false, "active", false) : login.State(); break;
                // Forwards the typed input to the live session together with the save-password
                // flag. It fails when no session exists.
                case "account-input": if (login == null) { throw new InvalidOperationException("登录会话已关闭。"); } login.Send(Program.GetString(data, "input"), Program.GetBool(data, "savePassword")); result = login.State(); break;
                // Refuses only when a record is running and the session has a job and reports
                // itself connected. Otherwise any session is stopped and dropped.
                case "account-stop": if (vault.records.Any(delegate (Dictionary<string, object> j) { return Program.GetString(j, "status") == "running"; }) && login != null && login.HasJob && Program.GetBool(login.State(), "connected")) throw new IOException("正在上传，请先等待本次任务结束。"); if (login != null) { locked = ownsLock = true; await login.StopAsync(); login = null; } result = vault.State(); break;
                case "account-login":
                case "account-console":
                    {
                        string engine = Program.GetString(vault.prefs, "steamcmd"), account = Program.GetString(data, "account");
                        if (!Program.Account(account)) throw new ArgumentException("请输入 Steam 登录账号名，不是昵称。");
                        if ((login != null && login.Busy) || Program.SessionBusy() || vault.records.Any(delegate (Dictionary<string, object> j) { return Program.GetString(j, "status") == "running"; })) throw new IOException("已有 SteamCMD 会话在运行。请先结束会话或等待上传完成。");
                        locked = ownsLock = true;
                        // When the saved engine path fails Program.Engine, the managed engine is
                        // installed first. Either way the engine must pass SignedByValve before a
                        // session is created. For account-console, the last constructor argument
                        // is true.
                        if (!Program.Engine(engine))
                        {
                            engine = await Task.Run(() => Services.Install());
                            vault.prefs["steamcmd"] = engine; vault.prefs["engineMode"] = "managed"; vault.Persist();
                        }
                        if (!await Task.Run(() => Services.SignedByValve(engine))) throw new IOException("未能验证这个 SteamCMD 的 Valve 签名。请在工具设置中一键配置官方版本，不要向来历不明的程序输入凭据。");
                        login = new SteamLogin(engine, account, Program.GetBool(data, "remember"), act == "account-console");
                        result = vault.State(); break;
                    }
                case "settings":
                    // Each key is optional. An empty steamcmd value means disabled. Any other
                    // value must pass Program.Engine, and it counts as managed when it equals
                    // Services.ManagedExe ignoring case, otherwise manual.
                    if (data.ContainsKey("steamcmd"))
                    {
                        if (login != null && login.Busy) throw new InvalidOperationException("请先断开 SteamCMD 会话，再更改引擎路径。");
                        string value = Program.GetString(data, "steamcmd");
                        if (value.Length > 0 && !Program.Engine(value)) throw new ArgumentException("请选择 Valve 的 steamcmd.exe。");
                        vault.prefs["steamcmd"] = value;
                        vault.prefs["engineMode"] = value.Length == 0 ? "disabled" : (string.Equals(value, Services.ManagedExe, StringComparison.OrdinalIgnoreCase) ? "managed" : "manual");
                    }
                    // A theme outside the five names is silently ignored. Persist runs even when
                    // no key was present.
                    if (data.ContainsKey("theme")) { string theme = Program.GetString(data, "theme"); if (new string[] { "lime", "violet", "ice", "ember", "mint" }.Contains(theme)) vault.prefs["theme"] = theme; }
                    if (data.ContainsKey("showSamples")) vault.prefs["showSamples"] = Program.GetBool(data, "showSamples");
                    vault.Persist(); result = vault.State(); break;
                case "pick": result = Pick(Program.GetString(data, "kind"), Program.GetString(data, "initial")); break;
                // Neither pick nor open needs to return anything special: open replies with a null
                // result.
                case "open": OpenTarget(Program.GetString(data, "kind"), Program.GetString(data, "value")); break;
                case "remove": result = vault.Remove(Program.GetString(data, "id")); break;
                case "job-cancel":
                    {
                        // A session is required to cancel. The dialog defaults to No, and a
                        // declined dialog still returns the current state.
                        if (login == null) throw new IOException("当前没有可结束的任务。");
                        string jobId = Program.GetString(data, "id");
                        if (MessageBox.Show(this, "结束等待会关闭当前 SteamCMD。若命令已提交，请核实工坊页面后再重试。\n\n要结束本次等待吗？", "结束 SteamCMD 等待", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                        {
                            locked = ownsLock = true;
                            // After the cancel the session is dropped and the vault is refreshed,
                            // so the returned state shows the job's new status.
                            await login.CancelJob(jobId);
                            login = null;
                            vault.Refresh();
                        }
                        result = vault.State();
                        break;
                    }
                case "job-verify": result = vault.VerifyJob(Program.GetString(data, "id"), Program.GetString(data, "decision"), Program.GetString(data, "publishedId")); break;
                case "upload":
                    if (vault.records.Any(delegate (Dictionary<string, object> j) { return Program.GetString(j, "status") == "running"; })) throw new IOException("已有上传在进行，请先等待结束。");
                    string account2 = Program.GetString(data, "account"), engine2 = Program.GetString(vault.prefs, "steamcmd");
                    bool remember = Program.GetBool(data, "remember");
                    if (!Program.Account(account2)) throw new ArgumentException("请输入 Steam 登录账号名。");
                    locked = ownsLock = true;
                    // A busy session is reused only if its account matches ignoring case and it
                    // reports connected. Otherwise a new session is created after the engine and
                    // signature checks. Its last argument is true when no password is stored for
                    // the account.
                    if (login != null && login.Busy)
                    {
                        if (!(string.Equals(login.Account, account2, StringComparison.OrdinalIgnoreCase) && Program.GetBool(login.State(), "connected"))) throw new IOException("请先完成当前会话的登录；切换账号请手动断开原会话。");
                    }
                    else
                    {
                        if (Program.SessionBusy()) throw new IOException("另一个 SteamCMD 会话正在运行，请先关闭它。");
                        if (!Program.Engine(engine2) || !await Task.Run(() => Services.SignedByValve(engine2))) throw new IOException("未能验证官方 SteamCMD，请在设置中配置后重试。");
                        login = new SteamLogin(engine2, account2, remember, !Services.HasPassword(account2));
                    }
                    // The account is remembered only if the session is connected at this moment.
                    if (remember && Program.GetBool(login.State(), "connected")) Services.Remember(account2);
                    {
                        // current captures the session. A later reassignment of login, for
                        // example by account-stop, then cannot change what the worker snapshot
                        // uses.
                        SteamLogin current = login;
                        result = await Task.Run<Dictionary<string, object>>(() => vault.Snapshot((Dictionary<string, object>)data["project"], true, account2, current));
                    }
                    break;
                case "save":
                case "validate":
                case "archive":
                    locked = ownsLock = true;
                    // All three actions run on one worker. Save passes true and returns fresh
                    // state, validate passes false, and archive snapshots without a session.
                    result = await Task.Run<object>(delegate ()
                    {
                        if (act == "save") { vault.Save(data, true); return vault.State(); }
                        if (act == "validate") { return vault.Validate(data, false); }
                        return vault.Snapshot(data, false, "");
                    }); break;
                case "state": result = vault.State(); break;
                case "update-status": result = Releases.Status(); break;
                case "update-check": locked = ownsLock = true; result = await Task.Run(delegate () { return Releases.Check(); }); break;
                default: throw new ArgumentException("未知操作。");
            }
            // The result may be null, as with open, and is still wrapped with the id.
            outgoing = Program.DictionaryOf("id", id, "result", result);
        }
        catch (Exception e) { outgoing = Program.DictionaryOf("id", id, "error", e.Message); }
        finally
        {
            if (ownsLock) locked = false;
            if (outgoing != null) Send(outgoing);
        }
    }
    /// <summary>
    /// Returns the chosen path, or an empty string on cancel or for an unknown kind. The initial
    /// path is preselected only if it exists.
    /// </summary>
    private string Pick(string kind, string initial)
    {
        if (kind == "content")
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择要上传的 Mod 根目录", ShowNewFolderButton = false, SelectedPath = Directory.Exists(initial) ? initial : "" })
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : "";
        }
        if (kind == "preview" || kind == "engine" || kind == "wallpaper")
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = kind == "wallpaper" ? "选择工作台背景图" : (kind == "preview" ? "选择工坊预览图" : "选择 Valve SteamCMD"),
                Filter = kind == "wallpaper" ? "背景图|*.jpg;*.jpeg;*.png;*.bmp" : (kind == "preview" ? "JPG / PNG 图片|*.jpg;*.jpeg;*.png" : "SteamCMD|steamcmd.exe"), CheckFileExists = true, Multiselect = false,
                FileName = File.Exists(initial) ? initial : ""
            }) return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : "";
        }
        return "";
    }
    /// <summary>
    /// Opens the resolved target through the shell, so folders and web pages open in their default
    /// handlers. A job folder must still exist, and an item id must pass Program.Id, before
    /// anything is opened.
    /// </summary>
    private void OpenTarget(string kind, string val)
    {
        string target;
        switch (kind)
        {
            case "data": target = Program.Data; break;
            case "developer": target = "https://welrifen.example/"; break;
            case "job":
                target = vault.JobDir(val);
                if (!Directory.Exists(target)) throw new ArgumentException("留存目录不存在，可能已移动。");
                break;
            case "item":
                if (!Program.Id(val)) throw new ArgumentException("请填写有效的 Workshop ID。");
                target = "https://steamcommunity.com/sharedfiles/filedetails/?id=" + val;
                break;
            case "terms": target = "https://steamcommunity.com/sharedfiles/workshoplegalagreement"; break;
            case "docs": target = "https://partner.steamgames.com/doc/features/workshop/implementation#SteamCmd"; break;
            case "download": target = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip"; break;
            default: throw new ArgumentException("未知目标。");
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true });
    }
}
