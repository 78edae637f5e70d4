/*
 * Runs the Drop browser endpoints end to end against a real host on loopback through DropHarness.
 * The tests cover bind checks, pairing by one-time code and cookie, and the state, text, upload,
 * download and forget APIs. Each test starts its own harness, so ports, folder, clock and pairings
 * are never shared. Most calls go through CallAsync with a pairing cookie and the X-Kora header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VelleDex.Core;
using VelleDex.Drop;

namespace VelleDex.Tests.Drop;

public class BrowserTests
{
    static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post;

    [Fact]
    public async Task DropHost_refuses_unsafe_binds_and_guards_a_started_host()
    {
        await using var drop = new DropHarness();
        // An empty address list, the wildcard address and IPv6 loopback are all refused.
        foreach (var addresses in new IPAddress[][] { [], [IPAddress.Any], [IPAddress.IPv6Loopback] })
            await Assert.ThrowsAsync<ArgumentException>(() => DropHost.StartAsync(drop.Options with { Addresses = addresses }, drop.Context));
        // Port 80 is out of range, and the LocalSend port may not equal the browser port.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => DropHost.StartAsync(drop.Options with { BrowserPort = 80 }, drop.Context));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => DropHost.StartAsync(drop.Options with { LocalSendPort = drop.Options.BrowserPort }, drop.Context));

        await using var started = await DropHarness.StartAsync();
        // A Host header that names another host gets 421, and the response still carries the
        // security headers checked below.
        using var rebound = new HttpRequestMessage(HttpMethod.Get, "/") { Headers = { Host = "drop.example" } };
        using var refused = await started.Browser.SendAsync(rebound);
        Assert.Equal(HttpStatusCode.MisdirectedRequest, refused.StatusCode);
        Assert.StartsWith("default-src 'self'", refused.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Equal(["nosniff"], refused.Headers.GetValues("X-Content-Type-Options"));
        Assert.Equal(["no-referrer"], refused.Headers.GetValues("Referrer-Policy"));

        await started.StopAsync();
        // After StopAsync nothing is listening, so the request fails to connect.
        await Assert.ThrowsAsync<HttpRequestException>(() => started.Browser.GetAsync("/"));
    }

    [Fact]
    public async Task Pairing_sets_the_cookie_once_per_code()
    {
        await using var drop = await DropHarness.StartAsync();
        var code = drop.Pairing.IssueCode();
        using var paired = await drop.Browser.GetAsync($"/p/{code}");
        Assert.Equal(HttpStatusCode.SeeOther, paired.StatusCode);
        Assert.Equal("/", paired.Headers.Location?.OriginalString);
        // The cookie holds 64 hex digits and lasts 2,592,000 s, which is 30 × 86,400, or thirty
        // days.
        Assert.Matches("^kora=[0-9a-f]{64}; max-age=2592000; .*httponly", paired.Headers.GetValues("Set-Cookie").Single());

        // A code that was already used no longer pairs: the page answers 200 with an explanation
        // and sets no cookie.
        using var again = await drop.Browser.GetAsync($"/p/{code}");
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        Assert.Contains("expired or was already used", await again.Content.ReadAsStringAsync());
        Assert.False(again.Headers.Contains("Set-Cookie"));
    }

    [Fact]
    public async Task Pairing_expires_codes_and_idle_phones_and_renews_on_use()
    {
        await using var drop = await DropHarness.StartAsync();
        var late = drop.Pairing.IssueCode();
        // One second past CodeLifetime a code is refused, just like a code that was never issued.
        drop.Clock.Advance(DropPairing.CodeLifetime + TimeSpan.FromSeconds(1));
        Assert.Null(drop.Pairing.Redeem(late, "Phone"));
        Assert.Null(drop.Pairing.Redeem("never-issued", "Phone"));

        var cookie = await drop.PairAsync();
        // Two idle stretches, each just under IdleExpiry, add up to more than it. Both calls still
        // succeed because each use renews the device.
        var almost = DropPairing.IdleExpiry - TimeSpan.FromMinutes(1);
        drop.Clock.Advance(almost);
        Assert.Equal(HttpStatusCode.OK, (await drop.CallAsync(Get, "/api/state", cookie)).StatusCode);
        drop.Clock.Advance(almost);
        Assert.Equal(HttpStatusCode.OK, (await drop.CallAsync(Get, "/api/state", cookie)).StatusCode);
        // After a full idle period the device is already gone from the list before any request,
        // and its cookie is then refused.
        drop.Clock.Advance(DropPairing.IdleExpiry + TimeSpan.FromSeconds(1));
        Assert.Empty(drop.Pairing.Devices);
        Assert.Equal(HttpStatusCode.Unauthorized, (await drop.CallAsync(Get, "/api/state", cookie)).StatusCode);
    }

    [Fact]
    public async Task The_page_loads_and_state_needs_pairing_and_the_intent_header()
    {
        await using var drop = await DropHarness.StartAsync();
        Assert.Contains("<title>Drop</title>", await drop.Browser.GetStringAsync("/"));
        using var js = await drop.Browser.GetAsync("/app.js");
        Assert.Equal("text/javascript", js.Content.Headers.ContentType?.MediaType);
        // The page script sends the X-Kora header that the API requires.
        Assert.Contains("'X-Kora': '1'", await js.Content.ReadAsStringAsync());
        using var css = await drop.Browser.GetAsync("/app.css");
        Assert.Equal("text/css", css.Content.Headers.ContentType?.MediaType);

        // The device name comes from the user agent, and this iPhone string is reported as iPhone.
        var cookie = await drop.PairAsync("Mozilla/5.0 (iPhone; CPU iPhone OS 18_0 like Mac OS X)");
        drop.Offers.OfferText(drop.Pairing.Devices.Single().Id, "from the PC");
        using var state = JsonDocument.Parse(await (await drop.CallAsync(Get, "/api/state", cookie)).Content.ReadAsStringAsync());
        Assert.Equal("Test PC", state.RootElement.GetProperty("pc").GetString());
        Assert.Equal("iPhone", state.RootElement.GetProperty("device").GetString());
        Assert.Equal(0, state.RootElement.GetProperty("files").GetArrayLength());
        Assert.Equal("from the PC", state.RootElement.GetProperty("texts")[0].GetProperty("text").GetString());

        // No cookie, or a cookie nobody was issued, gives 401. A valid cookie without the X-Kora
        // header gives 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await drop.CallAsync(Get, "/api/state", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await drop.CallAsync(Get, "/api/state", "kora=forged")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await drop.CallAsync(Get, "/api/state", cookie, intent: false)).StatusCode);
    }

    [Fact]
    public async Task A_text_from_the_phone_is_received_and_a_blank_one_refused()
    {
        await using var drop = await DropHarness.StartAsync();
        var cookie = await drop.PairAsync();
        // The item is credited to 'Android phone', the name for PairAsync's default user agent.
        Assert.Equal(HttpStatusCode.OK, (await drop.CallAsync(Post, "/api/text", cookie, JsonContent.Create(new { text = "hello PC" }))).StatusCode);
        var item = Assert.Single(drop.Received);
        Assert.Equal((DropItemKind.Text, "hello PC", "Android phone"), (item.Kind, item.Text, item.From));

        // Whitespace text and malformed JSON are both 400 and add nothing to Received.
        Assert.Equal(HttpStatusCode.BadRequest, (await drop.CallAsync(Post, "/api/text", cookie, JsonContent.Create(new { text = "  " }))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await drop.CallAsync(Post, "/api/text", cookie, new StringContent("{not json", null, "application/json"))).StatusCode);
        Assert.Single(drop.Received);
    }

    [Fact]
    public async Task An_upload_lands_in_the_receive_folder_and_never_overwrites()
    {
        await using var drop = await DropHarness.StartAsync();
        var cookie = await drop.PairAsync();
        foreach (var body in new[] { "first", "other" })
            Assert.Equal(HttpStatusCode.OK, (await drop.CallAsync(Post, "/api/upload?name=note.txt&size=5", cookie, new StringContent(body))).StatusCode);

        Assert.Equal("first", File.ReadAllText(Path.Combine(drop.Folder, "note.txt")));
        Assert.Equal("other", File.ReadAllText(Path.Combine(drop.Folder, "note (1).txt")));
        Assert.Equal(["note.txt", "note (1).txt"], drop.Received.Select(i => i.Name));
        Assert.All(drop.Received, i => Assert.Equal((DropItemKind.File, 5L, "Android phone"), (i.Kind, i.Size, i.From)));
        Assert.Equal(Path.Combine(drop.Folder, "note (1).txt"), drop.Received.Last().Path);
    }

    [Fact]
    public async Task An_upload_is_refused_without_a_name_size_or_matching_body()
    {
        await using var drop = await DropHarness.StartAsync();
        var cookie = await drop.PairAsync();
        // The 5-byte body 'hello' is refused with 400 in each of these cases: missing size,
        // missing name, negative size, an encoded ../ in the name, a declared size of 9 and a
        // declared size of 3.
        foreach (var query in new[] { "size=5", "name=a.txt", "name=a.txt&size=-1", "name=..%2Fa.txt&size=5", "name=a.txt&size=9", "name=a.txt&size=3" })
            Assert.Equal(HttpStatusCode.BadRequest, (await drop.CallAsync(Post, "/api/upload?" + query, cookie, new StringContent("hello"))).StatusCode);
        // A declared size that no disk can hold gives 507.
        Assert.Equal(HttpStatusCode.InsufficientStorage,
            (await drop.CallAsync(Post, $"/api/upload?name=a.txt&size={long.MaxValue}", cookie, new StringContent("hello"))).StatusCode);
        // No refused upload leaves a partial file behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(drop.Folder));
        Assert.Empty(drop.Received);
    }

    [Fact]
    public async Task An_offered_file_downloads_until_it_changes()
    {
        await using var drop = await DropHarness.StartAsync();
        var cookie = await drop.PairAsync();
        var other = await drop.PairAsync();
        var path = Path.Combine(drop.Folder, "photo.jpg");
        File.WriteAllText(path, "pixels");
        // The offer goes to the first paired device, the one holding cookie.
        var offer = drop.Offers.OfferFile(drop.Pairing.Devices.First().Id, path);

        using var state = JsonDocument.Parse(await (await drop.CallAsync(Get, "/api/state", cookie)).Content.ReadAsStringAsync());
        var listed = state.RootElement.GetProperty("files")[0];
        // 6 is the byte length of 'pixels'.
        Assert.Equal(("photo.jpg", 6), (listed.GetProperty("name").GetString(), listed.GetProperty("size").GetInt32()));
        using var download = await drop.CallAsync(Get, $"/api/download/{listed.GetProperty("id").GetString()}", cookie);
        Assert.Equal("pixels", await download.Content.ReadAsStringAsync());
        Assert.Equal("photo.jpg", download.Content.Headers.ContentDisposition?.FileName);

        // Another paired device cannot fetch an offer made to someone else.
        Assert.Equal(HttpStatusCode.NotFound, (await drop.CallAsync(Get, $"/api/download/{offer.Id}", other)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await drop.CallAsync(Get, "/api/download/unknown", cookie)).StatusCode);
        File.WriteAllText(path, "edited");
        // Editing the file and moving its write time past the offer's withdraws the offer, and
        // deleting the file does the same.
        File.SetLastWriteTimeUtc(path, offer.LastWriteUtc.AddSeconds(5));
        Assert.Equal(HttpStatusCode.NotFound, (await drop.CallAsync(Get, $"/api/download/{offer.Id}", cookie)).StatusCode);
        File.Delete(path);
        Assert.Equal(HttpStatusCode.NotFound, (await drop.CallAsync(Get, $"/api/download/{offer.Id}", cookie)).StatusCode);
    }

    [Fact]
    public async Task Forget_unpairs_the_phone_and_drops_its_offers()
    {
        await using var drop = await DropHarness.StartAsync();
        var cookie = await drop.PairAsync();
        var device = drop.Pairing.Devices.Single();
        drop.Offers.OfferText(device.Id, "for later");

        // Forget answers with the cookie cleared to an empty value.
        using var forgotten = await drop.CallAsync(Post, "/api/forget", cookie);
        Assert.Equal(HttpStatusCode.OK, forgotten.StatusCode);
        Assert.StartsWith("kora=;", forgotten.Headers.GetValues("Set-Cookie").Single());
        Assert.Equal(HttpStatusCode.Unauthorized, (await drop.CallAsync(Get, "/api/state", cookie)).StatusCode);
        // The device's pending offers are dropped with it.
        Assert.Empty(drop.Offers.Texts(device.Id));
        Assert.Empty(drop.Pairing.Devices);
    }
}
