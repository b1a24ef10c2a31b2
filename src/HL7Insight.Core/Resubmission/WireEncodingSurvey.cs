using HL7Insight.Core.Mllp;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Resubmission;

/// <summary>
/// Accumulates a <see cref="WireEncodingSummary"/> one message at a time.
/// </summary>
/// <remarks>
/// Each record is passed here as it is read. Nothing is held beyond the counts and the example lists.
/// <para/>
/// Every message is checked against the same encoder the send path uses, not merely for non-ASCII
/// characters. A message whose encoding cannot be determined, or that cannot be encoded, is counted
/// under that diagnosis and kept as an example up to the listing limit. It is never dropped: the
/// summary always covers everything recorded so far, and <see cref="Summary"/> can be taken at any point.
/// </remarks>
public sealed class WireEncodingSurvey
{
    private WireEncodingPolicy _policy;
    private readonly int _maxListed;

    private readonly Dictionary<(WireEncodingSource Source, string EncodingId), long> _groups = new();
    private readonly List<WireEncodingProblem> _undetermined = [];
    private readonly List<WireEncodingProblem> _unencodable = [];

    private long _total;
    private long _plainAscii;
    private long _disagreements;
    private long _undeterminedCount;
    private long _unencodableCount;

    public WireEncodingSurvey(WireEncodingPolicy policy, int maxListed = 20)
    {
        _policy = policy;
        _maxListed = maxListed;
    }

    /// <summary>
    /// Takes one message into the census and reports how it would be sent.
    /// </summary>
    /// <remarks>
    /// The message itself is not retained: a problem example keeps only its sequence number, origin
    /// and a description.
    /// </remarks>
    public WireEncodingDecision Record(SourcedMessage message)
    {
        _total++;
        var decision = WireEncodingResolver.Resolve(message.RawText, message.RecordedEncoding, _policy);
        if (decision.Source == WireEncodingSource.PlainAscii)
        {
            _plainAscii++;
            return decision;
        }

        if (!decision.CanSend)
        {
            _undeterminedCount++;
            if (_undetermined.Count < _maxListed)
            {
                _undetermined.Add(new WireEncodingProblem(
                    message.Sequence,
                    message.Origin,
                    "Has non-ASCII characters, but no encoding was recorded at import, MSH-18 is empty, and this target has no default."));
            }
            return decision;
        }

        // Check the ENCODER, not the characters: a message that cannot be converted to the chosen
        // encoding is reported here instead of being counted as sendable.
        try
        {
            Hl7CharacterSets.Encode(message.RawText, decision.EncodingId);
        }
        catch (MessageEncodingException ex)
        {
            _unencodableCount++;
            if (_unencodable.Count < _maxListed)
            {
                _unencodable.Add(new WireEncodingProblem(message.Sequence, message.Origin, ex.Message));
            }
            return decision;
        }

        var key = (decision.Source, decision.EncodingId);
        _groups[key] = _groups.GetValueOrDefault(key) + 1;
        if (decision.Disagrees)
        {
            _disagreements++;
        }

        return decision;
    }

    public WireEncodingSummary Summary()
    {
        var groups = new List<WireEncodingGroup>();
        groups.AddRange(_groups
            .Select(g => new WireEncodingGroup(g.Key.Source, g.Key.EncodingId, g.Value))
            .OrderByDescending(g => g.Count));

        return new WireEncodingSummary(
            _policy.Describe(),
            _total,
            _plainAscii,
            groups,
            _disagreements,
            _undeterminedCount,
            _undetermined.ToArray(),
            _unencodableCount,
            _unencodable.ToArray());
    }
}
