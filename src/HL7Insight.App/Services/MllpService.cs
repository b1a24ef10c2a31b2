using HL7Insight.Core.Mllp;

namespace HL7Insight.App.Services;

public sealed record ReceivedMessage(
    DateTime Timestamp,
    string Peer,
    string MessageType,
    string ControlId,
    string RawMessage);

/// <summary>
/// Holds application-wide MLLP server state (the inbound listener) and a shared
/// log of inbound/outbound traffic. Registered as a singleton so both the Tools
/// panel (outbound) and the trace window (inbound) write to the same log.
/// </summary>
public sealed class MllpService : IDisposable
{
    private const int MaxLogEntries = 500;
    private const int MaxReceivedMessages = 200;

    private readonly LinkedList<MllpLogEntry> _log = new();
    private readonly LinkedList<ReceivedMessage> _received = new();
    private readonly Lock _lock = new();
    private MllpServer? _server;

    /// <summary>Generic ACK modes offered in the listener settings.</summary>
    public static readonly (string Code, string Label)[] AckModes =
    [
        ("AA", "AA — application accept"),
        ("AE", "AE — application error"),
        ("AR", "AR — application reject"),
        ("CA", "CA — commit accept"),
        ("CE", "CE — commit error"),
        ("CR", "CR — commit reject"),
    ];

    /// <summary>ACK code returned for every inbound message. Settable from the UI.</summary>
    public string ListenerAckMode { get; set; } = "AA";

    /// <summary>
    /// Optional custom HL7 message returned verbatim for every inbound message.
    /// When non-empty it takes precedence over <see cref="ListenerAckMode"/>; the
    /// value may use \r / \n escapes and the message separators are normalised.
    /// </summary>
    public string ListenerCustomResponse { get; set; } = "";

    /// <summary>
    /// When true the listener returns the custom response (if one is set) instead
    /// of a generic ACK built from the ACK mode.
    /// </summary>
    public bool ListenerUseCustomResponse { get; set; }

    public bool ListenerRunning => _server?.IsRunning ?? false;
    public int? ListenerPort => _server?.Port;

    public event Action? Changed;

    public IReadOnlyList<MllpLogEntry> Log
    {
        get { using (_lock.EnterScope()) return [.. _log]; }
    }

    public IReadOnlyList<ReceivedMessage> ReceivedMessages
    {
        get { using (_lock.EnterScope()) return [.. _received]; }
    }

    public void StartListener(int port)
    {
        StopListener();
        _server = new MllpServer(port, BuildListenerResponse);
        _server.LogEntry += Append;
        _server.MessageReceived += AppendReceived;
        _server.Start();
        Changed?.Invoke();
    }

    public void ClearReceivedMessages()
    {
        using (_lock.EnterScope()) _received.Clear();
        Changed?.Invoke();
    }

    private void AppendReceived(string peer, string rawMessage)
    {
        var k = HL7Insight.Core.Parsing.KeyFieldExtractor.Extract(
            HL7Insight.Core.Parsing.Hl7Parser.Parse(rawMessage));
        using (_lock.EnterScope())
        {
            _received.AddFirst(new ReceivedMessage(DateTime.Now, peer, k.MessageType, k.ControlId, rawMessage));
            while (_received.Count > MaxReceivedMessages) _received.RemoveLast();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Custom response wins when enabled and non-empty; otherwise a generic ACK
    /// is synthesised from the configured ACK mode.
    /// </summary>
    private string BuildListenerResponse(string inbound)
    {
        if (ListenerUseCustomResponse && !string.IsNullOrWhiteSpace(ListenerCustomResponse))
            return CustomResponse.Normalize(ListenerCustomResponse);

        return AckBuilder.Build(inbound, ListenerAckMode);
    }

    public void StopListener()
    {
        _server?.Dispose();
        _server = null;
        Changed?.Invoke();
    }

    public async Task<MllpResponse> SendOnceAsync(MllpClientOptions options, string message, CancellationToken ct = default)
    {
        Append(new MllpLogEntry(DateTime.Now, MllpLogDirection.Outbound,
            $"{options.Host}:{options.Port}", $"Sending {message.Length} chars", message));
        using var client = new MllpClient(options);
        try
        {
            await client.ConnectAsync(ct);
            var response = await client.SendAsync(message, ct);
            Append(new MllpLogEntry(DateTime.Now, MllpLogDirection.Inbound,
                $"{options.Host}:{options.Port}", $"ACK {response.Ack.Code} in {response.Elapsed.TotalMilliseconds:F0} ms", response.Ack.RawAck));
            return response;
        }
        catch (Exception ex)
        {
            Append(new MllpLogEntry(DateTime.Now, MllpLogDirection.Error,
                $"{options.Host}:{options.Port}", ex.Message, null));
            throw;
        }
    }

    public void ClearLog()
    {
        using (_lock.EnterScope()) _log.Clear();
        Changed?.Invoke();
    }

    private void Append(MllpLogEntry entry)
    {
        using (_lock.EnterScope())
        {
            _log.AddFirst(entry);
            while (_log.Count > MaxLogEntries) _log.RemoveLast();
        }
        Changed?.Invoke();
    }

    public void Dispose() => _server?.Dispose();
}
