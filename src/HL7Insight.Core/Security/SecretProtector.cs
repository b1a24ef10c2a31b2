using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HL7Insight.Core.Security;

/// <summary>
/// Encrypts small local-machine secrets (connection-string passwords, API keys) at rest, and
/// decrypts them on the way back in.
///
/// <para><b>Scheme — per-user Windows DPAPI.</b> <see cref="ProtectedData.Protect"/> and
/// <see cref="ProtectedData.Unprotect"/> bind each ciphertext to the Windows user that produced it,
/// so only that user can decrypt it.</para>
///
/// <para><b>Storage format — <c>enc:v1:&lt;base64&gt;</c>.</b> A single stable prefix lets
/// <see cref="Unprotect"/> pass values saved before encryption existed straight through unchanged
/// rather than throwing on a base64 decode.</para>
///
/// <para><b>Entropy.</b> The entropy constant is not the secret — the protection comes from
/// binding each ciphertext to the Windows user. It only separates this app's values from anything
/// else DPAPI produced for the same user.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecretProtector
{
    /// <summary>
    /// Marker distinguishing an encrypted value from a legacy plaintext one.
    /// </summary>
    public const string Prefix = "enc:v1:";

    /// <summary>
    /// Additional DPAPI entropy for domain separation. Changing it would make every value already
    /// written undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvdaVio/HealthFlow7/settings/v1");

    /// <summary>
    /// Set by <see cref="Unprotect"/> when an input value lacked the <see cref="Prefix"/> and was
    /// passed through unchanged as legacy plaintext, so call sites can tell a plaintext value was
    /// found. Thread-static.
    /// </summary>
    [System.ThreadStatic]
    public static bool SawUnprotectedValue;

    /// <summary>
    /// Set by <see cref="Unprotect"/> when a <see cref="Prefix"/>-bearing value fails to decrypt
    /// (tampered ciphertext, or encrypted under a different user, entropy or DPAPI scope). Distinct
    /// from <see cref="SawUnprotectedValue"/> — this is corruption, not a legacy value. Thread-static.
    /// </summary>
    [System.ThreadStatic]
    public static bool SawUndecryptableValue;

    /// <summary>
    /// True when the value carries the <see cref="Prefix"/>.
    /// </summary>
    public static bool IsProtected(string? value)
        => value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Encrypts a value for storage. Already-protected and empty values pass through untouched so
    /// encryption is idempotent.
    /// </summary>
    public static string? Protect(string? plaintext)
    {
        if (string.IsNullOrEmpty(plaintext) || IsProtected(plaintext))
            return plaintext;

        byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy,
            DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(enc);
    }

    /// <summary>
    /// Decrypts a stored value. Values without the <see cref="Prefix"/> are returned unchanged as
    /// legacy plaintext; a protected value that cannot be decrypted yields <c>null</c>.
    /// </summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return stored;
        if (!IsProtected(stored))
        {
            SawUnprotectedValue = true;
            return stored;
        }

        try
        {
            byte[] c = Convert.FromBase64String(stored[Prefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(c, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            // Tampered ciphertext, or one encrypted under a different user, entropy, or DPAPI
            // scope. There is no secret to return; surface it on its own flag so a caller can
            // avoid re-saving the value as if it were plaintext.
            SawUndecryptableValue = true;
            return null;
        }
    }
}

/// <summary>
/// Serializes a secret string property through <see cref="SecretProtector.Protect"/> and
/// <see cref="SecretProtector.Unprotect"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectedStringConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => SecretProtector.Unprotect(reader.GetString());

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        string? protectedValue = SecretProtector.Protect(value);
        if (protectedValue is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(protectedValue);
    }
}
