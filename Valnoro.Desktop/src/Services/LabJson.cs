/*
 * Reads values from JsonElement objects, returning a fallback, 0 or an empty list when a property
 * is missing or has another kind, and prefers live patient fields over their *_snapshot copies.
 */
using System.Text.Json;
using Valnoro.Core;

namespace Valnoro.Desktop.Services;

public static class LabJson
{
    public static string Text(JsonElement el, string property, string fallback = "")
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(property, out var p))
            return fallback;
        // Numbers come back as their raw JSON text, so 12.50 gives "12.50"; null, arrays and
        // objects give the fallback.
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString() ?? fallback,
            JsonValueKind.Number => p.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => fallback,
        };
    }

    /// <summary>Orders use patient_name; invoices and barcode rows use *_snapshot with no join.</summary>
    public static string PatientName(JsonElement el)
    {
        var name = Text(el, "patient_name", "");
        return string.IsNullOrEmpty(name) ? Text(el, "patient_name_snapshot", "") : name;
    }

    public static string PatientMr(JsonElement el)
    {
        var mr = Text(el, "mr_id", "");
        return string.IsNullOrEmpty(mr) ? Text(el, "patient_mr_id_snapshot", "") : mr;
    }

    /// <summary>
    /// el must be an object, because TryGetProperty throws otherwise. A number must fit Int32 with
    /// no fraction or GetInt32 throws, and a string such as "42" is parsed.
    /// </summary>
    public static int Int(JsonElement el, string property)
    {
        if (!el.TryGetProperty(property, out var p))
            return 0;
        return p.ValueKind switch
        {
            JsonValueKind.Number => p.GetInt32(),
            JsonValueKind.String when int.TryParse(p.GetString(), out var n) => n,
            _ => 0,
        };
    }

    public static List<JsonElement> Array(JsonElement el, string property)
    {
        var list = new List<JsonElement>();
        if (!el.TryGetProperty(property, out var p) || p.ValueKind != JsonValueKind.Array)
            return list;
        // Items that are not objects are skipped, so [{...}, 3, null] yields one element.
        foreach (var item in p.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
                list.Add(item);
        }

        return list;
    }
}
