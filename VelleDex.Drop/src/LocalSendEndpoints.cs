using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelleDex.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;

namespace VelleDex.Drop;

/// <summary>
/// The LocalSend v2 REST server, with five routes. GET /info and POST /register return our device
/// info. POST /prepare-upload takes a file offer, which the user has to accept. POST /upload takes
/// the bytes and hashes them as they arrive. POST /cancel ends a session. Every later request is
/// checked against the sender's own address, not against the address named in the payload.
/// </summary>
internal static class LocalSendEndpoints
{
    /// <summary>
    /// Only one offer is considered at a time. An offer that arrives while another is being
    /// considered is answered as busy.
    /// </summary>
    private static readonly SemaphoreSlim Asking = new(1, 1);

    public static void Map(WebApplication app, DropContext drop, int port)
    {
        // Only requests addressed to the configured port reach these routes, whatever the host
        // name.
        var group = app.MapGroup("/api/localsend/v2").RequireHost($"*:{port}");

        // The device info as the peer sees it: no port, no protocol, no announce flag.
        group.MapGet("/info", () =>
            Results.Json(drop.Self with { Port = null, Protocol = null, Announce = null }, LocalSendJson.Options));

        group.MapPost("/register", async (HttpContext http) =>
        {
            var info = await ReadAsync<LocalSendInfo>(http, 16 * 1024);
            // The alias and fingerprint are capped at 64 and 128 characters before anything else
            // uses them.
            if (info is null || string.IsNullOrWhiteSpace(info.Alias) || info.Alias.Length > 64 ||
                string.IsNullOrWhiteSpace(info.Fingerprint) || info.Fingerprint.Length > 128)
                return Results.BadRequest();
            // The peer is recorded under the address the connection came from, not any address in
            // the payload.
            if (http.Connection.RemoteIpAddress is { } ip) drop.Discovered?.Invoke(info, ip);
            return Results.Json(drop.Self with { Port = null, Protocol = null, Announce = null }, LocalSendJson.Options);
        });

        group.MapPost("/prepare-upload", async (HttpContext http) =>
        {
            // The offer only says what is coming. Nothing is downloaded until the user accepts it.
            var request = await ReadAsync<LocalSendPrepareUpload>(http, 1024 * 1024);
            // A non-null problem means the offer is malformed, so it is refused before the user is
            // asked.
            if (LocalSendRules.Problem(request) is not null) return Results.BadRequest();

            // An offer has to come from a known address.
            if (http.Connection.RemoteIpAddress is not { } ip) return Results.BadRequest();

            // If a transfer is already running, or another offer is being asked about, the answer is busy.
            if (drop.Receive.Busy || !await Asking.WaitAsync(0)) return Results.StatusCode(StatusCodes.Status409Conflict);
            // The finally block releases the offer lock on every return path, including a declined
            // or failed offer.
            try
            {
                // The file list is taken once, so the same list is shown to the user and used for
                // the space check.
                var files = request.Files.Values.ToList();

                // A declined offer is refused.
                if (!await drop.AcceptAsync(request.Info, files, ip, http.RequestAborted)) return Results.StatusCode(StatusCodes.Status403Forbidden);

                // A text message has no upload phase. It is handed over as soon as it is accepted.
                var message = LocalSendRules.MessageText(request);
                // A null message means the offer carries files and goes on to the space check.
                if (message is not null)
                {
                    await drop.ReceivedAsync(DropItem.ForText(message, request.Info.Alias, DateTimeOffset.UtcNow));
                    return Results.NoContent();
                }

                // Free space is measured before any upload starts, against the size of the whole offer.
                // The sum is taken with an overflow check, because the sizes come from the sender.
                var root = Path.GetPathRoot(Path.GetFullPath(drop.ReceiveFolder()));
                // Summing sizes of 5 and long.MaxValue - 3 would wrap, so the guard refuses such
                // an offer instead.
                var incoming = 0L;
                foreach (var file in files)
                {
                    if (file.Size > long.MaxValue - incoming) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    incoming += file.Size;
                }
                // A refusal from the admission check, or no drive root to measure, answers 403
                // like a declined offer.
                if (root is null ||
                    DropAdmission.Check(files.Count, incoming, new DriveInfo(root).AvailableFreeSpace) != DropRefusal.None)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);

                // A null result means a session could not be opened, so the answer is busy.
                var begun = drop.Receive.TryBegin(ip.ToString(), request, request.Files.Keys);
                return begun is null
                    ? Results.StatusCode(StatusCodes.Status409Conflict)
                    : Results.Json(begun, LocalSendJson.Options);
            }
            finally { Asking.Release(); }
        });

