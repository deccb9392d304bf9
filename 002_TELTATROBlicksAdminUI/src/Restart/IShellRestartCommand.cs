namespace TELTATRO.Blicks.Admin.UI.Restart;

/// <summary>The host's way to restart the Shell once accepted shared packages are written.</summary>
public interface IShellRestartCommand
{
    Task<ShellRestartResult> Restart(CancellationToken cancellationToken = default);
}
