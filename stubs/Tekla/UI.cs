// Stand-in for Tekla Structures' Open API (Model.UI), written for this project from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model.UI
{
    /// <summary>The user's selection in the open model (kept in memory).</summary>
    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects() =>
            new ModelObjectEnumerator(Store.With(db => db.Selection.ToList(), new List<int>()));

        /// <summary>Replaces the selection; false (selection unchanged) when an item is not an object of the model.</summary>
        public bool Select(ArrayList objects) => objects != null && Store.With(db =>
        {
            var ids = new List<int>();
            foreach (var o in objects)
            {
                if (!(o is ModelObject m) || db.Get(m.Identifier.ID) == null) return false;
                if (!ids.Contains(m.Identifier.ID)) ids.Add(m.Identifier.ID);
            }
            db.Selection = ids;
            return true;
        }, false);
    }

    public class Color
    {
        internal readonly double R, G, B;
        public Color(double red, double green, double blue) { R = red; G = green; B = blue; }
    }

    /// <summary>Temporary lines in the views; they stay until ViewHandler.RedrawView.</summary>
    public class GraphicsDrawer
    {
        public bool DrawLineSegment(Point a, Point b, Color color)
        {
            if (a == null || b == null || Store.Db == null) return false;
            lock (Store.Gate) Store.Lines.Add((a, b, color));
            return true;
        }
    }

    public class SnapshotSettings { }

    public class View
    {
        // a 1×1 white PNG: the stand-in draws nothing
        static readonly byte[] Blank = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");
        internal View(string name) { Name = name; }
        public string Name { get; }

        public bool CreateSnapshot(string file, SnapshotSettings settings, bool overwrite)
        {
            try { File.WriteAllBytes(file, Blank); return true; }
            catch (Exception) { return false; }
        }
    }

    public class ModelViewEnumerator : ListEnumerator<View> { internal ModelViewEnumerator(List<View> l) : base(l) { } }

    /// <summary>The views stored in the model (VIEW lines): visible ones, one of them active.</summary>
    public static class ViewHandler
    {
        public static ModelViewEnumerator GetVisibleViews() => new ModelViewEnumerator(Store.With(db =>
            db.Kind("VIEW").Where(v => v["visible"] != "0").Select(v => new View(v["name"])).ToList(), new List<View>()));

        public static View GetActiveView() => Store.With(db => Active(db) is Rec v ? new View(v["name"]) : null, null);

        /// <summary>Keeps the box as the active view's zoom (in memory until the model is saved).</summary>
        public static bool ZoomToBoundingBox(AABB box) => box?.MinPoint != null && box.MaxPoint != null && Store.With(db =>
        {
            var v = Active(db);
            v?.SetPts("zoom", new[] { box.MinPoint, box.MaxPoint });
            return v != null;
        }, false);

        /// <summary>Clears the temporary graphics.</summary>
        public static bool RedrawView(View view)
        {
            if (view == null) return false;
            lock (Store.Gate) Store.Lines.Clear();
            return true;
        }

        static Rec Active(Db db) => db.Kind("VIEW").FirstOrDefault(v => v["active"] == "1" && v["visible"] != "0");
    }
}
