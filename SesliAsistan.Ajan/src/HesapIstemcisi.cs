/*
 * Wraps an HttpClient that talks JSON to the account server. Registration and password-reset
 * requests return a KayitBeklemesi, and KayitDurumuAsync checks a pending one by its bekleme
 * string. GirisAsync returns a session token and account, and the token is then sent as a Bearer
 * header to fetch the account, add a computer or sign out. Every call except sign-out goes through
 * GonderAsync and then OkuAsync, so failures reach callers as HesapHatasi.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SesliAsistan.Ajan;

/// <summary>
/// Hata cevaplarında hem düz metin (Hata) hem de hesabın kendisi gelebiliyor (Hesap).
/// </summary>
public sealed class HesapHatasi(int kod, string mesaj, HesapBilgisi? hesap = null) : Exception(mesaj)
{
    public int Kod { get; } = kod;
    public HesapBilgisi? Hesap { get; } = hesap;

    /// <summary>
    /// Code 0 marks transport failures and malformed replies, so these flags only match real HTTP
    /// statuses passed on by OkuAsync.
    /// </summary>
    public bool OturumGecersiz => Kod == 401;
    public bool PlanYok        => Kod == 402;
}

public sealed class HesapIstemcisi
{
    public const string VarsayilanAdres = "https://hesap.example/api/asistan/";

    private sealed record HataCevabi(string? Hata, HesapBilgisi? Hesap);

    private sealed record OturumCevabi(string? Token, HesapBilgisi? Hesap);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null values are left out
    /// when writing, so a null oncekiCihazId is not sent at all.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private HttpClient Http { get; }

    public static Uri Adres
    {
        get
        {
            // The address is re-read on every access, and the environment variable wins over the
            // default when it is not blank.
            var ayar = Environment.GetEnvironmentVariable("OFIS_ASISTAN_HESAP_ADRESI");
            var adres = string.IsNullOrWhiteSpace(ayar) ? VarsayilanAdres : ayar.Trim();
            return new Uri(adres.EndsWith('/') ? adres : adres + "/");
        }
    }

    public HesapIstemcisi(HttpClient http) => Http = http;
    /// <summary>
    /// A timeout surfaces as TaskCanceledException without caller cancellation, which GonderAsync
    /// turns into a code 0 HesapHatasi.
    /// </summary>
    private static HttpClient YeniHttp() => new () { BaseAddress = Adres, Timeout = TimeSpan.FromSeconds(30) };

    public HesapIstemcisi() : this(YeniHttp()) { }

    public Task<KayitBeklemesi> KayitAsync(string eposta, string ad, string cihazAdi, CancellationToken iptal)
        => BeklemeAlAsync("kayit", new { eposta, ad, cihazAdi }, iptal);

    public Task<KayitBeklemesi> SifremiUnuttumAsync(string eposta, CancellationToken iptal)
        => BeklemeAlAsync("sifremi-unuttum", new { eposta }, iptal);

    public async Task<bool> KayitDurumuAsync(string bekleme, CancellationToken iptal)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Post, "kayit-durumu")
        {
            Content = JsonContent.Create(new { bekleme }, options: Json),
        };
        using var cevap = await GonderAsync(istek, iptal);
        // A successful reply whose body is JSON null throws from OkuAsync instead of reading as
        // false.
        return (await OkuAsync<KayitDurumuCevabi>(cevap, iptal)).Tamam;
    }
    private sealed record KayitDurumuCevabi(bool Tamam);

    private async Task<KayitBeklemesi> BeklemeAlAsync(string yol, object govde, CancellationToken iptal)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Post, yol)
        {
            Content = JsonContent.Create(govde, options: Json),
        };
        using var cevap = await GonderAsync(istek, iptal);
        return await OkuAsync<KayitBeklemesi>(cevap, iptal);
    }

    public Task<(string Token, HesapBilgisi Hesap)> GirisAsync(string eposta, string sifre, string cihazAdi, CancellationToken iptal)
        => OturumAlAsync("giris", new { eposta, sifre, cihazAdi }, iptal);

    public async Task<HesapBilgisi> BenAsync(string anahtar, CancellationToken iptal)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Get, "ben");
        istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anahtar);
        using var cevap = await GonderAsync(istek, iptal);
        return await OkuAsync<HesapBilgisi>(cevap, iptal);
    }

    public async Task<BilgisayarKimligi> BilgisayarEkleAsync(string anahtar, string ad, string? oncekiCihazId, CancellationToken iptal)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Post, "bilgisayar")
        {
            Content = JsonContent.Create(new { ad, oncekiCihazId }, options: Json),
        };
        istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anahtar);
        using var cevap = await GonderAsync(istek, iptal);
        return await OkuAsync<BilgisayarKimligi>(cevap, iptal);
    }

    /// <summary>
    /// Sign-out is best effort: it skips GonderAsync and OkuAsync, ignores the status, and swallows
    /// every exception, including cancellation.
    /// </summary>
    public async Task CikisAsync(string anahtar, CancellationToken iptal)
    {
        try
        {
            using var istek = new HttpRequestMessage(HttpMethod.Post, "cikis");
            istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anahtar);
            using var _ = await Http.SendAsync(istek, iptal);
        }
        catch (Exception) { }
    }

    private async Task<(string Token, HesapBilgisi Hesap)> OturumAlAsync(string yol, object govde, CancellationToken iptal)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Post, yol)
        {
            Content = JsonContent.Create(govde, options: Json),
        };
        using var cevap = await GonderAsync(istek, iptal);
        var oturum = await OkuAsync<OturumCevabi>(cevap, iptal);
        // A reply missing either the token or the account is rejected with code 0, so callers
        // never receive a half-filled session.
        if (string.IsNullOrWhiteSpace(oturum.Token) || oturum.Hesap is null)
            throw new HesapHatasi(0, "Sunucudan beklenmeyen bir cevap geldi. Biraz sonra tekrar deneyin.");
        return (oturum.Token, oturum.Hesap);
    }

    private async Task<HttpResponseMessage> GonderAsync(HttpRequestMessage istek, CancellationToken iptal)
    {
        try
        {
            return await Http.SendAsync(istek, iptal);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !iptal.IsCancellationRequested)
        {
            throw new HesapHatasi(0, "Sunucuya ulaşılamadı. İnternet bağlantısını kontrol edip tekrar deneyin.");
        }
    }

    private static async Task<T> OkuAsync<T>(HttpResponseMessage cevap, CancellationToken iptal)
    {
        // If the body deserializes to null, the exception carries the success status, for example
        // 200.
        if (cevap.IsSuccessStatusCode)
            return await cevap.Content.ReadFromJsonAsync<T>(Json, iptal)
                ?? throw new HesapHatasi((int)cevap.StatusCode, "Sunucudan boş cevap geldi.");

        HataCevabi? hata = null;
        // Unparsable error bodies are ignored. A 503 with an HTML page, for example, falls through
        // to the status-based message with Kod 503.
        try { hata = await cevap.Content.ReadFromJsonAsync<HataCevabi>(Json, iptal); } catch (Exception) { }
        var mesaj = hata?.Hata ?? cevap.StatusCode switch
        {
            HttpStatusCode.TooManyRequests => "Çok fazla deneme oldu. Biraz sonra tekrar deneyin.",
            HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                => "Sunucu şu anda cevap vermiyor. Biraz sonra tekrar deneyin.",
            _ => $"Sunucu isteği kabul etmedi ({(int)cevap.StatusCode}).",
        };
        // An account sent in the error body is passed along, so a caller handling PlanYok can
        // still read the account.
        throw new HesapHatasi((int)cevap.StatusCode, mesaj, hata?.Hesap);
    }
}
