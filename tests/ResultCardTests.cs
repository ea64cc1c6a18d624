using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace E36Scan.Tests
{
    public class ResultCardTests
    {
        static Size SaveAndLoad(int units)
        {
            var data = new CardData
            {
                Vehicle = "E36 Coupé 328i", Year = "1997", Adapter = "ADS/OBD", ToolVersion = "1.0.0",
                Date = DateTime.Now, Duration = TimeSpan.FromSeconds(75),
                Ecus = Enumerable.Range(0, units).Select(i => new FoundEcu { Name = "SG " + i, Sgbd = "S" + i }).ToList()
            };
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            try
            {
                ResultCard.Save(data, path);
                using (var img = Image.FromFile(path)) return img.Size;
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Save_WritesPng_TallerWithMoreUnits()
        {
            Size one = SaveAndLoad(1), five = SaveAndLoad(5);
            Assert.Equal(one.Width, five.Width);
            Assert.True(five.Height > one.Height);
        }
    }
}
