namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>
/// One search hit: the field that matched, the version it matched at, and
/// the snippet around the match.
/// </summary>
public record BlickSearchMatch(
    SearchField Field,
    string Version,
    string Snippet);
