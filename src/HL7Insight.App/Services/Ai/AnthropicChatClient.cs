using Anthropic;
using Anthropic.Models.Messages;
using HL7Insight.Core.Ai;

namespace HL7Insight.App.Services.Ai;

/// <summary>
/// Anthropic (Claude) implementation of <see cref="IAiChatClient"/>, using the
/// official Anthropic SDK.
/// </summary>
public sealed class AnthropicChatClient : IAiChatClient
{
    private readonly string _apiKey;
    private readonly string _model;

    /// <summary>Creates a client authenticating as <paramref name="apiKey"/> against <paramref name="model"/>.</summary>
    public AnthropicChatClient(string apiKey, string model)
    {
        _apiKey = apiKey;
        _model = model;
    }

    /// <inheritdoc />
    public string Description => $"Anthropic ({_model})";

    /// <inheritdoc />
    public async Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken ct = default)
    {
        var client = new AnthropicClient { ApiKey = _apiKey };
        var message = await client.Messages.Create(new MessageCreateParams
        {
            Model = _model,
            MaxTokens = 2048,
            System = systemPrompt,
            Messages = new[]
            {
                new MessageParam
                {
                    Role = Role.User,
                    Content = userPrompt
                }
            }
        }, ct);

        // The SDK surfaces a safety refusal only via StopReason — Content is empty —
        // so check it before concatenating text blocks and never show a blank reply.
        if (message.StopReason?.ToString()?.Contains("refusal", StringComparison.OrdinalIgnoreCase) == true)
            return "The AI provider declined this request (safety refusal). Try rephrasing, or verify PHI de-identification is enabled in Settings.";

        // message.Content is an untagged union: read each block through its typed Value
        // view and keep the plain-text blocks (tool/search blocks are ignored).
        return string.Join("\n",
            message.Content.Select(block => block.Value).OfType<TextBlock>().Select(t => t.Text)).Trim();
    }
}
