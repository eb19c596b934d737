// Stand-in for Tekla Structures' Open API (Drawing), written for this project from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Tekla.Structures.Model;

namespace Tekla.Structures.Drawing
{
    public enum DrawingUpToDateStatus { DrawingIsUpToDate, DrawingIsNotUpToDate }
    public enum DotPrintOutputType { PDF, PLOT }

    public class DPMPrinterAttributes
    {
        public string OutputFileName;
        public DotPrintOutputType OutputType;
    }

    /// <summary>A drawing stored in the model (a DRAWING line).</summary>
    public abstract class Drawing
    {
        internal Rec R;
        public string Mark => R["mark"];
        public string Name => R["name"];
        public string Title1 => R["title1"];
        public DrawingUpToDateStatus UpToDateStatus =>
            R["uptodate"] == "0" ? DrawingUpToDateStatus.DrawingIsNotUpToDate : DrawingUpToDateStatus.DrawingIsUpToDate;
        public bool IsIssued => R["issued"] == "1";
        public bool IsIssuedButModified => R["modified"] == "1";
    }

    public class GADrawing : Drawing { internal GADrawing() { } }
    public class AssemblyDrawing : Drawing { internal AssemblyDrawing() { } }
    public class SinglePartDrawing : Drawing { internal SinglePartDrawing() { } }
    public class CastUnitDrawing : Drawing { internal CastUnitDrawing() { } }

    public class DrawingEnumerator : ListEnumerator<Drawing> { internal DrawingEnumerator(List<Drawing> l) : base(l) { } }

    public class DrawingHandler
    {
        /// <summary>
        /// As in the catalog handler, this is true only while the model store is open; it does not
        /// check for a running Tekla Structures.
        /// </summary>
        public bool GetConnectionStatus() => Store.Db != null;

        public DrawingEnumerator GetDrawings() => new DrawingEnumerator(Store.With(db => db.Kind("DRAWING").Select(r =>
        {
            Drawing d;
            switch (r["type"])
            {
                case "ASSEMBLY": d = new AssemblyDrawing(); break;
                case "SINGLEPART": d = new SinglePartDrawing(); break;
                case "CASTUNIT": d = new CastUnitDrawing(); break;
                default: d = new GADrawing(); break;
            }
            d.R = r.Clone();
            return d;
        }).ToList(), new List<Drawing>()));

        /// <summary>"Prints" the drawing as a text file describing it and the objects on it.</summary>
        public bool PrintDrawing(Drawing drawing, DPMPrinterAttributes attributes)
        {
            // Tekla sends the drawing to a PDF file or a plotter, but this stub writes a
            // plain-text description. OutputType only appears in the heading line, and a missing
            // drawing record, no open store or a failed write gives false.
            if (drawing?.R == null || string.IsNullOrEmpty(attributes?.OutputFileName)) return false;
            var text = Store.With(db =>
            {
                var s = new StringBuilder();
                s.AppendLine("Drawing " + drawing.Mark + " - " + drawing.Name + " (" + drawing.GetType().Name + ", " + attributes.OutputType + ")");
                s.AppendLine("Title: " + drawing.Title1);
                s.AppendLine("Model: " + Path.GetFileName(db.File) + ", printed " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                s.AppendLine("Status: " + drawing.UpToDateStatus + (drawing.IsIssued ? ", issued" : "") + (drawing.IsIssuedButModified ? ", modified after issue" : ""));
                s.AppendLine("Objects:");
                foreach (var id in drawing.R["objects"].Split(',').Select(x => int.TryParse(x.Trim(), out var i) ? i : 0))
                {
                    var r = db.Get(id);
                    if (r == null) continue;
                    var list = r.Kind == "ASSEMBLY" ? new[] { r }.Concat(db.PartsOf(r.Id)) : new[] { r };
                    foreach (var o in list)
                        s.AppendLine("  " + string.Join("\t", o.Kind, o.Guid, o["pos"], o["name"], o["profile"], o["material"]).TrimEnd());
                }
                return s.ToString();
            }, null);
            if (text == null) return false;
            try { File.WriteAllText(attributes.OutputFileName, text); return true; }
            catch (Exception) { return false; }
        }
    }
}
