/*
 * Holds five waker action strings; Status shares its text "status" with PowerActions.Status.
 */
namespace SesliAsistan.Protocol;

/// <summary>
/// Uyandırıcı eylem adları.
/// </summary>
public static class WakerActions
{
    public const string Wol = "wol";
    public const string Probe = "probe";
    public const string Press = "press";
    public const string Plug = "plug";
    public const string Status = "status";
}
