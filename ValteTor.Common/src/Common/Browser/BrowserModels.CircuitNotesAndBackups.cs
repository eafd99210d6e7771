namespace ValteTor.Common.Browser;

/// <summary>
/// Valid can be false for a record sent when nothing usable is selected.
/// </summary>
public sealed record BrowserCircuit(bool Valid, int X, int Y, int Z, int Block, string Name, int Range, int[] Ranges, int Setting, string[] Options, bool Switch, bool Powered, int Controlled, int DeviceKind, int Rotation, int Span, string Hint)
{
    /// <summary>
    /// Defaults to the shared array from ValteTor.Core.CircuitDevices, so every instance created
    /// without an init value references that same array rather than a copy.
    /// </summary>
    public int[] Spans { get; init; } = ValteTor.Core.CircuitDevices.Spans;
    public string[] DeviceOptions { get; init; } = [];
    public int SpanIndex { get; init; }
    public bool CanToggle { get; init; }
}

public sealed record BrowserNote(int Id, string Text, bool Selected);

public sealed record BrowserBackup(int Id, string Name, string CreatedUtc, int Characters);

public sealed record BrowserBackupData(string Name, string CreatedUtc, string Save);
