using System.Windows;
using SesliAsistan.Client.Services;

namespace SesliAsistan.Client;

/// Açılış: <c>--acilis</c> oturum açılışında başlatıldığını, <c>--yeniden</c> uygulamanın kendini
/// yeniden başlattığını belirtir. Kurulum gerekiyorsa önce kurulum penceresi açılır.
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var acilis = e.Args.Contains("--acilis");

        // The installed copy was started instead; this process has nothing left to do.
        if (WindowsKurulumu.KuruluYereGec(acilis))
        {
            Shutdown();
            return;
        }

        MainWindow pencere;
        var ayarlar = ClientSettings.Load();
        if (WindowsKurulumu.KurulumGerekli(ayarlar))
        {
            // The setup dialog is the only window for now; closing it must not end the program by
            // itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var kurulum = new KurulumPenceresi(ayarlar);
            kurulum.ShowDialog();
            if (!kurulum.Tamamlandi)
            {
                Shutdown();
                return;
            }
            pencere = new MainWindow(kurulum.TelefonBaglansin);
        }
        else
        {
            pencere = new MainWindow();
        }

        MainWindow = pencere;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (acilis)
            pencere.WindowState = WindowState.Minimized;
        pencere.Show();
    }
}
