/*
 * Builds registry HTTP paths under /api/v1, URI-escaping each caller-supplied value so that it
 * stays one path segment.
 */
namespace TELTATRO.Blicks.Contracts.Registry.Protocol;

public static class BlickServerRoutes
{
    public const string Health = "/api/health";
    public const string APIBase = "/api/v1";
    public const string Groups = $"{APIBase}/groups";
    public const string Blicks = $"{APIBase}/blicks";
    public const string Search = $"{APIBase}/search";
    public const string Catalog = $"{APIBase}/catalog";
    public const string Yanked = $"{APIBase}/blicks/yanked";

    /// <summary>
    /// Example: Blick("a/b") gives "/api/v1/blicks/a%2Fb".
    /// </summary>
    public static string Blick(string blickID) => $"{Blicks}/{Uri.EscapeDataString(blickID)}";

    public static string Version(string blickID, string version)
        => $"{Blicks}/{Uri.EscapeDataString(blickID)}/{Uri.EscapeDataString(version)}";

    /// <summary>
    /// Extends the Version path, e.g. Content("x", "1.2") gives "/api/v1/blicks/x/1.2/content".
    /// </summary>
    public static string Content(string blickID, string version)
        => $"{Version(blickID, version)}/content";

    /// <summary>
    /// NextVersion, Promote and Yank reuse Blick or Version, so the escaping is done only in those
    /// builders.
    /// </summary>
    public static string NextVersion(string blickID) => $"{Blick(blickID)}/next-version";

    public static string Promote(string blickID, string version)
        => $"{Version(blickID, version)}/promote";

    public static string Yank(string blickID, string version)
        => $"{Version(blickID, version)}/yank";

    /// <summary>
    /// The source hash is escaped on its own and appended after the escaped ID.
    /// </summary>
    public static string ContentHash(string blickID, string sourceHash)
        => $"{Blick(blickID)}/content-hash/{Uri.EscapeDataString(sourceHash)}";
}
