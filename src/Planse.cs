/*
 * Serves two drawing commands through the Tekla DrawingHandler. Lista filters the model's drawings
 * by a search text and describes each one. Tipareste prints the requested marks to PDF files in a
 * temporary folder. Both open a fresh handler through Desene, which throws when there is no
 * connection, and read the full drawing list through Toate before matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Drawing;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Plansele modelului: lista lor (marca, nume, tip, la zi, emise) si tiparirea celor alese
    /// in fisiere, date inapoi ca la celelalte fisiere (`fisiere` + `erori`).
    /// </summary>
    internal static class Planse
    {
        static DrawingHandler Desene()
        {
            var dh = new DrawingHandler();
            if (!dh.GetConnectionStatus()) throw new InvalidOperationException("nu am legatura cu desenele Tekla");
            return dh;
        }

        static List<Drawing> Toate(DrawingHandler dh)
        {
            var l = new List<Drawing>();
            // The enumerator is walked by hand and null entries are dropped, so later code can
            // read Mark and Name without checking the drawing for null.
            var en = dh.GetDrawings();
            while (en.MoveNext()) if (en.Current != null) l.Add(en.Current);
            return l;
        }

        static string Tip(Drawing d)
        {
            // Known drawing classes get a fixed label; any other class is reported by its type
            // name.
            switch (d.GetType().Name)
            {
                case "GADrawing": return "ansamblu";
                case "AssemblyDrawing": return "asamblare";
                case "SinglePartDrawing": return "piesa";
                case "CastUnitDrawing": return "element_turnat";
                default: return d.GetType().Name;
            }
        }

        public static string Lista(Dictionary<string, object> p)
        {
            // An empty search keeps every drawing; otherwise the text must occur in the mark or
            // the name, ignoring case, so 'b-1' matches the mark 'B-12'.
            var cauta = Comenzi.Text(p, "cauta");
            // cauta prinde marca sau numele plansei
            var gasite = Toate(Desene()).Where(d => cauta.Length == 0
                || (d.Mark ?? "").IndexOf(cauta, StringComparison.OrdinalIgnoreCase) >= 0
                || (d.Name ?? "").IndexOf(cauta, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // planse_gasite counts every match even though at most 500 are listed, so the caller
            // can tell when the list was cut.
            var j = new JsonScriitor().Obiect().Intreg("planse_gasite", gasite.Count).Cheie("planse").Lista();
            foreach (var d in gasite.Take(500))
                j.Obiect().Text("marca", d.Mark ?? "").Text("nume", d.Name ?? "").Text("titlu", d.Title1 ?? "").Text("tip", Tip(d))
                    .Bool("la_zi", d.UpToDateStatus == DrawingUpToDateStatus.DrawingIsUpToDate)
                    .Bool("emisa", d.IsIssued).Bool("modificata_dupa_emitere", d.IsIssuedButModified).GataObiect();
            return j.GataLista().GataObiect().ToString();
        }

        public static string Tipareste(Dictionary<string, object> p)
        {
            var marci = Piese.ListaText(p, "marci") ?? new List<string>();
            if (marci.Count == 0) throw new ArgumentException("da `marci`: plansele de tiparit (din planse)");
            var dh = Desene();
            var toate = Toate(dh);
            string dir = Unelte.DirTemp("planse");
            var j = new JsonScriitor().Obiect().Cheie("fisiere").Lista();
            var erori = new List<string>();
            // Marks are de-duplicated ignoring case, and each one is matched to the first drawing
            // whose mark equals it ignoring case.
            foreach (var marca in marci.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var d = toate.FirstOrDefault(x => string.Equals(x.Mark, marca, StringComparison.OrdinalIgnoreCase));
                if (d == null) { erori.Add("plansa „" + marca + "” nu exista"); continue; }
                string nume = Unelte.Curat(marca) + ".pdf";
                string cale = Path.Combine(dir, nume);
                // An old file is removed first, so the check below can only pass for a file
                // written by this print.
                if (File.Exists(cale)) File.Delete(cale);
                bool ok = dh.PrintDrawing(d, new DPMPrinterAttributes { OutputFileName = cale, OutputType = DotPrintOutputType.PDF });
                // A print counts only when Tekla reports success and a non-empty file exists;
                // otherwise the mark goes into erori and the loop moves on.
                if (ok && File.Exists(cale) && new FileInfo(cale).Length > 0) j.Obiect().Text("cale", cale).Text("nume", nume).GataObiect();
                else erori.Add("Tekla n-a tiparit plansa „" + marca + "”");
            }
            j.GataLista().Cheie("erori").Lista();
            foreach (var e in erori) j.Text(e);
            return j.GataLista().GataObiect().ToString();
        }
    }
}
