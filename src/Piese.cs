/*
 * Reads parts from a Tekla model and turns each into a Piesa record, then filters them and caps
 * how many are returned. Citeste first gets the objects from Obiecte, which uses an explicit GUID
 * list, the current UI selection, or every object of the part types, in that order of precedence.
 * It then fills report values in one batch through CompleteazaRaport, and only after that applies
 * the phase, type, profile and material filters. The remaining helpers map parts and material
 * types to Romanian words, give a part's bounding box, and read a string list from a parsed
 * dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using MUI = Tekla.Structures.Model.UI;

namespace BriveTro.Tekla
{
    /// <summary>Ce spune Tekla despre o piesa, pe rind — nu e nimic de inventat.</summary>
    internal sealed class Piesa
    {
        /// <summary>GUID-ul, cu minuscule — asa cum il vede Tekla.</summary>
        public string Guid = "";
        /// <summary>placa, stalp, element, grinda, fundatie... in cuvintele noastre.</summary>
        public string Tip = "";
        /// <summary>
        /// The live part and its identifier; CompleteazaRaport sends these identifiers to the
        /// report queries.
        /// </summary>
        public Part Obiect;
        public global::Tekla.Structures.Identifier Id;
        /// <summary>
        /// Profil, Material, Nume and Clasa come from the Part in Citeste; MaterialTip and
        /// TipProfil come from report queries in CompleteazaRaport.
        /// </summary>
        public string Profil = "", Material = "", MaterialTip = "", Nume = "", Clasa = "";
        public string PozPiesa = "", PozAsamblare = "", TipProfil = "";
        /// <summary>
        /// Faza and the measurements are 0 when the report returns no value at that part's index.
        /// </summary>
        public int Faza;
        public double LungimeMm, GreutateKg, VolumMm3, ArieMm2;
    }

    /// <summary>
    /// Static helpers for reading parts; they keep no state between calls.
    /// </summary>
    static class Piese
    {
        /// <summary>Tipurile de obiecte din model care sunt piese.</summary>
        public static readonly ModelObject.ModelObjectEnum[] TipuriPiese =
        {
            ModelObject.ModelObjectEnum.BEAM,
            ModelObject.ModelObjectEnum.POLYBEAM,
            ModelObject.ModelObjectEnum.SPIRALBEAM,
            ModelObject.ModelObjectEnum.CONTOURPLATE,
            ModelObject.ModelObjectEnum.BENT_PLATE,
            ModelObject.ModelObjectEnum.LOFTED_PLATE,
        };

        /// <summary>
        /// Beams are classified by their Beam.Type, and any other beam type becomes "grinda"; a
        /// part class not listed here falls back to its lowercased class name.
        /// </summary>
        public static string TipRo(Part p)
        {
            if (p is Beam b)
                switch (b.Type)
                {
                    case Beam.BeamTypeEnum.COLUMN: return "stalp";
                    case Beam.BeamTypeEnum.PAD_FOOTING: return "fundatie_izolata";
                    case Beam.BeamTypeEnum.STRIP_FOOTING: return "fundatie_continua";
                    case Beam.BeamTypeEnum.PANEL: return "panou";
                    default: return "grinda";
                }
            if (p is PolyBeam) return "grinda_poligonala";
            if (p is SpiralBeam) return "grinda_spirala";
            if (p is ContourPlate) return "placa";
            if (p is BentPlate) return "placa_indoita";
            if (p is LoftedPlate) return "placa_curba";
            return p.GetType().Name.ToLowerInvariant();
        }

        /// <summary>
        /// Piesele cerute: cele cu GUID-ul spus, sau selectia din Tekla, sau tot modelul.
        /// </summary>
        public static List<ModelObject> Obiecte(Model m, ICollection<ModelObject.ModelObjectEnum> tipuri, bool doarSelectia, IList<string> guiduri = null)
        {
            var l = new List<ModelObject>();
            // A non-null GUID list overrides both the selection and the whole-model path; an empty
            // list returns nothing rather than falling through to the whole model.
            if (guiduri != null)
            {
                if (guiduri.Count == 0) return l;
                var ok = new List<string>();
                foreach (var g in guiduri)
                    if (System.Guid.TryParse(g, out var u)) ok.Add(u.ToString().ToUpperInvariant());
                // A null fetch result counts as no objects, and null entries are skipped; `tipuri`
                // is not applied here, so objects that are not parts can come back.
                foreach (var o in m.FetchModelObjects(ok, true) ?? new List<ModelObject>())
                    if (o != null) l.Add(o);
                return l;
            }

            if (doarSelectia)
            {
                // The selection path also ignores `tipuri` and returns any selected object.
                var e = new MUI.ModelObjectSelector().GetSelectedObjects();
                while (e.MoveNext()) if (e.Current != null) l.Add(e.Current);
                return l;
            }

            var sel = m.GetModelObjectSelector();
            // One query per type, with the results appended in the order of `tipuri`.
            foreach (var t in tipuri)
            {
                var e = sel.GetAllObjectsWithType(t);
                while (e.MoveNext()) if (e.Current != null) l.Add(e.Current);
            }
            return l;
        }

        /// <summary>Citeste piesele, cu filtrele cerute, pana la maximul dat.</summary>
        public static List<Piesa> Citeste(Model m, bool doarSelectia, IList<string> guiduri,
            int? faza, string tip, string profil, string material,
            int max, out bool trunchiat, out int total)
        {
            // OfType<Part> removes any non-part objects that the GUID or selection paths let
            // through.
            var obiecte = Obiecte(m, TipuriPiese, doarSelectia, guiduri)
                .OfType<Part>().ToList();

            var piese = new List<Piesa>(obiecte.Count);
            foreach (var p in obiecte)
                piese.Add(new Piesa
                {
                    Obiect = p, Id = p.Identifier, Tip = TipRo(p),
                    Profil = p.Profile?.ProfileString ?? "",
                    Material = p.Material?.MaterialString ?? "",
                    Nume = p.Name ?? "", Clasa = p.Class ?? "",
                });

            // This must run before filtering, because Faza and MaterialTip, which the filters
            // test, are set only here.
            CompleteazaRaport(m, piese);

            IEnumerable<Piesa> ceruta = piese;
            if (faza.HasValue)
                ceruta = ceruta.Where(x => x.Faza == faza.Value);
            if (!string.IsNullOrEmpty(tip))
                // `tip` prinde si "placa" si "placa_*", sau tipul materialului
                ceruta = ceruta.Where(x => x.Tip.StartsWith(tip, System.StringComparison.OrdinalIgnoreCase)
                    || x.MaterialTip.Equals(tip, System.StringComparison.OrdinalIgnoreCase));
            // Case-insensitive substring match, so "HEA" matches "HEA200".
            if (!string.IsNullOrEmpty(profil))
                ceruta = ceruta.Where(x => x.Profil.IndexOf(profil, System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrEmpty(material))
                ceruta = ceruta.Where(x => x.Material.IndexOf(material, System.StringComparison.OrdinalIgnoreCase) >= 0);

            // `total` counts matches after filtering but before the cap; with 75 matches and max
            // 50, total is 75, trunchiat is true and the first 50 are returned.
            var toate = ceruta.ToList();
            total = toate.Count;
            trunchiat = toate.Count > max;
            return trunchiat ? toate.Take(max).ToList() : toate;
        }

        // ---- raport per piesa: o interogare pentru toate ----------------------

        /// <summary>
        /// Completeaza GUID, material, profil, cote, poz, faza — cate o interogare
        /// pentru toate piesele, nu piesa cu piesa.
        /// </summary>
        public static void CompleteazaRaport(Model m, List<Piesa> piese)
        {
            // Nothing to query, so no report calls are made.
            if (piese.Count == 0) return;

            // Every query uses this same identifier list, so index i in each result lines up with
            // piese[i].
            var ids = piese.Select(x => x.Id).ToList();
            var guiduri = m.GetReportPropertyStr(ids, "GUID");
            var mat = m.GetReportPropertyStr(ids, "MATERIAL_TYPE");
            var prof = m.GetReportPropertyStr(ids, "PROFILE_TYPE");
            var poz = m.GetReportPropertyStr(ids, "PART_POS");
            var pozA = m.GetReportPropertyStr(ids, "ASSEMBLY_POS");
            var faze = m.GetReportPropertyInt(ids, "PHASE");
            var lung = m.GetReportPropertyDouble(ids, "LENGTH");
            var gr = m.GetReportPropertyDouble(ids, "WEIGHT");
            var vol = m.GetReportPropertyDouble(ids, "VOLUME");
            var ari = m.GetReportPropertyDouble(ids, "AREA");

            for (int i = 0; i < piese.Count; i++)
            {
                var p = piese[i];
                // A leading "ID" is stripped, so "ID12AB" becomes "12AB"; a value of exactly "ID"
                // is left as is and skips the fallback below.
                p.Guid = La(guiduri, i, "").Trim();
                if (p.Guid.StartsWith("ID", System.StringComparison.OrdinalIgnoreCase) && p.Guid.Length > 2)
                    p.Guid = p.Guid.Substring(2);
                // Only when the report gave no GUID is the per-part lookup tried; if it throws,
                // the GUID stays empty.
                if (p.Guid.Length == 0)
                {
                    // alta cale de aceeasi valoare: ce nu s-a dat, ori nu e
                    try { p.Guid = m.GetGUIDByIdentifier(p.Id) ?? ""; } catch { }
                }
                // Trimmed and uppercased, so MaterialRo and the type filter see one consistent
                // spelling.
                p.MaterialTip = (La(mat, i, "") ?? "").Trim().ToUpperInvariant();
                p.TipProfil = La(prof, i, "") ?? "";
                p.PozPiesa = La(poz, i, "") ?? "";
                p.PozAsamblare = La(pozA, i, "") ?? "";
                p.Faza = La(faze, i, 0);
                p.LungimeMm = La(lung, i, 0.0);
                p.GreutateKg = La(gr, i, 0.0);
                p.VolumMm3 = La(vol, i, 0.0);
                p.ArieMm2 = La(ari, i, 0.0);

                // beam plat = placa; proprietatea Type nu o spune
                if (p.TipProfil == "B" && (p.Tip == "stalp" || p.Tip == "grinda"))
                    p.Tip = "placa";
            }
        }

        // lista lipsa sau rand dincolo de capatul ei: valoarea implicita
        public static T La<T>(IList<T> l, int i, T implicit_) =>
            l == null || i >= l.Count ? implicit_ : l[i];

        /// <summary>Materialul, spus in cuvinte de om.</summary>
        public static string MaterialRo(string tip)
        {
            // Null is treated as empty, and matching ignores case.
            switch ((tip ?? "").ToUpperInvariant())
            {
                case "STEEL": return "otel";
                case "CONCRETE": return "beton";
                case "TIMBER": return "lemn";
                case "MISC":
                case "MISCELLANEOUS": return "diverse";
                // An unknown name is returned in lowercase, so "ALUMINIUM" becomes "aluminium";
                // null or empty becomes "necunoscut".
                default: return string.IsNullOrEmpty(tip) ? "necunoscut" : tip.ToLowerInvariant();
            }
        }

        // ---- cutie -----------------------------------------------------------

        /// <summary>
        /// Cutia piesei, din solidul ei; false daca solidul nu se poate afla.
        /// </summary>
        public static bool Cutie(Part p, out Point min, out Point max)
        {
            // Both outputs are null on every path that returns false.
            min = max = null;
            try
            {
                // Any exception from reading the solid is caught and reported as false.
                var s = p.GetSolid();
                if (s == null) return false;
                min = s.MinimumPoint;
                max = s.MaximumPoint;
                return min != null && max != null;
            }
            catch { return false; }
        }

        /// <summary>o cheie ca lista de text, fara textele goale.</summary>
        public static IList<string> ListaText(Dictionary<string, object> p, string k)
        {
            // Only a List<object> value counts, with non-strings and empty strings dropped; a
            // missing key or another value type gives null, unlike an empty list, and Obiecte
            // treats null and an empty GUID list differently.
            if (p != null && p.TryGetValue(k, out var v) && v is List<object> l)
                return l.OfType<string>().Where(s => s.Length > 0).ToList();
            return null;
        }
    }
}
