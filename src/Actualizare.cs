/*
 * Reads an update offer from a server greeting, asks the user once per version on the UI
 * dispatcher, then downloads the package on a background task and checks its SHA-256 hex digest
 * and a P-256 ECDSA signature before touching any file. The fields guarded by Lacat record which
 * version was last offered and whether an install succeeded, so repeated greetings do not prompt
 * again. Installing extracts root-level zip entries to a temporary folder, renames current files
 * to .vechi, and copies the new ones in; on failure it moves the renamed files back. Curata
 * removes leftover .vechi files at the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Se actualizează singur: când serverul anunță o versiune mai nouă, te
    /// întreabă: „o descarc și o instalez acum?”. Ce instalează:
    ///  • e verificat – amprenta SHA-256 + semnătura P-256, ÎNAINTE să înlocuiască ceva;
    ///  • modelul din Tekla nu se atinge: înlocuiește doar fișierele aplicației
    ///    după ce le-a pus deoparte pe cele vechi (.vechi);
    ///  • întreabă o singură dată pentru aceeași versiune; „nu acum” rămâne „nu acum”;
    ///  • dacă instalarea nu merge, rămâne versiunea de acum.
    /// </summary>
    internal static class Actualizare
    {
        /// <summary>
        /// Set only after a successful install; from then on DinSalut ignores every further offer
        /// in this session.
        /// </summary>
        private static bool _instalata = false;
        private static readonly object Lacat = new object();
        /// <summary>
        /// Last version offered to the user, empty when none; both fields are read and written only
        /// under Lacat because DinSalut and the dispatcher callback in Intreaba both change them.
        /// </summary>
        private static string _intrebatPentru = "";

        /// <summary>Dosarul unde e instalată aplicația.</summary>
        private static string Dosar =>
            Path.GetDirectoryName(typeof(Actualizare).Assembly.Location) ?? "";

        /// <summary>La pornire: ce-a mai rămas de la o actualizare trecută (fișierele vechi).</summary>
        public static void Curata()
        {
            try
            {
                // Each delete failure is swallowed per file so the rest are still tried; the outer
                // catch covers a missing or unreadable folder.
                foreach (var f in Directory.GetFiles(Dosar, "*.vechi"))
                { try { File.Delete(f); } catch { /* încă folosit */ } }
            }
            catch { }
        }

        /// <summary>Anul din textul versiunii Tekla (ex. „2024”); 0 dacă nu apare.</summary>
        internal static int Anul()
        {
            // Takes the first 20xx group, so a text containing "2024 SP3" gives 2024; a null text
            // is treated as empty and gives 0.
            var m = Regex.Match(Legatura.VersiuneTekla ?? "", @"(20\d\d)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        /// <summary>Salutul serverului poate anunța o actualizare
        /// (<c>"actualizare"</c> = obiect cu <c>versiune</c>, <c>sha256</c>, <c>semnatura</c>).</summary>
        public static void DinSalut(string corp)
        {
            try
            {
                var salut = JsonCititor.Obiect(corp);
                // A greeting without an "actualizare" object simply returns; any parse exception
                // goes to the log below.
                if (!salut.TryGetValue("actualizare", out var ao) || !(ao is Dictionary<string, object> act)) return;
                string versiune = JsonCititor.Text(act, "versiune");
                // Only a strictly newer version goes on; an equal version makes MaiNoua return
                // false.
                if (versiune.Length == 0 || !MaiNoua(versiune, Legatura.Versiune)) return;
                string sha = JsonCititor.Text(act, "sha256").ToLowerInvariant();
                string semnatura = JsonCititor.Text(act, "semnatura");
                // Check and set happen in one lock, so two greetings for the same version cannot
                // both reach the prompt.
                lock (Lacat) { if (_instalata || _intrebatPentru == versiune) return; _intrebatPentru = versiune; }
                Jurnal.Scrie("actualizare: serverul ofera " + versiune + " (am " + Legatura.Versiune + ")");
                // If there is no Application.Current, nothing is shown, but the version stays
                // recorded and is not offered again this session.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => Intreaba(versiune, sha, semnatura)));
            }
            catch (Exception e) { Jurnal.Eroare("actualizare", e); }
        }

        /// <summary>„2026.1" > „2026.0", „1.10" > „1.9" – comparare număr cu număr.</summary>
        internal static bool MaiNoua(string a, string b)
        {
            // A part that is not a number counts as 0, so "1.x" becomes [1, 0].
            int[] L(string s) => (s ?? "").Split('.').Select(x => { int r; return int.TryParse(x, out r) ? r : 0; }).ToArray();
            var x = L(a); var y = L(b);
            // Missing trailing parts count as 0: "1.0" against "1" finds no difference and returns
            // false, while "1.10" against "1.9" stops at 10 > 9 and returns true.
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p > q;
            }
            return false;
        }

        /// <summary>Cheia publică P-256 (X, Y) cu care e verificată semnătura pachetului de actualizare.</summary>
        private static readonly byte[] X = new byte[32];
        private static readonly byte[] Y = new byte[32];

        internal static string Sha256(byte[] o)
        {
            // Lowercase hex of 64 characters, matching the expected digest that DinSalut
            // lowercased.
            using (var hv = SHA256.Create()) return string.Concat(hv.ComputeHash(o).Select(b => b.ToString("x2")));
        }

        internal static bool SemnaturaBuna(string mesaj, string semnaturaHex)
        {
            // 128 hex characters give 64 bytes, the raw r and s values of 32 bytes each that
            // VerifyData expects by default; a non-hex character makes Convert.ToByte throw, and
            // Intreaba turns that into the failure reason.
            if (string.IsNullOrEmpty(semnaturaHex) || semnaturaHex.Length != 128) return false;
            var sig = new byte[64];
            for (int i = 0; i < 64; i++) sig[i] = Convert.ToByte(semnaturaHex.Substring(i * 2, 2), 16);
            using (var pub = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = X, Y = Y } }))
                return pub.VerifyData(Encoding.UTF8.GetBytes(mesaj), sig, HashAlgorithmName.SHA256);
        }

        private static void Intreaba(string versiune, string sha, string semnatura)
        {
            // MessageBoxResult.No is the default button; any answer but Yes postpones, and the
            // version stays recorded so it is not offered again this session.
            var r = MessageBox.Show(Application.Current?.MainWindow,
                "Există o versiune nouă a aplicației Brivetro pentru Tekla: " + versiune + " (ai " + Legatura.Versiune + ").\n\n"
                + "O descarc și o instalez acum? Fișierul e verificat (semnătura Brivetro) înainte de instalare; "
                + "modelul din Tekla nu se atinge.",
                "Brivetro — actualizare", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (r != MessageBoxResult.Yes) { Jurnal.Scrie("actualizare: omul a amanat " + versiune); return; }
            // The download and file work run on the thread pool so the window stays responsive.
            Task.Run(() =>
            {
                string motiv;
                // An exception becomes the reason text, so an empty string is the only success
                // signal.
                try { motiv = Instaleaza(versiune, sha, semnatura); }
                catch (Exception e) { motiv = e.Message; }
                // Results go back through the dispatcher because message boxes and Bulina are used
                // from the UI thread here.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (motiv.Length == 0)
                    {
                        lock (Lacat) _instalata = true;
                        Jurnal.Scrie("actualizare: " + versiune + " instalata");
                        var ok = MessageBox.Show(Application.Current?.MainWindow,
                            "Brivetro " + versiune + " e instalat. Repornesc aplicația acum? (Durează câteva secunde; Tekla rămâne deschis.)",
                            "Brivetro — actualizare", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes);
                        if (ok == MessageBoxResult.Yes) Reporneste();
                        else Bulina.Anunta("Brivetro " + versiune + " e instalat; intră la următoarea pornire a aplicației.");
                    }
                    else
                    {
                        Jurnal.Scrie("actualizare: " + versiune + " NU s-a instalat: " + motiv);
                        Bulina.Anunta("Actualizarea Brivetro n-a mers: " + motiv + ". Rămâne versiunea de acum.");
                        lock (Lacat) _intrebatPentru = "";   // lasă-l să întrebe din nou la următorul anunț
                    }
                }));
            });
        }

        /// <summary>Repornește aplicația: un proces separat care pornește exe-ul după ce
        /// ieșim (cmd cu timeout 3, ca să nu coincidem cu închiderea), apoi ieșim.</summary>
        private static void Reporneste()
        {
            try
            {
                string exe = Path.Combine(Dosar, "BriveTro.Tekla.exe");
                // cmd waits 3 seconds and then starts the exe; if Process.Start throws, the method
                // returns and the application stays open.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & start \"\" \"" + exe + "\"")
                {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception e) { Jurnal.Eroare("actualizare.reporneste", e); return; }
            // Reached only after the helper process has started.
            Fereastra.InchideDeTot();
        }

        /// Cade (pachet lipsă/corupt/de nerecunoscut) → returnează motivul; a rămas cu cel vechi.
        internal static string Instaleaza(string versiune, string sha, string semnatura)
        {
            int ac = Anul();
            string ses = Legatura.Sesiune;
            // Without a year or a session, it returns before any download.
            if (ac == 0 || ses.Length == 0) return "legatura cu brivetro.ro nu e deschisa";
            var pachet = Legatura.DescarcaCuCheia("/archicad/actualizare?sesiune=" + Uri.EscapeDataString(ses) + "&ac=" + ac, 180000);
            if (pachet == null || pachet.Length == 0) return "descarcarea n-a mers";
            string got = Sha256(pachet);
            // A mismatch shows only the first 12 characters of the computed digest.
            if (got != sha) return "amprenta fisierului nu se potriveste (" + got.Substring(0, 12) + "…)";
            // The signed message joins year, version and the expected digest, so a valid signature
            // binds the bytes just hashed to this version; nothing is extracted before this check.
            if (!SemnaturaBuna("DALTELOR-tekla-actualizare|" + ac + "|" + versiune + "|" + sha, semnatura))
                return "semnatura nu e a Brivetro: nu instalez";

            string dos = Dosar;
            // A random 8-character suffix keeps concurrent or leftover temp folders apart.
            string tmp = Path.Combine(Path.GetTempPath(), "BriveTro-tekla-actualizare-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            try
            {
                // 1) despachetare într-un dosar temporar (numai fișiere de la rădăcina pachetului)
                var fisiere = new List<string>();
                using (var ms = new MemoryStream(pachet))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                foreach (var e in zip.Entries.Where(x => x.Name.Length > 0))
                {
                    // One bad entry rejects the whole package; the application folder has not been
                    // touched yet, and the finally block still deletes the temp folder.
                    if (e.FullName.Contains("..") || Path.IsPathRooted(e.FullName) || e.FullName.Contains("/") || e.FullName.Contains("\\"))
                        return "pachetul are o cale nepermisa: " + e.FullName;
                    e.ExtractToFile(Path.Combine(tmp, e.Name), true);
                    fisiere.Add(e.Name);
                }
                // The exe name is compared without regard to case.
                if (!fisiere.Contains("BriveTro.Tekla.exe", StringComparer.OrdinalIgnoreCase)) return "pachetul n-are BriveTro.Tekla.exe";

                // 2) punem deoparte fișierele vechi (cu .vechi)…
                var rez = new List<string>();
                try
                {
                    foreach (var n in fisiere)
                    {
                        string spre = Path.Combine(dos, n), vechi = spre + ".vechi";
                        // A stale .vechi from an earlier run is deleted first so the Move does not
                        // fail on an existing target.
                        if (File.Exists(vechi)) File.Delete(vechi);
                        // Only files that were actually renamed go into rez, so the rollback
                        // restores just those.
                        if (File.Exists(spre)) { File.Move(spre, vechi); rez.Add(n); }
                    }
                    // 3) fișierele noi în locul lor.
                    foreach (var n in fisiere) File.Copy(Path.Combine(tmp, n), Path.Combine(dos, n), true);
                    return "";
                }
                catch (Exception e)
                {
                    // For each renamed file, any partly copied new file is deleted and the .vechi
                    // copy moved back; errors are swallowed so the remaining files are still
                    // restored.
                    foreach (var n in rez) { try { string spre = Path.Combine(dos, n); if (File.Exists(spre)) File.Delete(spre); File.Move(spre + ".vechi", spre); } catch { } }
                    return "instalarea n-a mers (" + e.Message + "); a ramas versiunea de acum";
                }
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }
    }
}
