/*
 * Runs a single-window sign-up and sign-in flow by switching which of five panels is visible. The
 * account panel either logs in with a password or asks for an emailed link, and a link wait is
 * polled every 4 seconds until the password is set. After login, an account whose Durum is
 * "askida" is polled every 10 seconds, and any other account goes straight to adding this
 * computer. Adding the computer loads the returned identity into settings, installs the program,
 * registers it at startup and then signs the session out. The _mesgul flag lets buttons and timer
 * ticks skip work while a call is running, and _kapanis cancels pending calls when the window
 * closes.
 */
using System.Windows;
using System.Windows.Threading;
using SesliAsistan.Ajan;
using SesliAsistan.Client.Services;

namespace SesliAsistan.Client;

/// Kayıt tek gidiş: hesap oluştur/gir → hesap askıdaysa askı
/// ekranı; değilse bilgisayar eklenir ve kurulum biter. Askı ekranı
/// açık kaldığı sürece 10 saniyede bir planı yoklar; hesap açılınca
/// kimsenin bir şey yapmasına gerek kalmadan devam eder. Bilgisayar
/// eklenirken uygulama kendini oturum açılışına da yazar.
public partial class KurulumPenceresi : Window
{
    /// <summary>
    /// Interval for re-reading a suspended account. The timer starts from IlerleAsync or after a
    /// PlanYok failure while adding, and stops once the account is no longer "askida".
    /// </summary>
    private static readonly TimeSpan YoklamaAraligi = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Shorter interval for checking whether the emailed link has been used. The timer is started
    /// each time a link is sent.
    /// </summary>
    private static readonly TimeSpan KayitYoklamaAraligi = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Client for every account call. The Closed handler uses a fresh instance for its sign-out
    /// instead.
    /// </summary>
    private readonly HesapIstemcisi _hesapKapisi = new();
    private readonly ClientSettings _ayarlar;
    private readonly DispatcherTimer _yoklama;
    private readonly DispatcherTimer _kayitYoklama;
    /// <summary>
    /// Cancelled in Closed, so pending awaits end with OperationCanceledException, which each
    /// handler here catches without showing anything.
    /// </summary>
    private readonly CancellationTokenSource _kapanis = new();

    /// <summary>
    /// The pending link request. When it is null, KaydiYoklaAsync does nothing.
    /// </summary>
    private KayitBeklemesi? _bekleme;
    /// <summary>
    /// True when the pending link came from sign-up and false when it came from a password reset,
    /// so a resend repeats the same kind.
    /// </summary>
    private bool _beklemeKayit;

    /// <summary>
    /// Session token from login. It is cleared after the computer is added or on returning to
    /// login, and it is signed out on close if still set.
    /// </summary>
    private string? _oturum;
    private HesapBilgisi? _hesap;
    /// <summary>
    /// True shows the sign-up form, with a name field and no password field; false shows the login
    /// form.
    /// </summary>
    private bool _kayitKipi;
    private bool _mesgul;

    public KurulumPenceresi(ClientSettings ayarlar)
    {
        InitializeComponent();
        _ayarlar = ayarlar;
        _yoklama = new DispatcherTimer { Interval = YoklamaAraligi };
        _yoklama.Tick += async (_, _) => await PlaniYoklaAsync();
        _kayitYoklama = new DispatcherTimer { Interval = KayitYoklamaAraligi };
        _kayitYoklama.Tick += async (_, _) => await KaydiYoklaAsync();
        // _kayitKipi starts false, so the window opens in login mode with the email box as the
        // first field.
        Loaded += (_, _) => EpostaKutusu.Focus();
        // Pencere kapanırken açık kalan oturum sunucuda kapatılır.
        Closed += (_, _) =>
        {
            _yoklama.Stop();
            _kayitYoklama.Stop();
            _kapanis.Cancel();
            // The sign-out is started without awaiting and with no token, because _kapanis has
            // just been cancelled.
            if (_oturum is { } oturum)
                new HesapIstemcisi().CikisAsync(oturum, CancellationToken.None);
        };
    }

    /// Bilgisayar hesaba eklendiğinde true olur.
    public bool Tamamlandi { get; private set; }

    /// Bitiş ekranında telefon bağlama seçildiyse true olur.
    public bool TelefonBaglansin { get; private set; }

