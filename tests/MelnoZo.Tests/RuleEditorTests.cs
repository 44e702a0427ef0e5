/*
 * Table-driven checks. Refused pairs each rule with a fragment of the message that Validate must
 * return. The matcher theory runs extension and name-pattern strings against file names. One test
 * resolves a target with placeholders below a base folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MelnoZo.Tests
{
    // Was der Regel-Editor speichern lässt und wie die Regel danach wirkt: Rule.Validate, Matcher, TargetResolver.
    public class RuleEditorTests
    {
        /// <summary>
        /// Each row holds a rule and a substring that must appear in the text returned by Validate.
        /// </summary>
        public static IEnumerable<object[]> Refused()
        {
            // keine Bedingung, Mindest- über Höchstgröße, unbekannter Platzhalter, Systemordner als Ziel
            yield return new object[] { new Rule { Name = "Alles", Target = "Sortiert" }, "keine Bedingung" };
            // A minimum of 10 MB above a maximum of 2.5 MB must be refused.
            yield return new object[] { new Rule { Name = "Groß", MinSizeMB = 10, MaxSizeMB = 2.5, Target = "Sortiert" }, "Mindestgröße ist größer" };
            yield return new object[] { new Rule { Name = "PDF", Extensions = "pdf", Target = "Sortiert\\{Tag}" }, "Unbekannter Platzhalter {Tag}" };
            // unter Mono ist nur CommonApplicationData belegt (/usr/share), unter Windows C:\ProgramData
            yield return new object[] { new Rule { Name = "PDF", Extensions = "pdf",
                Target = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) }, "gehört zum System" };
        }

        [Theory]
        [MemberData(nameof(Refused))]
        public void ValidateRefusesRule(Rule rule, string message)
        {
            // Validate returns the error text, and null when the rule is accepted, as the next
            // test shows.
            Assert.Contains(message, rule.Validate());
        }

        [Fact]
        public void ValidateAcceptsRuleWithConditionAndTarget()
        {
            Assert.Null(new Rule { Name = "PDF", Extensions = "pdf", MaxSizeMB = 2.5, Target = "Sortiert\\PDF" }.Validate());
        }

        [Theory]
        [InlineData("pdf", "", "Beleg.PDF", true)]              // Endung ohne Punkt, groß/klein egal
        [InlineData(".pdf, *.docx", "", "Brief.docx", true)]    // mit Punkt und Stern
        [InlineData("pdf", "", "Brief.docx", false)]
        [InlineData("", "Scan*.pdf", "Scan_0042.pdf", true)]    // Wildcard: ganzer Name
        [InlineData("", "Scan*.pdf", "AltScan_0042.pdf", false)]
        [InlineData("", "Angebot; rechnung", "2024-Rechnung-Telekom.pdf", true)]   // ohne Wildcard: Teilstring
        public void MatcherAppliesExtensionsAndNamePatterns(string extensions, string patterns, string fileName, bool expected)
        {
            var rule = new Rule { Name = "R", Extensions = extensions, NamePattern = patterns, Target = "Sortiert" };
            // No size or age condition is set, so only the extensions and name patterns decide the
            // result.
            var file = new FileMeta { Name = fileName, FullPath = fileName, Length = 1000, Modified = DateTime.Now, Created = DateTime.Now };
            Assert.Equal(expected, Matcher.Matches(rule, file, DateTime.Now));
        }

        [Fact]
        public void ResolveFillsPlaceholdersBelowBaseFolder()
        {
            // Unter Mono wandelt erst MONO_IOMAP=all die \ im Ziel in Ordnertrenner um.
            string baseFolder = Path.Combine(Path.GetTempPath(), "melnozo-regeln");
            var rule = new Rule { Name = "Ablage", Extensions = "pdf", Target = "Sortiert\\{Jahr}\\{Monat}\\{Endung}" };
            var file = new FileMeta { Name = "beleg.pdf", FullPath = Path.Combine(baseFolder, "beleg.pdf"),
                                      Modified = new DateTime(2024, 3, 5), Created = new DateTime(2023, 1, 1) };
            string error;
            // Resolve returns the full target folder and reports a problem through the out
            // parameter instead.
            string full = TargetResolver.Resolve(rule, baseFolder, file, out error);
            Assert.Null(error);
            // Modified 2024-03-05 fills {Jahr} with 2024 and {Monat} with the zero-padded 03. The
            // .pdf extension gives {Endung} as PDF, in upper case and without the dot. Created
            // (2023) plays no part because UseCreated is not set.
            Assert.Equal(Path.Combine(baseFolder, "Sortiert", "2024", "03", "PDF"), full);
        }
    }
}
