/*
 * Runs the built program under mono as a separate process and checks its exit code and standard
 * output for version, help, dry run (--probelauf) and faulty options. Run gives every call a
 * TempFolder as HOME, with XDG_DATA_HOME below it. Settings a test saves under home/data/MelnoZo
 * are therefore seen only by that test's runs, and no test reaches the user's own settings. The
 * exit codes checked are 0 for success, 1 for a missing folder and 2 for wrong options.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MelnoZo.Tests
{
    // Startet die gebaute MelnoZo.exe unter Mono als eigenen Prozess, mit eigenem HOME für die Einstellungen.
    public class CommandLineTests
    {
        /// <summary>
        /// Standard output is read to the end before WaitForExit, so a full output pipe cannot
        /// stall the child. A child still running after 60 seconds fails the assertion.
        /// </summary>
        static int Run(TempFolder home, out string output, params string[] args)
        {
            string exe = typeof(Texts).Assembly.Location;
            // Arguments are joined with single spaces and only the exe path is quoted, so each
            // argument must be free of spaces to arrive as one.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The dry-run test saves its settings below HOME/data/MelnoZo and expects the program
            // to use them.
            psi.EnvironmentVariables["HOME"] = home.Path;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home.Path, "data");
            // As the resolver test notes, MONO_IOMAP=all makes Mono treat the backslash in targets
            // such as Sortiert\PDF as a folder separator. The expected target path depends on
            // this.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void HelpAndVersionArePrinted()
        {
            using (var home = new TempFolder())
            {
                string output;
                Assert.Equal(0, Run(home, out output, "--version"));
                Assert.Equal("EvnoMex " + Texts.Version, output.Trim());
                // The option is written in upper case to check that option names are compared
                // without regard to case.
                Assert.Equal(0, Run(home, out output, "--HELP"));
                Assert.Contains("--probelauf <Ordner> [--alle-regeln]", output);
                Assert.Contains("2 = falsche Optionen", output);
            }
        }

        [Fact]
        public void ProbelaufPrintsPlanWithSavedRulesAndChangesNothing()
        {
            using (var home = new TempFolder())
            using (var dl = new TempFolder())
            {
                // Only the PDF rule is enabled. The jpg rule is off and only takes part when
                // --alle-regeln is given.
                var s = new Settings { Folder = dl.Path, Rules = new List<Rule>
                {
                    new Rule { Name = "PDF", Enabled = true, Extensions = "pdf", Target = "Sortiert\\PDF" },
                    new Rule { Name = "Bilder aus", Extensions = "jpg", Target = "Bilder" },
                } };
                s.Save(Path.Combine(home.Path, "data", "MelnoZo", Path.GetFileName(Settings.DefaultPath)));
                string pdf = dl.File("rechnung.pdf");
                dl.File("foto.jpg");

                string output;
                Assert.Equal(0, Run(home, out output, "--probelauf", dl.Path));
                // Output is split on \n only, so the last line is trimmed before comparing, which
                // also drops a trailing \r.
                string[] lines = output.Trim().Split('\n');
                Assert.Contains("BEREIT | " + pdf + " | PDF | " + Path.Combine(dl.Path, "Sortiert", "PDF", "rechnung.pdf"), output);
                Assert.DoesNotContain("foto.jpg", output);
                // Two files are checked: rechnung.pdf is ready, and foto.jpg has no matching rule
                // because its only rule is switched off.
                Assert.Equal("2 Datei(en) geprüft: 1 bereit, 0 übersprungen, 1 ohne passende Regel, 0 ignoriert.", lines[lines.Length - 1].Trim());
                // A dry run must leave the source file where it is.
                Assert.True(File.Exists(pdf));

                Assert.Equal(0, Run(home, out output, "--probelauf", dl.Path, "--alle-regeln"));
                Assert.Contains("BEREIT | " + Path.Combine(dl.Path, "foto.jpg") + " | Bilder aus", output);
            }
        }

        /// <summary>
        /// Three cases: --probelauf without a folder, an unknown option, and an abbreviation of
        /// --alle-regeln that is not accepted.
        /// </summary>
        [Theory]
        [InlineData("--probelauf")]
        [InlineData("--unbekannt")]
        [InlineData("--probelauf", "/tmp", "--alle")]
        public void WrongOptionsExitWithTwo(params string[] args)
        {
            using (var home = new TempFolder())
            {
                string output;
                Assert.Equal(2, Run(home, out output, args));
            }
        }

        [Fact]
        public void ProbelaufOfMissingFolderExitsWithOne()
        {
            using (var home = new TempFolder())
            {
                string output;
                // A missing folder gives exit code 1, and the error text goes to standard output.
                Assert.Equal(1, Run(home, out output, "--probelauf", Path.Combine(home.Path, "fehlt")));
                Assert.StartsWith("Fehler: Der Ordner existiert nicht", output.Trim());
            }
        }
    }
}
