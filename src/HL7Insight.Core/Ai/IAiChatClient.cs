namespace HL7Insight.Core.Ai;

/// <summary>
/// Narrow completion seam for the real LLM path. Split out from <see cref="IAiService"/> (which is task-shaped:
/// translate, explain, summarize) so the provider HTTP code can be tested and swapped independently of prompt
/// design, and so any provider — OpenAI, Azure OpenAI, Ollama — is just a different implementation of this.
/// </summary>
public interface IAiChatClient
{
    /// <summary>A short, user-facing label (e.g. "OpenAI (gpt-4o)"). Never contains the API key.</summary>
    string Description { get; }

    /// <summary>Returns the model's reply text. Throws on transport/auth/provider errors; the caller handles them.</summary>
    Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken ct = default);
}
