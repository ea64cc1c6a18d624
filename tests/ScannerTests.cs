using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace E36Scan.Tests
{
    public class ScannerTests
    {
        static (List<FoundEcu> Found, List<ScanEvent> Events, int Steps) Scan(string car, params string[] ecuFiles)
        {
            string bin = TestCar.Make(car, ecuFiles);
            var events = new List<ScanEvent>();
            using (var api = new Api32(Path.Combine(bin, "api32.dll")))
            {
                var found = Scanner.Run(api, TestCar.EcuOf(bin), events.Add, null, CancellationToken.None);
                return (found, events, Scanner.CountSteps(TestCar.EcuOf(bin)));
            }
        }

        static bool Logged(List<ScanEvent> events, string text)
        {
            return events.Any(e => e.Text.Contains(text));
        }

        [Fact]
        public void Run_FindsByGroupAndIdentTest_ListsTwiceReachedUnitOnce_SkipsIncomplete()
        {
            var (found, events, steps) = Scan(
                "D_0010 IDENT VARIANTE=MS410|ID_BMW_NR=1429861;ID_LIEF_NR=7;ID_DATUM_KW=12;ID_DATUM_JAHR=97;JOB_STATUS=OKAY\n" +
                "D_0012 IDENT VARIANTE=MS410|ID_BMW_NR=1429861;ID_LIEF_NR=7;ID_DATUM_KW=12;ID_DATUM_JAHR=97;JOB_STATUS=OKAY\n" +
                "D_0032 IDENT VARIANTE=GS20|ID_BMW_NR=1423455;ID_LIEF_NR=;JOB_STATUS=OKAY\n" +
                "D_0040 IDENT VARIANTE=XYZ|ID_BMW_NR=5;ID_LIEF_TEXT=Foo\n" +
                "KOMBI36 IDENT VARIANTE=KOMBI36|ID_BMW_NR=8360123;ID_LIEF_NR=9;ID_LIEF_TEXT=VDO;ID_DATUM=01.02.1996;JOB_STATUS=OKAY\n",
                "d_0010.grp", "d_0012.grp", "d_0032.grp", "d_0040.grp", "ms410.prg", "kombi36.prg");

            Assert.Equal(new[] { "MS410", "XYZ", "KOMBI36" }, found.Select(f => f.Sgbd));
            var dme = found[0];
            Assert.Equal(("Antrieb", "Motorelektronik (DME)", "0x10", "Gruppenerkennung"), (dme.Group, dme.Name, dme.Address, dme.Method));
            Assert.Equal(("1429861", "7", "12/97"), (dme.PartNo, dme.Supplier, dme.Date));
            Assert.Equal(("Weitere", "Steuergerät 0x40"), (found[1].Group, found[1].Name));
            var kombi = found[2];
            Assert.Equal(("Ident-Test", "", "VDO", "01.02.1996"), (kombi.Method, kombi.Address, kombi.Supplier, kombi.Date));
            Assert.True(Logged(events, "0x12: MS410 ist ein schon gefundenes Steuergerät"));
            Assert.True(Logged(events, "0x32: Antwort von GS20 unvollständig"));
            Assert.Equal(6, steps);
            Assert.Equal((steps, steps), (events.Last().Done, events.Last().Total));
            Assert.Equal(3, events.Count(e => e.Found != null));
        }

        [Fact]
        public void Run_UnitThatDoesNotAnswer_StopsItsIdentTest()
        {
            var (found, events, _) = Scan(
                "DME33 IDENT VARIANTE=DME33|ID_BMW_NR=1;ID_LIEF_NR=2\n", "ms410.prg", "dme33.prg");
            Assert.Empty(found);
            Assert.True(Logged(events, "MS410: keine Antwort"));
        }

        [Fact]
        public void Run_DescribesMissingSgbdAndMissingIdentJob()
        {
            var (found, events, steps) = Scan(
                "D_0010 IDENT !92 SYS-0002: SG-Beschreibungsdatei nicht gefunden\n" +
                "D_0012 IDENT !98 SYS-0008: Job nicht gefunden\n", "d_0010.grp", "d_0012.grp");
            Assert.Empty(found);
            Assert.True(Logged(events, "0x10: Gruppendatei verweist auf eine SGBD, die im Ecu-Ordner fehlt (SYS-0002: SG-Beschreibungsdatei nicht gefunden (Code 92))"));
            Assert.True(Logged(events, "0x12: SGBD hat keinen IDENT-Job"));
            Assert.Equal(2, events.Last().Done);
        }

        [Fact]
        public void Run_AdapterError_Throws()
        {
            var e = Assert.Throws<AdapterException>(() =>
                Scan("D_0012 IDENT !12 IFH-0002: Interface antwortet nicht\n", "d_0012.grp"));
            Assert.StartsWith("Problem mit Interface oder COM-Port: IFH-0002: Interface antwortet nicht (Code 12).", e.Message);
        }

        [Fact]
        public void Run_Cancelled_Throws()
        {
            string bin = TestCar.Make("DELAY 5000\n", "d_0012.grp");
            using (var api = new Api32(Path.Combine(bin, "api32.dll")))
            using (var cts = new CancellationTokenSource(200))
                Assert.ThrowsAny<OperationCanceledException>(() =>
                    Scanner.Run(api, TestCar.EcuOf(bin), e => { }, null, cts.Token));
        }
    }
}
