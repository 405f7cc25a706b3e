using System.Windows;
using System.Windows.Threading;

namespace SesliAsistan.Client;

/// Telefondan gelen kapatma ya da yeniden başlatma için geri sayım. İptal ya da pencereyi
/// kapatmak false; "Şimdi" ya da sürenin dolması true verir.
public partial class KapatmaPenceresi : Window
{
    private readonly TaskCompletionSource<bool> _sonuc = new();
    private readonly DispatcherTimer _saat = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly bool _yenidenBaslat;
    private int _kalan;

    private KapatmaPenceresi(int saniye, bool yenidenBaslat, bool test)
    {
        InitializeComponent();
        _kalan = saniye;
        _yenidenBaslat = yenidenBaslat;
        SinamaNotu.Visibility = test ? Visibility.Visible : Visibility.Collapsed;
        MetniYaz();
        _saat.Tick += (_, _) =>
        {
            _kalan--;
            if (_kalan <= 0)
                Bitir(true);
            else
                MetniYaz();
        };
        // Closing the window any other way counts as a cancel.
        Closed += (_, _) =>
        {
            _saat.Stop();
            _sonuc.TrySetResult(false);
        };
    }

    public static Task<bool> SorAsync(int saniye, bool yenidenBaslat, bool test)
    {
        var pencere = new KapatmaPenceresi(saniye, yenidenBaslat, test);
        pencere.Show();
        pencere.Activate();
        pencere._saat.Start();
        return pencere._sonuc.Task;
    }

    private void MetniYaz() =>
        Metin.Text = $"Bilgisayar {_kalan} saniye sonra {(_yenidenBaslat ? "yeniden başlatılacak" : "kapanacak")}.";

    private void Bitir(bool devam)
    {
        _saat.Stop();
        _sonuc.TrySetResult(devam);
        Close();
    }

    private void Iptal_Click(object sender, RoutedEventArgs e) => Bitir(false);

    private void Simdi_Click(object sender, RoutedEventArgs e) => Bitir(true);
}
