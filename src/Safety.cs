/*
 * Keeps sorting away from system locations and whole drives, and finds the user's Downloads
 * folder. Guard builds its blocked roots once from special folders. Its checks serve the source
 * folder (SourceError, Normalize) and, through TargetResolver, rule targets (IsExcluded, IsRoot).
 * Known asks the shell for the Downloads location and falls back to a folder under the user
 * profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MelnoZo
{
    // Sperrlisten und Plausibilität: woraus darf nichts sortiert werden, was ist kein Arbeitsordner.
    public static class Guard
    {
        /// <summary>
        /// Built once, on first use of Guard; folders the system cannot report are left out.
        /// </summary>
        private static readonly List<string> Roots = BuildRoots();

        private static List<string> BuildRoots()
        {
            var list = new List<string>();
            Environment.SpecialFolder[] sf = new Environment.SpecialFolder[]
            {
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
            };
            foreach (var s in sf)
            {
                try
                {
                    string p = Environment.GetFolderPath(s);
                    // Stored without a trailing backslash so IsExcluded can append exactly one for
                    // its prefix test.
                    if (!string.IsNullOrEmpty(p)) list.Add(p.TrimEnd('\\'));
                }
                catch { }
            }
            return list;
        }

        // Liegt der Ordner unter Windows/Programme/ProgramData (oder ist es ein OS-Ordner)?
        public static bool IsExcluded(string path)
        {
            string p = (path ?? "").TrimEnd('\\');
            foreach (string root in Roots)
            {
                // Matches the root itself or anything below it. Appending "\" keeps "C:\Windows2"
                // from matching "C:\Windows".
                if (p.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // The recycle bin and System Volume Information are blocked wherever they appear in
            // the path.
            if (p.IndexOf("\\$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("\\System Volume Information", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        // Volume-Wurzel wie C:\
        public static bool IsRoot(string path)
        {
            // After trailing backslashes are removed, "C:\" becomes "C:" and counts as a root, as
            // does an empty string; "C:\x" does not.
            string p = (path ?? "").TrimEnd('\\');
            return p.Length <= 2 && (p.Length == 0 || p[p.Length - 1] == ':');
        }

        // null = OK, sonst Meldung auf Deutsch.
        public static string SourceError(string dir)
        {
            // Checks run in order: empty, unparsable, "\\?\" prefix, drive root, system folder,
            // missing folder. The first failure's German message is returned. Surrounding quotes
            // from a pasted path are removed first.
            if (string.IsNullOrWhiteSpace(dir))
                return "Es wurde kein Ordner gewählt.";
            string full;
            try { full = Path.GetFullPath(dir.Trim().Trim('"')); }
            catch (Exception) { return "Der Ordnerpfad ist ungültig."; }
            if (full.StartsWith("\\\\?\\"))
                return "Bitte einen normalen Ordnerpfad ohne \\\\?\\ angeben.";
            if (IsRoot(full))
                return "Ein ganzes Laufwerk wird nicht sortiert. Bitte einen Ordner (zum Beispiel Downloads) wählen.";
            if (IsExcluded(full))
                return "Dieser Ordner gehört zum System (Windows, Programme, ProgramData) und wird bewusst nicht bearbeitet.";
            if (!Directory.Exists(full))
                return "Der Ordner existiert nicht: " + full;
            return null;
        }

        public static string Normalize(string dir)
        {
            string full = Path.GetFullPath(dir.Trim().Trim('"'));
            // "C:\" keeps its backslash because "C:" alone would mean the current folder on that
            // drive. Longer paths lose trailing backslashes so the comparison in TargetResolver
            // lines up.
            if (full.Length <= 3) return full;   // C:\ bleibt C:\
            return full.TrimEnd('\\');
        }
    }

    // Bekannte Ordner (Downloads) auch wenn OneDrive sie umgezogen hat.
    public static class Known
    {
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        // Downloads-Ordner: erst Shell-API (folgt Umzügen), sonst USERPROFILE\Downloads
        public static string Downloads()
        {
            try
            {
                Guid id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                IntPtr p;
                // The string comes back in memory the shell allocates and is freed right after
                // being copied. Any failure falls back to Downloads under the user profile.
                if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out p) == 0 && p != IntPtr.Zero)
                {
                    string path = Marshal.PtrToStringUni(p);
                    Marshal.FreeCoTaskMem(p);
                    if (!string.IsNullOrEmpty(path)) return path;
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
