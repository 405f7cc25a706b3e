using System.Diagnostics;
using System.IO;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Uzak sunucuya Windows'un OpenSSH istemcisiyle yerel bir tünel
/// (<c>ssh -N -L 127.0.0.1:yerel:127.0.0.1:uzak</c>) açık tutar; koparsa yeniden kurar.
/// </summary>
public sealed class SshTunnel : IDisposable
{
    static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    CancellationTokenSource? _lifetime;

    public event Action<string>? StatusChanged;

    public void Start(string host, int port, string user, string keyPath, int localPort, int remotePort)
    {
        Stop();
        if (string.IsNullOrWhiteSpace(host))
        {
            StatusChanged?.Invoke("SSH tüneli: sunucu adı girilmedi.");
            return;
        }

        var start = new ProcessStartInfo(SshPath())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-N", "-L", $"127.0.0.1:{localPort}:127.0.0.1:{remotePort}", "-p", port.ToString(),
                     "-o", "ExitOnForwardFailure=yes", "-o", "ServerAliveInterval=30", "-o", "BatchMode=yes" })
            start.ArgumentList.Add(arg);
        if (!string.IsNullOrWhiteSpace(keyPath))
        {
            start.ArgumentList.Add("-i");
            start.ArgumentList.Add(keyPath);
        }
        start.ArgumentList.Add(string.IsNullOrWhiteSpace(user) ? host : $"{user}@{host}");

        _lifetime = new CancellationTokenSource();
        _ = RunAsync(start, $"{host}:{port}", _lifetime.Token);
    }

    async Task RunAsync(ProcessStartInfo start, string target, CancellationToken lifetime)
    {
        var delay = TimeSpan.FromSeconds(2);
        while (!lifetime.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            var lastError = string.Empty;
            try
            {
                using var process = Process.Start(start)!;
                process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lastError = e.Data; };
                process.BeginErrorReadLine();
                StatusChanged?.Invoke($"SSH tüneli kuruluyor: {target}");
                try
                {
                    await process.WaitForExitAsync(lifetime);
                }
                catch (OperationCanceledException)
                {
                    try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                    return;
                }
                // A tunnel that stayed up a while starts the back-off again from the beginning.
                if (DateTime.UtcNow - started > TimeSpan.FromMinutes(1))
                    delay = TimeSpan.FromSeconds(2);
                StatusChanged?.Invoke($"SSH tüneli kapandı{(lastError.Length > 0 ? ": " + lastError : ".")} " +
                                      $"{delay.TotalSeconds:0} saniye sonra yeniden denenecek.");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("SSH başlatılamadı: " + ex.Message);
            }

            try { await Task.Delay(delay, lifetime); }
            catch (OperationCanceledException) { return; }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxDelay.Ticks));
        }
    }

    static string SshPath()
    {
        var windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe");
        return File.Exists(windows) ? windows : "ssh";
    }

    public void Stop()
    {
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
    }

    public void Dispose() => Stop();
}
