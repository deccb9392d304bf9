namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>
/// The host's resolver policy: prerelease and candidate admission and the content-hash requirement.
/// </summary>
public sealed record HostResolverPolicy(bool AllowPrerelease, bool AllowCandidates, bool RequireContentHash);
