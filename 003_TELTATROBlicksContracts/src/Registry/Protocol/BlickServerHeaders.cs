namespace TELTATRO.Blicks.Contracts.Registry.Protocol;

/// <summary>
/// HTTP/registry header names used by the Blicks registry protocol.
/// Shared by the smith client (Sends) and the registry server (Accepts).
/// </summary>
public static class BlickServerHeaders
{
    public const string APIKey = "X-Blick-Key";

    /// <summary>
    /// Hex SHA512 of the raw blick archive octets, recorded on push and returned on fetch.
    /// </summary>
    public const string ContentSHA512 = "X-Blick-SHA512";

    /// <summary>
    /// Best-effort actor / session identifier recorded with each push for traceability.
    /// </summary>
    public const string Actor = "X-Blick-Actor";

    /// <summary>
    /// Sha256 of the canonical sorted manifest (snapshot: the pushed tree; commit:
    /// the pinned commit is recorded on the version). The DB source identity.
    /// </summary>
    public const string SourceHash = "X-Blick-Source-Hash";

    /// <summary>
    /// "snapshot" (default) or "commit". Absent ⇒ snapshot.
    /// </summary>
    public const string SourceKind = "X-Blick-Source-Kind";

    /// <summary>
    /// Commit pin (40-hex sha or annotated/lightweight tag name); only meaningful
    /// with <c>SourceKind = commit</c>.
    /// </summary>
    public const string SourceSHA = "X-Blick-Source-SHA";

    /// <summary>
    /// Optional friendly display ref (branch name / tag label). Display only —
    /// cache key is <see cref="SourceSHA"/>.
    /// </summary>
    public const string SourceRef = "X-Blick-Source-Ref";

    /// <summary>
    /// Repository identity (canonicalized remote-origin URL); required for
    /// <c>SourceKind = commit</c>.
    /// </summary>
    public const string SourceRepo = "X-Blick-Source-Repo";

    /// <summary>
    /// <c>"true"</c> bypasses the idempotency dedup and force-re-packs (recovery).
    /// </summary>
    public const string Force = "X-Blick-Force";

    /// <summary>
    /// Optional lifecycle status applied to the pushed metadata
    /// ("Candidate" / "Release" / "Yanked"). Absent ⇒ keep / default Candidate.
    /// </summary>
    public const string Status = "X-Blick-Status";
}
