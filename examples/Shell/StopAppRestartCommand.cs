/*
 * STAND-IN for the Shell's restart: this example cannot rebuild and start itself again, so it
 * only stops; whatever supervises the process (or the developer) starts it anew.
 */
using TELTATRO.Blicks.Admin.UI.Restart;

namespace TELTATRO.Blicks.Shell;

internal sealed class StopAppRestartCommand(IHostApplicationLifetime lifetime) : IShellRestartCommand
{
    public Task<ShellRestartResult> Restart(CancellationToken cancellationToken = default)
    {
        lifetime.StopApplication();
        return Task.FromResult(new ShellRestartResult(true, ""));
    }
}
