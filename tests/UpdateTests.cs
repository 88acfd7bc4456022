
/*
 * Tests the update check and the installer download. Installers written into the releases folder
 * are offered by the update server. Each test that writes one runs inside Published, which deletes
 * every written installer afterwards, so later tests see only release 1.0.0. The check and install
 * go through the window, while the signature and file checks call UpdateClient directly.
 */
namespace RenteVel.Tests;

/// <summary>
/// The update check against the stand-in update server, which ships release 1.0.0 and whose
/// data/releases folder the tests fill.
/// </summary>
[Collection("stand-in")]
public class UpdateTests
{
    static string Installer(string version) => Path.Combine(Stand.Releases, "RenteVel-Setup-" + version + ".exe");

    /// <summary>
    /// This holds the paths Publish wrote during the current test, and Published empties it after
    /// deleting those files. It is static and shared, so it relies on these tests running one at a
    /// time.
    /// </summary>
    static readonly List<string> published = [];

    /// <summary>
    /// Random bytes make each installer unique, so the downloaded copy can be compared byte for
    /// byte with what was published.
    /// </summary>
    static byte[] Publish(string version, int size = 4096)
    {
        Directory.CreateDirectory(Stand.Releases);
        var installer = Installer(version);
        published.Add(installer);
        var bytes = new byte[size];
        new Random().NextBytes(bytes);
        File.WriteAllBytes(installer, bytes);
        return bytes;
    }

    static async Task Published(Func<Task> body)
    {
        try { await body(); }
        finally { foreach (var file in published) File.Delete(file); published.Clear(); }
    }

    [Fact]
    public Task CheckReportsTheCurrentVersion() => Ui.Run(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        var message = Ui.MessageBox("RenteVel");
        Ui.Click(form, "Güncellemeyi kontrol et");
        Assert.Equal("Uygulamanız güncel: 1.0.0", await message);
    });

    [Fact]
    public Task NewerReleaseIsDownloadedVerifiedAndStarted() => Ui.Run(() => Published(async () =>
    {
        await Stand.Company();
        var form = await Stand.Open();
        var statuses = new List<string>();
        // Every status change is recorded, because the download progress text is gone by the time
        // the window closes.
        Ui.Private<Label>(form, "status").TextChanged += (_, _) => statuses.Add(Stand.Status(form));
        var bytes = Publish("1.0.1");
        var offer = Ui.MessageBox("Güncelleme mevcut", DialogResult.Yes);
        Ui.Click(form, "Güncellemeyi kontrol et");
        Assert.StartsWith("1.0.1 sürümü hazır.", await offer);
        // Accepting the offer downloads, verifies and starts the installer, and then the window
        // closes itself. The opened installer shows up in the browser log.
        await Ui.Until(() => form.IsDisposed);
        var installer = Path.Combine(SettingsStore.BaseFolder, "Updates", "RenteVel-Setup-1.0.1.exe");
        Assert.Equal(bytes, File.ReadAllBytes(installer));
        Assert.Contains("Güncelleme indiriliyor: %100", statuses);
        await Ui.Until(() => Stand.Visited(installer));
    }));

    [Fact]
    public Task ReleaseIsRefusedWhenItsDetailsOrFileDoNotMatchTheSignature() => Published(async () =>
    {
        // This test runs without Ui.Run because no window is opened. The isolated root gives an
        // empty Updates folder for the last check.
        SettingsStore.UseIsolatedTestRoot(Path.Combine(Path.GetTempPath(), "RenteVelTest-" + Guid.NewGuid().ToString("N")));
        var bytes = Publish("9.0.0");
        var release = (await UpdateClient.Check(CancellationToken.None))!;
        UpdateClient.Verify(release);
        ReleaseInfo Changed(Action<ReleaseInfo> change)
        {
            var copy = new ReleaseInfo { Version = release.Version, Url = release.Url, Sha256 = release.Sha256, Size = release.Size, Signature = release.Signature };
            change(copy);
            return copy;
        }
        // A size one lower fails with the signature message, while a changed host or a size of 100
        // fails with the details message. Which check catches a change depends on the value
        // changed.
        Assert.Equal("Güncellemenin yayıncı imzası geçersiz.", Assert.Throws<InvalidDataException>(() => UpdateClient.Verify(Changed(r => r.Size--))).Message);
        Assert.Equal("Güncelleme bilgisi doğrulanamadı.", Assert.Throws<InvalidDataException>(() => UpdateClient.Verify(Changed(r => r.Url = r.Url.Replace("downloads.example", "mirror.example")))).Message);
        Assert.Equal("Güncelleme bilgisi doğrulanamadı.", Assert.Throws<InvalidDataException>(() => UpdateClient.Verify(Changed(r => r.Size = 100))).Message);
        // The file on the server changes after it was signed.
        bytes[0] ^= 1;
        // The release details stay as signed, so Download must catch the flipped byte by its hash,
        // and a file one byte longer by its size. Neither bad file is left in the Updates folder.
        File.WriteAllBytes(Installer("9.0.0"), bytes);
        Assert.Equal("Güncelleme dosyası doğrulanamadı.", (await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.Download(release, _ => { }, CancellationToken.None))).Message);
        File.WriteAllBytes(Installer("9.0.0"), [.. bytes, 0]);
        Assert.Equal("Güncelleme boyutu uyuşmuyor.", (await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.Download(release, _ => { }, CancellationToken.None))).Message);
        Assert.Empty(Directory.GetFiles(Path.Combine(SettingsStore.BaseFolder, "Updates")));
    });
}
