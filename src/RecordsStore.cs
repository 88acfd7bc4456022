/*
 * Keeps an in-memory copy of the company's records (businesses, send attempts, opt-out
 * preferences, devices) and persists every change through SettingsStore.Protect into records.bin.
 * Every write goes through Commit, which changes a deep copy, writes it to disk, and only then
 * replaces the live state. Server data arrives either as a full snapshot (ApplySnapshot) or as a
 * preference merge (Sync), and both refuse lower revisions or a different service fingerprint.
 * Sending is a pair of calls: Begin records an attempt, and Finish settles it once; Hydrate
 * derives per-business counts from confirmed attempts only. RecordsTests runs the store end to end
 * in throwaway folders.
 */
using System.Text.Json;

namespace RenteVel;

/// <summary>
/// Only one instance per folder can be open at a time, because the constructor holds the lock file.
/// Dispose the store to release that lock before opening another store on the same folder.
/// </summary>
public sealed class RecordsStore : IDisposable
{
    private readonly string path;
    /// <summary>
    /// This lock file is opened with FileShare.None and held until Dispose, so a second store on
    /// the same folder fails in its constructor.
    /// </summary>
    private readonly FileStream fileLock;
    /// <summary>
    /// The last state that was successfully written to disk. It is only ever replaced as a whole,
    /// at the end of Commit.
    /// </summary>
    private RecordsState data;

