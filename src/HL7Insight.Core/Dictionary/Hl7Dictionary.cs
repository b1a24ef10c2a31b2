/*
 * The shared HL7 v2.8.1 dictionary: segments and data types read once from the NHapi model
 * (NHapiModelReader), table values from hl7tables.json embedded in this assembly. Ids are matched
 * ignoring case; component and subcomponent names come from the field's data type and that
 * component's data type.
 */
using System.Text.Json;

namespace HL7Insight.Core.Dictionary;

public sealed class Hl7Dictionary
{
    public static Hl7Dictionary Instance { get; } = new();

    private readonly Dictionary<string, SegmentDef> _segments = NHapiModelReader.ReadSegments();
    private readonly Dictionary<string, DataTypeDef> _dataTypes = NHapiModelReader.ReadDataTypes();
    private readonly Dictionary<string, TableDef> _tables = ReadTables();

    private Hl7Dictionary() { }

    public SegmentDef? GetSegment(string segmentId) => _segments.GetValueOrDefault(segmentId);

    public FieldDef? GetField(string segmentId, int field) =>
        GetSegment(segmentId)?.Fields.FirstOrDefault(f => f.Number == field);

    public TableDef? GetTable(string tableId) => _tables.GetValueOrDefault(tableId);

    public DataTypeDef? GetDataType(string code) => _dataTypes.GetValueOrDefault(code);

    public string GetFieldName(string segmentId, int field) =>
        GetField(segmentId, field)?.Name ?? $"{segmentId}-{field}";

    public string? GetComponentName(string segmentId, int field, int component) =>
        Component(GetField(segmentId, field)?.DataType, component, type => type.Components);

    public string? GetSubcomponentName(string segmentId, int field, int component, int subcomponent) =>
        Component(Component(GetField(segmentId, field)?.DataType, component, type => type.ComponentTypes),
            subcomponent, type => type.Components);

    /// <summary>The 1-based entry of a data type's component list, or null when out of range.</summary>
    private string? Component(string? dataType, int index, Func<DataTypeDef, IReadOnlyList<string>> list) =>
        dataType is not null && GetDataType(dataType) is { } type && index >= 1 && index <= list(type).Count
            ? list(type)[index - 1]
            : null;

    private static Dictionary<string, TableDef> ReadTables()
    {
        using var stream = typeof(Hl7Dictionary).Assembly.GetManifestResourceStream("hl7tables.json")!;
        var tables = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
        return tables.ToDictionary(t => t.Key, t => new TableDef(t.Key, t.Value));
    }
}
