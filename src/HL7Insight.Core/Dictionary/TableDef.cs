namespace HL7Insight.Core.Dictionary;

/// <summary>A parsed HL7 v2.x value set: table id plus code→description map.</summary>
public sealed record TableDef(string Id, IReadOnlyDictionary<string, string> Values);
