/*
 * Stand-in for the shell's ShellLink COM class, which Mono lacks. The build compiles this file
 * instead of src/ShellLink.cs when it does not run on Windows. Save writes the target, working
 * folder, icon and description into the .lnk file as Name=value lines; Load reads them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

internal static partial class Setup
{
    class ShellLink : IShellLinkW, IPersistFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public void SetPath(string file) { values["Target"] = file; }
        public void SetWorkingDirectory(string dir) { values["WorkingDirectory"] = dir; }
        public void SetIconLocation(string path, int icon) { values["IconLocation"] = path + "," + icon; }
        public void SetDescription(string name) { values["Description"] = name; }
        /// <summary>
        /// Ignores cch, findData and flags, so it can hand back more than cch characters; the
        /// shell's ShellLink cuts the path to the buffer size and can fill the find data.
        /// </summary>
        public void GetPath(StringBuilder file, int cch, IntPtr findData, int flags)
        {
            string target;
            file.Clear().Append(values.TryGetValue("Target", out target) ? target : "");
        }

        public void Save(string fileName, bool remember)
        {
            var text = new StringBuilder();
            foreach (var v in values) text.Append(v.Key).Append('=').Append(v.Value).Append('\n');
            File.WriteAllText(fileName, text.ToString());
        }
        public void Load(string fileName, int mode)
        {
            values.Clear();
            foreach (string line in File.ReadAllLines(fileName))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        // not called by the setup
        public void GetIDList(out IntPtr pidl) { pidl = IntPtr.Zero; }
        public void SetIDList(IntPtr pidl) { }
        /// <summary>
        /// Leaves the buffer as it is, whereas the shell's ShellLink writes the stored description
        /// into it.
        /// </summary>
        public void GetDescription(StringBuilder name, int cch) { }
        public void GetWorkingDirectory(StringBuilder dir, int cch) { }
        public void GetArguments(StringBuilder args, int cch) { }
        public void SetArguments(string args) { }
        public void GetHotkey(out short hotkey) { hotkey = 0; }
        public void SetHotkey(short hotkey) { }
        public void GetShowCmd(out int showCmd) { showCmd = 0; }
        public void SetShowCmd(int showCmd) { }
        public void GetIconLocation(StringBuilder path, int cch, out int icon) { icon = 0; }
        public void SetRelativePath(string rel, int reserved) { }
        public void Resolve(IntPtr hwnd, int flags) { }
        public void GetClassID(out Guid classID) { classID = Guid.Empty; }
        public int IsDirty() { return 0; }
        public void SaveCompleted(string fileName) { }
        public void GetCurFile(out string fileName) { fileName = null; }
    }
}
