/*
 * Runs a background thread that keeps a session with the remote server. On each pass the thread
 * asks the Executor thread for Tekla diagnostics, greets the server with the user's key, then
 * long-polls for commands. Each command runs through Executor.Ruleaza, and the result is posted
 * back. On refusal or network loss the thread records a readable state, waits and starts over;
 * Opreste ends it by cancelling the token the thread holds. All HTTP goes through one shared
 * client, and each request's deadline comes from a linked cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Legatura cu serverul Brivetro: salutul cu cheia omului, apoi asteptarea comenzilor
    /// (long poll), rularea lor prin Executor si trimiterea rezultatului inapoi.
    /// </summary>
    internal static class Legatura
    {
        /// <summary>Raspunsul serverului: Cod = statusul HTTP; -1 fara cheie, 0 fara retea.</summary>
        internal sealed class Raspuns
        {
            public int Cod;
            /// <summary>
            /// Stays empty when the request failed or the response had no body.
            /// </summary>
            public string Corp = "";
        }

        internal const string Versiune = "0.4.0";
        /// <summary>
        /// The client's own timeout is disabled, so the only deadline is the one Trimite sets per
        /// request through its linked token.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Guards _fir and _oprire so Porneste and Opreste never see a half-started or half-stopped
        /// loop.
        /// </summary>
        static readonly object Lacat = new object();
        static Thread? _fir;
        static CancellationTokenSource? _oprire;
        static string _stare = "nepornită";

        public static event Action<string>? StareSchimbata;
        public static string Stare => _stare;
        public static string Sesiune { get; private set; } = "";
        public static string Proiect { get; private set; } = "";
        public static string Dosar { get; private set; } = "";
        public static string VersiuneTekla { get; private set; } = "";

        /// <summary>DALTELOR_SERVER, daca e pus; altfel serverul oficial.</summary>
        public static string Adresa
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("DALTELOR_SERVER");
                // A trailing slash is trimmed so that paths beginning with '/' join without a
                // double slash.
                return string.IsNullOrWhiteSpace(env) ? "https://brivetro.ro" : env.Trim().TrimEnd('/');
            }
        }

        public static void Porneste()
        {
            lock (Lacat)
            {
                // A second call while a loop thread is registered does nothing.
                if (_fir != null) return;
                // The token source is captured in a local, so the thread keeps its own token even
                // after a later Opreste and Porneste replace _oprire.
                var oprire = new CancellationTokenSource();
                _oprire = oprire;
                _fir = new Thread(() => Bucla(oprire.Token)) { IsBackground = true, Name = "Brivetro legatura" };
                _fir.Start();
            }
        }

        /// <summary>Opreste bucla; cu asteapta, pina se termina (ca o cheie noua sa porneasca curat).</summary>
        public static void Opreste(bool asteapta)
        {
            Thread? fir;
            lock (Lacat)
            {
                fir = _fir;
                // _fir is cleared under the lock so Porneste can start a fresh loop at once; the
                // old thread ends when it notices its cancelled token.
                _fir = null;
                _oprire?.Cancel();
            }
            if (asteapta) fir?.Join(20000);
        }

        static void Schimba(string stare)
        {
            // Repeating the current state is ignored, so the log and the listeners only see
            // changes; listeners run on the calling thread, usually the loop thread.
            if (stare == _stare) return;
            _stare = stare;
            Jurnal.Scrie("legatura: " + stare);
            StareSchimbata?.Invoke(stare);
        }

        static string CheiaOmului()
        {
            // Fara Credential Manager (alt sistem decit Windows): nicio cheie.
            try { return Cheie.Citeste(); }
            catch (Exception e) { Jurnal.Scrie("cheie: " + e.Message); return ""; }
        }

        /// <summary>
        /// Each pass of the loop is one session attempt: read Tekla data, get the key, greet the
        /// server, poll until the session drops, then choose how long to wait before retrying.
        /// </summary>
        static void Bucla(CancellationToken oprit)
        {
            while (!oprit.IsCancellationRequested)
            {
                // versiunea Tekla si modelul, luate din firul Executor (singurul care vorbeste cu Tekla)
                string model = "";
                try
                {
                    // Asks the Executor thread for _diag with a 15 s limit; if this fails, the
                    // Tekla version and model name are simply left empty and the greeting still
                    // goes out.
                    var diag = JsonCititor.Obiect(Executor.Ruleaza("_diag", "{}", 15000));
                    VersiuneTekla = JsonCititor.Text(diag, "versiune_tekla");
                    model = JsonCititor.Text(diag, "model");
                }
                catch (Exception e) { Jurnal.Scrie("legatura: fara date din Tekla: " + e.Message); }

                var cheie = CheiaOmului();
                if (cheie.Length == 0)
                {
                    // asteptam butonul Conectare: el opreste si reporneste legatura
                    Schimba("fără cheie: apasă Conectare…");
                    // The loop ends here and _fir stays set, so only Opreste followed by Porneste
                    // starts it again.
                    break;
                }

                Schimba("mă conectez la " + Adresa + "…");
                var salut = Cere(cheie, "POST", "/archicad/salut", new JsonScriitor().Obiect()
                    .Text("program", "BriveTro.Tekla").Text("versiune", Versiune)
                    .Text("versiune_tekla", VersiuneTekla).Text("model", model).GataObiect().ToString(), 20000, oprit);
                int cod = salut.Cod;
                if (cod == 200)
                {
                    // A malformed greeting reply clears the session, which sends the pass to the
                    // retry path below with code 200 and the text that the server answered 200.
                    try
                    {
                        var s = JsonCititor.Obiect(salut.Corp);
                        Sesiune = JsonCititor.Text(s, "sesiune");
                        Proiect = JsonCititor.Text(s, "proiect");
                        Dosar = JsonCititor.Text(s, "dosar");
                    }
                    catch (FormatException) { Sesiune = ""; }
                }
                // A session is accepted only when the reply is 200 and names a non-empty session.
                if (cod == 200 && Sesiune.Length > 0)
                {
                    // Sub Mono (fara WPF) metoda nu se poate incarca: actualizarea ramane pe alta data.
                    try { Actualizare.DinSalut(salut.Corp); }
                    catch (Exception e) { Jurnal.Scrie("actualizare: " + e.Message); }
                    Schimba("conectat" + (Proiect.Length > 0 ? " (proiectul „" + Proiect + "”)" : ""));
                    // cod now holds the status that ended polling, or 0 if polling stopped because
                    // of cancellation.
                    cod = AsteaptaComenzi(cheie, oprit);
                }
                // The session is cleared before any wait, so other code never reads a stale one.
                Sesiune = "";
                if (oprit.IsCancellationRequested) break;

                // cheie refuzata sau retea pierduta: se spune in stare si se incearca din nou
                if (cod == 401 || cod == 403) Schimba("cheia Brivetro a fost refuzată: Conectare, cu cheia din portal");
                else if (cod == 0) Schimba("fără legătură cu " + Adresa + "; reîncerc");
                else Schimba("serverul Brivetro a răspuns " + cod + "; reîncerc");
                // After a refused key the loop waits 30 s, after anything else 5 s; the wait
                // returns early once the token is cancelled, so stopping does not sit out the
                // delay.
                oprit.WaitHandle.WaitOne(cod == 401 || cod == 403 ? 30000 : 5000);
            }
            Sesiune = "";
            // When the loop ends for lack of a key it keeps that state text; only a cancellation
            // shows the stopped state.
            if (oprit.IsCancellationRequested) Schimba("oprită");
        }

        /// <summary>Comenzile, una dupa alta, pina cade sesiunea; intoarce codul care a oprit-o.</summary>
        static int AsteaptaComenzi(string cheie, CancellationToken oprit)
        {
            while (!oprit.IsCancellationRequested)
            {
                var r = Cere(cheie, "GET", "/archicad/comanda?sesiune=" + Uri.EscapeDataString(Sesiune), null, 60000, oprit);
                // An empty poll, either 204 or a blank 200 body, just starts the next wait of up
                // to 60 s.
                if (r.Cod == 204 || (r.Cod == 200 && r.Corp.Trim().Length == 0)) continue;   // nicio comanda acum
                // Any other status ends the session and returns to Bucla, which reports the status
                // and retries.
                if (r.Cod != 200) return r.Cod;

                Dictionary<string, object> c;
                // An unreadable command is logged and skipped, and no result is posted for it.
                try { c = JsonCititor.Obiect(r.Corp); }
                catch (FormatException) { Jurnal.Scrie("legatura: comanda de neinteles: " + r.Corp); continue; }
                var id = JsonCititor.Text(c, "id");
                var fel = JsonCititor.Text(c, "fel");
                c.TryGetValue("parametri", out var pv);
                var p = pv as Dictionary<string, object> ?? new Dictionary<string, object>();
                // Parameters sent as a JSON string are passed on unchanged, and EsteAplicare then
                // sees an empty dictionary; an object is rewritten through Scrie, and a missing
                // value becomes {}.
                var parametri = pv as string ?? Scrie(new JsonScriitor(), p).ToString();

                // o aplicare poate astepta mai mult decit o citire (omul a zis „da", Tekla lucreaza)
                var w = new JsonScriitor().Obiect().Text("id", id);
                try
                {
                    // Apply commands get 600 s on the Executor, all others 290 s.
                    var rezultat = Executor.Ruleaza(fel, parametri, Modificari.EsteAplicare(p) ? 600000 : 290000);
                    // The result is inserted raw, as JSON text; any exception instead becomes the
                    // eroare field, so the server always gets an answer carrying the command id.
                    w.Cheie("rezultat").Brut(rezultat);
                }
                catch (Exception e) { w.Text("eroare", e.Message); }
                // The status of this post is not checked; the loop goes straight back to polling.
                Cere(cheie, "POST", "/archicad/rezultat", w.GataObiect().ToString(), 30000, oprit);
            }
            // Reached only when the token has been cancelled.
            return 0;
        }

        /// <summary>Valoarea citita de JsonCititor, scrisa inapoi ca JSON.</summary>
        static JsonScriitor Scrie(JsonScriitor w, object? v)
        {
            switch (v)
            {
                case Dictionary<string, object> d:
                    w.Obiect();
                    foreach (var kv in d) Scrie(w.Cheie(kv.Key), kv.Value);
                    return w.GataObiect();
                case List<object> l:
                    w.Lista();
                    foreach (var x in l) Scrie(w, x);
                    return w.GataLista();
                case string s: return w.Text(s);
                // The round-trip format keeps every digit of the double and the invariant culture
                // keeps the dot, so 0.1 is written back as 0.1.
                case double n: return w.Brut(n.ToString("R", CultureInfo.InvariantCulture));
                case bool b: return w.Brut(b ? "true" : "false");
                // Null, and any type the reader never produces, is written as JSON null.
                default: return w.Nul();
            }
        }

        public static Raspuns CereCuCheia(string metoda, string cale, string corp, int timeoutMs)
        {
            var cheie = CheiaOmului();
            // Code -1 marks a missing key without touching the network; these calls use no
            // cancellation token, so only timeoutMs bounds them.
            return cheie.Length == 0 ? new Raspuns { Cod = -1 } : Cere(cheie, metoda, cale, corp, timeoutMs, CancellationToken.None);
        }

        /// <summary>Fisierul de la cale (de ex. pachetul de actualizare); null daca n-a mers.</summary>
        public static byte[]? DescarcaCuCheia(string cale, int timeoutMs)
        {
            var cheie = CheiaOmului();
            if (cheie.Length == 0) return null;
            var (cod, octeti) = Trimite(cheie, "GET", cale, null, timeoutMs, CancellationToken.None);
            // Any status other than 200, or a failed request, gives null.
            return cod == 200 ? octeti : null;
        }

        /// <summary>Leaga chatul de dosarul cu codul dat ("" dezleaga); "" daca a mers, altfel motivul.</summary>
        public static string DosarAles(string cod)
        {
            var r = CereCuCheia("POST", "/archicad/dosar", new JsonScriitor().Obiect().Text("cod", cod).GataObiect().ToString(), 15000);
            // On success the local folder code is updated at once; an empty code clears it.
            if (r.Cod == 200) { Dosar = cod; return ""; }
            if (r.Cod == -1) return "aplicația nu are cheia Brivetro";
            if (r.Cod == 0) return "nu am legătură cu Brivetro";
            try
            {
                // Otherwise the server's own eroare text is preferred when the body is JSON
                // carrying one.
                var motiv = JsonCititor.Text(JsonCititor.Obiect(r.Corp), "eroare");
                if (motiv.Length > 0) return motiv;
            }
            catch (FormatException) { }
            return "serverul Brivetro a răspuns " + r.Cod;
        }

        static Raspuns Cere(string cheie, string metoda, string cale, string? corp, int timeoutMs, CancellationToken oprit)
        {
            var (cod, octeti) = Trimite(cheie, metoda, cale, corp, timeoutMs, oprit);
            // Bodies are decoded as UTF-8 whatever the response headers say.
            return new Raspuns { Cod = cod, Corp = octeti == null ? "" : Encoding.UTF8.GetString(octeti) };
        }

        static (int, byte[]?) Trimite(string cheie, string metoda, string cale, string? corp, int timeoutMs, CancellationToken oprit)
        {
            try
            {
                using (var limita = CancellationTokenSource.CreateLinkedTokenSource(oprit))
                using (var cerere = new HttpRequestMessage(new HttpMethod(metoda), Adresa + cale))
                {
                    // The linked source cancels either at the deadline or when the loop's token is
                    // cancelled; SendAsync buffers the whole body by default, so this deadline
                    // also covers reading it.
                    limita.CancelAfter(timeoutMs);
                    // The key is sent as a bearer token in the Authorization header.
                    cerere.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cheie);
                    if (corp != null) cerere.Content = new StringContent(corp, Encoding.UTF8, "application/json");
                    using (var r = Http.SendAsync(cerere, limita.Token).GetAwaiter().GetResult())
                        return ((int)r.StatusCode, r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                }
            }
            catch (Exception e)
            {
                // Every failure, timeouts and cancellations included, becomes code 0 with no body;
                // it is logged unless the loop is stopping, so shutdown stays quiet.
                if (!oprit.IsCancellationRequested) Jurnal.Scrie("legatura: " + metoda + " " + cale + ": " + e.Message);
                return (0, null);
            }
        }
    }
}
