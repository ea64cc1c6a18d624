/*
 * Probes the car's control units in two passes and returns those it could identify. The first pass
 * runs the IDENT job on every group file whose name carries an address. The second pass tries, one
 * description file at a time, each catalog entry that has description files present and was not
 * already found. Progress events carry done and total counts, and CountSteps computes the same
 * total so a caller can size its progress display before calling Run. An adapter problem ends the
 * scan with an exception; every other failed probe is logged, counted as done and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace E36Scan
{
    public static class Scanner
    {
        /// <summary>
        /// Matches upper-cased names such as D_0012 and captures the two hex digits after D_00 as
        /// the address; other group files are ignored.
        /// </summary>
        private static readonly Regex AddressGroup = new Regex(@"^D_00([0-9A-F]{2})$",
            RegexOptions.IgnoreCase);

        // Gruppendateien D_00xx mit ihrer Adresse, nach Namen sortiert.
        public static List<(string File, string Address)> AddressGroups(string ecuPath)
        {
            if (!System.IO.Directory.Exists(ecuPath)) return new List<(string, string)>();
            // Names are upper-cased before matching and sorting, so the scan order follows the
            // name whatever the case on disk; a missing folder gives an empty list instead of an
            // exception.
            return System.IO.Directory.GetFiles(ecuPath, "*.grp")
                .Select(f => System.IO.Path.GetFileNameWithoutExtension(f).ToUpperInvariant())
                .Select(n => (n, m: AddressGroup.Match(n)))
                .Where(x => x.m.Success)
                .Select(x => (x.n, x.m.Groups[1].Value))
                .OrderBy(x => x.n)
                .ToList();
        }

        // Adressgruppen plus die bekannten Steuergeräte mit vorhandener SGBD.
        public static int CountSteps(string ecuPath)
        {
            // Must count exactly as Run does (groups plus catalog entries with at least one
            // available description) so that progress reaches total at the end of the scan.
            return AddressGroups(ecuPath).Count +
                Catalog.Load(ecuPath).Count(e => e.Available.Count > 0);
        }

        public static List<FoundEcu> Run(Api32 api, string ecuPath,
            Action<ScanEvent> report, Action betweenSteps, CancellationToken ct)
        {
            var found = new List<FoundEcu>();
            var groups = AddressGroups(ecuPath);
            var catalog = Catalog.Load(ecuPath);
            var withSgbd = catalog.Where(e => e.Available.Count > 0).ToList();
            // done rises once per group and once per catalog entry, skipped ones included, so it
            // ends equal to total.
            int total = groups.Count + withSgbd.Count;
            int done = 0;

            // The local helper captures done and total, so each log line carries the progress
            // values current at the moment it is written.
            void Log(string text) =>
                report(new ScanEvent { Done = done, Total = total, Text = text, LogOnly = true });

            foreach (var (file, address) in groups)
            {
                ct.ThrowIfCancellationRequested();
                if (betweenSteps != null) betweenSteps();
                report(new ScanEvent { Done = done, Total = total,
                    Text = "Adresse 0x" + address + ": Gruppenerkennung (" + file + ")" });

                var r = api.Run(file, "IDENT", "", 60000, ct);
                // Cancellation is checked again after the job, so a cancel during a long job stops
                // the scan before its result is used.
                ct.ThrowIfCancellationRequested();
                // Check throws only on adapter trouble, ending the whole scan; every later failure
                // in this loop is logged and skipped.
                Check(r);

                if (r.ErrorCode != 0)
                {
                    Log("  0x" + address + ": " + Describe(r));
                    done++;
                    continue;
                }
                var ident = IdentValues(r);
                // When the reply names no variant, the group file name is used as the description
                // name.
                string variant = r.Variant.Length > 0 ? r.Variant : file;
                // At least two non-empty identification values are required; for example, a reply
                // with only one filled value is logged as incomplete and not counted.
                if (!r.Ok || ident.Count(kv => kv.Value.Length > 0) < 2)
                {
                    Log("  0x" + address + ": Antwort von " + variant + " unvollständig (" +
                        Or(r.JobStatus, "keine Kennung") + ") – nicht gezählt");
                    done++;
                    continue;
                }
                // A unit reached through two groups is listed once: it matches an earlier find by
                // description name (ignoring case) or by SamePart on its identification data.
                if (found.Any(f => f.Sgbd.Equals(variant, StringComparison.OrdinalIgnoreCase) ||
                                   SamePart(f.Ident, ident)))
                {
                    Log("  0x" + address + ": " + variant + " ist ein schon gefundenes Steuergerät");
                    done++;
                    continue;
                }
                // A catalog entry, if one exists, supplies group and name; otherwise the unit goes
                // under "Weitere" with a name built from its address.
                var entry = Catalog.Find(catalog, variant);
                var ecu = new FoundEcu
                {
                    Group = entry?.Group ?? "Weitere",
                    Name = entry?.Name ?? "Steuergerät 0x" + address,
                    Sgbd = variant,
                    Address = "0x" + address,
                    Method = "Gruppenerkennung",
                    Ident = ident
                };
                found.Add(ecu);
                done++;
                report(new ScanEvent { Done = done, Total = total,
                    Text = "Gefunden: " + ecu.Name + " (" + variant + ") an 0x" + address,
                    Found = ecu });
            }

            // 2. Namentlich bekannte Steuergeräte, deren Adresse nicht in der Gruppendatei stand
            foreach (var entry in withSgbd)
            {
                ct.ThrowIfCancellationRequested();
                // Entries whose description files already produced a find in the first pass are
                // skipped but still counted as done.
                if (found.Any(f => entry.Sgbds.Contains(f.Sgbd, StringComparer.OrdinalIgnoreCase)))
                {
                    done++;
                    continue;
                }
                if (betweenSteps != null) betweenSteps();
                report(new ScanEvent { Done = done, Total = total, Text = entry.Name + ": Ident-Test" });

                FoundEcu hit = null;
                // Each available description file is tried in order, and the first one with a
                // complete identification wins.
                foreach (var sgbd in entry.Available)
                {
                    ct.ThrowIfCancellationRequested();
                    var r = api.Run(sgbd, "IDENT", "", 60000, ct);
                    ct.ThrowIfCancellationRequested();
                    Check(r);
                    var ident = r.ErrorCode == 0 ? IdentValues(r) : null;
                    if (r.ErrorCode == 0 && r.Ok &&
                        ident.Count(kv => kv.Value.Length > 0) >= 2)
                    {
                        hit = new FoundEcu { Group = entry.Group, Name = entry.Name,
                            Sgbd = sgbd, Method = "Ident-Test", Ident = ident };
                        break;
                    }
                    // A missing reply stops trying further description files for this entry; any
                    // other failure moves on to the next file.
                    if (r.NoResponse)
                    {
                        Log("  " + sgbd + ": keine Antwort");
                        break;
                    }
                    Log("  " + sgbd + ": " + (r.ErrorCode != 0
                        ? Describe(r) : Or(r.JobStatus, "Kennung unvollständig")) + " – nicht gezählt");
                }
                // A new description name can still reach a unit found earlier under another name,
                // so the identification data is compared as well.
                if (hit != null && found.Any(f => SamePart(f.Ident, hit.Ident)))
                {
                    Log("  " + hit.Name + " (" + hit.Sgbd + ") ist ein schon gefundenes Steuergerät");
                    hit = null;
                }
                done++;
                if (hit != null)
                {
                    found.Add(hit);
                    report(new ScanEvent { Done = done, Total = total,
                        Text = "Gefunden: " + hit.Name + " (" + hit.Sgbd + ")", Found = hit });
                }
            }

            report(new ScanEvent { Done = total, Total = total,
                Text = string.Format("Fertig: {0} Steuergeräte gefunden", found.Count) });
            return found;
        }

        private static void Check(JobResult r)
        {
            // Only adapter problems throw; the message asks the user to check the port, the cable
            // and the config setting.
            if (r.AdapterProblem)
                throw new AdapterException(
                    string.Format("Problem mit Interface oder COM-Port: {0} (Code {1}). ",
                        r.ErrorText, r.ErrorCode) +
                    "COM-Port, Kabel und Einstellung in EdiabasLib.config prüfen.");
        }

        private static string Describe(JobResult r)
        {
            // NoResponse takes precedence over the error code.
            if (r.NoResponse) return "keine Antwort";
            switch (r.ErrorCode)
            {
                case 16: return "Protokoll mit diesem Interface nicht möglich (" + r.ShortError + ")";
                case 92: return "Gruppendatei verweist auf eine SGBD, die im Ecu-Ordner fehlt (" + r.ShortError + ")";
                case 98: return "SGBD hat keinen IDENT-Job, keine Aussage möglich (" + r.ShortError + ")";
                default: return r.ShortError;
            }
        }

        // Kennungswerte: alle Ergebnisse ab dem ersten Satz außer JOB_STATUS und internen (_…)
        private static Dictionary<string, string> IdentValues(JobResult r)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are compared ignoring case, and a key already present is never overwritten, so
            // the earliest set wins for duplicates.
            for (int i = 1; i < r.Sets.Count; i++)
                foreach (var kv in r.Sets[i])
                    if (kv.Key != "JOB_STATUS" && !kv.Key.StartsWith("_", StringComparison.Ordinal)
                        && !d.ContainsKey(kv.Key))
                        d[kv.Key] = kv.Value;
            return d;
        }

        private static bool SamePart(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            string x, y;
            // When a's part number is non-empty it alone decides; equal numbers mean the same part
            // even if other values differ.
            if (a.TryGetValue("ID_BMW_NR", out x) && b.TryGetValue("ID_BMW_NR", out y) && x.Length > 0)
                return x == y;
            // Without part numbers, at least three shared keys are needed and all must have equal
            // values; two shared keys never match.
            var common = a.Keys.Intersect(b.Keys).ToList();
            return common.Count >= 3 && common.All(k => a[k] == b[k]);
        }

        private static string Or(string s, string f) { return string.IsNullOrEmpty(s) ? f : s; }
    }
}

namespace E36Scan
{
    /// <summary>
    /// One identified control unit. PartNo, Supplier and Date are read from Ident and give ""
    /// where the unit did not tell them.
    /// </summary>
    public sealed class FoundEcu
    {
        public string Group = "", Name = "", Sgbd = "", Address = "", Method = "";
        public Dictionary<string, string> Ident =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string PartNo { get { return Value("ID_BMW_NR"); } }

        // Herstellername, sonst Herstellernummer.
        public string Supplier
        {
            get { string t = Value("ID_LIEF_TEXT"); return t.Length > 0 ? t : Value("ID_LIEF_NR"); }
        }

        // Fertigungsdatum, sonst Kalenderwoche/Jahr.
        public string Date
        {
            get
            {
                string d = Value("ID_DATUM"), kw = Value("ID_DATUM_KW"), y = Value("ID_DATUM_JAHR");
                if (d.Length > 0) return d;
                return kw.Length > 0 && y.Length > 0 ? kw + "/" + y : "";
            }
        }

        private string Value(string key) { return SystemCheck.Get(Ident, key); }
    }

    /// <summary>
    /// Progress of a scan. LogOnly lines go to the log but leave the status line alone, and Found
    /// is set only on the event of a new find.
    /// </summary>
    public sealed class ScanEvent
    {
        public int Done, Total;
        public string Text = "";
        public bool LogOnly;
        public FoundEcu Found;
    }

    /// <summary>Interface or COM port failed; ends the whole scan.</summary>
    public sealed class AdapterException : Exception
    {
        public AdapterException(string message) : base(message) { }
    }
}
