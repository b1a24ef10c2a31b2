/*
 * MLLP framing shared by the client and the listener: a payload travels as 0x0B, the bytes, 0x1C 0x0D.
 * A read skips anything before the start byte and returns null when the stream ends first.
 */
namespace HL7Insight.Core.Mllp;

internal static class MllpFrame
{
    public static async Task WriteAsync(Stream stream, byte[] payload, CancellationToken ct)
    {
        var frame = new byte[payload.Length + 3];
        frame[0] = 0x0B;
        payload.CopyTo(frame, 1);
        frame[^2] = 0x1C;
        frame[^1] = 0x0D;
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var payload = new MemoryStream();
        var one = new byte[1];
        var started = false;
        var previous = -1;
        while (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 1)
        {
            if (!started) { started = one[0] == 0x0B; continue; }
            if (previous == 0x1C && one[0] == 0x0D)
            {
                payload.SetLength(payload.Length - 1);
                return payload.ToArray();
            }
            payload.WriteByte(one[0]);
            previous = one[0];
        }
        return null;
    }
}