    public RecordsStore(string? directory = null)
    {
        // When no directory is given, the folder comes from SettingsStore.Folder, which the tests
        // switch per tenant.
        directory ??= SettingsStore.Folder;
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "records.bin");
        fileLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // The file is read with Protect(..., false) and written with Protect(..., true) in
            // Commit. A missing file starts an empty state, but a file that deserializes to null
            // is rejected rather than treated as empty.
            data = File.Exists(path)
                ? JsonSerializer.Deserialize<RecordsState>(SettingsStore.Protect(File.ReadAllBytes(path), false)) ?? throw new InvalidDataException("Kayıt dosyası boş.")
                : new RecordsState();
            // The check also runs on a newly created state, so the RecordsState default schema has
            // to be 1.
            if (data.Schema != 1) throw new InvalidDataException("Kayıt sürümü desteklenmiyor.");
        }
        catch
        {
            // Releases the lock when loading fails; otherwise the folder would stay locked with no
            // store to dispose it.
            fileLock.Dispose();
            throw;
        }
    }

    public List<CompanyDevice> Devices() => Copy(data.Devices);

    public void ApplySnapshot(
        string fingerprint, long revision, long preferenceRevision, List<Business> businesses,
        List<SendAttempt> attempts, List<SubscriptionPreference> preferences, List<CompanyDevice> devices)
    {
        ValidateService(fingerprint);
        // Each revision may stay equal but never go down. With a stored 2/1, a snapshot of 2/1 is
        // accepted and 1/1 or 3/0 is refused.
        if (revision < data.CompanyRevision || preferenceRevision < data.ServerRevision)
            throw new InvalidDataException("Sunucu geçmişi geriye gitmiş; gönderim durduruldu.");
        // Duplicate business RecordIds or attempt Ids are rejected before anything is written, so
        // Find, Single and FindIndex later see unique keys.
        if (businesses.Select(x => x.RecordId).Distinct().Count() != businesses.Count ||
            attempts.Select(x => x.Id).Distinct().Count() != attempts.Count)
            throw new InvalidDataException("Sunucu kayıtları tutarsız.");
        // A snapshot replaces every list outright, so nothing stays behind from earlier local
        // writes.
        Commit(state =>
        {
            state.CompanyRevision = revision;
            state.ServerRevision = preferenceRevision;
            state.Businesses = businesses;
            state.Attempts = attempts;
            state.Preferences = preferences;
            state.Devices = devices;
            state.ServiceFingerprint = fingerprint;
        });
    }

    public void Dispose() => fileLock.Dispose();

    /// <summary>
    /// Makes a deep copy by serializing to JSON and back. Callers and Commit therefore never share
    /// objects with the cached state.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// Applies a change to a copy, encrypts it, writes it to records.bin.tmp with a flush to disk,
    /// and moves it over records.bin. If any step throws, data is left untouched, which the
    /// disk-failure test checks.
    /// </summary>
    private void Commit(Action<RecordsState> change)
    {
        var next = Copy(data);
        change(next);
        var bytes = SettingsStore.Protect(JsonSerializer.SerializeToUtf8Bytes(next), true);
        using (var output = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        { output.Write(bytes); output.Flush(true); }
        File.Move(path + ".tmp", path, true);
        // Assigned last, so the in-memory state never runs ahead of the file.
        data = next;
    }

    /// <summary>
    /// Matching runs in order: the same non-empty RecordId; then the same MapUrl with the query
    /// string cut at '?'; then a case-insensitive name match together with either an equal
    /// normalizable phone or a case-insensitive email. Within a step the first stored row wins.
    /// </summary>
    private Business? Find(Business row) =>
        data.Businesses.FirstOrDefault(x => row.RecordId.Length > 0 && x.RecordId == row.RecordId) ??
        data.Businesses.FirstOrDefault(x => row.MapUrl.Length > 0 && x.MapUrl.Split('?')[0] == row.MapUrl.Split('?')[0]) ??
        data.Businesses.FirstOrDefault(x => x.Name.Equals(row.Name, StringComparison.OrdinalIgnoreCase) &&
        ((row.Phone.Length > 0 && TryPhone(x.Phone) == TryPhone(row.Phone) && TryPhone(row.Phone).Length > 0) ||
         (row.Email.Length > 0 && x.Email.Equals(row.Email, StringComparison.OrdinalIgnoreCase))));

    private static string TryPhone(string number)
    {
        // Any exception from NormalizePhone becomes "", which Find treats as no phone.
        try { return Services.NormalizePhone(number); } catch { return ""; }
    }

    public string SaveBusiness(Business row)
    {
        // Reuses the RecordId of a matching stored row, otherwise makes a new 32-character hex id.
        // This also replaces a caller-supplied id that matches nothing.
        string id = Find(row)?.RecordId ?? Guid.NewGuid().ToString("N");
        var copy = Copy(row); copy.RecordId = id;
        Commit(state =>
        {
            var index = state.Businesses.FindIndex(x => x.RecordId == id);
            if (index < 0) state.Businesses.Add(copy);
            else state.Businesses[index] = copy;
        });
        // The caller's object gets the id and fresh counts, but the stored value is the copy.
        row.RecordId = id; Hydrate(row); return id;
    }

    public List<Business> List()
    {
        var rows = Copy(data.Businesses);
        foreach (var row in rows) Hydrate(row);
        return rows;
    }

    public void Hydrate(Business row)
    {
        var saved = Find(row);
        if (saved is null) return;
        row.RecordId = saved.RecordId;
        // Derived from confirmed server outcomes; never a local counter.
        row.EmailCount = data.Attempts.Count(x => x.RecordId == saved.RecordId && x.Channel == "email" && x.Outcome == "Confirmed");
        row.WhatsAppCount = data.Attempts.Count(x => x.RecordId == saved.RecordId && x.Channel == "wa" && x.Outcome == "Confirmed");
        row.SentEmailAddresses = string.Join("; ", data.Attempts.Where(x => x.RecordId == saved.RecordId && x.Channel == "email" && x.Outcome == "Confirmed").Select(x => x.Recipient).Distinct(StringComparer.OrdinalIgnoreCase));
        row.SentWhatsAppNumbers = string.Join("; ", data.Attempts.Where(x => x.RecordId == saved.RecordId && x.Channel == "wa" && x.Outcome == "Confirmed").Select(x => x.Recipient).Distinct());
    }

    public string Begin(Business row, string channel, string recipient)
    {
        // The check runs before SaveBusiness, so a blocked send changes nothing on disk.
        if (HasUncertain(channel, recipient))
            throw new InvalidOperationException("Bu alıcının önceki gönderimi belirsiz. Önce gönderim geçmişini kontrol edin.");
        string id = SaveBusiness(row);
        var attempt = new SendAttempt { RecordId = id, Channel = channel, Recipient = recipient };
        // The attempt is written in its own commit after the business, and its Id comes from
        // SendAttempt itself.
        Commit(state => state.Attempts.Add(attempt));
        return attempt.Id;
    }

    public void Finish(string id, string outcome)
    {
        // Only these three outcomes are accepted. Single throws if the id is unknown, and the
        // commit is then abandoned.
        if (outcome is not ("Confirmed" or "Uncertain" or "NotSent")) throw new ArgumentException("Geçersiz sonuç.");
        Commit(state =>
        {
            var attempt = state.Attempts.Single(x => x.Id == id);
            // Confirmed and NotSent are final, while Uncertain can still be settled later.
            if (attempt.Outcome is "Confirmed" or "NotSent")
                throw new InvalidOperationException("Sonucu kesinleşmiş gönderim değiştirilemez.");
            attempt.Outcome = outcome;
        });
    }

    public bool HasUncertain(string channel, string recipient)
        => data.Attempts.Any(x => x.Channel == channel && x.Recipient == recipient && x.Outcome is "Pending" or "Uncertain");

    public List<SendAttempt> History(string id) => Copy(data.Attempts.Where(x => x.RecordId == id).OrderByDescending(x => x.StartedUtc).ToList());

    /// <summary>
    /// Returns null when the channel has no attempts.
    /// </summary>
    public DateTimeOffset? LastAttempt(string channel) => data.Attempts.Where(x => x.Channel == channel).Max(x => (DateTimeOffset?)x.StartedUtc);
    /// <summary>
    /// An unknown token counts as not blocked, whereas Preference returns null so callers can tell
    /// "unknown" apart from "allowed".
    /// </summary>
    public bool IsBlocked(string token) => data.Preferences.FirstOrDefault(x => x.Token == token)?.Blocked ?? false;
    public bool? Preference(string token) => data.Preferences.FirstOrDefault(x => x.Token == token)?.Blocked;
    public long PreferenceRevision(string token) => data.Preferences.FirstOrDefault(x => x.Token == token)?.Revision ?? 0;

    public void ValidateService(string fingerprint)
    {
        // An empty stored fingerprint accepts anything. The first ApplySnapshot or Sync then
        // records one, and any other fingerprint is refused from then on.
        if (data.ServiceFingerprint.Length > 0 && data.ServiceFingerprint != fingerprint)
            throw new InvalidOperationException("Abonelik bağlantı anahtarı kayıtlı geçmişle eşleşmiyor. Eski bağlantı dosyanızı kullanın; anahtar değişimi eski iptalleri geçersiz kılar.");
    }

    public void Sync(string fingerprint, long revision, List<SubscriptionPreference> preferences)
    {
        ValidateService(fingerprint);
        // Only ServerRevision is checked here, while ApplySnapshot also checks CompanyRevision.
        if (revision < data.ServerRevision)
            throw new InvalidOperationException("Sunucudaki abonelik geçmişi geriye gitmiş. Veri yedeğini kontrol edin; gönderim durduruldu.");
        Commit(state =>
        {
            state.ServiceFingerprint = fingerprint; state.ServerRevision = revision;
            foreach (var pref in preferences)
            {
                // Preferences are merged per token, and an incoming one replaces a stored one only
                // with a strictly higher revision. For example, stored revision 2 beats incoming 2
                // or 1.
                var index = state.Preferences.FindIndex(x => x.Token == pref.Token);
                if (index < 0) state.Preferences.Add(pref);
                else if (state.Preferences[index].Revision < pref.Revision) state.Preferences[index] = pref;
            }
        });
    }
}

