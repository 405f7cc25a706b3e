using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SesliAsistan.Ajan;

/// <summary>
/// Kullanıcının sertifika deposundaki (CurrentUser\My) bu bilgisayara ait istemci sertifikası.
/// </summary>
public static class IstemciSertifikasi
{
    /// <summary>
    /// <c>CN=masaustu:{cihazId}</c> sertifikalarından özel anahtarı olan ve şu an geçerli olanı
    /// (birden çoksa en geç sona ereni) döndürür; yoksa null. Döneni çağıran kapatır.
    /// </summary>
    public static X509Certificate2? Bul(string cihazId)
    {
        if (string.IsNullOrWhiteSpace(cihazId))
            return null;

        X509Certificate2Collection sertifikalar;
        try
        {
            using var depo = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            depo.Open(OpenFlags.ReadOnly);
            sertifikalar = depo.Certificates;
        }
        catch (CryptographicException)
        {
            return null;
        }

        var simdi = DateTime.Now;
        var secilen = sertifikalar
            .Where(s => s.GetNameInfo(X509NameType.SimpleName, false) == "masaustu:" + cihazId &&
                        s.HasPrivateKey && s.NotBefore <= simdi && simdi <= s.NotAfter)
            .MaxBy(s => s.NotAfter);
        foreach (var sertifika in sertifikalar)
        {
            if (!ReferenceEquals(sertifika, secilen))
                sertifika.Dispose();
        }
        return secilen;
    }
}
