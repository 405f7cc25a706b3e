using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Kayıt sürerken Vosk ile canlı ön gösterim. Yerel <c>libvosk</c> kütüphanesi programın yanında,
/// modeli Ayarlar'da seçilen klasörde olmalıdır; ikisinden biri yoksa <see cref="Yukle"/> false döner.
/// </summary>
public sealed class VoskTanima : IDisposable
{
    const float OrnekHizi = 16000f;

    readonly object _kilit = new();
    IntPtr _model;
    IntPtr _tanici;
    string? _modelYolu;
    string _kesinMetin = string.Empty;

    /// <summary>O ana kadar duyulan metin.</summary>
    public event Action<string>? MetinDegisti;

    public bool Hazir => _model != IntPtr.Zero;

    public bool Yukle(string modelYolu)
    {
        if (string.IsNullOrWhiteSpace(modelYolu) || !Directory.Exists(modelYolu))
            return false;
        lock (_kilit)
        {
            if (_model != IntPtr.Zero && _modelYolu == modelYolu)
                return true;
            try
            {
                vosk_set_log_level(-1);
                var model = vosk_model_new(modelYolu);
                if (model == IntPtr.Zero)
                    return false;
                Birak();
                _model = model;
                _modelYolu = modelYolu;
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                return false;
            }
        }
    }

    public void Basla()
    {
        lock (_kilit)
        {
            if (_model == IntPtr.Zero)
                return;
            if (_tanici != IntPtr.Zero)
                vosk_recognizer_free(_tanici);
            _tanici = vosk_recognizer_new(_model, OrnekHizi);
            _kesinMetin = string.Empty;
        }
    }

    /// <summary>AudioRecorder'ın 16 kHz 16 bit mono tamponunu, kendi iş parçacığında besler.</summary>
    public void Besle(byte[] tampon, int uzunluk)
    {
        string metin;
        lock (_kilit)
        {
            if (_tanici == IntPtr.Zero || uzunluk <= 0)
                return;
            if (vosk_recognizer_accept_waveform(_tanici, tampon, uzunluk) == 1)
            {
                _kesinMetin = Birlestir(_kesinMetin, Alan(vosk_recognizer_result(_tanici), "text"));
                metin = _kesinMetin;
            }
            else
            {
                metin = Birlestir(_kesinMetin, Alan(vosk_recognizer_partial_result(_tanici), "partial"));
            }
        }
        if (metin.Length > 0)
            MetinDegisti?.Invoke(metin);
    }

    public void Bitir()
    {
        lock (_kilit)
        {
            if (_tanici != IntPtr.Zero)
                vosk_recognizer_free(_tanici);
            _tanici = IntPtr.Zero;
        }
    }

    static string Birlestir(string once, string sonra) =>
        once.Length == 0 ? sonra : sonra.Length == 0 ? once : once + " " + sonra;

    static string Alan(IntPtr json, string ad)
    {
        var metin = Marshal.PtrToStringUTF8(json);
        if (string.IsNullOrEmpty(metin))
            return string.Empty;
        using var belge = JsonDocument.Parse(metin);
        return belge.RootElement.TryGetProperty(ad, out var deger) ? deger.GetString()?.Trim() ?? string.Empty : string.Empty;
    }

    void Birak()
    {
        if (_tanici != IntPtr.Zero)
            vosk_recognizer_free(_tanici);
        if (_model != IntPtr.Zero)
            vosk_model_free(_model);
        _tanici = IntPtr.Zero;
        _model = IntPtr.Zero;
    }

    public void Dispose()
    {
        lock (_kilit)
        {
            try { Birak(); }
            catch (DllNotFoundException) { }
        }
    }

    [DllImport("libvosk")]
    static extern void vosk_set_log_level(int level);

    [DllImport("libvosk")]
    static extern IntPtr vosk_model_new([MarshalAs(UnmanagedType.LPUTF8Str)] string modelPath);

    [DllImport("libvosk")]
    static extern void vosk_model_free(IntPtr model);

    [DllImport("libvosk")]
    static extern IntPtr vosk_recognizer_new(IntPtr model, float sampleRate);

    [DllImport("libvosk")]
    static extern void vosk_recognizer_free(IntPtr recognizer);

    [DllImport("libvosk")]
    static extern int vosk_recognizer_accept_waveform(IntPtr recognizer, byte[] data, int length);

    [DllImport("libvosk")]
    static extern IntPtr vosk_recognizer_result(IntPtr recognizer);

    [DllImport("libvosk")]
    static extern IntPtr vosk_recognizer_partial_result(IntPtr recognizer);
}
