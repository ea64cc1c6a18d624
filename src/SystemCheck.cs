/*
 * Collects the state of the PC's diagnostic setup into a SystemInfo. It locates the runtime and
 * tool folders, counts description and group files, classifies the adapter DLL by hash and
 * embedded strings, reads the port from the XML config and ends with a Windows summary. Each
 * finding becomes a CheckItem with a Level, so a caller can list them in order. Separate helpers
 * list serial ports through WMI and the registry, and rewrite the port entries of the config file.
 * Most lookups swallow their errors and return empty or null, so a missing piece shows up as an
 * item rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace E36Scan
{
    public sealed class SystemInfo
    {
        public string EdiabasBin;       // C:\EDIABAS\Bin
        public string EcuPath;          // C:\EDIABAS\Ecu
        public string InpaBin;          // C:\EC-APPS\INPA\BIN
        /// <summary>
        /// Run sets this back to null when the file is missing, so null here means there is no DLL
        /// to use.
        /// </summary>
        public string Api32Path;        // C:\EDIABAS\Bin\api32.dll (gewählt)
        public string Api32Kind = "";
        /// <summary>
        /// Set only when ClassifyApi32 recognises a known replacement build; it also decides
        /// whether a missing config counts as an error.
        /// </summary>
        public bool Api32IsOurs;
        public string ConfigPath;       // C:\EDIABAS\Bin\EdiabasLib.config
        public string EdiabasVersion = "";
        public string InpaVersion = "";
        /// <summary>
        /// Upper-case hex without separators, the form that is looked up in KnownBuilds.
        /// </summary>
        public string Api32Sha256 = "";
        /// <summary>
        /// Starts empty and is replaced only when ReadConfig loads the file without error.
        /// </summary>
        public Dictionary<string, string> Config =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<CheckItem> Items = new List<CheckItem>();
    }

    public sealed class CheckItem
    {
        public string Name, Value;
        public Level Level;
        public CheckItem(string name, string value, Level level) { Name = name; Value = value; Level = level; }
    }

    /// <summary>
    /// Info marks facts that carry no verdict, such as the Windows line.
    /// </summary>
    public enum Level { Ok, Warn, Error, Info }

    public sealed class ComPortInfo
    {
        public string Port;
        public string Description = "";
        public string Chip = "";        // "FTDI", "CH340/CH341", "Silicon Labs CP210x", "Prolific PL2303"
        /// <summary>
        /// Stays null unless ComPorts finds an integer latency timer value in the registry for this
        /// port.
        /// </summary>
        public int? LatencyMs;
        public override string ToString()
        {
            // Port name, followed by the description after a dash when one is known.
            string s = Port;
            if (Description.Length > 0) s += " – " + Description;
            return s;
        }
    }

    public static class SystemCheck
    {
        // SHA-256 bekannter Builds der Ersatz-DLL mit ihrer Bezeichnung.
        public static readonly Dictionary<string, string> KnownBuilds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "F42FEB38402572BAABABB181BA71A15E0A9E1C261BE06AD17E7573D52D05F293", "Version 1.0 vom Dezember 2026" },
                { "22C74C53128D6CBC78DD444CDC6B0102F59A6F8A20AAE3006B0BBC0343C78430", "Testversion vom 06.12.2026" }
            };

        /// <summary>
        /// Checks for the Ecu folder, the DLL and the config all need EdiabasBin, so they are
        /// skipped when it is not found, leaving EcuPath, Api32Path and ConfigPath null.
        /// </summary>
        public static SystemInfo Run()
        {
            var si = new SystemInfo();

            si.EdiabasBin = FindEdiabasBin();
            if (si.EdiabasBin == null)
            {
                si.Items.Add(new CheckItem("EDIABAS", "nicht gefunden (erwartet in C:\\EDIABAS\\Bin)", Level.Error));
            }
            else
            {
                // Version from ebas32.dll, falling back to ebas32.exe; empty when neither file has
                // version information.
                si.EdiabasVersion = FileVersion(Path.Combine(si.EdiabasBin, "ebas32.dll"));
                if (si.EdiabasVersion.Length == 0) si.EdiabasVersion = FileVersion(Path.Combine(si.EdiabasBin, "ebas32.exe"));
                si.Items.Add(new CheckItem("EDIABAS", Anon(si.EdiabasBin) +
                    ", Version " + Or(si.EdiabasVersion, "unbekannt"), Level.Ok));

                // The Ecu folder sits next to Bin: for example C:\EDIABAS\Bin gives
                // C:\EDIABAS\Ecu.
                si.EcuPath = Path.Combine(Path.GetDirectoryName(si.EdiabasBin), "Ecu");
                int prg = Directory.Exists(si.EcuPath) ? Directory.GetFiles(si.EcuPath, "*.prg").Length : 0;
                int grp = Directory.Exists(si.EcuPath) ? Directory.GetFiles(si.EcuPath, "*.grp").Length : 0;
                // Both counts must be non-zero for Ok; if either is zero the item is an Error.
                si.Items.Add(new CheckItem("SGBD-Dateien", string.Format("{0} SGBDs, {1} Gruppendateien", prg, grp),
                    prg > 0 && grp > 0 ? Level.Ok : Level.Error));

                si.Api32Path = Path.Combine(si.EdiabasBin, "api32.dll");
                if (!File.Exists(si.Api32Path))
                {
                    si.Items.Add(new CheckItem("api32.dll", "fehlt", Level.Error));
                    si.Api32Path = null;
                }
                else
                {
                    ClassifyApi32(si);
                    si.Items.Add(new CheckItem("api32.dll", si.Api32Kind, si.Api32IsOurs ? Level.Ok : Level.Warn));
                }

                si.ConfigPath = Path.Combine(si.EdiabasBin, "EdiabasLib.config");
                if (File.Exists(si.ConfigPath))
                {
                    try
                    {
                        si.Config = ReadConfig(si.ConfigPath);
                        string iface = Get(si.Config, "Interface");
                        // The port key depends on the interface: a value starting with ADS reads
                        // AdsComPort, anything else reads ObdComPort. An empty interface yields
                        // Warn.
                        string port = iface.StartsWith("ADS", StringComparison.OrdinalIgnoreCase)
                            ? Get(si.Config, "AdsComPort") : Get(si.Config, "ObdComPort");
                        si.Items.Add(new CheckItem("EdiabasLib.config", "Interface " + Or(iface, "?") +
                            ", Port " + Or(port, "?"), iface.Length > 0 ? Level.Ok : Level.Warn));
                    }
                    catch (Exception e)
                    {
                        si.Items.Add(new CheckItem("EdiabasLib.config", "nicht lesbar: " + e.Message, Level.Error));
                    }
                }
                else
                {
                    si.ConfigPath = null;
                    // A missing config is an error only when Api32IsOurs is set, otherwise it is
                    // just Info; Api32IsOurs stays false when the DLL itself is missing.
                    si.Items.Add(new CheckItem("EdiabasLib.config", "fehlt",
                        si.Api32IsOurs ? Level.Error : Level.Info));
                }
            }

            si.InpaBin = FindInpaBin();
            if (si.InpaBin == null)
            {
                si.Items.Add(new CheckItem("INPA", "nicht gefunden (erwartet in C:\\EC-APPS\\INPA\\BIN)", Level.Warn));
            }
            else
            {
                si.InpaVersion = FileVersion(Path.Combine(si.InpaBin, "INPALOAD.exe"));
                // Versions beginning with 5 or 6 count as Ok; for example "5.0.2" is Ok, while
                // "4.7" or an empty version gives Warn.
                bool supportedVersion = si.InpaVersion.StartsWith("5", StringComparison.Ordinal) ||
                                        si.InpaVersion.StartsWith("6", StringComparison.Ordinal);
                si.Items.Add(new CheckItem("INPA", Anon(si.InpaBin) + ", Version " +
                    Or(si.InpaVersion, "unbekannt"), supportedVersion ? Level.Ok : Level.Warn));
            }

            si.Items.Add(new CheckItem("Windows", WindowsText(), Level.Info));
            return si;
        }

        private static string FindEdiabasBin()
        {
            // Fixed folders come first, then every PATH entry trimmed of spaces and quotes; the
            // first folder holding either DLL wins and is returned as a full path.
            var candidates = new List<string> { @"C:\EDIABAS\Bin", @"C:\EC-APPS\EDIABAS\Bin", @"D:\EDIABAS\Bin" };
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var p in path.Split(';'))
            {
                string t = p.Trim().Trim('"');
                if (t.Length > 0) candidates.Add(t);
            }
            foreach (var dir in candidates)
            {
                // An invalid PATH entry can make the path calls throw; the empty catch skips it.
                try
                {
                    if (File.Exists(Path.Combine(dir, "api32.dll")) ||
                        File.Exists(Path.Combine(dir, "ebas32.dll")))
                        return Path.GetFullPath(dir);
                }
                catch { }
            }
            return null;
        }

        private static string FindInpaBin()
        {
            // Only these fixed folders are checked, in order; PATH is not searched.
            var candidates = new[] { @"C:\EC-APPS\INPA\BIN", @"D:\EC-APPS\INPA\BIN", @"C:\INPA\BIN" };
            foreach (var dir in candidates)
                if (File.Exists(Path.Combine(dir, "INPALOAD.exe"))) return dir;
            return null;
        }

        private static void ClassifyApi32(SystemInfo si)
        {
            // The whole file is read into memory, both for hashing and for the string search.
            byte[] bytes = File.ReadAllBytes(si.Api32Path);
            using (var sha = SHA256.Create())
                si.Api32Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");

            // Code page 28591 maps each byte to exactly one character, so single-byte text inside
            // the binary can be searched directly.
            string ascii = System.Text.Encoding.GetEncoding(28591).GetString(bytes);
            // UTF-16 text can start at an even or an odd byte offset, so the bytes are decoded
            // twice, the second time shifted by one byte, and both results are searched; an empty
            // file has no shifted part.
            string unicode = System.Text.Encoding.Unicode.GetString(bytes) +
                             (bytes.Length > 0 ? System.Text.Encoding.Unicode.GetString(bytes, 1, bytes.Length - 1) : "");
            bool ediabasLibBased = ascii.Contains("EdiabasLib") || unicode.Contains("EdiabasLib");
            // The DLL counts as known if its hash is listed or either of two marker strings
            // appears in any decoding; ediabasLibBased only needs the library name.
            bool known = KnownBuilds.ContainsKey(si.Api32Sha256) ||
                         unicode.Contains("bridanex.de") || ascii.Contains("bridanex.de") ||
                         ascii.Contains("Api32Core") || unicode.Contains("Api32Core");
            string ver = FileVersion(si.Api32Path);
            // Size in mebibytes: 2,621,440 bytes gives 2.5, shown as "2.5 MB".
            double mb = bytes.Length / 1048576.0;

            // Known takes precedence over ediabasLibBased, and only known sets Api32IsOurs.
            if (known)
            {
                si.Api32IsOurs = true;
                string what, label;
                // A hash that is not listed but carries the marker strings still counts as known
                // and is labelled as a build missing from the list.
                what = KnownBuilds.TryGetValue(si.Api32Sha256, out label) ? label : "Build nicht in der Liste";
                si.Api32Kind = string.Format("Ersatz-DLL inpa-win11 von bridanex.de ({0:0.0} MB, {1})", mb, what);
            }
            else if (ediabasLibBased)
            {
                si.Api32Kind = string.Format("EdiabasLib-basierte DLL, aber nicht die von bridanex.de ({0:0.0} MB)", mb);
            }
            else
            {
                // Without any marker the DLL is reported as the stock one, with its file version
                // appended when there is one.
                si.Api32Kind = "Original-DLL von BMW" + (ver.Length > 0 ? " " + ver : "") +
                    " – braucht echtes ADS am COM-Port";
            }
        }

        /// <summary>
        /// Every appSettings/add element becomes a key-value pair; a later duplicate key overwrites
        /// an earlier one, and a missing attribute gives an empty string. Load errors reach the
        /// caller, and Run catches them.
        /// </summary>
        public static Dictionary<string, string> ReadConfig(string path)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var doc = new System.Xml.XmlDocument();
            doc.Load(path);
            foreach (System.Xml.XmlElement el in doc.SelectNodes("//appSettings/add"))
                d[el.GetAttribute("key")] = el.GetAttribute("value");
            return d;
        }

        public static void WriteComPort(string path, string port)
        {
            // Whitespace is preserved so the file keeps its layout. Both port keys get the same
            // value: ObdComPort is created when absent, while AdsComPort is only updated when it
            // already exists.
            var doc = new System.Xml.XmlDocument { PreserveWhitespace = true };
            doc.Load(path);
            // Throws before anything is written when there is no appSettings element.
            var app = (System.Xml.XmlElement)doc.SelectSingleNode("//appSettings")
                ?? throw new InvalidDataException("appSettings fehlt in EdiabasLib.config");
            foreach (string key in new[] { "ObdComPort", "AdsComPort" })
            {
                var el = (System.Xml.XmlElement)app.SelectSingleNode("add[@key='" + key + "']");
                if (el == null)
                {
                    if (key == "AdsComPort") continue;
                    el = doc.CreateElement("add");
                    el.SetAttribute("key", key);
                    app.AppendChild(el);
                }
                el.SetAttribute("value", port);
            }
            // The document is saved to a temporary file first and then copied over the original,
            // so a failed save leaves the original untouched.
            string tmp = path + ".tmp";
            doc.Save(tmp);
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }

        // Alle COM-Ports mit Beschreibung und, bei FTDI-Geräten, der eingestellten
        // USB-Verzögerung.
        public static List<ComPortInfo> ComPorts()
        {
            var found = new List<ComPortInfo>();
            // Distinct removes duplicate names from the port list.
            var names = SerialPort.GetPortNames().Distinct().ToList();
            var desc = new Dictionary<string, (string Name, string Mfr, string Pnp)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // WMI lists devices whose display name contains "(COM"; if the query fails, desc
                // stays empty and the ports are still listed, only without descriptions.
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, Manufacturer, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = o["Name"] as string ?? "";
                        // The last "(COM" is used, so earlier parentheses in the name do no harm:
                        // "USB Serial Port (COM3)" gives port COM3 and description "USB Serial
                        // Port".
                        int i = name.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
                        if (i < 0) continue;
                        string port = name.Substring(i + 1).TrimEnd(')');
                        desc[port] = (name.Substring(0, i).Trim(),
                            o["Manufacturer"] as string ?? "",
                            o["PNPDeviceID"] as string ?? "");
                    }
            }
            catch { }
            // Sorted by the number after the first three characters, so COM10 comes after COM9;
            // names without a number get 999 and go last.
            foreach (var n in names.OrderBy(x => { int t; return int.TryParse(x.Substring(3), out t) ? t : 999; }))
            {
                var info = new ComPortInfo { Port = n };
                (string Name, string Mfr, string Pnp) d;
                if (desc.TryGetValue(n, out d))
                {
                    info.Description = d.Name;
                    info.Chip = ChipFrom(d.Pnp, d.Mfr);
                    // The registry latency lookup is done only for ports whose chip label comes
                    // from the first branch of ChipFrom.
                    if (info.Chip.StartsWith("FTDI", StringComparison.Ordinal))
                        info.LatencyMs = FtdiLatency(n);
                }
                found.Add(info);
            }
            return found;
        }

        private static string ChipFrom(string pnp, string manufacturer)
        {
            // Vendor IDs in the PnP device ID are checked in a fixed order; ACPI-enumerated ports
            // are reported as built in, and anything else falls back to the manufacturer text from
            // WMI.
            string s = pnp.ToUpperInvariant();
            if (s.Contains("VID_0403") || s.StartsWith("FTDIBUS", StringComparison.Ordinal)) return "FTDI";
            if (s.Contains("VID_1A86")) return "CH340/CH341";
            if (s.Contains("VID_10C4")) return "Silicon Labs CP210x";
            if (s.Contains("VID_067B")) return "Prolific PL2303";
            if (s.StartsWith("ACPI", StringComparison.Ordinal)) return "eingebaute serielle Schnittstelle";
            return manufacturer;
        }

        private static int? FtdiLatency(string port)
        {
            try
            {
                // Walks every device under the bus key to find the Device Parameters whose
                // PortName matches, and returns the first LatencyTimer stored as a DWORD, which
                // reads back as int. Any registry error gives null.
                using (var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\FTDIBUS"))
                {
                    if (root == null) return null;
                    foreach (string bus in root.GetSubKeyNames())
                        using (var b = root.OpenSubKey(bus))
                            foreach (string serial in b.GetSubKeyNames())
                                using (var p = b.OpenSubKey(serial + @"\Device Parameters"))
                                {
                                    if (p == null) continue;
                                    if (!string.Equals(p.GetValue("PortName") as string, port,
                                        StringComparison.OrdinalIgnoreCase)) continue;
                                    object lt = p.GetValue("LatencyTimer");
                                    if (lt is int) return (int)lt;
                                }
                }
            }
            catch { }
            return null;
        }

        public static string FileVersion(string path)
        {
            // Returns an empty string for a missing file, a missing version resource or any error,
            // so callers can simply test Length.
            try { return File.Exists(path) ? (FileVersionInfo.GetVersionInfo(path).FileVersion ?? "").Trim() : ""; }
            catch { return ""; }
        }

        public static string WindowsText()
        {
            string name = "", build = "", disp = "";
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    name = k?.GetValue("ProductName") as string ?? "";
                    build = k?.GetValue("CurrentBuildNumber") as string ?? "";
                    disp = k?.GetValue("DisplayVersion") as string ?? "";
                }
            }
            catch { }
            int b;
            // The product name read from the registry is rewritten for builds 22000 and above.
            if (int.TryParse(build, out b) && b >= 22000) name = name.Replace("Windows 10", "Windows 11");
            // The result combines name, display version, build and bitness; empty parts leave
            // extra spaces inside, and only the ends are trimmed.
            return (name + " " + disp + " (Build " + build + "), " +
                    (Environment.Is64BitOperatingSystem ? "64" : "32") + " Bit").Trim();
        }

        public static string WindowsShort()
        {
            string build = "";
            try { using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                build = k?.GetValue("CurrentBuildNumber") as string ?? ""; } catch { }
            int b;
            // Build thresholds: 22000 and up is 11, 10240 and up is 10, 9200 and up is 8, anything
            // lower is 7; an unreadable build gives plain "Windows".
            if (!int.TryParse(build, out b)) return "Windows";
            if (b >= 22000) return "Windows 11";
            if (b >= 10240) return "Windows 10";
            if (b >= 9200) return "Windows 8";
            return "Windows 7";
        }

        // Benutzername über den Profilordner anonymisieren.
        public static string Anon(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only a leading match with the profile folder is replaced: C:\Users\name\Tools
            // becomes %USERPROFILE%\Tools.
            if (!string.IsNullOrEmpty(profile) && path.StartsWith(profile, StringComparison.OrdinalIgnoreCase))
                return "%USERPROFILE%" + path.Substring(profile.Length);
            return path;
        }

        public static string Get(Dictionary<string, string> d, string key)
        {
            // A null dictionary or a missing key gives an empty string, so callers can chain
            // Length and StartsWith checks.
            string v; return d != null && d.TryGetValue(key, out v) ? v : "";
        }

        private static string Or(string s, string fallback) { return string.IsNullOrEmpty(s) ? fallback : s; }
    }
}
