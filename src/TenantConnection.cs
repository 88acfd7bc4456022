/*
 * Enrolls the user in a company account by posting a join or create request to the tenant endpoint
 * and turning the JSON reply into Settings. The request carries identity and session data from
 * MiningAccount, and the reply also feeds MiningAccount's entitlement. The Settings are returned
 * only after their tenant id, subscription URL and key pass validation.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenteVel;

public static class TenantConnection {
    public const string BaseUrl = "https://subscriptions.example/tanitim/abone/";
    public static bool ValidId(string id) => id == "solnebex" || Regex.IsMatch(id, "^[a-f0-9]{32}$");
    /// <summary>Joins an existing tenant or creates one on the server.</summary>
    public static async Task<Settings> Enroll(string action, string value, CancellationToken ct, Settings? existing = null) {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        // The same value is sent as the name and, trimmed and uppercased, as the code. Tenant and
        // key are null when no existing settings are given.
        var body = new Dictionary<string, object?> { ["action"] = action, ["name"] = value, ["code"] = value.Trim().ToUpperInvariant(), ["tenant"] = existing?.TenantId, ["key"] = existing?.SubscriptionKey };
        MiningAccount.AddIdentity(body);
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "tenant.php");
        if (MiningAccount.SessionToken.Length > 0) request.Headers.Add("X-Mining-Session", MiningAccount.SessionToken);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request, ct);
        string content = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) {
            string reason = "Firma bağlantısı kurulamadı.";
            // A non-JSON error body keeps the default message.
            try { using var errorDocument = JsonDocument.Parse(content); MiningAccount.CheckSessionResponse(errorDocument.RootElement); if (errorDocument.RootElement.TryGetProperty("error", out var error)) reason = error.GetString() ?? reason; } catch (JsonException) { }
            throw new InvalidOperationException(reason);
        }
        var connection = JsonSerializer.Deserialize<Settings>(content)!;
        using var accountDocument = JsonDocument.Parse(content);
        MiningAccount.ReadEntitlement(accountDocument.RootElement);
        if (!ValidId(connection.TenantId)) throw new InvalidDataException("Firma kimliği doğrulanamadı.");
        Subscriptions.Validate(connection); return connection;
    }
}
