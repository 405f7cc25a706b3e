/*
 * Builds the catalogue of tools the agent offers, once, when the class is first initialized. Each
 * entry pairs a name from the constants below with a Turkish description and a parameter schema
 * produced by Nesne. Hepsi is the full list. Mac and Linux are derived from it by UnixListesi,
 * which rewrites only the shell tool and the background-job tool so they name zsh or bash instead
 * of PowerShell, and returns every other entry as the same instance. Icin picks a list by exact,
 * case-sensitive match: "macos" and "linux" get their own lists, and anything else, including null
 * or "MacOS", gets Hepsi. Tanimli searches Hepsi only, which gives the same answer on every system
 * because the derived lists keep all the names.
 */
using System.Text.Json.Nodes;

namespace SesliAsistan.Protocol.Araclar;

/// <summary>
/// Agent'ın görünür yetenekleri.
///
/// İşletim sistemine göre *değişebilirler*: Mac'te PowerShell yoktur.
/// <see cref="Icin"/> Windows'ta hiçbir şeyi değiştirmiyor.
/// </summary>
public static class AracKatalogu
{
    /// <summary>
    /// These exact strings are the Ad values in Hepsi. Tanimli and the switch in UnixListesi
    /// compare against them with ordinal string equality, so changing one renames the tool
    /// everywhere it is matched.
    /// </summary>
    public const string Bilgi = "pc_bilgi";
    /// <summary>
    /// Kabuk is one of the two names UnixListesi rewrites: on Mac and Linux its whole description
    /// and its komut schema are replaced.
    /// </summary>
    public const string Kabuk = "pc_kabuk";
    public const string DosyaOku = "pc_dosya_oku";
    public const string DosyaYaz = "pc_dosya_yaz";
    public const string DosyaListele = "pc_dosya_listele";
    public const string Ac = "pc_ac";
    public const string Kisayol = "pc_masaustune_kisayol";
    /// <summary>
    /// IsBaslat is the other rewritten entry. There only the exact word "PowerShell" in its
    /// description is swapped for the shell name, so text spelling it any other way stays
    /// unchanged.
    /// </summary>
    public const string IsBaslat = "pc_is_baslat";
    public const string IsDurumu = "pc_is_durumu";
    public const string IsDurdur = "pc_is_durdur";

