/*
 * Turns a user-entered server address into a base URL and reads the server's JSON envelope of
 * STATUS, MESSAGE, CODE, DATA and TIMESTAMP without being strict about value types. Normalize adds
 * a missing scheme and strips pasted /s, /labs or /api/public/s paths, then hands the result to
 * MigrateLegacyProductionHost. ApiEnvelope.Parse reads each scalar by hand and keeps a cloned DATA
 * element, so that element can still be used after the parsed document is disposed.
 * JsonElementHelpers check value kinds before reading, pull out laboratory ids and permission
 * codes, and report an unexpected shape as an ApiException.
 */
using System.Collections;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valnoro.Core;

namespace Valnoro.ApiClient;

public static class ApiBaseUrl
{
    /// <summary>
    /// Rewrites the legacy production host to <c>valnoro.com</c>.
    /// </summary>
    public static string MigrateLegacyProductionHost(string normalizedBase)
    {
        // Blank input returns whatever ValnoroApiClient.DefaultBaseUrl produces, not an empty
        // string.
        if (string.IsNullOrWhiteSpace(normalizedBase))
            return ValnoroApiClient.DefaultBaseUrl();
        // The host test is a case-insensitive substring match, so it also matches in a path.
        // Trailing slashes are trimmed in both branches so callers can append paths that start
        // with '/'.
        if (!normalizedBase.Contains("portal.oldhost.example", StringComparison.OrdinalIgnoreCase))
            return normalizedBase.TrimEnd('/');
        return normalizedBase.Replace("portal.oldhost.example", "valnoro.com", StringComparison.OrdinalIgnoreCase).TrimEnd('/');
    }

    /// <summary>
    /// Ensures scheme; strips trailing <c>/s</c> or <c>/labs</c> from path — clients prepend <c>/api/public/s</c> or <c>/api/public/labs</c>.
    /// </summary>
    public static string Normalize(string input)
    {
        // Null is treated as an empty string.
        var raw = (input ?? "").Trim();
        if (raw == "")
            return ValnoroApiClient.DefaultBaseUrl();
        if (!raw.Contains("://", StringComparison.Ordinal))
            raw = "https://" + raw;
        // Input that still fails to parse is returned with only trailing slashes trimmed, skipping
        // path cleanup and host migration.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var u))
            return raw.TrimEnd('/');

        // A root path "/" becomes "" here.
        var path = u.AbsolutePath.TrimEnd('/');
        // Only a path that is exactly /s or /labs is cleared; "/pub/s" is kept.
        if (path.Equals("/s", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/labs", StringComparison.OrdinalIgnoreCase))
            path = "";
        // Common mistake: pasting portal URL …/api/public/s or …/pub/api/public/s; the whole
        // /api/public/s is dropped, leaving "" or "/pub".
        if (path.EndsWith("/api/public/s", StringComparison.OrdinalIgnoreCase))
            path = path[..^"/api/public/s".Length];
        var origin = u.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
        var combined = path == "" ? origin.TrimEnd('/') : (origin + path).TrimEnd('/');
        return MigrateLegacyProductionHost(combined);
    }

    public static string HintIfNotFound(string baseUrl)
    {
        return $"Check Server address: use https://valnoro.com with no extra /s or path. You entered: {baseUrl}";
    }
}

/// <summary>
/// Maps the upper-case envelope keys exactly, because JsonOptions turns case-insensitive matching
/// off.
/// </summary>
public sealed class ApiEnvelope<T>
{
    [JsonPropertyName("STATUS")]
    public bool Status { get; set; }

    [JsonPropertyName("MESSAGE")]
    public string Message { get; set; } = "";

    [JsonPropertyName("CODE")]
    public int Code { get; set; }

    [JsonPropertyName("DATA")]
    public T? Data { get; set; }

    [JsonPropertyName("TIMESTAMP")]
    public string Timestamp { get; set; } = "";

    /// <summary>
    /// Parses envelope with tolerant scalars (CODE/STATUS as string or number) and DATA as object or the first
    /// object of an array.
    /// </summary>
    public static ApiEnvelope<JsonElement>? Parse(string json)
    {
        try
        {
            // The document is disposed when Parse returns, which is why DATA is cloned before it
            // is stored.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A root that is an array or a scalar gives null rather than an exception.
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var env = new ApiEnvelope<JsonElement>
            {
                Status = ReadBool(root, "STATUS"),
                Message = ReadString(root, "MESSAGE"),
                Code = ReadInt(root, "CODE"),
                Timestamp = ReadString(root, "TIMESTAMP"),
            };

            // If DATA is missing, Data stays a default JsonElement whose ValueKind is Undefined.
            if (root.TryGetProperty("DATA", out var dataEl))
                env.Data = NormalizeDataElement(dataEl);

            return env;
        }
        catch (JsonException)
        {
            // Retries with the serializer and JsonOptions when manual reading raises
            // JsonException.
            return JsonSerializer.Deserialize<ApiEnvelope<JsonElement>>(json, JsonOptions());
        }
    }

    public static ApiEnvelope<T>? ParseGeneric(string json) =>
        JsonSerializer.Deserialize<ApiEnvelope<T>>(json, JsonOptions());

    /// <summary>Allows reading numbers such as CODE from strings like "200".</summary>
    public static JsonSerializerOptions JsonOptions() =>
        new()
        {
            PropertyNameCaseInsensitive = false,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

    /// <summary>
    /// Example: [1, {"id":5}, {"id":6}] yields {"id":5}. An array with no objects, or any non-array
    /// value, is returned whole.
    /// </summary>
    private static JsonElement NormalizeDataElement(JsonElement dataEl)
    {
        if (dataEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in dataEl.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                    return item.Clone();
            }
        }

        return dataEl.Clone();
    }

    private static bool ReadBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el))
            return false;
        // "True" and "true" give true, while "yes" gives false. Numbers count as true when
        // nonzero, so 1 gives true and 0 gives false.
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(el.GetString(), out var b) && b,
            JsonValueKind.Number => el.GetInt32() != 0,
            _ => false,
        };
    }

    private static int ReadInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el))
            return 0;
        // "200" gives 200, while "abc", null or a missing key gives 0.
        return el.ValueKind switch
        {
            JsonValueKind.String when int.TryParse(el.GetString(), out var n) => n,
            JsonValueKind.Number => el.GetInt32(),
            _ => 0,
        };
    }

    private static string ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el))
            return "";
        // A number or boolean here yields "" rather than its text.
        if (el.ValueKind != JsonValueKind.String)
            return "";
        return el.GetString() ?? "";
    }
}

