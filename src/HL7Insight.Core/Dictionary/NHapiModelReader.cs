using System.Collections;
using System.Reflection;
using NHapi.Base.Model;
using NHapi.Base.Parser;
using NHapi.Model.V281.Message;

namespace HL7Insight.Core.Dictionary;

/// <summary>
/// Reads the bundled NHapi V2.8.1 model assembly directly -- the compiled segment and data-type
/// classes expose their structure (field count, field name, HL7 data type, cardinality, length,
/// bound table) as metadata, so one reflection pass yields a schema that matches the parser.
/// </summary>
internal static class NHapiModelReader
{
    private const string SegmentNamespace = "NHapi.Model.V281.Segment";
    private const string DataTypeNamespace = "NHapi.Model.V281.Datatype";

    private static Assembly ModelAssembly => typeof(NHapi.Model.V281.Segment.PID).Assembly;

    public static Dictionary<string, SegmentDef> ReadSegments()
    {
        // Every segment class needs a parent message and a model-class factory to construct;
        // a single shared pair serves all of them.
        var template = new ADT_A01();
        var factory = new DefaultModelClassFactory();
        var accessor = SegmentItemAccessor.Create();

        var segments = new Dictionary<string, SegmentDef>(StringComparer.OrdinalIgnoreCase);

        foreach (var type in ModelAssembly.GetTypes())
        {
            if (type.Namespace != SegmentNamespace
                || type.IsAbstract
                || !typeof(AbstractSegment).IsAssignableFrom(type))
            {
                continue;
            }

            AbstractSegment segment;
            try
            {
                segment = (AbstractSegment)Activator.CreateInstance(type, template, factory)!;
            }
            catch
            {
                // A segment the factory can't instantiate is skipped rather than failing the load.
                continue;
            }

            var fieldCount = segment.NumFields();
            var fields = new List<FieldDef>(fieldCount);

            for (var i = 1; i <= fieldCount; i++)
            {
                var meta = accessor.Read(segment, i);

                var length = meta?.Length ?? segment.GetLength(i);
                var dataType = meta?.DataType ?? "";
                var description = meta?.Description ?? segment.GetFieldDescription(i);
                var usage = (meta?.IsRequired ?? segment.IsRequired(i)) ? "R" : "O";
                var maxReps = meta?.MaxRepetitions ?? segment.GetMaxCardinality(i);

                fields.Add(new FieldDef(
                    Number: i,
                    Name: description,
                    DataType: dataType,
                    Optionality: usage,
                    Repeats: maxReps != 1,
                    TableId: meta?.TableId,
                    MaxLength: length > 0 ? length : null));
            }

            // NHapi's own structure name is preferred; the class name stands in when it is missing.
            var segmentDescription = DescriptionOf(segment, type.Name);
            segments[type.Name] = new SegmentDef(type.Name, segmentDescription, fields);
        }

        return segments;
    }

    public static Dictionary<string, DataTypeDef> ReadDataTypes()
    {
        var dataTypes = new Dictionary<string, DataTypeDef>(StringComparer.OrdinalIgnoreCase);

        foreach (var type in ModelAssembly.GetTypes())
        {
            if (type.Namespace != DataTypeNamespace
                || type.IsAbstract
                || !typeof(IType).IsAssignableFrom(type))
            {
                continue;
            }

            // Only the IType properties declared on this concrete class count as components;
            // the inherited IType surface is shared plumbing, not structure. The concrete type
            // name stands in for the description.
            var componentNames = new List<string>();
            var componentTypes = new List<string>();

            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (!typeof(IType).IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }

                if (property.Name is "Item")
                {
                    continue;
                }

                componentNames.Add(Humanise(property.Name));
                componentTypes.Add(property.PropertyType.Name);
            }

            dataTypes[type.Name] = new DataTypeDef(
                Code: type.Name,
                Name: type.Name,
                Components: componentNames,
                ComponentTypes: componentTypes);
        }

