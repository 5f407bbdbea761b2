using System.IO.Ports;
using Dip2Tool.Protocol;

namespace Dip2Tool.Net;

/// <summary>
/// IByteLink over a COM port, 8N1. Reads by polling the receive buffer, so it does not rely on
/// the DataReceived event. The waits resume off the UI thread, so Log is raised there too.
/// </summary>
public sealed class SerialLink : IByteLink
{
    /// <summary>A reply counts as complete once the line has been quiet this long.</summary>
    private const int QuietGapMs = 25;
    private const int PollMs = 5;

    private SerialPort? _port;

    public bool IsConnected => _port?.IsOpen == true;
    public event Action<string>? Log;
    public bool QuietIo { get; set; }
    public int PostWriteMs { get; set; }

    /// <summary>Opens the port; throws when it can't be opened.</summary>
    public void Connect(string portName, int baudRate, bool quietIo, int postWriteMs)
    {
        Disconnect();
        var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
        port.Open();
        _port = port;
        QuietIo = quietIo;
        PostWriteMs = postWriteMs;
    }

    public void Disconnect()
    {
        var port = _port;
        _port = null;
        port?.Dispose();
    }

    public void Dispose() => Disconnect();

    public void FlushRx()
    {
        if (IsConnected)
            _port!.DiscardInBuffer();
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        var port = OpenPort();
        try
        {
            port.Write(data, 0, data.Length);
        }
        catch (Exception ex)
        {
            Log?.Invoke("COM ошибка записи: " + ex.Message);
            throw;
        }
        if (!QuietIo)
            Log?.Invoke("TX " + HexUtil.ToHex(data));
        if (PostWriteMs > 0)
            await Task.Delay(PostWriteMs, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects up to maxBytes. Returns once at least minBytes (and at least one) have arrived and
    /// the line has gone quiet, else when timeoutMs runs out, with whatever did arrive.
    /// </summary>
    public async Task<byte[]> ReceiveAsync(int maxBytes, int timeoutMs,
        CancellationToken ct = default, int minBytes = 0)
    {
        var port = OpenPort();
        var rx = new List<byte>();
        var deadline = Environment.TickCount + timeoutMs;
        var lastByteAt = 0;
        try
        {
            while (rx.Count < maxBytes && deadline - Environment.TickCount > 0)
            {
                var available = Math.Min(port.BytesToRead, maxBytes - rx.Count);
                if (available > 0)
                {
                    var buf = new byte[available];
                    var n = port.Read(buf, 0, available);
                    rx.AddRange(buf.Take(n));
                    lastByteAt = Environment.TickCount;
                }
                else if (rx.Count > 0 && rx.Count >= minBytes && Environment.TickCount - lastByteAt >= QuietGapMs)
                {
                    break;
                }
                await Task.Delay(PollMs, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log?.Invoke("COM ошибка чтения: " + ex.Message);
            throw;
        }
        var result = rx.ToArray();
        if (result.Length > 0 && !QuietIo)
            Log?.Invoke("RX " + HexUtil.ToHex(result));
        return result;
    }

    public async Task<byte[]> TransactAsync(byte[] tx, int maxRx, int timeoutMs,
        CancellationToken ct = default, int minResponseLength = 0)
    {
        await SendAsync(tx, ct).ConfigureAwait(false);
        return await ReceiveAsync(maxRx, timeoutMs, ct, minResponseLength).ConfigureAwait(false);
    }

    private SerialPort OpenPort() =>
        _port is { IsOpen: true } port ? port : throw new InvalidOperationException("COM порт не открыт");
}
