using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SesliAsistan.Ajan;
using SesliAsistan.Protocol;

namespace SesliAsistan.Tests;

public class AracCalistiriciTests
{
    private readonly List<(string Ozet, bool Basarili)> _bildirilen = [];
    private readonly AracCalistirici _araclar;
    private readonly string _klasor = Directory.CreateTempSubdirectory().FullName;

    public AracCalistiriciTests() => _araclar = new AracCalistirici((ozet, basarili) => _bildirilen.Add((ozet, basarili)));

    private Task<ToolResult> Cagir(string arac, object args, int zamanAsimi = 120_000) =>
        _araclar.CalistirAsync(new ToolCall
        {
            CallId = "c-" + arac,
            Tool = arac,
            Args = JsonSerializer.SerializeToElement(args),
            TimeoutMs = zamanAsimi,
        }, CancellationToken.None);

    [Fact]
    public async Task KabukCiktiVeCikisKodunuKlasorundeVerir()
    {
        var sonuc = await Cagir("pc_kabuk", new { komut = "pwd; echo hata >&2; exit 3", calisma_klasoru = _klasor });

        Assert.Equal("c-pc_kabuk", sonuc.CallId);
        Assert.False(sonuc.Ok);
        Assert.Contains("Çıkış kodu: 3", sonuc.Text);
        Assert.Contains(_klasor, sonuc.Text);
        Assert.Contains("hata", sonuc.Text);
        Assert.Equal([("Komut çalıştırıldı: pwd; echo hata >&2; exit 3", false)], _bildirilen);

        Assert.True((await Cagir("pc_kabuk", new { komut = "echo tamam" })).Ok);
    }

    [Fact]
    public async Task KisaZamanAsimiCagriyiDurdurur()
    {
        var saat = System.Diagnostics.Stopwatch.StartNew();
        var sonuc = await Cagir("pc_kabuk", new { komut = "sleep 20" }, zamanAsimi: 300);

        Assert.False(sonuc.Ok);
        Assert.Contains("bitmedi", sonuc.Text);
        Assert.True(saat.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task DosyaYazYedekBirakirOkuSatirSinirlar()
    {
        var yol = Path.Combine(_klasor, "alt", "not.txt");
        Assert.True((await Cagir("pc_dosya_yaz", new { yol, icerik = "bir\niki\nüç", masaustune_koy = false })).Ok);
        var ikinci = await Cagir("pc_dosya_yaz", new { yol, icerik = "yeni" });

        Assert.True(ikinci.Ok);
        var yedek = Directory.GetFiles(Path.GetDirectoryName(yol)!, "not.yedek-*.txt").Single();
        Assert.Contains(yedek, ikinci.Text);
        Assert.Equal("bir\niki\nüç", File.ReadAllText(yedek));
        Assert.Contains("Masaüstüne kısayol kondu", ikinci.Text);

        var oku = await Cagir("pc_dosya_oku", new { yol = yedek, en_fazla_satir = 2 });
        Assert.StartsWith("bir\niki\n…", oku.Text);
        Assert.Contains("3 satır", oku.Text);
        Assert.Equal("yeni", (await Cagir("pc_dosya_oku", new { yol })).Text);
    }

    [Fact]
    public async Task ListeDesenliVeIsaretli()
    {
        Directory.CreateDirectory(Path.Combine(_klasor, "klasor.xlsx"));
        File.WriteAllText(Path.Combine(_klasor, "tablo.xlsx"), "12345");
        File.WriteAllText(Path.Combine(_klasor, "not.txt"), "x");
        File.CreateSymbolicLink(Path.Combine(_klasor, "bag.xlsx"), Path.Combine(_klasor, "tablo.xlsx"));

        var sonuc = await Cagir("pc_dosya_listele", new { klasor = _klasor, desen = "*.xlsx" });

        Assert.True(sonuc.Ok);
        Assert.Contains("[klasör] klasor.xlsx", sonuc.Text);
        Assert.Contains("[kısayol] bag.xlsx", sonuc.Text);
        Assert.Contains("tablo.xlsx  5 B", sonuc.Text);
        Assert.DoesNotContain("not.txt", sonuc.Text);
    }

    [Fact]
    public async Task ArkaPlanIsiBaslarDurumuVerirDurdurulur()
    {
        var baslat = await Cagir("pc_is_baslat", new { komut = "echo basladi; exit 4" });
        var no = System.Text.RegularExpressions.Regex.Match(baslat.Text, "is-[0-9a-f]{6}").Value;
        Assert.NotEmpty(no);

        var durum = await Cagir("pc_is_durumu", new { is_no = no, bekle_saniye = 20 });
        Assert.Contains("İş bitti. Çıkış kodu: 4", durum.Text);
        Assert.Contains("basladi", durum.Text);

        var uzun = await Cagir("pc_is_baslat", new { komut = "sleep 60" });
        var uzunNo = System.Text.RegularExpressions.Regex.Match(uzun.Text, "is-[0-9a-f]{6}").Value;
        Assert.Contains("sürüyor", (await Cagir("pc_is_durumu", new { is_no = uzunNo })).Text);
        Assert.True((await Cagir("pc_is_durdur", new { is_no = uzunNo })).Ok);
        Assert.Contains("durduruldu", (await Cagir("pc_is_durumu", new { is_no = uzunNo, bekle_saniye = 10 })).Text);

        Assert.False((await Cagir("pc_is_durumu", new { is_no = "is-000000" })).Ok);
    }

    [Fact]
    public async Task BilinmeyenAracVeEksikArgumanBasarisiz()
    {
        var bilinmeyen = await Cagir("pc_yok", new { });
        var eksik = await Cagir("pc_dosya_yaz", new { yol = Path.Combine(_klasor, "a.txt") });

        Assert.False(bilinmeyen.Ok);
        Assert.Contains("Bilinmeyen araç", bilinmeyen.Text);
        Assert.False(eksik.Ok);
        Assert.Contains("icerik", eksik.Text);
        Assert.All(_bildirilen, b => Assert.False(b.Basarili));
        Assert.Equal(2, _bildirilen.Count);
    }

    [Fact]
    public void SertifikaCihazaGoreVeGecerliyseBulunur()
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        using var gecerli = Sertifika("masaustu:" + id, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        using var suresiGecmis = Sertifika("masaustu:" + id + "x", DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(-1));
        using var depo = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        depo.Open(OpenFlags.ReadWrite);
        depo.Add(gecerli);
        depo.Add(suresiGecmis);
        try
        {
            using var bulunan = IstemciSertifikasi.Bul(id);
            Assert.Equal(gecerli.Thumbprint, bulunan?.Thumbprint);
            Assert.True(bulunan!.HasPrivateKey);
            Assert.Null(IstemciSertifikasi.Bul(id + "x"));
            Assert.Null(IstemciSertifikasi.Bul(Guid.NewGuid().ToString("N")[..12]));
            Assert.Null(IstemciSertifikasi.Bul(""));
        }
        finally
        {
            depo.Remove(gecerli);
            depo.Remove(suresiGecmis);
        }
    }

    private static X509Certificate2 Sertifika(string cn, DateTimeOffset baslangic, DateTimeOffset bitis)
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var sertifika = new CertificateRequest("CN=" + cn, anahtar, HashAlgorithmName.SHA256).CreateSelfSigned(baslangic, bitis);
        return X509CertificateLoader.LoadPkcs12(sertifika.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }
}
