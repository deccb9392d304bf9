namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>The selection the Shell runs now.</summary>
public interface ICurrentBlickSelection
{
    Task<IReadOnlyList<CurrentBlickSelectionEntry>> Current(CancellationToken cancellationToken = default);
}

/// <summary>One running entry: a Blick and the version it is pinned to.</summary>
public sealed record CurrentBlickSelectionEntry(string BlickID, string PinnedVersion);
