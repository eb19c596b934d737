/*
 * Builds the Brivetro window that sits beside Tekla. It has a status bar with the Tekla and
 * Brivetro connection states, buttons for connecting, staying on top, toggling the bulina and
 * stopping the approved plan, and a chat area that hosts the portal page in WebView2. State
 * changes raised by TeklaConexiune and Legatura are posted onto the UI thread before the text is
 * refreshed. The page calls back through the injected window.ARCHA bridge: each request carries an
 * id, Raspunde answers it on the thread pool, and the reply goes back with the same id. Closing
 * only hides the window unless a full shutdown was requested, no TeklaStructures process is
 * running, or the bulina is hidden.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BriveTro.Tekla
{
    // Fereastra aplicatiei Brivetro in Tekla: stare, conectare si chatul (WebView2).
    internal sealed class Fereastra : Window
    {
        /// <summary>
        /// AduInFataAltaInstanta finds a running instance by this exact title through FindWindow,
        /// so both instances must use the same text.
        /// </summary>
        const string Titlu = "Brivetro pentru Tekla Structures";
        /// <summary>
        /// Stays null until CreeazaChatAsync creates the control, and is set back to null when
        /// WebView2 cannot start; MesajPrimit posts through a null-conditional for that reason.
        /// </summary>
        WebView2 _web;
        /// <summary>
        /// Static so that InchideDeTot can set it without an instance; the Closing handler reads it
        /// to let the close go through instead of hiding.
        /// </summary>
        static bool _inchideDeTot;

        // La inchiderea lui Tekla se inchide de tot si aplicatia, fara s-o mai ascundem.
        public static void InchideDeTot()
        {
            // The flag must be set before Close, otherwise the Closing handler would cancel the
            // close and only hide the window.
            _inchideDeTot = true;
            Application.Current?.MainWindow?.Close();
        }

        /// <summary>
        /// The script returns at once when chrome.webview is absent, so window.ARCHA does not exist
        /// in an ordinary browser. Each call increments n, stores its resolver in p under that id
        /// and posts {id, fn, arg}. The message listener resolves and deletes the entry whose id
        /// matches the reply. Deschide turns the reply string "true" into a boolean.
        /// </summary>
        const string Puntea = "(function(){if(!(window.chrome&&chrome.webview))return;var n=0,p={};"
            + "chrome.webview.addEventListener('message',function(e){var d=e.data;if(d&&p[d.id]){p[d.id](d.rez);delete p[d.id];}});"
            + "function c(f,a){return new Promise(function(r){var id=String(++n);p[id]=r;chrome.webview.postMessage({id:id,fn:f,arg:a||''});});}"
            + "window.ARCHA={Jeton:function(){return c('Jeton');},Context:function(){return c('Context');},"
            + "LeagaDosar:function(x){return c('LeagaDosar',x);},Deschide:function(u){return c('Deschide',u).then(function(r){return r==='true';});}};})();";

        /// <summary>
        /// These Win32 imports are used only by AduInFataAltaInstanta.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr FindWindow(string clasa, string titlu);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

        // ARCHA_PORTAL, daca e pus; altfel portalul oficial.
        public static string AdresaPortalului
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("ARCHA_PORTAL");
                // The trailing slash is removed because callers append "/asistent" or "/" to this
                // value, and a value ending in '/' would otherwise produce a double slash and fail
                // the prefix checks.
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim().TrimEnd('/');
                return "https://portal.example";
            }
        }

        readonly TextBlock _stareTekla = new TextBlock { Margin = new Thickness(0, 0, 0, 2), TextWrapping = TextWrapping.Wrap };
        readonly TextBlock _stareArcha = new TextBlock { TextWrapping = TextWrapping.Wrap };
        readonly Grid _chat = new Grid { Background = Brushes.White };

        public Fereastra()
        {
            Title = Titlu;
            Width = 440;
            // The height is 900, capped at 40 less than the work area: a work area of 1040 gives
            // 900, and one of 800 gives 760.
            Height = Math.Min(900, SystemParameters.WorkArea.Height - 40);
            MinWidth = 400;
            // Places the window against the right edge of the work area with a 10 px gap, 20 px
            // below its top.
            Left = SystemParameters.WorkArea.Right - Width - 10;
            Top = SystemParameters.WorkArea.Top + 20;
            Background = Brushes.White;

            var dock = new DockPanel();

            var bara = new Border { Padding = new Thickness(10, 8, 10, 8), Background = new SolidColorBrush(Color.FromRgb(244, 245, 247)),
                                    BorderBrush = new SolidColorBrush(Color.FromRgb(221, 223, 227)), BorderThickness = new Thickness(0, 0, 0, 1) };
            var note = new StackPanel();
            note.Children.Add(_stareTekla);
            note.Children.Add(_stareArcha);
            var butoane = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var conecteaza = new Button { Content = "Conectare…", Padding = new Thickness(10, 2, 10, 2) };
            conecteaza.Click += (o, e) => Conecteaza();
            var deasupra = new CheckBox { Content = "Deasupra lui Tekla", Margin = new Thickness(12, 3, 0, 0), IsChecked = true };
            // IsChecked is set in the initializer before the handlers are attached, so Checked
            // does not fire for it; Topmost is set by hand to match the box.
            Topmost = true;
            deasupra.Checked += (o, e) => { Topmost = true; };
            deasupra.Unchecked += (o, e) => { Topmost = false; };
            var bulina = new Button { Content = "Bulina", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(12, 0, 0, 0),
                                      ToolTip = "Arată / ascunde bulina Brivetro de pe fereastra Tekla" };
            bulina.Click += (o, e) => Bulina.Comuta();
            var opresteplanul = new Button { Content = "Oprește planul", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0),
                                             ToolTip = "Oprește planul aprobat: AI-ul te întreabă din nou înainte de orice schimbare" };
            // Plan.Opreste reports whether a plan was active; the message is chosen from its
            // result.
            opresteplanul.Click += (o, e) => MessageBox.Show(this,
                Plan.Opreste() ? "Planul aprobat s-a oprit: de acum AI-ul te întreabă din nou." : "Nu era niciun plan activ.", Titlu);
            butoane.Children.Add(conecteaza);
            butoane.Children.Add(deasupra);
            butoane.Children.Add(bulina);
            butoane.Children.Add(opresteplanul);
            note.Children.Add(butoane);
            bara.Child = note;
            DockPanel.SetDock(bara, Dock.Top);
            dock.Children.Add(bara);

            // This loading text stays until CreeazaChatAsync clears _chat and puts the WebView2 or
            // the browser fallback in its place.
            _chat.Children.Add(Mesaj("Asistentul Brivetro se încarcă…"));
            dock.Children.Add(_chat);

            Content = dock;
            // Shows the current states once, before any change event arrives.
            ArataStarea();

            // The events may be raised off the UI thread; the handlers ignore the passed state,
            // and ArataStarea re-reads both Stare properties on the dispatcher.
            TeklaConexiune.StareSchimbata += s => Dispatcher.BeginInvoke(new Action(ArataStarea));
            Legatura.StareSchimbata += s => Dispatcher.BeginInvoke(new Action(ArataStarea));
            TeklaConexiune.TeklaInchis += () => Dispatcher.BeginInvoke(new Action(InchideDeTot));
            // CreeazaChatAsync is started without awaiting; it catches its own failures and shows
            // the fallback.
            Loaded += (o, e) => { CreeazaChatAsync(); Bulina.Porneste(this); };

            Closing += (o, e) =>
            {
                // Tekla inchis sau bulina ascunsa: se inchide de tot; altfel doar ascundem fereastra.
                if (_inchideDeTot || Process.GetProcessesByName("TeklaStructures").Length == 0 || Bulina.Ascunsa)
                {
                    // The bulina is stopped only when the window really closes; returning without
                    // setting Cancel lets the close proceed.
                    Bulina.Opreste();
                    return;
                }
                // Cancelling keeps the window and its chat page alive, so it can be shown again
                // later with the conversation intact.
                e.Cancel = true;
                Hide();
            };
        }

        void ArataStarea()
        {
            _stareTekla.Text = "Tekla: " + TeklaConexiune.Stare;
            _stareArcha.Text = "Brivetro: " + Legatura.Stare;
        }

        static TextBlock Mesaj(string text)
            => new TextBlock { Text = text, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };

        void Conecteaza()
        {
            // A modal key dialog owned by this window. ShowDialog returns true only through the
            // button, which sets DialogResult; closing the dialog any other way leaves the stored
            // key untouched.
            var fereastra = new Window
            {
                Title = "Conectare la Brivetro",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            var continut = new StackPanel { Margin = new Thickness(14) };
            continut.Children.Add(new TextBlock
            {
                Text = "Lipește cheia contului Brivetro (sau adresa conectorului), din portal.example › Conectare.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            var cheie = new PasswordBox();
            continut.Children.Add(cheie);
            var ok = new Button { Content = "Conectează", IsDefault = true, Margin = new Thickness(0, 10, 0, 0),
                                  HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 3, 12, 3) };
            ok.Click += (o, e) => { fereastra.DialogResult = true; };
            continut.Children.Add(ok);
            fereastra.Content = continut;

            cheie.Focus();
            if (fereastra.ShowDialog() != true) return;

            var valoare = Cheie.DinText(cheie.Password);
            // Input shorter than 10 characters after Cheie.DinText is treated as a partial paste,
            // and nothing is saved.
            if (valoare.Length < 10)
            {
                MessageBox.Show(this, "Cheia nu pare întreagă. Copiaz-o din nou din portal.example.", Titlu);
                return;
            }
            if (!Cheie.Scrie(valoare))
            {
                MessageBox.Show(this, "Windows n-a salvat cheia (Credential Manager).", Titlu);
                return;
            }
            // Restarts the link on the thread pool so Opreste and Porneste don't block the window;
            // this runs only after the key was written.
            Task.Run(() => { Legatura.Opreste(true); Legatura.Porneste(); });
        }

        async Task CreeazaChatAsync()
        {
            try
            {
                // The WebView2 user data lives under LocalApplicationData\BriveTro\WebView2-tekla,
                // so cookies and the session survive restarts.
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "BriveTro", "WebView2-tekla");
                var mediu = await CoreWebView2Environment.CreateAsync(null, data, new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--disable-gpu" });
                _web = new WebView2();
                // Removes the loading text.
                _chat.Children.Clear();
                _chat.Children.Add(_web);
                await _web.EnsureCoreWebView2Async(mediu);

                var web = _web.CoreWebView2;
                // Awaited before Navigate so the bridge runs on the first page and on every later
                // document.
                await web.AddScriptToExecuteOnDocumentCreatedAsync(Puntea);
                web.WebMessageReceived += MesajPrimit;
                // Popups never open inside the app; their address goes through Deschide, which
                // opens only allowed addresses in the default browser.
                web.NewWindowRequested += (o, e) => { e.Handled = true; Deschide(e.Uri); };
                var url = AdresaPortalului + "/asistent?mod=paleta";
                Jurnal.Scrie("chat: incarc " + url);
                web.Navigate(url);
            }
            catch (Exception e)
            {
                // Fara WebView2 chatul se poate deschide in browser.
                Jurnal.Eroare("chat.webview2", e);
                // With _web null, a late reply from MesajPrimit is simply not posted.
                _web = null;
                _chat.Children.Clear();
                var alternativa = new StackPanel { Margin = new Thickness(12) };
                alternativa.Children.Add(Mesaj("Chatul nu poate rula aici (lipsește componenta Microsoft WebView2). Îl poți folosi în browser, cu același cont."));
                var deschide = new Button { Content = "Deschide chatul în browser", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
                deschide.Click += (o, ev) => Deschide(AdresaPortalului + "/asistent");
                alternativa.Children.Add(deschide);
                _chat.Children.Add(alternativa);
            }
        }

        // Puntea (window.ARCHA) din pagina chatului apeleaza functiile astea.
        async void MesajPrimit(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the portal's own pages get a reply: a page reached by a link or a redirect gets
            // neither the token nor the context.
            if (!(e.Source ?? "").StartsWith(AdresaPortalului + "/", StringComparison.OrdinalIgnoreCase)) return;
            // These keep their empty defaults only on the path that returns.
            string id = "", fn = "", arg = "";
            try
            {
                // Malformed JSON ends the handler with no reply, so that page call never gets an
                // answer.
                var mesaj = JsonCititor.Obiect(e.WebMessageAsJson);
                id = JsonCititor.Text(mesaj, "id");
                fn = JsonCititor.Text(mesaj, "fn");
                arg = JsonCititor.Text(mesaj, "arg");
            }
            catch (FormatException) { return; }

            string rez;
            // Raspunde can block, for example on the request for Jeton. Running it on the thread
            // pool keeps the UI free, and the await returns here on the UI thread where the
            // WebView2 may be used.
            try { rez = await Task.Run(() => Raspunde(fn, arg)); }
            catch (Exception ex)
            {
                // Defectiune a aplicatiei: o jurnalizam si raspundem cu o eroare.
                Jurnal.Eroare("chat.mesaj." + fn, ex);
                rez = Eroare("intern", "Aplicația Brivetro a dat o eroare; am trimis-o echipei Brivetro.");
            }

            // The result is written as a JSON string field, so the page receives rez as text even
            // when it holds a JSON body such as the server's Jeton response.
            _web?.CoreWebView2?.PostWebMessageAsJson(new JsonScriitor()
                .Obiect().Text("id", id).Text("rez", rez).GataObiect().ToString());
        }

        /// <summary>
        /// Produces {"eroare": cod, "mesaj": mesaj} as text; the page tells errors from results by
        /// the eroare field.
        /// </summary>
        static string Eroare(string cod, string mesaj)
            => new JsonScriitor().Obiect().Text("eroare", cod).Text("mesaj", mesaj).GataObiect().ToString();

        static string Raspunde(string fn, string arg)
        {
            switch (fn)
            {
                case "Jeton":
                {
                    // The server's body is passed through unchanged when there is one, so the page
                    // sees the server's own message.
                    var r = Legatura.CereCuCheia("POST", "/archicad/jeton-asistent", "{}", 10000);
                    if (r.Cod == 200 && r.Corp.Length > 0) return r.Corp;
                    // Cod -1 is handled as the case with no stored key, and 0 as the case with no
                    // network.
                    if (r.Cod == -1) return Eroare("cheie", "Aplicația nu are cheia Brivetro: butonul Conectare, sus.");
                    if (r.Cod == 401 || r.Cod == 403) return r.Corp.Length > 0 ? r.Corp : Eroare("cheie", "Cheia Brivetro a fost refuzată. Conectează din nou aplicația.");
                    if (r.Cod == 0) return Eroare("retea", "Nu am legătură cu Brivetro. Verifică internetul și încearcă din nou.");
                    // Any other status, such as 500 with an empty body, ends up as the "server"
                    // error.
                    return r.Corp.Length > 0 ? r.Corp : Eroare("server", "Serverul Brivetro nu a răspuns.");
                }
                case "Context":
                {
                    // Fara dosar ales, dosarul se trimite ca null.
                    var dosar = Legatura.Dosar;
                    var context = new JsonScriitor().Obiect()
                        .Text("program", "tekla").Text("sesiune", Legatura.Sesiune).Text("proiect", Legatura.Proiect).Text("selectie", "")
                        .Text("plan_activ", Plan.Descriere());   // planul aprobat, ca AI-ul sa stie unde a ramas
                    // An empty dosar is written as a raw JSON null rather than an empty string.
                    if (dosar.Length > 0) context.Text("dosar", dosar); else context.Cheie("dosar").Brut("null");
                    return context.GataObiect().ToString();
                }
                case "LeagaDosar":
                {
                    var cod = (arg ?? "").Trim();
                    // An empty code skips the format check and is passed to DosarAles as is; a
                    // non-empty one must pass FormaDosar.
                    if (cod.Length > 0 && !FormaDosar(cod)) return Eroare("dosar", "codul dosarului nu e valid");
                    var neinteles = Legatura.DosarAles(cod);
                    // DosarAles returns an empty string on success and the message text otherwise.
                    return neinteles.Length > 0 ? Eroare("dosar", neinteles) : "{\"ok\":true,\"project_info\":false}";
                }
                case "Deschide":
                    return Deschide(arg) ? "true" : "false";
                default:
                    return Eroare("necunoscut", "functia „" + fn + "” nu exista in aplicatia Brivetro pentru Tekla");
            }
        }

        static bool FormaDosar(string cod)
        {
            // Accepts 'D', '-', then one to ten digits: "D-42" passes, while "D-" (too short) and
            // "D-4a" fail.
            if (cod.Length < 3 || cod.Length > 12 || cod[0] != 'D' || cod[1] != '-') return false;
            for (int i = 2; i < cod.Length; i++) if (cod[i] < '0' || cod[i] > '9') return false;
            return true;
        }

        // Aplicatia Brivetro deschide o pagina pentru om, nu o adresa oarecare.
        static bool Deschide(string url)
        {
            // Accepted addresses start with the portal address plus "/", equal the portal address
            // exactly, or start with Legatura.Adresa plus "/", compared without case; null and
            // empty addresses are refused.
            if (string.IsNullOrEmpty(url)
                || (!url.StartsWith(AdresaPortalului + "/", StringComparison.OrdinalIgnoreCase)
                    && url != AdresaPortalului
                    // sau paginile conectorului
                    && !url.StartsWith(Legatura.Adresa + "/", StringComparison.OrdinalIgnoreCase)))
            {
                // Only the first 120 characters of a refused address are logged.
                Jurnal.Scrie("chat: adresa refuzata la deschidere: " + (url ?? "").Substring(0, Math.Min(120, (url ?? "").Length)));
                return false;
            }
            // UseShellExecute hands the address to its default handler; failure is logged and
            // reported as false.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
            catch (Exception e) { Jurnal.Scrie("chat: n-am putut deschide browserul: " + e.Message); return false; }
        }

        public static void AduInFataAltaInstanta()
        {
            // Restores the window found by title from minimised and brings it forward; when no
            // such window exists it does nothing.
            var h = FindWindow(null, Titlu);
            if (h == IntPtr.Zero) return;
            ShowWindow(h, 9); // SW_RESTORE
            SetForegroundWindow(h);
        }
    }
}
