using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Search;

// Finds where in the source a matched query points, so the message view can
// scroll to it and paint it.
//
// It works from the raw text rather than from the tree: the tree is the
// parse, and a value the parser could not place — a zero occurrence count, a
// field past a Z-segment's schema, a component a subtype renamed — is exactly
// the value a person is searching for, so reading location off the tree
// loses it.
//
// Offsets are character positions in the source as handed in: indexes into
// whatever string the caller passed, not copies of it.
//
public static class ExpressionLocator
{
	//
	// Every field path a query names, in order of first appearance.
	//

	public static IReadOnlyList<FieldPath> ExtractPaths(QueryNode node)
	{
		List<FieldPath> paths = [];

		void Walk(QueryNode n)
		{
			switch (n)
			{
				case ComparisonNode comparison:
					paths.Add(comparison.Path);
					break;
				case AndNode and:
					foreach (QueryNode child in and.Children) Walk(child);
					break;
				case OrNode or:
					foreach (QueryNode child in or.Children) Walk(child);
					break;
				case NotNode not:
					Walk(not.Child);
					break;
			}
		}

		Walk(node);
		return paths.Distinct().ToList();
	}

	//
	// Locations of the given paths in a message's source text, one location
	// per occurrence — a repeating segment or value matches several times
	// over, and all of them want painting.
	//
	public static IReadOnlyList<FieldLocation> Locate(
		string text, IReadOnlyList<FieldPath> paths)
	{
		List<FieldLocation> results = [];
		if (string.IsNullOrEmpty(text) || paths.Count == 0) return results;

		Hl7Encoding encoding = ReadEncoding(text);
		List<(int Start, int End)> lines = SplitLines(text);

		foreach (FieldPath path in paths)
		{
			int seen = 0;
			bool found = false;
			foreach ((int start, int end) in lines)
			{
				if (!SegmentName(text, start, end).Equals(
						path.SegmentName, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				seen++;
				if (path.SegmentOccurrence > 0 && seen != path.SegmentOccurrence)
				{
					continue;
				}
				found = true;
				LocateInSegment(text, start, end, path, encoding, results);
			}

			// A rule may look at a segment the message does not carry at all.
			// Return the absence rather than nothing, so a caller can tell
			// "cannot say" apart from "here it is, absent".
			if (!found)
			{
				results.Add(new FieldLocation(path, 0, 0, FieldLocationKind.SegmentMissing));
			}
		}

		return results;
	}

	//
	// Coalesces locations into the ranges the editor should paint: sorted,
	// and with overlapping or touching spans merged so each is painted once.
	//
	// Segment-less locations are skipped: they have no extent to paint.
	//
	public static IReadOnlyList<(int Start, int End)> Ranges(
		IEnumerable<FieldLocation> locations)
	{
		List<(int Start, int End)> spans = locations
			.Where(l => l.Kind != FieldLocationKind.SegmentMissing)
			.Select(l => (l.Start, l.End))
			.OrderBy(r => r.Start)
			.ThenBy(r => r.End)
			.ToList();

		List<(int Start, int End)> merged = [];
		foreach ((int start, int end) in spans)
		{
			if (merged.Count > 0 && start <= merged[^1].End)
			{
				merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
			}
			else
			{
				merged.Add((start, end));
			}
		}
		return merged;
	}

	//
	// MSH declares its own separators: MSH-1 is the field separator itself,
	// and MSH-2 the four encoding characters, '^' '~' '\' '&'.
	//
	static Hl7Encoding ReadEncoding(string text)
	{
		foreach ((int start, int end) in SplitLines(text))
		{
			if (!SegmentName(text, start, end).Equals("MSH", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			if (end - start < 8) break; // "MSH|^~\&" needs eight characters
			char field = text[start + 3];
			char component = text[start + 4];
			char repetition = text[start + 5];
			char escape = text[start + 6];
			char subcomponent = text[start + 7];
			return new Hl7Encoding(field, component, repetition, escape, subcomponent);
		}
		return Hl7Encoding.Default;
	}

	static List<(int Start, int End)> SplitLines(string text)
	{
		List<(int Start, int End)> lines = [];
		int start = 0;
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] is '\r' or '\n')
			{
				if (i > start) lines.Add((start, i));
				start = i + 1;
			}
		}
		if (start < text.Length) lines.Add((start, text.Length));
		return lines;
	}

	static string SegmentName(string text, int start, int end)
		=> end - start >= 3 ? text[start..(start + 3)] : "";

	static void LocateInSegment(
		string text, int lineStart, int lineEnd, FieldPath path,
		Hl7Encoding encoding, List<FieldLocation> results)
	{
		bool msh = SegmentName(text, lineStart, lineEnd)
			.Equals("MSH", StringComparison.OrdinalIgnoreCase);

		// MSH-1 is the field separator, the character right after the name.
		if (msh && path.Field == 1)
		{
			if (lineStart + 3 < lineEnd)
			{
				results.Add(new FieldLocation(
					path,
					lineStart + 3,
					lineStart + 4,
					FieldLocationKind.Value));
			}
			return;
		}

		// A segment's first field comes after the name and the separator
		// that follows it; MSH counts that separator as its field 1,
		// so MSH-N sits one place earlier than PID-N does.
		List<(int Start, int End)> fields = SplitSpans(
			text, lineStart, lineEnd, encoding.FieldSeparator);
		int index = msh ? path.Field - 1 : path.Field;
		if (index <= 0 || index >= fields.Count)
		{
			// Field 0 does not exist, and neither does one past the end of
			// the segment: the rule looks at data this message does not carry.
			results.Add(new FieldLocation(path, lineEnd, lineEnd, FieldLocationKind.Empty));
			return;
		}
		(int fieldStart, int fieldEnd) = fields[index];

		// MSH-2 reads back as '^~\&', encoding characters and all, and the
		// separators are not separators inside it.
		if ((msh && path.Field == 2) || path.Component <= 0)
		{
			AddSpan(results, path, fieldStart, fieldEnd);
			return;
		}

		// Repetitions each carry the same component path, so each of them is
		// its own location.
		foreach ((int repStart, int repEnd) in SplitSpans(
			text, fieldStart, fieldEnd, encoding.RepetitionSeparator))
		{
			List<(int Start, int End)> components = SplitSpans(
				text, repStart, repEnd, encoding.ComponentSeparator);
			if (path.Component - 1 >= components.Count)
			{
				results.Add(new FieldLocation(path, repEnd, repEnd, FieldLocationKind.Empty));
				continue;
			}
			(int componentStart, int componentEnd) = components[path.Component - 1];

			if (path.Subcomponent <= 0)
			{
				AddSpan(results, path, componentStart, componentEnd);
				continue;
			}

			List<(int Start, int End)> subcomponents = SplitSpans(
				text, componentStart, componentEnd, encoding.SubcomponentSeparator);
			if (path.Subcomponent - 1 >= subcomponents.Count)
			{
				results.Add(new FieldLocation(path, componentEnd, componentEnd, FieldLocationKind.Empty));
				continue;
			}
			(int subStart, int subEnd) = subcomponents[path.Subcomponent - 1];
			AddSpan(results, path, subStart, subEnd);
		}
	}

	// A span with no extent is an insertion point — a field that exists but
	// holds nothing — and is kept apart, so a caller can paint a cursor there
	// rather than a selection.
	static void AddSpan(
		List<FieldLocation> results, FieldPath path, int start, int end)
		=> results.Add(new FieldLocation(
			path, start, end, end > start ? FieldLocationKind.Value : FieldLocationKind.Empty));

	static List<(int Start, int End)> SplitSpans(
		string text, int start, int end, char separator)
	{
		List<(int Start, int End)> spans = [];
		int itemStart = start;
		for (int i = start; i < end; i++)
		{
			if (text[i] != separator) continue;
			spans.Add((itemStart, i));
			itemStart = i + 1;
		}
		spans.Add((itemStart, end));
		return spans;
	}
}
