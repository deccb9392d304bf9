namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// The filebus platform's own description of how the Blicks selection is stored.
/// </summary>
/// <param name="description">
/// The filebus write result's storage description, or null when none was reported.
/// </param>
public sealed class SelectionStorageDescription(string description)
{
    /// <summary>
    /// The state a save begins in before anything is known: nothing reported.
    /// </summary>
    public static readonly SelectionStorageDescription NotStated = new(null);

    /// <summary>
    /// What the filebus held for the last save, as the filebus wrote it. Null whenever the
    /// filebus did not declare one.
    /// </summary>
    public string Description { get; } = description;
}
