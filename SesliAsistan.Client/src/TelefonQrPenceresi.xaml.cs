using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using SesliAsistan.Protocol;

namespace SesliAsistan.Client;

/// Telefon uygulamasının okutacağı eşleştirme kodu: sunucu adresi ile telefonun kimliği, anahtarı,
/// sertifikası ve özel anahtarı. Kod geçerlilik süresi dolunca pencere kapanır.
public partial class TelefonQrPenceresi : Window
{
    private readonly DispatcherTimer _saat = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _kalan;

    private TelefonQrPenceresi(PairBundle paket, string sunucu)
    {
        InitializeComponent();
        var icerik = JsonSerializer.Serialize(new
        {
            sunucu,
            deviceId = paket.DeviceId,
            key = paket.Key,
            certificate = paket.Certificate,
            privateKey = paket.PrivateKey,
        });
        using (var uretici = new QRCodeGenerator())
        using (var veri = uretici.CreateQrCode(icerik, QRCodeGenerator.ECCLevel.L))
        {
            var resim = new BitmapImage();
            resim.BeginInit();
            resim.CacheOption = BitmapCacheOption.OnLoad;
            resim.StreamSource = new MemoryStream(new PngByteQRCode(veri).GetGraphic(4));
            resim.EndInit();
            Kod.Source = resim;
        }

        _kalan = paket.ExpiresInSeconds;
        SureyiYaz();
        _saat.Tick += (_, _) =>
        {
            _kalan--;
            if (_kalan <= 0)
                Close();
            else
                SureyiYaz();
        };
        if (_kalan > 0)
            _saat.Start();
        Closed += (_, _) => _saat.Stop();
    }

    public static void Goster(PairBundle paket, string sunucu, Window? sahip)
    {
        var pencere = new TelefonQrPenceresi(paket, sunucu);
        if (sahip is { IsVisible: true })
            pencere.Owner = sahip;
        else
            pencere.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        pencere.Show();
    }

    private void SureyiYaz() =>
        Sure.Text = _kalan > 0 ? $"Kod {_kalan / 60}:{_kalan % 60:00} süreyle geçerli." : string.Empty;

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();
}
