/*
 * Writes the text log of one scan. Each ScanLog creates a new UTF-8 file in the log folder, named
 * after the date and time of the scan, and writes every line through at once, so a scan that is
 * cut off still leaves what it wrote. Step lines carry the time of day as in the status log.
 */
using System;
using System.IO;
using System.Text;

namespace E36Scan
{
    public sealed class ScanLog : IDisposable
    {
        // Dokumente\SGScanner
        public static readonly string Folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), MainForm.AppName);

        private readonly StreamWriter _w;

        public ScanLog()
        {
            Directory.CreateDirectory(Folder);
            Path = System.IO.Path.Combine(Folder,
                string.Format("{0}_{1:yyyy-MM-dd_HHmmss}.txt", MainForm.AppName, DateTime.Now));
            _w = new StreamWriter(Path, false, new UTF8Encoding(true)) { AutoFlush = true };
        }

        public string Path { get; }

        public void Line(string text) { _w.WriteLine(text); }

        // Eine Zeile des Ablaufs, mit Uhrzeit wie im Statusfenster.
        public void Step(string text) { Line(string.Format("{0:HH:mm:ss}  {1}", DateTime.Now, text)); }

        public void Dispose() { _w.Dispose(); }
    }
}
