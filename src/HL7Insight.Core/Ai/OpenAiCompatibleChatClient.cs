/*
 * Sends a system prompt and a user prompt as one chat-completions POST and returns the text of the
 * first choice's message. The constructor fixes the endpoint, model, key and auth style. The
 * static factories build the endpoint path and the label for each provider kind. Each call
 * serializes a fresh body and adds the auth header chosen by the style. Any non-success status is
 * turned into an exception that carries a truncated response body.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace HL7Insight.Core.Ai;

/// <summary>How the API key is sent to the chat-completions endpoint.</summary>
public enum OpenAiAuthStyle { Bearer, AzureApiKey, None }

/// <summary>
/// OpenAI-style chat-completions client parameterised by endpoint, model and auth. One implementation covers
/// OpenAI, any OpenAI-compatible gateway, Azure OpenAI (deployment URL + api-key header) and — because Ollama
/// speaks the same API on localhost — a zero-credential local model. Use the <c>For</c> factories below.
/// </summary>
public sealed class OpenAiCompatibleChatClient : IAiChatClient
{
    /// <summary>
    /// Web defaults give camelCase naming and case-insensitive reading; the anonymous body already
    /// uses lowercase names, so the JSON keys come out exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _requestUri;
    private readonly string _model;
    private readonly string? _apiKey;
    private readonly OpenAiAuthStyle _authStyle;
    private readonly string _description;

    public OpenAiCompatibleChatClient(HttpClient httpClient, string requestUri, string model, string? apiKey, OpenAiAuthStyle authStyle, string description)
    {
        _http = httpClient;
        _requestUri = requestUri;
        _model = model;
        _apiKey = apiKey;
        _authStyle = authStyle;
        _description = description;
    }

    public string Description => _description;

    public async Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken ct = default)
    {
        // The conversation has two messages, the system prompt first and then the user prompt; no
        // history is kept between calls.
        var body = new
        {
            model = _model,
            messages = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userPrompt },
            },
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, _requestUri)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json"),
        };
        // With None, no auth header is added, which is how the Ollama factory sends requests
        // without a key.
        switch (_authStyle)
        {
            case OpenAiAuthStyle.Bearer:
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey!);
                break;
            case OpenAiAuthStyle.AzureApiKey:
                request.Headers.Add("api-key", _apiKey!);
                break;
        }

        // The body is read before the status check so that a failing response's text can be put
        // into the exception message.
        using var response = await _http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{_description} returned {(int)response.StatusCode}: {Truncate(raw)}");
        }

        // Only the first choice is used; a missing property or an empty choices array throws, and
        // the exception reaches the caller.
        using var doc = JsonDocument.Parse(raw);
        var text = doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();
        // A JSON null content becomes an empty string; otherwise leading and trailing whitespace
        // is removed.
        return text?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Keeps error messages short: a 1,000-character body becomes its first 400 characters plus an
    /// ellipsis, and a body of 400 or fewer passes unchanged.
    /// </summary>
    private static string Truncate(string s) => s.Length > 400 ? s[..400] + "…" : s;

    /// <summary>
    /// Trailing slashes are trimmed, so a base of 'host/' and a base of 'host' both yield
    /// 'host/v1/chat/completions'.
    /// </summary>
    public static OpenAiCompatibleChatClient ForOpenAi(HttpClient http, string baseUrl, string model, string apiKey) =>
        new(http, $"{baseUrl.TrimEnd('/')}/v1/chat/completions", model, apiKey, OpenAiAuthStyle.Bearer, $"OpenAI ({model})");

    /// <summary>
    /// Azure routes by the deployment in the path and the api-version in the query, and the
    /// deployment name also fills the body's model field.
    /// </summary>
    public static OpenAiCompatibleChatClient ForAzureOpenAi(HttpClient http, string endpoint, string deployment, string apiVersion, string apiKey) =>
        new(http, $"{endpoint.TrimEnd('/')}/openai/deployments/{deployment}/chat/completions?api-version={apiVersion}", deployment, apiKey, OpenAiAuthStyle.AzureApiKey, $"Azure OpenAI ({deployment})");

    /// <summary>Local Ollama exposes an OpenAI-compatible endpoint at /v1, so no key or cloud call is needed.</summary>
    public static OpenAiCompatibleChatClient ForOllama(HttpClient http, string baseUrl, string model) =>
        new(http, $"{baseUrl.TrimEnd('/')}/v1/chat/completions", model, apiKey: null, OpenAiAuthStyle.None, $"Ollama ({model})");
}
