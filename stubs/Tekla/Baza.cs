// Stand-in for Tekla Structures' Open API: the open model's data, written for this project (not Tekla's code).
//
// Which model is open: the folder named by the TEKLA_MODEL environment variable (read again whenever
// it changes), or the folder given to ModelHandler.Open. A model is a folder holding <Name>.db1 and,
// optionally, options.ini (advanced options, one NAME=value a line) and report templates (*.rpt).
//
// The .db1 file is this stand-in's own text format, one record a line, '#' starts a comment:
//     KIND;key=value;key=value...
// In keys and values '%', ';', '=', CR and LF are written as %25, %3B, %3D, %0D, %0A.
// A point is "x,y,z" (mm, invariant culture); a point list is "x,y,z|x,y,z|...".
// Kinds:
//     INFO          north (degrees), shared, single (0/1), numbered (1 = numbering up to date)
//     PROJECT       the ProjectInfo fields by their property names (Name, ProjectNumber, Builder...)
//     PHASE         number, name, comment, current (0/1)
//     BEAM          id, guid, type (BEAM, COLUMN, PAD_FOOTING...), start, end   \  parts, all with
//     POLYBEAM      id, guid, points                                            |  profile, material, name,
//     CONTOURPLATE  id, guid, points                                            /  class, depth, phase, asm, pos
//     ASSEMBLY      id, guid, name, pos, main (id of the main part); its parts are those with asm = its id
//     SINGLEREBAR   id, guid, father (host part id), grade, size, points, pos, phase
//     REBARGROUP    as SINGLEREBAR, points = the shape of one bar, number = bars in the group
//     REBARMESH     id, guid, father, grade, size, points (area), diameter, spacing (mm), pos, phase
//     REFERENCE_MODEL  id, guid, file, origin, scale
//     VIEW          name, visible, active (0/1)
//     DRAWING       type (GA, ASSEMBLY, SINGLEPART, CASTUNIT), mark, name, title1, uptodate, issued,
//                   modified (0/1), objects (ids, comma separated)
// Objects may also hold user attributes as uda.<NAME>=i:<int> | d:<double> | s:<text>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>One line of the .db1 file.</summary>
    internal sealed class Rec
    {
        public string Kind;
        public readonly Dictionary<string, string> F = new Dictionary<string, string>();
        public Rec(string kind) { Kind = kind; }

        public string this[string k]
        {
            get => F.TryGetValue(k, out var v) ? v : "";
            set { if (value == null) F.Remove(k); else F[k] = value; }
        }
        public int Id { get => I("id"); set => this["id"] = value.ToString(CultureInfo.InvariantCulture); }
        public string Guid { get => this["guid"].ToUpperInvariant(); set => this["guid"] = value; }
        public double D(string k) => double.TryParse(this[k], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        public int I(string k) => int.TryParse(this[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        public void Set(string k, int v) => this[k] = v.ToString(CultureInfo.InvariantCulture);
        public void Set(string k, double v) => this[k] = v.ToString("0.###", CultureInfo.InvariantCulture);

        public List<Point> Pts(string k) =>
            this[k].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s =>
            {
                var c = s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new Point(c[0], c[1], c[2]);
            }).ToList();
        public Point P(string k) => Pts(k).FirstOrDefault();
        public void SetPts(string k, IEnumerable<Point> pts) =>
            this[k] = string.Join("|", pts.Select(p => string.Join(",", new[] { p.X, p.Y, p.Z }.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)))));

        public Rec Clone() { var r = new Rec(Kind); foreach (var kv in F) r.F[kv.Key] = kv.Value; return r; }

        public bool IsPart => Kind == "BEAM" || Kind == "POLYBEAM" || Kind == "CONTOURPLATE";
        public bool IsRebar => Kind == "SINGLEREBAR" || Kind == "REBARGROUP" || Kind == "REBARMESH";

        static string Esc(string s) => s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D").Replace("\r", "%0D").Replace("\n", "%0A");
        public string Line() => Kind + string.Concat(F.Select(kv => ";" + Esc(kv.Key) + "=" + Esc(kv.Value)));
        public static Rec Parse(string line)
        {
            var parts = line.Split(';');
            var r = new Rec(parts[0].Trim());
            foreach (var p in parts.Skip(1))
            {
                int i = p.IndexOf('=');
                if (i > 0) r.F[Uri.UnescapeDataString(p.Substring(0, i))] = Uri.UnescapeDataString(p.Substring(i + 1));
            }
            return r;
        }
    }

    /// <summary>An open model: its records, plus what Tekla would keep only in memory.</summary>
    internal sealed class Db
    {
        public string Folder, File;
        public readonly List<Rec> Recs = new List<Rec>();
        readonly Dictionary<int, Rec> _byId = new Dictionary<int, Rec>();
        public int NextId = 1;
        public bool Dirty;
        public List<int> Selection = new List<int>();
        public TransformationPlane Plane = new TransformationPlane();

        public void Add(Rec r)
        {
            Recs.Add(r);
            if (r.Id > 0) { _byId[r.Id] = r; NextId = Math.Max(NextId, r.Id + 1); }
        }
        public Rec NewObject(string kind)
        {
            var r = new Rec(kind) { Id = NextId, Guid = System.Guid.NewGuid().ToString().ToUpperInvariant() };
            Add(r);
            return r;
        }
        public void Remove(Rec r) { Recs.Remove(r); _byId.Remove(r.Id); Selection.Remove(r.Id); }
        public Rec Get(int id) => _byId.TryGetValue(id, out var r) ? r : null;
        public IEnumerable<Rec> Kind(string kind) => Recs.Where(r => r.Kind == kind);
        public Rec Single(string kind) { var r = Kind(kind).FirstOrDefault(); if (r == null) Add(r = new Rec(kind)); return r; }
        public IEnumerable<Rec> PartsOf(int asm) => Recs.Where(r => r.IsPart && r.I("asm") == asm);
        public IEnumerable<Rec> RebarsOf(int part) => Recs.Where(r => r.IsRebar && r.I("father") == part);
        public int CurrentPhase => Kind("PHASE").FirstOrDefault(p => p.I("current") != 0)?.I("number") ?? 0;

        /// <summary>Marks a change not yet saved (a change of geometry also outdates the numbering); true.</summary>
        public bool Changed(bool numbering)
        {
            Dirty = true;
            if (numbering) Single("INFO")["numbered"] = "0";
            return true;
        }
    }

    internal static class Store
    {
        public static readonly object Gate = new object();
        static Db _db;
        static string _env;

        /// <summary>The open model, or null when no model is open ("Tekla is not running").</summary>
        public static Db Db
        {
            get
            {
                lock (Gate)
                {
                    var env = Environment.GetEnvironmentVariable("TEKLA_MODEL") ?? "";
                    if (env != _env) { _env = env; _db = env.Length > 0 ? Load(env) : null; }
                    return _db;
                }
            }
        }

        /// <summary>Runs f on the open model under the lock; dflt when no model is open.</summary>
        public static T With<T>(Func<Db, T> f, T dflt)
        {
            lock (Gate) { var db = Db; return db == null ? dflt : f(db); }
        }

        public static bool Open(string folder)
        {
            lock (Gate)
            {
                _ = Db;
                var d = Load(folder);
                if (d == null) return false;
                _db = d;
                return true;
            }
        }

        static Db Load(string folder)
        {
            folder = folder.TrimEnd('/', '\\');
            if (!Directory.Exists(folder)) return null;
            var file = Directory.GetFiles(folder, "*.db1").OrderBy(f => f).FirstOrDefault();
            if (file == null) return null;
            var db = new Db { Folder = Path.GetFullPath(folder), File = file };
            foreach (var l in System.IO.File.ReadAllLines(file, Encoding.UTF8))
                if (l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")) db.Add(Rec.Parse(l.Trim()));
            return db;
        }

        public static void Save(Db db)
        {
            var text = new StringBuilder("# BriveTro Tekla stand-in model (format: see stubs/Tekla/Baza.cs)\n");
            foreach (var r in db.Recs) text.Append(r.Line()).Append('\n');
            System.IO.File.WriteAllText(db.File, text.ToString(), new UTF8Encoding(false));
            db.Dirty = false;
        }

        /// <summary>An advanced option from options.ini in the open model's folder; null when absent.</summary>
        public static string Option(string name)
        {
            var folder = With(d => d.Folder, null);
            var file = folder == null ? null : Path.Combine(folder, "options.ini");
            if (file == null || !System.IO.File.Exists(file)) return null;
            foreach (var l in System.IO.File.ReadAllLines(file))
            {
                int i = l.IndexOf('=');
                if (i > 0 && !l.TrimStart().StartsWith("#") && string.Equals(l.Substring(0, i).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return l.Substring(i + 1).Trim();
            }
            return null;
        }

        // Temporary graphics (GraphicsDrawer) until the next redraw.
        public static readonly List<(Point A, Point B, UI.Color C)> Lines = new List<(Point, Point, UI.Color)>();

        // Registered Events instances; events run on a pool thread, outside the model lock.
        static readonly List<Events> Listeners = new List<Events>();
        public static void Listen(Events e, bool on) { lock (Listeners) { Listeners.Remove(e); if (on) Listeners.Add(e); } }
        public static void Raise(Action<Events> a)
        {
            Events[] all;
            lock (Listeners) all = Listeners.ToArray();
            foreach (var e in all) try { a(e); } catch { }
        }
    }
}
