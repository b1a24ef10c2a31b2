using System.Security.Cryptography;
using System.Text;

namespace HL7Insight.Core.Licensing;

/// <summary>
/// Serialises a <see cref="LicenseData"/> and seals it with an HMAC keyed to a
/// constant baked into the app so a hand-edited licence is unsigned and ignored.
/// </summary>
/// <remarks>
/// HONEST LIMIT: this is a <b>deterrent</b>, not tamper-proof. The key cannot live on the device as a
/// secret, so it frustrates casual <c>notepad</c> editing; a determined local attacker can read the
/// constant out of the binary and forge it.
/// </remarks>
public static class LicenseStateCodec
{
    private static readonly byte[] Secret = SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("LICENSE_STATE_SECRET_PLACEHOLDER"));

    /// <summary>
    /// Seals a serialised <see cref="LicenseData"/> payload under the machine.
    /// The machine id is prefixed to the sealed payload so a licence copied
    /// from one machine does not unprotect on the next.
    /// </summary>
    public static string Protect(string json, string machineId)
    {
        string payload = machineId + "|" + json;
        string payloadB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        return payloadB64 + "." + Sign(payloadB64);
    }

    /// <summary>
    /// The serialised payload, or <c>null</c> when the state is cleared, torn,
    /// unsigned, or was sealed for a different machine.
    /// </summary>
    public static string? Unprotect(string? protectedValue, string machineId)
    {
        if (string.IsNullOrWhiteSpace(protectedValue)) return null;
        int sep = protectedValue.IndexOf('.');
        if (sep <= 0) return null;

        string payloadB64 = protectedValue[..sep], sigHex = protectedValue[(sep + 1)..];
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(Sign(payloadB64)), Encoding.UTF8.GetBytes(sigHex))) return null;

        try
        {
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(payloadB64));
            int sep2 = payload.IndexOf('|');
            if (sep2 <= 0) return null;
            if (!string.Equals(payload[..sep2], machineId, StringComparison.OrdinalIgnoreCase)) return null;
            return payload[(sep2 + 1)..];
        }
        // FormatException only — the documented reason a bad payload is rejected.
        catch (FormatException) { return null; }
    }

    private static string Sign(string payloadB64)
        => Convert.ToHexString(HMACSHA256.HashData(Secret, System.Text.Encoding.UTF8.GetBytes(payloadB64)));
}
