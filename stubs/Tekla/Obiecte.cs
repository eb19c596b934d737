// Stand-in for Tekla Structures' Open API: model objects, written for this project from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>
    /// An object of the model. The instance is a copy: Select reads the stored object, Insert/Modify
    /// write it, Delete removes it. Report and user properties are read from (and written to) the store.
    /// </summary>
    public abstract class ModelObject
    {
        /// <summary>Kinds of objects (only those the program names; the stand-in stores some of them).</summary>
        public enum ModelObjectEnum
        {
            BEAM, POLYBEAM, SPIRALBEAM, CONTOURPLATE, BENT_PLATE, LOFTED_PLATE, ASSEMBLY,
            BOLT_ARRAY, BOLT_CIRCLE, BOLT_XYLIST, WELD, LOGICAL_WELD,
            SINGLEREBAR, REBARGROUP, CURVED_REBARGROUP, CIRCLE_REBARGROUP, REBARMESH, REBAR_SET, REBARSTRAND,
            CONNECTION, COMPONENT, DETAIL, SEAM, GRID, REFERENCE_MODEL, POUR_OBJECT,
        }

        public Identifier Identifier { get; internal set; } = new Identifier(0);

        internal abstract string Kind { get; }
        internal virtual void Read(Rec r) { }
        /// <summary>Writes the public fields into r; false (writing nothing) when they make no valid object.</summary>
        internal virtual bool Write(Rec r) => true;
        internal virtual bool Insertable => false;
        /// <summary>Whether a change of this object outdates the numbering.</summary>
        internal virtual bool Geometry => false;
        internal virtual void Inserted(Db db, Rec r) { }
        internal virtual void Deleted(Db db, Rec r) { }

        internal T OnStored<T>(Func<Db, Rec, T> f, T dflt) => Store.With(db =>
        {
            var r = db.Get(Identifier.ID);
            return r != null && r.Kind == Kind ? f(db, r) : dflt;
        }, dflt);

        internal static ModelObject Make(Rec r, bool select = true)
        {
            ModelObject o;
            switch (r.Kind)
            {
                case "BEAM": o = new Beam(Enum.TryParse(r["type"], out Beam.BeamTypeEnum t) ? t : Beam.BeamTypeEnum.BEAM); break;
                case "POLYBEAM": o = new PolyBeam(); break;
                case "CONTOURPLATE": o = new ContourPlate(); break;
                case "ASSEMBLY": o = new Assembly(); break;
                case "SINGLEREBAR": o = new SingleRebar(); break;
                case "REBARGROUP": o = new RebarGroup(); break;
                case "REBARMESH": o = new RebarMesh(); break;
                case "REFERENCE_MODEL": o = new ReferenceModel(); break;
                default: return null;
            }
            o.Identifier = new Identifier(r.Id);
            if (select) o.Read(r);
            return o;
        }

        public virtual bool Insert() => Insertable && Store.With(db =>
        {
            var r = new Rec(Kind);
            if (!Write(r)) return false;
            var n = db.NewObject(Kind);
            foreach (var kv in r.F) n[kv.Key] = kv.Value;
            Inserted(db, n);
            Identifier = new Identifier(n.Id);
            return db.Changed(Geometry);
        }, false);

        public virtual bool Modify() => OnStored((db, r) => Write(r) && db.Changed(Geometry), false);

        public virtual bool Delete() => OnStored((db, r) =>
        {
            Deleted(db, r);
            db.Remove(r);
            return db.Changed(Geometry);
        }, false);

        public bool Select() => OnStored((db, r) => { Read(r); return true; }, false);

        /// <summary>Moves the object into an existing phase.</summary>
        public bool SetPhase(Phase phase) => phase != null && OnStored((db, r) =>
        {
            if (!db.Kind("PHASE").Any(p => p.I("number") == phase.PhaseNumber)) return false;
            r.Set("phase", phase.PhaseNumber);
            return db.Changed(false);
        }, false);

        // ---- user attributes: written straight into the stored object ----
        public bool SetUserProperty(string name, int value) => SetUda(name, "i:" + value.ToString(CultureInfo.InvariantCulture));
        public bool SetUserProperty(string name, double value) => SetUda(name, "d:" + value.ToString("R", CultureInfo.InvariantCulture));
        public bool SetUserProperty(string name, string value) => SetUda(name, "s:" + (value ?? ""));

        bool SetUda(string name, string v) => !string.IsNullOrWhiteSpace(name) && OnStored((db, r) =>
        {
            r["uda." + name.Trim()] = v;
            return db.Changed(false);
        }, false);

        /// <summary>Adds every user attribute (int, double or string) by name.</summary>
        public bool GetAllUserProperties(ref Hashtable values)
        {
            var all = OnStored((db, r) => r.F.Keys.Where(k => k.StartsWith("uda.")).Select(k => k.Substring(4))
                .ToDictionary(k => k, k => Calc.Uda(r, k)), null);
            if (all == null) return false;
            values = values ?? new Hashtable();
            foreach (var kv in all) values[kv.Key] = kv.Value;
            return true;
        }

        // ---- report properties, computed from the stored object ----
        object Report(string name) => OnStored((db, r) => Calc.Report(db, r, name ?? ""), null);
        public bool GetReportProperty(string name, ref string value) => AsText(Report(name), ref value);
        public bool GetReportProperty(string name, ref double value) => AsDouble(Report(name), ref value);
        public bool GetReportProperty(string name, ref int value) => AsInt(Report(name), ref value);

        internal static bool AsText(object v, ref string s) { if (!(v is string t)) return false; s = t; return true; }
        internal static bool AsDouble(object v, ref double d) { if (!(v is double || v is int)) return false; d = Convert.ToDouble(v); return true; }
        internal static bool AsInt(object v, ref int i) { if (!(v is int n)) return false; i = n; return true; }
    }

    public class Profile { public string ProfileString { get; set; } = ""; }
    public class Material { public string MaterialString { get; set; } = ""; }

    /// <summary>Where the section lies about the part's line (only the values the program uses).</summary>
    public class Position
    {
        public enum DepthEnum { MIDDLE, BEHIND }
        public enum PlaneEnum { MIDDLE }
        public DepthEnum Depth { get; set; }
        public PlaneEnum Plane { get; set; }
    }

    public class Solid
    {
        /// <summary>
        /// Tekla's Solid also gives faces, edges and intersections. This one holds only the two
        /// corners of the box.
        /// </summary>
        internal Solid(Point min, Point max) { MinimumPoint = min; MaximumPoint = max; }
        /// <summary>Null when the part's profile is unknown.</summary>
        public Point MinimumPoint { get; }
        public Point MaximumPoint { get; }
    }

    public abstract class Part : ModelObject
    {
        public Profile Profile { get; private set; } = new Profile();
        public Material Material { get; private set; } = new Material();
        public Position Position { get; private set; } = new Position();
        public string Name { get; set; } = "";
        public string Class { get; set; } = "";

        internal override bool Insertable => true;
        internal override bool Geometry => true;

        internal override void Read(Rec r)
        {
            Profile = new Profile { ProfileString = r["profile"] };
            Material = new Material { MaterialString = r["material"] };
            Position = new Position { Depth = r["depth"] == "BEHIND" ? Position.DepthEnum.BEHIND : Position.DepthEnum.MIDDLE };
            Name = r["name"];
            Class = r["class"];
        }

        internal override bool Write(Rec r)
        {
            r["profile"] = Profile?.ProfileString ?? "";
            r["material"] = Material?.MaterialString ?? "";
            r["depth"] = (Position?.Depth ?? Position.DepthEnum.MIDDLE).ToString();
            r["name"] = Name ?? "";
            r["class"] = Class ?? "";
            return true;
        }

        /// <summary>A new part goes into the current phase, in an assembly of its own, not yet numbered.</summary>
        internal override void Inserted(Db db, Rec r)
        {
            r.Set("phase", db.CurrentPhase);
            r["pos"] = "";
            var a = db.NewObject("ASSEMBLY");
            a["name"] = r["name"];
            a["pos"] = "";
            a.Set("main", r.Id);
            r.Set("asm", a.Id);
        }

        /// <summary>The part's reinforcement goes with it; its assembly loses it (or goes, when empty).</summary>
        internal override void Deleted(Db db, Rec r)
        {
            foreach (var b in db.RebarsOf(r.Id).ToList()) db.Remove(b);
            var a = db.Get(r.I("asm"));
            if (a == null) return;
            var rest = db.PartsOf(a.Id).Where(x => x != r).ToList();
            if (rest.Count == 0) db.Remove(a);
            else if (a.I("main") == r.Id) a.Set("main", rest[0].Id);
        }

        public Assembly GetAssembly() => OnStored((db, r) => db.Get(r.I("asm")) is Rec a ? Make(a) as Assembly : null, null);

        /// <summary>The part's axis-aligned box; with an unknown profile both points are null.</summary>
        public Solid GetSolid() => OnStored((db, r) => Calc.Box(r, out var a, out var b) ? new Solid(a, b) : null, null) ?? new Solid(null, null);

        public ModelObjectEnumerator GetReinforcements() =>
            new ModelObjectEnumerator(OnStored((db, r) => db.RebarsOf(r.Id).Select(x => x.Id).ToList(), new List<int>()));
    }

    public class Beam : Part
    {
        public enum BeamTypeEnum { BEAM, COLUMN, PAD_FOOTING, STRIP_FOOTING, PANEL }
        public Beam(BeamTypeEnum type) { Type = type; }
        public BeamTypeEnum Type { get; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        internal override string Kind => "BEAM";

        internal override void Read(Rec r) { base.Read(r); StartPoint = r.P("start"); EndPoint = r.P("end"); }
        internal override bool Write(Rec r)
        {
            if (StartPoint == null || EndPoint == null || Distance.PointToPoint(StartPoint, EndPoint) < 0.001) return false;
            r["type"] = Type.ToString();
            r.SetPts("start", new[] { StartPoint });
            r.SetPts("end", new[] { EndPoint });
            return base.Write(r);
        }
    }

    public class Contour
    {
        public ArrayList ContourPoints { get; } = new ArrayList();

        internal static Contour Of(IEnumerable<Point> pts)
        {
            var c = new Contour();
            foreach (var p in pts) c.ContourPoints.Add(new ContourPoint(p, null));
            return c;
        }
        internal bool Save(Rec r, int min)
        {
            var p = ContourPoints.OfType<Point>().ToList();
            if (p.Count < min) return false;
            r.SetPts("points", p);
            return true;
        }
    }

    public class Chamfer { }

    public class ContourPoint : Point
    {
        /// <summary>
        /// This stub ignores the chamfer argument and keeps only the coordinates, while Tekla's
        /// ContourPoint keeps its Chamfer.
        /// </summary>
        public ContourPoint(Point point, Chamfer chamfer) : base(point.X, point.Y, point.Z) { }
    }

    public class PolyBeam : Part
    {
        /// <summary>
        /// Callers cannot create a PolyBeam in this stub, while Tekla's PolyBeam has a public
        /// constructor.
        /// </summary>
        internal PolyBeam() { }
        public Contour Contour { get; private set; } = new Contour();
        internal override string Kind => "POLYBEAM";
        internal override void Read(Rec r) { base.Read(r); Contour = Contour.Of(r.Pts("points")); }
        internal override bool Write(Rec r) => Contour.Save(r, 2) && base.Write(r);
    }

    public class ContourPlate : Part
    {
        public Contour Contour { get; private set; } = new Contour();
        public bool AddContourPoint(ContourPoint point) { Contour.ContourPoints.Add(point); return true; }
        internal override string Kind => "CONTOURPLATE";
        internal override void Read(Rec r) { base.Read(r); Contour = Contour.Of(r.Pts("points")); }
        internal override bool Write(Rec r) => Contour.Save(r, 3) && base.Write(r);
    }

    // Kinds the program recognises but this stand-in never stores.
    public class SpiralBeam : Part { internal SpiralBeam() { } internal override string Kind => "SPIRALBEAM"; }
    public class BentPlate : Part { internal BentPlate() { } internal override string Kind => "BENT_PLATE"; }
    public class LoftedPlate : Part { internal LoftedPlate() { } internal override string Kind => "LOFTED_PLATE"; }

    public class Assembly : ModelObject
    {
        internal Assembly() { }
        public string Name { get; private set; } = "";
        internal override string Kind => "ASSEMBLY";
        internal override void Read(Rec r) { Name = r["name"]; }
        /// <summary>The stand-in deletes parts, not whole assemblies.</summary>
        public override bool Delete() => false;

        public ModelObject GetMainPart() => OnStored((db, r) => db.Get(r.I("main")) is Rec p ? Make(p) : null, null);
        public ArrayList GetSecondaries() => OnStored((db, r) =>
            new ArrayList(db.PartsOf(r.Id).Where(p => p.Id != r.I("main")).Select(p => Make(p)).ToList()), new ArrayList());
    }

    /// <summary>Reinforcement is read from the model; the stand-in offers no way to create it.</summary>
    public abstract class Reinforcement : ModelObject
    {
        public ModelObject Father => OnStored((db, r) => db.Get(r.I("father")) is Rec f ? Make(f) : null, null);
        internal override bool Geometry => true;
    }
    public class SingleRebar : Reinforcement { internal SingleRebar() { } internal override string Kind => "SINGLEREBAR"; }
    public class RebarGroup : Reinforcement { internal RebarGroup() { } internal override string Kind => "REBARGROUP"; }
    public class RebarMesh : Reinforcement { internal RebarMesh() { } internal override string Kind => "REBARMESH"; }

    public class ReferenceModel : ModelObject
    {
        Point _origin = new Point(0, 0, 0);
        double _scale = 1;
        internal ReferenceModel() { }
        public ReferenceModel(string filename, Point origin, double scale) { Filename = filename; _origin = origin; _scale = scale; }
        public string Filename { get; private set; } = "";
        internal override string Kind => "REFERENCE_MODEL";
        internal override bool Insertable => true;
        internal override void Read(Rec r) { Filename = r["file"]; _origin = r.P("origin") ?? new Point(0, 0, 0); _scale = r.D("scale"); }
        /// <summary>The file must exist.</summary>
        internal override bool Write(Rec r)
        {
            if (!File.Exists(Filename ?? "")) return false;
            r["file"] = Filename;
            r.SetPts("origin", new[] { _origin ?? new Point(0, 0, 0) });
            r.Set("scale", _scale);
            return true;
        }
    }

    public class ModelObjectEnumerator
    {
        readonly List<int> _ids;
        int _i = -1;
        internal ModelObjectEnumerator(List<int> ids) { _ids = ids; }

        /// <summary>When false, Current carries only its Identifier.</summary>
        public bool SelectInstances { get; set; } = true;
        public ModelObject Current { get; private set; }
        public int GetSize() => _ids.Count;

        /// <summary>Objects deleted since the enumerator was made are skipped.</summary>
        public bool MoveNext()
        {
            while (++_i < _ids.Count)
            {
                Current = Store.With(db => db.Get(_ids[_i]) is Rec r ? ModelObject.Make(r, SelectInstances) : null, null);
                if (Current != null) return true;
            }
            Current = null;
            return false;
        }
    }
}
