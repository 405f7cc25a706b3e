/*
 * Reads the running app's version and build number once, from the entry assembly's informational
 * version, which is split at "+".
 */
using System.Reflection;

namespace SesliAsistan.Ajan.Guncelleme;

/// <summary>
/// Çalışan ajanın sürümü.
/// </summary>
public static class UygulamaSurumu
{
    /// <summary>
    /// This is computed once, when the type is first used.
    /// </summary>
    private static readonly (string Surum, int Derleme) Okunan = Coz(
        Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion);

    public static string Surum => Okunan.Surum;
    public static int Derleme => Okunan.Derleme;

    internal static (string Surum, int Derleme) Coz(string? metin)
    {
        // "1.4.2+57" gives ("1.4.2", 57). "1.4.2" or "1.4.2+abc" gives ("1.4.2", 0). A null or
        // empty value gives ("0.0.0", 0).
        var par = (metin ?? string.Empty).Split('+');
        return par.Length >= 2 && int.TryParse(par[1], out var derleme)
            ? (par[0], derleme)
            : (par[0].Length > 0 ? par[0] : "0.0.0", 0);
    }
}
