using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SesliAsistan.Protocol;
using SesliAsistan.Protocol.Araclar;

namespace SesliAsistan.Ajan;

/// <summary>
/// Sunucunun <see cref="AracKatalogu"/> araçlarıyla yaptığı çağrıları bu bilgisayarda çalıştırır.
/// Her aracın ardından bilgisayarda ne yapıldığını tek satırla bildirir.
/// </summary>
public sealed class AracCalistirici
{
    private static readonly TimeSpan KabukSiniri = TimeSpan.FromSeconds(45);
    private const int EnFazlaCikti = 30_000;
    private const int IsCiktisiSiniri = 200_000;
    private const int EnFazlaOge = 500;

    private readonly Action<string, bool> _bildir;
    private readonly ConcurrentDictionary<string, ArkaPlanIsi> _isler = new();

    public AracCalistirici(Action<string, bool> bildir) => _bildir = bildir;

    private sealed record Sonuc(bool Basarili, string Metin, string Ozet);

    private sealed class EksikArgumanHatasi(string ad) : Exception($"Eksik argüman: {ad}");

    private sealed class ArkaPlanIsi(string no, string komut, Process surec)
    {
        public string No { get; } = no;
        public string Komut { get; } = komut;
        public Process Surec { get; } = surec;
        public StringBuilder Cikti { get; } = new();
        public DateTime Baslangic { get; } = DateTime.Now;
        public bool Durduruldu { get; set; }
    }

    public async Task<ToolResult> CalistirAsync(ToolCall cagri, CancellationToken iptal)
    {
        Sonuc sonuc;
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        sure.CancelAfter(cagri.TimeoutMs);
        try
        {
            sonuc = cagri.Tool switch
            {
                _ when !AracKatalogu.Tanimli(cagri.Tool) =>
                    new Sonuc(false, $"Bilinmeyen araç: {cagri.Tool}", $"Bilinmeyen araç istendi: {cagri.Tool}"),
                AracKatalogu.Bilgi => Bilgi(),
                AracKatalogu.Kabuk => await KabukAsync(cagri.Args, sure.Token),
                AracKatalogu.DosyaOku => await DosyaOkuAsync(cagri.Args, sure.Token),
                AracKatalogu.DosyaYaz => await DosyaYazAsync(cagri.Args, sure.Token),
                AracKatalogu.DosyaListele => DosyaListele(cagri.Args),
                AracKatalogu.Ac => Ac(cagri.Args),
                AracKatalogu.Kisayol => Kisayol(cagri.Args),
                AracKatalogu.IsBaslat => IsBaslat(cagri.Args),
                AracKatalogu.IsDurumu => await IsDurumuAsync(cagri.Args, sure.Token),
                _ => IsDurdur(cagri.Args),
            };
        }
        catch (EksikArgumanHatasi ex)
        {
            sonuc = new Sonuc(false, ex.Message, $"{cagri.Tool}: {ex.Message}");
        }
        catch (OperationCanceledException) when (!iptal.IsCancellationRequested)
        {
            var metin = $"Araç {cagri.TimeoutMs / 1000.0:0.#} saniyede bitmedi; durduruldu.";
            sonuc = new Sonuc(false, metin, $"{cagri.Tool}: {metin}");
        }
        catch (Exception ex)
        {
            sonuc = new Sonuc(false, "Hata: " + ex.Message, $"{cagri.Tool}: {ex.Message}");
        }

        _bildir(sonuc.Ozet, sonuc.Basarili);
        return new ToolResult { CallId = cagri.CallId, Ok = sonuc.Basarili, Text = sonuc.Metin };
    }

