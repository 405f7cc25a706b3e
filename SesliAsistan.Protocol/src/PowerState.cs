using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

/// <summary>Kapatma/yeniden başlatma sürecindeki bir adım.</summary>
public sealed record PowerStep
{
    [JsonPropertyName("text")]
    public required string Text { get; init; }

    /// <summary>
    /// Defaults to "done" when omitted, so a step sent without a status reads as finished.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "done";
}

/// <summary>Kullanıcı onayı bekleniyorsa gösterilen onay isteği.</summary>
public sealed record PowerConfirmation
{
    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }

    [JsonPropertyName("items")]
    public IReadOnlyList<string> Items { get; init; } = [];

    /// <summary>
    /// Used as the confirm button text when the sender supplies none.
    /// </summary>
    [JsonPropertyName("confirmLabel")]
    public string ConfirmLabel { get; init; } = "Evet";
}

/// <summary>
/// Ajans → portal. Kapatma/yeniden başlatma sürecinin durumunu bildirir.
/// </summary>
public sealed record PowerState : Envelope
{
    /// <summary>
    /// Fixed discriminator; the portal routes this record by this value, so renaming it breaks
    /// dispatch.
    /// </summary>
    public override string Type => "power-state";

    [JsonPropertyName("pcId")]
    public string? PcId { get; init; }

    [JsonPropertyName("pcName")]
    public string? PcName { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// Defaults to an empty list; steps are reported in order of the shutdown or restart process.
    /// </summary>
    [JsonPropertyName("steps")]
    public IReadOnlyList<PowerStep> Steps { get; init; } = [];

    /// <summary>Portal bu PC'ye Aç komutu gönderebilir mi?</summary>
    [JsonPropertyName("canTurnOn")]
    public bool CanTurnOn { get; init; }

    /// <summary>Portal bu PC'ye Kapat komutu gönderebilir mi?</summary>
    [JsonPropertyName("canTurnOff")]
    public bool CanTurnOff { get; init; }

    /// <summary>Portal bu PC'ye zorla kapat gönderebilir mi?</summary>
    [JsonPropertyName("canForceOff")]
    public bool CanForceOff { get; init; }

    /// <summary>Yanıt bekleyen onay varsa (<see cref="RequestId"/> ile birlikte); yoksa null.</summary>
    [JsonPropertyName("confirm")]
    public PowerConfirmation? Confirm { get; init; }

    /// <summary>
    /// Pairs with Confirm: a pending confirmation is answered against this id, and both are null
    /// when nothing is awaited.
    /// </summary>
    [JsonPropertyName("requestId")]
    public string? RequestId { get; init; }
}
