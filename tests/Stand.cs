using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RenteVel.Tests;

/// <summary>
/// The stand-in servers as a test meets them, and the main window opened on a company of the
/// test's own.
/// </summary>
[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInCollection.OwnPlan>
{
    /// <summary>
    /// Gives this device back its own plan and usage once the tests are done.
    /// </summary>
    public sealed class OwnPlan : IDisposable
    {
        public void Dispose() => Stand.Device(new { device = CompanyClient.DeviceId, restore = true }).Wait();
    }
}

internal static class Stand
{
    public static string Repo => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public static string Outbox => Path.Combine(Repo, "stubs", "data", "outbox");
    public static string Releases => Path.Combine(Repo, "stubs", "data", "releases");
    public static string BrowserLog => Path.Combine(Repo, "stubs", "data", "browser.log");
    public static readonly HttpClient Http = new();

    /// <summary>
    /// What the program opens goes to the browser stand-in, and the WebView2 stand-in reaches the
    /// stand-in map sites and WhatsApp Web, as with the start command.
    /// </summary>
    static Stand()
    {
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(Repo, "stubs", "browser"));
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", File.ReadAllText(Path.Combine(Repo, "stubs", "data", "webview2-arguments")).Trim());
    }

    public static bool Visited(string target) => File.Exists(BrowserLog) && File.ReadAllLines(BrowserLog).Contains(target);

    /// <summary>
    /// A test's own call to the stand-in: this device's plan, with its usage cleared.
    /// </summary>
    public static async Task Plan(string tier = "free", int email = 0, int wa = 1, bool team = false, bool owner = false, int interval = 0) =>
        (await Device(new { device = CompanyClient.DeviceId, tier, emailLimit = email, whatsappLimit = wa, team, isOwner = owner, reset = true, intervalSeconds = interval })).EnsureSuccessStatusCode();

    public static Task<HttpResponseMessage> Device(object body) =>
        Http.PostAsync("https://subscriptions.example/stub/device", new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));

    /// <summary>
    /// A new company for one test, active in a fresh settings folder, on the given plan.
    /// </summary>
    public static async Task<Settings> Company(string tier = "free", int email = 0, int wa = 1, bool team = false, bool owner = false)
    {
        SettingsStore.UseIsolatedTestRoot(Path.Combine(Path.GetTempPath(), "RenteVelTest-" + Guid.NewGuid().ToString("N")));
        await Plan("enterprise", team: true, owner: true);
        SettingsStore.ApplyConnection(await TenantConnection.Enroll("create", "Test " + Guid.NewGuid().ToString("N").Substring(0, 8), CancellationToken.None));
        await Plan(tier, email, wa, team, owner);
        return SettingsStore.Load();
    }

    public static async Task<MainForm> Open()
    {
        var form = new MainForm();
        Ui.Opened.Add(form);
        form.Show();
        await Ui.Until(() => Idle(form));
        return form;
    }

    /// <summary>
    /// No job runs and the start-up work (sync, mail profile, update check) is done.
    /// </summary>
    public static bool Idle(MainForm form) => Ui.Private<CancellationTokenSource?>(form, "work") == null
        && !Ui.Private<bool>(form, "checkingUpdate") && Ui.Private<System.Windows.Forms.Timer>(form, "syncTimer").Enabled;

    /// <summary>
    /// Clicks a button and waits until its job has ended.
    /// </summary>
    public static async Task Job(MainForm form, string button, string? tab = null)
    {
        if (tab != null) await Show(form, tab);
        Ui.Click(form, button, tab);
        await Ui.Until(() => Idle(form));
    }

    /// <summary>
    /// Opens a tab and waits for the sync that opening the records tab starts.
    /// </summary>
    public static async Task Show(MainForm form, string tab)
    {
        var page = Ui.Find<TabPage>(form, tab);
        ((TabControl)page.Parent).SelectedTab = page;
        await Ui.Until(() => Idle(form));
    }

    public static BindingList<Business> Rows(MainForm form) => Ui.Private<BindingList<Business>>(form, "rows");
    public static BindingList<Business> Saved(MainForm form) => Ui.Private<BindingList<Business>>(form, "savedRows");
    public static string Status(MainForm form) => Ui.Private<Label>(form, "status").Text;

    /// <summary>
    /// Saves records into the company as another device of it would.
    /// </summary>
    public static async Task Seed(Settings settings, params Business[] records)
    {
        using var store = Store();
        await CompanyClient.Sync(settings, store, CancellationToken.None, [.. records]);
    }

    public static async Task<List<Business>> Records(Settings settings)
    {
        using var store = Store();
        await CompanyClient.Sync(settings, store, CancellationToken.None);
        return store.List();
    }

    public static RecordsStore Store() => new(Path.Combine(Path.GetTempPath(), "RenteVelSeed-" + Guid.NewGuid().ToString("N")));

    public static string[] Mails(DateTime since) => Directory.Exists(Outbox)
        ? Directory.GetFiles(Outbox, "*.eml").Where(f => File.GetLastWriteTimeUtc(f) >= since).Select(File.ReadAllText).ToArray() : [];
}
