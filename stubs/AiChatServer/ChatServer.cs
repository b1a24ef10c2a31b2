/*
 * Stand-in for an OpenAI-compatible chat-completions server (OpenAI, or Ollama's /v1 endpoint), which
 * can't be reached from here. POST /v1/chat/completions reads the chat request (model, messages) and
 * answers with an OpenAI-shaped completion computed from the prompt: for a request to translate a
 * question into a search expression, an expression built from the message types named in it;
 * otherwise a short digest of the user message (its first line and listed items).
 * Listens on --urls, else http://127.0.0.1:11434 (Ollama's usual port):
 *   dotnet run --project stubs/AiChatServer -- --urls http://127.0.0.1:11434
 */
using System.Text.RegularExpressions;

AiChatServer.ChatServer.Create(args).Run();

namespace AiChatServer
{
    public sealed record ChatMessage(string Role, string Content);
    public sealed record ChatRequest(string? Model, List<ChatMessage> Messages);

    public static class ChatServer
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:11434");
            var app = builder.Build();
            app.MapPost("/v1/chat/completions", (ChatRequest request) => new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = request.Model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = Reply(request.Messages) }, finish_reason = "stop" } },
            });
            return app;
        }

        public static string Reply(IReadOnlyList<ChatMessage> messages)
        {
            var system = messages.FirstOrDefault(m => m.Role == "system")?.Content ?? "";
            var user = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
            if (system.Contains("search expression", StringComparison.OrdinalIgnoreCase)) return ToExpression(user);
            var lines = user.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var items = lines.Where(l => l.StartsWith("- ")).ToList();
            return $"AiChatServer reply to a {lines.Length}-line prompt beginning \"{lines.FirstOrDefault()}\"" +
                   (items.Count > 0 ? $"; {items.Count} listed item(s), the first: {items[0][2..]}" : ".");
        }

        // ADT^A01 becomes MSH-9 = ADT^A01, a code in capitals such as ORU MSH-9-1 = ORU; else a contains test.
        private static string ToExpression(string question)
        {
            var terms = Regex.Matches(question, @"\b[A-Z]{3}(\^[A-Z0-9]{3})?\b")
                .Select(m => m.Groups[1].Success ? $"MSH-9 = {m.Value}" : $"MSH-9-1 = {m.Value}")
                .Distinct().ToList();
            return terms.Count > 0 ? string.Join(" OR ", terms) : $"MSH-9 ~ {question.Trim().Split(' ')[0].ToUpperInvariant()}";
        }
    }
}
