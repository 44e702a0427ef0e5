using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MelnoZo
{
    // Ordner überwachen: neue, hereinbenannte oder geänderte Dateien direkt im Ordner werden
    // vorgemerkt und einmal gemeldet, sobald ihre Größe die Wartezeit lang unverändert ist.
    // Ready und Problem kommen von einem Hintergrund-Thread.
    public class FolderWatcher : IDisposable
    {
        // Vorgemerkte Datei: zuletzt gesehene Größe (-1 = noch nicht gemessen) und seit wann.
        private class Pending
        {
            public long Size = -1;
            public DateTime Since;
        }

        private readonly TimeSpan wait;
        private readonly FileSystemWatcher fsw;
        private readonly Timer timer;
        private readonly object sync = new object();
        private readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>(StringComparer.OrdinalIgnoreCase);
        private bool disposed;

        public event Action<string> Ready;
        public event Action<string> Problem;

        // Wird nur vom Fenster gelesen, das während der Pause alle Meldungen verwirft.
        public bool Paused { get; set; }

        public FolderWatcher(string folder, int waitSeconds)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Der Ordner existiert nicht: " + folder);
            wait = TimeSpan.FromSeconds(waitSeconds);

            // Nur Dateien direkt im Ordner, keine Unterordner.
            fsw = new FileSystemWatcher(Path.GetFullPath(folder));
            fsw.IncludeSubdirectories = false;
            fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
            fsw.Created += (s, e) => Enqueue(e.FullPath);
            fsw.Changed += (s, e) => Enqueue(e.FullPath);
            fsw.Renamed += (s, e) => Enqueue(e.FullPath);
            fsw.Error += (s, e) => OnError(e.GetException());

            // Läuft erst nach Start, dann jede Sekunde.
            timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            fsw.EnableRaisingEvents = true;
            timer.Change(1000, 1000);
        }

        // Pfad (erneut) vormerken; die Wartezeit beginnt von vorn.
        public void Enqueue(string path)
        {
            lock (sync)
            {
                if (disposed) return;
                Pending p;
                if (!pending.TryGetValue(path, out p))
                {
                    p = new Pending();
                    pending[path] = p;
                }
                p.Size = -1;
                p.Since = DateTime.UtcNow;
            }
        }

        private void Tick(object state)
        {
            // Ready wird unter der Sperre gemeldet, damit nach Dispose keine Meldung mehr kommt.
            lock (sync)
            {
                if (disposed) return;
                DateTime now = DateTime.UtcNow;
                foreach (string path in pending.Keys.ToList())
                {
                    Pending p = pending[path];
                    long size;
                    try
                    {
                        var fi = new FileInfo(path);
                        size = fi.Exists ? fi.Length : -1;
                    }
                    catch { size = -1; }

                    // Verschwundene Datei (oder ein Ordner) wird verworfen.
                    if (size < 0) { pending.Remove(path); continue; }
                    // Größe geändert: Wartezeit beginnt neu.
                    if (size != p.Size) { p.Size = size; p.Since = now; continue; }
                    if (now - p.Since < wait) continue;

                    pending.Remove(path);
                    try { Ready?.Invoke(path); }
                    catch { }
                }
            }
        }

        private void OnError(Exception ex)
        {
            lock (sync)
            {
                if (disposed) return;
            }
            string msg = ex is InternalBufferOverflowException
                ? "Die Überwachung hat Ereignisse verpasst (zu viele Änderungen auf einmal). Ein Probelauf findet alle Dateien."
                : "Fehler bei der Überwachung: " + (ex != null ? ex.Message : "unbekannt");
            try { Problem?.Invoke(msg); }
            catch { }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                pending.Clear();
            }
            timer.Dispose();
            fsw.EnableRaisingEvents = false;
            fsw.Dispose();
        }
    }
}
