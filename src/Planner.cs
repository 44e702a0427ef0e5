/*
 * Builds a plan for the top level of one folder: each file is tested against the active rules and
 * becomes a PlanItem with a chosen target or a reason for skipping it. Plan checks the source
 * through Guard, filters and validates the rules, then lists and sorts the files. It calls PlanOne
 * for each file with a shared set of reserved targets, so no two files in one run get the same
 * name. PlanResult gathers the items and counters, and Summary condenses them into one line.
 * Executor later carries out the ready items and reuses IsLocked, UniqueTarget and Unfinished to
 * check them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelnoZo
{
    /// <summary>
    /// One file's planned outcome. Ready items carry a Target. Skipped items carry a Reason and, in
    /// every skip path of PlanOne, no Target.
    /// </summary>
    public class PlanItem
    {
        public string Source;       // aktueller Pfad
        public string Name;         // Dateiname
        public string RuleName;     // passende Regel (oder "")
        public string Target;       // bereits gewählter freier Zielpfad (oder "(Papierkorb)")
        public string Reason;       // bei nicht ausführbar: Grund
        public RuleAction Action;
        public bool Ready;          // ausführbar
        public bool Renamed;        // Zielname war schon belegt → "Name (2)" o.ä.
        public long Length;
        public DateTime Modified;

        public string StatusText
        {
            get
            {
                // A skip wins over a rename, so a reason is shown whenever the item is not ready.
                if (!Ready) return "übersprungen: " + Reason;
                if (Renamed) return "Bereits vorhanden → " + Path.GetFileName(Target);
                return "bereit";
            }
        }
    }

    public class PlanOptions
    {
        public bool ForceAllRules;     // true: Regeln probeweise nutzen, Haken ignorieren (Beispielauswertung)
        public int MinAgeSeconds = 5;  // Datei muss so lange unverändert sein
    }

    public class PlanResult
    {
        public List<PlanItem> Items = new List<PlanItem>();
        public List<string> Warnings = new List<string>();
        public int Considered;     // geprüfte Dateien
        public int NoRule;         // keine Regel passt
        public int Ignored;        // System-/versteckte Dateien, im Plan nicht gelistet
        /// <summary>
        /// Counted on every access, not stored.
        /// </summary>
        public int ReadyCount { get { return Items.Count(i => i.Ready); } }
    }

    // Eine Zeile Zusammenfassung für Statuskarte und --probelauf.
    public static class Summary
    {
        public static string Text(PlanResult r)
        {
            // Skipped means listed in the plan but not Ready; NoRule and Ignored files never
            // appear in Items.
            int skipped = r.Items.Count(i => !i.Ready);
            return r.Considered + " Datei(en) geprüft: " + r.ReadyCount + " bereit, " + skipped + " übersprungen, "
                + r.NoRule + " ohne passende Regel, " + r.Ignored + " ignoriert.";
        }
    }

    // Angebrochene Downloads: typische Browser-Endungen (.crdownload …).
    public static class Unfinished
    {
        /// <summary>
        /// Extensions without the dot, compared case-insensitively to match what Matcher.ExtOf
        /// returns; "setup.exe.CRDOWNLOAD" gives "CRDOWNLOAD" and counts as unfinished.
        /// </summary>
        private static readonly HashSet<string> Ext = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "crdownload", "part", "tmp", "download", "partial", "opdownload", "temp", "!ut", "bc!", "aria2" };

        /// <summary>
        /// A name without an extension yields "", which is not in the set.
        /// </summary>
        public static bool IsUnfinishedName(string name) { return Ext.Contains(Matcher.ExtOf(name)); }

        // Office-Sperrdateien, desktop.ini und thumbs.db werden ignoriert.
        public static bool IsIgnoredName(string name)
        {
            return name.StartsWith("~$", StringComparison.Ordinal)
                || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
                || name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class Planner
    {
        /// <summary>
        /// Opens the file with no sharing at all. If any other process has it open, the open fails
        /// and the file counts as locked. A missing file or folder counts as not locked, leaving
        /// existence to the caller. Any other error, access denied included, counts as locked. The
        /// handle is closed at once.
        /// </summary>
        public static bool IsLocked(string path)
        {
            try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { } return false; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (Exception) { return true; }
        }

        // Nur die oberste Ebene des Ordners, keine System-/Verknüpfungsdateien, keine Ordner.
        public static PlanResult Plan(string sourceDir, IEnumerable<Rule> rules, PlanOptions o, DateTime now)
        {
            var res = new PlanResult();
            // Throws instead of returning a result, so callers must catch
            // InvalidOperationException and show its message.
            string err = Guard.SourceError(sourceDir);
            if (err != null) throw new InvalidOperationException(err);
            string src = Guard.Normalize(sourceDir);

            var active = new List<Rule>();
            foreach (var r in rules)
            {
                // With ForceAllRules, disabled rules are tried as well, but invalid rules are
                // still dropped with a warning.
                if (!o.ForceAllRules && !r.Enabled) continue;
                string verr = r.Validate();
                if (verr != null) { res.Warnings.Add("Regel '" + r.Name + "' wird nicht angewendet: " + verr); continue; }
                active.Add(r);
            }

            // Holds targets already picked in this run, so two files named "x.pdf" headed for the
            // same folder get "x.pdf" and "x (2).pdf".
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // im Takt reservierte Zielnamen
            string[] files;
            try { files = Directory.GetFiles(src); }
            catch (Exception ex) { throw new InvalidOperationException("Der Ordner ist nicht lesbar: " + ex.Message); }
            // Sorting makes the plan order stable across runs, and with it which file keeps the
            // plain name and which gets " (2)".
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (string path in files)
            {
                res.Considered++;
                // res is passed so PlanOne can raise the Ignored and NoRule counters.
                var item = PlanOne(src, path, active, o, now, taken, res);
                if (item != null) res.Items.Add(item);
            }
            return res;
        }

        // Eine Datei prüfen: System/Sperrdatei → ignoriert; angebrochener Download → übersprungen;
        // keine Regel passt → nichts; sonst eingeplant oder mit Grund übersprungen.
        public static PlanItem PlanOne(string src, string path, IList<Rule> active, PlanOptions o,
            DateTime now, HashSet<string> taken, PlanResult res)
        {
            FileInfo fi;
            // A file that vanished after listing, or whose info cannot be read, is dropped without
            // touching any counter.
            try { fi = new FileInfo(path); if (!fi.Exists) return null; }
            catch (Exception) { return null; }
            // Hidden, system and reparse-point entries and the named helper files count as ignored
            // and stay out of the plan.
            if ((fi.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory |
                                FileAttributes.ReparsePoint)) != 0
                || Unfinished.IsIgnoredName(fi.Name))
            {
                if (res != null) res.Ignored++;
                return null;
            }
            var meta = new FileMeta { Name = fi.Name, FullPath = fi.FullName, Length = fi.Length,
                Modified = fi.LastWriteTime, Created = fi.CreationTime };
            var item = new PlanItem { Source = fi.FullName, Name = fi.Name, Length = fi.Length, Modified = fi.LastWriteTime };

            // The first matching rule wins, so the order of the rule list settles overlaps.
            var rule = active.FirstOrDefault(r => Matcher.Matches(r, meta, now));

            // angebrochener Download hat immer Vorrang — egal welche Regel passt
            if (Unfinished.IsUnfinishedName(fi.Name))
            {
                // Listed as skipped even when no rule matches; Ready stays false, and the matching
                // rule's name is kept if there is one.
                item.Reason = "Download noch nicht fertig (." + Matcher.ExtOf(fi.Name) + ")";
                item.RuleName = rule == null ? "" : rule.Name;
                return item;
            }

            if (rule == null)                 // keine passende Regel → Datei in Ruhe lassen
            {
                if (res != null) res.NoRule++;
                return null;
            }

            item.RuleName = rule.Name;
            item.Action = rule.Action;

            // Compares last write time with now: with MinAgeSeconds 5, a change 2 s earlier gives
            // 2 < 5, so the file is skipped.
            if ((now - fi.LastWriteTime).TotalSeconds < o.MinAgeSeconds)
            { item.Reason = "Datei ist zu neu (wurde vor weniger als " + o.MinAgeSeconds + " s geändert)"; return item; }
            if (IsLocked(fi.FullName))
            { item.Reason = "Datei ist gesperrt oder wird noch von einem Programm verwendet"; return item; }

            // Recycle-bin items need no target folder and no free name.
            if (rule.Action == RuleAction.Papierkorb)
            {
                item.Ready = true;
                item.Target = "(Papierkorb)";
                return item;
            }

            // Resolve yields an absolute folder, or null with an error text that becomes the skip
            // reason.
            string targetDir = TargetResolver.Resolve(rule, src, meta, out string terr);
            if (targetDir == null) { item.Reason = terr; return item; }

            string finalPath = UniqueTarget(targetDir, fi.Name, taken);
            if (finalPath == null) { item.Reason = "Kein freier Zielname gefunden"; return item; }
            // Reserved at once, so the next file in this run avoids it.
            taken.Add(finalPath);
            item.Target = finalPath;
            item.Ready = true;
            // True when UniqueTarget had to add a counter; the comparison ignores case.
            item.Renamed = !string.Equals(finalPath, Path.Combine(targetDir, fi.Name), StringComparison.OrdinalIgnoreCase);
            return item;
        }

        // Freier Zielname: "Name (2).ext" … Vorhandenes und im Takt Reserviertes (taken) überspringen.
        public static string UniqueTarget(string dir, string name, HashSet<string> taken)
        {
            // Returns the plain name if it is neither on disk nor reserved. Otherwise it tries
            // "base (2).ext" through "base (9999).ext" and returns null when all are taken.
            // Example: with Foto.jpg and Foto (2).jpg present, "Foto.jpg" yields "Foto (3).jpg". A
            // null taken means only the disk is checked.
            string p = Path.Combine(dir, name);
            if (!Exists(p) && (taken == null || !taken.Contains(p))) return p;
            // Only the last extension is kept, so "archiv.tar.gz" becomes "archiv.tar (2).gz".
            string ext = Path.GetExtension(name);
            string b = Path.GetFileNameWithoutExtension(name);
            for (int i = 2; i < 10000; i++)
            {
                p = Path.Combine(dir, b + " (" + i + ")" + ext);
                if (!Exists(p) && (taken == null || !taken.Contains(p))) return p;
            }
            return null;
        }

        private static bool Exists(string p)
        {
            // Any error while checking, for example from an invalid path, counts as existing, so
            // that name is never chosen.
            try { return File.Exists(p) || Directory.Exists(p); }
            catch { return true; }
        }
    }
}
