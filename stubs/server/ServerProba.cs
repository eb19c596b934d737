// Un stand-in simplu pentru serverul Brivetro, scris pentru proiectul acesta: pentru rulari locale si
// teste; asculta numai pe 127.0.0.1. Nu comanda alte masini: da programului comenzile trimise de un om
// (POST /mcp/<cheie>) si intoarce omului raspunsul programului.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BriveTro.Server
{
    public sealed class ServerProba : IDisposable
    {
        readonly int _port;
        readonly string _cheie, _versiunePachet, _shaPachet = "", _semnatura;
        readonly byte[]? _pachet;
        readonly HashSet<string> _dosare;

        readonly object _lacat = new object();
        string _sesiune = "", _dosar = "";
        readonly List<Comanda> _coada = new List<Comanda>();                          // neluate inca de program
        readonly Dictionary<string, Comanda> _asteptate = new Dictionary<string, Comanda>();   // fara rezultat inca
        TaskCompletionSource<bool> _schimbare = Semnal();   // se termina la comanda noua, salut nou, oprire

        HttpListener? _ascultator;
        Thread? _fir;
        readonly CancellationTokenSource _oprire = new CancellationTokenSource();

        /// <summary>Rapoartele de eroare primite de la program, fiecare „loc: text”.</summary>
        public List<string> Erori { get; } = new List<string>();

        sealed class Comanda
        {
            public string Id = "", Fel = "";
            public JObject Parametri = new JObject();
            public readonly TaskCompletionSource<JToken> Raspuns =
                new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public ServerProba(int port, string cheie, string? pachet = null, string? versiunePachet = null,
            string? semnatura = null, IEnumerable<string>? dosare = null)
        {
            _port = port;
            _cheie = cheie;
            _versiunePachet = versiunePachet ?? "";
            _semnatura = semnatura ?? "";
            _dosare = new HashSet<string>(dosare ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            if (pachet == null) return;
            // Citit o data: amprenta anuntata e a exact acelorasi octeti care se descarca.
            _pachet = File.ReadAllBytes(pachet);
            using (var sha = SHA256.Create()) _shaPachet = Hex(sha.ComputeHash(_pachet));
        }

        public void Porneste()
        {
            lock (_lacat)
            {
                if (_oprire.IsCancellationRequested) throw new ObjectDisposedException(nameof(ServerProba));
                if (_ascultator != null) return;
                var a = new HttpListener();
                a.Prefixes.Add($"http://127.0.0.1:{_port}/");
                a.Start();
                _ascultator = a;
                _fir = new Thread(() => Asculta(a)) { IsBackground = true, Name = "ServerProba" };
                _fir.Start();
            }
        }

        public void Opreste()
        {
            lock (_lacat)
            {
                if (_oprire.IsCancellationRequested) return;
                _oprire.Cancel();   // cererile care asteapta se termina
                Anunta();
            }
            try { _ascultator?.Close(); } catch { }
            _fir?.Join(2000);
        }

        public void Dispose() => Opreste();

        void Asculta(HttpListener a)
        {
            while (!_oprire.IsCancellationRequested)
            {
                try
                {
                    var ctx = a.GetContext();
                    // Fiecare cerere pe firul ei: asteptarea programului si a omului se suprapun.
                    Task.Run(() => Serveste(ctx));
                }
                catch when (!a.IsListening) { return; }
                catch { }
            }
        }

        async Task Serveste(HttpListenerContext ctx)
        {
            int cod;
            try { cod = await Raspunde(ctx); }
            catch (JsonException) { cod = Trimite(ctx, 400, Eroare("corp JSON gresit")); }
            catch (Exception e)
            {
                cod = 500;
                try { Trimite(ctx, 500, Eroare(e.Message)); } catch { cod = -1; }   // legatura deja inchisa
            }
            var cale = ctx.Request.Url.AbsolutePath;
            if (cale.StartsWith("/mcp/")) cale = "/mcp/…";   // cheia nu apare in jurnal
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {ctx.Request.HttpMethod} {cale} -> {cod}");
        }

        async Task<int> Raspunde(HttpListenerContext ctx)
        {
            var cer = ctx.Request;
            var cale = cer.Url.AbsolutePath;
            if (cale.StartsWith("/mcp/"))
            {
                if (Uri.UnescapeDataString(cale.Substring(5)) != _cheie) return Trimite(ctx, 401, Eroare("cheie refuzata"));
                return cer.HttpMethod == "POST" ? await DeLaOm(ctx) : Trimite(ctx, 404, Eroare("nu exista"));
            }
            if (!cale.StartsWith("/archicad/")) return Trimite(ctx, 404, Eroare("nu exista"));
            if ((cer.Headers["Authorization"] ?? "").Trim() != "Bearer " + _cheie) return Trimite(ctx, 401, Eroare("cheie refuzata"));

            switch (cer.HttpMethod + " " + cale.Substring("/archicad/".Length))
            {
                case "POST salut": return Salut(ctx);
                case "GET comanda": return await DaComanda(ctx);
                case "POST rezultat": return Rezultat(ctx);
                case "POST jeton-asistent": return Trimite(ctx, 200, new JObject { ["jeton"] = Aleator(32), ["expira_s"] = 600 });
                case "POST dosar": return Dosar(ctx);
                case "POST eroare": return EroareProgram(ctx);
                case "GET actualizare": return Pachet(ctx);
                default: return Trimite(ctx, 404, Eroare("nu exista"));
            }
        }

        int Salut(HttpListenerContext ctx)
        {
            var o = Citeste(ctx);
            var r = new JObject { ["sesiune"] = Aleator(16), ["proiect"] = "proiect de proba" };
            lock (_lacat)
            {
                // O sesiune noua la fiecare salut; cererile sesiunii vechi primesc 410.
                _sesiune = (string)r["sesiune"]!;
                r["dosar"] = _dosar;
                Anunta();
            }
            if (_pachet != null)
                r["actualizare"] = new JObject { ["versiune"] = _versiunePachet, ["sha256"] = _shaPachet, ["semnatura"] = _semnatura };
            Console.WriteLine($"  salut: {Text(o, "program")} {Text(o, "versiune")}, Tekla {Text(o, "versiune_tekla")}, model „{Text(o, "model")}”");
            return Trimite(ctx, 200, r);
        }

        // Cererea lunga a programului: asteapta pana la 20 s o comanda de la om.
        async Task<int> DaComanda(HttpListenerContext ctx)
        {
            var s = ctx.Request.QueryString["sesiune"] ?? "";
            var termen = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                Comanda? c = null;
                Task semnal;
                lock (_lacat)
                {
                    if (s.Length == 0 || s != _sesiune) return Trimite(ctx, 410, Eroare("sesiune necunoscuta"));
                    if (_coada.Count > 0) { c = _coada[0]; _coada.RemoveAt(0); }
                    semnal = _schimbare.Task;
                }
                if (c != null) return Trimite(ctx, 200, new JObject { ["id"] = c.Id, ["fel"] = c.Fel, ["parametri"] = c.Parametri });
                var ramas = termen - DateTime.UtcNow;
                if (ramas <= TimeSpan.Zero || _oprire.IsCancellationRequested) return Trimite(ctx, 204, null);
                await Asteapta(semnal, ramas);
            }
        }

        int Rezultat(HttpListenerContext ctx)
        {
            var o = Citeste(ctx);
            var id = Text(o, "id");
            JToken raspuns;
            if (o["rezultat"] is JToken rez && rez.Type != JTokenType.Null) raspuns = rez;
            else if (o["eroare"] != null) raspuns = Eroare(Text(o, "eroare"));
            else throw new JsonException("nici rezultat, nici eroare");
            Comanda? c;
            lock (_lacat)
                if (_asteptate.TryGetValue(id, out c)) _asteptate.Remove(id);
            if (c == null) return Trimite(ctx, 404, Eroare($"comanda {id} necunoscuta"));
            c.Raspuns.TrySetResult(raspuns);
            return Trimite(ctx, 200, new JObject());
        }

        // Omul (de ex. cu curl) trimite o comanda si asteapta raspunsul programului, cel mult 300 s.
        async Task<int> DeLaOm(HttpListenerContext ctx)
        {
            var o = Citeste(ctx);
            var p = o["parametri"];
            var c = new Comanda { Id = Aleator(8), Fel = Text(o, "fel"), Parametri = p as JObject ?? new JObject() };
            if (c.Fel.Length == 0 || (p != null && p.Type != JTokenType.Object)) throw new JsonException("fel/parametri");
            lock (_lacat)
            {
                _asteptate[c.Id] = c;
                _coada.Add(c);
                Anunta();
            }
            Console.WriteLine($"  comanda {c.Id} ({c.Fel}) asteapta programul");
            await Asteapta(c.Raspuns.Task, TimeSpan.FromSeconds(300));
            lock (_lacat)
            {
                _asteptate.Remove(c.Id);
                _coada.Remove(c);   // daca n-a luat-o programul, nici nu o mai primeste
            }
            return c.Raspuns.Task.IsCompleted ? Trimite(ctx, 200, c.Raspuns.Task.Result)
                : Trimite(ctx, 504, Eroare("programul n-a raspuns"));
        }

        int Dosar(HttpListenerContext ctx)
        {
            var cod = Text(Citeste(ctx), "cod");
            // Codul gol dezleaga dosarul; altfel trebuie sa fie unul din cele date cu --dosare.
            if (cod.Length > 0 && !_dosare.Contains(cod)) return Trimite(ctx, 404, Eroare($"dosarul {cod} nu exista"));
            lock (_lacat) _dosar = cod;
            return Trimite(ctx, 200, new JObject { ["dosar"] = cod });
        }

        int EroareProgram(HttpListenerContext ctx)
        {
            var o = Citeste(ctx);
            var linie = Text(o, "loc") + ": " + Text(o, "text");
            lock (Erori) Erori.Add(linie);
            Console.WriteLine("  eroare de la program: " + linie);
            return Trimite(ctx, 200, new JObject());
        }

        int Pachet(HttpListenerContext ctx)
        {
            if (_pachet == null) return Trimite(ctx, 404, Eroare("niciun pachet"));
            Console.WriteLine($"  pachet {_versiunePachet} cerut (ac={ctx.Request.QueryString["ac"]})");
            return Trimite(ctx, 200, _pachet, "application/zip");
        }

        // ---- ajutoare ----

        static TaskCompletionSource<bool> Semnal() => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Sub _lacat: trezeste toate cererile care asteapta o schimbare.
        void Anunta()
        {
            var s = _schimbare;
            _schimbare = Semnal();
            s.TrySetResult(true);
        }

        async Task Asteapta(Task t, TimeSpan cat)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_oprire.Token))
            {
                await Task.WhenAny(t, Task.Delay(cat, cts.Token));
                cts.Cancel();
            }
        }

        static JObject Citeste(HttpListenerContext ctx)
        {
            string t;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) t = r.ReadToEnd();
            if (t.Trim().Length == 0) return new JObject();
            // Fara conversie de date: parametrii merg la program exact cum au venit.
            using (var jr = new JsonTextReader(new StringReader(t)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(jr) as JObject ?? throw new JsonException("nu e obiect");
        }

        static string Text(JObject o, string cheie)
        {
            var v = o[cheie];
            if (v == null || v.Type == JTokenType.Null) return "";
            return v is JValue val ? Convert.ToString(val.Value, CultureInfo.InvariantCulture) ?? "" : throw new JsonException(cheie);
        }

        static JObject Eroare(string text) => new JObject { ["eroare"] = text };

        static int Trimite(HttpListenerContext ctx, int cod, JToken? corp) => Trimite(ctx, cod,
            corp == null ? null : Encoding.UTF8.GetBytes(corp.ToString(Formatting.None)), "application/json; charset=utf-8");

        static int Trimite(HttpListenerContext ctx, int cod, byte[]? octeti, string tip)
        {
            var r = ctx.Response;
            r.StatusCode = cod;
            if (octeti != null)
            {
                r.ContentType = tip;
                r.ContentLength64 = octeti.Length;
                r.OutputStream.Write(octeti, 0, octeti.Length);
            }
            r.Close();
            return cod;
        }

        static string Aleator(int octeti)
        {
            var b = new byte[octeti];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Hex(b);
        }

        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

        public static int Main(string[] args)
        {
            var optiuni = new Dictionary<string, string>();
            for (int i = 2; i + 1 < args.Length; i += 2) optiuni[args[i]] = args[i + 1];
            if (args.Length < 2 || args.Length % 2 != 0 || !int.TryParse(args[0], out var port)
                || optiuni.Keys.Except(new[] { "--pachet", "--versiune", "--semnatura", "--dosare" }).Any()
                || optiuni.ContainsKey("--pachet") != optiuni.ContainsKey("--versiune"))
            {
                Console.Error.WriteLine("folosire: BriveTro.Server.exe PORT CHEIE [--pachet FISIER --versiune X [--semnatura HEX]] [--dosare D-1,D-2]");
                return 2;
            }
            optiuni.TryGetValue("--pachet", out var pachet);
            optiuni.TryGetValue("--versiune", out var versiune);
            optiuni.TryGetValue("--semnatura", out var semnatura);
            var dosare = (optiuni.TryGetValue("--dosare", out var d) ? d : "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

            ServerProba server;
            try
            {
                server = new ServerProba(port, args[1], pachet, versiune, semnatura, dosare);
                server.Porneste();
            }
            catch (Exception e) { Console.Error.WriteLine("nu pornesc: " + e.Message); return 1; }

            using (server)
            {
                Console.WriteLine($"serverul de proba: http://127.0.0.1:{port}/archicad/... (programul), POST /mcp/<cheie> (omul)");
                Console.WriteLine((pachet == null ? "fara pachet" : $"pachet {pachet} ({versiune})")
                    + "; dosare: " + (dosare.Count == 0 ? "-" : string.Join(", ", dosare)) + ". Enter sau Ctrl+C il opreste.");
                var gata = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; gata.Set(); };
                // Pornit in fundal (fara intrare), ReadLine da null: atunci doar Ctrl+C sau kill il opresc.
                new Thread(() => { if (Console.ReadLine() != null) gata.Set(); }) { IsBackground = true }.Start();
                gata.WaitOne();
            }
            Console.WriteLine("oprit");
            return 0;
        }
    }
}