    private static Sonuc Bilgi()
    {
        var metin = new StringBuilder()
            .AppendLine($"İşletim sistemi: {RuntimeInformation.OSDescription} ({Platform.Ad})")
            .AppendLine($"Bilgisayar adı: {Environment.MachineName}")
            .AppendLine($"Kullanıcı adı: {Environment.UserName}")
            .AppendLine($"Yerel saat: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({TimeZoneInfo.Local.Id})");
        foreach (var disk in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0))
            metin.AppendLine($"Disk {disk.Name}: {Gb(disk.TotalSize)} GB, boş {Gb(disk.AvailableFreeSpace)} GB");
        metin.AppendLine($"Ana klasör: {Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)}")
            .AppendLine($"Belgeler: {Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}")
            .AppendLine($"Masaüstü: {Platform.Masaustu}")
            .Append($"Kabuk: {Platform.KabukAdi}");
        return new Sonuc(true, metin.ToString(), "Bilgisayarın bilgileri okundu");
    }

    private static async Task<Sonuc> KabukAsync(JsonElement args, CancellationToken iptal)
    {
        var komut = Metin(args, "komut");
        using var surec = Process.Start(Platform.KabukBilgisi(komut, SecimlikMetin(args, "calisma_klasoru") ?? string.Empty))!;
        var cikti = new StringBuilder();
        surec.OutputDataReceived += (_, e) => Ekle(cikti, e.Data);
        surec.ErrorDataReceived += (_, e) => Ekle(cikti, e.Data);
        surec.BeginOutputReadLine();
        surec.BeginErrorReadLine();

        using var sinir = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        sinir.CancelAfter(KabukSiniri);
        try
        {
            await surec.WaitForExitAsync(sinir.Token);
        }
        catch (OperationCanceledException)
        {
            try { surec.Kill(entireProcessTree: true); } catch (Exception) { }
            if (iptal.IsCancellationRequested)
                throw;
            return new Sonuc(false,
                $"Komut {KabukSiniri.TotalSeconds:0} saniyede bitmediği için durduruldu. Uzun işler için pc_is_baslat kullan.\n" +
                Kirp(CiktiMetni(cikti)),
                $"Komut {KabukSiniri.TotalSeconds:0} saniyede bitmedi, durduruldu: {Kisalt(komut)}");
        }

        return new Sonuc(surec.ExitCode == 0, $"Çıkış kodu: {surec.ExitCode}\n{Kirp(CiktiMetni(cikti))}",
            $"Komut çalıştırıldı: {Kisalt(komut)}");
    }

    private static async Task<Sonuc> DosyaOkuAsync(JsonElement args, CancellationToken iptal)
    {
        var yol = Platform.YolCoz(Metin(args, "yol"));
        var enFazla = Math.Max(1, Sayi(args, "en_fazla_satir", 2000));
        var satirlar = new List<string>();
        var toplam = 0;
        await foreach (var satir in File.ReadLinesAsync(yol, iptal))
        {
            if (++toplam <= enFazla)
                satirlar.Add(satir);
        }
        var metin = string.Join('\n', satirlar);
        if (toplam > enFazla)
            metin += $"\n… (dosya {toplam} satır; yalnızca ilk {enFazla} satır gösterildi)";
        return new Sonuc(true, metin, $"Dosya okundu: {yol}");
    }

    private static async Task<Sonuc> DosyaYazAsync(JsonElement args, CancellationToken iptal)
    {
        var yol = Platform.YolCoz(Metin(args, "yol"));
        var icerik = Metin(args, "icerik", bosOlabilir: true);
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);

        var metin = new StringBuilder();
        if (File.Exists(yol))
        {
            var yedek = Path.Combine(Path.GetDirectoryName(yol)!,
                $"{Path.GetFileNameWithoutExtension(yol)}.yedek-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(yol)}");
            File.Copy(yol, yedek, overwrite: true);
            metin.AppendLine($"Önceki içeriğin yedeği: {yedek}");
        }
        await File.WriteAllTextAsync(yol, icerik, iptal);
        metin.Insert(0, $"Yazıldı: {yol} ({new FileInfo(yol).Length} bayt)\n");

        if (Mantik(args, "masaustune_koy", true))
        {
            try { metin.Append($"Masaüstüne kısayol kondu: {Platform.Kisayol(yol, Path.GetFileName(yol))}"); }
            catch (Exception ex) { metin.Append($"Masaüstüne kısayol konamadı: {ex.Message}"); }
        }
        return new Sonuc(true, metin.ToString().TrimEnd(), $"Dosya yazıldı: {yol}");
    }

    private static Sonuc DosyaListele(JsonElement args)
    {
        var klasor = Platform.YolCoz(Metin(args, "klasor"));
        var ogeler = new DirectoryInfo(klasor)
            .EnumerateFileSystemInfos(SecimlikMetin(args, "desen") ?? "*")
            .OrderBy(o => o is FileInfo)
            .ThenBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var metin = new StringBuilder($"{klasor} ({ogeler.Count} öğe)\n");
        foreach (var oge in ogeler.Take(EnFazlaOge))
        {
            var tarih = oge.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
            metin.AppendLine(oge switch
            {
                DirectoryInfo => $"[klasör] {oge.Name}  {tarih}",
                FileInfo dosya when Platform.KisayolMu(dosya) => $"[kısayol] {oge.Name}  {tarih}",
                FileInfo dosya => $"{oge.Name}  {Boyut(dosya.Length)}  {tarih}",
                _ => oge.Name,
            });
        }
        if (ogeler.Count > EnFazlaOge)
            metin.AppendLine($"… ve {ogeler.Count - EnFazlaOge} öğe daha");
        return new Sonuc(true, metin.ToString().TrimEnd(), $"Klasör listelendi: {klasor}");
    }

    private static Sonuc Ac(JsonElement args)
    {
        var hedef = Metin(args, "hedef").Trim();
        if (!hedef.Contains("://", StringComparison.Ordinal))
        {
            var yol = Platform.YolCoz(hedef);
            if (File.Exists(yol) || Directory.Exists(yol))
                hedef = yol;
        }

        var baslangic = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(hedef) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [hedef]) { UseShellExecute = false };
        using var _ = Process.Start(baslangic);
        return new Sonuc(true, $"Açıldı: {hedef}", $"Açıldı: {hedef}");
    }

    private static Sonuc Kisayol(JsonElement args)
    {
        var hedef = Platform.YolCoz(Metin(args, "hedef"));
        if (!File.Exists(hedef) && !Directory.Exists(hedef))
            return new Sonuc(false, $"Hedef bulunamadı: {hedef}", $"Kısayol konamadı, hedef yok: {hedef}");
        var ad = SecimlikMetin(args, "ad") ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(hedef));
        var kisayol = Platform.Kisayol(hedef, ad);
        return new Sonuc(true, $"Masaüstüne kısayol kondu: {kisayol}", $"Masaüstüne kısayol kondu: {Path.GetFileName(kisayol)}");
    }

    private Sonuc IsBaslat(JsonElement args)
    {
        var komut = Metin(args, "komut");
        var surec = new Process
        {
            StartInfo = Platform.KabukBilgisi(komut, SecimlikMetin(args, "calisma_klasoru") ?? string.Empty),
        };
        surec.Start();
        var no = "is-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3));
        var iş = new ArkaPlanIsi(no, komut, surec);
        surec.OutputDataReceived += (_, e) => Ekle(iş.Cikti, e.Data, IsCiktisiSiniri);
        surec.ErrorDataReceived += (_, e) => Ekle(iş.Cikti, e.Data, IsCiktisiSiniri);
        surec.BeginOutputReadLine();
        surec.BeginErrorReadLine();
        _isler[no] = iş;
        return new Sonuc(true, $"İş arka planda başlatıldı. İş numarası: {no}. Sonucuna pc_is_durumu ile bak.",
            $"Arka planda iş başlatıldı ({no}): {Kisalt(komut)}");
    }

    private async Task<Sonuc> IsDurumuAsync(JsonElement args, CancellationToken iptal)
    {
        var no = Metin(args, "is_no").Trim();
        if (!_isler.TryGetValue(no, out var iş))
            return new Sonuc(false, $"Böyle bir iş yok: {no}", $"Bilinmeyen iş soruldu: {no}");

        using var sinir = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        // A finished job gets a moment for its last output lines to arrive.
        sinir.CancelAfter(TimeSpan.FromSeconds(iş.Surec.HasExited ? 2 : Math.Clamp(Sayi(args, "bekle_saniye", 0), 0, 40)));
        try { await iş.Surec.WaitForExitAsync(sinir.Token); }
        catch (OperationCanceledException) when (!iptal.IsCancellationRequested) { }

        string durum;
        var basarili = true;
        if (!iş.Surec.HasExited)
            durum = $"İş sürüyor. Geçen süre: {Sure(DateTime.Now - iş.Baslangic)}.";
        else
        {
            var kod = iş.Surec.ExitCode;
            basarili = kod == 0 && !iş.Durduruldu;
            durum = (iş.Durduruldu ? "İş durduruldu." : "İş bitti.") +
                    $" Çıkış kodu: {kod}. Süre: {Sure(iş.Surec.ExitTime - iş.Baslangic)}.";
        }
        var cikti = CiktiMetni(iş.Cikti);
        var son = cikti.Length > 4000 ? "…" + cikti[^4000..] : cikti;
        return new Sonuc(basarili, $"{no}: {durum}\nKomut: {iş.Komut}\nÇıktının sonu:\n{son}",
            $"İşin durumuna bakıldı ({no}): {(iş.Surec.HasExited ? "bitti" : "sürüyor")}");
    }

    private Sonuc IsDurdur(JsonElement args)
    {
        var no = Metin(args, "is_no").Trim();
        if (!_isler.TryGetValue(no, out var iş))
            return new Sonuc(false, $"Böyle bir iş yok: {no}", $"Bilinmeyen iş durdurulmak istendi: {no}");
        if (iş.Surec.HasExited)
            return new Sonuc(true, $"{no} zaten bitmişti (çıkış kodu {iş.Surec.ExitCode}).", $"İş zaten bitmişti: {no}");

        iş.Durduruldu = true;
        iş.Surec.Kill(entireProcessTree: true);
        return new Sonuc(true, $"{no} durduruldu; iş yarıda kaldı.", $"Arka plandaki iş durduruldu: {no}");
    }

    private static string Metin(JsonElement args, string ad, bool bosOlabilir = false) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(ad, out var deger) &&
        deger.ValueKind == JsonValueKind.String && (bosOlabilir || !string.IsNullOrWhiteSpace(deger.GetString()))
            ? deger.GetString()!
            : throw new EksikArgumanHatasi(ad);

    private static string? SecimlikMetin(JsonElement args, string ad) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(ad, out var deger) &&
        deger.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(deger.GetString())
            ? deger.GetString()
            : null;

    private static int Sayi(JsonElement args, string ad, int varsayilan)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(ad, out var deger))
            return varsayilan;
        if (deger.ValueKind == JsonValueKind.Number && deger.TryGetDouble(out var sayi))
            return (int)sayi;
        return deger.ValueKind == JsonValueKind.String && int.TryParse(deger.GetString(), out var metinSayi)
            ? metinSayi
            : varsayilan;
    }

    private static bool Mantik(JsonElement args, string ad, bool varsayilan)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(ad, out var deger))
            return varsayilan;
        return deger.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(deger.GetString(), out var b) => b,
            _ => varsayilan,
        };
    }

    private static void Ekle(StringBuilder cikti, string? satir, int sinir = int.MaxValue)
    {
        if (satir is null) return;
        lock (cikti)
        {
            cikti.AppendLine(satir);
            if (cikti.Length > sinir)
                cikti.Remove(0, cikti.Length - sinir);
        }
    }

    private static string CiktiMetni(StringBuilder cikti)
    {
        lock (cikti)
            return cikti.ToString().TrimEnd();
    }

    /// <summary>Çok uzun çıktının başını ve sonunu bırakır.</summary>
    private static string Kirp(string metin) => metin.Length <= EnFazlaCikti
        ? metin
        : metin[..(EnFazlaCikti / 2)] + $"\n… ({metin.Length - EnFazlaCikti} karakter atlandı) …\n" + metin[^(EnFazlaCikti / 2)..];

    private static string Kisalt(string metin)
    {
        var tekSatir = metin.ReplaceLineEndings(" ").Trim();
        return tekSatir.Length > 80 ? tekSatir[..80] + "…" : tekSatir;
    }

    private static string Sure(TimeSpan sure) =>
        sure.TotalMinutes >= 1 ? $"{(int)sure.TotalMinutes} dk {sure.Seconds} sn" : $"{sure.TotalSeconds:0.#} sn";

    private static string Gb(long bayt) => (bayt / 1024d / 1024 / 1024).ToString("0.#");

    private static string Boyut(long bayt) => bayt switch
    {
        < 1024 => $"{bayt} B",
        < 1024 * 1024 => $"{bayt / 1024d:0.#} KB",
        _ => $"{bayt / 1024d / 1024:0.#} MB",
    };
}
