using System.IO;
using System.Text.RegularExpressions;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Kullanıcı sözlüğü (kullanicisozluk.txt): her satır bir kural, <c>yanlış => doğru</c>;
/// <c>#</c> ile başlayan satırlar açıklamadır. Kurallar tam kelimelere, büyük/küçük harf
/// gözetmeden uygulanır.
/// </summary>
public sealed class OfisSozlugu(string? yol)
{
    readonly string _yol = yol ?? Path.Combine(ClientSettings.Directory, "kullanicisozluk.txt");

    /// <summary>Dosyanın şu anki metni; dosya yoksa boş.</summary>
    public string Sozluk
    {
        get
        {
            try { return File.Exists(_yol) ? File.ReadAllText(_yol) : string.Empty; }
            catch (IOException) { return string.Empty; }
        }
    }

    public string Duzelt(string metin)
    {
        foreach (var satir in Sozluk.Split('\n'))
        {
            var kural = satir.Trim();
            var ayrac = kural.IndexOf("=>", StringComparison.Ordinal);
            if (kural.StartsWith('#') || ayrac <= 0)
                continue;
            var yanlis = kural[..ayrac].Trim();
            var dogru = kural[(ayrac + 2)..].Trim();
            if (yanlis.Length == 0)
                continue;
            metin = Regex.Replace(metin, $@"(?<!\w){Regex.Escape(yanlis)}(?!\w)", dogru.Replace("$", "$$"),
                RegexOptions.IgnoreCase);
        }
        return metin;
    }
}
