using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;
using MUI = Tekla.Structures.Model.UI;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Setarile modelului la care trimit celelalte comenzi (vederile deschise, fazele, planul de
    /// lucru, unitatile, optiunile avansate cerute) si atributele obiectelor date.
    /// </summary>
    internal static class Setari
    {
        public static string Citeste(Model m, Dictionary<string, object> p)
        {
            var info = m.GetInfo();
            // planul omului, asa cum e acum (inainte de orice PeGlobal)
            var plan = m.GetWorkPlaneHandler().GetCurrentTransformationPlane();
            var j = new JsonScriitor().Obiect()
                .Text("model", (info?.ModelName ?? "").Replace(".db1", "")).Text("dosar_model", info?.ModelPath ?? "")
                .Text("unitati", "modelul in mm; raspunsurile Brivetro in m, m², m³, kg")
                .Intreg("faza_curenta", info?.CurrentPhase ?? 0);

            j.Cheie("plan_de_lucru").Obiect();
            Comenzi.Punct(j, "origine_m", plan.Origin);
            Comenzi.Punct(j, "axa_x", plan.AxisX);
            Comenzi.Punct(j, "axa_y", plan.AxisY);
            j.Bool("global", plan.Origin.X == 0 && plan.Origin.Y == 0 && plan.Origin.Z == 0
                && plan.AxisX.Y == 0 && plan.AxisX.Z == 0 && plan.AxisY.X == 0 && plan.AxisY.Z == 0).GataObiect();

            j.Cheie("faze").Lista();
            foreach (Phase f in m.GetPhases())
                j.Obiect().Intreg("numar", f.PhaseNumber).Text("nume", f.PhaseName ?? "").Bool("curenta", f.IsCurrentPhase != 0).GataObiect();
            j.GataLista();

            var activa = MUI.ViewHandler.GetActiveView()?.Name;
            j.Cheie("vederi").Lista();
            var vederi = MUI.ViewHandler.GetVisibleViews();
            while (vederi.MoveNext())
                j.Obiect().Text("nume", vederi.Current.Name).Bool("activa", vederi.Current.Name == activa).GataObiect();
            j.GataLista();

            // optiunile avansate cerute pe nume (XS_…); cele necunoscute raman goale
            j.Cheie("optiuni").Obiect();
            foreach (var n in Piese.ListaText(p, "optiuni") ?? new List<string>())
            {
                string v = "";
                global::Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption(n, ref v);
                j.Text(n, v ?? "");
            }
            return j.GataObiect().GataObiect().ToString();
        }

        static readonly string[] RaportImplicit = { "PROFILE", "MATERIAL", "PART_POS", "ASSEMBLY_POS", "PHASE", "LENGTH", "WEIGHT" };

        public static string Atribute(Model m, Dictionary<string, object> p)
        {
            var guiduri = Piese.ListaText(p, "guiduri") ?? new List<string>();
            if (guiduri.Count == 0) throw new ArgumentException("da `guiduri` (din elemente)");
            if (guiduri.Count > 200) throw new ArgumentException("cel mult 200 de obiecte o data");
            var nume = Piese.ListaText(p, "proprietati") ?? RaportImplicit.ToList();
            var j = new JsonScriitor().Obiect().Cheie("obiecte").Lista();
            foreach (var o in Piese.Obiecte(m, Piese.TipuriPiese, false, guiduri))
            {
                j.Obiect().Text("guid", m.GetGUIDByIdentifier(o.Identifier) ?? "")
                    .Text("tip", o is Part pt ? Piese.TipRo(pt) : o.GetType().Name.ToLowerInvariant());

                // atributele utilizator (UDA), cu tipul lor
                var uda = new Hashtable();
                o.GetAllUserProperties(ref uda);
                j.Cheie("utilizator").Obiect();
                foreach (DictionaryEntry a in uda)
                {
                    if (a.Value is int i) j.Intreg(a.Key.ToString(), i);
                    else if (a.Value is double d) j.Numar(a.Key.ToString(), d, 3);
                    else j.Text(a.Key.ToString(), a.Value?.ToString() ?? "");
                }
                j.GataObiect();

                // proprietatile de raport: intreg, numar sau text, care se poate citi
                j.Cheie("raport").Obiect();
                foreach (var n in nume)
                {
                    int i = 0; double d = 0; string s = "";
                    if (o.GetReportProperty(n, ref i)) j.Intreg(n, i);
                    else if (o.GetReportProperty(n, ref d)) j.Numar(n, d, 3);
                    else if (o.GetReportProperty(n, ref s)) j.Text(n, s);
                }
                j.GataObiect().GataObiect();
            }
            return j.GataLista().GataObiect().ToString();
        }
    }
}
