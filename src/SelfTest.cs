/*
 * Runs an offline self-check of the listing and messaging logic, first calling pure helpers for
 * phones, email, summaries, search URLs and settings, then hosting a WebView2 in an off-screen
 * form whose every request is answered with whatever HTML is currently assigned to the shared html
 * variable. Map parsing, history guards, attachment upload, send targeting and acknowledgement
 * scripts then run against these fabricated pages through BrowserAutomation. Each check appends a
 * PASS line or throws, and the first failure ends the run with one FAIL line and exit code 1. The
 * collected lines are always written to self-test.txt before the form closes. Browser checks
 * depend on order: each page must be assigned to html before the navigation or PrepareWhatsApp
 * call that loads it.
 */
using System.Text.Json;
using System.Net;
using Microsoft.Web.WebView2.WinForms;

namespace RenteVel;

/// <summary>
/// Entry point for the self-check; all state lives in locals of Run, so nothing carries over
/// between runs except the files it writes.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Blocks inside Application.Run until the host form closes. The async work starts from the
    /// Shown handler, so it runs on the form's UI thread with a live message loop.
    /// </summary>
    public static void Run()
    {
        // Manual start position at -20000,-20000 keeps the window shown but off any screen. The
        // fixed size gives the docked WebView2 a real layout area.
        var host=new Form{ShowInTaskbar=false,StartPosition=FormStartPosition.Manual,Location=new(-20000,-20000),Size=new(1000,800)};
        // The checks list is shared between the async handler, which fills it, and its finally
        // block, which writes it out.
        try {var checks=new List<string>();
        // This inner try/catch is what turns any exception into a FAIL line; the outer try only
        // guarantees disposal of the form.
        host.Shown+=async(_,_)=>{try{
        // A false condition throws with the check name as its message, so the remaining checks are
        // skipped and the catch records "FAIL " plus that exception.
        void ok(bool condition,string name){if(!condition)throw new Exception(name);checks.Add("PASS "+name);}
        // Expected trace: "0532 123 45 67" has its spaces dropped and the leading 0 replaced by
        // 90, giving 905321234567.
        ok(Services.NormalizePhone("0532 123 45 67")=="905321234567","Turkish phone normalization");
        ok(Services.NormalizePhone("+44 20 7946 0958")=="442079460958","International phone retained");
        // The 0090 prefix must reduce to the same 905321234567 as the domestic form above.
        ok(Services.NormalizePhone("0090 532 123 45 67")=="905321234567","International prefix normalization");
        // Every geographic number must be recognised as a landline, whether it is written with a
        // leading 0, with +90 or with 0090.
        ok(new[]{"0242 123 45 67","+90 242 123 45 67","0090 212 123 45 67","0312 123 45 67","0442 123 45 67"}.All(Services.IsTurkishLandline),"Turkish geographic landlines recognized in domestic and international formats");
        // A mobile prefix (532), a foreign number and non-digit text must all return false.
        ok(new[]{"0532 123 45 67","+90 532 123 45 67","+44 20 7946 0958","not a number"}.All(value=>!Services.IsTurkishLandline(value)),"Mobile, international and invalid values are not misclassified as Turkish landlines");
        // An empty string and a value without an @ both count as having no email.
        ok(Services.HasEmail(new Business{Email="info@example.invalid"})&&!Services.HasEmail(new Business{Email=""})&&!Services.HasEmail(new Business{Email="invalid"}),"Fallback requires a usable email address");
        // SendSummary is expected to report each distinct status as "count × status", even when
        // nothing was sent.
        ok(Services.SendSummary(true,0,new[]{new Business{Status="Önceki sohbet var; gönderilmedi"}}).Contains("1 × Önceki sohbet var; gönderilmedi"),"Zero-send result explicitly explains existing-conversation skip");
        // Two identical skip statuses collapse into one "2 ×" line alongside the single successful
        // send.
        ok(Services.SendSummary(true,1,new[]{new Business{Status="Sabit hat; WhatsApp gönderimi atlandı"},new Business{Status="Sabit hat; WhatsApp gönderimi atlandı"}}).Contains("2 × Sabit hat"),"Result groups skipped recipients separately from successful sends");
        // Only InvalidOperationException counts as a rejection. If the call returns normally, the
        // explicit throw turns that into a failure, and any other exception type reaches the FAIL
        // handler.
        try{Services.NormalizePhone("abc05321234567");throw new Exception("Invalid phone accepted");}catch(InvalidOperationException){checks.Add("PASS Malformed phone rejected");}
        // With empty city and district, the query falls back to "Antalya Merkez". Unescaping lets
        // the check compare plain text whatever encoding SearchUrl applies.
        ok(Uri.UnescapeDataString(BrowserAutomation.SearchUrl("Google Maps","teknik","","")).Contains("teknik Antalya Merkez"),"Default Antalya center without API key");
        ok(Uri.UnescapeDataString(BrowserAutomation.SearchUrl("Yandex Maps","teknik","İstanbul","Kadıköy")).Contains("teknik İstanbul Kadıköy"),"Separate city and optional district");
        ok(!BrowserAutomation.MapOrigin(new Uri("https://www.google.com.attacker.test/maps/")),"Map origin rejects lookalike domains");
        // IPv4 loopback, a private 192.168 address and IPv6 loopback are rejected, while a public
        // address is accepted.
        ok(!WebsiteEmail.PublicAddress(IPAddress.Parse("127.0.0.1"))&&!WebsiteEmail.PublicAddress(IPAddress.Parse("192.168.1.10"))&&!WebsiteEmail.PublicAddress(IPAddress.Parse("::1"))&&WebsiteEmail.PublicAddress(IPAddress.Parse("8.8.8.8")),"Website scanner excludes local network");
        // A default Settings instance is serialized so the check sees the property names that
        // would be persisted.
        var saved=JsonSerializer.Serialize(new Settings());
        ok(!saved.Contains("SmtpPassword")&&!saved.Contains("GoogleKey")&&!saved.Contains("Template"),"Settings contain no paid API credentials");
        // Private mode in a separate TestBrowser folder keeps this run's browsing data out of any
        // other WebView2 profile. The using disposes the control when the handler finishes.
        using var view=new WebView2{Dock=DockStyle.Fill,CreationProperties=new()
        {UserDataFolder=Path.Combine(AppContext.BaseDirectory,"TestBrowser"),IsInPrivateModeEnabled=true}};
        host.Controls.Add(view);
        // CoreWebView2 is null until this completes, so the filter and handler below must come
        // after it.
        await view.EnsureCoreWebView2Async();
        // The request handler captures this variable, so each reassignment changes what the next
        // request receives.
        var html="";
        // The "*" filter over all resource contexts routes every request, subresources included,
        // to the handler, so no page reaches the network.
        view.CoreWebView2.AddWebResourceRequestedFilter("*",Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
        // Each request gets a new stream over the current html as UTF-8 with status 200, whatever
        // URL was asked for.
        view.CoreWebView2.WebResourceRequested+=(_,e)=>e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(
            new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html)),200,"OK","Content-Type: text/html; charset=utf-8");
        // Progress texts reported by the automation pile up in phases and are only checked near
        // the end.
        var phases=new List<string>();var browser=new BrowserAutomation(view,phases.Add);
        // Two result articles: the first has a name, phone and website, and the second has only a
        // name, to test missing fields.
        html="""
<html><body><div role="article"><a href="https://www.google.com/maps/place/Fictional/" aria-label="Örnek Teknik"></a><span class="UsdlK">0242 123 45 67</span><a href="https://example.com" data-value="Web sitesi">Web sitesi</a></div><div role="article"><a href="https://www.google.com/maps/place/Other/" aria-label="Eksik Alan"></a></div></body></html>
""";
        await browser.Navigate("https://www.google.com/maps/search/fixture/");
        var rows=await browser.ReadMap();
        // The website is expected with a trailing slash, the normalized form a DOM href property
        // returns. The second row's phone must be an empty string rather than absent.
        ok(rows.Count==2&&rows[0].Phone=="0242 123 45 67"&&rows[0].Website=="https://example.com/"&&rows[1].Phone=="","Google DOM extracts fields and preserves missing values");
        html="<html><body><h1>Örnek Teknik</h1><span itemprop=\"telephone\">+90 242 123 45 67</span><a class=\"business-urls-view__link\" itemprop=\"url\" href=\"https://example.org\">Site</a></body></html>";
        // The same ReadMap call on a Yandex organisation URL must yield exactly one row from the
        // detail markup.
        await browser.Navigate("https://yandex.com.tr/maps/org/fixture/123/");
        rows=await browser.ReadMap();
        ok(rows.Count==1&&rows[0].Phone=="+90 242 123 45 67"&&rows[0].Website=="https://example.org/","Yandex detail DOM extracts phone and website");
        html="<body>Olağan dışı trafik</body>";await browser.Navigate("https://www.google.com/maps/search/blocked/");
        // A page showing the challenge text must make ReadMap throw InvalidOperationException
        // rather than return an empty list.
        try{await browser.ReadMap();throw new Exception("Challenge ignored");}catch(InvalidOperationException){checks.Add("PASS Challenge stops extraction");}
        // The chat already holds an outgoing message with id true_old, whose emoji is an img alt
        // and whose line break is a br.
        html="<body><div id=\"main\"><div data-id=\"true_old\"><span class=\"selectable-text\"><img alt=\"🚀\"> Merhaba<br>XYZ</span></div><footer><div role=\"textbox\" contenteditable=\"true\"></div></footer></div></body>";
        await browser.Navigate("https://web.whatsapp.com/send?phone=905321234567");
        // Script text followed by a call with the expected text and the ids seen before sending.
        // The \n and the emoji must match the br and img alt in the bubble. The same script is
        // reused by later checks.
        var ackScript=BrowserAutomation.Script("wa-text-ack")+"({text:'🚀 Merhaba\\nXYZ',before:['true_old']})";
        // The only matching bubble is listed in before, so it must not count as a new send.
        ok(!await browser.Eval<bool>(ackScript),"Old identical emoji message does not acknowledge a new send");
        // Inserts a new matching bubble with a read icon. The wrapper returns true only so
        // Eval<bool> has a typed result.
        await browser.Eval<bool>("(()=>{document.querySelector('#main').insertAdjacentHTML('afterbegin','<div data-id=\"true_new\"><span class=\"selectable-text\"><img alt=\"🚀\"> Merhaba<br>XYZ</span><span data-icon=\"wds-ic-read\"></span></div>');return true;})()");
        ok(await browser.Eval<bool>(ackScript),"New outgoing emoji image and multiline text are acknowledged");
        // Changing the id prefix from true_ to false_ turns the same bubble into an incoming one.
        await browser.Eval<bool>("(()=>{document.querySelector('[data-id=true_new]').setAttribute('data-id','false_incoming');return true;})()");
        ok(!await browser.Eval<bool>(ackScript),"Incoming identical text never acknowledges an outgoing message");
        // snapshot:true records the current bubbles, so the classless bubble inserted next can be
        // told apart as new.
        await browser.Eval<bool>(BrowserAutomation.Script("wa-text-ack")+"({text:'🚀 Merhaba\\nXYZ',snapshot:true})");
        await browser.Eval<bool>("(()=>{document.querySelector('#main').insertAdjacentHTML('afterbegin','<div><span data-icon=\"tail-out\"></span><p><img alt=\"🚀\"> Merhaba<br>XYZ</p></div>');return true;})()");
        ok(await browser.Eval<bool>(ackScript),"New classless outgoing bubble is recognized without data-id");
        // A second snapshot taken after that bubble exists means it must no longer acknowledge
        // anything.
        await browser.Eval<bool>(BrowserAutomation.Script("wa-text-ack")+"({text:'🚀 Merhaba\\nXYZ',snapshot:true})");
        ok(!await browser.Eval<bool>(ackScript),"Existing classless bubble never acknowledges a subsequent send");
        // Shared campaign settings; the attachment loop later mutates Attachment and
        // UnsubscribeLink on this same instance.
        var campaign=new Settings{Description="Merhaba"};
        // Four incomplete pages: loading text, main without a footer, a footer without a textbox,
        // and a hidden textbox.
        foreach(var failed in new[]{"<body>Loading WhatsApp</body>","<body><div id='main'></div></body>","<body><div id='main'><footer></footer></div></body>","<body><div id='main'><footer><div role='textbox' contenteditable='true' style='display:none'></div></footer></div></body>"})
        {
            html=failed;
            await browser.Navigate("https://web.whatsapp.com/send?phone=905321234567");
            // wa-state must still return an object that deserializes into WaState, with Ready
            // false, rather than a value that breaks JSON conversion.
            var partial=await browser.Eval<BrowserAutomation.WaState>(BrowserAutomation.Script("wa-state"));
            ok(!partial.Ready,"Loading or missing composer returns Boolean false without JSON conversion failure");
        }
        var row=new Business{Phone="05321234567"};
        // WhatsAppConsent defaults to false here, so PrepareWhatsApp must throw before it
        // navigates anywhere.
        try{await browser.PrepareWhatsApp(row,campaign);throw new Exception("Consent ignored");}catch(InvalidOperationException){checks.Add("PASS WhatsApp consent required before navigation");}
        row.WhatsAppConsent=true;
        // Three forms of attach control: an aria-label, a title, and a role=button wrapping the
        // attach-menu-plus icon.
        foreach(var attachBody in new[]{"<button aria-label='Attach'></button>","<button title='Ekle'></button>","<div role='button' tabindex='0'><span data-icon='attach-menu-plus'></span></div>"})
        {
            // The inline script wires the footer's first child to set data-clicked, proving a real
            // click and not just detection.
            html="<body><div id='main'><footer>"+attachBody+"</footer></div><script>document.querySelector('footer').firstElementChild.onclick=()=>document.body.dataset.clicked='yes';</script></body>";
            await browser.Navigate("https://web.whatsapp.com/send?phone=905321234567");
            ok(await browser.Eval<bool>(BrowserAutomation.Script("wa-attach")) && await browser.Eval<string>("document.body.dataset.clicked")=="yes","Attachment control supports accessible labels and current attach-menu-plus icon");
        }
        html="<body><div id='main'><footer><button aria-label='Attach'></button><button title='Ekle'></button></footer></div></body>";
        await browser.Navigate("https://web.whatsapp.com/send?phone=905321234567");
        // With two candidate controls, wa-attach must return false and click neither.
        ok(!await browser.Eval<bool>(BrowserAutomation.Script("wa-attach")),"Ambiguous attachment controls are not clicked");
        // The current URL is captured so the next check can prove no navigation happened.
        var previousUrl=view.Source;
        var landlineStatus=await browser.PrepareWhatsApp(new Business{Phone="0242 123 45 67",WhatsAppConsent=true},campaign);
        // A landline number returns a skip status and leaves view.Source unchanged.
        ok(landlineStatus.Contains("Sabit hat")&&view.Source==previousUrl,"Landline skipped without opening WhatsApp");
        // Both incoming and outgoing history must block. This browser has no decision callback, so
        // it cannot ask to continue.
        foreach(var direction in new[]{"message-in","message-out"})
        {
            html="<html><body><div id='main'><div class='"+direction+"'>Old conversation</div><footer><div contenteditable='true' role='textbox'></div><button><span data-icon='send'></span></button></footer></div></body></html>";
            var status=await browser.PrepareWhatsApp(row,campaign);
            ok(status.Contains("Önceki sohbet"),direction+" existing conversation blocks preparation");
            // The status variable is reused to read the composer text, which must stay empty.
            status=await browser.Eval<string>("document.querySelector('footer [role=textbox]').innerText");
            ok(status=="","Existing conversation receives no promotional draft");
        }
        // History appears 700 ms after load, so PrepareWhatsApp must wait at least that long
        // before deciding no conversation exists.
        html="<html><body><div id=\"main\"><footer><div contenteditable=\"true\" role=\"textbox\"></div></footer></div><script>setTimeout(()=>document.querySelector('#main').insertAdjacentHTML('afterbegin','<div class=\"message-in\">Delayed history</div>'),700)</script></body></html>";
        ok((await browser.PrepareWhatsApp(row,campaign)).Contains("Önceki sohbet"),"Delayed message history is detected before draft creation");
        var decisions=0;
        // The callback counts how often confirmation is requested and always approves.
        var approvingBrowser=new BrowserAutomation(view,null,()=>{decisions++;return Task.FromResult(true);});
        // Clicking the send button appends one message-out bubble and clears the textbox,
        // imitating a delivered send.
        html="""
<html><body><div id="main"><div data-id="old-1" class="message-in">Existing conversation</div><footer><div contenteditable="true" role="textbox"></div><button onclick="document.querySelector('#main').insertAdjacentHTML('beforeend','<div data-id=new-1><div class=message-out>Merhaba<span data-icon=msg-check></span></div></div>');document.querySelector('footer [role=textbox]').innerText=''"><span data-icon="send"></span></button></footer></div></body></html>
""";
        // An empty status means the draft is ready. decisions==1 shows the user was asked exactly
        // once.
        ok(await approvingBrowser.PrepareWhatsApp(row,campaign)=="" && decisions==1,"Existing conversation continues only after explicit confirmation");
        await approvingBrowser.ClickSend(campaign,row);
        // The earlier message has class message-in, so exactly one message-out proves ClickSend
        // clicked once.
        ok(await approvingBrowser.Eval<bool>("document.querySelectorAll('.message-out').length===1"),"Approved existing conversation sends once");
        var decliningBrowser=new BrowserAutomation(view,null,()=>Task.FromResult(false));
        // PrepareWhatsApp reloads the same page, and this time the callback declines.
        ok((await decliningBrowser.PrepareWhatsApp(row,campaign)).Contains("kullanıcı tarafından atlandı"),"Declining existing conversation leaves it unsent");
        // A progressbar means history is still loading, so absence of messages cannot be
        // confirmed.
        html="""
<html><body><div id="main"><div role="progressbar">Loading messages</div><footer><div contenteditable="true" role="textbox"></div></footer></div></body></html>
""";
        var unverifiedHistory=await browser.PrepareWhatsApp(row,campaign);
        ok(unverifiedHistory.Contains("doğrulanamadı"),"Unresolved loading history skips recipient");
        ok(await browser.Eval<string>("document.querySelector('footer [role=textbox]').innerText")=="","Unknown history receives no draft");
        // The composer already holds the campaign text "Merhaba", and the send button adds a
        // message-out bubble and clears it.
        html="""
<html><body><div id="main"><footer><div contenteditable="true" role="textbox">Merhaba</div><button onclick="document.querySelector('#main').insertAdjacentHTML('beforeend','<div data-id=sent-1><div class=message-out>Merhaba<span data-icon=msg-check></span></div></div>');document.querySelector('footer [role=textbox]').innerText=''"><span data-icon="send"></span></button></footer></div></body></html>
""";
        var draft=await browser.PrepareWhatsApp(row,campaign);
        ok(draft=="","WhatsApp text draft verified on offline fixture");
        // An incoming message inserted after the draft is ready must stop the next ClickSend.
        await browser.Eval<bool>("(()=>{document.querySelector('#main').insertAdjacentHTML('afterbegin','<div class=message-in id=late>Late incoming message</div>');return true;})()");
        try{await browser.ClickSend(campaign,row);throw new Exception("Late history ignored");}catch(InvalidOperationException){checks.Add("PASS History arriving after draft prevents send click");}
        ok(await browser.Eval<bool>("document.querySelectorAll('.message-out').length===0"),"Late history produces no outgoing message");
        await browser.Eval<bool>("(()=>{document.querySelector('#late').remove();return true;})()");
        // With the late message removed, ClickSend must complete without throwing; that is the
        // only proof recorded here.
        await browser.ClickSend(campaign,row);
        checks.Add("PASS Single send click and new-message acknowledgement on offline fixture");
        // The page belongs to 905321234567, so a proof request for another number must not be
        // Ready.
        var wrongRecipient=await browser.Eval<BrowserAutomation.SendProof>(BrowserAutomation.Script("wa-proof")+"({number:'905550000000',text:'Merhaba',attachment:false})");
        ok(!wrongRecipient.Ready,"Different recipient blocks send");
        // PrepareWhatsApp navigates to this dialog page, which must yield a skip status containing
        // "geçersiz".
        html="<body><div role='dialog'>Phone number shared via url is invalid.</div></body>";
        ok((await browser.PrepareWhatsApp(row,campaign)).Contains("geçersiz"),"Invalid WhatsApp number skipped without sending");
        foreach(var extension in new[]{".png",".jpg",".pdf"})
        {
            // A fresh approving browser for each file type, still feeding phases.
            browser=new BrowserAutomation(view,phases.Add,()=>Task.FromResult(true));
            var path=Path.Combine(AppContext.BaseDirectory,"test-media"+extension);
            // The PDF is written as minimal PDF text, and the images are 1x1 bitmaps saved in the
            // format matching the extension. Files in the base folder are overwritten on each run.
            if(extension==".pdf")File.WriteAllText(path,"%PDF-1.4\n% offline upload fixture\n%%EOF");
            else
            {
                using var bitmap=new System.Drawing.Bitmap(1,1);
                bitmap.Save(path,extension==".jpg"?System.Drawing.Imaging.ImageFormat.Jpeg:System.Drawing.Imaging.ImageFormat.Png);
            }
            campaign.Attachment=path;
            // The notice text expected at the end is derived from this link.
            campaign.UnsubscribeLink="https://promo.example/tanitim/abone/?r=fixture-recipient";
            // The chat appears 900 ms after load behind a notification alert. A stray sticker file
            // input sits outside the menu. Choosing a menu item creates a matching input, and the
            // preview rewrites the URL to "/", removes the chat footer and older message, and
            // offers an unrelated textbox. The sequence array records FILE, then each text sent,
            // with EARLY if text precedes the file.
            html="""
<html><body><div role="alert">Mesaj bildirimlerini aç</div><div id="main"><header><span title="Fixture Recipient">Fixture Recipient</span></header><div data-id="old-ack" id="older"><div class="message-out">Previous message</div><span data-icon="wds-ic-double-check"></span></div><footer><div contenteditable="true" role="textbox"></div><button><span data-icon="plus-rounded"></span></button><button onclick="textDone()"><span data-icon="send"></span></button></footer></div>
<input type="file" accept="image/*" onchange="window.stickerSelected=true">
<div role="menu"><div role="menuitem" onclick="choose(false)">Fotoğraflar ve Videolar</div><div role="menuitem" onclick="choose(true)">Belge</div><div role="menuitem">Yeni Çıkartma</div></div>
<script>
function choose(pdf){const input=document.createElement('input');input.type='file';input.accept=pdf?'application/pdf':'image/*,video/*';input.onchange=()=>preview(input);document.body.append(input);input.click();}
window.sequence=[];window.fileAck=false;
function acknowledge(){document.querySelector('#main').insertAdjacentHTML('beforeend','<div data-id="part-'+sequence.length+'"><div class="message-out"></div><span data-icon="wds-ic-double-check" aria-label="Okundu"></span></div>');}
function textDone(){if(!fileAck)sequence.push('EARLY');const box=document.querySelector('footer [role=textbox]');sequence.push(box.innerText);const message=document.createElement('div');message.textContent='\u202a'+box.innerText+'\u202c 14:15';box.innerText='';document.querySelector('#main').append(message);}
function preview(input) {
  history.replaceState({},'', '/');
  window.chatFooter=document.querySelector('#main footer');chatFooter.remove();
  window.oldMessage=document.querySelector('#older');oldMessage.remove();
  document.body.setAttribute('data-upload',input.files[0].name);
  const panel=document.createElement('div');panel.id='preview';
  panel.innerHTML='<footer><div role="button" tabindex="0" aria-label="Gönder" onclick="done()"><span data-icon="wds-ic-send-filled"></span></div></footer>';
  panel.insertAdjacentHTML('afterbegin','<div role="textbox" contenteditable="true">Unrelated search</div>');
  document.querySelector('#main').append(panel);
}
function done(){sequence.push('FILE');document.querySelector('#preview').remove();document.querySelector('#main').append(oldMessage,chatFooter);fileAck=true;}
const pendingChat=document.querySelector('#main'); pendingChat.remove();
setTimeout(()=>document.body.prepend(pendingChat),900);
</script></body></html>
""";
            var attachedStatus=await browser.PrepareWhatsApp(row,campaign);
            // An empty status means the file was uploaded and confirmed even though the only
            // textbox in the preview is unrelated.
            ok(attachedStatus=="",extension+" upload preview works without any caption editor");
            ok(await browser.Eval<string>("document.body.getAttribute('data-upload')")==Path.GetFileName(path),extension+" correct selected file transferred");
            ok(await browser.Eval<bool>("!window.stickerSelected"),extension+" sticker input skipped in favor of photo/video or document input");
            ok(await browser.Eval<bool>("location.pathname==='/' && !location.search"),extension+" actual WhatsApp address rewrite reproduced");
            // After the URL rewrite, a header naming someone else must make recipient confirmation
            // false.
            ok(await browser.Eval<bool>(BrowserAutomation.Script("wa-recipient")+"({number:'905321234567',header:'Different recipient'})")==false,extension+" changed chat header blocks recipient confirmation after URL rewrite");
            // History must still count as verified although the preview removed the chat footer
            // and older message.
            var retainedHistory=await browser.CheckHistory();
            ok(retainedHistory=="",extension+" verified history retained while media editor removes chat composer");
            await browser.ClickSend(campaign,row);
            var sequence=await browser.Eval<string[]>("window.sequence");
            // The exact sequence proves the file went first, the description and the notice went
            // as separate messages, and nothing repeated or came early.
            ok(sequence.SequenceEqual(new[]{"FILE",campaign.Description,PromotionNotice.Text(campaign.UnsubscribeLink)}),extension+" file, separate description and personal notice sent exactly once in order");
        }
        // Two footers: the chat one with an enabled Send button, and the media one with a disabled
        // Send button.
        html="<body><div id='main'><footer><div role='textbox' contenteditable='true'></div><button aria-label='Gönder'>Chat</button></footer><footer><button aria-label='Gönder' disabled>Media</button></footer></div></body>";
        await browser.Navigate("https://web.whatsapp.com/send?phone=905321234567");
        // With the media button disabled, wa-send-target(true) must return null rather than the
        // enabled chat button.
        ok(await browser.Eval<bool>("("+BrowserAutomation.Script("wa-send-target")+")(true)===null"),"Disabled media send never falls back to normal chat button");
        await browser.Eval<bool>("(()=>{document.querySelector('button[disabled]').disabled=false;return true;})()");
        ok(await browser.Eval<bool>("("+BrowserAutomation.Script("wa-send-target")+")(true)?.textContent==='Media'"),"Label-only send recognized in media footer");
        // A second Send-labelled button elsewhere on the page makes the media target ambiguous, so
        // none is returned.
        await browser.Eval<bool>("(()=>{document.body.insertAdjacentHTML('beforeend','<button aria-label=Send>Other</button>');return true;})()");
        ok(await browser.Eval<bool>("("+BrowserAutomation.Script("wa-send-target")+")(true)===null"),"Ambiguous media send controls prevent accidental click");
        // The composer is hidden and the send control is a role=button div labelled only by
        // aria-label.
        html="<body><div id='main'><footer><div role='textbox' contenteditable='true' style='visibility:hidden'>Hidden composer</div><div role='button' aria-label='Gönder'>Media</div></footer></div></body>";
        await browser.Navigate("https://web.whatsapp.com/send?phone=905321234567");
        ok(await browser.Eval<bool>("("+BrowserAutomation.Script("wa-send-target")+")(true)?.textContent==='Media'"),"Media send inside main footer works with hidden text composer");
        var diagnostics=await browser.Eval<JsonElement>(BrowserAutomation.Script("wa-diagnostics"));
        // Diagnostics must report that main is present without including the hidden composer's
        // text.
        ok(diagnostics.GetProperty("mainPresent").GetBoolean()&&!diagnostics.GetRawText().Contains("Hidden composer"),"Control diagnostics omit conversation and editor text");
        // Three bubbles: a true_ id with a delivery label, a true_ id with a pending clock icon,
        // and a false_ id with a double check.
        html="<body><div id='main'><div data-id='true_fixture_1'><span aria-label='Teslim edildi'></span></div><div data-id='true_fixture_2'><span data-icon='msg-time'></span></div><div data-id='false_fixture_3'><span data-icon='msg-dblcheck'></span></div></div></body>";
        await browser.Navigate("https://web.whatsapp.com/send?phone=905321234567");
        var state=await browser.Eval<BrowserAutomation.WaState>(BrowserAutomation.Script("wa-state"));
        // Only the delivered outgoing id counts, so pending and incoming messages never appear in
        // SentIds.
        ok(state.SentIds.SequenceEqual(new[]{"true_fixture_1"}),"Classless outgoing message uses delivery label; pending and incoming messages never count as sent");
        using var form = new MainForm(false);
        // Rendering the main form with false as its argument must not throw; the using disposes it
        // when the handler ends.
        form.RenderCheck();
        // Checks progress texts collected by every BrowserAutomation built with phases.Add during
        // the earlier checks.
        ok(phases.Contains("Önceki sohbet kontrol ediliyor…") && phases.Contains("Tanıtım dosyası ekleniyor…") && phases.Contains("Mesaj gönderildi işareti bekleniyor…"),"Progress reports history, attachment and acknowledgement stages");
        // Recorded unconditionally, since reaching this line means RenderCheck returned.
        checks.Add("PASS Updated main and settings UI rendered");
        }catch(Exception error){checks.Add("FAIL "+error);Environment.ExitCode=1;}
        finally{File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"self-test.txt"),checks);host.Close();}};
        // Application.Run returns once the handler's finally closes the host. The outer finally
        // disposes the form even if Run throws.
        Application.Run(host);}finally{host.Dispose();}
    }
}
