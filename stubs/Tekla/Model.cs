// Stand-in for Tekla Structures' Open API: the model and its handlers, written for this project from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>The model open in the stand-in "Tekla" (see Baza.cs); every call works on the model open now.</summary>
    public class Model
    {
        public bool GetConnectionStatus() => Store.Db != null;

        public ModelInfo GetInfo() => Store.With(db =>
        {
            var i = db.Single("INFO");
            return new ModelInfo
            {
                ModelName = System.IO.Path.GetFileName(db.File),
                ModelPath = db.Folder,
                SharedModel = i.I("shared") != 0,
                SingleUserModel = i["single"] != "0",
                CurrentPhase = db.CurrentPhase,
                NorthDirection = i.D("north"),
            };
        }, null);

        public ProjectInfo GetProjectInfo() => Store.With(db =>
        {
            var p = new ProjectInfo();
            var r = db.Single("PROJECT");
            foreach (var f in ProjectInfo.Fields) f.SetValue(p, r[f.Name]);
            return p;
        }, null);

        public PhaseCollection GetPhases() => new PhaseCollection(Store.With(db => db.Kind("PHASE")
            .Select(r => new Phase(r.I("number"), r["name"], r["comment"], r.I("current"))).ToList(), new List<Phase>()));

        public WorkPlaneHandler GetWorkPlaneHandler() => new WorkPlaneHandler();
        public ModelSelector GetModelObjectSelector() => new ModelSelector();
        public ClashCheckHandler GetClashCheckHandler() => new ClashCheckHandler();

        /// <summary>The objects with these GUIDs (any case), in the same order; unknown GUIDs are left out.</summary>
        public List<ModelObject> FetchModelObjects(List<string> guids, bool select) => Store.With(db =>
        {
            var byGuid = db.Recs.Where(r => r.Id > 0).GroupBy(r => r.Guid).ToDictionary(g => g.Key, g => g.First());
            return (guids ?? new List<string>()).Select(g => byGuid.TryGetValue((g ?? "").Trim().ToUpperInvariant(), out var r) ? ModelObject.Make(r, select) : null)
                .Where(o => o != null).ToList();
        }, new List<ModelObject>());

        /// <summary>The GUID in upper case; "" for an unknown object.</summary>
        public string GetGUIDByIdentifier(Identifier id) => Store.With(db => id == null ? "" : db.Get(id.ID)?.Guid ?? "", "");

        // Report properties for many objects, aligned with ids (unknown: "" / 0).
        public List<string> GetReportPropertyStr(List<Identifier> ids, string name) =>
            Reports(ids, name).Select(v => { string s = ""; ModelObject.AsText(v, ref s); return s; }).ToList();
        public List<double> GetReportPropertyDouble(List<Identifier> ids, string name) =>
            Reports(ids, name).Select(v => { double d = 0; ModelObject.AsDouble(v, ref d); return d; }).ToList();
        public List<int> GetReportPropertyInt(List<Identifier> ids, string name) =>
            Reports(ids, name).Select(v => { int i = 0; ModelObject.AsInt(v, ref i); return i; }).ToList();

        static List<object> Reports(List<Identifier> ids, string name) => Store.With(db =>
            ids.Select(i => i != null && db.Get(i.ID) is Rec r ? Calc.Report(db, r, name ?? "") : null).ToList(),
            ids.Select(i => (object)null).ToList());

        /// <summary>The changes are already in the open model (in memory); it stays unsaved until ModelHandler.Save.</summary>
        public bool CommitChanges(string comment) => Store.Db != null;
    }

    public class ModelInfo
    {
        public string ModelName { get; internal set; }
        public string ModelPath { get; internal set; }
        public bool SharedModel { get; internal set; }
        public bool SingleUserModel { get; internal set; }
        public int CurrentPhase { get; internal set; }
        public double NorthDirection { get; internal set; }
    }

    public class ProjectInfo
    {
        public string Name { get; set; }
        public string ProjectNumber { get; set; }
        public string Object { get; set; }
        public string Builder { get; set; }
        public string Designer { get; set; }
        public string Location { get; set; }
        public string Address { get; set; }
        public string Town { get; set; }
        public string Region { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string Description { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Info1 { get; set; }
        public string Info2 { get; set; }

        // stored in the PROJECT line under the property names
        internal static readonly System.Reflection.PropertyInfo[] Fields = typeof(ProjectInfo).GetProperties();

        public bool Modify() => Store.With(db =>
        {
            var r = db.Single("PROJECT");
            foreach (var f in Fields) r[f.Name] = (string)f.GetValue(this) ?? "";
            return db.Changed(false);
        }, false);
    }

    public class Phase
    {
        public Phase(int number) : this(number, "", "", 0) { }
        public Phase(int number, string name, string comment, int isCurrent)
        {
            PhaseNumber = number; PhaseName = name; PhaseComment = comment; IsCurrentPhase = isCurrent;
        }
        public int PhaseNumber { get; }
        public string PhaseName { get; }
        public string PhaseComment { get; }
        public int IsCurrentPhase { get; }

        /// <summary>Adds the phase; false when the number exists or is not positive.</summary>
        public bool Insert() => PhaseNumber > 0 && Store.With(db =>
        {
            if (Find(db) != null) return false;
            var r = new Rec("PHASE");
            r.Set("number", PhaseNumber);
            db.Add(r);
            return Save(db, r);
        }, false);

        /// <summary>Renames the phase with this number (and makes it current when IsCurrentPhase is set).</summary>
        public bool Modify() => Store.With(db => Find(db) is Rec r && Save(db, r), false);

        Rec Find(Db db) => db.Kind("PHASE").FirstOrDefault(p => p.I("number") == PhaseNumber);
        bool Save(Db db, Rec r)
        {
            r["name"] = PhaseName ?? "";
            r["comment"] = PhaseComment ?? "";
            if (IsCurrentPhase != 0)
                foreach (var p in db.Kind("PHASE")) p.Set("current", p == r ? 1 : 0);
            return db.Changed(false);
        }
    }

    public class PhaseCollection : IEnumerable
    {
        readonly List<Phase> _l;
        internal PhaseCollection(List<Phase> l) { _l = l; }
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    /// <summary>What Model.GetModelObjectSelector gives: the stored objects of one kind.</summary>
    public class ModelSelector
    {
        internal ModelSelector() { }
        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type) =>
            new ModelObjectEnumerator(Store.With(db => db.Kind(type.ToString()).Select(r => r.Id).ToList(), new List<int>()));
    }

    public class ModelHandler
    {
        /// <summary>False while there are changes not yet saved.</summary>
        public bool IsModelSaved() => Store.With(db => !db.Dirty, true);

        /// <summary>Writes the model file.</summary>
        public bool Save(string comment, string user) => Store.With(db => { Store.Save(db); return true; }, false);

        /// <summary>Opens the model in folder (false without a .db1 there) and raises ModelLoad.</summary>
        public bool Open(string folder, bool openAutoSaved)
        {
            if (string.IsNullOrEmpty(folder) || !Store.Open(folder)) return false;
            ThreadPool.QueueUserWorkItem(_ => Store.Raise(e => e.Loaded()));
            return true;
        }
    }

    public class WorkPlaneHandler
    {
        internal WorkPlaneHandler() { }
        public TransformationPlane GetCurrentTransformationPlane() => Store.With(db => db.Plane, new TransformationPlane());
        public bool SetCurrentTransformationPlane(TransformationPlane plane) =>
            plane != null && Store.With(db => { db.Plane = plane; return true; }, false);
    }

    /// <summary>
    /// A work plane: its origin and axes in global coordinates. Kept and given back only: the stand-in
    /// does not transform the coordinates of the model's objects.
    /// </summary>
    public class TransformationPlane
    {
        readonly Point _origin;
        readonly Vector _axisX, _axisY;
        public TransformationPlane() : this(new Point(0, 0, 0), new Vector(1, 0, 0), new Vector(0, 1, 0)) { }
        public TransformationPlane(Point origin, Vector axisX, Vector axisY) { _origin = origin; _axisX = axisX; _axisY = axisY; }

        /// <summary>From the plane's coordinates to the global ones (unit axes, z = x × y).</summary>
        public Matrix TransformationMatrixToGlobal
        {
            get
            {
                Vector Unit(Vector v) { var l = v.GetLength(); return new Vector(v.X / l, v.Y / l, v.Z / l); }
                Vector x = Unit(_axisX), y = Unit(_axisY);
                return new Matrix(_origin, x, y, Unit(new Vector(x.Y * y.Z - x.Z * y.Y, x.Z * y.X - x.X * y.Z, x.X * y.Y - x.Y * y.X)));
            }
        }
    }

    public class ClashCheckData
    {
        public enum ClashTypeEnum { CLASH_TYPE_CLASH, CLASH_TYPE_INSIDE }
        public ClashTypeEnum Type { get; internal set; }
        /// <summary>The smallest extent of the two boxes' overlap (mm).</summary>
        public double Overlap { get; internal set; }
        public ModelObject Object1 { get; internal set; }
        public ModelObject Object2 { get; internal set; }
    }

    /// <summary>
    /// Clash check of the selected parts: boxes compared pairwise, parts of the same assembly left out.
    /// The results arrive as events on a pool thread.
    /// </summary>
    public class ClashCheckHandler
    {
        static int _running;
        static volatile bool _stop;

        public bool RunClashCheck()
        {
            var found = Store.With(db =>
            {
                var parts = new List<(Rec R, Point A, Point B)>();
                foreach (var id in db.Selection)
                    if (db.Get(id) is Rec r && r.IsPart && Calc.Box(r, out var a, out var b)) parts.Add((r, a, b));
                var l = new List<ClashCheckData>();
                for (int i = 0; i < parts.Count; i++)
                    for (int j = i + 1; j < parts.Count; j++)
                    {
                        var (p, q) = (parts[i], parts[j]);
                        if (p.R.I("asm") != 0 && p.R.I("asm") == q.R.I("asm")) continue;
                        double ox = Math.Min(p.B.X, q.B.X) - Math.Max(p.A.X, q.A.X), oy = Math.Min(p.B.Y, q.B.Y) - Math.Max(p.A.Y, q.A.Y),
                               oz = Math.Min(p.B.Z, q.B.Z) - Math.Max(p.A.Z, q.A.Z);
                        if (ox <= 0.01 || oy <= 0.01 || oz <= 0.01) continue;
                        bool inside = Inside(p.A, p.B, q.A, q.B) || Inside(q.A, q.B, p.A, p.B);
                        l.Add(new ClashCheckData
                        {
                            Type = inside ? ClashCheckData.ClashTypeEnum.CLASH_TYPE_INSIDE : ClashCheckData.ClashTypeEnum.CLASH_TYPE_CLASH,
                            Overlap = Math.Min(ox, Math.Min(oy, oz)),
                            Object1 = ModelObject.Make(p.R), Object2 = ModelObject.Make(q.R),
                        });
                    }
                return l;
            }, null);
            if (found == null || Interlocked.CompareExchange(ref _running, 1, 0) != 0) return false;
            _stop = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                int n = 0;
                foreach (var c in found)
                {
                    if (_stop) break;
                    Store.Raise(e => e.Clash(c));
                    n++;
                }
                _running = 0;
                Store.Raise(e => e.Done(n));
            });
            return true;
        }

        static bool Inside(Point a, Point b, Point c, Point d) =>
            a.X >= c.X && a.Y >= c.Y && a.Z >= c.Z && b.X <= d.X && b.Y <= d.Y && b.Z <= d.Z;

        public bool StopClashCheck() { _stop = true; return true; }
    }

    /// <summary>Model events; handlers run on a pool thread, and only while the instance is registered.</summary>
    public class Events
    {
        public delegate void ClashDetectedDelegate(ClashCheckData clashData);
        public delegate void ClashCheckDoneDelegate(int numberOfClashes);
        public delegate void ModelLoadDelegate();
        public delegate void TeklaStructuresExitDelegate();

        public event ClashDetectedDelegate ClashDetected;
        public event ClashCheckDoneDelegate ClashCheckDone;
        public event ModelLoadDelegate ModelLoad;
#pragma warning disable 67
        /// <summary>Never raised: the stand-in has no host program that could exit.</summary>
        public event TeklaStructuresExitDelegate TeklaStructuresExit;
#pragma warning restore 67

        public void Register() => Store.Listen(this, true);
        public void UnRegister() => Store.Listen(this, false);

        internal void Clash(ClashCheckData d) => ClashDetected?.Invoke(d);
        internal void Done(int n) => ClashCheckDone?.Invoke(n);
        internal void Loaded() => ModelLoad?.Invoke();
    }
}
