/*
 * Records microphone audio as 16 kHz mono 16-bit PCM into two sinks at once: a WaveFileWriter over
 * an in-memory stream that gives the final WAV, and a lock-guarded raw PCM copy that Snapshot
 * wraps in its own header mid-recording. Start wires NAudio's callbacks and arms a timer for the
 * maximum duration. StopAsync only asks the device to stop and returns a task that
 * OnRecordingStopped later completes with the WAV bytes or an exception. OnRecordingStopped clears
 * all per-recording fields, which is what makes the next Start possible.
 */
using System.IO;
using NAudio.Wave;

namespace SesliAsistan.Client.Services;

/// <summary>
/// NAudio ile mikrofondan 16 kHz mono 16-bit PCM yakalar; durdurulunca tam bir
/// WAV dosyası (44 baytlık başlık) döndürür.
/// </summary>
public sealed class AudioRecorder : IDisposable
{
    private static readonly WaveFormat Format = new(16000, 16, 1);

    private WaveIn? _waveIn;
    private MemoryStream? _buffer;
    private WaveFileWriter? _writer;
    /// <summary>
    /// Created with RunContinuationsAsynchronously so code awaiting StopAsync does not run inline
    /// inside OnRecordingStopped when the result is set.
    /// </summary>
    private TaskCompletionSource<byte[]>? _stopped;
    private CancellationTokenSource? _maxDurationCts;
    private MemoryStream? _pcm;
    /// <summary>
    /// Guards _pcm because Snapshot may read it while DataAvailable appends to it, and
    /// OnRecordingStopped disposes it.
    /// </summary>
    private readonly object _pcmGate = new();

    public event Action<double>? LevelChanged;

    /// <summary>
    /// Ham PCM parçası (her yakalanan tampon için bir kez).
    /// </summary>
    public event Action<byte[], int>? PcmAvailable;

    /// <summary>En üst süreden kendi kendine durunca tetiklenir.</summary>
    public event Action? AutoStopped;

    /// <summary>
    /// Turns false only once OnRecordingStopped nulls _waveIn, not at the moment StopAsync is
    /// called.
    /// </summary>
    public bool IsRecording => _waveIn is not null;

    public static IReadOnlyList<(int Index, string Name)> Devices()
    {
        // -1 is passed straight to DeviceNumber as the default device; real devices are 0 to
        // DeviceCount-1.
        var list = new List<(int, string)> { (-1, "Windows varsayılan mikrofonu") };
        for (var i = 0; i < WaveIn.DeviceCount; i++)
            list.Add((i, WaveIn.GetCapabilities(i).ProductName));
        return list;
    }

