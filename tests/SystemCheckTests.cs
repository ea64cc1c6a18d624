using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace E36Scan.Tests
{
    // Alle Tests hier setzen PATH und laufen deshalb nacheinander in einer Klasse.
    public class SystemCheckTests
    {
        static string Config(string settings)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  " + settings + "\n</configuration>\n";
        }

        static string ConfigFile(string content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(path, content);
            return path;
        }

        static string Ediabas(string config, string car = "")
        {
            string bin = TestCar.Make(car, "ms410.prg", "kombi36.prg", "d_0012.grp");
            File.WriteAllText(Path.Combine(bin, "EdiabasLib.config"), config);
            return bin;
        }

        static T WithPath<T>(string bin, Func<T> f)
        {
            string old = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ";:" + old);
            try { return f(); }
            finally { Environment.SetEnvironmentVariable("PATH", old); }
        }

        static (string, Level) Item(SystemInfo si, string name)
        {
            var c = si.Items.Single(i => i.Name == name);
            return (c.Value, c.Level);
        }

        [Fact]
        public void Run_FindsEdiabasThroughPath()
        {
            string bin = Ediabas(Config("<appSettings><add key=\"Interface\" value=\"ADS\" />" +
                "<add key=\"AdsComPort\" value=\"COM2\" /><add key=\"ObdComPort\" value=\"COM9\" /></appSettings>"));
            SystemInfo si = WithPath(bin, SystemCheck.Run);

            Assert.Equal(bin, si.EdiabasBin);
            Assert.Equal((bin + ", Version unbekannt", Level.Ok), Item(si, "EDIABAS"));
            Assert.Equal(("2 SGBDs, 1 Gruppendateien", Level.Ok), Item(si, "SGBD-Dateien"));
            Assert.Equal(Path.Combine(bin, "api32.dll"), si.Api32Path);
            Assert.StartsWith("Original-DLL von BMW", Item(si, "api32.dll").Item1);
            Assert.Equal(("Interface ADS, Port COM2", Level.Ok), Item(si, "EdiabasLib.config"));
            Assert.Equal("Windows", si.Items.Last().Name);

            // Eine leere api32.dll (abgebrochenes Kopieren) wird als Prüfpunkt gemeldet.
            File.WriteAllBytes(si.Api32Path, new byte[0]);
            Assert.Equal(Level.Warn, Item(WithPath(bin, SystemCheck.Run), "api32.dll").Item2);
        }

        [Fact]
        public void Run_UnreadableConfig_IsError()
        {
            string bin = Ediabas("<configuration><appSettings>");
            var (value, level) = Item(WithPath(bin, SystemCheck.Run), "EdiabasLib.config");
            Assert.StartsWith("nicht lesbar: ", value);
            Assert.Equal(Level.Error, level);
        }

        [Fact]
        public void WriteComPort_AddsObdComPort_ChangesAdsComPortOnlyWhenPresent()
        {
            string obd = ConfigFile(Config("<appSettings><add key=\"Interface\" value=\"STD:OBD\" /></appSettings>"));
            SystemCheck.WriteComPort(obd, "COM4");
            var c = SystemCheck.ReadConfig(obd);
            Assert.Equal("COM4", c["ObdComPort"]);
            Assert.False(c.ContainsKey("AdsComPort"));

            string ads = ConfigFile(Config("<appSettings><add key=\"Interface\" value=\"ADS\" />" +
                "<add key=\"AdsComPort\" value=\"COM1\" /></appSettings>"));
            SystemCheck.WriteComPort(ads, "COM4");
            c = SystemCheck.ReadConfig(ads);
            Assert.Equal(("COM4", "COM4", "ADS"), (c["AdsComPort"], c["ObdComPort"], c["Interface"]));
        }

        [Fact]
        public void WriteComPort_WithoutAppSettings_ThrowsAndLeavesFile()
        {
            string content = Config("<startup />");
            string path = ConfigFile(content);
            Assert.Throws<InvalidDataException>(() => SystemCheck.WriteComPort(path, "COM4"));
            Assert.Equal(content, File.ReadAllText(path));
        }

        [Fact]
        public void MainForm_ShowsTheSystemCheckAndTheLamps()
        {
            string bin = Ediabas(Config("<appSettings><add key=\"Interface\" value=\"STD:OBD\" /><add key=\"ObdComPort\" value=\"COM9\" /></appSettings>"),
                "UTILITY STATUS_UBATT VARIANTE=UTILITY|STAT_UBATT=11800\nUTILITY STATUS_ZUENDUNG VARIANTE=UTILITY|STAT_ZUENDUNG=0\n");
            File.WriteAllText(Path.Combine(TestCar.EcuOf(bin), "utility.prg"), "");
            var (names, batt, ign, log) = WithPath(bin, () =>
            {
                using (var form = new MainForm())
                {
                    T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    form.Show();
                    // Der erste Status wird erst nach der Systemprüfung gelesen.
                    for (int i = 0; i < 500 && Field<Label>("_lampText").Text == "noch nicht geprüft"; i++) { Application.DoEvents(); Thread.Sleep(20); }
                    var result = (Field<ListView>("_system").Items.Cast<ListViewItem>().Select(l => l.Text + ": " + l.SubItems[1].Text).ToArray(),
                        Field<Lamp>("_batt").On, Field<Lamp>("_ign").On, Field<TextBox>("_log").Text);
                    form.Close();
                    return result;
                }
            });
            Assert.Equal(6, names.Length);
            Assert.StartsWith("EDIABAS: " + bin, names[0]);
            Assert.Equal("EdiabasLib.config: Interface STD:OBD, Port COM9", names[3]);
            Assert.Equal(((bool?)true, (bool?)false), (batt, ign));
            Assert.Contains("Batterie: an, Zündung: aus", log);
        }
    }
}