    /// <summary>
    /// Must stay above Mac and Linux. Static initializers run in text order and UnixListesi reads
    /// Hepsi, so moving those two above this would hand Select a null source and fail type
    /// initialization. Each entry is built from a name, a description and a schema. Bilgi passes no
    /// fields, so its schema has empty properties and an empty required array.
    /// </summary>
    public static IReadOnlyList<AracTanimi> Hepsi { get; } =
    [
        new(Bilgi,
            "Kullanıcının bilgisayarı hakkında temel bilgi: işletim sistemi, " +
            "bilgisayar adı, kullanıcı adı, saat, disk doluluğu, belge ve " +
            "masaüstü klasörlerinin tam yolu. Bir yol tahmin etmeden önce bunu çağır.",
            Nesne()),

        new(Kabuk,
            "Kullanıcının bilgisayarında PowerShell komutu çalıştırır ve " +
            "çıktısını döner. Asıl aracın budur: program açma, kurulum, " +
            "Excel/Outlook otomasyonu (COM), dosya işlemleri, ağ, servisler — " +
            "hepsi buradan yapılır. " +
            "Çıktı, standart çıktı ve hata birlikte, çıkış koduyla birlikte döner. " +
            "Komutun gerçekten çalıştığını çıkış kodundan doğrula; 0 dışında bir " +
            "kod başarısızlıktır. " +
            "Komut 45 SANİYEDE DURDURULUR. 30 saniyeyi aşabilecek işler (büyük " +
            "kopyalama ya da taşıma, sıkıştırma, kurulum, indirme, tarama, çok " +
            "dosyalı dönüştürme) için bunu değil pc_is_baslat kullan. " +
            "Çok uzun çıktının yalnızca başı ve sonu döner. " +
            "Bu komutla bir DOSYA oluşturduysan ya da değiştirdiysen, hemen ardından " +
            "pc_masaustune_kisayol çağır: kullanıcı dosyayı masaüstünde görsün, aramak " +
            "zorunda kalmasın.",
            Nesne(("komut", "string", "Çalıştırılacak PowerShell komutu.", true),
                  ("calisma_klasoru", "string",
                   "Komutun çalışacağı klasör. Boşsa kullanıcının ana klasörü.", false))),

        new(DosyaOku,
            "Kullanıcının bilgisayarındaki bir metin dosyasını okur. " +
            "Kabuk üzerinden okumaya göre daha güvenilirdir: kodlama ve tırnak sorunları çıkmaz.",
            Nesne(("yol", "string", "Dosyanın tam yolu.", true),
                  ("en_fazla_satir", "integer",
                   "Okunacak en fazla satır sayısı. Boşsa 2000.", false))),

        new(DosyaYaz,
            "Kullanıcının bilgisayarına metin dosyası yazar. Dosya zaten varsa " +
            "ÜSTÜNE YAZMADAN ÖNCE yanına tarihli bir yedek bırakılır; bu " +
            "kendiliğinden olur, ayrıca istemene gerek yok. Yedeğin adı sonuçta " +
            "bildirilir; kullanıcı 'geri al' derse o dosyayı geri kopyalarsın. " +
            "Dosyanın kısayolu da kendiliğinden masaüstüne konur, kullanıcı " +
            "sonucu görsün diye.",
            Nesne(("yol", "string", "Yazılacak dosyanın tam yolu.", true),
                  ("icerik", "string", "Dosyanın yeni içeriği (tamamı).", true),
                  ("masaustune_koy", "boolean",
                   "Varsayılan true. Yalnızca kullanıcının görmesi gerekmeyen " +
                   "ara/geçici dosyalarda false yap; masaüstü gereksiz simgeyle dolmasın.",
                   false))),

        new(DosyaListele,
            "Kullanıcının bilgisayarındaki bir klasörün içeriğini listeler: " +
            "ad, boyut, değiştirilme tarihi.",
            Nesne(("klasor", "string", "Listelenecek klasörün tam yolu.", true),
                  ("desen", "string", "Dosya adı deseni, örn. *.xlsx. Boşsa hepsi.", false))),

        new(Ac,
            "Kullanıcının bilgisayarında bir dosyayı, klasörü, programı ya da " +
            "web adresini varsayılan uygulamasıyla açar — kullanıcının " +
            "ekranında görünür. Kullanıcı 'aç', 'göster', 'çal' dediğinde " +
            "bunu kullan.",
            Nesne(("hedef", "string",
                   "Dosya yolu, klasör yolu, program adı ya da https:// ile " +
                   "başlayan adres.", true))),

        new(Kisayol,
            "Bir dosyanın ya da klasörün kısayolunu kullanıcının MASAÜSTÜNE koyar; " +
            "kullanıcı yaptığın işi hemen görsün ve bulabilsin diye. Bir dosya " +
            "OLUŞTURDUĞUNDA ya da DEĞİŞTİRDİĞİNDE bunu çağır — kullanıcı dosyanın " +
            "nerede olduğunu aramak zorunda kalmasın. Aynı adlı kısayol varsa " +
            "yenisiyle değiştirilir, masaüstü kalabalıklaşmaz.",
            Nesne(("hedef", "string",
                   "Kısayolun işaret edeceği dosya ya da klasörün tam yolu.", true),
                  ("ad", "string",
                   "Kısayolun masaüstünde görünecek adı. Boşsa dosyanın kendi adı.", false))),

        new(IsBaslat,
            "Uzun sürebilecek bir PowerShell komutunu kullanıcının bilgisayarında " +
            "ARKA PLANDA başlatır ve hemen iş numarasını döner. İş bu konuşma " +
            "bitse de sürer; süre sınırı yoktur. 30 saniyeyi aşabilecek her iş " +
            "için pc_kabuk yerine bunu kullan: büyük kopyalama/taşıma, sıkıştırma, " +
            "kurulum, indirme, virüs taraması, çok sayıda dosyayı dönüştürme. " +
            "Başlattıktan sonra pc_is_durumu ile sonucuna bak.",
            Nesne(("komut", "string", "Çalıştırılacak PowerShell komutu.", true),
                  ("calisma_klasoru", "string",
                   "Komutun çalışacağı klasör. Boşsa kullanıcının ana klasörü.", false))),

        new(IsDurumu,
            "pc_is_baslat ile başlatılmış işin durumunu verir: sürüyor mu, " +
            "bittiyse çıkış kodu, geçen süre ve çıktının sonu. bekle_saniye " +
            "verirsen iş o süre içinde biterse hemen, bitmezse süre dolunca " +
            "döner. İş uzun sürüyorsa üst üste çağırıp bekleme: kullanıcıya işin " +
            "arka planda sürdüğünü söyle, sorduğunda yeniden bak. İş bitmeden " +
            "\"yaptım\" deme.",
            Nesne(("is_no", "string", "pc_is_baslat'ın döndüğü iş numarası, örn. is-3fa2c1.", true),
                  ("bekle_saniye", "integer",
                   "İşin bitmesini en fazla kaç saniye bekle (0-40). Boşsa beklemez.", false))),

        new(IsDurdur,
            "Arka plandaki bir işi durdurur. Yalnızca kullanıcı iptal isterse ya " +
            "da iş yanlış başlatıldıysa kullan; iş yarıda kalır.",
            Nesne(("is_no", "string", "Durdurulacak işin numarası.", true))),
    ];

