/*
 * One page's help as HelpDialog shows it: a title with its icon, a summary line, sections and the
 * pages to see as well.
 */
namespace HL7Insight.App.Help;

public sealed record HelpTopic(
    string Title,
    string Icon,
    string Summary,
    IReadOnlyList<HelpSection> Sections,
    IReadOnlyList<HelpLink>? SeeAlso = null);
