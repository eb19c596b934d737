/*
 * Answers the _diag command with one JSON object giving the add-in version, whether Tekla is
 * connected, its version and state, the open model's name and folder, and the apartment state of
 * the calling thread.
 */
using System.Collections.Generic;
using System.Threading;
using Tekla.Structures.Model;

namespace BriveTro.Tekla
{
    internal static partial class Comenzi
    {
        /// <summary>`_diag`: versiunea aplicatiei, Tekla si legatura cu el, modelul deschis, firul.</summary>
        static string Diag(Model m, Dictionary<string, object> p)
        {
            bool legat = m.GetConnectionStatus();
            // Model info is read only when connected, so with no connection the model name and
            // folder come out as empty strings.
            var info = legat ? m.GetInfo() : null;
            return new JsonScriitor().Obiect()
                .Text("program", "BriveTro.Tekla").Text("versiune", Legatura.Versiune)
                .Bool("tekla_conectat", legat).Text("versiune_tekla", legat ? TeklaConexiune.Versiune() : "")
                .Text("stare_tekla", TeklaConexiune.Stare)
                .Text("model", (info?.ModelName ?? "").Replace(".db1", "")).Text("dosar_model", info?.ModelPath ?? "")
                .Text("fir", Thread.CurrentThread.GetApartmentState().ToString())
                .GataObiect().ToString();
        }
    }
}
