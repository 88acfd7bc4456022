/*
 * STAND-IN for the maker's servers: the sign-in service at
 * https://api.vendor.example/solvevanservice/api/ (device pairing, whose approval page approves the
 * pairing on a visit as the user's click would, and the account's sessions), the update server at
 * https://downloads.example/tanitim/abone/ (latest.json for the newest installer in releases, which
 * ships the current one, or in data/releases, signed with stubs/update-signing.key) and the packages
 * page at https://www.products.example/.
 * A signed-in account keeps the device's plan: the unpaid demo.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

/// <summary>
/// Handles device pairing, session management and update downloads against the shared
/// Program.State. Pairing takes three steps: pair/start stores a Pairing under a random id; any
/// request to the approve page then gives it a token and adds a session to the first account,
/// creating one if none exists; pair/poll with the matching poll value returns that token once and
/// drops the pairing. The session routes find the account through the X-Mining-Session header and
/// list its sessions grouped by device. Route locks and saves the state. Downloads picks the
/// highest parseable setup version and RSA-signs its version, url, sha256 and size.
/// </summary>
public static class Vendor
{
    const string Api = "/solvevanservice/api/";
    static State State => Program.State;

    public static async Task SignIn(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        if (path.StartsWith("/solvevanservice/approve/")) { await Approve(context, path.Substring("/solvevanservice/approve/".Length)); return; }
        if (!path.StartsWith(Api) || !HttpMethods.IsPost(context.Request.Method)) { context.Response.StatusCode = 404; return; }
        var body = await Program.Body(context);
        await Program.Json(context, Route(context, path.Substring(Api.Length), body));
    }

    static object Route(HttpContext context, string route, JsonObject body)
    {
        lock (State)
        {
            var fingerprint = body["fingerprint"]?.GetValue<string>() ?? "";
            if (!Regex.IsMatch(fingerprint, "^[a-f0-9]{64}$")) throw new Refusal(400, "Cihaz kimliği doğrulanamadı.");
            var device = fingerprint[..32];
            object result;
            if (route == "mining/pair/start")
            {
                var pairing = new Pairing { Id = State.Hex(12), Poll = State.Hex(16), Device = device, Name = body["deviceName"]?.GetValue<string>() ?? "", Version = body["appVersion"]?.GetValue<string>() ?? "" };
                State.Pairings[pairing.Id] = pairing;
                result = new { id = pairing.Id, poll = pairing.Poll, url = "https://api.vendor.example/solvevanservice/approve/" + pairing.Id };
            }
            else if (route == "mining/pair/poll")
            {
                if (!State.Pairings.TryGetValue(body["id"]?.GetValue<string>() ?? "", out var pairing) || pairing.Poll != body["poll"]?.GetValue<string>())
                    throw new Refusal(404, "Bağlantı isteği bulunamadı veya süresi doldu.");
                if (pairing.Token.Length > 0) State.Pairings.Remove(pairing.Id);
                result = pairing.Token.Length == 0 ? new { status = "pending" } : new { status = "approved", token = pairing.Token };
            }
            else
            {
                var token = context.Request.Headers["X-Mining-Session"].ToString();
                var account = State.Session(token);
                if (route == "mining/sessions/revoke-others") account.Sessions.RemoveAll(s => s.Device != device);
                else if (route == "mining/sessions/logout") account.Sessions.RemoveAll(s => s.Token == token);
                else if (route != "mining/sessions/list") throw new Refusal(404, "Bilinmeyen işlem.");
                result = new
                {
                    status = "ok",
                    devices = account.Sessions.GroupBy(s => s.Device).Select(g => new
                    {
                        id = g.Key, name = g.Last().Name, version = g.Last().Version, lastSeenUtc = g.Max(s => s.LastSeenUtc), isCurrent = g.Key == device, sessionCount = g.Count()
                    })
                };
            }
            State.Save();
            return result;
        }
    }

    /// <summary>
    /// The approval page: a visit approves the pairing for the user's account.
    /// </summary>
    static Task Approve(HttpContext context, string id)
    {
        lock (State)
        {
            if (!State.Pairings.TryGetValue(id, out var pairing))
                return Program.Html(context, "SOLNEBEX", "<h1>Bu bağlantı isteği bulunamadı veya süresi doldu.</h1>", 404);
            if (pairing.Token.Length == 0)
            {
                var account = State.Accounts.Values.FirstOrDefault() ?? (State.Accounts["user"] = new Account { Id = "user-" + State.Hex(6) });
                pairing.Token = State.Hex(32);
                account.Sessions.Add(new Session { Token = pairing.Token, Device = pairing.Device, Name = pairing.Name, Version = pairing.Version, LastSeenUtc = DateTimeOffset.UtcNow });
                State.Save();
            }
            return Program.Html(context, "SOLNEBEX", $"<h1>Bilgisayar onaylandı</h1><p>Bağlantı kodu: {WebUtility.HtmlEncode(id[^6..].ToUpperInvariant())}</p>");
        }
    }

    static string[] Releases => [Path.Combine(Program.Stubs, "releases"), Path.Combine(Program.Data, "releases")];

    /// <summary>
    /// latest.json for the newest RenteVel-Setup-&lt;version&gt;.exe in releases or data/releases, and the file.
    /// </summary>
    public static async Task Downloads(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        var files = Releases.Where(Directory.Exists).SelectMany(folder => Directory.GetFiles(folder, "RenteVel-Setup-*.exe")).ToArray();
        var newest = files.Select(f => (File: f, Version: Version.TryParse(Path.GetFileNameWithoutExtension(f)["RenteVel-Setup-".Length..], out var v) ? v : null))
            .Where(x => x.Version != null).OrderByDescending(x => x.Version).FirstOrDefault();
        if (path == "/tanitim/abone/latest.json" && newest.File != null)
        {
            var bytes = await File.ReadAllBytesAsync(newest.File);
            var version = newest.Version!.ToString();
            var url = "https://downloads.example/tanitim/abone/releases/RenteVel-Setup-" + version + ".exe";
            var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
            using var rsa = RSA.Create();
            rsa.ImportFromPem(await File.ReadAllTextAsync(Path.Combine(Program.Stubs, "update-signing.key")));
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(version + "\n" + url + "\n" + sha256 + "\n" + bytes.Length), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            await Program.Json(context, new { version, url, sha256, size = bytes.Length, signature = Convert.ToBase64String(signature) });
        }
        else if (path.StartsWith("/tanitim/abone/releases/") && files.FirstOrDefault(f => Path.GetFileName(f) == path["/tanitim/abone/releases/".Length..]) is { } file)
            await context.Response.SendFileAsync(file);
        else context.Response.StatusCode = 404;
    }

    public static Task Packages(HttpContext context) => Program.Html(context, "SOLNEBEX Mining paketleri",
        "<h1 id=\"mining-paketler\">Mining paketleri</h1><ul><li>Demo: toplam 5 işletme, 1 WhatsApp gönderimi</li><li>Premium</li><li>Premium+</li><li>İşletme</li></ul>");
}
