/*
 * Hides the differences between operating systems for the agent: the platform name used to pick
 * update packages, the shell used to run commands, path expansion, the desktop folder, and desktop
 * shortcuts. KabukBilgisi relies on YolCoz for its working folder, and Kisayol places its links in
 * the folder given by Masaustu. Anything that is neither Windows nor macOS is treated as Linux.
 */
using System.Diagnostics;
using System.Text;

namespace SesliAsistan.Ajan;

public static class Platform
{
    public static string Ad =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    public static string KabukAdi =>
        OperatingSystem.IsWindows() ? "PowerShell" : OperatingSystem.IsMacOS() ? "zsh" : "bash";

    /// <summary>
    /// Komutu verilen kabukta yürüten başlangıç bilgisi.
    /// </summary>
    public static ProcessStartInfo KabukBilgisi(string komut, string calismaKlasoru)
    {
        // Both output streams are redirected and decoded as UTF-8 so the caller can read them. A
        // blank working folder falls back to the user's profile.
        var baslangic = new ProcessStartInfo
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = string.IsNullOrWhiteSpace(calismaKlasoru)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : YolCoz(calismaKlasoru),
        };

        if (OperatingSystem.IsWindows())
        {
            baslangic.FileName = "powershell.exe";
            baslangic.ArgumentList.Add("-NoProfile");
            baslangic.ArgumentList.Add("-NonInteractive");
            baslangic.ArgumentList.Add("-ExecutionPolicy");
            baslangic.ArgumentList.Add("Bypass");
            baslangic.ArgumentList.Add("-Command");
            // The prefix makes PowerShell write UTF-8, matching the decoding above. It also lets
            // the script carry on after non-terminating errors.
            baslangic.ArgumentList.Add("[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ErrorActionPreference='Continue'; " + komut);
        }
        else
        {
            baslangic.FileName = OperatingSystem.IsMacOS() ? "/bin/zsh" : "/bin/bash";
            // With "-l" the shell starts as a login shell, so profile files set up PATH and
            // similar settings. With "-c" it runs the command string.
            baslangic.ArgumentList.Add("-lc");
            baslangic.ArgumentList.Add(komut);
            // LANG is set only when it is missing, so a user's own locale is kept. Writing to
            // Environment starts from a copy of the current process environment.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANG")))
                baslangic.Environment["LANG"] = "en_US.UTF-8";
        }
        return baslangic;
    }

    /// <summary>
    /// On non-Windows systems, "~", a leading "~/" and "$HOME" are expanded first. "~/Belgeler"
    /// becomes the Belgeler folder in the home directory, while forms such as "~user" are left as
    /// they are. %VAR% references are then expanded, and relative paths are resolved against the
    /// current directory.
    /// </summary>
    public static string YolCoz(string ham)
    {
        var yol = ham.Trim();
        if (!OperatingSystem.IsWindows())
        {
            var evKlasoru = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (yol == "~") yol = evKlasoru;
            else if (yol.StartsWith("~/", StringComparison.Ordinal)) yol = Path.Combine(evKlasoru, yol[2..]);
            yol = yol.Replace("$HOME", evKlasoru, StringComparison.Ordinal);
        }
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(yol));
    }

    /// <summary>Masaüstü klasörü; OneDrive'a taşınmışsa orası.</summary>
    public static string Masaustu
    {
        get
        {
            // GetFolderPath returns an empty string when the folder is not available, and the
            // profile's "Desktop" folder is used instead.
            var masaustu = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            return string.IsNullOrEmpty(masaustu)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop")
                : masaustu;
        }
    }

    /// <summary>
    /// Masaüstünde hedefi açan bir kısayol oluşturur ve yolunu döndürür. Ad masaüstünde zaten varsa
    /// <c>x (kısayol)</c> adını dener.
    /// </summary>
    public static string Kisayol(string hedef, string ad)
    {
        var masaustu = Masaustu;
        Directory.CreateDirectory(masaustu);

        if (!OperatingSystem.IsWindows())
        {
            // A file target keeps its extension on the link name, and an extension already in the
            // name is not repeated. With a target of "rapor.pdf" and the name "rapor.pdf", the
            // names tried are "rapor.pdf" and then "rapor (kısayol).pdf".
            var sonek = Directory.Exists(hedef) ? string.Empty : Path.GetExtension(hedef);
            var taban = ad.EndsWith(sonek, StringComparison.OrdinalIgnoreCase) ? ad[..^sonek.Length] : ad;
            foreach (var kalip in new[] { taban + sonek, $"{taban} (kısayol){sonek}" })
            {
                var yol = Path.Combine(masaustu, kalip);
                var mevcut = new FileInfo(yol);
                // An existing link with the same name is replaced. A real file or folder is left
                // untouched and the next name is tried.
                if (mevcut.LinkTarget is not null)
                    File.Delete(yol);
                else if (File.Exists(yol) || Directory.Exists(yol))
                    continue;

                File.CreateSymbolicLink(yol, hedef);
                return yol;
            }
            throw new IOException($"Masaüstünde \"{taban}{sonek}\" adlı dosyalar zaten var; kısayol konmadı.");
        }

        // On Windows the shortcut is always named "{ad}.lnk". It is built through the late-bound
        // WScript.Shell COM object.
        var kisayolYol = Path.Combine(masaustu, $"{ad}.lnk");
        var kabuk = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell bulunamadı; kısayol oluşturulamadı."));
        try
        {
            var kisayol = kabuk!.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, kabuk, new object[] { kisayolYol })!;
            var turTanimlayicisi = kisayol.GetType();
            turTanimlayicisi.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty,
                null, kisayol, new object[] { hedef });
            turTanimlayicisi.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty,
                null, kisayol, new object[] { Directory.Exists(hedef) ? hedef : Path.GetDirectoryName(hedef)! });
            turTanimlayicisi.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty,
                null, kisayol, new object[] { "Ofis asistanının hazırladığı dosya" });
            turTanimlayicisi.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod,
                null, kisayol, Array.Empty<object>());
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(kabuk!); }

        return kisayolYol;
    }

    /// <summary>
    /// Dosyanın başka bir yere işaret eden bir kısayol (.lnk) ya da sembolik bağlantı olup olmadığını söyler.
    /// </summary>
    public static bool KisayolMu(FileInfo dosya) =>
        dosya.Extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) || dosya.LinkTarget is not null;
}