internal static class RecordsTests
{
    public static void Run()
    {
        // Each run uses a fresh folder under the app directory, so earlier runs never affect the
        // results.
        string dir = Path.Combine(AppContext.BaseDirectory, "TestRecords-" + Guid.NewGuid().ToString("N"));
        var log = new List<string>();
        var business = new Business { RecordId = "record-1", Name = "Fixture", Email = "fixture@example.invalid", Phone = "+905321234567" };
        var attempt = new SendAttempt { Id = "attempt-1", RecordId = business.RecordId, Channel = "email", Recipient = business.Email, Outcome = "Confirmed", DeviceName = "Second device" };
        var key = new string('a', 64);
        var settings = new Settings { SubscriptionKey = key };
        string token = Subscriptions.Token(settings, "email", business.Email);
        // The first block covers the store alone, and the lock is released before the restart
        // check further down.
        using (var store = new RecordsStore(dir))
        {
            store.ApplySnapshot(Subscriptions.Fingerprint(settings), 2, 1,
                [business], [attempt], [new() { Token = token, Channel = "email", Blocked = true, Revision = 1 }],
                [new() { Id = "device-2", Name = "Second device" }]);
            Require(store.List().Single().EmailCount == 1 && store.List().Single().WhatsAppCount == 0,
                "Channel counters derive from server confirmed outcomes", log);
            Require(store.History(business.RecordId).Single().DeviceName == "Second device", "Originating device retained", log);
            Require(store.List().Single().SentEmailAddresses == business.Email && store.List().Single().SentWhatsAppNumbers == "",
                "Actual delivery destination appears in records", log);
            var missingPhone = new Business { Email = business.Email };
            Require(Services.WhatsAppUnavailable(missingPhone).Length > 0 && Services.HasEmail(business),
                "Missing WhatsApp contact remains eligible for email fallback", log);
            Require(Services.WhatsAppUnavailable(new Business { Phone = "02421234567" }).Contains("Sabit hat"),
                "Landline excluded from WhatsApp", log);
            Require(Services.WhatsAppUnavailable(business) == "", "Mobile eligible for WhatsApp", log);
            Require(store.PreferenceRevision(token) == 1, "Override binds to observed recipient preference revision", log);
            Require(Subscriptions.Blocked(settings, store, business, "email"), "Synced recipient opt-out enforced", log);
            Require(store.Devices().Single().Id == "device-2", "Device registry cached", log);
            store.ApplySnapshot(Subscriptions.Fingerprint(settings), 2, 1, [business], [attempt],
                [new() { Token = token, Channel = "email", Blocked = true, Revision = 1 }], []);
            // Applying the same 2/1 snapshot again leaves exactly one confirmed attempt, so the
            // total stays at 1.
            Require(store.List().Single().TotalSent == 1, "Repeated snapshot does not increase counter", log);
            try { store.ApplySnapshot(Subscriptions.Fingerprint(settings), 1, 1, [], [], [], []); throw new Exception("Rollback accepted"); }
            catch (InvalidDataException) { log.Add("PASS Server rollback refused"); }
            try { store.ApplySnapshot(Subscriptions.Fingerprint(settings), 3, 0, [], [], [], []); throw new Exception("Preferences rollback accepted"); }
            catch (InvalidDataException) { log.Add("PASS Preference rollback refused"); }
            try { store.ValidateService("different"); throw new Exception("Rotation accepted"); }
            catch (InvalidOperationException) { log.Add("PASS Signing key change refused"); }
            // Holding records.bin.tmp open with FileShare.None makes the FileStream in Commit
            // throw an IOException. The revision-3 snapshot is then never applied, and the cache
            // keeps its single business.
            using (var blocker = new FileStream(Path.Combine(dir, "records.bin.tmp"), FileMode.Create, FileAccess.Write, FileShare.None))
                try { store.ApplySnapshot(Subscriptions.Fingerprint(settings), 3, 1, [], [], [], []); throw new Exception("Disk failure ignored"); }
                catch (IOException) { }
            Require(store.List().Count == 1 && store.List()[0].TotalSent == 1, "Failed disk commit leaves existing cache intact", log);
        }
        using (var reopened = new RecordsStore(dir))
            Require(reopened.List().Single().EmailCount == 1, "Encrypted cache survives restart", log);
        // The raw file bytes, read as UTF-8, must not contain the email in plain text.
        Require(!System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "records.bin"))).Contains(business.Email),
            "Recipient details encrypted on disk", log);
        Require(!JsonSerializer.Serialize(new Settings()).Contains("Password"), "Desktop settings contain no mail password", log);
        string firstId = CompanyClient.Campaign(new Settings { Subject = "Fixture", Description = "Merhaba fixture" },
            "%PDF-1.4\nfixture"u8.ToArray());
        // Campaign must return the same 64-character id for equal settings and PDF bytes.
        Require(firstId.Length == 64 && firstId == CompanyClient.Campaign(
            new Settings { Subject = "Fixture", Description = "Merhaba fixture" },
            "%PDF-1.4\nfixture"u8.ToArray()), "Campaign identity stable between devices", log);

        // Company A and company B cannot see each other's cached
        // customer data, including after an app restart.
        SettingsStore.UseIsolatedTestRoot(Path.Combine(dir, "Profiles"));
        var companyA = new Settings { TenantId = new string('a', 32), TenantName = "Company A", SubscriptionKey = new string('a', 64) };
        var companyB = new Settings { TenantId = new string('b', 32), TenantName = "Company B", SubscriptionKey = new string('b', 64) };
        SettingsStore.ApplyConnection(companyA);
        string folderA = SettingsStore.Folder;
        // Each RecordsStore() without arguments opens SettingsStore.Folder for whichever
        // connection was applied last.
        using (var privateA = new RecordsStore())
            privateA.SaveBusiness(new Business { Name = "Private A", Email = "private-a@example.invalid" });
        SettingsStore.ApplyConnection(companyB);
        Require(SettingsStore.Folder != folderA && SettingsStore.Load().TenantName == "Company B",
            "Switching company selects separate settings folder", log);
        using (var freshB = new RecordsStore())
            Require(freshB.List().Count == 0, "New company cannot see another company's cached records", log);
        SettingsStore.ApplyConnection(companyA);
        using (var restoredA = new RecordsStore())
            Require(restoredA.List().Single().Name == "Private A", "Rejoining restores only that company's cache", log);
        // Initialize must keep the last applied company, A, as the active one.
        SettingsStore.Initialize();
        Require(SettingsStore.Load().TenantId == companyA.TenantId,
            "Active company selection survives initialization", log);

        // Existing SOLNEBEX installation must become that org without losing the
        // office's campaign, saved settings or cached customers.
        SettingsStore.UseIsolatedTestRoot(Path.Combine(dir, "Legacy"));
        SettingsStore.Save(new Settings { SubscriptionKey = new string('c', 64), Description = "Existing campaign" });
        using (var legacy = new RecordsStore()) legacy.SaveBusiness(new Business { Name = "Legacy customer" });
        SettingsStore.Initialize();
        Require(SettingsStore.Load().TenantId == "solnebex" && SettingsStore.Load().FixedSender &&
            SettingsStore.Load().Description == "Existing campaign", "Existing SOLNEBEX installation migrates with campaign intact", log);
        using (var migrated = new RecordsStore())
            Require(migrated.List().Single().Name == "Legacy customer", "SOLNEBEX migration preserves legacy customer cache", log);

        // The results file is only written when every check has passed, because the first failing
        // Require throws before this line.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "records-test-results.txt"), log);
    }
    /// <summary>
    /// Throws with the check's name on failure, so Run stops at the first failing check.
    /// </summary>
    private static void Require(bool condition, string name, List<string> log)
    {
        if (!condition) throw new Exception(name);
        log.Add("PASS " + name);
    }
}
