using System.Diagnostics;
using System.IO;
using SesliAsistan.Protocol.Speech;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Yerel whisper-server ayakta değilse pencere açmadan başlatır ve cevap verene kadar bekler;
/// kendi başlattığı süreci kapanışta sonlandırır.
/// </summary>
public sealed class WhisperHost : IDisposable
{
    Process? _process;

    public event Action<string>? StatusChanged;

    public async Task<bool> EnsureRunningAsync(WhisperClient whisper, string exePath, string modelPath,
        CancellationToken cancellationToken, string args = "")
    {
        if (await whisper.IsAliveAsync(cancellationToken))
            return true;
        if (!File.Exists(exePath) || !File.Exists(modelPath))
        {
            StatusChanged?.Invoke("whisper-server ya da modeli bulunamadı; Ayarlar'dan yollarını seçin.");
            return false;
        }

        if (_process is null || _process.HasExited)
        {
            _process?.Dispose();
            StatusChanged?.Invoke("Whisper başlatılıyor…");
            _process = Process.Start(new ProcessStartInfo(exePath)
            {
                Arguments = $"-m \"{modelPath}\" --host {whisper.Host} --port {whisper.Port} {args}",
                WorkingDirectory = Path.GetDirectoryName(exePath)!,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }

        var process = _process!;
        while (!process.HasExited)
        {
            if (await whisper.IsAliveAsync(cancellationToken))
            {
                StatusChanged?.Invoke("Whisper hazır.");
                return true;
            }
            await Task.Delay(500, cancellationToken);
        }
        StatusChanged?.Invoke($"whisper-server kapandı (çıkış kodu {process.ExitCode}).");
        return false;
    }

    public void Dispose()
    {
        try
        {
            if (_process is { HasExited: false })
                _process.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
        _process?.Dispose();
        _process = null;
    }
}
