/*
 * Answers two read-only queries about the model. Citeste first captures the current work plane,
 * then lists the current phase and all phases, the visible views with the active one marked, and
 * any advanced options requested by name. Atribute looks up at most 200 objects by GUID. For each
 * one it returns all user-defined attributes with their types, and the requested report
 * properties, with a fixed list used when none are requested.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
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
            // planul omului, asa cum e acum (inainte de orice PeGlobal): originea si axele lui in coordonatele globale
            var spreGlobal = m.GetWorkPlaneHandler().GetCurrentTransformationPlane().TransformationMatrixToGlobal;
            // The origin is where the plane's local (0,0,0) lands in global coordinates.
            var origine = spreGlobal.Transform(new Point(0, 0, 0));
            // Axes come from transforming local (1,0,0) and (0,1,0) and subtracting the origin; on
            // an untransformed plane this gives (1,0,0) and (0,1,0).
            Vector axaX = Axa(spreGlobal, origine, 1, 0), axaY = Axa(spreGlobal, origine, 0, 1);
            // Missing model info gives an empty name and folder and phase 0, and .db1 is removed
            // from the name as in the _diag answer.
            var j = new JsonScriitor().Obiect()
                .Text("model", (info?.ModelName ?? "").Replace(".db1", "")).Text("dosar_model", info?.ModelPath ?? "")
                .Text("unitati", "modelul in mm; raspunsurile Brivetro in m, m², m³, kg")
                .Intreg("faza_curenta", info?.CurrentPhase ?? 0);

            j.Cheie("plan_de_lucru").Obiect();
            // Only the origin goes through the shared point writer Comenzi.Punct, under origine_m.
            Comenzi.Punct(j, "origine_m", origine);
            // axele sint directii: se scriu asa cum sint, fara mm → m
            j.Cheie("axa_x").Lista().Numar(axaX.X, 6).Numar(axaX.Y, 6).Numar(axaX.Z, 6).GataLista();
            j.Cheie("axa_y").Lista().Numar(axaY.X, 6).Numar(axaY.Y, 6).Numar(axaY.Z, 6).GataLista();
            // The comparisons are exact: the origin must be exactly zero, axis X must have no Y or
            // Z part and axis Y no X or Z part.
            j.Bool("global", origine.X == 0 && origine.Y == 0 && origine.Z == 0
                && axaX.Y == 0 && axaX.Z == 0 && axaY.X == 0 && axaY.Z == 0).GataObiect();

            j.Cheie("faze").Lista();
            // A phase is marked current when IsCurrentPhase is non-zero.
            foreach (Phase f in m.GetPhases())
                j.Obiect().Intreg("numar", f.PhaseNumber).Text("nume", f.PhaseName ?? "").Bool("curenta", f.IsCurrentPhase != 0).GataObiect();
            j.GataLista();

            // Visible views are matched to the active one by name.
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
                // The value comes back through the ref argument; the method's own return value is
                // not used.
                global::Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption(n, ref v);
                j.Text(n, v ?? "");
            }
            // The first GataObiect closes optiuni and the second closes the whole answer.
            return j.GataObiect().GataObiect().ToString();
        }

        /// <summary>Directia axei planului (punctul de la 1 mm pe ea, fara origine), in coordonatele globale.</summary>
        static Vector Axa(Matrix spreGlobal, Point origine, double x, double y)
        {
            var p = spreGlobal.Transform(new Point(x, y, 0));
            return new Vector(p.X - origine.X, p.Y - origine.Y, p.Z - origine.Z);
        }

        static readonly string[] RaportImplicit = { "PROFILE", "MATERIAL", "PART_POS", "ASSEMBLY_POS", "PHASE", "LENGTH", "WEIGHT" };

        public static string Atribute(Model m, Dictionary<string, object> p)
        {
            var guiduri = Piese.ListaText(p, "guiduri") ?? new List<string>();
            if (guiduri.Count == 0) throw new ArgumentException("da `guiduri` (din elemente)");
            // The limit applies to the request before any lookup, so duplicate GUIDs count toward
            // it.
            if (guiduri.Count > 200) throw new ArgumentException("cel mult 200 de obiecte o data");
            // A given proprietati list replaces the default list entirely.
            var nume = Piese.ListaText(p, "proprietati") ?? RaportImplicit.ToList();
            var j = new JsonScriitor().Obiect().Cheie("obiecte").Lista();
            foreach (var o in Piese.Obiecte(m, Piese.TipuriPiese, false, guiduri))
            {
                // Parts are labelled by Piese.TipRo; other objects by their class name in lower
                // case.
                j.Obiect().Text("guid", m.GetGUIDByIdentifier(o.Identifier) ?? "")
                    .Text("tip", o is Part pt ? Piese.TipRo(pt) : o.GetType().Name.ToLowerInvariant());

                // atributele utilizator (UDA), cu tipul lor
                var uda = new Hashtable();
                o.GetAllUserProperties(ref uda);
                j.Cheie("utilizator").Obiect();
                foreach (DictionaryEntry a in uda)
                {
                    // User attributes keep their type: int as an integer, double with three
                    // decimals, anything else as its text, and null as an empty string.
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
                    // Each property is tried as int, then double, then string, and the first kind
                    // Tekla can read wins; a property readable as none of them is left out.
                    if (o.GetReportProperty(n, ref i)) j.Intreg(n, i);
                    else if (o.GetReportProperty(n, ref d)) j.Numar(n, d, 3);
                    else if (o.GetReportProperty(n, ref s)) j.Text(n, s);
                }
                // The first GataObiect closes raport and the second closes this object's entry.
                j.GataObiect().GataObiect();
            }
            return j.GataLista().GataObiect().ToString();
        }
    }
}
