using System.Security.Cryptography;
using System.Text;

namespace HL7Insight.Core.Licensing;

/// <summary>
/// Serialises a <see cref="TrialRecord"/> and seals it with an HMAC keyed to a
/// constant baked into the app — a <b>deterrent</b> against hand edits: the key
/// lives on the device, so trial abuse is deterred, not prevented.
/// </summary>
public static class TrialRecordCodec
{
    /// <summary>The length of the trial, exposed so the decoder and the message agree.</summary>
    public const int TrialDays = 14;

    private static readonly byte[] Secret = SHA256.HashData(
        Encoding.UTF8.GetBytes("TRIAL_SEAL_SECRET_PLACEHOLDER"));

    /// <summary>Encodes and seals one record from its two fields.</summary>
    public static string Encode(TrialRecord record)
    {
        string payload = $"{record.StartUtc:O}|{record.MachineId}";
        string payloadB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        return payloadB64 + "." + Sign(payloadB64);
    }

    /// <summary>
    /// The real record, or <c>null</c> when cleared, torn, unsigned or bound to
    /// another machine.
    /// </summary>
    public static TrialRecord? Decode(string? encoded, string? machineId)
    {
        if (string.IsNullOrWhiteSpace(encoded)) return null;
        int sep = encoded.IndexOf('.');
        if (sep <= 0) return null;

        string payloadB64 = encoded[..sep], sigHex = encoded[(sep + 1)..];
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(Sign(payloadB64)), Encoding.UTF8.GetBytes(sigHex))) return null;

        try
        {
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(payloadB64));
            int pipe = payload.IndexOf('|');
            if (pipe <= 0) return null;
            DateTime startUtc = DateTime.Parse(payload[..pipe], null,
                System.Globalization.DateTimeStyles.RoundtripKind);
            string recordMachine = payload[(pipe + 1)..];
            if (!string.Equals(recordMachine, machineId, StringComparison.OrdinalIgnoreCase)) return null;
            return new TrialRecord(startUtc.ToUniversalTime(), recordMachine);
        }
        catch (FormatException) { return null; }
    }

    private static string Sign(string payloadB64)
        => Convert.ToHexString(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(payloadB64)));
}
