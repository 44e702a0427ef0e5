using System;
using System.IO;

namespace MelnoZo.Tests
{
    // Ein leerer Ordner unter %TEMP%, der nach dem Test gelöscht wird.
    sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melnozo-" + Guid.NewGuid().ToString("N"));

        public TempFolder() { Directory.CreateDirectory(Path); }

        // Legt eine Datei an, die seit einer Stunde unverändert ist (also nicht "zu neu").
        public string File(string name, string content = "x")
        {
            string p = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
            System.IO.File.WriteAllText(p, content);
            System.IO.File.SetLastWriteTime(p, DateTime.Now.AddHours(-1));
            return p;
        }

        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }
}
