using System.IO;
using System.Threading;
using Xunit;

namespace E36Scan.Tests
{
    public class Api32Tests
    {
        static Api32 Open(string car)
        {
            return new Api32(Path.Combine(TestCar.Make(car, "d_0012.grp"), "api32.dll"));
        }

        [Fact]
        public void Run_ReadsSetsVariantAndLastJobStatus_SkipsBinary()
        {
            using (var api = Open("D_0012 IDENT VARIANTE=MS410;JOB_STATUS=OKAY|ID_BMW_NR=1429861;_TEL=<0A 12>;JOB_STATUS=OKAY|JOB_STATUS=ERROR_ECU_NACK"))
            {
                JobResult r = api.Run("d_0012", "IDENT");
                Assert.Equal(0, r.ErrorCode);
                Assert.Equal(3, r.Sets.Count);
                Assert.Equal("MS410", r.Variant);
                Assert.Equal("1429861", r.Sets[1]["id_bmw_nr"]);
                Assert.False(r.Sets[1].ContainsKey("_TEL"));
                Assert.Equal("ERROR_ECU_NACK", r.JobStatus);
                Assert.False(r.Ok);
            }
        }

        [Fact]
        public void Run_Error_ReportsCodeAndText()
        {
            using (var api = Open("D_0012 IDENT !12 IFH-0002: Interface antwortet nicht"))
            {
                JobResult r = api.Run("D_0012", "IDENT");
                Assert.Equal(12, r.ErrorCode);
                Assert.Equal("IFH-0002: Interface antwortet nicht", r.ErrorText);
                Assert.True(r.AdapterProblem);
                Assert.Empty(r.Sets);
                Assert.False(r.Ok);
            }
        }

        [Fact]
        public void Run_TimeoutAndCancel_EndInMinusOne()
        {
            using (var api = Open("DELAY 5000\nD_0012 IDENT VARIANTE=MS410|ID_BMW_NR=1"))
            {
                JobResult r = api.Run("D_0012", "IDENT", "", 100);
                Assert.Equal(-1, r.ErrorCode);
                Assert.Equal("Zeitueberschreitung", r.ErrorText);

                using (var cts = new CancellationTokenSource(100))
                    r = api.Run("D_0012", "IDENT", "", 60000, cts.Token);
                Assert.Equal(-1, r.ErrorCode);
                Assert.Equal("abgebrochen", r.ErrorText);
            }
        }
    }
}
