using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

/// <summary>tur: hello - bağlantının ilk mesajı.</summary>
public sealed record Hello : Envelope
{
    public override string Type => "hello";

    [JsonPropertyName("token")]
    public required string Token { get; init; }

    [JsonPropertyName("clientName")]
    public string? ClientName { get; init; }

    [JsonPropertyName("agent")]
    public bool Agent { get; init; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("deviceType")]
    public string? DeviceType { get; init; }

    [JsonPropertyName("os")]
    public string? Os { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("features")]
    public IReadOnlyList<string> Features { get; init; } = [];
}

/// <summary>tur: tool-result - bir tool-call'un sonucu.</summary>
public sealed record ToolResult : Envelope
{
    public override string Type => "tool-result";

    [JsonPropertyName("callId")]
    public required string CallId { get; init; }

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }
}

/// <summary>tur: pc-info - bağlanınca bilgisayarın adı ve Wake-on-LAN için MAC adresleri.</summary>
public sealed record PcInfo : Envelope
{
    public override string Type => "pc-info";

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("macs")]
    public IReadOnlyList<string> Macs { get; init; } = [];
}

/// <summary>tur: waker-command - uyandırıcıya <see cref="WakerActions"/> eylemlerinden biri.</summary>
public sealed record WakerCommand : Envelope
{
    public override string Type => "waker-command";

    [JsonPropertyName("action")]
    public required string Action { get; init; }
}

/// <summary>tur: power-request</summary>
public sealed record PowerRequest : Envelope
{
    public override string Type => "power-request";
}

/// <summary>tur: waker-report</summary>
public sealed record WakerReport : Envelope
{
    public override string Type => "waker-report";
}

/// <summary>tur: permission-open</summary>
public sealed record PermissionOpen : Envelope
{
    public override string Type => "permission-open";
}

/// <summary>
/// <see cref="Welcome.PcPermissions"/> ve <see cref="PcStatus.Permissions"/> öğesi.
/// </summary>
public sealed record PermissionInfo;
