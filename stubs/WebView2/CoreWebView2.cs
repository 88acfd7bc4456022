/*
 * STAND-IN for Microsoft's WebView2 runtime (namespace Microsoft.Web.WebView2.Core): the browser
 * core of one control, as one page of a headless Chromium driven over the DevTools protocol (see
 * DevTools.cs). Events are raised on the thread that created the control.
 */
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, CannotConnect, HostNameNotResolved, Timeout, OperationCanceled }

public sealed class CoreWebView2CreationProperties
{
    public string? UserDataFolder { get; set; }
    public bool? IsInPrivateModeEnabled { get; set; }
    /// <summary>
    /// ProfileName is read nowhere here, so controls on the same user data folder share one
    /// profile, unlike WebView2, where each name keeps its own profile.
    /// </summary>
    public string? ProfileName { get; set; }
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// Nothing here reads this setting, so false changes nothing, unlike WebView2, where false
    /// keeps the user from opening DevTools.
    /// </summary>
    public bool AreDevToolsEnabled { get; set; } = true;
}

public sealed class CoreWebView2Environment
{
    internal string? UserDataFolder { get; private set; }

    /// <summary>
    /// The browserExecutableFolder argument is ignored and the browser is always /usr/bin/chromium,
    /// unlike WebView2, which runs the runtime found in that folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });

    /// <summary>
    /// headers: "Name: value" lines.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
}

public sealed class CoreWebView2WebResourceResponse
{
    internal Stream? Content { get; set; }
    internal int StatusCode { get; set; }
    internal string ReasonPhrase { get; set; } = "";
    internal string Headers { get; set; } = "";
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) : EventArgs
{
    public string Uri { get; } = uri;
    public ulong NavigationId { get; } = navigationId;
}

