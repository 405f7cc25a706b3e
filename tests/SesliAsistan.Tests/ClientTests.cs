using System.Net.WebSockets;
using System.Text;
using SesliAsistan.Ajan.Guncelleme;
using SesliAsistan.Client.Services;
using SesliAsistan.Protocol;

namespace SesliAsistan.Tests;

public sealed class ClientTests : IDisposable
{
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(15);
    private readonly TaskCompletionSource _bitti = new();
    private readonly Queue<TaskCompletionSource<WebSocket>> _baglantilar = new([new(), new()]);
    private readonly YerelSunucu _sunucu;
    private readonly WsClient _istemci = new();

    public ClientTests()
    {
        var bekleyenler = _baglantilar.ToArray();
        var sira = 0;
        _sunucu = new YerelSunucu(async baglam =>
        {
            var soket = (await baglam.AcceptWebSocketAsync(null)).WebSocket;
            bekleyenler[Interlocked.Increment(ref sira) - 1].TrySetResult(soket);
            await _bitti.Task;
        });
    }

    public void Dispose()
    {
        _istemci.Dispose();
        _bitti.TrySetResult();
        _sunucu.Dispose();
    }

    private async Task<WebSocket> BaglanAsync(Action<Welcome>? baglandi = null)
    {
        if (baglandi is not null)
            _istemci.Connected += baglandi;
        _istemci.Start($"ws://127.0.0.1:{_sunucu.Port}/ws", "anahtar-1", "Ofis PC", "cihaz-1");
        var soket = await _baglantilar.Dequeue().Task.WaitAsync(Sure);
        await BekleAsync<Hello>(soket);
        await GonderAsync(soket, new Welcome { ServerName = "Sunucu", Provider = "deneme" });
        await BekleAsync<PcInfo>(soket);
        return soket;
    }

