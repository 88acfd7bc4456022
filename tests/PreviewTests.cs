/*
 * Writes a minimal PDF by hand and checks that the full-screen campaign preview shows a PDF
 * attachment in a WebView2 viewer and an image attachment in a PictureBox. The test uses its own
 * settings root, saves the PDF as the attachment and opens the preview once. It then puts a PNG
 * path in the attachment box and opens the preview again.
 */
using System.Text;
using Microsoft.Web.WebView2.WinForms;

namespace RenteVel.Tests;

[Collection("stand-in")]
public class PreviewTests
{
    /// <summary>
    /// A one-page PDF that shows the given text.
    /// </summary>
    internal static void WritePdf(string path, string text)
    {
        // The content stream selects font F1 at 36 points, moves to (72, 700) and draws the text.
        var stream = $"BT /F1 36 Tf 72 700 Td ({text}) Tj ET";
        // Objects are numbered 1 to 5 by their position. The catalog points to the pages (2), the
        // page list to the page (3), and the page to its contents (4) and font (5).
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is taken before its object is written. The builder's length equals the byte
        // offset because the file is written as ASCII. The first object starts at 9, the length of
        // the header line.
        for (var i = 0; i < objects.Length; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = pdf.Length;
        // The table covers objects 0 to 5, six entries. Entry 0 is the required free entry with
        // generation 65535.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each offset is padded to ten digits, so 9 is written as 0000000009.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref gives the byte position where the xref table begins, recorded before it was
        // written.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
    }

    [Fact]
    public Task FullScreenPreviewShowsPdfAndImage() => Ui.Run(async () =>
    {
        // A new root for each run, so saved settings from other tests cannot change the
        // attachment.
        var root = Path.Combine(Path.GetTempPath(), "RenteVelTest-" + Guid.NewGuid().ToString("N"));
        SettingsStore.UseIsolatedTestRoot(root);
        var pdf = Path.Combine(root, "campaign.pdf");
        WritePdf(pdf, "RenteVel campaign");
        var png = Path.Combine(root, "campaign.png");
        // A 40 by 30 image. The second preview is checked by this exact size.
        using (var bitmap = new Bitmap(40, 30)) bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        SettingsStore.Save(new Settings { Attachment = pdf });
        var form = await Stand.Open();
        // The preview is modal, so each check runs inside its message loop and closes it.
        var pdfShown = Ui.WhenOpen<CampaignPreview>(async preview =>
        {
            var viewer = Ui.All(preview).OfType<WebView2>().Single();
            // Waits until the viewer has navigated to the PDF. The script result is JSON, so the
            // content type comes back inside quotes.
            await Ui.Until(() => viewer.Source?.AbsolutePath.EndsWith(".pdf") == true);
            Assert.Equal("\"application/pdf\"", await viewer.ExecuteScriptAsync("document.contentType"));
        });
        Ui.Click(form, "Tam ekran önizleme");
        await pdfShown;
        // Replaces the attachment by finding the box that holds the PDF path, then previews again.
        Ui.All(form).OfType<TextBox>().Single(box => box.Text == pdf).Text = png;
        var imageShown = Ui.WhenOpen<CampaignPreview>(preview =>
        {
            Assert.Equal(new Size(40, 30), Ui.All(preview).OfType<PictureBox>().Single().Image.Size);
            return Task.CompletedTask;
        });
        Ui.Click(form, "Tam ekran önizleme");
        await imageShown;
    });
}
