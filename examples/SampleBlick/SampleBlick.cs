using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Blicks.Contracts;

namespace TELTATRO.Blicks.SampleBlick;

/// <summary>
/// The smallest useful Blick: a name, the version its assembly carries, one service it adds to
/// the host, and a nav group with its routes.
/// </summary>
public sealed class SampleBlick : IBlick
{
    public string Name => "Sample Blick";

    public string Version => BlickAssemblyVersion.Of(typeof(SampleBlick).Assembly);

    public void ConfigureServices(IServiceCollection services) => services.AddSingleton<SampleGreeting>();

    public IEnumerable<BlickNavItem> GetNavItems() =>
    [
        new BlickNavItem("Sample", Children:
        [
            new BlickNavItem("Overview", "/sample"),
            new BlickNavItem("Greeting", "/sample/greeting"),
        ]),
    ];

    public IEnumerable<BlickWidget> GetWidgets() => [];
}

/// <summary>The service the Blick registers with its host.</summary>
public sealed class SampleGreeting
{
    public string Text => "Hello from the Sample Blick.";
}
