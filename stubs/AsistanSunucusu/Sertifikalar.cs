// Stand-in: the account service's certificate authority, made anew at every start. Not the real CA.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SesliAsistan.AsistanSunucusu;

/// <summary>Bilgisayar ve telefon sertifikalarını imzalayan, başlangıçta üretilen CA (anahtarların hepsi P-256).</summary>
public sealed class Sertifikalar : IDisposable
{
    private readonly X509Certificate2 _ca;

    public Sertifikalar()
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest("CN=Ofis Sesli Asistan Istemci CA", anahtar, HashAlgorithmName.SHA256);
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        _ca = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    /// <summary>Bilgisayarın sertifikası: özel anahtarıyla, parolalı PKCS#12 (base64).</summary>
    public (string Pfx, string Seri, DateTimeOffset Bitis) Masaustu(string cihazId, string parola)
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest($"CN=masaustu:{cihazId}", anahtar, HashAlgorithmName.SHA256);
        using var sertifika = Imzala(istek).CopyWithPrivateKey(anahtar);
        return (Convert.ToBase64String(sertifika.Export(X509ContentType.Pfx, parola)), sertifika.SerialNumber, sertifika.NotAfter);
    }

    /// <summary>Telefonun sertifikası ve özel anahtarı, PEM olarak (P-256 anahtar QR kodunu küçük tutar).</summary>
    public (string Sertifika, string OzelAnahtar) Telefon(string cihazId)
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest($"CN=telefon:{cihazId}", anahtar, HashAlgorithmName.SHA256);
        using var sertifika = Imzala(istek);
        return (sertifika.ExportCertificatePem(), anahtar.ExportPkcs8PrivateKeyPem());
    }

    private X509Certificate2 Imzala(CertificateRequest istek)
    {
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        var seri = RandomNumberGenerator.GetBytes(16);
        seri[0] &= 0x7F;
        return istek.Create(_ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), seri);
    }

    public void Dispose() => _ca.Dispose();
}
