/*
 * The app's settings as kept in settings.json (AppSettingsService): the main store's provider and
 * connection string, the licence server address, the AI provider with its keys, and the MLLP and
 * resubmit defaults. The connection string's password and the API keys are stored encrypted
 * through Core/Security's converters; the licence server address is only one
 * LicenseServerAddress allows.
 */
using System.Text.Json.Serialization;
using HL7Insight.Core.Licensing;
using HL7Insight.Core.Security;
using HL7Insight.Data;

namespace HL7Insight.App.Services;

/// <summary>Which AI provider ConfiguredAiService talks to; Stub means none (Core's StubAiService answers).</summary>
public enum AiProviderKind { Stub, OpenAI, AzureOpenAI, Anthropic, Ollama }

public sealed class AppSettings
{
    private string _licenseServerUrl = LicenseServerAddress.Default;

    public DbProviderKind Provider { get; set; } = DbProviderKind.Sqlite;

    /// <summary>The main store's connection string; empty means the SQLite file in the app data folder.</summary>
    [JsonConverter(typeof(ProtectedConnectionStringConverter))]
    public string? ConnectionString { get; set; }

    /// <summary>Always https://&lt;subdomain&gt;.evdavio.com; anything else becomes the default server.</summary>
    public string LicenseServerUrl
    {
        get => _licenseServerUrl;
        set => _licenseServerUrl = LicenseServerAddress.TryGetSubdomain(value, out var sub)
            ? LicenseServerAddress.Build(sub)
            : LicenseServerAddress.Default;
    }

    public AiProviderKind AiProvider { get; set; } = AiProviderKind.Stub;
    public bool DeidentifyBeforeAi { get; set; } = true;

    public string OpenAiBaseUrl { get; set; } = "https://api.openai.com";
    public string OpenAiModel { get; set; } = "gpt-4o-mini";
    [JsonConverter(typeof(ProtectedStringConverter))]
    public string? OpenAiApiKey { get; set; }

    public string AzureOpenAiEndpoint { get; set; } = "";
    public string AzureOpenAiDeployment { get; set; } = "";
    public string AzureOpenAiApiVersion { get; set; } = "2024-10-21";
    [JsonConverter(typeof(ProtectedStringConverter))]
    public string? AzureOpenAiApiKey { get; set; }

    public string AnthropicModel { get; set; } = "claude-sonnet-4-5";
    [JsonConverter(typeof(ProtectedStringConverter))]
    public string? AnthropicApiKey { get; set; }

    public string OllamaBaseUrl { get; set; } = "http://localhost:11434";
    public string OllamaModel { get; set; } = "llama3.1";

    /// <summary>How many resubmit runs the history keeps.</summary>
    public int ResubmitHistoryRetainedRuns { get; set; } = 50;

    public int MllpListenerPort { get; set; } = 2575;
    public string MllpDefaultHost { get; set; } = "127.0.0.1";
    public int MllpDefaultPort { get; set; } = 2575;
    public int MllpConnectTimeoutMs { get; set; } = 10_000;
    public int MllpResponseTimeoutMs { get; set; } = 30_000;
}
