namespace VelleDex.Drop;

/// <summary>A file offered to a phone, as it was when offered.</summary>
public sealed record DropFileOffer(string Id, string Name, long Size, string Path, DateTime LastWriteUtc);

/// <summary>A text offered to a phone.</summary>
public sealed record DropTextOffer(string Id, string Text);

/// <summary>What the PC offers each paired phone: files to download and texts to read.</summary>
public sealed class DropOffers
{
    readonly object _gate = new();
    readonly List<(string DeviceId, DropFileOffer Offer)> _files = [];
    readonly List<(string DeviceId, DropTextOffer Offer)> _texts = [];

    /// <summary>Offers the file at <paramref name="path"/>; its size and write time are taken now.</summary>
    public DropFileOffer OfferFile(string deviceId, string path)
    {
        var file = new FileInfo(path);
        var offer = new DropFileOffer(NewId(), file.Name, file.Length, file.FullName, file.LastWriteTimeUtc);
        lock (_gate) _files.Add((deviceId, offer));
        return offer;
    }

    public DropTextOffer OfferText(string deviceId, string text)
    {
        var offer = new DropTextOffer(NewId(), text);
        lock (_gate) _texts.Add((deviceId, offer));
        return offer;
    }

    public IReadOnlyList<DropFileOffer> Files(string deviceId)
    {
        lock (_gate) return [.. _files.Where(f => f.DeviceId == deviceId).Select(f => f.Offer)];
    }

    public IReadOnlyList<DropTextOffer> Texts(string deviceId)
    {
        lock (_gate) return [.. _texts.Where(t => t.DeviceId == deviceId).Select(t => t.Offer)];
    }

    /// <summary>The file offer with this id, only for the phone it was offered to.</summary>
    public DropFileOffer? Find(string deviceId, string id) => Files(deviceId).FirstOrDefault(f => f.Id == id);

    public void RevokeDevice(string deviceId)
    {
        lock (_gate)
        {
            _files.RemoveAll(f => f.DeviceId == deviceId);
            _texts.RemoveAll(t => t.DeviceId == deviceId);
        }
    }

    static string NewId() => Guid.NewGuid().ToString("N")[..12];
}
