namespace TELTATRO.Blicks.Admin.UI.Catalog;

/// <summary>
/// The host's notice that the catalog this page browses is not where the Shell loads its Blicks
/// from. <see cref="None"/> stands for a catalog that matches.
/// </summary>
public sealed class CatalogSourceMismatchNotice
{
    private CatalogSourceMismatchNotice(string? message) => Message = message;

    /// <summary>Creates a notice the page shows with the given <paramref name="message"/>.</summary>
    public static CatalogSourceMismatchNotice For(string message) => new(message);

    /// <summary>The notice message, or <c>null</c> when there is nothing to say.</summary>
    public string? Message { get; }

    /// <summary>The "no notice" value.</summary>
    public static readonly CatalogSourceMismatchNotice None = new(null);
}
