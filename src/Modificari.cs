/*
 * Turns requested model edits into validated operations, then either stores them as a short-lived
 * proposal or applies them at once when an approved plan covers their types. Executa is the entry
 * point. A request with a proposal code goes to Aplica, which needs chat consent, an unexpired
 * code and the same open model. Any other request passes through Valideaza, where Descrie checks
 * each operation and records its target GUIDs and locations in an Op. Efectueaza later runs Fa on
 * each Op inside TeklaConexiune.PeGlobal, commits once, marks parts and returns JSON. Pending
 * proposals live in a static dictionary shared by all calls and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TG = Tekla.Structures.Geometry3d;
using TM = Tekla.Structures.Model;
using TO = Tekla.Structures.Model.Operations;
using TU = Tekla.Structures.Model.UI;

namespace BriveTro.Tekla
{
    /// <summary>
    /// IA propune schimbari; modelul le face doar dupa acord. Toate schimbarile
    /// dintr-o cerere se rezuma intr-o propunere cu cod, valabila cateva minute,
    /// care se aplica doar cu acordul din chat sau daca se incadreaza intr-un plan aprobat.
    /// </summary>
    internal static class Modificari
    {
        /// <summary>
        /// Lifetime of a stored proposal. Stocheaza sets its expiry to now plus this many minutes
        /// and reports the value as valabila_minute. Aplica rejects a proposal after that time.
        /// </summary>
        const int ValabilaMinute = 10;
        /// <summary>
        /// Upper bound on the operatii list, checked in Valideaza before any model access.
        /// </summary>
        const int MaxOperatii = 200;
        /// <summary>
        /// Caps the GUIDs accepted per operation in Piese and the number of existing parts boxed in
        /// Marcheaza.
        /// </summary>
        const int MaxObiectePeOperatie = 2000;

        /// <summary>Propunerile asteapta in memoria procesului.</summary>
        static readonly Dictionary<string, Propunere> Propuneri = new Dictionary<string, Propunere>();

        /// <summary>
        /// True when the request carries a proposal code or a plan code. A request that has only
        /// operatii returns false.
        /// </summary>
        public static bool EsteAplicare(Dictionary<string, object> p)
            => !string.IsNullOrEmpty(JsonCititor.Text(p, "propunere"))
                || !string.IsNullOrEmpty(JsonCititor.Text(p, "plan"));

        /// <summary>
        /// Normalised path that ties a proposal to the model it was made for. Trailing backslashes
        /// are trimmed and the text is lowercased, so "C:\M\A\" and "c:\m\a" compare equal. A null
        /// info or path gives "".
        /// </summary>
        static string CaleModel(TM.Model m)
            => (m.GetInfo()?.ModelPath ?? "").TrimEnd('\\').ToLowerInvariant();

        /// <summary>
        /// The proposal code is checked first. When both propunere and plan are present, the plan
        /// and any operatii are ignored.
        /// </summary>
        public static string Executa(TM.Model m, Dictionary<string, object> p)
        {
            var propunere = JsonCititor.Text(p, "propunere");
            if (!string.IsNullOrEmpty(propunere)) return Aplica(m, propunere, JsonCititor.Text(p, "acord"));
            // Throws if any operation is invalid, so nothing is stored or applied for a partly bad
            // request.
            var ops = Valideaza(m, p);
            // In planul aprobat: daca lucrarea se incadreaza, se aplica direct;
            // altfel, propunerea merge cu nota despre ce iese din plan.
            var planCod = JsonCititor.Text(p, "plan");
            if (!string.IsNullOrEmpty(planCod))
            {
                string afara;
                // Plan.Acopera receives only the operation types. When they don't fit, afara holds
                // the reason, which is stored with the proposal as in_afara_planului.
                if (Plan.Acopera(m, planCod, ops.Select(o => o.Tip).ToList(), out afara))
                {
                    var r = Efectueaza(m, ops, "plan " + planCod);
                    // Counts ops.Count against the plan, which is the whole batch size, including
                    // operations that failed inside Efectueaza.
                    Plan.Numara(planCod, ops.Count);
                    // Adds in_plan:true by text substitution. This depends on Efectueaza writing
                    // "modificat" as the first key, directly after the opening brace with no
                    // space.
                    return r.Replace("{\"modificat\"", "{\"in_plan\":true,\"modificat\"");
                }
                return Stocheaza(m, ops, afara);
            }
            return Stocheaza(m, ops, null);
        }

        /// <summary>
        /// Runs all checks before anything is proposed. It confirms the list exists, is non-empty
        /// and is within MaxOperatii, then describes every entry under TeklaConexiune.PeGlobal.
        /// Errors are collected rather than stopping at the first one, so the message names every
        /// bad operation, numbered from 1.
        /// </summary>
        static List<Op> Valideaza(TM.Model m, Dictionary<string, object> p)
        {
            if (!p.TryGetValue("operatii", out var o) || !(o is List<object> lista) || lista.Count == 0)
                throw new ArgumentException("nicio operatie");
            if (lista.Count > MaxOperatii)
                throw new ArgumentException("cel mult " + MaxOperatii + " operatii o data");

            var ops = new List<Op>();
            var erori = new List<string>();
            TeklaConexiune.PeGlobal(m, () =>
            {
                int i = 0;
                foreach (var x in lista)
                {
                    i++;
                    // Non-object entries, such as a bare string or number, are recorded as errors
                    // and do not stop the loop.
                    if (!(x is Dictionary<string, object> d)) { erori.Add("operatia " + i + ": nu e un obiect"); continue; }
                    // Only ArgumentException is turned into a per-operation error. Any other
                    // exception from Descrie leaves Valideaza at once.
                    try { ops.Add(Descrie(m, d)); }
                    catch (ArgumentException e) { erori.Add("operatia " + i + " (" + JsonCititor.Text(d, "tip") + "): " + e.Message); }
                }
                return 0;
            });
            // Totul sau nimic
            if (erori.Count > 0)
                throw new ArgumentException("nu propun nimic, sint operatii gresite: " + string.Join("; ", erori));
            return ops;
        }

        static string Stocheaza(TM.Model m, List<Op> ops, string motivPlan)
        {
            // The code is the first 8 of the 32 hex digits of a new GUID in "N" format.
            var cod = Guid.NewGuid().ToString("N").Substring(0, 8);
            lock (Propuneri)
            {
                // expirate: daca omul s-a razgindit, nu stau pe veci
                foreach (var z in Propuneri.Where(z => z.Value.Pana < DateTime.UtcNow).Select(z => z.Key).ToList())
                    Propuneri.Remove(z);
                Propuneri[cod] = new Propunere { Ops = ops, Pana = DateTime.UtcNow.AddMinutes(ValabilaMinute), Model = CaleModel(m) };
            }
            // Orange boxes go around the existing target parts and around the planned locations of
            // new pieces. The returned count goes into the response as marcate.
            var marcate = Marcheaza(m, ops, new TU.Color(1, 0.75, 0)); // portocaliu: e o propunere
            Jurnal.Scrie("propunere " + cod + ": " + ops.Count + " operatii, " + marcate + " marcaje");

            var j = new JsonScriitor().Obiect().Bool("modificat", false)
                .Text("propunere", cod)
                .Intreg("valabila_minute", ValabilaMinute)
                .Intreg("marcate", marcate);
            // Present only when a plan code was given but Plan.Acopera refused the batch.
            if (motivPlan != null) j.Text("in_afara_planului", motivPlan);
            j.Cheie("schimbari");
            j.Lista();
            // Lists each operation's type key and its human-readable description, for the user to
            // approve.
            foreach (var z in ops) j.Obiect().Text("tip", z.Tip).Text("descriere", z.Descriere).GataObiect();
            return j.GataLista().GataObiect().ToString();
        }

        /// <summary>
        /// Consent must be exactly the string "chat". Lookup and removal happen under the lock, so
        /// each code can be applied at most once. The entry is removed before the model check
        /// below, so a mismatch also uses up the code.
        /// </summary>
        static string Aplica(TM.Model m, string cod, string acord)
        {
            if (acord != "chat") throw new InvalidOperationException("propunerea se aplica doar cu acordul din chat");
            Propunere prop;
            lock (Propuneri)
            {
                if (!Propuneri.TryGetValue(cod, out prop) || prop.Pana < DateTime.UtcNow)
                    throw new InvalidOperationException("propunerea " + cod + " nu mai e valabila (a expirat sau s-a aplicat deja); propune din nou");
                Propuneri.Remove(cod);
            }
            // Compares against the path recorded by Stocheaza, so a proposal made on one model
            // can't change another model opened later.
            if (prop.Model != CaleModel(m))
                throw new InvalidOperationException("propunerea e pentru alt model decit cel deschis acum in Tekla; propune din nou");
            Jurnal.Scrie("propunere " + cod + ": aprobata in chat");
            return Efectueaza(m, prop.Ops, "chat");
        }

        /// <summary>Toate operatiile se comit o singura data = un UNDO in Tekla.</summary>
        internal static string Efectueaza(TM.Model m, List<Op> ops, string dinCe)
        {
            // facute holds descriptions of successful operations, picate holds "description:
            // error" texts, noi holds GUIDs of created objects, and atinse holds GUIDs of existing
            // objects that were targeted.
            var facute = new List<string>();
            var picate = new List<string>();
            var noi = new List<string>();
            var atinse = new List<string>();
            TeklaConexiune.PeGlobal(m, () =>
            {
                foreach (var o in ops)
                {
                    // Each operation runs independently, and one failure doesn't stop the rest. An
                    // operation that throws partway keeps the edits Fa made before the throw.
                    // Those edits enter the commit only if some other operation succeeded.
                    try { noi.AddRange(Fa(m, o)); facute.Add(o.Descriere); atinse.AddRange(o.Guiduri); }
                    catch (Exception e) when (!(e is OutOfMemoryException)) { picate.Add(o.Descriere + ": " + e.Message); }
                }
                return 0;
            });
            // Commits only if at least one operation succeeded, as a single commit, so one Ctrl+Z
            // undoes the whole batch. The undo label is the description for a single operation,
            // otherwise e.g. "Brivetro: 3 schimbari".
            bool comis = facute.Count > 0 && m.CommitChanges("Brivetro: " + (ops.Count == 1 ? ops[0].Descriere : ops.Count + " schimbari"));
            Jurnal.Scrie("aplicat (" + dinCe + "): " + facute.Count + " facute, " + picate.Count + " picate, commit " + comis);

            if (facute.Count > 0)
            {
                // One success shows its own description. More show the count and the first two
                // descriptions, plus an ellipsis when there are more than two. For example, 3
                // successes give "3 schimbări: a; b…".
                var msg = facute.Count == 1 ? facute[0]
                    : facute.Count + " schimbări: " + string.Join("; ", facute.Take(2)) + (facute.Count > 2 ? "…" : "");
                Bulina.Anunta(msg + (picate.Count > 0 ? " (" + picate.Count + " n-au mers)" : "") + ". Ctrl+Z în Tekla le anulează.");
            }

            // Verde: piesele atinse si cele noi
            try
            {
                // Wraps the touched and new GUIDs in a throwaway Op so Marcheaza can be reused.
                // Distinct prevents duplicate boxes, and no Locuri are set, so only real objects
                // are boxed.
                var atins = new List<Op> { new Op { Guiduri = atinse.Concat(noi).Distinct().ToList() } };
                Marcheaza(m, atins, new TU.Color(0, 0.65, 0));
            }
            catch { /* decorativ */ }

            var rz = new JsonScriitor().Obiect().Bool("modificat", facute.Count > 0)
                .Intreg("facute", facute.Count).Intreg("picate", picate.Count);
            rz.Cheie("noi").Lista();
            // At most 500 new GUIDs are reported, even when more were created. For example,
            // copiaza with 100 copies of 10 parts creates 1000.
            foreach (var g in noi.Take(500)) rz.Text(g);
            rz.GataLista().Cheie("schimbari_facute").Lista();
            foreach (var f in facute) rz.Text(f);
            rz.GataLista().Cheie("erori").Lista();
            foreach (var g in picate) rz.Text(g);
            rz.GataLista();
            // The warning appears only for a mixed outcome, where some operations succeeded and
            // some failed.
            if (picate.Count > 0 && facute.Count > 0)
                rz.Text("atentie", "Unele operatii au picat; cele reusite s-au facut. Ctrl+Z in Tekla le anuleaza pe toate deodata.");
            return rz.GataObiect().ToString();
        }

        /// <summary>
        /// Allowed operation types and their Romanian labels. Descrie rejects any other tip and
        /// lists these keys in the error.
        /// </summary>
        internal static readonly Dictionary<string, string> Tipuri = new Dictionary<string, string>
        {
            { "profil", "schimbarea profilului" }, { "material", "schimbarea materialului" },
            { "clasa", "schimbarea clasei (culorii)" }, { "nume", "schimbarea numelui pieselor" },
            { "faza", "mutarea pieselor în altă fază" }, { "atribut", "atributele utilizator (UDA)" },
            { "grinda", "grinzi noi" }, { "stalp", "stâlpi noi" }, { "placa", "plăci noi" },
            { "muta", "mutarea pieselor" }, { "copiaza", "copii ale pieselor" },
            { "proiect", "proprietățile proiectului" }, { "faza_noua", "faze noi sau redenumite" },
            { "model_referinta", "modele de referință (IFC, DWG, DXF)" },
            { "sterge", "ȘTERGEREA pieselor" }
        };

        /// <summary>Cimpurile din TM.ProjectInfo care se pot schimba, dupa numele lor din cerere</summary>
        static readonly Dictionary<string, Action<TM.ProjectInfo, string>> CampuriProiect =
            new Dictionary<string, Action<TM.ProjectInfo, string>>
        {
            { "nume", (p, v) => p.Name = v },
            { "numar", (p, v) => p.ProjectNumber = v },
            { "obiect", (p, v) => p.Object = v },
            { "beneficiar", (p, v) => p.Builder = v },
            { "proiectant", (p, v) => p.Designer = v },
            { "amplasament", (p, v) => p.Location = v },
            { "adresa", (p, v) => p.Address = v },
            { "localitate", (p, v) => p.Town = v },
            { "judet_regiune", (p, v) => p.Region = v },
            { "tara", (p, v) => p.Country = v },
            { "cod_postal", (p, v) => p.PostalCode = v },
            { "descriere", (p, v) => p.Description = v },
            { "data_inceput", (p, v) => p.StartDate = v },
            { "data_sfarsit", (p, v) => p.EndDate = v },
            { "info1", (p, v) => p.Info1 = v },
            { "info2", (p, v) => p.Info2 = v }
        };

        /// <summary>
        /// One validated operation. Descrie fills it, and Fa and Marcheaza consume it. Fa reads the
        /// raw request in P again, so P must stay the dictionary that Descrie checked.
        /// </summary>
        internal sealed class Op
        {
            /// <summary>
            /// Descriere is shown to the user, used in the announcement and, for a single-operation
            /// batch, used as the undo label.
            /// </summary>
            public string Tip, Descriere;
            public Dictionary<string, object> P;
            /// <summary>
            /// Set by Piese to the GUIDs exactly as Tekla reports them. Stays empty for operations
            /// that create objects or change the project.
            /// </summary>
            public List<string> Guiduri = new List<string>();
            /// <summary>
            /// Corner pairs in millimetres. For grinda and stalp this is the actual start and end
            /// point that Fa uses. For placa it is only the contour's bounding box, used for
            /// marking.
            /// </summary>
            public List<(TG.Point, TG.Point)> Locuri = new List<(TG.Point, TG.Point)>();
        }

        /// <summary>
        /// A stored batch with its UTC expiry and the normalised path of the model it targets.
        /// </summary>
        sealed class Propunere
        {
            public List<Op> Ops;
            public DateTime Pana;
            public string Model;
        }

        // ------------------------------------------------------ descrierea

        /// <summary>Descrierea operatiei si validarea ei</summary>
        static Op Descrie(TM.Model m, Dictionary<string, object> d)
        {
            var tip = JsonCititor.Text(d, "tip");
            if (!Tipuri.ContainsKey(tip))
                throw new ArgumentException("tip necunoscut (merg: " + string.Join(", ", Tipuri.Keys) + ")");
            var o = new Op { Tip = tip, P = d };

            switch (tip)
            {
                case "sterge":
                {
                    // Piese also fills o.Guiduri, and it throws if any GUID is missing from the
                    // model.
                    var piese = Piese(m, d, o);
                    o.Descriere = "ȘTERGE " + Rezumat(piese);
                    break;
                }
                case "profil": case "material": case "clasa": case "nume":
                {
                    var valoare = Necesar(d, "valoare");
                    var piese = Piese(m, d, o);
                    var camp = tip == "profil" ? "profilul" : tip == "material" ? "materialul"
                             : tip == "clasa" ? "clasa" : "numele";
                    o.Descriere = camp + " = „" + valoare + "” la " + Rezumat(piese);
                    // Only an integer class is accepted. The description is built first, but the
                    // throw discards the Op anyway.
                    if (tip == "clasa" && !int.TryParse(valoare, out _))
                        throw new ArgumentException("clasa e un numar (culoarea in Tekla)");
                    break;
                }
                case "faza":
                {
                    var f = IntregNecesar(d, "faza");
                    // Faze reads the phases from the model again on each call, here and once more
                    // in the description.
                    if (!Faze(m).ContainsKey(f))
                        throw new ArgumentException("faza " + f + " nu exista in model (fa-o intii cu faza_noua)");
                    o.Descriere = "faza " + f + " („" + Faze(m)[f] + "”) pentru " + Rezumat(Piese(m, d, o));
                    break;
                }
                case "atribut":
                {
                    var nume = Necesar(d, "nume");
                    // Only presence is checked. The value may be a number, a boolean or text, and
                    // Fa decides how to write it from its type.
                    if (!d.ContainsKey("valoare")) throw new ArgumentException("lipseste `valoare`");
                    o.Descriere = "atributul " + nume + " = " + Valoare(d["valoare"]) + " la " + Rezumat(Piese(m, d, o));
                    break;
                }
                case "grinda": case "stalp":
                {
                    var a = PunctNecesar(d, "start_m");
                    TG.Point b;
                    // A column without sfarsit_m goes straight up by inaltime_m. For example,
                    // start [2, 3, 0] with a height of 4 gives an end point of (2000, 3000, 4000)
                    // mm.
                    if (tip == "stalp" && !d.ContainsKey("sfarsit_m"))
                    {
                        double h = NumarNecesar(d, "inaltime_m");
                        if (h <= 0 || h > 200) throw new ArgumentException("inaltime_m intre 0 si 200");
                        b = new TG.Point(a.X, a.Y, a.Z + h * 1000);
                    }
                    else b = PunctNecesar(d, "sfarsit_m");
                    // Length in millimetres, so the limits are 10 mm and 200000 mm.
                    double lung = TG.Distance.PointToPoint(a, b);
                    if (lung < 10) throw new ArgumentException("piesa ar avea sub 1 cm");
                    if (lung > 200000) throw new ArgumentException("piesa ar avea peste 200 m");
                    var profil = Necesar(d, "profil");
                    var material = Necesar(d, "material");
                    o.Descriere = (tip == "stalp" ? "stâlp nou " : "grindă nouă ") + profil + " " + material
                                + ", " + (lung / 1000).ToString("0.###", CultureInfo.InvariantCulture)
                                + " m, de la " + Pm(a) + " la " + Pm(b);
                    // Fa builds the beam from these stored points, so the piece is created exactly
                    // where the description says.
                    o.Locuri.Add((a, b));
                    break;
                }
                case "placa":
                {
                    // Fa reads contur_m from P again at apply time. Here it is only validated and
                    // summarised.
                    var contur = Puncte(d, "contur_m");
                    if (contur.Count < 3) throw new ArgumentException("`contur_m` are nevoie de cel putin 3 puncte");
                    if (contur.Count > 200) throw new ArgumentException("cel mult 200 de puncte in contur");
                    var profil = Necesar(d, "profil");
                    var material = Necesar(d, "material");
                    o.Descriere = "placă nouă " + profil + " " + material + ", contur de " + contur.Count
                                + " puncte, la cota " + (contur[0].Z / 1000).ToString("0.###", CultureInfo.InvariantCulture) + " m";
                    o.Locuri.Add((new TG.Point(contur.Min(x => x.X), contur.Min(x => x.Y), contur.Min(x => x.Z)),
                                  new TG.Point(contur.Max(x => x.X), contur.Max(x => x.Y), contur.Max(x => x.Z))));
                    break;
                }
                case "muta": case "copiaza":
                {
                    // Missing or non-numeric components count as 0. A total displacement under 1
                    // mm is rejected.
                    var v = Vector3(d);
                    if (v.GetLength() < 1) throw new ArgumentException("deplasarea e zero (dx_m, dy_m, dz_m)");
                    // Clamped to the range 1 to 100. A missing value gives 1, 0 or a negative
                    // value gives 1, and 250 gives 100. Fa applies the same clamp, so the count
                    // shown matches what is copied.
                    int bucati = tip == "copiaza" ? Math.Max(1, Math.Min(JsonCititor.Intreg(d, "bucati") ?? 1, 100)) : 1;
                    var piese = Piese(m, d, o);
                    o.Descriere = (tip == "muta" ? "mută " : "copiază (" + bucati + "×) ") + Rezumat(piese)
                                + " cu " + Pm(new TG.Point(v.X, v.Y, v.Z)) + " m";
                    break;
                }
                case "proiect":
                {
                    // Every key except tip must be a known project field, so this call also
                    // validates the whole request.
                    var camps = Campuri(d);
                    if (camps.Count == 0) throw new ArgumentException("da campurile de schimbat: " + string.Join(", ", CampuriProiect.Keys));
                    o.Descriere = "proprietățile proiectului: " + string.Join(", ", camps.Select(z => z.Key + " = „" + z.Value + "”"));
                    break;
                }
                case "faza_noua":
                {
                    var f = IntregNecesar(d, "faza");
                    var nume = Necesar(d, "nume");
                    if (f < 1 || f > 9999) throw new ArgumentException("faza intre 1 si 9999");
                    // Whether the phase exists decides only the wording here. Fa checks again when
                    // it applies the change.
                    o.Descriere = (Faze(m).ContainsKey(f) ? "redenumește faza " + f + " în „" : "faza nouă " + f + " „") + nume + "”";
                    break;
                }
                case "model_referinta":
                {
                    var fisier = Necesar(d, "fisier");
                    // The file must exist on this machine when the proposal is made. The extension
                    // test is case-insensitive because the extension is lowercased first.
                    if (!File.Exists(fisier)) throw new ArgumentException("fisierul nu exista pe calculatorul omului: " + fisier);
                    var ext = Path.GetExtension(fisier).ToLowerInvariant();
                    if (!new[] { ".ifc", ".ifczip", ".dwg", ".dxf", ".dgn", ".skp", ".tczip", ".xml" }.Contains(ext))
                        throw new ArgumentException("tip de fisier nesuportat ca model de referinta: " + ext);
                    // Without origine_m the reference model is placed at the model origin.
                    var org = d.ContainsKey("origine_m") ? PunctNecesar(d, "origine_m") : new TG.Point(0, 0, 0);
                    o.Descriere = "model de referință „" + Path.GetFileName(fisier) + "” la " + Pm(org);
                    break;
                }
            }
            return o;
        }

        /// <summary>
        /// Every key other than tip must name a settable project field. Values are turned into text
        /// with Valoare, and each one is limited to 250 characters. Fa calls this again to get the
        /// same field-value pairs.
        /// </summary>
        static Dictionary<string, string> Campuri(Dictionary<string, object> d)
        {
            var r = new Dictionary<string, string>();
            foreach (var k in d)
            {
                if (k.Key == "tip") continue;
                if (!CampuriProiect.ContainsKey(k.Key))
                    throw new ArgumentException("camp necunoscut: " + k.Key + " (merg: " + string.Join(", ", CampuriProiect.Keys) + ")");
                var v = Valoare(k.Value);
                if (v.Length > 250) throw new ArgumentException(k.Key + ": cel mult 250 de caractere");
                r[k.Key] = v;
            }
            return r;
        }
        /// <summary>
        /// Maps phase number to name. A null name becomes "", and a repeated number keeps the last
        /// name read.
        /// </summary>
        internal static Dictionary<int, string> Faze(TM.Model m)
        {
            var d = new Dictionary<int, string>();
            foreach (TM.Phase ph in m.GetPhases())
                d[ph.PhaseNumber] = ph.PhaseName ?? "";
            return d;
        }

        /// <summary>
        /// Resolves the requested GUIDs into model objects. There must be at least one and no more
        /// than MaxObiectePeOperatie. If any requested GUID isn't found, the whole operation is
        /// invalid.
        /// </summary>
        static List<TM.ModelObject> Piese(TM.Model m, Dictionary<string, object> d, Op o)
        {
            var guids = BriveTro.Tekla.Piese.ListaText(d, "guiduri") ?? new List<string>();
            if (guids.Count == 0) throw new ArgumentException("da `guiduri` (din daltelor_tekla_elemente)");
            if (guids.Count > MaxObiectePeOperatie) throw new ArgumentException("cel mult " + MaxObiectePeOperatie + " piese pe operatie");
            var obiecte = BriveTro.Tekla.Piese.Obiecte(m, BriveTro.Tekla.Piese.TipuriPiese, false, guids);
            // The comparison ignores case, so GUIDs typed in a different case still match. A null
            // GUID becomes "" so the set holds no nulls.
            var avem = new HashSet<string>(obiecte.Select(x => m.GetGUIDByIdentifier(x.Identifier) ?? ""), StringComparer.OrdinalIgnoreCase);
            var lipsesc = guids.Where(x => !avem.Contains(x)).ToList();
            if (lipsesc.Count > 0)
                throw new ArgumentException(lipsesc.Count + " piese nu exista in model (de ex. " + lipsesc[0] + ")");
            // Replaces the GUID list with the form Tekla reports, which Fa and Marcheaza then use
            // to reload the objects.
            o.Guiduri = obiecte.Select(x => m.GetGUIDByIdentifier(x.Identifier)).ToList();
            return obiecte;
        }
        /// <summary>
        /// Reloads the targets by GUID at apply time. The objects are not kept from validation.
        /// </summary>
        static List<TM.ModelObject> Obiecte(TM.Model m, Op o)
            => BriveTro.Tekla.Piese.Obiecte(m, BriveTro.Tekla.Piese.TipuriPiese, false, o.Guiduri);
        /// <summary>
        /// Builds a short summary for the user. Parts are counted per TipRo group, with up to 4
        /// distinct profile strings. Reference models are listed by up to 4 file names, and any
        /// other objects are only counted. The sections are joined with " și ".
        /// </summary>
        static string Rezumat(List<TM.ModelObject> piese)
        {
            var parti = piese.OfType<TM.Part>().ToList();
            var referinte = piese.OfType<TM.ReferenceModel>().ToList();
            var bucati = new List<string>();
            if (parti.Count > 0)
            {
                var tipuri = string.Join(", ", parti.GroupBy(x => BriveTro.Tekla.Piese.TipRo(x)).Select(gr => gr.Count() + " " + gr.Key));
                var profile = string.Join(", ", parti.Select(x => x.Profile?.ProfileString ?? "").Distinct().Take(4));
                bucati.Add(parti.Count + (parti.Count == 1 ? " piesă" : " piese") + " (" + tipuri + (profile.Length > 0 ? "; " + profile : "") + ")");
            }
            if (referinte.Count > 0)
                bucati.Add(referinte.Count + (referinte.Count == 1 ? " model de referință (" : " modele de referință (") + string.Join(", ", referinte.Select(r => Path.GetFileName(r.Filename ?? "")).Take(4)) + ")");
            var alt = piese.Count - parti.Count - referinte.Count;
            if (alt > 0) bucati.Add(alt + " alte obiecte");
            return string.Join(" și ", bucati);
        }

        static string Necesar(Dictionary<string, object> d, string k)
        {
            // The value is trimmed before its checks, so whitespace alone counts as missing. The
            // length limit is 120 characters.
            var v = JsonCititor.Text(d, k).Trim();
            if (v.Length == 0) throw new ArgumentException("lipseste `" + k + "`");
            if (v.Length > 120) throw new ArgumentException("`" + k + "` prea lung");
            return v;
        }
        /// <summary>Valoarea ca text: numere, booleene (1/0) si texte</summary>
        static string Valoare(object v)
        {
            // Numbers use the invariant culture with up to 15 decimals, so 2.5 gives "2.5" and 3.0
            // gives "3". Values that are not a number, a boolean or text, such as lists or null,
            // become "".
            if (v is double dv) return dv.ToString("0.###############", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "1" : "0";
            return (v as string ?? "").Trim();
        }

        /// <summary>Valoarea din cerere sau, daca e goala, cea implicita</summary>
        static string Implicit(string v, string implicit_) => string.IsNullOrWhiteSpace(v) ? implicit_ : v.Trim();
        /// <summary>
        /// Relies on JsonCititor.Intreg returning no value when the key is absent or not an
        /// integer.
        /// </summary>
        static int IntregNecesar(Dictionary<string, object> d, string k)
        {
            var v = JsonCititor.Intreg(d, k);
            if (!v.HasValue) throw new ArgumentException("lipseste `" + k + "` (numar intreg)");
            return v.Value;
        }
        static double NumarNecesar(Dictionary<string, object> d, string k)
        {
            // Only a double is accepted, so a number given as text is rejected.
            if (d.TryGetValue(k, out var o) && o is double dv) return dv;
            throw new ArgumentException("lipseste `" + k + "` (numar)");
        }
        static TG.Point PunctNecesar(Dictionary<string, object> d, string k)
        {
            // Takes 2 or 3 numbers in metres, with z defaulting to 0. Each coordinate must be
            // within 100 km. The result is in millimetres; for example, [1.5, 2] gives (1500,
            // 2000, 0).
            if (!d.TryGetValue(k, out var o) || !(o is List<object> lista) || lista.Count < 2 || lista.Count > 3 || !lista.All(z => z is double))
                throw new ArgumentException("`" + k + "` = [x, y, z] in metri");
            var v = lista.Cast<double>().ToList();
            if (v.Any(z => Math.Abs(z) > 100000))
                throw new ArgumentException("`" + k + "`: coordonate peste 100 km");
            return new TG.Point(v[0] * 1000, v[1] * 1000, (v.Count > 2 ? v[2] : 0) * 1000);
        }
        static List<TG.Point> Puncte(Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var o) || !(o is List<object> liste))
                throw new ArgumentException("`" + k + "` = [[x, y, z], ...] in metri");
            // Each element is checked by wrapping it in a temporary dictionary under the key "p",
            // so a bad point is reported as `p`.
            return liste.Select(x => PunctNecesar(new Dictionary<string, object> { { "p", x } }, "p")).ToList();
        }
        static TG.Vector Vector3(Dictionary<string, object> d)
        {
            double C(string k) => d.TryGetValue(k, out var o) && o is double dv ? dv : 0;
            var v = new TG.Vector(C("dx_m") * 1000, C("dy_m") * 1000, C("dz_m") * 1000);
            // 1e8 mm is 100 km per component, the same range PunctNecesar allows.
            if (Math.Abs(v.X) > 1e8 || Math.Abs(v.Y) > 1e8 || Math.Abs(v.Z) > 1e8)
                throw new ArgumentException("deplasare prea mare");
            return v;
        }
        /// <summary>
        /// Converts millimetres back to metres with at most 3 decimals; for example, (1500, 2000,
        /// 0) gives "[1.5, 2, 0]".
        /// </summary>
        static string Pm(TG.Point p)
            => "[" + string.Join(", ", new[] { p.X, p.Y, p.Z }.Select(z => (z / 1000).ToString("0.###", CultureInfo.InvariantCulture))) + "]";

        /// <summary>
        /// Draws temporary boxes through GraphicsDrawer and returns how many it drew. Only TM.Part
        /// objects are boxed, and parts whose box can't be read are skipped. Planned locations of
        /// new pieces also get a box.
        /// </summary>
        static int Marcheaza(TM.Model m, List<Op> ops, TU.Color c)
        {
            var g = new TU.GraphicsDrawer();
            int n = 0;
            TeklaConexiune.PeGlobal(m, () =>
            {
                var guids = ops.SelectMany(o => o.Guiduri).Distinct().ToList();
                foreach (var x in BriveTro.Tekla.Piese.Obiecte(m, BriveTro.Tekla.Piese.TipuriPiese, false, guids).OfType<TM.Part>().Take(MaxObiectePeOperatie))
                {
                    if (!BriveTro.Tekla.Piese.Cutie(x, out var a, out var b)) continue;
                    Selectie.Cutie(g, a, b, c);
                    n++;
                }
                foreach (var (a, b) in ops.SelectMany(o => o.Locuri))
                {
                    // o marja in jurul locului piesei noi
                    const double mg = 100;
                    Selectie.Cutie(g,
                        new TG.Point(Math.Min(a.X, b.X) - mg, Math.Min(a.Y, b.Y) - mg, Math.Min(a.Z, b.Z) - mg),
                        new TG.Point(Math.Max(a.X, b.X) + mg, Math.Max(a.Y, b.Y) + mg, Math.Max(a.Z, b.Z) + mg), c);
                    n++;
                }
                return 0;
            });
            return n;
        }

        /// <summary>Face o operatie in model, fara commit; intoarce GUID-urile pieselor create</summary>
        static List<string> Fa(TM.Model m, Op o)
        {
            // Works from the raw request in P rather than validated copies, which is why Descrie
            // must have checked every field read below.
            var d = o.P;
            var noi = new List<string>(); // id-urile create, ca sa li se coloreze
            switch (o.Tip)
            {
                case "sterge":
                    // A failed delete throws at once. Objects deleted before it stay deleted.
                    foreach (var x in Obiecte(m, o))
                        if (!x.Delete()) throw new InvalidOperationException("Tekla n-a sters piesa " + m.GetGUIDByIdentifier(x.Identifier));
                    break;
                case "profil": case "material": case "clasa": case "nume":
                {
                    var val = JsonCititor.Text(d, "valoare").Trim();
                    var respinse = new List<string>();
                    // Only TM.Part targets are changed; other objects in the GUID list are
                    // skipped.
                    foreach (var x in Obiecte(m, o).OfType<TM.Part>())
                    {
                        if (o.Tip == "profil") x.Profile.ProfileString = val;
                        else if (o.Tip == "material") x.Material.MaterialString = val;
                        else if (o.Tip == "clasa") x.Class = val;
                        else x.Name = val;
                        // Failures are collected rather than thrown at once, so every part is
                        // attempted before the operation reports.
                        if (!x.Modify()) respinse.Add(m.GetGUIDByIdentifier(x.Identifier));
                    }
                    // Modify poate "reusi" fara ca profilul sa fie recunoscut: piesa ramine fara
                    // masa si fara solid -- semn ca numele nu exista in catalog
                    if (o.Tip == "profil")
                        foreach (var x in Obiecte(m, o).OfType<TM.Part>())
                        {
                            // Reads the part's current state from the model before querying its
                            // weight and solid.
                            x.Select();
                            double masa = 0;
                            x.GetReportProperty("WEIGHT", ref masa);
                            if (masa <= 0 && x.GetSolid()?.MaximumPoint is null)
                                respinse.Add(m.GetGUIDByIdentifier(x.Identifier));
                        }
                    if (respinse.Count > 0)
                        throw new InvalidOperationException("Tekla n-a acceptat valoarea la " + respinse.Count + " piese (profil sau material inexistent in catalog?)");
                    break;
                }
                case "grinda": case "stalp":
                {
                    // Uses the endpoints validated and stored by Descrie, in millimetres.
                    var (start, sfarsit) = o.Locuri[0];
                    var b = new TM.Beam(o.Tip == "stalp" ? TM.Beam.BeamTypeEnum.COLUMN : TM.Beam.BeamTypeEnum.BEAM)
                    {
                        StartPoint = start,
                        EndPoint = sfarsit
                    };
                    b.Profile.ProfileString = JsonCititor.Text(d, "profil").Trim();
                    b.Material.MaterialString = JsonCititor.Text(d, "material").Trim();
                    // Defaults apply when the field is blank: class "2" and name COLUMN for a
                    // column, class "3" and name BEAM for a beam.
                    b.Class = Implicit(JsonCititor.Text(d, "clasa"), o.Tip == "stalp" ? "2" : "3");
                    b.Name = Implicit(JsonCititor.Text(d, "nume"), o.Tip == "stalp" ? "COLUMN" : "BEAM");
                    // stalpul centrat pe ax; grinda cu fata de sus pe linia punctelor
                    if (o.Tip == "stalp")
                    {
                        b.Position.Depth = TM.Position.DepthEnum.MIDDLE;
                        b.Position.Plane = TM.Position.PlaneEnum.MIDDLE;
                    }
                    else
                    {
                        b.Position.Depth = TM.Position.DepthEnum.BEHIND;
                        b.Position.Plane = TM.Position.PlaneEnum.MIDDLE;
                    }
                    if (!b.Insert()) throw new InvalidOperationException("Tekla n-a creat piesa");
                    // The new GUID feeds both the green marking and the noi list in the result.
                    noi.Add(m.GetGUIDByIdentifier(b.Identifier));
                    break;
                }
                case "placa":
                {
                    var cp = new TM.ContourPlate();
                    // The contour is parsed from P again and converted to millimetres. Each point
                    // has no chamfer.
                    foreach (var x in Puncte(d, "contur_m"))
                        cp.AddContourPoint(new TM.ContourPoint(x, null));
                    cp.Profile.ProfileString = JsonCititor.Text(d, "profil").Trim();
                    cp.Material.MaterialString = JsonCititor.Text(d, "material").Trim();
                    // Defaults apply when the field is blank: class "8" and name PLATE.
                    cp.Class = Implicit(JsonCititor.Text(d, "clasa"), "8");
                    cp.Name = Implicit(JsonCititor.Text(d, "nume"), "PLATE");
                    cp.Position.Depth = TM.Position.DepthEnum.BEHIND;
                    if (!cp.Insert()) throw new InvalidOperationException("Tekla n-a creat placa");
                    noi.Add(m.GetGUIDByIdentifier(cp.Identifier));
                    break;
                }
                case "muta":
                {
                    // Recomputed from P with the same rules as in Descrie, so the displacement
                    // matches the description.
                    TG.Vector dep = Vector3(d);
                    foreach (var x in Obiecte(m, o))
                        if (!TO.Operation.MoveObject(x, dep))
                            throw new InvalidOperationException("Tekla n-a mutat piesa " + m.GetGUIDByIdentifier(x.Identifier));
                    break;
                }
                case "copiaza":
                {
                    TG.Vector dep = Vector3(d);
                    int bucati = Math.Max(1, Math.Min(JsonCititor.Intreg(d, "bucati") ?? 1, 100));
                    foreach (var x in Obiecte(m, o))
                        for (int i = 1; i <= bucati; i++)
                        {
                            // Copy i is shifted by i times the displacement. With dx 6 m and 3
                            // copies, the copies sit 6, 12 and 18 m away.
                            var nou = TO.Operation.CopyObject(x, new TG.Vector(dep.X * i, dep.Y * i, dep.Z * i));
                            if (nou is null) throw new InvalidOperationException("Tekla n-a copiat piesa " + m.GetGUIDByIdentifier(x.Identifier));
                            noi.Add(m.GetGUIDByIdentifier(nou.Identifier));
                        }
                    break;
                }
                case "proiect":
                {
                    // All chosen fields are set on one project info object and saved with a single
                    // Modify.
                    var info = m.GetProjectInfo();
                    foreach (var par in Campuri(d))
                        CampuriProiect[par.Key](info, par.Value);
                    if (!info.Modify()) throw new InvalidOperationException("Tekla n-a salvat proprietatile proiectului");
                    break;
                }
                case "faza_noua":
                {
                    // Descrie already required faza, so the 0 fallback is only reached if P
                    // changed after validation.
                    var f = JsonCititor.Intreg(d, "faza") ?? 0;
                    var nume = JsonCititor.Text(d, "nume").Trim();
                    // Modify daca exista deja, Insert daca e noua
                    bool exista = Faze(m).ContainsKey(f);
                    var ph = new TM.Phase(f, nume, JsonCititor.Text(d, "comentariu"), 0);
                    bool gata = exista ? ph.Modify() : ph.Insert();
                    if (!gata) throw new InvalidOperationException("Tekla n-a " + (exista ? "redenumit" : "creat") + " faza " + f);
                    break;
                }
                case "model_referinta":
                {
                    var org = d.ContainsKey("origine_m") ? PunctNecesar(d, "origine_m") : new TG.Point(0, 0, 0);
                    // Uses the file path exactly as given, placed at origine_m or at the model
                    // origin.
                    var rm = new TM.ReferenceModel(JsonCititor.Text(d, "fisier"), org, 1);
                    if (!rm.Insert()) throw new InvalidOperationException("Tekla n-a inserat modelul de referinta");
                    noi.Add(m.GetGUIDByIdentifier(rm.Identifier));
                    break;
                }
                case "faza":
                {
                    // Targets the phase by number only; Descrie confirmed it exists.
                    int f = JsonCititor.Intreg(d, "faza") ?? 0;
                    var ph = new TM.Phase(f);
                    foreach (var x in Obiecte(m, o))
                        if (!x.SetPhase(ph))
                            throw new InvalidOperationException("Tekla n-a mutat piesa " + m.GetGUIDByIdentifier(x.Identifier) + " in faza " + f);
                    break;
                }
                case "atribut":
                {
                    var nume = JsonCititor.Text(d, "nume").Trim();
                    var val = d["valoare"];
                    foreach (var x in Obiecte(m, o))
                    {
                        bool ok;
                        // A whole number within int range is written as an int, and any other
                        // number as a double; for example, 5.0 becomes 5 while 2.5 stays 2.5. Text
                        // and booleans go through Valoare, so true is written as the text "1".
                        if (val is double dv) ok = Math.Abs(dv - Math.Round(dv)) < 1e-9 && Math.Abs(dv) < int.MaxValue ? x.SetUserProperty(nume, (int)dv) : x.SetUserProperty(nume, dv);
                        else ok = x.SetUserProperty(nume, Valoare(val));
                        // The first failure throws. Parts already written keep their new value.
                        if (!ok) throw new InvalidOperationException("Tekla n-a scris atributul " + nume + " (nu e definit in objects.inp?)");
                    }
                    break;
                }
            }
            return noi;
        }
    }
}
