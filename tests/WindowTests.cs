/*
 * Exercises the main window's own jobs. These are the selection buttons on both lists, bulk
 * consent, clearing results, finding and choosing email addresses, and unreadable settings at
 * start-up. They also cover the language and theme switches, the campaign file picker, and
 * WhatsApp controls that follow the plan. Each test enrolls a fresh company and often seeds shared
 * records as another device would. It then opens the window and clicks buttons by their visible
 * text, waiting through Stand.Job until the window is idle.
 */
namespace RenteVel.Tests;

/// <summary>
/// The main window's jobs that run on the program's own code.
/// </summary>
[Collection("stand-in")]
public class WindowTests
{
    /// <summary>
    /// This builds an unticked Google Maps row. The website defaults to empty, so rows without a
    /// site can be built.
    /// </summary>
    static Business Row(string name, string website = "") => new() { Name = name, Website = website, Source = "Google Maps" };

    [Fact]
    public Task SelectAllAndClearSelectionOnBothLists() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        // Two records are saved for the company before the window opens, so they appear on the
        // records tab after the start-up sync.
        await Stand.Seed(settings, Row("Kayıt 1"), Row("Kayıt 2"));
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("A"));
        Stand.Rows(form).Add(Row("B"));
        await Stand.Job(form, "Tümü seç");
        Assert.All(Stand.Rows(form), x => Assert.True(x.Selected));
        await Stand.Job(form, "Seçimi kaldır");
        Assert.All(Stand.Rows(form), x => Assert.False(x.Selected));
        // Passing the records tab name picks that tab's button, since both tabs have buttons with
        // the same texts. Both seeded records end up ticked.
        await Stand.Job(form, "Toplu seç", "Kayıtlar");
        Assert.Equal(2, Stand.Saved(form).Count(x => x.Selected));
        await Stand.Job(form, "Seçimi kaldır", "Kayıtlar");
        Assert.All(Stand.Saved(form), x => Assert.False(x.Selected));
    });

    [Fact]
    public Task BulkConsentIsSetOnTickedRowsAndStaysPendingOnRecords() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        await Stand.Seed(settings, Row("Kayıt"));
        var form = await Stand.Open();
        // With nothing ticked, the bulk button refuses with a message box instead of running a
        // job. The wait starts before the click.
        var none = Ui.MessageBox("İşlem tamamlanamadı");
        Ui.Click(form, "Toplu WhatsApp seç");
        Assert.Equal("Önce Tümü seç veya Seç sütunuyla işletmeleri seçin.", await none);
        Stand.Rows(form).Add(Row("Seçili"));
        Stand.Rows(form).Add(Row("Seçilmemiş"));
        // Only the first row is ticked, so bulk WhatsApp and mail consent set both flags on it and
        // leave both false on the second row.
        Stand.Rows(form)[0].Selected = true;
        await Stand.Job(form, "Toplu WhatsApp seç");
        await Stand.Job(form, "Toplu mail seç");
        Assert.Equal([(true, true), (false, false)], Stand.Rows(form).Select(x => (x.WhatsAppConsent, x.EmailConsent)));
        await Stand.Show(form, "Kayıtlar");
        Stand.Saved(form).Single().Selected = true;
        await Stand.Job(form, "Toplu mail seç", "Kayıtlar");
        // After the refresh, the record in the window keeps its email consent. A fresh sync of the
        // company's records still reads it as false, so the change has not reached the shared
        // records.
        await Stand.Job(form, "Ortak kayıtları yenile", "Kayıtlar");
        Assert.True(Stand.Saved(form).Single().EmailConsent);
        Assert.False((await Stand.Records(settings)).Single().EmailConsent);
    });

    [Fact]
    public Task ClearListEmptiesTheSearchResults() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Geçici"));
        await Stand.Job(form, "Listeyi temizle");
        Assert.Empty(Stand.Rows(form));
        Assert.Equal("Sonuçlar bellekten temizlendi.", Stand.Status(form));
    });

    [Fact]
    public Task FindEmailsReadsTheContactPagesOfFoundBusinessesAndChooseEmailTakesABareAddress() => Ui.Run(async () =>
    {
        var settings = await Stand.Company();
        await Stand.Seed(settings, Row("Akdeniz Teknik Servis", "https://akdenizteknik.example.com"));
        var form = await Stand.Open();
        Ui.Private<TextBox>(form, "query").Text = "teknik";
        // Search fills rows from the map site. Two more rows are then added, with websites on a
        // local host and on a private network address.
        await Stand.Job(form, "Ara");
        // A site on this machine or on the office network is never read.
        Stand.Rows(form).Add(Row("Yerel", "https://subscriptions.example/"));
        Stand.Rows(form).Add(Row("Ofis ağı", "http://192.168.1.10/"));
        await Stand.Job(form, "Tümü seç");
        // Seven rows get statuses in grid order. Two rows have no website and are skipped, so 5
        // are scanned. Only 2 of those yield an address; the two unreadable sites count as scanned
        // without one.
        await Stand.Job(form, "Seçilenlerin e-postalarını bul");
        Assert.Equal(["1 e-posta bulundu; kontrol edin", "1 e-posta bulundu; kontrol edin", "Web sitesi yok; atlandı", "Taranan sayfalarda e-posta yok", "Web sitesi yok; atlandı",
            "Web sitesi okunamadı", "Web sitesi okunamadı"], Stand.Rows(form).Select(x => x.Status));
        Assert.Equal("info@konyaaltiteknik.example.com", Stand.Rows(form)[1].FoundEmails);
        Assert.Equal("5 işletme tarandı; 2 işletmede e-posta bulundu. 2 web sitesi olmayan işletme atlandı. Adresler yalnızca bellekte.", Stand.Status(form));
        // Choose first types a named address and a partial one, both refused, before the found
        // address is picked.
        await Choose(form, "grid", "info@akdenizteknik.example.com", wrong: true);
        Assert.Equal("info@akdenizteknik.example.com", Stand.Rows(form)[0].Email);

        // On the records tab only the one seeded record is scanned: 1 scanned, 1 with an address,
        // 0 skipped.
        await Stand.Job(form, "Toplu seç", "Kayıtlar");
        await Stand.Job(form, "E-postaları bul", "Kayıtlar");
        Assert.Equal("1 işletme tarandı; 1 işletmede e-posta bulundu. 0 web sitesi olmayan işletme atlandı. Adresler yalnızca bellekte.", Stand.Status(form));
        await Choose(form, "recordsGrid", "info@akdenizteknik.example.com");
        Assert.Equal("info@akdenizteknik.example.com", Stand.Saved(form).Single().Email);
    });

    /// <summary>
    /// Chooses the only found address of a grid's first row in the dialog; wrong first types what
    /// is not a bare address, which the dialog refuses.
    /// </summary>
    static async Task Choose(MainForm form, string gridName, string found, bool wrong = false)
    {
        var grid = Ui.Private<DataGridView>(form, gridName);
        grid.CurrentCell = grid.Rows[0].Cells[3];
        // The dialog wait is set up before the click that opens it. The combo box must list
        // exactly the one found address.
        var chosen = Ui.WhenOpen(f => f.Text == "E-posta adresini seç", async dialog =>
        {
            var address = Ui.All(dialog).OfType<ComboBox>().Single();
            Assert.Equal([found], address.Items.Cast<string>());
            // Each wrong text gets its own message box wait, because each refusal opens a new box.
            foreach (var text in wrong ? new[] { "Ali Veli <" + found + ">", "ali@" } : [])
            {
                address.Text = text;
                var refused = Ui.MessageBox("RenteVel");
                Ui.Click(dialog, "Bu adresi kullan");
                Assert.Equal("Geçerli bir e-posta adresi yazın.", await refused);
            }
            address.SelectedIndex = 0;
            Ui.Click(dialog, "Bu adresi kullan");
            // Waiting for the dialog to hide lets the chosen address be applied before WhenOpen's
            // finally step, which closes the dialog only if it is still visible.
            await Ui.Until(() => !dialog.Visible);
        });
        // The records grid's button shares its text with the search tab's button, so the records
        // tab is named for it.
        Ui.Click(form, "E-posta adresini seç", gridName == "grid" ? null : "Kayıtlar");
        await chosen;
    }

    [Fact]
    public Task UnreadableSettingsAreKeptAndTheWindowOpensWithDefaults() => Ui.Run(async () =>
    {
        var root = Path.Combine(Path.GetTempPath(), "RenteVelTest-" + Guid.NewGuid().ToString("N"));
        SettingsStore.UseIsolatedTestRoot(root);
        // The active company points at a folder whose settings file holds cut-off JSON, so loading
        // it fails.
        File.WriteAllText(Path.Combine(root, "active-company.txt"), "bozuk");
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Companies", "bozuk")).FullName, "settings.json");
        File.WriteAllText(file, "{ \"Language\": ");
        // The program starts as a user starts it, on a UI thread of its own.
        var main = typeof(MainForm).Assembly.GetType("RenteVel.Program").GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // Main is not public, so it is found and invoked by reflection. It runs on a new STA
        // thread, which gives the program a message loop of its own, as at a normal start.
        var program = new Thread(() => main.Invoke(null, [Array.Empty<string>()]));
        program.SetApartmentState(ApartmentState.STA);
        // The wait is registered before the start, so the settings message is caught as soon as it
        // opens.
        var message = Ui.MessageBox("Ayarlar");
        program.Start();
        Assert.Equal("Kayıtlı ayarlar okunamadı. Dosya değiştirilmedi; ayarlarınızı yeniden girebilirsiniz.", await message);
        await Ui.Until(() => Application.OpenForms.OfType<MainForm>().Any(f => f.Visible));
        var form = Application.OpenForms.OfType<MainForm>().Single();
        await Ui.Until(() => Stand.Idle(form));
        // Close goes through Invoke onto the program's thread, which owns the form. That thread
        // ends once Main returns, and then the broken file is checked to be unchanged.
        form.Invoke((Action)form.Close);
        await Ui.Until(() => !program.IsAlive);
        Assert.Equal("{ \"Language\": ", File.ReadAllText(file));
    });

    [Fact]
    public Task LanguageSwitchesToEnglishAndBackAtOnceAndAfterARestart() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        // Index 1 is English, as the texts checked after saving show. The labels change at once,
        // including those of a newly built CompanyDialog, and they stay English after the window
        // is reopened.
        Ui.Private<ComboBox>(form, "language").SelectedIndex = 1;
        await Stand.Job(form, "Ayarları kaydet");
        Assert.Equal("Campaign and company email settings saved.", Stand.Status(form));
        Assert.Equal("Settings", Ui.Find<TabPage>(form, "Settings").Text);
        Assert.Contains(Ui.Private<DataGridView>(form, "grid").Columns.Cast<DataGridViewColumn>(), c => c.HeaderText == "Business");
        using (var dialog = new CompanyDialog(true)) Assert.Equal("Join with company code", Ui.Find<Button>(dialog, "Join with company code").Text);
        form.Close();
        await Ui.Until(() => form.IsDisposed);
        var restarted = await Stand.Open();
        Assert.Equal("Records", Ui.Find<TabPage>(restarted, "Records").Text);
        // Index 0 switches back, and the save button is found by its English text. Find throws
        // when no control has a given text, so the two Find calls that follow act as checks of the
        // restored labels.
        Ui.Private<ComboBox>(restarted, "language").SelectedIndex = 0;
        await Stand.Job(restarted, "Save settings");
        Assert.Equal("Tanıtım ve firmanızın e-posta ayarları kaydedildi.", Stand.Status(restarted));
        Ui.Find<TabPage>(restarted, "Kayıtlar");
        Ui.Find<Button>(restarted, "Ayarları kaydet");
        Assert.Contains(Ui.Private<DataGridView>(restarted, "grid").Columns.Cast<DataGridViewColumn>(), c => c.HeaderText == "İşletme");
    });

    [Fact]
    public Task ThemeSwitchRecoloursTheWindow() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        var settingsPage = Ui.Find<TabPage>(form, "Ayarlar");
        // Each pair holds a theme index and the settings page colour expected after saving. Index
        // 2 gives one colour and indexes 1 and 0 share another. The loop ends on index 0, which is
        // saved as system.
        foreach (var (index, window) in new[] { (2, Color.FromArgb(17, 24, 39)), (1, Color.FromArgb(245, 247, 251)), (0, Color.FromArgb(245, 247, 251)) })
        {
            Ui.Private<ComboBox>(form, "theme").SelectedIndex = index;
            await Stand.Job(form, "Ayarları kaydet");
            Assert.Equal(window.ToArgb(), settingsPage.BackColor.ToArgb());
        }
        Assert.Equal("system", SettingsStore.Load().Theme);
    });

    [Fact]
    public Task CampaignFileIsChosenWithAThumbnailOrRefusedAndRemoved() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        // The attachment text box is reached through the form's fields dictionary under its
        // settings key.
        var attachment = Ui.Private<Dictionary<string, TextBox>>(form, "fields")["Attachment"];
        var thumbnail = Ui.All(Ui.Find<TabPage>(form, "Ayarlar")).OfType<PictureBox>().Single();
        string File(string name, int size = 0)
        {
            var path = Path.Combine(SettingsStore.BaseFolder, name);
            // A given size writes that many zero bytes. Otherwise the helper writes a PDF, or a 30
            // by 20 PNG whose size the thumbnail is later checked against.
            if (size > 0) System.IO.File.WriteAllBytes(path, new byte[size]);
            else if (name.EndsWith(".pdf")) PreviewTests.WritePdf(path, "Kampanya");
            else using (var bitmap = new Bitmap(30, 20)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        async Task Choose(string path)
        {
            // Mono's open dialog is matched by its title and form type, and the path is typed into
            // its editable combo box.
            var picked = Ui.WhenOpen(f => f.Text == "Open" && f.GetType().Name == "DialogForm", async dialog =>
            {
                // Mono's dialog lists the folder in the background; a click meanwhile can hang it.
                await Ui.Until(() => Ui.All(dialog).OfType<ListView>().Any(list => list.Items.Count > 0));
                await Task.Delay(500);
                Ui.All(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Ui.Click(dialog, "Open");
            });
            Ui.Click(form, "Dosya seç");
            await picked;
        }
        var png = File("kampanya.png");
        await Choose(png);
        Assert.Equal(png, attachment.Text);
        Assert.True(thumbnail.Visible);
        Assert.Equal(new Size(30, 20), thumbnail.Image.Size);
        var pdf = File("kampanya.pdf");
        await Choose(pdf);
        Assert.Equal(pdf, attachment.Text);
        // A PDF is accepted but hides the thumbnail.
        Assert.False(thumbnail.Visible);
        var refused = Ui.MessageBox("İşlem tamamlanamadı");
        // A PNG of 5 MB plus one byte is refused with a message box, and the earlier PDF stays as
        // the attachment.
        await Choose(File("buyuk.png", 5 * 1024 * 1024 + 1));
        Assert.Equal("Tanıtım dosyası JPEG, PNG veya PDF olmalı ve en çok 5 MB olmalıdır.", await refused);
        Assert.Equal(pdf, attachment.Text);
        await Stand.Job(form, "Dosyayı kaldır");
        Assert.Equal("", attachment.Text);
    });

    [Fact]
    public Task WhatsAppButtonsAndTabFollowThePlan() => Ui.Run(async () =>
    {
        // On premium with 0 WhatsApp sends, all six WhatsApp buttons and the WhatsApp Web tab
        // start disabled.
        await Stand.Company("premium", email: 10, wa: 0);
        var form = await Stand.Open();
        var whatsApp = Ui.All(form).OfType<Button>().Where(b => b.Text.Contains("WhatsApp")).ToList();
        Assert.Equal(6, whatsApp.Count);
        Assert.All(whatsApp, b => Assert.False(b.Enabled));
        Assert.False(Ui.Find<TabPage>(form, "WhatsApp Web").Enabled);
        // Stand.Plan changes the plan on the server only, and the window sees the change after the
        // plan refresh job.
        await Stand.Plan("enterprise", wa: 10);
        await Stand.Job(form, "Paket haklarını yenile");
        Assert.All(whatsApp, b => Assert.True(b.Enabled));
        Assert.True(Ui.Find<TabPage>(form, "WhatsApp Web").Enabled);
    });
}
