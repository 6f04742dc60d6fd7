/*
 * Loads and saves the user's settings as indented JSON in a per-user application-data folder. The
 * UUID is written to disk only in a DPAPI-protected, base64 form. Load deserializes the file and
 * recovers Uuid from the protected field, or else from an older plain "Uuid" field; when that
 * older field is present, Load saves at once so the file holds the protected form instead. Save
 * protects Uuid again on every call and writes through a temporary file. Any exception in Load
 * yields default settings, and Save swallows its failures.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBSTrackDesktop;

/// <summary>
/// Persisted configuration at %APPDATA%\OBSTrackDesktop\settings.json.
/// </summary>
internal sealed class AppSettings
{
    // Only HTTPS, or HTTP to local loopback, may become the target for the local secret.
    public const string DefaultServer = "https://track.example";

    public string Server { get; set; } = DefaultServer;

    /// <summary>
    /// Uuid is never serialized under its own name, because the JSON key "Uuid" belongs to
    /// LegacyUuid. The value reaches disk only through UuidProtected.
    /// </summary>
    [JsonIgnore]
    public string Uuid { get; set; } = "";

    [JsonInclude, JsonPropertyName("UuidProtected"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    private string? UuidProtected { get; set; }

    [JsonInclude, JsonPropertyName("Uuid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    private string? LegacyUuid { get; set; }
    public string Username { get; set; } = "";
    public string Player { get; set; } = "";
    public bool Paused { get; set; }
    public bool BgmDuck { get; set; } = true;
    public string BgmEndpoint { get; set; } = BgmClient.DefaultEndpoint;

    /// <summary>
    /// This is true only when Uuid parses as a GUID, so an empty value or a failed Unprotect reads
    /// as not linked.
    /// </summary>
    [JsonIgnore]
    public bool IsLinked => Guid.TryParse(Uuid, out _);

    /// <summary>Normalised base URL (no trailing slash), with a safe fallback for a blank value.</summary>
    [JsonIgnore]
    public string ServerUrl
    {
        get
        {
            var s = (Server ?? "").Trim().TrimEnd('/');
            if (!Uri.TryCreate(s, UriKind.Absolute, out var uri))
            {
                return DefaultServer;
            }

            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                return s;
            }

            // Plain HTTP is acceptable only when it cannot expose the token to a remote network.
            if (uri.Scheme == Uri.UriSchemeHttp &&
                (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)))
            {
                return s;
            }

            return DefaultServer;
        }
    }

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBSTrackDesktop");

    private static string FilePath => Path.Combine(Folder, "settings.json");
    /// <summary>
    /// DPAPI uses this extra entropy both when protecting and when unprotecting. If it changes,
    /// existing stored UUIDs become unreadable and come back empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OBSTrackDesktop.Uuid.v1");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                if (s is not null)
                {
                    // The migrate flag is computed before LegacyUuid is cleared. When both fields
                    // exist, the protected value wins.
                    var migrate = !string.IsNullOrEmpty(s.LegacyUuid);
                    s.Uuid = string.IsNullOrEmpty(s.UuidProtected)
                        ? s.LegacyUuid ?? ""
                        : Unprotect(s.UuidProtected);
                    s.LegacyUuid = null;
                    if (migrate)
                    {
                        // Save re-protects the value and drops the plain "Uuid" key from the file.
                        s.Save();
                    }

                    return s;
                }
            }
        }
        catch (Exception)
        {
        }

        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // An empty Uuid maps to null, so WhenWritingNull omits the key entirely.
            UuidProtected = string.IsNullOrEmpty(Uuid) ? null : Protect(Uuid);
            LegacyUuid = null;
            Directory.CreateDirectory(Folder);
            // Writing to a .tmp file first means a failed write leaves the existing settings.json
            // untouched. The Move then replaces it.
            var tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, Options));
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// With CurrentUser scope, only the same Windows user account can unprotect the value.
    /// </summary>
    private static string Protect(string value)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));

    private static string Unprotect(string value)
    {
        try
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(value),
                Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception)
        {
            // Bad base64, another user's data or changed entropy all land here and leave the
            // settings unlinked.
            return "";
        }
    }
}
