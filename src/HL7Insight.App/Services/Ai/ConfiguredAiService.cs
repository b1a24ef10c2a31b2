/*
 * Routes each AI task to the chat provider chosen in the current settings, and falls back to the
 * stub service when no provider is usable or the reply is blank. Each public task method builds a
 * system prompt and user text, then calls RunAsync, which asks CreateClient for a client on every
 * call, so a settings change applies to the next request. A null result sends the caller to the
 * matching stub method. Provider exceptions other than cancellation come back as an error-text
 * AiResult flagged IsStub, not as a fallback. The OpenAI, Azure OpenAI and Ollama clients share
 * one static HttpClient.
 */
using System.Net.Http;
using System.Text;
using HL7Insight.Core.Ai;
using HL7Insight.Core.Comparison;
using HL7Insight.Core.Deidentification;
using HL7Insight.Core.Diagnosis;

namespace HL7Insight.App.Services.Ai;

/// <summary>
/// The real <see cref="IAiService"/>: reads the provider configuration from settings, builds the matching chat client,
/// and runs the task prompts through it. When the provider is Stub (or its configuration is incomplete), it delegates to
/// <see cref="StubAiService"/> — so the rest of the application never needs to check first.
///
/// <para>Data handling: the raw message sent with a diagnosis is de-identified (<see cref="DeidentificationEngine"/>)
/// before it leaves the process. Disable via <c>DeidentifyBeforeAi</c>.</para>
/// </summary>
public sealed class ConfiguredAiService : IAiService
{
    // One shared HttpClient for the app's lifetime (model calls can run minutes — the default 100-second timeout is too short).
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Read through Current on each call, never cached, so provider and de-identification switches
    /// apply without rebuilding this service.
    /// </summary>
    private AppSettingsService _settings;
    /// <summary>
    /// Fallback for every task; created once and reused.
    /// </summary>
    private readonly StubAiService _stub;

    public ConfiguredAiService(AppSettingsService settings)
    {
        _settings = settings;
        _stub = new StubAiService();
    }

    public async Task<AiResult?> TranslateNaturalLanguageQueryAsync(string naturalLanguage, CancellationToken ct = default)
    {
        // PostprocessExpression strips any code fences or quotes the model adds around the
        // expression, so the caller gets the bare search text.
        var result = await RunAsync(
            "You translate natural-language questions about HL7 v2 message traffic into search expressions. " +
            "Grammar: comparisons are FIELD op VALUE where FIELD is like MSH-9, OBX-3-1, PID-5 (SEGMENT-field-component; a dot also works); " +
            "operators: = != > < >= <= ~ (contains) !~ (not contains); combine with AND, OR, NOT and parentheses. " +
            "A field written without a component matches the whole field, and a value with fewer components matches the leading ones " +
            "(MSH-9 = ADT^A01 matches ADT^A01^ADT_A01). " +
            "MSH-9 is message type (e.g. ORU^R01), MSH-9-1 its code, MSH-7 the message timestamp (date literals like 2026-08-01 work), MSH-3 sending app, MSH-5 receiving app, " +
            "OBX-3-1 observation code, OBX-2 observation value type (NM numeric, ST string, TX text), OBX-5 the result value, PID-3-1 patient MRN, PID-5-1 patient family name. " +
            "Example: \"glucose results from the lab this week that aren't numeric\" => " +
            "MSH-9 = ORU^R01 AND MSH-3 = LAB AND OBX-3.1 ~ GLU AND OBX-2 != NM AND MSH-7 > 2026-08-08. " +
            "Respond with ONLY the expression — no explanation, no code fences.",
            naturalLanguage,
            PostprocessExpression,
            ct);
        // RunAsync returns null only when no client is configured or the reply is blank, so a
        // provider error message is returned as is and does not reach the stub.
        return result ?? await _stub.TranslateNaturalLanguageQueryAsync(naturalLanguage, ct);
    }

