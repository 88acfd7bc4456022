/*
 * Checks for and downloads a newer installer. Release details are accepted only after a strict
 * format check and an RSA signature check against a public key embedded in the assembly. Check
 * fetches a small JSON description, verifies it and returns it only when its version is higher
 * than the running one. Download verifies the details again, streams the file into a uniquely
 * named partial file, enforces the signed size and SHA-256 hash, and only then moves it to its
 * final name.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenteVel;

/// <summary>
/// One signature covers all four string fields and the size, so none of them can change without
/// Verify rejecting the release.
/// </summary>
public sealed class ReleaseInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Signature { get; set; } = "";
    public long Size { get; set; }
}

public static class UpdateClient
{
    /// <summary>
    /// Throws InvalidDataException unless all of these hold: the version parses, the hash is 64
    /// lowercase hex characters, the size is between 1 KB and 256 MB, and the URL is plain HTTPS on
    /// the fixed host and port with the exact installer path for that version. Only then is the
    /// signature checked.
    /// </summary>
    public static void Verify(ReleaseInfo release)
    {
        if (!Version.TryParse(release.Version, out _) || !System.Text.RegularExpressions.Regex.IsMatch(release.Sha256, "^[a-f0-9]{64}$") ||
            release.Size is < 1024 or > 268435456 || !Uri.TryCreate(release.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.Host != "downloads.example" || uri.Port != 443 || uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/tanitim/abone/releases/RenteVel-Setup-" + release.Version + ".exe")
            throw new InvalidDataException("Güncelleme bilgisi doğrulanamadı.");
        using var stream = typeof(UpdateClient).Assembly.GetManifestResourceStream("RenteVel.update-public.pem")
            ?? throw new InvalidDataException("Güncelleme doğrulama anahtarı bulunamadı.");
        using var reader = new StreamReader(stream);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(reader.ReadToEnd());
        // The signed message is version, URL, hash and size joined by newlines, with the size
        // written in invariant digits so the bytes match on any user culture.
        var data = Encoding.UTF8.GetBytes(release.Version + "\n" + release.Url + "\n" + release.Sha256 + "\n" + release.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!rsa.VerifyData(data, Convert.FromBase64String(release.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Güncellemenin yayıncı imzası geçersiz.");
    }
    public static async Task<ReleaseInfo?> Check(CancellationToken ct)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 8192 };
        var release = JsonSerializer.Deserialize<ReleaseInfo>(await client.GetStringAsync("https://downloads.example/tanitim/abone/latest.json", ct), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Verify(release);
        // Build metadata after a plus sign is dropped from ProductVersion before the comparison;
        // an equal or older release returns null.
        return new Version(release.Version) > new Version(Application.ProductVersion.Split('+')[0]) ? release : null;
    }
    public static async Task<string> Download(ReleaseInfo release, Action<int> progress, CancellationToken ct)
    {
        Verify(release);
        var folder = Path.Combine(SettingsStore.BaseFolder, "Updates");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, "RenteVel-Setup-" + release.Version + ".exe");
        // A random suffix keeps separate downloads apart. The finally block deletes this file on
        // any failure, and after a successful move it no longer exists.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(4) };
            using var response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync(ct);
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920]; long total = 0; int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    // The download stops as soon as it reads past the signed size. Verify requires
                    // at least 1024 bytes, so the percentage below never divides by zero.
                    if (total > release.Size) throw new InvalidDataException("Güncelleme boyutu uyuşmuyor.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress((int)(100 * total / release.Size));
                }
                if (total != release.Size) throw new InvalidDataException("Güncelleme indirmesi tamamlanmadı.");
            }
            using (var check = File.OpenRead(temporary))
                if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(check, ct), Convert.FromHexString(release.Sha256)))
                    throw new InvalidDataException("Güncelleme dosyası doğrulanamadı.");
            File.Move(temporary, target, true);
            return target;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
