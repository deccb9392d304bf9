/*
 * Carries a Blick ID, its optional group and display name, and one version's info.
 */
namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

public record YankedVersion(
    string BlickID,
    string? Group,
    string? DisplayName,
    BlickVersionInfo Version
    );
