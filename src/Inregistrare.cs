using System;
using System.IO;
using System.Linq;
using Tekla.Structures;

namespace BriveTro.Tekla
{
    // Pune macro-ul Brivetro in dosarul de macro-uri al lui Tekla, ca aplicatia sa poata fi pornita din Tekla.
    // Cu DALTELOR_SERVER pus (un server de proba), nu atingem nimic.
    internal static class Inregistrare
    {
        static bool _facut;

        public static void InTekla()
        {
            // The flag is set before the work, so a failed attempt is not retried in this process.
            if (_facut) return;
            _facut = true;
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DALTELOR_SERVER"))) return;
            try
            {
                // Primul dosar din XS_MACRO_DIRECTORY unde putem scrie (cel al utilizatorului, de obicei).
                string cale = "";
                TeklaStructuresSettings.GetAdvancedOption("XS_MACRO_DIRECTORY", ref cale);
                // Takes the first existing entry outside Program Files, with trailing backslashes
                // trimmed.
                var radacina = (cale ?? "").Split(';').Select(x => x.Trim().TrimEnd('\\'))
                    .FirstOrDefault(x => x.Length > 0 && Directory.Exists(x) && x.IndexOf(@"\Program Files", StringComparison.OrdinalIgnoreCase) < 0);
                if (radacina == null) { Jurnal.Scrie("inregistrare: niciun dosar de macro-uri scriibil"); return; }

                var dosar = Path.Combine(radacina, "modeling");
                Directory.CreateDirectory(dosar);
                var exe = typeof(Inregistrare).Assembly.Location;
                // Macro-ul C# din modeling/ porneste aplicatia.
                var script =
                    "// Brivetro pentru Tekla Structures: porneste aplicatia Brivetro (chatul si bulina). Pus de aplicatia Brivetro.\r\n"
                    + "namespace Tekla.Technology.Akit.UserScript\r\n"
                    + "{\r\n"
                    + "    public class Script\r\n"
                    + "    {\r\n"
                    + "        public static void Run(Tekla.Technology.Akit.IScript akit)\r\n"
                    + "        {\r\n"
                    + "            System.Diagnostics.Process.Start(@\"" + exe.Replace("\"", "\"\"") + "\");\r\n"
                    + "        }\r\n"
                    + "    }\r\n"
                    + "}\r\n";
                var fisier = Path.Combine(dosar, "Brivetro.cs");
                // The file is written only when its content differs, so an identical macro is left
                // untouched.
                if (File.Exists(fisier) && File.ReadAllText(fisier) == script) return;
                File.WriteAllText(fisier, script);
                Jurnal.Scrie("inregistrare: macro-ul Brivetro pus in " + dosar);
            }
            catch (Exception e) { Jurnal.Scrie("inregistrare: " + e.Message); }
        }
    }
}
