/*
 * Release or scratch channel for a version; JSON uses the member names.
 */
using System.Text.Json.Serialization;

namespace TELTATRO.Blicks.Contracts.Registry.Classification;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VersionChannel
{
    Release,
    Scratch
}
