using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Scrie JSON pe rind, fara biblioteci: fiecare apel intoarce scriitorul, virgulele le pune el.
    /// </summary>
    internal sealed class JsonScriitor
    {
        readonly StringBuilder _sb = new StringBuilder();
        // pentru fiecare obiect/lista deschisa: are deja un element (deci urmeaza virgula)?
        readonly Stack<bool> _plin = new Stack<bool>();
        bool _dupaCheie;

        /// <summary>Inainte de o valoare: dupa o cheie nu vine virgula, in lista da.</summary>
        void Valoare()
        {
            if (_dupaCheie) { _dupaCheie = false; return; }
            Virgula();
        }

        void Virgula()
        {
            if (_plin.Count == 0) return;
            if (_plin.Pop()) _sb.Append(',');
            _plin.Push(true);
        }

        public JsonScriitor Obiect() { Valoare(); _sb.Append('{'); _plin.Push(false); return this; }
        public JsonScriitor GataObiect() { _plin.Pop(); _sb.Append('}'); return this; }
        public JsonScriitor Lista() { Valoare(); _sb.Append('['); _plin.Push(false); return this; }
        public JsonScriitor GataLista() { _plin.Pop(); _sb.Append(']'); return this; }

        public JsonScriitor Cheie(string k)
        {
            Virgula();
            Sir(k);
            _sb.Append(':');
            _dupaCheie = true;
            return this;
        }

        public JsonScriitor Text(string k, string v) => Cheie(k).Text(v);

        /// <summary>Un text in lista; null se scrie ca null.</summary>
        public JsonScriitor Text(string v)
        {
            Valoare();
            if (v == null) _sb.Append("null"); else Sir(v);
            return this;
        }

        public JsonScriitor Intreg(string k, long v) => Cheie(k).Brut(v.ToString(CultureInfo.InvariantCulture));
        public JsonScriitor Bool(string k, bool b) => Cheie(k).Brut(b ? "true" : "false");
        public JsonScriitor Numar(string k, double d, int decimale = 2) => Cheie(k).Numar(d, decimale);

        /// <summary>Rotunjit la zecimalele date, cu punct; NaN si infinitul nu exista in JSON: null.</summary>
        public JsonScriitor Numar(double d, int decimale)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) return Nul();
            return Brut(Math.Round(d, decimale, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture));
        }

        public JsonScriitor Nul() => Brut("null");

        /// <summary>JSON gata facut, pus asa cum e.</summary>
        public JsonScriitor Brut(string json) { Valoare(); _sb.Append(json); return this; }

        void Sir(string s)
        {
            _sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        // restul caracterelor de control ca \u00XX; diacriticele raman cum sint
                        if (c < ' ') _sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }

        public override string ToString() => _sb.ToString();
    }
}
