/*
 * Runs a named command with JSON-text parameters and returns the handler's JSON object as a
 * string. Executa parses the parameters once into a dictionary and fetches the model from
 * TeklaConexiune. It then hands both to the handler chosen by name, and unknown names and
 * unparseable parameters both end in ArgumentException. Small helpers read parameters as booleans,
 * clamped integers or trimmed text, and Punct writes model points in metres. Context reports
 * model, project and phase details, and Rezumat counts pieces by type, material, profile and
 * phase, plus other object kinds across the whole model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Comenzile MCP executate în Tekla; fiecare întoarce răspunsul JSON.
    /// </summary>
    internal static partial class Comenzi
    {
        /// <summary>Execută; întoarce JSON-ul de răspuns (obiectul { … }).</summary>
        public static string Executa(string fel, string parametri)
        {
            Dictionary<string, object> p;
            // Null or empty parameter text is parsed as "{}". A FormatException is rethrown as
            // ArgumentException, the same type used for an unknown command.
            try
            {
                p = JsonCititor.Obiect(string.IsNullOrEmpty(parametri) ? "{}" : parametri);
            }
            catch (FormatException) { throw new ArgumentException("parametrii comenzii nu sint JSON valid"); }

            // The model is fetched for every command, including those whose handler does not
            // receive it, such as planse or biblioteca.
            var m = TeklaConexiune.Model;
            switch (fel)
            {
                case "context": return Context(m);
                case "rezumat": return Rezumat(m, p);
                case "elemente": return Elemente.Lista(m, p);
                case "asamblari": return Elemente.Asamblari(m, p);
                case "cantitati": return Cantitati.Otel(m, p);
                case "armatura": return Cantitati.Armatura(m, p);
                case "selecteaza": return Selectie.Selecteaza(m, p);
                case "arata": return Selectie.Arata(m, p);
                case "marcheaza": return Selectie.Marcheaza(m, p);
                case "sterge_marcaje": return Selectie.StergeMarcaje();
                case "planse": return Planse.Lista(p);
                case "ia_planse": return Planse.Tipareste(p);
                case "modifica": return Modificari.Executa(m, p);
                case "plan": return Plan.Propune(m, p);
                case "plan_incheie": return Plan.Incheie(p);
                case "setari": return Setari.Citeste(m, p);
                case "atribute": return Setari.Atribute(m, p);
                case "fisiere": return Fisiere.Lista(m, p);
                case "deschide": return Fisiere.Deschide(m, p);
                case "vedere_3d": return Unelte.Vedere3d(m, p);
                case "verifica": return Unelte.Verifica(m, p);
                case "rapoarte": return Unelte.Rapoarte(m, p);
                case "raport": return Unelte.Raport(m, p);
                case "export_ifc": return Unelte.ExportIfc(m, p);
                case "biblioteca": return Unelte.Biblioteca(p);
                case "_diag": return Diag(m, p);
                // Reads each advanced option listed under "nume". A failed lookup prefixes
                // "(false) " to whatever v holds, and a missing "nume" list gives an empty object.
                case "_optiune":
                    var j = new JsonScriitor().Obiect();
                    foreach (var n in Piese.ListaText(p, "nume") ?? new List<string>())
                    {
                        string v = "";
                        bool ok = TeklaStructuresSettings.GetAdvancedOption(n, ref v);
                        j.Text(n, (ok ? "" : "(false) ") + v);
                    }
                    return j.GataObiect().ToString();
                default: throw new ArgumentException("comanda necunoscuta: " + fel);
            }
        }

        // ── helpere parametri ──
        public static bool Bool(Dictionary<string, object> p, string k, bool implicit_ = false) =>
            JsonCititor.Bool(p, k) ?? implicit_;

        public static int Intreg(Dictionary<string, object> p, string k, int implicit_, int min, int max)
        {
            // The default is clamped too. With default 50, min 1 and max 200, a missing key gives
            // 50, 500 gives 200 and -3 gives 1.
            var v = JsonCititor.Intreg(p, k) ?? implicit_;
            return Math.Max(min, Math.Min(max, v));
        }

        public static int? IntregSauNul(Dictionary<string, object> p, string k) =>
            JsonCititor.Intreg(p, k);

        public static string Text(Dictionary<string, object> p, string k) =>
            JsonCititor.Text(p, k).Trim();

        public static void Punct(JsonScriitor w, string k, Point x)
        {
            // The key is written first, so a null point appears as key: null instead of being left
            // out.
            w.Cheie(k);
            if (x == null) { w.Nul(); return; }
            // Model coordinates are in millimetres, so X = 12500 is written as 12.5.
            w.Lista().Numar(x.X / 1000, 3).Numar(x.Y / 1000, 3).Numar(x.Z / 1000, 3).GataLista();   // mm → m
        }

        static string Context(Model m)
        {
            var info = m.GetInfo();
            var proj = m.GetProjectInfo();
            string nume = info?.ModelName ?? "";
            // Drops a trailing ".db1" in any letter case, so "Hala.DB1" becomes "Hala".
            if (nume.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)) nume = nume.Substring(0, nume.Length - 4);
            int selectie = 0;
            // Counting the selection is best-effort: an exception keeps whatever was counted
            // before it, which is 0 if the selector itself failed.
            try
            {
                var ss = new global::Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                while (ss.MoveNext()) selectie++;
            }
            catch { }

            var j = new JsonScriitor()
                .Obiect()
                .Text("program", "Tekla Structures " + TeklaConexiune.Versiune())
                .Text("model", nume)
                .Text("dosar_model", string.IsNullOrEmpty(info?.ModelPath) ? "" : new System.IO.DirectoryInfo(info.ModelPath).Name)
                .Bool("model_partajat", info?.SharedModel == true)
                .Bool("un_singur_utilizator", info?.SingleUserModel != false)
                .Intreg("faza_curenta", info?.CurrentPhase ?? 0)
                .Numar("nord_grade", info?.NorthDirection ?? 0, 2)
                .Text("unitati_model", "mm (raspunsurile Daltelor: m, m², m³, kg)")
                .Intreg("selectie", selectie);

            // "proiect" is always emitted. It is empty when project info is null, and Camp adds
            // only the fields that have text.
            j.Cheie("proiect").Obiect();
            if (proj != null)
            {
                Camp(j, "nume", proj.Name); Camp(j, "numar", proj.ProjectNumber);
                Camp(j, "obiect", proj.Object); Camp(j, "beneficiar", proj.Builder);
                Camp(j, "proiectant", proj.Designer); Camp(j, "amplasament", proj.Location);
                Camp(j, "adresa", proj.Address); Camp(j, "localitate", proj.Town);
                Camp(j, "judet_regiune", proj.Region); Camp(j, "tara", proj.Country);
                Camp(j, "descriere", proj.Description); Camp(j, "data_inceput", proj.StartDate);
                Camp(j, "data_sfarsit", proj.EndDate); Camp(j, "info1", proj.Info1); Camp(j, "info2", proj.Info2);
            }
            j.GataObiect();

            // An exception from GetPhases is swallowed and the list is still closed, so the reply
            // carries an empty phase list instead of failing.
            j.Cheie("faze").Lista();
            try
            {
                foreach (Phase f in m.GetPhases())
                    j.Obiect().Intreg("numar", f.PhaseNumber).Text("nume", f.PhaseName ?? "")
                        .Text("comentariu", f.PhaseComment ?? "").Bool("curenta", f.IsCurrentPhase != 0).GataObiect();
            }
            catch { }
            j.GataLista();
            return j.GataObiect().ToString();
        }

        static void Camp(JsonScriitor w, string k, string v) { if (!string.IsNullOrWhiteSpace(v)) w.Text(k, v.Trim()); }

        static string Rezumat(Model m, Dictionary<string, object> p)
        {
            bool doarSel = Bool(p, "doar_selectia");
            int total;
            // Reads pieces for the whole model or only the selection, optionally limited to one
            // phase; the "piese" count comes from the total out parameter.
            var piese = Piese.Citeste(m, doarSel, null, IntregSauNul(p, "faza"),
                                      null, null, null, int.MaxValue,
                                      out bool _, out total);

            var j = new JsonScriitor().Obiect()
                .Bool("doar_selectia", doarSel).Intreg("piese", total);

            j.Cheie("piese_pe_tip").Obiect();
            // Types are ordered by piece count, most first, and LINQ's stable sort keeps grouping
            // order among ties.
            foreach (var g in piese.GroupBy(x => x.Tip).OrderByDescending(g => g.Count())) j.Intreg(g.Key, g.Count());
            j.GataObiect();

            j.Cheie("pe_material").Lista();
            // Groups are ordered by total weight. Volume goes from mm³ to m³ by dividing by 1e9,
            // so 2.5e9 mm³ is reported as 2.5.
            foreach (var g in piese.GroupBy(x => Piese.MaterialRo(x.MaterialTip)).OrderByDescending(g => g.Sum(x => x.GreutateKg)))
                j.Obiect().Text("material", g.Key).Intreg("piese", g.Count())
                    .Numar("greutate_kg", g.Sum(x => x.GreutateKg), 1).Numar("volum_m3", g.Sum(x => x.VolumMm3) / 1e9, 3).GataObiect();
            j.GataLista();

            j.Numar("greutate_totala_kg", piese.Sum(x => x.GreutateKg), 1);

            j.Cheie("materiale").Lista();
            // Both this list and profile_frecvente keep only the 30 most frequent entries, and the
            // profile list counts STEEL pieces only.
            foreach (var g in piese.GroupBy(x => x.Material).OrderByDescending(g => g.Count()).Take(30))
                j.Obiect().Text("material", g.Key).Intreg("piese", g.Count()).GataObiect();
            j.GataLista();

            j.Cheie("profile_frecvente").Lista();
            foreach (var g in piese.Where(x => x.MaterialTip == "STEEL").GroupBy(x => x.Profil).OrderByDescending(g => g.Count()).Take(30))
                j.Obiect().Text("profil", g.Key).Intreg("piese", g.Count()).GataObiect();
            j.GataLista();

            j.Cheie("faze").Obiect();
            // Phase numbers are sorted ascending and written as string keys, for example "1": 42.
            foreach (var g in piese.GroupBy(x => x.Faza).OrderBy(g => g.Key))
                j.Intreg(g.Key.ToString(), g.Count());
            j.GataObiect();

            // Alte obiecte, numărate pe categorii
            if (!doarSel)
            {
                // Reported only for the whole model. Each label sums the counts of all its object
                // kinds, and labels with zero are left out.
                j.Cheie("alte_obiecte").Obiect();
                var sel = m.GetModelObjectSelector();
                foreach (var g in Numarate.GroupBy(t => t.etic))
                {
                    int n = 0;
                    foreach (var (e, _) in g)
                    {
                        var en = sel.GetAllObjectsWithType(e); en.SelectInstances = false; n += en.GetSize();
                    }
                    if (n > 0) j.Intreg(g.Key, n);
                }
                j.GataObiect();
            }

            // Any exception from the numbering check reports numerotare_neactualizata as false.
            bool nenum = false; try { nenum = !global::Tekla.Structures.Model.Operations.Operation.IsNumberingUpToDateAll(); } catch { }
            j.Bool("numerotare_neactualizata", nenum);
            return j.GataObiect().ToString();
        }

        /// <summary>
        /// Several object kinds share one label; grupuri_suruburi, for example, sums three bolt
        /// kinds. GroupBy keeps first-occurrence order, so labels appear in the reply in the order
        /// they first occur here.
        /// </summary>
        static readonly (ModelObject.ModelObjectEnum tip, string etic)[] Numarate =
        {
            (ModelObject.ModelObjectEnum.ASSEMBLY, "asamblari"),
            (ModelObject.ModelObjectEnum.BOLT_ARRAY, "grupuri_suruburi"), (ModelObject.ModelObjectEnum.BOLT_CIRCLE, "grupuri_suruburi"),
            (ModelObject.ModelObjectEnum.BOLT_XYLIST, "grupuri_suruburi"),
            (ModelObject.ModelObjectEnum.WELD, "suduri"), (ModelObject.ModelObjectEnum.LOGICAL_WELD, "suduri"),
            (ModelObject.ModelObjectEnum.SINGLEREBAR, "armaturi"), (ModelObject.ModelObjectEnum.REBARGROUP, "armaturi"),
            (ModelObject.ModelObjectEnum.CURVED_REBARGROUP, "armaturi"), (ModelObject.ModelObjectEnum.CIRCLE_REBARGROUP, "armaturi"),
            (ModelObject.ModelObjectEnum.REBARMESH, "plase_sudate"),
            (ModelObject.ModelObjectEnum.REBAR_SET, "seturi_armatura"),
            (ModelObject.ModelObjectEnum.REBARSTRAND, "toroane"),
            (ModelObject.ModelObjectEnum.CONNECTION, "imbinari"),
            (ModelObject.ModelObjectEnum.COMPONENT, "componente"), (ModelObject.ModelObjectEnum.DETAIL, "detalii"),
            (ModelObject.ModelObjectEnum.SEAM, "custuri"),
            (ModelObject.ModelObjectEnum.GRID, "axe"),
            (ModelObject.ModelObjectEnum.REFERENCE_MODEL, "modele_referinta"),
            (ModelObject.ModelObjectEnum.POUR_OBJECT, "turnari"),
        };
    }
}
