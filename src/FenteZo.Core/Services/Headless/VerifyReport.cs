/*
 * Writes a verification result as a single indented JSON object. The object holds the file name,
 * the error, warning and info counts, and a findings array with one object per issue in Issues
 * order. The JSON is written into a memory stream and decoded back as UTF-8.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services.Headless;

// Serialises a verification result for `verify --json`, keeping the headless CLI's
// hard dependency off anything beyond System.Text.Json.
public static class VerifyReport
{
    public static string ToJson(string file, AdventureVerificationResult result)
    {
        using var stream = new MemoryStream();
        // The writer sits in its own using block so that disposing it flushes its buffered output
        // before stream.ToArray reads the bytes.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            // Relaxed so a lambda stays `>` rather than being \u003e-escaped.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            writer.WriteStartObject();
            writer.WriteString("file", file);
            writer.WriteNumber("errors", result.ErrorCount);
            writer.WriteNumber("warnings", result.WarningCount);
            writer.WriteNumber("info", result.InfoCount);
            writer.WriteStartArray("findings");
            foreach (VerificationIssue issue in result.Issues)
            {
                writer.WriteStartObject();
                // Severity is the lower-cased enum name. Level is written as its integer value.
                writer.WriteString("severity", issue.Severity.ToString().ToLowerInvariant());
                writer.WriteNumber("level", (int) issue.Level);
                // Owner joins the type and the quoted name, so type "Item" with name "lamp"
                // becomes "Item 'lamp'".
                writer.WriteString("owner", issue.OwnerType + " '" + issue.OwnerName + "'");
                writer.WriteString("script", issue.TriggerName);
                writer.WriteNumber("line", issue.Line);
                writer.WriteString("message", issue.Message);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
