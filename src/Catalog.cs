/*
 * Holds the fixed table of the E36 and Z3 control units that the scan's second pass knows by name.
 * Each entry carries its group, its German name and the description files that can answer for it,
 * in the order to try. Load marks on each entry which of those files lie in the Ecu folder, and
 * Find looks an entry up by any of its description files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace E36Scan
{
    // Namentlich bekannte Steuergeräte der E36- und Z3-Modelle mit ihren SGBDs.
    public static class Catalog
    {
        public sealed class Entry
        {
            public string Group, Name;
            public string[] Sgbds;
            /// <summary>
            /// Those of Sgbds whose .prg lies in the Ecu folder, in the order of Sgbds.
            /// </summary>
            public List<string> Available = new List<string>();
        }

        /// <summary>
        /// Order of the groups on the result card; "Weitere", which Scanner gives to units it
        /// cannot place, comes last.
        /// </summary>
        public static readonly string[] Groups = { "Antrieb", "Fahrwerk", "Sicherheit", "Karosserie", "Weitere" };

        /// <summary>
        /// File names are compared without case; a missing folder leaves every entry without an
        /// available description file.
        /// </summary>
        public static List<Entry> Load(string ecuPath)
        {
            var prg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(ecuPath))
                foreach (string f in Directory.GetFiles(ecuPath, "*.prg"))
                    prg.Add(Path.GetFileNameWithoutExtension(f));
            return Table.Select(t => new Entry
            {
                Group = t.Item1, Name = t.Item2, Sgbds = t.Item3,
                Available = t.Item3.Where(prg.Contains).ToList()
            }).ToList();
        }

        // Eintrag, zu dem die SGBD gehört, sonst null.
        public static Entry Find(List<Entry> catalog, string sgbd)
        {
            return catalog.FirstOrDefault(e => e.Sgbds.Contains(sgbd, StringComparer.OrdinalIgnoreCase));
        }

        private static readonly (string, string, string[])[] Table =
        {
            ("Antrieb", "Motorelektronik (DME)", new[] { "MS410", "MS411", "DME331", "DME33", "DME17" }),
            ("Antrieb", "Dieselelektronik (DDE)", new[] { "DDE30", "DDE21" }),
            ("Antrieb", "Getriebesteuerung (EGS)", new[] { "GS20", "GS8_2" }),
            ("Fahrwerk", "ABS/ASC", new[] { "ABS_ASC5", "ABS5" }),
            ("Sicherheit", "Airbag", new[] { "MRS3", "AIRBAG" }),
            ("Sicherheit", "Wegfahrsperre (EWS)", new[] { "EWS3", "EWS2" }),
            ("Karosserie", "Grundmodul (GM)", new[] { "GM3", "ZKE3" }),
            ("Karosserie", "Kombiinstrument", new[] { "KOMBI36" }),
            ("Karosserie", "Klimaautomatik (IHKA)", new[] { "IHKA36", "IHKR36" }),
            ("Karosserie", "Lichtmodul (LCM)", new[] { "LCM", "LSZ" }),
            ("Karosserie", "Check-Control (CCM)", new[] { "CCM" })
        };
    }
}
