using System;
using System.Threading;
using System.Windows;

namespace BriveTro.Tekla
{
    // Pornirea aplicatiei Brivetro pentru Tekla (din macro-ul pus de Inregistrare, sau de mina).
    internal static class Program
    {
        [STAThread]
        static int Main()
        {
            // O singura aplicatie pe utilizator: a doua doar o aduce in fata pe prima.
            using (var unica = new Mutex(true, @"Local\BriveTro.Tekla", out bool prima))
            {
                if (!prima)
                {
                    Fereastra.AduInFataAltaInstanta();
                    return 0;
                }
                Actualizare.Curata();
                Executor.Porneste();
                Inregistrare.InTekla();
                Legatura.Porneste();
                try
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                    return app.Run(new Fereastra());
                }
                finally
                {
                    Legatura.Opreste(false);
                    Executor.Opreste();
                }
            }
        }
    }
}
