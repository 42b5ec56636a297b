using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;

// A user's own HOME (with a Desktop), TMPDIR and working folder, in which the built setup runs under mono.
sealed class Sandbox : IDisposable
{
    static string Meta(string key) => Path.GetFullPath(typeof(Sandbox).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!);
    public static readonly string SetupExe = Meta("SetupExe"), Stubs = Meta("Stubs");

    public readonly string Root = Directory.CreateTempSubdirectory("po-test").FullName;
    public string Home => Path.Combine(Root, "home");
    public string Desktop => Path.Combine(Home, "Desktop");
    public string Tmp => Path.Combine(Root, "tmp");
    public string Cwd => Path.Combine(Root, "cwd");

    public Sandbox()
    {
        Directory.CreateDirectory(Desktop);
        Directory.CreateDirectory(Tmp);
        Directory.CreateDirectory(Cwd);
    }

    // the folder as the UNC-form /D= option that MONO_IOMAP=all maps back to it
    public static string D(string folder) => "/D=\\" + folder.Replace('/', '\\');

    public int Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Cwd };
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["TMPDIR"] = Tmp;
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }

    public int Setup(params string[] args) => Run(SetupExe, args);

    public string Log => File.ReadAllText(Path.Combine(Tmp, "PirateOdysseySetup.log"));

    public static string LinkTarget(string lnk) =>
        File.ReadAllLines(lnk).Single(l => l.StartsWith("Target=")).Substring("Target=".Length);

    // the uninstall entry's values as mono's registry keeps them, or null when there is none
    public Dictionary<string, string>? Entry()
    {
        string xml = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/pirateodyssey/values.xml");
        return File.Exists(xml)
            ? XDocument.Load(xml).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value)
            : null;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
