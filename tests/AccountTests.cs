/*
 * Tests drive the main form's account controls and check the account status label, the saved
 * settings and MiningAccount's static session state. Most tests prepare a company with
 * Stand.Company and open the form with Stand.Open. Tests that need a session wrap their body in
 * SignedIn, which always signs out again. Tests that end in a restart wait for the old form to be
 * disposed, then use SettingsStore.Load to see which workspace was kept. The last test starts the
 * program as its own process with --wait-for-exit.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RenteVel.Tests;

/// <summary>
/// The account tab's jobs against the sign-in service stand-in.
/// </summary>
[Collection("stand-in")]
public class AccountTests
{
    /// <summary>
    /// Reads the private accountStatus label, which carries the pairing code, the plan line and
    /// other account messages checked below.
    /// </summary>
    static string AccountLine(MainForm form) => Ui.Private<Label>(form, "accountStatus").Text;

    /// <summary>
    /// Signs this device in through the pairing, as the sign-in button does, and out again after.
    /// </summary>
    static async Task SignedIn(Func<Task> body)
    {
        // Login finishes before the body starts. The finally runs Logout even when an assertion
        // throws, so no session is left over for the next test in the shared collection.
        await MiningAccount.Login(CancellationToken.None);
        try { await body(); }
        finally { MiningAccount.Logout(); }
    }

    /// <summary>
    /// The sign-in button first shows a pairing code, then closes the form for a restart into the
    /// workspace linked to the account.
    /// </summary>
    [Fact]
    public Task SignInShowsTheCodeAndRestartsInTheLinkedWorkspace() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        try
        {
            Ui.Click(form, "SOLNEBEX hesabına giriş yap");
            // Waits for the code line before matching its exact shape, so the match does not run
            // against an earlier status.
            await Ui.Until(() => AccountLine(form).StartsWith("Bağlantı kodu: "));
            // The code is six uppercase hex digits followed by the separator and further text,
            // which is not checked.
            Assert.Matches("^Bağlantı kodu: [0-9A-F]{6} • ", AccountLine(form));
            // BROWSER keeps its normal value here, unlike CancelStopsTheSignInWait, so the pairing
            // is expected to complete and the form to dispose itself for the restart.
            await Ui.Until(() => form.IsDisposed);
            Assert.NotEqual("", MiningAccount.SessionToken);
            // A session token alone is not enough. The tenant saved for the restart must equal the
            // one that enrolling in link mode returns for this account.
            Assert.Equal((await TenantConnection.Enroll("link", "", CancellationToken.None)).TenantId, SettingsStore.Load().TenantId);
        }
        finally { MiningAccount.Logout(); }
    });

    [Fact]
    public Task RefreshPlanShowsTheDemoAllowance() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        await Stand.Job(form, "Paket haklarını yenile");
        // The whole line is compared, so any change to the label's format or to the demo plan's
        // counts fails this test.
        Assert.Equal("Demo • E-posta: 0 / 0 • WhatsApp: 1 / 1 • Demo işletme hakkı: 5", AccountLine(form));
    });

    [Fact]
    public Task DevicesListsTheAccountsSessionsAndSignsOutTheOthers() => Ui.Run(async () =>
    {
        await Stand.Company();
        await SignedIn(async () =>
        {
            // Another computer of the same account signs in.
            var other = new string('e', 64);
            // Starts a pairing as that other computer through the same HTTP API the program uses.
            var start = JsonDocument.Parse(await (await Stand.Http.PostAsync("https://api.vendor.example/solvevanservice/api/mining/pair/start",
                new StringContent(JsonSerializer.Serialize(new { fingerprint = other, deviceName = "DIZUSTU" }), Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync()).RootElement;
            // Requesting the returned url is expected to approve that pairing, leaving two
            // sessions under one account.
            await Stand.Http.GetStringAsync(start.GetProperty("url").GetString());
            var form = await Stand.Open();
            await Stand.Show(form, "Kayıtlar");
            // The dialog handler is set up before the click that opens the dialog and is awaited
            // after it.
            var shown = Ui.WhenOpen<MiningDevicesDialog>(async dialog =>
            {
                var grid = Ui.All(dialog).OfType<DataGridView>().Single();
                List<MiningSessionDevice> Rows() => (List<MiningSessionDevice>)grid.DataSource;
                // At least two rows, this device and the other computer, with the current device
                // listed first.
                Assert.True(Rows().Count >= 2 && Rows()[0].IsCurrent);
                Ui.Click(dialog, "Yenile");
                // Waits for the refresh button to be enabled again, which marks the end of the
                // refresh, before the sign-out step starts.
                await Ui.Until(() => Ui.Find<Button>(dialog, "Yenile").Enabled);
                // The confirmation answer must be registered before the click that raises the
                // message box.
                var confirm = Ui.MessageBox("Hesabıma bağlı cihazlar", DialogResult.Yes);
                Ui.Click(dialog, "Diğer cihazlardan çıkış yap");
                await confirm;
                // After the other sessions end, only the current device is left, so the
                // sign-out-others button is disabled.
                await Ui.Until(() => Rows().Count == 1);
                Assert.True(Rows()[0].IsCurrent);
                Assert.False(Ui.Find<Button>(dialog, "Diğer cihazlardan çıkış yap").Enabled);
            });
            Ui.Click(form, "Cihazlar", "Kayıtlar");
            await shown;
        });
    });

    [Fact]
    public Task DevicesWithoutSessionShowsTheDemoView() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        await Stand.Show(form, "Kayıtlar");
        var shown = Ui.WhenOpen<MiningDevicesDialog>(dialog =>
        {
            // With no session the list has exactly one row, this device, identified by
            // CompanyClient.DeviceId.
            Assert.Equal(CompanyClient.DeviceId, ((List<MiningSessionDevice>)Ui.All(dialog).OfType<DataGridView>().Single().DataSource).Single().Id);
            Assert.False(Ui.Find<Button>(dialog, "Yenile").Enabled);
            // Refresh stays disabled and a label explains that the device is in demo mode.
            Assert.Contains(Ui.All(dialog).OfType<Label>(), l => l.Text.StartsWith("Şu anki cihaz demo kullanıyor."));
            return Task.CompletedTask;
        });
        Ui.Click(form, "Cihazlar", "Kayıtlar");
        await shown;
    });

    [Fact]
    public Task JoinBusinessAccountByCodeRestartsInThatCompany() => Ui.Run(async () =>
    {
        // An enterprise team plan with owner rights lets this device create the shared company.
        // Stand.Company then moves the device to another company, so the join must switch it back.
        await Stand.Plan("enterprise", team: true, owner: true);
        var business = await TenantConnection.Enroll("create", "Ortak firma", CancellationToken.None);
        await Stand.Company();
        await SignedIn(async () =>
        {
            var form = await Stand.Open();
            var joined = Ui.WhenOpen<CompanyDialog>(async dialog =>
            {
                // The create button is hidden in this dialog, which is opened from the join
                // control.
                Assert.False(Ui.Find<Button>(dialog, "Yeni firma ve kod oluştur").Visible);
                // The code is typed in lowercase, so joining must accept the code without regard
                // to case.
                Ui.All(dialog).OfType<TextBox>().First().Text = business.CompanyCode.ToLowerInvariant();
                Ui.Click(dialog, "Firma koduna bağlan");
                await Ui.Until(() => !dialog.Visible);
            });
            Ui.Click(form, "İşletme hesabına firma koduyla katıl");
            await joined;
            await Ui.Until(() => form.IsDisposed);
            Assert.Equal(business.TenantId, SettingsStore.Load().TenantId);
        });
    });

    [Fact]
    public Task SignOutReturnsToThePersonalWorkspace() => Ui.Run(async () =>
    {
        await Stand.Company();
        await SignedIn(async () =>
        {
            var form = await Stand.Open();
            Ui.Click(form, "Hesaptan çıkış yap");
            await Ui.Until(() => form.IsDisposed);
            Assert.Equal("", MiningAccount.SessionToken);
            // Signing out clears the token and the restart lands in the personal workspace, which
            // is checked by its name.
            Assert.Equal("Kişisel çalışma alanı", SettingsStore.Load().TenantName);
        });
    });

    [Fact]
    public Task PackagesPageOpensInTheBrowser() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        // Deletes the browser log first so that Visited can only match a visit caused by this
        // click.
        File.Delete(Stand.BrowserLog);
        Ui.Click(form, "Paketleri sitede incele");
        await Ui.Until(() => Stand.Visited("https://www.products.example/?page=mining#mining-paketler"));
    });

    [Fact]
    public Task CancelStopsTheSignInWait() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        // The user opens the approval page but does not approve.
        Environment.SetEnvironmentVariable("BROWSER", "true");
        try
        {
            Ui.Click(form, "SOLNEBEX hesabına giriş yap");
            await Ui.Until(() => AccountLine(form).StartsWith("Bağlantı kodu: "));
            Ui.Click(form, "Giriş beklemeyi iptal et");
            await Ui.Until(() => Stand.Idle(form));
        }
        finally { Environment.SetEnvironmentVariable("BROWSER", Path.Combine(Stand.Repo, "stubs", "browser")); }
        // Cancelling is reported with the same status text as a stopped job. No session is kept,
        // and the form stays open with no restart.
        Assert.Equal("İşlem durduruldu veya bağlantı zaman aşımına uğradı. Mevcut sonuçlar korundu.", Stand.Status(form));
        Assert.Equal("", MiningAccount.SessionToken);
        Assert.True(form.Visible);
    });

    [Fact]
    public async Task WaitForExitStartsOnlyAfterThatProcessEnded()
    {
        // A process that runs for about four seconds and stands as the process to wait for.
        using var earlier = Process.Start("sleep", "4")!;
        var home = SelfCheckTests.NewHome();
        var active = Path.Combine(home, ".local", "share", "RenteVel", "active-company.txt");
        // Passes that process's id to --wait-for-exit in a fresh home folder.
        using var process = Process.Start(SelfCheckTests.Program("--wait-for-exit " + earlier.Id, home))!;
        try
        {
            // active-company.txt is written only once the program has begun its start-up. At that
            // moment the earlier process must already have ended.
            await Ui.Until(() => File.Exists(active));
            Assert.True(earlier.HasExited);
        }
        finally { process.Kill(); }
    }
}
