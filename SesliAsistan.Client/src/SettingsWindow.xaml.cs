using System.IO.Ports;
using System.Speech.Synthesis;
using System.Windows;
using SesliAsistan.Client.Services;

namespace SesliAsistan.Client;

/// Kullanıcı ayarları. Pencere ayarların bir kopyasını düzenler; "Kaydet" ile
/// <see cref="Result"/> dolar, "Hesaptan çık" kaydetmeden kapatır.
public partial class SettingsWindow : Window
{
    private readonly ClientSettings _ayarlar;

    public SettingsWindow(ClientSettings ayarlar)
    {
        InitializeComponent();
        _ayarlar = ayarlar;

        AnahtarKutusu.Password = ayarlar.Token;
        SunucuKutusu.Text = ayarlar.ServerUrl;
        BilgisayarAdiKutusu.Text = ayarlar.ClientName;
        AcilisiGoster();

        SshKutusu.IsChecked = ayarlar.SshEnabled;
        SshSunucuKutusu.Text = ayarlar.SshHost;
        SshPortKutusu.Text = ayarlar.SshPort.ToString();
        SshKullaniciKutusu.Text = ayarlar.SshUser;
        SshAnahtarKutusu.Text = ayarlar.SshKeyPath;
        SshYerelPortKutusu.Text = ayarlar.SshLocalPort.ToString();
        SshUzakPortKutusu.Text = ayarlar.SshRemotePort.ToString();

        SttKutusu.SelectedValue = ayarlar.SttMode.Equals("Server", StringComparison.OrdinalIgnoreCase) ? "Server" : "Local";
        DilKutusu.SelectedValue = ayarlar.Language == "en" ? "en" : "tr";
        WhisperAdresKutusu.Text = ayarlar.WhisperUrl;
        WhisperExeKutusu.Text = ayarlar.WhisperExePath;
        WhisperModelKutusu.Text = ayarlar.WhisperModelPath;
        ModelOtomatikKutusu.IsChecked = ayarlar.WhisperModelOtomatik;
        WhisperBaslatKutusu.IsChecked = ayarlar.WhisperAutoStart;
        WhisperArgsKutusu.Text = ayarlar.WhisperArgs;
        YazimKutusu.IsChecked = ayarlar.YazimDuzeltme;
        KayitSuresiKutusu.Text = ayarlar.MaxRecordSeconds.ToString();
        try { MikrofonKutusu.ItemsSource = AudioRecorder.Devices().Select(d => new { d.Index, d.Name }).ToList(); }
        catch (Exception) { MikrofonKutusu.ItemsSource = new[] { new { Index = -1, Name = "Windows varsayılan mikrofonu" } }; }
        MikrofonKutusu.SelectedValue = ayarlar.MicDeviceIndex;
        if (MikrofonKutusu.SelectedIndex < 0)
            MikrofonKutusu.SelectedIndex = 0;

        OnizlemeKutusu.IsChecked = ayarlar.LivePreview;
        VoskModelKutusu.Text = ayarlar.VoskModelPath;
        OnizlemeModelKutusu.Text = ayarlar.WhisperPreviewModelPath;
        OnizlemeAdresKutusu.Text = ayarlar.WhisperPreviewUrl;
        OnizlemeAralikKutusu.Text = ayarlar.PreviewIntervalMs.ToString();
        OnizlemeArgsKutusu.Text = ayarlar.WhisperPreviewArgs;

        PttTusKutusu.Text = ayarlar.PttKey;
        PttKipKutusu.SelectedValue = ayarlar.PttMode.Equals("Toggle", StringComparison.OrdinalIgnoreCase) ? "Toggle" : "Hold";
        SeriPortKutusu.ItemsSource = SerialPort.GetPortNames();
        SeriPortKutusu.Text = ayarlar.SerialPort;
        SeriHizKutusu.Text = ayarlar.SerialBaud.ToString();
        OtomatikGonderKutusu.IsChecked = ayarlar.AutoSend;

        var sesler = new List<string> { "(varsayılan ses)" };
        try
        {
            using var sentezleyici = new SpeechSynthesizer();
            sesler.AddRange(sentezleyici.GetInstalledVoices().Where(s => s.Enabled).Select(s => s.VoiceInfo.Name));
        }
        catch (Exception) { }
        SesKutusu.ItemsSource = sesler;
        SesKutusu.SelectedIndex = Math.Max(0, sesler.IndexOf(ayarlar.TtsVoice));
        SesliYanitKutusu.IsChecked = ayarlar.SpeakReplies;
    }

