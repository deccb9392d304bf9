using Microsoft.Extensions.Configuration;

namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// The default <see cref="ICurrentBlickSelection"/>: the host's configuration section
/// Blicks:Selection, each key a Blick id and its value the pinned version.
/// </summary>
public sealed class AppSettingsCurrentBlickSelection(IConfiguration configuration) : ICurrentBlickSelection
{
    public const string SectionName = "Blicks:Selection";

    public Task<IReadOnlyList<CurrentBlickSelectionEntry>> Current(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<CurrentBlickSelectionEntry>>(configuration.GetSection(SectionName).GetChildren()
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Value))
            .Select(entry => new CurrentBlickSelectionEntry(entry.Key, entry.Value!))
            .ToList());
}
