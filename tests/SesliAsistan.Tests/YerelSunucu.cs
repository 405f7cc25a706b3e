using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace SesliAsistan.Tests;

/// <summary>Testlerin 127.0.0.1 üzerindeki HTTP/WebSocket karşı ucu.</summary>
public sealed class YerelSunucu : IDisposable
{
    private readonly HttpListener _dinleyici = new();

    public YerelSunucu(Func<HttpListenerContext, Task> isle)
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        Adres = $"http://127.0.0.1:{Port}/";
        _dinleyici.Prefixes.Add(Adres);
        _dinleyici.Start();
        _ = Task.Run(async () =>
        {
            while (_dinleyici.IsListening)
            {
                HttpListenerContext baglam;
                try { baglam = await _dinleyici.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    try { await isle(baglam); }
                    catch (Exception) { baglam.Response.StatusCode = 500; }
                    try { baglam.Response.Close(); } catch (Exception) { }
                });
            }
        });
    }

    public int Port { get; }
    public string Adres { get; }

    public static async Task YazAsync(HttpListenerContext baglam, string govde, int durum = 200)
    {
        baglam.Response.StatusCode = durum;
        var bayt = System.Text.Encoding.UTF8.GetBytes(govde);
        await baglam.Response.OutputStream.WriteAsync(bayt);
    }

    public void Dispose() => _dinleyici.Close();

    /// <summary>Testler gerçek masaüstüne ve sertifika deposuna dokunmasın diye HOME geçici klasördür.</summary>
    [ModuleInitializer]
    internal static void EviAyir()
    {
        var ev = Path.Combine(Path.GetTempPath(), "sesli-asistan-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(ev);
        Environment.SetEnvironmentVariable("HOME", ev);
        Environment.SetEnvironmentVariable("OFIS_ASISTAN_AYAR_KLASORU", Path.Combine(ev, "ayarlar"));
    }
}
