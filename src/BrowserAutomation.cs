/*
 * Drives a WebView2 page with embedded scripts to build map search URLs, read and scroll listing
 * results, and take one contact through a WhatsApp Web send. PrepareWhatsApp must run first for a
 * row. It resets the per-recipient state, opens the chat, checks the chat history, records
 * baselines and places a text or file draft. ClickSend then sends that draft, an optional separate
 * caption and an optional opt-out notice, each through SendPart. Every page step runs through
 * Eval, and SendPart checks the recipient and the draft before the click and polls for signs of
 * delivery after it.
 */
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenteVel;

public sealed class BrowserAutomation(WebView2 view, Action<string>? report = null, Func<Task<bool>>? confirmExisting = null)
{
    private readonly Action<string>? report = report;
    /// <summary>
    /// When set, this is asked whether to continue with a chat that already has messages; when
    /// null, an existing chat ends preparation with a skip status.
    /// </summary>
    private readonly Func<Task<bool>>? confirmExisting = confirmExisting;
    /// <summary>
    /// These are cleared at the start of PrepareWhatsApp. approvedNumber marks a number whose
    /// existing chat was accepted or whose first part was sent. preparedMediaNumber marks a number
    /// whose file preview passed the full proof. recipientHeader holds the chat header read after
    /// the chat opens.
    /// </summary>
    private string approvedNumber = "", preparedMediaNumber = "", recipientHeader = "";
    /// <summary>
    /// The Reason of the latest proof is written into the diagnostics file and picks the error
    /// text.
    /// </summary>
    private SendProof lastProof = new();
    /// <summary>
    /// Baselines of outgoing message IDs and per-text counts, reset per recipient and advanced as
    /// each part is confirmed.
    /// </summary>
    private readonly HashSet<string> observedOutgoing = new();
    private readonly Dictionary<string, int> observedTexts = new();

    /// <summary>
    /// The text is JSON-serialized so it reaches the script function as a JavaScript string
    /// literal, with quotes and line breaks escaped.
    /// </summary>
    private Task<int> TextCount(string text, CancellationToken ct)
        => Eval<int>(Script("wa-text-count") + "(" + JsonSerializer.Serialize(text) + ")", ct);

    /// <summary>
    /// Uses the header's title attribute, or else its visible text, and keeps only the trimmed
    /// first line; returns an empty string when there is no header.
    /// </summary>
    private Task<string> ReadRecipientHeader(CancellationToken ct)
        => Eval<string>("(()=>{const h=document.querySelector('#main header');return (h?.querySelector('[title]')?.getAttribute('title')||h?.innerText||'').trim().split('\\n')[0].trim();})()", ct);

    /// <summary>
    /// Loads the embedded resource RenteVel.Scripts.&lt;name&gt;.js and splices dependencies into
    /// placeholder comments. wa-state receives wa-outgoing. wa-proof receives wa-send-target,
    /// wa-recipient and wa-state, and wa-state receives wa-outgoing through the recursive call.
    /// Other names are returned unchanged, and a missing resource throws.
    /// </summary>
    public static string Script(string name)
    {
        using var stream = typeof(BrowserAutomation).Assembly.GetManifestResourceStream("RenteVel.Scripts." + name + ".js")
            ?? throw new InvalidOperationException("Tarayıcı betiği eksik.");
        using var reader = new StreamReader(stream);
        string script = reader.ReadToEnd();
        if (name == "wa-state") return script.Replace("/*OUTGOING*/", Script("wa-outgoing"));
        return name == "wa-proof" ? script.Replace("/*SEND_TARGET*/", Script("wa-send-target")).Replace("/*RECIPIENT*/", Script("wa-recipient")).Replace("/*WA_STATE*/", Script("wa-state")) : script;
    }

