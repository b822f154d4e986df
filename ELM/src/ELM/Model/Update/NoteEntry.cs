using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ELM.Model.Update;

/// <summary>
/// One entry in the "What's New" dialog: a title, optional sub-bullets and an optional image.
/// </summary>
/// <param name="Title">The title, without a leading bullet.</param>
/// <param name="Details">The sub-bullets under this entry, one per element.</param>
/// <param name="Image">A path or URI naming the image to show with this entry.</param>
public sealed record NoteEntry(
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("details")] IReadOnlyList<string> Details = null,
	[property: JsonPropertyName("image")] string Image = null)
{
	/// <summary>Whether the entry has any sub-bullets.</summary>
	[JsonIgnore]
	public bool HasDetails => Details is { Count: > 0 };

	/// <summary>Whether there is an image to show next to the text.</summary>
	[JsonIgnore]
	public bool HasImage => !string.IsNullOrWhiteSpace(Image);

	/// <summary>Whether the title has any text. Whitespace counts as empty.</summary>
	[JsonIgnore]
	public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

	/// <summary>The title as the test notes print it: bulleted when there is one.</summary>
	[JsonIgnore]
	public string TitleDisplay => !HasTitle ? Title : "•\t" + Title;
}

/// <summary>
/// Reads a notes list element by element. Objects become entries; a string written as a PowerShell hashtable
/// (<c>Title = ...; Details = @(...)</c>) becomes an entry with that title, any other string a plain detail line;
/// nested arrays are skipped.
/// </summary>
public sealed class NoteEntryListConverter : JsonConverter<IReadOnlyList<NoteEntry>>
{
	/// <summary>
	/// The title may be double-quoted with "" escapes, single-quoted with '' escapes, or bare up to
	/// the first semicolon or quote; group 1 keeps any surrounding quotes.
	/// </summary>
	private static readonly Regex PsHashtableRegex = new(
		@"Title\s*=\s*(""(?:[^""]|"""")*""|'(?:[^']|'')*'|[^;""'@]*?)\s*;\s*Details\s*=\s*@\(",
		RegexOptions.Compiled | RegexOptions.Singleline);

	public override IReadOnlyList<NoteEntry> Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
	{
		// A null or non-array value for a list property is an error, not an empty list.
		if (reader.TokenType != JsonTokenType.StartArray)
		{
			throw new JsonException($"Expected an array for {typeToConvert.Name}, got {reader.TokenType}");
		}

		var entries = new List<NoteEntry>();
		while (reader.Read())
		{
			if (reader.TokenType == JsonTokenType.EndArray)
			{
				return entries.AsReadOnly();
			}

			if (reader.TokenType == JsonTokenType.String)
			{
				string text = reader.GetString() ?? "";
				Match match = PsHashtableRegex.Match(text);
				if (match.Success)
				{
					// Only the title is kept; the Details block after @( is not read, so the entry
					// has no details.
					entries.Add(new NoteEntry(match.Groups[1].Value.Trim()));
				}
				else
				{
					// A plain string becomes an entry with an empty title and the text as its one
					// detail, so TitleDisplay shows no bullet.
					entries.Add(new NoteEntry("", new[] { text }));
				}

				continue;
			}

			if (reader.TokenType == JsonTokenType.StartObject)
			{
				// Deserialize consumes the whole object and leaves the reader on its EndObject, so
				// the next Read moves to the following element.
				NoteEntry entry = JsonSerializer.Deserialize<NoteEntry>(ref reader, options);
				if (entry is not null)
				{
					entries.Add(entry);
				}

				continue;
			}

			// Nested arrays are skipped whole; any other token, such as a number or null, is
			// ignored.
			if (reader.TokenType == JsonTokenType.StartArray)
			{
				reader.Skip();
			}
		}

		// Running out of input before EndArray means the JSON was cut short.
		throw new JsonException($"Unterminated array while reading {typeToConvert.Name}");
	}

	public override void Write(Utf8JsonWriter writer, IReadOnlyList<NoteEntry> value, JsonSerializerOptions options) =>
		JsonSerializer.Serialize(writer, value, options);
}

/// <summary>
/// The testing notes of a release: focus areas, known issues and technical changes.
/// </summary>
public sealed record TestingNotes(
	[property: JsonPropertyName("focusAreas")]
	[property: JsonConverter(typeof(NoteEntryListConverter))]
	IReadOnlyList<NoteEntry> FocusAreas = null,
	[property: JsonPropertyName("knownIssues")]
	[property: JsonConverter(typeof(NoteEntryListConverter))]
	IReadOnlyList<NoteEntry> KnownIssues = null,
	[property: JsonPropertyName("technicalChanges")]
	[property: JsonConverter(typeof(NoteEntryListConverter))]
	IReadOnlyList<NoteEntry> TechnicalChanges = null)
{
	/// <summary>Whether any section has entries.</summary>
	[JsonIgnore]
	public bool HasContent => FocusAreas is { Count: > 0 } || KnownIssues is { Count: > 0 } || TechnicalChanges is { Count: > 0 };
}
