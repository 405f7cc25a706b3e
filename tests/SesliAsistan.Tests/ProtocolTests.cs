using System.Net;
using System.Text.Json;
using SesliAsistan.Protocol;
using SesliAsistan.Protocol.Araclar;
using SesliAsistan.Protocol.Speech;

namespace SesliAsistan.Tests;

public class ProtocolTests
{
    public static TheoryData<Envelope> Mesajlar() =>
    [
        new Hello { Token = "t", ClientName = "PC", Agent = true, DeviceId = "d1", DeviceType = DeviceTypes.Masaustu, Os = "windows", Version = "windows-1.0.0+1", Features = [AgentFeatures.Power] },
        new ChatRequest { RequestId = "r", SessionId = "s", Text = "merhaba", FromVoice = true },
        new CancelRequest { RequestId = "r" },
        new ResetRequest { SessionId = "s" },
        new PttSignal { SessionId = "s", State = "held" },
        new TranscribeRequest { RequestId = "r", Language = "en" },
        new CorrectRequest { RequestId = "r", Text = "x", Sozluk = "a => b" },
        new Corrected { RequestId = "r", Text = "y" },
        new PingMessage(),
        new Welcome { ServerName = "S", Provider = "P", Model = "M", ServerStt = true, PcConnected = true, PcName = "PC", PcPermissions = [new PermissionInfo()], Account = new AccountInfo { Plan = "pro", PlanName = "Pro", Active = true, Expires = DateTimeOffset.Parse("2027-01-01T00:00:00Z"), Message = "m", Status = "aktif", PurchaseUrl = "https://x" }, Update = "{}" },
        new Delta { RequestId = "r", Text = "par" },
        new Done { RequestId = "r", Text = "tam", Cancelled = true, ElapsedMs = 12 },
        new ErrorMessage { RequestId = "r", Message = "hata", Fatal = true },
        new Transcript { RequestId = "r", Text = "metin" },
        new ToolCall { CallId = "c", Tool = AracKatalogu.Kabuk, Args = JsonDocument.Parse("{\"komut\":\"ls\"}").RootElement, TimeoutMs = 5 },
        new ToolResult { CallId = "c", Ok = true, Text = "çıktı" },
        new PairStart(),
        new PairCode { Code = "123456", ExpiresInSeconds = 60 },
        new PongMessage(),
        new PcStatus { Connected = true, Name = "PC", Permissions = [new PermissionInfo()] },
        new PairBundle { DeviceId = "d", Key = "k", Certificate = "c", PrivateKey = "p", ExpiresInSeconds = 300 },
        new PcInfo { Name = "PC", Macs = ["00-11-22-33-44-55"] },
        new PowerRequest(),
        new PowerState { PcId = "p", PcName = "PC", State = PowerStates.Ready, Message = "m", Steps = [new PowerStep { Text = "adım", Status = "running" }], CanTurnOn = true, CanTurnOff = true, CanForceOff = true, Confirm = new PowerConfirmation { Action = PowerActions.Off, Title = "t", Message = "m", Items = ["a"], ConfirmLabel = "Tamam" }, RequestId = "r" },
        new PowerCommand { CommandId = "k", Action = PowerActions.Restart, Force = true, CountdownSeconds = 10, Test = true },
        new PowerReport { CommandId = "k", Status = PowerReportStatus.NeedsConfirmation, Message = "m", Unsaved = ["belge.docx"], Seconds = 5 },
        new WakerCommand { Action = WakerActions.Wol },
        new WakerReport(),
        new PermissionOpen(),
        new UpdateCheck(),
        new UpdateInfo { Manifest = "{}" },
        new AccountStatus { Account = new AccountInfo { Active = false, Status = "askida" } },
    ];

    [Theory]
    [MemberData(nameof(Mesajlar))]
    public void HerMesajAlanlariylaGidipGelir(Envelope mesaj)
    {
        var json = Wire.Serialize(mesaj);
        var geri = Wire.Deserialize(json);

        Assert.NotNull(geri);
        Assert.Equal(mesaj.GetType(), geri.GetType());
        Assert.Contains($"\"type\":\"{mesaj.Type}\"", json);
        Assert.Equal(json, Wire.Serialize(geri));
    }

    [Fact]
    public void TuruEksikYaDaBilinmeyenNullZorunluAlaniEksikHata()
    {
        Assert.Null(Wire.Deserialize("{\"text\":\"x\"}"));
        Assert.Null(Wire.Deserialize("{\"type\":\"yok-boyle\"}"));
        Assert.Throws<JsonException>(() => Wire.Deserialize("{\"type\":\"chat\",\"requestId\":\"r\",\"sessionId\":\"s\"}"));
        Assert.Equal(120_000, ((ToolCall)Wire.Deserialize("{\"type\":\"tool-call\",\"callId\":\"c\",\"tool\":\"pc_bilgi\"}")!).TimeoutMs);
    }

    [Fact]
    public void KatalogUnixteKabuguYenidenYazarGerisiAyniKalir()
    {
        foreach (var (os, kabuk) in new[] { ("linux", "bash"), ("macos", "zsh") })
        {
            var liste = AracKatalogu.Icin(os);
            Assert.Equal(AracKatalogu.Hepsi.Select(a => a.Ad), liste.Select(a => a.Ad));
            foreach (var ad in new[] { AracKatalogu.Kabuk, AracKatalogu.IsBaslat })
            {
                var arac = liste.Single(a => a.Ad == ad);
                Assert.Contains(kabuk + " komut", arac.Aciklama);
                Assert.Equal($"Çalıştırılacak {kabuk} komutu.", arac.Sema["properties"]!["komut"]!["description"]!.GetValue<string>());
            }
            Assert.Same(AracKatalogu.Hepsi.Single(a => a.Ad == AracKatalogu.DosyaOku), liste.Single(a => a.Ad == AracKatalogu.DosyaOku));
        }
        Assert.Same(AracKatalogu.Hepsi, AracKatalogu.Icin("windows"));
        Assert.True(AracKatalogu.Tanimli("pc_bilgi"));
        Assert.False(AracKatalogu.Tanimli("pc_yok"));
    }

    [Fact]
    public async Task WhisperMetniTemizlerHatalardaSpeechExceptionVerir()
    {
        var cevap = ("{\"text\":\" Merhaba [BLANK_AUDIO]\\n  dünya  \"}", 200);
        using var sunucu = new YerelSunucu(b => YerelSunucu.YazAsync(b, cevap.Item1, cevap.Item2));
        using var http = new HttpClient();
        var whisper = new WhisperClient(http, sunucu.Adres + "inference");

        Assert.Equal("Merhaba dünya", await whisper.TranscribeAsync([1, 2, 3], CancellationToken.None));
        Assert.True(await whisper.IsAliveAsync(CancellationToken.None));

        cevap = ("sunucu bozuk", 500);
        var hata = await Assert.ThrowsAsync<SpeechException>(() => whisper.TranscribeAsync([1], CancellationToken.None));
        Assert.Contains("500", hata.Message);

        cevap = ("{\"error\":\"model yok\"}", 200);
        await Assert.ThrowsAsync<SpeechException>(() => whisper.TranscribeAsync([1], CancellationToken.None));

        var port = sunucu.Port;
        sunucu.Dispose();
        Assert.False(await new WhisperClient(http, $"http://127.0.0.1:{port}/inference").IsAliveAsync(CancellationToken.None));
    }
}
