using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanreZa.Core;

/// <summary>Shared JSON settings (web defaults, enums as words).</summary>
public static class JsonOpts
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading. Enums are stored as their
    /// names, so renaming an enum member breaks stored values.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
