/*
 * Installs or removes the game for the current user, chosen by the running exe's file name.
 * Install checks the target folder and free space, copies this exe in as uninstall.exe, unpacks
 * the embedded app.zip, then adds shortcuts and an uninstall registry entry. Uninstall walks the
 * same embedded zip to delete only the files and folders it lists, removes shortcuts that point
 * into the folder, drops the registry entry if it names this folder, then has cmd.exe delete the
 * uninstaller. The static silent flag is set first in Main, and every later prompt reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

// Installer + uninstaller in one: the game zip is inside this exe.
// Upgrade over an old copy is automatic (just run this).
// Use /D=C:\my folder to choose where to install.

internal static partial class Setup
{
    /// <summary>
    /// Set once in Main from /S; when true, Ask always answers yes, WaitAppClosed fails instead of
    /// prompting, and no message boxes are shown.
    /// </summary>
    static bool silent;

    [STAThread]
    static int Main(string[] args)
    {
        // Install copies this exe into the game folder as uninstall.exe, so the same binary
        // switches to uninstall mode when it runs under that name.
        bool isUninstall = Path.GetFileName(Application.ExecutablePath)
            .Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase);
        silent = Array.Exists(args, a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        try
        {
            // Defaults to the folder of the previous install, so running the setup again upgrades
            // in place; a first install goes under the user's local Programs folder.
            string where = StoredLocation();
            if (String.IsNullOrEmpty(where))
                where = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\PirateOdyssey");
            foreach (string a in args)
                if (a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))
                {
                    // take the whole rest of the line so the path may contain spaces
                    string cmdLine = Environment.CommandLine;
                    // Takes everything after the last /D= in the raw command line, so "/D=C:\My
                    // Games\PO" survives being split into several args; this is why /D= must be
                    // the last option.
                    string D = cmdLine.Substring(cmdLine.LastIndexOf("/D=", StringComparison.OrdinalIgnoreCase) + 3).Trim().Trim('"');
                    // Accepts only drive-rooted paths like C:\x (at least 3 characters) or UNC
                    // paths starting with \\; relative paths are rejected before GetFullPath could
                    // resolve them against the current directory.
                    bool fullPath = (D.Length >= 3 && D[1] == ':' && D[2] == '\\') || D.StartsWith("\\\\");
                    if (!fullPath || D.IndexOfAny(new char[] { '/', '"' }) >= 0)
                        throw new Exception("Please give a full folder path as the last option, for example /D=C:\\Games\\PirateOdyssey (got \"" + D + "\").");
                    try { where = Path.GetFullPath(D); }
                    catch (PathTooLongException) { throw new Exception("The folder path is too long: \"" + D + "\"."); }
                    catch (Exception) { throw new Exception("This is not a valid folder path: \"" + D + "\"."); }
                    break;
                }
            // Exit codes are 0 on success, 2 when the user declines at a prompt, and 1 from the
            // catch below on any error.
            return isUninstall ? Uninstall(Path.GetDirectoryName(Application.ExecutablePath)) : Install(where);
        }
        catch (Exception ex)
        {
            Log("error: " + ex);
            if (!silent) MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    const string Title = "Pirate Odyssey Setup";
    const string AppName = "Pirate Odyssey";
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PirateOdyssey";
    const string Exe = "PirateOdyssey.exe";

    // OS file locks (game still starting, shortcut busy...): retry a few times
    static void Retry(Action a)
    {
        // Makes 10 attempts in total, 300 ms apart; the tenth failure is rethrown, so the most
        // time spent waiting is about 2.7 s.
        for (int i = 0; ; i++)
        {
            try { a(); return; }
            catch (Exception) { if (i >= 9) throw; System.Threading.Thread.Sleep(300); }
        }
    }

    static int Install(string dir)
    {
        string ver = Resource("version", r => new StreamReader(r).ReadToEnd().Trim());
        // GetDirectoryName returns null only for a root such as C:\, which this rejects.
        if (Path.GetDirectoryName(Path.GetFullPath(dir)) == null)
            throw new Exception("Please install into a folder, not a whole drive (" + dir + ").");
        if (dir.Contains("%")) // %..% would expand when envs are re-evaluated
            throw new Exception("The folder name must not contain % (Windows shortcuts would change it): " + dir);
        // ok to put files into a folder that already holds a game from this installer,
        // or that is where the current (older) install lives
        string un = Path.Combine(dir, "uninstall.exe");
        // Treats the folder as an upgrade if it holds the game exe, is the registered install
        // location, or holds an uninstall.exe whose ProductName matches AppName.
        bool upgrade = File.Exists(Path.Combine(dir, Exe))
            || SameDir(dir, StoredLocation())
            || (File.Exists(un) && FileVersionInfo.GetVersionInfo(un).ProductName == AppName);
        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0 && !upgrade)
            throw new Exception("The folder " + dir + " is not empty and is not a Pirate Odyssey folder. Run the setup with /D=<an empty folder>.");
        // The trailing separator keeps prefix checks exact: C:\GameX\ does not start with
        // C:\Game\.
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The first pass over the zip only sums uncompressed sizes and checks that every entry's
        // full path can be built, so a too-long path fails before the user is asked anything.
        long needed = Resource("app.zip", delegate(Stream r)
        {
            long total = 0;
            using (var zip = new ZipArchive(r, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    try { Path.GetFullPath(Path.Combine(root, e.FullName)); }
                    catch (PathTooLongException) { throw new Exception("The folder path is too long for the game files: " + dir); }
                    total += e.Length; // uncompressed size
                }
            return total;
        });
        if (!root.StartsWith("\\\\") && !Directory.Exists(Path.GetPathRoot(root)))
            throw new Exception("The drive " + Path.GetPathRoot(root) + " does not exist.");
        // Requires 20 MB of headroom: an archive of 500 MB needs 520 MB free. UNC shares skip this
        // check.
        if (!root.StartsWith("\\\\") && new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < needed + 20L * 1048576)
            throw new Exception("Not enough free disk space on " + Path.GetPathRoot(root) + " (" + (needed / 1048576 + 20) + " MB needed).");
        if (!Ask("Install Pirate Odyssey " + ver + " to\n" + dir + " ?")) return 2;
        WaitAppClosed(dir);

        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, Exe);
        // Skips the copy when the running exe already is that file, since copying a file onto
        // itself fails.
        if (!Application.ExecutablePath.Equals(un, StringComparison.OrdinalIgnoreCase))
            Retry(() => File.Copy(Application.ExecutablePath, un, true));
        long bytes = 0;
        // The zip is opened again because Resource disposes each stream after use.
        Resource("app.zip", delegate(Stream r)
        {
            using (var zip = new ZipArchive(r, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string dst = Path.GetFullPath(Path.Combine(root, e.FullName));
                    // Rejects entries that resolve outside the folder, such as ../x.
                    if (!dst.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("bad path in package: " + e.FullName);
                    if (IsDirEntry(e)) { Directory.CreateDirectory(dst); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    Retry(() => e.ExtractToFile(dst, true));
                    bytes += e.Length;
                }
            return 0;
        });
        if (!File.Exists(exe))
            throw new Exception("PirateOdyssey.exe missing after unpacking (an antivirus may have removed it); run the setup again");

        Retry(() => Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"), exe, dir));
        Retry(() => Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk"), exe, dir));
        using (var k = Registry.CurrentUser.CreateSubKey(RegKey))
        {
            k.SetValue("DisplayName", AppName);
            k.SetValue("DisplayVersion", ver);
            k.SetValue("Publisher", AppName);
            k.SetValue("InstallLocation", dir);
            k.SetValue("DisplayIcon", exe);
            k.SetValue("UninstallString", "\"" + un + "\"");
            k.SetValue("QuietUninstallString", "\"" + un + "\" /S");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in KB, so 524288000 bytes unpacked are stored as 512000.
            k.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
        }
        Log("installed " + ver + " to " + dir);
        if (!silent && Ask("Pirate Odyssey " + ver + " is installed.\nStart it now?"))
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir });
        return 0;
    }

    static int Uninstall(string dir)
    {
        if (!Ask("Remove Pirate Odyssey from\n" + dir + " ?")) return 2;
        WaitAppClosed(dir);
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // remove only what this installer put there
        var dirSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only paths listed in the embedded zip are deleted, so saves or other files the user
        // added to the folder stay in place.
        Resource("app.zip", delegate(Stream r)
        {
            using (var zip = new ZipArchive(r, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string d = Path.GetFullPath(Path.Combine(root, e.FullName)).TrimEnd(Path.DirectorySeparatorChar);
                    // Entries that resolve outside the folder are skipped, the same way Install
                    // refuses them.
                    if (!d.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!IsDirEntry(e))
                    {
                        Retry(delegate { if (File.Exists(d)) File.Delete(d); });
                        d = Path.GetDirectoryName(d);
                    }
                    // Collects every parent folder down to, but not including, the root: with root
                    // C:\G\ and entry data/a.txt, a.txt is deleted and C:\G\data is added; C:\G is
                    // 4 characters, shorter than root's 5, so the loop stops there.
                    for (; d != null && d.Length >= root.Length; d = Path.GetDirectoryName(d)) dirSet.Add(d);
                }
            return 0;
        });
        var dirs = new List<string>(dirSet);
        // Longest paths come first so child folders are emptied and deleted before their parents.
        dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
        for (int pass = 0; pass < 10; pass++) // several passes: dirs may be busy another try later
        {
            bool left = false;
            foreach (string d in dirs)
                if (Directory.Exists(d))
                {
                    // A folder that still has content, such as user files or a locked file, is
                    // left in place and marks this pass as incomplete.
                    if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
                    else left = true;
                }
            if (!left) break;
            System.Threading.Thread.Sleep(300);
        }
        foreach (string lnk in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk") })
        {
            // read the link target, retrying while the link is busy
            string target = "";
            // The loop condition both reads the target and tests it, rereading up to 10 times
            // while the link exists but cannot be read.
            for (int tries = 0; tries < 10 && File.Exists(lnk) && (target = ShortcutTarget(lnk)) == ""; tries++)
                System.Threading.Thread.Sleep(300);
            if (target == "" && File.Exists(lnk))
                File.Open(lnk, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.ReadWrite).Dispose();
            // Links that cannot be read, or that point outside this folder, are left alone, so
            // shortcuts of another copy of the game survive.
            if (target == "" || !SameDir(Path.GetDirectoryName(target), root)) continue;
            Retry(() => { if (File.Exists(lnk)) File.Delete(lnk); });
        }
        using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
        {
            string loc = k == null ? null : k.GetValue("InstallLocation") as string;
            if (loc != null)
            {
                string registered = Path.GetFullPath(loc).TrimEnd(Path.DirectorySeparatorChar);
                // The entry is removed only when it names this folder, so uninstalling a second
                // copy keeps the registered copy's entry.
                if (registered.Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    // The read handle is closed before the key tree is deleted; false stops a
                    // missing key from throwing.
                    k.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
                }
            }
        }
        Log("uninstalled from " + dir);
        if (!silent) MessageBox.Show("Pirate Odyssey was removed.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        var self = Application.ExecutablePath;
        string uninst = self;
        // move ourselves out of the install folder so that the folder can be removed
        const string tmpPrefix = "PirateOdysseyUninstall_";
        string tmpName = tmpPrefix + Guid.NewGuid().ToString("N") + ".exe";
        // Tries to move the running exe to the temp folder, then to the install folder's parent,
        // so the install folder no longer holds it.
        foreach (string tmpDir in new[] { Path.GetTempPath(), Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)) })
        {
            if (string.IsNullOrEmpty(tmpDir)) continue;
            var tmp = Path.Combine(tmpDir, tmpName);
            try
            {
                File.Move(self, tmp);
                // If the original file is still there after the move, the moved copy is deleted
                // and the next location is tried.
                if (!File.Exists(self))
                {
                    uninst = tmp;
                    break;
                }
                Retry(delegate { File.Delete(tmp); });
            }
            catch (Exception) { }
        }
        if (uninst != self)
        {
            try
            {
                // Moving the current directory off the install folder is needed before that folder
                // can be deleted.
                Environment.CurrentDirectory = Path.GetTempPath();
                if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0)
                    Directory.Delete(root);
            }
            catch (Exception) { }
        }
        // Variables avoid breaking the command when paths contain cmd metacharacters;
        // ping gives a short delay before the uninstaller is deleted.
        var psi = new ProcessStartInfo("cmd.exe",
            "/d /v:off /c ping -n 3 127.0.0.1 >nul & del /f /q \"%PO_UNINSTALLER%\"" + (uninst == self ? " & rmdir \"%PO_DIR%\"" : ""))
            { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
        // cmd.exe reads these variables as %PO_UNINSTALLER% and %PO_DIR%; rmdir runs only when the
        // exe could not be moved out and thus still sits in the folder.
        psi.EnvironmentVariables["PO_UNINSTALLER"] = uninst;
        psi.EnvironmentVariables["PO_DIR"] = root.TrimEnd(Path.DirectorySeparatorChar);
        Process.Start(psi);
        return 0;
    }

    // wait until no copy of the game in dir is running (it would lock the files)
    static void WaitAppClosed(string dir)
    {
        // Compares full exe paths so a copy of the game running from another folder does not block
        // this one.
        string exe = Path.GetFullPath(Path.Combine(dir, Exe));
        for (;;)
        {
            bool running = false;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
                try { if (p.MainModule.FileName.Equals(exe, StringComparison.OrdinalIgnoreCase)) running = true; }
                catch (Exception) { /* cannot inspect that process */ }
            if (!running) return;
            // Loops until no match is found; Cancel, or any run in silent mode, ends with an
            // exception that Main reports.
            if (silent || MessageBox.Show("Please close Pirate Odyssey first, then press Retry.",
                    Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                throw new Exception("Pirate Odyssey is running. Close it and try again.");
        }
    }

    // creates the shortcut with the built-in shortcut API
    static void Shortcut(string lnk, string target, string dir)
    {
        // Builds the link in memory and writes it through IPersistFile.Save; the icon is index 0
        // of the game exe.
        IShellLinkW s = (IShellLinkW)new ShellLink();
        s.SetPath(target);
        s.SetWorkingDirectory(dir);
        s.SetIconLocation(target, 0);
        s.SetDescription(AppName);
        try { ((System.Runtime.InteropServices.ComTypes.IPersistFile)s).Save(lnk, true); }
        catch (Exception e) { throw new Exception("Could not create the shortcut " + lnk + ": " + e.Message, e); }
    }

    // target path of a shortcut, or "" if it cannot be read
    static string ShortcutTarget(string lnk)
    {
        try
        {
            // A 32768-character buffer fits the longest Windows path, and any failure makes the
            // method return "", which callers treat as unreadable.
            IShellLinkW s = (IShellLinkW)new ShellLink();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)s).Load(lnk, 0);
            var sb = new StringBuilder(32768);
            s.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
            return sb.ToString();
        }
        catch (Exception) { return ""; }
    }

    // the shell's shortcut COM interface
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        /// <summary>
        /// Methods of a COM interface bind by their slot order, so this list must keep the shell's
        /// order even for methods the code never calls.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, int flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string rel, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    // an embedded resource stream
    static T Resource<T>(string name, Func<Stream, T> use)
    {
        // The stream is disposed when use returns, so use must finish all its reading inside the
        // call.
        using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (r == null) throw new Exception("package is damaged (" + name + " missing)");
            return use(r);
        }
    }
    static bool IsDirEntry(ZipArchiveEntry e)
    {
        // Zip entries that end in a slash are folder entries and carry no data.
        return e.FullName.EndsWith("/") || e.FullName.EndsWith("\\");
    }

    // folder we installed to last time, or null
    static string StoredLocation()
    {
        // Returns null when no install is registered or the value is not a string.
        using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
            return k == null ? null : k.GetValue("InstallLocation") as string;
    }
    static bool SameDir(string a, string b)
    {
        // Null or empty is never the same as anything; case and a trailing separator are ignored,
        // so C:\G\ equals c:\g.
        return !String.IsNullOrEmpty(a) && !String.IsNullOrEmpty(b)
            && Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
    static bool Ask(string q)
    {
        // In silent mode every question counts as yes.
        return silent || MessageBox.Show(q, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
    static void Log(string s)
    {
        // Appends to a log in the temp folder with a sortable timestamp; a write failure never
        // stops setup.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "PirateOdysseySetup.log"), DateTime.Now.ToString("s") + " " + s + Environment.NewLine); }
        catch (Exception) { /* log is best effort */ }
    }
}
