namespace TELTATRO.Blicks.Admin.UI.Safety;

/// <summary>
/// The process-owned notice captured when the Admin UI's write surface failed to initialise.
/// <see cref="None"/> stands for a healthy start.
/// </summary>
public sealed class WriteSurfaceSafetyNotice
{
    private WriteSurfaceSafetyNotice(string? message) => Message = message;

    /// <summary>Creates a notice that renders write surfaces disabled with the given <paramref name="message"/>.</summary>
    public static WriteSurfaceSafetyNotice For(string message) => new(message);

    /// <summary>The notice message, or <c>null</c> when the write surface initialised cleanly.</summary>
    public string? Message { get; }

    /// <summary>The "no notice" value: the write surface initialised cleanly and stays enabled.</summary>
    public static readonly WriteSurfaceSafetyNotice None = new(null);
}
