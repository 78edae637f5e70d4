using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleDex.Drop;

/// <summary>A LocalSend v2 device: who it is and how it is reached. /info sends it without Port, Protocol and Announce.</summary>
public sealed record LocalSendInfo(
    string Alias,
    string Version,
    string? DeviceModel,
    string? DeviceType,
    /// <summary>The SHA-256 of the device's HTTPS certificate.</summary>
    string Fingerprint,
    int? Port,
    string? Protocol,
    bool Download,
    bool? Announce);

/// <summary>One file of a LocalSend offer; a text message is a text/plain file carrying its text in <see cref="Preview"/>.</summary>
public sealed record LocalSendFile(string Id, string FileName, long Size, string FileType, string? Sha256, string? Preview);

/// <summary>The body of POST /prepare-upload: the sender, and its files by id.</summary>
public sealed record LocalSendPrepareUpload(LocalSendInfo Info, IReadOnlyDictionary<string, LocalSendFile> Files);

/// <summary>The answer to an accepted offer: the session, and an upload token for each file id.</summary>
public sealed record LocalSendSession(string SessionId, IReadOnlyDictionary<string, string> Files);

/// <summary>The protocol's JSON: camelCase names, and nulls left out when writing.</summary>
internal static class LocalSendJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>What a LocalSend offer must hold before anyone is asked about it.</summary>
internal static class LocalSendRules
{
    /// <summary>Null for a well-formed offer, else what is wrong with it.</summary>
    public static string? Problem(LocalSendPrepareUpload? request)
    {
        if (request?.Info is null) return "No sender info.";
        if (string.IsNullOrWhiteSpace(request.Info.Alias)) return "The sender has no alias.";
        if (request.Files is null || request.Files.Count == 0) return "No files.";
        foreach (var (id, file) in request.Files)
        {
            if (file is null || string.IsNullOrWhiteSpace(id) || file.Id != id) return $"File '{id}' has a blank or mismatched id.";
            if (string.IsNullOrWhiteSpace(file.FileName)) return $"File '{id}' has no name.";
            if (file.Size < 0) return $"File '{id}' has a negative size.";
        }
        return null;
    }

    /// <summary>The text of a text message, or null for an offer of files.</summary>
    public static string? MessageText(LocalSendPrepareUpload request) =>
        request.Files.Count == 1 && request.Files.Values.Single() is { FileType: "text/plain", Preview: { } text } ? text : null;
}
