using System.Security.Cryptography;
using VelleDex.Core;

namespace VelleDex.Drop;

/// <summary>
/// The one LocalSend receive session that may be open: who opened it, a token for each file, and
/// which files are receiving or over. The session ends once every file is committed or finished.
/// </summary>
public sealed class LocalSendReceive
{
    sealed class Session(string id, string sender, LocalSendPrepareUpload request, Dictionary<string, string> tokens)
    {
        public string Id { get; } = id;
        /// <summary>The address that opened the session; only it may upload or cancel.</summary>
        public string Sender { get; } = sender;
        public LocalSendPrepareUpload Request { get; } = request;
        public Dictionary<string, string> Tokens { get; } = tokens;
        public HashSet<string> Started { get; } = [];
        public HashSet<string> Over { get; } = [];
        public CancellationTokenSource Cancelled { get; } = new();
    }

    readonly object _gate = new();
    Session? _session;

    public bool Busy
    {
        get { lock (_gate) return _session is not null; }
    }

    /// <summary>Opens a session for an accepted offer; null while another is open.</summary>
    public LocalSendSession? TryBegin(string ip, LocalSendPrepareUpload request, IEnumerable<string> fileIds)
    {
        lock (_gate)
        {
            if (_session is not null) return null;
            var tokens = fileIds.ToDictionary(id => id, _ => RandomNumberGenerator.GetHexString(32, lowercase: true));
            _session = new Session(Guid.NewGuid().ToString("N"), ip, request, tokens);
            return new LocalSendSession(_session.Id, new Dictionary<string, string>(tokens));
        }
    }

    /// <summary>Checks an upload against the session and marks the file as receiving.</summary>
    public (UploadVerdict Verdict, LocalSendFile? File) Authorize(string sessionId, string fileId, string token, string ip)
    {
        lock (_gate)
        {
            if (Open(sessionId) is not { } session) return (UploadVerdict.BadRequest, null);
            if (session.Sender != ip || !session.Tokens.TryGetValue(fileId, out var expected) || expected != token)
                return (UploadVerdict.Forbidden, null);
            if (!session.Started.Add(fileId)) return (UploadVerdict.AlreadyReceiving, null);
            return (UploadVerdict.Ok, session.Request.Files[fileId]);
        }
    }

    /// <summary>Fires when the session is cancelled; already fired for a session that is not open.</summary>
    public CancellationToken UploadToken(string sessionId, string fileId)
    {
        lock (_gate) return Open(sessionId)?.Cancelled.Token ?? new CancellationToken(canceled: true);
    }

    public string? SenderAlias(string sessionId)
    {
        lock (_gate) return Open(sessionId)?.Request.Info.Alias;
    }

    /// <summary>Runs <paramref name="commit"/> under the session's lock unless the session was cancelled, so a cancel and a commit never both win.</summary>
    public bool TryCommitUpload(string sessionId, string fileId, Func<string> commit, out string? adopted)
    {
        lock (_gate)
        {
            adopted = null;
            if (Open(sessionId) is not { } session || session.Cancelled.IsCancellationRequested) return false;
            adopted = commit();
            End(session, fileId);
            return true;
        }
    }

    /// <summary>This file's part of the session is over, stored or not.</summary>
    public void Finish(string sessionId, string fileId, bool ok)
    {
        lock (_gate)
            if (Open(sessionId) is { } session) End(session, fileId);
    }

    /// <summary>Ends the session and stops its uploads; only for the address that opened it.</summary>
    public bool Cancel(string sessionId, string ip)
    {
        lock (_gate)
        {
            if (Open(sessionId) is not { } session || session.Sender != ip) return false;
            _session = null;
            session.Cancelled.Cancel();
            return true;
        }
    }

    Session? Open(string sessionId) => _session?.Id == sessionId ? _session : null;

    void End(Session session, string fileId)
    {
        session.Over.Add(fileId);
        if (session.Tokens.Keys.All(session.Over.Contains)) _session = null;
    }
}
