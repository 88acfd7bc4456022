/*
 * Shows a campaign attachment in a maximised modal window. PDFs are shown in WebView2 with their
 * own profile folder, and every other file is loaded as an image. Open validates the path before
 * building the form and disposes it after the dialog closes. Esc or the bottom button closes the
 * window.
 */
using System.Text.Json;

namespace RenteVel;

internal sealed class CampaignPreview : Form
{
    private CampaignPreview(string path)
    {
        Text = Path.GetFileName(path);
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(17, 24, 39);
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        var close = new Button
        {
            Text = "Kapat / Close  ·  Esc",
            Dock = DockStyle.Bottom,
            Height = 48,
            BackColor = Color.White
        };
        close.Click += (_, _) => Close();

        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // WebView2 setup waits for Shown because it is asynchronous and the constructor cannot
            // await it.
            var viewer = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            Controls.Add(viewer);
            Shown += async (_, _) =>
            {
                try
                {
                    // The browser profile lives in a PreviewSession folder under
                    // SettingsStore.BaseFolder.
                    var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        userDataFolder: Path.Combine(
                            SettingsStore.BaseFolder,
                            "PreviewSession"));
                    await viewer.EnsureCoreWebView2Async(environment);
                    viewer.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    // New-window requests are marked handled, so links in the document open no
                    // extra windows.
                    viewer.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                    viewer.Source = new Uri(Path.GetFullPath(path));
                }
                catch
                {
                    // Any setup failure closes the preview before the message appears.
                    Close();
                    LocalizedMessageBox.Show("Dosya önizlemesi açılamadı / File preview could not be opened.");
                }
            };
        }
        else
        {
            // The image is copied into a separate Bitmap and the loaded original is disposed right
            // away; the copy is disposed when the form closes.
            using var image = Image.FromFile(path);
            var clone = new Bitmap(image);
            Controls.Add(new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = clone
            });
            FormClosed += (_, _) => clone.Dispose();
        }
        Controls.Add(close);
    }

    public static void Open(IWin32Window owner, string path)
    {
        SettingsStore.ValidateAttachment(path);
        using var preview = new CampaignPreview(path);
        preview.ShowDialog(owner);
    }
}
