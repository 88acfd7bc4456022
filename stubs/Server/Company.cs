/*
 * STAND-IN for the company's server package at https://subscriptions.example/tanitim/abone/:
 * tenant.php (workspaces and companies), company.php (shared records, plan checks, send claims and
 * outcomes, the mail profile, e-mail sending into the outbox folder data/outbox), the preference
 * sync and each recipient's personal unsubscribe page. Every reply carries the calling device's
 * entitlement: the unpaid demo, unless a test's own call to /stub/device set another for its device.
 */
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

public static class Company
{
    public const string BaseUrl = "https://subscriptions.example/tanitim/abone/";
    static State State => Program.State;

    public static async Task Handle(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "/";
        var post = HttpMethods.IsPost(context.Request.Method);
        if (path == "/tanitim/abone/tenant.php" && post) await Program.Json(context, Enroll(context, await Program.Body(context)));
        else if (path == "/tanitim/abone/company.php" && post) await Program.Json(context, Call(context, await Program.Body(context)));
        else if (path == "/tanitim/abone/" && context.Request.Query["action"] == "sync") await Program.Json(context, Preferences(context));
        else if (path == "/tanitim/abone/") await PersonalPage(context);
        else if (path == "/stub/device" && post) await Program.Json(context, TestDevice(await Program.Body(context)));
        else context.Response.StatusCode = 404;
    }

    static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>
    /// The calling device, from its 64-hex fingerprint, and the signed-in account, if any.
    /// </summary>
    public static (string Device, string User) Identify(HttpContext context, JsonObject body)
    {
        var fingerprint = Text(body["fingerprint"]);
        if (!Regex.IsMatch(fingerprint, "^[a-f0-9]{64}$") || body["device"] != null && Text(body["device"]) != fingerprint[..32])
            throw new Refusal(400, "Cihaz kimliği doğrulanamadı.");
        var token = context.Request.Headers["X-Mining-Session"].ToString();
        if (token.Length == 0) return (fingerprint[..32], "");
        return (fingerprint[..32], State.Session(token).Id);
    }

    static object Connection(Tenant tenant, DevicePlan plan, string user) => new
    {
        TenantId = tenant.Id, TenantName = tenant.Name, CompanyCode = tenant.Code, SubscriptionUrl = BaseUrl,
        SubscriptionKey = tenant.Key, entitlement = State.Entitlement(plan, user)
    };

    static Tenant NewTenant(string name) => new() { Id = State.Hex(16), Name = name, Key = State.Hex(32) };

    static object Enroll(HttpContext context, JsonObject body)
    {
        lock (State)
        {
            var (device, user) = Identify(context, body);
            var plan = State.Plan(device);
            var name = Text(body["name"]).Trim();
            Tenant tenant;
            switch (Text(body["action"]))
            {
                case "private":
                    tenant = State.Tenants.Values.FirstOrDefault(t => t.PrivateDevice == device) ?? NewTenant(name.Length > 0 ? name : "Kişisel çalışma alanı");
                    tenant.PrivateDevice = device;
                    break;
                case "join":
                    var code = Text(body["code"]).Trim().ToUpperInvariant();
                    tenant = State.Tenants.Values.FirstOrDefault(t => t.Code.Length > 0 && t.Code == code) ?? throw new Refusal(404, "Firma kodu bulunamadı.");
                    break;
                case "create":
                    if (!plan.Team || !plan.IsOwner) throw new Refusal(403, "Yeni firma yalnızca İşletme paketinin yöneticisi tarafından oluşturulabilir.");
                    if (name.Length == 0) throw new Refusal(400, "Firma adını yazın.");
                    tenant = NewTenant(name);
                    tenant.Owner = user.Length > 0 ? user : device;
                    tenant.Code = "FM-" + string.Join("-", Enumerable.Range(0, 4).Select(_ => State.Hex(4).ToUpperInvariant()));
                    break;
                case "link":
                    if (user.Length == 0) throw new Refusal(401, "Önce SOLNEBEX hesabına giriş yapın.");
                    // An account without a workspace takes over the one this device brings along.
                    tenant = State.Tenants.Values.FirstOrDefault(t => t.Account == user)
                        ?? (State.Tenants.TryGetValue(Text(body["tenant"]), out var brought) && brought.Account.Length == 0 && Same(brought.Key, Text(body["key"])) ? brought : NewTenant("SOLNEBEX hesabı"));
                    tenant.LinkedInTest |= tenant.Account.Length == 0 && State.TestBackups.ContainsKey(device);
                    tenant.Account = user;
                    break;
                default: throw new Refusal(400, "Bilinmeyen işlem.");
            }
            State.Tenants[tenant.Id] = tenant;
            State.Save();
            return Connection(tenant, plan, user);
        }
    }

