/*
 * Runs WhatsApp Web jobs from the main window and checks both the window's row statuses and the
 * messages the server recorded for each number. Chat reads or resets a number's recorded chat over
 * HTTP. Row builds a ticked business with WhatsApp consent, and Decide answers the banner the
 * window shows when a chat already exists. The campaign tests reset every chat they later read, so
 * messages from earlier runs do not count.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace RenteVel.Tests;

/// <summary>
/// WhatsApp Web jobs against the stand-in WhatsApp Web.
/// </summary>
[Collection("stand-in")]
public class WhatsAppTests
{
    /// <summary>
    /// This is one recorded chat entry. Out marks a message the program sent, and File names an
    /// attached file or stays empty.
    /// </summary>
    sealed class Message { public bool Out { get; set; } public string Text { get; set; } = ""; public string File { get; set; } = ""; }

    /// <summary>
    /// A test's own look at what the stand-in WhatsApp Web keeps for a number; reset first gives
    /// the number back its chat of the data file.
    /// </summary>
    static async Task<List<Message>> Chat(string number, bool reset = false)
    {
        var url = "https://subscriptions.example/stub/whatsapp?phone=" + number;
        // Both the reset reply and the read reply are parsed as the chat list.
        var reply = reset ? await Stand.Http.DeleteAsync(url) : await Stand.Http.GetAsync(url);
        return JsonSerializer.Deserialize<List<Message>>(await reply.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    static Business Row(string name, string phone) => new() { Name = name, Phone = phone, Source = "Google Maps", WhatsAppConsent = true, Selected = true };

    /// <summary>
    /// Answers the question about an existing chat with this business from the banner.
    /// </summary>
    static async Task Decide(MainForm form, string name, string button)
    {
        // This waits up to 120 seconds for a label that starts with the business name and the
        // existing-chat text. The label's parent is the banner, whose back colour is checked
        // before its button is clicked.
        await Ui.Until(() => Ui.All(form).OfType<Label>().Any(l => l.Text.StartsWith(name + " • Önceki sohbet bulundu")), 120);
        var banner = Ui.All(form).OfType<Label>().First(l => l.Text.StartsWith(name + " • Önceki sohbet bulundu")).Parent;
        Assert.Equal(Color.FromArgb(255, 242, 204).ToArgb(), banner.BackColor.ToArgb());
        Ui.Find<Button>(banner, button).PerformClick();
    }

    [Fact]
    public Task OpenChatShowsTheBusinessChat() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Akdeniz Teknik Servis", "0532 410 11 01"));
        var grid = Ui.Private<DataGridView>(form, "grid");
        // Setting the current cell picks the row that the chat opens for.
        grid.CurrentCell = grid.Rows[0].Cells[3];
        Ui.Click(form, "WhatsApp sohbet aç");
        var web = Ui.Private<WebView2>(form, "web");
        await Ui.Until(() => Stand.Status(form).StartsWith("Sohbet açılıyor."));
        var header = "";
        // This polls up to 100 times, 300 ms apart (about 30 seconds), and reads the chat header
        // only once the browser is on the WhatsApp Web host. ExecuteScriptAsync returns JSON,
        // hence the quotes in the expected value.
        for (var tries = 0; tries < 100 && header != "\"Akdeniz Teknik Servis\""; tries++)
        {
            await Task.Delay(300);
            if (web.Source?.Host == "web.whatsapp.com") header = await web.ExecuteScriptAsync("document.querySelector('#main header [title]')?.title");
        }
        Assert.Equal("\"Akdeniz Teknik Servis\"", header);
    });

    [Fact]
    public Task TextCampaignIsSentWithTheNoticeAndCounted() => Ui.Run(async () =>
    {
        await Chat("905324101101", reset: true);
        await CompanyTests.Campaign();
        var form = await Stand.Open();
        Stand.Rows(form).Add(Row("Akdeniz Teknik Servis", "0532 410 11 01"));
        await Stand.Job(form, "WhatsApp Web gönderimini başlat");
        Assert.Equal("WhatsApp gönderimi doğrulandı", Stand.Rows(form).Single().Status);
        var sent = await Chat("905324101101");
        // There are two sent entries: the campaign text first, then the notice built by
        // PromotionNotice.Text.
        Assert.Equal(2, sent.Count);
        Assert.Equal("Merhaba, yeni kampanyamız", sent[0].Text);
        Assert.StartsWith(PromotionNotice.Text("https://subscriptions.example/tanitim/abone/?f="), sent[1].Text);
        Assert.Equal(1, Stand.Saved(form).Single().WhatsAppCount);
        // The demo's one WhatsApp send is used.
        Assert.All(Ui.All(form).OfType<Button>().Where(b => b.Text.Contains("WhatsApp")), b => Assert.False(b.Enabled));
    });

    [Fact]
    public Task FileCampaignAsksBeforeExistingChatsAndSkipsLandlinesAndUnknownNumbers() => Ui.Run(async () =>
    {
        await Chat("905335122203", reset: true);
        await Chat("905383190013", reset: true);
        // The enterprise plan with ten WhatsApp sends lets all four rows be tried. The PNG written
        // into the base folder becomes the campaign attachment once the settings are saved.
        var settings = await CompanyTests.Campaign("enterprise", wa: 10);
        settings.Attachment = Path.Combine(SettingsStore.BaseFolder, "kampanya.png");
        using (var bitmap = new Bitmap(60, 40)) bitmap.Save(settings.Attachment, System.Drawing.Imaging.ImageFormat.Png);
        SettingsStore.Save(settings);
        var form = await Stand.Open();
        foreach (var row in new[] { Row("Lara Klima Teknik", "0533 512 22 03"), Row("Konyaaltı Oto Elektrik", "0538 319 00 13"), Row("Konyaaltı Beyaz Eşya Teknik", "0242 229 33 02"), Row("Bilinmeyen", "0555 000 00 00") })
            Stand.Rows(form).Add(row);
        Ui.Click(form, "WhatsApp Web gönderimini başlat");
        // The Decide calls follow row order: the first existing chat is continued and the second
        // is skipped.
        await Decide(form, "Lara Klima Teknik", "Devam et — yeni tanıtımı gönder");
        await Decide(form, "Konyaaltı Oto Elektrik", "Atla — gönderme");
        await Ui.Until(() => Stand.Idle(form), 300);
        // The statuses keep row order: sent, skipped by the user, skipped as a landline, and
        // number not found.
        Assert.Equal(["WhatsApp gönderimi doğrulandı", "Önceki sohbet kullanıcı tarafından atlandı; gönderilmedi", "Sabit hat; WhatsApp gönderimi atlandı", "Numara WhatsApp’ta bulunamadı / geçersiz"],
            Stand.Rows(form).Select(x => x.Status));
        var sent = (await Chat("905335122203")).Where(m => m.Out).ToList();
        // The continued chat gains three outgoing entries: the attachment first, then the campaign
        // text, then the notice.
        Assert.Equal(["kampanya.png", "", ""], sent.Select(m => m.File));
        Assert.Equal("Merhaba, yeni kampanyamız", sent[1].Text);
        Assert.StartsWith("Bilgilendirme: ", sent[2].Text);
        // The skipped chat gains no outgoing message.
        Assert.DoesNotContain(await Chat("905383190013"), m => m.Out);
        Assert.Equal(1, Stand.Saved(form).Single(x => x.Name == "Lara Klima Teknik").WhatsAppCount);
    });
}
