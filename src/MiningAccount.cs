/*
 * Handles the account side of the tool. MiningAccount pairs this computer with a server account,
 * keeps the session token encrypted on disk, and sends every API call with a device identity
 * attached. MiningEntitlement holds the sending allowances the server returns. MiningDevicesDialog
 * shows the account's devices and calls back into supplied delegates to reload the list or sign
 * the other devices out. Login must finish before calls carry a session token, and RequireChannel
 * only works after ReadEntitlement has stored an entitlement; Business and Settings are records
 * saved as JSON, and JsonIgnore marks the fields kept only in memory.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenteVel;
/// <summary>
/// Built by deserializing the reply's entitlement object, with property names matched regardless of
/// case. The defaults apply only when the reply leaves a field out, so a missing EmailLimit blocks
/// email while WhatsApp keeps one send (limit 1, used 0, one left).
/// </summary>
public sealed class MiningEntitlement
{
    public string Tier { get; set; } = "free";
    public int EmailLimit { get; set; }
    public int EmailUsed { get; set; }
    public int WhatsappLimit { get; set; } = 1;
    public int WhatsappUsed { get; set; }
    public bool Team { get; set; }
    public bool IsOwner { get; set; }
    public int DiscoveryRemaining { get; set; } = 5;
    public string UserId { get; set; } = "";
    public string QuotaDay { get; set; } = "";
}
internal sealed class MiningDevicesDialog : Form
{
    /// <summary>
    /// Set while a reload or sign-out is awaited. It rejects a second Run and cancels FormClosing,
    /// so the dialog stays open until the call returns.
    /// </summary>
    private bool busy;
    private readonly bool authenticated;
    private readonly DataGridView table = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        AutoGenerateColumns = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    private readonly Button revoke = new() { Text = "Diğer cihazlardan çıkış yap", AutoSize = true };
    private readonly Button refresh = new() { Text = "Yenile", AutoSize = true };
    private readonly Label notice = new() { AutoSize = true, MaximumSize = new Size(900, 0), Padding = new Padding(12) };

    /// <summary>
    /// load and revokeOthers both return the new device list, which replaces the grid's rows. The
    /// columns bind by DataPropertyName, so MiningSessionDevice must expose properties with exactly
    /// these names.
    /// </summary>
    internal MiningDevicesDialog(List<MiningSessionDevice> devices, bool authenticated, Func<CancellationToken, Task<List<MiningSessionDevice>>> load, Func<CancellationToken, Task<List<MiningSessionDevice>>> revokeOthers)
    {
        this.authenticated = authenticated;
        Text = "Hesabıma bağlı cihazlar";
        Size = new Size(1000, 500);
        MinimumSize = new Size(820, 420);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        foreach (var (name, title) in new[]
        {
            ("Name", "Cihaz"), ("DeviceStatus", "Durum"), ("Version", "Uygulama sürümü"), ("LastSeen", "Son bağlantı")
        })
            table.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = name, HeaderText = title });
        notice.Text = authenticated
            ? "Bu liste yalnızca kendi SOLNEBEX hesabınızdaki etkin cihazları gösterir. Diğer cihazlardan çıkış yapmak şu anki cihazı ve firmanızdaki başka kullanıcıların oturumlarını etkilemez."
            : "Şu anki cihaz demo kullanıyor. Cihaz oturumlarını yönetmek için SOLNEBEX hesabınıza giriş yapın.";
        var header = new Panel { Dock = DockStyle.Top, Height = 85 };
        header.Controls.Add(notice);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10) };
        actions.Controls.Add(refresh);
        actions.Controls.Add(revoke);
        var close = new Button { Text = "Kapat", AutoSize = true };
        close.Click += (_, _) => Close();
        actions.Controls.Add(close);
        // The grid is added before the two docked panels so it is laid out last and fills only the
        // space the header and button bar leave.
        Controls.Add(table);
        Controls.Add(header);
        Controls.Add(actions);
        ModernUi.Apply(this);
        SetDevices(devices);
        refresh.Click += async (_, _) => await Run(load, false);
        revoke.Click += async (_, _) =>
        {
            // Asks for confirmation first; anything other than Yes leaves every session untouched.
            if (LocalizedMessageBox.Show(UiText.T("Kendi hesabınızın diğer cihazlardaki oturumları kapatılsın mı? Şu anki cihaz açık kalacak."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                await Run(revokeOthers, true);
        };
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }

    /// <summary>
    /// Errors never leave this method: connection failures show a fixed message and other
    /// exceptions show their own message in the notice label. The finally block goes through
    /// SetAvailability rather than simply re-enabling the buttons, so they stay off if a revoked
    /// session set RequiresLogin during the call.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task<List<MiningSessionDevice>>> operation, bool signingOut)
    {
        if (busy) return;
        busy = true;
        refresh.Enabled = revoke.Enabled = false;
        try
        {
            var result = await operation(CancellationToken.None);
            SetDevices(result);
            if (signingOut) notice.Text = UiText.T("Diğer cihazlardaki SOLNEBEX oturumları kapatıldı. Şu anki cihaz açık kalır.");
        }
        catch (Exception ex) { notice.Text = ex is HttpRequestException ? UiText.T("Bağlantı kurulamadı. İnternet erişimini kontrol edin.") : UiText.T(ex.Message); }
        finally { busy = false; SetAvailability(); }
    }
    private void SetDevices(List<MiningSessionDevice> devices)
    {
        // Puts the current device first, then the others from most to least recently seen. For
        // example, a device seen an hour ago is listed before one seen yesterday.
        table.DataSource = devices.OrderByDescending(d => d.IsCurrent).ThenByDescending(d => d.LastSeenUtc).ToList();
        SetAvailability();
    }
    private void SetAvailability()
    {
        refresh.Enabled = authenticated && !busy && !MiningAccount.RequiresLogin;
        // Sign-out needs at least one row that is not the current device, so a list holding only
        // this computer keeps the button disabled.
        revoke.Enabled = refresh.Enabled && table.DataSource is List<MiningSessionDevice> rows && rows.Any(d => !d.IsCurrent);
    }
}
public static class MiningAccount
{
    /// <summary>
    /// Each route name is appended to this base to form the request URL.
    /// </summary>
    private const string Api = "https://api.vendor.example/solvevanservice/api/";
    public static MiningEntitlement? Entitlement { get; private set; }
    private static string? fingerprint;
    /// <summary>
    /// Computed once, on first use. If reading the machine ID throws, nothing is cached, and the
    /// next access tries the read again.
    /// </summary>
    public static string Fingerprint => fingerprint ??= HardwareFingerprint();
    /// <summary>
    /// Takes the first 24 hex characters (12 bytes) of a SHA-256 of the user ID, or of "demo" when
    /// there is no entitlement. The value therefore changes whenever Entitlement is cleared or
    /// replaced.
    /// </summary>
    public static string BrowserScope => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Entitlement?.UserId ?? "demo"))).Substring(0, 24);
    private static string HardwareFingerprint()
    {
        // Reads the 64-bit registry view so a 32-bit process sees the same MachineGuid as a 64-bit
        // one.
        using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machine)) throw new InvalidOperationException("Windows cihaz kimliği okunamadı. Cihaz doğrulaması olmadan demo başlatılamaz.");
        // Trims and lowercases the machine ID behind a fixed prefix before hashing, so spacing or
        // letter case cannot change the fingerprint, and only the hash leaves this method.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("RenteVel/device/v1:" + machine.Trim().ToLowerInvariant())));
    }
    /// <summary>
    /// Loaded when the class is first used; an empty string means there is no session.
    /// </summary>
    public static string SessionToken { get; private set; } = LoadToken();
    public static bool RequiresLogin { get; private set; }
    private static string LoadToken()
    {
        var path = Path.Combine(SettingsStore.BaseFolder, "mining-account.bin");
        if (!File.Exists(path)) return "";
        // Any read or decryption failure returns an empty token, which the rest of the class
        // treats as signed out.
        try { return Encoding.UTF8.GetString(SettingsStore.Protect(File.ReadAllBytes(path), false)); } catch { return ""; }
    }
    private static void SaveToken(string token)
    {
        Directory.CreateDirectory(SettingsStore.BaseFolder);
        var path = Path.Combine(SettingsStore.BaseFolder, "mining-account.bin"); var temp = path + ".tmp";
        // Writes to a temporary file and then moves it over the old one, so a failed write leaves
        // the previous token file in place. Saving any token, including the empty one from Logout,
        // also clears Entitlement and RequiresLogin.
        File.WriteAllBytes(temp, SettingsStore.Protect(Encoding.UTF8.GetBytes(token), true));
        File.Move(temp, path, true);
        SessionToken = token;
        Entitlement = null;
        RequiresLogin = false;
    }
    /// <summary>
    /// Writes into the caller's dictionary and overwrites any keys with these names. Only the
    /// version text before '+' is sent: "1.2.0+abc" becomes "1.2.0".
    /// </summary>
    public static void AddIdentity(Dictionary<string, object?> values)
    {
        values["fingerprint"] = Fingerprint;
        values["deviceName"] = Environment.MachineName;
        values["appVersion"] = Application.ProductVersion.Split('+')[0];
    }
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// If the reply has no entitlement property, the stored Entitlement is left unchanged.
    /// </summary>
    public static void ReadEntitlement(JsonElement result) { if (result.TryGetProperty("entitlement", out var e)) Entitlement = JsonSerializer.Deserialize<MiningEntitlement>(e.GetRawText(), Json); }
    public static void CheckSessionResponse(JsonElement result)
    {
        // Runs before the HTTP status check, so a revoked session raises
        // MiningSessionExpiredException even when the status is an error.
        if (result.TryGetProperty("code", out var c) && c.GetString() == "mining_session_revoked")
        {
            Entitlement = null;
            RequiresLogin = true;
            throw new MiningSessionExpiredException("Bu cihazın SOLNEBEX oturumu kapatıldı veya süresi doldu. Yeniden giriş yapın.");
        }
    }
    private static async Task<JsonElement> ApiPost(string route, Dictionary<string, object?> body, CancellationToken ct)
    {
        AddIdentity(body);
        // Redirects are not followed, and each call gets its own client with a 25-second timeout.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25) };
        using var request = new HttpRequestMessage(HttpMethod.Post, Api + route);
        if (SessionToken.Length > 0) request.Headers.Add("X-Mining-Session", SessionToken);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // The body is parsed as JSON whatever the status code; a body that is not JSON throws
        // JsonException here.
        using var response = await client.SendAsync(request, ct); using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        CheckSessionResponse(document.RootElement);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(document.RootElement.TryGetProperty("message", out var m) ? m.GetString() : "SOLNEBEX hesabına bağlanılamadı.");
        // Cloned because the JsonDocument is disposed when this method returns.
        return document.RootElement.Clone();
    }
    public static async Task Login(CancellationToken ct, Action<string>? report = null)
    {
        // Starts pairing. The server returns an ID, a poll value and a URL that the user approves
        // in the browser.
        var start = await ApiPost("mining/pair/start", new Dictionary<string, object?>(), ct);
        if (report != null)
        {
            var id = start.GetProperty("id").GetString()!;
            // Shows the last six characters of the ID in upper case, so an ID ending "a1b2c3"
            // shows "A1B2C3". An ID shorter than six characters makes Substring throw.
            report("Bağlantı kodu: " + id.Substring(id.Length - 6).ToUpperInvariant() + " • Tarayıcıda aynı kodu kontrol edip bu bilgisayarı onaylayın.");
        }
        Compat.Open(start.GetProperty("url").GetString()!);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends polling after ten minutes or when the caller cancels; either way
        // Delay or ApiPost throws an OperationCanceledException.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        JsonElement poll;
        do
        {
            // Waits 2.5 seconds before every poll, which allows about 240 polls within the
            // ten-minute limit.
            await Task.Delay(2500, timeout.Token);
            poll = await ApiPost("mining/pair/poll", new() { ["id"] = start.GetProperty("id").GetString(), ["poll"] = start.GetProperty("poll").GetString() }, timeout.Token);
        } while (poll.GetProperty("status").GetString() != "approved");
        SaveToken(poll.GetProperty("token").GetString()!);
    }
    /// <summary>
    /// Goes through CompanyClient.Call with the "entitlement" route and discards the result.
    /// </summary>
    public static async Task Refresh(Settings settings, CancellationToken ct) => await CompanyClient.Call(settings, "entitlement", new Dictionary<string, object?>(), ct);


    /// <summary>
    /// A reply without a devices property throws; a JSON null list becomes an empty list.
    /// </summary>
    public static async Task<List<MiningSessionDevice>> Devices(CancellationToken ct) => JsonSerializer.Deserialize<List<MiningSessionDevice>>((await ApiPost("mining/sessions/list", new(), ct)).GetProperty("devices"), Json) ?? [];
    public static async Task<List<MiningSessionDevice>> RevokeOtherDevices(CancellationToken ct) => JsonSerializer.Deserialize<List<MiningSessionDevice>>((await ApiPost("mining/sessions/revoke-others", new(), ct)).GetProperty("devices"), Json) ?? [];
    public static async Task LogoutRemote(CancellationToken ct)
    {
        // Skips the server call when there is no token or the session is already revoked. Logout
        // runs only after the call returns, so a failed call leaves the saved token in place.
        if (SessionToken.Length > 0 && !RequiresLogin) await ApiPost("mining/sessions/logout", new(), ct);
        Logout();
    }

    public static void RequireChannel(bool whatsapp)
    {
        // Needs an entitlement stored earlier. If EmailLimit and EmailUsed are both 50, the
        // remaining count is 0 and this throws; on the premium tier, WhatsApp gets its own
        // message.
        var e = Entitlement ?? throw new InvalidOperationException("Önce paket haklarını yenileyin. Sunucu doğrulaması gerekli.");
        var remaining = whatsapp ? e.WhatsappLimit - e.WhatsappUsed : e.EmailLimit - e.EmailUsed;
        if (remaining <= 0) throw new InvalidOperationException(whatsapp && e.Tier == "premium" ? "Premium paketinde WhatsApp kilitli. Premium+ veya İşletme paketini seçin." : "Bu kanal için gönderim hakkınız bulunmuyor. Paket ve günlük haklarınızı kontrol edin.");
    }
    /// <summary>
    /// Signing out saves an empty token, which also resets the in-memory state.
    /// </summary>
    public static void Logout() => SaveToken("");
}
/// <summary>
/// Contact record. Properties without JsonIgnore are saved; the send counts and sent lists exist
/// only in memory, and TotalSent and the Contacted flags are derived from them.
/// </summary>
public sealed class Business
{
    [JsonIgnore] public bool Selected { get; set; }
    public string RecordId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Website { get; set; } = "";
    public string Email { get; set; } = "";
    public string FoundEmails { get; set; } = "";
    public string EmailSources { get; set; } = "";
    public string Address { get; set; } = "";
    public string Source { get; set; } = "";
    public string MapUrl { get; set; } = "";
    public bool WhatsAppConsent { get; set; }
    public bool EmailConsent { get; set; }
    public string Status { get; set; } = "Hazır";
    [JsonIgnore] public string SubscriptionStatus { get; set; } = "Kontrol edilmedi";
    [JsonIgnore] public int EmailCount { get; set; }
    [JsonIgnore] public int WhatsAppCount { get; set; }
    [JsonIgnore] public string SentWhatsAppNumbers { get; set; } = "";
    [JsonIgnore] public string SentEmailAddresses { get; set; } = "";
    [JsonIgnore] public int TotalSent => EmailCount + WhatsAppCount;
    [JsonIgnore] public bool EmailContacted => EmailCount > 0;
    [JsonIgnore] public bool WhatsAppContacted => WhatsAppCount > 0;
}
/// <summary>
/// Saved user settings; SmtpPort is kept as text, and UnsubscribeLink is never written to disk.
/// </summary>
public sealed class Settings
{
    public bool AllowRepeat { get; set; }
    public bool FixedSender { get; set; }
    public string Attachment { get; set; } = "";
    public string Description { get; set; } = "";
    public string Subject { get; set; } = "Tanıtım";
    public string Language { get; set; } = "tr";
    public string Theme { get; set; } = "system";
    public string TenantId { get; set; } = "";
    public string TenantName { get; set; } = "";
    public string CompanyCode { get; set; } = "";
    public string SmtpHost { get; set; } = "";
    public string SmtpUser { get; set; } = "";
    public string SmtpPort { get; set; } = "465";
    public string SubscriptionUrl { get; set; } = "https://vendor.example/tanitim/abone/";
    public string SubscriptionKey { get; set; } = "";
    [JsonIgnore] public string UnsubscribeLink { get; set; } = "";
}
