/*
 * STAND-IN servers for RenteVel on this machine: one ASP.NET Core program on https://127.0.0.1:443
 * that answers, by host name, for the company's server package (subscriptions.example, see
 * Company.cs), the maker's sign-in, update and packages servers (Vendor.cs), and the map sites and
 * WhatsApp Web for the browser stand-in, and the businesses' own websites (Sites.cs). stubs/start
 * builds and starts it with the stubs folder, its TLS folder, the folder of its state and the
 * address of the business websites as arguments; the state (with server.pid, which stubs/start
 * stops) stays outside the checkout, as a server's does, and the files it writes for a reader
 * (outbox, releases) lie in stubs/data.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>
/// An error reply: the status code with {error, code}.
/// </summary>
public sealed class Refusal(int status, string message, string? code = null) : Exception(message)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;
}

public static class Program
{
    public static string Stubs { get; private set; } = "";
    public static string Data => Path.Combine(Stubs, "data");
    /// <summary>The folder of the saved state.</summary>
    public static string Kept { get; private set; } = "";
    public static State State { get; private set; } = new();
    public static IConfiguration Settings { get; private set; } = null!;
    static readonly JsonSerializerOptions Reply = new();

    public static void Main(string[] args)
    {
        Stubs = Path.GetFullPath(args[0]);
        Kept = Path.GetFullPath(args[2]);
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Kept, "server.pid"), Environment.ProcessId.ToString());
        State = State.Load();
        // A test run that was stopped before its end leaves its marks: they are undone now.
        foreach (var device in State.TestBackups.Keys.ToList()) State.EndTests(device);
        State.Save();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        Settings = builder.Configuration;
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(args[1], "server.crt"), Path.Combine(args[1], "server.key"));
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
            kestrel.Listen(IPAddress.Parse(args[3]), 443, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        app.Run(async context =>
        {
            try
            {
                if (context.Request.Path == "/stub/whatsapp") { await Sites.TestMessages(context); return; }
                switch (context.Request.Host.Host)
                {
                    case "subscriptions.example" or "vendor.example": await Company.Handle(context); break;
                    case "api.vendor.example": await Vendor.SignIn(context); break;
                    case "downloads.example": await Vendor.Downloads(context); break;
                    case "www.products.example": await Vendor.Packages(context); break;
                    case "www.google.com" or "maps.google.com": await Sites.Google(context); break;
                    case "yandex.com.tr": await Sites.Yandex(context); break;
                    case "web.whatsapp.com": await Sites.WhatsApp(context); break;
                    default: await Sites.Website(context); break;
                }
            }
            catch (Refusal refusal) { await Json(context, new { error = refusal.Message, message = refusal.Message, code = refusal.Code }, refusal.Status); }
        });
        app.Run();
    }

    public static Task Json(HttpContext context, object value, int status = 200)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(value, Reply);
    }

    public static Task Html(HttpContext context, string title, string body, int status = 200)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        return context.Response.WriteAsync($"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body style=\"font-family:sans-serif;margin:40px\">{body}</body></html>");
    }

    public static async Task<JsonObject> Body(HttpContext context)
    {
        try { return JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject ?? throw new Refusal(400, "Geçersiz istek."); }
        catch (JsonException) { throw new Refusal(400, "Geçersiz istek."); }
    }

    public static JsonNode? Node(object value) => JsonSerializer.SerializeToNode(value, Reply);
}
