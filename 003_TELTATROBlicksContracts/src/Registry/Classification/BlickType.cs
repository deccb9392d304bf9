using System.Text.Json.Serialization;

namespace TELTATRO.Blicks.Contracts.Registry.Classification;

/// <summary>
/// The visibility/scope of a Blick. <see cref="Capability"/> Blicks are surfaced
/// to AI as vocabulary (mcp/grep/lsp/db-derived tools); <see cref="Domain"/>
/// Blicks are human/system-skill workflow support the AI only learns through
/// the overview (@README.md / @DETAILS.md).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BlickType
{
    Capability,
    Domain,
    Unknown,
}
