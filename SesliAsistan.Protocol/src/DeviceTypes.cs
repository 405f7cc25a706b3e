/*
 * Holds the three deviceType string values as constants; each compares as exact text.
 */
namespace SesliAsistan.Protocol;

/// <summary>
/// <c>deviceType</c> değerleri.
/// </summary>
public static class DeviceTypes
{
    public const string Masaustu = "masaustu";
    public const string Telefon = "telefon";
    public const string Uyandirici = "uyandirici";
}
