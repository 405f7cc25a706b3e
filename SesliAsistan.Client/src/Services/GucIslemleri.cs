using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SesliAsistan.Protocol;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Bilgisayarı kapatma ve yeniden başlatma, öncesinde kaydedilmemiş Office belgeleri ve sunucuya
/// giden bilgisayar bilgisi.
/// </summary>
public static class GucIslemleri
{
    /// <summary>Word, Excel ve PowerPoint'te açık olup kaydedilmemiş belgelerin adları.</summary>
    public static IReadOnlyList<string> KaydedilmemisBelgeler()
    {
        var belgeler = new List<string>();
        if (!OperatingSystem.IsWindows())
            return belgeler;
        Topla(belgeler, "Word.Application", uygulama => uygulama.Documents, belge => belge.Saved);
        Topla(belgeler, "Excel.Application", uygulama => uygulama.Workbooks, kitap => kitap.Saved);
        // PowerPoint's Saved is an MsoTriState: -1 saved, 0 not saved.
        Topla(belgeler, "PowerPoint.Application", uygulama => uygulama.Presentations, sunu => sunu.Saved != 0);
        return belgeler;
    }

    static void Topla(List<string> belgeler, string progId, Func<dynamic, dynamic> liste, Func<dynamic, bool> kayitli)
    {
        object? uygulama = null;
        try
        {
            if (CLSIDFromProgID(progId, out var clsid) != 0 || GetActiveObject(ref clsid, IntPtr.Zero, out uygulama) != 0 || uygulama is null)
                return;
            foreach (var belge in liste(uygulama))
            {
                if (!kayitli(belge))
                    belgeler.Add((string)belge.Name);
            }
        }
        catch (Exception)
        {
            // Uygulama meşgul ya da kapanıyor; belgeleri sorulamadı.
        }
        finally
        {
            if (uygulama is not null)
                Marshal.FinalReleaseComObject(uygulama);
        }
    }

    /// <summary>Windows'u hemen kapatır ya da yeniden başlatır.</summary>
    public static void Kapat(bool yenidenBaslat)
    {
        using var _ = Process.Start(new ProcessStartInfo("shutdown.exe", yenidenBaslat ? "/r /t 0" : "/s /t 0")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    /// <summary>Bağlanınca sunucuya gönderilen bilgi: bilgisayarın adı ve Wake-on-LAN için MAC adresleri.</summary>
    public static PcInfo BilgiTopla() => new()
    {
        Name = Environment.MachineName,
        Macs = NetworkInterface.GetAllNetworkInterfaces()
            .Where(a => a.OperationalStatus == OperationalStatus.Up &&
                        a.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(a => a.GetPhysicalAddress().GetAddressBytes())
            .Where(b => b.Length == 6 && b.Any(x => x != 0))
            .Select(b => string.Join("-", b.Select(x => x.ToString("X2"))))
            .Distinct()
            .ToList(),
    };

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object? nesne);
}
