/*
 * Lists the catalog fields a search can match; JSON carries them by name.
 */
using System.Text.Json.Serialization;

namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SearchField
{
    ID,
    DisplayName,
    Description,
    Summary,
    Change,
    Tag,
}
