/*
 * Tests FolderWatcher against a fresh temp directory: a file must be reported once through Ready,
 * and only after it has stopped changing for the wait, here 1 second. xUnit builds a new instance
 * per test, so each test gets its own directory and watcher from the constructor. Dispose disposes
 * the watcher and deletes the directory. Reported paths are collected under a lock, and each
 * report sets an AutoResetEvent that the test waits on. The last test drives MainForm's non-public
 * OnReady by reflection and inspects its plan list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MelnoZo.Tests
{
    public class FolderWatcherTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "mz-watch-" + Guid.NewGuid().ToString("N"));
        readonly List<string> ready = new List<string>();
        /// <summary>
        /// AutoResetEvent resets itself after each successful WaitOne, so every wait needs its own
        /// new report.
        /// </summary>
        readonly AutoResetEvent got = new AutoResetEvent(false);
        readonly FolderWatcher w;

        public FolderWatcherTests()
        {
            Directory.CreateDirectory(dir);
            // The second argument is the wait; the tests expect no report sooner than one second
            // after writing.
            w = new FolderWatcher(dir, 1);
            w.Ready += p => { lock (ready) ready.Add(p); got.Set(); };
        }

        public void Dispose()
        {
            w.Dispose();
            // Errors while deleting, for example a file still locked, are swallowed so that
            // cleanup never fails a test.
            try { Directory.Delete(dir, true); } catch { }
        }

        int Count() { lock (ready) return ready.Count; }

        [Fact]
        public void NewFileIsReportedOnceAfterTheWait()
        {
            // A watcher for a directory that does not exist is refused as soon as it is
            // constructed.
            Assert.Throws<DirectoryNotFoundException>(() => new FolderWatcher(Path.Combine(dir, "fehlt"), 1));
            w.Start();
            string f = Path.Combine(dir, "a.pdf");
            var sw = Stopwatch.StartNew();
            // Mehrere Schreibvorgänge = mehrere Changed-Ereignisse, aber nur eine Meldung.
            using (var fs = new FileStream(f, FileMode.Create))
                for (int i = 0; i < 5; i++) { fs.Write(new byte[1000], 0, 1000); fs.Flush(); }

            Assert.True(got.WaitOne(8000), "keine Meldung");
            Assert.True(sw.Elapsed >= TimeSpan.FromSeconds(1));
            // Waiting 2.5 seconds more gives a late duplicate report time to arrive before the
            // list is checked.
            Thread.Sleep(2500);
            lock (ready) Assert.Equal(new[] { f }, ready);
        }

        [Fact]
        public void GrowingFileIsReportedOnlyAfterItStops()
        {
            w.Start();
            string f = Path.Combine(dir, "b.zip");
            var sw = Stopwatch.StartNew();
            TimeSpan last = TimeSpan.Zero;
            // Appending every 300 ms for 3 seconds keeps each pause shorter than the 1-second
            // wait, so nothing may be reported while the file grows.
            while (sw.ElapsedMilliseconds < 3000)
            {
                File.AppendAllText(f, "0123456789");
                last = sw.Elapsed;
                Thread.Sleep(300);
            }
            Assert.Equal(0, Count());

            Assert.True(got.WaitOne(8000), "keine Meldung");
            // The report must come at least one second after the last append, not after the first
            // write.
            Assert.True(sw.Elapsed - last >= TimeSpan.FromSeconds(1));
            Assert.Equal(1, Count());
        }

        [Fact]
        public void EnqueuedPathIsReportedAgain()
        {
            // Die Datei liegt schon vor dem Start da und wird nur durch Enqueue gemeldet.
            string f = Path.Combine(dir, "c.txt");
            // The file exists before Start, so no change event announces it; only Enqueue brings
            // it to the watcher.
            File.WriteAllText(f, "x");
            w.Start();
            w.Enqueue(f);
            Assert.True(got.WaitOne(8000), "keine Meldung");
            // Enqueuing a path that was already reported produces a second report rather than
            // being dropped.
            w.Enqueue(f);
            Assert.True(got.WaitOne(8000), "keine zweite Meldung");
            lock (ready) Assert.Equal(new[] { f, f }, ready);
        }

        [Fact]
        public void RepeatedReadyFileStaysOneCheckedRowInNoteMode()
        {
            // Das Fenster im Modus "nur vormerken": die zweite Meldung derselben Datei ersetzt ihre Zeile.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            using (var form = new MainForm())
            {
                // The window's non-public watcher field is replaced with the test's watcher, and
                // its settings object is changed in place.
                typeof(MainForm).GetField("watcher", flags).SetValue(form, w);
                var st = (Settings)typeof(MainForm).GetField("st", flags).GetValue(form);
                st.Folder = dir;
                st.Rules = new List<Rule> { new Rule { Name = "PDF", Enabled = true, Extensions = "pdf", Target = "Sortiert" } };
                string f = Path.Combine(dir, "d.pdf");
                MethodInfo onReady = typeof(MainForm).GetMethod("OnReady", flags);
                foreach (string content in new[] { "x", "xy" })
                {
                    File.WriteAllText(f, content);
                    // Backdating the file by an hour keeps it from counting as too new for the
                    // plan.
                    File.SetLastWriteTime(f, DateTime.Now.AddHours(-1));
                    // The two calls report the same path with contents of 1 and then 2 bytes.
                    onReady.Invoke(form, new object[] { f });
                }
                var rows = (ListView)typeof(MainForm).GetField("lvPlan", flags).GetValue(form);
                ListViewItem row = Assert.Single(rows.Items.Cast<ListViewItem>());
                Assert.True(row.Checked);
                // The single row holds the PlanItem of the second report, whose Length of 2
                // matches "xy".
                Assert.Equal(2, ((PlanItem)row.Tag).Length);
            }
        }
    }
}
