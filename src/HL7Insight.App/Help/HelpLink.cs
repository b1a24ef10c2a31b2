namespace HL7Insight.App.Help;

/// <summary>
/// A typed, display-safe anchor used inside Help content.
/// </summary>
public sealed record HelpLink(string Text, string Href);
