/*
 * Results returned by the registry's next-version and promote calls, with an optional promote
 * warning.
 */
using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Protocol;

public record NextVersionResult(string Version);

public record PromoteResult(
    string BlickID,
    string Version,
    BlickStatus Status,
    string? Warning);
