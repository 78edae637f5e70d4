using System.Net;
using VelleDex.Core;

namespace VelleDex.Drop;

/// <summary>What the Drop endpoints need from the rest of the app.</summary>
public sealed class DropContext
{
    /// <summary>
    /// Pairing state consulted by every browser endpoint.
    /// </summary>
    public required DropPairing Pairing { get; init; }
    public required DropOffers Offers { get; init; }
    public required LocalSendReceive Receive { get; init; }
    /// <summary>
    /// Read per upload, so a changed receive folder takes effect without a restart.
    /// </summary>
    public required Func<string> ReceiveFolder { get; init; }
    public required LocalSendInfo Self { get; init; }
    public required Func<DropItem, ValueTask> ReceivedAsync { get; init; }
    public required Func<LocalSendInfo, IReadOnlyList<LocalSendFile>, IPAddress, CancellationToken, Task<bool>> AcceptAsync { get; init; }
    /// <summary>Saves pairings and offers. Optional so callers without a data folder still run.</summary>
    public Action? PersistPairing { get; init; }
    /// <summary>Learns a LocalSend device's address while the receiver runs.</summary>
    public Action<LocalSendInfo, IPAddress>? Discovered { get; init; }
    /// <summary>
    /// The page shows the PC under the same name it announces to LocalSend.
    /// </summary>
    public string PcName => Self.Alias;
}
