namespace VelleDex.Core;

/// <summary>An output device as the system lists it; <see cref="AudioDevices"/> compares ids ignoring case.</summary>
public sealed record AudioEndpoint(string Id);

/// <summary>One audio session as it was last read, before <see cref="AudioMixer"/> groups it into a row.</summary>
public sealed record AudioSessionReading(
    string Name,
    string ExePath,
    float Volume,
    bool Muted,
    float Peak,
    /// <summary>The system sounds session, which shares one row with every other one.</summary>
    bool IsSystem,
    string DeviceId,
    bool Active);
