using System.Text.Json.Serialization;

namespace SesliAsistan.Protocol;

/// <summary>
/// Her mesajın ortak gövdesi; somut tür <c>type</c> alanıyla ayrılır.
/// </summary>
public abstract record Envelope
{
    [JsonPropertyName("type")]
    public abstract string Type { get; }
}
