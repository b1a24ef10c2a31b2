/* Validation against the HL7 dictionary: the sample ADT is clean, and each injected fault is the one issue reported. */
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Validation;

namespace HL7Insight.Tests;

public class DictionaryTests
{
    /// <summary>
    /// Parses the raw text, validates it with a fresh validator and fails unless exactly one issue
    /// comes back, so each test also proves that the rest of the sample message raises nothing.
    /// </summary>
    private static ValidationIssue OnlyIssue(string raw) => Assert.Single(new Hl7Validator().Validate(Hl7Parser.Parse(raw)));

    [Fact]
    public void Empty_required_field_is_reported()
    {
        // Only the identifier text is removed, so its separators stay and PID-3 is present but
        // empty.
        var issue = OnlyIssue(ParsingAndSearchTests.Adt.Replace("12345^^^HOSP^MR", ""));
        Assert.Equal(("REQ_FIELD_MISSING", "PID-3"), (issue.Code, issue.Location));
    }

    [Fact]
    public void Segment_not_in_dictionary_is_reported()
    {
        var issue = OnlyIssue(ParsingAndSearchTests.Adt + "\rXYZ|1");
        Assert.Equal(("UNKNOWN_SEGMENT", "XYZ"), (issue.Code, issue.Location));
    }

    [Fact]
    public void Value_outside_its_table_is_reported()
    {
        // The eleventh OBX field is set to Q, which the test expects to fall outside that field's
        // table.
        var issue = OnlyIssue(ParsingAndSearchTests.Adt + "\rOBX|1|ST|GLU^Glucose||5.2||||||Q");
        Assert.Equal(("TABLE_VALUE_UNKNOWN", "OBX-11"), (issue.Code, issue.Location));
    }
}