    public async Task<AiResult?> ExplainDiagnosisAsync(IReadOnlyList<DiagnosisFinding> findings, string rawMessage, CancellationToken ct = default)
    {
        // With no findings there is nothing to explain, so the stub answers and no provider call
        // is made.
        if (findings.Count == 0) return await _stub.ExplainDiagnosisAsync(findings, rawMessage, ct);

        var user = new StringBuilder();
        user.AppendLine("Findings:");
        // Only the first ten findings are sent, which keeps the prompt bounded. P1 formats a ratio
        // such as 0.987 as 98.7%.
        foreach (var f in findings.Take(10))
            user.AppendLine($"- {f.FieldPath} = '{f.ActualValue}' (seen {f.ActualPct:P1}); expected '{f.DominantValue}' ({f.DominantPct:P1} of {f.SampleSize:N0} comparable messages)");
        user.AppendLine();
        user.AppendLine("Message (de-identified):");
        // The raw message leaves the process only through PrepareMessageContent, which
        // de-identifies it or withholds it.
        user.AppendLine(PrepareMessageContent(rawMessage));

        var result = await RunAsync(
            "You are an HL7 v2 integration expert. Given statistical deviations found in a message (fields whose values are rare compared " +
            "to the workspace's normal traffic), explain in plain, clinically-aware terms why each deviation matters to a receiving system, " +
            "its likely cause, and what the analyst should do. Be concise: a short paragraph per finding, most important first.",
            user.ToString(), null, ct);
        return result ?? await _stub.ExplainDiagnosisAsync(findings, rawMessage, ct);
    }

    public async Task<AiResult?> ExplainComparisonSignificanceAsync(ComparisonResult result, CancellationToken ct = default)
    {
        var summary = new StringBuilder();
        summary.AppendLine($"Paired messages: {result.PairedCount:N0}; identical: {result.IdenticalCount:N0}; unpaired left: {result.UnpairedLeftKeys.Count:N0}; unpaired right: {result.UnpairedRightKeys.Count:N0}.");
        summary.AppendLine("Difference counts by kind:");
        // Kinds are listed most frequent first, so the model sees the dominant categories at the
        // top.
        foreach ((DifferenceKind kind, long n) in result.CountsByKind.OrderByDescending(kv => kv.Value))
            summary.AppendLine($"- {kind}: {n:N0}");
        // Flattens the differences of all paired messages and keeps the first five critical ones
        // in encounter order.
        var criticals = result.Diffs.SelectMany(d => d.Differences).Where(d => d.Severity == DiffSeverity.Critical).Take(5).ToList();
        if (criticals.Count > 0)
        {
            summary.AppendLine("Example critical differences:");
            foreach (var d in criticals)
                summary.AppendLine($"- {d.Location} ({d.Kind}): '{Truncate(d.LeftValue)}' -> '{Truncate(d.RightValue)}'");
        }
        var aiResult = await RunAsync(
            "You are an HL7 v2 integration expert reviewing a migration comparison between an old and a new interface engine's outputs over the same input messages. " +
            "Assess the clinical and operational significance of the difference categories, calling out which need action before go-live and which are safe noise. Be concise.",
            summary.ToString(), null, ct);
        return aiResult ?? await _stub.ExplainComparisonSignificanceAsync(result, ct);
    }

    public async Task<AiResult?> SummarizeInterfaceDocumentationAsync(string specMarkdown, CancellationToken ct = default)
    {
        // A 15,000-character spec is cut to its first 12,000 characters plus a truncation marker.
        // The stub still receives the full original text.
        string input = specMarkdown.Length > 12000 ? specMarkdown[..12000] + "\n…(truncated)" : specMarkdown;
        var result = await RunAsync(
            "You are writing the executive summary for an HL7 v2 interface specification document that was auto-discovered from production traffic. " +
            "Summarize what the interface does, the main message flows, notable required fields, and anything a new integrator should watch out for. " +
            "Three to five short paragraphs, plain prose, no headings.", input, null, ct);
        return result ?? await _stub.SummarizeInterfaceDocumentationAsync(specMarkdown, ct);
    }

    public async Task<string> TestConnectionAsync(CancellationToken ct = default)
    {
        // Unlike the task methods, this throws instead of falling back, so a connection test can
        // report that no provider is configured.
        var client = CreateClient() ?? throw new InvalidOperationException("No AI provider configured (provider is Stub or settings are incomplete).");
        string reply = await client.CompleteAsync("You are a connectivity test.", "Reply with the single word OK.", ct);
        // Yields the client description followed by the quoted reply, cut to 80 characters.
        return $"{client.Description}: \"{Truncate(reply)}\"";
    }

