/*
 * Holds the power-command action strings; Off has the same text as PowerStates.Off, so the field
 * decides the meaning.
 */
namespace SesliAsistan.Protocol;

/// <summary>
/// <c>power-command</c> eylem adları.
/// </summary>
public static class PowerActions
{
    public const string On = "on";
    public const string Off = "off";
    public const string Restart = "restart";
    public const string ForceOff = "force-off";
    public const string Status = "status";
    public const string Dismiss = "dismiss";
}
