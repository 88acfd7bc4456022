/*
 * The records that RecordsStore keeps encrypted in records.bin: the company's businesses, the send
 * attempts and recipient preferences that the server reports, and the company's devices, with the
 * revisions and service fingerprint that guard against rollback and key changes.
 */
namespace RenteVel;

public sealed class RecordsState
{
    public int Schema { get; set; } = 1;
    public long CompanyRevision { get; set; }
    public long ServerRevision { get; set; }
    public List<Business> Businesses { get; set; } = [];
    public List<SendAttempt> Attempts { get; set; } = [];
    public List<SubscriptionPreference> Preferences { get; set; } = [];
    public List<CompanyDevice> Devices { get; set; } = [];
    public string ServiceFingerprint { get; set; } = "";
}

/// <summary>
/// One send to one recipient on one channel. The server moves Outcome from Pending (claimed) through
/// Started to Confirmed, Uncertain, NotSent or Partial.
/// </summary>
public sealed class SendAttempt
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string RecordId { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Recipient { get; set; } = "";
    public string Outcome { get; set; } = "Pending";
    public string DeviceName { get; set; } = "";
    public string UserId { get; set; } = "";
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The reason an operator gave for sending to a recipient who had unsubscribed.
    /// </summary>
    public string OverrideReason { get; set; } = "";
    /// <summary>
    /// The outcome in the catalog's words for the history grid, followed by the operator's
    /// exception reason when there is one.
    /// </summary>
    public string DisplayOutcome => UiText.T(Outcome switch
    {
        "Pending" => "Taslak hazırlanıyor",
        "Started" => "Gönderiliyor; sonuç bekleniyor",
        "Confirmed" => "Gönderim doğrulandı",
        "Uncertain" => "Belirsiz; kontrol gerekli",
        "NotSent" => "Gönderilmedi (elle doğrulandı)",
        "Partial" => "Kısmi gönderildi; elle yeniden deneme açıldı",
        _ => Outcome
    }) + (OverrideReason.Length > 0 ? " • " + UiText.T("Operatör istisnası: ") + OverrideReason : "");
}

/// <summary>
/// A recipient's choice for one channel, keyed by the HMAC token of Subscriptions.Token.
/// </summary>
public sealed class SubscriptionPreference
{
    public string Token { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool Blocked { get; set; }
    public long Revision { get; set; }
}
