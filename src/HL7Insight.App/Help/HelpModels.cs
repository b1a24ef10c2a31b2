/*
 * Immutable records for help content: a section holds a heading, an optional body and an optional
 * bullet list. Each bullet may carry a term, and a bare string converts to a bullet.
 */
namespace HL7Insight.App.Help;

/// <summary>
/// One conceptual help section. A section has an optional lead paragraph and an
/// optional bulleted list.
/// </summary>
public sealed record HelpSection(
    string Heading,
    string? Body = null,
    IReadOnlyList<HelpBullet>? Bullets = null);

/// <summary>
/// A bulleted line. When <paramref name="Term"/> is set the line renders as
/// "<c>Term</c>  text" so a definition list reads the same way every time;
/// without a term it's a flat bullet. This reads better in a long Help column
/// than hanging colored pills off every bullet, while still letting a section
/// pick out the one word you'd actually want to skim for.
/// </summary>
public sealed record HelpBullet(string? Term, string Text)
{
    /// <summary>
    /// Lets a bullet list mix bare strings with HelpBullet values; each string becomes a bullet
    /// with a null Term.
    /// </summary>
    public static implicit operator HelpBullet(string text) => new(null, text);
}
