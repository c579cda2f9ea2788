/*
 * Holds the one shared set of JSON serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyteNor.Core;

/// <summary>JSON conventions: web defaults (camelCase members), null-valued properties omitted when writing.</summary>
public static class Json
{
    /// <summary>
    /// The web defaults also match property names case-insensitively when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
