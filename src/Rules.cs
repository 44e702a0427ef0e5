/*
 * Defines sorting rules and how they are matched, resolved and saved. A Rule holds AND-combined
 * criteria and a target template. Matcher tests a FileMeta against the criteria. TargetResolver
 * expands the placeholders in Target and checks the resulting folder through Guard. Settings reads
 * and writes the folder, options and rules as XML. Rule.Validate runs TargetResolver on a sample
 * file so template errors surface before planning, and Planner uses Matcher and TargetResolver for
 * each file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MelnoZo
{
    // Eine Regel: Welche Dateien → wohin. Bedingungen werden mit UND verknüpft:
    // leere Bedingung = trifft nicht zu (es muss mindestens eine angegeben sein).
    public class Rule
    {
        public string Name = "";
        /// <summary>
        /// Only enabled rules are applied, unless the planner is told to force all rules.
        /// </summary>
        public bool Enabled;
        public string Extensions = "";     // "pdf, jpg": kommasepariert, optional mit * und .
        public string NamePattern = "";    // "*Rechnung*; Angebot?*.pdf": Wildcards
        public double MinSizeMB;           // 0 = egal
        public double MaxSizeMB;           // 0 = egal
        public int OlderThanDays;          // 0 = egal
        public bool UseCreated;            // Alter relativ zu: false = Änderungsdatum, true = Erstelldatum
        public RuleAction Action;
        public string Target = "";         // Pfad mit Platzhaltern {Jahr} {Monat} {Endung}

        /// <summary>
        /// A shallow copy is enough because every field is a string, number, bool or enum.
        /// </summary>
        public Rule Clone() { return (Rule)this.MemberwiseClone(); }

        /// <summary>
        /// True when at least one criterion remains after parsing. A field holding only separators
        /// such as ", ;" counts as empty. UseCreated alone is not a criterion.
        /// </summary>
        public bool HasCriteria
        {
            get
            {
                return Matcher.ParseExtensions(Extensions).Count > 0
                    || Matcher.ParsePatterns(NamePattern).Count > 0
                    || MinSizeMB > 0 || MaxSizeMB > 0 || OlderThanDays > 0;
            }
        }

        /// <summary>
        /// Returns the first problem as a German message, or null if the rule can be applied;
        /// Planner drops rules with a non-null result. The order is name, criteria, sizes, age,
        /// then the target for move rules.
        /// </summary>
        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
                return "Die Regel braucht einen Namen.";
            if (!HasCriteria)
                return "Die Regel hat keine Bedingung und würde auf alle Dateien passen. "
                    + "Bitte mindestens Dateiendungen, Namensmuster, Größe oder Alter angeben.";
            if (MinSizeMB < 0 || MaxSizeMB < 0)
                return "Größenangaben dürfen nicht negativ sein.";
            // MaxSizeMB 0 means no upper limit, so a minimum of 10 with a maximum of 0 is valid.
            if (MaxSizeMB > 0 && MinSizeMB > MaxSizeMB)
                return "Die Mindestgröße ist größer als die Höchstgröße.";
            if (OlderThanDays < 0)
                return "Das Alter darf nicht negativ sein.";
            if (Action == RuleAction.Verschieben)
            {
                if (string.IsNullOrWhiteSpace(Target))
                    return "Bitte einen Zielordner angeben.";
                // der Zielordner selbst muss auflösbar sein (Platzhalter erreichbar, kein Ziel=Quelle)
                string terr;
                // Resolves against an invented source folder and sample file only to test the
                // template; the sample name has an extension so {Endung} resolves. The "Ziel ist
                // der Quellordner" error is ignored because it depends on the real source folder,
                // which PlanOne checks.
                TargetResolver.Resolve(this, "C:\\Beispiel",
                    new FileMeta { Name = "a.txt", FullPath = "C:\\Beispiel\\a.txt", Modified = DateTime.Now, Created = DateTime.Now }, out terr);
                if (terr != null && !terr.StartsWith("Ziel ist der Quellordner"))
                    return terr;
            }
            return null;
        }

        public string Describe()
        {
            // Lists criteria in a fixed order, for example "Endung jpg/png, ab 1 MB". Extensions
            // are sorted so the text does not depend on the input order.
            var parts = new List<string>();
            var ex = Matcher.ParseExtensions(Extensions);
            if (ex.Count > 0) parts.Add("Endung " + string.Join("/", ex.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
            var pat = Matcher.ParsePatterns(NamePattern);
            if (pat.Count > 0) parts.Add("Name " + string.Join(" oder ", pat.Select(p => "'" + p + "'")));
            if (MinSizeMB > 0) parts.Add("ab " + MinSizeMB.ToString("0.##") + " MB");
            if (MaxSizeMB > 0) parts.Add("bis " + MaxSizeMB.ToString("0.##") + " MB");
            if (OlderThanDays > 0) parts.Add("älter als " + OlderThanDays + " Tage (" + (UseCreated ? "erstellt" : "geändert") + ")");
            return parts.Count == 0 ? "(keine Bedingung)" : string.Join(", ", parts);
        }

        public string DescribeAction()
        {
            // Shows the raw template, with placeholders unexpanded.
            return Action == RuleAction.Papierkorb ? "in den Papierkorb" : "nach " + Target;
        }
    }

    // Fakten über eine Datei, gegen die Regeln geprüft werden.
    public class FileMeta
    {
        public string Name;
        public string FullPath;
        public long Length;
        public DateTime Modified;
        public DateTime Created;
    }

    // Treffer-Logik: Endungen (mit und ohne Punkt/Stern), *- und ?-Wildcards.
    public static class Matcher
    {
        /// <summary>
        /// Splits on commas, semicolons, spaces and tabs, and strips leading dots and stars.
        /// "*.PDF, .jpg txt" yields PDF, jpg and txt, compared case-insensitively, and duplicates
        /// collapse.
        /// </summary>
        public static HashSet<string> ParseExtensions(string s)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return set;
            foreach (string part in s.Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string e = part.Trim().TrimStart('.', '*');
                if (e.Length > 0) set.Add(e);
            }
            return set;
        }

        /// <summary>
        /// Only semicolons separate patterns, so a pattern may contain spaces or commas;
        /// "*Rechnung*; Angebot?*.pdf" gives two patterns.
        /// </summary>
        public static List<string> ParsePatterns(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            foreach (string part in s.Split(';'))
            {
                string p = part.Trim();
                if (p.Length > 0) list.Add(p);
            }
            return list;
        }

        // Ohne * und ? zählt das Muster als Teilstring (groß/klein egal).
        public static bool PatternMatches(string pattern, string fileName)
        {
            // Without wildcards, "rechnung" matches "Rechnung_Mai.pdf" because the substring test
            // ignores case.
            if (pattern.IndexOf('*') < 0 && pattern.IndexOf('?') < 0)
                return fileName.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
            // With wildcards the pattern must match the whole name: it is escaped, then * becomes
            // ".*" and ? exactly one character. "Angebot?*.pdf" matches "Angebot1.pdf" but not
            // "Angebot.pdf".
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(fileName, rx, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        public static string ExtOf(string name)
        {
            // Text after the last dot. A leading dot (".gitignore"), a trailing dot ("name.") or
            // no dot at all yields "". "a.tar.gz" gives "gz".
            int i = name.LastIndexOf('.');
            return (i <= 0 || i >= name.Length - 1) ? "" : name.Substring(i + 1);
        }

        public static bool Matches(Rule r, FileMeta f, DateTime now)
        {
            // A rule without criteria never matches, even if it was never validated.
            if (!r.HasCriteria) return false;
            var exts = ParseExtensions(r.Extensions);
            if (exts.Count > 0 && !exts.Contains(ExtOf(f.Name))) return false;
            var pats = ParsePatterns(r.NamePattern);
            if (pats.Count > 0 && !pats.Any(p => PatternMatches(p, f.Name))) return false;
            // Binary megabytes: 1 MB is 1048576 bytes, so a 1.5 MB limit is 1572864 bytes. Both
            // limits are inclusive.
            double mb = f.Length / 1048576.0;
            if (r.MinSizeMB > 0 && mb < r.MinSizeMB) return false;
            if (r.MaxSizeMB > 0 && mb > r.MaxSizeMB) return false;
            if (r.OlderThanDays > 0)
            {
                DateTime basis = r.UseCreated ? f.Created : f.Modified;
                // Fractional days count: OlderThanDays 30 needs at least 30 full 24-hour spans
                // since the chosen timestamp.
                if ((now - basis).TotalDays < r.OlderThanDays) return false;
            }
            return true;
        }
    }

    // Setzt "Jahr/Monat/Endung" im Zielpfad ein.
    public static class TargetResolver
    {
        /// <summary>
        /// Rejected in addition to Path.GetInvalidPathChars. ':' is checked separately because a
        /// drive letter needs it.
        /// </summary>
        private static readonly char[] BadChars = new char[] { '<', '>', '"', '|', '?', '*' };

        /// <summary>
        /// Expands {Jahr} and {Monat} from the file's modification date and {Endung} to the
        /// uppercase extension or "ohne-Endung", with placeholder names matched case-insensitively.
        /// It then checks the text and turns it into an absolute path, with relative targets
        /// resolved against sourceDir. Example: "Sortiert\{Endung}" for "x.pdf" in C:\Dl gives
        /// "C:\Dl\Sortiert\PDF". On the first problem it returns null and sets error; on success
        /// error stays null.
        /// </summary>
        public static string Resolve(Rule r, string sourceDir, FileMeta f, out string error)
        {
            error = null;
            string t = r.Target ?? "";
            var sb = new StringBuilder();
            int i = 0;
            while (i < t.Length)
            {
                if (t[i] == '{')
                {
                    // Each token runs to the first '}' after the '{'. A '}' with no opening '{' is
                    // kept as text; only an unclosed '{' is an error.
                    int j = t.IndexOf('}', i);
                    if (j < 0) { error = "Im Zielordner fehlt eine schließende Klammer '}'."; return null; }
                    string tok = t.Substring(i + 1, j - i - 1);
                    switch (tok.ToLowerInvariant())
                    {
                        case "jahr": sb.Append(f.Modified.ToString("yyyy")); break;
                        case "monat": sb.Append(f.Modified.ToString("MM")); break;
                        case "endung":
                            string ext = Matcher.ExtOf(f.Name).ToUpperInvariant();
                            sb.Append(ext.Length == 0 ? "ohne-Endung" : ext);
                            break;
                        default:
                            error = "Unbekannter Platzhalter {" + tok + "}. Erlaubt sind {Jahr}, {Monat} und {Endung}.";
                            return null;
                    }
                    i = j + 1;
                }
                else { sb.Append(t[i]); i++; }
            }
            // Trimming happens after expansion, so leading and trailing spaces of the whole target
            // are dropped.
            string resolved = sb.ToString().Trim();
            if (resolved.Length == 0) { error = "Bitte einen Zielordner angeben."; return null; }
            if (resolved.IndexOfAny(BadChars) >= 0 || resolved.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            { error = "Der Zielordner enthält unzulässige Zeichen (< > \" | ? *)."; return null; }
            // A colon is allowed only at index 1, as in "D:\Ablage".
            int colon = resolved.IndexOf(':');
            if (colon >= 0 && colon != 1) { error = "Der Zielordner enthält ein ':' an unzulässiger Stelle."; return null; }
            // pro Ordnername prüfen
            foreach (string seg in resolved.Split(new char[] { '\\', '/' }))
                if (seg.Length > 0 && (seg.EndsWith(" ") || (seg.EndsWith(".") && seg != "." && seg != ".." )))
                { error = "Ein Ordnername im Ziel endet mit Leerzeichen oder Punkt."; return null; }
            string full;
            // GetFullPath folds ".." segments, so a relative target like "..\Archiv" lands beside
            // the source folder, not inside it.
            try { full = Path.IsPathRooted(resolved) ? Path.GetFullPath(resolved) : Path.GetFullPath(Path.Combine(sourceDir, resolved)); }
            catch (PathTooLongException) { error = "Der Zielordner-Pfad ist zu lang (über 240 Zeichen)."; return null; }
            catch (Exception) { error = "Der Zielordner ist kein gültiger Pfad."; return null; }
            // The limit covers the folder only; the file name is appended later.
            if (full.Length > 240) { error = "Der Zielordner-Pfad ist zu lang (über 240 Zeichen)."; return null; }
            if (Guard.IsExcluded(full)) { error = "Zielordner gehört zum System (Windows, Programme, ProgramData) und wird nicht verwendet."; return null; }
            if (Guard.IsRoot(full)) { error = "Das Laufwerk selbst kann nicht Zielordner sein; bitte einen Unterordner angeben."; return null; }
            // Both sides drop trailing backslashes, so "C:\Dl\" equals "C:\Dl". A folder inside
            // the source is allowed.
            if (string.Equals(full.TrimEnd('\\'), sourceDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            { error = "Ziel ist der Quellordner selbst."; return null; }
            return full;
        }
    }

    /// <summary>
    /// Saved by member name, so Enum.Parse in Load throws on names not listed here; the default
    /// value is Verschieben.
    /// </summary>
    public enum RuleAction { Verschieben, Papierkorb }

    // Gespeicherte Einstellungen: Ordner, Regeln und Optionen (XML in %LOCALAPPDATA%\MelnoZo).
    public class Settings
    {
        public string Folder = "";
        public List<Rule> Rules = new List<Rule>();
        public bool AutoRun;
        public bool MinimizeToTray;
        /// <summary>
        /// Same default as PlanOptions.MinAgeSeconds.
        /// </summary>
        public int MinAgeSeconds = 5;

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelnoZo", "einstellungen.xml");
            }
        }

        // Keine Datei = erster Start: Downloads-Ordner und die Standardregeln (ausgeschaltet).
        public static Settings Load(string path)
        {
            // The first-start defaults are returned, not written; they reach disk only when Save
            // is called.
            if (!File.Exists(path)) return new Settings { Folder = Known.Downloads(), Rules = DefaultRules() };
            var inv = CultureInfo.InvariantCulture;
            // Expects every element that Save writes: the explicit bool and int conversions and
            // double.Parse throw when an element is missing. Sizes are read with the invariant
            // culture, so the file reads the same under any locale.
            XElement root = XDocument.Load(path).Root;
            var s = new Settings
            {
                Folder = (string)root.Element("Folder"),
                AutoRun = (bool)root.Element("AutoRun"),
                MinimizeToTray = (bool)root.Element("MinimizeToTray"),
                MinAgeSeconds = (int)root.Element("MinAgeSeconds"),
            };
            foreach (XElement e in root.Elements("Rule"))
            {
                s.Rules.Add(new Rule
                {
                    Name = (string)e.Element("Name"),
                    Enabled = (bool)e.Element("Enabled"),
                    Extensions = (string)e.Element("Extensions"),
                    NamePattern = (string)e.Element("NamePattern"),
                    MinSizeMB = double.Parse((string)e.Element("MinSizeMB"), inv),
                    MaxSizeMB = double.Parse((string)e.Element("MaxSizeMB"), inv),
                    OlderThanDays = (int)e.Element("OlderThanDays"),
                    UseCreated = (bool)e.Element("UseCreated"),
                    Action = (RuleAction)Enum.Parse(typeof(RuleAction), (string)e.Element("Action")),
                    Target = (string)e.Element("Target"),
                });
            }
            return s;
        }

        /// <summary>
        /// Sizes use "R" formatting with the invariant culture, so 1.5 is stored as "1.5" and reads
        /// back as the same value. The folder is created before the file is written.
        /// </summary>
        public void Save(string path)
        {
            var inv = CultureInfo.InvariantCulture;
            var root = new XElement("Settings",
                new XElement("Folder", Folder),
                new XElement("AutoRun", AutoRun),
                new XElement("MinimizeToTray", MinimizeToTray),
                new XElement("MinAgeSeconds", MinAgeSeconds));
            foreach (Rule r in Rules)
                root.Add(new XElement("Rule",
                    new XElement("Name", r.Name),
                    new XElement("Enabled", r.Enabled),
                    new XElement("Extensions", r.Extensions),
                    new XElement("NamePattern", r.NamePattern),
                    new XElement("MinSizeMB", r.MinSizeMB.ToString("R", inv)),
                    new XElement("MaxSizeMB", r.MaxSizeMB.ToString("R", inv)),
                    new XElement("OlderThanDays", r.OlderThanDays),
                    new XElement("UseCreated", r.UseCreated),
                    new XElement("Action", r.Action.ToString()),
                    new XElement("Target", r.Target)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XDocument(root).Save(path);
        }

        // Mitgelieferte Regeln, alle ausgeschaltet.
        public static List<Rule> DefaultRules()
        {
            // All defaults are disabled move rules with relative targets under "Sortiert", so
            // files end up in subfolders of the sorted folder itself.
            return new List<Rule>
            {
                new Rule { Name = "Bilder", Extensions = "jpg, jpeg, png, gif, bmp, webp, heic", Target = "Sortiert\\Bilder" },
                new Rule { Name = "Dokumente", Extensions = "pdf, doc, docx, odt, txt, rtf, xls, xlsx, ods, ppt, pptx", Target = "Sortiert\\Dokumente" },
                new Rule { Name = "Archive", Extensions = "zip, rar, 7z, tar, gz", Target = "Sortiert\\Archive" },
                new Rule { Name = "Installationsprogramme", Extensions = "exe, msi", Target = "Sortiert\\Installationsprogramme" },
                new Rule { Name = "Audio und Video", Extensions = "mp3, wav, flac, mp4, mkv, avi, mov", Target = "Sortiert\\Medien" },
            };
        }
    }
}
