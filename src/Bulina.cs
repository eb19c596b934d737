using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Bulina Brivetro: un cerc mic, deasupra tuturor, pe fereastra lui Tekla. Un clic aduce fereastra
    /// Brivetro in fata; anunturile apar linga ea citeva secunde.
    /// Campurile statice nu sint de tip WPF, iar Anunta nu atinge WPF: se cheama si din firul Executor,
    /// si sub Mono (fara WPF), unde nu exista nicio bulina.
    /// </summary>
    internal static class Bulina
    {
        static object? _fereastra;   // Window: bulina, cind e pornita
        static object? _text;        // TextBlock: anuntul de linga ea
        static object? _ceas;        // DispatcherTimer: ascunde anuntul
        static volatile bool _ascunsa;

        /// <summary>Omul a ascuns bulina (butonul „Bulina").</summary>
        public static bool Ascunsa => _ascunsa;

        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);

        /// <summary>Din orice fir: in jurnal mereu; pe ecran doar daca bulina exista.</summary>
        public static void Anunta(string text)
        {
            Jurnal.Scrie("bulina: " + text);
            if (_fereastra == null) return;
            try { ArataAnuntul(text); }
            catch (Exception e) { Jurnal.Scrie("bulina: " + e.Message); }
        }

        static void ArataAnuntul(string text)
        {
            var f = (Window)_fereastra!;
            f.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_text == null) return;
                var t = (TextBlock)_text;
                t.Text = text;
                t.Visibility = Visibility.Visible;
                var ceas = (DispatcherTimer)_ceas!;
                ceas.Stop();
                ceas.Start();
            }));
        }

        public static void Porneste(Window principala)
        {
            if (_fereastra != null) return;
            var text = new TextBlock
            {
                Visibility = Visibility.Collapsed, MaxWidth = 320, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(8, 4, 8, 4), Background = new SolidColorBrush(Color.FromRgb(33, 37, 41)), Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            var cerc = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(0, 102, 204)), ToolTip = "Brivetro: deschide fereastra",
                Child = new TextBlock { Text = "B", Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // clic pe bulina: fereastra Brivetro, adusa in fata
            cerc.MouseLeftButtonUp += (o, e) =>
            {
                principala.Show();
                if (principala.WindowState == WindowState.Minimized) principala.WindowState = WindowState.Normal;
                principala.Activate();
            };
            var rand = new StackPanel { Orientation = Orientation.Horizontal };
            rand.Children.Add(text);
            rand.Children.Add(cerc);
            var f = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true,
                ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
                Content = rand
            };
            var ceas = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            ceas.Tick += (o, e) => { ceas.Stop(); text.Visibility = Visibility.Collapsed; };
            // bulina ramine in coltul din dreapta-sus al ferestrei Tekla, si cind creste anuntul
            f.SizeChanged += (o, e) => Aseaza(f);
            _text = text;
            _ceas = ceas;
            _fereastra = f;
            Aseaza(f);
            if (!_ascunsa) f.Show();
        }

        /// <summary>Pe fereastra principala a lui Tekla (sub bara de titlu), altfel in coltul ecranului.</summary>
        static void Aseaza(Window f)
        {
            var tekla = Process.GetProcessesByName("TeklaStructures").Select(x => x.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
            double dreapta = SystemParameters.WorkArea.Right, sus = SystemParameters.WorkArea.Top;
            if (tekla != IntPtr.Zero && GetWindowRect(tekla, out var r)) { dreapta = r.Right; sus = r.Top + 30; }
            f.Left = dreapta - f.ActualWidth - 180;
            f.Top = sus + 8;
        }

        /// <summary>Butonul „Bulina": o ascunde sau o arata din nou.</summary>
        public static void Comuta()
        {
            _ascunsa = !_ascunsa;
            if (_fereastra is Window f) { if (_ascunsa) f.Hide(); else { Aseaza(f); f.Show(); } }
        }

        public static void Opreste()
        {
            var f = _fereastra as Window;
            _fereastra = null;
            _text = null;
            (_ceas as DispatcherTimer)?.Stop();
            _ceas = null;
            f?.Close();
        }
    }
}
