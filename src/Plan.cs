using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Planul: omul zice o data ce vrea sa se faca si cit voie, AI-ul pune la cale cum il face,
    /// omul spune "da" O DATA pe tot planul, si dupa aia AI-ul le face pe rind, fara sa-l mai intrebe.
    ///
    /// Planul moare cu procesul: nu se scrie in model, e amintirea unui singur proces.
    /// </summary>
    static class Plan
    {
        // implicit si plafon: ce trece de plafon se taie la el
        private const int MaxImplicit = 50, MaxLimita = 200;
        /// <summary>
        /// Default 30 minutes, capped at 120.
        /// </summary>
        private const int MinuteImplicit = 30, MinuteLimita = 120;
        /// <summary>
        /// How long a proposal code waits for the "da".
        /// </summary>
        private const int ValabilaMinute = 10;

        /// <summary>
        /// Folosite and Pasi start at 0 and are raised only by Numara.
        /// </summary>
        private sealed class Stare
        {
            public string Id, Titlu, Model;
            public HashSet<string> Tipuri;
            public int Max, Folosite, Pasi;
            public DateTime Expira;
        }

        /// <summary>
        /// Only one plan is active at a time. A newer approval replaces it, and the old counts are
        /// lost.
        /// </summary>
        private static Stare _activ;
        // propunerile in asteptare, dupa cod
        private static readonly Dictionary<string, (Dictionary<string, object> plan, DateTime expira, string model)> Propuneri
            = new Dictionary<string, (Dictionary<string, object>, DateTime, string)>();

        /// <summary>
        /// A trailing backslash and letter case are ignored, so the same model path compares equal.
        /// Missing info gives "".
        /// </summary>
        private static string CaleModel(Model m) =>
            (m.GetInfo()?.ModelPath ?? "").TrimEnd('\\').ToLowerInvariant();

        /// <summary>
        /// Planul in doi timpi, ca sa nu-l poata da AI-ul singur: `propunere` nu face nimic —
        /// spune omului ce-ar face si da un COD; `acord: "chat"` cu codul din replica lui
        /// „da" deschide planul.
        /// </summary>
        public static string Propune(Model m, Dictionary<string, object> p)
        {
            var id = JsonCititor.Text(p, "propunere");
            if (!string.IsNullOrEmpty(id))
            {
                // The value must be exactly "chat", case included.
                if (JsonCititor.Text(p, "acord") != "chat")
                    throw new InvalidOperationException("planul se aproba doar in chat");
                (Dictionary<string, object> plan, DateTime expira, string model) s;
                lock (Propuneri)
                {
                    // An unknown or expired code is rejected. A valid code is removed here, so it
                    // works only once.
                    if (!Propuneri.TryGetValue(id, out s) || s.expira < DateTime.UtcNow)
                        throw new InvalidOperationException("propunerea de plan " + id + " nu mai e valabila; propune din nou");
                    Propuneri.Remove(id);
                }
                // The code is already spent at this point, so a wrong model means proposing again.
                if (s.model != CaleModel(m))
                    throw new InvalidOperationException("planul e pentru alt model decit cel deschis acum");
                // The stored dictionary is checked again by Citeste, with the same limits.
                return Porneste(m, s.plan);
            }

            // Citeste throws on a bad plan before any code is made or stored.
            var text = Citeste(p).text;
            var cod = Guid.NewGuid().ToString("N").Substring(0, 8);   // 32 de biti: nu-l ghiceste nimeni
            lock (Propuneri)
            {
                // ce-a lasat omul neapasat nu ramine pentru totdeauna
                foreach (var k in Propuneri.Where(z => z.Value.expira < DateTime.UtcNow).Select(z => z.Key).ToList())
                    Propuneri.Remove(k);
                Propuneri[cod] = (p, DateTime.UtcNow.AddMinutes(ValabilaMinute), CaleModel(m));
            }
            Jurnal.Scrie("plan: propunere " + cod);
            return new JsonScriitor().Obiect().Bool("aprobat", false).Text("propunere", cod)
                .Intreg("valabila_minute", ValabilaMinute).Text("text_pentru_om", text).GataObiect().ToString();
        }

        // ---- citirea planului: aceleasi verificari la propunere si la deschidere -----

        private static (string text, string titlu, HashSet<string> tipuri, int max, int minute) Citeste(Dictionary<string, object> p)
        {
            var titlu = Taie(JsonCititor.Text(p, "titlu"), 120);
            var cererea = Taie(JsonCititor.Text(p, "cererea_omului"), 300);   // cuvintele lui, nu fraza AI-ului
            if (titlu.Length == 0) throw new ArgumentException("planul are nevoie de `titlu`");
            if (cererea.Length == 0)
                throw new ArgumentException("planul are nevoie de `cererea_omului`: ce a cerut omul, cuvant cu cuvant");

            // Non-string and blank steps are dropped.
            var pasi = (p.TryGetValue("pasi", out var d) && d is List<object> lp ? lp.OfType<string>() : Enumerable.Empty<string>())
                .Where(x => x.Trim().Length > 0).Select(x => Taie(x, 200)).ToList();
            if (pasi.Count == 0)
                throw new ArgumentException("planul are nevoie de `pasi`: ce vei face, pe rind, in cuvinte pentru om");

            var tipuri = new HashSet<string>();
            // Duplicate types collapse. "sterge" is refused even if Modificari.Tipuri lists it.
            foreach (var t in p.TryGetValue("tipuri", out var k) && k is List<object> lt
                     ? lt.OfType<string>() : Enumerable.Empty<string>())
            {
                if (t == "sterge")
                    throw new ArgumentException("stergerea nu intra intr-un plan: cere-o separat, cu `modifica`");
                if (!Modificari.Tipuri.ContainsKey(t))
                    throw new ArgumentException("tip necunoscut in plan: " + t);
                tipuri.Add(t);
            }
            if (tipuri.Count == 0) throw new ArgumentException("planul are nevoie de `tipuri`");

            // Clamped to 1..200. For example, 500 becomes 200, 0 or negative becomes 1, and
            // missing becomes 50.
            var max = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "max_elemente") ?? MaxImplicit, MaxLimita));
            var minute = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "minute") ?? MinuteImplicit, MinuteLimita));

            var text = "AI-ul propune un plan: „" + titlu + "”\n"
                + "Ce ai cerut: „" + cererea + "”\n\nPașii:\n";
            // Only the first 12 steps are shown. With 15 steps, the text has 12 lines plus "... și
            // încă 3".
            for (int i = 0; i < pasi.Count && i < 12; i++) text += "  " + (i + 1) + ". " + pasi[i] + "\n";
            if (pasi.Count > 12) text += "  ... și încă " + (pasi.Count - 12) + "\n";
            text += "\nCât timp planul e activ, AI-ul face fără să te mai întrebe:\n  • "
                + string.Join(", ", tipuri.Select(t => Modificari.Tipuri[t])) + "\n";
            text += "  • cel mult " + max + " operații, timp de " + minute + " minute\n";
            text += "\nCe iese din plan te întreabă din nou. Ștergerile cer mereu confirmarea ta. "
                + "Fiecare pas se anulează cu Ctrl+Z în Tekla.";

            return (text, titlu, tipuri, max, minute);
        }

        /// <summary>A intrat `da`: planul se deschide. Omul a vazut exact textul acesta, in chat.</summary>
        private static string Porneste(Model m, Dictionary<string, object> p)
        {
            var (text, titlu, tipuri, max, minute) = Citeste(p);

            if (_activ != null)
                Jurnal.Scrie("plan " + _activ.Id + ": inlocuit de un plan nou");
            // The time counts from approval, not from the proposal.
            _activ = new Stare
            {
                Id = "p" + Guid.NewGuid().ToString("N").Substring(0, 12),
                Titlu = titlu, Tipuri = tipuri, Max = max,
                Expira = DateTime.UtcNow.AddMinutes(minute),
                Model = CaleModel(m),
            };
            Jurnal.Scrie("plan " + _activ.Id + ": aprobat in chat (" + tipuri.Count + " tipuri, "
                + max + " operatii, " + minute + " minute)");
            Bulina.Anunta("Plan aprobat: „" + titlu + "”, " + minute + " minute. Îl oprești din fereastra Brivetro.");

            var r = new JsonScriitor().Obiect().Bool("aprobat", true).Text("plan", _activ.Id)
                .Intreg("minute", minute).Intreg("max_elemente", max)
                .Cheie("tipuri").Lista();
            foreach (var t in tipuri) r.Text(t);
            return r.GataLista().GataObiect().ToString();
        }

        /// <summary>
        /// Un pas din plan: e sau nu in ce a aprobat omul? `tipuri` sunt tipurile
        /// operatiilor pasului, cate unul pe operatie.
        /// </summary>
        internal static bool Acopera(Model m, string id, IList<string> tipuri, out string motiv)
        {
            motiv = null;
            // Expiry is checked first, so the expired plan is logged once and cleared here.
            if (_activ != null && DateTime.UtcNow >= _activ.Expira)
            {
                Jurnal.Scrie("plan " + _activ.Id + ": a expirat (" + _activ.Folosite + " operatii, " + _activ.Pasi + " pasi)");
                _activ = null;
                motiv = "planul aprobat a expirat";
                return false;
            }
            // The id and the open model must both match the approved plan.
            if (_activ == null || _activ.Id != id || _activ.Model != CaleModel(m))
            {
                motiv = "planul nu mai e activ";
                return false;
            }
            foreach (var t in tipuri)
            {
                // "sterge" is checked again here, so it is never covered even if it reached the
                // set.
                if (t == "sterge")
                {
                    motiv = "ștergerea cere mereu confirmarea ta";
                    return false;
                }
                if (!_activ.Tipuri.Contains(t))
                {
                    motiv = (Modificari.Tipuri.TryGetValue(t, out var nume) ? nume : t) + " nu erau în plan";
                    return false;
                }
            }
            // A step is all or nothing. With 48 of 50 used, a step of 3 operations is refused even
            // though 2 would fit. An empty list passes.
            if (_activ.Folosite + tipuri.Count > _activ.Max)
            {
                motiv = "s-ar depăși cele " + _activ.Max + " operații aprobate";
                return false;
            }
            return true;
        }

        /// <summary>Un pas s-a facut: se numara in plan, ca sa nu se depaseasca.</summary>
        internal static void Numara(string id, int operatii)
        {
            // An unknown id is ignored. Expiry and model are not checked here, only the id.
            if (_activ == null || _activ.Id != id) return;
            _activ.Folosite += operatii;
            _activ.Pasi++;
        }

        /// <summary>AI-ul zice ca s-a terminat: planul se inchide si omul e anuntat.</summary>
        public static string Incheie(Dictionary<string, object> p)
        {
            var id = JsonCititor.Text(p, "plan");
            // An expired plan is refused here but stays in _activ until Acopera or Opreste clears
            // it.
            if (_activ == null || _activ.Id != id || DateTime.UtcNow >= _activ.Expira)
                return new JsonScriitor().Obiect().Bool("incheiat", false)
                    .Text("motiv", "planul nu mai e activ (s-a incheiat, a expirat sau omul l-a oprit)").GataObiect().ToString();

            var s = _activ;
            _activ = null;
            Jurnal.Scrie("plan " + s.Id + ": incheiat de AI (" + s.Folosite + " operatii, " + s.Pasi + " pasi)");
            Bulina.Anunta("Planul „" + s.Titlu + "” s-a încheiat: " + s.Pasi + " pași, " + s.Folosite + " operații.");
            return new JsonScriitor().Obiect().Bool("incheiat", true)
                .Intreg("elemente_folosite", s.Folosite).Intreg("pasi_facuti", s.Pasi).GataObiect().ToString();
        }

        /// <summary>Starea planului activ, in cuvinte: ca AI-ul sa stie unde a ramas.</summary>
        internal static string Descriere()
        {
            var s = _activ;
            // Gives "" when no live plan exists, so callers see nothing for an expired one.
            if (s == null || DateTime.UtcNow >= s.Expira) return "";
            return "„" + s.Titlu + "”: " + s.Pasi + " pași, " + s.Folosite + " din " + s.Max
                + " operații, mai are " + ((int)(s.Expira - DateTime.UtcNow).TotalMinutes + 1) + " minute.";
        }

        /// <summary>Butonul „Oprește planul" din fereastra Brivetro.</summary>
        internal static bool Opreste()
        {
            // Returns true only when a live plan was stopped. An expired one is cleared without a
            // log line.
            var era = _activ != null && DateTime.UtcNow < _activ.Expira;
            if (era) Jurnal.Scrie("plan " + _activ.Id + ": oprit de om");
            _activ = null;
            return era;
        }

        private static string Taie(string s, int max)
        {
            s = (s ?? "").Trim();
            // The ellipsis is added after the cut. With max 3, "abcdef" becomes "abc…", which is 4
            // characters.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }
}
