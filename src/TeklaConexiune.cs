using System;
using Tekla.Structures.Model;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Legatura cu Tekla Structures: modelul deschis, starea ei in cuvinte si planul de lucru global.
    /// Se foloseste din firul Executor; evenimentele lui Tekla vin din alt fir.
    /// </summary>
    internal static class TeklaConexiune
    {
        static readonly object Lacat = new object();
        static Model? _model;
        static Events? _evenimente;
        static string _stare = "se caută Tekla…";

        /// <summary>Starea noua; ridicat din alt fir decit cel al ferestrei.</summary>
        public static event Action<string>? StareSchimbata;
        /// <summary>Tekla s-a inchis: fereastra se inchide de tot (Fereastra.InchideDeTot, in firul ei).</summary>
        public static event Action? TeklaInchis;

        public static string Stare => _stare;

        /// <summary>Modelul conectat; daca Tekla a fost repornit, legatura se face din nou.</summary>
        public static Model Model
        {
            get
            {
                lock (Lacat)
                {
                    if (_model == null || !_model.GetConnectionStatus())
                    {
                        _model = new Model();
                        if (_model.GetConnectionStatus()) Aboneaza();
                    }
                    ArataStarea(_model);
                    return _model;
                }
            }
        }

        static void Aboneaza()
        {
            // La fiecare legatura noua (Tekla repornit) evenimentele se inregistreaza din nou.
            try { _evenimente?.UnRegister(); } catch { }
            _evenimente = new Events();
            _evenimente.ModelLoad += () => { lock (Lacat) ArataStarea(_model ?? new Model()); };
            _evenimente.TeklaStructuresExit += () =>
            {
                Jurnal.Scrie("tekla: s-a inchis; se inchide si aplicatia");
                Schimba("Tekla s-a închis");
                TeklaInchis?.Invoke();
            };
            _evenimente.Register();
        }

        static void ArataStarea(Model m)
        {
            var info = m.GetConnectionStatus() ? m.GetInfo() : null;
            Schimba(info == null ? "Tekla nu rulează (sau nu are un model deschis)"
                                 : "conectat la modelul „" + (info.ModelName ?? "").Replace(".db1", "") + "”");
        }

        static void Schimba(string stare)
        {
            if (stare == _stare) return;
            _stare = stare;
            Jurnal.Scrie("tekla: " + stare);
            StareSchimbata?.Invoke(stare);
        }

        /// <summary>Versiunea Tekla, ca text (ex. „2024.0").</summary>
        public static string Versiune() => global::Tekla.Structures.TeklaStructuresInfo.GetCurrentProgramVersion() ?? "";

        /// <summary>
        /// Ruleaza functia cu planul de lucru global (coordonatele modelului) si pune la loc planul
        /// omului dupa aceea, chiar daca functia arunca.
        /// </summary>
        public static T PeGlobal<T>(Model m, Func<T> f)
        {
            var plan = m.GetWorkPlaneHandler();
            var alOmului = plan.GetCurrentTransformationPlane();
            plan.SetCurrentTransformationPlane(new TransformationPlane());
            try { return f(); }
            finally { plan.SetCurrentTransformationPlane(alOmului); }
        }
    }
}
