namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// A one-way, scoped latch the save flow sets only when the write succeeds.
/// </summary>
public sealed class SaveSucceededMarker
{
    private volatile bool _succeeded;

    /// <summary>True once <see cref="MarkSucceeded"/> has been called in this scope.</summary>
    public bool Succeeded => _succeeded;

    /// <summary>Records that this save won its write. Idempotent.</summary>
    public void MarkSucceeded() => _succeeded = true;

    /// <summary>Lets tests reset the marker between cases.</summary>
    internal void ResetForTests() => _succeeded = false;
}