    /// <summary>
    /// A blank province falls back to a default. A blank district, or one equal to the province
    /// ignoring case, becomes a default district. For example, query "cafe ", province "Bursa" and
    /// district "bursa" give the escaped text "cafe Bursa Merkez". Any provider other than "Google
    /// Maps" yields the Yandex URL.
    /// </summary>
    public static string SearchUrl(string provider, string query, string province, string district = "")
    {
        if (string.IsNullOrWhiteSpace(query)) throw new InvalidOperationException("İşletme adı veya sektör yazın.");
        string targetProvince = string.IsNullOrWhiteSpace(province) ? "Antalya" : province.Trim();
        string targetDistrict = string.IsNullOrWhiteSpace(district) || string.Equals(targetProvince, district.Trim(), StringComparison.CurrentCultureIgnoreCase)
            ? "Merkez" : district.Trim();
        string text = Uri.EscapeDataString(query.Trim() + " " + targetProvince + " " + targetDistrict);
        return provider == "Google Maps" ? $"https://www.google.com/maps/search/{text}/?hl=tr" : $"https://yandex.com.tr/maps/?text={text}";
    }

    /// <summary>
    /// True only for https URLs on the listed Google or Yandex hosts whose path starts with /maps;
    /// ReadMap and ScrollMap depend on this check.
    /// </summary>
    public static bool MapOrigin(Uri? uri) => uri is { Scheme: "https" } &&
        (uri.Host == "www.google.com" || uri.Host == "maps.google.com" || uri.Host == "yandex.com.tr" || uri.Host == "yandex.com" || uri.Host == "yandex.ru") &&
        uri.AbsolutePath.StartsWith("/maps");

    /// <summary>
    /// Runs before the steps that act on the chat, so a page that has navigated away from WhatsApp
    /// Web stops the flow with an error.
    /// </summary>
    private void WhatsAppOrigin()
    {
        if (view.Source is not { Scheme: "https" } url || url.Host != "web.whatsapp.com") throw new InvalidOperationException("WhatsApp Web sayfası açık değil.");
    }

