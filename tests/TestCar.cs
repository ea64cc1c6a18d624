/*
 * Lays out a temporary EDIABAS folder for a test: Bin with a copy of the built stand-in api32.dll
 * and the given car.txt, and Ecu with the given empty description and group files.
 */
using System;
using System.IO;

namespace E36Scan.Tests
{
    static class TestCar
    {
        public static string Make(string car, params string[] ecuFiles)
        {
            string root = Path.Combine(Path.GetTempPath(), "sgscanner-" + Guid.NewGuid().ToString("N"));
            string bin = Path.Combine(root, "EDIABAS", "Bin"), ecu = Path.Combine(root, "EDIABAS", "Ecu");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(ecu);
            File.Copy(BuiltApi32(), Path.Combine(bin, "api32.dll"));
            File.WriteAllText(Path.Combine(bin, "car.txt"), car);
            foreach (string f in ecuFiles) File.WriteAllText(Path.Combine(ecu, f), "");
            return bin;
        }

        public static string EcuOf(string bin) { return Path.Combine(Path.GetDirectoryName(bin), "Ecu"); }

        // stubs/EDIABAS/Bin/api32.dll, gebaut von "make"
        static string BuiltApi32()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "stubs", "EDIABAS", "Bin", "api32.dll");
                if (File.Exists(p)) return p;
            }
            throw new FileNotFoundException("stubs/EDIABAS/Bin/api32.dll fehlt – erst \"make\" ausführen.");
        }
    }
}
