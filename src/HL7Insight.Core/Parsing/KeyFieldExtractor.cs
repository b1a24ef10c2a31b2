/*
 * Reads MSH routing, type, control id, timestamp and version from a parsed message into a
 * MessageKeys row, each taken from the first repetition of its field.
 */
namespace HL7Insight.Core.Parsing;

using System;
using System.Linq;

/// <summary>
/// Pulls the identifier columns used by Message History rows from a parsed message.
/// </summary>
public static class KeyFieldExtractor
{
    public static MessageKeys Extract(ParsedMessage message)
    {
        var msh = message.GetSegment("MSH");
        // Without MSH every key is empty and the timestamp null.
        if (msh is null)
            return new MessageKeys(string.Empty, string.Empty, string.Empty, string.Empty,
                string.Empty, string.Empty, string.Empty, null, string.Empty);

        string Value(int field, int component = 0) =>
            Hl7Value.Extract(Hl7Value.SplitRepetitions(msh.GetFieldRaw(field), message.Encoding)[0],
                message.Encoding, component);

        var type = Value(9, 1);
        var trigger = Value(9, 2);
        // For example, type ADT and trigger A01 give ADT^A01, while no trigger gives just ADT.
        var messageType = trigger.Length > 0 ? type + "^" + trigger : type;

        // A failed parse leaves the default value, which Timestamp maps to null, just as it does
        // an empty MSH-7.
        Hl7Timestamp.TryParse(Value(7), out var parsedWhen);

        return new MessageKeys(
            MessageType: messageType,
            TriggerEvent: trigger,
            ControlId: Value(10),
            SendingApp: Value(3, 1),
            SendingFacility: Value(4, 1),
            ReceivingApp: Value(5, 1),
            ReceivingFacility: Value(6, 1),
            Timestamp: Value(7).Length > 0 && parsedWhen != default ? parsedWhen : null,
            VersionId: Value(12, 1));
    }
}
