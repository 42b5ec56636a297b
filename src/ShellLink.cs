using System.Runtime.InteropServices;

internal static partial class Setup
{
    // the shell's shortcut COM class; used through IShellLinkW and IPersistFile
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }
}