        return dataTypes;
    }

    private static string DescriptionOf(AbstractSegment segment, string id)
    {
        try
        {
            var structureName = segment.GetStructureName();
            return string.IsNullOrWhiteSpace(structureName) ? id : structureName;
        }
        catch
        {
            return id;
        }
    }

    /// <summary>Turns PascalCase into spaced words
    /// ("StreetOrMailingAddress" -> "Street Or Mailing Address", "ID" -> "ID").</summary>
    private static string Humanise(string propertyName)
    {
        var sb = new System.Text.StringBuilder(propertyName.Length + 8);

        for (var i = 0; i < propertyName.Length; i++)
        {
            var c = propertyName[i];

            if (i > 0 && char.IsUpper(c))
            {
                var prevUpper = char.IsUpper(propertyName[i - 1]);
                var nextLower = i + 1 < propertyName.Length && char.IsLower(propertyName[i + 1]);

                if (!prevUpper || nextLower)
                {
                    sb.Append(' ');
                }
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private sealed record FieldMetadata(
        string DataType,
        string Description,
        bool IsRequired,
        int MaxRepetitions,
        int Length,
        string? TableId);

    /// <summary>
    /// Reads field metadata from NHapi's non-public segment item list by reflection.
    /// Every call is wrapped: a missing accessor must degrade the field to empty metadata, never
    /// fail the dictionary load.
    /// </summary>
    private sealed class SegmentItemAccessor
    {
        private readonly FieldInfo? _items;
        private readonly PropertyInfo? _fieldType;
        private readonly PropertyInfo? _description;
        private readonly PropertyInfo? _isRequired;
        private readonly PropertyInfo? _maxRepetitions;
        private readonly PropertyInfo? _length;
        private readonly PropertyInfo? _args;

        private SegmentItemAccessor(FieldInfo? items, Type? itemType)
        {
            _items = items;
            if (itemType is null) return;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            _fieldType = itemType.GetProperty("FieldType", flags);
            _description = itemType.GetProperty("Description", flags);
            _isRequired = itemType.GetProperty("IsRequired", flags);
            _maxRepetitions = itemType.GetProperty("MaxRepetitions", flags);
            _length = itemType.GetProperty("Length", flags);
            _args = itemType.GetProperty("Args", flags);
        }

        public static SegmentItemAccessor Create()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var items = typeof(AbstractSegment).GetField("items", flags);
            var itemType = items is not null && items.FieldType.IsGenericType
                ? items.FieldType.GetGenericArguments().FirstOrDefault()
                : null;
            return new SegmentItemAccessor(items, itemType);
        }

        public FieldMetadata? Read(AbstractSegment segment, int fieldNumber)
        {
            if (_items is null || _fieldType is null) return null;
            try
            {
                if (_items.GetValue(segment) is not IList list) return null;
                if (fieldNumber < 1 || fieldNumber > list.Count) return null;

                var item = list[fieldNumber - 1];
                if (item is null) return null;

                var typeName = (_fieldType.GetValue(item) as Type)?.Name;
                if (typeName is null) return null;

                return new FieldMetadata(
                    typeName,
                    _description?.GetValue(item) as string ?? "",
                    _isRequired?.GetValue(item) as bool? ?? false,
                    _maxRepetitions?.GetValue(item) as int? ?? 1,
                    _length?.GetValue(item) as int? ?? 0,
                    TableFromArgs(_args?.GetValue(item) as object[], typeName));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Item args carry NHapi's table id as an int (e.g. 4 for table 0004);
        /// only ID/IS-typed items bind a table.</summary>
        private static string? TableFromArgs(object[]? args, string dataType)
        {
            if (args is null || dataType is not ("ID" or "IS")) return null;
            foreach (var arg in args.OfType<int>())
            {
                if (arg > 0) return arg.ToString("D4");
            }
            return null;
        }
    }
}
