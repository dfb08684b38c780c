/*
 * Reads and writes one JSON settings file under local application data, holding the API base URL,
 * the last sign-in email and the last laboratory id. Every save rewrites all three fields after
 * reading the other two back, so each setter keeps the other values. The loaders swallow any read
 * or parse error and return a default: the client's default URL, "" or 0.
 */
using System.IO;
using System.Text.Json;
using Valnoro.ApiClient;

namespace Valnoro.Desktop.Services;

public static class DesktopSettings
{
    public static string SettingsPath()
    {
        // The folder is created on every call, so callers can read or write the path without
        // checking it first.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnoro");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "desktop-settings.json");
    }

    public static string LoadApiBase()
    {
        try
        {
            if (!File.Exists(SettingsPath()))
                return ValnoroApiClient.DefaultBaseUrl();
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath()));
            var raw = doc.RootElement.TryGetProperty("api_base", out var v)
                ? v.GetString() ?? ValnoroApiClient.DefaultBaseUrl()
                : ValnoroApiClient.DefaultBaseUrl();
            // The stored URL is always returned in normalised form. When it contains a particular
            // host text and normalising changed it, the normalised form is written back to the
            // file as well.
            var normalized = ApiBaseUrl.Normalize(raw);
            if (raw.Contains("labs.example", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(raw, normalized, StringComparison.OrdinalIgnoreCase))
            {
                PersistApiBase(normalized, doc.RootElement);
            }
            return normalized;
        }
        catch
        {
            // An error while writing back in PersistApiBase also ends here, so the default URL is
            // returned instead of the normalised one.
            return ValnoroApiClient.DefaultBaseUrl();
        }
    }

    private static void PersistApiBase(string apiBase, JsonElement existing)
    {
        var lastEmail = existing.TryGetProperty("last_email", out var e) ? e.GetString() ?? "" : "";
        // last_lab_id must be a JSON number, because GetInt32 throws otherwise; that exception
        // reaches LoadApiBase's catch.
        var lastLab = existing.TryGetProperty("last_lab_id", out var l) ? l.GetInt32() : 0;
        File.WriteAllText(SettingsPath(), JsonSerializer.Serialize(new
        {
            api_base = apiBase,
            last_email = lastEmail,
            last_lab_id = lastLab,
        }));
    }

    public static string LoadLastEmail()
    {
        try
        {
            if (!File.Exists(SettingsPath()))
                return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath()));
            return doc.RootElement.TryGetProperty("last_email", out var v) ? v.GetString() ?? "" : "";
        }
        catch
        {
            return "";
        }
    }

    public static void SaveLastEmail(string email)
    {
        // The other two fields are read back first, so that only last_email changes.
        var api = ApiBaseUrl.Normalize(LoadApiBase());
        var lastLab = LoadLastLaboratoryId();
        File.WriteAllText(SettingsPath(), JsonSerializer.Serialize(new
        {
            api_base = api,
            last_email = email,
            last_lab_id = lastLab,
        }));
    }

    public static int LoadLastLaboratoryId()
    {
        try
        {
            if (!File.Exists(SettingsPath()))
                return 0;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath()));
            // Returns 0 when the field is absent or unreadable; AppSession treats any value below
            // 1 as no remembered laboratory.
            return doc.RootElement.TryGetProperty("last_lab_id", out var v) ? v.GetInt32() : 0;
        }
        catch
        {
            return 0;
        }
    }

    public static void SaveLastLaboratoryId(int laboratoryId)
    {
        // AppSession passes 0 here on sign-out to forget the laboratory.
        var api = ApiBaseUrl.Normalize(LoadApiBase());
        var email = LoadLastEmail();
        File.WriteAllText(SettingsPath(), JsonSerializer.Serialize(new
        {
            api_base = api,
            last_email = email,
            last_lab_id = laboratoryId,
        }));
    }
}
