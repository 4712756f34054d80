/*
 * Keeps INI text as a list of lines so single keys can be read or changed while every other line
 * is written back as it was, with the input's line ending kept. Get and Set both match section
 * headers and `key=` prefixes on trimmed text.
 */
namespace EvriTor.Core.Obs;

public sealed class IniFile
{
    private readonly List<string> lines;
    private readonly string newline;

    public IniFile(string text)
    {
        // Any CRLF in the input makes CRLF the ending ToString joins with; otherwise LF is used.
        newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        lines = [.. text.Replace("\r\n", "\n").Split('\n')];
    }

    public string? Get(string section, string key)
    {
        var current = "";
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']')) { current = trimmed[1..^1]; continue; }
            // The key must be followed directly by '=': "Port = 1" is not found for "Port". The
            // first match in any section with this name wins.
            if (current == section && trimmed.StartsWith(key + "=", StringComparison.Ordinal)) return trimmed[(key.Length + 1)..];
        }
        return null;
    }

    public void Set(string section, string key, string value)
    {
        var sectionIndex = lines.FindIndex(line => line.Trim() == "[" + section + "]");
        // A missing section is appended at the end of the text, together with the key.
        if (sectionIndex < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); return; }
        var index = sectionIndex + 1;
        // The scan stops at the next header, so a new key is inserted at the end of its section,
        // before that header.
        while (index < lines.Count && !lines[index].TrimStart().StartsWith('[')) { if (lines[index].TrimStart().StartsWith(key + "=", StringComparison.Ordinal)) { lines[index] = key + "=" + value; return; } index++; }
        lines.Insert(index, key + "=" + value);
    }

    public override string ToString() => string.Join(newline, lines);
}
