/*
 * Finds Tekla models on disk and opens one of them. Lista scans several root folders for
 * subfolders that contain a .db1 file and filters them by the optional `cauta` text. It keeps the
 * 200 most recently modified, writes them as JSON with index ids, and adds reference files found
 * inside the open model's folder. The listed paths are saved in _ultimele and Deschide resolves
 * its `id` against them, so Lista must run first and the ids hold only until the next call.
 * Deschide refuses to switch models while the open one has unsaved changes unless salveaza=true is
 * passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Model;

namespace BriveTro.Tekla
{
    // Toate modelele de pe disc si deschiderea lor: `archa_tekla_fisiere` si „deschide modelul X".
    internal static class Fisiere
    {
        // Radacinile in care cauta: cea unde pune Tekla modelele (C:\TeklaStructuresModels), cea din
        // Documente, dosarul parinte al modelului deschis si ARCHA_TEKLA_MODELE (separate prin ; ).
        static IEnumerable<string> Radacini(Model m)
        {
            // Roots that do not exist are yielded anyway and filtered out in Lista.
            yield return @"C:\TeklaStructuresModels";
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TeklaStructuresModels");
            var deschis = m.GetInfo()?.ModelPath;
            if (!string.IsNullOrEmpty(deschis))
            {
                // The trim is needed because GetParent of a path ending in '\' returns that same
                // folder: for C:\M\Hala\ the parent would be C:\M\Hala instead of C:\M.
                var parinte = Directory.GetParent(deschis.TrimEnd('\\'))?.FullName;
                if (parinte != null) yield return parinte;
            }
            var env = Environment.GetEnvironmentVariable("ARCHA_TEKLA_MODELE");
            if (!string.IsNullOrWhiteSpace(env))
                foreach (var r in env.Split(';')) if (r.Trim().Length > 0) yield return r.Trim();
        }

        public static string Lista(Model m, Dictionary<string, object> p)
        {
            var cauta = Comenzi.Text(p, "cauta");
            var gasite = new List<(string cale, DateTime modificat)>();
            // Roots are de-duplicated without case, and the first occurrence is kept.
            foreach (var radacina in Radacini(m).Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
            {
                IEnumerable<string> dosare;
                try { dosare = Directory.EnumerateDirectories(radacina); }
                catch { continue; }
                foreach (var dosar in dosare)
                {
                    try
                    {
                        // Un model = un dosar cu db1 (baza de date a Tekla).
                        var db1 = Directory.EnumerateFiles(dosar, "*.db1").FirstOrDefault();
                        if (db1 == null) continue;
                        // The search text is matched as a case-insensitive substring of the folder
                        // name only.
                        if (cauta.Length > 0 && Path.GetFileName(dosar).IndexOf(cauta, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // The date comes from the first .db1 file found in the folder.
                        gasite.Add((dosar, File.GetLastWriteTime(db1)));
                    }
                    catch { }
                }
            }

            // Acelasi model poate aparea in mai multe radacini: numaram o data fiecare cale.
            var ultimele = gasite
                .GroupBy(x => x.cale.ToLowerInvariant())
                .Select(g => g.First()).OrderByDescending(x => x.modificat).Take(200).ToList();
            // _ultimele is replaced on every call, and position i here is the `id` written below.
            _ultimele = ultimele.Select(x => x.cale).ToList();
            // Trimmed so the comparison matches enumerated folder paths, which have no trailing
            // backslash.
            var deschis = (m.GetInfo()?.ModelPath ?? "").TrimEnd('\\');

            var modele = new JsonScriitor().Obiect().Intreg("modele_gasite", ultimele.Count).Cheie("modele").Lista();
            for (int i = 0; i < ultimele.Count; i++)
            {
                // For a model at C:\TeklaStructuresModels\Hala, nume is "Hala" and dosar is
                // "TeklaStructuresModels".
                modele.Obiect().Intreg("id", i).Text("nume", Path.GetFileName(ultimele[i].cale))
                    .Text("dosar", Path.GetFileName(Path.GetDirectoryName(ultimele[i].cale) ?? ""))
                    .Text("modificat", ultimele[i].modificat.ToString("yyyy-MM-dd HH:mm"))
                    .Bool("deschis", string.Equals(ultimele[i].cale, deschis, StringComparison.OrdinalIgnoreCase)).GataObiect();
            }
            modele.GataLista();

            // Referinte (IFC, DWG…) din dosarul modelului deschis.
            var referinte = modele.Cheie("referinte_langa_model").Lista();
            if (deschis.Length > 0 && Directory.Exists(deschis))
            {
                // The search is recursive, skips paths containing \DataStorage\, and stops after
                // 100 files.
                foreach (var f in Directory.EnumerateFiles(deschis, "*.*", SearchOption.AllDirectories)
                    .Where(f => Referinte.Contains(Path.GetExtension(f).ToLowerInvariant()) && f.IndexOf(@"\DataStorage\", StringComparison.OrdinalIgnoreCase) < 0).Take(100))
                {
                    referinte.Obiect().Text("fisier", f).Text("nume", Path.GetFileName(f)).Intreg("octeti", new FileInfo(f).Length).GataObiect();
                }
            }
            return referinte.GataLista().Text("nota", "Un model de referință se pune cu archa_tekla_modifica, operația `model_referinta` cu `fisier`.").GataObiect().ToString();
        }

        /// <summary>
        /// Kept in lower case because extensions are lowered before they are looked up.
        /// </summary>
        static readonly string[] Referinte = { ".ifc", ".ifczip", ".dwg", ".dxf", ".dgn", ".skp" };

        static List<string> _ultimele = new List<string>();

        public static string Deschide(Model m, Dictionary<string, object> p)
        {
            // A missing id becomes -1 and is rejected like any out-of-range index.
            var id = JsonCititor.Intreg(p, "id") ?? -1;
            if (id < 0 || id >= _ultimele.Count) throw new ArgumentException("`id` din ultima lista archa_tekla_fisiere (cere lista din nou)");
            var dosar = _ultimele[id];

            var deschis = (m.GetInfo()?.ModelPath ?? "").TrimEnd('\\');
            // When the model is already open, it reports success without reopening it.
            if (string.Equals(dosar, deschis, StringComparison.OrdinalIgnoreCase))
                return new JsonScriitor().Obiect().Bool("deschis", true).Text("model", Path.GetFileName(dosar)).Text("nota", "era deja deschis").GataObiect().ToString();

            var h = new ModelHandler();
            if (!h.IsModelSaved()) // omul are modificari care pot sa nu fie de pierdut: nu inchidem noi
            {
                // Without salveaza=true it only reports the unsaved state, so the caller can ask
                // the person first.
                if (!Comenzi.Bool(p, "salveaza", false))
                    return new JsonScriitor().Obiect().Bool("deschis", false).Bool("nesalvat", true)
                        .Text("model_deschis", Path.GetFileName(deschis))
                        .Text("nota", "Modelul deschis acum are schimbări nesalvate. Întreabă omul dacă îl salvezi; doar după „da” cheamă din nou cu salveaza=true.").GataObiect().ToString();
                // A failed save throws, so no other model is opened over unsaved work.
                if (!h.Save("Brivetro: salvat inainte de deschiderea altui model", Environment.UserName))
                    throw new InvalidOperationException("Tekla n-a salvat modelul deschis; nu deschid altul");
            }
            var ok = h.Open(dosar, false);
            var nota = ok ? "Tekla a deschis modelul." : "Tekla n-a deschis modelul (un dialog deschis in Tekla? model folosit de altcineva?).";
            return new JsonScriitor().Obiect().Bool("deschis", ok).Text("model", Path.GetFileName(dosar)).Text("nota", nota).GataObiect().ToString();
        }
    }
}
