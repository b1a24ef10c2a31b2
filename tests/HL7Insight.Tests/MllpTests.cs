/*
 * MLLP round trips on a loopback port: the client's messages reach the listener and its replies come
 * back as parsed ACKs, both the generated ACK and a custom response.
 */
using HL7Insight.Core.Mllp;

namespace HL7Insight.Tests;

public class MllpTests
{
    static string Message(string controlId) =>
        $"MSH|^~\\&|SND|FAC|RCV|FAC|20260101120000||ADT^A01|{controlId}|P|2.5.1\rPID|1||123^^^MRN||Doe^Jane";

    /// <summary>
    /// Starts a listener on a free port with the given responder and sends the messages one by one
    /// over a single connection, returning the responses in order; the using declarations dispose
    /// the client and server only after every reply is in.
    /// </summary>
    static async Task<List<MllpResponse>> SendAsync(Func<string, string> responder, params string[] messages)
    {
        using var server = new MllpServer(0, responder);
        server.Start();
        using var client = new MllpClient(new MllpClientOptions("127.0.0.1", server.Port, false, false, 5000, 5000));
        await client.ConnectAsync(CancellationToken.None);
        var responses = new List<MllpResponse>();
        foreach (var message in messages) responses.Add(await client.SendAsync(message, CancellationToken.None));
        return responses;
    }

    [Fact]
    public async Task Client_gets_an_AA_for_each_message()
    {
        var responses = await SendAsync(inbound => AckBuilder.Build(inbound, "AA"), Message("C1"), Message("C2"));
        // Each ACK echoes the control id of the message it answers.
        Assert.Equal(["AA:C1", "AA:C2"], responses.Select(r => $"{r.Ack.Code}:{r.Ack.ControlId}"));
        Assert.All(responses, r => Assert.Equal(AckStatus.Accept, r.Ack.Status));
    }

    [Fact]
    public async Task Custom_response_comes_back_as_AE()
    {
        // MSA-2 is C9, which matches the message sent below, and MSA-3 carries the text checked
        // afterwards; the responder returns this same text for any message.
        var custom = CustomResponse.Normalize("MSH|^~\\&|SIM|SIM|APP|FAC|20260101120000||ACK|1|P|2.5.1\nMSA|AE|C9|Bad PID\n");
        var response = (await SendAsync(_ => custom, Message("C9"))).Single();
        Assert.Equal((AckStatus.Error, "C9", "Bad PID"), (response.Ack.Status, response.Ack.ControlId, response.Ack.Text));
    }

    [Fact]
    public void Listener_on_a_busy_port_is_not_running()
    {
        using var first = new MllpServer(0, _ => "");
        first.Start();
        // Binding a port the first listener already holds must throw from Start and leave the
        // second listener reporting that it is not running.
        using var second = new MllpServer(first.Port, _ => "");
        Assert.ThrowsAny<System.Net.Sockets.SocketException>(second.Start);
        Assert.False(second.IsRunning);
    }
}
