/*
 * Decides whether a business row can get WhatsApp or e-mail, reduces phone input to digits with a
 * country code, and derives the keyed tokens and links for subscription preferences.
 * NormalizePhone underlies the phone checks: WhatsAppUnavailable and IsTurkishLandline turn its
 * exception into a reason or false, while Recipient lets it throw. Tokens are HMAC-SHA256 over the
 * channel and recipient with Settings.SubscriptionKey. Blocked looks them up in the RecordsStore
 * that Sync fills from the server.
 */
using System.Net.Mail; using System.Text.RegularExpressions; using System.Security.Cryptography; using System.Text; using System.Net.Http.Headers;

namespace RenteVel;

public sealed class Services {
    /// <summary>Run-specific reason WhatsApp is unavailable, or an empty string.</summary>
    public static string WhatsAppUnavailable(Business row) {
        // An empty result means no reason was found, so WhatsApp may be used.
        if (string.IsNullOrWhiteSpace(row.Phone)) return "Cep / WhatsApp numarası yok; WhatsApp gönderilemedi";
        try { NormalizePhone(row.Phone); } catch (InvalidOperationException) { return "Geçerli WhatsApp numarası yok; WhatsApp gönderilemedi"; }
        return IsTurkishLandline(row.Phone) ? "Sabit hat; WhatsApp gönderimi atlandı" : "";
    }
    /// <summary>
    /// A landline has 12 digits, the prefix 90 and then 2, 3 or 4. "0212 123 45 67" gives
    /// 902121234567 and matches, "0532 123 45 67" gives 905321234567 and does not, and unparseable
    /// input gives false.
    /// </summary>
    public static bool IsTurkishLandline(string input) { try { string phone = NormalizePhone(input); return phone.Length == 12 && phone.StartsWith("90") && "234".Contains(phone[2]); } catch (InvalidOperationException) { return false; } }
    /// <summary>
    /// Requiring the parsed address to equal the trimmed input rejects display-name forms that
    /// MailAddress would otherwise accept.
    /// </summary>
    public static bool HasEmail(Business row) => MailAddress.TryCreate(row.Email, out var address) && address.Address.Equals(row.Email.Trim(), StringComparison.OrdinalIgnoreCase);
    public static string SendSummary(bool whatsapp, int sent, IEnumerable<Business> skipped) {
        // Counts skipped rows per Status, for example "2 × A • 1 × B". With nothing skipped, the
        // second line is omitted.
        var reasons = skipped.GroupBy(x => x.Status).Select(g => $"{g.Count()} × {g.Key}").ToList();
        return $"{(whatsapp ? "WhatsApp" : "E-posta")} sonucu: {sent} gönderildi." + (reasons.Count == 0 ? "" : "\nAtlananlar: " + string.Join(" • ", reasons));
    }
    public static string NormalizePhone(string input) {
        if (!Regex.IsMatch(input, @"^\s*\+?[\d\s().-]+\s*$")) throw new InvalidOperationException("Telefon alanında yalnızca bir telefon numarası bulunmalıdır.");
        // An 11-digit number with a trunk 0 (05321234567) and a 10-digit one without a plus
        // (5321234567) both become 905321234567. A leading 00 is dropped, and other lengths are
        // kept as given.
        var phone = Regex.Replace(input, @"[^0-9]", ""); if (phone.StartsWith("00")) phone = phone[2..]; else if (phone.Length == 11 && phone.StartsWith('0')) phone = "90" + phone[1..]; else if (phone.Length == 10 && !input.TrimStart().StartsWith('+')) phone = "90" + phone;
        // Rejects results outside 8–15 digits or still starting with 0.
        if (phone.Length is < 8 or > 15 || phone.StartsWith('0')) throw new InvalidOperationException("Telefon numarası ülke koduyla geçerli biçimde olmalıdır.");
        return phone;
    }
}

