using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

/// <summary>
/// Portal → ajans. Kapatma veya yeniden başlatma komutu; sonuç <c>power-report</c> ile bildirilir.
/// </summary>
/// <param name="CommandId">Portal üretir; yanıtta aynı değer döner.</param>
/// <param name="Action">"shutdown" veya "restart".</param>
public sealed record PowerCommand : Envelope
{
    /// <summary>
    /// Discriminator for routing; must match the value the receiving side expects.
    /// </summary>
    public override string Type => "power-command";

    [JsonPropertyName("commandId")]
    public required string CommandId { get; init; }

    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("force")]
    public bool Force { get; init; }

    /// <summary>
    /// Defaults to 60 when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("countdownSeconds")]
    public int CountdownSeconds { get; init; } = 60;

    [JsonPropertyName("test")]
    public bool Test { get; init; }
}

/// <summary>
/// Uygulama → portal. Bir <see cref="PowerCommand"/> sonucunu bildirir.
/// <c>unsaved</c>/<c>seconds</c> yalnızca ilgili duruma özgüdür; geri kalan durumlarda boş/0.
/// </summary>
public sealed record PowerReport : Envelope
{
    public override string Type => "power-report";

    [JsonPropertyName("commandId")]
    public required string CommandId { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("unsaved")]
    public IReadOnlyList<string> Unsaved { get; init; } = [];

    /// <summary>
    /// Zero unless the status is one that carries a time in seconds.
    /// </summary>
    [JsonPropertyName("seconds")]
    public int Seconds { get; init; }
}