public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus status) : EventArgs
{
    public ulong NavigationId { get; } = navigationId;
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

/// <summary>
/// The handler gets no Request here, so it cannot see which address was asked for, unlike WebView2,
/// whose arguments carry the request.
/// </summary>
public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs(string parameters) : EventArgs
{
    public string ParameterObjectAsJson { get; } = parameters;
}

public sealed class CoreWebView2DevToolsProtocolEventReceiver
{
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;
    internal void Raise(object sender, string parameters) => DevToolsProtocolEventReceived?.Invoke(sender, new(parameters));
}

public sealed class CoreWebView2
{
    readonly DevTools tools;
    readonly string target, session;
    readonly SynchronizationContext? ui;
    readonly List<string> filters = [];
    readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = [];
    string mainFrame = "";
    ulong lastNavigation;
    ulong? loading, committed;
    internal string Url { get; private set; } = "about:blank";
    internal Action<CoreWebView2NavigationStartingEventArgs>? Starting;
    internal Action<CoreWebView2NavigationCompletedEventArgs>? Completed;

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    CoreWebView2(DevTools tools, string target, string session, CoreWebView2Environment environment, SynchronizationContext? ui)
    {
        this.tools = tools; this.target = target; this.session = session; this.ui = ui;
        Environment = environment;
        tools.Event += (method, from, parameters) =>
        {
            if (ui == null) OnEvent(method, from, parameters);
            else ui.Post(_ => OnEvent(method, from, parameters), null);
        };
    }

    internal static async Task<CoreWebView2> Create(DevTools tools, CoreWebView2Environment environment, SynchronizationContext? ui)
    {
        var target = (await tools.Send("Target.createTarget", "{\"url\":\"about:blank\"}")).GetProperty("targetId").GetString()!;
        var session = (await tools.Send("Target.attachToTarget", Json(new { targetId = target, flatten = true }))).GetProperty("sessionId").GetString()!;
        var core = new CoreWebView2(tools, target, session, environment, ui);
        await tools.Send("Target.setDiscoverTargets", "{\"discover\":true}");
        await core.Send("Page.enable");
        await core.Send("Emulation.setFocusEmulationEnabled", "{\"enabled\":true}");
        core.mainFrame = (await core.Send("Page.getFrameTree")).GetProperty("frameTree").GetProperty("frame").GetProperty("id").GetString()!;
        return core;
    }

    static string Json(object value) => JsonSerializer.Serialize(value);
    internal Task<JsonElement> Send(string method, string parameters = "{}") => tools.Send(method, parameters, session);

    public void Navigate(string uri)
    {
        var id = ++lastNavigation;
        if (loading is ulong previous) Finish(previous, false, CoreWebView2WebErrorStatus.OperationCanceled);
        loading = id;
        Starting?.Invoke(new(uri, id));
        _ = NavigateAsync(uri, id);
    }

    async Task NavigateAsync(string uri, ulong id)
    {
        try
        {
            var result = await Send("Page.navigate", Json(new { url = uri }));
            if (result.TryGetProperty("errorText", out var error) && error.GetString() is { Length: > 0 } text) Finish(id, false, Status(text));
            else if (!result.TryGetProperty("loaderId", out _)) Finish(id, true, CoreWebView2WebErrorStatus.Unknown);
            else committed = id;
        }
        catch { Finish(id, false, CoreWebView2WebErrorStatus.Unknown); }
    }

    static CoreWebView2WebErrorStatus Status(string error) => error switch
    {
        _ when error.Contains("NAME_NOT_RESOLVED") => CoreWebView2WebErrorStatus.HostNameNotResolved,
        _ when error.Contains("CERT") => CoreWebView2WebErrorStatus.CertificateIsInvalid,
        _ when error.Contains("TIMED_OUT") => CoreWebView2WebErrorStatus.Timeout,
        _ when error.Contains("ABORTED") => CoreWebView2WebErrorStatus.OperationCanceled,
        _ when error.Contains("CONNECTION") => CoreWebView2WebErrorStatus.CannotConnect,
        _ => CoreWebView2WebErrorStatus.Unknown
    };

    void Finish(ulong id, bool success, CoreWebView2WebErrorStatus status)
    {
        if (loading != id) return;
        loading = null;
        Completed?.Invoke(new(id, success, status));
    }

    void OnEvent(string method, string? from, JsonElement parameters)
    {
        if (from == null && method == "Target.targetCreated" && parameters.GetProperty("targetInfo") is var info
            && info.TryGetProperty("openerId", out var opener) && opener.GetString() == target)
        {
            var request = new CoreWebView2NewWindowRequestedEventArgs(info.GetProperty("url").GetString() ?? "");
            NewWindowRequested?.Invoke(this, request);
            // When no handler sets Handled, the window Chromium opened stays as an unseen headless
            // page, unlike WebView2, which shows it in a new window.
            if (request.Handled) _ = tools.Send("Target.closeTarget", Json(new { targetId = info.GetProperty("targetId").GetString() }));
        }
        if (from != session) return;
        switch (method)
        {
            case "Page.loadEventFired" when loading is ulong id && committed == id:
                Finish(id, true, CoreWebView2WebErrorStatus.Unknown);
                break;
            case "Page.frameNavigated" when !parameters.GetProperty("frame").TryGetProperty("parentId", out _):
                mainFrame = parameters.GetProperty("frame").GetProperty("id").GetString()!;
                Url = parameters.GetProperty("frame").GetProperty("url").GetString()!
                    + (parameters.GetProperty("frame").TryGetProperty("urlFragment", out var fragment) ? fragment.GetString() : "");
                break;
            case "Page.navigatedWithinDocument" when parameters.GetProperty("frameId").GetString() == mainFrame:
                Url = parameters.GetProperty("url").GetString()!;
                break;
            case "Fetch.requestPaused":
                Answer(parameters.GetProperty("requestId").GetString()!);
                break;
        }
        if (receivers.TryGetValue(method, out var receiver)) receiver.Raise(this, parameters.GetRawText());
    }

    /// <summary>
    /// Answers an intercepted request from the WebResourceRequested handler's response, or lets
    /// it go on to the network when the handler gave none.
    /// </summary>
    void Answer(string requestId)
    {
        var request = new CoreWebView2WebResourceRequestedEventArgs();
        WebResourceRequested?.Invoke(this, request);
        if (request.Response is not { } response)
        {
            _ = Send("Fetch.continueRequest", Json(new { requestId }));
            return;
        }
        using var body = new MemoryStream();
        response.Content?.CopyTo(body);
        var headers = response.Headers.Split('\n').Where(line => line.Contains(':'))
            .Select(line => new { name = line.Substring(0, line.IndexOf(':')).Trim(), value = line.Substring(line.IndexOf(':') + 1).Trim() });
        // The reason phrase given to CreateWebResourceResponse is not sent, so the page gets the
        // standard phrase for the status code, unlike WebView2, which passes the given one on.
        _ = Send("Fetch.fulfillRequest", Json(new { requestId, responseCode = response.StatusCode, responseHeaders = headers, body = Convert.ToBase64String(body.ToArray()) }));
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
        (await Send(methodName, parametersAsJson)).GetRawText();

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) =>
        receivers.TryGetValue(eventName, out var receiver) ? receiver : receivers[eventName] = new();

    /// <summary>
    /// The resourceContext argument is ignored and each filter matches requests of every kind,
    /// unlike WebView2, which filters by context.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
    {
        filters.Add(uri);
        _ = Send("Fetch.enable", Json(new { patterns = filters.Select(pattern => new { urlPattern = pattern, requestStage = "Request" }) }));
    }

    /// <summary>
    /// The script's value as JSON, after awaiting a promise; "null" for undefined or a thrown
    /// exception, as WebView2 answers.
    /// </summary>
    internal async Task<string> ExecuteScript(string script)
    {
        var result = await Send("Runtime.evaluate", Json(new { expression = script, awaitPromise = true, returnByValue = true, userGesture = true }));
        if (result.TryGetProperty("exceptionDetails", out var exception))
        {
            Console.Error.WriteLine("WebView2 script error: " + exception.GetRawText());
            return "null";
        }
        return result.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }
}
