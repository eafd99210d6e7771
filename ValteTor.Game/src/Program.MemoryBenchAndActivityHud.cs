/*
 * Measures how much memory a browser game session uses at each step of its setup and play, and
 * draws the activity HUD image for each local player. RunMemoryBench builds a session, loads world
 * data, draws a frame, loads assets and runs ticks, printing the change in held and allocated
 * memory after each step. HeldByField then uses reflection to walk everything reachable from the
 * session and from the static fields of the game's assemblies, and totals the estimated bytes
 * under a label for each field path. UpdateActivityHud asks BuildActivityHudImage to redraw a
 * player's HUD only when that player's text has changed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using ValteTor.Common.Browser;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Runs the session for the given number of ticks at a fixed 1/60 second step and returns 0 on
    /// success; if a step throws, the exception leaves the method.
    /// </summary>
    private static int RunMemoryBench(int ticks)
    {
        SetConsoleUtf8BestEffort();
        // Baselines that Phase reads and then moves forward, so each printed line shows the change
        // since the step before it.
        long held, allocated;
        BrowserGameSession? session = null;
        var listener = new AllocationListener();

        void Phase(string name)
        {
            // A full collection runs before the held figure is read, so garbage from the step just
            // finished does not count as held.
            long a = GC.GetTotalAllocatedBytes(precise: true), m = GC.GetTotalMemory(forceFullCollection: true);
            // The +0.0;-0.0 format always prints a sign, so going from 3.0 MB held to 5.5 MB
            // prints +2.5.
            Console.WriteLine($"{name,-22} held {m           / 1_048_576.0,8:0.0} MB ({(m - held)           / 1_048_576.0,8:+0.0;-0.0} MB)  allocated {                   (a - allocated) / 1_048_576.0,8:0.0} MB");
            if (session is not null)
            {
                try
                {
                    var d       = session.CapturePerformanceDiagnostics(1);
                    // Counts each resident source column as 65,536 bytes of blocks, so 32 resident
                    // columns print as 2.0 MB.
                    long blocks = (long)d.ResidentSourceColumns * 65_536;
                    Console.WriteLine($"    chunks {d.ResidentSourceColumns} resident ({blocks / 1_048_576.0:0.0} MB of blocks), {d.GeneratedSourceColumns} generated; near mesh cache {d.CachedNearBytes / 1_048_576.0:0.0} MB");
                }
                catch (Exception ex)
                {
                    // A diagnostics failure is printed and the bench keeps going.
                    Console.WriteLine($"    (no diagnostics: {ex.Message})");
                }
            }
            // Prints the first fourteen (type, bytes) entries the allocation listener gives back
            // at this point.
            foreach (var (type, bytes) in listener.Take(14))
            {
                Console.WriteLine($"    {bytes / 1_048_576.0,8:0.0} MB  {type}");
            }
            held = m;
            allocated = a;
        }

        try
        {
            // The baseline is taken before the session exists, so the "session" line includes the
            // cost of constructing it.
            held = GC.GetTotalMemory(forceFullCollection: true);
            allocated = GC.GetTotalAllocatedBytes(precise: true);

            session = new BrowserGameSession();
            Phase("session");

            // The colliders file is optional, and its phase line is printed only when the file is
            // found.
            if (FindUpward(Path.Combine("src", "ValteTor.Web", "wwwroot", "realtown", "realtown-colliders.bin")) is { } colliders)
            {
                World.InstallRealTownColliders(new MemoryStream(File.ReadAllBytes(colliders)));
                Phase("town colliders");
            }
            session.InitializeRoundState(94071, 256, 3, WorldEdition.Parts, 9);
            Phase("parts world");
            Simulation.ReleaseAttractionShapes();
            session.CaptureForLocal(1);
            Phase("first frame");
            session.GetAssets();
            Phase("assets");

            var input = new BrowserInput { DeltaSeconds = 1f / 60f };
            for (int i = 0; i < ticks; i++)
            {
                session.Tick(input);
            }

            Phase($"{ticks} ticks");
            HeldByField(session);
            // Keeps the session reachable until after the field walk, so the walk does not race
            // its collection.
            GC.KeepAlive(session);
            return 0;
        }
        finally
        {
            // The listener is disposed even when a phase throws.
            listener.Dispose();
        }
    }

    // What the session and each static field of the game's own assemblies hold in memory right now,
    // largest first.
    private static void HeldByField(object session)
    {
        // Uses reference identity, so objects that override Equals are still told apart, each
        // object is counted once, and cycles end the walk.
        var seen   = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var totals = new Dictionary<string, (long Bytes, long Count)>();
        var layouts = new Dictionary<Type, (int InlineBytes, FieldInfo[] InstanceFields)>();
        var stack = new Stack<(object Object, string Field)>();

        // What a type's fields cost inline: references one 4 byte pointer, primitives directly, structs
        // from what their own fields use in raw bytes; the fields that may lead further come along.
        (int InlineBytes, FieldInfo[] InstanceFields) Layout(Type type)
        {
            if (!layouts.TryGetValue(type, out var layout))
            {
                // Enums and strings are given no fields, and a type with no fields costs 4 bytes
                // inline.
                FieldInfo[] fields = type.IsEnum || type == typeof(string)
                    ? []
                    : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A struct holding an int and an object reference costs 4 + 4 = 8 bytes inline;
                // only fields that are not primitives, enums or pointers are kept for walking
                // further.
                layouts[type] = layout = (
                    fields.Length > 0 ? fields.Sum(f => FieldInlineBytes(f.FieldType)) : 4,
                    fields.Where(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && !f.FieldType.IsPointer).ToArray());
            }
            return layout;
        }

        // char and bool are measured as short and byte because Marshal.SizeOf reports their
        // marshalled sizes rather than their managed ones.
        int FieldInlineBytes(Type type) =>
            !type.IsValueType || type.IsPointer ? 4
            : type.IsPrimitive || type.IsEnum ? Marshal.SizeOf(type.IsEnum ? Enum.GetUnderlyingType(type) : type == typeof(char) ? typeof(short) : type == typeof(bool) ? typeof(byte) : type)
            : Layout(type).InlineBytes;

        // The session is the first root, and everything reached from it is labelled "session".
        stack.Push((session, "session"));
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Only assemblies whose names start with ValteTor, plus FunCraft, are searched for
            // static roots.
            if (assembly.GetName().Name is not { } name || (!name.StartsWith("ValteTor", StringComparison.Ordinal) && name != "FunCraft"))
            {
                continue;
            }
            Type[] types;
            // An assembly whose types cannot all be loaded is skipped entirely.
            try { types = assembly.GetTypes(); } catch { continue; }
            foreach (Type type in types)
            {
                if (type.ContainsGenericParameters)
                {
                    continue; // open generic definitions carry their T's caches as nested types; reachable through the closed ones below
                }
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Literal fields are constants with no storage to read.
                    if (field.FieldType.IsPointer || field.IsLiteral)
                    {
                        continue;
                    }
                    object? value;
                    try { value = field.GetValue(null); } catch { continue; }
                    if (value is not null && !field.FieldType.IsPrimitive)
                    {
                        // Everything reached from this value is labelled with the declaring type
                        // and field name, with nested field names appended as the walk goes
                        // deeper.
                        stack.Push((value, type.Name + "." + field.Name));
                    }
                }
            }
        }

        while (stack.Count > 0)
        {
            // The walk is depth first, so an object reachable from two roots is counted under
            // whichever label reaches it first.
            var (value, field) = stack.Pop();
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || typeof(MemberInfo).IsAssignableFrom(type) || value is Delegate || !seen.Add(value))
            {
                continue; // reflection machinery the RuntimeType caches lead into, not game data; and anything already counted once
            }
            long bytes;
            if (value is string text)
            {
                // A 16-byte header plus two bytes per character, so "hello" counts as 26 bytes.
                bytes = 16 + text.Length * 2L;
            }
            else if (value is Array array)
            {
                var element = type.GetElementType()!;
                bool elementHoldsValues = element.IsPrimitive || element.IsEnum || element.IsPointer;
                var (elementInline, elementFields) = elementHoldsValues ? default : element.IsValueType ? Layout(element) : (4, null);
                int elementBytes = elementHoldsValues ? Marshal.SizeOf(element.IsEnum ? Enum.GetUnderlyingType(element) : element == typeof(char) ? typeof(short) : element == typeof(bool) ? typeof(byte) : element) : elementInline;
                // An int[100] counts as 16 + 100 * 4 = 416 bytes, and a reference array counts 4
                // bytes per slot.
                bytes = 16 + array.LongLength * elementBytes;
                // Only one-dimensional arrays are searched for contents, and arrays of structs are
                // skipped when the struct has no fields worth following.
                if (!elementHoldsValues && array.Rank == 1 && (!element.IsValueType || elementFields.Length > 0))
                {
                    foreach (object item in array)
                    {
                        if (item is not null)
                        {
                            if (element.IsValueType)
                            {
                                // A struct element is counted inline in the array, so only its
                                // fields are queued, under the array's own label.
                                StructContents(item, field);
                            }
                            else
                            {
                                stack.Push((item, field));
                            }
                        }
                    }
                }
            }
            else
            {
                // An object costs an 8-byte header plus its inline fields, and its referenced
                // fields are queued under "label fieldname".
                bytes = 8 + Layout(type).InlineBytes;
                StructContents(value, field);
            }
            var total = totals.GetValueOrDefault(field);
            // Adds up the bytes and the number of objects for each label.
            totals[field] = (total.Bytes + bytes, total.Count + 1);

            void StructContents(object structValue, string owner)
            {
                foreach (var nested in Layout(structValue.GetType()).InstanceFields)
                {
                    if (nested.GetValue(structValue) is { } nestedValue)
                    {
                        stack.Push((nestedValue, $"{owner} {nested.Name}"));
                    }
                }
            }
        }

        Console.WriteLine($"held by field (at the page's sizes), {totals.Values.Sum(t => t.Bytes) / 1_048_576.0:0.0} MB in all:");
        // Prints only the 70 labels holding the most bytes.
        foreach (var (name, (bytes, count)) in totals.OrderByDescending(p => p.Value.Bytes).Take(70))
        {
            Console.WriteLine($"    {bytes / 1_048_576.0,8:0.0} MB  {count,9} objects  {name}");
        }
    }

    /// <summary>
    /// Tries the current directory and then the application base directory, walking each one up to
    /// the root; the first path that exists is returned, and null when none does.
    /// </summary>
    private static string? FindUpward(string relative)
    {
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, relative);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    private static byte[] BuildActivityHudImage(Simulation sim, int player, out int w, out int h)
    {
        // The guide shows when no minigame is running and no result is on screen; it uses a taller
        // 184-pixel panel.
        bool guide = !sim.AnyMiniGameActive && !sim.MiniGameResultVisible;
        w = 940; h = guide ? 184 : 120;
        using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var canvas = Graphics.FromImage(img); canvas.SmoothingMode = SmoothingMode.AntiAlias; canvas.TextRenderingHint = TextRenderingHint.AntiAlias; canvas.Clear(Color.Transparent);
        HudPanel(canvas, 0, 0, w, h, HudAccent, 16);
        // A result counts only once its minigame has stopped running.
        bool result = !sim.AnyMiniGameActive && sim.MiniGameResultVisible;
        PanelText(canvas, guide ? "SPEELPLEK · bediening & stand" : result ? sim.MiniGameResultText : sim.MiniGameProgressForLocal(player), 18, 8, w - 36, 20f, true, false, 32, true);
        PanelText(canvas, guide ? sim.BrickActivityHint(player) : result ? sim.MiniGameResultInstruction : sim.MiniGameInstructionForLocal(player), 18, 44, w - 36, 17f, false, false, guide ? 102 : 40, !guide);
        // Player 1 gets fixed control hints for arcade, guide or play; other players get the label
        // for their split-screen controls.
        string control = player == 1
            ? (sim.ArcadeActive ? "X: veilig terug naar de wereld · F1/Tab: pauze en spelregels" : guide ? "X: gebruiken · Esc: menu · Bouwboek → Speelplekken: kies een uitje" : "WASD: lopen · Spatie: springen · F1: spelregels · Esc: menu")
            : SplitControls.LabelFor(player);
        PanelText(canvas, control, 18, guide ? 154 : 86, w - 36, 13f, false, false, 26, true);
        return BitmapToRgba(img, w, h);
    }

    private static void UpdateActivityHud(Simulation sim, WorldRenderer renderer, string?[] previous)
    {
        // previous is indexed by player number, from 1 up to 4, so it needs one slot more than the
        // clamped player count.
        for (int player = 1; player <= Math.Clamp(sim.LocalPlayers, 1, 4); player++)
        {
            bool playing = sim.AnyMiniGameActive || sim.MiniGameResultVisible;
            // Hiding the HUD clears the stored key, so the image is rebuilt the next time it
            // shows.
            if (!playing && !WorldRenderer.BrickActivityHudVisible(sim, player)) { previous[player] = null; continue; }
            // The key is built from the same text the image shows, so a changed key means the
            // picture changed.
            string key = !sim.AnyMiniGameActive && sim.MiniGameResultVisible ? sim.MiniGameResultText : playing ? sim.MiniGameProgressForLocal(player) + "\n" + sim.MiniGameInstructionForLocal(player) : sim.BrickActivityHint(player);
            if (previous[player] == key) continue;
            previous[player] = key;
            renderer.SetActivityHudImage(player, BuildActivityHudImage(sim, player, out int w, out int h), w, h);
        }
    }
}