    public void Start(int deviceIndex, int maxSeconds)
    {
        // A second Start during a recording is ignored rather than restarting it.
        if (IsRecording) return;
        _buffer = new MemoryStream();
        // IgnoreDisposeStream lets disposing the writer finish the header without closing _buffer,
        // which is still read afterwards.
        _writer = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(_buffer), Format);
        _stopped = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pcmGate)
            _pcm = new MemoryStream();
        _waveIn = new WaveIn
        {
            DeviceNumber = deviceIndex < 0 ? -1 : deviceIndex,
            WaveFormat = Format,
            BufferMilliseconds = 50
        };
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        _waveIn.StartRecording();

        // Üst süre: asla sınırsız kaydetmesin.
        _maxDurationCts = new CancellationTokenSource();
        var token = _maxDurationCts.Token;
        // The limit is clamped to at least 5 seconds, so 0 or 3 becomes 5 while 60 stays 60.
        _ = Task.Delay(TimeSpan.FromSeconds(Math.Max(5, maxSeconds)), token).ContinueWith(t =>
        {
            // A cancelled delay, or a recording that already ended, means no auto-stop.
            if (!t.IsCanceled && IsRecording)
            {
                AutoStopped?.Invoke();
                _ = StopAsync();
            }
        }, TaskScheduler.Default);
    }

    public Task<byte[]> StopAsync()
    {
        var waveIn = _waveIn;
        var stopped = _stopped;
        // With no active recording the result is an empty array rather than a task that never
        // finishes.
        if (waveIn is null || stopped is null) return Task.FromResult(Array.Empty<byte>());
        _maxDurationCts?.Cancel();
        waveIn.StopRecording();
        return stopped.Task;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // The writer's header is only correct after disposal, so Snapshot relies on the separate
        // raw copy instead.
        _writer?.Write(e.Buffer, 0, e.BytesRecorded);
        lock (_pcmGate)
            _pcm?.Write(e.Buffer, 0, e.BytesRecorded);
        PcmAvailable?.Invoke(e.Buffer, e.BytesRecorded);
        LevelChanged?.Invoke(Rms(e.Buffer, e.BytesRecorded));
    }

    /// <summary>Devam eden kaydın bugüne kadar biriken bölümü — kaydı durdurmadan WAV olarak.</summary>
    public byte[] Snapshot()
    {
        byte[] pcm;
        lock (_pcmGate)
        {
            if (_pcm is null || _pcm.Length == 0) return Array.Empty<byte>();
            pcm = _pcm.ToArray();
        }
        return WavYap(pcm);
    }

    /// <summary>
    /// Example: one second of audio is 32000 bytes, giving a RIFF size of 36+32000=32036,
    /// blockAlign 2, byteRate 32000 and a data size of 32000.
    /// </summary>
    private static byte[] WavYap(byte[] pcm)
    {
        using var ms = new MemoryStream(pcm.Length + 44);
        using var bw = new BinaryWriter(ms);
        const short channels = 1;
        const int sampleRate = 16000;
        const short bits = 16;
        short blockAlign = channels * bits / 8;
        int byteRate = sampleRate * blockAlign;
        bw.Write("RIFF"u8.ToArray()); bw.Write(36 + pcm.Length);
        bw.Write("WAVE"u8.ToArray()); bw.Write("fmt "u8.ToArray());
        // 16 is the fmt chunk length and 1 the PCM format tag.
        bw.Write(16); bw.Write((short)1); bw.Write(channels); bw.Write(sampleRate);
        bw.Write(byteRate); bw.Write(blockAlign); bw.Write(bits);
        bw.Write("data"u8.ToArray()); bw.Write(pcm.Length); bw.Write(pcm);
        bw.Flush();
        return ms.ToArray();
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        var waveIn = _waveIn;
        var writer = _writer;
        var buffer = _buffer;
        var stopped = _stopped;
        // Fields are cleared first so IsRecording turns false and a later Start gets fresh
        // objects.
        _waveIn = null;
        _writer = null;
        _buffer = null;
        _stopped = null;
        lock (_pcmGate)
        {
            _pcm?.Dispose();
            _pcm = null;
        }

        if (waveIn is not null)
        {
            waveIn.DataAvailable -= OnDataAvailable;
            waveIn.RecordingStopped -= OnRecordingStopped;
            waveIn.Dispose();
        }
        writer?.Dispose(); // başlık burada yazılır → uzunluk alanları doğru olur
        // Read after the writer's disposal so the bytes include the finished header.
        var bytes = buffer?.ToArray() ?? Array.Empty<byte>();
        buffer?.Dispose();
        // Resets the level meter once capture ends.
        LevelChanged?.Invoke(0);

        if (e.Exception is not null)
            stopped?.TrySetException(new InvalidOperationException("Mikrofon kaydı kesildi: " + e.Exception.Message, e.Exception));
        else
            stopped?.TrySetResult(bytes);
    }

    private static double Rms(byte[] buffer, int count)
    {
        if (count < 2) return 0;
        double sum = 0;
        var n = count / 2;
        // An odd trailing byte is skipped, and n=count/2 matches the number of samples read.
        for (var i = 0; i < count - 1; i += 2)
        {
            var sample = BitConverter.ToInt16(buffer, i) / 32768.0;
            sum += sample * sample;
        }
        var rms = Math.Sqrt(sum / n);
        // Example: a steady sample of 1024 gives 0.03125, scaled to 0.125, while 16384 gives 0.5
        // and is capped at 1.
        return Math.Min(1.0, rms * 4.0); // hassasiyeti artır, 0..1
    }

    public void Dispose()
    {
        // The timer is cancelled first so it cannot call StopAsync on objects released below.
        _maxDurationCts?.Cancel();
        _waveIn?.StopRecording();
        _waveIn?.Dispose();
        _writer?.Dispose();
        _buffer?.Dispose();
    }
}
