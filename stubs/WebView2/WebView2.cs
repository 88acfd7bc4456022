/*
 * STAND-IN for Microsoft's WebView2 WinForms control (namespace Microsoft.Web.WebView2.WinForms).
 * It starts its own headless Chromium (see DevTools.cs), shows the page as a screenshot taken after
 * each load and every second while the control is visible, and passes mouse clicks, the wheel,
 * typed text and the Enter and Backspace keys on to the page.
 */
using System.Drawing;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    readonly System.Windows.Forms.Timer refresh = new() { Interval = 1000 };
    DevTools? tools;
    Task? starting;
    Bitmap? frame;
    bool capturing;

    public WebView2()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        refresh.Tick += (_, _) => { if (Visible) _ = Screenshot(); };
    }

    public CoreWebView2CreationProperties? CreationProperties { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>
    /// The page's current address, also after history.replaceState; setting it navigates.
    /// </summary>
    public Uri? Source
    {
        get => CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Url, UriKind.Absolute, out var uri) ? uri : null;
        // Until EnsureCoreWebView2Async has finished, CoreWebView2 is null and setting Source
        // throws, unlike WebView2, where setting Source starts initialization.
        set => CoreWebView2.Navigate(value!.AbsoluteUri);
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => starting ??= Start(environment);

    async Task Start(CoreWebView2Environment? environment)
    {
        try
        {
            environment ??= await CoreWebView2Environment.CreateAsync(null, CreationProperties?.UserDataFolder);
            var folder = environment.UserDataFolder ?? Application.ExecutablePath + ".WebView2";
            tools = await DevTools.Start(folder, CreationProperties?.IsInPrivateModeEnabled == true);
            var core = await CoreWebView2.Create(tools, environment, SynchronizationContext.Current);
            core.Starting = e => NavigationStarting?.Invoke(this, e);
            core.Completed = e => { NavigationCompleted?.Invoke(this, e); _ = Screenshot(); };
            CoreWebView2 = core;
            await FitPage();
            refresh.Start();
        }
        catch
        {
            starting = null;
            tools?.Dispose();
            throw;
        }
    }

    public Task<string> ExecuteScriptAsync(string javaScript) => CoreWebView2.ExecuteScript(javaScript);

    async Task FitPage()
    {
        if (CoreWebView2 != null && Width > 0 && Height > 0)
            await CoreWebView2.Send("Emulation.setDeviceMetricsOverride", JsonSerializer.Serialize(new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false }));
    }

    async Task Screenshot()
    {
        if (CoreWebView2 == null || capturing || IsDisposed) return;
        capturing = true;
        try
        {
            // A capture asked for while the page changes to another process may never be answered;
            // it is given up, so that the next one is taken.
            var shot = await CoreWebView2.Send("Page.captureScreenshot", "{\"format\":\"png\"}").WaitAsync(TimeSpan.FromSeconds(5));
            using var stream = new MemoryStream(Convert.FromBase64String(shot.GetProperty("data").GetString()!));
            using var image = Image.FromStream(stream);
            var previous = frame;
            frame = new Bitmap(image);
            previous?.Dispose();
            Invalidate();
        }
        catch { }
        finally { capturing = false; }
    }

    /// <summary>
    /// Every press and release goes to the page as the left button, so a right click arrives as a
    /// left one, and mouse moves are never sent, so hover effects never happen, unlike WebView2.
    /// </summary>
    Task Mouse(string type, MouseEventArgs e, int wheel = 0) =>
        Input(("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = type == "mouseWheel" ? "none" : "left", clickCount = 1, deltaX = 0, deltaY = -wheel }));

    /// <summary>
    /// Sends input commands to the page in order, then shows what they changed.
    /// </summary>
    async Task Input(params (string Method, object Parameters)[] commands)
    {
        if (CoreWebView2 == null) return;
        try
        {
            foreach (var (method, parameters) in commands) await CoreWebView2.Send(method, JsonSerializer.Serialize(parameters));
            await Task.Delay(300);
            await Screenshot();
        }
        catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        _ = FitPage().ContinueWith(_ => { }, TaskScheduler.Default);
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); _ = Mouse("mousePressed", e); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _ = Mouse("mouseReleased", e); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); _ = Mouse("mouseWheel", e, e.Delta); }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (!char.IsControl(e.KeyChar)) _ = Input(("Input.insertText", new { text = e.KeyChar.ToString() }));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only Enter and Backspace reach the page as keys; arrows, Tab, Delete and shortcuts are
        // dropped, unlike WebView2, which passes every key on.
        if (e.KeyCode is not (Keys.Enter or Keys.Back)) return;
        var (key, text) = e.KeyCode == Keys.Enter ? ("Enter", "\r") : ("Backspace", "");
        var code = (int)e.KeyCode;
        _ = Input(("Input.dispatchKeyEvent", new { type = text.Length > 0 ? "keyDown" : "rawKeyDown", key, code = key, windowsVirtualKeyCode = code, text }),
            ("Input.dispatchKeyEvent", new { type = "keyUp", key, code = key, windowsVirtualKeyCode = code }));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            refresh.Dispose();
            tools?.Dispose();
            frame?.Dispose();
        }
        base.Dispose(disposing);
    }
}
