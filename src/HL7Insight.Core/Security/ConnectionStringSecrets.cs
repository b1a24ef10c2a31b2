using System.Data.Common;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HL7Insight.Core.Security;

/// <summary>
/// Protects the password inside a connection string without breaking it.
///
/// <para><see cref="SecretProtector"/> can encrypt a whole connection string, but the result is an
/// opaque token that no longer parses as a connection string. This works on the parsed key/value
/// pairs instead: the password value becomes <c>enc:v1:&lt;base64&gt;</c> and everything else is
/// preserved. A string that cannot be parsed is encrypted whole.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class ConnectionStringSecrets
{
    private static readonly string[] PasswordKeys = ["Password", "pwd"];

    /// <summary>Encrypts any plaintext password in the connection string. Idempotent.</summary>
    public static string? Protect(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return connectionString;

        if (SecretProtector.IsProtected(connectionString))
            return connectionString;

        if (!TryParse(connectionString, out var builder))
            return SecretProtector.Protect(connectionString);

        string? key = FindPasswordKey(builder!);
        if (key is null)
            return connectionString;

        string? password = builder![key] as string;
        if (string.IsNullOrEmpty(password) || SecretProtector.IsProtected(password))
            return connectionString;

        builder[key] = SecretProtector.Protect(password)!;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Decrypts any protected password in the connection string.
    /// Null and plaintext values pass through unchanged.
    /// </summary>
    public static string? Unprotect(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return connectionString;

        // A whole-string value — produced by SecretProtector alone, so the string is only an
        // opaque token rather than connection-string syntax.
        if (SecretProtector.IsProtected(connectionString))
            return SecretProtector.Unprotect(connectionString) ?? "";

        if (!TryParse(connectionString, out var builder))
            return connectionString;

        string? key = FindPasswordKey(builder!);
        if (key is null)
            return connectionString;

        string? password = builder![key] as string;
        if (password is null || password.Length == 0)
            return connectionString;

        if (!SecretProtector.IsProtected(password))
        {
            // Plaintext password — recorded so the caller can tell it was stored unencrypted.
            SecretProtector.SawUnprotectedValue = true;
            return connectionString;
        }

        builder[key] = SecretProtector.Unprotect(password) ?? "";
        return builder.ConnectionString;
    }

    private static string? FindPasswordKey(DbConnectionStringBuilder builder)
        => PasswordKeys.FirstOrDefault(builder.ContainsKey);

    /// <summary>
    /// <see cref="DbConnectionStringBuilder"/> throws <see cref="ArgumentException"/> for a
    /// malformed connection string; that is reported as a failed parse.
    /// </summary>
    private static bool TryParse(string connectionString, out DbConnectionStringBuilder? builder)
    {
        builder = new DbConnectionStringBuilder();
        try
        {
            builder.ConnectionString = connectionString;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>
/// Serializes a connection-string property through
/// <see cref="ConnectionStringSecrets.Protect"/> and
/// <see cref="ConnectionStringSecrets.Unprotect"/>, so only the password is encrypted at rest
/// and the stored value stays a parseable connection string.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectedConnectionStringConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? stored = reader.GetString();
        return stored is null ? null : ConnectionStringSecrets.Unprotect(stored);
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(ConnectionStringSecrets.Protect(value));
    }
}
