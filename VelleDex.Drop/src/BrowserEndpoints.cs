/*
 * Serves a phone's browser the embedded Drop page and a small JSON API, all bound to the browser
 * port. A phone pairs by opening /p/{code}. That redeems the code through DropPairing, stores the
 * device token in an HttpOnly cookie and redirects to the page. Each API call then passes through
 * Authorized, which needs the X-Kora header plus a cookie that Pairing verifies to a device, and
 * Denied turns a failure into 401 or 403. State, download and forget are scoped to that device's
 * id in DropOffers. Text and files are handed to DropContext.ReceivedAsync, and uploads share one
 * four-slot semaphore across requests.
 */
using System.Text.Json;
using VelleDex.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;

namespace VelleDex.Drop;

internal static class BrowserEndpoints
{
    /// <summary>
    /// Cookie name shared by pairing, verification and the cookie deletion in forget.
    /// </summary>
    private const string Cookie = "kora";

    /// <summary>
    /// A body missing the text field leaves Text null, which the blank check later rejects as 400.
    /// </summary>
    private sealed record TextBody(string Text);

    /// <summary>
    /// Writes a bare 303 with a Location header, so after pairing the browser follows with a GET to
    /// the page, and the cookie set on this response arrives with it.
    /// </summary>
    private sealed class SeeOther(string location) : IResult
    {
        public Task ExecuteAsync(HttpContext http)
        {
            http.Response.StatusCode = StatusCodes.Status303SeeOther;
            http.Response.Headers.Location = location;
            return Task.CompletedTask;
        }
    }

    // Bounds how many streams await disk at once, so a flood cannot exhaust memory or threads.
    private static readonly SemaphoreSlim Uploads = new(4, 4);

    /// <summary>
    /// Each asset is read from the assembly once, on its first request. A missing resource throws
    /// then, and Lazy's default mode caches that exception for later requests too.
    /// </summary>
    private static readonly Lazy<string> Html = new(() => ReadAsset("index.html"));
    private static readonly Lazy<string> Js = new(() => ReadAsset("app.js"));
    private static readonly Lazy<string> Css = new(() => ReadAsset("app.css"));

    /// <summary>
    /// Returned with status 200 when a pairing code cannot be redeemed.
    /// </summary>
    private const string Expired =
        "<!doctype html><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        "<title>Kora</title>" +
        "<p style=\"font:16px system-ui;padding:24px\">This code has expired or was already used. " +
        "In Kora, open Drop and choose Connect a phone again.</p>";

    public static void Map(WebApplication app, DropContext drop, int port)
    {
        // The host pattern matches only requests whose Host header carries the browser port, so
        // these routes do not answer on the LocalSend port.
        var site = app.MapGroup("").RequireHost($"*:{port}");

        site.MapGet("/", () => Results.Content(Html.Value, "text/html; charset=utf-8"));
        site.MapGet("/app.js", () => Results.Content(Js.Value, "text/javascript; charset=utf-8"));
        site.MapGet("/app.css", () => Results.Content(Css.Value, "text/css; charset=utf-8"));

        site.MapGet("/p/{code}", (string code, HttpContext http) =>
        {
            // The device name is derived from the User-Agent header; a null result means no
            // pairing was made.
            var paired = drop.Pairing.Redeem(code, DropPairing.NameFor(http.Request.Headers.UserAgent));
            if (paired is null)
                return Results.Content(Expired, "text/html; charset=utf-8");
            // Pairing is persisted before the cookie is issued, so the saved state already knows
            // the token.
            drop.PersistPairing?.Invoke();
            // HttpOnly keeps page script from reading the token, Lax still sends it on top-level
            // navigations, and MaxAge matches the pairing's idle expiry.
            http.Response.Cookies.Append(Cookie, paired.Value.Token, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Lax,
                MaxAge = DropPairing.IdleExpiry,
                Path = "/",
                IsEssential = true,
            });
            return See("/");
        });

        site.MapGet("/api/state", (HttpContext http) =>
        {
            var device = Authorized(http, drop, intent: true);
            if (device is null)
                return Denied(http, drop);

            // Only offers made to this device are listed.
            var files = drop.Offers.Files(device.Id)
                .Select(o => new { id = o.Id, name = o.Name, size = o.Size });
            var texts = drop.Offers.Texts(device.Id).Select(t => new { id = t.Id, text = t.Text });
            return Results.Json(new { pc = drop.PcName, device = device.Name, files, texts });
        });

        site.MapPost("/api/text", async (HttpContext http) =>
        {
            var device = Authorized(http, drop, intent: true);
            if (device is null)
                return Denied(http, drop);

            // Raises the host's 64 KiB default for this request: 100,000 characters that each take
            // three UTF-8 bytes come to 300,000 bytes, which fits under 524,288.
            http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = 512 * 1024;
            TextBody? body;
            try
            {
                body = await http.Request.ReadFromJsonAsync<TextBody>(http.RequestAborted);
            }
            catch (Exception exception) when (
                exception is BadHttpRequestException or JsonException)
            {
                // An oversized or malformed body is a request error, not server failure.
                return Results.BadRequest();
            }

            // Length counts UTF-16 code units, and whitespace-only text is refused like empty
            // text.
            if (string.IsNullOrWhiteSpace(body?.Text) || body.Text.Length > 100_000)
                return Results.BadRequest();

            await drop.ReceivedAsync(DropItem.ForText(body.Text, device.Name, DateTimeOffset.UtcNow));
            return Results.Ok();
        });

