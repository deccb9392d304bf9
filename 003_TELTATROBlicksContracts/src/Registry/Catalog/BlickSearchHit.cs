using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>
/// One Blick matching a search query, shaped for discovery: the same
/// identifying fields as the catalog row, plus the display name, the
/// latest version, the tags, and the matches found.
/// </summary>
public record BlickSearchHit(
    string BlickID,
    string Group,
    bool IsB3Platform,
    BlickType Type,
    string DisplayName,
    string LatestVersion,
    IReadOnlyList<string> Tags,
    IReadOnlyList<BlickSearchMatch> Matches);
