using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>
/// Everything the catalog knows about one Blick — the "full record".
///
/// A Blick is identified by its parts: <see cref="Group"/>,
/// <see cref="IsB3Platform"/>, <see cref="Type"/>, and <see cref="BlickID"/>
/// — the Blick's short name.
///
/// <see cref="Versions"/> lists the Blick's versions; <see cref="Tags"/>
/// lists its tags.
/// </summary>
public record BlickDetail(
    string BlickID,
    string Group,
    bool IsB3Platform,
    BlickType Type,
    string DisplayName,
    string Description,
    DateTime DateCreated,
    IReadOnlyList<BlickVersionInfo> Versions,
    IReadOnlyList<string> Tags);
