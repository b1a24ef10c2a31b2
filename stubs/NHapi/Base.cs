/*
 * Stand-in for NHapi's base model (not the real library): a segment is a list of item definitions
 * (data type class, description, required flag, repetitions, length, args holding the bound table
 * number), kept in the private "items" list that Core's NHapiModelReader reflects; the model class
 * factory resolves a data type code to its class in the model assembly of the parent's version.
 */
using NHapi.Base.Parser;

namespace NHapi.Base.Model
{
    /// <summary>Marker of an HL7 data type class (primitive or composite).</summary>
    public interface IType;

    /// <summary>A message or group that segments belong to; its version picks the model namespace.</summary>
    public interface IGroup
    {
        string Version { get; }
    }

    public sealed class AbstractSegmentItem(Type fieldType, string description, bool isRequired, int maxRepetitions, int length, object[] args)
    {
        public Type FieldType { get; } = fieldType;
        public string Description { get; } = description;
        public bool IsRequired { get; } = isRequired;
        /// <summary>1 = not repeating; -1 = unbounded.</summary>
        public int MaxRepetitions { get; } = maxRepetitions;
        public int Length { get; } = length;
        public object[] Args { get; } = args;
    }

    public abstract class AbstractSegment(IGroup parent, IModelClassFactory factory)
    {
        private readonly List<AbstractSegmentItem> items = [];
        private string structureName = "";

        public IGroup Message { get; } = parent;
        protected IModelClassFactory Factory { get; } = factory;

        protected void Add(Type fieldType, bool isRequired, int maxRepetitions, int length, object[] args, string description) =>
            items.Add(new AbstractSegmentItem(fieldType, description, isRequired, maxRepetitions, length, args));

        protected void SetStructureName(string name) => structureName = name;

        public string GetStructureName() => structureName;
        public int NumFields() => items.Count;
        public int GetLength(int number) => Item(number).Length;
        public string GetFieldDescription(int number) => Item(number).Description;
        public bool IsRequired(int number) => Item(number).IsRequired;
        public int GetMaxCardinality(int number) => Item(number).MaxRepetitions;

        private AbstractSegmentItem Item(int number) => number >= 1 && number <= items.Count
            ? items[number - 1]
            : throw new ArgumentOutOfRangeException(nameof(number), $"Field {number} is not in {GetType().Name}.");
    }
}

namespace NHapi.Base.Parser
{
    public interface IModelClassFactory
    {
        Type? GetTypeClass(string name, string version);
    }

    /// <summary>Finds model classes by convention: NHapi.Model.V{version digits}.Datatype.{code}.</summary>
    public sealed class DefaultModelClassFactory : IModelClassFactory
    {
        public Type? GetTypeClass(string name, string version) =>
            typeof(DefaultModelClassFactory).Assembly.GetType($"NHapi.Model.V{version.Replace(".", "")}.Datatype.{name}");
    }
}
