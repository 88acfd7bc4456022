/*
 * Self-test for WebsiteEmail: it drives Extract, ContactLinks and Scan against a fake handler that
 * serves in-memory pages keyed by path, then writes a PASS/FAIL report to email-tests.txt. All
 * scenarios share one handler and change its pages in sequence, so later cases depend on the state
 * that earlier ones leave behind. The first failed check stops the run, records the exception and
 * sets exit code 1.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Timer = System.Threading.Timer;

namespace RenteVel;

internal static class EmailTests
{
    /// <summary>
    /// Answers 200 with HTML for paths listed in Pages and 404 for everything else, and records
    /// every requested URI. With Redirect on, /contact-redirect answers 302 to a different host.
    /// </summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        public Dictionary<string, string> Pages { get; } = [];
        public List<Uri> Requests { get; } = [];
        public bool Redirect { get; set; }
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            // Throws on a cancelled token before recording the request, so a cancelled scan leaves
            // nothing in Requests.
            ct.ThrowIfCancellationRequested();
            Requests.Add(request.RequestUri!);
            if (Redirect && request.RequestUri!.AbsolutePath == "/contact-redirect")
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Found)
                {
                    Headers = { Location = new Uri("https://evil.test/contact") }
                });
            }
            var status = Pages.TryGetValue(request.RequestUri!.AbsolutePath, out var html)
                ? HttpStatusCode.OK : HttpStatusCode.NotFound;
            return Task.FromResult(status == HttpStatusCode.OK
                ? new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(html!, Encoding.UTF8, "text/html")
                }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    /// <summary>
    /// Throws with the case name so the outer catch writes it to the report as the failure.
    /// </summary>
    static void Assert(bool condition, string name, List<string> report)
    {
        if (!condition) throw new Exception(name);
        report.Add("PASS " + name);
    }

    public static async Task Run()
    {
        var report = new List<string>();
        try
        {
            // The input mixes a percent-encoded mailto holding two addresses, an uppercase
            // duplicate, an HTML entity, an address inside script, and an image file name. Exactly
            // three addresses are expected.
            var found = WebsiteEmail.Extract(
                """<a href="mailto:info%40firma.test,satis@firma.test?subject=Merhaba">Yazın</a><p>INFO@firma.test destek&#64;firma.test</p><script>const fake='code@firma.test'</script><img src="logo@2x.png"><p>logo@2x.png</p>""");
            Assert(found.Count == 3 && found.Contains("info@firma.test") && found.Contains("destek@firma.test"),
                "Multiple emails, encoded mailto, entities, duplicates and asset/script filtering: " +
                string.Join(",", found), report);

            // Of five links, the fragment duplicate, the other host and the javascript: link
            // should drop out, leaving two same-host pages.
            var links = WebsiteEmail.ContactLinks(
                """<a href="/iletisim">İletişim</a><a href="/iletisim#footer">İletişim</a><a href="https://evil.test/contact">Contact</a><a href="javascript:contact()">Contact</a><a href="/about">Hakkımızda</a>""",
                new Uri("https://firma.test/"));
            Assert(links.Count == 2 && links.All(x => x.Host == "firma.test"),
                "Only distinct contact/about pages on same site", report);

            using var handler = new FakeHandler();
            using var http = new HttpClient(handler);
            // The homepage has no address, so both addresses must come from the two linked pages,
            // for three pages read in total.
            handler.Pages["/"] = "<a href='/iletisim'>İletişim</a><a href='/about'>About</a>";
            handler.Pages["/iletisim"] = "<a href='mailto:iletisim@firma.test'>E-posta</a>";
            handler.Pages["/about"] = "<p>iletisim@firma.test satis@firma.test</p>";
            var result = await WebsiteEmail.Scan(http, "https://firma.test/", CancellationToken.None);
            Assert(result.PagesRead == 3 && result.Emails.Count == 2,
                "Email discovered on contact page when homepage has none", report);
            var contactScan = result;

            // /about now returns 404; the scan should still keep the contact page's address and
            // count one failed page.
            handler.Pages.Remove("/about");
            result = await WebsiteEmail.Scan(http, "https://firma.test/", CancellationToken.None);
            Assert(result.Emails.Count == 1 && result.FailedPages == 1,
                "Broken secondary page preserves successful results", report);

            // Ten contact links check the cap: the homepage plus four linked pages makes five
            // reads and five requests.
            handler.Pages["/"] = string.Concat(Enumerable.Range(0, 10)
                .Select(i => $"<a href='/contact/{i}'>Contact</a>"));
            foreach (var i in Enumerable.Range(0, 10)) handler.Pages["/contact/" + i] = "<p>info@firma.test</p>";
            handler.Requests.Clear();
            result = await WebsiteEmail.Scan(http, "https://firma.test/", CancellationToken.None);
            Assert(result.PagesRead == 5 && handler.Requests.Count == 5,
                "At most five pages per website", report);

            using var cts = new CancellationTokenSource();
            // The token is cancelled before the scan starts; if Scan returns normally, the thrown
            // Exception reaches the outer catch as a failure.
            cts.Cancel();
            try { await WebsiteEmail.Scan(http, "https://firma.test/", cts.Token); throw new Exception("Cancellation ignored"); }
            catch (OperationCanceledException) { report.Add("PASS Cancellation stops scan"); }

            // The only link redirects off-site; it must count as a failed page with no request
            // sent to the other host.
            handler.Pages["/"] = "<a href='/contact-redirect'>Contact</a>";
            handler.Requests.Clear();
            handler.Redirect = true;
            result = await WebsiteEmail.Scan(http, "https://firma.test/", CancellationToken.None);
            Assert(result.FailedPages == 1 && handler.Requests.All(x => x.Host == "firma.test"),
                "Cross-site redirect from contact page is not followed", report);

            Assert(WebsiteEmail.Extract("<html><p>E-posta bilgisi bulunmuyor.</p></html>").Count == 0,
                "Empty email result remains empty", report);
            // Expects the addresses in page order, with nothing made up from the heading text.
            Assert(
                WebsiteEmail.Extract(
                    """<h1>Ornek Holding</h1><p>info@ornekholding.example personal@gmail.com</p>""")
                    .SequenceEqual(["info@ornekholding.example", "personal@gmail.com"]),
                "Company names never generate addresses; published personal emails are retained",
                report);
            // Checks Sources from the scan whose addresses came from the contact and about pages.
            Assert(contactScan.Sources["iletisim@firma.test"] == "https://firma.test/iletisim" &&
                contactScan.Sources["satis@firma.test"] == "https://firma.test/about",
                "Every extracted address has its actual source page", report);
        }
        catch (Exception ex) { report.Add("FAIL " + ex); Environment.ExitCode = 1; }
        // The report is written whether the run passed or failed.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "email-tests.txt"), report);
    }
}
