/*
 * A fixed-size dialog lets the user join an existing company by code or, if permitted, create a
 * new one, and then exposes the resulting Settings. Both buttons go through Enroll, which calls
 * TenantConnection.Enroll. On success it sets Connection and DialogResult.OK so a modal caller
 * sees the result. On failure the dialog stays open with the error text in notice.
 */
namespace RenteVel;

public sealed class CompanyDialog : Form {
    /// <summary>
    /// Stays null until an enrollment succeeds.
    /// </summary>
    public Settings? Connection { get; private set; }
    readonly TextBox code = new() { Width = 440, PlaceholderText = "FM-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX" }; readonly TextBox companyName = new() { Width = 440, PlaceholderText = "Yeni firmanın adı" };
    readonly Label notice = new() { AutoSize = true, MaximumSize = new Size(460, 0) };
    readonly Button joinBtn = new() { AutoSize = true, Text = "Firma koduna bağlan" }; readonly Button createBtn = new() { AutoSize = true, Text = "Yeni firma ve kod oluştur" };
    public CompanyDialog(bool joinOnly = false) {
        Text = "RenteVel • Firma bağlantısı"; Size = new Size(600, 470); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 10); Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(22), WrapContents = false };
        panel.Controls.Add(new Label { AutoSize = true, Text = "Mevcut firmanın kayıtlarına bağlan" }); panel.Controls.Add(code); panel.Controls.Add(joinBtn);
        var orCreateLabel = new Label { AutoSize = true, Text = "veya ayrı kayıtlarla yeni bir firma oluştur", Margin = new Padding(0, 20, 0, 0) };
        panel.Controls.Add(orCreateLabel); panel.Controls.Add(companyName); panel.Controls.Add(createBtn);
        // Creating a new company is reserved for team plan owners.
        bool canCreateCompany = !joinOnly && MiningAccount.Entitlement is { Team: true, IsOwner: true };
        // The create label, name box and button are hidden together, leaving only the join path.
        createBtn.Visible = companyName.Visible = orCreateLabel.Visible = canCreateCompany;
        panel.Controls.Add(notice); Controls.Add(panel);
        var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        language.Items.AddRange(["Türkçe (TR)", "English (EN)"]); language.SelectedIndex = UiText.Language == "en" ? 1 : 0; panel.Controls.Add(language);
        // Switching language re-applies ModernUi to the whole form. The last Apply runs only after
        // every control, including this combo box, has been added.
        language.SelectedIndexChanged += (_, __) => { UiText.Language = language.SelectedIndex == 1 ? "en" : "tr"; ModernUi.Apply(this); }; ModernUi.Apply(this);
        joinBtn.Click += async (_, __) => await Enroll("join", code.Text); createBtn.Click += async (_, __) => await Enroll("create", companyName.Text);
    }
    async Task Enroll(string action, string value) {
        // Blank input stops here with a prompt and sends no request.
        if (string.IsNullOrWhiteSpace(value)) { notice.Text = action == "create" ? "Firma adını yazın." : "Firma kodunu yazın."; return; }
        // Both buttons are disabled so a second request cannot start while one is running. The
        // finally block re-enables them after success or failure.
        var buttons = new[] { joinBtn, createBtn }; foreach (var button in buttons) button.Enabled = false; notice.Text = "Firma bağlantısı hazırlanıyor…";
        // The new Settings take the dialog's current UiText.Language before DialogResult is set.
        try { (Connection = await TenantConnection.Enroll(action, value, CancellationToken.None)).Language = UiText.Language; DialogResult = DialogResult.OK; } catch (Exception ex) { notice.Text = ex.Message; } finally { foreach (var button in buttons) button.Enabled = true; }
    }
}
