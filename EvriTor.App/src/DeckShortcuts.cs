using System.Text.Json;

namespace EvriTor.App;

/// <summary>
/// Custom system-wide shortcuts for the Stream Deck commands, for device software that sends key
/// presses instead of using the pipe. They are kept as text such as "Ctrl+Shift+F13" in
/// deck-shortcuts.json under the data root, and each one is registered as a hotkey on the main
/// window.
/// </summary>
internal sealed class DeckShortcuts : IDisposable
{
    internal static readonly string[] Commands = ["start_capture", "evritor", "end_session"];
    private readonly IntPtr window;
    private readonly string file;
    private readonly Func<string, uint, Task<string>> pressed;
    private readonly Dictionary<string, string> values;
    private readonly Dictionary<string, ClipHotkey> hotkeys = [];

    /// <summary>
    /// False when the saved file exists but can't be read, so a save can't overwrite shortcuts the
    /// user still has.
    /// </summary>
    internal bool CanEdit { get; }

    private DeckShortcuts(IntPtr window, string file, Func<string, uint, Task<string>> pressed,
        Dictionary<string, string> values, bool canEdit)
    {
        this.window = window;
        this.file = file;
        this.pressed = pressed;
        this.values = values;
        CanEdit = canEdit;
    }

    internal static DeckShortcuts Register(IntPtr window, string root, Func<string, uint, Task<string>> pressed)
    {
        var file = Path.Combine(root, "deck-shortcuts.json");
        Dictionary<string, string> values = [];
        var canEdit = true;
        try
        {
            if (File.Exists(file))
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            canEdit = false;
        }
        // Entries for unknown commands or with text that no longer parses are ignored.
        var shortcuts = new DeckShortcuts(window, file, pressed,
            values.Where(pair => Commands.Contains(pair.Key) && Parse(pair.Value) is not null)
                .ToDictionary(pair => pair.Key, pair => Parse(pair.Value)!.Value.Text), canEdit);
        foreach (var command in shortcuts.values.Keys) shortcuts.Bind(command);
        return shortcuts;
    }

    internal string? Value(string command) => values.GetValueOrDefault(command);

    internal bool IsRegistered(string command) => hotkeys.TryGetValue(command, out var hotkey) && hotkey.Registered;

    /// <summary>
    /// Saves (or, for null, clears) the command's shortcut and registers it. Returns null on
    /// success, otherwise the message to show.
    /// </summary>
    internal string? Save(string command, string? text)
    {
        if (!CanEdit || !Commands.Contains(command)) return "Shortcut editing is unavailable in this session.";
        var shortcut = text is null ? null : Parse(text);
        if (text is not null && shortcut is null)
            return "Use one to four modifiers (Ctrl, Alt, Shift, Win) and one letter, digit or F1–F24, such as Ctrl+Alt+F13. F13–F24 may be used alone.";
        var next = new Dictionary<string, string>(values);
        if (shortcut is { } value) next[command] = value.Text;
        else next.Remove(command);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(next));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "Couldn't save the shortcut. Your previous shortcut is unchanged.";
        }
        if (shortcut is null) values.Remove(command);
        else values[command] = shortcut.Value.Text;
        Bind(command);
        return shortcut is null || IsRegistered(command) ? null
            : "Saved, but Windows did not register these keys. Another app may be using them.";
    }

    /// <summary>Replaces the command's hotkey with one for its current saved value.</summary>
    private void Bind(string command)
    {
        if (hotkeys.Remove(command, out var previous)) previous.Dispose();
        if (values.GetValueOrDefault(command) is not { } text || Parse(text) is not { } shortcut) return;
        // Ids 16 to 18 stay clear of the built-in Ctrl+Alt+C hotkey, which uses id 1.
        hotkeys[command] = new ClipHotkey(window, 16 + Array.IndexOf(Commands, command), shortcut.Modifiers,
            shortcut.Key, posted => pressed(command, posted));
    }

    /// <summary>
    /// Reads "Ctrl+Alt+F13" style text, case-insensitively, into hotkey modifiers and a virtual key
    /// and its normal spelling. A modifier is required unless the key is F13–F24, which keyboards
    /// don't have.
    /// </summary>
    private static (string Text, uint Modifiers, uint Key)? Parse(string text)
    {
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        uint modifiers = 0;
        foreach (var part in parts[..^1])
        {
            uint modifier = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => ClipHotkey.Control,
                "alt" => ClipHotkey.Alt,
                "shift" => ClipHotkey.Shift,
                "win" => ClipHotkey.Win,
                _ => 0
            };
            if (modifier == 0 || (modifiers & modifier) != 0) return null;
            modifiers |= modifier;
        }
        var name = parts[^1].ToUpperInvariant();
        uint key;
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0])) key = name[0];
        else if (name.Length is 2 or 3 && name[0] == 'F' && int.TryParse(name[1..], out var number) && number is >= 1 and <= 24)
        { key = (uint)(0x70 + number - 1); name = "F" + number; }
        else return null;
        if (modifiers == 0 && key is < 0x7C or > 0x87) return null;
        var spelled = new[] { (ClipHotkey.Control, "Ctrl"), (ClipHotkey.Alt, "Alt"), (ClipHotkey.Shift, "Shift"), (ClipHotkey.Win, "Win") }
            .Where(pair => (modifiers & pair.Item1) != 0).Select(pair => pair.Item2);
        return (string.Join('+', spelled.Append(name)), modifiers, key);
    }

    public void Dispose()
    {
        foreach (var hotkey in hotkeys.Values) hotkey.Dispose();
        hotkeys.Clear();
    }
}
