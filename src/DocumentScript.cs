/*
 * Prepares script text for global-scope evaluation and decodes the JSON it returns.
 */
using System.Text.Json;

namespace BranoNex;

internal static class DocumentScript
{
    internal static string Wrap(string script) =>
        "JSON.stringify((0,eval)(" +
        JsonSerializer.Serialize(script) +
        "))";

    internal static string? ReadResult(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Strings come back unquoted, while numbers, booleans, objects and arrays come back as raw
        // JSON text.
        return document.RootElement.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.String => document.RootElement.GetString(),
            _ => document.RootElement.GetRawText(),
        };
    }
}
