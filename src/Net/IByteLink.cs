using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dip2Tool.Net;

/// <summary>
/// Transport-only byte link.
/// </summary>
public interface IByteLink : IDisposable
{
    /// <summary>
    /// Reports transport state only.
    /// </summary>
    bool IsConnected { get; }
    event Action<string>? Log;

    /// <summary>
    /// When set, per-byte traffic logging is expected to be suppressed.
    /// </summary>
    bool QuietIo { get; set; }

    /// <summary>Settle time after each TX before reading.</summary>
    int PostWriteMs { get; set; }

    /// <summary>
    /// Writes the exact bytes given, with no framing added.
    /// </summary>
    Task SendAsync(byte[] data, CancellationToken ct = default);

    /// <summary>
    /// Read up to maxBytes within timeoutMs.
    /// </summary>
    Task<byte[]> ReceiveAsync(int maxBytes, int timeoutMs,
        CancellationToken ct = default, int minBytes = 0);

    /// <summary>Send-then-receive.</summary>
    Task<byte[]> TransactAsync(byte[] tx, int maxRx, int timeoutMs,
        CancellationToken ct = default, int minResponseLength = 0);

    /// <summary>
    /// Discards pending received bytes so stale data is not read as a reply.
    /// </summary>
    void FlushRx();
    void Disconnect();
}
