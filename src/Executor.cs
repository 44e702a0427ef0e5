/*
 * Carries out a plan of file moves and recycle-bin deletions, writing every step to an append-only
 * tab-separated log, and later reads such a log back to reverse the moves. Apply opens one
 * LogWriter and hands it, with one shared timestamp, to ApplyOne for each PlanItem. ApplyOne
 * rechecks the source just before acting. It writes a PLAN line before each operation and an OK
 * line after it, or a FEHLER line on failure. LogCodec escapes the path fields so tabs and line
 * breaks inside them cannot break the columns. Undoer.Preview collects only OK lines, and Undo
 * replays them newest first without overwriting anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace MelnoZo
{
    // Protokoll-Zeilen: TAB-getrennt, Steuerzeichen und % als %XX (kodiert) — immer korrekt auslesbar.
    public static class LogCodec
    {
        /// <summary>
        /// Escapes every control character below 32 (tab, CR and LF included), DEL (127) and the
        /// percent sign itself as '%' plus two uppercase hex digits; null becomes empty. Example:
        /// "a", tab, "b%" becomes "a%09b%25". Because '%' is escaped too, Dec(Enc(x)) gives back x.
        /// </summary>
        public static string Enc(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c < 32 || c == '%' || c == 127)
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses Enc. A '%' followed by two characters that parse as hex is replaced by that
        /// character, and both digits are skipped; any other '%' is copied as is. Example:
        /// "a%09b%25" yields "a", tab, "b%". Unlike Enc, a null argument is not turned into empty
        /// text.
        /// </summary>
        public static string Dec(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int v;
                // i + 2 <= s.Length - 1 makes sure both hex digits exist, so a trailing "%4" is
                // kept literally.
                if (s[i] == '%' && i + 2 <= s.Length - 1 && int.TryParse(s.Substring(i + 1, 2),
                    System.Globalization.NumberStyles.HexNumber, null, out v))
                { sb.Append((char)v); i += 2; }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    // Protokoll-Datei schreiben: jede Zeile wird sofort auf die Platte geschrieben.
    public class LogWriter : IDisposable
    {
        private readonly FileStream fs;
        private readonly StreamWriter sw;

        /// <summary>
        /// Opens in append mode, so reusing a path extends the same file, and FileShare.Read lets
        /// Undoer.Preview read while writing goes on. The header line is written only if the file
        /// did not exist before, which keeps "#DWLOG1" on the first line that Preview checks.
        /// </summary>
        public LogWriter(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            bool fresh = !File.Exists(path);
            fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            sw = new StreamWriter(fs, new UTF8Encoding(false));
            if (fresh)
                Raw("#DWLOG1\tOrdnungshueter\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Flushes the writer buffer and the OS cache (Flush(true)) after every line, so each PLAN
        /// line is on disk before the operation it announces starts.
        /// </summary>
        private void Raw(string line)
        {
            sw.WriteLine(line);
            sw.Flush();
            fs.Flush(true);
        }

        // status: PLAN | OK | FEHLER
        public void Write(string status, string oldPath, string newPath, string action, string extra)
        {
            // Column order is status, old path, new path, action code, extra text, and Preview
            // reads f[0] to f[3] in this order. Only the three free-text fields are escaped, so
            // status and action must not contain tabs.
            Raw(status + "\t" + LogCodec.Enc(oldPath) + "\t" + LogCodec.Enc(newPath) + "\t" + action + "\t" + LogCodec.Enc(extra ?? ""));
        }

        public void Dispose()
        {
            // The writer is disposed before the stream so its buffered text reaches the stream
            // first.
            sw.Dispose();
            fs.Dispose();
        }
    }

    /// <summary>
    /// Outcome of one apply or undo step. Ok is set only on success, otherwise Error holds the
    /// message. Target can differ from the planned target when a free name had to be picked at run
    /// time.
    /// </summary>
    public class ApplyResult
    {
        public string Source;
        public string Target;
        public RuleAction Action;
        public bool Ok;
        public string Error;
    }

    public static class Executor
    {
        public static string LogDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelnoZo", "Protokolle");
            }
        }

        /// <summary>
        /// The yyyyMMdd-HHmmss stamp makes ordinal name order match time order, which LatestLog
        /// relies on. Two calls within the same second return the same path, and LogWriter then
        /// appends to that file.
        /// </summary>
        public static string NewLogPath(string dir)
        {
            return Path.Combine(dir ?? LogDir, "ordnen-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".tsv");
        }

        // Jüngste Protokolldatei (Dateiname enthält das Datum → alphabetisch sortierbar)
        public static string LatestLog(string dir)
        {
            // Returns null when the folder is missing, and also, through FirstOrDefault, when it
            // holds no matching log.
            dir = dir ?? LogDir;
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir, "ordnen-*.tsv").OrderByDescending(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        // In den Papierkorb
        public static void ToRecycleBin(string path)
        {
            // A cancel by the user throws, and ApplyOne's catch turns that into a failed result.
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
        }

        // Eine Zeile ausführen. Belegtes Ziel bekommt jetzt einen freien Namen; Quellprüfung unmittelbar vor dem Verschieben.
        public static ApplyResult ApplyOne(PlanItem it, LogWriter log, int minAgeSeconds, DateTime now)
        {
            // Ok starts false, so every early return below reports a failure.
            var r = new ApplyResult { Source = it.Source, Target = it.Target, Action = it.Action };
            // Log action code: "R" for recycle bin, "M" for move. Undoer treats only "M" as
            // reversible.
            string act = it.Action == RuleAction.Papierkorb ? "R" : "M";
            try
            {
                // Items that were not ready at planning time return the planner's reason and write
                // no log line.
                if (!it.Ready) { r.Error = it.Reason; return r; }
                // These checks repeat planning conditions because time has passed since the plan
                // was made: the file may be gone, carry a partial-download extension, be open in
                // another program or have changed since. Each failure is logged as FEHLER with the
                // planned target.
                if (!File.Exists(it.Source)) { r.Error = "Die Datei existiert nicht mehr."; log.Write("FEHLER", it.Source, it.Target, act, r.Error); return r; }
                if (Unfinished.IsUnfinishedName(it.Name)) { r.Error = "Download noch nicht fertig."; log.Write("FEHLER", it.Source, it.Target, act, r.Error); return r; }
                if (Planner.IsLocked(it.Source)) { r.Error = "Die Datei ist gesperrt oder wird noch verwendet."; log.Write("FEHLER", it.Source, it.Target, act, r.Error); return r; }
                // Uses the batch-wide now from Apply. With minAgeSeconds 5, a file written 3 s
                // before the batch started is refused.
                if ((now - File.GetLastWriteTime(it.Source)).TotalSeconds < minAgeSeconds)
                { r.Error = "Die Datei wurde gerade erst geändert."; log.Write("FEHLER", it.Source, it.Target, act, r.Error); return r; }

                if (it.Action == RuleAction.Papierkorb)
                {
                    // PLAN is written before the operation and OK after it. A PLAN line with no OK
                    // line marks an operation that began but was not confirmed, and Undo ignores
                    // it.
                    log.Write("PLAN", it.Source, "(Papierkorb)", act, "");
                    ToRecycleBin(it.Source);
                    r.Ok = true;
                    log.Write("OK", it.Source, "(Papierkorb)", act, "");
                    return r;
                }

                string dir = Path.GetDirectoryName(it.Target);
                string target = it.Target;
                // The target was free at planning time, but something may exist there now.
                // UniqueTarget is called without a reserved set, so only what is on disk now is
                // avoided. With "a.pdf" taken, it tries "a (2).pdf", then "a (3).pdf".
                if (File.Exists(target) || Directory.Exists(target))
                {
                    // Ziel inzwischen belegt (wurde nach dem Plan angelegt) → frisch freien Namen holen
                    target = Planner.UniqueTarget(dir, it.Name, null);
                    if (target == null) { r.Error = "Kein freier Zielname gefunden."; log.Write("FEHLER", it.Source, it.Target, act, r.Error); return r; }
                    // Records the name actually used, which then differs from it.Target.
                    r.Target = target;
                }

                log.Write("PLAN", it.Source, target, act, "");
                // Creates the target folder on demand; nothing happens if it already exists.
                Directory.CreateDirectory(dir);
                File.Move(it.Source, target);            // gleiches Laufwerk: atomares Verschieben/Umbenennen
                r.Ok = true;
                log.Write("OK", it.Source, target, act, "");
            }
            catch (Exception ex)
            {
                // Any exception, such as access denied or a cancelled recycle, becomes the Error.
                // The log write has its own try so that a failing log cannot hide the original
                // error.
                r.Error = ex.Message;
                try { log.Write("FEHLER", it.Source, it.Target ?? "", act, ex.Message); } catch { }
            }
            return r;
        }

        /// <summary>
        /// Takes one timestamp for the whole batch so every age check uses the same reference. The
        /// log is closed by using even if an exception escapes. Results are in input order.
        /// </summary>
        public static List<ApplyResult> Apply(IEnumerable<PlanItem> items, string logPath, int minAgeSeconds)
        {
            var results = new List<ApplyResult>();
            using (var log = new LogWriter(logPath))
            {
                var now = DateTime.Now;
                foreach (var it in items)
                    results.Add(ApplyOne(it, log, minAgeSeconds, now));
            }
            return results;
        }
    }

    // Ein Rückgängig-Schritt (OK-Zeile im Protokoll).
    public class UndoStep
    {
        public string OldPath;     // wo die Datei ursprünglich lag
        public string NewPath;     // wo sie liegt (Papierkorb: "(Papierkorb)")
        public string Action;      // M oder R
        public string State;       // Status aus dem Protokoll
        /// <summary>
        /// Set only when every check in Preview passed; otherwise Reason says why.
        /// </summary>
        public bool Possible;
        public string Reason;
    }

    // Rückgängig aus einem Protokoll: OK-Zeilen in umgekehrter Reihenfolge zurückverschieben, nie überschreiben.
    public static class Undoer
    {
        /// <summary>
        /// Reads the whole log with FileShare.ReadWrite so a log still held open by a LogWriter can
        /// be read, and rejects files whose first line lacks the header. For each OK line with at
        /// least four columns it decodes both paths. Recycle-bin steps are never possible, the file
        /// must still sit at its new path, and the old path must be free.
        /// </summary>
        public static List<UndoStep> Preview(string logPath)
        {
            var lines = new List<string>();
            // Ein Protokoll der laufenden Überwachung ist noch zum Schreiben geöffnet.
            using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null) lines.Add(line);
            }
            if (lines.Count == 0 || !lines[0].StartsWith("#DWLOG1"))
                throw new InvalidDataException("Die Datei ist kein Protokoll des Ordnungshüters.");

            var steps = new List<UndoStep>();
            foreach (string line in lines.Skip(1))
            {
                string[] f = line.Split('\t');
                // PLAN and FEHLER lines are skipped, so an operation without a confirming OK line
                // is never reversed.
                if (f.Length < 4 || f[0] != "OK") continue;
                var st = new UndoStep { State = f[0], OldPath = LogCodec.Dec(f[1]), NewPath = LogCodec.Dec(f[2]), Action = f[3] };
                if (st.Action != "M") st.Reason = "Papierkorb: bitte dort wiederherstellen";
                else if (!File.Exists(st.NewPath)) st.Reason = "Datei liegt nicht mehr am neuen Ort";
                else if (File.Exists(st.OldPath) || Directory.Exists(st.OldPath)) st.Reason = "Alter Name ist schon belegt";
                else st.Possible = true;
                steps.Add(st);
            }
            // Newest first, so when one file went through several logged moves, each undo finds it
            // where the previous undo left it.
            steps.Reverse();
            return steps;
        }

        /// <summary>
        /// Re-runs Preview, then moves each possible step back. Source is the file's current
        /// location and Target its original one. Steps that are not possible are reported with
        /// their reason, not dropped.
        /// </summary>
        public static List<ApplyResult> Undo(string logPath)
        {
            var results = new List<ApplyResult>();
            foreach (UndoStep st in Preview(logPath))
            {
                // Maps the log code back to an action; anything other than "R" counts as a move.
                var r = new ApplyResult { Source = st.NewPath, Target = st.OldPath, Action = st.Action == "R" ? RuleAction.Papierkorb : RuleAction.Verschieben };
                try
                {
                    // erneut prüfen: ein früherer Schritt kann den alten Namen inzwischen belegt haben
                    if (!st.Possible) r.Error = st.Reason;
                    else if (File.Exists(st.OldPath) || Directory.Exists(st.OldPath)) r.Error = "Alter Name ist schon belegt";
                    else
                    {
                        // Recreates the original folder in case it was removed after the move.
                        Directory.CreateDirectory(Path.GetDirectoryName(st.OldPath));
                        File.Move(st.NewPath, st.OldPath);
                        r.Ok = true;
                    }
                }
                catch (Exception ex) { r.Error = ex.Message; }
                results.Add(r);
            }
            return results;
        }
    }
}
