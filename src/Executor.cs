using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Un fir STA dedicat: API-ului Tekla i se vorbește DOAR de aici. Comenzile sosesc printr-o coadă,
    /// iar apelantul așteaptă rezultatul cel mult cât îi permite timeout-ul.
    /// </summary>
    internal static class Executor
    {
        private static Thread? _fir;
        private static volatile bool _oprit;

        public static void Porneste()
        {
            if (_fir != null) return;
            _fir = new Thread(Bucla) { IsBackground = true, Name = "Brivetro Tekla" };
            // The apartment state must be set before Start, or it throws.
            _fir.SetApartmentState(ApartmentState.STA);
            _fir.Start();
        }

        public static void Opreste()
        {
            // This is set before draining so that new Ruleaza calls are refused while the queue
            // empties.
            _oprit = true;
            // lucru încă nerulat: nu rămânem blocați pe el la repornire/dezactivare
            while (Coada.TryTake(out var pierdut))
                pierdut.Rezultat.TrySetException(new OperationCanceledException("aplicatia Brivetro se inchide"));
            // This ends GetConsumingEnumerable once the current item finishes, and the thread
            // exits; any later Add throws InvalidOperationException.
            Coada.CompleteAdding();
        }

        private sealed class Lucru
        {
            public string? Fel;
            public string? Parametri;
            public TaskCompletionSource<string> Rezultat = null!;
            public int Abandonata;   // ≠0 dacă apelantul n-a mai așteptat: firul îl sare
        }

        private static readonly BlockingCollection<Lucru> Coada = new BlockingCollection<Lucru>();

        public static string Ruleaza(string fel, string parametri, int timeoutMs)
        {
            if (_oprit || _fir == null) throw new InvalidOperationException("aplicatia Brivetro se inchide");
            var l = new Lucru { Fel = fel, Parametri = parametri,
                Rezultat = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously) };
            Coada.Add(l);
            bool gata;
            // Wait wraps a failure in AggregateException; the inner exception is rethrown so
            // callers see the original type.
            try { gata = l.Rezultat.Task.Wait(timeoutMs); }
            catch (AggregateException ex) when (ex.InnerException != null) { throw ex.InnerException; }
            if (!gata)
            {
                // The flag only helps if the worker has not started this item yet; an item already
                // running still finishes, and its result goes unread.
                Interlocked.Exchange(ref l.Abandonata, 1);   // dacă ajunge după timeout, firul îl sare
                throw new TimeoutException("Tekla e ocupat (un dialog deschis sau o comanda in lucru); incearca din nou");
            }
            try { return l.Rezultat.Task.GetAwaiter().GetResult(); }
            catch (AggregateException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }

        private static void Bucla()
        {
            foreach (var l in Coada.GetConsumingEnumerable())
            {
                // An abandoned item is skipped without running, since the caller has already had
                // its TimeoutException.
                if (Volatile.Read(ref l.Abandonata) == 1) continue;   // apelantul a plecat (timeout): l-a tratat deja
                try
                {
                    l.Rezultat.TrySetResult(Comenzi.Executa(l.Fel!, l.Parametri!));
                }
                catch (Exception ex)
                {
                    // erorile previzibile: doar o linie în jurnal; celelalte, cu detalii complete
                    var tipEx = ex.GetType();
                    // The types are compared exactly, so subclasses such as ArgumentNullException
                    // get the full error log, not the one-line entry.
                    if (tipEx == typeof(InvalidOperationException) || tipEx == typeof(ArgumentException)
                        || tipEx == typeof(TimeoutException))
                        Jurnal.Scrie("comanda " + l.Fel + ": eroare " + tipEx.Name + ": " + ex.Message);
                    else Jurnal.Eroare("comanda." + l.Fel, ex);
                    l.Rezultat.TrySetException(ex);
                }
            }
        }
    }
}
