// Stand-in for UI Automation (Windows' accessibility tree, the UIAComWrapper library): window
// trees registered by handle, usually read from a JSON file, with only the members callers use.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UIAComWrapper;

public sealed class ControlType
{
    public static readonly ControlType Pane = new("Pane");
    public static readonly ControlType Group = new("Group");
    public static readonly ControlType Edit = new("Edit");
    public static readonly ControlType Custom = new("Custom");
    public static readonly ControlType ToolBar = new("ToolBar");
    public static readonly ControlType Window = new("Window");

    private ControlType(string programmaticName) => ProgrammaticName = programmaticName;

    public string ProgrammaticName { get; }

    internal static ControlType Parse(string name) =>
        new[] { Pane, Group, Edit, Custom, ToolBar, Window }.FirstOrDefault(t => t.ProgrammaticName == name)
        ?? throw new ArgumentException($"Unknown control type: {name}");
}

public enum TreeScope
{
    Children,
}

public class Condition
{
    public static readonly Condition TrueCondition = new();
}

public class AutomationPattern
{
}

public class ValuePattern
{
    public static readonly AutomationPattern Pattern = new();

    internal ValuePattern(string value) => Current = new ValuePatternInformation(value);

    public ValuePatternInformation Current { get; }

    public readonly record struct ValuePatternInformation(string Value);
}

public readonly record struct AutomationElementInformation(ControlType ControlType, string Name);

/// <summary>One element of a window tree. As JSON: {"type": "Pane", "name": "...", "value": "...", "children": [...]}.</summary>
public class AutomationElement
{
    private static readonly Dictionary<nint, AutomationElement> Windows = [];

    [JsonPropertyName("type")] public string Type { get; set; } = "Window";
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; }
    [JsonPropertyName("children")] public List<AutomationElement> Children { get; set; } = [];

    public AutomationElementInformation Current => new(ControlType.Parse(Type), Name);

    /// <summary>Registers the windows of a JSON object whose keys are window handles.</summary>
    public static void RegisterWindows(string json)
    {
        foreach (var (handle, window) in JsonSerializer.Deserialize<Dictionary<string, AutomationElement>>(json))
            Windows[nint.Parse(handle)] = window;
    }

    public static void ClearWindows() => Windows.Clear();

    public static AutomationElement FromHandle(nint hwnd) =>
        Windows.TryGetValue(hwnd, out var window) ? window : throw new ArgumentException($"No window with handle {hwnd}");

    /// <summary>
    /// Scope and condition are ignored here and the direct children are always returned; in UI
    /// Automation the condition filters the found elements.
    /// </summary>
    public IReadOnlyList<AutomationElement> FindAll(TreeScope scope, Condition condition) => Children;

    public object GetCurrentPattern(AutomationPattern pattern) =>
        pattern == ValuePattern.Pattern && Value != null
            ? new ValuePattern(Value)
            : throw new InvalidOperationException("The element does not support this pattern.");
}
