namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// The host's notice that a prior boot discarded its saved selection and fell back.
/// <see cref="None"/> stands for a selection that was kept.
/// </summary>
public sealed class DiscardedSelectionNotice
{
    private DiscardedSelectionNotice(string? message) => Message = message;

    /// <summary>Creates a notice the page shows with the given <paramref name="message"/>.</summary>
    public static DiscardedSelectionNotice For(string message) => new(message);

    /// <summary>The notice message, or <c>null</c> when nothing was discarded.</summary>
    public string? Message { get; }

    /// <summary>The "no notice" value.</summary>
    public static readonly DiscardedSelectionNotice None = new(null);
}
