/*
 * Decides from the command line between a console-only preview and the Windows Forms window. With
 * any argument the window never starts: help and version are printed, and `--probelauf` loads the
 * saved settings, plans the folder and prints each planned item without changing files. Without
 * arguments a named mutex lets only one window run per session. `Texts` holds the German user
 * texts and the version string that both paths print.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelnoZo
{
    static class Program
    {
        /// <summary>
        /// Passing -1 attaches to the parent process's console, so output from this windowed
        /// executable appears in the calling terminal; the return value is never checked.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);
        /// <summary>
        /// Attaches before every line, so any caller may print without preparing a console first.
        /// </summary>
        private static void Out(string text) { AttachConsole(-1); Console.WriteLine(text); }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Every argument path returns an exit code here: 0 for success, 1 when planning
            // throws, 2 for wrong options, matching the codes listed in the help text.
            if (args.Length > 0)
            {
                // Only the first argument is matched, case-insensitively, so `--HELP` and `/?`
                // both print the help.
                string option = args[0].ToLowerInvariant();
                if (option == "--help" || option == "-h" || option == "-?" || option == "/?") { Out(Texts.CliHelp); return 0; }
                if (option == "--version") { Out("EvnoMex " + Texts.Version); return 0; }
                if (option == "--probelauf")
                {
                    // The folder is required as the second argument, so `--probelauf` alone exits
                    // with 2 before loading any settings.
                    if (args.Length < 2) { Out("Fehler: --probelauf <Ordner> [--alle-regeln]"); return 2; }
                    PlanOptions opt = new PlanOptions();
                    // Options start after the folder, and only `--alle-regeln` is accepted; any
                    // other word exits with 2 before planning begins.
                    for (int i = 2; i < args.Length; i++)
                    {
                        if (args[i].ToLowerInvariant() == "--alle-regeln") opt.ForceAllRules = true;
                        else { Out("Unbekannte Option: " + args[i]); return 2; }
                    }
                    try
                    {
                        Settings s = Settings.Load(Settings.DefaultPath);
                        // Copies the saved minimum age into the options, so the preview skips
                        // recently changed files with the same threshold the saved settings hold.
                        opt.MinAgeSeconds = s.MinAgeSeconds;
                        // The current time is passed in as the reference for age conditions, so
                        // one run judges every file against the same moment.
                        PlanResult r = Planner.Plan(args[1], s.Rules, opt, DateTime.Now);
                        // Ready items show their target; skipped items show their reason in that
                        // column instead.
                        foreach (PlanItem it in r.Items)
                            Out((it.Ready ? "BEREIT" : "UEBERSPRUNGEN") + " | " + it.Source + " | " + it.RuleName + " | " + (it.Ready ? it.Target : it.Reason));
                        foreach (string w in r.Warnings) Out("HINWEIS | " + w);
                        // Warns only when the preview used just the enabled rules and none is
                        // enabled, since then no file can be ready.
                        if (!opt.ForceAllRules && !s.Rules.Any(x => x.Enabled))
                            Out("HINWEIS | Es ist keine Regel eingeschaltet. Mit --alle-regeln sehen Sie die Vorschau aller Regeln.");
                        Out(Summary.Text(r));
                        return 0;
                    }
                    catch (Exception ex) { Out("Fehler: " + ex.Message); return 1; }
                }
                // An unrecognized first argument prints the help as well and exits with 2.
                Out("Unbekannte Option: " + args[0] + "\n\n" + Texts.CliHelp);
                return 2;
            }

            bool created;
            // Asks for ownership at creation; `created` is false when another process in the same
            // session already holds this name. The using block keeps the mutex alive until the
            // window closes.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Local\MelnoZo-Instanz", out created))
            {
                if (!created)
                {
                    MessageBox.Show("EvnoMex läuft bereits (Fenster oder Infobereich neben der Uhr).", "EvnoMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the main form closes; only then is the mutex released.
                Application.Run(new MainForm());
            }
            return 0;
        }
    }

    /// <summary>Nutzertexte (deutsch) für Oberfläche, Hilfe und Kommandozeile.</summary>
    public static class Texts
    {
        public const string Usage =
@"EvnoMex - Nutzung

GRUNDSATZ
- Die mitgelieferten Regeln sind beim ersten Start AUS. Es passiert nichts, bis Sie Regeln einschalten und ausdrücklich ausführen.
- Dateien werden nur verschoben oder in den Papierkorb gelegt, nie dauerhaft gelöscht und nie überschrieben.

ORDNER
- Vorbelegt ist Ihr Downloads-Ordner. 'Ordner wählen ...' wählt einen anderen. Ganze Laufwerke und Systemordner (Windows, Programme, ProgramData) werden nicht bearbeitet. Es werden nur Dateien direkt im Ordner behandelt, keine Unterordner.

REGELN (Reiter 'Regeln')
- Eine Regel hat Bedingungen und eine Aktion. Alle angegebenen Bedingungen müssen zutreffen: Dateiendungen (zum Beispiel 'pdf, docx'), Namensmuster, Größe (MB) und Alter in Tagen (nach Änderungs- oder Erstelldatum).
- Namensmuster: Ohne * und ? bedeutet es 'Name enthält'. Mit * (beliebig viele Zeichen) und ? (ein Zeichen) muss der ganze Name passen, zum Beispiel 'Scan*.pdf'. Mehrere Muster mit Semikolon trennen. Groß-/Kleinschreibung spielt keine Rolle.
- Eine Regel ohne jede Bedingung wird abgelehnt, weil sie auf alle Dateien passen würde.
- Aktion 'Verschieben': Zielordner relativ zum gewählten Ordner (zum Beispiel Sortiert\Bilder) oder absolut. Platzhalter: {Jahr}, {Monat} (aus dem Änderungsdatum der Datei) und {Endung}.
- Aktion 'Papierkorb': Die Datei kommt in den Windows-Papierkorb und lässt sich dort wiederherstellen.
- Es gilt die erste eingeschaltete Regel, die passt. Die Reihenfolge lässt sich ändern.
- Der Haken vor einer Regel schaltet sie ein oder aus.

VORSCHAU UND AUSFÜHREN (Reiter 'Vorschau und Ausführen')
- 'Probelauf' zeigt, was geschehen würde, ohne etwas zu ändern. Übersprungene Dateien stehen mit Grund in der Liste: unfertige Downloads (.crdownload, .part, .tmp, .download, .partial, .opdownload), gesperrte oder gerade geänderte Dateien.
- Zeilen abhaken und 'Ausgewählte ausführen' klicken. Das Protokoll wird vor jeder Aktion geschrieben (%LOCALAPPDATA%\MelnoZo\Protokolle).
- Existiert der Zielname schon, wird ' (2)', ' (3)' ... angehängt.
- 'Rückgängig ...' wählt ein Protokoll (das letzte ist vorbelegt), zeigt eine Vorschau und verschiebt Dateien zurück, wenn der alte Name frei ist. Dateien im Papierkorb stellen Sie dort wieder her.

ÜBERWACHUNG (Reiter 'Überwachung')
- 'Überwachung starten' beobachtet den gewählten Ordner. Neue Dateien werden erst geprüft, wenn ihre Größe einige Sekunden unverändert ist.
- Ohne Haken bei 'Automatisch ausführen' werden passende Dateien nur im Reiter 'Vorschau und Ausführen' vorgemerkt. Mit Haken werden sie sofort nach den eingeschalteten Regeln sortiert und protokolliert.
- 'Pause' hält die Überwachung an; währenddessen ankommende Dateien werden nicht vorgemerkt (ein Probelauf findet sie trotzdem).
- Die Überwachung läuft nur, solange das Programm geöffnet ist. Mit 'Beim Schließen im Infobereich weiterlaufen' bleibt es als Symbol neben der Uhr (Rechtsklick: Öffnen, Pause, Beenden).

KOMMANDOZEILE
  MelnoZo.exe --probelauf <Ordner> [--alle-regeln]
  MelnoZo.exe --help
  MelnoZo.exe --version
Die Kommandozeile zeigt nur die Vorschau und ändert nichts. --alle-regeln nimmt auch ausgeschaltete Regeln in die Vorschau.

HINWEISE
- Verschobene Dateien brechen Verknüpfungen und Verweise, die auf den alten Ort zeigen.
- Lokal, ohne Netzwerk, ohne Telemetrie. Es werden nur Name, Typ, Datum und Größe der Dateien verwendet, nie der Inhalt.

Lizenz: MIT. Keine Gewährleistung.
Kontakt: https://kontakt.example/";

        public static string Version
        {
            get
            {
                return typeof(Texts).Assembly.GetName().Version.ToString(3);
            }
        }

        /// <summary>
        /// Built once at type initialization, so the version it embeds is read a single time.
        /// </summary>
        public static readonly string CliHelp =
"EvnoMex " + Version + " - Ordner nach Regeln sortieren (Vorschau, Rückgängig, Papierkorb)\n\n"
+ "Aufruf:\n"
+ "  MelnoZo.exe                                   Oberfläche starten\n"
+ "  MelnoZo.exe --probelauf <Ordner> [--alle-regeln]\n"
+ "  MelnoZo.exe --help | --version\n\n"
+ "--probelauf zeigt, welche Dateien nach den gespeicherten, eingeschalteten Regeln verschoben\n"
+ "würden, ohne etwas zu ändern. --alle-regeln berücksichtigt auch ausgeschaltete Regeln.\n"
+ "Verschoben oder in den Papierkorb gelegt wird nur in der Oberfläche, nach Vorschau.\n"
+ "Rückgabewert: 0 = Vorschau erstellt, 1 = Fehler, 2 = falsche Optionen.";
    }
}
