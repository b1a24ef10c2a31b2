namespace HL7Insight.Data.Entities;

/// <summary>
/// A named MLLP destination (host:port) with optional TLS and its
/// connect / response timeouts.
/// </summary>
public class MllpEndpointProfile
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public required string Host { get; set; }
    public int Port { get; set; }
    public int ConnectTimeoutMs { get; set; } = 10000;
    public int ResponseTimeoutMs { get; set; } = 30000;
    public bool UseTls { get; set; }
    public bool AllowInvalidCertificates { get; set; }
}
