/*
 * Translates interface text between Turkish and English using one built-in catalog of phrase
 * pairs, with Turkish as the default language. When the class is first used, the catalog string is
 * parsed into an array of pairs ordered from the longest Turkish phrase down, and every later call
 * reads that same array. Callers set Language and pass each display string through T. In English
 * mode T swaps exact Turkish phrases and also rewrites longer Turkish fragments inside composite
 * messages; in any other mode it maps exact English phrases back to Turkish. Strings with no
 * catalog entry come back unchanged, so untranslated text still shows instead of failing.
 */
namespace RenteVel;
/// <summary>
/// Holds only static state, so the chosen language and the parsed pairs are shared by every caller
/// in the process.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Only the exact value "en" switches T to English output; "tr" and any other value, including
    /// null, make T translate toward Turkish. A change takes effect on the next call to T, and
    /// strings T returned earlier are not updated.
    /// </summary>
    public static string Language { get; set; } = "tr";

    /// <summary>
    /// Each line is one entry: the Turkish phrase, a pipe, then the English phrase, with newline
    /// characters separating lines. Leading and trailing spaces belong to the phrase because many
    /// entries are fragments that sit next to a number or another string, such as " saniye
    /// bekleniyor…" mapping to " seconds remaining…". A backslash followed by n stands for a line
    /// break inside a phrase. It stays as two characters here so the line split does not cut that
    /// entry, and Load expands it. One English text may serve several Turkish phrases, for example
    /// "Select all".
    /// </summary>
    private const string Catalog =
