using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Time.Testing;
using VelleDex.Drop;

namespace VelleDex.Tests.Drop;

/// <summary>Drop as the program joins it: the real classes in one DropContext, a host on 127.0.0.1, clients for both ports.</summary>
sealed class DropHarness : IAsyncDisposable
{
    // Loaded back from its PKCS#12 export, as the start does, so Windows can serve its key.
    static readonly X509Certificate2 Certificate = X509CertificateLoader.LoadPkcs12(new CertificateRequest("CN=drop-test", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Pkcs12), null);

    /// <summary>
    /// The same clock is handed to DropPairing, so tests move code and idle expiry forward by hand.
    /// </summary>
    public FakeTimeProvider Clock { get; } = new();
    public DropPairing Pairing { get; }
    public DropOffers Offers { get; } = new();
    public LocalSendReceive Receive { get; } = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("drop").FullName;
    /// <summary>
    /// ReceivedAsync appends each delivered item here, and Asked records the file list of every
    /// LocalSend accept request.
    /// </summary>
    public ConcurrentQueue<DropItem> Received { get; } = [];
    public ConcurrentQueue<IReadOnlyList<LocalSendFile>> Asked { get; } = [];
    public bool Accept { get; set; } = true;
    public DropContext Context { get; }
    /// <summary>
    /// Both ports come from FreePort, and the shared certificate is used for the host's TLS.
    /// </summary>
    public DropHostOptions Options { get; } = new([IPAddress.Loopback], FreePort(), FreePort(), Certificate);
    public HttpClient Browser { get; }
    DropHost? _host;

    public DropHarness()
    {
        Pairing = new DropPairing(Clock);
        // Self carries 'Test PC', which the state API reports as pc, together with the
        // certificate's SHA-256 hash and the LocalSend port.
        Context = new DropContext
        {
            Pairing = Pairing, Offers = Offers, Receive = Receive, ReceiveFolder = () => Folder,
            Self = new("Test PC", "2.1", null, "desktop", Certificate.GetCertHashString(HashAlgorithmName.SHA256), Options.LocalSendPort, "https", false, true),
            ReceivedAsync = item => { Received.Enqueue(item); return ValueTask.CompletedTask; },
            AcceptAsync = (_, files, _, _) => { Asked.Enqueue(files); return Task.FromResult(Accept); },
        };
        // Redirects are not followed, so the 303 from pairing stays visible. Cookies are not
        // stored, so the only cookie sent is the one CallAsync adds.
        Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = new($"http://127.0.0.1:{Options.BrowserPort}"),
        };
    }

    public static async Task<DropHarness> StartAsync()
    {
        var harness = new DropHarness();
        harness._host = await DropHost.StartAsync(harness.Options, harness.Context);
        return harness;
    }

    public async Task StopAsync()
    {
        // StopAsync needs a started harness. Clearing _host stops DisposeAsync from disposing the
        // host a second time.
        await _host!.DisposeAsync();
        _host = null;
    }

    /// <summary>Pairs through /p/{code} and gives the cookie to send.</summary>
    public async Task<string> PairAsync(string userAgent = "Mozilla/5.0 (Linux; Android 14)")
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/p/{Pairing.IssueCode()}");
        request.Headers.UserAgent.ParseAdd(userAgent);
        using var response = await Browser.SendAsync(request);
        // Keeps only the name=value part before the first semicolon, dropping max-age and the
        // other attributes.
        return response.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
    }

    /// <summary>A browser API call with the cookie and, unless told otherwise, the page's intent header.</summary>
    public Task<HttpResponseMessage> CallAsync(HttpMethod method, string path, string? cookie, HttpContent? body = null, bool intent = true)
    {
        var request = new HttpRequestMessage(method, path) { Content = body };
        if (cookie is not null) request.Headers.Add("Cookie", cookie);
        if (intent) request.Headers.Add("X-Kora", "1");
        // The caller owns the returned response and disposes it.
        return Browser.SendAsync(request);
    }

    /// <summary>A LocalSend client that connects from <paramref name="source"/>, another loopback address when asked.</summary>
    public HttpClient LocalSend(string source = "127.0.0.1") => new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        ConnectCallback = async (endpoint, token) =>
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Parse(source), 0));
            await socket.ConnectAsync(endpoint.DnsEndPoint, token);
            // With ownsSocket set, disposing the stream also closes the socket.
            return new NetworkStream(socket, ownsSocket: true);
        },
    })
    {
        // The trailing slash makes relative paths resolve under /api/localsend/v2/ instead of
        // replacing its last segment.
        BaseAddress = new($"https://127.0.0.1:{Options.LocalSendPort}/api/localsend/v2/"),
    };

    public async ValueTask DisposeAsync()
    {
        if (_host is not null) await _host.DisposeAsync();
        Browser.Dispose();
        // Runs after the host is gone, so no request can still be writing into the folder.
        Directory.Delete(Folder, recursive: true);
    }

    static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released so the host
        // can bind it later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
