/*
 * Checks that Settings.Load falls back to defaults when the file is missing. Also checks that Save
 * followed by Load returns every value unchanged, including each public field of Rule, while the
 * thread culture is German.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace MelnoZo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstStartGivesDownloadsAndValidDefaultRulesSwitchedOff()
        {
            using (var dir = new TempFolder())
            {
                // A missing file gives default settings rather than an exception.
                Settings s = Settings.Load(Path.Combine(dir.Path, "fehlt.xml"));
                Assert.Equal(Known.Downloads(), s.Folder);
                Assert.NotEmpty(s.Rules);
                // Every default rule starts switched off and still passes Validate.
                Assert.All(s.Rules, r => { Assert.False(r.Enabled); Assert.Null(r.Validate()); });
                Assert.Equal(5, s.MinAgeSeconds);
            }
        }

        [Fact]
        public void SavedRuleAndOptionsLoadBackEqualUnderGermanCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so the round trip of 1.5 and 250.25 shows
            // whether numbers are stored independently of the culture; finally restores the old
            // culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var dir = new TempFolder())
                {
                    var rule = new Rule
                    {
                        Name = "Große alte Scans", Enabled = true, Extensions = "pdf, .tif", NamePattern = "Scan*; Rechnung",
                        MinSizeMB = 1.5, MaxSizeMB = 250.25, OlderThanDays = 30, UseCreated = true,
                        Action = RuleAction.Papierkorb, Target = "Sortiert\\{Jahr}",
                    };
                    var s = new Settings { Folder = dir.Path, AutoRun = true, MinimizeToTray = true, MinAgeSeconds = 42 };
                    s.Rules.Add(rule);
                    // The subfolder "neu" does not exist yet, so Save must create it.
                    string path = Path.Combine(dir.Path, "neu", "einstellungen.xml");
                    s.Save(path);

                    Settings back = Settings.Load(path);
                    Assert.Equal(dir.Path, back.Folder);
                    Assert.True(back.AutoRun);
                    Assert.True(back.MinimizeToTray);
                    Assert.Equal(42, back.MinAgeSeconds);
                    Rule r = Assert.Single(back.Rules);
                    // Comparing every public field by reflection means a field added to Rule later
                    // is covered without changing the test.
                    foreach (var f in typeof(Rule).GetFields())
                        Assert.Equal(f.GetValue(rule), f.GetValue(r));
                }
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }
    }
}
