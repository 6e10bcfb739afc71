/*
 * The wallpaper, the remembered account, saved passwords and the signature guard, through
 * Services and the state that Vault hands the page.
 */
using System.IO;
using Xunit;

/// <summary>
/// The first three tests call Workbench.Open before using Services, and each reads back through
/// Services or vault.State() what the one before it wrote.
/// </summary>
public class ServicesTests
{
    [Fact]
    public void WallpaperIsImportedShownAndRemoved()
    {
        Vault vault = Workbench.Open();
        // The MIME type comes from the file's extension, and the bytes must decode as an image
        // before anything is written, so this PNG yields the "data:image/png;base64," prefix
        // checked next.
        Services.ImportWallpaper(Workbench.Png(Workbench.Folder()));
        Assert.StartsWith("data:image/png;base64,", Services.WallpaperData());
        Assert.NotEqual("", vault.State()["wallpaperStamp"]);
        // RemoveWallpaper deletes wallpaper.json and its .bak, so WallpaperData falls back to ""
        // and the stamp, the file's write ticks, becomes "" as well.
        Services.RemoveWallpaper();
        Assert.Equal("", Services.WallpaperData());
        Assert.Equal("", vault.State()["wallpaperStamp"]);
    }

    [Fact]
    public void AccountIsRememberedAndForgottenWithItsPassword()
    {
        Vault vault = Workbench.Open();
        Services.Remember("alice_01");
        Services.SavePassword("alice_01", Program.Utf8.GetBytes("hunter2"));
        Assert.Equal("alice_01", vault.State()["account"]);
        Assert.Equal(true, vault.State()["passwordSaved"]);
        // Forget reads the remembered name first and drops that account's saved password before
        // deleting account.json, which is why LoadPassword then gives "".
        Services.Forget();
        Assert.Equal("", vault.State()["account"]);
        Assert.Equal("", Services.LoadPassword("alice_01"));
    }

    [Fact]
    public void PasswordIsProtectedLoadedAndForgotten()
    {
        Workbench.Open();
        Services.SavePassword("Bob.Smith", Program.Utf8.GetBytes("s3cret!"));
        // Only the Base64 of the current-user DPAPI blob is stored, so the plain text never
        // appears in the file.
        Assert.DoesNotContain("s3cret!", File.ReadAllText(Path.Combine(Program.Data, "passwords.json")));
        // Keys are lower-cased on both save and lookup, so "bob.smith" finds what was saved under
        // "Bob.Smith".
        Assert.Equal("s3cret!", Services.LoadPassword("bob.smith"));
        Assert.True(Services.HasPassword("Bob.Smith"));
        Services.ForgetPassword("Bob.Smith");
        Assert.False(Services.HasPassword("Bob.Smith"));
        Assert.Equal("", Services.LoadPassword("Bob.Smith"));
    }

    [Fact]
    public void UnsignedEngineIsRefused()
    {
        string engine = Path.Combine(Workbench.Folder(), "steamcmd.exe");
        File.WriteAllBytes(engine, new byte[] { 0x4d, 0x5a, 0, 0 });
        // Either a nonzero WinVerifyTrust result or any exception gives false, so an unsigned file
        // is refused on every platform.
        Assert.False(Services.SignedByValve(engine));
    }
}
