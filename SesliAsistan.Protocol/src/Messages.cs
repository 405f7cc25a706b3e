using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

/// <summary>tur: chat</summary>
public sealed record ChatRequest : Envelope
{
    /// <summary>
    /// Type is a computed property with no setter, so a JSON "type" value can never overwrite the
    /// tag; each record always reports the literal it declares here.
    /// </summary>
    public override string Type => "chat";

    [JsonPropertyName("requestId")]
    public required string RequestId { get; init; }

    [JsonPropertyName("sessionId")]
    public required string SessionId { get; init; }

    /// <summary>
    /// Text is required with no default, so a chat message without it is rejected when
    /// System.Text.Json deserializes it rather than arriving as null.
    /// </summary>
    [JsonPropertyName("text")]
    public required string Text { get; init; }

    /// <summary>Yanitin TTS olarak dinleneceginin ipucu; bilgi amacli.</summary>
    [JsonPropertyName("fromVoice")]
    public bool FromVoice { get; init; }
}

/// <summary>tur: cancel</summary>
public sealed record CancelRequest : Envelope
{
    public override string Type => "cancel";

    /// <summary>
    /// Cancel carries only the requestId, so it can target one in-flight chat or correct request
    /// without touching the session.
    /// </summary>
    [JsonPropertyName("requestId")]
    public required string RequestId { get; init; }
}

/// <summary>tur: reset</summary>
public sealed record ResetRequest : Envelope
{
    public override string Type => "reset";

    /// <summary>
    /// Reset is keyed by sessionId, not requestId: it clears a whole session, while cancel stops a
    /// single request.
    /// </summary>
    [JsonPropertyName("sessionId")]
    public required string SessionId { get; init; }
}

/// <summary>tur: ptt - push-to-talk durumu (bilgi amacli).</summary>
public sealed record PttSignal : Envelope
{
    public override string Type => "ptt";

    [JsonPropertyName("sessionId")]
    public required string SessionId { get; init; }

    /// <summary>"held" veya "released"</summary>
    [JsonPropertyName("state")]
    public required string State { get; init; }
}

/// <summary>tur: transcribe - kararli oturum ici metin duzeltme (stateless).</summary>
public sealed record TranscribeRequest : Envelope
{
    public override string Type => "transcribe";

    [JsonPropertyName("requestId")]
    public required string RequestId { get; init; }

    /// <summary>"tr" veya "en".</summary>
    [JsonPropertyName("language")]
    public string Language { get; init; } = "tr";
}

/// <summary>
/// tur: correct - const-decoding yuzey katmani: bilinmeyen/yabanci kelimeleri dusuk
/// oranli ve bounded duzeltir. Kapali alan (orijinal metnin kendi kelimeleri aday
/// havuzu); serbest uretim yapilmaz. <see cref="Sozluk"/> kucuk kullanicisozluk.txt'i
/// (kullanici ile birlesik kurallar) salt-okunur manuel aday onceligi olarak ekler.
/// </summary>
public sealed record CorrectRequest : Envelope
{
    public override string Type => "correct";

    [JsonPropertyName("requestId")]
    public required string RequestId { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }

    /// <summary>kullanicisozluk.txt'in konusma zamani icerigi (bos olabilir).</summary>
    [JsonPropertyName("sozluk")]
    public string Sozluk { get; init; } = "";
}

/// <summary>tur: corrected (sunucu -> istemci)</summary>
public sealed record Corrected : Envelope
{
    public override string Type => "corrected";

    [JsonPropertyName("requestId")]
    public required string RequestId { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }
}

/// <summary>tur: ping (sunucu -> istemci dusumsuz baglamana karsi)</summary>
public sealed record PingMessage : Envelope
{
    public override string Type => "ping";
}

/// <summary>tur: update-check - v2 guncelleme sorgusu (v1 sunucu error uretir).</summary>
public sealed record UpdateCheck : Envelope
{
    public override string Type => "update-check";
}

/// <summary>tur: pair-start - v2 PIN baslat (v1 sunucu error uretir).</summary>
public sealed record PairStart : Envelope
{
    public override string Type => "pair-start";
}

/// <summary>tur: pair-code - 6 haneli PIN (tam olarak bir istemcide gorunur).</summary>
public sealed record PairCode : Envelope
{
    public override string Type => "pair-code";

    [JsonPropertyName("code")]
    public required string Code { get; init; }

    /// <summary>
    /// ExpiresInSeconds is not required, so a missing value deserializes to 0.
    /// </summary>
    [JsonPropertyName("expiresInSeconds")]
    public int ExpiresInSeconds { get; init; }
}
