using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Blicks.Admin.UI.Safety;

/// <summary>
/// A hosted service registered to run at host start. It currently performs no work on start or stop.
/// </summary>
internal sealed class WriteSurfaceSafetyStartupCheck : IHostedService
{
    public WriteSurfaceSafetyStartupCheck(WriteSurfaceSafetyNotice notice)
    {
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
