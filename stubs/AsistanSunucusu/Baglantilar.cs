// Stand-in: the assistant server's WebSocket side. It greets computers that bring a key it issued,
// answers pairing, update and ping messages, prints the rest, and sends console commands to them.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SesliAsistan.Protocol;

namespace SesliAsistan.AsistanSunucusu;

public sealed class Baglantilar(Sertifikalar sertifikalar)
{
    private readonly ConcurrentDictionary<string, string> _anahtarlar = new();   // anahtar → cihaz adı
    private readonly ConcurrentDictionary<Baglanti, string> _bilgisayarlar = new();

    private sealed class Baglanti(WebSocket soket)
    {
        private readonly SemaphoreSlim _kilit = new(1, 1);

        public async Task GonderAsync(Envelope mesaj)
        {
            await _kilit.WaitAsync();
            try
            {
                await soket.SendAsync(Encoding.UTF8.GetBytes(Wire.Serialize(mesaj)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _kilit.Release();
            }
        }
    }

    /// <summary>WebSocket'in kabul edeceği yeni bir bağlantı anahtarı.</summary>
    public string AnahtarVer(string ad)
    {
        var anahtar = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        _anahtarlar[anahtar] = ad;
        return anahtar;
    }

    public async Task KonusAsync(WebSocket soket, CancellationToken iptal)
    {
        var baglanti = new Baglanti(soket);
        string? ad = null;
        try
        {
            while (soket.State == WebSocketState.Open)
            {
                var metin = await AlAsync(soket, iptal);
                if (metin is null)
                    break;
                Envelope? mesaj;
                try { mesaj = Wire.Deserialize(metin); }
                catch (Exception) { mesaj = null; }

                switch (mesaj)
                {
                    case Hello merhaba when !_anahtarlar.TryGetValue(merhaba.Token, out _):
                        Console.WriteLine($"[ws] geçersiz anahtarla bağlanma denendi ({merhaba.ClientName})");
                        await baglanti.GonderAsync(new ErrorMessage { Message = "Bağlantı anahtarı geçersiz. Bilgisayarı hesaba yeniden ekleyin.", Fatal = true });
                        await soket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "anahtar", CancellationToken.None);
                        return;
                    case Hello merhaba:
                        ad = merhaba.ClientName ?? _anahtarlar[merhaba.Token];
                        if (merhaba.Agent)
                            _bilgisayarlar[baglanti] = ad;
                        Console.WriteLine($"[ws] bağlandı: {ad} ({merhaba.DeviceType}, {merhaba.Version})");
                        await baglanti.GonderAsync(new Welcome
                        {
                            ServerName = "Sesli Asistan (yerel stand-in)",
                            Provider = "yok",
                            Account = new AccountInfo
                            {
                                Plan = "ucretsiz",
                                PlanName = "Ücretsiz",
                                Active = false,
                                Message = "Asistan Pro planla kullanılır.",
                            },
                        });
                        break;
                    case not Hello when ad is null:
                        Console.WriteLine("[ws] merhaba gelmeden mesaj: " + metin);
                        break;
                    case PairStart:
                        var telefonId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));
                        var (sertifika, ozelAnahtar) = sertifikalar.Telefon(telefonId);
                        await baglanti.GonderAsync(new PairBundle
                        {
                            DeviceId = telefonId,
                            Key = AnahtarVer("telefon " + telefonId),
                            Certificate = sertifika,
                            PrivateKey = ozelAnahtar,
                            ExpiresInSeconds = 300,
                        });
                        Console.WriteLine($"[ws] {ad}: telefon eşleştirme paketi gönderildi ({telefonId})");
                        break;
                    case UpdateCheck:
                        await baglanti.GonderAsync(new UpdateInfo());
                        break;
                    case PingMessage:
                        await baglanti.GonderAsync(new PongMessage());
                        break;
                    case ToolResult sonuc:
                        Console.WriteLine($"[ws] {ad}: araç sonucu {sonuc.CallId} ({(sonuc.Ok ? "başarılı" : "başarısız")}):\n{sonuc.Text}");
                        break;
                    default:
                        Console.WriteLine($"[ws] {ad}: {metin}");
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            if (_bilgisayarlar.TryRemove(baglanti, out _))
                Console.WriteLine($"[ws] ayrıldı: {ad}");
        }
    }

    private static async Task<string?> AlAsync(WebSocket soket, CancellationToken iptal)
    {
        var tampon = new byte[16 * 1024];
        using var akis = new MemoryStream();
        WebSocketReceiveResult sonuc;
        do
        {
            sonuc = await soket.ReceiveAsync(tampon, iptal);
            if (sonuc.MessageType == WebSocketMessageType.Close)
                return null;
            akis.Write(tampon, 0, sonuc.Count);
        } while (!sonuc.EndOfMessage);
        return sonuc.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(akis.ToArray()) : string.Empty;
    }

    /// <summary>
    /// Konsol komutları bağlı bilgisayarlara gider: <c>arac &lt;araç&gt; [json]</c> bir tool-call,
    /// <c>kapat|yeniden [saniye] [zorla] [sinama]</c> bir power-command.
    /// </summary>
    public async Task KonsoluOkuAsync()
    {
        while (Console.ReadLine() is { } satir)
        {
            var parcalar = satir.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parcalar.Length == 0)
                continue;
            Envelope mesaj;
            try
            {
                mesaj = parcalar[0] switch
                {
                    "arac" when parcalar.Length >= 2 => new ToolCall
                    {
                        CallId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
                        Tool = parcalar[1],
                        Args = JsonDocument.Parse(parcalar.Length == 3 ? parcalar[2] : "{}").RootElement.Clone(),
                    },
                    "kapat" or "yeniden" => GucKomutu(parcalar[0], satir.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1..]),
                    _ => throw new FormatException("Komutlar: arac <araç> [json], kapat [saniye] [zorla] [sinama], yeniden [saniye] [zorla] [sinama]"),
                };
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                Console.WriteLine(ex.Message);
                continue;
            }

            if (_bilgisayarlar.IsEmpty)
                Console.WriteLine("Bağlı bilgisayar yok.");
            foreach (var (baglanti, ad) in _bilgisayarlar)
            {
                try
                {
                    await baglanti.GonderAsync(mesaj);
                    Console.WriteLine($"[ws] {ad}: {mesaj.Type} gönderildi");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ws] {ad}: gönderilemedi ({ex.Message})");
                }
            }
        }
    }

    private static PowerCommand GucKomutu(string komut, string[] secenekler) => new()
    {
        CommandId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
        Action = komut == "yeniden" ? PowerActions.Restart : PowerActions.Off,
        CountdownSeconds = secenekler.Select(s => int.TryParse(s, out var saniye) ? saniye : (int?)null).FirstOrDefault(s => s is not null) ?? 60,
        Force = secenekler.Contains("zorla"),
        Test = secenekler.Contains("sinama"),
    };
}
