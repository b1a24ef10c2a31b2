namespace HL7Insight.Core.Licensing;

/// <summary>
/// The licence server's address — a <b>fixed</b> domain with a <b>per-customer subdomain</b>.
///
/// <para>
/// The domain cannot be typed: <see cref="FixedDomain"/> lives only here. Whatever is keyed in
/// becomes the <i>subdomain</i> only, and the server always lands on
/// <c>https://&lt;subdomain&gt;.evdavio.com</c>. That keeps anyone from pointing the app at a
/// server outside the fixed domain.
/// </para>
///
/// <para>
/// It is pure (no I/O, no Win32), so the rules are unit-testable.
/// </para>
/// </summary>
public static class LicenseServerAddress
{
    /// <summary>The only domain a licence server is ever reached under.</summary>
    public const string FixedDomain = "evdavio.com";

    /// <summary>The subdomain assumed when a machine has never been activated.</summary>
    public const string DefaultSubdomain = "license";

    /// <summary>URLs are always https — a licence server reached in clear would expose the key.</summary>
    public const string Scheme = "https://";

    /// <summary>RFC 1035 caps a host name at 253 characters and a label at 63.</summary>
    private const int MaxHostLength = 253;

    private const int MaxLabelLength = 63;

    private static string Suffix => FixedDomainSuffix;

    /// <summary>The fixed domain with its leading dot, as it ends every server host.</summary>
    public const string FixedDomainSuffix = "." + FixedDomain;

    /// <summary>The full address of the default server, e.g. <c>https://license.evdavio.com</c>.</summary>
    public static string Default => Build(DefaultSubdomain);

    /// <summary>
    /// Builds the full address from a subdomain, accepting anything a customer might already have —
    /// the bare subdomain, the domain on the end, a full address, or a pasted whole URL.
    /// </summary>
    public static string Build(string subdomain)
        => Scheme + Normalise(subdomain) + Suffix;

    /// <summary>
    /// Reduces whatever was typed to the bare subdomain: strips a scheme, a path, the trailing
    /// <c>.evdavio.com</c> and stray dots. Returns an empty string for an empty input.
    /// </summary>
    public static string Normalise(string subdomain)
    {
        string value = (subdomain ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length == 0) return string.Empty;

        // A pasted URL keeps only the host.
        int scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) value = value[(scheme + 3)..];
        int slash = value.IndexOf('/');
        if (slash >= 0) value = value[..slash];

        if (value.EndsWith(Suffix, StringComparison.Ordinal))
        {
            value = value[..^Suffix.Length];
        }
        else if (value == FixedDomain)
        {
            // Typed only the bare domain: there is no subdomain left to describe.
            value = string.Empty;
        }

        return value.Trim('.');
    }

    /// <summary>
    /// <c>null</c> when <paramref name="subdomain"/> is usable, otherwise a message that names the
    /// rule that was broken.
    /// </summary>
    public static string? Validate(string subdomain)
    {
        string raw = (subdomain ?? string.Empty).Trim().ToLowerInvariant();
        // A pasted address is accepted only when its host ends in the fixed domain.
        if (raw.Contains("://", StringComparison.Ordinal) || raw.Contains('/'))
        {
            string host = raw;
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) host = host[(scheme + 3)..];
            int slash = host.IndexOf('/');
            if (slash >= 0) host = host[..slash];
            if (!host.EndsWith(FixedDomainSuffix, StringComparison.Ordinal))
            {
                return "Enter only the subdomain — the address always ends in " + FixedDomainSuffix + ".";
            }
        }

        string value = Normalise(subdomain);
        if (value.Length == 0) return "Enter a subdomain, for example \"license\".";

        if (value.Length + Suffix.Length > MaxHostLength)
        {
            return "That address is too long.";
        }

        foreach (string label in value.Split('.'))
        {
            if (label.Length == 0) return "Remove the empty part — two dots in a row.";
            if (label.Length > MaxLabelLength)
            {
                return $"Each part must be {MaxLabelLength} characters or fewer.";
            }
            if (label[0] == '-' || label[^1] == '-')
            {
                return "A part cannot start or end with a hyphen.";
            }
            foreach (char c in label)
            {
                if (!char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-')
                {
                    return "Use only letters, digits and hyphens.";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts the subdomain from an address that already uses the fixed domain, or returns
    /// <c>false</c> for anything else.
    /// </summary>
    public static bool TryGetSubdomain(string? url, out string subdomain)
    {
        subdomain = string.Empty;
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)) return false;

        string host = uri.Host.ToLowerInvariant();
        if (!host.EndsWith(Suffix, StringComparison.Ordinal)) return false;

        string candidate = host[..^Suffix.Length];
        if (Validate(candidate) != null)
        {
            return false;
        }

        subdomain = candidate;
        return true;
    }
}
