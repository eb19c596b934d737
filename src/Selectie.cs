/*
 * Shows parts in the Tekla model view by GUID. Cauta turns the guiduri parameter into model
 * objects plus the GUIDs it could not find. The commands then make those objects the current
 * selection, zoom the view onto their combined bounding box, or draw a red wire box around each
 * part. Drawn boxes are counted in _cutii until StergeMarcaje redraws the visible views and resets
 * the count. Every reply carries the found count and the list of missing GUIDs.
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
    /// Piesele aratate omului in Tekla: selectate, aduse in vedere sau marcate cu o cutie colorata.
    /// Piesele se dau prin `guiduri`, ca la celelalte comenzi.
    /// </summary>
    internal static class Selectie
    {
        /// <summary>Cutiile desenate de la ultima stergere (marcaje si propuneri).</summary>
        static int _cutii;

        /// <summary>Obiectele cu GUID-urile cerute si GUID-urile care nu s-au gasit.</summary>
        static (List<ModelObject> gasite, List<string> lipsa) Cauta(Model m, Dictionary<string, object> p)
        {
            var guiduri = Piese.ListaText(p, "guiduri") ?? new List<string>();
            if (guiduri.Count == 0) throw new ArgumentException("da `guiduri` (din elemente)");
            var gasite = Piese.Obiecte(m, Piese.TipuriPiese, false, guiduri);
            // GUIDs of the found objects are compared ignoring case, so a request differing only
            // in case still counts as found, and a missing GUID requested twice is listed twice.
            var avem = new HashSet<string>(gasite.Select(o => m.GetGUIDByIdentifier(o.Identifier) ?? ""), StringComparer.OrdinalIgnoreCase);
            return (gasite, guiduri.Where(g => !avem.Contains(g)).ToList());
        }

        static JsonScriitor Raspuns(int gasite, List<string> lipsa)
        {
            var j = new JsonScriitor().Obiect().Intreg("gasite", gasite).Cheie("negasite").Lista();
            foreach (var g in lipsa) j.Text(g);
            // The object is left open so each command can add its own fields before closing it.
            return j.GataLista();
        }

        /// <summary>Cele gasite devin selectia din Tekla.</summary>
        static (List<ModelObject> gasite, List<string> lipsa) Alege(Model m, Dictionary<string, object> p)
        {
            var c = Cauta(m, p);
            // All found objects are passed, not only parts; a false result from Tekla aborts the
            // command.
            if (!new MUI.ModelObjectSelector().Select(new ArrayList(c.gasite)))
                throw new InvalidOperationException("Tekla n-a selectat piesele");
            return c;
        }

        public static string Selecteaza(Model m, Dictionary<string, object> p)
        {
            var (gasite, lipsa) = Alege(m, p);
            return Raspuns(gasite.Count, lipsa).GataObiect().ToString();
        }

        public static string Arata(Model m, Dictionary<string, object> p)
        {
            var (gasite, lipsa) = Alege(m, p);
            // vederea se potriveste pe cutia tuturor pieselor gasite
            bool zoom = TeklaConexiune.PeGlobal(m, () =>
            {
                // The box is built inside TeklaConexiune.PeGlobal, and the boolean it returns
                // becomes the zoom field.
                Point? min = null, max = null;
                foreach (var x in gasite.OfType<Part>())
                {
                    if (!Piese.Cutie(x, out var a, out var b)) continue;
                    // Corners are merged component by component: boxes (0,0,0)-(1,1,1) and
                    // (2,-1,0)-(3,0,4) give (0,-1,0)-(3,1,4).
                    min = min == null ? a : new Point(Math.Min(min.X, a.X), Math.Min(min.Y, a.Y), Math.Min(min.Z, a.Z));
                    max = max == null ? b : new Point(Math.Max(max.X, b.X), Math.Max(max.Y, b.Y), Math.Max(max.Z, b.Z));
                }
                // When no part yields a box, nothing is zoomed and zoom is false; objects that are
                // not parts never contribute.
                return min != null && max != null && MUI.ViewHandler.ZoomToBoundingBox(new AABB(min, max));
            });
            return Raspuns(gasite.Count, lipsa).Bool("zoom", zoom).GataObiect().ToString();
        }

        public static string Marcheaza(Model m, Dictionary<string, object> p)
        {
            // Marking only looks the objects up, so the current selection is left as it was.
            var (gasite, lipsa) = Cauta(m, p);
            var g = new MUI.GraphicsDrawer();
            int n = TeklaConexiune.PeGlobal(m, () =>
            {
                // Only parts whose box can be read are drawn and counted, so marcate can be lower
                // than gasite.
                int k = 0;
                foreach (var x in gasite.OfType<Part>())
                    if (Piese.Cutie(x, out var a, out var b)) { Cutie(g, a, b, new MUI.Color(1, 0, 0)); k++; }
                return k;
            });
            return Raspuns(gasite.Count, lipsa).Intreg("marcate", n).GataObiect().ToString();
        }

        public static string StergeMarcaje()
        {
            // Desenele temporare pleaca la redesenarea vederilor.
            var v = MUI.ViewHandler.GetVisibleViews();
            int vederi = 0;
            while (v.MoveNext()) if (MUI.ViewHandler.RedrawView(v.Current)) vederi++;
            // The reported count is what this process drew since the last reset, not what the
            // views still show.
            int sterse = _cutii;
            _cutii = 0;
            return new JsonScriitor().Obiect().Intreg("sterse", sterse).Intreg("vederi", vederi).GataObiect().ToString();
        }

        /// <summary>Cele 12 muchii ale cutiei cu colturile a si b.</summary>
        public static void Cutie(MUI.GraphicsDrawer g, Point a, Point b, MUI.Color c)
        {
            var x = new[] { a.X, b.X }; var y = new[] { a.Y, b.Y }; var z = new[] { a.Z, b.Z };
            // For each of the four combinations of the two other coordinates, one edge is drawn
            // along each axis: 4 combinations × 3 axes give the 12 edges.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                {
                    g.DrawLineSegment(new Point(x[0], y[i], z[j]), new Point(x[1], y[i], z[j]), c);
                    g.DrawLineSegment(new Point(x[i], y[0], z[j]), new Point(x[i], y[1], z[j]), c);
                    g.DrawLineSegment(new Point(x[i], y[j], z[0]), new Point(x[i], y[j], z[1]), c);
                }
            _cutii++;
        }
    }
}
