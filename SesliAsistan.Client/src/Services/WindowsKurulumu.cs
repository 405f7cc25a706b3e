/*
 * Ties the desktop client to the current Windows user. It decides whether setup is still needed,
 * and imports a server-issued PKCS#12 identity into the CurrentUser personal certificate store.
 * That identity's fields are copied into ClientSettings, and both the certificates and the
 * settings are cleared again on sign-out. It also copies the running exe into a per-user folder
 * under LocalApplicationData, strips its download zone stream, and creates Start menu and desktop
 * shortcuts through the WScript.Shell COM object. KuruluYereGec combines the copy, the shortcuts
 * and a Run-key entry, then starts the installed copy with --yeniden.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using SesliAsistan.Ajan;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Masaüstü uygulamasını Windows'a iliştirir: açılışta başlatma kaydı ve istemci
/// sertifikası; elle indirilmiş bir exe'yi kalıcı kuruluma taşır ve Başlat/Masaüstü
/// kısayolu oluşturur.
/// </summary>
public static class WindowsKurulumu
{
    /// <summary>
    /// Run key under HKEY_CURRENT_USER, so reading and writing it needs no elevation.
    /// </summary>
    private const string AcilisAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AcilisDegeri = "OfisSesliAsistan";

    /// <summary>Yeni sürüm ve otomatik kurulum yeri: kullanıcı klasörü, Windows sorması gerekmez.</summary>
    public static string KurulumKlasoru =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "OfisAsistan");

    public static string KuruluExe => Path.Combine(KurulumKlasoru, "OfisAsistan.exe");

    /// <summary>Anahtar ya da wss bağlantısı için istemci sertifikası eksikse kurulum gerekir.</summary>
    public static bool KurulumGerekli(ClientSettings ayarlar)
    {
        // A missing token always means setup is needed, before any certificate check.
        if (string.IsNullOrWhiteSpace(ayarlar.Token)) return true;
        if (ayarlar.SshEnabled || !ayarlar.ServerUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            return false;
        // A null result means no certificate was found for this device id.
        using var sertifika = IstemciSertifikasi.Bul(ayarlar.CihazId);
        return sertifika is null;
    }

    /// <summary>Sunucudan gelen kimliğin sertifikasını depoya ekler ve istemci ayarlarına aktarır.</summary>
    public static void KimlikYukle(BilgisayarKimligi kimlik, ClientSettings ayarlar)
    {
        // The PFX arrives base64-encoded; malformed input throws here, before the store or
        // settings change.
        var pfx = Convert.FromBase64String(kimlik.Pfx);
        // UserKeySet with PersistKeySet stores the private key in the user's key container, so it
        // outlives this disposed in-memory object.
        using (var sertifika = X509CertificateLoader.LoadPkcs12(pfx, kimlik.Parola,
                   X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet))
        {
            // Rejects a certificate without a private key, or whose subject lacks "CN=masaustu:"
            // plus this device id; nothing is written in that case.
            if (!sertifika.HasPrivateKey ||
                !sertifika.Subject.Contains("CN=masaustu:" + kimlik.CihazId, StringComparison.Ordinal))
                throw new InvalidDataException("Sunucudan gelen sertifika bu bilgisayara ait değil.");
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Removes other certificates for the same device id with a different thumbprint,
                // so the newly imported one replaces them.
                foreach (var old in store.Certificates.Where(s =>
                             s.Subject.Contains("CN=masaustu:" + kimlik.CihazId, StringComparison.Ordinal) &&
                             s.Thumbprint != sertifika.Thumbprint))
                {
                    store.Remove(old);
                }
                store.Add(sertifika);
            }
            // Settings change only after the store update succeeded. SshEnabled is turned off, so
            // KurulumGerekli then checks the certificate for wss URLs.
            ayarlar.ServerUrl = kimlik.Sunucu;
            ayarlar.Token = kimlik.Anahtar;
            ayarlar.CihazId = kimlik.CihazId;
            ayarlar.ClientName = kimlik.CihazAdi;
            ayarlar.SshEnabled = false;
            ayarlar.Save();
        }
    }

    public static void HesaptanCik(ClientSettings ayarlar)
    {
        // Certificate removal is best effort: store errors are swallowed and the settings below
        // are still cleared.
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // ToList snapshots the matches before removing them. Client-CA certificates with the
            // masaustu prefix are removed for every device id, not just this one.
            foreach (var cert in store.Certificates
                         .Where(s => s.Issuer.StartsWith("CN=Ofis Sesli Asistan Istemci CA", StringComparison.Ordinal) &&
                                     s.Subject.Contains("CN=masaustu:", StringComparison.Ordinal))
                         .ToList())
                store.Remove(cert);
        }
        catch { }
        ayarlar.Token = string.Empty;
        // A fresh ClientSettings supplies the default server URL; CihazId and ClientName are left
        // as they were.
        ayarlar.ServerUrl = new ClientSettings().ServerUrl;
        ayarlar.SshEnabled = false;
        ayarlar.Save();
    }

    public static bool AcilistaBaslat(string exeYolu)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(AcilisAnahtari);
            // The path is quoted so spaces in the profile path don't split the command line;
            // --acilis is added to the sign-in launch.
            key!.SetValue(AcilisDegeri, $"\"{exeYolu}\" --acilis");
            return true;
        }
        catch { return false; }
    }

    public static bool AcilistaBaslarMi()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AcilisAnahtari);
            // Only a non-empty string value counts; a missing key or value, or another value type,
            // yields false.
            return key?.GetValue(AcilisDegeri) is string s && s.Length > 0;
        }
        catch { return false; }
    }

    public static bool KuruluYerdenCalisiyor()
    {
        var yol = Environment.ProcessPath;
        // Both paths are normalised and compared case-insensitively; an unknown process path gives
        // false.
        return yol is not null &&
               string.Equals(Path.GetFullPath(yol), Path.GetFullPath(KuruluExe), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exe herhangi bir yerden (Downloads vb.) açılırsa kalıcı kuruluma kopyalar
    /// ve Başlat/Masaüstü kısayollarını oluşturur.
    /// Kurulum başarısızsa null döner.
    /// </summary>
    public static string? KendiniKur()
    {
        var yol = Environment.ProcessPath;
        // Returns null when the process path is unknown or doesn't end in .exe.
        if (yol is null || !yol.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            // When already running from the install folder, the copy is skipped, since it would
            // copy the file onto itself, but shortcuts are still recreated.
            if (!KuruluYerdenCalisiyor())
            {
                Directory.CreateDirectory(KurulumKlasoru);
                File.Copy(yol, KuruluExe, overwrite: true);
                IndirmeIsaretiniKaldir(KuruluExe);
            }
            KisayolOlustur(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "Ofis Asistan.lnk"));
            KisayolOlustur(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Ofis Asistan.lnk"));
            // Only copy failures return null; shortcut failures are swallowed inside
            // KisayolOlustur and still yield the installed path.
            return KuruluExe;
        }
        catch { return null; }
    }

    /// <summary>
    /// Çalışan exe kuruludan yeniyse ya da kurulu exe yoksa kuruluma taşır, kısayolu/açılış
    /// kaydını onarır ve kurulu exe'den yeniden başlar. Kurulum gerekiyorsa ya da zaten
    /// kurulu yerden çalışıyorsa bir şey yapmaz.
    /// </summary>
    public static bool KuruluYereGec(bool acilistan)
    {
        var yol = Environment.ProcessPath;
        // Does nothing and returns false unless the file name starts with OfisAsistan, it runs
        // outside the install folder, and setup is complete.
        if (yol is null || !Path.GetFileName(yol).StartsWith("OfisAsistan", StringComparison.OrdinalIgnoreCase) ||
            KuruluYerdenCalisiyor() || KurulumGerekli(ClientSettings.Load())) return false;
        try
        {
            if (!File.Exists(KuruluExe) || Surum(yol) > Surum(KuruluExe))
            {
                Directory.CreateDirectory(KurulumKlasoru);
                File.Copy(yol, KuruluExe, overwrite: true);
                IndirmeIsaretiniKaldir(KuruluExe);
            }
            KisayolOlustur(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "Ofis Asistan.lnk"));
            KisayolOlustur(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Ofis Asistan.lnk"));
            // A failed Run-key registration is ignored here.
            AcilistaBaslat(KuruluExe);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(KuruluExe)
            {
                UseShellExecute = false,
                Arguments = acilistan ? "--yeniden --acilis" : "--yeniden"
            });
            return true;
        }
        catch { return false; }
    }

    private static Version Surum(string exe)
    {
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
        // Builds a four-part version from the file's version resource; a file without one gives
        // 0.0.0.0.
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    /// <summary>Mark-of-the-Web etiketini kaldırır; kalırsa Windows her açılışta güven uyarısı gösterir.</summary>
    internal static void IndirmeIsaretiniKaldir(string yol)
    {
        // Targets the NTFS alternate data stream named Zone.Identifier; any error is ignored.
        try { File.Delete(yol + ":Zone.Identifier"); }
        catch { }
    }

    private static void KisayolOlustur(string kisayolYolu)
    {
        try
        {
            // The shell object is late-bound by ProgID; if it can't be created the method quietly
            // returns.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return;
            var shell = Activator.CreateInstance(type);
            if (shell is null) return;
            dynamic link = ((dynamic)shell).CreateShortcut(kisayolYolu);
            // Shortcuts always target the installed exe with the install folder as working
            // directory, whatever exe is running.
            link.TargetPath = KuruluExe;
            link.WorkingDirectory = KurulumKlasoru;
            link.Description = "Ofis Asistan";
            link.Save();
        }
        catch { } // kısayol yoksa uygulamayı yine de yeni konumdan başlatırız
    }
}
