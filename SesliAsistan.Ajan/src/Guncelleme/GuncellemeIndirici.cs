using System.Security.Cryptography;

namespace SesliAsistan.Ajan.Guncelleme;

/// <summary>
/// Kurulum paketini bildirimdeki boyut ve SHA-256 ile dogrulayarak indirir ya da daha once
/// indirilip dogrulamadan gecmis yerel dosyayi verir.
/// </summary>
public sealed class GuncellemeIndirici
{
    /// <summary>
    /// Ortak istemci; genel siniri 30 dakikadir. Yavas ama duzgun akan bir baglantidaki
    /// indirme bu sinirla kesilmez; veri gelmeyen baglanti <see cref="SessizlikSiniri"/> ile kesilir.
    /// </summary>
    private static readonly HttpClient Ortak = new() { Timeout = TimeSpan.FromMinutes(30) };

    private readonly string _klasor;

    private readonly HttpClient _http;

    /// <param name="istemci">Kullanilacak istemci; null ise ortak istemci.</param>
    public GuncellemeIndirici(string klasor, HttpClient? istemci = null)
    {
        _klasor = klasor;
        _http = istemci ?? Ortak;
        SessizlikSiniri = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Baglanti kurulurken ve her okunan parcadan sonra yeniden baslayan sure; bu sure boyunca
    /// veri gelmezse indirme <see cref="TimeoutException"/> ile birakilir.
    /// </summary>
    public TimeSpan SessizlikSiniri { get; init; }

    /// <summary>Indirmelerin tutuldugu klasor.</summary>
    public string Klasor => _klasor;

    /// <summary>Surumlu ad eski indirmeyle karismaz; paketten kopyali dosya.</summary>
    public string Yol(GuncellemePaketi paket)
    {
        // Derleme 42 with DosyaAdi "kur.exe" gives "42-kur.exe" inside the folder.
        return Path.Combine(_klasor, $"{paket.Derleme}-{paket.DosyaAdi}");
    }

    /// <summary>Onceki indirmeden kalan dogrulamali dosyanin yolu; yoksa null, indirme yapmaz.</summary>
    public async Task<string?> HazirAsync(GuncellemePaketi paket, CancellationToken iptal)
    {
        var yol = Yol(paket);
        if (File.Exists(yol) && await DogruMuAsync(yol, paket, iptal))
        {
            return yol;
        }
        return null;
    }

    public async Task<string> IndirAsync(GuncellemePaketi paket, CancellationToken iptal)
    {
        var hazir = await HazirAsync(paket, iptal);
        if (hazir != null)
        {
            return hazir;
        }

        Directory.CreateDirectory(_klasor);
        var hedef = Yol(paket);
        var yarim = hedef + ".part";
        using var sessizlik = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        // The silence timer starts here, so connecting and receiving the headers must also finish
        // within SessizlikSiniri.
        sessizlik.CancelAfter(SessizlikSiniri);
        try
        {
            // Headers-only completion streams the body instead of buffering it, which the size and
            // silence checks rely on.
            using (var cevap = await _http.GetAsync(paket.Adres, HttpCompletionOption.ResponseHeadersRead, sessizlik.Token))
            {
                cevap.EnsureSuccessStatusCode();
                await using var stream = await cevap.Content.ReadAsStreamAsync(sessizlik.Token);
                await using var cikis = File.Create(yarim);
                var tampon = new byte[65536];
                long alinan = 0;
                int okunan;
                while ((okunan = await stream.ReadAsync(tampon.AsMemory(), sessizlik.Token)) > 0)
                {
                    // Each received chunk restarts the silence timer, so a slow but steady
                    // download is never cut by it.
                    sessizlik.CancelAfter(SessizlikSiniri);
                    alinan += okunan;
                    // The check runs before the chunk is written, so the partial file
                    // never grows past the announced size.
                    if (alinan > paket.Boyut)
                    {
                        throw new InvalidDataException("İndirilen dosya bildiridekinden büyük.");
                    }
                    await cikis.WriteAsync(tampon.AsMemory(0, okunan), iptal);
                }
            }
        }
        catch (OperationCanceledException) when (!iptal.IsCancellationRequested)
        {
            // The filter sends only cancellations the caller did not ask for here, so an expired
            // silence timer becomes a TimeoutException while a caller's cancellation propagates
            // unchanged.
            throw new TimeoutException($"İndirme {SessizlikSiniri.TotalSeconds:0} saniye veri gelmeden bekledi; bırakıldı.");
        }

        // Verification happens on the .part file, so the final path only ever receives a file that
        // matched the announced size and hash.
        if (!await DogruMuAsync(yarim, paket, iptal))
        {
            File.Delete(yarim);
            throw new InvalidDataException("İndirilen dosya bildiriyle uyuşmuyor.");
        }
        // Overwrite replaces a stale or corrupt copy that HazirAsync rejected at the same path.
        File.Move(yarim, hedef, overwrite: true);
        // Everything else in the folder is removed, including other builds, their .part files and
        // subfolders, so the folder must hold nothing but these downloads.
        foreach (var oge in Directory.EnumerateFileSystemEntries(_klasor))
        {
            // The comparison ignores case so a differently cased spelling of the target path is
            // still kept.
            if (string.Equals(oge, hedef, StringComparison.OrdinalIgnoreCase))
            {
                continue; // koruma: dogrulamasi gecmis paket
            }
            try
            {
                if (Directory.Exists(oge))
                {
                    Directory.Delete(oge, recursive: true);
                }
                else
                {
                    File.Delete(oge);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Silinemeyen eski oge kalir; sonraki indirmede yeniden denenir.
            }
        }
        return hedef;
    }

    /// <summary>
    /// Dosyanin boyutu ve SHA-256 ozeti bildirimdekiyle ayni mi denetler.
    /// </summary>
    public static async Task<bool> DogruMuAsync(string yol, GuncellemePaketi paket, CancellationToken iptal)
    {
        // A wrong length fails without reading the file, skipping a needless hash.
        if (new FileInfo(yol).Length != paket.Boyut)
        {
            return false;
        }
        await using var akis = File.OpenRead(yol);
        var ozet = await SHA256.HashDataAsync(akis, iptal);
        // The hash is compared as lowercase hex with ordinal equality, so the announced Sha256
        // must be lowercase to match.
        return string.Equals(Convert.ToHexStringLower(ozet), paket.Sha256, StringComparison.Ordinal);
    }
}
