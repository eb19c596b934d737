/*
 * Two model queries that each return a JSON string. Lista passes its filters to Piese.Citeste,
 * then writes one object per part inside a callback handed to TeklaConexiune.PeGlobal, with an
 * optional geometry block. Asamblari gathers assemblies, either from the model or from the
 * assemblies of the selected parts. It reads their mark, weight and GUID in batched
 * report-property calls and matches the values to assemblies by index. It then writes a summary
 * per mark followed by the assembly list, each assembly optionally with its parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TM = Tekla.Structures.Model;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Două comenzi despre model:
    ///   • "lista" — geometria și propietățile cheie ale pieselor modelului; filtre (guid, fază, tip,
    ///     profil sau material) pentru înțelegere țintită;
    ///   • "asamblari" — piesele/asamblările grupate pe MARCĂ (poz. „Pos.”) cu greutatea bucății,
    ///     numărul de bucăți și greutatea totală; opțional, piesele din interiorul asamblărilor.
    /// </summary>
    internal static class Elemente
    {
        public static string Lista(TM.Model m, Dictionary<string, object> p)
        {
            // Each option passes its key, a fallback value and, for numbers, two bounds to
            // Comenzi. Here max is read with 500, 1 and 5000.
            int max = Comenzi.Intreg(p, "max", 500, 1, 5000);
            bool geom = Comenzi.Bool(p, "geometrie", true);
            var piese = Piese.Citeste(m,
                Comenzi.Bool(p, "doar_selectia", false), Piese.ListaText(p, "guiduri"),
                Comenzi.IntregSauNul(p, "faza"), Comenzi.Text(p, "tip"),
                Comenzi.Text(p, "profil"), Comenzi.Text(p, "material"), max,
                out bool trunchiat, out int total);
            // The parts are read before this call; only the JSON writing runs inside PeGlobal.
            return TeklaConexiune.PeGlobal(m, () =>
            {
                var scr = new JsonScriitor().Obiect()
                    .Intreg("total", total).Bool("trunchiat", trunchiat)
                    .Cheie("elemente").Lista();
                foreach (var d in piese)
                {
                    scr.Obiect()
                        .Text("guid", d.Guid).Intreg("id", d.Id.ID)
                        .Text("tip", d.Tip).Text("material_tip", Piese.MaterialRo(d.MaterialTip))
                        .Text("profil", d.Profil).Text("material", d.Material)
                        .Text("nume", d.Nume).Text("clasa", d.Clasa)
                        .Text("pozitie", d.PozPiesa).Text("asamblare", d.PozAsamblare)
                        .Intreg("faza", d.Faza)
                        .Numar("lungime_m", d.LungimeMm / 1000.0, 3).Numar("greutate_kg", d.GreutateKg, 2)
                        .Numar("volum_m3", d.VolumMm3 / 1e9, 4).Numar("arie_m2", d.ArieMm2 / 1e6, 3);
                    if (geom) Geometrie(scr, d.Obiect);
                    scr.GataObiect();
                }
                return scr.GataLista().GataObiect().ToString();
            });
        }

        /// <summary>Axa/conturul piesei și cutia ei de încadrare.</summary>
        private static void Geometrie(JsonScriitor w, TM.Part o)
        {
            // Select reloads the part's properties from the model. A failure is ignored, so
            // writing continues with whatever is already loaded.
            try { o.Select(); } catch { }
            switch (o)
            {
                case TM.Beam b:
                    Comenzi.Punct(w, "start_m", b.StartPoint);
                    Comenzi.Punct(w, "sfarsit_m", b.EndPoint);
                    break;
                // The contour branches apply only when the contour and its point list exist.
                // Otherwise no outline is written and only the bounding box can appear.
                case TM.ContourPlate c when c.Contour?.ContourPoints != null:
                    w.Cheie("contur_m").Lista();
                    // Each point becomes a three-number list in metres with three decimals.
                    foreach (var k in c.Contour.ContourPoints.OfType<global::Tekla.Structures.Geometry3d.Point>())
                        w.Lista().Numar(k.X / 1000.0, 3).Numar(k.Y / 1000.0, 3).Numar(k.Z / 1000.0, 3).GataLista();
                    w.GataLista();
                    break;
                case TM.PolyBeam pb when pb.Contour?.ContourPoints != null:
                    w.Cheie("axa_m").Lista();
                    foreach (var k in pb.Contour.ContourPoints.OfType<global::Tekla.Structures.Geometry3d.Point>())
                        w.Lista().Numar(k.X / 1000.0, 3).Numar(k.Y / 1000.0, 3).Numar(k.Z / 1000.0, 3).GataLista();
                    w.GataLista();
                    break;
            }
            // The box is written only when Piese.Cutie reports success.
            if (Piese.Cutie(o, out var mn, out var mx))
            { w.Cheie("cutie_m").Obiect(); Comenzi.Punct(w, "min", mn); Comenzi.Punct(w, "max", mx); w.GataObiect(); }
        }

        public static string Asamblari(TM.Model m, Dictionary<string, object> p)
        {
            int max = Comenzi.Intreg(p, "max", 300, 1, 3000);
            bool cuPiese = Comenzi.Bool(p, "cu_piese", true);
            string pozitie = Comenzi.Text(p, "pozitie");
            // Selectia poate contine asamblari (radacina lor) ori piese — fallback asemenea.
            var obiecte = Piese.Obiecte(m, new[] { TM.ModelObject.ModelObjectEnum.ASSEMBLY }, false, Piese.ListaText(p, "guiduri"));
            // With doar_selectia, the assembly list read above is replaced. Each selected part
            // contributes its own assembly, and a selected assembly contributes itself.
            if (Comenzi.Bool(p, "doar_selectia", false))
            {
                var vazut = new HashSet<int>();
                obiecte = new List<TM.ModelObject>();
                foreach (var o in Piese.Obiecte(m, Piese.TipuriPiese, true))
                {
                    var a = (o as TM.Part)?.GetAssembly() ?? o as TM.Assembly;
                    // vazut keeps one entry per assembly ID, so two selected parts of the same
                    // assembly produce one assembly.
                    if (a != null && vazut.Add(a.Identifier.ID)) obiecte.Add(a);
                }
            }
            var asamblari = obiecte.OfType<TM.Assembly>().ToList();
            var idurile = asamblari.Select(a => a.Identifier).ToList();
            // Proprietatile de raport ale asamblarilor, citite deodata pentru toate.
            var poz = idurile.Count > 0 ? m.GetReportPropertyStr(idurile, "ASSEMBLY_POS") : new List<string>();
            var greu = idurile.Count > 0 ? m.GetReportPropertyDouble(idurile, "WEIGHT") : new List<double>();
            var guid = idurile.Count > 0 ? m.GetReportPropertyStr(idurile, "GUID") : new List<string>();
            // Piese.La supplies the default ("" or 0.0) for an index its list does not reach. The
            // filter keeps an assembly when pozitie is empty or appears anywhere in the mark,
            // ignoring case.
            var lista = asamblari.Select((a, i) => new { A = a, Poz = Piese.La(poz, i, ""), Kg = Piese.La(greu, i, 0.0), Guid = Piese.La(guid, i, "") })
                .Where(x => pozitie.Length == 0 || x.Poz.IndexOf(pozitie, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var scr = new JsonScriitor().Obiect()
                .Intreg("total", lista.Count).Bool("trunchiat", lista.Count > max);
            scr.Cheie("pe_marca").Lista();
            // Marks differing only in letter case fall into one group. For example, three "B1"
            // assemblies weighing 120 kg each give bucati 3, piece weight 120 and total 360. The
            // piece weight is taken from the first assembly in the group.
            foreach (var g in lista.GroupBy(x => x.Poz, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key).Take(max))
                scr.Obiect().Text("marca", g.Key).Intreg("bucati", g.Count())
                    .Numar("greutate_bucata_kg", g.First().Kg, 1)
                    .Numar("greutate_totala_kg", g.Sum(x => x.Kg), 1)
                    .GataObiect();
            scr.GataLista();
            scr.Cheie("asamblari").Lista();
            foreach (var x in lista.Take(max))
            {
                // A leading "ID" on the GUID value is dropped, ignoring case.
                string guidAsamblare = x.Guid.StartsWith("ID", StringComparison.OrdinalIgnoreCase) ? x.Guid.Substring(2) : x.Guid;
                scr.Obiect().Text("guid", guidAsamblare).Text("marca", x.Poz).Text("nume", x.A.Name ?? "")
                    .Numar("greutate_kg", x.Kg, 1);
                var principala = x.A.GetMainPart() as TM.Part;
                if (principala != null) scr.Text("piesa_principala", principala.Profile?.ProfileString ?? "");
                if (cuPiese)
                {
                    var lstPiese = new List<TM.Part>();
                    if (principala != null) lstPiese.Add(principala);
                    // If GetSecondaries returns null, an empty list is used instead; the main part
                    // always comes first in lstPiese.
                    lstPiese.AddRange((x.A.GetSecondaries() ?? new System.Collections.ArrayList()).OfType<TM.Part>());
                    // nr_piese reports every part, while the loop below writes at most 200 of
                    // them.
                    scr.Intreg("nr_piese", lstPiese.Count).Cheie("piese").Lista();
                    foreach (var pp in lstPiese.Take(200))
                    {
                        string pozPiesa = "";
                        // If PART_POS cannot be read, pozPiesa stays empty.
                        pp.GetReportProperty("PART_POS", ref pozPiesa);
                        scr.Obiect().Text("pozitie", pozPiesa).Text("tip", Piese.TipRo(pp))
                            .Text("profil", pp.Profile?.ProfileString ?? "").Text("material", pp.Material?.MaterialString ?? "")
                            .Bool("principala", (object)pp == (object)principala).GataObiect();
                    }
                    scr.GataLista();
                }
                scr.GataObiect();
            }
            return scr.GataLista().GataObiect().ToString();
        }
    }
}
