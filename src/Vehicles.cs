/*
 * Builds the model choice lists. All expands each body style with each of its engines into one
 * entry, appends the fixed roadster and coupé list and ends with the Other option, which asks for
 * details in the notes. Years gives each year from 1990 to 2002 as a string.
 */
using System.Collections.Generic;

namespace E36Scan
{
    // Modellauswahl: Karosserie und Motor der E36- und Z3-Modelle.
    public static class Vehicles
    {
        public const string Other = "Anderes Modell (bitte in den Notizen angeben)";

        public static List<string> All()
        {
            var list = new List<string>();
            // Entries follow array order, bodies first and then engines within each body, so the
            // list is grouped by body.
            foreach (var b in Bodies)
                foreach (string e in b.Item2) list.Add("E36 " + b.Item1 + " " + e);
            foreach (string z in Z3) list.Add(z);
            list.Add(Other);
            return list;
        }

        public static List<string> Years()
        {
            var l = new List<string>();
            // Inclusive range, giving 13 entries.
            for (int y = 1990; y <= 2002; y++) l.Add(y.ToString());
            return l;
        }

        /// <summary>
        /// Each tuple pairs a body name with its engines; an engine listed under several bodies
        /// becomes a separate entry for each.
        /// </summary>
        private static readonly (string, string[])[] Bodies =
        {
            ("Limousine", new[] { "316i", "318i", "318is", "320i", "323i", "325i", "328i", "M3",
                                  "318tds", "325td", "325tds" }),
            ("Coupé", new[] { "316i", "318is", "320i", "323i", "325i", "328i", "M3" }),
            ("Cabrio", new[] { "318i", "320i", "323i", "325i", "328i", "M3" }),
            ("Touring", new[] { "316i", "318i", "320i", "323i", "328i", "318tds", "325tds" }),
            ("Compact", new[] { "316i", "316g", "318ti", "323ti", "318tds" })
        };

        private static readonly string[] Z3 =
        {
            "Z3 Roadster 1.8", "Z3 Roadster 1.9", "Z3 Roadster 2.0", "Z3 Roadster 2.2i",
            "Z3 Roadster 2.8", "Z3 Roadster 3.0i", "Z3 Coupé 2.8", "Z3 Coupé 3.0i",
            "Z3 M Roadster", "Z3 M Coupé"
        };
    }
}
