/*
 * Checks the subscription link from Subscriptions: its format, the page it serves, the unsubscribe
 * post and Sync into a local RecordsStore. A second test checks RecordsStore's send settlement and
 * save rules directly, with no server.
 */
using System.Net.Http;

namespace RenteVel.Tests;

/// <summary>
/// The program's public calls: the personal unsubscribe link and the preference sync, and the
/// send rules of RecordsStore that --records-test does not take.
/// </summary>
[Collection("stand-in")]
public class PublicCallsTests
{
    [Fact]
    public async Task LinkOpensThePersonalPageAndSyncBringsTheRecipientsChoice()
    {
        var settings = await Stand.Company();
        var link = Subscriptions.Link(settings, "wa", "905324101101");
        // Only the start of the link up to the s parameter is checked. The t value must equal
        // Subscriptions.Token for the same channel and number.
        Assert.StartsWith("https://subscriptions.example/tanitim/abone/?f=" + settings.TenantId + "&c=wa&t=" + Subscriptions.Token(settings, "wa", "905324101101") + "&s=", link);
        Assert.Contains("WhatsApp ile tanıtım alıyorsunuz", await Stand.Http.GetStringAsync(link));
        // Changing the channel in the link makes the page reject it, because the token is bound to
        // the channel.
        Assert.Contains("Bu bağlantı geçerli değil", await Stand.Http.GetStringAsync(link.Replace("c=wa", "c=email")));
        await Stand.Http.PostAsync(link, new FormUrlEncodedContent([new("choice", "unsubscribe")]));
        using var store = new RecordsStore(Path.Combine(SettingsStore.BaseFolder, "Check"));
        await Subscriptions.Sync(settings, store, CancellationToken.None);
        // The stored opt-out is for 905324101101, yet the local form 0532 410 11 01 is blocked.
        // Blocked therefore matches numbers across these two ways of writing them.
        Assert.True(Subscriptions.Blocked(settings, store, new Business { Phone = "0532 410 11 01" }, "wa"));
        // An unrelated e-mail address stays allowed.
        Assert.False(Subscriptions.Blocked(settings, store, new Business { Email = "x@ornek.example" }, "email"));
        var otherKey = new Settings { TenantId = settings.TenantId, SubscriptionUrl = settings.SubscriptionUrl, SubscriptionKey = new string('0', 64) };
        // Settings with the same tenant and URL but a different subscription key make Sync throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Subscriptions.Sync(otherKey, store, CancellationToken.None));
    }

    [Fact]
    public void RecordsStoreSettlesEachSendOnceAndBlocksTheRecipientMeanwhile()
    {
        // A new temporary folder, so the store starts with no records or attempts.
        using var store = new RecordsStore(Path.Combine(Path.GetTempPath(), "RenteVelTest-" + Guid.NewGuid().ToString("N")));
        var row = new Business { Name = "Alıcı", Email = "alici@ornek.example" };
        Assert.Null(store.LastAttempt("email"));
        // Begin leaves the recipient's send uncertain. A second Begin for the same channel and
        // recipient throws while it is open.
        var id = store.Begin(row, "email", row.Email);
        Assert.True(store.HasUncertain("email", row.Email));
        Assert.Throws<InvalidOperationException>(() => store.Begin(row, "email", row.Email));
        // Partial is not an accepted outcome.
        Assert.Throws<ArgumentException>(() => store.Finish(id, "Partial"));
        store.Finish(id, "Uncertain");
        // Uncertain can still be changed to Confirmed. After Confirmed, any further Finish throws.
        store.Finish(id, "Confirmed");
        Assert.Throws<InvalidOperationException>(() => store.Finish(id, "NotSent"));
        Assert.False(store.HasUncertain("email", row.Email));
        // The confirmed send counts once and clears the uncertain mark.
        Assert.Equal(1, store.List().Single().EmailCount);
        Assert.NotNull(store.LastAttempt("email"));
        // Two stored businesses with one name and e-mail: the later one is saved by its own id.
        store.ApplySnapshot("", 0, 0, [new() { RecordId = "a", Name = row.Name, Email = row.Email }, new() { RecordId = "b", Name = row.Name, Email = row.Email }], [], [], []);
        store.SaveBusiness(new Business { RecordId = "b", Name = row.Name, Email = row.Email, Phone = "05321234567" });
        // Record a keeps an empty phone, which shows that the save matched b by RecordId and not
        // by name and e-mail.
        Assert.Equal(new[] { "a:", "b:05321234567" }, store.List().Select(x => x.RecordId + ":" + x.Phone));
    }
}
