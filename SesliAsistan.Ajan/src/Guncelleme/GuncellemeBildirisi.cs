/*
 * Reads, checks and writes a signed update manifest. The manifest travels as an envelope: a JSON
 * object holding the manifest text under "icerik" and a base64 Ed25519 signature of that text's
 * UTF-8 bytes under "imza". On the publishing side, TohumUret makes a seed, AcikAnahtarUret
 * derives the public key from it, and Imzala serializes the packages through IcerikMetni and signs
 * them. On the client side, Dogrula verifies the signature over the exact received text before
 * parsing it into packages with PaketCoz, and Yenisi then offers a platform's package only when
 * its build is newer. Format, signature and content failures inside Dogrula are reported as
 * GuncellemeBildirisiHatasi.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SesliAsistan.Ajan.Guncelleme;

/// <summary>Bir paketin istemciye ulaşan tarifi.</summary>
public sealed record GuncellemePaketi(string Surum, int Derleme, Uri Adres, long Boyut, string Sha256)
{
    /// <summary>
    /// Takes the last path segment and unescapes it, so an address ending in "b%20c.zip" gives "b
    /// c.zip".
    /// </summary>
    public string DosyaAdi => Uri.UnescapeDataString(Adres.Segments[^1]);
}

public sealed class GuncellemeBildirisiHatasi(string mesaj) : Exception(mesaj);

/// <summary>
/// Holds the packages keyed by platform name, where each key matches a value of Platform.Ad such as
/// "windows" or "linux".
/// </summary>
public sealed class GuncellemeBildirisi(IReadOnlyDictionary<string, GuncellemePaketi> paketler)
{
    /// <summary>
    /// This is the default base64 Ed25519 verification key, used when Dogrula gets no key.
    /// ImzaTutuyor rejects any key that does not decode to exactly 32 bytes.
    /// </summary>
    public const string AcikAnahtar = "XR7HRnPqhKROsYVCwDE2oTYcT/VosIN/13J8afNRsYo=";

    public IReadOnlyDictionary<string, GuncellemePaketi> Paketler { get; } = paketler;

    /// <summary>
    /// Offers a package only when its build is strictly newer. If the running build is 41 and the
    /// manifest has 42, the package is returned; with 42 and 42, or with no entry for the platform,
    /// the result is null.
    /// </summary>
    public GuncellemePaketi? Yenisi(string platform, int calisanDerleme) =>
        Paketler.TryGetValue(platform, out var paket) && paket.Derleme > calisanDerleme ? paket : null;

    /// <summary>Zarfı ayrıştırıp imzayı denetler; en sonunda bildiriyi okuyup döndürür.</summary>
    public static GuncellemeBildirisi Dogrula(string zarfMetni, string? acikAnahtar = null)
    {
        string icerik;
        byte[] imza;
        try
        {
            // A non-object root such as an array becomes null here and then falls into the
            // FormatException branch below.
            var zarf = JsonNode.Parse(zarfMetni) as JsonObject;
            // GetValue<string> throws InvalidOperationException when the property is not a JSON
            // string, which is why that exception type is caught below.
            icerik = zarf?["icerik"]?.GetValue<string>() ?? throw new FormatException();
            var imzaMetni = zarf?["imza"]?.GetValue<string>() ?? throw new FormatException();
            imza = Convert.FromBase64String(imzaMetni);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            throw new GuncellemeBildirisiHatasi("Bildirinin biçimi tanınmadı.");
        }

        // The signature is checked over the envelope's content string byte for byte, before
        // anything in it is parsed. The text is never re-serialized, so a change to formatting
        // options cannot invalidate envelopes that were already signed.
        if (!ImzaTutuyor(Encoding.UTF8.GetBytes(icerik), imza,
                     Convert.FromBase64String(acikAnahtar ?? AcikAnahtar)))
            throw new GuncellemeBildirisiHatasi("Bildirinin imzası tutmuyor.");

        try
        {
            var paketler = new Dictionary<string, GuncellemePaketi>();
            // Any missing "paketler" object, non-object entry or wrong value type throws here. The
            // generic catch below turns it into the "could not be read" error, while validation
            // errors from PaketCoz are rethrown unchanged.
            foreach (var (platform, dugum) in JsonNode.Parse(icerik)!["paketler"]!.AsObject())
                paketler[platform] = PaketCoz(dugum!.AsObject());
            return new GuncellemeBildirisi(paketler);
        }
        catch (GuncellemeBildirisiHatasi) { throw; }
        catch (Exception)
        {
            throw new GuncellemeBildirisiHatasi("Bildirinin içeriği okunamadı.");
        }
    }

    /// <summary>
    /// Every field is required, and a missing one throws through the null-forgiving access. The
    /// hash is lowercased so that the stored value and the one written back by IcerikMetni always
    /// use one case.
    /// </summary>
    private static GuncellemePaketi PaketCoz(JsonObject json)
    {
        var adres = new Uri(json["adres"]!.GetValue<string>(), UriKind.Absolute);
        var sha256 = json["sha256"]!.GetValue<string>().ToLowerInvariant();
        var paket = new GuncellemePaketi(json["surum"]!.GetValue<string>(),
                          json["derleme"]!.GetValue<int>(),
                          adres,
                          json["boyut"]!.GetValue<long>(),
                          sha256);

        // The hash must have exactly 64 hex digits, which is 32 bytes. Only HTTPS addresses and
        // positive sizes are accepted.
        var gecerliSha = sha256.Length == 64 && sha256.All(Uri.IsHexDigit);
        if (adres.Scheme != Uri.UriSchemeHttps || paket.Boyut <= 0 || !gecerliSha)
            throw new GuncellemeBildirisiHatasi("Bildirideki paket bilgisi geçersiz.");
        return paket;
    }

    public string IcerikMetni()
    {
        var paketler = new JsonObject();
        // Platforms are ordered by ordinal key so that the same packages always produce the same
        // text. This keeps the output of Imzala reproducible.
        foreach (var (platform, paket) in Paketler.OrderBy(x => x.Key, StringComparer.Ordinal))
            paketler[platform] = new JsonObject
            {
                ["surum"] = paket.Surum,
                ["derleme"] = paket.Derleme,
                ["adres"] = paket.Adres.AbsoluteUri,
                ["boyut"] = paket.Boyut,
                ["sha256"] = paket.Sha256,
            };

        return new JsonObject { ["paketler"] = paketler }.ToJsonString(Yazim);
    }

    /// <summary>Bildiriyi imzalayıp zarf olarak paketler.</summary>
    public string Imzala(byte[] tohum)
    {
        // The exact text that is signed is later embedded as a string in the envelope, so the
        // verifier sees the same bytes.
        var icerik = IcerikMetni();
        var imzalayan = new Ed25519Signer();
        // The private key is read as 32 bytes starting at offset 0 of the seed.
        imzalayan.Init(forSigning: true, new Ed25519PrivateKeyParameters(tohum, 0));
        var mesaj = Encoding.UTF8.GetBytes(icerik);
        imzalayan.BlockUpdate(mesaj, 0, mesaj.Length);
        var imza = imzalayan.GenerateSignature();

        return new JsonObject { ["icerik"] = icerik, ["imza"] = Convert.ToBase64String(imza) }
            .ToJsonString(Yazim);
    }

    public static string AcikAnahtarUret(byte[] tohum)
    {
        var anahtar = new Ed25519PrivateKeyParameters(tohum, 0);
        // Returns the public key in the base64 form expected by Dogrula's acikAnahtar parameter
        // and by AcikAnahtar.
        return Convert.ToBase64String(anahtar.GeneratePublicKey().GetEncoded());
    }

    /// <summary>Özel anahtar için rastgele 32 baytlık tohum üretir.</summary>
    public static byte[] TohumUret() => RandomNumberGenerator.GetBytes(32);

    private static bool ImzaTutuyor(byte[] mesaj, byte[] imza, byte[] acik)
    {
        // Bad lengths return false instead of reaching the key constructor and the verifier.
        if (acik.Length != 32 || imza.Length != 64) return false;

        var dogrulayan = new Ed25519Signer();
        dogrulayan.Init(forSigning: false, new Ed25519PublicKeyParameters(acik, 0));
        dogrulayan.BlockUpdate(mesaj, 0, mesaj.Length);
        return dogrulayan.VerifySignature(imza);
    }

    /// <summary>
    /// Used for both the content and the envelope. It writes indented output with "\n" line
    /// endings, and the relaxed encoder leaves non-ASCII characters such as Turkish letters
    /// unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Yazim = new()
    {
        WriteIndented = true,
        NewLine = "\n",
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