    /// Kaydedildiğinde düzenlenmiş ayarlar.
    public ClientSettings Result => _ayarlar;

    /// "Tanıtım" düğmesine basılınca çağrılır.
    public Action? TanitimiAc { get; init; }

    /// "Hesaptan çık" seçildiyse true olur.
    public bool CikisIstendi { get; private set; }

    private void AcilisiGoster()
    {
        var basliyor = WindowsKurulumu.AcilistaBaslarMi();
        AcilisDurumu.Text = basliyor
            ? "Sesli Asistan oturum açılışında kendiliğinden başlıyor."
            : "Sesli Asistan oturum açılışında başlamıyor.";
        AcilisDugmesi.Visibility = basliyor ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Acilis_Click(object sender, RoutedEventArgs e)
    {
        if (Environment.ProcessPath is { } yol && !WindowsKurulumu.AcilistaBaslat(yol))
            MessageBox.Show(this, "Oturum açılışına eklenemedi.", "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Warning);
        AcilisiGoster();
    }

    private void Kaydet_Click(object sender, RoutedEventArgs e)
    {
        var a = _ayarlar;
        a.Token = AnahtarKutusu.Password.Trim();
        a.ServerUrl = SunucuKutusu.Text.Trim();
        a.ClientName = BilgisayarAdiKutusu.Text.Trim();

        a.SshEnabled = SshKutusu.IsChecked == true;
        a.SshHost = SshSunucuKutusu.Text.Trim();
        a.SshPort = Sayi(SshPortKutusu.Text, a.SshPort);
        a.SshUser = SshKullaniciKutusu.Text.Trim();
        a.SshKeyPath = SshAnahtarKutusu.Text.Trim();
        a.SshLocalPort = Sayi(SshYerelPortKutusu.Text, a.SshLocalPort);
        a.SshRemotePort = Sayi(SshUzakPortKutusu.Text, a.SshRemotePort);

        a.SttMode = (string)SttKutusu.SelectedValue;
        a.Language = (string)DilKutusu.SelectedValue;
        a.WhisperUrl = WhisperAdresKutusu.Text.Trim();
        a.WhisperExePath = WhisperExeKutusu.Text.Trim();
        a.WhisperModelPath = WhisperModelKutusu.Text.Trim();
        a.WhisperModelOtomatik = ModelOtomatikKutusu.IsChecked == true;
        a.WhisperAutoStart = WhisperBaslatKutusu.IsChecked == true;
        a.WhisperArgs = WhisperArgsKutusu.Text.Trim();
        a.YazimDuzeltme = YazimKutusu.IsChecked == true;
        a.MaxRecordSeconds = Sayi(KayitSuresiKutusu.Text, a.MaxRecordSeconds);
        a.MicDeviceIndex = MikrofonKutusu.SelectedValue is int mikrofon ? mikrofon : -1;

        a.LivePreview = OnizlemeKutusu.IsChecked == true;
        a.VoskModelPath = VoskModelKutusu.Text.Trim();
        a.WhisperPreviewModelPath = OnizlemeModelKutusu.Text.Trim();
        a.WhisperPreviewUrl = OnizlemeAdresKutusu.Text.Trim();
        a.PreviewIntervalMs = Sayi(OnizlemeAralikKutusu.Text, a.PreviewIntervalMs);
        a.WhisperPreviewArgs = OnizlemeArgsKutusu.Text.Trim();

        a.PttKey = PttTusKutusu.Text.Trim();
        a.PttMode = (string)PttKipKutusu.SelectedValue;
        a.SerialPort = SeriPortKutusu.Text.Trim();
        a.SerialBaud = Sayi(SeriHizKutusu.Text, a.SerialBaud);
        a.AutoSend = OtomatikGonderKutusu.IsChecked == true;

        a.TtsVoice = SesKutusu.SelectedIndex > 0 ? (string)SesKutusu.SelectedItem : string.Empty;
        a.SpeakReplies = SesliYanitKutusu.IsChecked == true;

        DialogResult = true;
    }

    /// Sayı olmayan bir değer girildiyse önceki değer kalır.
    private static int Sayi(string metin, int onceki) => int.TryParse(metin.Trim(), out var sayi) ? sayi : onceki;

    private void Tanitim_Click(object sender, RoutedEventArgs e) => TanitimiAc?.Invoke();

    private void HesaptanCik_Click(object sender, RoutedEventArgs e)
    {
        CikisIstendi = true;
        Close();
    }
}
