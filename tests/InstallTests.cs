/*
 * Runs the built setup under mono in a fresh Sandbox and checks the files, shortcuts, uninstall
 * entry in mono's registry and log it leaves, for silent installs, upgrades and refusals. Each
 * test gets its own temporary root, which Dispose deletes. Exit code 0 counts as success and 1 as
 * refusal. Shortcuts are read as the stub ShellLink's Target= lines.
 */
using System.Diagnostics;
using Xunit;

public class InstallTests
{
    [Fact]
    public void SilentInstallToAFolderWithASpace()
    {
        using var s = new Sandbox();
        // The space in "My Games" checks that the setup keeps the /D= value whole as one folder.
        string dir = Path.Combine(s.Root, "My Games", "PO");

        Assert.Equal(0, s.Setup("/S", Sandbox.D(dir)));

        Assert.True(File.Exists(Path.Combine(dir, "PirateOdyssey.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "data", "placeholder.dat")));
        Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
        Assert.Equal(Path.Combine(dir, "PirateOdyssey.exe"), Sandbox.LinkTarget(Path.Combine(s.Desktop, "Pirate Odyssey.lnk")));
        // The second shortcut, the Programs one, is expected in the sandbox working folder.
        Assert.Equal(Path.Combine(dir, "PirateOdyssey.exe"), Sandbox.LinkTarget(Path.Combine(s.Cwd, "Pirate Odyssey.lnk")));
        var entry = s.Entry()!;
        Assert.Equal("Pirate Odyssey", entry["DisplayName"]);
        Assert.Equal("1.0.0", entry["DisplayVersion"]);
        Assert.Equal(dir, entry["InstallLocation"]);
        Assert.Equal("\"" + Path.Combine(dir, "uninstall.exe") + "\" /S", entry["QuietUninstallString"]);
        // Integer division gives whole KiB of the game exe alone, so a 5000-byte exe gives "4".
        Assert.Equal((new FileInfo(Path.Combine(dir, "PirateOdyssey.exe")).Length / 1024).ToString(), entry["EstimatedSize"]);
        Assert.Contains("installed 1.0.0 to " + dir, s.Log);
    }

    [Fact]
    public void WithoutDTheSetupUpgradesTheRegisteredFolder()
    {
        using var s = new Sandbox();
        string dir = Path.Combine(s.Root, "PO");
        Assert.Equal(0, s.Setup("/S", Sandbox.D(dir)));
        // Removing the exe makes it visible whether the second run really reinstalls into that
        // folder.
        File.Delete(Path.Combine(dir, "PirateOdyssey.exe"));

        // Without /D= the folder can only come from the InstallLocation that the first run
        // registered.
        Assert.Equal(0, s.Setup("/S"));

        Assert.True(File.Exists(Path.Combine(dir, "PirateOdyssey.exe")));
        // Splitting on the line gives one piece more than its occurrences, so 2 means the log was
        // appended to and both runs installed to the same folder.
        Assert.Equal(2, s.Log.Split("installed 1.0.0 to " + dir + Environment.NewLine).Length - 1);
    }

    [Fact]
    public void AFolderWithOurUninstallerIsAnUpgradeThoughNotEmpty()
    {
        using var s = new Sandbox();
        string dir = Path.Combine(s.Root, "PO");
        Directory.CreateDirectory(dir);
        // The setup's own exe under the name uninstall.exe marks the folder as a game folder,
        // while save.dat makes it non-empty.
        File.Copy(Sandbox.SetupExe, Path.Combine(dir, "uninstall.exe"));
        File.WriteAllText(Path.Combine(dir, "save.dat"), "mine");

        Assert.Equal(0, s.Setup("/S", Sandbox.D(dir)));
        Assert.True(File.Exists(Path.Combine(dir, "PirateOdyssey.exe")));
    }

    /// <summary>
    /// The first case puts /D= before /S, and the second gives a relative path; why names the
    /// failing case in the message.
    /// </summary>
    [Theory]
    [InlineData("not last", "/D=\\\\srv\\PO", "/S")]
    [InlineData("not a full path", "/S", "/D=Games\\PO")]
    public void ABadDIsRefused(string why, params string[] args)
    {
        using var s = new Sandbox();
        Assert.True(1 == s.Setup(args), why);
        Assert.Contains("Please give a full folder path as the last option", s.Log);
        // A refused run must register nothing.
        Assert.Null(s.Entry());
    }

    [Fact]
    public void ANonEmptyFolderThatIsNoGameFolderIsRefused()
    {
        using var s = new Sandbox();
        string dir = Path.Combine(s.Root, "Documents");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "letter.txt"), "mine");

        Assert.Equal(1, s.Setup("/S", Sandbox.D(dir)));
        Assert.Contains("is not empty and is not a Pirate Odyssey folder", s.Log);
        // The refused folder must hold exactly the user's file, with nothing added.
        Assert.Equal(new[] { Path.Combine(dir, "letter.txt") }, Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void ARunningGameBlocksASilentInstall()
    {
        using var s = new Sandbox();
        string dir = Path.Combine(s.Root, "PO");
        Assert.Equal(0, s.Setup("/S", Sandbox.D(dir)));
        string game = Path.Combine(dir, "PirateOdyssey.exe");
        File.Delete(game);
        // /bin/sleep under the game's name gives a process whose image is the game path, and its
        // argument 60 keeps it alive for 60 s.
        File.Copy("/bin/sleep", game);
        using var running = Process.Start(game, "60");
        try
        {
            Assert.Equal(1, s.Setup("/S", Sandbox.D(dir)));
            Assert.Contains("Pirate Odyssey is running.", s.Log);
        }
        finally { running.Kill(); }
    }
}
