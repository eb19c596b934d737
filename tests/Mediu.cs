using System;
using System.Collections.Generic;
using System.IO;
using Tekla.Structures.Model;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BriveTro.Tekla.Tests
{
    /// <summary>
    /// Ce au testele in comun: o copie proaspata a modelului de exemplu (stubs/Tekla/Exemplu),
    /// deschisa in inlocuitorul Tekla, si Executor pornit ca in Program.Main.
    /// </summary>
    static class Mediu
    {
        static readonly string Radacina = Path.Combine(Path.GetTempPath(), "brivetro-teste-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>Copie noua a modelului, deschisa; intoarce dosarul ei.</summary>
        public static string ModelNou(string nume = "Exemplu")
        {
            var dosar = Path.Combine(Radacina, Guid.NewGuid().ToString("N").Substring(0, 8), nume);
            Copiaza(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exemplu"), dosar);
            Environment.SetEnvironmentVariable("TEKLA_MODEL", dosar);
            if (!new ModelHandler().Open(dosar, true)) throw new InvalidOperationException("modelul nu s-a deschis: " + dosar);
            Executor.Porneste();
            return dosar;
        }

        public static void Copiaza(string din, string spre)
        {
            Directory.CreateDirectory(spre);
            foreach (var f in Directory.GetFiles(din)) File.Copy(f, Path.Combine(spre, Path.GetFileName(f)), true);
        }

        /// <summary>Comanda, pe firul Executor, ca de la server; raspunsul citit.</summary>
        public static Dictionary<string, object> Ruleaza(string fel, string parametri = "{}")
            => JsonCititor.Obiect(Executor.Ruleaza(fel, parametri, 60000));

        public static List<object> L(this Dictionary<string, object> d, string k) => (List<object>)d[k];
        public static Dictionary<string, object> O(this Dictionary<string, object> d, string k) => (Dictionary<string, object>)d[k];
        public static double N(this Dictionary<string, object> d, string k) => (double)d[k];
    }
}
