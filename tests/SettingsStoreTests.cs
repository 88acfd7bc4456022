/*
 * Checks SettingsStore directly, without a window. Each test points the store at a fresh temporary
 * root, then checks which campaign attachments pass, and that switching company connections keeps
 * each company's own saved campaign.
 */
namespace RenteVel.Tests;

public class SettingsStoreTests
{
    static string NewRoot()
    {
        // A new GUID-named folder per test keeps companies saved by other tests out, and it is set
        // before any other store call.
        var root = Path.Combine(Path.GetTempPath(), "RenteVelTest-" + Guid.NewGuid().ToString("N"));
        SettingsStore.UseIsolatedTestRoot(root);
        return root;
    }

    [Fact]
    public void AttachmentMustBeAnExistingImageOrPdfOfAtMostFiveMegabytes()
    {
        var root = NewRoot();
        string File(string name, int size) { var path = Path.Combine(root, name); System.IO.File.WriteAllBytes(path, new byte[size]); return path; }
        // Exactly 5 MB (5,242,880 bytes) passes and one byte more fails. The upper-case .JPEG
        // passes, so the extension check ignores case, while a GIF and a missing file are refused.
        SettingsStore.ValidateAttachment(File("fits.pdf", 5 * 1024 * 1024));
        SettingsStore.ValidateAttachment(File("photo.JPEG", 10));
        Assert.Throws<InvalidOperationException>(() => SettingsStore.ValidateAttachment(Path.Combine(root, "missing.png")));
        Assert.Throws<InvalidOperationException>(() => SettingsStore.ValidateAttachment(File("large.png", 5 * 1024 * 1024 + 1)));
        Assert.Throws<InvalidOperationException>(() => SettingsStore.ValidateAttachment(File("animation.gif", 10)));
    }

    [Fact]
    public void RejoinedCompanyKeepsItsCampaignAndTakesTheNewConnection()
    {
        var root = NewRoot();
        SettingsStore.Initialize();
        Assert.Equal(root, SettingsStore.Folder);
        var a = new Settings { TenantId = new string('a', 32), TenantName = "A", CompanyCode = "FM-OLD", SubscriptionKey = new string('a', 64) };
        SettingsStore.ApplyConnection(a);
        var saved = SettingsStore.Load();
        saved.Description = "Campaign of A";
        SettingsStore.Save(saved);
        // Joining company B with no company code gives fresh defaults. Rejoining A with a new code
        // brings back A's campaign description and takes the new code.
        SettingsStore.ApplyConnection(new Settings { TenantId = new string('b', 32), TenantName = "B", SubscriptionKey = new string('b', 64) });
        Assert.Equal("Tanıtım", SettingsStore.Load().Subject);
        Assert.Equal("", SettingsStore.Load().Description);
        a.CompanyCode = "FM-NEW";
        SettingsStore.ApplyConnection(a);
        Assert.Equal("Campaign of A", SettingsStore.Load().Description);
        Assert.Equal("FM-NEW", SettingsStore.Load().CompanyCode);
    }
}
