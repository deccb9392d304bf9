using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>
/// The server's reading of where a Blick is in its life — promoted or
/// yanked, current or superseded — and how it arrived.
///
/// <c>Promotion</c> and <c>Yank</c> hold the status changes, when there
/// were any; <c>Provenance</c> tells where the Blick came from.
/// </summary>
public record BlickLifecycle(
    BlickStatus Status,
    bool Superseded,
    BlickProvenance? Provenance,
    StatusChange? Promotion,
    StatusChange? Yank);
