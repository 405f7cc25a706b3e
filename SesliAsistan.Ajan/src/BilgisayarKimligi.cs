/*
 * Holds the identity of a computer as deserialized from the account server's add-computer reply,
 * with every field defaulting to an empty string rather than null.
 */
namespace SesliAsistan.Ajan;

public sealed record BilgisayarKimligi
{
    public string CihazId { get; init; } = string.Empty;

    public string CihazAdi { get; init; } = string.Empty;

    public string Anahtar { get; init; } = string.Empty;
    public string Seri    { get; init; } = string.Empty;
    public string Pfx     { get; init; } = string.Empty;
    public string Parola  { get; init; } = string.Empty;

    public string GecerlilikBitisi { get; init; } = string.Empty;

    public string Sunucu { get; init; } = string.Empty;
}
