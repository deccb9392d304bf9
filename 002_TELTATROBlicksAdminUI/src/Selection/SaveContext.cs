namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// The concurrency token and identity the Save button sends along with a staged selection.
/// </summary>
public sealed record SaveContext(string InitiatedBy, string ExpectedCurrent)
{
    /// <summary>
    /// What the page holds before any selection has been saved: no identity and no expected
    /// current.
    /// </summary>
    public static readonly SaveContext None = new(null, null);
}
