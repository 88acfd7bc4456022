/*
 * Builds the tool's single window and drives every workflow from it. Map searches fill the
 * in-memory rows list through Search, Merge and Enrich, and FindEmails adds addresses read from
 * the businesses' websites. SaveSelected and CompanyClient.Sync push chosen rows into the shared
 * RecordsStore, which is shown as savedRows. Send and SendBatch deliver the campaign by e-mail or
 * through WhatsApp Web in a WebView2, and each message is claimed, begun and finished through
 * CompanyClient.Call. Every long action goes through Run, which allows one job at a time through
 * the shared work token and disables busyControls while it runs. A 30-second timer keeps
 * subscriptions, entitlements and the mail profile in step.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RenteVel;

/// <summary>
/// Main window, one per process; switching account or company starts a new process instead of
/// reloading state inside this instance.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Shows the plan name and the remaining daily counts; ApplyEntitlementUi replaces the initial
    /// text once entitlement data is known.
    /// </summary>
    private readonly Label accountStatus = new()
    {
        AutoSize = true,
        MaximumSize = new Size(960, 0),
        Text = "Paket ve cihaz hakları doğrulanıyor…",
        Padding = new Padding(10)
    };
    /// <summary>
    /// Current saved settings. SaveAllSettings replaces the whole object, while RefreshMailProfile
    /// and ChangeCompany change it in place; sends work on a JSON copy of it.
    /// </summary>
    private Settings settings = new();
    /// <summary>
    /// Search results kept only in memory: a new search or the clear button empties them, and they
    /// reach the shared store only through SaveSelected or a send.
    /// </summary>
    private readonly BindingList<Business> rows = new();

    /// <summary>
    /// Builds the account tab. Login and logout both end in RestartForAccount, so a fresh process
    /// picks up the new connection instead of the open window being patched.
    /// </summary>
    private void BuildAccount()
    {
        var tab = new TabPage("Hesap ve paket");
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22), AutoScroll = true };
        panel.Controls.Add(accountStatus);
        var actions = new FlowLayoutPanel { AutoSize = true };
        Button("SOLNEBEX hesabına giriş yap", actions, async () => await Run(async ct =>
        {
            status.Text = "Tarayıcıda SOLNEBEX hesabınıza girip bu bilgisayarı onaylayın. İptal etmek için Durdur düğmesini kullanabilirsiniz.";
            // Login reports its progress through the callback into accountStatus; the stop buttons
            // cancel ct and end the wait for browser approval.
            await MiningAccount.Login(ct, text => accountStatus.Text = text);
            // After login, the "link" enrollment is given the current settings, and the returned
            // connection is stored before the restart.
            SettingsStore.ApplyConnection(await TenantConnection.Enroll("link", "", ct, settings));
            RestartForAccount();
        }, silent: false));
        Button("Paket haklarını yenile", actions, async () => await Run(async ct => { await MiningAccount.Refresh(settings, ct); await RefreshMailProfile(ct); ApplyEntitlementUi(); }, silent: false));
        // Not wrapped in Run: the exception thrown when no session exists reaches the Button
        // helper, which shows its message.
        Button("İşletme hesabına firma koduyla katıl", actions, () =>
        {
            if (MiningAccount.SessionToken.Length == 0) throw new InvalidOperationException("Önce SOLNEBEX hesabına giriş yapın. Her çalışan kendi hesabını kullanmalıdır.");
            using var dialog = new CompanyDialog(true);
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Connection != null) { SettingsStore.ApplyConnection(dialog.Connection); RestartForAccount(); }
            return Task.CompletedTask;
        });
        Button("Hesaptan çıkış yap", actions, async () => await Run(async ct =>
        {
            // Logout enrolls a fresh "private" workspace without passing settings, so the next
            // start opens the personal workspace instead of the former company.
            await MiningAccount.LogoutRemote(ct);
            SettingsStore.ApplyConnection(await TenantConnection.Enroll("private", "Kişisel çalışma alanı", ct, null));
            RestartForAccount();
        }, silent: false));
        Button("Paketleri sitede incele", actions, () =>
        {
            Compat.Open("https://www.products.example/?page=mining#mining-paketler");
            return Task.CompletedTask;
        }, false);
        // Cancels whatever Run job is active, including the login wait; lockWhenBusy is false so
        // the button stays clickable while busy.
        Button("Giriş beklemeyi iptal et", actions, () => { work?.Cancel(); return Task.CompletedTask; }, false);
        panel.Controls.Add(actions);
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(920, 0),
            Text = "Premium ve Premium+ kişisel kullanım içindir. İşletme paketinde her kullanıcıya ayrı günlük hak tanımlanır; aynı kişinin tüm bilgisayarları ortak hakkı kullanır. E-posta gönderimleri için Ayarlar bölümüne kendi SMTP hesabınızı girin. Demo: bu cihazda toplam 5 işletme ve toplam 1 WhatsApp gönderimi. Haklar yeni hesap veya yeniden kurulumla sıfırlanmaz. Cihaz tanımlama amacıyla Windows cihaz kimliğinin özeti sunucuya iletilir."
        });
        tab.Controls.Add(panel);
        tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// Starts a second copy of the executable with --wait-for-exit and this process id, then queues
    /// Close through BeginInvoke so the current click handler can return before the form closes.
    /// </summary>
    private void RestartForAccount()
    {
        Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--wait-for-exit " + Environment.ProcessId)
        {
            UseShellExecute = true
        });
        BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Reapplies plan limits to the UI. It runs at startup and at the end of every Run, so button
    /// states follow both the entitlement and whether a job is active.
    /// </summary>
    private void ApplyEntitlementUi()
    {
        var entitlement = MiningAccount.Entitlement;
        // Remaining counts never drop below zero: with EmailLimit 50 and EmailUsed 53 the label
        // reads 0 / 50. Any tier not listed shows the demo name, and only the free tier shows the
        // discovery allowance.
        accountStatus.Text = entitlement == null
            ? MiningAccount.RequiresLogin
                ? "Bu cihazın SOLNEBEX oturumu kapatıldı veya süresi doldu. Yeniden giriş yapın."
                : "Paket hakları doğrulanamadı. İnternet bağlantısını kontrol edip hakları yenileyin."
            : $"{(entitlement.Tier == "enterprise" ? "İşletme" : entitlement.Tier == "premium_plus" ? "Premium+" : entitlement.Tier == "premium" ? "Premium" : "Demo")} • E-posta: {Math.Max(0, entitlement.EmailLimit - entitlement.EmailUsed)} / {entitlement.EmailLimit} • WhatsApp: {Math.Max(0, entitlement.WhatsappLimit - entitlement.WhatsappUsed)} / {entitlement.WhatsappLimit}{(entitlement.Tier == "free" ? $" • Demo işletme hakkı: {entitlement.DiscoveryRemaining}" : " • Günlük haklar gece yarısında yenilenir.")}";
        // The WhatsApp tab is usable only when an entitlement is known and its WhatsApp limit is
        // above zero.
        waPage.Enabled = entitlement != null && entitlement.WhatsappLimit > 0;
        foreach (var button in busyControls.OfType<Button>())
        {
            // WhatsApp buttons are found by their caption. They are enabled only when no job runs
            // and a send is left; with limit 10 and used 10 they are disabled.
            if (button.Text.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase))
                button.Enabled = work == null && entitlement != null && entitlement.WhatsappLimit > entitlement.WhatsappUsed;
            // Captions are compared against UiText.T because the buttons may carry translated
            // text.
            if (button.Text == UiText.T("Firma oluştur / firma koduna bağlan") || button.Text == UiText.T("Firma kodunu kopyala"))
            {
                button.Visible = entitlement?.Team == true && entitlement.IsOwner;
            }
        }
        // The company code box is shown only to team owners, and for accounts without a team it is
        // also emptied.
        if (fields.TryGetValue("CompanyCode", out var code))
        {
            code.Visible = entitlement?.Team == true && entitlement.IsOwner;
            if (entitlement?.Team != true) code.Clear();
        }
    }

    /// <summary>
    /// Marks consent on every ticked row of either the search list or the records list. EndEdit
    /// runs first so a checkbox still being edited is committed before Selected is read. Consent is
    /// only ever set to true here; nothing clears it and the recipient's unsubscribe preference is
    /// left alone.
    /// </summary>
    private Task SelectContactPermission(bool whatsapp, bool fromRecords = false)
    {
        grid.EndEdit(); recordsGrid.EndEdit();
        var targets = (fromRecords ? savedRows : rows).Where(x => x.Selected).ToList();
        if (targets.Count == 0) throw new InvalidOperationException("Önce Tümü seç veya Seç sütunuyla işletmeleri seçin.");
        foreach (var row in targets)
        {
            if (whatsapp) row.WhatsAppConsent = true;
            else row.EmailConsent = true;
            // For saved records, a JSON round-trip copy goes into pendingEdits, so a later
            // RefreshRecords reapplies the consent until the row is saved.
            if (fromRecords) pendingEdits[row.RecordId] = JsonSerializer.Deserialize<Business>(JsonSerializer.Serialize(row))!;
        }
        grid.Refresh(); recordsGrid.Refresh();
        status.Text = $"{targets.Count} işletmede {(whatsapp ? "WhatsApp" : "e-posta")} izni seçildi. Alıcının abonelik iptali tercihi korunur.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Logs a skipped recipient with channel code "wa" or "email", a reason code, and the batch id,
    /// so every skip of one Send run carries the same batch value.
    /// </summary>
    private async Task RecordSkip(Settings campaign, Business row, bool whatsapp, string reason, string batch, CancellationToken ct)
        => await CompanyClient.Call(campaign, "skip", new() { ["channel"] = whatsapp ? "wa" : "email", ["record"] = row, ["reason"] = reason, ["batch"] = batch, ["campaign"] = CompanyClient.Campaign(campaign, CompanyClient.Attachment(campaign)) }, ct);

    /// <summary>
    /// Row model for the unsubscribe confirmation grid; its property names match the
    /// DataPropertyName values used in ConfirmUnsubscribed. The same Business can appear twice,
    /// once per channel.
    /// </summary>
    private sealed record DeferredRecipient(Business Business, bool WhatsApp)
    {
        public string Name => Business.Name;
        public string Phone => Business.Phone;
        public string Email => Business.Email;
        public string Channel => WhatsApp ? "WhatsApp" : "E-posta";
        public string Preference => WhatsApp ? "Tekrar WhatsApp mesajı gönderilmesini istemiyor" : "Tekrar mail gönderilmesini istemiyor";
    }

    /// <summary>
    /// Returns the trimmed reason when the user chooses to send anyway, or null to skip. Enter,
    /// Escape and the skip button all close with OK, and closing the window gives Cancel, so every
    /// path except the send button returns null.
    /// </summary>
    private string? ConfirmUnsubscribed(List<DeferredRecipient> recipients)
    {
        using var dialog = new Form { Text = "Gönderim istemeyen işletmeler", Size = new Size(1120, 640), MinimumSize = new Size(900, 500), StartPosition = FormStartPosition.CenterParent, Font = Font };
        var table = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, DataSource = recipients };
        foreach (var (property, text) in new[] { ("Name", "İşletme"), ("Phone", "Telefon / WhatsApp"), ("Email", "E-posta"), ("Channel", "Kanal"), ("Preference", "Alıcının tercihi") })
            table.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = text });
        dialog.Controls.Add(table);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(14), WrapContents = true };
        var label = new Label { Text = "İstisna gönderiminin amacı / gerekçesi:", AutoSize = true };
        var reason = new TextBox { Width = 700, MaxLength = 1000 };
        panel.Controls.Add(label); panel.SetFlowBreak(label, true); panel.Controls.Add(reason); panel.SetFlowBreak(reason, true);
        var skip = new Button { Text = "Tamam Gönderme", AutoSize = true, DialogResult = DialogResult.OK };
        var send = new Button { Text = "Genede gönder", AutoSize = true };
        send.Click += (_, _) =>
        {
            // The send button closes with Yes only when the trimmed reason has at least 10
            // characters; a shorter reason keeps the dialog open and focuses the box.
            if (reason.Text.Trim().Length < 10) { LocalizedMessageBox.Show(dialog, "Gönderim amacı / gerekçesini en az 10 karakterle yazın.", "Gönderim gerekçesi"); reason.Focus(); return; }
            dialog.DialogResult = DialogResult.Yes; dialog.Close();
        };
        panel.Controls.Add(skip); panel.Controls.Add(send);
        dialog.AcceptButton = skip; dialog.CancelButton = skip;
        dialog.Controls.Add(new Label { Dock = DockStyle.Top, Height = 110, Padding = new Padding(14), Text = "İzinli işletmelerin işlemi tamamlandı. Aşağıdaki işletmeler ilgili kanalda abonelikten çıkmış.\nTamam Gönderme: bu işletmeleri atlayarak tamamlar. Genede gönder: yalnızca bu listedeki kanallar için, belirttiğiniz gerekçeyle bir defalık gönderim dener. Abonelik tercihini değiştirmez." });
        dialog.Controls.Add(panel);
        ModernUi.Apply(dialog);
        return dialog.ShowDialog(this) == DialogResult.Yes ? reason.Text.Trim() : null;
    }

    /// <summary>
    /// Lets the user pick or type the address for the current row of either grid. The read-only box
    /// shows EmailSources when present, otherwise the raw FoundEmails text, and the combo offers
    /// each semicolon-separated found address.
    /// </summary>
    private Task ChooseEmail(bool saved = false)
    {
        var table = saved ? recordsGrid : grid;
        if (table.CurrentRow?.DataBoundItem is not Business row) return Task.CompletedTask;
        using var dialog = new Form { Text = "E-posta adresini seç", StartPosition = FormStartPosition.CenterParent, Size = new Size(760, 450), MinimumSize = new Size(520, 350) };
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 4 };
        panel.RowStyles.Add(new RowStyle()); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle()); panel.RowStyles.Add(new RowStyle());
        panel.Controls.Add(new Label { Text = "Sitedeki adres işletmenin güncel adresi olmayabilir. Kaynağı inceleyin veya doğruladığınız adresi yazın. Kişisel e-posta adresleri de kullanılabilir.", AutoSize = true, MaximumSize = new Size(680, 0) });
        panel.Controls.Add(new TextBox { Text = row.EmailSources.Length > 0 ? row.EmailSources : row.FoundEmails, Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical });
        var address = new ComboBox { Dock = DockStyle.Top, Text = row.Email, DropDownStyle = ComboBoxStyle.DropDown };
        address.Items.AddRange(row.FoundEmails.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray());
        panel.Controls.Add(address);
        var choose = new Button { Text = "Bu adresi kullan", AutoSize = true, Anchor = AnchorStyles.Right };
        choose.Click += (_, _) =>
        {
            var value = address.Text.Trim();
            // TryCreate alone also accepts text with a display name in angle brackets; requiring
            // parsed.Address to equal the typed text rejects those and keeps only a bare address.
            if (!MailAddress.TryCreate(value, out var parsed) || parsed.Address != value)
            { LocalizedMessageBox.Show("Geçerli bir e-posta adresi yazın.", "RenteVel"); return; }
            row.Email = value;
            // Saved records are queued in pendingEdits so RefreshRecords keeps the chosen address
            // until it is saved.
            if (saved) pendingEdits[row.RecordId] = row;
            table.Refresh(); dialog.DialogResult = DialogResult.OK;
        };
        panel.Controls.Add(choose);
        dialog.Controls.Add(panel); ModernUi.Apply(dialog); dialog.ShowDialog(this);
        return Task.CompletedTask;
    }
    private readonly DataGridView grid = new();
    private readonly TextBox query = new() { Width = 250, PlaceholderText = "Örn. teknik, oto servis, otel" };
    private readonly ComboBox province = new() { Width = 125, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox district = new() { Width = 145, PlaceholderText = "Boşsa il merkezi" };
    private readonly ComboBox provider = new() { Width = 135, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Number of businesses one search tries to add, between 5 and 100.
    /// </summary>
    private readonly NumericUpDown limit = new() { Minimum = 5, Maximum = 100, Value = 20, Width = 60 };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(14,10,0,0), Text = "Hazır • Ortak kayıt bağlantısı bekleniyor." };
    private readonly Label sendResult = new() { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(14, 8, 12, 4), BackColor = Color.FromArgb(255, 246, 217), AutoEllipsis = true, Visible = false };
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    private readonly TabPage waPage = new("WhatsApp Web");
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly TabPage mapPage = new("Harita tarayıcısı");
    private readonly WebView2 map = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Settings tab text boxes keyed by Settings property name; SaveAllSettings writes them back by
    /// reflection using these keys.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly CheckBox repeatSetting = new() { AutoSize = true, Text = "Önceden iletişim kurulanlara farklı bir tanıtım gönderimine izin ver" };
    /// <summary>
    /// Controls that Run disables while a job is active and re-enables in its finally block.
    /// </summary>
    private readonly List<Control> busyControls = new();
    /// <summary>
    /// Non-null exactly while a Run job is active; it serves as the single-job guard and is the
    /// token every stop button cancels.
    /// </summary>
    private CancellationTokenSource? work;
    /// <summary>
    /// Set once WhatsApp Web navigation has started; SendBatch and OpenChat check it after calling
    /// ShowWeb.
    /// </summary>
    private bool webReady;
    /// <summary>
    /// Blocks a second WhatsApp Web initialization while the first one is still awaiting.
    /// </summary>
    private bool webStarting;
    /// <summary>
    /// Cached map initialization task, so Search and Enrich share one setup of the map browser.
    /// </summary>
    private Task? mapInitialization;
    private Button? stopButton;
    /// <summary>
    /// Fires every 30000 ms, that is every 30 seconds; it is started only after the first sync in
    /// the Shown handler.
    /// </summary>
    private readonly System.Windows.Forms.Timer syncTimer = new() { Interval = 30000 };
    private readonly ComboBox language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ComboBox theme = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    /// <summary>
    /// Ensures the owner-draw and formatting handlers in ApplyAppearance are attached only once.
    /// </summary>
    private bool appearanceReady;
    /// <summary>
    /// Null when the form is built with loadSettings false; methods that need the store either
    /// throw or skip.
    /// </summary>
    private readonly RecordsStore? records;
    private readonly BindingList<Business> savedRows = new();
    private readonly DataGridView recordsGrid = new();
    private readonly TabPage recordsPage = new("Kayıtlar");
    /// <summary>
    /// True while RefreshRecords rebuilds the list, so grid value changes raised by the rebuild are
    /// not taken as user edits.
    /// </summary>
    private bool refreshingRecords;
    /// <summary>
    /// Unsaved edits to saved records keyed by RecordId; RefreshRecords copies their Email and
    /// consent values over freshly loaded rows.
    /// </summary>
    private readonly Dictionary<string, Business> pendingEdits = new();
    private readonly TextBox smtpPassword = new() { UseSystemPasswordChar = true, Dock = DockStyle.Top };
    /// <summary>
    /// Tier and owner flag seen at the last RefreshMailProfile; RefreshAccountProfileIfChanged
    /// compares the current entitlement against these.
    /// </summary>
    private string? profileTier;
    private bool? profileOwner;
    /// <summary>
    /// Prevents overlapping update checks.
    /// </summary>
    private bool checkingUpdate;

    /// <summary>
    /// Tabs are added in the order search, records, map, WhatsApp, settings, account; index 0 is
    /// used elsewhere to return to the search list, and RenderCheck captures indexes 0 to 2.
    /// </summary>
    public MainForm(bool loadSettings = true)
    {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!; Size = new Size(1420, 900);
        MinimumSize = new Size(1050, 720); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(245, 247, 251);
        // If loading fails, a message is shown and the default Settings object remains, so the
        // form still opens.
        try { if (loadSettings) settings = SettingsStore.Load(); }
        catch { LocalizedMessageBox.Show("Kayıtlı ayarlar okunamadı. Dosya değiştirilmedi; ayarlarınızı yeniden girebilirsiniz.", "Ayarlar"); }
        // The record store is opened only on a normal start; with loadSettings false the form runs
        // without records, timer or startup sync.
        if (loadSettings) records = new RecordsStore(null);
        Text = "RenteVel • " + (settings.TenantName.Length > 0 ? settings.TenantName : "Firma bağlantısı");
        var banner = new Label { Text = "SOLVEVAN  /  MINING", Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(20, 32, 52), ForeColor = Color.White, Font = new Font("Segoe UI", 18, FontStyle.Bold), Padding = new Padding(20, 15, 0, 0), Tag = "AppHeader" };
        // Controls added later dock first, so the banner takes the top edge, status and then
        // sendResult take the bottom, and tabs fills the rest.
        Controls.Add(tabs); Controls.Add(sendResult); Controls.Add(status); Controls.Add(banner);
        BuildSearch();
        BuildRecords();
        map.Dock = DockStyle.Fill; mapPage.Controls.Add(map);
        var mapActions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        Button("Ekrandaki sonuçları tara", mapActions, () => Search(true));
        Button("İşletme listesine dön", mapActions, () => { tabs.SelectedIndex = 0; return Task.CompletedTask; }, false);
        Button("Taramayı durdur", mapActions, () => { work?.Cancel(); return Task.CompletedTask; }, false);
        mapPage.Controls.Add(mapActions);
        tabs.TabPages.Add(mapPage);
        web.Dock = DockStyle.Fill; waPage.Controls.Add(web);
        var show = new Button { Text = "WhatsApp Web’i aç / yeniden dene", Dock = DockStyle.Top, Height = 38 };
        show.Click += async (_, _) => await ShowWeb();
        busyControls.Add(show); waPage.Controls.Add(show);
        var waActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        Button("Gönderimi durdur", waActions, () => { work?.Cancel(); return Task.CompletedTask; }, false);
        Button("İşletme listesine dön", waActions, () => { tabs.SelectedIndex = 0; return Task.CompletedTask; }, false);
        waPage.Controls.Add(waActions);
        tabs.TabPages.Add(waPage);
        BuildSettings();
        BuildAccount();
        ApplyAppearance();
        ApplyEntitlementUi();
        // Closing is refused while a job runs; the job is cancelled instead, and the user closes
        // again once Run has cleared work.
        FormClosing += (_, e) => { if (work != null) { e.Cancel = true; work.Cancel(); status.Text = "İşlem durduruluyor; ardından pencereyi kapatabilirsiniz."; } };
        if (loadSettings)
        {
            // On first show: a full sync when a subscription key exists, a silent mail-profile
            // refresh, an update check, and only then the periodic timer.
            Shown += async (_, _) =>
            {
                if (settings.SubscriptionKey.Length > 0) await Run(ct => SyncSubscriptions(settings, ct));
                await Run(RefreshMailProfile, true);
                await CheckForUpdates();
                if (!IsDisposed) syncTimer.Start();
            };
            syncTimer.Tick += async (_, _) =>
            {
                // The tick does nothing while another job runs, when there is no subscription key,
                // or when the session needs a new login.
                if (work != null || settings.SubscriptionKey.Length == 0 || MiningAccount.RequiresLogin) return;
                await Run(async ct =>
                {
                    // With no unsaved record edits a full sync runs; otherwise only the
                    // entitlement and, when tier or owner changed, the mail profile are refreshed,
                    // so the records list is not rebuilt under the edits.
                    if (pendingEdits.Count == 0) await SyncSubscriptions(settings, ct);
                    else
                    {
                        await MiningAccount.Refresh(settings, ct);
                        await RefreshAccountProfileIfChanged(ct);
                    }
                }, true);
            };
        }
        // Releases the timer, both WebView2 controls and the record store when the window is gone.
        FormClosed += (_, _) => { syncTimer.Dispose(); web.Dispose(); map.Dispose(); records?.Dispose(); };
    }

    /// <summary>
    /// Renders the first three tabs (search, records, map) off-screen and saves them as
    /// screen-0.png to screen-2.png in the application folder, then hides the form. DoEvents and
    /// PerformLayout let each tab lay out before DrawToBitmap captures it.
    /// </summary>
    internal void RenderCheck()
    {
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-20000, -20000);
        Show();
        for (var i = 0; i < 3; i++)
        {
            tabs.SelectedIndex = i;
            Application.DoEvents();
            PerformLayout();
            using var bitmap = new Bitmap(Width, Height);
            DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
            bitmap.Save(Path.Combine(AppContext.BaseDirectory, $"screen-{i}.png"));
        }

        Hide();
    }

    /// <summary>
    /// Creates a button whose async handler catches every exception and shows its message, so
    /// actions report validation problems simply by throwing. With lockWhenBusy true the button
    /// joins busyControls and is disabled during Run; stop and navigation buttons pass false to
    /// stay usable.
    /// </summary>
    private Button Button(string text, FlowLayoutPanel panel, Func<Task> action, bool lockWhenBusy = true)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 34, Padding = new Padding(7,2,7,2) };
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { LocalizedMessageBox.Show(ex.Message, "İşlem tamamlanamadı"); }
        };
        panel.Controls.Add(button);
        if (lockWhenBusy) busyControls.Add(button);
        return button;
    }

    /// <summary>
    /// Builds the search tab: query inputs and search buttons on top, the result grid in the
    /// middle, and bulk actions at the bottom that work on the ticked rows.
    /// </summary>
    private void BuildSearch()
    {
        var page = new TabPage("İşletme ara"); tabs.TabPages.Add(page);
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10)};
        provider.Items.AddRange(["Google Maps", "Yandex Maps"]); provider.SelectedIndex = 0;
        province.Items.AddRange([
            "Adana","Adıyaman","Afyonkarahisar","Ağrı","Aksaray","Amasya","Ankara","Antalya","Ardahan",
            "Artvin","Aydın","Balıkesir","Bartın","Batman","Bayburt","Bilecik","Bingöl","Bitlis","Bolu",
            "Burdur","Bursa","Çanakkale","Çankırı","Çorum","Denizli","Diyarbakır","Düzce","Edirne",
            "Elazığ","Erzincan","Erzurum","Eskişehir","Gaziantep","Giresun","Gümüşhane","Hakkâri","Hatay",
            "Iğdır","Isparta","İstanbul","İzmir","Kahramanmaraş","Karabük","Karaman","Kars","Kastamonu",
            "Kayseri","Kırıkkale","Kırklareli","Kırşehir","Kilis","Kocaeli","Konya","Kütahya","Malatya",
            "Manisa","Mardin","Mersin","Muğla","Muş","Nevşehir","Niğde","Ordu","Osmaniye","Rize","Sakarya",
            "Samsun","Siirt","Sinop","Sivas","Şanlıurfa","Şırnak","Tekirdağ","Tokat","Trabzon","Tunceli",
            "Uşak","Van","Yalova","Yozgat","Zonguldak"
        ]);
        province.SelectedItem = "Antalya";
        // Changing the province clears the district so a district from the previous province is
        // not carried into the next search; an empty district searches the province centre.
        province.SelectedIndexChanged += (_, _) => district.Clear();
        top.Controls.Add(new Label { Text="Sektör / ad", AutoSize=true, Padding=new Padding(0,7,0,0)}); top.Controls.Add(query);
        top.Controls.Add(new Label { Text="İl", AutoSize=true, Padding=new Padding(0,7,0,0)}); top.Controls.Add(province);
        top.Controls.Add(new Label { Text="İlçe (isteğe bağlı)", AutoSize=true, Padding=new Padding(0,7,0,0)}); top.Controls.Add(district);
        top.Controls.AddRange([provider, new Label { Text="Adet", AutoSize=true, Padding=new Padding(0,7,0,0)}, limit]);
        busyControls.AddRange([query, province, district, provider, limit]);
        Button("Ara", top, () => Search(false));
        Button("Taramaya devam", top, () => Search(true));
        // Kept in stopButton; lockWhenBusy is false so it can cancel a running search.
        stopButton = Button("Durdur", top, () => { work?.Cancel(); return Task.CompletedTask; }, false);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10), WrapContents = true };
        Button("Tümü seç", actions, () => { grid.EndEdit(); foreach (var row in rows) row.Selected = true; grid.Refresh(); return Task.CompletedTask; });
        Button("Seçimi kaldır", actions, () => { foreach (var row in rows) row.Selected = false; grid.Refresh(); return Task.CompletedTask; });
        Button("Toplu WhatsApp seç", actions, () => SelectContactPermission(true));
        Button("Toplu mail seç", actions, () => SelectContactPermission(false));
        Button("Seçilenleri kaydet", actions, SaveSelected);
        Button("Seçilenlerin e-postalarını bul", actions, () => FindEmails());
        Button("E-posta adresini seç", actions, () => ChooseEmail());
        // Details are fetched only for ticked rows, inside Run so the job can be stopped.
        Button("Telefon / web detaylarını getir", actions, () => Run(ct => Enrich(rows.Where(x => x.Selected).ToList(), ct)));
        Button("WhatsApp sohbet aç", actions, OpenChat);
        Button("WhatsApp Web gönderimini başlat", actions, () => Send(true));
        Button("E-posta gönderimini başlat", actions, () => Send(false));
        Button("Listeyi temizle", actions, () => { rows.Clear(); status.Text = "Sonuçlar bellekten temizlendi."; return Task.CompletedTask; });

        grid.Dock = DockStyle.Fill; grid.DataSource = rows; grid.AutoGenerateColumns = false; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.BackgroundColor = Color.White; grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the selection tick, both consent checkboxes and Email are editable; every other
        // column is read-only.
        foreach (var (property, name, width) in new[] { ("Selected","Seç",35),("WhatsAppConsent","WA izni",55),("EmailConsent","E-posta izni",70),("Name","İşletme",150),("Phone","Telefon",105),("Website","Web sitesi",135),("Email","E-posta",130),("Address","Adres",160),("Source","Kaynak",75),("Status","Durum",160) })
        {
            DataGridViewColumn column = property == "Selected" || property == "WhatsAppConsent" || property == "EmailConsent" ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
            column.DataPropertyName = property; column.HeaderText = name; column.FillWeight = width;
            column.ReadOnly = property != "Selected" && property != "WhatsAppConsent" && property != "EmailConsent" && property != "Email";
            grid.Columns.Add(column);
        }
        // Commits a checkbox change at once instead of when the cell loses focus, so the bound
        // Business sees the tick immediately.
        grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Inserted at index 7 so found addresses sit between the Email and Address columns.
        grid.Columns.Insert(7, new DataGridViewTextBoxColumn { DataPropertyName="FoundEmails", HeaderText="Bulunan e-postalar", FillWeight=145, ReadOnly=true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SubscriptionStatus", HeaderText = "Abonelik", FillWeight = 100, ReadOnly = true });
        grid.CellFormatting += HighlightSubscription;
        var help = new Label { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(10,4,0,0), Text="Seçilenleri kaydet ile firmaları Kayıtlar’a ekleyin. Gönderim yapılan firmalar ve gönderim sonuçları otomatik kaydedilir.\nİptal eden alıcılar gönderimden çıkarılır. E-posta ve WhatsApp gönderim sayıları Kayıtlar sayfasında görünür." };
        page.Controls.Add(grid); page.Controls.Add(top); page.Controls.Add(help); page.Controls.Add(actions);
    }

    /// <summary>
    /// Builds the settings tab. The local box helper reads each initial value by reflection from
    /// the Settings property of the same name and registers the text box in fields under that name.
    /// </summary>
    private void BuildSettings()
    {
        var page = new TabPage("Ayarlar"); tabs.TabPages.Add(page);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(20) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        void section(string text)
        {
            var label = new Label { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 18, 0, 10) };
            panel.Controls.Add(label);
            panel.SetColumnSpan(label, 2);
        }
        void box(string property, string label, bool secret = false, bool multiline = false)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 9, 0, 5) });
            var text = new TextBox { Text = (string?)typeof(Settings).GetProperty(property)!.GetValue(settings) ?? "", Dock = DockStyle.Top, Multiline = multiline,
                Height = multiline ? 90 : 30, UseSystemPasswordChar = secret, Margin = new Padding(0, 5, 25, 5) };
            fields[property] = text; panel.Controls.Add(text);
        }

        // Opens the preview only when the path points to an existing file.
        void preview(object? _, EventArgs __)
        {
            var path = fields["Attachment"].Text;
            if (File.Exists(path)) CampaignPreview.Open(this, path);
        }

        panel.Controls.Add(new Label { Text = "Arayüz dili", AutoSize = true });
        language.Items.AddRange(["Türkçe (TR)", "English (EN)"]);
        language.SelectedIndex = settings.Language == "en" ? 1 : 0;
        panel.Controls.Add(language);
        panel.Controls.Add(new Label { Text = "Tema / Theme", AutoSize = true });
        theme.Items.AddRange(["Sistem / System", "Açık / Light", "Koyu / Dark"]);
        theme.SelectedIndex = settings.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        panel.Controls.Add(theme);

        section("01  Tanıtım içeriği");
        // The attachment path is read-only; it changes only through the file button, which
        // validates first, or the remove button.
        box("Attachment", "Tanıtım JPEG / PNG / PDF (en çok 5 MB)"); fields["Attachment"].ReadOnly = true;
        fields["Attachment"].Click += preview;
        var files = new FlowLayoutPanel { AutoSize = true };
        Button("Dosya seç", files, () =>
        {
            using var dialog = new OpenFileDialog { Filter = "Tanıtım dosyası|*.jpg;*.jpeg;*.png;*.pdf" };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // ValidateAttachment throws for an unacceptable file; the Button helper shows the
                // message and the path stays unchanged.
                SettingsStore.ValidateAttachment(dialog.FileName);
                fields["Attachment"].Text = dialog.FileName;
            }
            return Task.CompletedTask;
        });
        Button("Dosyayı kaldır", files, () => { fields["Attachment"].Clear(); return Task.CompletedTask; });
        Button("Tam ekran önizleme", files, () => { CampaignPreview.Open(this, fields["Attachment"].Text); return Task.CompletedTask; });
        panel.Controls.Add(new Label()); panel.Controls.Add(files);
        var thumbnail = new PictureBox();
        thumbnail.Height = 160; thumbnail.Dock = DockStyle.Top; thumbnail.SizeMode = PictureBoxSizeMode.Zoom;
        thumbnail.Cursor = Cursors.Hand; thumbnail.BackColor = Color.FromArgb(232, 238, 247);
        thumbnail.Click += (_, _) => CampaignPreview.Open(this, fields["Attachment"].Text);
        // Rebuilds the thumbnail, disposing the previous image first. PDFs and unreadable images
        // leave it hidden. The loaded Image is copied into a new Bitmap and disposed, so the file
        // is released instead of staying open while the thumbnail is shown.
        void refreshThumbnail()
        {
            thumbnail.Image?.Dispose();
            thumbnail.Image = null;
            var path = fields["Attachment"].Text;
            if (File.Exists(path) && !Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var image = Image.FromFile(path);
                    thumbnail.Image = new Bitmap(image);
                }
                catch { }
            }
            thumbnail.Visible = thumbnail.Image != null;
        }
        fields["Attachment"].TextChanged += (_, _) => refreshThumbnail();
        thumbnail.Disposed += (_, _) => thumbnail.Image?.Dispose();
        panel.Controls.Add(new Label()); panel.Controls.Add(thumbnail); refreshThumbnail();
        box("Description", "Açıklama / gönderilecek metin", multiline: true);
        box("Subject", "E-posta konusu");
        repeatSetting.Checked = settings.AllowRepeat;
        panel.Controls.Add(repeatSetting); panel.SetColumnSpan(repeatSetting, 2);

        section("02  Şirket e-postası");
        box("SmtpHost", "Firmanızın SMTP sunucusu"); box("SmtpUser", "Gönderen e-posta / kullanıcı adı"); box("SmtpPort", "Port: 465 (SSL) veya 587 (STARTTLS)");
        // With a fixed sender the SMTP fields are read-only and the password row is never added.
        foreach (var id in new[] { "SmtpHost", "SmtpUser", "SmtpPort" }) fields[id].ReadOnly = settings.FixedSender;
        if (!settings.FixedSender)
        {
            panel.Controls.Add(new Label { Text = "SMTP şifresi (değişmiyorsa boş bırakın)", AutoSize = true });
            panel.Controls.Add(smtpPassword);
        }
        var mail = new FlowLayoutPanel { AutoSize = true };
        Button("E-posta ayarlarını eşitle", mail, () => Run(RefreshMailProfile));
        Button("E-posta bağlantısını test et", mail, async () => await Run(async ct =>
        {
            // The "health" call is the connection test; per the status text, no message is sent.
            await CompanyClient.Call(settings, "health", new(), ct);
            status.Text = "E-posta hesabına güvenli giriş başarılı. Mesaj gönderilmedi.";
        }));
        panel.Controls.Add(new Label()); panel.Controls.Add(mail);

        section("03  WhatsApp Web — API veya Business hesabı gerekmez");
        panel.Controls.Add(new Label { Text = "WhatsApp Web sekmesinden QR kodla giriş yapın. Önce dosya, ardından açıklama (en çok 1000 karakter), son olarak standart bilgilendirme ve kişisel iptal bağlantısı ayrı mesajlar halinde gönderilir. Belirsiz gönderimler otomatik tekrar denenmez. Kayıtlar ve geçmiş Windows hesabınıza bağlı şifrelenir.", AutoSize = true, MaximumSize = new Size(850, 0) });
        panel.SetColumnSpan(panel.Controls[panel.Controls.Count - 1], 2);

        section("04  Gönderim aralığı ve abonelik iptalleri");
        box("TenantName", "Bağlı firma"); fields["TenantName"].ReadOnly = true;
        box("CompanyCode", "Firma kodu (yalnızca çalışanlarınızla paylaşın)");
        fields["CompanyCode"].ReadOnly = true;
        var companyActions = new FlowLayoutPanel { AutoSize = true };
        Button("Firma oluştur / firma koduna bağlan", companyActions, ChangeCompany);
        Button("Güncellemeyi kontrol et", companyActions, () => CheckForUpdates(true));
        Button("Firma kodunu kopyala", companyActions, () =>
        {
            if (settings.CompanyCode.Length > 0) Clipboard.SetText(settings.CompanyCode);
            else status.Text = "Firmanızın özel koduyla bağlanarak kodu burada kaydedebilirsiniz.";
            return Task.CompletedTask;
        });
        panel.Controls.Add(new Label()); panel.Controls.Add(companyActions);
        var rateHelp = new Label { AutoSize = true, MaximumSize = new Size(850, 0), Text = "Aynı kullanıcının WhatsApp gönderimleri arasında 63–180 saniye, e-postaları arasında 5–15 saniye beklenir. E-posta sağlayıcınızın kendi sınırları ayrıca geçerlidir. Abonelik iptalleri ve önceki gönderimler bağlı cihazlarda kontrol edilir. Sunucuya ulaşılamazsa gönderim başlamaz." };
        panel.Controls.Add(rateHelp); panel.SetColumnSpan(rateHelp, 2);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10) };
        Button("Ayarları kaydet", footer, SaveAllSettings);
        page.Controls.Add(panel); page.Controls.Add(footer);
        busyControls.Add(panel);
    }

    /// <summary>
    /// Runs one cancellable job at a time. If work is already set, the call returns at once without
    /// running the action, so a second click during a job is ignored. Cancellation, session expiry
    /// and other failures end as status messages, and silent suppresses the message boxes. The
    /// finally block always re-enables the controls and both grids, reloads records and reapplies
    /// plan limits.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action, bool silent = false)
    {
        if (work != null) return;
        work = new CancellationTokenSource(); foreach (var control in busyControls) control.Enabled = false; grid.Enabled = false; recordsGrid.Enabled = false;
        try { await action(work.Token); }
        catch (OperationCanceledException) { status.Text = "İşlem durduruldu veya bağlantı zaman aşımına uğradı. Mevcut sonuçlar korundu."; }
        catch (MiningSessionExpiredException ex) { status.Text = ex.Message; if (!silent) LocalizedMessageBox.Show(ex.Message, "RenteVel"); }
        catch (Exception ex) { status.Text = "Sunucuya ulaşılamadı veya işlem tamamlanamadı; son kayıtlar gösteriliyor."; if (!silent) LocalizedMessageBox.Show(ex is HttpRequestException ? "Bağlantı kurulamadı. İnternet erişimini kontrol edin." : ex.Message, "RenteVel"); }
        finally { work.Dispose(); work = null; foreach (var control in busyControls) control.Enabled = true; grid.Enabled = true; recordsGrid.Enabled = true; map.Enabled = true; web.Enabled = true; RefreshRecords(); ApplyEntitlementUi(); }
    }

    /// <summary>
    /// Scans the map browser for businesses and adds them to rows, checking the demo discovery
    /// allowance before and during the scan.
    /// </summary>
    private Task Search(bool more) => Run(async ct =>
    {
        await MiningAccount.Refresh(settings, ct);
        var entitlement = MiningAccount.Entitlement;
        // A demo account with no discovery left is stopped before the browser opens.
        if (entitlement is { Tier: "free", DiscoveryRemaining: 0 })
            throw new InvalidOperationException("Bu cihazın 5 işletmelik demo hakkı doldu. Devam etmek için siteden paket seçin.");
        await EnsureMap();
        var browser = new BrowserAutomation(map);
        tabs.SelectedTab = mapPage;
        // A new search clears rows and loads the search page; with more set, the current rows and
        // page are kept and scanning continues from where the map is.
        if (!more)
        {
            var url = BrowserAutomation.SearchUrl(provider.Text, query.Text, province.Text, district.Text);
            rows.Clear();
            status.Text = "Arama sayfası açılıyor…";
            await browser.Navigate(url, ct);
        }

        map.Enabled = false;
        // The goal is limit more rows than are held now: with 12 rows and limit 20, the scan stops
        // at 32.
        var target = rows.Count + (int)limit.Value;
        var idle = 0;
        // At most 40 passes, each after a 1.2-second pause; five passes in a row without a new row
        // also end the scan.
        for (var pass = 0; pass < 40 && rows.Count < target && idle < 5; pass++)
        {
            await Task.Delay(1200, ct);
            var visible = await browser.ReadMap(ct);
            var before = rows.Count;
            // Up to 100 visible cards go to the "discover" call per pass; only the records it
            // returns are merged, and merging stops once the target is reached.
            var discovered = await CompanyClient.Call(settings, "discover", new() { ["records"] = visible.Take(100).ToList() }, ct);
            foreach (var row in JsonSerializer.Deserialize<List<Business>>(discovered.GetProperty("records").GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new())
            {
                if (rows.Count >= target) break;
                Merge(row);
            }
            entitlement = MiningAccount.Entitlement;
            // Reading the entitlement again after each pass stops the scan as soon as the demo
            // allowance reaches zero.
            if (entitlement is { Tier: "free", DiscoveryRemaining: 0 }) break;
            // The idle counter resets whenever a pass added at least one row.
            idle = rows.Count == before ? idle + 1 : 0;
            status.Text = $"{rows.Count} işletme belleğe alındı • Web sonuçları taranıyor…";
            await browser.ScrollMap(ct);
        }

        if (rows.Count == 0) throw new InvalidOperationException("İşletme kartı okunamadı. Harita tarayıcısındaki doğrulama, çerez veya arama ekranını kontrol edin.");

        // Rows still missing a phone or website are opened one by one in Enrich after the scan.
        var missingDetails = rows.Where(x => x.Phone.Length == 0 || x.Website.Length == 0).ToList();
        if (missingDetails.Count > 0) await Enrich(missingDetails, ct);
        tabs.SelectedIndex = 0;
        status.Text = $"{rows.Count} işletme • Sonuçlar yalnızca bellekte. Gönderilecek işletmeleri seçin.";
    });

    /// <summary>
    /// Reduces a map link to scheme, host and path without query, fragment or trailing slash, so
    /// links to one place that differ only in those parts compare equal. Text that is not an
    /// absolute URI is returned unchanged.
    /// </summary>
    private static string MapKey(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path).TrimEnd('/') : url;

    /// <summary>
    /// Deduplicates on Source plus MapKey. New rows are hydrated from saved records and given a
    /// subscription status before being added. For an existing row, only non-empty phone, website
    /// and address values overwrite, so a sparser re-read never erases data.
    /// </summary>
    private void Merge(Business row)
    {
        var existing = rows.FirstOrDefault(x => x.Source == row.Source && MapKey(x.MapUrl) == MapKey(row.MapUrl));
        if (existing == null)
        {
            records?.Hydrate(row);
            SetSubscriptionStatus(row);
            rows.Add(row);
        }
        else
        {
            if (row.Phone.Length > 0) existing.Phone = row.Phone;
            if (row.Website.Length > 0) existing.Website = row.Website;
            if (row.Address.Length > 0) existing.Address = row.Address;
        }
        grid.Refresh();
    }

    /// <summary>
    /// Starts initialization on the first call and returns the same task afterwards.
    /// </summary>
    private Task EnsureMap() => mapInitialization ??= InitializeMap();

    /// <summary>
    /// The map browser uses a private-mode profile under the settings folder. Dev tools are off and
    /// new-window requests are marked handled, so pop-ups do not leave the embedded view. On
    /// failure, mapInitialization is cleared before the error is thrown.
    /// </summary>
    private async Task InitializeMap()
    {
        try
        {
            map.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(SettingsStore.Folder, "MapBrowser"),
                IsInPrivateModeEnabled = true,
                ProfileName = "Search"
            };
            await map.EnsureCoreWebView2Async();
            map.CoreWebView2.Settings.AreDevToolsEnabled = false;
            map.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; };
        }
        catch
        {
            mapInitialization = null;
            throw new InvalidOperationException("Harita tarayıcısı açılamadı. Microsoft Edge WebView2 Runtime kurulu olmalıdır.");
        }
    }

    /// <summary>
    /// Opens each target's map page to read phone, website and address, then returns the browser to
    /// the list it was on.
    /// </summary>
    private async Task Enrich(List<Business> targets, CancellationToken ct)
    {
        await EnsureMap();
        var browser = new BrowserAutomation(map);
        tabs.SelectedTab = mapPage;
        map.Enabled = false;
        // Remembers the current list page so the finally block can navigate back to it.
        var returnUrl = map.Source?.AbsoluteUri;
        try
        {
            foreach (var row in targets)
            {
                ct.ThrowIfCancellationRequested();
                // Rows whose map link is not absolute, or not an origin accepted by
                // BrowserAutomation.MapOrigin, are skipped without a message.
                if (!Uri.TryCreate(row.MapUrl, UriKind.Absolute, out var mapUrl) || !BrowserAutomation.MapOrigin(mapUrl)) continue;
                status.Text = row.Name + " • İletişim bilgileri okunuyor…";
                await browser.Navigate(row.MapUrl, ct);
                // Up to 10 reads 600 ms apart, about 6 seconds per business, waiting for a card
                // whose MapKey matches; if none appears the row stays as it was.
                for (var i = 0; i < 10; i++)
                {
                    await Task.Delay(600, ct);
                    var result = (await browser.ReadMap(ct)).FirstOrDefault(x => MapKey(x.MapUrl) == MapKey(row.MapUrl));
                    if (result != null) { Merge(result); break; }
                }
            }
        }
        finally
        {
            // The return navigation is skipped after a stop and for pages outside the map origin.
            if (!ct.IsCancellationRequested && returnUrl != null && BrowserAutomation.MapOrigin(new Uri(returnUrl)))
                await browser.Navigate(returnUrl, ct);
        }
    }

    /// <summary>
    /// Scans the websites of ticked rows for e-mail addresses and records the outcome of each in
    /// the row status.
    /// </summary>
    private Task FindEmails(bool fromRecords = false) => Run(async ct =>
    {
        grid.EndEdit(); recordsGrid.EndEdit();
        var selected = (fromRecords ? savedRows : rows).Where(x => x.Selected).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("Toplu seç düğmesini kullanın veya Seç sütunundan işletmeleri tek tek işaretleyin.");
        // Rows without a website get a skip status and are left out; if none remain, the job ends
        // without scanning.
        foreach (var skipped in selected.Where(x => string.IsNullOrWhiteSpace(x.Website))) skipped.Status = "Web sitesi yok; atlandı";
        var targets = selected.Where(x => !string.IsNullOrWhiteSpace(x.Website)).ToList();
        if (targets.Count == 0)
        {
            grid.Refresh();
            status.Text = "Seçilen işletmelerin web sitesi yok; taranacak adres bulunamadı.";
            return;
        }

        var completed = 0;
        var found = 0;
        foreach (var row in targets)
        {
            ct.ThrowIfCancellationRequested();
            row.Status = "Ana sayfa ve iletişim sayfaları taranıyor…";
            grid.Refresh();
            try
            {
                // The progress callback shows completed + 1 as the current position, e.g. "3/8"
                // while the third of eight sites is read.
                var result = await WebsiteEmail.FindDetailed(row.Website, ct,
                    detail => status.Text = $"{completed + 1}/{targets.Count} • {row.Name} • {detail}");
                if (result.Emails.Count > 0)
                {
                    // Found addresses are joined with "; " and their sources listed one per line
                    // as "key — value", the format ChooseEmail splits and displays.
                    row.FoundEmails = string.Join("; ", result.Emails);
                    row.EmailSources = string.Join("\n", result.Sources.Select(x => x.Key + " — " + x.Value));
                    row.Status = result.Emails.Count + " e-posta bulundu"
                        + (result.FailedPages > 0 ? "; bazı sayfalar okunamadı" : "; kontrol edin");
                    found++;
                }
                else
                {
                    // With no address found: zero pages read means the site could not be read;
                    // otherwise the status tells whether failed pages made the scan partial.
                    row.Status = result.PagesRead == 0
                        ? "Web sitesi okunamadı"
                        : result.FailedPages > 0 ? "E-posta bulunamadı; tarama kısmi" : "Taranan sayfalarda e-posta yok";
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                row.Status = "E-posta taraması durduruldu";
                grid.Refresh();
                throw;
            }
            catch
            {
                row.Status = "Web sitesi okunamadı";
            }

            // Rows that already exist as saved records are synced at once so the found addresses
            // reach the shared store.
            if (row.RecordId.Length > 0 && records != null)
                await CompanyClient.Sync(settings, records, ct, [row]);
            completed++;
            grid.Refresh();
            recordsGrid.Refresh();
        }

        // Example: 10 ticked, 7 with a website, 3 with addresses gives 7 scanned, 3 found and 3
        // skipped.
        status.Text = $"{completed} işletme tarandı; {found} işletmede e-posta bulundu. {selected.Count - targets.Count} web sitesi olmayan işletme atlandı. Adresler yalnızca bellekte.";
    });

    /// <summary>
    /// Sends the campaign to ticked rows on one channel, then handles the e-mail fallback and the
    /// unsubscribed recipients.
    /// </summary>
    private Task Send(bool whatsapp, bool fromRecords = false) => Run(async ct =>
    {
        grid.EndEdit(); recordsGrid.EndEdit();
        var targets = (fromRecords ? savedRows : rows).Where(x => x.Selected).ToList();
        if (targets.Count == 0 || records == null) throw new InvalidOperationException("Gönderim yapılacak işletmeleri seçin.");
        if (string.IsNullOrWhiteSpace(settings.Description)) throw new InvalidOperationException("Önce tanıtım açıklamasını kaydedin.");
        // Works on a JSON round-trip copy of settings, so saving settings mid-run cannot change
        // the campaign, and the per-claim unsubscribe link written into it never touches the saved
        // settings.
        var campaign = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(settings))!;
        sendResult.Visible = true; sendResult.Text = "Gönderim işlemi sürüyor. Sonuç burada gösterilecek.";

        var deferred = new List<DeferredRecipient>();
        // One batch id ties together every send and skip of this run, including the fallback and
        // override passes.
        var batch = Guid.NewGuid().ToString("N");
        await SendBatch(whatsapp, targets, campaign, ct, deferred, batch);
        if (whatsapp)
        {
            // After a WhatsApp batch, rows whose WhatsApp number is unusable but which have both
            // consents and an e-mail address get the campaign by e-mail in the same batch, and
            // both summaries are joined.
            var fallback = targets.Where(x => Services.WhatsAppUnavailable(x).Length > 0 && x.WhatsAppConsent && x.EmailConsent && Services.HasEmail(x)).ToList();
            if (fallback.Count > 0)
            {
                var waSummary = sendResult.Text;
                await SendBatch(false, fallback, campaign, ct, deferred, batch);
                sendResult.Text = waSummary + "\nWhatsApp bilgisi olmayanlar için " + sendResult.Text;
            }
        }

        if (deferred.Count > 0)
        {
            // A stop pressed during the batches ends the job here instead of opening the dialog.
            ct.ThrowIfCancellationRequested();
            var unsubscribedSummary = ConfirmUnsubscribed(deferred);
            if (unsubscribedSummary != null)
            {
                var completedSummary = sendResult.Text;
                var exceptionSummaries = new List<string>();
                // With a reason, each channel group is retried once with the override and a
                // throwaway deferred list, so nothing is deferred again; without a reason, every
                // deferred channel is logged as "unsubscribed".
                foreach (var group in deferred.GroupBy(x => x.WhatsApp))
                {
                    await SendBatch(group.Key, group.Select(x => x.Business).ToList(), campaign, ct, new(), batch, unsubscribedSummary);
                    exceptionSummaries.Add(sendResult.Text);
                }
                sendResult.Text = completedSummary + "\nOperatör istisnası: " + string.Join(" • ", exceptionSummaries);
            }
            else
            {
                foreach (var item in deferred) await RecordSkip(campaign, item.Business, item.WhatsApp, "unsubscribed", batch, ct);
                sendResult.Text += $"\n{deferred.Count} kanal/alıcı abonelikten çıktığı için atlandı.";
            }
        }

        // A final sync pulls the updated counters and preferences into the records.
        await SyncSubscriptions(campaign, ct);
        status.Text = "Toplu gönderim işlemi tamamlandı. Ayrıntılar Kayıtlar ve Gönderim geçmişinde.";
    });

    /// <summary>
    /// Sends one channel to a list of rows. Unusable rows are logged as skips first; each remaining
    /// row is then checked for an opt-out and consent, claimed through CompanyClient.Call, sent,
    /// and finished or cancelled. A failure on any row stops the whole batch after its claim is
    /// settled. Opted-out rows go to deferred for the caller unless overrideReason is given.
    /// </summary>
    private async Task SendBatch(bool whatsapp, List<Business> targets, Settings campaign, CancellationToken ct, List<DeferredRecipient> deferred, string batch, string? overrideReason = null)
    {
        await MiningAccount.Refresh(campaign, ct);
        MiningAccount.RequireChannel(whatsapp);
        if (records == null) throw new InvalidOperationException("Kayıt deposu açılamadı.");
        var activeTargets = new List<Business>();
        foreach (var row in targets)
        {
            // An empty string means the row can be sent on this channel; anything else is the
            // reason it cannot.
            var unavailable = whatsapp ? Services.WhatsAppUnavailable(row) : (Services.HasEmail(row) ? "" : "Geçerli e-posta adresi yok; e-posta gönderilemedi");
            if (unavailable.Length == 0) activeTargets.Add(row);
            else
            {
                row.Status = unavailable;
                // Reason codes: missing_email for e-mail; for WhatsApp, missing_wa when the phone
                // is blank, landline when Services.IsTurkishLandline matches, otherwise
                // invalid_wa.
                await RecordSkip(campaign, row, whatsapp, !whatsapp ? "missing_email" : string.IsNullOrWhiteSpace(row.Phone) ? "missing_wa" : Services.IsTurkishLandline(row.Phone) ? "landline" : "invalid_wa", batch, ct);
                await CompanyClient.Sync(campaign, records, ct, [row]);
            }
        }

        // Attachment bytes and campaign id are computed once per batch; description is kept
        // because campaign.Description is restored before each send.
        var bytes = CompanyClient.Attachment(campaign);
        var campaignId = CompanyClient.Campaign(campaign, bytes);
        var description = campaign.Description;
        // Syncing before the loop makes the Blocked checks use the latest preferences.
        await SyncSubscriptions(campaign, ct);
        if (whatsapp && activeTargets.Count > 0)
        {
            await ShowWeb();
            if (!webReady) throw new InvalidOperationException("WhatsApp Web açılamadı.");
            // The browser view is disabled during automated sending so user input cannot
            // interfere; ConfirmExistingChat re-enables it only while it waits for a decision.
            web.Enabled = false;
        }

        var channel = whatsapp ? "wa" : "email";
        var sentRows = new HashSet<Business>();
        var count = 0;
        foreach (var row in activeTargets)
        {
            // Each row gets its own automation object that writes its phase into the row status
            // and asks ConfirmExistingChat when an earlier chat is found.
            var browser = new BrowserAutomation(web, phase =>
            {
                row.Status = phase;
                status.Text = row.Name + " • " + phase;
                grid.Refresh(); recordsGrid.Refresh();
            }, () => ConfirmExistingChat(row, ct));
            ct.ThrowIfCancellationRequested();
            // Opted-out recipients are deferred for the end-of-run dialog, at most once per row
            // and channel, unless this pass already carries an override reason.
            if (Subscriptions.Blocked(campaign, records, row, channel) && overrideReason == null)
            {
                row.Status = whatsapp ? "Tekrar WhatsApp mesajı gönderilmesini istemiyor" : "Tekrar mail gönderilmesini istemiyor";
                if (!deferred.Any(x => ReferenceEquals(x.Business, row) && x.WhatsApp == whatsapp)) deferred.Add(new(row, whatsapp));
                await CompanyClient.Sync(campaign, records, ct, [row]);
                continue;
            }
            if (!(whatsapp ? row.WhatsAppConsent : row.EmailConsent))
            {
                row.Status = "İletişim izni yok; atlandı";
                await RecordSkip(campaign, row, whatsapp, "no_consent", batch, ct);
                await CompanyClient.Sync(campaign, records, ct, [row]);
                continue;
            }
            // attempt holds the claim id until it is settled, and mayHaveSent turns true at the
            // first point a message could have left; together they decide in catch and finally
            // whether the claim is cancelled, marked uncertain or left as it is.
            string? attempt = null;
            var mayHaveSent = false;
            try
            {
                JsonElement claim;
                // Repeats the claim until it is granted, refused, or a resolved uncertain attempt
                // allows a fresh claim.
                while (true)
                {
                    claim = await CompanyClient.Call(campaign, "claim", new()
                    {
                        ["channel"] = channel,
                        ["record"] = row,
                        ["campaign"] = campaignId,
                        ["allowRepeat"] = whatsapp || campaign.AllowRepeat,
                        ["overrideUnsubscribe"] = overrideReason != null,
                        ["overrideReason"] = overrideReason ?? "",
                        ["overrideRecipient"] = Subscriptions.Recipient(row, channel),
                        ["overrideRevision"] = records.PreferenceRevision(Subscriptions.Token(campaign, channel, Subscriptions.Recipient(row, channel)))
                    }, ct);
                    // When an earlier WhatsApp attempt is uncertain and resolvable, the user may
                    // mark it Partial (the default button is No), after which the claim is
                    // requested again.
                    if (whatsapp && claim.TryGetProperty("reason", out var reason) && reason.GetString() == "uncertain"
                        && claim.TryGetProperty("canResolve", out var canResolve) && canResolve.GetBoolean()
                        && LocalizedMessageBox.Show(this, row.Name + "\n\nÖnceki gönderimin tamamlandığı doğrulanamadı. Bazı mesajlar ulaşmış olabilir. Yeniden denerseniz aynı içerik tekrar gönderilebilir.\n\nÖnceki denemeyi kısmi olarak kaydedip yeniden denemek ister misiniz? Göndermeden önce sohbeti inceleyip devam etmeniz istenecek.", "Yeniden gönderim onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    {
                        await CompanyClient.Call(campaign, "resolve", new() { ["id"] = claim.GetProperty("attemptId").GetString()!, ["outcome"] = "Partial" }, ct);
                        continue;
                    }
                    // Any status other than wait ends the loop. A wait counts down the given
                    // seconds clamped to 1 to 180, so 300 waits 180 and 0 waits 1, then claims
                    // again.
                    if (claim.GetProperty("status").GetString() != "wait") break;
                    var seconds = Math.Clamp(claim.GetProperty("seconds").GetInt32(), 1, 180);
                    for (var remaining = seconds; remaining > 0; remaining--)
                    {
                        status.Text = $"{row.Name} • Şirket gönderim sırasında {remaining} saniye bekleniyor…";
                        await Task.Delay(1000, ct);
                    }
                }
                // Refused claims show the returned message; an unsubscribed refusal is deferred
                // and logged as a skip.
                if (claim.GetProperty("status").GetString() != "claimed")
                {
                    row.Status = claim.GetProperty("message").GetString()!;
                    if (claim.TryGetProperty("reason", out var reason) && reason.GetString() == "unsubscribed")
                    {
                        if (overrideReason == null && !deferred.Any(x => ReferenceEquals(x.Business, row) && x.WhatsApp == whatsapp))
                            deferred.Add(new(row, whatsapp));
                        await RecordSkip(campaign, row, whatsapp, "unsubscribed", batch, ct);
                    }
                    continue;
                }
                attempt = claim.GetProperty("id").GetString();
                // Each claim supplies its own unsubscribe link, written into the campaign copy
                // before the message is built.
                campaign.UnsubscribeLink = claim.GetProperty("link").GetString()!;
                campaign.Description = description;
                if (whatsapp)
                {
                    // PrepareWhatsApp and CheckHistory return an empty string when ready; any
                    // other text is the reason to skip, and continue lets finally cancel the
                    // still-open claim.
                    var response = await browser.PrepareWhatsApp(row, campaign, ct);
                    if (response.Length > 0) { row.Status = response; continue; }
                    var historyReason = await browser.CheckHistory(ct);
                    if (historyReason.Length > 0) { row.Status = historyReason; continue; }
                    // "begin" must answer started before send is clicked; on refusal attempt is
                    // cleared, so finally sends no cancel.
                    var begin = await CompanyClient.Call(campaign, "begin", new() { ["id"] = attempt }, ct);
                    if (begin.GetProperty("status").GetString() != "started")
                    {
                        row.Status = begin.TryGetProperty("message", out var rejected) ? rejected.GetString()! : "Sunucu gönderimi onaylamadı; taslak gönderilmedi";
                        if (overrideReason == null && begin.TryGetProperty("reason", out var beginReason) && beginReason.GetString() == "unsubscribed")
                            deferred.Add(new(row, true));
                        attempt = null;
                        continue;
                    }
                    // Set before ClickSend, so a failure while clicking counts as possibly sent
                    // and is reported as Uncertain instead of cancelled.
                    mayHaveSent = true;
                    await browser.ClickSend(campaign, row, ct);
                    await CompanyClient.Call(campaign, "finish", new() { ["id"] = attempt, ["outcome"] = "Confirmed" }, ct);
                    row.Status = "WhatsApp gönderimi doğrulandı";
                }
                else
                {
                    // For e-mail the message goes out inside the "email" call, so mayHaveSent is
                    // set before it.
                    mayHaveSent = true;
                    var mail = await CompanyClient.Call(campaign, "email", new() { ["id"] = attempt, ["subject"] = campaign.Subject, ["description"] = description,
                        ["attachment"] = Convert.ToBase64String(bytes), ["attachmentName"] = Path.GetFileName(campaign.Attachment) }, ct);
                    // A skip answer means nothing was sent; the claim is cleared and an
                    // unsubscribed reason is deferred.
                    if (mail.GetProperty("status").GetString() == "skip")
                    {
                        mayHaveSent = false; attempt = null;
                        row.Status = mail.GetProperty("message").GetString()!;
                        if (overrideReason == null && mail.TryGetProperty("reason", out var mailReason) && mailReason.GetString() == "unsubscribed")
                            deferred.Add(new(row, false));
                        continue;
                    }
                    // Only outcome Confirmed counts; anything else throws, which stops the batch
                    // and leaves the row marked uncertain.
                    if (mail.TryGetProperty("outcome", out var outcome) && outcome.GetString() == "Confirmed") row.Status = "E-posta sunucusu kabul etti";
                    else throw new InvalidOperationException("E-posta sonucu doğrulanamadı. Ortak geçmişi kontrol edin.");
                }
                attempt = null; count++; sentRows.Add(row);
            }
            catch
            {
                row.Status = mayHaveSent ? "Sonuç belirsiz; otomatik tekrar engellendi" : "Gönderim hazırlanamadı";
                sendResult.Text = $"{(whatsapp ? "WhatsApp" : "E-posta")} işlemi durdu • {count} gönderildi • {row.Status}";
                if (attempt != null && mayHaveSent && whatsapp)
                    try { await CompanyClient.Call(campaign, "finish", new() { ["id"] = attempt, ["outcome"] = "Uncertain" }, CancellationToken.None); } catch { }
                throw;
            }
            finally
            {
                // A claim that never reached the sending point is cancelled, also with
                // CancellationToken.None, so rows left through continue or an early failure do not
                // keep their claim.
                if (attempt != null && !mayHaveSent)
                    try { await CompanyClient.Call(campaign, "cancel", new() { ["id"] = attempt }, CancellationToken.None); } catch { }
                // During an e-mail pass, rows whose WhatsApp number is also unusable get that
                // reason prefixed to the status.
                if (!whatsapp && row.WhatsAppConsent && Services.WhatsAppUnavailable(row).Length > 0)
                    row.Status = Services.WhatsAppUnavailable(row) + " • " + row.Status;
                // The per-row sync is skipped after a stop, since the cancelled token would end it
                // anyway.
                if (!ct.IsCancellationRequested)
                    await CompanyClient.Sync(campaign, records, ct, [row]);
                grid.Refresh(); recordsGrid.Refresh();
            }
        }
        await SyncSubscriptions(campaign, ct);
        // The summary lists every target not in sentRows, whatever the reason it was left out.
        sendResult.Text = Services.SendSummary(whatsapp, count, targets.Where(row => !sentRows.Contains(row)));
        status.Text = "Gönderim işlemi tamamlandı. Sonuç ve atlanma nedenleri yukarıda.";
        // A message box appears only when nothing was sent, nothing was deferred and usable
        // targets existed.
        if (count == 0 && deferred.Count == 0 && activeTargets.Count > 0)
            LocalizedMessageBox.Show(this, sendResult.Text, "Gönderim sonucu", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Throws at the end when stop was pressed, so Send does not go on to the fallback or the
        // dialog.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Shows a banner above WhatsApp Web and waits until the user chooses to skip (false) or
    /// continue (true) for a recipient with an earlier chat.
    /// </summary>
    private async Task<bool> ConfirmExistingChat(Business row, CancellationToken ct)
    {
        tabs.SelectedTab = waPage;
        // RunContinuationsAsynchronously keeps the waiting send loop from resuming inside the
        // button click handler.
        var choice = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.FromArgb(255, 242, 204),
            Padding = new Padding(10)
        };
        var label = new Label
        {
            Text = row.Name + " • Önceki sohbet bulundu. Sohbeti inceleyin: aynı tanıtım varsa Atla, farklı kampanyaya devam edecekseniz Devam et.",
            AutoSize = true,
            MaximumSize = new Size(1050, 0)
        };
        panel.Controls.Add(label);
        panel.SetFlowBreak(label, true);

        var skip = new Button { Text = "Atla — gönderme", AutoSize = true };
        var resume = new Button { Text = "Devam et — yeni tanıtımı gönder", AutoSize = true };
        skip.Click += delegate { choice.TrySetResult(false); };
        resume.Click += delegate { choice.TrySetResult(true); };
        panel.Controls.Add(skip);
        panel.Controls.Add(resume);
        waPage.Controls.Add(panel);
        panel.BringToFront();
        // The view is enabled so the user can scroll and read the earlier chat.
        web.Enabled = true;
        ModernUi.Apply(panel);
        status.Text = "Önceki sohbet bulundu; kararınız bekleniyor. Sohbeti inceleyebilirsiniz.";

        // Stopping the job cancels the pending choice, so the await throws
        // OperationCanceledException; the registration is disposed when the method leaves.
        using var registration = ct.Register(() => choice.TrySetCanceled(ct));
        try
        {
            return await choice.Task;
        }
        finally
        {
            // The banner is always removed and the view disabled again, whichever way the wait
            // ended.
            waPage.Controls.Remove(panel);
            panel.Dispose();
            web.Enabled = false;
        }
    }

    /// <summary>
    /// Opens the WhatsApp tab and creates the WebView2 session on first use.
    /// </summary>
    private async Task ShowWeb()
    {
        // RequireChannel runs first, so a plan without WhatsApp throws before the tab opens.
        MiningAccount.RequireChannel(true);
        // After success, or while a start is in progress, later calls only switch to the tab.
        tabs.SelectedTab = waPage; if (webReady || webStarting) return;
        webStarting = true;
        try
        {
            // The session folder is separate per MiningAccount.BrowserScope, so each account keeps
            // its own WhatsApp Web login.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(SettingsStore.Folder, "WhatsAppSession-" + MiningAccount.BrowserScope));
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; };
            web.Source = new Uri("https://web.whatsapp.com");
            webReady = true;
        }
        catch { LocalizedMessageBox.Show("WhatsApp Web açılamadı. Microsoft Edge WebView2 Runtime kurulumunu ve bağlantınızı kontrol edin.", "WhatsApp Web"); }
        finally { webStarting = false; }
    }

    /// <summary>
    /// Opens a chat with the current search row's phone number for manual use.
    /// </summary>
    private async Task OpenChat()
    {
        if (grid.CurrentRow?.DataBoundItem is not Business row || row.Phone.Length == 0) throw new InvalidOperationException("Telefonu olan bir işletme satırını seçin.");
        var number = Services.NormalizePhone(row.Phone);
        // With a subscription link, preferences are synced first and a recipient who opted out of
        // WhatsApp is refused.
        if (records != null && settings.SubscriptionKey.Length > 0)
        {
            await SyncSubscriptions(settings, CancellationToken.None);
            if (Subscriptions.Blocked(settings, records, row, "wa")) throw new InvalidOperationException("Bu alıcı WhatsApp tanıtım aboneliğini iptal etmiş.");
        }
        await ShowWeb();
        if (webReady)
        {
            // Messages sent by hand from this chat are not claimed or counted, as the status text
            // tells the user.
            web.Source = new Uri("https://web.whatsapp.com/send?phone=" + number + "&text=");
            status.Text = "Sohbet açılıyor. Ortak kayıt ve sayaç için tanıtımları uygulamanın gönderim düğmelerinden başlatın; elle gönderim takip edilmez.";
        }
    }

    /// <summary>
    /// Applies language, theme and window size, and on the first call attaches the owner-draw tab
    /// painter and the display translation handlers.
    /// </summary>
    private void ApplyAppearance()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(800, 580);
        var screen = Screen.FromControl(this).WorkingArea;
        // The window is capped at 1420×900 and at the screen's working area; a 1366×728 working
        // area gives 1366×728.
        Size = new Size(Math.Min(1420, screen.Width), Math.Min(900, screen.Height));
        UiText.Language = settings.Language;
        ThemeColors.Mode = settings.Theme;
        ModernUi.Apply(this);
        if (!appearanceReady)
        {
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.ItemSize = new Size(168, 44);
            tabs.Padding = new Point(18, 8);
            // Owner-drawn tabs: the selected tab gets its own background, a 3-pixel accent strip
            // along the bottom and bold white text; the others use muted text.
            tabs.DrawItem += delegate(object? _, DrawItemEventArgs e)
            {
                var selected = e.Index == tabs.SelectedIndex;
                using var brush = new SolidBrush(selected ? ThemeColors.TabSelected : ThemeColors.Surface);
                e.Graphics.FillRectangle(brush, e.Bounds);
                if (selected)
                {
                    using var accent = new SolidBrush(ThemeColors.Accent);
                    e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
                }
                using var font = new Font("Segoe UI", 9.5f, selected ? FontStyle.Bold : FontStyle.Regular);
                TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, font, e.Bounds, selected ? Color.White : ThemeColors.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            // Status and SubscriptionStatus are translated only for display; the bound objects
            // keep the Turkish texts that HighlightSubscription and ShowSubscriptions search in.
            foreach (var table in new[] { grid, recordsGrid })
                table.CellFormatting += (_, e) =>
                {
                    if (e.ColumnIndex >= 0 && table.Columns[e.ColumnIndex].DataPropertyName is "Status" or "SubscriptionStatus" && e.Value is string text)
                        e.Value = UiText.T(text);
                };
            appearanceReady = true;
        }
        tabs.Invalidate();
    }

    /// <summary>
    /// Builds the records tab over savedRows and its actions for sending, syncing, history and
    /// preferences.
    /// </summary>
    private void BuildRecords()
    {
        tabs.TabPages.Add(recordsPage);
        recordsGrid.Dock = DockStyle.Fill; recordsGrid.DataSource = savedRows; recordsGrid.AutoGenerateColumns = false;
        recordsGrid.AllowUserToAddRows = false; recordsGrid.AllowUserToDeleteRows = false; recordsGrid.RowHeadersVisible = false;
        // Columns use fixed widths with auto-sizing off, so the wide table scrolls horizontally.
        recordsGrid.BackgroundColor = Color.White; recordsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (var (property, label, width) in new[] { ("Selected","Seç",45),("Name","Firma adı",200),("Phone","Numara",135),("Email","E-posta",190),("Website","Web sitesi",180),("Address","Adres",230),("EmailContacted","Daha önce iletişim (E-posta)",170),("WhatsAppContacted","WhatsApp",85),("EmailCount","E-posta sayısı",95),("WhatsAppCount","WhatsApp sayısı",105),("TotalSent","Toplam tanıtım",105),("SentWhatsAppNumbers","WhatsApp gönderilen numaralar",210),("SentEmailAddresses","E-posta gönderilen adresler",250),("SubscriptionStatus","Abonelik durumu",210),("EmailConsent","E-posta izni",95),("WhatsAppConsent","WhatsApp izni",100),("Status","Son durum",220) })
        {
            DataGridViewColumn column = property is "Selected" or "EmailContacted" or "WhatsAppContacted" or "EmailConsent" or "WhatsAppConsent" ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
            column.DataPropertyName = property; column.HeaderText = label; column.Width = width;
            // Only the tick, both consents and Email are editable in saved records.
            column.ReadOnly = property is not ("Selected" or "EmailConsent" or "WhatsAppConsent" or "Email");
            recordsGrid.Columns.Add(column);
        }
        recordsGrid.CurrentCellDirtyStateChanged += delegate { if (recordsGrid.IsCurrentCellDirty) recordsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Every edit except the selection tick stores a JSON copy of the row in pendingEdits;
        // changes raised while RefreshRecords rebuilds the list are ignored.
        recordsGrid.CellValueChanged += (_, e) =>
        {
            if (refreshingRecords || e.RowIndex < 0 || e.ColumnIndex < 0 || recordsGrid.Columns[e.ColumnIndex].DataPropertyName == "Selected") return;
            if (recordsGrid.Rows[e.RowIndex].DataBoundItem is Business edited)
            {
                pendingEdits[edited.RecordId] = JsonSerializer.Deserialize<Business>(JsonSerializer.Serialize(edited))!;
                status.Text = "Değişiklik hazır. Satırı seçip Seçilen değişiklikleri kaydet düğmesine basın.";
            }
        };
        recordsGrid.CellFormatting += HighlightSubscription;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10) };
        Button("Toplu seç", actions, () => { foreach (var row in savedRows) row.Selected = true; recordsGrid.Refresh(); return Task.CompletedTask; });
        Button("Seçimi kaldır", actions, () => { foreach (var row in savedRows) row.Selected = false; recordsGrid.Refresh(); return Task.CompletedTask; });
        Button("Toplu WhatsApp seç", actions, () => SelectContactPermission(true, true));
        Button("Toplu mail seç", actions, () => SelectContactPermission(false, true));
        Button("Ortak kayıtları yenile", actions, () => Run(ct => SyncSubscriptions(settings, ct)));
        // Only ticked rows are synced and have their pending edits dropped; edited rows that are
        // not ticked stay pending.
        Button("Seçilen değişiklikleri kaydet", actions, () => Run(async ct =>
        {
            recordsGrid.EndEdit();
            var selected = savedRows.Where(x => x.Selected).ToList();
            if (records != null && selected.Count > 0)
            {
                await CompanyClient.Sync(settings, records, ct, selected);
                foreach (var row in selected) pendingEdits.Remove(row.RecordId);
            }
        }));
        Button("Cihazlar", actions, ShowDevices);
        Button("Gönderim geçmişi", actions, ShowHistory);
        Button("Abonelikler", actions, ShowSubscriptions);
        Button("E-postaları bul", actions, () => FindEmails(true));
        Button("E-posta adresini seç", actions, () => ChooseEmail(true));
        Button("E-posta gönder", actions, () => Send(false, true));
        Button("WhatsApp gönder", actions, () => Send(true, true));
        Button("Durdur", actions, () => { work?.Cancel(); return Task.CompletedTask; }, false);
        var note = new Label { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(12, 8, 0, 0), Text = "Sayaçlar yalnızca doğrulanmış gönderimleri içerir; alıcının okuduğunu göstermez. Ayrıntılar için Gönderim geçmişi’ni açın.\nİptal tercihleri kanal bazındadır. Yeniden abonelik yalnızca alıcının kişisel bağlantısından verdiği izinle açılır." };
        recordsPage.Controls.Add(recordsGrid); recordsPage.Controls.Add(actions); recordsPage.Controls.Add(note);
        // Opening the records tab while idle reloads the local list at once and then syncs when a
        // subscription key exists.
        tabs.SelectedIndexChanged += async (_, _) =>
        {
            if (!ReferenceEquals(tabs.SelectedTab, recordsPage) || work != null) return;
            RefreshRecords();
            if (settings.SubscriptionKey.Length > 0) await Run(ct => SyncSubscriptions(settings, ct));
        };
        RefreshRecords();
    }

    /// <summary>
    /// Writes the ticked search rows to the shared records and reloads the records list.
    /// </summary>
    private Task SaveSelected() => Run(async ct =>
    {
        grid.EndEdit();
        var targets = rows.Where(x => x.Selected).ToList();
        if (targets.Count == 0 || records == null) throw new InvalidOperationException("Kaydedilecek firmaları seçin.");
        await CompanyClient.Sync(settings, records, ct, targets);
        RefreshRecords();
        status.Text = $"{targets.Count} firma şirket kayıtlarına kaydedildi.";
    });

    /// <summary>
    /// Shows the account's devices. The sync timer is paused while the dialog is open and restarted
    /// afterwards unless a new login is needed.
    /// </summary>
    private async Task ShowDevices()
    {
        syncTimer.Stop();
        try
        {
            var authenticated = MiningAccount.SessionToken.Length > 0;
            // Without a session, the list holds only this machine, built locally, with the product
            // version cut at its first '+'.
            var devices = authenticated
                ? await MiningAccount.Devices(CancellationToken.None)
                : new List<MiningSessionDevice>
                {
                    new()
                    {
                        Id = CompanyClient.DeviceId,
                        Name = Environment.MachineName,
                        Version = Application.ProductVersion.Split('+')[0],
                        LastSeenUtc = DateTimeOffset.UtcNow,
                        IsCurrent = true
                    }
                };
            using var dialog = new MiningDevicesDialog(
                devices,
                authenticated,
                MiningAccount.Devices,
                MiningAccount.RevokeOtherDevices);
            dialog.ShowDialog(this);
        }
        finally
        {
            if (!IsDisposed && !MiningAccount.RequiresLogin) syncTimer.Start();
            ApplyEntitlementUi();
        }
    }
    /// <summary>
    /// Sets the opt-out text of a row. Without a store or subscription key it shows a fixed notice.
    /// Otherwise each channel's preference is looked up by its token, and true means the recipient
    /// opted out; a lookup error on one channel is ignored so the other still shows. The opt-out
    /// texts contain "istemiyor", which HighlightSubscription and ShowSubscriptions match.
    /// </summary>
    private void SetSubscriptionStatus(Business row)
    {
        if (records == null || settings.SubscriptionKey.Length == 0)
        {
            row.SubscriptionStatus = "Abonelik bağlantısı kurulmadı";
            return;
        }
        var ended = new List<string>();
        foreach (var channel in new[] { "email", "wa" })
        {
            try
            {
                if (records.Preference(Subscriptions.Token(settings, channel, Subscriptions.Recipient(row, channel))) == true)
                    ended.Add(channel == "wa" ? "Tekrar WhatsApp mesajı gönderilmesini istemiyor" : "Tekrar mail gönderilmesini istemiyor");
            }
            catch { }
        }
        row.SubscriptionStatus = ended.Count > 0 ? string.Join(" • ", ended) : "Son eşitlemede iptal yok";
    }

    /// <summary>
    /// Reloads savedRows from the store while keeping ticks and unsaved edits.
    /// </summary>
    private void RefreshRecords()
    {
        // Returns at once if a rebuild is already running.
        if (refreshingRecords) return;
        refreshingRecords = true;
        try
        {
            // Ticks are remembered by RecordId, since the reloaded rows are new objects.
            var selected = savedRows.Where(x => x.Selected).Select(x => x.RecordId).ToHashSet();
            // List change events are suspended during the rebuild and raised once through
            // ResetBindings.
            savedRows.RaiseListChangedEvents = false;
            savedRows.Clear();
            foreach (var row in records?.List() ?? [])
            {
                if (pendingEdits.TryGetValue(row.RecordId, out var edit))
                {
                    // Preserve the user's unsaved change when an automatic subscription sync refreshes the grid.
                    row.Email = edit.Email;
                    row.EmailConsent = edit.EmailConsent;
                    row.WhatsAppConsent = edit.WhatsAppConsent;
                }
                row.Selected = selected.Contains(row.RecordId);
                SetSubscriptionStatus(row);
                savedRows.Add(row);
            }
            savedRows.RaiseListChangedEvents = true;
            savedRows.ResetBindings();
            // Search rows are hydrated again so their saved-record data and opt-out status match
            // the store.
            foreach (var row in rows) { records?.Hydrate(row); SetSubscriptionStatus(row); }
            grid.Refresh(); recordsGrid.Refresh();
        }
        finally { savedRows.RaiseListChangedEvents = true; refreshingRecords = false; }
    }

    /// <summary>
    /// Tints every cell of a row whose raw status contains the opt-out wording.
    /// </summary>
    private void HighlightSubscription(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (sender is DataGridView table && e.RowIndex >= 0 && table.Rows[e.RowIndex].DataBoundItem is Business row
            && row.SubscriptionStatus.Contains("istemiyor"))
            e.CellStyle.BackColor = Color.FromArgb(255, 231, 226);
    }

    /// <summary>
    /// Runs a full sync (a null record list) and reloads the records. It throws without a store, so
    /// sends and the sync timer stop instead of working with stale preferences.
    /// </summary>
    private async Task SyncSubscriptions(Settings campaign, CancellationToken ct)
    {
        if (records == null) throw new InvalidOperationException("Kayıt deposu açılamadı.");
        status.Text = "Abonelik iptalleri sunucudan kontrol ediliyor…";
        await CompanyClient.Sync(campaign, records, ct, null);
        RefreshRecords();
        // The profile is re-read only when the entitlement's tier or owner flag changed since the
        // last read.
        await RefreshAccountProfileIfChanged(ct);
        status.Text = $"Ortak kayıtlar güncel • {records.Devices().Count} cihaz • Bu cihaz: {Environment.MachineName}";
    }

    private Task ImportSubscription()
    {
        using var dialog = new OpenFileDialog { Filter = "Abonelik bağlantısı|*.json" };
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            var value = JsonSerializer.Deserialize<Settings>(File.ReadAllText(dialog.FileName)) ?? throw new InvalidDataException("Bağlantı dosyası okunamadı.");
            Subscriptions.Validate(value);
            records?.ValidateService(Subscriptions.Fingerprint(value));
            fields["SubscriptionUrl"].Text = value.SubscriptionUrl;
            fields["SubscriptionKey"].Text = value.SubscriptionKey;
            status.Text = "Abonelik bağlantısı alındı. Ayarları kaydet düğmesine basın.";
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A non-empty subscription key is validated and checked against the store's service
    /// fingerprint; a key that was set may not be cleared.
    /// </summary>
    private void ValidateUpdatedSettings(Settings updated)
    {
        if (updated.SubscriptionKey.Length > 0)
        {
            Subscriptions.Validate(updated);
            records?.ValidateService(Subscriptions.Fingerprint(updated));
            return;
        }
        if (settings.SubscriptionKey.Length > 0)
            throw new InvalidOperationException("Abonelik geçmişini korumak için bağlantı anahtarını silmeyin.");
    }
    /// <summary>
    /// Shows the send attempts of the current saved record and lets the user settle uncertain ones.
    /// </summary>
    private Task ShowHistory()
    {
        if (recordsGrid.CurrentRow?.DataBoundItem is not Business row || records == null) throw new InvalidOperationException("Geçmişini görmek istediğiniz firmayı seçin.");
        using var dialog = new Form { Text = row.Name + " • Gönderim geçmişi", Size = new(1050, 520), StartPosition = FormStartPosition.CenterParent, Font = Font };
        var table = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        foreach (var (property, header) in new[] { ("StartedUtc","Zaman (UTC)"), ("Channel","Kanal"), ("Recipient","Alıcı numarası / e-posta"), ("DeviceName","Gönderen cihaz"), ("UserId","Gönderen kullanıcı"), ("DisplayOutcome","Sonuç / istisna nedeni") })
            table.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header });
        table.DataSource = records.History(row.RecordId);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        var label = new Label { Text = "Belirsiz gönderimleri WhatsApp / e-posta hesabınızdan kontrol ettikten sonra işaretleyin.", AutoSize = true };
        panel.Controls.Add(label); panel.SetFlowBreak(label, true);
        // Each button resolves the selected attempt with Confirmed, NotSent or Partial, then syncs
        // and reloads the history and the records.
        foreach (var (text, outcome) in new[] { ("Gönderildiğini doğruladım", "Confirmed"), ("Gönderilmediğini doğruladım", "NotSent"), ("Kısmi gönderildi; yeniden denemeye izin ver", "Partial") })
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += async (_, _) =>
            {
                if (table.CurrentRow?.DataBoundItem is not SendAttempt attempt) return;
                try
                {
                    await CompanyClient.Call(settings, "resolve", new() { ["id"] = attempt.Id, ["outcome"] = outcome }, CancellationToken.None);
                    await CompanyClient.Sync(settings, records, CancellationToken.None, null); table.DataSource = records.History(row.RecordId); RefreshRecords();
                }
                catch (Exception ex) { LocalizedMessageBox.Show(ex.Message, "RenteVel"); }
            };
            panel.Controls.Add(button);
        }
        dialog.Controls.Add(table); dialog.Controls.Add(panel); ModernUi.Apply(dialog); dialog.ShowDialog(this); return Task.CompletedTask;
    }

    /// <summary>
    /// Syncs, then lists only saved records with at least one opted-out channel.
    /// </summary>
    private Task ShowSubscriptions() => Run(async ct =>
    {
        await SyncSubscriptions(settings, ct);
        using var dialog = new Form { Text = "Abonelik tercihleri", Size = new(1100, 560), StartPosition = FormStartPosition.CenterParent, Font = Font };
        var table = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        foreach (var (property, label) in new[] { ("Name","İşletme"), ("Phone","Telefon / WhatsApp"), ("Email","E-posta"), ("SubscriptionStatus","Alıcının abonelik tercihi") })
            table.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = label });
        table.DataSource = records!.List().Select(row => { SetSubscriptionStatus(row); return row; }).Where(row => row.SubscriptionStatus.Contains("istemiyor")).ToList();
        var note = new Label { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(12), Text = "Tercihler alıcıya ve kanala bağlıdır. Toplu seçim veya bir defalık operatör istisnası bu tercihleri değiştirmez." };
        dialog.Controls.Add(table); dialog.Controls.Add(note); ModernUi.Apply(dialog); dialog.ShowDialog(this);
    });

    /// <summary>
    /// Nothing happens when no entitlement is known or when tier and owner flag match the last
    /// profile refresh.
    /// </summary>
    private async Task RefreshAccountProfileIfChanged(CancellationToken ct)
    {
        var entitlement = MiningAccount.Entitlement;
        if (entitlement != null && (profileTier != entitlement.Tier || profileOwner != entitlement.IsOwner))
            await RefreshMailProfile(ct);
    }

    /// <summary>
    /// Connecting to the same tenant only stores the new company code and refreshes the profile.
    /// Another tenant applies the connection and closes the form, with a FormClosed handler that
    /// starts the new process once the window is closed.
    /// </summary>
    private Task ChangeCompany()
    {
        using var dialog = new CompanyDialog(false);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Connection == null) return Task.CompletedTask;
        var connection = dialog.Connection;
        if (connection.TenantId == settings.TenantId)
        {
            settings.CompanyCode = connection.CompanyCode;
            SettingsStore.Save(settings);
            if (fields.TryGetValue("CompanyCode", out var codeBox)) codeBox.Text = connection.CompanyCode;
            status.Text = "Firma bağlantısı doğrulandı.";
            return Run(RefreshMailProfile);
        }
        SettingsStore.ApplyConnection(connection);
        FormClosed += (_, _) =>
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--wait-for-exit " + Environment.ProcessId) { UseShellExecute = true });
        Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the SMTP account to the "smtp-save" call first; local settings change only after that
    /// succeeds. The password is never kept in settings, and the box is cleared after saving.
    /// </summary>
    private async Task SaveMailAccount(CancellationToken ct)
    {
        await CompanyClient.Call(settings, "smtp-save", new()
        {
            ["host"] = fields["SmtpHost"].Text.Trim(), ["user"] = fields["SmtpUser"].Text.Trim(),
            ["port"] = fields["SmtpPort"].Text.Trim(), ["password"] = smtpPassword.Text
        }, ct);
        settings.SmtpHost = fields["SmtpHost"].Text.Trim();
        settings.SmtpUser = fields["SmtpUser"].Text.Trim();
        settings.SmtpPort = fields["SmtpPort"].Text.Trim();
        smtpPassword.Clear();
        SettingsStore.Save(settings);
        status.Text = "Bu firmanın e-posta hesabı sunucuya kaydedildi.";
    }

    /// <summary>
    /// Builds the new settings on a JSON copy and applies every field box by reflection, trimming
    /// all but Description so its spacing and line breaks stay. The company code stays as stored,
    /// since its read-only box is emptied while the plan shows no team. Validation and the
    /// mail-account save run before anything is written locally, so a failure leaves the old
    /// settings in force.
    /// </summary>
    private Task SaveAllSettings() => Run(async ct =>
    {
        var updated = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(settings))!;
        foreach (var (id, box) in fields)
            typeof(Settings).GetProperty(id)!.SetValue(updated, id == "Description" ? box.Text : box.Text.Trim());
        updated.CompanyCode = settings.CompanyCode;
        updated.AllowRepeat = repeatSetting.Checked;
        updated.Language = language.SelectedIndex == 1 ? "en" : "tr";
        updated.Theme = theme.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" };
        ValidateUpdatedSettings(updated);
        if (updated.Attachment.Length > 0) SettingsStore.ValidateAttachment(updated.Attachment);
        // The mail account is saved only for companies without a fixed sender, and only when a
        // host, user or password was entered.
        if (!settings.FixedSender && (updated.SmtpHost.Length > 0 || updated.SmtpUser.Length > 0 || smtpPassword.Text.Length > 0)) await SaveMailAccount(ct);
        SettingsStore.Save(updated); settings = updated;
        // Language and theme take effect at once without a restart.
        UiText.Language = settings.Language; ThemeColors.Mode = settings.Theme; ModernUi.Apply(this); tabs.Invalidate();
        fields["Attachment"].Text = settings.Attachment;
        RefreshRecords(); status.Text = "Tanıtım ve firmanızın e-posta ayarları kaydedildi.";
    });

    /// <summary>
    /// Reads the company's mail profile and copies it into settings and the settings boxes. A
    /// profile for another tenant is rejected before anything changes. A missing port defaults to
    /// "465", and the current tier and owner flag are kept for RefreshAccountProfileIfChanged.
    /// </summary>
    private async Task RefreshMailProfile(CancellationToken ct)
    {
        var profile = await CompanyClient.Call(settings, "profile", new(), ct);
        if (profile.GetProperty("TenantId").GetString() != settings.TenantId) throw new InvalidDataException("Firma kimliği uyuşmuyor.");
        settings.FixedSender = profile.GetProperty("FixedSender").GetBoolean();
        settings.SmtpHost = profile.GetProperty("SmtpHost").GetString() ?? "";
        settings.SmtpUser = profile.GetProperty("SmtpUser").GetString() ?? "";
        settings.SmtpPort = profile.GetProperty("SmtpPort").GetString() ?? "465";
        if (profile.TryGetProperty("CompanyCode", out var code)) settings.CompanyCode = code.GetString() ?? "";
        fields["CompanyCode"].Text = settings.CompanyCode;
        foreach (var id in new[] { "SmtpHost", "SmtpUser", "SmtpPort" })
            if (fields.TryGetValue(id, out var box)) { box.Text = (string?)typeof(Settings).GetProperty(id)!.GetValue(settings) ?? ""; box.ReadOnly = settings.FixedSender; }
        SettingsStore.Save(settings);
        profileTier = MiningAccount.Entitlement?.Tier;
        profileOwner = MiningAccount.Entitlement?.IsOwner;
        status.Text = settings.SmtpUser.Length > 0 ? "Firmanızın e-posta ayarları eşitlendi." : "Bu firma için e-posta ayarlarını girip Ayarları kaydet düğmesine basın.";
    }

    /// <summary>
    /// Checks for a newer release; automatic checks stay quiet unless one is found, and manual
    /// checks also report when the version is current or the check fails.
    /// </summary>
    private async Task CheckForUpdates(bool manual = false)
    {
        // Skipped while a job runs or another check is pending.
        if (checkingUpdate || work != null) return;
        checkingUpdate = true;
        try
        {
            var release = await UpdateClient.Check(CancellationToken.None);
            if (release == null)
            {
                if (manual) LocalizedMessageBox.Show(this, "Uygulamanız güncel: " + Application.ProductVersion.Split('+')[0], "RenteVel");
                return;
            }
            if (LocalizedMessageBox.Show(this, release.Version + " sürümü hazır. Şimdi indirip kurmak ister misiniz? Firma kayıtlarınız korunur.", "Güncelleme mevcut", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            string? installer = null;
            // The download runs inside Run, so it shows progress and can be stopped; if Run was
            // busy or the download failed, installer stays null.
            await Run(async ct => installer = await UpdateClient.Download(release, percent => status.Text = $"Güncelleme indiriliyor: %{percent}", ct));
            // The installer is started and the form closed only when a file was downloaded.
            if (installer != null) { Compat.Open(installer); Close(); }
        }
        catch (Exception ex)
        {
            status.Text = "Güncelleme kontrol edilemedi; mevcut sürüm kullanılabilir.";
            if (manual) LocalizedMessageBox.Show(this, ex.Message, "Güncelleme");
        }
        finally { checkingUpdate = false; }
    }
}
