// Stand-in for the client's two servers: the account API (/api/asistan/) and the assistant
// WebSocket server (/ws). State lives in memory; the account is always on the free, unpaid plan.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SesliAsistan.Ajan;
using SesliAsistan.AsistanSunucusu;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:8765");
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var app = builder.Build();
using var sertifikalar = new Sertifikalar();
var hesaplar = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase); // eposta → şifre
var oturumlar = new ConcurrentDictionary<string, string>();                                // token → eposta
var beklemeler = new ConcurrentDictionary<string, string>();                               // bekleme → eposta
var baglantilar = new Baglantilar(sertifikalar);

app.UseWebSockets();

var api = app.MapGroup("/api/asistan");

api.MapPost("/kayit", (EpostaIstegi istek) => BeklemeVer(istek.Eposta));
api.MapPost("/sifremi-unuttum", (EpostaIstegi istek) => BeklemeVer(istek.Eposta));
api.MapPost("/kayit-durumu", (BeklemeIstegi istek) => Results.Ok(new { tamam = beklemeler.ContainsKey(istek.Bekleme ?? "") }));

api.MapPost("/giris", (GirisIstegi istek) =>
{
    if (istek.Eposta is null || !hesaplar.TryGetValue(istek.Eposta.Trim(), out var sifre) || sifre != istek.Sifre)
        return Results.Json(new { hata = "E-posta ya da şifre yanlış." }, statusCode: 401);
    var token = Rastgele();
    oturumlar[token] = istek.Eposta.Trim();
    return Results.Ok(new { token, hesap = Hesap(istek.Eposta.Trim()) });
});

api.MapGet("/ben", (HttpRequest istek) =>
    Oturum(istek) is { } eposta ? Results.Ok(Hesap(eposta)) : Gecersiz());

api.MapPost("/bilgisayar", (HttpRequest istek, BilgisayarIstegi govde) =>
{
    if (Oturum(istek) is null)
        return Gecersiz();
    var cihazId = string.IsNullOrWhiteSpace(govde.OncekiCihazId) ? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)) : govde.OncekiCihazId;
    var ad = string.IsNullOrWhiteSpace(govde.Ad) ? cihazId : govde.Ad;
    var parola = Rastgele();
    var (pfx, seri, bitis) = sertifikalar.Masaustu(cihazId, parola);
    var kimlik = new BilgisayarKimligi
    {
        CihazId = cihazId,
        CihazAdi = ad,
        Anahtar = baglantilar.AnahtarVer(ad),
        Seri = seri,
        Pfx = pfx,
        Parola = parola,
        GecerlilikBitisi = bitis.ToString("O"),
        Sunucu = $"ws://{istek.Host}/ws",
    };
    Console.WriteLine($"[hesap] bilgisayar eklendi: {ad} ({cihazId})");
    return Results.Ok(kimlik);
});

api.MapPost("/cikis", (HttpRequest istek) =>
{
    if (Yetki(istek) is { } token)
        oturumlar.TryRemove(token, out _);
    return Results.Ok();
});

app.Map("/ws", async (HttpContext baglam) =>
{
    if (!baglam.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    using var soket = await baglam.WebSockets.AcceptWebSocketAsync();
    await baglantilar.KonusAsync(soket, baglam.RequestAborted);
    return Results.Empty;
});

_ = Task.Run(baglantilar.KonsoluOkuAsync);
Console.WriteLine("Yerine geçen sunucu (stand-in) hazır. Konsol komutları: arac <araç> [json], kapat [saniye] [zorla] [sinama], yeniden [saniye] [zorla] [sinama]");
app.Run();

IResult BeklemeVer(string? eposta)
{
    if (string.IsNullOrWhiteSpace(eposta))
        return Results.Json(new { hata = "E-posta adresini yazın." }, statusCode: 400);
    eposta = eposta.Trim();
    var sifre = Rastgele()[..10];
    hesaplar[eposta] = sifre;
    var bekleme = Rastgele();
    // No mail is sent: the link counts as opened at once and the password is printed here.
    beklemeler[bekleme] = eposta;
    Console.WriteLine($"[hesap] {eposta} şifresi: {sifre}");
    return Results.Ok(new KayitBeklemesi { Bekleme = bekleme, Eposta = eposta });
}

HesapBilgisi Hesap(string eposta) => new()
{
    Durum = "ucretsiz",
    Eposta = eposta,
    PlanAdi = "Ücretsiz",
    Aktif = false,
    Mesaj = "Asistan Pro planla kullanılır.",
};

string? Yetki(HttpRequest istek) =>
    istek.Headers.Authorization.ToString() is var deger && deger.StartsWith("Bearer ", StringComparison.Ordinal) ? deger[7..].Trim() : null;

string? Oturum(HttpRequest istek) => Yetki(istek) is { } token && oturumlar.TryGetValue(token, out var eposta) ? eposta : null;

static IResult Gecersiz() => Results.Json(new { hata = "Oturum geçersiz; yeniden giriş yapın." }, statusCode: 401);

static string Rastgele() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

record EpostaIstegi(string? Eposta);
record BeklemeIstegi(string? Bekleme);
record GirisIstegi(string? Eposta, string? Sifre, string? CihazAdi);
record BilgisayarIstegi(string? Ad, string? OncekiCihazId);
