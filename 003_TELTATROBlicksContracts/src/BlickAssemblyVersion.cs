using System.Reflection;

namespace TELTATRO.Blicks.Contracts;

/// <summary>
/// Convention form for reading a Blick assembly's version.
/// </summary>
public static class BlickAssemblyVersion
{
    /// <summary>
    /// The conventional placeholder version.
    /// </summary>
    public const string Placeholder = "1.0.0";

    /// <summary>
    /// Reads a Blick assembly's version: the informational version is preferred,
    /// otherwise the assembly name's version; finally the <see cref="Placeholder"/>.
    /// Everything from the first <c>+</c> on is stripped.
    /// </summary>
    public static string Of(Assembly assembly)
    {
        string? raw = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = assembly.GetName().Version?.ToString() ?? Placeholder;
        }
        return raw.Split('+')[0];
    }
}
