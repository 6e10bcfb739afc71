/*
 * Projects, validation, archives and hand-confirmed records, through Vault as Studio opens it on
 * Program.Data, with content folders given as a Windows user gives them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class VaultTests
{
    [Fact]
    public void SaveKeepsFieldsAndMakesCoverAndRejectsBadField()
    {
        string dir = Workbench.Folder();
        Vault vault = Workbench.Open();
        // The content folder is given in Windows form. Save gives the project a valid id and
        // builds a JPEG data-URL cover from the PNG.
        var saved = vault.Save(Workbench.Project(Workbench.Windows(Workbench.Content(dir)), Workbench.Png(dir)));
        Assert.True(Program.Key(Program.GetString(saved, "id")));
        Assert.StartsWith("data:image/jpeg;base64,", Program.GetString(saved, "cover"));
        // A new Vault reads from disk, which confirms that the fields were persisted.
        var reopened = new Vault(Program.Data).Project(Program.GetString(saved, "id"));
        Assert.Equal("示例模组", Program.GetString(reopened, "title"));
        Assert.Equal("480", Program.GetString(reopened, "appid"));
        var bad = Workbench.Project("", "");
        // A leading zero makes the AppID invalid. Save throws ArgumentException naming AppID, and
        // the rejected project is not added, so only the first project remains.
        bad["appid"] = "0480";
        Assert.Contains("AppID", Assert.Throws<ArgumentException>(() => vault.Save(bad)).Message);
        Assert.Single(vault.projects);
    }

    [Fact]
    public void RemoveDropsProjectFromFile()
    {
        Vault vault = Workbench.Open();
        string id = Program.GetString(vault.Save(Workbench.Project("", "")), "id");
        vault.Remove(id);
        // A new Vault on Data no longer finds the removed id, so the removal was written to the
        // file.
        Assert.Null(new Vault(Program.Data).Project(id));
    }

    [Fact]
    public void ValidateReportsSummaryAndEmptyContent()
    {
        string dir = Workbench.Folder();
        Vault vault = Workbench.Open();
        string engine = Path.Combine(Workbench.Folder(), "steamcmd.exe");
        File.WriteAllText(engine, "");
        // The empty steamcmd.exe file is set as the engine before validating.
        vault.prefs["steamcmd"] = engine;
        var good = vault.Validate(Workbench.Project(Workbench.Windows(Workbench.Content(dir)), Workbench.Png(dir)), false);
        Assert.Empty((List<string>)good["errors"]);
        Assert.NotEmpty((List<string>)good["warnings"]);
        // The two small text files count as 2 files and round down to 0 MB. The PNG does not add
        // to the count.
        Assert.Equal("2 个文件 · 0 MB", good["summary"]);
        string empty = Path.Combine(dir, "empty");
        // A folder that holds only an empty subfolder counts as empty content. Its summary is a
        // dash.
        Directory.CreateDirectory(Path.Combine(empty, "sub"));
        var bad = vault.Validate(Workbench.Project(Workbench.Windows(empty), Workbench.Png(dir)), false);
        Assert.Contains("内容目录为空，请添加有效的 Mod 文件。", (List<string>)bad["errors"]);
        Assert.Equal("—", bad["summary"]);
    }

    [Fact]
    public void ArchiveCopiesSubfoldersIntoSnapshot()
    {
        string dir = Workbench.Folder();
        Vault vault = Workbench.Open();
        // The record written first is an archive with status "archived", and its count of 2
        // includes the file in the subfolder.
        vault.Snapshot(Workbench.Project(Workbench.Windows(Workbench.Content(dir)), Workbench.Png(dir)), false, "");
        var record = vault.records[0];
        Assert.Equal("archive", record["type"]);
        Assert.Equal("archived", record["status"]);
        Assert.Equal(2, record["count"]);
        string folder = vault.JobDir(Program.GetString(record, "id"));
        // Content is copied under Content in the job folder with its subfolder kept, and the
        // preview is copied as preview.png.
        Assert.Equal("inner", File.ReadAllText(Path.Combine(folder, "Content", "sub", "b.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "Content", "a.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "preview.png")));
        Assert.Equal(Program.GetString(record, "projectId"), Program.GetString(vault.projects[0], "id"));
    }

    [Fact]
    public void UnknownRecordIsConfirmedByHandAndBindsProject()
    {
        // A workbench that closed while its upload ran leaves a running record whose owner is gone.
        Vault vault = Workbench.Open();
        string project = Program.GetString(vault.Save(Workbench.Project("", "")), "id"), job = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(vault.JobDir(job));
        // Pid 999999 with start "1" does not match a live process, so on reopening, Refresh turns
        // the running record and the project's lastStatus into "unknown".
        vault.records.Insert(0, Program.DictionaryOf("id", job, "projectId", project, "type", "create", "status", "running", "publishedId", "", "pid", "999999", "pidStart", "1"));
        vault.Persist();
        vault = new Vault(Program.Data);
        Assert.NotNull(vault.Refresh());
        Assert.Equal("unknown", vault.records[0]["status"]);
        Assert.Equal("unknown", vault.Project(project)["lastStatus"]);
        // "abc" is not accepted as a Workshop ID. After a valid confirmation, the record becomes
        // manual-success and the project takes the published id.
        Assert.Throws<ArgumentException>(() => vault.VerifyJob(job, "manual-success", "abc"));
        vault.VerifyJob(job, "manual-success", "3001234567");
        Assert.Equal("manual-success", vault.records[0]["status"]);
        Assert.Equal("3001234567", vault.Project(project)["publishedId"]);
        // A second confirmation of the same job, this time as manual-failed, is refused as well.
        Assert.Throws<ArgumentException>(() => vault.VerifyJob(job, "manual-failed", ""));
    }
}
