/*
 * The MLLP listener: accepts connections on a port (0 lets the system choose; Port reports it after
 * Start), decodes each framed inbound message, raises MessageReceived, and answers with the responder's
 * reply in the encoding the message came in (UTF-8 when that cannot travel over MLLP). Every step is
 * reported through LogEntry. Dispose stops listening and closes open connections.
 */
using System.Net;
using System.Net.Sockets;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Mllp;

/// <summary>
/// Timestamp is local time from DateTime.Now; Peer is empty for listener-level events, and
/// RawMessage is set only for inbound and outbound messages.
/// </summary>
public sealed record MllpLogEntry(
    DateTime Timestamp, MllpLogDirection Direction, string Peer, string Summary, string? RawMessage);

/// <summary>
/// The responder turns each decoded inbound text into reply text; connections are served on
/// separate tasks, so it can run for several peers at once.
/// </summary>
public sealed class MllpServer(int port, Func<string, string> responder) : IDisposable
{
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Raised from the accept and connection tasks, so handlers run on those task threads, not on
    /// the thread that called Start.
    /// </summary>
    public event Action<MllpLogEntry>? LogEntry;
    /// <summary>
    /// Raised with peer and message text before the responder is called.
    /// </summary>
    public event Action<string, string>? MessageReceived;

    /// <summary>
    /// True from Start until Dispose clears the listener.
    /// </summary>
    public bool IsRunning => _listener is not null;
    public int Port { get; private set; } = port;

    public void Start()
    {
        var listener = TcpListener.Create(Port);
        listener.Start();
        _listener = listener;
        // Read back after Start so a requested port of 0 is replaced by the port the system
        // assigned.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        Log(MllpLogDirection.Info, "", $"Listening on port {Port}", null);
        // The accept loop is not awaited: Start returns once listening, and later failures show up
        // only through LogEntry.
        _ = AcceptAsync(_listener, _cts.Token);
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        // Each accepted client gets its own unawaited ServeAsync task, so a slow peer does not
        // hold up accepting others; the loop ends only by an exception, including the cancellation
        // Dispose causes.
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false), ct);
        }
        catch (Exception ex)
        {
            // After Dispose the exception is the expected result of shutdown and is not logged.
            if (!ct.IsCancellationRequested) Log(MllpLogDirection.Error, "", "Listener stopped: " + ex.Message, null);
        }
    }

    private async Task ServeAsync(TcpClient accepted, CancellationToken ct)
    {
        // Disposing the client closes the socket whether the loop ends normally or by an
        // exception.
        using var client = accepted;
        var peer = client.Client.RemoteEndPoint?.ToString() ?? "";
        Log(MllpLogDirection.Info, peer, "Connected", null);
        try
        {
            // MllpFrame reads one byte per call, so the buffer keeps each of those reads from
            // going to the socket; WriteAsync flushes it after each reply.
            var stream = new BufferedStream(client.GetStream());
            // Ends when ReadAsync returns null, when the peer closes before a frame completes or
            // between frames.
            while (await MllpFrame.ReadAsync(stream, ct).ConfigureAwait(false) is { } payload)
            {
                var inbound = WireDecoding.Decode(payload, WireDecoding.Auto);
                Log(MllpLogDirection.Inbound, peer,
                    $"Received {payload.Length} bytes ({Hl7CharacterSets.DisplayName(inbound.EncodingId)})"
                    + (inbound.Warning is null ? "" : ": " + inbound.Warning), inbound.Text);
                MessageReceived?.Invoke(peer, inbound.Text);
                var reply = responder(inbound.Text);
                // The reply is written before the next frame is read, so a connection handles its
                // messages one at a time in order.
                var bytes = Hl7CharacterSets.Encode(reply, WireDecoding.ReplyEncoding(inbound.EncodingId));
                await MllpFrame.WriteAsync(stream, bytes, ct).ConfigureAwait(false);
                Log(MllpLogDirection.Outbound, peer, $"Replied {bytes.Length} bytes", reply);
            }
            Log(MllpLogDirection.Info, peer, "Disconnected", null);
        }
        catch (Exception ex)
        {
            // I/O errors caused by shutdown are not logged; any other error ends only this
            // connection.
            if (!ct.IsCancellationRequested) Log(MllpLogDirection.Error, peer, ex.Message, null);
        }
    }

    private void Log(MllpLogDirection direction, string peer, string summary, string? raw) =>
        LogEntry?.Invoke(new MllpLogEntry(DateTime.Now, direction, peer, summary, raw));

    public void Dispose()
    {
        // Cancelling first lets the errors raised by Stop and the cancelled reads be recognised as
        // shutdown and kept out of the log.
        _cts?.Cancel();
        _listener?.Stop();
        // Clearing the listener makes IsRunning false; a later Start binds again with a new token
        // source.
        _listener = null;
    }
}