    static bool Same(string a, string b) => a.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    static Tenant Authorize(HttpContext context, string? tenantId = null)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        var key = authorization.StartsWith("Bearer ") ? authorization[7..].Trim() : "";
        var tenant = tenantId == null ? State.Tenants.Values.FirstOrDefault(t => Same(t.Key, key)) : State.Tenants.GetValueOrDefault(tenantId);
        return tenant != null && Same(tenant.Key, key) ? tenant : throw new Refusal(401, "Firma bağlantı anahtarı geçersiz.");
    }

    static object Call(HttpContext context, JsonObject body)
    {
        lock (State)
        {
            var (device, user) = Identify(context, body);
            var tenant = Authorize(context, context.Request.Headers["X-Solvevan-Tenant"].ToString());
            var plan = State.Plan(device);
            var seen = tenant.Devices.FirstOrDefault(d => d.Id == device) ?? new Device { Id = device };
            if (!tenant.Devices.Contains(seen)) tenant.Devices.Add(seen);
            seen.Name = Text(body["deviceName"]); seen.Version = Text(body["appVersion"]); seen.LastSeenUtc = DateTimeOffset.UtcNow;
            tenant.Attempts.RemoveAll(a => a.Outcome == "Pending" && a.StartedUtc < DateTimeOffset.UtcNow.AddMinutes(-10));
            var sends = new Sends(tenant, plan, device, user, body);
            object result = Text(body["action"]) switch
            {
                "entitlement" => new { status = "ok" },
                "skip" => Skip(tenant, body),
                "profile" => new
                {
                    TenantId = tenant.Id, tenant.FixedSender, tenant.SmtpHost, tenant.SmtpUser, tenant.SmtpPort,
                    CompanyCode = plan.IsOwner && tenant.Owner.Length > 0 && (tenant.Owner == device || tenant.Owner == user) ? tenant.Code : null
                },
                "smtp-save" => SaveSmtp(tenant, body),
                "health" => tenant.FixedSender || tenant.SmtpHost.Length > 0 && tenant.SmtpUser.Length > 0 && tenant.SmtpPort.Length > 0 && tenant.SmtpPassword.Length > 0
                    ? new { status = "ok" } : throw new Refusal(400, "Firmanın e-posta hesabı eksik. SMTP sunucusu, kullanıcı, port ve şifreyi kaydedin."),
                "sync" => Snapshot(tenant),
                "save" => Save(tenant, body),
                "discover" => Discover(plan, body),
                "claim" => sends.Claim(),
                "begin" => sends.Begin(),
                "finish" => sends.Settle(["Confirmed", "Uncertain"], ["Pending", "Started"]),
                "resolve" => sends.Settle(["Confirmed", "NotSent", "Partial"], ["Pending", "Started", "Uncertain"]),
                "cancel" => sends.Cancel(),
                "email" => sends.Email(),
                _ => throw new Refusal(400, "Bilinmeyen işlem.")
            };
            State.Save();
            var reply = Program.Node(result) as JsonObject ?? [];
            reply["entitlement"] = Program.Node(State.Entitlement(State.Plan(device), user));
            return reply;
        }
    }

    static object Skip(Tenant tenant, JsonObject body)
    {
        tenant.Skips.Add(new JsonObject { ["channel"] = Text(body["channel"]), ["reason"] = Text(body["reason"]), ["batch"] = Text(body["batch"]), ["record"] = Text(body["record"]?["Name"]) });
        return new { status = "ok" };
    }

    static object SaveSmtp(Tenant tenant, JsonObject body)
    {
        if (tenant.FixedSender) throw new Refusal(400, "Bu firmanın e-postaları sabit gönderen hesabından gider.");
        var port = Text(body["port"]);
        if (Text(body["host"]).Length == 0 || Text(body["user"]).Length == 0 || !int.TryParse(port, out var number) || number is < 1 or > 65535)
            throw new Refusal(400, "SMTP sunucusu, kullanıcı adı ve geçerli bir port girin.");
        tenant.SmtpHost = Text(body["host"]); tenant.SmtpUser = Text(body["user"]); tenant.SmtpPort = port;
        if (Text(body["password"]).Length > 0) tenant.SmtpPassword = Text(body["password"]);
        return new { status = "saved" };
    }

    static object Snapshot(Tenant tenant) => new
    {
        version = 2, tenantId = tenant.Id, revision = tenant.Revision, preferenceRevision = tenant.PreferenceRevision,
        records = tenant.Records,
        attempts = tenant.Attempts.Select(a => new { a.Id, a.RecordId, a.Channel, a.Recipient, a.Outcome, a.DeviceName, a.UserId, a.StartedUtc, a.OverrideReason }),
        subscriptions = Subscriptions(tenant),
        devices = tenant.Devices
    };

    static IEnumerable<object> Subscriptions(Tenant tenant) => tenant.Preferences.Select(p => new { token = p.Token, channel = p.Channel, blocked = p.Blocked, revision = p.Revision });

    static object Save(Tenant tenant, JsonObject body)
    {
        foreach (var record in body["records"]?.AsArray().OfType<JsonObject>() ?? []) Upsert(tenant, record);
        return Snapshot(tenant);
    }

    static string MapKey(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path).TrimEnd('/') : url;
    static string PhoneKey(string phone) { var digits = Regex.Replace(phone, "[^0-9]", ""); return digits.Length > 10 ? digits[^10..] : digits; }

    /// <summary>
    /// Finds the stored record by RecordId, map link, or name with phone or e-mail, replaces it with
    /// the given one, or adds that as a new record; returns its RecordId.
    /// </summary>
    public static string Upsert(Tenant tenant, JsonObject record)
    {
        string Get(JsonObject r, string name) => Text(r[name]);
        var (id, map, name, phone, email) = (Get(record, "RecordId"), MapKey(Get(record, "MapUrl")), Get(record, "Name"), PhoneKey(Get(record, "Phone")), Get(record, "Email"));
        var stored = tenant.Records.FirstOrDefault(x => id.Length > 0 && Get(x, "RecordId") == id)
            ?? tenant.Records.FirstOrDefault(x => map.Length > 0 && MapKey(Get(x, "MapUrl")) == map)
            ?? tenant.Records.FirstOrDefault(x => name.Length > 0 && Get(x, "Name").Equals(name, StringComparison.OrdinalIgnoreCase)
                && (phone.Length > 0 && PhoneKey(Get(x, "Phone")) == phone || email.Length > 0 && Get(x, "Email").Equals(email, StringComparison.OrdinalIgnoreCase)));
        var copy = (JsonObject)record.DeepClone();
        copy["RecordId"] = stored == null ? State.Hex(16) : Get(stored, "RecordId");
        if (stored == null) tenant.Records.Add(copy);
        else tenant.Records[tenant.Records.IndexOf(stored)] = copy;
        tenant.Revision++;
        return Get(copy, "RecordId");
    }

    /// <summary>
    /// Returns the cards the plan still allows; the demo counts each card once per device.
    /// </summary>
    static object Discover(DevicePlan plan, JsonObject body)
    {
        var allowed = new JsonArray();
        foreach (var card in body["records"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var key = Text(card["Source"]) + "|" + (Text(card["MapUrl"]) is { Length: > 0 } url ? MapKey(url) : Text(card["Name"]));
            if (plan.Tier == "free" && !plan.Discovered.Contains(key) && plan.Discovered.Count >= 5) continue;
            if (plan.Tier == "free") plan.Discovered.Add(key);
            allowed.Add(card.DeepClone());
        }
        return new { records = allowed };
    }

    /// <summary>
    /// The claim of a send, its start and its outcome, for one device and account.
    /// </summary>
    sealed class Sends(Tenant tenant, DevicePlan plan, string device, string user, JsonObject body)
    {
        string Channel => Text(body["channel"]);
        static object Refused(string message, string reason) => new { status = "refused", message, reason };
        int Remaining(string channel) => channel == "wa" ? plan.WhatsappLimit - plan.WhatsappUsed : plan.EmailLimit - plan.EmailUsed;
        const string NoQuota = "Bu kanal için gönderim hakkınız bulunmuyor. Paket ve günlük haklarınızı kontrol edin.";
        static string Unsubscribed(string channel) => channel == "wa" ? "Tekrar WhatsApp mesajı gönderilmesini istemiyor" : "Tekrar mail gönderilmesini istemiyor";
        string Token(string channel, string recipient) => State.Hmac(tenant.Key, channel + ":" + recipient);
        Preference? Preference(string channel, string recipient) => tenant.Preferences.FirstOrDefault(p => p.Token == Token(channel, recipient));
        string RateKey(string channel) => (user.Length > 0 ? user : device) + ":" + channel;

        /// <summary>
        /// The recipient's personal page, in the format of Subscriptions.Link.
        /// </summary>
        string Link(string channel, string recipient)
        {
            var token = Token(channel, recipient);
            return BaseUrl.TrimEnd('/') + "/?" + (tenant.Id == "solnebex" ? "" : "f=" + tenant.Id + "&") + "c=" + channel + "&t=" + token + "&s=" + State.Hmac(tenant.Key, "manage:" + channel + ":" + token);
        }

        Attempt Own(params string[] outcomes)
        {
            var attempt = tenant.Attempts.FirstOrDefault(a => a.Id == Text(body["id"])) ?? throw new Refusal(404, "Gönderim kaydı bulunamadı.");
            if (!outcomes.Contains(attempt.Outcome)) throw new Refusal(409, "Sonucu kesinleşmiş gönderim değiştirilemez.");
            return attempt;
        }

        public object Claim()
        {
            if (Channel is not ("wa" or "email") || body["record"] is not JsonObject record) throw new Refusal(400, "Geçersiz gönderim isteği.");
            var recipient = Text(body["overrideRecipient"]);
            if (recipient.Length == 0) throw new Refusal(400, "Alıcı belirlenemedi.");
            if (Remaining(Channel) <= 0) return Refused(NoQuota, "quota");
            var recordId = Upsert(tenant, record);
            var reason = "";
            if (Preference(Channel, recipient) is { Blocked: true } preference)
            {
                reason = Text(body["overrideReason"]).Trim();
                if (body["overrideUnsubscribe"]?.GetValue<bool>() != true || reason.Length < 10 || body["overrideRevision"]?.GetValue<long>() != preference.Revision)
                    return Refused(Unsubscribed(Channel), "unsubscribed");
            }
            var open = tenant.Attempts.FirstOrDefault(a => a.Channel == Channel && a.Recipient == recipient && a.Outcome is "Pending" or "Started" or "Uncertain");
            if (open != null)
                return new { status = "refused", message = "Başka cihazda işlem var veya önceki sonuç belirsiz.", reason = "uncertain", canResolve = open.Outcome != "Pending", attemptId = open.Id };
            var campaign = Text(body["campaign"]);
            var contacted = tenant.Attempts.Where(a => a.Channel == Channel && a.Recipient == recipient && a.Outcome == "Confirmed").ToList();
            if (contacted.Any(a => a.Campaign == campaign) || contacted.Count > 0 && body["allowRepeat"]?.GetValue<bool>() != true)
                return Refused("Daha önce iletişim kuruldu; tekrar gönderilmedi.", "contacted");
            if (State.NextSend.TryGetValue(RateKey(Channel), out var next) && next > DateTimeOffset.UtcNow)
                return new { status = "wait", seconds = (int)Math.Ceiling((next - DateTimeOffset.UtcNow).TotalSeconds) };
            var attempt = new Attempt
            {
                Id = State.Hex(16), RecordId = recordId, Channel = Channel, Recipient = recipient, Device = device, DeviceName = Text(body["deviceName"]),
                UserId = user, StartedUtc = DateTimeOffset.UtcNow, Campaign = campaign, OverrideReason = reason
            };
            tenant.Attempts.Add(attempt);
            return new { status = "claimed", id = attempt.Id, link = Link(Channel, recipient) };
        }

        /// <summary>
        /// A send may go out: counts it against the plan and starts the user's pause on the channel.
        /// </summary>
        (string Message, string Reason)? Start(Attempt attempt)
        {
            if (attempt.Device != device) throw new Refusal(403, "Bu gönderim başka bir cihaza ait.");
            (string, string)? refusal = Remaining(attempt.Channel) <= 0 ? (NoQuota, "quota")
                : Preference(attempt.Channel, attempt.Recipient)?.Blocked == true && attempt.OverrideReason.Length == 0 ? (Unsubscribed(attempt.Channel), "unsubscribed") : null;
            if (refusal != null) { tenant.Attempts.Remove(attempt); tenant.Revision++; return refusal; }
            attempt.Outcome = "Started";
            attempt.StartedUtc = DateTimeOffset.UtcNow;
            if (attempt.Channel == "wa") plan.WhatsappUsed++; else plan.EmailUsed++;
            var interval = Program.Settings.GetSection("SendIntervalSeconds:" + attempt.Channel).Get<int[]>() ?? [0, 0];
            State.NextSend[RateKey(attempt.Channel)] = DateTimeOffset.UtcNow.AddSeconds(plan.IntervalSeconds ?? Random.Shared.Next(interval[0], interval[1] + 1));
            tenant.Revision++;
            return null;
        }

        public object Begin() => Start(Own("Pending")) is { } refusal ? Refused(refusal.Message, refusal.Reason) : new { status = "started" };

        public object Settle(string[] outcomes, string[] from)
        {
            var outcome = Text(body["outcome"]);
            if (!outcomes.Contains(outcome)) throw new Refusal(400, "Geçersiz sonuç.");
            Own(from).Outcome = outcome;
            tenant.Revision++;
            return new { status = "ok" };
        }

        public object Cancel()
        {
            tenant.Attempts.Remove(Own("Pending"));
            tenant.Revision++;
            return new { status = "cancelled" };
        }

        /// <summary>
        /// Writes the e-mail it would send (to the attempt's recipient, with the campaign, the
        /// attachment and the notice with the personal link) as an .eml file into data/outbox.
        /// </summary>
        public object Email()
        {
            var attempt = Own("Pending");
            if (attempt.Channel != "email") throw new Refusal(400, "Geçersiz gönderim isteği.");
            if (!tenant.FixedSender && (tenant.SmtpUser.Length == 0 || tenant.SmtpPassword.Length == 0))
            {
                tenant.Attempts.Remove(attempt);
                tenant.Revision++;
                return new { status = "skip", message = "Firmanın e-posta hesabı ayarlanmamış; e-posta gönderilmedi.", reason = "smtp" };
            }
            if (Start(attempt) is { } refusal) return new { status = "skip", message = refusal.Message, reason = refusal.Reason };
            var sender = tenant.FixedSender ? "tanitim@solnebex.example" : tenant.SmtpUser.Contains('@') ? tenant.SmtpUser : tenant.SmtpUser + "@" + tenant.SmtpHost;
            using var message = new MailMessage(sender, attempt.Recipient)
            {
                Subject = Text(body["subject"]), SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8,
                Body = Text(body["description"]) + "\n\n--\nBu e-posta tanıtım amacıyla gönderilmiştir. Tanıtım e-postaları almak istemiyorsanız kişisel bağlantınızdan aboneliğinizi iptal edebilirsiniz: " + Link("email", attempt.Recipient)
            };
            var attachment = Convert.FromBase64String(Text(body["attachment"]));
            if (attachment.Length > 0) message.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(attachment), Text(body["attachmentName"])));
            var outbox = Path.Combine(Program.Data, "outbox");
            Directory.CreateDirectory(outbox);
            using (var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = outbox })
                smtp.Send(message);
            attempt.Outcome = "Confirmed";
            return new { status = "sent", outcome = "Confirmed" };
        }
    }

    static object Preferences(HttpContext context)
    {
        lock (State)
        {
            var tenant = Authorize(context);
            return new { version = 1, revision = tenant.PreferenceRevision, subscriptions = Subscriptions(tenant) };
        }
    }

    /// <summary>
    /// The recipient's personal page: leaves, or joins again, the company's campaigns on one channel.
    /// </summary>
    static async Task PersonalPage(HttpContext context)
    {
        var query = context.Request.Query;
        string tenantId = query["f"].ToString() is { Length: > 0 } f ? f : "solnebex", channel = query["c"].ToString(), token = query["t"].ToString();
        string title, text;
        lock (State)
        {
            if (!State.Tenants.TryGetValue(tenantId, out var tenant) || channel is not ("wa" or "email") || !Regex.IsMatch(token, "^[a-f0-9]{64}$")
                || !Same(State.Hmac(tenant.Key, "manage:" + channel + ":" + token), query["s"].ToString()))
            {
                title = "Geçersiz bağlantı";
                text = "<h1>Bu bağlantı geçerli değil.</h1>";
            }
            else
            {
                var preference = tenant.Preferences.FirstOrDefault(p => p.Token == token);
                if (HttpMethods.IsPost(context.Request.Method) && context.Request.Form["choice"].ToString() is "unsubscribe" or "subscribe")
                {
                    if (preference == null) tenant.Preferences.Add(preference = new Preference { Token = token, Channel = channel });
                    preference.Blocked = context.Request.Form["choice"] == "unsubscribe";
                    preference.Revision = ++tenant.PreferenceRevision;
                    State.Save();
                }
                var blocked = preference?.Blocked == true;
                var kind = channel == "wa" ? "WhatsApp" : "e-posta";
                title = tenant.Name + " • Tanıtım tercihi";
                text = $"<h1>{WebUtility.HtmlEncode(title)}</h1><p id=\"state\">{(blocked ? $"Bu firmadan {kind} ile tanıtım almıyorsunuz." : $"Bu firmadan {kind} ile tanıtım alıyorsunuz.")}</p>"
                    + $"<form method=\"post\"><button name=\"choice\" value=\"{(blocked ? "subscribe" : "unsubscribe")}\">{(blocked ? "Yeniden abone ol" : "Aboneliği iptal et")}</button></form>";
            }
        }
        await Program.Html(context, title, text);
    }

    /// <summary>
    /// A test's own call: sets its device's plan (absent fields give the demo) and may clear what
    /// the device has used and its pause between sends; restore ends the tests (State.EndTests).
    /// </summary>
    static object TestDevice(JsonObject body)
    {
        lock (State)
        {
            var device = Text(body["device"]);
            if (!Regex.IsMatch(device, "^[a-f0-9]{32}$")) throw new Refusal(400, "device");
            if (body["restore"]?.GetValue<bool>() == true)
            {
                State.EndTests(device);
                State.Save();
                return State.Entitlement(State.Plan(device), "");
            }
            var plan = State.Plan(device);
            if (!State.TestBackups.ContainsKey(device)) State.TestBackups[device] = System.Text.Json.JsonSerializer.Deserialize<DevicePlan>(System.Text.Json.JsonSerializer.Serialize(plan))!;
            if (body["reset"]?.GetValue<bool>() == true) { State.Plans[device] = plan = new(); foreach (var key in State.NextSend.Keys.Where(k => k.StartsWith(device)).ToList()) State.NextSend.Remove(key); }
            plan.Tier = Text(body["tier"]) is { Length: > 0 } tier ? tier : "free";
            plan.EmailLimit = body["emailLimit"]?.GetValue<int>() ?? 0;
            plan.WhatsappLimit = body["whatsappLimit"]?.GetValue<int>() ?? 1;
            plan.Team = body["team"]?.GetValue<bool>() ?? false;
            plan.IsOwner = body["isOwner"]?.GetValue<bool>() ?? false;
            plan.IntervalSeconds = body["intervalSeconds"]?.GetValue<int>();
            plan.QuotaDay = "";
            State.Save();
            return State.Entitlement(State.Plan(device), "");
        }
    }
}