    /// <summary>
    /// Deserializes the JSON that ExecuteScriptAsync returns into T, matching names
    /// case-insensitively so camelCase script fields fill the classes below. WaitAsync only stops
    /// waiting; the script keeps running in the page.
    /// </summary>
    public async Task<T> Eval<T>(string script, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        string json = await view.ExecuteScriptAsync(script).WaitAsync(ct);
        return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Waits up to 45 seconds for this navigation only. Both handlers are attached before Navigate
    /// and always removed. A failure throws with the web error status, and a timeout surfaces as
    /// TimeoutException from WaitAsync.
    /// </summary>
    public async Task Navigate(string url, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Continuations run asynchronously, so the code after the await does not run inside the
        // WebView2 event handler.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ulong? requestedNavigation = null;
        void starting(object? _, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        { if (e.Uri == url && requestedNavigation is null) requestedNavigation = e.NavigationId; }
        void handler(object? _, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
        {
            if (requestedNavigation != args.NavigationId) return;
            if (args.IsSuccess) ready.TrySetResult(true);
            else ready.TrySetException(new InvalidOperationException("Sayfa yüklenemedi: " + args.WebErrorStatus));
        }
        view.NavigationStarting += starting;
        view.NavigationCompleted += handler;
        try
        {
            view.CoreWebView2.Navigate(url);
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(45), ct);
        }
        finally { view.NavigationStarting -= starting; view.NavigationCompleted -= handler; }
    }

    /// <summary>
    /// Requires a map page, stops with an error when the script reports a verification block, and
    /// drops rows whose name is blank.
    /// </summary>
    public async Task<List<Business>> ReadMap(CancellationToken ct = default)
    {
        if (!MapOrigin(view.Source)) throw new InvalidOperationException("Google veya Yandex Haritalar arama sayfasını açın. Giriş / doğrulama ekranı varsa önce tamamlayın.");
        var result = await Eval<MapResult>(Script("maps"), ct);
        if (result.Blocked) throw new InvalidOperationException("Arama sitesi doğrulama istiyor. Tarama durduruldu; tarayıcı sekmesini kontrol edin.");
        return result.Rows.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList();
    }

    public async Task<bool> ScrollMap(CancellationToken ct = default)
    {
        // Returns false without running any script when the page is not a map.
        if (!MapOrigin(view.Source)) return false;
        return await Eval<bool>(Script("scroll"), ct);
    }

    /// <summary>
    /// Returns an empty string when the draft is ready, or a status text when the contact is
    /// skipped. It throws on missing consent, an over-long description, a missing message box or a
    /// failed proof.
    /// </summary>
    public async Task<string> PrepareWhatsApp(Business row, Settings campaign, CancellationToken ct = default)
    {
        // State from the previous recipient is cleared first, so no earlier approval or prepared
        // media can carry over to this number.
        approvedNumber = ""; preparedMediaNumber = ""; recipientHeader = "";
        observedOutgoing.Clear(); observedTexts.Clear();
        // The landline check comes before the consent check, so landlines are skipped whether or
        // not consent exists.
        if (Services.IsTurkishLandline(row.Phone)) return "Sabit hat; WhatsApp gönderimi atlandı";
        if (!row.WhatsAppConsent) throw new InvalidOperationException("WhatsApp iletişim izni eksik.");
        string number = Services.NormalizePhone(row.Phone);
        // The 1000-character limit covers only the description; the opt-out notice is not counted.
        if (campaign.Description.Length > 1000) throw new InvalidOperationException("Web gönderiminde açıklamayı en çok 1000 karakter olarak kaydedin.");
        if (campaign.Attachment.Length > 0) SettingsStore.ValidateAttachment(campaign.Attachment);
        report?.Invoke("Alıcının WhatsApp sohbeti açılıyor…");
        await Navigate("https://web.whatsapp.com/send?phone=" + number, ct); WhatsAppOrigin();
        var state = await WaitForState(s => s.Ready, ct);
        if (state.Invalid) return "Numara WhatsApp’ta bulunamadı / geçersiz";
        recipientHeader = await ReadRecipientHeader(ct);
        string history = await CheckHistory(ct);
        // Only this exact status, and only with a callback, leads to confirmation. On approval the
        // chat is opened again, the header is re-read, and approvedNumber lets the later history
        // checks accept this chat. Any other non-empty status is returned as the skip reason.
        if (history == "Önceki sohbet var; gönderilmedi" && confirmExisting is not null)
        {
            if (!await confirmExisting()) return "Önceki sohbet kullanıcı tarafından atlandı; gönderilmedi";
            await Navigate("https://web.whatsapp.com/send?phone=" + number, ct);
            state = await WaitForState(s => s.Ready, ct);
            if (state.Invalid) return "Numara WhatsApp’ta bulunamadı / geçersiz";
            recipientHeader = await ReadRecipientHeader(ct);
            approvedNumber = number;
        }
        else if (history != "") return history;
        // Baselines are taken before any draft is placed: the outgoing IDs now on screen, and the
        // current counts of the description and of the notice text.
        observedOutgoing.UnionWith((await Eval<WaState>(Script("wa-state"), ct)).OutgoingIds);
        observedTexts[campaign.Description] = await TextCount(campaign.Description, ct);
        if (campaign.UnsubscribeLink.Length > 0) observedTexts[PromotionNotice.Text(campaign.UnsubscribeLink)] = await TextCount(PromotionNotice.Text(campaign.UnsubscribeLink), ct);
        if (campaign.Attachment.Length == 0)
        {
            report?.Invoke("Tanıtım metni hazırlanıyor…");
            // Selects the whole content of the footer message box, so the inserted text replaces
            // any leftover draft instead of appending to it.
            if (!await Eval<bool>("(()=>{const box=document.querySelector('#main footer [contenteditable=true][role=textbox]');if(!box)return false;box.focus();const range=document.createRange();range.selectNodeContents(box);getSelection().removeAllRanges();getSelection().addRange(range);return true;})()", ct))
                throw new InvalidOperationException("Mesaj alanı bulunamadı.");
            // The DevTools Input.insertText command inserts at the selection as typed input rather
            // than by setting DOM content.
            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.insertText", JsonSerializer.Serialize(new { text = campaign.Description })).WaitAsync(ct);
        }
        if (campaign.Attachment.Length > 0)
        {
            report?.Invoke("Tanıtım dosyası ekleniyor…");
            if (!await Eval<bool>(Script("wa-attach"), ct))
                throw new InvalidOperationException("WhatsApp dosya ekleme düğmesi bulunamadı. Sayfa yapısı değişmiş olabilir.");
            await AttachOriginalFile(campaign.Attachment, ct);
            report?.Invoke("Dosya eklendi; gönder düğmesi hazırlanıyor…");
            // After a 1.5 s pause, the proof runs with empty text and attachment true up to 20
            // times, 300 ms apart (about 6 s more). If the preview never becomes sendable,
            // diagnostics are saved and the error follows the proof reason.
            await Task.Delay(1500, ct);
            bool previewReady = false;
            for (int i = 0; i < 20 && !previewReady; i++)
            {
                SendProof preview = lastProof = await Eval<SendProof>(Script("wa-proof") + "(" +
                    JsonSerializer.Serialize(new { number, header = recipientHeader, text = "", attachment = true }) + ")", ct);
                previewReady = preview.Ready;
                if (!previewReady) await Task.Delay(300, ct);
            }
            if (!previewReady)
            {
                await SaveControlDiagnostics();
                throw new InvalidOperationException(ProofError(lastProof));
            }
        }
        report?.Invoke("Alıcı, dosya ve açıklama kontrol ediliyor…");
        WhatsAppOrigin();
        // The final proof checks the recipient, the header and the description together, with the
        // attachment flag taken from the campaign.
        SendProof proof = lastProof = await Eval<SendProof>(Script("wa-proof") + "(" +
            JsonSerializer.Serialize(new { number, header = recipientHeader, text = campaign.Description, attachment = campaign.Attachment.Length > 0 }) + ")", ct);
        if (!proof.Ready) throw new InvalidOperationException("Alıcı veya tanıtım taslağı doğrulanamadı. WhatsApp ekranını kontrol edin; gönderim yapılmadı.");
        // This is set only after the full proof passes; CheckHistory and SendPart use it to accept
        // the hidden composer of a file preview.
        if (campaign.Attachment.Length > 0) preparedMediaNumber = number;
        return "";
    }

    /// <summary>
    /// Supplies the file to the page's upload input without a native dialog. File chooser
    /// interception is enabled, the media menu is clicked, and the backendNodeId from
    /// Page.fileChooserOpened is passed to DOM.setFileInputFiles with the absolute path.
    /// Interception is always turned off and the handler detached afterward.
    /// </summary>
    internal async Task AttachOriginalFile(string path, CancellationToken ct)
    {
        var core = view.CoreWebView2; var chooser = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var receiver = core.GetDevToolsProtocolEventReceiver("Page.fileChooserOpened");
        void handler(object? _, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            using var json = JsonDocument.Parse(e.ParameterObjectAsJson);
            // Completes only for events that carry backendNodeId; other events are ignored.
            if (json.RootElement.TryGetProperty("backendNodeId", out var id)) chooser.TrySetResult(id.GetInt32());
        }
        receiver.DevToolsProtocolEventReceived += handler;
        try
        {
            await core.CallDevToolsProtocolMethodAsync("Page.enable", "{}").WaitAsync(ct);
            await core.CallDevToolsProtocolMethodAsync("Page.setInterceptFileChooserDialog", "{\"enabled\":true}").WaitAsync(ct);
            bool clicked = false;
            // Up to 20 tries, 300 ms apart. The menu flag is true for a .pdf extension in any
            // letter case.
            for (int i = 0; i < 20 && !clicked; i++) { WhatsAppOrigin(); clicked = await Eval<bool>(Script("wa-media-menu") + "(" + (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "true" : "false") + ")", ct); if (!clicked) await Task.Delay(300, ct); }
            if (!clicked) throw new InvalidOperationException("Fotoğraflar ve Videolar / Belge menüsü bulunamadı; dosya gönderilmedi.");
            // If no chooser opens within 10 seconds, the TimeoutException is turned into an error
            // saying nothing was sent.
            int node = await chooser.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
            WhatsAppOrigin();
            await core.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles", JsonSerializer.Serialize(new { files = new[] { Path.GetFullPath(path) }, backendNodeId = node })).WaitAsync(ct);
        }
        catch (TimeoutException) { throw new InvalidOperationException("Seçilen dosya menüsü yükleme alanını açmadı; gönderim yapılmadı."); }
        finally { receiver.DevToolsProtocolEventReceived -= handler; await core.CallDevToolsProtocolMethodAsync("Page.setInterceptFileChooserDialog", "{\"enabled\":false}"); }
    }

    /// <summary>
    /// Samples the history script up to 20 times, 500 ms apart. Five empty samples in a row mean no
    /// history, and any other sample resets the run. For example, empty, empty, unknown and then
    /// five empties return "" on the eighth sample. With no decision after 20 samples, a
    /// not-verified status is returned.
    /// </summary>
    public async Task<string> CheckHistory(CancellationToken ct = default)
    {
        report?.Invoke("Önceki sohbet kontrol ediliyor…");
        int emptySamples = 0;
        for (int i = 0; i < 20; i++)
        {
            WhatsAppOrigin();
            var history = await Eval<HistoryState>(Script("wa-history"), ct);
            // A composer hidden while media is prepared for this recipient counts as clear if a
            // media proof passes.
            if (history.State == "unknown" && history.Reason == "composer-hidden" && preparedMediaNumber.Length > 0)
            {
                var proof = await Eval<SendProof>(Script("wa-proof") + "(" + JsonSerializer.Serialize(new { number = preparedMediaNumber, header = recipientHeader, text = "", attachment = true }) + ")", ct);
                if (proof.Ready) return "";
            }
            if (history.State == "existing")
            {
                // An existing chat is accepted only when approvedNumber is set and the recipient
                // script matches it against the stored header.
                bool authorized = approvedNumber.Length > 0 && await Eval<bool>(Script("wa-recipient") + "(" + JsonSerializer.Serialize(new { number = approvedNumber, header = recipientHeader }) + ")", ct);
                return authorized ? "" : "Önceki sohbet var; gönderilmedi";
            }
            emptySamples = history.State == "empty" ? emptySamples + 1 : 0;
            if (emptySamples >= 5) return "";
            await Task.Delay(500, ct);
        }
        return "Sohbet geçmişi doğrulanamadı; gönderilmedi";
    }

    /// <summary>
    /// Sends up to three parts in order: the prepared draft, then for a file the description as its
    /// own message, then the opt-out notice when a link is set. Each later part is typed in and
    /// passed as a new Settings whose only set property is Description. Failures other than
    /// cancellation are wrapped with the count of completed parts, and nothing is retried.
    /// </summary>
    public async Task ClickSend(Settings campaign, Business row, CancellationToken ct = default)
    {
        int completed = 0;
        try
        {
            await SendPart(campaign, row, ct); completed++;
            // After the first part the chat has history, so this number is marked approved and the
            // history gate in SendPart accepts the later parts.
            approvedNumber = Services.NormalizePhone(row.Phone);
            if (campaign.Attachment.Length > 0)
            {
                report?.Invoke("Dosya gönderildi; açıklama ayrı mesaj olarak hazırlanıyor…");
                await PrepareText(campaign.Description, ct);
                await SendPart(new Settings { Description = campaign.Description }, row, ct); completed++;
            }
            if (!string.IsNullOrWhiteSpace(campaign.UnsubscribeLink))
            {
                report?.Invoke("Açıklama gönderildi; kişisel iptal bağlantısı gönderiliyor…");
                string notice = PromotionNotice.Text(campaign.UnsubscribeLink);
                await PrepareText(notice, ct);
                await SendPart(new Settings { Description = notice }, row, ct); completed++;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException($"Gönderim tamamlanamadı ({completed} bölüm işlendi). Otomatik tekrar yapılmadı. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Waits for a ready chat, selects all content in the message box and inserts the text through
    /// DevTools, the same way PrepareWhatsApp places a text draft.
    /// </summary>
    private async Task PrepareText(string text, CancellationToken ct)
    {
        await WaitForState(s => s.Ready, ct);
        if (!await Eval<bool>("(()=>{const box=document.querySelector('#main footer [contenteditable=true][role=textbox]');if(!box)return false;box.focus();const range=document.createRange();range.selectNodeContents(box);getSelection().removeAllRanges();getSelection().addRange(range);return true;})()", ct))
            throw new InvalidOperationException("Mesaj alanı bulunamadı.");
        await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.insertText", JsonSerializer.Serialize(new { text })).WaitAsync(ct);
    }

    /// <summary>
    /// Sends one part with checks around the click. allowHistory is true when approvedNumber is
    /// this number. mediaPrepared is true for a file part whose preview proof passed for this
    /// number.
    /// </summary>
    private async Task SendPart(Settings campaign, Business row, CancellationToken ct)
    {
        report?.Invoke("Gönderim öncesi son kontrol yapılıyor…");
        WhatsAppOrigin();
        string args = JsonSerializer.Serialize(new { number = Services.NormalizePhone(row.Phone), header = recipientHeader,
            text = campaign.Description, attachment = campaign.Attachment.Length > 0, allowHistory = approvedNumber == Services.NormalizePhone(row.Phone),
            mediaPrepared = campaign.Attachment.Length > 0 && preparedMediaNumber == Services.NormalizePhone(row.Phone) });
        var proof = lastProof = await Eval<SendProof>(Script("wa-proof") + "(" + args + ")", ct);
        if (!proof.Ready) { await SaveControlDiagnostics(); throw new InvalidOperationException(ProofError(proof)); }
        // Pre-click baselines: the outgoing IDs, and for a text part its count. wa-text-ack first
        // runs with snapshot true before the click and is later polled with the text and these
        // IDs.
        var before = await Eval<WaState>(Script("wa-state"), ct);
        observedOutgoing.UnionWith(before.OutgoingIds);
        int textBefore = campaign.Attachment.Length == 0 ? await TextCount(campaign.Description, ct) : 0;
        string acknowledgementArgs = JsonSerializer.Serialize(new { text = campaign.Description, before = before.OutgoingIds });
        if (campaign.Attachment.Length == 0) await Eval<bool>(Script("wa-text-ack") + "(" + JsonSerializer.Serialize(new { text = campaign.Description, snapshot = true }) + ")", ct);
        // The history gate, the proof and the click run in one script call, so no C# step can run
        // between the last check and the click. History must be empty, or existing with
        // allowHistory, or a hidden composer with mediaPrepared. A failed proof or a missing send
        // target returns false and throws.
        if (!await Eval<bool>("((args)=>{const history=" + Script("wa-history") + ";if(history.state!=='empty' && !(args.allowHistory && history.state==='existing') && !(args.mediaPrepared && history.state==='unknown' && history.reason==='composer-hidden'))return false;const proof=(" + Script("wa-proof") + ")(args);if(!proof.ready)return false;const button=(" + Script("wa-send-target") + ")(args.attachment);if(!button)return false;button.click();return true;})(" + args + ")", ct))
        {
            await SaveControlDiagnostics();
            throw new InvalidOperationException("Gönder düğmesi kesin olarak belirlenemedi.");
        }
        report?.Invoke(campaign.Attachment.Length > 0 ? "Dosya aktarıldı; sohbet alanına dönüş bekleniyor…" : "Mesaj gönderildi işareti bekleniyor…");
        int textSamples = 0;
        // Polls up to 60 times, 500 ms apart (about 30 s). A blocked or login state ends the
        // polling and falls to the failure below, while a recipient mismatch throws at once.
        for (int i = 0; i < 60; i++)
        {
            await Task.Delay(500, ct);
            WhatsAppOrigin();
            var after = await Eval<WaState>(Script("wa-state"), ct);
            if (after.Blocked || after.Login) break;
            if (!await Eval<bool>(Script("wa-recipient") + "(" + args + ")", ct)) throw new InvalidOperationException("Açık sohbet değişti; işlem durduruldu.");
            if (campaign.Attachment.Length > 0)
            {
                // A file part counts as sent once the chat is ready and no attachment send target
                // remains.
                bool mediaReady = after.Ready && await Eval<bool>("(" + Script("wa-send-target") + ")(true)===null", ct);
                if (mediaReady) { observedOutgoing.UnionWith(after.OutgoingIds); return; }
            }
            else
            {
                int textAfter = await TextCount(campaign.Description, ct);
                bool cleared = await Eval<bool>("(()=>{const b=document.querySelector('#main footer [contenteditable=true][role=textbox]');return !!b&&!b.innerText.trim();})()", ct);
                bool acknowledged = await Eval<bool>(Script("wa-text-ack") + "(" + acknowledgementArgs + ")", ct);
                // A text part needs two samples in a row with an empty box and either an
                // acknowledgement or a count above the baseline. For example, with textBefore 1, a
                // cleared box with count 2 twice returns; a non-empty box resets the run to zero.
                textSamples = cleared && (acknowledged || textAfter > textBefore) ? textSamples + 1 : 0;
                // The new count and IDs become the baselines for any later part.
                if (textSamples >= 2) { observedTexts[campaign.Description] = textAfter; observedOutgoing.UnionWith(after.OutgoingIds); return; }
            }
        }
        // Reason is set to acknowledgement, so the diagnostics file records this kind of failure.
        lastProof = new SendProof { Reason = "acknowledgement" }; await SaveControlDiagnostics();
        throw new InvalidOperationException("Gönderime tıklandı ancak yeni mesajın gönderildiği doğrulanamadı. Tekrar denenmedi; WhatsApp ekranını kontrol edin.");
    }

    /// <summary>
    /// Writes the diagnostics script output and the last proof reason to whatsapp-controls.json. It
    /// runs without cancellation and swallows every error, so a failed write cannot replace the
    /// error the caller throws next.
    /// </summary>
    private async Task SaveControlDiagnostics()
    {
        try
        {
            var diagnostics = await Eval<JsonElement>(Script("wa-diagnostics"), CancellationToken.None);
            Directory.CreateDirectory(SettingsStore.Folder);
            await File.WriteAllTextAsync(Path.Combine(SettingsStore.Folder, "whatsapp-controls.json"), JsonSerializer.Serialize(new { controls = diagnostics, failure = lastProof.Reason }));
        }
        catch { }
    }

    /// <summary>
    /// Polls up to 120 times, 500 ms apart (about 60 s). An invalid number returns before the
    /// condition is tested, so callers must check Invalid. A login state throws only from the tenth
    /// sample on, about 4.5 s in. Progress shows i / 2 as seconds every fourth non-ready sample, so
    /// sample 8 reads 4.
    /// </summary>
    private async Task<WaState> WaitForState(Func<WaState, bool> condition, CancellationToken ct)
    {
        for (int i = 0; i < 120; i++)
        {
            ct.ThrowIfCancellationRequested(); WhatsAppOrigin();
            var state = await Eval<WaState>(Script("wa-state"), ct);
            if (i % 4 == 0 && !state.Ready) report?.Invoke("Sohbetin yüklenmesi bekleniyor • " + (i / 2) + " saniye");
            if (state.Invalid) return state;
            if (state.Blocked) throw new InvalidOperationException("WhatsApp bir uyarı gösteriyor. Otomasyon durdu; ekranı kontrol edin.");
            if (condition(state)) return state;
            if (state.Login && i > 8) throw new InvalidOperationException("Önce WhatsApp Web sekmesinden QR kodla giriş yapın.");
            await Task.Delay(500, ct);
        }
        throw new InvalidOperationException("WhatsApp sohbeti hazır olmadı. Giriş ve bağlantınızı kontrol edin.");
    }

    /// <summary>
    /// Reasons not listed, including an empty reason and acknowledgement, fall to the send-button
    /// message.
    /// </summary>
    private static string ProofError(SendProof proof) => proof.Reason switch
    {
        "recipient" => "Açık sohbet seçilen alıcıyla eşleşmiyor; gönderim yapılmadı.",
        "blocked" => "WhatsApp giriş veya bağlantı uyarısı gösteriyor; gönderim yapılmadı.",
        "text-draft" => "Gönderilecek metin doğrulanamadı; gönderim yapılmadı.",
        _ => "Dosya eklendi ancak etkin Gönder düğmesi bulunamadı. WhatsApp ekranını kontrol edin."
    };
    /// <summary>
    /// These classes receive the script results; their defaults keep strings and arrays non-null
    /// when a script leaves a field out.
    /// </summary>
    public sealed class MapResult { public bool Blocked { get; set; } public List<Business> Rows { get; set; } = []; }
    public sealed class SendProof { public bool Ready { get; set; } public string Reason { get; set; } = ""; }
    public sealed class HistoryState { public string State { get; set; } = "unknown"; public string Reason { get; set; } = ""; }
    public sealed class WaState { public bool Ready { get; set; } public bool Invalid { get; set; } public bool Blocked { get; set; } public bool Login { get; set; } public string[] OutgoingIds { get; set; } = []; public string[] SentIds { get; set; } = []; }
}
