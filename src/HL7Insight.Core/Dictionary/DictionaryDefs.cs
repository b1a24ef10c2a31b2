/* The dictionary's definitions, as NHapiModelReader builds them and the validator, renderers and pages read them. */
namespace HL7Insight.Core.Dictionary;

/// <summary>A segment: id ("PID"), descriptive name, fields in sequence order.</summary>
public sealed record SegmentDef(string Id, string Name, IReadOnlyList<FieldDef> Fields);

/// <summary>A field: sequence number, name, HL7 data type code, optionality ("R"/"O"),
/// whether it repeats, bound table id ("0004", ID/IS fields only), maximum length if given.</summary>
public sealed record FieldDef(int Number, string Name, string DataType, string Optionality, bool Repeats, string? TableId, int? MaxLength);

/// <summary>A data type: code, name, component names and their data type codes (empty for primitives).</summary>
public sealed record DataTypeDef(string Code, string Name, IReadOnlyList<string> Components, IReadOnlyList<string> ComponentTypes);