        group.MapPost("/upload", async (HttpContext http, string sessionId, string fileId, string token) =>
        {
            // The sender is checked before any byte is read. A session only talks to the host that
            // opened it, using the token that was given to that host.
            var (verdict, file) = drop.Receive.Authorize(
                sessionId, fileId, token, http.Connection.RemoteIpAddress?.ToString() ?? "");
            // Zero marks acceptance. Any verdict without its own code is refused as forbidden.
            var status = verdict switch
            {
                UploadVerdict.Ok => 0,
                UploadVerdict.BadRequest => StatusCodes.Status400BadRequest,
                UploadVerdict.AlreadyReceiving => StatusCodes.Status409Conflict,
                _ => StatusCodes.Status403Forbidden,
            };
            if (status != 0) return Results.StatusCode(status);

            // This token fires when the session or this file is cancelled, apart from the HTTP
            // request.
            var aborted = drop.Receive.UploadToken(sessionId, fileId);
            // Read the sender's name now. The session may be released once the bytes are down.
            var senderAlias = drop.Receive.SenderAlias(sessionId) ?? "LocalSend";

            // The write stops on either a client disconnect or a session cancel.
            using var watch = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, aborted);
            // Set only inside commitFinal, so the finally block knows whether the file still needs
            // to be finished.
            var committed = false;
            try
            {
                // The declared size becomes this request's body cap.
                http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = file.Size;

                // commitFinal is the last step. It checks for cancellation again under the session's
                // lock, and moves the temporary file into place only if the upload still stands.
                var dest = await IncomingFiles.ReceiveAsync(
                    http.Request.Body, drop.ReceiveFolder(), file.FileName, file.Size, file.Sha256, watch.Token,
                    commitFinal: (partial, final) =>
                    {
                        // The move runs inside TryCommitUpload, so a cancel and a commit cannot
                        // both win for the same file.
                        if (!drop.Receive.TryCommitUpload(sessionId, fileId, () => { File.Move(partial, final); return final; }, out var adopted))
                            throw new OperationCanceledException(watch.Token);
                        committed = true;
                        return adopted!;
                    });

                await drop.ReceivedAsync(DropItem.ForFile(dest, Path.GetFileName(dest), file.Size, senderAlias, DateTimeOffset.UtcNow));
                return Results.Ok();
            }
            catch (IncomingFileException e)
            {
                // The exception message picks the status, so these strings have to match the ones
                // IncomingFiles throws.
                return Results.StatusCode(e.Message switch
                {
                    "Checksum mismatch" => StatusCodes.Status422UnprocessableEntity,
                    nameof(DropRefusal.NotEnoughSpace) => StatusCodes.Status507InsufficientStorage,   // no room; the sender may retry
                    _ => StatusCodes.Status400BadRequest,
                });
            }
            catch (BadHttpRequestException)
            {
                // The body cap set from the declared size raises this when the body is larger.
                return Results.BadRequest();   // the client sent more than the size it declared
            }
            catch (OperationCanceledException) when (!http.RequestAborted.IsCancellationRequested)
            {
                // A cancel that comes from the session is answered here. A client disconnect
                // propagates past this filter.
                return Results.StatusCode(StatusCodes.Status409Conflict);   // the session was cancelled
            }
            finally
            {
                // If the file was not committed, this file's part of the session is over.
                if (!committed) drop.Receive.Finish(sessionId, fileId, false);
            }
        });

        // Only the address that opened a session may cancel it. Any other caller gets 403.
        group.MapPost("/cancel", (HttpContext http, string sessionId) =>
            drop.Receive.Cancel(sessionId, http.Connection.RemoteIpAddress?.ToString() ?? "")
                ? Results.Ok() : Results.StatusCode(StatusCodes.Status403Forbidden));
    }

    /// <summary>
    /// Reads the request body as one of the v2 payloads, with a size cap for each payload. A body
    /// that is malformed or too large gives null.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpContext http, long limit) where T : class
    {
        // The cap has to be set before the body is read, or it has no effect on this request.
        http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = limit;
        try { return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(http.Request.Body, LocalSendJson.Options, http.RequestAborted); }
        catch (Exception e) when (e is System.Text.Json.JsonException or BadHttpRequestException) { return null; }
    }
}