    /// <summary>
    /// Builds a JSON-Schema-style object from (name, type, description, required) tuples. For
    /// example, the DosyaOku call with yol (required) and en_fazla_satir (optional) yields
    /// properties holding both fields and a required array of ["yol"].
    /// </summary>
    private static JsonObject Nesne(
        params (string alan, string tip, string aciklama, bool zorunlu)[] alanlar)
    {
        // Fresh nodes are made on every call, so no two schemas share a node; a JsonNode already
        // attached to one parent cannot be added to another.
        var ozellikler = new JsonObject();
        var zorunlular = new JsonArray();
        foreach (var (alan, tip, aciklama, zorunlu) in alanlar)
        {
            // Assigning by key replaces an earlier field of the same name, so a duplicate keeps
            // only the last type and description, while required may then list it twice.
            ozellikler[alan] = new JsonObject { ["type"] = tip, ["description"] = aciklama };
            // Required names are appended in argument order.
            if (zorunlu)
                zorunlular.Add(alan);
        }

        // The required array is always present, empty when no field is required.
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = ozellikler,
            ["required"] = zorunlular,
        };
    }

    /// <summary>
    /// Bu adda bir yetenek var mı.
    /// </summary>
    public static bool Tanimli(string ad) => Hepsi.Any(a => a.Ad == ad);

    /// <summary>
    /// Bu işletim sisteminde çalışan agent'ta olabilecek yetenekler.
    /// </summary>
    public static IReadOnlyList<AracTanimi> Icin(string isletimSistemi) =>
        isletimSistemi switch
        {
            "macos"   => Mac,
            "linux"   => Linux,
            _        => Hepsi,
        };

    /// <summary>
    /// Built once from Hepsi with zsh. The shell entry's description becomes "Kullanıcının Mac'inde
    /// zsh komutu çalıştırır..." and IsBaslat's reads "...bir zsh komutunu...". All other entries
    /// are the same instances as in Hepsi and share their schema objects, so mutating a schema node
    /// changes it in every list.
    /// </summary>
    private static IReadOnlyList<AracTanimi> Mac { get; } = UnixListesi(
        "Mac'inde", "zsh",
        "program açma, kurulum, Office/Mail/Finder otomasyonu (osascript ile " +
        "AppleScript), dosya işlemleri, ağ");

    /// <summary>
    /// Same derivation with bash and a shorter example list without osascript. ToList materializes
    /// it once here, so Icin returns this stored list rather than rebuilding it.
    /// </summary>
    private static IReadOnlyList<AracTanimi> Linux { get; } = UnixListesi(
        "Linux bilgisayarında", "bash",
        "program açma, kurulum, dosya işlemleri, ağ, servisler");

    /// <summary>
    /// Aynı katalog, ama PowerShell'in olmadığı yerde: kabuk Mac'te zsh,
    /// Linux'ta bash yazar.
    /// </summary>
    private static IReadOnlyList<AracTanimi> UnixListesi(
        string nerede, string kabuk, string islerOrnegi) => Hepsi.Select(a => a.Ad switch
    {
        Kabuk =>
            a with
            {
                Aciklama = $"Kullanıcının {nerede} {kabuk} komutu çalıştırır ve çıktısını döner. " +
                    $"Asıl aracın budur: {islerOrnegi} — hepsi buradan yapılır. PowerShell YOKTUR. " +
                    "Çıktı, standart çıktı ve hata birlikte, çıkış koduyla birlikte döner. " +
                    "Komutun gerçekten çalıştığını çıkış kodundan doğrula; 0 dışında bir " +
                    "kod başarısızlıktır. " +
                    "Komut 45 SANİYEDE DURDURULUR. 30 saniyeyi aşabilecek işler için bunu " +
                    "değil pc_is_baslat kullan. " +
                    "Çok uzun çıktının yalnızca başı ve sonu döner. " +
                    "Bir DOSYA oluşturduysan ya da değiştirdiysen ardından " +
                    "pc_masaustune_kisayol çağır.",
                Sema = Nesne(("komut", "string", $"Çalıştırılacak {kabuk} komutu.", true),
                             ("calisma_klasoru", "string",
                              "Komutun çalışacağı klasör. Boşsa kullanıcının ana klasörü.", false)),
            },
        IsBaslat =>
            a with
            {
                Aciklama = a.Aciklama.Replace("PowerShell", kabuk, StringComparison.Ordinal),
                Sema = Nesne(("komut", "string", $"Çalıştırılacak {kabuk} komutu.", true),
                             ("calisma_klasoru", "string",
                              "Komutun çalışacağı klasör. Boşsa kullanıcının ana klasörü.", false)),
            },
        _ => a,
    }).ToList();
}
