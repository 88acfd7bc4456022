/*
 * Sends authenticated JSON POST requests to the company endpoint on the subscription server, and
 * loads the shared record snapshot into a local store. Call adds device, machine, version and
 * account identity to every request. It lets the session check inspect error bodies before
 * throwing, and passes every successful reply to the entitlement reader. Sync uses Call and
 * accepts a snapshot only when the protocol version and tenant match. Attachment and Campaign
 * produce the bytes and a hash key for a send, and CheckConnection is an end-to-end probe that
 * writes a result file.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenteVel;

/// <summary>
/// One device row as reported by the server, read from the "devices" array of a sync reply.
/// </summary>
public sealed class CompanyDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTimeOffset LastSeenUtc { get; set; }
}

public static class CompanyClient
{
    /// <summary>
    /// Case-insensitive matching lets camelCase keys from the server fill the PascalCase
    /// properties.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Cached for the rest of the process after the first read.
    /// </summary>
    static string? deviceId;

    public static string DeviceId
    {
        get
        {
            if (deviceId != null) return deviceId;
            // Takes the first 32 characters of the account fingerprint, which LicenseTests expects
            // to be 64 long; the range throws if the fingerprint is shorter than 32.
            var id = MiningAccount.Fingerprint[..32];
            // Accepts only exactly 32 lowercase hex characters, so uppercase hex digits are
            // rejected too; only an accepted value is cached.
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$"))
                throw new InvalidDataException("Cihaz kimliği okunamadı.");
            return deviceId = id;
        }
    }

    public static async Task<JsonElement> Call(
        Settings settings,
        string action,
        Dictionary<string, object?> values,
        CancellationToken ct)
    {
        // Runs before any network work, so invalid settings fail without a request being sent.
        Subscriptions.Validate(settings);
        // Writes into the caller's dictionary, overwriting any entries the caller set under these
        // same keys.
        values["action"] = action;
        values["device"] = DeviceId;
        values["deviceName"] = $"{Environment.MachineName} / {Environment.UserName}";
        // Drops build metadata after '+', so "1.4.0+abc" is sent as "1.4.0".
        values["appVersion"] = Application.ProductVersion.Split('+')[0];
        MiningAccount.AddIdentity(values);
        // With redirects off, a 3xx reply comes back as-is and counts as a failure at the status
        // check below.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // Each call builds its own client; the "email" action gets 100 seconds and the others 25,
        // and a body over 32 MiB makes the read fail.
        using var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(action == "email" ? 100 : 25),
            MaxResponseContentBufferSize = 32L * 1024 * 1024
        };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            settings.SubscriptionUrl.TrimEnd('/') + "/company.php");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.SubscriptionKey);
        // An empty tenant falls back to a fixed default; Sync compares the reply's tenant against
        // this same fallback, so the two must stay in step.
        request.Headers.Add("X-Solvevan-Tenant", settings.TenantId.Length == 0 ? "solnebex" : settings.TenantId);
        if (MiningAccount.SessionToken.Length > 0) request.Headers.Add("X-Mining-Session", MiningAccount.SessionToken);
        request.Content = new StringContent(
            JsonSerializer.Serialize(values),
            System.Text.Encoding.UTF8,
            "application/json");
        using var response = await http.SendAsync(request, ct);
        // The body is read before the status check so that an error reply can supply its own
        // message.
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var message = $"Ortak kayıt sunucusu işlemi tamamlayamadı (HTTP {(int)response.StatusCode}).";
            // The error body is parsed on a best-effort basis: non-JSON keeps the generic message
            // with the status code. Only JsonException is caught, so anything CheckSessionResponse
            // throws (such as the session-expired exception) escapes instead.
            try
            {
                using var error = JsonDocument.Parse(raw);
                MiningAccount.CheckSessionResponse(error.RootElement);
                if (error.RootElement.TryGetProperty("error", out var value)) message = value.GetString() ?? message;
            }
            catch (JsonException) { }
            throw new InvalidOperationException(message);
        }

        // A successful reply must be JSON; a parse failure propagates to the caller.
        using var document = JsonDocument.Parse(raw);
        MiningAccount.ReadEntitlement(document.RootElement);
        // Cloned because the document is disposed when the method returns, and the clone stays
        // valid after that.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Without a save list it performs "sync"; with one, it performs "save" and sends those
    /// records. Either way, the full snapshot in the reply replaces the local state.
    /// </summary>
    public static async Task Sync(
        Settings settings,
        RecordsStore records,
        CancellationToken ct,
        List<Business>? save = null)
    {
        // The store is checked against the settings fingerprint before any request is made.
        records.ValidateService(Subscriptions.Fingerprint(settings));
        var value = await Call(settings, save == null ? "sync" : "save",
            save == null ? [] : new() { ["records"] = save }, ct);
        // The reply must report protocol version exactly 2; a missing property throws, and nothing
        // is applied.
        if (value.GetProperty("version").GetInt32() != 2)
            throw new InvalidDataException("Ortak kayıt sunucusu güncellenmeli.");
        // tenantId is optional in the reply, but when present it must equal the effective tenant,
        // or the snapshot is rejected.
        if (value.TryGetProperty("tenantId", out var tenant) &&
            tenant.GetString() != (settings.TenantId.Length == 0 ? "solnebex" : settings.TenantId))
            throw new InvalidDataException("Yanlış firmanın verileri döndü; eşitleme durduruldu.");
        // All four arrays and both revisions are read before ApplySnapshot runs, so a missing
        // property throws while the store is still untouched.
        records.ApplySnapshot(
            Subscriptions.Fingerprint(settings),
            value.GetProperty("revision").GetInt64(),
            value.GetProperty("preferenceRevision").GetInt64(),
            JsonSerializer.Deserialize<List<Business>>(
                value.GetProperty("records"), Json)!,
            JsonSerializer.Deserialize<List<SendAttempt>>(
                value.GetProperty("attempts"), Json)!,
            JsonSerializer.Deserialize<List<SubscriptionPreference>>(
                value.GetProperty("subscriptions"), Json)!,
            JsonSerializer.Deserialize<List<CompanyDevice>>(
                value.GetProperty("devices"), Json)!);
    }

    /// <summary>
    /// With no attachment configured it returns an empty array, which Campaign still hashes.
    /// </summary>
    public static byte[] Attachment(Settings s)
    {
        if (s.Attachment.Length == 0) return [];
        SettingsStore.ValidateAttachment(s.Attachment);
        return File.ReadAllBytes(s.Attachment);
    }

    /// <summary>
    /// Builds the campaign key as a lowercase-hex SHA-256 of subject, newline, description,
    /// newline, and the lowercase-hex SHA-256 of the attachment. Changing any of the three changes
    /// the key.
    /// </summary>
    public static string Campaign(Settings s, byte[] attachment) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            s.Subject + "\n" + s.Description + "\n" +
            Convert.ToHexString(SHA256.HashData(attachment)).ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>
    /// Reads connection settings from the app folder and syncs into a throwaway store under a
    /// unique folder (a GUID in "N" format: 32 hex characters, no dashes). It requires this device
    /// to be listed. Any failure throws, and the PASS file is never written.
    /// </summary>
    internal static async Task CheckConnection()
    {
        var s = JsonSerializer.Deserialize<Settings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sirket-baglanti.json")))!;
        var test = Path.Combine(AppContext.BaseDirectory,
            "TestConnection-" + Guid.NewGuid().ToString("N"));
        using var records = new RecordsStore(test);
        await Sync(s, records, CancellationToken.None);
        if (!records.Devices().Any(x => x.Id == DeviceId))
            throw new InvalidDataException("Cihaz sunucuda görünmedi.");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "connection-check.txt"),
            $"PASS HTTPS company sync; device registered; {records.List().Count} records loaded.");
    }
}
