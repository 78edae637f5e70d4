/*
 * These tests drive the LocalSend-style endpoints of a started drop harness over HTTP and check
 * the status codes, the stored files and the harness state that follow. PrepareAsync opens a
 * session by posting an offer and returns its session id with the per-file tokens, which
 * UploadAsync then sends back with each file body. The Accept flag, the Asked and Received lists
 * and Receive.Busy on the harness show whether the offer was asked about, what arrived and whether
 * a session is still open.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelleDex.Core;
using VelleDex.Drop;

namespace VelleDex.Tests.Drop;

public class LocalSendTests
{
    /// <summary>
    /// Device info sent both as an offer's info and to register; its alias is what received items
    /// carry as their sender.
    /// </summary>
    static readonly object Sender = new { alias = "Sender phone", version = "2.1", deviceType = "mobile", fingerprint = "abc", download = false };

    /// <summary>
    /// Keys the files map by each entry's id, read by reflection, so every entry needs an id
    /// property and a repeated id makes ToDictionary throw.
    /// </summary>
    static object Offer(params object[] files) => new { info = Sender, files = files.ToDictionary(f => (string)f.GetType().GetProperty("id")!.GetValue(f)!) };

    /// <summary>
    /// Size is the UTF-8 byte count of the content, and the hash defaults to the content's own
    /// hash; passing another hash gives an entry whose upload must fail its check.
    /// </summary>
    static object Entry(string id, string content, string? sha256 = null) =>
        new { id, fileName = id + ".bin", size = Encoding.UTF8.GetByteCount(content), fileType = "application/octet-stream", sha256 = sha256 ?? Sha(content) };

    static string Sha(string content) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    /// <summary>
    /// Asserts 200 and returns the session id with the files object, which maps each file id to its
    /// upload token.
    /// </summary>
    static async Task<(string Session, JsonElement Tokens)> PrepareAsync(HttpClient client, object offer)
    {
        using var response = await client.PostAsJsonAsync("prepare-upload", offer);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (answer.GetProperty("sessionId").GetString()!, answer.GetProperty("files"));
    }

    /// <summary>
    /// A null token is interpolated as an empty value, and values are not escaped, so ids must stay
    /// URL-plain.
    /// </summary>
    static Task<HttpResponseMessage> UploadAsync(HttpClient client, string session, string file, string? token, string content) =>
        client.PostAsync($"upload?sessionId={session}&fileId={file}&token={token}", new StringContent(content));

    [Fact]
    public async Task Info_and_register_answer_over_https_on_the_localsend_port()
    {
        await using var drop = await DropHarness.StartAsync();
        using var client = drop.LocalSend();
        var info = await client.GetFromJsonAsync<JsonElement>("info");
        Assert.Equal(("Test PC", drop.Context.Self.Fingerprint), (info.GetProperty("alias").GetString(), info.GetProperty("fingerprint").GetString()));
        // Info must not expose port, protocol or announce fields.
        Assert.False(info.TryGetProperty("port", out _) || info.TryGetProperty("protocol", out _) || info.TryGetProperty("announce", out _));

        using var registered = await client.PostAsJsonAsync("register", Sender);
        Assert.Equal("Test PC", (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("alias").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("register", new { alias = " ", fingerprint = "abc" })).StatusCode);
        // The same info route is expected to be unreachable from the browser client.
        Assert.Equal(HttpStatusCode.NotFound, (await drop.Browser.GetAsync("/api/localsend/v2/info")).StatusCode);
    }

    [Fact]
    public async Task An_accepted_offer_is_uploaded_and_stored_with_its_hash_checked()
    {
        await using var drop = await DropHarness.StartAsync();
        using var client = drop.LocalSend();
        var (session, tokens) = await PrepareAsync(client, Offer(Entry("song", "la la la")));
        // One offer was put to the user, holding exactly one file.
        Assert.Single(Assert.Single(drop.Asked));
        Assert.True(drop.Receive.Busy);

        using var uploaded = await UploadAsync(client, session, "song", tokens.GetProperty("song").GetString(), "la la la");
        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        Assert.Equal("la la la", File.ReadAllText(Path.Combine(drop.Folder, "song.bin")));
        var item = Assert.Single(drop.Received);
        Assert.Equal((DropItemKind.File, "song.bin", "Sender phone"), (item.Kind, item.Name, item.From));
        // Busy clears once the last offered file is stored.
        Assert.False(drop.Receive.Busy);
    }

    [Fact]
    public async Task A_declined_offer_is_403_and_a_text_message_arrives_without_upload()
    {
        await using var drop = await DropHarness.StartAsync();
        using var client = drop.LocalSend();
        drop.Accept = false;
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("prepare-upload", Offer(Entry("a", "x")))).StatusCode);

        drop.Accept = true;
        // An entry carrying a preview is taken as a text message: 204 and a Text item, with no
        // session left open.
        var message = new { id = "m", fileName = "m.txt", size = 2, fileType = "text/plain", preview = "hi" };
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("prepare-upload", Offer(message))).StatusCode);
        var item = Assert.Single(drop.Received);
        Assert.Equal((DropItemKind.Text, "hi", "Sender phone"), (item.Kind, item.Text, item.From));
        Assert.False(drop.Receive.Busy);
    }

    [Fact]
    public async Task Malformed_oversized_and_overfull_offers_are_refused_before_a_session()
    {
        await using var drop = await DropHarness.StartAsync();
        using var client = drop.LocalSend();
        // In order: no info, a blank alias, no files, a key that differs from the entry's id, a
        // blank file name, and a negative size; each must be 400 before the user is asked.
        object[] malformed =
        [
            new { files = new { a = Entry("a", "x") } },
            new { info = new { alias = " ", fingerprint = "f" }, files = new { a = Entry("a", "x") } },
            new { info = Sender, files = new { } },
            new { info = Sender, files = new { b = Entry("a", "x") } },
            Offer(new { id = "a", fileName = " ", size = 1, fileType = "x" }),
            Offer(new { id = "a", fileName = "a", size = -1, fileType = "x" }),
        ];
        foreach (var offer in malformed)
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("prepare-upload", offer)).StatusCode);
        Assert.Empty(drop.Asked);

        // These offers are well formed but refused with 403 rather than 400.
        var tooMany = Offer([.. Enumerable.Range(0, 1001).Select(i => Entry($"f{i}", "x"))]);
        // 5 + (long.MaxValue - 3) overflows to long.MinValue + 1, so the total size must not be
        // allowed to wrap negative and pass a size check.
        var wrapping = Offer(new { id = "a", fileName = "a", size = 5, fileType = "x" }, new { id = "b", fileName = "b", size = long.MaxValue - 3, fileType = "x" });
        var huge = Offer(new { id = "a", fileName = "a", size = long.MaxValue, fileType = "x" });
        foreach (var offer in new[] { tooMany, wrapping, huge })
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("prepare-upload", offer)).StatusCode);
        Assert.False(drop.Receive.Busy);
    }

    [Fact]
    public async Task A_session_takes_uploads_only_from_its_opener_with_its_tokens()
    {
        await using var drop = await DropHarness.StartAsync();
        using var client = drop.LocalSend();
        using var stranger = drop.LocalSend("127.0.0.2");
        // Entry c declares the hash of "other", so uploading "ccc" for it is expected to give 422.
        var (session, tokens) = await PrepareAsync(client, Offer(Entry("a", "aaa"), Entry("b", "bbb"), Entry("c", "ccc", sha256: Sha("other"))));
        var token = (string file) => tokens.GetProperty(file).GetString();

        // A second offer while a session is open is 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("prepare-upload", Offer(Entry("z", "z")))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(client, "no-such-session", "a", token("a"), "aaa")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await UploadAsync(client, session, "a", token("b"), "aaa")).StatusCode);
        // The right token from a client built with another address is still 403, so sessions are
        // tied to their opener.
        Assert.Equal(HttpStatusCode.Forbidden, (await UploadAsync(stranger, session, "a", token("a"), "aaa")).StatusCode);

        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await UploadAsync(client, session, "c", token("c"), "ccc")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await UploadAsync(client, session, "a", token("a"), "aaa")).StatusCode);
        // Uploading an already stored file again is 409.
        Assert.Equal(HttpStatusCode.Conflict, (await UploadAsync(client, session, "a", token("a"), "aaa")).StatusCode);
        // The failed upload of c left no file behind.
        Assert.Equal(["a.bin"], Directory.GetFiles(drop.Folder).Select(Path.GetFileName));

        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.PostAsync($"cancel?sessionId={session}", null)).StatusCode);
        Assert.True(drop.Receive.Busy);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"cancel?sessionId={session}", null)).StatusCode);
        Assert.False(drop.Receive.Busy);
        // After cancel the session id is unknown, so uploads get 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(client, session, "b", token("b"), "bbb")).StatusCode);
    }
}
