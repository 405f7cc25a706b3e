using System.Security.Cryptography;
using SesliAsistan.Ajan.Guncelleme;

// Güncellemeyi yayımlayan taraf: paket için imzalı bildiri yapar ve geri doğrular.
// Kullanım: dotnet run --project ornek -- <paket dosyası> <sürüm> <derleme>
if (args.Length < 3 || !int.TryParse(args[2], out var derleme))
{
    Console.Error.WriteLine("Kullanım: dotnet run --project ornek -- <paket dosyası> <sürüm> <derleme>");
    return 1;
}

var dosya = args[0];
var bayt = await File.ReadAllBytesAsync(dosya);
var tohum = GuncellemeBildirisi.TohumUret();
var acikAnahtar = GuncellemeBildirisi.AcikAnahtarUret(tohum);

var paket = new GuncellemePaketi(args[1], derleme,
    new Uri("https://guncelleme.example/indir/" + Uri.EscapeDataString(Path.GetFileName(dosya))),
    bayt.Length, Convert.ToHexStringLower(SHA256.HashData(bayt)));
var zarf = new GuncellemeBildirisi(new Dictionary<string, GuncellemePaketi> { ["windows"] = paket })
    .Imzala(tohum);

var dogrulanan = GuncellemeBildirisi.Dogrula(zarf, acikAnahtar);
Console.WriteLine(zarf);
Console.WriteLine("Açık anahtar: " + acikAnahtar);
Console.WriteLine("Yeni paket: " + dogrulanan.Yenisi("windows", 0));
return 0;
