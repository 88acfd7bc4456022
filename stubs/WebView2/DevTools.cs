/*
 * STAND-IN for Microsoft's WebView2 runtime, which does not exist under Mono on Linux. This library
 * keeps the namespaces Microsoft.Web.WebView2.WinForms and Microsoft.Web.WebView2.Core with only the
 * members RenteVel calls, and hands the work on to Debian's Chromium: each control starts its own
 * headless /usr/bin/chromium and drives one page of it over the DevTools protocol. This file holds
 * the browser process and the protocol connection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// One headless Chromium and the DevTools connection to it. Commands are answered by id; events
/// go to Event with their session id (null for the browser's own events).
/// </summary>
internal sealed class DevTools : IDisposable
{
    readonly Process process;
    readonly string? throwawayFolder;
    readonly ClientWebSocket socket = new();
    readonly SemaphoreSlim sending = new(1, 1);
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    int lastId;
    public event Action<string, string?, JsonElement>? Event;

    DevTools(Process process, string? throwawayFolder)
    {
        this.process = process;
        this.throwawayFolder = throwawayFolder;
    }

    /// <summary>
    /// Starts Chromium on the profile folder (a throwaway one in private mode) and connects to it.
    /// </summary>
    public static async Task<DevTools> Start(string folder, bool privateMode)
    {
        var throwaway = privateMode ? Path.Combine(Path.GetTempPath(), "webview2-private-" + Guid.NewGuid().ToString("N")) : null;
        folder = throwaway ?? folder;
        Directory.CreateDirectory(folder);
        var portFile = Path.Combine(folder, "DevToolsActivePort");
        File.Delete(portFile);
        var arguments = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --no-default-browser-check --disable-background-networking "
            + "--disable-component-update --disable-sync --remote-debugging-port=0 --remote-allow-origins=* --window-size=1280,800 "
            + "\"--user-data-dir=" + folder + "\" " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank";
        var process = Process.Start(new ProcessStartInfo("/usr/bin/chromium", arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        process.ErrorDataReceived += (_, _) => { };
        process.OutputDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        var tools = new DevTools(process, throwaway);
        try
        {
            for (var wait = 0; !File.Exists(portFile) || new FileInfo(portFile).Length == 0; wait++)
            {
                if (process.HasExited || wait > 300) throw new InvalidOperationException("Chromium did not start.");
                await Task.Delay(100);
            }
            var lines = File.ReadAllLines(portFile);
            await tools.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim()), CancellationToken.None);
            _ = Task.Run(tools.Receive);
            return tools;
        }
        catch
        {
            tools.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends one command; parameters are JSON text. A protocol error throws with its message.
    /// </summary>
    public async Task<JsonElement> Send(string method, string parameters = "{}", string? session = null)
    {
        var id = Interlocked.Increment(ref lastId);
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = answer;
        var message = "{\"id\":" + id + ",\"method\":" + JsonSerializer.Serialize(method) + ",\"params\":" + parameters
            + (session == null ? "" : ",\"sessionId\":" + JsonSerializer.Serialize(session)) + "}";
        await sending.WaitAsync().ConfigureAwait(false);
        try { await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { pending.TryRemove(id, out _); answer.TrySetException(ex); }
        finally { sending.Release(); }
        return await answer.Task.ConfigureAwait(false);
    }

    async Task Receive()
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                using (var document = JsonDocument.Parse(message.ToArray()))
                {
                    var root = document.RootElement;
                    var session = root.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
                    if (root.TryGetProperty("id", out var id) && pending.TryRemove(id.GetInt32(), out var answer))
                    {
                        if (root.TryGetProperty("error", out var error)) answer.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                        else answer.TrySetResult(root.GetProperty("result").Clone());
                    }
                    else if (root.TryGetProperty("method", out var method))
                        Event?.Invoke(method.GetString()!, session, root.TryGetProperty("params", out var p) ? p.Clone() : default);
                }
                message.SetLength(0);
            }
        }
        catch { }
        foreach (var answer in pending.Values) answer.TrySetException(new InvalidOperationException("The browser has closed."));
    }

    public void Dispose()
    {
        try { if (socket.State == WebSocketState.Open) Send("Browser.close").Wait(2000); } catch { }
        try { if (!process.WaitForExit(3000)) process.Kill(); } catch { }
        socket.Dispose();
        if (throwawayFolder != null) try { Directory.Delete(throwawayFolder, true); } catch { }
    }
}
