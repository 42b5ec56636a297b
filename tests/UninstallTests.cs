using Xunit;

/// <summary>
/// Installs silently, then runs the installed uninstall.exe with /S and checks that it removes only
/// the setup's own files, shortcuts and uninstall entry, while leaving user data, a shortcut to
/// another copy and the entry of another install folder.
/// </summary>
public class UninstallTests
{
    [Fact]
    public void SilentUninstallRemovesOnlyWhatTheSetupPutThere()
    {
        using var s = new Sandbox();
        string dir = Path.Combine(s.Root, "My Games", "PO");
        Assert.Equal(0, s.Setup("/S", Sandbox.D(dir)));
        string save = Path.Combine(dir, "data", "save.dat");
        // save.dat was not put there by the setup, so it must be the one file left.
        File.WriteAllText(save, "mine");
        string otherLink = Path.Combine(s.Cwd, "Pirate Odyssey.lnk"); // the Programs shortcut, now another copy's
        // Pointing this shortcut at another folder's exe checks that the uninstaller deletes only
        // shortcuts whose target is its own game.
        File.WriteAllText(otherLink, "Target=" + Path.Combine(s.Root, "Other", "PirateOdyssey.exe") + "\n");

        Assert.Equal(0, s.Run(Path.Combine(dir, "uninstall.exe"), "/S"));

        Assert.Equal(new[] { save }, Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        Assert.False(File.Exists(Path.Combine(s.Desktop, "Pirate Odyssey.lnk")));
        Assert.True(File.Exists(otherLink));
        Assert.Null(s.Entry());
        Assert.Contains("uninstalled from " + dir, s.Log);
        // the uninstaller moved itself to TMPDIR, where cmd.exe deletes it after about 2 s
        for (int i = 0; i < 50 && Directory.GetFiles(s.Tmp, "PirateOdysseyUninstall_*").Length > 0; i++) Thread.Sleep(200);
        Assert.Empty(Directory.GetFiles(s.Tmp, "PirateOdysseyUninstall_*"));
    }

    [Fact]
    public void TheEntryOfAnotherFolderStays()
    {
        using var s = new Sandbox();
        string first = Path.Combine(s.Root, "PO1"), second = Path.Combine(s.Root, "PO2");
        Assert.Equal(0, s.Setup("/S", Sandbox.D(first)));
        Assert.Equal(0, s.Setup("/S", Sandbox.D(second)));

        Assert.Equal(0, s.Run(Path.Combine(first, "uninstall.exe"), "/S"));

        Assert.False(Directory.Exists(first));
        // The second install took over the entry and the Desktop shortcut, so both must still name
        // the second folder once the first is uninstalled.
        Assert.Equal(second, s.Entry()!["InstallLocation"]);
        Assert.Equal(Path.Combine(second, "PirateOdyssey.exe"), Sandbox.LinkTarget(Path.Combine(s.Desktop, "Pirate Odyssey.lnk")));
    }
}
