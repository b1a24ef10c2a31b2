/*
 * Sends HL7 messages over MLLP to one host and port, optionally through TLS, and reads each ACK.
 * A message goes out in the encoding the wire resolver picks (MSH-18, else UTF-8); the ACK is
 * decoded as the listener decodes inbound bytes. Timeouts surface as TimeoutException, a closed
 * connection as IOException. Dispose drops the connection; ConnectAsync opens a new one.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Mllp;

public sealed record MllpClientOptions(
    string Host, int Port, bool UseTls, bool AllowInvalidCertificates, int ConnectTimeoutMs, int ResponseTimeoutMs);

public sealed record MllpResponse(AckResult Ack, TimeSpan Elapsed);

public sealed class MllpClient(MllpClientOptions options) : IDisposable
{
    private TcpClient? _tcp;
    private Stream? _stream;

    public bool IsConnected => _tcp?.Connected == true;

    public async Task ConnectAsync(CancellationToken ct)
    {
        Dispose();
        _tcp = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(options.ConnectTimeoutMs);
        try
        {
            await _tcp.ConnectAsync(options.Host, options.Port, cts.Token).ConfigureAwait(false);
            Stream stream = _tcp.GetStream();
            if (options.UseTls)
            {
                var ssl = new SslStream(stream, false,
                    (_, _, _, errors) => options.AllowInvalidCertificates || errors == SslPolicyErrors.None);
                await ssl.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions { TargetHost = options.Host }, cts.Token).ConfigureAwait(false);
                stream = ssl;
            }
            _stream = new BufferedStream(stream);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"No connection to {options.Host}:{options.Port} within {options.ConnectTimeoutMs} ms.");
        }
    }

    /// <summary>The encoding a message goes out in: the one WireEncodingResolver picks, else UTF-8.</summary>
    public static string WireEncodingOf(string message) =>
        WireEncodingResolver.Resolve(message, null, WireEncodingPolicy.Auto()).EncodingId ?? Hl7CharacterSets.Utf8;

    public async Task<MllpResponse> SendAsync(string message, CancellationToken ct)
    {
        var bytes = Hl7CharacterSets.Encode(message, WireEncodingOf(message));
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(options.ResponseTimeoutMs);
        var sw = Stopwatch.StartNew();
        try
        {
            await MllpFrame.WriteAsync(_stream!, bytes, cts.Token).ConfigureAwait(false);
            var ack = await MllpFrame.ReadAsync(_stream!, cts.Token).ConfigureAwait(false)
                ?? throw new IOException($"{options.Host}:{options.Port} closed the connection before an ACK arrived.");
            return new MllpResponse(AckParser.Parse(WireDecoding.Decode(ack, WireDecoding.Auto).Text), sw.Elapsed);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"No ACK from {options.Host}:{options.Port} within {options.ResponseTimeoutMs} ms.");
        }
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _tcp?.Dispose();
        _stream = null;
        _tcp = null;
    }
}
