/*
 * Keeps each company's settings and records in a folder of its own under the user's local
 * application data, remembers which company is active, and encrypts local files for the current
 * Windows user. An install from before companies existed keeps its settings and records in the
 * root folder; Initialize moves them into company "solnebex".
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenteVel;

public static class SettingsStore
{
    static readonly byte[] Entropy = "RenteVel/local/v1"u8.ToArray();
    public static string BaseFolder { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVel");
    static string ActiveFile => Path.Combine(BaseFolder, "active-company.txt");
    static string Active => File.Exists(ActiveFile) ? File.ReadAllText(ActiveFile).Trim() : "";
    static string CompanyFolder(string tenantId) => Path.Combine(BaseFolder, "Companies", tenantId);
    /// <summary>
    /// The active company's folder, or the root folder while no company is active.
    /// </summary>
    public static string Folder => Active is { Length: > 0 } active ? CompanyFolder(active) : BaseFolder;

    public static byte[] Protect(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);

    public static Settings Load() => Load(Folder);
    static Settings Load(string folder)
    {
        var path = Path.Combine(folder, "settings.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? throw new InvalidDataException("Kayıtlı ayarlar okunamadı.") : new Settings();
    }

    public static void Save(Settings settings) => Save(Folder, settings);
    static void Save(string folder, Settings settings)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Makes the connection's company active. A company seen before keeps its own campaign and mail
    /// settings; a new one starts from defaults with the current language and theme. Either way the
    /// tenant, code and subscription fields come from the connection.
    /// </summary>
    public static void ApplyConnection(Settings connection)
    {
        var current = Load();
        var folder = CompanyFolder(connection.TenantId);
        var next = File.Exists(Path.Combine(folder, "settings.json")) ? Load(folder) : new Settings { Theme = current.Theme };
        next.Language = UiText.Language;
        next.TenantId = connection.TenantId;
        next.TenantName = connection.TenantName;
        next.CompanyCode = connection.CompanyCode;
        next.SubscriptionUrl = connection.SubscriptionUrl;
        next.SubscriptionKey = connection.SubscriptionKey;
        Save(folder, next);
        File.WriteAllText(ActiveFile, connection.TenantId);
    }

    /// <summary>
    /// Leaves an active company as it is. Otherwise a legacy install's settings and records become
    /// company "solnebex", whose mail goes through the company's fixed sender.
    /// </summary>
    public static void Initialize()
    {
        Directory.CreateDirectory(BaseFolder);
        if (Active.Length > 0 || !File.Exists(Path.Combine(BaseFolder, "settings.json"))) return;
        var legacy = Load(BaseFolder);
        legacy.TenantId = "solnebex";
        legacy.TenantName = legacy.TenantName.Length > 0 ? legacy.TenantName : "SOLNEBEX";
        legacy.FixedSender = true;
        var folder = CompanyFolder("solnebex");
        Save(folder, legacy);
        if (File.Exists(Path.Combine(BaseFolder, "records.bin"))) File.Move(Path.Combine(BaseFolder, "records.bin"), Path.Combine(folder, "records.bin"), true);
        File.WriteAllText(ActiveFile, "solnebex");
        File.Delete(Path.Combine(BaseFolder, "settings.json"));
    }

    /// <summary>
    /// Accepts only an existing JPEG, PNG or PDF file of at most 5 MB.
    /// </summary>
    public static void ValidateAttachment(string path)
    {
        if (!File.Exists(path)) throw new InvalidOperationException("Tanıtım dosyası bulunamadı.");
        if (Path.GetExtension(path).ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png" or ".pdf") || new FileInfo(path).Length > 5 * 1024 * 1024)
            throw new InvalidOperationException("Tanıtım dosyası JPEG, PNG veya PDF olmalı ve en çok 5 MB olmalıdır.");
    }

    /// <summary>
    /// Points every folder at root, so a self-check never touches the user's real data.
    /// </summary>
    public static void UseIsolatedTestRoot(string root)
    {
        BaseFolder = root;
        Directory.CreateDirectory(root);
    }
}
