using System.Text.Json;

namespace Clip.Ai;

// Pull the first complete JSON object out of a model's reply. These models
// wrap JSON in prose / markdown fences, and with max_tokens they can also
// be cut off mid-object, so this finds the first balanced {...} and parses
// just that, rather than calling Trim('`') which mangles nested fences.
public static class AiJson
{
    public static JsonDocument? Extract(string text)
    {
        // Every '{' is tried as a start, including ones nested inside a candidate that failed to
        // parse.
        for (int start = text.IndexOf('{'); start >= 0; start = text.IndexOf('{', start + 1))
        {
            int depth = 0, i;
            bool inStr = false, esc = false;
            for (i = start; i < text.Length; i++)
            {
                char c = text[i];
                // Braces inside strings don't count. A backslash skips the next character, so \"
                // stays inside the string.
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
                if (c == '"') inStr = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0)
                {
                    try { return JsonDocument.Parse(text[start..(i + 1)]); }
                    catch { break; }
                }
            }
            // Cut off before this object closed: when what there is reads as JSON so far, it is the
            // answer, cut short, and an object nested in it is not. A stray '{' in prose is passed over.
            if (i == text.Length && ReadsAsJson(text[start..])) return null;
        }
        // A reply cut off mid-object never returns to depth 0, so it yields null.
        return null;
    }

    static bool ReadsAsJson(string part)
    {
        var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(part), isFinalBlock: false, default);
        try { while (reader.Read()) { } return true; }
        catch (JsonException) { return false; }
    }
}
