/*
 * Starts and stops the web host that serves Drop to browsers and, optionally, to LocalSend
 * clients. StartAsync validates addresses and ports and sets Kestrel limits. It then binds each
 * explicit IPv4 address and adds middleware that sets response headers and rejects mismatched Host
 * names. Next it maps BrowserEndpoints and LocalSendEndpoints and starts the app. DisposeAsync
 * gives in-flight requests five seconds to stop before disposing.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using VelleDex.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleDex.Drop;

/// <summary>Everything one Drop host needs. A record, so callers name what they pass.</summary>
public sealed record DropHostOptions(
    IReadOnlyList<IPAddress> Addresses,
    int BrowserPort,
    int LocalSendPort,
    X509Certificate2 Certificate,
    /// <summary>Off when the machine already has a working LocalSend (the official app or another Kora).</summary>
    bool EnableLocalSend = true);

/// <summary>
/// Owns the started WebApplication; disposing the host is the only way to stop it.
/// </summary>
public sealed class DropHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>The ports the host was started with.</summary>
    public int BrowserPort { get; }
    public int LocalSendPort { get; }
    private DropHost(WebApplication app, int browserPort, int localSendPort)
    {
        _app = app;
        BrowserPort = browserPort;
        LocalSendPort = localSendPort;
    }

    /// <param name="options">Every address gets the browser listener, and the LocalSend one when enabled. No "any" listener exists.</param>
    public static async Task<DropHost> StartAsync(
        DropHostOptions options,
        DropContext context,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(context);

        // Rejects an empty list, any non-IPv4 address and the wildcard address, so only named
        // interfaces are bound.
        if (options.Addresses.Count == 0 || options.Addresses.Any(a =>
                a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                IPAddress.Any.Equals(a) || IPAddress.IPv6Any.Equals(a)))
        {
            throw new ArgumentException("Drop requires one or more explicit IPv4 addresses.", nameof(options));
        }
        // Both ports must be 1024 to 65535 and differ. With EnableLocalSend false the LocalSend
        // port is not checked, so passing the same value twice is then allowed.
        if (options.BrowserPort is < 1024 or > 65535 ||
            (options.EnableLocalSend && (options.LocalSendPort is < 1024 or > 65535 ||
             options.BrowserPort == options.LocalSendPort)))
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Drop ports must be distinct user ports.");
        }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            // Root the content at the app's own directory; Drop's pages are embedded resources.
            ApplicationName = typeof(DropHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Drop logs nothing through the host's default providers.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AddServerHeader = false;
            kestrel.Limits.MaxConcurrentConnections = 32;
            // Default body cap for every request; the text and upload endpoints raise their own
            // limit per request.
            kestrel.Limits.MaxRequestBodySize = 64 * 1024;
            kestrel.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            kestrel.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(30);
            // Distinct keeps a repeated address from being listened on twice.
            foreach (var address in options.Addresses.Distinct())
            {
                kestrel.Listen(address, options.BrowserPort);
                // Only the LocalSend listener uses TLS with the given certificate; the browser
                // port is plain HTTP.
                if (options.EnableLocalSend)
                    kestrel.Listen(address, options.LocalSendPort, listen => listen.UseHttps(options.Certificate));
            }
        });
        var app = builder.Build();
        // The allowed Host values are the listen addresses as text, so a browser must reach the
        // host by IP.
        var hosts = options.Addresses.Select(a => a.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        app.Use(async (http, next) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers["Referrer-Policy"] = "no-referrer";
            http.Response.Headers["X-Content-Type-Options"] = "nosniff";
            http.Response.Headers["Content-Security-Policy"] =
                "default-src 'self'; img-src 'self' data:; frame-ancestors 'none'; form-action 'self'";
            if (!hosts.Contains(http.Request.Host.Host))
            {
                http.Response.StatusCode = StatusCodes.Status421MisdirectedRequest;
                return;
            }
            await next(http);
        });

        BrowserEndpoints.Map(app, context, options.BrowserPort);
        LocalSendEndpoints.Map(app, context, options.LocalSendPort);
        // If startup fails, for example on a port already in use, the app is disposed before
        // rethrowing so its listeners are released.
        try
        {
            await app.StartAsync(token);
            return new DropHost(app, options.BrowserPort, options.LocalSendPort);
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop is bounded to five seconds; after that, cancellation is swallowed and disposal
        // proceeds.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await _app.StopAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            // A stuck in-flight transfer cannot block Kora shutdown forever.
        }
        await _app.DisposeAsync();
    }
}
