using System.Security.Cryptography;

namespace VelleDex.Drop;

/// <summary>A phone paired through its browser.</summary>
public sealed record DropDevice(string Id, string Name);

/// <summary>
/// The phones paired with this PC. A one-time code, as "Connect a phone" shows it, becomes a device
/// with a random cookie token; a device unused for <see cref="IdleExpiry"/> is forgotten.
/// </summary>
public sealed class DropPairing(TimeProvider? clock = null)
{
    /// <summary>How long a pairing lasts without use; also the cookie's lifetime.</summary>
    public static readonly TimeSpan IdleExpiry = TimeSpan.FromDays(30);
    /// <summary>How long an issued code can be redeemed.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    readonly TimeProvider _clock = clock ?? TimeProvider.System;
    readonly object _gate = new();
    readonly Dictionary<string, DateTimeOffset> _codes = [];
    readonly Dictionary<string, (DropDevice Device, DateTimeOffset LastSeen)> _tokens = [];

    /// <summary>The phones paired and not yet expired.</summary>
    public IReadOnlyList<DropDevice> Devices
    {
        get
        {
            var now = _clock.GetUtcNow();
            lock (_gate) return [.. _tokens.Values.Where(t => now - t.LastSeen <= IdleExpiry).Select(t => t.Device)];
        }
    }

    /// <summary>A fresh one-time code for the pairing address.</summary>
    public string IssueCode()
    {
        var code = RandomNumberGenerator.GetHexString(16, lowercase: true);
        lock (_gate) _codes[code] = _clock.GetUtcNow() + CodeLifetime;
        return code;
    }

    /// <summary>Turns a code into a new device and its token; null for an unknown, used or expired code.</summary>
    public (DropDevice Device, string Token)? Redeem(string code, string name)
    {
        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            // The first use removes the code, valid or not.
            if (!_codes.Remove(code, out var expires) || now > expires) return null;
            var device = new DropDevice(Guid.NewGuid().ToString("N"), name);
            var token = RandomNumberGenerator.GetHexString(64, lowercase: true);
            _tokens[token] = (device, now);
            return (device, token);
        }
    }

    /// <summary>The device a cookie's token belongs to, renewed by this use; null when unknown or idle too long.</summary>
    public DropDevice? Verify(string? token)
    {
        if (token is null) return null;
        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            if (!_tokens.TryGetValue(token, out var entry)) return null;
            if (now - entry.LastSeen > IdleExpiry)
            {
                _tokens.Remove(token);
                return null;
            }
            _tokens[token] = (entry.Device, now);
            return entry.Device;
        }
    }

    public void Forget(string deviceId)
    {
        lock (_gate)
            foreach (var (token, entry) in _tokens.ToArray())
                if (entry.Device.Id == deviceId) _tokens.Remove(token);
    }

    /// <summary>A readable name for the phone a browser runs on.</summary>
    public static string NameFor(string? userAgent) =>
        userAgent?.Contains("iPhone") == true ? "iPhone"
        : userAgent?.Contains("iPad") == true ? "iPad"
        : userAgent?.Contains("Android") == true ? "Android phone"
        : "Phone";
}