public sealed class ApiException : Exception
{
    public ApiException(string message, int code = 0, string? details = null) : base(message)
    {
        Code = code;
        Details = details;
    }

    public int Code { get; }
    public string? Details { get; }

    /// <summary>User-visible text (message plus details when present).</summary>
    public string DisplayMessage =>
        string.IsNullOrWhiteSpace(Details) ? Message : Message + Environment.NewLine + Details;
}

/// <summary>
/// Safe helpers for <see cref="JsonElement"/> / full API JSON — avoids InvalidOperationException on wrong value kinds.
/// </summary>
public static class JsonElementHelpers
{
    public static bool IsObject(this JsonElement el) => el.ValueKind == JsonValueKind.Object;

    public static bool IsArray(this JsonElement el) => el.ValueKind == JsonValueKind.Array;

    /// <summary>DATA (or similar) must be an object for GetProperty / TryGetProperty.</summary>
    public static JsonElement RequireObject(JsonElement el, string what)
    {
        // Always reports code 500 whatever kind was received; the what text is placed after
        // "while".
        if (el.ValueKind != JsonValueKind.Object)
        {
            throw new ApiException(
                $"Unexpected response from server while {what}.",
                500,
                $"The server returned {el.ValueKind} where an object was expected. Install the latest Valnoro Desktop build.");
        }

        return el;
    }

    /// <summary>Each element of a JSON array that is an object.</summary>
    public static IEnumerable<JsonElement> EachObjectInArray(JsonElement array)
    {
        // Because this is an iterator, the kind check runs on the first MoveNext, not at the call.
        if (array.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
                yield return item;
        }
    }

    /// <summary>Property is array of objects.</summary>
    public static IEnumerable<JsonElement> EachObjectProperty(JsonElement parent, string propertyName)
    {
        // parent must be a JSON object, because TryGetProperty throws on other kinds. A missing
        // property yields nothing.
        if (!parent.TryGetProperty(propertyName, out var arr))
            yield break;
        foreach (var item in EachObjectInArray(arr))
            yield return item;
    }

    /// <summary>
    /// Reads laboratory id from <c>membership</c> — a JSON object or an array of objects.
    /// </summary>
    public static int? ReadLaboratoryId(JsonElement data)
    {
        // data must be an object for the same reason. For a single membership object, any numeric
        // laboratory_id is returned, including 0.
        if (!data.TryGetProperty("membership", out var m))
            return null;
        if (m.ValueKind == JsonValueKind.Object)
            return ReadLaboratoryIdFromMembership(m);
        if (m.ValueKind == JsonValueKind.Array)
        {
            // In an array, the first id above zero wins: [{"laboratory_id":0},{"laboratory_id":7}]
            // gives 7.
            foreach (var item in m.EnumerateArray())
            {
                var id = ReadLaboratoryIdFromMembership(item);
                if (id is > 0)
                    return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Permission keys from <c>permissions</c>: an array of strings or objects with <c>code</c>,
    /// or an object whose string or true-valued properties are taken by name.
    /// </summary>
    public static void ReadPermissionCodes(JsonElement me, ICollection<string> target)
    {
        // Codes are appended without clearing target, so repeats depend on the collection passed
        // in; a HashSet drops them.
        if (!me.TryGetProperty("permissions", out var p))
            return;
        if (p.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in p.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    if (!string.IsNullOrEmpty(s))
                        target.Add(s);
                }
                else if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                {
                    var s = c.GetString();
                    if (!string.IsNullOrEmpty(s))
                        target.Add(s);
                }
            }

            return;
        }

        if (p.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in p.EnumerateObject())
            {
                // Example: {"a":"x","b":true,"c":false} adds "a" and "b" but not "c".
                if (prop.Value.ValueKind is JsonValueKind.String or JsonValueKind.True)
                    target.Add(prop.Name);
            }
        }
    }

    private static int? ReadLaboratoryIdFromMembership(JsonElement membership)
    {
        if (membership.ValueKind != JsonValueKind.Object)
            return null;
        // A string id such as "7" is not converted and gives null.
        if (membership.TryGetProperty("laboratory_id", out var l) && l.ValueKind == JsonValueKind.Number)
            return l.GetInt32();
        return null;
    }
}
