using System.Speech.Synthesis;

namespace SesliAsistan.Client.Services;

/// <summary>
/// Metni Windows'un konuşma sentezleyicisiyle sesli okur.
/// </summary>
public sealed class SpeechOutput : IDisposable
{
    readonly SpeechSynthesizer _synthesizer = new();
    readonly string _defaultVoice;

    public SpeechOutput()
    {
        _synthesizer.SetOutputToDefaultAudioDevice();
        _defaultVoice = _synthesizer.Voice.Name;
    }

    public bool Konusuyor => _synthesizer.State == SynthesizerState.Speaking;

    /// <summary>Boş ad varsayılan sesi seçer; kurulu olmayan ses yok sayılır.</summary>
    public void SelectVoice(string name)
    {
        try { _synthesizer.SelectVoice(string.IsNullOrWhiteSpace(name) ? _defaultVoice : name); }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    public void Speak(string text)
    {
        Stop();
        if (!string.IsNullOrWhiteSpace(text))
            _synthesizer.SpeakAsync(text);
    }

    public void Stop() => _synthesizer.SpeakAsyncCancelAll();

    public void Dispose() => _synthesizer.Dispose();
}
