/*
 * Keeps one WebSocket connection to the server for chat, transcription, correction, tool calls and
 * device messages. Start cancels any earlier run and launches RunAsync, which connects, sends
 * Hello and runs ReceiveLoopAsync to route each incoming envelope to an event or a waiting
 * request. After a failure it reconnects with a growing delay until the lifetime token is
 * cancelled. Transcription and correction calls park a TaskCompletionSource under a fresh request
 * id, and the receive loop completes it from the matching reply or error. All sends share one
 * semaphore.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using SesliAsistan.Ajan;
using SesliAsistan.Ajan.Guncelleme;
using SesliAsistan.Protocol;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Sunucu ile tüm konuşma bu sınıfın tek WebSocket hattından geçer. Bağlantı
/// koparsa üstel bekleme ile kendiliğinden yeniden kurulur.
/// </summary>
public sealed class WsClient : IDisposable
{
    /// <summary>
    /// Runs tool calls from the server; its callback passes each tool's summary and success flag on
    /// to AracCalisti.
    /// </summary>
    private readonly AracCalistirici _araclar;
    private ClientWebSocket? _socket;
    /// <summary>
    /// Replaced on every Start and cancelled by Stop or by a fatal server error; its token ends
    /// both the reconnect loop and the receive loop.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Waiters keyed by request id. Each is added before its request is sent, so even a fast reply
    /// finds it, and is removed by the reply, an error or a lost connection.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingTranscripts = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingCorrections = new();

    private string _url = string.Empty;
    private string _token = string.Empty;
    private string _clientName = string.Empty;
    private string _cihazId = string.Empty;

    public WsClient()
    {
        _araclar = new AracCalistirici((ozet, basarili) => AracCalisti?.Invoke(ozet, basarili));
    }

    /// <summary>
    /// Counts as connected only after Welcome arrives, not merely when the socket is open; Welcome
    /// is cleared on every disconnect.
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open && Welcome is not null;

    /// <summary>
    /// İstemci sertifikası bulunamadı; sunucu el sıkışmada reddedecek.
    /// </summary>
    public bool SertifikaYok { get; private set; }

    public Welcome? Welcome { get; private set; }

    public event Action<Welcome>? Connected;
    public event Action<string>? Disconnected;
    public event Action<Delta>? DeltaReceived;
    public event Action<Done>? DoneReceived;
    public event Action<ErrorMessage>? ErrorReceived;

    /// <summary>
    /// Bilgisayardaki bir araç çalıştı.
    /// </summary>
    public event Action<string, bool>? AracCalisti;

    /// <summary>Sunucu eşleştirme paketi yolladı.</summary>
    public event Action<PairBundle>? TelefonPaketiGeldi;

    /// <summary>Sunucudan güç komutu geldi.</summary>
    public event Action<PowerCommand>? GucKomutuGeldi;

    /// <summary>Sunucudan güncelleme bildirisi geldi.</summary>
    public event Action<string>? GuncellemeBildirisiGeldi;

    /// <summary>Hesap durumu değişti.</summary>
    public event Action<AccountInfo>? HesapDegisti;

    /// <summary>
    /// Stop runs first, so the earlier loop and socket are torn down before the new settings are
    /// stored; RunAsync is not awaited and reports only through events.
    /// </summary>
    public void Start(string url, string token, string clientName, string cihazId = "")
    {
        Stop();
        _url = url;
        _token = token;
        _clientName = clientName;
        _cihazId = cihazId;
        _lifetime = new CancellationTokenSource();
        _ = RunAsync(_lifetime.Token);
    }

    /// <summary>
    /// Abort drops the socket without a close handshake. The loop's pending receive then fails, and
    /// because the token is already cancelled, the loop exits instead of reconnecting.
    /// </summary>
    public void Stop()
    {
        _lifetime?.Cancel();
        _lifetime = null;
        Welcome = null;
        var socket = _socket;
        _socket = null;
        if (socket is not null)
        {
            try { socket.Abort(); }
            catch { }
            socket.Dispose();
        }
    }

    /// <summary>İsteği gönderir ve yanıtlarda kullanılan istek kimliğini döndürür.</summary>
    public async Task<string> SendChatAsync(string sessionId, string text, bool fromVoice)
    {
        // The id is returned so the caller can later cancel the request with CancelAsync or match
        // replies to it.
        var requestId = Guid.NewGuid().ToString("N");
        await SendAsync(new ChatRequest
        {
            RequestId = requestId,
            SessionId = sessionId,
            Text = text,
            FromVoice = fromVoice
        });
        return requestId;
    }

    /// <summary>Eşleştirmeyi başlatır; paket ayrıca gelir.</summary>
    public Task TelefonBaglaAsync() => SendAsync(new PairStart());

    /// <summary>Sunucuya güncelleme olup olmadığını sorar.</summary>
    public Task GuncellemeSorAsync() => SendAsync(new UpdateCheck());

    /// <summary>Güç raporunu sunucuya yollar.</summary>
    public Task GucRaporuAsync(PowerReport rapor) => SendAsync(rapor);

    public Task CancelAsync(string requestId) => SendAsync(new CancelRequest { RequestId = requestId });

    public Task ResetAsync(string sessionId) => SendAsync(new ResetRequest { SessionId = sessionId });

    public Task PttAsync(string sessionId, bool down) =>
        SendAsync(new PttSignal { SessionId = sessionId, State = down ? "held" : "released" });

    /// <summary>Wav veriyi sunucuya yollar ve metni bekler.</summary>
    public async Task<string> TranscribeAsync(byte[] wav, string language, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the receive loop when a reply completes the task.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingTranscripts[requestId] = completion;
        try
        {
            // The text request goes before the binary audio frame; each send takes the lock
            // separately.
            await SendAsync(new TranscribeRequest { RequestId = requestId, Language = language });
            await SendBinaryAsync(wav);
            // Cancellation is registered only after both sends, and the finally block removes the
            // waiter however the wait ends.
            using var registration = cancellationToken.Register(() => completion.TrySetCanceled());
            return await completion.Task;
        }
        finally
        {
            _pendingTranscripts.TryRemove(requestId, out _);
        }
    }

    public async Task<string> CorrectAsync(string text, string sozluk, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingCorrections[requestId] = completion;
        try
        {
            await SendAsync(new CorrectRequest { RequestId = requestId, Text = text, Sozluk = sozluk });
            using var registration = cancellationToken.Register(() => completion.TrySetCanceled());
            return await completion.Task;
        }
        catch (Exception)
        {
            // Cancellation, a server error, a lost connection or a failed send all return the
            // uncorrected text, so callers get the input back instead of an exception.
            return text;
        }
        finally
        {
            _pendingCorrections.TryRemove(requestId, out _);
        }
    }

    private async Task RunAsync(CancellationToken lifetime)
    {
        var attempt = 0;
        while (!lifetime.IsCancellationRequested)
        {
            var socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
            // Reset on each attempt and set only for a wss URL with no client certificate found;
            // Friendly uses it to explain a rejected handshake.
            SertifikaYok = false;
            if (_url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                var sertifika = IstemciSertifikasi.Bul(_cihazId);
                if (sertifika is not null)
                    socket.Options.ClientCertificates.Add(sertifika);
                else
                    // Bağlanma yine de denenir; sunucu reddederse
                    // neden net söylenir, sessizce "bağlanıyor"da kalmaz.
                    SertifikaYok = true;
            }
            _socket = socket;
            try
            {
                // The linked source limits only the connect to 10 seconds and still honours Stop.
                // A timeout raises OperationCanceledException while the lifetime is untouched, so
                // it reaches the general catch.
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime))
                {
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await socket.ConnectAsync(new Uri(_url), connectTimeout.Token);
                }
                await SendAsync(new Hello
                {
                    Token = _token,
                    ClientName = _clientName,
                    Agent = true,
                    DeviceId = _cihazId,
                    DeviceType = DeviceTypes.Masaustu,
                    Os = "windows",
                    Version = $"windows-{UygulamaSurumu.Surum}+{UygulamaSurumu.Derleme}",
                    Features = [AgentFeatures.Power]
                });
                // Reset once Hello is sent, so the next failure gets reported and its retry waits
                // only 2 seconds.
                attempt = 0;
                await ReceiveLoopAsync(socket, lifetime);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // Reached only when the lifetime itself is cancelled; a connect timeout fails the
                // filter and is handled as an ordinary error.
                break;
            }
            catch (Exception ex)
            {
                // Welcome still holds its value here, because the finally block clears it
                // afterwards. The message is raised after a session that reached Welcome, or on a
                // first failure, so repeated failed retries stay quiet.
                if (Welcome is not null || attempt == 0)
                    Disconnected?.Invoke(Friendly(ex));
            }
            finally
            {
                Welcome = null;
                // Every pending transcription and correction fails now instead of waiting for a
                // reply that cannot come on this socket.
                FailPendingTranscripts("Bağlantı koptu.");
                try { socket.Dispose(); } catch { }
                // Clears the field only if it still holds this socket, so a socket from a newer
                // Start is kept.
                if (ReferenceEquals(_socket, socket))
                    _socket = null;
            }

            if (lifetime.IsCancellationRequested)
                break;

            attempt++;
            // The delay is 2 to the power of the attempt, with the exponent capped at 5 and the
            // result at 30 seconds: attempts 1 to 4 wait 2, 4, 8 and 16 seconds, and every later
            // attempt waits 30.
            var delay = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(attempt, 5))));
            try
            {
                await Task.Delay(delay, lifetime);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken lifetime)
    {
        // Frames are collected in the stream until EndOfMessage, so messages larger than the 16 KB
        // buffer are reassembled before parsing.
        var buffer = new byte[16 * 1024];
        while (socket.State == WebSocketState.Open && !lifetime.IsCancellationRequested)
        {
            using var stream = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime);
                // A close frame becomes an exception, so RunAsync handles it like any other drop
                // and reconnects.
                if (result.MessageType == WebSocketMessageType.Close)
                    throw new WebSocketException("Sunucu bağlantıyı kapattı.");
                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // Binary messages are read in full and then ignored.
            if (result.MessageType != WebSocketMessageType.Text)
                continue;

            var envelope = Wire.Deserialize(Encoding.UTF8.GetString(stream.ToArray()));
            switch (envelope)
            {
                case Welcome welcome:
                    // Welcome is stored before Connected fires, so handlers already see
                    // IsConnected as true. Device info is then sent without blocking the loop.
                    Welcome = welcome;
                    Connected?.Invoke(welcome);
                    // Güncelleme bilgisi karşılamayla gelir, ayrıca sormaya gerek yok.
                    GuncellemeBildirisiGeldi?.Invoke(welcome.Update);
                    _ = BilgisayariTanitAsync();
                    break;
                case PowerCommand komut:
                    GucKomutuGeldi?.Invoke(komut);
                    break;
                case Delta delta:
                    DeltaReceived?.Invoke(delta);
                    break;
                case Done done:
                    DoneReceived?.Invoke(done);
                    break;
                case Transcript transcript:
                    // A reply whose id has no waiter, for example after cancellation, is dropped
                    // silently.
                    if (_pendingTranscripts.TryRemove(transcript.RequestId, out var waiter))
                        waiter.TrySetResult(transcript.Text);
                    break;
                case Corrected corrected:
                    if (_pendingCorrections.TryRemove(corrected.RequestId, out var correctionWaiter))
                        correctionWaiter.TrySetResult(corrected.Text);
                    break;
                case ErrorMessage error:
                    // Transcription and correction waiters are failed by id; any other error goes
                    // to ErrorReceived.
                    if (error.RequestId is not null && (_pendingTranscripts.TryRemove(error.RequestId, out var failed)
                        || _pendingCorrections.TryRemove(error.RequestId, out failed)))
                        failed.TrySetException(new InvalidOperationException(error.Message));
                    else
                        ErrorReceived?.Invoke(error);
                    // The lifetime is cancelled before the throw, so RunAsync reports the error
                    // through Friendly and then stops instead of retrying.
                    if (error.Fatal)
                    {
                        _lifetime?.Cancel();
                        throw new WebSocketException(error.Message);
                    }
                    break;
                case ToolCall cagri:
                    // Araç uzun sürebilir; alma döngüsünü bekletmiyoruz.
                    _ = AracCalistirVeYollaAsync(cagri, lifetime);
                    break;
                case PairBundle paket:
                    TelefonPaketiGeldi?.Invoke(paket);
                    break;
                case UpdateInfo update:
                    GuncellemeBildirisiGeldi?.Invoke(update.Manifest);
                    break;
                case AccountStatus status:
                    HesapDegisti?.Invoke(status.Account);
                    break;
                case PongMessage:
                    break;
            }
        }
    }

    /// <summary>
    /// Aracı çalıştırıp sunucunun beklediği dönüşü yollar. Araç çökerse bunun
    /// istemciyi düşürmemesi gerek; sunucu zaman aşımına uğramadan cevap alır.
    /// </summary>
    private async Task AracCalistirVeYollaAsync(ToolCall cagri, CancellationToken lifetime)
    {
        // An exception from the tool becomes a failed ToolResult with the same CallId, so a
        // crashing tool still produces a reply; a failed send is ignored.
        ToolResult donus;
        try
        {
            donus = await _araclar.CalistirAsync(cagri, lifetime);
        }
        catch (Exception ex)
        {
            donus = new ToolResult
            {
                CallId = cagri.CallId,
                Ok = false,
                Text = "Beklenmeyen hata: " + ex.Message
            };
        }

        try
        {
            await SendAsync(donus);
        }
        catch (Exception)
        {
            // Bağlantı bu sırada kopmuş olabilir.
        }
    }

    /// <summary>
    /// Bilgisayarın bilgisini arka planda toplayıp sunucuya yollar.
    /// </summary>
    private async Task BilgisayariTanitAsync()
    {
        try
        {
            // BilgiTopla runs on the thread pool, off the receive loop's thread; any failure in
            // collecting or sending is ignored.
            var bilgi = await Task.Run(GucIslemleri.BilgiTopla);
            await SendAsync(bilgi);
        }
        catch (Exception)
        {
        }
    }

    private async Task SendAsync(Envelope message)
    {
        // The socket is read once and that instance is used for the send, so a concurrent Stop
        // clearing the field does not change the target mid-call.
        var socket = _socket ?? throw new InvalidOperationException("Sunucuya bağlı değil.");
        if (socket.State != WebSocketState.Open)
            throw new InvalidOperationException("Sunucuya bağlı değil.");

        var payload = Encoding.UTF8.GetBytes(Wire.Serialize(message));
        // ClientWebSocket allows only one send in flight, so text and binary sends both wait here;
        // once started, a send is not cancellable.
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task SendBinaryAsync(byte[] payload)
    {
        var socket = _socket ?? throw new InvalidOperationException("Sunucuya bağlı değil.");
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private void FailPendingTranscripts(string reason)
    {
        // Keys are copied before removal; if the receive loop has already taken a waiter,
        // TryRemove fails and that waiter is skipped.
        foreach (var id in _pendingTranscripts.Keys.ToList())
        {
            if (_pendingTranscripts.TryRemove(id, out var waiter))
                waiter.TrySetException(new InvalidOperationException(reason));
        }
        foreach (var id in _pendingCorrections.Keys.ToList())
        {
            if (_pendingCorrections.TryRemove(id, out var waiter))
                waiter.TrySetException(new InvalidOperationException(reason));
        }
    }

    private string Friendly(Exception ex)
    {
        // Only WebSocket errors get the certificate or key explanation; a connect timeout arrives
        // as OperationCanceledException, and any other error shows its own message.
        if (ex is WebSocketException ws)
        {
            if (SertifikaYok)
                return "Bu bilgisayarın sunucu sertifikası yok, bağlanamıyor. " +
                       "Kurulumu yapan kişinin tools\\pc-sertifikasi.ps1 betiğini bu bilgisayar için çalıştırması gerekiyor.";
            // Anahtar hatası için Türkçe sebep zaten iliştirildi; onu göster.
            if (ws.Message.Contains("anahtar", StringComparison.OrdinalIgnoreCase))
                return ws.Message;
            return "Bağlantı kurulamadı. İnternet bağlantınızı kontrol edin.";
        }
        if (ex is OperationCanceledException)
            return "Bağlantı zaman aşımına uğradı.";
        return ex.Message;
    }

    public void Dispose()
    {
        // Stop ends the run and drops the socket before the semaphore is disposed.
        Stop();
        _sendLock.Dispose();
    }
}
