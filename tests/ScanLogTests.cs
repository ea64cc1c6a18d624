using System.IO;
using Xunit;

namespace E36Scan.Tests
{
    public class ScanLogTests
    {
        [Fact]
        public void LinesAndTimedSteps_InFileAfterDispose()
        {
            string path;
            using (var log = new ScanLog())
            {
                path = log.Path;
                log.Line("Fahrzeug:       E36 Limousine 328i");
                log.Step("Gefunden: Kombiinstrument (KOMBI36)");
            }
            try
            {
                Assert.Equal(ScanLog.Folder, Path.GetDirectoryName(path));
                Assert.Matches(@"^SGScanner_\d{4}-\d\d-\d\d_\d{6}\.txt$", Path.GetFileName(path));
                string[] lines = File.ReadAllLines(path);
                Assert.Equal("Fahrzeug:       E36 Limousine 328i", lines[0]);
                Assert.Matches(@"^\d\d:\d\d:\d\d  Gefunden: Kombiinstrument \(KOMBI36\)$", lines[1]);
            }
            finally { File.Delete(path); }
        }
    }
}
