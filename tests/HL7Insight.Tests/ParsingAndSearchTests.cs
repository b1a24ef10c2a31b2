/*
 * Checks the HL7 core against one four-segment ADT: parsing and serialising give back the exact
 * text, key fields come from fixed MSH positions, and the query parser and evaluator handle both
 * syntax errors and date comparisons. Adt is internal so the dictionary tests can build their own
 * faulty variants from it.
 */
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Search;

namespace HL7Insight.Tests;

public class ParsingAndSearchTests
{
    /// <summary>
    /// Segments are joined by \r with no trailing separator, and the round-trip assertion compares
    /// against this exact string.
    /// </summary>
    internal const string Adt =
        "MSH|^~\\&|SENDAPP|SENDFAC|RECVAPP|RECVFAC|20260601120000||ADT^A01^ADT_A01|CTRL1|P|2.8.1\r" +
        "EVN|A01|20260601120000\r" +
        "PID|1||12345^^^HOSP^MR||DOE^JOHN^Q||19800101|M\r" +
        "PV1|1|I|WARD^101^A";

    [Fact]
    public void Message_parses_and_serialises_back_unchanged()
    {
        var message = Hl7Parser.Parse(Adt);
        Assert.Equal(4, message.Segments.Count);
        Assert.Equal("DOE^JOHN^Q", message.GetValue(FieldPath.Parse("PID-5")));
        Assert.Equal(Adt, Hl7Serializer.Serialize(message));
    }

    [Fact]
    public void Key_fields_come_from_their_MSH_positions()
    {
        var keys = KeyFieldExtractor.Extract(Hl7Parser.Parse(Adt));
        Assert.Equal("ADT^A01", keys.MessageType);
        Assert.Equal("A01", keys.TriggerEvent);
        Assert.Equal("CTRL1", keys.ControlId);
        Assert.Equal("SENDAPP", keys.SendingApp);
        Assert.Equal("SENDFAC", keys.SendingFacility);
        Assert.Equal("RECVAPP", keys.ReceivingApp);
        Assert.Equal("RECVFAC", keys.ReceivingFacility);
        Assert.Equal(new DateTime(2026, 6, 1, 12, 0, 0), keys.Timestamp);
        Assert.Equal("2.8.1", keys.VersionId);
    }

    [Fact]
    public void Query_syntax_error_reports_its_position()
    {
        var ex = Assert.Throws<QuerySyntaxException>(() => QueryParser.Parse("PID-5 = DOE AND OR"));
        // 16 is the zero-based offset of OR, the token that cannot follow AND.
        Assert.Equal(16, ex.Position);
    }

    [Fact]
    public void Query_compares_a_dictionary_date_field_as_a_date()
    {
        var evaluator = new QueryEvaluator();
        var message = Hl7Parser.Parse(Adt);
        // MSH-7 is 20260601120000, which is later than the partial date 202605; the ~ test on
        // PID-5 accepts lower-case john against DOE^JOHN^Q.
        Assert.True(evaluator.Matches(message, QueryParser.Parse("MSH-7 > 202605 AND PID-5 ~ john")));
        // A partial date of July 2026 falls after the message time, so this comparison fails.
        Assert.False(evaluator.Matches(message, QueryParser.Parse("MSH-7 > 202607")));
    }
}
