/*
 * STAND-IN state: everything the stand-in servers know (companies with their records, send
 * attempts, recipient preferences, devices and mail profiles; device plans and usage; sign-in
 * accounts and sessions), kept in state.json (in the folder stubs/start gives) so that it survives
 * a restart.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class Tenant
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Key { get; set; } = "";
    /// <summary>The device whose personal workspace this is, the account it belongs to, or its owner.</summary>
    public string PrivateDevice { get; set; } = "";
    public string Account { get; set; } = "";
    public string Owner { get; set; } = "";
    /// <summary>Whether a test linked the account to this company, which the end of the tests undoes.</summary>
    public bool LinkedInTest { get; set; }
    public bool FixedSender { get; set; }
    public string SmtpHost { get; set; } = "";
    public string SmtpUser { get; set; } = "";
    public string SmtpPort { get; set; } = "465";
    public string SmtpPassword { get; set; } = "";
    public long Revision { get; set; }
    public long PreferenceRevision { get; set; }
    public List<JsonObject> Records { get; set; } = [];
    public List<Attempt> Attempts { get; set; } = [];
    public List<Preference> Preferences { get; set; } = [];
    public List<Device> Devices { get; set; } = [];
    public List<JsonObject> Skips { get; set; } = [];
}

public sealed class Attempt
{
    public string Id { get; set; } = "";
    public string RecordId { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Recipient { get; set; } = "";
    public string Outcome { get; set; } = "Pending";
    public string Device { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string UserId { get; set; } = "";
    public DateTimeOffset StartedUtc { get; set; }
    public string Campaign { get; set; } = "";
    public string OverrideReason { get; set; } = "";
}

public sealed class Preference
{
    public string Token { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool Blocked { get; set; }
    public long Revision { get; set; }
}

public sealed class Device
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTimeOffset LastSeenUtc { get; set; }
}

/// <summary>
/// A device's plan (the unpaid demo unless a test set another) and what it has used of it.
/// </summary>
public sealed class DevicePlan
{
    public string Tier { get; set; } = "free";
    public int EmailLimit { get; set; }
    public int WhatsappLimit { get; set; } = 1;
    public bool Team { get; set; }
    public bool IsOwner { get; set; }
    public int EmailUsed { get; set; }
    public int WhatsappUsed { get; set; }
    public string QuotaDay { get; set; } = "";
    public HashSet<string> Discovered { get; set; } = [];
    /// <summary>Seconds between one user's sends, when a test set them; else the setting.</summary>
    public int? IntervalSeconds { get; set; }
}

public sealed class Account
{
    public string Id { get; set; } = "";
    public List<Session> Sessions { get; set; } = [];
}

public sealed class Session
{
    public string Token { get; set; } = "";
    public string Device { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTimeOffset LastSeenUtc { get; set; }
}

public sealed class Pairing
{
    public string Id { get; set; } = "";
    public string Poll { get; set; } = "";
    public string Device { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Token { get; set; } = "";
}

public sealed class State
{
    public Dictionary<string, Tenant> Tenants { get; set; } = [];
    public Dictionary<string, DevicePlan> Plans { get; set; } = [];
    public Dictionary<string, DateTimeOffset> NextSend { get; set; } = [];
    public Dictionary<string, Account> Accounts { get; set; } = [];
    public Dictionary<string, Pairing> Pairings { get; set; } = [];
    /// <summary>The messages of each WhatsApp number, for the WhatsApp Web stand-in.</summary>
    public Dictionary<string, List<WaMessage>> WhatsApp { get; set; } = [];
    /// <summary>A device's own plan and usage, kept while tests set theirs.</summary>
    public Dictionary<string, DevicePlan> TestBackups { get; set; } = [];

    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    static string File => Path.Combine(Program.Kept, "state.json");
    public static State Load() => System.IO.File.Exists(File) ? JsonSerializer.Deserialize<State>(System.IO.File.ReadAllText(File), Options)! : new();
    public void Save()
    {
        System.IO.File.WriteAllText(File + ".tmp", JsonSerializer.Serialize(this, Options));
        System.IO.File.Move(File + ".tmp", File, true);
    }

    public static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    public static string Hmac(string key, string text) => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text)));

    public DevicePlan Plan(string device)
    {
        var plan = Plans.TryGetValue(device, out var found) ? found : Plans[device] = new();
        // Paid plans count per day; the demo counts in total.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (plan.Tier != "free" && plan.QuotaDay != today) { plan.QuotaDay = today; plan.EmailUsed = plan.WhatsappUsed = 0; }
        return plan;
    }

    public static object Entitlement(DevicePlan plan, string userId) => new
    {
        tier = plan.Tier, emailLimit = plan.EmailLimit, emailUsed = plan.EmailUsed, whatsappLimit = plan.WhatsappLimit,
        whatsappUsed = plan.WhatsappUsed, team = plan.Team, isOwner = plan.IsOwner,
        discoveryRemaining = plan.Tier == "free" ? Math.Max(0, 5 - plan.Discovered.Count) : 0, userId, quotaDay = plan.Tier == "free" ? "" : plan.QuotaDay
    };

    /// <summary>
    /// Undoes what tests did to the stand-in that a user would meet: the device gets its own plan
    /// and usage back, the account its link to a test's company, and WhatsApp chats the messages
    /// that tests sent.
    /// </summary>
    public void EndTests(string device)
    {
        if (TestBackups.Remove(device, out var own)) Plans[device] = own;
        foreach (var tenant in Tenants.Values.Where(t => t.LinkedInTest)) { tenant.Account = ""; tenant.LinkedInTest = false; }
        foreach (var chat in WhatsApp.Values) chat.RemoveAll(m => m.InTest);
    }

    /// <summary>
    /// The account of a sign-in session token, whose session is seen now; an unknown or revoked
    /// token is refused.
    /// </summary>
    public Account Session(string token)
    {
        var account = Accounts.Values.FirstOrDefault(a => a.Sessions.Any(s => s.Token == token))
            ?? throw new Refusal(401, "Bu cihazın SOLNEBEX oturumu kapatıldı veya süresi doldu. Yeniden giriş yapın.", "mining_session_revoked");
        account.Sessions.First(s => s.Token == token).LastSeenUtc = DateTimeOffset.UtcNow;
        return account;
    }
}
