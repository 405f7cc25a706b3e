using System.Diagnostics;
using System.IO;
using SesliAsistan.Ajan.Guncelleme;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Sunucudan gelen imzalı güncelleme bildirisini doğrular, Windows paketi bu derlemeden yeniyse
/// indirir ve hazır olduğunu bildirir; istenince kurulumu başlatır.
/// </summary>
public sealed class WindowsGuncelleyici
{
    readonly GuncellemeIndirici _indirici = new(Path.Combine(ClientSettings.Directory, "guncelleme"));
    readonly SemaphoreSlim _indirme = new(1, 1);
    string? _paketYolu;

    public event Action<GuncellemePaketi>? Hazir;

    public async Task BildiriGeldiAsync(string? zarf)
    {
        if (string.IsNullOrEmpty(zarf))
            return;
        // A notice that arrives during a download is dropped; the next one retries.
        if (!await _indirme.WaitAsync(0))
            return;
        try
        {
            var paket = GuncellemeBildirisi.Dogrula(zarf).Yenisi("windows", UygulamaSurumu.Derleme);
            if (paket is null)
                return;
            _paketYolu = await _indirici.IndirAsync(paket, CancellationToken.None);
            Hazir?.Invoke(paket);
        }
        catch (Exception)
        {
            // Geçersiz bildiri ya da yarım indirme: sessizce bırakılır.
        }
        finally
        {
            _indirme.Release();
        }
    }

    /// <summary>İndirilen paketi başlatır; başladıysa true.</summary>
    public bool SimdiKur(bool sessiz)
    {
        var yol = _paketYolu;
        if (yol is null || !File.Exists(yol))
            return false;
        try
        {
            var baslangic = new ProcessStartInfo(yol) { UseShellExecute = true };
            if (yol.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                baslangic = new ProcessStartInfo("msiexec.exe") { UseShellExecute = false };
                baslangic.ArgumentList.Add("/i");
                baslangic.ArgumentList.Add(yol);
                if (sessiz)
                    baslangic.ArgumentList.Add("/qn");
            }
            using var surec = Process.Start(baslangic);
            return surec is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
