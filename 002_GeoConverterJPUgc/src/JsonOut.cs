/*
 * Builds the JSON envelope each command prints: Envelope sets the format version, command name and
 * numeric exit code, callers add result fields, and Serialize renders it indented with relaxed
 * escaping so non-ASCII text stays readable. Print writes to UgcConsole.Out, which remains the
 * real stdout after Capture silences Console.Out.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GeoConverterJP.Ugc;

/// Every command writes exactly one JSON object this way; on failure the envelope carries
/// "error" as well, so a caller never has to guess whether stdout holds a result.
public static class JsonOut
{
	private static readonly JsonWriterOptions Options = new()
	{
		Indented = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	public static JsonObject Envelope(string command, UgcExit exit)
	{
		return new JsonObject
		{
			["ugc"] = "1",
			["command"] = command,
			["exit"] = (int)exit
		};
	}

	/// Not written to UgcConsole.Out: this is the document itself, not a side effect of doing it.
	public static string Serialize(JsonNode node)
	{
		using MemoryStream ms = new();
		// The writer is disposed before the buffer is read, which flushes every byte into the
		// stream.
		using(Utf8JsonWriter w = new(ms, Options))
		{
			node.WriteTo(w);
		}
		return Encoding.UTF8.GetString(ms.ToArray());
	}

	public static void Print(JsonNode node)
	{
		UgcConsole.Out.WriteLine(Serialize(node));
	}

	public static void PrintError(string command, UgcExit exit, string message)
	{
		JsonObject error = Envelope(command, exit);
		error["error"] = message;
		Print(error);
	}
}