public static class Subscriptions {
    /// <summary>
    /// Ties RecordsStore data to this key without passing the key itself.
    /// </summary>
    public static string Fingerprint(Settings s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s.SubscriptionKey)));
    static string Hmac(string key, string text) => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Lowercasing the e-mail gives one token per address regardless of case. Invalid phones or
    /// addresses throw here.
    /// </summary>
    public static string Recipient(Business row, string channel) => channel == "wa" ? Services.NormalizePhone(row.Phone) : new MailAddress(row.Email).Address.ToLowerInvariant();
    public static string Token(Settings s, string channel, string recipient) => Hmac(s.SubscriptionKey, channel + ":" + recipient);
    public static void Validate(Settings s) {
        // No query or fragment is allowed because Link and Sync append their own "/?" query.
        bool urlOk = Uri.TryCreate(s.SubscriptionUrl, UriKind.Absolute, out var url) && url.Scheme == "https" && url.UserInfo.Length == 0 && url.Query.Length == 0 && url.Fragment.Length == 0;
        if (!urlOk) throw new InvalidOperationException("Abonelik sayfası için geçerli bir HTTPS adresi gerekli.");
        if (!Regex.IsMatch(s.SubscriptionKey, "^[a-f0-9]{64}$")) throw new InvalidOperationException("Önce sunucu paketindeki abonelik-baglanti.json dosyasını ayarlardan içe aktarın.");
    }
    public static string Link(Settings s, string channel, string recipient) {
        // The s value is a second HMAC, over "manage:", the channel and the token, sent alongside
        // the token.
        Validate(s); string token = Token(s, channel, recipient); string auth = Hmac(s.SubscriptionKey, "manage:" + channel + ":" + token);
        string tenant = s.TenantId.Length == 0 || s.TenantId == "solnebex" ? "" : "f=" + s.TenantId + "&";
        return s.SubscriptionUrl.TrimEnd('/') + "/?" + tenant + "c=" + channel + "&t=" + token + "&s=" + auth;
    }
    public static async Task Sync(Settings s, RecordsStore records, CancellationToken ct, HttpMessageHandler? handler = null) {
        Validate(s); records.ValidateService(Fingerprint(s));
        // Redirects are off, so a 3xx reply fails the status check below. A supplied handler is
        // not disposed with the client.
        using var client = handler is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler, false);
        client.Timeout = TimeSpan.FromSeconds(15); client.MaxResponseContentBufferSize = 10 * 1024 * 1024;
        using var request = new HttpRequestMessage(HttpMethod.Get, s.SubscriptionUrl.TrimEnd('/') + "/?action=sync");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.SubscriptionKey);
        using var response = await client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Abonelik iptalleri kontrol edilemedi (HTTP {(int)response.StatusCode}). Sunucu kurulumunu kontrol edin; gönderim yapılmadı.");
        using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var root = document.RootElement; if (root.GetProperty("version").GetInt32() != 1) throw new InvalidDataException("Abonelik sunucusu sürümü uyuşmuyor.");
        long serverRevision = root.GetProperty("revision").GetInt64(); var preferences = new List<SubscriptionPreference>();
        foreach (var item in root.GetProperty("subscriptions").EnumerateArray()) {
            var preference = new SubscriptionPreference { Token = item.GetProperty("token").GetString()!, Channel = item.GetProperty("channel").GetString()!, Blocked = item.GetProperty("blocked").GetBoolean(), Revision = item.GetProperty("revision").GetInt64() };
            // One bad entry aborts the whole sync before RecordsStore is touched. Revisions must
            // lie between 1 and serverRevision.
            if (!Regex.IsMatch(preference.Token, "^[a-f0-9]{64}$") || preference.Channel is not ("email" or "wa") || preference.Revision is <= 0 || preference.Revision > serverRevision) throw new InvalidDataException("Abonelik yanıtı geçersiz.");
            preferences.Add(preference);
        }
        // Duplicate tokens are also rejected here.
        if (serverRevision < 0 || preferences.Select(x => x.Token).Distinct().Count() != preferences.Count) throw new InvalidDataException("Abonelik yanıtı tutarsız.");
        records.Sync(Fingerprint(s), serverRevision, preferences);
    }
    public static bool Blocked(Settings s, RecordsStore records, Business row, string channel) => records.IsBlocked(Token(s, channel, Recipient(row, channel)));
}
