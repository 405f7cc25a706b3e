using System.IO;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Otomatik model seçimi açıkken boş ya da kaybolmuş model yollarını whisper-server'ın yanındaki
/// ggml modelleriyle doldurur: ana model için en büyüğü, önizleme için en küçük diğeri.
/// </summary>
public static class WhisperModelSecici
{
    public static void Uygula(ClientSettings ayarlar)
    {
        if (!ayarlar.WhisperModelOtomatik || string.IsNullOrWhiteSpace(ayarlar.WhisperExePath))
            return;
        var klasor = Path.GetDirectoryName(ayarlar.WhisperExePath);
        if (string.IsNullOrEmpty(klasor) || !Directory.Exists(klasor))
            return;

        var modeller = new[] { klasor, Path.Combine(klasor, "models") }
            .Where(Directory.Exists)
            .SelectMany(k => new DirectoryInfo(k).EnumerateFiles("ggml*.bin"))
            .OrderByDescending(m => m.Length)
            .ToList();
        if (modeller.Count == 0)
            return;

        if (Yok(ayarlar.WhisperModelPath))
            ayarlar.WhisperModelPath = modeller[0].FullName;
        if (Yok(ayarlar.WhisperPreviewModelPath) && modeller.LastOrDefault(m => m.FullName != ayarlar.WhisperModelPath) is { } kucuk)
            ayarlar.WhisperPreviewModelPath = kucuk.FullName;
    }

    static bool Yok(string yol) => string.IsNullOrWhiteSpace(yol) || !File.Exists(yol);
}
