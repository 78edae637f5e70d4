using System.Net.Http;
using System.Net.Http.Headers;
using VelleDex.Core;

namespace VelleDex.Drop;

/// <summary>How a send attempt ended.</summary>
public enum SendResult
{
    /// <summary>
    /// Members are numbered by position, so new ones go at the end to keep existing values.
    /// </summary>
    Sent,
    Declined,
    Busy,
    Unreachable,
    Failed,
}
