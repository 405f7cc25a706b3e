/*
 * Holds the six values a power-state's state field may take, from unknown through stopping, as
 * exact lowercase text.
 */
namespace SesliAsistan.Protocol;

/// <summary>
/// <c>power-state.state</c> değerleri.
/// </summary>
public static class PowerStates
{
    public const string Unknown = "unknown";
    public const string Off = "off";
    public const string Starting = "starting";
    public const string OnNoApp = "on-no-app";
    public const string Ready = "ready";
    public const string Stopping = "stopping";
}