"Ayarlar|Settings\nİşletme ara|Find businesses\nKayıtlar|Records\nHarita tarayıcısı|Map browser\n"
+ "SOLVEVAN  /  MINING     İşletme keşfi ve iletişim|SOLVEVAN  /  MINING     Business discovery and outreach\nSektör / ad|Category / name\n"
+ "İl|Province\nİlçe (isteğe bağlı)|District (optional)\nAdet|Limit\nAra|Search\nTaramaya devam|Continue search\nDurdur|Stop\n"
+ "Örn. teknik, oto servis, otel|e.g. repair, auto service, hotel\nBoşsa il merkezi|Blank: city centre\nToplu seç|Select all\nTümü seç|Select all\n"
+ "Toplu WhatsApp seç|Select WhatsApp for selected businesses\nToplu mail seç|Select email for selected businesses\nWhatsApp gönderilen numaralar|WhatsApp delivery numbers\nE-posta gönderilen adresler|Email delivery addresses\n"
+ "Tekrar WhatsApp mesajı gönderilmesini istemiyor|Does not want further WhatsApp messages\nTekrar mail gönderilmesini istemiyor|Does not want further email messages\n"
+ "Abonelikler|Subscriptions\nGönderim istemeyen işletmeler|Businesses that opted out\nTamam Gönderme|Finish without sending\nGenede gönder|Send anyway\nSeçimi kaldır|Clear selection\nSeçilenleri kaydet|Save selected\nSeçilenlerin e-postalarını bul|Find emails on selected websites\nE-posta adresini seç|Choose email address\nTelefon / web detaylarını getir|Get phone / website details\n"
+ "WhatsApp sohbet aç|Open WhatsApp chat\n"
+ "WhatsApp Web gönderimini başlat|Start WhatsApp sending\nE-posta gönderimini başlat|Start email sending\nListeyi temizle|Clear list\n"
+ "Seç|Select\nWA izni|WA consent\nE-posta izni|Email consent\nİşletme|Business\nTelefon|Phone\nWeb sitesi|Website\nE-posta|Email\nBulunan e-postalar|Published email addresses\nAdres|Address\nKaynak|Source\nDurum|Status\nAbonelik|Subscription\nEkrandaki sonuçları tara|Read visible results\n"
+ "İşletme listesine dön|Back to business list\nTaramayı durdur|Stop scanning\nGönderimi durdur|Stop sending\nWhatsApp Web’i aç / yeniden dene|Open WhatsApp Web / retry\n"
+ "01  Tanıtım içeriği|01  Campaign content\nTanıtım JPEG / PNG / PDF (en çok 5 MB)|Campaign JPEG / PNG / PDF (up to 5 MB)\nDosya seç|Choose file\nDosyayı kaldır|Remove file\nTam ekran önizleme|Full-screen preview\nAçıklama / gönderilecek metin|Description / message to send\nE-posta konusu|Email subject\nÖnceden iletişim kurulanlara farklı bir tanıtım gönderimine izin ver|Allow a different campaign for previously contacted recipients\n"
+ "02  Şirket e-postası|02  Company email\nFirmanızın SMTP sunucusu|Company SMTP server\nGönderen e-posta / kullanıcı adı|Sender email / username\nPort: 465 (SSL) veya 587 (STARTTLS)|Port: 465 (SSL) or 587 (STARTTLS)\nSMTP şifresi (değişmiyorsa boş bırakın)|SMTP password (leave blank to keep it)\nE-posta ayarlarını eşitle|Sync email settings\nE-posta bağlantısını test et|Test email connection\n"
+ "03  WhatsApp Web — API veya Business hesabı gerekmez|03  WhatsApp Web — no API or Business account needed\n"
+ "04  Gönderim aralığı ve abonelik iptalleri|04  Company and sending preferences\nBağlı firma|Connected company\nFirma kodu (yalnızca çalışanlarınızla paylaşın)|Company code (share only with your staff)\nFirma oluştur / firma koduna bağlan|Create company / join with code\nGüncellemeyi kontrol et|Check for updates\nFirma kodunu kopyala|Copy company code\nAyarları kaydet|Save settings\n"
+ "Arayüz dili|Interface language\nOrtak kayıtları yenile|Refresh shared records\nSeçilen değişiklikleri kaydet|Save selected changes\n"
+ "Cihazlar|Devices\nHesabıma bağlı cihazlar|Devices signed in to my account\nŞu anki cihaz|Current device\nDiğer cihaz|Other device\nDiğer cihazlardan çıkış yap|Sign out other devices\nYenile|Refresh\nKapat|Close\nDurum|Status\nSon bağlantı|Last connection\nBu liste yalnızca kendi SOLNEBEX hesabınızdaki etkin cihazları gösterir. Diğer cihazlardan çıkış yapmak şu anki cihazı ve firmanızdaki başka kullanıcıların oturumlarını etkilemez.|This list shows active devices signed in to your own SOLNEBEX account. Signing out other devices keeps this device and other company users signed in.\nŞu anki cihaz demo kullanıyor. Cihaz oturumlarını yönetmek için SOLNEBEX hesabınıza giriş yapın.|This device is using the demo. Sign in to your SOLNEBEX account to manage device sessions.\nDiğer cihazlardaki SOLNEBEX oturumları kapatıldı. Şu anki cihaz açık kalır.|SOLNEBEX sessions on other devices were signed out. This device remains signed in.\nKendi hesabınızın diğer cihazlardaki oturumları kapatılsın mı? Şu anki cihaz açık kalacak.|Sign out your account on other devices? This device will remain signed in.\nBu cihazın SOLNEBEX oturumu kapatıldı veya süresi doldu. Yeniden giriş yapın.|This device's SOLNEBEX session was signed out or expired. Please sign in again.\n"
+ "Gönderim geçmişi|Sending history\nE-postaları bul|Find email addresses\nE-posta gönder|Send email\nWhatsApp gönder|Send WhatsApp\nFirma adı|Company name\nNumara|Phone number\n"
+ "Daha önce iletişim (E-posta)|Previously contacted (email)\nE-posta sayısı|Email count\nWhatsApp sayısı|WhatsApp count\nToplam tanıtım|Total campaigns\nAbonelik durumu|Subscription status\nWhatsApp izni|WhatsApp consent\nSon durum|Last status\nBağlı şirket cihazları|Connected company devices\nCihaz / Windows kullanıcısı|Device / Windows user\nUygulama sürümü|App version\n"
+ "Son bağlantı (UTC)|Last seen (UTC)\nZaman (UTC)|Time (UTC)\nKanal|Channel\nAlıcı|Recipient\nGönderen cihaz|Sending device\nSonuç|Result\nGönderildiğini doğruladım|I verified it was sent\nGönderilmediğini doğruladım|I verified it was not sent\nKısmi gönderildi; yeniden denemeye izin ver|Partially sent; allow a manual retry\nAtla — gönderme|Skip — do not send\nDevam et — yeni tanıtımı gönder|Continue — send new campaign\nFirma bağlantısı|Company connection\n"
+ "Mevcut firmanın kayıtlarına bağlan|Connect to an existing company's records\nFirma koduna bağlan|Join with company code\nveya ayrı kayıtlarla yeni bir firma oluştur|or create a new company with separate records\nYeni firma ve kod oluştur|Create company and code\nYeni firmanın adı|New company name\n"
+ "Firma adını yazın.|Enter the company name.\nFirma kodunu yazın.|Enter the company code.\nFirma bağlantısı hazırlanıyor…|Connecting to company…\nFirma bağlantısı kurulamadı.|Could not connect to company.\nFirma kimliği doğrulanamadı.|Could not verify company identity.\nBu adresi kullan|Use this address\nGeçerli bir e-posta adresi yazın.|Enter a valid email address.\nSitedeki adres işletmenin güncel adresi olmayabilir. Kaynağı inceleyin veya doğruladığınız adresi yazın. Kişisel e-posta adresleri de kullanılabilir.|A published address may be outdated. Review the source or enter an address you have verified. Personal email addresses are supported.\n"
+ "Hazır • Ortak kayıt bağlantısı bekleniyor.|Ready • Waiting for shared records.\nHazır|Ready\nGönderim işlemi sürüyor. Sonuç burada gösterilecek.|Sending in progress. The result will appear here.\nGönderim işlemi tamamlandı. Sonuç ve atlanma nedenleri yukarıda.|Sending finished. The result and reasons for skipped recipients are shown above.\nGönderim sonucu|Sending result\nGönderim hazırlanamadı|Could not prepare message\nSonuç belirsiz; otomatik tekrar engellendi|Uncertain result; automatic retry blocked\nE-posta sunucusu kabul etti|Accepted by the email server\nWhatsApp gönderimi doğrulandı|WhatsApp send verified\nWhatsApp işlemi tamamlandı|WhatsApp operation finished\nOrtak kayıtlar güncel|Shared records are up to date\n"
+ " cihaz • Bu cihaz: | devices • This device: \n"
+ "Abonelik iptalleri sunucudan kontrol ediliyor…|Checking unsubscribe preferences with the server…\n"
+ "Firmanızın e-posta ayarları eşitlendi.|Company email settings synced.\nTanıtım ve firmanızın e-posta ayarları kaydedildi.|Campaign and company email settings saved.\nBu firmanın e-posta hesabı sunucuya kaydedildi.|Company email account saved to the server.\n"
+ "Bu firma için e-posta ayarlarını girip Ayarları kaydet düğmesine basın.|Enter this company's email settings and click Save settings.\nFirma bağlantısı doğrulandı.|Company connection verified.\nFirma kimliği uyuşmuyor.|Company identity does not match.\n"
+ "Önceki sohbet bulundu; kararınız bekleniyor. Sohbeti inceleyebilirsiniz.|Existing conversation found. Review it and choose whether to continue.\nÖnceki sohbet bulundu. Sohbeti inceleyin: aynı tanıtım varsa Atla, farklı kampanyaya devam edecekseniz Devam et.|Existing conversation found. Review it: skip the same campaign or continue with a different one.\n"
+ "Belirsiz gönderimleri WhatsApp / e-posta hesabınızdan kontrol ettikten sonra işaretleyin.|Verify uncertain sends in your WhatsApp / email account before resolving them.\n"
+ "Gönderim doğrulandı|Send verified\nGönderilmedi (elle doğrulandı)|Not sent (manually verified)\nKısmi gönderildi; elle yeniden deneme açıldı|Partially sent; manual retry enabled\n"
+ "Taslak hazırlanıyor|Preparing draft\nGönderiliyor; sonuç bekleniyor|Sending; waiting for result\nBelirsiz; kontrol gerekli|Uncertain; review required\nBaşladı; sonuç belirsiz|Started; result uncertain\n"
+ "Başka cihazda işlem var veya önceki sonuç belirsiz.|Another device is sending or a previous result is uncertain.\nDaha önce iletişim kuruldu; tekrar gönderilmedi.|Previously contacted; no repeat message sent.\nİletişim izni yok; atlandı|No contact consent; skipped\nSabit hat; WhatsApp gönderimi atlandı|Landline; WhatsApp skipped\nSabit hat; WhatsApp atlandı|Landline; WhatsApp skipped\nSabit hatlara e-posta|Email for landlines\nSabit hat|Landline\n"
+ "Taranan sayfalarda e-posta yok|No email address on scanned pages\nE-posta bulunamadı; tarama kısmi|No email found; scan incomplete\nWeb sitesi yok; atlandı|No website; skipped\nWeb sitesi okunamadı|Website could not be read\nE-posta taraması durduruldu|Email scan stopped\n"
+ "Ana sayfa ve iletişim sayfaları taranıyor…|Scanning homepage and contact pages…\nArama sayfası açılıyor…|Opening search page…\nİletişim bilgileri okunuyor…|Reading contact details…\nWeb sonuçları taranıyor…|Reading web results…\nSonuçlar yalnızca bellekte. Gönderilecek işletmeleri seçin.|Results are in memory. Select recipients to contact.\nSonuçlar bellekten temizlendi.|Results cleared from memory.\n e-posta bulundu| email addresses found\n; bazı sayfalar okunamadı|; some pages could not be read\n; kontrol edin|; please review\n"
+ "Şirket gönderim sırasında |Company sending queue: \n saniye bekleniyor…| seconds remaining…\n"
+ "İşlem tamamlanamadı|Operation could not be completed\nBağlantı kurulamadı. İnternet erişimini kontrol edin.|Connection failed. Check your internet connection.\n"
+ "Sunucuya ulaşılamadı veya işlem tamamlanamadı; son kayıtlar gösteriliyor.|The server could not be reached or the operation failed; showing cached records.\n"
+ "İşlem durduruldu veya bağlantı zaman aşımına uğradı. Mevcut sonuçlar korundu.|Stopped or connection timed out. Existing results were kept.\nİşlem durduruluyor; ardından pencereyi kapatabilirsiniz.|Stopping. You can close the window when the operation has stopped.\n"
+ "Kayıt deposu açılamadı.|Could not open the records store.\nKayıtlı ayarlar okunamadı. Dosya değiştirilmedi; ayarlarınızı yeniden girebilirsiniz.|Saved settings could not be read. The file was kept; you can enter settings again.\n"
+ "Kaydedilecek firmaları seçin.|Select businesses to save.\nGeçmişini görmek istediğiniz firmayı seçin.|Select a business to view its history.\nDeğişiklik hazır. Satırı seçip Seçilen değişiklikleri kaydet düğmesine basın.|Change ready. Select the row and click Save selected changes.\n"
+ "İletişim bilgisi olan alıcıları seçin.|Select recipients with contact details.\nÖnce tanıtım açıklamasını kaydedin.|Save the campaign description first.\nTelefonu olan bir işletme satırını seçin.|Select a business row with a phone number.\n"
+ "Toplu seç düğmesini kullanın veya Seç sütunundan işletmeleri tek tek işaretleyin.|Use Select all or select individual businesses in the Select column.\nSeçilen işletmelerin web sitesi yok; taranacak adres bulunamadı.|The selected businesses have no websites to scan.\n"
+ "Bu alıcı WhatsApp tanıtım aboneliğini iptal etmiş.|This recipient has unsubscribed from WhatsApp campaigns.\nE-posta hesabına güvenli giriş başarılı. Mesaj gönderilmedi.|Secure email login succeeded. No message was sent.\nE-posta sonucu doğrulanamadı. Ortak geçmişi kontrol edin.|Email result could not be verified. Check shared history.\nSunucu gönderimi onaylamadı; taslak gönderilmedi|Server did not approve sending; draft was not sent\n"
+ "Son eşitlemede iptal yok|No unsubscribe at last sync\nE-posta iptal|Email unsubscribed\nWhatsApp iptal|WhatsApp unsubscribed\niptal yok|Not unsubscribed\n"
+ "Güncelleme mevcut|Update available\nGüncelleme|Update\nUygulamanız güncel: |Your app is up to date: \n sürümü hazır. Şimdi indirip kurmak ister misiniz? Firma kayıtlarınız korunur.| is available. Download and install now? Your company records will be kept.\nGüncelleme indiriliyor: %|Downloading update: %\n"
+ "Güncelleme kontrol edilemedi; mevcut sürüm kullanılabilir.|Could not check for updates; you can keep using the current version.\nGüncelleme bilgisi doğrulanamadı.|Update details could not be verified.\nGüncelleme boyutu uyuşmuyor.|Update size does not match.\nGüncelleme doğrulama anahtarı bulunamadı.|Update verification key is missing.\nGüncelleme dosyası doğrulanamadı.|Update file could not be verified.\nGüncelleme indirmesi tamamlanmadı.|Update download did not complete.\nGüncellemenin yayıncı imzası geçersiz.|Update publisher signature is invalid.\n"
+ "Firmanızın özel koduyla bağlanarak kodu burada kaydedebilirsiniz.|Join with your company's private code to save it here.\n"
+ "Seçilenleri kaydet ile firmaları Kayıtlar’a ekleyin. Gönderim yapılan firmalar ve gönderim sonuçları otomatik kaydedilir.\\nİptal eden alıcılar gönderimden çıkarılır. E-posta ve WhatsApp gönderim sayıları Kayıtlar sayfasında görünür.|Use Save selected to add businesses to Records. Contacted businesses and results are saved automatically.\\nUnsubscribed recipients are excluded. Email and WhatsApp counts appear in Records.\n"
+ "Sayaçlar yalnızca doğrulanmış gönderimleri içerir; alıcının okuduğunu göstermez. Ayrıntılar için Gönderim geçmişi’ni açın.\\nİptal tercihleri kanal bazındadır. Yeniden abonelik yalnızca alıcının kişisel bağlantısından verdiği izinle açılır.|Counts include verified sends, not proof of reading. Open Sending history for details.\\nUnsubscribe preferences are per channel. Recipients can resubscribe only through their personal link.\n"
+ "WhatsApp Web sekmesinden QR kodla giriş yapın. Önce dosya, ardından açıklama (en çok 1000 karakter), son olarak standart bilgilendirme ve kişisel iptal bağlantısı ayrı mesajlar halinde gönderilir. Belirsiz gönderimler otomatik tekrar denenmez. Kayıtlar ve geçmiş Windows hesabınıza bağlı şifrelenir.|Sign in with the QR code on the WhatsApp Web tab. The file, description (up to 1000 characters), and standard notice with the personal unsubscribe link are sent as separate messages in that order. Uncertain sends are not retried automatically. Records and history are encrypted for your Windows account.\n"
+ "Şirket genelinde gönderimler arasında 63–180 saniye beklenir; süreyi sunucu belirler. Bu, spam filtrelerini aşma veya hesabın kapanmama garantisi değildir. Abonelik iptalleri ve önceki gönderimler tüm cihazlarda kontrol edilir. Sunucuya ulaşılamazsa gönderim başlamaz.|The server schedules company sends 63–180 seconds apart. This does not guarantee delivery or prevent account restrictions. Unsubscribe preferences and prior sends are checked across all devices. Sending cannot start if the server is unavailable.\n"
+ "Sohbet açılıyor. Ortak kayıt ve sayaç için tanıtımları uygulamanın gönderim düğmelerinden başlatın; elle gönderim takip edilmez.|Opening chat. Use the app's send buttons to update shared records and counts; manual sends are not tracked.\n"
+ "İşletme kartı okunamadı. Harita tarayıcısındaki doğrulama, çerez veya arama ekranını kontrol edin.|Business details could not be read. Check the verification, cookie or search page in the map browser.\n"
+ "Harita tarayıcısı açılamadı. Microsoft Edge WebView2 Runtime kurulu olmalıdır.|Could not open the map browser. Microsoft Edge WebView2 Runtime must be installed.\n"
+ "WhatsApp Web açılamadı. Microsoft Edge WebView2 Runtime kurulumunu ve bağlantınızı kontrol edin.|Could not open WhatsApp Web. Check WebView2 Runtime and your connection.\nWhatsApp Web açılamadı.|Could not open WhatsApp Web.\n"
+ "Alıcının WhatsApp sohbeti açılıyor…|Opening the recipient's WhatsApp chat…\nÖnceki sohbet kontrol ediliyor…|Checking conversation history…\nTanıtım dosyası ekleniyor…|Attaching campaign file…\nTanıtım metni hazırlanıyor…|Preparing campaign text…\nDosya eklendi; gönder düğmesi hazırlanıyor…|File attached; preparing send control…\nAlıcı, dosya ve açıklama kontrol ediliyor…|Checking recipient, file and description…\nGönderim öncesi son kontrol yapılıyor…|Running final checks before sending…\nDosya aktarıldı; sohbet alanına dönüş bekleniyor…|File submitted; waiting for chat to reopen…\nMesaj gönderildi işareti bekleniyor…|Verifying the new message…\nDosya gönderildi; açıklama ayrı mesaj olarak hazırlanıyor…|File sent; preparing the separate description…\nAçıklama gönderildi; kişisel iptal bağlantısı gönderiliyor…|Description sent; sending the personal unsubscribe link…\n"
+ "Gönderime tıklandı ancak yeni mesajın gönderildiği doğrulanamadı. Tekrar denenmedi; WhatsApp ekranını kontrol edin.|Send was clicked but the new message could not be verified. No retry was made; check WhatsApp.\n"
+ "Önceki sohbet var; gönderilmedi|Existing conversation; not sent\nÖnceki sohbet kullanıcı tarafından atlandı; gönderilmedi|Existing conversation skipped by user; not sent\nSohbet geçmişi doğrulanamadı; gönderilmedi|Conversation history could not be verified; not sent\nNumara WhatsApp’ta bulunamadı / geçersiz|Number not found on WhatsApp / invalid\nWhatsApp iletişim izni eksik.|WhatsApp contact consent is missing.\nMesaj alanı bulunamadı.|Message field could not be found.\n"
+ "Açık sohbet değişti; işlem durduruldu.|The open conversation changed; operation stopped.\nWhatsApp Web sayfası açık değil.|WhatsApp Web is not open.\nSayfa yüklenemedi: |Page could not load: \nOtomatik tekrar yapılmadı.|No automatic retry was made.\nGönderim tamamlanamadı|Sending did not complete\n bölüm işlendi| parts processed\n gönderildi| sent\nAtlananlar: |Skipped: \n sonucu: | result: \n işlemi durdu| operation stopped\n işletme belleğe alındı| businesses loaded into memory\n işletme • | businesses • \n işletme tarandı; | businesses scanned; \n işletmede e-posta bulundu. | businesses had email addresses. \n web sitesi olmayan işletme atlandı. Adresler yalnızca bellekte.| businesses without websites skipped. Addresses are in memory only.\n firma şirket kayıtlarına kaydedildi.| businesses saved to shared company records.\n sabit hat WhatsApp gönderiminden çıkarıldı.| landlines excluded from WhatsApp.\n işletmenin geçerli e-posta adresi var.| businesses have valid email addresses.\nBu işletmelere aynı tanıtım e-posta ile gönderilsin mi?\\nE-posta izni, abonelik iptali ve önceki gönderim kontrolleri uygulanır.|Send the same campaign to these businesses by email?\\nEmail consent, unsubscribe and previous-contact checks apply.";

    /// <summary>
    /// Built once, when the class is first used, and never changed afterwards. The order Load gives
    /// these pairs decides which pair wins in every loop in T, because each loop acts on the
    /// matches in the order it reaches them.
    /// </summary>
    private static readonly (string Turkish, string English)[] Pairs = Load();

    /// <summary>
    /// Splits the catalog on newlines, dropping empty lines, and strips a trailing carriage return
    /// from each line. Each line is cut only at its first pipe, so an English text may itself
    /// contain a pipe, and lines with no pipe yield one part and are dropped by the length check.
    /// Escaped line breaks are then expanded in both halves. Sorting by Turkish length, longest
    /// first, lets the substring pass in T replace a whole phrase before any shorter phrase inside
    /// it. OrderByDescending is stable, so entries of equal Turkish length keep their catalog
    /// order.
    /// </summary>
    private static (string Turkish, string English)[] Load() =>
        Catalog.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd('\r').Split('|', 2))
            .Where(x => x.Length == 2)
            .Select(x => (x[0].Replace("\\n", "\n"), x[1].Replace("\\n", "\n")))
            .OrderByDescending(x => x.Item1.Length)
            .ToArray();

    /// <summary>
    /// Returns the display text for value in the current Language. In English mode it tries a
    /// whole-string Turkish match first and then a fragment-replacement pass. In Turkish mode it
    /// maps back only whole-string English matches. Text that matches nothing comes back unchanged
    /// in both modes, so callers can pass any string, including one already in the target language.
    /// </summary>
    public static string T(string value)
    {
        // Returning early keeps null away from the comparisons and Replace calls below; an empty
        // string has nothing to translate.
        if (string.IsNullOrEmpty(value)) return value;
        // Any value other than "en" selects this Turkish branch.
        if (Language != "en")
        {
            // Reverse lookup for text written in English. When several Turkish phrases share one
            // English text, the first pair in Pairs wins, which is the one with the longest
            // Turkish side. For example, "Select all" returns "Toplu seç" (9 characters) rather
            // than "Tümü seç" (8).
            foreach (var pair in Pairs)
                if (value == pair.English) return pair.Turkish;
            // Turkish text and unknown strings have no English match and pass through unchanged.
            // Only whole strings are compared, so a sentence that merely contains an English
            // phrase is not rewritten.
            return value;
        }
        // A whole-string match returns at once. This also covers short phrases such as "Hazır" or
        // "Adres", which the fragment pass below never touches.
        foreach (var pair in Pairs)
            if (value == pair.Turkish) return pair.English;
        // Handles composite messages built from catalog fragments and values. Every Turkish phrase
        // longer than six characters is replaced wherever it occurs, using ordinal comparison so
        // culture and casing rules play no part. Example: "12 işletme belleğe alındı" has no exact
        // entry, so it reaches this loop, where " işletme belleğe alındı" becomes " businesses
        // loaded into memory", giving "12 businesses loaded into memory". Phrases of six
        // characters or fewer are left out of this pass, so they translate only as whole strings.
        foreach (var pair in Pairs)
            if (pair.Turkish.Length > 6) value = value.Replace(pair.Turkish, pair.English, StringComparison.Ordinal);
        // Returns the text after all replacements; parts with no catalog entry, such as numbers or
        // names, stay as they were.
        return value;
    }
}
