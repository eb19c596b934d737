using System;
using System.IO;
using System.Threading.Tasks;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Jurnalul aplicatiei: %LOCALAPPDATA%\BriveTro\tekla.log, linga datele WebView2.
    /// Scrisul in jurnal nu arunca niciodata in apelant, din orice fir.
    /// </summary>
    internal static class Jurnal
    {
        static readonly object Lacat = new object();

        static readonly string Fisier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "tekla.log");

        public static void Scrie(string text)
        {
            try
            {
                lock (Lacat)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Fisier)!);
                    File.AppendAllText(Fisier, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
            }
            catch { /* fara jurnal, dar aplicatia merge mai departe */ }
        }

        /// <summary>
        /// Locul si toata exceptia, in jurnal; apoi, cu legatura deschisa, si echipei Brivetro
        /// (in fundal, fara sa astepte; daca trimiterea cade, nu se mai trimite nimic despre ea).
        /// </summary>
        public static void Eroare(string loc, Exception ex)
        {
            Scrie("EROARE " + loc + ": " + ex);
            try
            {
                if (Legatura.Sesiune.Length == 0) return;
                var corp = new JsonScriitor().Obiect().Text("loc", loc).Text("versiune", Legatura.Versiune)
                    .Text("text", ex.ToString()).GataObiect().ToString();
                Task.Run(() =>
                {
                    try { Legatura.CereCuCheia("POST", "/archicad/eroare", corp, 10000); }
                    catch { }
                });
            }
            catch { }
        }
    }
}
