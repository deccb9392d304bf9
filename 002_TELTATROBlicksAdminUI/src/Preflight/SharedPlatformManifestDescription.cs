namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>
/// A description stated for the shared platform manifest, or none.
/// </summary>
public sealed class SharedPlatformManifestDescription(string? description)
{
    /// <summary>The stated description, or <c>null</c>.</summary>
    public string? Description { get; } = description;

    /// <summary>The instance that states no description.</summary>
    public static readonly SharedPlatformManifestDescription NotStated = new(null);
}
