namespace TELTATRO.Blicks.Admin.UI.Restart;

/// <summary>Whether the restart call reached the Shell's restart surface, and a reason when it did not.</summary>
public sealed record ShellRestartResult(bool Success, string Error);
