using System.Text.Json;
using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

/// <summary>İsteğin sonu: tam yanıt.</summary>
public sealed record Done : Envelope
{
    /// <summary>
    /// The sidecar sends this once per request as the final message, after any deltas, so the
    /// client can close out the request.
    /// </summary>
    public override string Type => "done";
    [JsonPropertyName("requestId")] public required string RequestId { get; init; }
    [JsonPropertyName("text")] public required string Text { get; init; }
    /// <summary>true: istemcinin iptali nedeniyle kesildi.</summary>
    [JsonPropertyName("cancelled")] public bool Cancelled { get; init; }
    /// <summary>
    /// Measured on the sidecar side; the client only shows it.
    /// </summary>
    [JsonPropertyName("elapsedMs")] public long ElapsedMs { get; init; }
}

/// <summary>Hata — istemciye kullanıcı dilinde bir mesaj olarak gider.</summary>
public sealed record ErrorMessage : Envelope
{
    public override string Type => "error";
    /// <summary>
    /// Null when the error belongs to no single request (for example a handshake failure);
    /// WhenWritingNull then leaves the field off the wire.
    /// </summary>
    [JsonPropertyName("requestId")] public string? RequestId { get; init; }
    [JsonPropertyName("message")] public required string Message { get; init; }
    /// <summary>true: istemci sidecar'la çalışmayı durdursun (örn. sürüm uyuşmazlığı).</summary>
    [JsonPropertyName("fatal")] public bool Fatal { get; init; }
}

/// <summary>Bir isteğe ait çözülmüş konuşma metni.</summary>
public sealed record Transcript : Envelope
{
    public override string Type => "transcript";
    [JsonPropertyName("requestId")] public required string RequestId { get; init; }
    [JsonPropertyName("text")] public required string Text { get; init; }
}

/// <summary>Sağlık kontrolüne yanıt.</summary>
public sealed record PongMessage : Envelope
{
    public override string Type => "pong";
}

/// <summary>Sidecar → istemci: model bir araç çağırmak istiyor.</summary>
public sealed record ToolCall : Envelope
{
    public override string Type => "tool-call";
    /// <summary>Bir turun içinde çağrıyı sonuçla eşleştirir.</summary>
    [JsonPropertyName("callId")] public required string CallId { get; init; }
    /// <summary>Çağrılan aracın adı.</summary>
    [JsonPropertyName("tool")] public required string Tool { get; init; }
    /// <summary>Aracın argümanları.</summary>
    [JsonPropertyName("args")] public JsonElement Args { get; init; }
    /// <summary>
    /// If the sender leaves timeoutMs out, the client waits 120_000 ms, which is two minutes, for
    /// the tool to finish.
    /// </summary>
    [JsonPropertyName("timeoutMs")] public int TimeoutMs { get; init; } = 120_000;
}
