/*
 * Carries a reply's text and whether it came from placeholder output.
 */
namespace HL7Insight.Core.Ai;

public sealed record AiResult(string Text, bool IsStub);
