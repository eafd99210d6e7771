using ValteTor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValteTor.Ui;

/// <summary>De schermen — ingebakken in het programma, met een map erboven waar teksten,
/// kleuren en afmetingen worden overschreven.</summary>
public static class UiKit
{
    /// <summary>
    /// All static state below is only read or written under this lock, so loading, Refresh and
    /// Reset never interleave.
    /// </summary>
    private static readonly object Gate = new();
    private static UiKitData? _embedded;
    private static UiKitData? _active;
    private static string _stamp = "";
    private static IReadOnlyList<string> _problems = System.Array.Empty<string>();

    /// <summary>Omgevingsvariabele met de map waaruit de instellingen worden gelezen.</summary>
    public const string FolderEnvironmentVariable = "FUNCRAFT_UI_DIR";

    /// <summary>De UI die nu geldt — geladen bij het eerste gebruik.</summary>
    public static UiKitData Data { get { lock (Gate) return _active ??= LoadLocked(); } }

    /// <summary>Meldingen van de laatste keer laden — leeg met de standaard-instellingen.</summary>
    public static IReadOnlyList<string> Problems { get { lock (Gate) return _problems; } }

    /// <summary>De aangewezen submap, null als die ontbreekt of niets eigens bevat.</summary>
    public static string? OverrideFolder()
    {
        string? raw = Environment.GetEnvironmentVariable(FolderEnvironmentVariable);
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // The environment variable is tried first; the portable and data folders follow in
            // that order and the first hit wins.
            candidates.Add(raw!);
        }
        // Naast het programma (de draagbare vorm) en in de maplijst van de installatie.
        try { candidates.Add(Path.Combine(AppPaths.PortableDirectory, "ui")); } catch { }
        try { candidates.Add(Path.Combine(AppPaths.DataDirectory, "ui")); } catch { }
        foreach (var folder in candidates)
        {
            try
            {
                // A folder counts only if it holds at least one of the loader's files; an empty or
                // unrelated folder is ignored.
                if (Directory.Exists(folder) && UiLoader.Files.Any(file => File.Exists(Path.Combine(folder, file))))
                {
                    return Path.GetFullPath(folder);
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>De ingebakken instellingen — wat er geldt zonder eigen map, en wat aanvult wat het
    /// eigen bestand niet zegt.</summary>
    public static UiKitData Embedded
    {
        get
        {
            lock (Gate)
            {
                // Built-in data is parsed once and cached until Reset; invalid built-in data
                // throws because there is nothing to fall back to.
                if (_embedded is not null)
                {
                    return _embedded;
                }
                var loaded = UiLoader.TryLoad(new EmbeddedUiSource(), out var problems);
                _embedded = loaded ?? throw new System.InvalidOperationException(
                    "De ingebouwde UI-gegevens zijn ongeldig: " + string.Join("; ", problems));
                return _embedded;
            }
        }
    }

    private static string StampOf(string? folder)
    {
        if (folder is null)
        {
            return "ingebouwd";
        }
        var parts = new List<string> { folder };
        foreach (var file in UiLoader.Files)
        {
            try
            {
                var info = new FileInfo(Path.Combine(folder, file));
                // A missing file gives "-" and an unreadable one "?", so appearing or vanishing
                // files also change the stamp.
                parts.Add(info.Exists ? info.LastWriteTimeUtc.Ticks + ":" + info.Length : "-");
            }
            catch
            {
                parts.Add("?");
            }
        }
        return string.Join("|", parts);
    }

    private static UiKitData LoadLocked()
    {
        string? folder = OverrideFolder();
        // Stamp and problems are reset before loading so a failed load leaves only this attempt's
        // messages.
        _stamp = StampOf(folder);
        _problems = System.Array.Empty<string>();
        if (folder is null)
        {
            return Embedded;
        }
        // Wat het eigen bestand niet zegt, komt uit het ingebouwde. Lukt het laden niet, dan geldt
        // het ingebouwde en blijven de meldingen bewaard.
        var result = UiLoader.TryLoad(new LayeredUiSource(new FolderUiSource(folder), new EmbeddedUiSource(), folder), out var problems);
        if (result is not null)
        {
            return result;
        }
        _problems = problems;
        return Embedded;
    }

    /// <summary>Leest de UI opnieuw als die aangewezen submap veranderd is — true bij verandering.</summary>
    public static bool Refresh()
    {
        lock (Gate)
        {
            string stampNow = StampOf(OverrideFolder());
            // An unchanged stamp skips reloading; the first call always loads because _active is
            // still null.
            if (_active is not null && stampNow == _stamp)
            {
                return false;
            }
            var previous = _active;
            _active = LoadLocked();
            // Reports a change only when a different object results; falling back to the same
            // cached built-in data counts as unchanged.
            return !ReferenceEquals(previous, _active);
        }
    }

    /// <summary>Wist de geladen UI; bij het volgende gebruik wordt alles opnieuw gelezen.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            _active = null;
            // Clearing the built-in cache too makes the next use parse the built-in data again.
            _embedded = null;
            _stamp = "";
            _problems = System.Array.Empty<string>();
        }
    }

    /// <summary>Eerste bron waaruit een bestand te halen is — de eigen map eerst, daarna het
    /// ingebouwde.</summary>
    private sealed class LayeredUiSource(IUiSource first, IUiSource second, string name) : IUiSource
    {
        public string Name { get; } = name;
        public string? Read(string file) => first.Read(file) ?? second.Read(file);
    }
}
