namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>One change note of a version, as listed in <see cref="BlickVersionInfo.Changes"/>.</summary>
public record BlickChange(string Note);
