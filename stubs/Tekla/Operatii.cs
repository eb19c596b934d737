// Stand-in for Tekla Structures' Open API (Model.Operations), written for this project from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        public enum IFCExportVersionEnum { IFC2X3, IFC4, IFC4X3 }
        public enum IFCExportViewTypeEnum { REFERENCE_VIEW }
        public enum ExportBasePoint { MODEL_ORIGIN }
        public class IFCExportFlags { }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>False after parts or reinforcement were added, changed, moved or deleted (INFO numbered=0).</summary>
        public static bool IsNumberingUpToDateAll() => Store.With(db => db.Single("INFO")["numbered"] != "0", true);

        // ---- move and copy: a part takes its reinforcement along, an assembly its parts ----
        static List<Rec> Group(Db db, Rec r)
        {
            var g = new List<Rec> { r };
            if (r.Kind == "ASSEMBLY") g.AddRange(db.PartsOf(r.Id));
            foreach (var p in g.Where(x => x.IsPart).ToList()) g.AddRange(db.RebarsOf(p.Id));
            return g;
        }

        static void Shift(Rec r, Vector v)
        {
            foreach (var k in new[] { "start", "end", "points", "origin" })
                if (r[k].Length > 0) r.SetPts(k, r.Pts(k).Select(p => new Point(p.X + v.X, p.Y + v.Y, p.Z + v.Z)));
        }

        static Rec Stored(Db db, ModelObject o) => o == null ? null : db.Get(o.Identifier.ID);

        public static bool MoveObject(ModelObject obj, Vector vector) => vector != null && Store.With(db =>
        {
            var r = Stored(db, obj);
            if (r == null) return false;
            foreach (var x in Group(db, r)) Shift(x, vector);
            return db.Changed(true);
        }, false);

        /// <summary>Inserts a moved copy (new GUIDs) and returns it; null when the object is not in the model.</summary>
        public static ModelObject CopyObject(ModelObject obj, Vector vector) => vector == null ? null : Store.With(db =>
        {
            var r = Stored(db, obj);
            if (r == null) return null;
            var map = new Dictionary<int, int>();
            var copies = new List<Rec>();
            foreach (var x in Group(db, r))
            {
                var c = db.NewObject(x.Kind);
                foreach (var kv in x.F.Where(kv => kv.Key != "id" && kv.Key != "guid")) c[kv.Key] = kv.Value;
                Shift(c, vector);
                map[x.Id] = c.Id;
                copies.Add(c);
            }
            foreach (var c in copies)
                foreach (var k in new[] { "asm", "father", "main" })
                    if (map.TryGetValue(c.I(k), out var n)) c.Set(k, n);
            if (r.IsPart)
            {
                // the copied part makes an assembly of its own, marked like the original's
                var a = db.NewObject("ASSEMBLY");
                var old = db.Get(r.I("asm"));
                a["name"] = old?["name"] ?? r["name"];
                a["pos"] = old?["pos"] ?? "";
                a.Set("main", copies[0].Id);
                copies[0].Set("asm", a.Id);
            }
            db.Changed(true);
            return ModelObject.Make(copies[0]);
        }, null);

        // ---- reports ----
        public static bool CreateReportFromAll(string template, string file, string title1, string title2, string title3) =>
            Report(template, file, new[] { title1, title2, title3 }, false);
        public static bool CreateReportFromSelected(string template, string file, string title1, string title2, string title3) =>
            Report(template, file, new[] { title1, title2, title3 }, true);

        /// <summary>
        /// Writes a text report of the parts (all, or the selected ones). The template &lt;name&gt;.rpt is
        /// looked for in the model folder, then in XS_PROJECT, XS_FIRM, XS_SYSTEM, XS_TEMPLATE_DIRECTORY and
        /// XS_TEMPLATE_DIRECTORY_SYSTEM; a "columns=" line in it names the report properties to list
        /// (PART_POS;PROFILE;MATERIAL;LENGTH;WEIGHT when absent). False when the template is missing.
        /// </summary>
        static bool Report(string template, string file, string[] titles, bool selected)
        {
            // Tekla runs the whole .rpt template through its report engine. This stub reads only
            // the first columns= line from the file, ignores the rest, and lays the rows out
            // itself.
            var folder = Store.With(db => db.Folder, null);
            if (folder == null || string.IsNullOrWhiteSpace(template) || string.IsNullOrEmpty(file)) return false;
            var name = template.EndsWith(".rpt", StringComparison.OrdinalIgnoreCase) ? template : template + ".rpt";
            var dirs = new[] { folder }.Concat(new[] { "XS_PROJECT", "XS_FIRM", "XS_SYSTEM", "XS_TEMPLATE_DIRECTORY", "XS_TEMPLATE_DIRECTORY_SYSTEM" }
                .SelectMany(o => (Store.Option(o) ?? "").Split(';')).Select(d => d.Trim()).Where(d => d.Length > 0));
            var path = dirs.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
            if (path == null) return false;
            var cols = File.ReadAllLines(path).Where(l => l.Trim().StartsWith("columns=", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Trim().Substring(8).Split(';', ',').Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).ToArray())
                .FirstOrDefault() ?? new[] { "PART_POS", "PROFILE", "MATERIAL", "LENGTH", "WEIGHT" };

            var rows = Store.With(db => Parts(db, selected).Select(r => cols.Select(c =>
            {
                var v = Calc.Report(db, r, c);
                return v is double d ? d.ToString(c == "WEIGHT" ? "0.0" : "0", Inv) : Convert.ToString(v, Inv) ?? "";
            }).ToArray()).ToList(), new List<string[]>());
            var weight = Store.With(db => Parts(db, selected).Sum(Calc.Weight), 0);

            var s = new StringBuilder();
            foreach (var t in titles.Where(t => !string.IsNullOrWhiteSpace(t))) s.AppendLine(t.Trim());
            s.AppendLine(Path.GetFileNameWithoutExtension(name) + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv));
            s.AppendLine();
            var w = cols.Select((c, i) => Math.Max(c.Length, rows.Select(x => x[i].Length).DefaultIfEmpty(0).Max())).ToArray();
            string Row(string[] x) => string.Join("  ", x.Select((v, i) => v.PadRight(w[i]))).TrimEnd();
            s.AppendLine(Row(cols));
            s.AppendLine(new string('-', w.Sum() + 2 * (w.Length - 1)));
            foreach (var x in rows) s.AppendLine(Row(x));
            s.AppendLine(new string('-', w.Sum() + 2 * (w.Length - 1)));
            s.AppendLine(rows.Count.ToString(Inv) + " parts, " + weight.ToString("0.0", Inv) + " kg");
            try { File.WriteAllText(file, s.ToString(), Encoding.Default); return true; }
            catch (Exception) { return false; }
        }

        static IEnumerable<Rec> Parts(Db db, bool selected) =>
            (selected ? db.Selection.Select(db.Get).Where(r => r != null) : db.Recs).Where(r => r.IsPart).ToList();

        // ---- IFC export: an IFC-like STEP listing of the parts ----
        public static bool CreateIFC4ExportFromAll(string file, IFCExportViewTypeEnum viewType, IFCExportVersionEnum version,
            List<string> propertySets, List<string> userDefinedPropertySets, ExportBasePoint basePoint,
            string layerName, string layerDescription, IFCExportFlags flags, string basePointGuid) => Ifc(file, version, false);

        public static bool CreateIFC4ExportFromSelected(string file, IFCExportViewTypeEnum viewType, IFCExportVersionEnum version,
            List<string> propertySets, List<string> userDefinedPropertySets, ExportBasePoint basePoint,
            string layerName, string layerDescription, IFCExportFlags flags, string basePointGuid) => Ifc(file, version, true);

        public static bool CreateIFC4ExportFromAll(string file, IFCExportViewTypeEnum viewType, List<string> propertySets,
            ExportBasePoint basePoint, string layerName, string layerDescription, IFCExportFlags flags, string basePointGuid) =>
            Ifc(file, IFCExportVersionEnum.IFC4, false);

        public static bool CreateIFC4ExportFromSelected(string file, IFCExportViewTypeEnum viewType, List<string> propertySets,
            ExportBasePoint basePoint, string layerName, string layerDescription, IFCExportFlags flags, string basePointGuid) =>
            Ifc(file, IFCExportVersionEnum.IFC4, true);

        static string Q(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

        /// <summary>
        /// All four IFC overloads end here. This stub ignores the view type, property sets, base
        /// point, layer name, layer description, flags and base-point GUID, and it writes no
        /// geometry. Tekla's exporter uses these settings to build the full IFC model.
        /// </summary>
        static bool Ifc(string file, IFCExportVersionEnum version, bool selected)
        {
            var text = Store.With(db =>
            {
                var s = new StringBuilder();
                s.AppendLine("ISO-10303-21;").AppendLine("HEADER;");
                s.AppendLine("FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');");
                s.AppendLine("FILE_NAME(" + Q(Path.GetFileName(file)) + "," + Q(DateTime.Now.ToString("s", Inv)) + ",(''),(''),'BriveTro Tekla stand-in','','');");
                s.AppendLine("FILE_SCHEMA((" + Q(version.ToString()) + "));").AppendLine("ENDSEC;").AppendLine("DATA;");
                int n = 1;
                s.AppendLine("#" + n++ + "=IFCPROJECT(" + Q(db.Single("PROJECT")["Name"]) + "," + Q(Path.GetFileName(db.File)) + ");");
                foreach (var r in Parts(db, selected))
                {
                    var type = r["type"] == "COLUMN" ? "IFCCOLUMN" : r["type"].EndsWith("FOOTING") ? "IFCFOOTING" : r["type"] == "PANEL" ? "IFCWALL"
                        : r.Kind != "CONTOURPLATE" ? "IFCBEAM" : Tabel.Material(r["material"])?.Type == "CONCRETE" ? "IFCSLAB" : "IFCPLATE";
                    s.AppendLine("#" + n++ + "=" + type + "(" + string.Join(",", Q(r.Guid), Q(r["name"]), Q(r["profile"]), Q(r["material"]), Q(r["pos"])) + ");");
                }
                return s.AppendLine("ENDSEC;").AppendLine("END-ISO-10303-21;").ToString();
            }, null);
            if (text == null || string.IsNullOrEmpty(file)) return false;
            try { File.WriteAllText(file, text, new UTF8Encoding(false)); return true; }
            catch (Exception) { return false; }
        }
    }
}
