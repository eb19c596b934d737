/*
 * Implements the Tekla-side tool commands. Each public method takes the open model and a parameter
 * dictionary read through Comenzi and returns a JSON string built with JsonScriitor. The view
 * snapshot, report and IFC commands write a file under a temporary folder and return its path
 * through Fisier. Verifica gathers findings from numbering, drawings, part data and, on request, a
 * clash check. Coliziuni saves and restores the user's selection around Ruleaza, which fills the
 * static fields _peTip and _pesteUnMm; Verifica reads those fields right after the call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model.UI;
using TS = Tekla.Structures;

namespace BriveTro.Tekla
{
	// Vederi 3D, exportul IFC, rapoarte, verificarile (coliziuni, material
	// nedefinit, piese cu zero) si biblioteca de profile/materiale.
	internal static class Unelte
	{
		/// <summary>
		/// Returns a per-topic folder under the system temp path and creates it if missing, so
		/// callers can write into it straight away.
		/// </summary>
		internal static string DirTemp(string sub)
		{
			string d = Path.Combine(Path.GetTempPath(), "BriveTro-tekla-" + sub);
			Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>
		/// Wraps one output file as a JSON object holding a single-entry "fisiere" list and an
		/// empty "erori" list, the common reply of the file-producing commands.
		/// </summary>
		private static string Fisier(string cale, string nume)
		{
			return new JsonScriitor().Obiect()
				.Cheie("fisiere").Lista().Obiect().Text("cale", cale).Text("nume", nume).GataObiect().GataLista()
				.Cheie("erori").Lista().GataLista().GataObiect().ToString();
		}

		// -------------------------------------------------------- vedere 3D

		public static string Vedere3d(Model m, Dictionary<string, object> p)
		{
			// An empty name means no particular view was asked for, which allows the fallbacks
			// below.
			string vedere = Comenzi.Text(p, "vedere");
			TS.Model.UI.View v = null;
			if (vedere.Length > 0)
			{
				// Matches visible views by name, ignoring case, and keeps the first match. A name
				// that matches nothing raises an error instead of falling back to another view.
				ModelViewEnumerator viz = ViewHandler.GetVisibleViews();
				while (viz.MoveNext())
					if (string.Equals(viz.Current.Name, vedere, StringComparison.OrdinalIgnoreCase))
					{
						v = viz.Current;
						break;
					}
				if (v == null)
					throw new ArgumentException("vederea „" + vedere + "” nu e deschisa in Tekla (vezi archa_tekla_setari, sectiunea vederi)");
			}
			// Fallback order: the named view, then the active view, then the first visible view.
			v = v ?? ViewHandler.GetActiveView();
			if (v == null)
			{
				ModelViewEnumerator viz = ViewHandler.GetVisibleViews();
				if (viz.MoveNext())
					v = viz.Current;
			}
			if (v == null)
				throw new InvalidOperationException("Tekla nu are nicio vedere deschisa");
			// The file name carries only the time to the second, so two snapshots taken in the
			// same second use the same path.
			string cale = Path.Combine(DirTemp("vederi"), "vedere-" + DateTime.Now.ToString("HHmmss") + ".png");
			bool ok = v.CreateSnapshot(cale, new SnapshotSettings(), true);
			// Success needs all three: a true return, an existing file and a non-empty file.
			if (!ok || !File.Exists(cale) || new FileInfo(cale).Length == 0)
				throw new InvalidOperationException("Tekla n-a facut captura vederii „" + v.Name + "”");
			return Fisier(cale, Curat("Vedere Tekla " + v.Name) + ".png");
		}

		// -------------------------------------------------------- verificari

		public static string Verifica(Model m, Dictionary<string, object> p)
		{
			// Counters and the collision block are written into b as they are computed; the
			// findings list is written last.
			var b = new JsonScriitor().Obiect();
			// Each finding has a level ("galben" or "rosu"), a theme, a text and an optional GUID
			// list. A null list means no "guiduri" key is written.
			var constatari = new List<(string Nivel, string Tema, string Text, List<string> Guid)>();

			// 1) numerotarea nu e la zi => mărcile din extrase/desene pot fi greșite
			bool numerotareLaZi = true;
			// If the numbering query throws, numbering counts as up to date and no finding is
			// added.
			try { numerotareLaZi = Operation.IsNumberingUpToDateAll(); } catch { }
			if (!numerotareLaZi)
				constatari.Add(("galben", "numerotare", "Numerotarea nu e la zi: mărcile din extrase și desene pot fi greșite până rulezi Numbering.", null));

			// 2) desene care nu mai corespund modelului
			try
			{
				var dh = new DrawingHandler();
				// Drawing checks run only when the drawing handler is connected. Any exception is
				// logged and the check is skipped.
				if (dh.GetConnectionStatus())
				{
					var lista = dh.GetDrawings();
					var neactualizate = new List<string>();
					var modificate = new List<string>();
					while (lista.MoveNext())
					{
						var d = lista.Current;
						if (d == null) continue;
						// One drawing can land in both lists. Each message names at most 15 marks,
						// and only the out-of-date message adds "…" when more exist.
						if (d.UpToDateStatus != DrawingUpToDateStatus.DrawingIsUpToDate) neactualizate.Add(d.Mark);
						if (d.IsIssuedButModified) modificate.Add(d.Mark);
					}
					if (neactualizate.Count > 0)
						constatari.Add(("galben", "desene", neactualizate.Count + " desene nu sunt la zi cu modelul: " + string.Join(", ", neactualizate.Take(15)) + (neactualizate.Count > 15 ? "…" : ""), null));
					if (modificate.Count > 0)
						constatari.Add(("rosu", "desene", modificate.Count + " desene EMISE au fost modificate după emitere: " + string.Join(", ", modificate.Take(15)), null));
				}
			}
			catch (Exception ex) { Jurnal.Scrie("verifica: desene: " + ex.Message); }

			// 3) piese cu zero si materiale nedefinite
			int n;
			// n receives the count that is reported as "piese_verificate"; the list is read with
			// no upper limit.
			List<Piesa> piese = Piese.Citeste(m, Comenzi.Bool(p, "doar_selectia"), null, null, null, null, null, int.MaxValue, out bool _, out n);
			b.Intreg("piese_verificate", n);
			// A part is flagged only when both weight and volume are zero or below. The message
			// names up to 8 distinct profiles and attaches up to 200 GUIDs.
			var fara = piese.Where(x => x.GreutateKg <= 0 && x.VolumMm3 <= 0).ToList();
			if (fara.Count > 0)
				constatari.Add(("rosu", "piese", fara.Count + " piese fără greutate și volum (profil necunoscut în catalog?): " + string.Join(", ", fara.Select(x => x.Profil).Distinct().Take(8)), fara.Select(x => x.Guid).Take(200).ToList()));
			// The material counts as undefined when it is empty or contains "Undefined" in any
			// case.
			var nedef = piese.Where(x => x.Material.IndexOf("Undefined", StringComparison.OrdinalIgnoreCase) >= 0 || x.Material.Length == 0).ToList();
			if (nedef.Count > 0)
				constatari.Add(("galben", "piese", nedef.Count + " piese cu material nedefinit (" + string.Join(", ", nedef.Select(x => x.Material).Distinct().Take(5)) + "): greutatea și extrasele lor nu sunt sigure", nedef.Select(x => x.Guid).Take(200).ToList()));
			// Length must be strictly between 0 and 10 mm and the type must be "grinda" or
			// "stalp". A 5 mm beam is flagged; a 0 mm beam is not.
			var suspecte = piese.Where(x => x.LungimeMm > 0 && x.LungimeMm < 10 && (x.Tip == "grinda" || x.Tip == "stalp")).ToList();
			if (suspecte.Count > 0)
				constatari.Add(("galben", "piese", suspecte.Count + " grinzi sau stâlpi sub 1 cm (desenate din greșeală?)", suspecte.Select(x => x.Guid).Take(200).ToList()));

			// 4) piese suprapuse aproape identic (dublu desenate) — aceeasi cutie de incadrare
			var dubluri = new List<string>();
			TeklaConexiune.PeGlobal(m, () =>
			{
				// Candidates share profile, length rounded to a whole number and weight rounded to
				// 0.1. Only groups with more than one part are checked, and at most 400 parts per
				// group. Within a group, the first part with a given rounded bounding box counts
				// as the original and every later one as a duplicate, so three coincident parts
				// add two GUIDs.
				foreach (var grupa in piese.GroupBy(x => x.Profil + "|" + Math.Round(x.LungimeMm) + "|" + Math.Round(x.GreutateKg, 1)).Where(g => g.Count() > 1))
				{
					var vazute = new HashSet<string>();
					foreach (var x in grupa.Take(400))
					{
						// Parts whose bounding box cannot be read are left out of the comparison.
						if (!Piese.Cutie(x.Obiect, out Point a, out Point b2)) continue;
						string semnatura = string.Join(",", new[] { a.X, a.Y, a.Z, b2.X, b2.Y, b2.Z }.Select(z => Math.Round(z).ToString(CultureInfo.InvariantCulture)));
						if (!vazute.Add(semnatura)) dubluri.Add(x.Guid);
					}
				}
				return 0;
			});
			if (dubluri.Count > 0)
				constatari.Add(("rosu", "piese", dubluri.Count + " piese identice puse una peste alta (aceeași axă și profil): extrasul le numără de două ori", dubluri.Take(200).ToList()));

			// 5) ciocniri geometrice (Clash check-ul Tekla, aceleasi reguli ca in UI)
			if (Comenzi.Bool(p, "coliziuni"))
			{
				var (total, terminat, lista) = Coliziuni(m, Comenzi.Bool(p, "doar_selectia"),
					Comenzi.Intreg(p, "max_coliziuni", 200, 1, 2000), Comenzi.Intreg(p, "timp_s", 120, 10, 250));
				b.Cheie("coliziuni").Obiect().Intreg("gasite", total).Bool("terminat", terminat);
				b.Cheie("pe_tip").Obiect();
				// _peTip and _pesteUnMm were just filled by Ruleaza inside Coliziuni, so this
				// block must follow that call. They cover all buffered clashes, not only the
				// listed ones.
				foreach (var kv in _peTip) b.Intreg(kv.Key, kv.Value);
				b.GataObiect().Intreg("cu_suprapunere_peste_1mm", _pesteUnMm);
				b.Cheie("lista").Lista();
				foreach (var c in lista)
					b.Obiect().Text("tip", c.Tip).Numar("suprapunere_mm", c.Suprapunere, 1).Text("guid1", c.G1).Text("guid2", c.G2).Text("piesa1", c.D1).Text("piesa2", c.D2).GataObiect();
				b.GataLista().GataObiect();
				// total counts every clash event, including those past the 20000 buffered.
				if (total > 0)
					constatari.Add(("rosu", "coliziuni", total + " coliziuni găsite de Tekla (Clash check)" + (terminat ? "" : ", verificarea n-a apucat să termine"), null));
			}

			// ieșire
			b.Cheie("constatari").Lista();
			foreach (var c in constatari)
			{
				b.Obiect().Text("nivel", c.Nivel).Text("tema", c.Tema).Text("text", c.Text);
				if (c.Guid != null)
				{
					b.Cheie("guiduri").Lista();
					foreach (string g in c.Guid) b.Text(g);
					b.GataLista();
				}
				b.GataObiect();
			}
			// "fara_probleme" is true only when no finding was added. Clashes count only when the
			// "coliziuni" flag was set.
			b.GataLista().Bool("fara_probleme", constatari.Count == 0);
			return b.GataObiect().ToString();
		}

		/// <summary>
		/// Per-type clash counts from the latest run. The field is static and replaced on each run.
		/// </summary>
		private static Dictionary<string, int> _peTip = new Dictionary<string, int>();

		/// <summary>
		/// The current selection is saved first. Unless only the selection is wanted, all parts of
		/// Piese.TipuriPiese are selected for the clash check. The finally block restores the old
		/// selection even when the run throws, and ignores errors while restoring.
		/// </summary>
		private static (int total, bool terminat, List<Coliziune> lista) Coliziuni(Model m, bool doarSelectia, int max, int timpS)
		{
			// Clash check-ul se face pe ce e selectat; daca nu se cere doar selectia, pe toate piesele.
			var sel = new ModelObjectSelector();
			var vechi = new ArrayList();
			var en = sel.GetSelectedObjects();
			while (en.MoveNext()) if (en.Current != null) vechi.Add(en.Current);
			if (!doarSelectia)
				sel.Select(new ArrayList(Piese.Obiecte(m, Piese.TipuriPiese, false, null)));
			try
			{
				return Ruleaza(m, max, timpS);
			}
			finally
			{
				try { sel.Select(vechi); } catch { }
			}
		}

		/// <summary>
		/// Handlers are registered before the check starts. ClashDetected collects results and
		/// ClashCheckDone releases the wait on gata, which is bounded by timpS seconds.
		/// </summary>
		private static (int, bool, List<Coliziune>) Ruleaza(Model m, int max, int timpS)
		{
			var brute = new List<(string Tip, double Suprapunere, ModelObject O1, ModelObject O2)>();
			int total = 0;
			var gata = new System.Threading.ManualResetEventSlim(false);
			var evenim = new TS.Model.Events();
			evenim.ClashDetected += d =>
			{
				// The lock guards brute and total against the event handler. total counts every
				// event, but at most 20000 clashes are kept.
				lock (brute)
				{
					total++;
					if (brute.Count < 20000)
						brute.Add((d.Type.ToString(), d.Overlap, d.Object1, d.Object2));
				}
			};
			evenim.ClashCheckDone += n => gata.Set();
			evenim.Register();
			bool terminat;
			try
			{
				// A false start throws, and the finally block still unregisters the handlers.
				if (!m.GetClashCheckHandler().RunClashCheck())
					throw new InvalidOperationException("Tekla n-a pornit Clash check (o alta comanda in lucru?)");
				terminat = gata.Wait(TimeSpan.FromSeconds(timpS));
				// On timeout the check is asked to stop and terminat stays false. Whatever was
				// collected so far is still returned.
				if (!terminat)
					try { m.GetClashCheckHandler().StopClashCheck(); } catch { }
			}
			finally
			{
				try { evenim.UnRegister(); } catch { }
			}
			List<(string Tip, double Suprapunere, ModelObject O1, ModelObject O2)> peste;
			// Copies the buffer under the same lock before sorting.
			lock (brute) peste = brute.ToList();
			var lista = new List<Coliziune>();
			// Clashes whose type contains "INSIDE" come first, then larger overlaps, and only max
			// entries are kept. With 500 clashes and max 200, the 200 best-ranked are described.
			foreach (var c in peste.OrderBy(x => x.Tip.IndexOf("INSIDE", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0).ThenByDescending(x => x.Suprapunere).Take(max))
			{
				// An entry whose GUID or description lookup throws is dropped, so the list can be
				// shorter than max.
				try
				{
					lista.Add(new Coliziune { Tip = c.Tip, Suprapunere = c.Suprapunere,
						G1 = c.O1 != null ? m.GetGUIDByIdentifier(c.O1.Identifier) : "", G2 = c.O2 != null ? m.GetGUIDByIdentifier(c.O2.Identifier) : "",
						D1 = Descrie(c.O1), D2 = Descrie(c.O2) });
				}
				catch { }
			}
			// Statistics use all buffered clashes, not only the max listed ones.
			_peTip = peste.GroupBy(x => x.Tip).ToDictionary(g => g.Key, g => g.Count());
			_pesteUnMm = peste.Count(x => x.Suprapunere > 1.0);
			return (total, terminat, lista);
		}

		private static int _pesteUnMm;

		/// <summary>
		/// One reported clash: its type, overlap, both GUIDs and both readable descriptions.
		/// </summary>
		private sealed class Coliziune { public string Tip; public string G1, G2, D1, D2; public double Suprapunere; }

		/// <summary>
		/// A non-part gives its type name, or "" for null. A part gives TipRo, then the profile,
		/// then PART_POS in parentheses when that is non-empty.
		/// </summary>
		private static string Descrie(ModelObject o)
		{
			if (!(o is TS.Model.Part piesa)) return o?.GetType().Name ?? "";
			try { piesa.Select(); } catch { }
			string pos = ""; try { piesa.GetReportProperty("PART_POS", ref pos); } catch { }
			return Piese.TipRo(piesa) + " " + piesa.Profile?.ProfileString + (pos.Length > 0 ? " (" + pos + ")" : "");
		}

		// -------------------------------------------------------- rapoarte live

		// Directoarele pe unde Tekla isi cauta sabloanele (*.rpt), in ordinea in care le
		// foloseste: cel al modelului deschis, al proiectului, al firmei, al sistemului.
		private static IEnumerable<string> DirSabloane(Model m)
		{
			// Each advanced option value is split on ';', trimmed, and stripped of a trailing
			// backslash. An option that fails to read yields nothing.
			string dirModel = m.GetInfo()?.ModelPath;
			if (!string.IsNullOrEmpty(dirModel)) yield return dirModel;
			foreach (string cheie in new[] { "XS_PROJECT", "XS_FIRM", "XS_SYSTEM", "XS_TEMPLATE_DIRECTORY", "XS_TEMPLATE_DIRECTORY_SYSTEM" })
			{
				string val = "";
				try { TS.TeklaStructuresSettings.GetAdvancedOption(cheie, ref val); } catch { }
				foreach (string bucata in (val ?? "").Split(';'))
					if (bucata.Trim().Length > 0) yield return bucata.Trim().TrimEnd('\\');
			}
		}

		/// <summary>
		/// Collects *.rpt names without extension from the folders that exist. Names are
		/// deduplicated ignoring case and sorted, so the folder a name came from is not kept. An
		/// unreadable folder contributes nothing.
		/// </summary>
		private static List<string> Sabloane(Model m)
		{
			return DirSabloane(m).Where(Directory.Exists)
				.SelectMany(d => { try { return Directory.GetFiles(d, "*.rpt"); } catch { return new string[0]; } })
				.Select(Path.GetFileNameWithoutExtension)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		public static string Rapoarte(Model m, Dictionary<string, object> p)
		{
			string cauta = Comenzi.Text(p, "cauta");
			// Case-insensitive substring filter. "sabloane_gasite" counts every match, but the
			// list holds at most 400.
			var toate = Sabloane(m).Where(x => cauta.Length == 0 || x.IndexOf(cauta, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			var b = new JsonScriitor().Obiect().Intreg("sabloane_gasite", toate.Count).Cheie("sabloane").Lista();
			foreach (string s in toate.Take(400)) b.Text(s);
			return b.GataLista().GataObiect().ToString();
		}

		public static string Raport(Model m, Dictionary<string, object> p)
		{
			string sablon = Comenzi.Text(p, "sablon");
			if (sablon.Length == 0) throw new ArgumentException("da `sablon` (din archa_tekla_rapoarte)");
			var disponibile = Sabloane(m);
			if (!disponibile.Contains(sablon, StringComparer.OrdinalIgnoreCase))
				throw new ArgumentException("sablonul „" + sablon + "” nu exista in mediul Tekla");

			// An explicit extension wins. Otherwise the template name's own suffix is used if it
			// is html, htm, csv, xml or txt, else xsr. So "Material_List.csv" gives csv and
			// "Material_List_by_Size" gives xsr.
			string ext = Comenzi.Text(p, "extensie");
			string extCale = Path.GetExtension(sablon).TrimStart('.').ToLowerInvariant();
			ext = ext.Length > 0 ? ext.TrimStart('.').ToLowerInvariant()
				: new[] { "html", "htm", "csv", "xml", "txt" }.Contains(extCale) ? extCale : "xsr";
			if (!new[] { "xsr", "txt", "csv", "html", "htm", "xml" }.Contains(ext))
				throw new ArgumentException("rapoartele Excel nu se pot urca inca; alege un sablon text (fara .xls / .Excel in nume)");
			// Excel templates are recognised by name: ".xls" anywhere in it or a ".Excel" ending.
			if (sablon.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) >= 0 || sablon.EndsWith(".Excel", StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("sablonul „" + sablon + "” face Excel; alege unul text (de pilda Material_List_by_Size)");

			string cale = Path.Combine(DirTemp("rapoarte"), Curat(Path.GetFileNameWithoutExtension(sablon)) + "-" + DateTime.Now.ToString("HHmmss") + "." + ext);
			bool doarSelectia = Comenzi.Bool(p, "doar_selectia");
			// Only the first title is filled; the other two are passed empty.
			bool ok = doarSelectia
				? Operation.CreateReportFromSelected(sablon, cale, Comenzi.Text(p, "titlu1"), "", "")
				: Operation.CreateReportFromAll(sablon, cale, Comenzi.Text(p, "titlu1"), "", "");
			if (!ok || !File.Exists(cale) || new FileInfo(cale).Length == 0)
				throw new InvalidOperationException("Tekla n-a facut raportul „" + sablon + "”");
			// .xsr si .txt se livreaza ca .txt in UTF-8
			if (ext == "xsr" || ext == "txt")
			{
				// Read with the system default encoding and rewritten as UTF-8 without BOM under
				// .txt. The source file is deleted only when the path changed, as in the xsr case.
				string txt = File.ReadAllText(cale, System.Text.Encoding.Default);
				string nou = Path.ChangeExtension(cale, ".txt");
				File.WriteAllText(nou, txt, new System.Text.UTF8Encoding(false));
				if (!string.Equals(nou, cale, StringComparison.OrdinalIgnoreCase)) File.Delete(cale);
				cale = nou;
			}
			return Fisier(cale, Path.GetFileName(cale));
		}

		// -------------------------------------------------------- export IFC

		public static string ExportIfc(Model m, Dictionary<string, object> p)
		{
			string versiune = Comenzi.Text(p, "versiune");
			// Any value other than "ifc2x3" or "ifc4x3", including an empty one, gives IFC4.
			var versiuneEnum = versiune == "ifc2x3" ? Operation.IFCExportVersionEnum.IFC2X3
				: versiune == "ifc4x3" ? Operation.IFCExportVersionEnum.IFC4X3 : Operation.IFCExportVersionEnum.IFC4;

			// The model name without ".db1" and cleaned for file use, or "model" when no model
			// info is available.
			string baza = Curat((m.GetInfo()?.ModelName ?? "model").Replace(".db1", ""));
			bool doarSelectia = Comenzi.Bool(p, "doar_selectia");
			string cale = Path.Combine(DirTemp("ifc"), baza + (doarSelectia ? "-selectie" : "") + ".ifc");
			// Deleting first keeps an older export from being taken as fresh output.
			if (File.Exists(cale)) File.Delete(cale);

			// exportul cu parametrii impliciti
			var flags = new Operation.IFCExportFlags();
			// Exportul ruleaza in alt fir si il asteptam cu limita: pe modele mari poate dura foarte mult.
			string varianta = Comenzi.Text(p, "_varianta");
			// "_varianta" equal to "simpla" picks the shorter overload without version and second
			// list. Any other value passes versiuneEnum.
			var fir = System.Threading.Tasks.Task.Run(() => varianta != "simpla"
				? (doarSelectia
					? Operation.CreateIFC4ExportFromSelected(cale, Operation.IFCExportViewTypeEnum.REFERENCE_VIEW, versiuneEnum, new List<string>(), new List<string>(), Operation.ExportBasePoint.MODEL_ORIGIN, "ByName", "ByObjectClass", flags, "")
					: Operation.CreateIFC4ExportFromAll(cale, Operation.IFCExportViewTypeEnum.REFERENCE_VIEW, versiuneEnum, new List<string>(), new List<string>(), Operation.ExportBasePoint.MODEL_ORIGIN, "ByName", "ByObjectClass", flags, ""))
				: (doarSelectia
					? Operation.CreateIFC4ExportFromSelected(cale, Operation.IFCExportViewTypeEnum.REFERENCE_VIEW, new List<string>(), Operation.ExportBasePoint.MODEL_ORIGIN, "ByName", "ByObjectClass", flags, "")
					: Operation.CreateIFC4ExportFromAll(cale, Operation.IFCExportViewTypeEnum.REFERENCE_VIEW, new List<string>(), Operation.ExportBasePoint.MODEL_ORIGIN, "ByName", "ByObjectClass", flags, "")));
			int timpS = Comenzi.Intreg(p, "timp_s", 240, 10, 270);
			// When the wait runs out, a TimeoutException is thrown without waiting further for the
			// task.
			if (!fir.Wait(TimeSpan.FromSeconds(timpS)))
				throw new TimeoutException("Tekla n-a terminat exportul IFC in " + timpS + " s; incearca doar selectia (doar_selectia=true)");
			bool ok = fir.Result;
			// fisierul poate iesi ca .ifc sau ca .ifczip
			string iesit = new[] { cale, Path.ChangeExtension(cale, ".ifczip") }.FirstOrDefault(File.Exists);
			if (!ok || iesit == null || new FileInfo(iesit).Length == 0)
				throw new InvalidOperationException("Tekla n-a facut exportul IFC");
			// 52428800 bytes is 50 × 1024 × 1024, the 50 MB in the message.
			if (new FileInfo(iesit).Length > 52428800)
				throw new InvalidOperationException("IFC-ul are peste 50 MB; exporta doar selectia (doar_selectia=true)");
			return Fisier(iesit, Path.GetFileName(iesit));
		}

		// -------------------------------------------------------- biblioteca

		public static string Biblioteca(Dictionary<string, object> p)
		{
			// "material" lists only materials, "profil" only profiles, and any other value lists
			// both.
			string fel = Comenzi.Text(p, "fel");
			string cauta = Comenzi.Text(p, "cauta");
			int max = Comenzi.Intreg(p, "max", 100, 1, 1000);
			var catalog = new CatalogHandler();
			if (!catalog.GetConnectionStatus()) throw new InvalidOperationException("nu am legatura cu catalogul Tekla");
			var b = new JsonScriitor().Obiect();
			if (fel != "material")
			{
				var profile = new List<string>();
				var en = catalog.GetLibraryProfileItems();
				while (en.MoveNext())
				{
					if (!(en.Current is LibraryProfileItem it) || string.IsNullOrEmpty(it.ProfileName)) continue;
					if (cauta.Length == 0 || it.ProfileName.IndexOf(cauta, StringComparison.OrdinalIgnoreCase) >= 0) profile.Add(it.ProfileName);
				}
				b.Intreg("profile_gasite", profile.Count).Cheie("profile").Lista();
				// Shortest names come first, then alphabetical order, cut to max. "profile_gasite"
				// counts every match before the cut.
				foreach (string s in profile.OrderBy(x => x.Length).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).Take(max)) b.Text(s);
				b.GataLista();
			}
			if (fel != "profil")
			{
				b.Cheie("materiale").Lista();
				var en = catalog.GetMaterialItems();
				int n = 0;
				// Materials keep catalog order. n counts only written items, and null or
				// filtered-out items don't use up the limit.
				while (en.MoveNext() && n < max)
				{
					MaterialItem it = en.Current;
					if (it == null) continue;
					if (cauta.Length > 0 && (it.MaterialName ?? "").IndexOf(cauta, StringComparison.OrdinalIgnoreCase) < 0) continue;
					// Density is written with zero decimals.
					b.Obiect().Text("nume", it.MaterialName ?? "").Text("tip", it.Type.ToString()).Numar("densitate_kg_m3", it.ProfileDensity, 0).GataObiect();
					n++;
				}
				b.GataLista();
			}
			return b.Text("nota", "Profilele parametrice (de pildă PL20*300, D200, 300*500 la beton) nu sunt în listă: Tekla le face din nume.").GataObiect().ToString();
		}

		/// <summary>
		/// Replaces each character invalid in file names with '_' and trims the ends, so "a/b "
		/// becomes "a_b".
		/// </summary>
		internal static string Curat(string s)
		{
			foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
			return s.Trim();
		}
	}
}
