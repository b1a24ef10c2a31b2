namespace HL7Insight.Core.Dictionary;

/// <summary>
/// The canonical segment order: preferred segments by their fixed rank, custom/unknown segments
/// trailing sorted by name.
/// </summary>
public static class SegmentOrder
{
    /// <summary>The preferred segments in canonical rank order, MSH first.</summary>
    private static readonly string[] Preferred =
    [
        "MSH", "EVN", "PID", "PD1", "NK1", "PV1", "PV2", "ORC", "OBR", "OBX", "NTE",
        "AL1", "DG1", "PR1", "GT1", "IN1", "IN2", "SCH", "RXA", "RXE", "MSA", "ERR", "SPM",
    ];

    /// <summary>Smaller sorts earlier; preferred segments keep their canonical rank and
    /// everything else trails, so orderings are deterministic.</summary>
    public static int RankOf(string segmentId)
    {
        var index = Array.IndexOf(Preferred, segmentId);
        return index < 0 ? Preferred.Length : index;
    }

    public static IOrderedEnumerable<string> Sort(IEnumerable<string> segmentIds) =>
        segmentIds.OrderBy(RankOf).ThenBy(id => id, StringComparer.Ordinal);
}
