/*
 * Tests run each job that goes through CompanyClient from the control a user would use, then check
 * the form's status text, its grid rows, the server's records and any mail written. Row builds a
 * selected business, Campaign prepares a company with a saved mail account and a description, and
 * Unsubscribe posts a recipient's opt-out through the personal link. Several tests first set up
 * server state with CompanyClient.Call (smtp-save, claim, begin, finish), so the form finds what
 * another device would have left. Two tests start the program as a process instead of opening the
 * form.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RenteVel.Tests;

/// <summary>
/// The jobs that go through the company's server (the stand-in), each from its control.
/// </summary>
[Collection("stand-in")]
public class CompanyTests
{
    /// <summary>
    /// The default recipient for Row. Mail checks look for it in the To header.
    /// </summary>
    internal const string Address = "kayit@ornek.example";

    /// <summary>
    /// WhatsApp consent is set only when a phone is given. Selected is true, so send and save jobs
    /// pick the row unless a test unticks it.
    /// </summary>
    internal static Business Row(string name, string email = Address, string phone = "") =>
        new() { Name = name, Email = email, Phone = phone, Source = "Google Maps", EmailConsent = true, WhatsAppConsent = phone.Length > 0, Selected = true };

    /// <summary>
    /// A company with a mail account and a saved campaign.
    /// </summary>
    internal static async Task<Settings> Campaign(string tier = "free", int email = 0, int wa = 1)
    {
        // The mail account goes to the server through smtp-save. The description is saved locally,
        // and the send test finds it in the message body.
        var settings = await Stand.Company(tier, email, wa);
        await CompanyClient.Call(settings, "smtp-save", new() { ["host"] = "smtp.ornek.example", ["user"] = "tanitim@ornek.example", ["port"] = "587", ["password"] = "gizli" }, CancellationToken.None);
        settings.Description = "Merhaba, yeni kampanyamız";
        SettingsStore.Save(settings);
        return settings;
    }

    /// <summary>
    /// Posts the same unsubscribe choice that the recipient's personal page sends.
    /// </summary>
    static Task Unsubscribe(Settings settings, string channel, string recipient) =>
        Stand.Http.PostAsync(Subscriptions.Link(settings, channel, recipient), new FormUrlEncodedContent([new("choice", "unsubscribe")]));

    [Fact]
    public async Task FirstStartEnrollsThePersonalWorkspaceAndSyncs()
    {
        // A fresh home folder, so the program starts with no company and must enrol the personal
        // workspace itself.
        var home = SelfCheckTests.NewHome();
        var root = Path.Combine(home, ".local", "share", "RenteVel");
        // Resolves the company folder named in active-company.txt. It is valid only after that
        // file exists.
        string Company() => Path.Combine(root, "Companies", File.ReadAllText(Path.Combine(root, "active-company.txt")));
        using (var process = Process.Start(SelfCheckTests.Program("", home))!)
            try { await Ui.Until(() => File.Exists(Path.Combine(root, "active-company.txt")) && File.Exists(Path.Combine(Company(), "records.bin"))); }
            finally { process.Kill(); }
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Company(), "settings.json")))!;
        Assert.Equal("Kişisel çalışma alanı", settings.TenantName);
        // The enrolled workspace gets a subscription key of 64 lowercase hex characters.
        Assert.Matches("^[a-f0-9]{64}$", settings.SubscriptionKey);
    }

    [Fact]
    public Task SyncTimerLoadsWhatAnotherDeviceSavedEveryThirtySeconds() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        var form = await Stand.Open();
        await Stand.Seed(settings, Row("Zamanlayıcıyla gelen"));
        // The longer limit passed here leaves room for one thirty-second timer tick. No refresh is
        // clicked, so only the timer can load the seeded row.
        await Ui.Until(() => Stand.Saved(form).Count == 1, 40);
        Assert.StartsWith("Ortak kayıtlar güncel • 1 cihaz • ", Stand.Status(form));
    });

    [Fact]
    public async Task CheckConnectionSwitchSyncsWithTheSavedConnection()
    {
        var settings = await Stand.Company();
        // Writes the connection file that --check-connection reads. The old result file is deleted
        // so that a pass left by an earlier run cannot count.
        File.WriteAllText(Path.Combine(SelfCheckTests.Folder, "sirket-baglanti.json"), JsonSerializer.Serialize(settings));
        File.Delete(Path.Combine(SelfCheckTests.Folder, "connection-check.txt"));
        // Exit code 0 and the PASS line must both hold.
        Assert.Equal(0, SelfCheckTests.RunProgram("--check-connection"));
        Assert.StartsWith("PASS HTTPS company sync; device registered", File.ReadAllText(Path.Combine(SelfCheckTests.Folder, "connection-check.txt")));
    }

    [Fact]
    public Task SaveSelectedAddsTickedSearchRowsToTheSharedRecords() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Kayıt A"));
        Stand.Rows(form).Add(Row("Kayıt B"));
        // Unticks the second row, so the job must send only Kayıt A to the server and to the saved
        // list.
        Stand.Rows(form)[1].Selected = false;
        await Stand.Job(form, "Seçilenleri kaydet");
        Assert.Equal("1 firma şirket kayıtlarına kaydedildi.", Stand.Status(form));
        Assert.Equal(["Kayıt A"], Stand.Saved(form).Select(x => x.Name));
        Assert.Equal(["Kayıt A"], (await Stand.Records(settings)).Select(x => x.Name));
    });

    [Fact]
    public Task RefreshSharedRecordsLoadsWhatAnotherDeviceSaved() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        var form = await Stand.Open();
        await Stand.Show(form, "Kayıtlar");
        await Stand.Seed(settings, Row("Başka cihazdan"));
        // Before the refresh the local list is empty. This proves the seeded row arrives only
        // through the refresh job.
        Assert.Empty(Stand.Saved(form));
        await Stand.Job(form, "Ortak kayıtları yenile", "Kayıtlar");
        Assert.Equal(["Başka cihazdan"], Stand.Saved(form).Select(x => x.Name));
    });

    [Fact]
    public Task SaveSelectedChangesSendsTheEditedRecord() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        var record = Row("Düzenlenecek");
        // Seeded on the server with e-mail consent off.
        record.EmailConsent = false;
        await Stand.Seed(settings, record);
        var form = await Stand.Open();
        await Stand.Show(form, "Kayıtlar");
        Stand.Saved(form).Single().Selected = true;
        // This job is expected to turn e-mail consent on for the selected saved row. The next job
        // sends the change, which the server record then shows.
        await Stand.Job(form, "Toplu mail seç", "Kayıtlar");
        await Stand.Job(form, "Seçilen değişiklikleri kaydet", "Kayıtlar");
        Assert.True((await Stand.Records(settings)).Single().EmailConsent);
    });

    [Fact]
    public Task SubscriptionsListShowsRecipientsWhoUnsubscribed() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        // Only the first recipient unsubscribes, so the list must hold exactly that one row.
        await Stand.Seed(settings, Row("İptal eden"), Row("Abone kalan", "abone@ornek.example"));
        await Unsubscribe(settings, "email", Address);
        var form = await Stand.Open();
        await Stand.Show(form, "Kayıtlar");
        var listed = Ui.WhenOpen(f => f.Text == "Abonelik tercihleri", f =>
        {
            var rows = Ui.All(f).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => (Business)r.DataBoundItem).ToList();
            Assert.Equal(["İptal eden"], rows.Select(x => x.Name));
            Assert.Equal("Tekrar mail gönderilmesini istemiyor", rows[0].SubscriptionStatus);
            return Task.CompletedTask;
        });
        Ui.Click(form, "Abonelikler");
        await listed;
        // Waits for the form to be idle, so the job that filled the list does not run into the
        // next test.
        await Ui.Until(() => Stand.Idle(form));
    });

    [Fact]
    public Task HistoryResolvesAnUncertainSend() => Ui.Run(async () =>
    {
        var settings = await Campaign("enterprise", email: 10);
        await Stand.Seed(settings, Row("Belirsiz"));
        // Claims, begins and finishes a send as Uncertain directly on the server, as if another
        // device's send had stopped with an unknown result.
        var claim = await CompanyClient.Call(settings, "claim", new() { ["channel"] = "email", ["record"] = Row("Belirsiz"), ["campaign"] = "c", ["overrideRecipient"] = Address }, CancellationToken.None);
        var id = claim.GetProperty("id").GetString();
        await CompanyClient.Call(settings, "begin", new() { ["id"] = id }, CancellationToken.None);
        await CompanyClient.Call(settings, "finish", new() { ["id"] = id, ["outcome"] = "Uncertain" }, CancellationToken.None);
        var form = await Stand.Open();
        await Stand.Show(form, "Kayıtlar");
        var grid = Ui.Private<DataGridView>(form, "recordsGrid");
        // Selects a cell in the first row, because the history button opens the history of the
        // current record.
        grid.CurrentCell = grid.Rows[0].Cells[1];
        var resolved = Ui.WhenOpen(f => f.Text == "Belirsiz • Gönderim geçmişi", async f =>
        {
            var table = Ui.All(f).OfType<DataGridView>().Single();
            SendAttempt Attempt() => (SendAttempt)table.Rows[0].DataBoundItem;
            Assert.Equal("Belirsiz; kontrol gerekli", Attempt().DisplayOutcome);
            // Selects the attempt before the confirm click, since the confirmation applies to the
            // current row.
            table.CurrentCell = table.Rows[0].Cells[0];
            Ui.Click(f, "Gönderildiğini doğruladım");
            await Ui.Until(() => Attempt().Outcome == "Confirmed");
        });
        Ui.Click(form, "Gönderim geçmişi", "Kayıtlar");
        await resolved;
        // The confirmed attempt now counts as one sent e-mail for the record.
        Assert.Equal(1, Stand.Saved(form).Single().EmailCount);
    });

    [Fact]
    public Task SaveSettingsStoresTheMailAccountAndTheConnectionTestPasses() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        var form = await Stand.Open();
        // The mail fields are keyed by setting name. The password sits in its own box.
        var fields = Ui.Private<Dictionary<string, TextBox>>(form, "fields");
        fields["SmtpHost"].Text = "smtp.ornek.example";
        fields["SmtpUser"].Text = "tanitim@ornek.example";
        fields["SmtpPort"].Text = "587";
        Ui.Private<TextBox>(form, "smtpPassword").Text = "gizli";
        await Stand.Job(form, "Ayarları kaydet");
        Assert.Equal("Tanıtım ve firmanızın e-posta ayarları kaydedildi.", Stand.Status(form));
        // The profile read back from the server shows the host that was saved on the server, not
        // only locally.
        Assert.Equal("smtp.ornek.example", (await CompanyClient.Call(settings, "profile", new(), CancellationToken.None)).GetProperty("SmtpHost").GetString());
        await Stand.Job(form, "E-posta bağlantısını test et");
        // The test only logs in to the mail account. No message is sent.
        Assert.Equal("E-posta hesabına güvenli giriş başarılı. Mesaj gönderilmedi.", Stand.Status(form));
    });

    [Fact]
    public Task ConnectionTestReportsAnIncompleteMailAccount() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        // Registered before the click, because the job stops with a message box when no mail
        // account is set.
        var message = Ui.MessageBox("RenteVel");
        Ui.Click(form, "E-posta bağlantısını test et");
        Assert.Contains("e-posta hesabı eksik", await message);
    });

    [Fact]
    public Task SyncMailSettingsTakesTheCompanyProfile() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        var form = await Stand.Open();
        // The profile changes on the server after the form opened, so only the sync job can bring
        // the new host into the field.
        await CompanyClient.Call(settings, "smtp-save", new() { ["host"] = "mail.baska.example", ["user"] = "ofis@baska.example", ["port"] = "465", ["password"] = "x" }, CancellationToken.None);
        await Stand.Job(form, "E-posta ayarlarını eşitle");
        Assert.Equal("mail.baska.example", Ui.Private<Dictionary<string, TextBox>>(form, "fields")["SmtpHost"].Text);
        Assert.Equal("Firmanızın e-posta ayarları eşitlendi.", Stand.Status(form));
    });

    [Fact]
    public Task EmailSendingIsRefusedByTheDemoPlan() => Ui.Run(async () =>
    {
        // Campaign's defaults give a free tier with an e-mail allowance of 0, so the send is
        // refused.
        await Campaign();
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Demo"));
        var message = Ui.MessageBox("RenteVel");
        Ui.Click(form, "E-posta gönderimini başlat");
        Assert.Contains("Bu kanal için gönderim hakkınız bulunmuyor", await message);
        await Ui.Until(() => Stand.Idle(form));
        // No mail written in the last five seconds may name the recipient.
        Assert.DoesNotContain(Stand.Mails(DateTime.UtcNow.AddSeconds(-5)), m => m.Contains(Address));
    });

    [Fact]
    public Task EmailSendingWritesTheMessageAndCountsIt() => Ui.Run(async () =>
    {
        // Taken before setup, so Mails(since) sees only mail written by this test.
        var since = DateTime.UtcNow;
        await Campaign("enterprise", email: 10);
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Alıcı"));
        await Stand.Job(form, "E-posta gönderimini başlat");
        Assert.Equal("E-posta sunucusu kabul etti", Stand.Rows(form).Single().Status);
        var mail = Assert.Single(Stand.Mails(since));
        Assert.Contains("To: " + Address, mail);
        // The body after the first blank line is base64 text. Decoded, it must hold the
        // description followed by the signature separator.
        Assert.Contains("Merhaba, yeni kampanyamız\n\n--\n", Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\r\n\r\n")).Trim())));
        Assert.Equal(1, Stand.Saved(form).Single().EmailCount);
        // The send is counted both on the saved record and in the account's e-mail usage.
        Assert.Equal(1, MiningAccount.Entitlement!.EmailUsed);
    });

    [Fact]
    public Task WhatsAppSendingFallsBackToEmailForALandline() => Ui.Run(async () =>
    {
        var since = DateTime.UtcNow;
        await Campaign("enterprise", email: 10, wa: 10);
        var form = await Stand.Open();
        // A landline number, so the WhatsApp job skips the row and falls back to e-mail. Both
        // steps appear in one status.
        Stand.Rows(form).Add(Row("Sabit hatlı", phone: "0242 123 45 67"));
        await Stand.Job(form, "WhatsApp Web gönderimini başlat");
        Assert.Equal("Sabit hat; WhatsApp gönderimi atlandı • E-posta sunucusu kabul etti", Stand.Rows(form).Single().Status);
        Assert.Contains("To: " + Address, Assert.Single(Stand.Mails(since)));
    });

    [Fact]
    public Task UnsubscribedRecipientIsSentOnlyWithTheOperatorsReason() => Ui.Run(async () =>
    {
        var since = DateTime.UtcNow;
        var settings = await Campaign("enterprise", email: 10);
        await Unsubscribe(settings, "email", Address);
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("İptal eden"));
        const string reason = "Müşterinin yazılı talebiyle bir defalık bilgilendirme";
        // Unsubscribed recipients are held back in a dialog. They are sent only after a reason is
        // typed and the send-anyway button is clicked.
        var dialog = Ui.WhenOpen(f => f.Text == "Gönderim istemeyen işletmeler", f =>
        {
            var deferred = Ui.All(f).OfType<DataGridView>().Single().Rows[0].DataBoundItem;
            // The held-back item is read through reflection, because its type is not named in this
            // test.
            Assert.Equal("İptal eden", deferred.GetType().GetProperty("Name")!.GetValue(deferred));
            Ui.All(f).OfType<TextBox>().Single().Text = reason;
            Ui.Click(f, "Genede gönder");
            return Task.CompletedTask;
        });
        Ui.Click(form, "E-posta gönderimini başlat");
        await dialog;
        await Ui.Until(() => Stand.Idle(form));
        Assert.Single(Stand.Mails(since));
        using var store = Stand.Store();
        // Syncs the server state into a new local store. The recorded attempt's outcome must end
        // with the typed reason.
        await CompanyClient.Sync(settings, store, CancellationToken.None);
        Assert.EndsWith(reason, store.History(store.List().Single().RecordId).Single().DisplayOutcome);
    });

    [Fact]
    public Task ClaimRefusalsReachTheRowStatus() => Ui.Run(async () =>
    {
        var settings = await Campaign("enterprise", email: 10);
        await Stand.Seed(settings, Row("Belirsiz", "belirsiz@ornek.example"));
        // A claim that is begun and never finished leaves this recipient with a send in progress
        // on the server.
        var claim = await CompanyClient.Call(settings, "claim", new() { ["channel"] = "email", ["record"] = Row("Belirsiz", "belirsiz@ornek.example"), ["campaign"] = "c", ["overrideRecipient"] = "belirsiz@ornek.example" }, CancellationToken.None);
        await CompanyClient.Call(settings, "begin", new() { ["id"] = claim.GetProperty("id").GetString() }, CancellationToken.None);
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Alıcı"));
        // The first run sends to Alıcı. The row stays in the grid, so the second run tries it
        // again together with the blocked row.
        await Stand.Job(form, "E-posta gönderimini başlat");
        Stand.Rows(form).Add(Row("Belirsiz", "belirsiz@ornek.example"));
        var result = Ui.MessageBox("Gönderim sonucu");
        Ui.Click(form, "E-posta gönderimini başlat");
        Assert.StartsWith("E-posta sonucu: 0 gönderildi.", await result);
        await Ui.Until(() => Stand.Idle(form));
        // Both claims are refused, each with its own reason, so the result reports 0 sent. The
        // statuses follow the grid order.
        Assert.Equal(["Daha önce iletişim kuruldu; tekrar gönderilmedi.", "Başka cihazda işlem var veya önceki sonuç belirsiz."], Stand.Rows(form).Select(x => x.Status));
    });

    [Fact]
    public Task NextSendWaitsForTheUsersPauseAndStops() => Ui.Run(async () =>
    {
        await Campaign("enterprise", email: 10);
        // A 60-second interval between sends, so the job waits after the first mail and Stop lands
        // inside that wait.
        await Stand.Plan("enterprise", email: 10, interval: 60);
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Birinci"));
        Stand.Rows(form).Add(Row("İkinci", "ikinci@ornek.example"));
        Ui.Click(form, "E-posta gönderimini başlat");
        await Ui.Until(() => Stand.Status(form).Contains("saniye bekleniyor"));
        Ui.Click(form, "Durdur");
        await Ui.Until(() => Stand.Idle(form));
        Assert.Equal("İşlem durduruldu veya bağlantı zaman aşımına uğradı. Mevcut sonuçlar korundu.", Stand.Status(form));
        // Stopping keeps the result of the send that already finished.
        Assert.Equal("E-posta sunucusu kabul etti", Stand.Rows(form)[0].Status);
    });

    [Fact]
    public Task TeamOwnerCreatesACompanyAndCopiesItsCode() => Ui.Run(async () =>
    {
        // Only a team owner may create a company from the dialog.
        await Stand.Company("enterprise", team: true, owner: true);
        var form = await Stand.Open();
        var created = Ui.WhenOpen<CompanyDialog>(async dialog =>
        {
            // The name goes into the last text box. The first one is the join code box.
            Ui.All(dialog).OfType<TextBox>().Last().Text = "Yeni Şube";
            Ui.Click(dialog, "Yeni firma ve kod oluştur");
            await Ui.Until(() => !dialog.Visible);
        });
        Ui.Click(form, "Firma oluştur / firma koduna bağlan");
        await created;
        await Ui.Until(() => form.IsDisposed);
        var settings = SettingsStore.Load();
        Assert.Equal("Yeni Şube", settings.TenantName);
        // A company code is FM followed by four groups of eight uppercase hex digits.
        Assert.Matches("^FM(-[0-9A-F]{8}){4}$", settings.CompanyCode);
        var restarted = await Stand.Open();
        // Opens the form again after the restart and checks that the copy button puts the saved
        // code on the clipboard.
        Ui.Click(restarted, "Firma kodunu kopyala");
        Assert.Equal(settings.CompanyCode, Clipboard.GetText());
    });
}