    private static Task GonderAsync(WebSocket soket, Envelope mesaj) =>
        soket.SendAsync(Encoding.UTF8.GetBytes(Wire.Serialize(mesaj)), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<(WebSocketMessageType Tur, byte[] Veri)> AlAsync(WebSocket soket)
    {
        using var iptal = new CancellationTokenSource(Sure);
        using var akis = new MemoryStream();
        var tampon = new byte[64 * 1024];
        WebSocketReceiveResult sonuc;
        do
        {
            sonuc = await soket.ReceiveAsync(tampon, iptal.Token);
            akis.Write(tampon, 0, sonuc.Count);
        } while (!sonuc.EndOfMessage);
        return (sonuc.MessageType, akis.ToArray());
    }

    private static async Task<T> BekleAsync<T>(WebSocket soket) where T : Envelope
    {
        while (true)
        {
            var (tur, veri) = await AlAsync(soket);
            if (tur == WebSocketMessageType.Text && Wire.Deserialize(Encoding.UTF8.GetString(veri)) is T mesaj)
                return mesaj;
        }
    }

    [Fact]
    public async Task MerhabaKarsilamaVeBilgisayarBilgisi()
    {
        var baglandi = new TaskCompletionSource<Welcome>();
        _istemci.Start($"ws://127.0.0.1:{_sunucu.Port}/ws", "anahtar-1", "Ofis PC", "cihaz-1");
        _istemci.Connected += w => baglandi.TrySetResult(w);
        var soket = await _baglantilar.Dequeue().Task.WaitAsync(Sure);

        var merhaba = await BekleAsync<Hello>(soket);
        Assert.Equal("anahtar-1", merhaba.Token);
        Assert.Equal("Ofis PC", merhaba.ClientName);
        Assert.True(merhaba.Agent);
        Assert.Equal("cihaz-1", merhaba.DeviceId);
        Assert.Equal(DeviceTypes.Masaustu, merhaba.DeviceType);
        Assert.Equal("windows", merhaba.Os);
        Assert.Equal($"windows-{UygulamaSurumu.Surum}+{UygulamaSurumu.Derleme}", merhaba.Version);
        Assert.Equal([AgentFeatures.Power], merhaba.Features);

        await GonderAsync(soket, new Welcome { ServerName = "Sunucu", Provider = "deneme" });
        Assert.Equal("Sunucu", (await baglandi.Task.WaitAsync(Sure)).ServerName);
        Assert.True(_istemci.IsConnected);
        Assert.Equal(Environment.MachineName, (await BekleAsync<PcInfo>(soket)).Name);
    }

    [Fact]
    public async Task AracCagrisiCalisirSonucuDonerOlayiKalkar()
    {
        var calisti = new TaskCompletionSource<(string, bool)>();
        _istemci.AracCalisti += (ozet, basarili) => calisti.TrySetResult((ozet, basarili));
        var soket = await BaglanAsync();

        await GonderAsync(soket, new ToolCall
        {
            CallId = "c1",
            Tool = "pc_kabuk",
            Args = System.Text.Json.JsonSerializer.SerializeToElement(new { komut = "echo merhaba" }),
        });

        var sonuc = await BekleAsync<ToolResult>(soket);
        Assert.Equal("c1", sonuc.CallId);
        Assert.True(sonuc.Ok);
        Assert.Contains("merhaba", sonuc.Text);
        Assert.Equal(("Komut çalıştırıldı: echo merhaba", true), await calisti.Task.WaitAsync(Sure));
    }

    [Fact]
    public async Task SohbetIstekKimligiParcaVeSonOlaylarinda()
    {
        var parca = new TaskCompletionSource<Delta>();
        var son = new TaskCompletionSource<Done>();
        _istemci.DeltaReceived += d => parca.TrySetResult(d);
        _istemci.DoneReceived += d => son.TrySetResult(d);
        var soket = await BaglanAsync();

        var kimlik = await _istemci.SendChatAsync("oturum", "merhaba", fromVoice: true);
        var istek = await BekleAsync<ChatRequest>(soket);
        Assert.Equal((kimlik, "oturum", "merhaba", true), (istek.RequestId, istek.SessionId, istek.Text, istek.FromVoice));

        await GonderAsync(soket, new Delta { RequestId = kimlik, Text = "Mer" });
        await GonderAsync(soket, new Done { RequestId = kimlik, Text = "Merhaba" });
        Assert.Equal(kimlik, (await parca.Task.WaitAsync(Sure)).RequestId);
        Assert.Equal(kimlik, (await son.Task.WaitAsync(Sure)).RequestId);
    }

    [Fact]
    public async Task CeviriIstekVeSesGonderirMetniDondurur()
    {
        var soket = await BaglanAsync();

        var ceviri = _istemci.TranscribeAsync([1, 2, 3], "en", CancellationToken.None);
        var istek = await BekleAsync<TranscribeRequest>(soket);
        var (tur, ses) = await AlAsync(soket);
        Assert.Equal("en", istek.Language);
        Assert.Equal(WebSocketMessageType.Binary, tur);
        Assert.Equal([1, 2, 3], ses);

        await GonderAsync(soket, new Transcript { RequestId = istek.RequestId, Text = "merhaba dünya" });
        Assert.Equal("merhaba dünya", await ceviri.WaitAsync(Sure));
    }

    [Fact]
    public async Task DuzeltmeHataAlirsaYaDaBaglantiKoparsaAsilMetniDondurur()
    {
        var soket = await BaglanAsync();

        var reddedilen = _istemci.CorrectAsync("ilk metin", "", CancellationToken.None);
        var ilk = await BekleAsync<CorrectRequest>(soket);
        await GonderAsync(soket, new ErrorMessage { RequestId = ilk.RequestId, Message = "Düzeltme yapılamadı." });
        Assert.Equal("ilk metin", await reddedilen.WaitAsync(Sure));

        var duzeltme = _istemci.CorrectAsync("asıl metin", "a => b", CancellationToken.None);
        Assert.Equal("a => b", (await BekleAsync<CorrectRequest>(soket)).Sozluk);
        await soket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bitti", CancellationToken.None);

        Assert.Equal("asıl metin", await duzeltme.WaitAsync(Sure));
    }

    [Fact]
    public async Task OlumculHataBaglantiyiMesajiylaBitirirYenidenBaglanmaz()
    {
        var koptu = new TaskCompletionSource<string>();
        _istemci.Disconnected += neden => koptu.TrySetResult(neden);
        _istemci.Start($"ws://127.0.0.1:{_sunucu.Port}/ws", "yanlis", "Ofis PC");
        var soket = await _baglantilar.Dequeue().Task.WaitAsync(Sure);
        await BekleAsync<Hello>(soket);

        await GonderAsync(soket, new ErrorMessage { Message = "Bağlantı anahtarı geçersiz.", Fatal = true });

        Assert.Equal("Bağlantı anahtarı geçersiz.", await koptu.Task.WaitAsync(Sure));
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.False(_baglantilar.Peek().Task.IsCompleted);
    }

    [Fact]
    public void OkunamayanAyarDosyasiVarsayilanlarlaEzilmez()
    {
        var yol = Path.Combine(ClientSettings.Directory, "settings.json");
        Directory.CreateDirectory(ClientSettings.Directory);
        const string icerik = """{ "CihazId": "cihaz-9", "MaxRecordSeconds": "altmış" }""";
        File.WriteAllText(yol, icerik);

        Assert.False(string.IsNullOrEmpty(ClientSettings.Load().CihazId));
        Assert.Equal(icerik, File.ReadAllText(yol));
    }

    [Fact]
    public void SozlukKurallariTamKelimeyeBuyukKucukHarfGozetmedenUygulanir()
    {
        var yol = Path.Combine(Directory.CreateTempSubdirectory().FullName, "kullanicisozluk.txt");
        Assert.Equal(string.Empty, new OfisSozlugu(yol).Sozluk);
        Assert.Equal("exel", new OfisSozlugu(yol).Duzelt("exel"));

        File.WriteAllText(yol, "# açıklama => yok\nexel => Excel\r\nvord dosyası => Word dosyası\nbozuk satır\n");
        var sozluk = new OfisSozlugu(yol);

        Assert.Equal("Excel ve Word dosyası aç, exeller kalsın, açıklama",
            sozluk.Duzelt("EXEL ve vord dosyası aç, exeller kalsın, açıklama"));
    }

    [Fact]
    public async Task UrunAnahtariylaImzalanmamisBildiriHazirVermez()
    {
        var guncelleyici = new WindowsGuncelleyici();
        var hazir = false;
        guncelleyici.Hazir += _ => hazir = true;
        var paket = new GuncellemePaketi("9.0.0", int.MaxValue, new Uri($"https://127.0.0.1:{_sunucu.Port}/kur.msi"), 10, new string('a', 64));
        var zarf = new GuncellemeBildirisi(new Dictionary<string, GuncellemePaketi> { ["windows"] = paket })
            .Imzala(GuncellemeBildirisi.TohumUret());

        await guncelleyici.BildiriGeldiAsync(zarf);
        await guncelleyici.BildiriGeldiAsync(null);

        Assert.False(hazir);
        Assert.False(guncelleyici.SimdiKur(sessiz: true));
    }
}
