namespace HL7Insight.Core.Mllp;

/// <summary>
/// Encoding for a user-supplied custom reply message. Entered in the UI as escaped text
/// (\r for carriage return, etc.) since an ACK is never a single line you can type plainly.
/// Deliberately generic: the user decides exactly what goes on the wire, no per-integration
/// (e.g. Epic) assumptions. The MLLP start/end framing bytes are NOT part of this; the
/// listener adds them.
/// </summary>
public static class CustomResponse
{
    /// <summary>
    /// Turns raw editor text into the exact bytes-worth of message content to send:
    /// normalizes line endings to bare CR, as MLLP/HL7 expects. Exists so the rule lives in
    /// one place and stays testable.
    /// </summary>
    public static string Normalize(string text) =>
        text.Replace("\r\n", "\r").Replace('\n', '\r').TrimEnd('\r', ' ', '\t');
}
