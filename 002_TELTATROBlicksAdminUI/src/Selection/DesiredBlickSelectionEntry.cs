namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>One entry of the selection the operator is working on: a Blick and the version to pin.</summary>
public sealed record DesiredBlickSelectionEntry(string BlickID, string Version);
