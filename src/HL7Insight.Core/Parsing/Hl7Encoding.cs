namespace HL7Insight.Core.Parsing;

/// <summary>
/// The four HL7 v2 encoding delimiters. They are normally declared in
/// <c>MSH-1</c> (field separator) and <c>MSH-2</c> (component, repetition,
/// escape, subcomponent separators) and must be honoured while parsing.
/// </summary>
public sealed record Hl7Encoding(
    char FieldSeparator,
    char ComponentSeparator,
    char RepetitionSeparator,
    char EscapeCharacter,
    char SubcomponentSeparator)
{
    public static readonly Hl7Encoding Default = new('|', '^', '~', '\\', '&');

    /// <summary>The characters as they appear in MSH-2: <c>^~\&amp;</c>.</summary>
    public string EncodingCharacters => new([ComponentSeparator, RepetitionSeparator, EscapeCharacter, SubcomponentSeparator]);
}
