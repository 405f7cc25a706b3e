/*
 * Converts protocol messages to and from single-line JSON, using one shared options object for
 * both directions. Serialize writes a message by its runtime type, so members of the concrete
 * record are written even when the static type is the base Envelope. Deserialize parses the text,
 * reads the "type" property and picks the concrete record for that tag. A missing or unrecognised
 * tag gives null rather than an exception, so callers must check for null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

/// <summary>
/// Tel biçimi: camelCase alanlar, gövde türü <c>type</c> alanıyla ayrılır.
/// </summary>
public static class Wire
{
    /// <summary>Gövdeyi gerçek çalışma zamanı türüyle JSON'a yazar.</summary>
    public static string Serialize<T>(T message) where T : Envelope
    {
        // Passing message.GetType() instead of T matters when T is Envelope: serializing by the
        // declared type would write only the base members.
        return JsonSerializer.Serialize(message, message.GetType(), Options);
    }

    /// <summary>Gövdeyi <c>type</c> alanına göre somut tipe çözer; bilinmeyen tür için <c>null</c>.</summary>
    public static Envelope? Deserialize(string json)
    {
        // Malformed JSON makes Parse throw a JsonException, which is not caught here and
        // propagates to the caller.
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("type", out var typeProperty))
        {
            return null;
        }

        // Four tags (ping, pair-start, pong, update-check) create a new empty instance without
        // reading any other fields; every other tag is bound from the whole root object with the
        // same Options used for writing.
        return typeProperty.GetString() switch
        {
            "hello" => document.RootElement.Deserialize<Hello>(Options),
            "chat" => document.RootElement.Deserialize<ChatRequest>(Options),
            "cancel" => document.RootElement.Deserialize<CancelRequest>(Options),
            "reset" => document.RootElement.Deserialize<ResetRequest>(Options),
            "ptt" => document.RootElement.Deserialize<PttSignal>(Options),
            "transcribe" => document.RootElement.Deserialize<TranscribeRequest>(Options),
            "correct" => document.RootElement.Deserialize<CorrectRequest>(Options),
            "corrected" => document.RootElement.Deserialize<Corrected>(Options),
            "ping" => new PingMessage(),
            "welcome" => document.RootElement.Deserialize<Welcome>(Options),
            "delta" => document.RootElement.Deserialize<Delta>(Options),
            "done" => document.RootElement.Deserialize<Done>(Options),
            "error" => document.RootElement.Deserialize<ErrorMessage>(Options),
            "transcript" => document.RootElement.Deserialize<Transcript>(Options),
            "tool-call" => document.RootElement.Deserialize<ToolCall>(Options),
            "tool-result" => document.RootElement.Deserialize<ToolResult>(Options),
            "pair-start" => new PairStart(),
            "pair-code" => document.RootElement.Deserialize<PairCode>(Options),
            "pong" => new PongMessage(),
            "pc-status" => document.RootElement.Deserialize<PcStatus>(Options),
            "pair-bundle" => document.RootElement.Deserialize<PairBundle>(Options),
            "pc-info" => document.RootElement.Deserialize<PcInfo>(Options),
            "power-request" => document.RootElement.Deserialize<PowerRequest>(Options),
            "power-state" => document.RootElement.Deserialize<PowerState>(Options),
            "power-command" => document.RootElement.Deserialize<PowerCommand>(Options),
            "power-report" => document.RootElement.Deserialize<PowerReport>(Options),
            "waker-command" => document.RootElement.Deserialize<WakerCommand>(Options),
            "waker-report" => document.RootElement.Deserialize<WakerReport>(Options),
            "permission-open" => document.RootElement.Deserialize<PermissionOpen>(Options),
            "update-check" => new UpdateCheck(),
            "update-info" => document.RootElement.Deserialize<UpdateInfo>(Options),
            "account-status" => document.RootElement.Deserialize<AccountStatus>(Options),
            _ => null
        };
    }

    /// <summary>camelCase adlar; null alanlar yazılmaz; girintisiz tek satır.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };
}
