/*
 * The contract each Blick implements: name, version, group, service registration, nav items and
 * widgets.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Blicks.Contracts;

public interface IBlick
{
    string Name { get; }

    string Version { get; }

    /// <summary>
    /// Implementers that omit Group report "Ungrouped".
    /// </summary>
    string Group => "Ungrouped";

    void ConfigureServices(IServiceCollection services);
    IEnumerable<BlickNavItem> GetNavItems();
    IEnumerable<BlickWidget> GetWidgets();
}
