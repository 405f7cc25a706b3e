using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SesliAsistan.Ajan;
using SesliAsistan.Ajan.Guncelleme;

namespace SesliAsistan.Tests;

public class AjanTests
{
    private static readonly byte[] Tohum = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    private static GuncellemePaketi Paket(int derleme = 5, string adres = "https://x.example/kur.msi", long boyut = 10, string? sha = null) =>
        new("1.2.0", derleme, new Uri(adres), boyut, sha ?? new string('a', 64));

    private static string Zarf(GuncellemePaketi paket) =>
        new GuncellemeBildirisi(new Dictionary<string, GuncellemePaketi> { ["windows"] = paket }).Imzala(Tohum);

    [Fact]
    public void ImzaliBildiriDogrulanirBozulaniReddedilir()
    {
        var anahtar = GuncellemeBildirisi.AcikAnahtarUret(Tohum);
        var zarf = Zarf(Paket());

        var bildiri = GuncellemeBildirisi.Dogrula(zarf, anahtar);
        Assert.Equal(Paket(), bildiri.Paketler["windows"]);
        Assert.Equal(5, bildiri.Yenisi("windows", 4)?.Derleme);
        Assert.Null(bildiri.Yenisi("windows", 5));
        Assert.Null(bildiri.Yenisi("macos", 0));

        var json = JsonNode.Parse(zarf)!;
        var icerik = json["icerik"]!.GetValue<string>();
        var imza = Convert.FromBase64String(json["imza"]!.GetValue<string>());
        imza[0] ^= 1;
        var bozuklar = new[]
        {
            new JsonObject { ["icerik"] = icerik.Replace("1.2.0", "1.2.1"), ["imza"] = json["imza"]!.GetValue<string>() }.ToJsonString(),
            new JsonObject { ["icerik"] = icerik, ["imza"] = Convert.ToBase64String(imza) }.ToJsonString(),
            Zarf(Paket(adres: "http://x.example/kur.msi")),
            Zarf(Paket(boyut: 0)),
            Zarf(Paket(sha: "abc")),
            "bozuk",
        };
        foreach (var bozuk in bozuklar)
            Assert.Throws<GuncellemeBildirisiHatasi>(() => GuncellemeBildirisi.Dogrula(bozuk, anahtar));

        Assert.Throws<GuncellemeBildirisiHatasi>(() => GuncellemeBildirisi.Dogrula(zarf));
    }

    [Fact]
    public async Task IndiriciDogruPaketiKoyarYanlisiSiler()
    {
        var icerik = "kurulum paketi"u8.ToArray();
        var istekSayisi = 0;
        using var sunucu = new YerelSunucu(b => { Interlocked.Increment(ref istekSayisi); return b.Response.OutputStream.WriteAsync(icerik).AsTask(); });
        var klasor = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(klasor, "eski.msi"), "eski");
        var indirici = new GuncellemeIndirici(klasor);
        var dogru = Paket(7, sunucu.Adres + "kur.msi", icerik.Length, Convert.ToHexStringLower(SHA256.HashData(icerik)));

        var yol = await indirici.IndirAsync(dogru, CancellationToken.None);
        Assert.Equal(indirici.Yol(dogru), yol);
        Assert.Equal(icerik, File.ReadAllBytes(yol));
        Assert.Equal([yol], Directory.GetFiles(klasor));
        Assert.Equal(yol, await indirici.HazirAsync(dogru, CancellationToken.None));
        await indirici.IndirAsync(dogru, CancellationToken.None);
        Assert.Equal(1, istekSayisi);

        foreach (var yanlis in new[] { dogru with { Derleme = 8, Boyut = 3 }, dogru with { Derleme = 9, Sha256 = new string('0', 64) } })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => indirici.IndirAsync(yanlis, CancellationToken.None));
            Assert.False(File.Exists(indirici.Yol(yanlis)));
        }
    }

    [Fact]
    public async Task HesapIstemcisiCevaplariVeHatalariOkur()
    {
        var cevap = ("{\"token\":\"tk\",\"hesap\":{\"eposta\":\"a@b.c\",\"planAdi\":\"Ücretsiz\",\"aktif\":false,\"durum\":\"acik\"}}", 200);
        using var sunucu = new YerelSunucu(b => YerelSunucu.YazAsync(b, cevap.Item1, cevap.Item2));
        var hesaplar = new HesapIstemcisi(new HttpClient { BaseAddress = new Uri(sunucu.Adres) });

        var (token, hesap) = await hesaplar.GirisAsync("a@b.c", "s", "PC", CancellationToken.None);
        Assert.Equal("tk", token);
        Assert.Equal("Ücretsiz", hesap.PlanAdi);
        Assert.False(hesap.Aktif);

        cevap = ("{\"hata\":\"Şifre yanlış.\"}", 401);
        var hata = await Assert.ThrowsAsync<HesapHatasi>(() => hesaplar.GirisAsync("a@b.c", "x", "PC", CancellationToken.None));
        Assert.True(hata.OturumGecersiz);
        Assert.Equal("Şifre yanlış.", hata.Message);

        cevap = ("{\"hata\":\"Plan yok\",\"hesap\":{\"durum\":\"askida\",\"mesaj\":\"Askıda\"}}", 402);
        hata = await Assert.ThrowsAsync<HesapHatasi>(() => hesaplar.BilgisayarEkleAsync("tk", "PC", null, CancellationToken.None));
        Assert.True(hata.PlanYok);
        Assert.Equal("askida", hata.Hesap?.Durum);

        cevap = ("{\"hesap\":{}}", 200);
        hata = await Assert.ThrowsAsync<HesapHatasi>(() => hesaplar.GirisAsync("a@b.c", "s", "PC", CancellationToken.None));
        Assert.Equal(0, hata.Kod);
    }

    [Fact]
    public void PlatformYollariCozerKisayoluMasaustuneKoyar()
    {
        var ev = Environment.GetEnvironmentVariable("HOME")!;
        Assert.Equal(Path.Combine(ev, "a", "b.txt"), Platform.YolCoz("~/a/b.txt"));
        Assert.Equal(Path.Combine(ev, "c"), Platform.YolCoz(" $HOME/c "));

        var hedef = Path.Combine(ev, "rapor-" + Guid.NewGuid().ToString("N")[..6] + ".txt");
        File.WriteAllText(hedef, "x");
        var ad = Path.GetFileNameWithoutExtension(hedef);
        Directory.CreateDirectory(Platform.Masaustu);
        File.WriteAllText(Path.Combine(Platform.Masaustu, ad + ".txt"), "gerçek dosya");

        var kisayol = Platform.Kisayol(hedef, ad);
        Assert.Equal(Path.Combine(Platform.Masaustu, ad + " (kısayol).txt"), kisayol);
        Assert.Equal(hedef, new FileInfo(kisayol).LinkTarget);
        Assert.True(Platform.KisayolMu(new FileInfo(kisayol)));
    }
}