    // ---- plumbing ---------------------------------------------------------------------------------------------------

    private async Task<AiResult?> RunAsync(string system, string user, Func<string, string>? postprocess, CancellationToken ct)
    {
        var client = CreateClient();
        if (client is null) return null; // not configured → caller uses the stub
        try
        {
            string text = await client.CompleteAsync(system, user, ct);
            // A blank completion is treated like a missing provider and yields null, which
            // triggers the stub fallback.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return new AiResult(postprocess is null ? text : postprocess(text), IsStub: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's cancel propagates and is not turned into an
            // error result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes visible text flagged IsStub. Because the result is
            // non-null, callers show this message instead of the stub's output.
            return new AiResult($"AI provider call failed ({client.Description}): {ex.Message}", IsStub: true);
        }
    }

    private IAiChatClient? CreateClient()
    {
        AppSettings s = _settings.Current;
        // A provider is used only when its required settings are non-blank. For example, Azure
        // needs endpoint, deployment and key, while the API version is passed unchecked. Any
        // incomplete configuration falls to null.
        return s.AiProvider switch
        {
            AiProviderKind.OpenAI when !string.IsNullOrWhiteSpace(s.OpenAiApiKey)
                => OpenAiCompatibleChatClient.ForOpenAi(Http, s.OpenAiBaseUrl, s.OpenAiModel, s.OpenAiApiKey),
            AiProviderKind.AzureOpenAI when !string.IsNullOrWhiteSpace(s.AzureOpenAiEndpoint) && !string.IsNullOrWhiteSpace(s.AzureOpenAiDeployment) && !string.IsNullOrWhiteSpace(s.AzureOpenAiApiKey)
                => OpenAiCompatibleChatClient.ForAzureOpenAi(Http, s.AzureOpenAiEndpoint, s.AzureOpenAiDeployment, s.AzureOpenAiApiVersion, s.AzureOpenAiApiKey),
            AiProviderKind.Anthropic when !string.IsNullOrWhiteSpace(s.AnthropicApiKey)
                => new AnthropicChatClient(s.AnthropicApiKey, s.AnthropicModel),
            AiProviderKind.Ollama when !string.IsNullOrWhiteSpace(s.OllamaBaseUrl)
                => OpenAiCompatibleChatClient.ForOllama(Http, s.OllamaBaseUrl, s.OllamaModel),
            _ => null,
        };
    }

    private string PrepareMessageContent(string rawMessage)
    {
        // With the setting off, the message is sent verbatim.
        if (!_settings.Current.DeidentifyBeforeAi) return rawMessage;
        try
        {
            // A fresh engine is created for each message.
            return new DeidentificationEngine().Deidentify(rawMessage);
        }
        catch (Exception)
        {
            // De-identification is best-effort here — never send the raw message because the engine hiccuped.
            return "(message withheld: de-identification failed)";
        }
    }

    /// <summary>Models love wrapping the answer in quotes or code fences despite instructions; strip those.</summary>
    private static string PostprocessExpression(string text)
    {
        // Trims surrounding whitespace first, so a fence preceded by blank lines is still
        // detected.
        string s = text.Trim();
        if (s.StartsWith("```"))
        {
            // Drops every line that starts with a fence, including an opening line with a language
            // tag such as ```sql. For example, "```\nMSH-9 = ORU^R01\n```" becomes "MSH-9 =
            // ORU^R01".
            var lines = s.Split('\n').Where(l => !l.TrimStart().StartsWith("```"));
            s = string.Join('\n', lines).Trim();
        }
        // Strips stray backticks, double quotes and spaces from both ends only, so "\"MSH-3 =
        // LAB\"" becomes MSH-3 = LAB.
        return s.Trim('`', '"', ' ');
    }

    /// <summary>
    /// Null gives an empty string and up to 80 characters pass unchanged. A 100-character value
    /// becomes its first 80 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string? s) => s is null ? "" : s.Length <= 80 ? s : s[..80] + "…";
}