    /// <summary>
    /// Shows the one matching panel and collapses the other four. A panel that is not in the list
    /// leaves all five collapsed.
    /// </summary>
    private void Goster(UIElement panel)
    {
        foreach (UIElement p in new UIElement[] { HesapPaneli, EpostaPaneli, PlanPaneli, EklemePaneli, TamamPaneli })
            p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shared helper for error and note lines: null or empty text hides the line, and any other
    /// text shows it.
    /// </summary>
    private static void Hata(System.Windows.Controls.TextBlock alan, string? mesaj)
    {
        alan.Text = mesaj ?? string.Empty;
        alan.Visibility = string.IsNullOrEmpty(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Kip_Click(object sender, RoutedEventArgs e) => KipAyarla(!_kayitKipi);

    /// <summary>
    /// Switching mode clears both message lines and moves focus to the first field of the new form.
    /// </summary>
    private void KipAyarla(bool kayit)
    {
        _kayitKipi = kayit;
        HesapBasligi.Text = kayit ? "Hesap oluşturun" : "Giriş yapın";
        HesapDugmesi.Content = kayit ? "Hesap oluştur" : "Giriş yap";
        KipSorusu.Text = kayit ? "Hesabınız var mı?" : "Hesabınız yok mu?";
        KipBaglantisi.Text = kayit ? "Giriş yapın" : "Hesap oluşturun";
        AdAlani.Visibility = kayit ? Visibility.Visible : Visibility.Collapsed;
        SifreAlani.Visibility = kayit ? Visibility.Collapsed : Visibility.Visible;
        Hata(HesapHatasi, null);
        Hata(HesapNotu, null);
        (kayit ? (UIElement)AdKutusu : EpostaKutusu).Focus();
    }

    /// <summary>
    /// Sign-up needs only an email and continues in the link flow. Login needs email and password,
    /// and on success continues through IlerleAsync, which sits outside the try so its errors are
    /// not caught here.
    /// </summary>
    private async void Hesap_Click(object sender, RoutedEventArgs e)
    {
        if (_mesgul)
            return;
        var eposta = EpostaKutusu.Text.Trim();

        if (_kayitKipi)
        {
            if (eposta.Length == 0)
            {
                Hata(HesapHatasi, "E-posta adresinizi yazın.");
                return;
            }
            // Kayıtta şifre sorulmaz; e-postaya gönderilen bağlantıyla
            // belirlenir. Ad alanı zorunlu değildir.
            await BaglantiIsteAsync(true);
            return;
        }

        var sifre = SifreKutusu.Password;
        if (eposta.Length == 0 || sifre.Length == 0)
        {
            Hata(HesapHatasi, "E-posta ve şifreyi yazın.");
            return;
        }
        _mesgul = true;
        HesapDugmesi.IsEnabled = false;
        Hata(HesapHatasi, null);
        try
        {
            (_oturum, _hesap) = await _hesapKapisi.GirisAsync(eposta, sifre, Environment.MachineName, _kapanis.Token);
            // The password box is cleared only on success, so a failed login keeps the typed
            // password for another try.
            SifreKutusu.Clear();
        }
        catch (HesapHatasi ex)
        {
            Hata(HesapHatasi, ex.Message);
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally { _mesgul = false; HesapDugmesi.IsEnabled = true; }
        // _mesgul has already been released by the finally block; BilgisayariEkleAsync sets it
        // again for its own call.
        await IlerleAsync();
    }

    /// <summary>
    /// A reset needs an email typed first. The request then goes through the same link flow as
    /// sign-up, with kayit set to false.
    /// </summary>
    private async void SifremiUnuttum_Click(object sender, RoutedEventArgs e)
    {
        if (EpostaKutusu.Text.Trim().Length == 0)
        {
            Hata(HesapHatasi, "Önce e-posta adresinizi yazın.");
            EpostaKutusu.Focus();
            return;
        }
        await BaglantiIsteAsync(false);
    }

    /// Kayıt ve şifre sıfırlama aynı bekleme ekranını kullanır; bağlantı
    /// gönderildikten sonra durum kısa aralıklarla yoklanır.
    private async Task BaglantiIsteAsync(bool kayit)
    {
        // Returns without effect while another call is running, so repeated clicks cannot send two
        // requests at once.
        if (_mesgul)
            return;
        var eposta = EpostaKutusu.Text.Trim();
        _mesgul = true;
        HesapDugmesi.IsEnabled = false;
        Hata(HesapHatasi, null);
        Hata(EpostaHatasi, null);
        try
        {
            // The name is sent only for sign-up. The returned wait object supplies the email shown
            // on the panel and the id polled by KaydiYoklaAsync.
            _bekleme = kayit
                ? await _hesapKapisi.KayitAsync(eposta, AdKutusu.Text.Trim(), Environment.MachineName, _kapanis.Token)
                : await _hesapKapisi.SifremiUnuttumAsync(eposta, _kapanis.Token);
            _beklemeKayit = kayit;
            EpostaAdresi.Text = _bekleme.Eposta;
            EpostaAciklamasi.Text = kayit
                ? "adresine şifre belirleme bağlantısı gönderdik."
                : "adresine şifre yenileme bağlantısı gönderdik.";
            Goster(EpostaPaneli);
            // On a resend the timer is restarted, so a single poll loop continues against the new
            // wait object.
            _kayitYoklama.Start();
        }
        catch (HesapHatasi ex)
        {
            // The error goes to whichever panel is visible: a failed resend shows on the email
            // panel, and a failed first request shows on the account panel.
            Hata(EpostaPaneli.Visibility == Visibility.Visible ? EpostaHatasi : HesapHatasi, ex.Message);
        }
        catch (OperationCanceledException)
        {
        }
        finally { _mesgul = false; HesapDugmesi.IsEnabled = true; }
    }

    /// Bağlantıyla şifre belirlendiğinde giriş formuna dönülür.
    private async Task KaydiYoklaAsync()
    {
        // The field is read once into a local, so later steps still have the email even if
        // _bekleme is cleared during the await.
        var bekleme = _bekleme;
        if (bekleme is null || _mesgul)
            return;
        bool hazir;
        try { hazir = await _hesapKapisi.KayitDurumuAsync(bekleme.Bekleme, _kapanis.Token); }
        catch (Exception) { return; }
        if (!hazir)
            return;
        // Once the link has been used, polling stops and the login form opens with the email
        // filled in, so only the new password is left to type.
        _kayitYoklama.Stop();
        _bekleme = null;
        EpostaKutusu.Text = bekleme.Eposta;
        KipAyarla(false);
        Goster(HesapPaneli);
        Hata(HesapNotu, "Şifreniz belirlendi. Giriş yapın.");
        SifreKutusu.Focus();
    }

    private async void TekrarGonder_Click(object sender, RoutedEventArgs e)
    {
        // BaglantiIsteAsync reads the address from the email box, so the waited-for email is put
        // back there before resending.
        var bekleme = _bekleme;
        if (bekleme is not null)
            EpostaKutusu.Text = bekleme.Eposta;
        await BaglantiIsteAsync(_beklemeKayit);
    }

    private void GeriDon_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the email panel stops link polling and drops the wait object, so later ticks do
        // nothing.
        _kayitYoklama.Stop();
        _bekleme = null;
        Goster(HesapPaneli);
        EpostaKutusu.Focus();
    }

    /// Hesap askıda değilse bilgisayar eklenir; askıdaysa askı ekranı yoklanmaya başlar.
    private async Task IlerleAsync()
    {
        // Any state other than "askida", including a null account, continues to adding the
        // computer.
        if (_hesap?.Durum != "askida")
        {
            await BilgisayariEkleAsync();
            return;
        }
        PlaniGoster();
        _yoklama.Start();
    }

    private void PlaniGoster()
    {
        PlanEpostasi.Text = _hesap?.Eposta ?? string.Empty;
        // A default message is shown when the server sends none.
        PlanMesaji.Text = _hesap?.Mesaj ?? "Hesabınız askıya alındı.";
        Goster(PlanPaneli);
    }

    private async Task PlaniYoklaAsync()
    {
        // Skips the tick when there is no session or another call is running.
        if (_oturum is null || _mesgul)
            return;
        try
        {
            // The account is re-read on every tick. Once it is no longer "askida", polling stops
            // and adding begins; otherwise the panel is redrawn with the fresh text.
            _hesap = await _hesapKapisi.BenAsync(_oturum, _kapanis.Token);
            Hata(PlanHatasi, null);
            if (_hesap.Durum != "askida")
            {
                _yoklama.Stop();
                await BilgisayariEkleAsync();
                return;
            }
            PlaniGoster();
        }
        catch (HesapHatasi ex) when (ex.OturumGecersiz)
        {
            // Polling cannot recover an invalid session, so the user returns to login with the
            // server message. Other account errors stay on the plan panel, and polling continues.
            GiriseDon(ex.Message);
        }
        catch (HesapHatasi ex)
        {
            Hata(PlanHatasi, ex.Message);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void BaskaHesap_Click(object sender, RoutedEventArgs e)
    {
        if (_oturum is not null)
            _ = _hesapKapisi.CikisAsync(_oturum, CancellationToken.None);
        GiriseDon(null);
    }

    private void GiriseDon(string? mesaj)
    {
        // Stops the plan poll and clears the session and account. A null message clears the error
        // line.
        _yoklama.Stop();
        _oturum = null;
        _hesap = null;
        Goster(HesapPaneli);
        Hata(HesapHatasi, mesaj);
        EpostaKutusu.Focus();
    }

    /// Bilgisayar hesaba cihaz olarak eklenir ve dönen kimlik yüklenir.
    /// Başarıdan sonra oturum kapatılır.
    private async Task BilgisayariEkleAsync()
    {
        var oturum = _oturum;
        // Without a session nothing can be added, so the user is sent back to login.
        if (oturum is null)
        {
            GiriseDon(null);
            return;
        }
        _mesgul = true;
        Goster(EklemePaneli);
        Hata(EklemeHatasi, null);
        TekrarDugmesi.Visibility = Visibility.Collapsed;
        try
        {
            var kimlik = await _hesapKapisi.BilgisayarEkleAsync(oturum, Environment.MachineName,
                string.IsNullOrWhiteSpace(_ayarlar.CihazId) ? null : _ayarlar.CihazId, _kapanis.Token);
            WindowsKurulumu.KimlikYukle(kimlik, _ayarlar);
            // If installing returns no path, the running executable's path is registered for
            // startup instead. With neither path, startup registration is skipped.
            var yol = WindowsKurulumu.KendiniKur() ?? Environment.ProcessPath;
            if (yol is not null)
                WindowsKurulumu.AcilistaBaslat(yol);
            // Awaited with no token, so closing the window cannot cancel the sign-out partway.
            await _hesapKapisi.CikisAsync(oturum, CancellationToken.None);
            _oturum = null;
            // Tamamlandi is set only after the identity load, install and sign-out have all
            // finished without throwing.
            Tamamlandi = true;
            TamamHesabi.Text = _hesap is null ? string.Empty : $"{_hesap.Eposta} · {_hesap.PlanAdi}";
            // Aktif exactly false selects the first text; true, or a null account, selects the
            // second.
            TamamMetni.Text = _hesap?.Aktif == false
                ? "Bilgisayarınızı artık telefonunuzdan açıp kapatabilirsiniz. Asistan Pro planla kullanılır."
                : "Bilgisayarınızı artık telefonunuzdan kullanabilirsiniz.";
            Goster(TamamPaneli);
        }
        catch (HesapHatasi ex) when (ex.PlanYok)
        {
            // Plan bu arada düşmüş olabilir; askı ekranına dönülüp yoklanır.
            _hesap = ex.Hesap ?? _hesap;
            PlaniGoster();
            _yoklama.Start();
        }
        catch (HesapHatasi ex) when (ex.OturumGecersiz)
        {
            // An invalid session cannot be retried, so the user must log in again.
            GiriseDon(ex.Message);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Oturum ayakta kalır ki tekrar denenebilsin.
            Hata(EklemeHatasi, ex is HesapHatasi ? ex.Message : "Kurulum tamamlanamadı: " + ex.Message);
            // The retry button appears only for this general failure, and it reruns adding with
            // the same session.
            TekrarDugmesi.Visibility = Visibility.Visible;
        }
        finally
        {
            // Released in every outcome, including the branches that start polling or return to
            // login.
            _mesgul = false;
        }
    }

    private async void Tekrar_Click(object sender, RoutedEventArgs e) => await BilgisayariEkleAsync();

    private void TelefonuBagla_Click(object sender, RoutedEventArgs e)
    {
        // The choice is exposed through TelefonBaglansin before the window closes.
        TelefonBaglansin = true;
        Close();
    }

    /// <summary>
    /// Closes without setting TelefonBaglansin, which stays false.
    /// </summary>
    private void AsistaniAc_Click(object sender, RoutedEventArgs e) => Close();
}
