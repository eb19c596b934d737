/*
 * Builds two quantity reports as JSON text from a Tekla model. Otel reads parts through
 * Piese.Citeste and splits them by material type. Steel is grouped by profile, material or
 * assembly position, concrete by material and type, and any other material by material name; each
 * group can also list its part positions. Armatura collects reinforcement objects, reads their
 * report properties in bulk, turns each object into a Bara record, then sums individual bars by
 * grade and diameter, optionally by bar position, and welded meshes by size and grade. Both
 * methods write through one fluent JsonScriitor whose opening and closing calls must stay paired
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Cantitati: extragerea "OTEL x TONE" (materialele din Piese) si a
    /// ARMATURII (barele individuale Reinforcement si plasele sudate /
    /// RebarMesh, citite cu GetReportProperty - GRADE, SIZE, REBAR_POS).
    /// </summary>
    internal static class Cantitati
    {
        /// <summary>
        /// Object types queried for reinforcement; REBAR_SET is not among them and is only counted
        /// at the end of Armatura.
        /// </summary>
        private static readonly ModelObject.ModelObjectEnum[] TipuriArmatura =
        {
            ModelObject.ModelObjectEnum.SINGLEREBAR, ModelObject.ModelObjectEnum.REBARGROUP,
            ModelObject.ModelObjectEnum.CURVED_REBARGROUP, ModelObject.ModelObjectEnum.CIRCLE_REBARGROUP,
            ModelObject.ModelObjectEnum.REBARMESH,
        };

        #region Otel

        /// <summary>
        /// Returns the steel, concrete and other-material quantities as one JSON object built with
        /// JsonScriitor.
        /// </summary>
        public static string Otel(Model m, Dictionary<string, object> p)
        {
            // Reads parts using the selection flag, the optional GUID list and the optional phase
            // filter from the request, with int.MaxValue as the limit; citite receives the count
            // that was read.
            var piese = Piese.Citeste(
                m,
                Comenzi.Bool(p, "doar_selectia"),
                Piese.ListaText(p, "guiduri"),
                Comenzi.IntregSauNul(p, "faza"),
                null,
                null,
                null,
                int.MaxValue,
                out _,
                out int citite);
            // An empty value falls to the default profile-plus-material grouping, which is
            // reported as "profil".
            string grupare = Comenzi.Text(p, "grupare").ToLowerInvariant();
            bool detaliat = Comenzi.Bool(p, "detaliat");

            // Each Obiect or Lista call opens a level that a later GataObiect or GataLista must
            // close in the same order, so any new block must keep this nesting.
            var j = new JsonScriitor()
                .Obiect()
                .Intreg("piese_citite", citite)
                .Text("grupare", grupare.Length == 0 ? "profil" : grupare);

            // Only parts whose MaterialTip is exactly "STEEL" go into this section.
            var otel = piese.Where(x => x.MaterialTip == "STEEL").ToList();
            j.Cheie("otel").Obiect().Intreg("piese", otel.Count)
                .Numar("greutate_kg", otel.Sum(x => x.GreutateKg));

            // "asamblare" = grupare pe pozitia de asamblare.
            IEnumerable<IGrouping<string, Piesa>> grupe = grupare switch
            {
                "material" => otel.GroupBy(x => x.Material),
                "asamblare" => otel.GroupBy(x => x.PozAsamblare),
                _ => otel.GroupBy(x => x.Profil + "\u0001" + x.Material),
            };

            j.Cheie("randuri").Lista();
            // Groups are written heaviest first, by summed GreutateKg.
            foreach (var g in grupe.OrderByDescending(g => g.Sum(x => x.GreutateKg)))
            {
                // Label fields come from the first member of the group, so in the default grouping
                // tip_profil reflects only that part.
                var prima = g.First();
                j.Obiect();
                if (grupare == "material")
                    j.Text("material", prima.Material);
                else if (grupare == "asamblare")
                    j.Text("asamblare", prima.PozAsamblare);
                else
                    j.Text("profil", prima.Profil).Text("material", prima.Material).Text("tip_profil", prima.TipProfil);
                // Units are converted from model millimetres: length /1000 gives m, area /1e6
                // gives m2, volume /1e9 gives m3. For example, 2.5e9 mm3 becomes 2.5 m3.
                j.Intreg("bucati", g.Count())
                    .Numar("lungime_totala_m", g.Sum(x => x.LungimeMm) / 1000d, 2)
                    .Numar("greutate_kg", g.Sum(x => x.GreutateKg))
                    .Numar("arie_vopsire_m2", g.Sum(x => x.ArieMm2) / 1e6, 2);
                if (detaliat)
                    Pozitii(j, g);
                j.GataObiect();
            }
            j.GataLista().GataObiect();

            // Beton: volum pe material si tip.
            var beton = piese.Where(x => x.MaterialTip == "CONCRETE").ToList();
            // Concrete reports volume rather than length; its area total is labelled as an
            // approximate formwork area.
            j.Cheie("beton").Obiect().Intreg("piese", beton.Count)
                .Numar("volum_m3", beton.Sum(x => x.VolumMm3) / 1e9, 3)
                .Numar("greutate_kg", beton.Sum(x => x.GreutateKg))
                .Cheie("randuri").Lista();
            foreach (var g in beton.GroupBy(x => x.Material + "\u0001" + x.Tip)
                                   .OrderByDescending(g => g.Sum(x => x.VolumMm3)))
            {
                var prima = g.First();
                j.Obiect().Text("material", prima.Material).Text("tip", prima.Tip)
                    .Intreg("bucati", g.Count())
                    .Numar("volum_m3", g.Sum(x => x.VolumMm3) / 1e9, 3)
                    .Numar("arie_cofraj_aprox_m2", g.Sum(x => x.ArieMm2) / 1e6, 2);
                if (detaliat)
                    Pozitii(j, g);
                j.GataObiect();
            }
            j.GataLista().GataObiect();

            // Alte materiale (lemn, aluminiu), daca exista.
            var alte = piese.Where(x => x.MaterialTip != "STEEL" && x.MaterialTip != "CONCRETE").ToList();
            // When no other material exists the alte_materiale key is left out entirely, so
            // readers must handle its absence.
            if (alte.Count > 0)
            {
                j.Cheie("alte_materiale").Lista();
                foreach (var g in alte.GroupBy(x => x.Material))
                    j.Obiect().Text("material", g.Key)
                        .Text("tip_material", Piese.MaterialRo(g.First().MaterialTip))
                        .Intreg("bucati", g.Count())
                        .Numar("volum_m3", g.Sum(x => x.VolumMm3) / 1e9, 3)
                        .Numar("greutate_kg", g.Sum(x => x.GreutateKg)).GataObiect();
                j.GataLista();
            }
            return j.GataObiect().ToString();
        }

        /// <summary>Pozitiile unui grup: pozitia piesei cu numarul de bucati,
        /// lungimea, greutatea, volumul si GUID-ul. Plafonate la 300.</summary>
        private static void Pozitii(JsonScriitor j, IEnumerable<Piesa> piese)
        {
            j.Cheie("pozitii").Lista();
            // Parts count together only when position and rounded length both match. For example,
            // P1 at 1999.6 mm and P1 at 2000.4 mm both round to 2000 and form one row. Groups are
            // sorted by position, ignoring case, and only the first 300 are written.
            foreach (var x in piese.GroupBy(p => p.PozPiesa + "\u0001" + Math.Round(p.LungimeMm).ToString())
                                   .OrderBy(g => g.First().PozPiesa, StringComparer.OrdinalIgnoreCase)
                                   .Take(300))
            {
                // Length, weight, volume and GUID shown for the row come from the first part in
                // the group.
                var p = x.First();
                j.Obiect().Text("pozitie", p.PozPiesa).Intreg("bucati", x.Count())
                    .Numar("lungime_m", p.LungimeMm / 1000d, 3)
                    .Numar("greutate_bucata_kg", p.GreutateKg, 2)
                    .Numar("volum_bucata_m3", p.VolumMm3 / 1e9, 4)
                    .Text("guid", p.Guid)
                    .GataObiect();
            }
            j.GataLista();
        }
        #endregion

        #region Armatura

        /// <summary>
        /// One record per reinforcement object: Numar is its bar count, GreutateKg its total weight
        /// and LungimeTotalaMm the summed length of all its bars.
        /// </summary>
        private sealed class Bara
        {
            public bool Plasa;
            public string Marca = "";
            public string Dimensiune = "";
            public string Pozitie = "";
            public string Gazda = "";
            public double DiametruMm, LungimeMm, GreutateKg, LungimeTotalaMm;
            public int Numar;
        }

        /// <summary>
        /// Diametrul barei: proprietatea nativa DIAMETER (mm) si, daca lipseste,
        /// numarul din dimensiune ("D12", "HM A20.1" -> 20.1).
        /// </summary>
        private static double Diametru(double diametru, string? marime)
        {
            // A positive native DIAMETER wins. Otherwise the text is skipped up to its first digit
            // and digits and dots are kept, so "D12" gives 12. No digits, or text that fails to
            // parse, gives 0.
            if (diametru > 0)
                return diametru;
            if (!double.TryParse(
                    new string((marime ?? "").SkipWhile(c => !char.IsDigit(c)).TakeWhile(c => char.IsDigit(c) || c == '.')
                        .ToArray()),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return 0;
            return d;
        }

        /// <summary>
        /// Lungimea totala a barelor: lungimea unei bare scalata cu raportul
        /// dintre greutatea totala si greutatea unei bare; fara greutati,
        /// lungimea unei bare inmultita cu numarul de bare.
        /// </summary>
        private static double LungimeTotala(double lungimeBara, double greutateBara, double greutateTotala, int numar)
        {
            // With both weights known, length is scaled by the weight ratio. For example, 6000 mm,
            // 5.3 kg per bar and 53 kg total give 60000 mm. Otherwise 6000 mm times 10 bars also
            // gives 60000 mm.
            if (lungimeBara > 0 && greutateBara > 0 && greutateTotala > 0)
                return lungimeBara * greutateTotala / greutateBara;
            return lungimeBara * numar;
        }

        /// <summary>
        /// Returns the reinforcement take-off as JSON: individual bars, optional per-position rows,
        /// welded meshes and, for whole-model reads, a count of unread rebar sets.
        /// </summary>
        public static string Armatura(Model m, Dictionary<string, object> p)
        {
            // Obiectele de armatura din model sau din selectie; in modul
            // selectie se adauga si armatura pieselor selectate.
            bool doarSelectia = Comenzi.Bool(p, "doar_selectia");
            // Objects of the listed types that are not Reinforcement are dropped.
            var obiecte = Piese.Obiecte(m, TipuriArmatura, doarSelectia, Piese.ListaText(p, "guiduri"))
                .Where(o => o is Reinforcement).ToList();

            // In selection mode the reinforcement of selected parts is appended as well, so the
            // same bar can appear twice; the ID de-duplication below removes the repeat.
            if (doarSelectia)
                foreach (Part gazda in Piese.Obiecte(m, Piese.TipuriPiese, true).OfType<Part>().ToList())
                {
                    var r = gazda.GetReinforcements();
                    while (r.MoveNext())
                        if (r.Current is Reinforcement re)
                            obiecte.Add(re);
                }

            int? faza = Comenzi.IntregSauNul(p, "faza");

            // Proprietatile se citesc in bloc pe lista de identificatori unici;
            // listele returnate sunt aliniate cu ea.
            var ids = obiecte.Select(o => o.Identifier).GroupBy(i => i.ID).Select(g => g.First()).ToList();
            var bare = new List<Bara>();
            if (ids.Count > 0)
            {
                // Maps each ID back to its first object, to reach the host part and to test for
                // RebarMesh.
                var dupaId = obiecte.GroupBy(o => o.Identifier.ID).ToDictionary(g => g.Key, g => g.First());
                var marci = m.GetReportPropertyStr(ids, "GRADE");
                var size = m.GetReportPropertyStr(ids, "SIZE");
                var poz = m.GetReportPropertyStr(ids, "REBAR_POS");
                var diam = m.GetReportPropertyDouble(ids, "DIAMETER");
                var lung = m.GetReportPropertyDouble(ids, "LENGTH");
                var grTot = m.GetReportPropertyDouble(ids, "WEIGHT_TOTAL");
                var grBuc = m.GetReportPropertyDouble(ids, "WEIGHT");
                var nr = m.GetReportPropertyInt(ids, "NUMBER");
                var faze = m.GetReportPropertyInt(ids, "PHASE");
                for (int i = 0; i < ids.Count; i++)
                {
                    // A missing phase entry counts as 0, so with a phase filter set such bars are
                    // kept only when the filter is 0.
                    if (faza.HasValue && Piese.La(faze, i, 0) != faza.Value)
                        continue;
                    var o = dupaId[ids[i].ID];
                    string gazda = "";
                    // The host part position is optional; any failure while reading it leaves an
                    // empty host rather than stopping the report.
                    try { ((o as Reinforcement)?.Father as Part)?.GetReportProperty("PART_POS", ref gazda); }
                    catch { }
                    bare.Add(new Bara
                    {
                        Plasa = o is RebarMesh,
                        Marca = Piese.La(marci, i, "") ?? "",
                        Dimensiune = Piese.La(size, i, "") ?? "",
                        Pozitie = Piese.La(poz, i, "") ?? "",
                        Gazda = gazda ?? "",
                        DiametruMm = Diametru(Piese.La(diam, i, 0d), Piese.La(size, i, "")),
                        LungimeMm = Piese.La(lung, i, 0d),
                        GreutateKg = Piese.La(grTot, i, 0d),
                        Numar = Math.Max(1, Piese.La(nr, i, 1)),
                        LungimeTotalaMm = LungimeTotala(Piese.La(lung, i, 0d), Piese.La(grBuc, i, 0d),
                            Piese.La(grTot, i, 0d), Math.Max(1, Piese.La(nr, i, 1))),
                    });
                }
            }

            var j = new JsonScriitor()
                .Obiect()
                .Intreg("obiecte_armatura", bare.Count)
                .Numar("greutate_totala_kg", bare.Sum(x => x.GreutateKg), 1);

            // Bare individuale pe marca de otel + diametru.
            var individuale = bare.Where(x => !x.Plasa).ToList();
            j.Cheie("bare").Obiect().Numar("greutate_kg", individuale.Sum(x => x.GreutateKg), 1)
             .Cheie("pe_diametru").Lista();
            // Bars are grouped by grade and diameter rounded to 0.1 mm, so 11.96 and 12.04 both
            // fall under 12.0. Groups are ordered by grade, then diameter.
            foreach (var g in individuale.GroupBy(x => x.Marca + "\u0001" + Math.Round(x.DiametruMm, 1))
                                    .OrderBy(g => g.First().Marca).ThenBy(g => g.First().DiametruMm))
            {
                var prima = g.First();
                j.Obiect().Text("marca_otel", prima.Marca).Numar("diametru_mm", prima.DiametruMm, 1)
                    .Intreg("nr_bare", g.Sum(x => x.Numar))
                    .Numar("lungime_totala_m", g.Sum(x => x.LungimeTotalaMm) / 1000d, 2)
                    .Numar("greutate_kg", g.Sum(x => x.GreutateKg), 1)
                    .GataObiect();
            }
            j.GataLista();

            // Pe pozitii: pozitia barei x marca de otel x dimensiune, cu
            // piesele in care se afla. Plafonat la 1000 de randuri, dupa pozitie.
            if (Comenzi.Bool(p, "pe_pozitii"))
            {
                j.Cheie("pe_pozitii").Lista();
                // This section is written only when pe_pozitii is requested. Groups are sorted by
                // position, ignoring case, and cut to 1000; each lists up to 8 distinct non-empty
                // host positions.
                foreach (var g in individuale.GroupBy(x => x.Pozitie + "\u0001" + x.Marca + "\u0001" + x.Dimensiune)
                                        .OrderBy(g => g.First().Pozitie, StringComparer.OrdinalIgnoreCase).Take(1000))
                {
                    var prima = g.First();
                    j.Obiect().Text("pozitie", prima.Pozitie).Text("marca_otel", prima.Marca)
                        .Text("dimensiune", prima.Dimensiune)
                        .Numar("diametru_mm", prima.DiametruMm, 1)
                        .Numar("lungime_bara_m", prima.LungimeMm / 1000d, 3)
                        .Intreg("nr_bare", g.Sum(x => x.Numar))
                        .Numar("greutate_kg", g.Sum(x => x.GreutateKg), 2)
                        .Text("in_piesa", string.Join(", ", g.Select(x => x.Gazda).Where(s => s.Length > 0)
                            .Distinct().Take(8)))
                        .GataObiect();
                }
                j.GataLista();
            }
            j.GataObiect();

            // Plase sudate.
            var plase = bare.Where(x => x.Plasa).ToList();
            j.Cheie("plase_sudate").Obiect().Intreg("bucati", plase.Count)
                .Numar("greutate_kg", plase.Sum(x => x.GreutateKg), 1)
                .Cheie("randuri").Lista();
            // Meshes are counted per object, not by NUMBER, and rows keep the order in which their
            // groups first appear.
            foreach (var g in plase.GroupBy(x => x.Dimensiune + "\u0001" + x.Marca))
            {
                var prima = g.First();
                j.Obiect().Text("plasa", prima.Dimensiune).Text("marca_otel", prima.Marca)
                    .Intreg("bucati", g.Count()).Numar("greutate_kg", g.Sum(x => x.GreutateKg), 1)
                    .GataObiect();
            }
            j.GataLista().GataObiect();

            // Seturile de armatura (Rebar Set) nu sunt citite; se raporteaza
            // numarul lor, ca sa se stie ca barele lor lipsesc din extras.
            int nSeturi = 0;
            // Rebar sets are counted only when the whole model is read; in selection mode the
            // count stays 0 and no note is added.
            if (!doarSelectia)
            {
                var selRebaruri = m.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.REBAR_SET);
                selRebaruri.SelectInstances = false;
                nSeturi = selRebaruri.GetSize();
            }
            // The count and note keys appear only when at least one rebar set exists.
            if (nSeturi > 0)
                j.Intreg("seturi_armatura_necitite", nSeturi)
                    .Text("nota_seturi", "Modelul are seturi de armatura (Rebar Set); barele lor nu intra inca in extras.");

            return j.GataObiect().ToString();
        }
        #endregion
    }
}
