/*
 * Connects Planner.Plan, Executor.Apply, Executor.LatestLog and Undoer.Preview/Undo over real temp
 * folders. The plan marks each file ready or not, with a reason, and only ready items are passed
 * to Apply. Apply writes a tab-separated log with PLAN and OK lines per step. Undo reads that log
 * back and reverses what it can. Preview reads the same format, lists the OK steps newest first,
 * and says whether each can be undone and why not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MelnoZo.Tests
{
    // Probelauf, Ausführen und Rückgängig so verbunden, wie das Hauptfenster sie aufruft.
    public class RunAndUndoTests
    {
        /// <summary>
        /// One rule moves PDFs into Sortiert\PDF. The other sends .log files to the Papierkorb and
        /// needs no target.
        /// </summary>
        static List<Rule> Rules()
        {
            return new List<Rule>
            {
                new Rule { Name = "PDF", Enabled = true, Extensions = "pdf", Target = "Sortiert\\PDF" },
                new Rule { Name = "Alte Logs", Enabled = true, Extensions = "log", Action = RuleAction.Papierkorb },
            };
        }

        [Fact]
        public void RunMovesReadyFilesAndUndoBringsThemBack()
        {
            using (var dir = new TempFolder())
            using (var logs = new TempFolder())
            {
                string a = dir.File("a.pdf", "neu");
                string b = dir.File("b.pdf");
                string log1 = dir.File("alt.log");
                // Occupying the target of a.pdf forces Apply to pick a free name instead of
                // overwriting.
                string taken = dir.File(Path.Combine("Sortiert", "PDF", "a.pdf"), "schon da");

                PlanResult plan = Planner.Plan(dir.Path, Rules(), new PlanOptions(), DateTime.Now);
                string logPath = Executor.NewLogPath(logs.Path);
                List<ApplyResult> results = Executor.Apply(plan.Items.Where(i => i.Ready), logPath, 5);

                Assert.Equal(3, results.Count(r => r.Ok));
                // Because a.pdf is taken, a.pdf arrives as "a (2).pdf", and the existing file
                // keeps its content.
                string a2 = Path.Combine(dir.Path, "Sortiert", "PDF", "a (2).pdf");
                Assert.Equal("neu", File.ReadAllText(a2));
                Assert.Equal("schon da", File.ReadAllText(taken));
                Assert.True(File.Exists(Path.Combine(dir.Path, "Sortiert", "PDF", "b.pdf")));
                // All three source files are gone, the log file included, which went to the
                // Papierkorb.
                Assert.False(File.Exists(a) || File.Exists(b) || File.Exists(log1));
                string[] lines = File.ReadAllLines(logPath);
                Assert.StartsWith("#DWLOG1", lines[0]);
                Assert.Equal(3, lines.Count(l => l.StartsWith("PLAN\t")));
                Assert.Equal(3, lines.Count(l => l.StartsWith("OK\t")));
                Assert.Equal(logPath, Executor.LatestLog(logs.Path));

                List<ApplyResult> undone = Undoer.Undo(logPath);
                // Only the two moves come back; the Papierkorb step is not counted as undone.
                Assert.Equal(2, undone.Count(r => r.Ok));
                Assert.Equal("neu", File.ReadAllText(a));
                Assert.True(File.Exists(b));
                Assert.False(File.Exists(a2));
                Assert.True(File.Exists(taken));

                // ein zweites Mal verschiebt nichts
                Assert.DoesNotContain(Undoer.Undo(logPath), r => r.Ok);
            }
        }

        [Fact]
        public void PreviewMarksStepsThatCannotBeUndoneNewestFirst()
        {
            using (var dir = new TempFolder())
            {
                string moved = dir.File(Path.Combine("Ziel", "a.txt"));
                string gone = Path.Combine(dir.Path, "Ziel", "weg.txt");
                string back = dir.File(Path.Combine("Ziel", "frei.txt"));
                string logPath = Path.Combine(dir.Path, "p.tsv");
                using (var log = new LogWriter(logPath))
                {
                    // The PLAN line and the FEHLER line are not steps, so the four OK lines give
                    // four steps, listed newest first.
                    log.Write("PLAN", Path.Combine(dir.Path, "a.txt"), moved, "M", "");
                    log.Write("OK", Path.Combine(dir.Path, "a.txt"), moved, "M", "");
                    log.Write("OK", Path.Combine(dir.Path, "b.txt"), "(Papierkorb)", "R", "");
                    log.Write("OK", Path.Combine(dir.Path, "weg.txt"), gone, "M", "");
                    log.Write("FEHLER", Path.Combine(dir.Path, "c.txt"), moved, "M", "gesperrt");
                    log.Write("OK", Path.Combine(dir.Path, "frei%.txt"), back, "M", "");
                    // Each older step is blocked. a.txt's old name is now taken, weg.txt never
                    // existed at its target, and a Papierkorb step cannot be undone, so only
                    // frei%.txt remains possible.
                    dir.File("a.txt");   // alter Name inzwischen belegt

                    // noch zum Schreiben geöffnet, wie das Protokoll einer laufenden Überwachung
                    List<UndoStep> steps = Undoer.Preview(logPath);
                    Assert.Equal(new[] { back, gone, "(Papierkorb)", moved }, steps.Select(s => s.NewPath));
                    // The % in the old name comes through unchanged.
                    Assert.Equal(Path.Combine(dir.Path, "frei%.txt"), steps[0].OldPath);
                    Assert.True(steps[0].Possible);
                    Assert.All(steps.Skip(1), s => { Assert.False(s.Possible); Assert.NotEmpty(s.Reason); });
                    Assert.All(steps, s => Assert.Equal("OK", s.State));
                }
            }
        }

        [Fact]
        public void PreviewOfAFileThatIsNoLogThrows()
        {
            using (var dir = new TempFolder())
                Assert.ThrowsAny<Exception>(() => Undoer.Preview(dir.File("liste.tsv", "a\tb\tc\td\n")));
        }

        [Fact]
        public void PlanUsesFirstEnabledMatchingRuleAndSkipsUnfinishedAndNewFiles()
        {
            using (var dir = new TempFolder())
            {
                dir.File("scan.pdf");
                // The .crdownload extension marks a download that is not finished.
                dir.File("film.mp4.crdownload");
                string fresh = Path.Combine(dir.Path, "neu.pdf");
                // Written directly instead of through TempFolder.File, this file keeps a current
                // timestamp and counts as too new.
                File.WriteAllText(fresh, "x");
                dir.File("desktop.ini");
                dir.File("notiz.txt");
                var rules = new List<Rule>
                {
                    new Rule { Name = "Aus", Extensions = "pdf", Target = "Aus" },
                    new Rule { Name = "Scans", Enabled = true, NamePattern = "scan*", Target = "Scans" },
                    new Rule { Name = "PDF", Enabled = true, Extensions = "pdf", Target = "PDF" },
                };

                // "Aus" is disabled, so scan.pdf falls to "Scans", the first enabled rule that
                // matches; the lower-case pattern scan* matches it.
                PlanResult r = Planner.Plan(dir.Path, rules, new PlanOptions(), DateTime.Now);

                Assert.Equal("Scans", r.Items.Single(i => i.Name == "scan.pdf").RuleName);
                PlanItem unfinished = r.Items.Single(i => i.Name == "film.mp4.crdownload");
                Assert.False(unfinished.Ready);
                Assert.StartsWith("Download noch nicht fertig", unfinished.Reason);
                PlanItem young = r.Items.Single(i => i.Name == "neu.pdf");
                Assert.Equal("PDF", young.RuleName);
                Assert.False(young.Ready);
                Assert.StartsWith("Datei ist zu neu", young.Reason);
                // scan.pdf is ready, and the download and neu.pdf are skipped. desktop.ini and
                // notiz.txt make up the one file without a rule and the one ignored file.
                Assert.Equal("5 Datei(en) geprüft: 1 bereit, 2 übersprungen, 1 ohne passende Regel, 1 ignoriert.", Summary.Text(r));

                // ForceAllRules lets the disabled "Aus" rule take part, and as the first rule in
                // the list it wins.
                r = Planner.Plan(dir.Path, rules, new PlanOptions { ForceAllRules = true }, DateTime.Now);
                Assert.Equal("Aus", r.Items.Single(i => i.Name == "scan.pdf").RuleName);
            }
        }
    }
}
