/*
 * Defines status and pairing messages as sealed records derived from Envelope, each returning its
 * own fixed Type string. JsonPropertyName maps every property to a camelCase JSON name, and
 * init-only setters keep each message unchanged once built. Welcome and AccountStatus both carry
 * an optional AccountInfo, while Welcome and PcStatus both carry PermissionInfo lists describing
 * the connected PC.
 */
using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

public sealed record Welcome : Envelope
{
    public override string Type => "welcome";

    [JsonPropertyName("serverName")]
    public required string ServerName { get; init; }

    [JsonPropertyName("provider")]
    public required string Provider { get; init; }

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("serverStt")]
    public bool ServerStt { get; init; }

    [JsonPropertyName("pcConnected")]
    public bool PcConnected { get; init; }

    [JsonPropertyName("pcName")]
    public string? PcName { get; init; }

    /// <summary>
    /// Starts as an empty list, so a payload that omits this field leaves it empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("pcPermissions")]
    public IReadOnlyList<PermissionInfo> PcPermissions { get; init; } = [];

    [JsonPropertyName("account")]
    public AccountInfo? Account { get; init; }

    [JsonPropertyName("update")]
    public string? Update { get; init; }
}

public sealed record AccountStatus : Envelope
{
    public override string Type => "account-status";

    [JsonPropertyName("account")]
    public AccountInfo? Account { get; init; }
}

public sealed record UpdateInfo : Envelope
{
    public override string Type => "update-info";

    [JsonPropertyName("manifest")]
    public string? Manifest { get; init; }
}

public sealed record AccountInfo
{
    [JsonPropertyName("plan")]
    public string Plan { get; init; } = "yok";

    [JsonPropertyName("planName")]
    public string PlanName { get; init; } = string.Empty;

    [JsonPropertyName("active")]
    public bool Active { get; init; }

    /// <summary>
    /// Nullable, so an absent or null field means no expiry value was sent.
    /// </summary>
    [JsonPropertyName("expires")]
    public DateTimeOffset? Expires { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("purchaseUrl")]
    public string? PurchaseUrl { get; init; }
}

public sealed record PairBundle : Envelope
{
    public override string Type => "pair-bundle";

    /// <summary>
    /// The required modifier forces object initializers to set all four string fields of the
    /// bundle, while ExpiresInSeconds stays 0 when not given.
    /// </summary>
    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("key")]
    public required string Key { get; init; }

    [JsonPropertyName("certificate")]
    public required string Certificate { get; init; }

    [JsonPropertyName("privateKey")]
    public required string PrivateKey { get; init; }

    [JsonPropertyName("expiresInSeconds")]
    public int ExpiresInSeconds { get; init; }
}

public sealed record PcStatus : Envelope
{
    public override string Type => "pc-status";

    [JsonPropertyName("connected")]
    public bool Connected { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>
    /// Like PcPermissions in Welcome, this defaults to an empty list when the field is missing.
    /// </summary>
    [JsonPropertyName("permissions")]
    public IReadOnlyList<PermissionInfo> Permissions { get; init; } = [];
}

public sealed record Delta : Envelope
{
    public override string Type => "delta";

    /// <summary>
    /// Required, so every text fragment must carry the identifier of the request it belongs to.
    /// </summary>
    [JsonPropertyName("requestId")]
    public required string RequestId { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }
}
