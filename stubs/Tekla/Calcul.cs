// Stand-in for Tekla Structures' Open API: catalog, geometry and report properties, written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>A cross-section: PROFILE_TYPE, height, width (thickness for plates), area mm², perimeter mm.</summary>
    internal sealed class Section
    {
        public string Type;
        public double H, W, A, P;
    }

    /// <summary>The stand-in's catalog: the profiles and materials it knows, plus parametric profiles.</summary>
    internal static class Tabel
    {
        // name, height h, width b (mm), section area (mm²), painted perimeter (mm) = surface per metre
        public static readonly (string Name, double H, double B, double A, double P)[] Profiles =
        {
            ("HEA200", 190, 200, 5383, 1136),
            ("HEB240", 240, 240, 10600, 1384),
            ("IPE200", 200, 100, 2848, 768),
            ("IPE300", 300, 150, 5381, 1160),
        };

        // name, type, density (kg/m³)
        public static readonly (string Name, string Type, double Density)[] Materials =
        {
            ("S235JR", "STEEL", 7850), ("S355JR", "STEEL", 7850),
            ("C25/30", "CONCRETE", 2500), ("C30/37", "CONCRETE", 2500),
            ("B500B", "REBAR", 7850),
        };

        const string Nr = @"(\d+(?:\.\d+)?)";
        static double N(Match m, int i) => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The section of a profile name, null when unknown. Parametric: PL t*b (flat bar), b*h (concrete
        /// rectangle), D d (round bar); a contour plate takes PL t (its thickness t).
        /// </summary>
        public static Section Profile(string name, bool plate)
        {
            var s = (name ?? "").Trim().ToUpperInvariant();
            Match m;
            if (plate)
                return (m = Regex.Match(s, "^PL" + Nr)).Success && N(m, 1) > 0 ? new Section { Type = "B", W = N(m, 1) } : null;
            // Only the four profiles listed above and the parametric names matched below are known
            // here; any other name gives null, so that part's volume, weight and area come out as
            // 0. Tekla instead resolves names from its full profile catalog.
            foreach (var p in Profiles)
                if (p.Name == s) return new Section { Type = "I", H = p.H, W = p.B, A = p.A, P = p.P };
            if ((m = Regex.Match(s, "^PL" + Nr + @"\*" + Nr + "$")).Success) return Rect("B", N(m, 1), N(m, 2));
            if ((m = Regex.Match(s, "^" + Nr + @"\*" + Nr + "$")).Success) return Rect("M", N(m, 1), N(m, 2));
            if ((m = Regex.Match(s, "^D" + Nr + "$")).Success && N(m, 1) > 0)
            {
                double d = N(m, 1);
                return new Section { Type = "RO", H = d, W = d, A = Math.PI * d * d / 4, P = Math.PI * d };
            }
            return null;
        }

        static Section Rect(string type, double w, double h) =>
            w > 0 && h > 0 ? new Section { Type = type, W = w, H = h, A = w * h, P = 2 * (w + h) } : null;

        public static (string Name, string Type, double Density)? Material(string name)
        {
            // Only the five materials listed above are found; any other name gives null and a
            // density of 0, so the weight comes out as 0. Tekla instead looks names up in its
            // material catalog.
            foreach (var m in Materials)
                if (string.Equals(m.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }
    }

    /// <summary>Figures computed from the stored geometry (mm, mm², mm³, kg).</summary>
    internal static class Calc
    {
        static Vector Sub(Point a, Point b) => new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        static Point Add(Point p, Vector v, double k) => new Point(p.X + v.X * k, p.Y + v.Y * k, p.Z + v.Z * k);
        static Vector Unit(Vector v) { var l = v.GetLength(); return l > 0 ? new Vector(v.X / l, v.Y / l, v.Z / l) : v; }
        static Vector Cross(Vector a, Vector b) => new Vector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static List<Point> Axis(Rec r) =>
            r.Kind == "BEAM" ? new[] { r.P("start"), r.P("end") }.Where(p => p != null).ToList() : r.Pts("points");

        static double Polyline(List<Point> p) => p.Zip(p.Skip(1), Distance.PointToPoint).Sum();

        public static (Point Min, Point Max) Bounds(IEnumerable<Point> pts) =>
            (new Point(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
             new Point(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));

        /// <summary>The box extents of the points, largest first.</summary>
        static double[] Extents(List<Point> p)
        {
            if (p.Count == 0) return new double[3];
            var (a, b) = Bounds(p);
            return new[] { b.X - a.X, b.Y - a.Y, b.Z - a.Z }.OrderByDescending(x => x).ToArray();
        }

        /// <summary>Newell's normal of a polygon; its length is twice the polygon's area.</summary>
        static Vector Newell(List<Point> p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Count; i++)
            {
                Point a = p[i], b = p[(i + 1) % p.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector(x, y, z);
        }

        static bool Plate(Rec r) => r.Kind == "CONTOURPLATE";
        public static Section Sec(Rec r) => Tabel.Profile(r["profile"], Plate(r));
        static double Density(string material) => Tabel.Material(material)?.Density ?? 0;

        /// <summary>Axis length; for plates and meshes the largest extent.</summary>
        public static double Length(Rec r) => Plate(r) || r.Kind == "REBARMESH" ? Extents(Axis(r))[0] : Polyline(Axis(r));

        public static double Volume(Rec r)
        {
            var s = Sec(r);
            if (s == null) return 0;
            return Plate(r) ? Newell(Axis(r)).GetLength() / 2 * s.W : s.A * Length(r);
        }

        /// <summary>Painted area: perimeter × length + both ends (plates: both faces + edges).</summary>
        public static double Area(Rec r)
        {
            var s = Sec(r);
            if (s == null) return 0;
            var p = Axis(r);
            if (!Plate(r)) return s.P * Length(r) + 2 * s.A;
            return Newell(p).GetLength() + Polyline(p.Concat(p.Take(1)).ToList()) * s.W;
        }

        public static double Weight(Rec r) => Volume(r) * Density(r["material"]) * 1e-9;

        /// <summary>The axis-aligned box of a part; false when its profile is unknown.</summary>
        public static bool Box(Rec r, out Point min, out Point max)
        {
            min = max = null;
            var s = Sec(r);
            var p = Axis(r);
            if (s == null || p.Count < 2) return false;
            bool behind = r["depth"] == "BEHIND";   // the section lies below the line (plates: behind the contour)
            var c = new List<Point>();
            if (Plate(r))
            {
                var n = Unit(Newell(p));
                var big = new[] { n.X, n.Y, n.Z }.OrderByDescending(Math.Abs).First();
                if (big < 0) n = new Vector(-n.X, -n.Y, -n.Z);
                foreach (var q in p) { c.Add(Add(q, n, behind ? -s.W : -s.W / 2)); c.Add(Add(q, n, behind ? 0 : s.W / 2)); }
            }
            else
                for (int i = 0; i + 1 < p.Count; i++)
                {
                    var ax = Unit(Sub(p[i + 1], p[i]));
                    // height along the vertical for horizontal members, along X for vertical ones
                    var up = Math.Abs(ax.Z) > 0.999 ? new Vector(1, 0, 0) : Unit(new Vector(-ax.X * ax.Z, -ax.Y * ax.Z, 1 - ax.Z * ax.Z));
                    var side = Cross(ax, up);
                    foreach (var q in new[] { p[i], p[i + 1] })
                        foreach (var u in new[] { behind ? -s.H : -s.H / 2, behind ? 0 : s.H / 2 })
                            foreach (var w in new[] { -s.W / 2, s.W / 2 })
                                c.Add(Add(Add(q, up, u), side, w));
                }
            (min, max) = Bounds(c);
            return true;
        }

        // ---- reinforcement ----
        static double Diameter(Rec r)
        {
            if (r.D("diameter") > 0) return r.D("diameter");
            var m = Regex.Match(r["size"], @"\d+(\.\d+)?");
            return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
        }

        static double BarWeight(Rec r, double length) => Math.PI * Math.Pow(Diameter(r), 2) / 4 * length * Density(r["grade"]) * 1e-9;

        /// <summary>
        /// A mesh's bars over the box of its area: bars of the long side every `spacing` (150 mm when
        /// absent) across the short side, and the other way round.
        /// </summary>
        static (int Count, double Length) MeshBars(Rec r)
        {
            var e = Extents(Axis(r));
            double s = r.D("spacing") > 0 ? r.D("spacing") : 150;
            int n1 = (int)Math.Floor(e[1] / s) + 1, n2 = (int)Math.Floor(e[0] / s) + 1;
            return (n1 + n2, n1 * e[0] + n2 * e[1]);
        }

        // ---- report properties ----
        public static object Uda(Rec r, string name)
        {
            var v = r["uda." + name];
            if (v.Length < 2) return null;
            var t = v.Substring(2);
            if (v.StartsWith("i:")) return int.Parse(t, CultureInfo.InvariantCulture);
            if (v.StartsWith("d:")) return double.Parse(t, CultureInfo.InvariantCulture);
            return t;
        }

        /// <summary>A report property as string, double or int; null when the object has no such property.</summary>
        public static object Report(Db db, Rec r, string name)
        {
            switch (name == "GUID" ? "" : r.IsPart ? "P" : r.Kind == "ASSEMBLY" ? "A" : r.IsRebar ? "R" : "-")
            {
                case "": return "ID" + r.Guid;
                case "P":
                    switch (name)
                    {
                        case "NAME": return r["name"];
                        case "CLASS": return r["class"];
                        case "PROFILE": return r["profile"];
                        case "MATERIAL": return r["material"];
                        case "PART_POS": return r["pos"];
                        case "ASSEMBLY_POS": return db.Get(r.I("asm"))?["pos"] ?? "";
                        case "PHASE": return r.I("phase");
                        case "PROFILE_TYPE": return Sec(r)?.Type ?? "";
                        case "MATERIAL_TYPE": return Tabel.Material(r["material"])?.Type ?? "";
                        case "LENGTH": return Length(r);
                        case "WEIGHT": return Weight(r);
                        case "VOLUME": return Volume(r);
                        case "AREA": return Area(r);
                    }
                    break;
                case "A":
                    var parts = db.PartsOf(r.Id).ToList();
                    var main = db.Get(r.I("main"));
                    switch (name)
                    {
                        case "NAME": return r["name"];
                        case "ASSEMBLY_POS": return r["pos"];
                        case "WEIGHT": return parts.Sum(Weight);
                        case "VOLUME": return parts.Sum(Volume);
                        case "LENGTH": return main == null ? 0.0 : Length(main);
                        case "PHASE": return main?.I("phase") ?? 0;
                    }
                    break;
                case "R":
                    bool mesh = r.Kind == "REBARMESH";
                    double bar = BarWeight(r, Length(r));
                    int number = mesh ? MeshBars(r).Count : r.Kind == "REBARGROUP" ? Math.Max(1, r.I("number")) : 1;
                    double total = mesh ? BarWeight(r, MeshBars(r).Length) : bar * number;
                    switch (name)
                    {
                        case "GRADE": return r["grade"];
                        case "SIZE": return r["size"];
                        case "REBAR_POS": return r["pos"];
                        case "PHASE": return r.I("phase");
                        case "DIAMETER": return Diameter(r);
                        case "LENGTH": return Length(r);
                        case "NUMBER": return number;
                        case "WEIGHT": return mesh ? total : bar;
                        case "WEIGHT_TOTAL": return total;
                    }
                    break;
            }
            return Uda(r, name);
        }
    }
}
