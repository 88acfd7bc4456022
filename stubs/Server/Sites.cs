/*
 * STAND-IN pages of Google Maps (www.google.com/maps), Yandex Maps (yandex.com.tr/maps) and
 * WhatsApp Web (web.whatsapp.com), reached only from the WebView2 stand-in's Chromium, which the
 * start command points at this server. The map sites list the businesses of stubs/businesses.json
 * that match a search, in the page shapes the program reads, and load more as the list scrolls.
 * WhatsApp Web is signed in, opens the chat of a number that the data file knows (or shows the
 * invalid-number dialog), and keeps the messages sent to each number in the stand-in's state.
 * Each business's own website has a home page that links to a contact page with its address.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

public sealed class BusinessData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Province { get; set; } = "";
    public string District { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Website { get; set; } = "";
    public string Email { get; set; } = "";
    public List<string> Chat { get; set; } = [];
}

public sealed class WaMessage
{
    public string Id { get; set; } = "";
    public bool Out { get; set; }
    public string Text { get; set; } = "";
    public string File { get; set; } = "";
    public DateTimeOffset Time { get; set; }
    /// <summary>Sent while tests ran, so the end of the tests removes it.</summary>
    public bool InTest { get; set; }
}

public static class Sites
{
    static readonly CultureInfo Turkish = new("tr-TR");
    static readonly Lazy<List<BusinessData>> Data = new(() => JsonNode.Parse(File.ReadAllText(Path.Combine(Program.Stubs, "businesses.json")))!["businesses"]
        .Deserialize<List<BusinessData>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
    static List<BusinessData> Businesses => Data.Value;
    static string E(string text) => WebUtility.HtmlEncode(text);
    static string Slug(BusinessData b) => Uri.EscapeDataString(b.Name.Replace(' ', '-'));

    /// <summary>
    /// The businesses whose name or category holds every word of the query, in the province and,
    /// unless it is "Merkez" (the whole city), the district that end the search text.
    /// </summary>
    static List<BusinessData> Search(string text)
    {
        // Only businesses whose province is a whole word of the query are found, and only when
        // every word before it occurs in the name or category, so "kafe ankara" matches a business
        // in Ankara with "Kafe" in its name but "kafe" alone matches none. Google and Yandex Maps
        // also return loose matches without a place name.
        var words = text.ToLower(Turkish).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        var found = new List<BusinessData>();
        foreach (var b in Businesses)
        {
            var at = words.IndexOf(b.Province.ToLower(Turkish));
            if (at < 0) continue;
            var district = words.Skip(at + 1).FirstOrDefault() ?? "merkez";
            if (district != "merkez" && district != b.District.ToLower(Turkish)) continue;
            var about = (b.Name + " " + b.Category).ToLower(Turkish);
            if (at > 0 && words.Take(at).All(about.Contains)) found.Add(b);
        }
        return found;
    }

    /// <summary>
    /// A result list showing eight results; scrolling to its end moves eight more in.
    /// </summary>
    static string Feed(string list, IEnumerable<string> items) =>
        $"<div {list} style=\"height:560px;overflow-y:auto\">{string.Concat(items.Take(8))}</div><template id=\"more\">{string.Concat(items.Skip(8))}</template>"
        + "<script>const feed=document.querySelector('#feed');feed.addEventListener('scroll',()=>{if(feed.scrollTop+feed.clientHeight>=feed.scrollHeight-40){const more=document.querySelector('#more').content;for(let i=0;i<8&&more.firstElementChild;i++)feed.append(more.firstElementChild);}});</script>";

    static Task Page(HttpContext context, string title, string body) =>
        Program.Html(context, title, "<style>div[role=article],.search-snippet-view{border-bottom:1px solid #ddd;padding:14px 0;min-height:80px}</style>" + body);

    public static Task Google(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        if (path.StartsWith("/maps/search/"))
        {
            var text = Uri.UnescapeDataString(path["/maps/search/".Length..].Trim('/'));
            var cards = Search(text).Select(b => $"<div role=\"article\" aria-label=\"{E(b.Name)}\"><a class=\"hfpxzc\" href=\"https://www.google.com/maps/place/{b.Id}-{Slug(b)}/\" aria-label=\"{E(b.Name)}\"></a>"
                + $"<div class=\"qBF1Pd\">{E(b.Name)}</div><div class=\"W4Efsd\">{E(b.Category)} · {E(b.Address)}</div>"
                + (b.Phone.Length > 0 ? $"<div class=\"W4Efsd\">Açık · <span class=\"UsdlK\">{E(b.Phone)}</span></div>" : "")
                + (b.Website.Length > 0 ? $"<a data-value=\"Web sitesi\" href=\"{E(b.Website)}\">Web sitesi</a>" : "") + "</div>");
            return Page(context, text + " - Google Haritalar", Feed("role=\"feed\" id=\"feed\"", cards));
        }
        // Here a place address carries the data file's Id before a dash. Google Maps place
        // addresses carry the name and coordinates instead.
        var place = Regex.Match(path, @"^/maps/place/(\d+)-");
        var business = place.Success ? Businesses.FirstOrDefault(b => b.Id.ToString() == place.Groups[1].Value) : null;
        // An unknown or malformed place address gets a bare 404 with no body, where Google Maps
        // answers with its own page.
        if (business == null) { context.Response.StatusCode = 404; return Task.CompletedTask; }
        return Page(context, business.Name + " - Google Haritalar", $"<h1>{E(business.Name)}</h1><div>{E(business.Category)}</div>"
            + $"<button data-item-id=\"address\">{E(business.Address)}, {E(business.District)}/{E(business.Province)}</button>"
            + (business.Phone.Length > 0 ? $"<button data-item-id=\"phone:tel:{E(business.Phone)}\">{E(business.Phone)}</button>" : "")
            + (business.Website.Length > 0 ? $"<a data-item-id=\"authority\" href=\"{E(business.Website)}\">{E(new Uri(business.Website).Host)}</a>" : ""));
    }

    public static Task Yandex(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        if (path is "/maps/" or "/maps" && context.Request.Query["text"].ToString() is { Length: > 0 } text)
        {
            var items = Search(text).Select(b => $"<li class=\"search-snippet-view\"><a class=\"search-snippet-view__link-overlay\" href=\"https://yandex.com.tr/maps/org/{Slug(b)}/{1000 + b.Id}/\"></a>"
                + $"<div class=\"search-business-snippet-view__title\">{E(b.Name)}</div><div class=\"search-business-snippet-view__address\">{E(b.Address)}</div></li>");
            return Page(context, text + " — Yandex Haritalar", Feed("class=\"scroll__container\" id=\"feed\"", items));
        }
        var org = Regex.Match(path, @"^/maps/org/[^/]+/(\d+)/");
        var business = org.Success ? Businesses.FirstOrDefault(b => (1000 + b.Id).ToString() == org.Groups[1].Value) : null;
        if (business == null) { context.Response.StatusCode = 404; return Task.CompletedTask; }
        return Page(context, business.Name + " — Yandex Haritalar", $"<h1 class=\"orgpage-header-view__header\">{E(business.Name)}</h1>"
            + $"<div class=\"orgpage-header-view__address\" itemprop=\"address\">{E(business.Address)}, {E(business.District)}</div>"
            + (business.Phone.Length > 0 ? $"<span itemprop=\"telephone\">{E(business.Phone)}</span>" : "")
            + (business.Website.Length > 0 ? $"<a class=\"business-urls-view__link\" itemprop=\"url\" href=\"{E(business.Website)}\">Site</a>" : ""));
    }

    /// <summary>
    /// The website of a business of the data file, by host name: its home page links to the contact
    /// page, which shows the business's address and e-mail address.
    /// </summary>
    public static Task Website(HttpContext context)
    {
        var business = Businesses.FirstOrDefault(b => b.Website.Length > 0 && new Uri(b.Website).Host == context.Request.Host.Host);
        if (business == null) { context.Response.StatusCode = 404; return Task.CompletedTask; }
        return context.Request.Path.Value switch
        {
            "/" => Program.Html(context, business.Name, $"<h1>{E(business.Name)}</h1><p>{E(business.Category)}</p><nav><a href=\"/\">Ana sayfa</a> <a href=\"/iletisim\">İletişim</a></nav>"),
            "/iletisim" => Program.Html(context, business.Name + " • İletişim", $"<h1>İletişim</h1><p>{E(business.Address)}, {E(business.District)}/{E(business.Province)}</p>"
                + (business.Phone.Length > 0 ? $"<p>Telefon: {E(business.Phone)}</p>" : "")
                + (business.Email.Length > 0 ? $"<p>E-posta: <a href=\"mailto:{E(business.Email)}\">{E(business.Email)}</a></p>" : "")),
            _ => Program.Html(context, "Sayfa bulunamadı", "<h1>Sayfa bulunamadı</h1>", 404)
        };
    }

    static string Number(string phone)
    {
        var digits = Regex.Replace(phone, "[^0-9]", "");
        return digits.StartsWith('0') ? "90" + digits[1..] : digits.Length == 10 ? "90" + digits : digits;
    }

    /// <summary>
    /// The chat with a number: what the stand-in keeps, starting from the data file's earlier messages.
    /// </summary>
    static List<WaMessage> Chat(BusinessData business)
    {
        var number = Number(business.Phone);
        if (!Program.State.WhatsApp.TryGetValue(number, out var messages))
            Program.State.WhatsApp[number] = messages = business.Chat.Select((text, i) => new WaMessage { Id = "false_" + number + "@c.us_SEED" + i, Text = text, Time = DateTimeOffset.UtcNow.AddDays(-3) }).ToList();
        return messages;
    }

    public static async Task WhatsApp(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        if (path == "/stub/send" && HttpMethods.IsPost(context.Request.Method))
        {
            var body = await Program.Body(context);
            lock (Program.State)
            {
                var business = Businesses.First(b => b.Phone.Length > 0 && Number(b.Phone) == body["phone"]?.GetValue<string>());
                Chat(business).Add(new WaMessage { Id = body["id"]!.GetValue<string>(), Out = true, Text = body["text"]?.GetValue<string>() ?? "", File = body["file"]?.GetValue<string>() ?? "", Time = DateTimeOffset.UtcNow, InTest = Program.State.TestBackups.Count > 0 });
                Program.State.Save();
            }
            // Every message is reported delivered as soon as it is saved, and the page then swaps
            // its clock icon straight for the delivered tick. WhatsApp shows sent and delivered
            // separately and waits for the recipient's phone.
            await Program.Json(context, new { status = "delivered" });
        }
        else if (path == "/send")
        {
            var number = Regex.Replace(context.Request.Query["phone"].ToString(), "[^0-9]", "");
            // A chat opens only for a 12-digit number whose third digit is 5 and that belongs to a
            // business of the data file. WhatsApp Web opens a chat for any number registered on
            // WhatsApp and shows this invalid-number dialog only for the others.
            var business = Businesses.FirstOrDefault(b => b.Phone.Length > 0 && Number(b.Phone) == number && number.Length == 12 && number[2] == '5');
            if (business == null)
            {
                await Program.Html(context, "WhatsApp", "<div id=\"app\"><div id=\"side\"><header>Sohbetler</header></div><div role=\"dialog\"><div>URL üzerinden paylaşılan telefon numarası geçersiz.</div><button>Tamam</button></div></div>");
                return;
            }
            string messages;
            lock (Program.State) messages = string.Concat(Chat(business).Select(Bubble));
            await Program.Html(context, "WhatsApp", $"<div id=\"app\"><div id=\"side\"><header>Sohbetler</header></div><div id=\"main\"><header><div title=\"{E(business.Name)}\"><span>{E(business.Name)}</span></div></header>"
                + $"<div id=\"messages\">{messages}</div>{Composer}</div></div><script>const phone='{number}';{Script}</script>");
        }
        else if (path == "/") await Program.Html(context, "WhatsApp", "<div id=\"app\"><div id=\"side\"><header>Sohbetler</header></div><div><h1>WhatsApp Web</h1><p>Bir sohbet seçin.</p></div></div>");
        else context.Response.StatusCode = 404;
    }

    /// <summary>
    /// A test's own look at the messages of a number (GET), or its reset to the data file (DELETE).
    /// </summary>
    public static async Task TestMessages(HttpContext context)
    {
        var number = context.Request.Query["phone"].ToString();
        List<WaMessage> messages;
        lock (Program.State)
        {
            if (HttpMethods.IsDelete(context.Request.Method)) { Program.State.WhatsApp.Remove(number); Program.State.Save(); }
            messages = [.. Program.State.WhatsApp.GetValueOrDefault(number) ?? []];
        }
        await Program.Json(context, messages);
    }

    static string Bubble(WaMessage m) => $"<div class=\"message-{(m.Out ? "out" : "in")}\" data-id=\"{E(m.Id)}\">"
        + (m.File.Length > 0 ? $"<span class=\"file\">📄 {E(m.File)}</span>" : $"<span class=\"selectable-text\">{E(m.Text).Replace("\n", "<br>")}</span>")
        + $" <span class=\"time\">{m.Time.ToLocalTime():HH:mm}</span>" + (m.Out ? "<span data-icon=\"msg-check\" aria-label=\"Teslim edildi\"></span>" : "") + "</div>";

    const string Composer = "<footer><div role=\"button\" tabindex=\"0\" title=\"Ekle\" onclick=\"menu()\"><span data-icon=\"plus-rounded\">+</span></div>"
        + "<div contenteditable=\"true\" role=\"textbox\" style=\"min-height:24px;border:1px solid #ccc\"></div><button aria-label=\"Gönder\" onclick=\"sendText()\"><span data-icon=\"send\">➤</span></button></footer>";

    /// <summary>
    /// The chat page's behaviour: WhatsApp's own rewrite of the address, the attach menu with its
    /// file fields, the media preview with its send control, and sending (also with Enter in the
    /// message box) with a delivery tick.
    /// </summary>
    const string Script = """
        history.replaceState({}, '', '/');
        const main = document.querySelector('#main');
        const time = () => new Date().toTimeString().slice(0, 5);
        function bubble(id, html) {
          const div = document.createElement('div');
          div.className = 'message-out'; div.dataset.id = id;
          div.innerHTML = html + ' <span class="time">' + time() + '</span><span data-icon="msg-time" aria-label="Bekliyor"></span>';
          document.querySelector('#messages').append(div);
          return div;
        }
        function deliver(div, body) {
          fetch('/stub/send', { method: 'POST', body: JSON.stringify(Object.assign({ phone, id: div.dataset.id }, body)) }).then(() => {
            const tick = div.querySelector('[data-icon]'); tick.dataset.icon = 'msg-check'; tick.setAttribute('aria-label', 'Teslim edildi');
          });
        }
        const newId = () => 'true_' + phone + '@c.us_' + Date.now().toString(16).toUpperCase();
        function sendText() {
          const box = main.querySelector('footer [role=textbox]');
          const text = box.innerText.trim();
          if (!text) return;
          const span = document.createElement('span'); span.className = 'selectable-text'; span.innerText = text;
          const div = bubble(newId(), span.outerHTML);
          box.innerHTML = '';
          deliver(div, { text });
        }
        main.querySelector('footer [role=textbox]').addEventListener('keydown', e => { if (e.key === 'Enter' && !e.shiftKey) { e.preventDefault(); sendText(); } });
        function menu() {
          if (document.querySelector('[role=menu]')) return;
          const list = document.createElement('div'); list.setAttribute('role', 'menu');
          list.innerHTML = '<div role="menuitem" onclick="pick(false)">Fotoğraflar ve Videolar</div><div role="menuitem" onclick="pick(true)">Belge</div>';
          document.body.append(list);
        }
        let chatFooter = null, chosen = null;
        function pick(documentFile) {
          document.querySelector('[role=menu]').remove();
          const input = document.createElement('input'); input.type = 'file'; input.accept = documentFile ? '*' : 'image/*,video/*';
          input.onchange = () => { chosen = input.files[0]; if (chosen) preview(); };
          input.click();
        }
        function preview() {
          chatFooter = main.querySelector('footer'); chatFooter.remove();
          const panel = document.createElement('div'); panel.id = 'media';
          panel.innerHTML = '<div class="media-name"></div><footer><div role="button" tabindex="0" aria-label="Gönder" onclick="sendFile()"><span data-icon="wds-ic-send-filled">➤</span></div></footer>';
          panel.querySelector('.media-name').textContent = chosen.name + ' (' + chosen.size + ' bayt)';
          main.append(panel);
        }
        function sendFile() {
          document.querySelector('#media').remove(); main.append(chatFooter);
          const span = document.createElement('span'); span.className = 'file'; span.textContent = '📄 ' + chosen.name;
          deliver(bubble(newId(), span.outerHTML), { file: chosen.name });
        }
        """;
}
