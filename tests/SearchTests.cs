/*
 * Drives the main window's search against the map sites its tests reach. Each test enrolls a fresh
 * company on a chosen plan and opens the window. It sets the query, provider and result limit
 * through the form's private controls, clicks search, continue or stop, and checks the in-memory
 * result rows and the status text. The tests share one collection, so they run one after another
 * against the same servers and device plan.
 */
namespace RenteVel.Tests;

/// <summary>
/// Searching the stand-in map sites from the search tab and the map tab.
/// </summary>
[Collection("stand-in")]
public class SearchTests
{
    /// <summary>
    /// Stand.Company runs before the window opens, so the window starts on the new company and its
    /// plan. The defaults give the free tier with a limit of 20, so the free demo cap, not the
    /// limit, decides how many rows arrive.
    /// </summary>
    static async Task<MainForm> Searching(string provider = "Google Maps", string tier = "free", int limit = 20)
    {
        await Stand.Company(tier);
        var form = await Stand.Open();
        Ui.Private<TextBox>(form, "query").Text = "teknik";
        Ui.Private<ComboBox>(form, "provider").SelectedItem = provider;
        Ui.Private<NumericUpDown>(form, "limit").Value = limit;
        return form;
    }

    [Fact]
    public Task GoogleSearchStopsAtTheDemoAllowance() => Ui.Run(async () =>
    {
        var form = await Searching();
        // The limit is 20, yet only 5 rows arrive, because the free plan's demo allowance stops
        // the search at five businesses.
        await Stand.Job(form, "Ara");
        Assert.Equal(5, Stand.Rows(form).Count);
        Assert.All(Stand.Rows(form), row => Assert.Equal("Google Maps", row.Source));
        Assert.Equal("0532 410 11 01", Stand.Rows(form).Single(x => x.Name == "Akdeniz Teknik Servis").Phone);
        Assert.Equal("5 işletme • Sonuçlar yalnızca bellekte. Gönderilecek işletmeleri seçin.", Stand.Status(form));
        // The message box wait is started before the click, as Ui.MessageBox only matches a form
        // opened after it begins. A second search on the used-up demo opens a refusal instead of a
        // job.
        var refused = Ui.MessageBox("RenteVel");
        Ui.Click(form, "Ara");
        Assert.StartsWith("Bu cihazın 5 işletmelik demo hakkı doldu.", await refused);
    });

    [Fact]
    public Task YandexSearchScrollsForMoreAndFetchesDetailsFromEachOrganisation() => Ui.Run(async () =>
    {
        // This uses the enterprise plan with the default limit of 20. The Yandex site gives 10
        // rows, and the checked row carries a phone and a website besides its name.
        var form = await Searching("Yandex Maps", "enterprise");
        await Stand.Job(form, "Ara");
        Assert.Equal(10, Stand.Rows(form).Count);
        var row = Stand.Rows(form).Single(x => x.Name == "Akdeniz Teknik Servis");
        Assert.Equal(("Yandex Maps", "0532 410 11 01", "https://akdenizteknik.example.com/"), (row.Source, row.Phone, row.Website));
    });

    [Fact]
    public Task ContinueReadsMoreAndStopEndsTheScan() => Ui.Run(async () =>
    {
        // A limit of 5 caps each scan. The first search gives 5 rows and continue adds 5 more, for
        // 10.
        var form = await Searching(tier: "enterprise", limit: 5);
        await Stand.Job(form, "Ara");
        Assert.Equal(5, Stand.Rows(form).Count);
        await Stand.Job(form, "Taramaya devam");
        Assert.Equal(10, Stand.Rows(form).Count);
        // Stop is clicked straight after continue, without waiting, so it ends a running scan. The
        // 10 rows read before it stay, and the status reports the stop.
        Ui.Click(form, "Taramaya devam");
        Ui.Click(form, "Durdur");
        await Ui.Until(() => Stand.Idle(form));
        Assert.Equal("İşlem durduruldu veya bağlantı zaman aşımına uğradı. Mevcut sonuçlar korundu.", Stand.Status(form));
        Assert.Equal(10, Stand.Rows(form).Count);
    });

    [Fact]
    public Task MapTabReadsTheVisibleResults() => Ui.Run(async () =>
    {
        var form = await Searching(tier: "enterprise", limit: 5);
        await Stand.Job(form, "Ara");
        // The tab argument opens the map browser tab first and clicks the button there. The row
        // count rises from the 5 found by search to 10.
        await Stand.Job(form, "Ekrandaki sonuçları tara", "Harita tarayıcısı");
        Assert.Equal(10, Stand.Rows(form).Count);
    });

    [Fact]
    public Task DetailsButtonFillsPhoneAndWebsiteOfTickedRows() => Ui.Run(async () =>
    {
        var form = await Searching();
        // Only the first row is ticked, so only it gets details. The unticked second row keeps an
        // empty phone.
        Stand.Rows(form).Add(new Business { Name = "Akdeniz Teknik Servis", Source = "Google Maps", MapUrl = "https://www.google.com/maps/place/1-Akdeniz-Teknik-Servis/", Selected = true });
        Stand.Rows(form).Add(new Business { Name = "Falez Teknik Destek", Source = "Google Maps", MapUrl = "https://www.google.com/maps/place/7-Falez-Teknik-Destek/" });
        await Stand.Job(form, "Telefon / web detaylarını getir");
        Assert.Equal(("0532 410 11 01", "https://akdenizteknik.example.com/"), (Stand.Rows(form)[0].Phone, Stand.Rows(form)[0].Website));
        Assert.Equal("", Stand.Rows(form)[1].Phone);
    });
}
