using System.Text.Json.Serialization;

namespace TELTATRO.Blicks.Contracts.Registry.Classification;

/// <summary>
/// <see cref="Snapshot"/> (default) pushes the current working tree (local,
/// uncommitted-OK). <see cref="Commit"/> pins a committed-only view (the server
/// shallow-clones the repo at the commit; the local tree never enters).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SourceKind
{
    Snapshot,
    Commit,
}