        site.MapPost("/api/upload", async (HttpContext http, string? name, long? size) =>
        {
            var device = Authorized(http, drop, intent: true);
            if (device is null)
                return Denied(http, drop);

            // Declared separately so an absent parameter is a clean 400, not a null-conversion 500.
            if (name is null || size is null || size < 0)
                return Results.BadRequest();

            // Admit at most four uploads at once; paused readers would otherwise pile up.
            if (!await Uploads.WaitAsync(TimeSpan.FromSeconds(30), http.RequestAborted))
                return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            // The try starts after the semaphore is taken, so the finally releases only a slot
            // this request holds; the 429 path and a cancelled wait never reach it.
            try
            {
                var folder = drop.ReceiveFolder();
                // Free space is read from the drive holding the fully resolved receive folder.
                var root = Path.GetPathRoot(Path.GetFullPath(folder));
                // Asks DropAdmission about one file of the declared size against that free space;
                // any refusal other than None becomes 507.
                if (root is null ||
                    DropAdmission.Check(1, size.Value, new DriveInfo(root).AvailableFreeSpace) != DropRefusal.None)
                    return Results.StatusCode(StatusCodes.Status507InsufficientStorage);

                // Bound the bytes to what was declared.
                http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = size.Value;

                // The reply reports the file name of the returned path, not the requested name.
                var stored = await IncomingFiles.ReceiveAsync(
                    http.Request.Body, folder, name, size.Value, cancellation: http.RequestAborted);
                await drop.ReceivedAsync(
                    DropItem.ForFile(stored, Path.GetFileName(stored), size.Value, device.Name, DateTimeOffset.UtcNow));
                return Results.Ok(new { name = Path.GetFileName(stored) });
            }
            catch (IncomingFileException rejected)
            {
                // The refusal is matched by message text, so the exception must carry exactly the
                // enum member's name for a 507.
                return rejected.Message == nameof(DropRefusal.NotEnoughSpace)
                    ? Results.StatusCode(StatusCodes.Status507InsufficientStorage)
                    : Results.BadRequest();
            }
            catch (BadHttpRequestException)
            {
                // An upload slower than the minimum body rate is exceeding our timeouts,
                // not crashing the server.
                return Results.BadRequest();
            }
            finally
            {
                Uploads.Release();
            }
        });

        site.MapGet("/api/download/{id}", (string id, HttpContext http) =>
        {
            var device = Authorized(http, drop, intent: true);
            if (device is null)
                return Denied(http, drop);
            // Lookup is by device and id, so an id offered to another device yields 404.
            var offer = drop.Offers.Find(device.Id, id);
            if (offer is null)
                return Results.NotFound();
            try
            {
                var file = new FileInfo(offer.Path);
                // Size and last write time must still match the offer, so a file changed or
                // replaced since it was offered is not served.
                if (!file.Exists || file.Length != offer.Size || file.LastWriteTimeUtc != offer.LastWriteUtc)
                    return Results.NotFound();
                // Range processing lets an interrupted download resume, and the name is sent as
                // the attachment file name.
                return Results.File(offer.Path, "application/octet-stream", offer.Name, enableRangeProcessing: true);
            }
            catch (IOException)
            {
                return Results.NotFound();
            }
        });

        site.MapPost("/api/forget", (HttpContext http) =>
        {
            var device = Authorized(http, drop, intent: true);
            if (device is null)
                return Denied(http, drop);
            // Removes the pairing and this device's offers, then persists and clears the cookie.
            drop.Pairing.Forget(device.Id);
            drop.Offers.RevokeDevice(device.Id);
            drop.PersistPairing?.Invoke();
            http.Response.Cookies.Delete(Cookie);
            return Results.Ok();
        });
    }

    /// <summary>
    /// With intent set, a request lacking the X-Kora: 1 header is refused before the cookie is
    /// checked, because a cross-site form or link cannot add custom headers.
    /// </summary>
    private static DropDevice? Authorized(HttpContext http, DropContext drop, bool intent) =>
        intent && http.Request.Headers["X-Kora"] != "1"
            ? null
            : drop.Pairing.Verify(http.Request.Cookies[Cookie]);

    /// <summary>
    /// Re-verifies the cookie to choose the status: no valid pairing gives 401, while a valid
    /// cookie without the header gives 403.
    /// </summary>
    private static IResult Denied(HttpContext http, DropContext drop) =>
        drop.Pairing.Verify(http.Request.Cookies[Cookie]) is null
            ? Results.StatusCode(StatusCodes.Status401Unauthorized)
            : Results.StatusCode(StatusCodes.Status403Forbidden);

    private static IResult See(string location) => new SeeOther(location);

    private static string ReadAsset(string name)
    {
        // Resource names are the default namespace plus folder path, so index.html is looked up as
        // VelleDex.Drop.Web.index.html.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"VelleDex.Drop.Web.{name}")
            ?? throw new InvalidOperationException("Drop page asset missing.");
        // Assets are decoded as text by StreamReader, which defaults to UTF-8.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
