using TELTATRO.Blicks.Resolver.Sources;

namespace TELTATRO.Blicks.Admin.UI.Deliverability;

/// <summary>The Shell's dependency-only sources, which the preflight's closure check also asks.</summary>
public sealed record DependencyOnlyFeedSources(IReadOnlyList<BlickSource> Sources);
