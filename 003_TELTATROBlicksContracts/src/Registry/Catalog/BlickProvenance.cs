using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>
/// Where a Blick's bytes came from — the answer to "where did this come
/// from?": the source hash and kind, and optionally the commit, ref,
/// and repository.
/// </summary>
public record BlickProvenance(
    string SourceHash,
    SourceKind Kind,
    string? CommitSHA,
    string? GitRef,
    string? Repo);
