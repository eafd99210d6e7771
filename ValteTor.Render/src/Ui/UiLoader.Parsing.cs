/*
 * Reads six layout files through an IUiSource, parses each with System.Text.Json into typed
 * records, and combines them into one UiKitData or reports why it cannot. The theme, look and
 * world files are parsed first. The look and world ids they yield feed the command checks in the
 * menu, settings and HUD parsers. Each section parser runs inside Guard, which turns a thrown
 * error into one Dutch message prefixed with the file name, so one bad file does not stop the
 * others from being checked. Small readers such as Str, Int, Array and Id check type, length,
 * range and pattern on each field and throw on the first breach.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValteTor.Ui;

/// <summary>Turns the six JSON layout files into a UiKitData.
/// 
/// A file that does not hold the expected shape, a field with the wrong type or a value
/// outside its frame is reported, and the whole kit is thrown away.
/// 
/// Commands, bindings and conditions are checked against `UiIds`.</summary>
public static class UiLoader
{
    /// <summary>The format string each file must carry.</summary>
    public const string MenuFormat = "funcraft-ui-menu-v1";
    public const string SettingsFormat = "funcraft-ui-settings-v1";
    public const string HudFormat = "funcraft-ui-hud-v1";
    public const string WorldsFormat = "funcraft-ui-worlds-v1";
    public const string LooksFormat = "funcraft-avatar-looks-v1";
    public const string ThemeFormat = "funcraft-ui-theme-v1";
    /// <summary>The files this loader reads.</summary>
    public static readonly string[] Files =
        { "menu.json", "settings.json", "hud.json", "worlds.json", "looks.json", "theme.json" };
    /// <summary>Colours every theme must define.</summary>
    public static readonly string[] RequiredColours = new[]
    {
        "background", "panel", "panelBorder", "tile", "tileHover", "tileBorder",
        "accent", "accentText", "text", "muted", "focus", "primary", "primaryText",
        "danger", "scrim", "chip", "chipText",
    };
    /// <summary>Sizes (in pixels) every theme must define.</summary>
    public static readonly string[] RequiredSizes = new[]
    {
        "menuWidth", "settingsWidth", "tileHeight", "gap",
        "radius", "fontTitle", "fontLabel", "fontSmall", "padding",
    };
    /// <summary>
    /// An id has 1 to 40 characters: lower-case letters, digits, dots and dashes, with a letter or
    /// digit first. For example, "forest.2" passes, but "Forest" and ".x" fail.
    /// </summary>
    private static readonly Regex IdPattern = new(
        @"^[a-z0-9][a-z0-9.-]{0,39}$", RegexOptions.Compiled);
    /// <summary>
    /// This accepts exactly six or eight hex digits after '#', in either case. So "#336699" and
    /// "#80336699" pass, while "#369" fails.
    /// </summary>
    private static readonly Regex ColourPattern = new(
        @"^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);
    /// <summary>
    /// A save file name has 1 to 61 characters from lower-case letters, digits, dot, underscore and
    /// dash. It must start with a letter or digit, so it cannot contain a slash or begin with a
    /// dot.
    /// </summary>
    private static readonly Regex FilePattern = new(
        @"^[a-z0-9][a-z0-9._-]{0,60}$", RegexOptions.Compiled);
    /// <summary>
    /// Comments and trailing commas are tolerated. Nesting deeper than 16 levels makes parsing
    /// throw a JsonException, which Guard reports as invalid JSON.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        MaxDepth = 16,
    };
    /// <summary>
    /// This is the one exception type the field readers throw for content that parses as JSON but
    /// breaks a rule. Its message is shown to the user as it stands.
    /// </summary>
    private sealed class Invalid : Exception
    {
        public Invalid(string message) : base(message) { }
    }

    // -------------------------------------------------------------- entry

    /// <summary>Reads all files.
    /// 
    /// Returns null and fills <paramref name="problems"/> when any file is missing, is not
    /// JSON, has the wrong shape or names something the game does not know. The caller then
    /// uses the built-in fallback.</summary>
    public static UiKitData? TryLoad(IUiSource source, out IReadOnlyList<string> problems)
    {
        // This collects every problem from every file that gets parsed. It becomes the out value
        // on each return path.
        List<string> found = new();
        try
        {
            // Themes, looks and worlds are all attempted before anything is checked, so the
            // problems of all three files are gathered in one pass.
            IReadOnlyList<UiTheme>? themes = Guard("theme.json", () => ParseThemes(Need(source, "theme.json")), found);
            IReadOnlyList<UiLook>? looks = Guard("looks.json", () => ParseLooks(Need(source, "looks.json")), found);
            IReadOnlyList<UiWorld>? worlds = Guard("worlds.json", () => ParseWorlds(Need(source, "worlds.json")), found);
            // The menu, settings and HUD files are only parsed once the look and world ids exist.
            // If any of the first three files failed, those later files are not read or reported
            // at all.
            if (looks is null || worlds is null || themes is null) { problems = found; return null; }
            // Ordinal sets make command targets match ids case-sensitively. This fits IdPattern,
            // which only allows lower case.
            HashSet<string> lookIds = new(looks.Select(l => l.Id), StringComparer.Ordinal);
            HashSet<string> worldIds = new(worlds.Select(w => w.Id), StringComparer.Ordinal);
            // Each of these three files is checked against the same look and world id sets. A
            // failure in one still lets the next be parsed.
            UiMenu? menu = Guard("menu.json", () => ParseMenu(Need(source, "menu.json"), lookIds, worldIds), found);
            UiSettings? settings = Guard("settings.json", () => ParseSettings(Need(source, "settings.json"), lookIds, worldIds), found);
            UiHud? hud = Guard("hud.json", () => ParseHud(Need(source, "hud.json"), lookIds, worldIds), found);
            problems = found;
            // Any recorded problem throws the whole kit away, even when the failing file's result
            // was not needed by the others. So the null-forgiving operators below are only reached
            // when all six parsers succeeded.
            if (found.Count > 0) return null;
            return new UiKitData(menu!, settings!, hud!, worlds, looks, themes, source.Name,
                System.Array.Empty<string>());
        }
        catch (Invalid five)
        {
            found.Add(five.Message);
            problems = found;
            return null;
        }
    }

    /// <summary>
    /// This runs one parser and turns the expected failure types into a problem line starting with
    /// the file name, then returns null in place of a result. JsonException covers malformed text.
    /// KeyNotFoundException comes from GetProperty on a missing required object.
    /// InvalidOperationException comes from reading a JsonElement as the wrong kind.
    /// </summary>
    private static T? Guard<T>(string file, Func<T?> parse, List<string> problems) where T : class
    {
        try { return parse(); }
        catch (Invalid five) { problems.Add(file + ": " + five.Message); }
        catch (JsonException five) { problems.Add(file + ": geen geldige JSON (" + five.Message + ")"); }
        catch (InvalidOperationException five) { problems.Add(file + ": " + five.Message); }
        catch (KeyNotFoundException) { problems.Add(file + ": een verplicht onderdeel ontbreekt"); }
        return null;
    }

    /// <summary>
    /// This parses the text and checks that the root is an object whose "format" string equals the
    /// expected constant exactly. A wrong or missing format rejects the file before any other field
    /// is read.
    /// </summary>
    private static JsonElement Root(string text, string format)
    {
        JsonElement root = JsonDocument.Parse(text, Options).RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new Invalid("de inhoud is geen object");
        if (Str(root, "format", 40) != format)
            throw new Invalid("format moet '" + format + "' zijn");
        return root;
    }

    /// <summary>
    /// This reads a string property. A missing or JSON null value gives empty text when optional,
    /// and an error when required. An empty string is only refused when required. Length is counted
    /// in UTF-16 chars against max, and any character below a space, such as a tab or newline, is
    /// refused.
    /// </summary>
    private static string Str(JsonElement owner, string name, int max, bool required = true)
    {
        if (!owner.TryGetProperty(name, out JsonElement element) || element.ValueKind is JsonValueKind.Null)
        {
            if (!required) return "";
            throw new Invalid("'" + name + "' ontbreekt");
        }
        if (element.ValueKind != JsonValueKind.String) throw new Invalid("'" + name + "' moet tekst zijn");
        string text = element.GetString()!;
        if (required && text.Length == 0) throw new Invalid("'" + name + "' is leeg");
        if (text.Length > max) throw new Invalid($"'{name}' is langer dan {max} tekens");
        foreach (char letter in text)
            if (letter < ' ') throw new Invalid("'" + name + "' bevat een stuurteken");
        return text;
    }

    /// <summary>
    /// This reads a whole number in [min, max]. The fallback is used only when the property is
    /// absent. A null, a fraction such as 1.5, or a number beyond Int32 range is an error. For
    /// example, columns=5 with range 1 to 4 throws, while a missing columns gives the fallback 2.
    /// </summary>
    private static int Int(JsonElement owner, string name, int min, int max, int fallback, bool required = false)
    {
        if (!owner.TryGetProperty(name, out JsonElement element))
        {
            if (!required) return fallback;
            throw new Invalid("'" + name + "' ontbreekt");
        }
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value))
            throw new Invalid("'" + name + "' moet een geheel getal zijn");
        if (value < min || value > max) throw new Invalid($"'{name}' moet tussen {min} en {max} liggen");
        return value;
    }

    /// <summary>
    /// This reads an optional JSON boolean. Only an absent property takes the fallback; a string
    /// such as "true" or a null is refused.
    /// </summary>
    private static bool Bool(JsonElement owner, string name, bool fallback)
    {
        if (!owner.TryGetProperty(name, out JsonElement element)) return fallback;
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new Invalid("'" + name + "' moet waar of onwaar zijn");
        return element.GetBoolean();
    }

    /// <summary>
    /// This returns the named property only when it is a JSON array with between min and max items.
    /// With the default min of 1, an empty list is refused.
    /// </summary>
    private static JsonElement Array(JsonElement owner, string name, int max, int min = 1)
    {
        if (!owner.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            throw new Invalid("'" + name + "' moet een lijst zijn");
        int count = element.GetArrayLength();
        if (count < min || count > max) throw new Invalid($"'{name}' moet {min} tot {max} onderdelen hebben");
        return element;
    }

    private static string Id(JsonElement owner, string name = "id")
    {
        string id = Str(owner, name, 40);
        if (!IdPattern.IsMatch(id))
            throw new Invalid("'" + id + "' is geen geldig id (a-z, 0-9, punt, streepje)");
        return id;
    }

    /// <summary>
    /// HashSet.Add returns false for an id already present, and that case becomes a duplicate error
    /// naming the kind of item.
    /// </summary>
    private static void Unique(HashSet<string> seen, string id, string what)
    {
        if (!seen.Add(id)) throw new Invalid(what + " '" + id + "' komt twee keer voor");
    }

    /// <summary>
    /// This reads an optional "when" list of at most four conditions. A missing list means no
    /// conditions. Each item must pass UiIds.IsCondition, and a non-string item is turned into
    /// empty text before that check.
    /// </summary>
    private static IReadOnlyList<string> When(JsonElement owner)
    {
        if (!owner.TryGetProperty("when", out JsonElement element)) return System.Array.Empty<string>();
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > 4)
            throw new Invalid("'when' moet een korte lijst zijn");
        List<string> conditions = new();
        foreach (JsonElement item in element.EnumerateArray())
        {
            string text = item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
            if (!UiIds.IsCondition(text)) throw new Invalid("onbekende voorwaarde '" + text + "'");
            conditions.Add(text);
        }
        return conditions;
    }

    /// <summary>
    /// This reads an optional or required binding name. Any non-empty value must be one of
    /// UiIds.Bindings.
    /// </summary>
    private static string Binding(JsonElement owner, bool required)
    {
        string binding = Str(owner, "binding", 40, required);
        if (binding.Length > 0 && !UiIds.Bindings.Contains(binding))
            throw new Invalid("onbekende binding '" + binding + "'");
        return binding;
    }

    /// <summary>
    /// A command may be up to 60 characters. When present, it is validated by UiIds.CommandProblem
    /// against the known look and world ids, and a non-null result is thrown as the problem text.
    /// </summary>
    private static string Command(JsonElement owner, bool required,
        IReadOnlySet<string> looks, IReadOnlySet<string> worlds)
    {
        string command = Str(owner, "command", 60, required);
        // An optional command that is absent skips validation entirely.
        if (command.Length == 0) return command;
        string? problem = UiIds.CommandProblem(command, looks, worlds);
        if (problem is not null) throw new Invalid(problem);
        return command;
    }

    /// <summary>
    /// This reads up to 12 options with unique integer values, each with a label and an optional
    /// tooltip. With min 0, a missing list gives no options, but a present list may be empty. With
    /// min 2, as for choice rows, the list must exist and hold at least two options.
    /// </summary>
    private static IReadOnlyList<UiOption> OptionList(JsonElement owner, int min)
    {
        List<UiOption> options = new();
        HashSet<int> values = new();
        if (!owner.TryGetProperty("options", out _) && min == 0) return options;
        foreach (JsonElement item in Array(owner, "options", 12, min).EnumerateArray())
        {
            int value = Int(item, "value", -1000, 100000, 0, true);
            if (!values.Add(value)) throw new Invalid($"optie {value} komt twee keer voor");
            options.Add(new UiOption(value, Str(item, "label", 40), Str(item, "tooltip", 200, false)));
        }
        return options;
    }

    // ---------------------------------------------------------- sections

    /// <summary>A tile runs a command, or changes a binding through its options or checkbox;
    /// the command is required unless the tile does the latter.</summary>
    private static UiTile ParseTile(JsonElement element, IReadOnlySet<string> looks,
        IReadOnlySet<string> worlds, bool primary = false)
    {
        // The binding is read first because options and a checkbox are both meaningless without
        // it.
        string binding = Binding(element, false);
        IReadOnlyList<UiOption> options = OptionList(element, 0);
        bool checkbox = Bool(element, "checkbox", false);
        if (options.Count > 0 && binding.Length == 0)
            throw new Invalid("een keuze heeft een binding nodig");
        if (checkbox && binding.Length == 0) throw new Invalid("een vinkje heeft een binding nodig");
        // By operator precedence, the command is required when the tile has neither options nor a
        // checkbox, or when a "command" property is present at all. A present command that is null
        // or empty is therefore still refused.
        string command = Command(element, options.Count == 0 && !checkbox || element.TryGetProperty("command", out _),
            looks, worlds);
        return new UiTile(
            Id(element), Str(element, "icon", 8, false), Str(element, "label", 60), Str(element, "tooltip", 200, false),
            command, Str(element, "key", 12, false), When(element), binding, options, checkbox);
    }

    /// <summary>
    /// The menu file has a primary tile, 1 to 12 groups of 1 to 12 tiles, and rows that place
    /// groups. Tile ids must be unique across all groups, and group ids across the file.
    /// </summary>
    private static UiMenu ParseMenu(string text, IReadOnlySet<string> looks, IReadOnlySet<string> worlds)
    {
        JsonElement root = Root(text, MenuFormat);
        HashSet<string> tileIds = new(StringComparer.Ordinal);
        // GetProperty throws KeyNotFoundException when "primary" is absent, and Guard reports that
        // as a missing required part.
        UiTile primary = ParseTile(root.GetProperty("primary"), looks, worlds, primary: true);
        List<UiGroup> groups = new();
        HashSet<string> groupIds = new(StringComparer.Ordinal);
        foreach (JsonElement element in Array(root, "groups", 12).EnumerateArray())
        {
            string groupId = Id(element);
            Unique(groupIds, groupId, "groep");
            List<UiTile> tiles = new();
            foreach (JsonElement item in Array(element, "tiles", 12).EnumerateArray())
            {
                UiTile tile = ParseTile(item, looks, worlds);
                Unique(tileIds, tile.Id, "tegel");
                tiles.Add(tile);
            }
            groups.Add(new UiGroup(groupId, Str(element, "title", 40),
                Int(element, "columns", 1, 4, 2), tiles));
        }
        // Rows lay out the groups. Each row holds one or two group ids, and each group must appear
        // in exactly one place. With groups a, b and c, rows [["a","b"],["c"]] pass. Listing "a"
        // twice, or leaving out "c", is refused.
        List<IReadOnlyList<string>> rows = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonElement element in Array(root, "rows", 12).EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Array
                || element.GetArrayLength() is < 1 or > 2) throw new Invalid("een rij heeft één of twee groepen");
            List<string> row = new();
            foreach (JsonElement item in element.EnumerateArray())
            {
                // A non-string entry becomes empty text. That can never be in groupIds, because
                // IdPattern needs at least one character, so it is reported as an unknown group.
                string id = item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
                if (!groupIds.Contains(id)) throw new Invalid("rij noemt de onbekende groep '" + id + "'");
                if (!seen.Add(id)) throw new Invalid("groep '" + id + "' staat twee keer in de rijen");
                row.Add(id);
            }
            rows.Add(row);
        }
        // This runs after all rows are read, so it catches groups that were defined but never
        // placed.
        foreach (string id in groupIds)
            if (!seen.Contains(id)) throw new Invalid("groep '" + id + "' staat in geen rij");
        return new UiMenu(Str(root, "title", 40), primary, groups, rows);
    }

    /// <summary>
    /// This parses one settings or quality row by its "kind" field. The kind decides which of
    /// binding, command, options and columns are read; fields that do not apply get empty values. A
    /// note needs no label and takes its required text from "text" of up to 300 characters.
    /// </summary>
    private static UiRow ParseRow(JsonElement element, IReadOnlySet<string> looks,
        IReadOnlySet<string> worlds)
    {
        string kind = Str(element, "kind", 10);
        // The label is optional only for notes. For a note it is read here but not used.
        string label = Str(element, "label", 60, required: kind != "note");
        switch (kind)
        {
            // A choice needs a binding and at least two options, and has 1 to 5 columns,
            // defaulting to 3.
            case "choice":
                return new UiRow(UiRowKind.Choice, Id(element), label, Str(element, "hint", 200, false),
                    Binding(element, required: true), "",
                    OptionList(element, min: 2), Int(element, "columns", 1, 5, 3), When(element));
            // A toggle needs a binding, may also carry a command, and always takes one column.
            case "toggle":
                return new UiRow(UiRowKind.Toggle, Id(element), label, Str(element, "hint", 200, false),
                    Binding(element, required: true), Command(element, false, looks, worlds),
                    System.Array.Empty<UiOption>(), 1, When(element));
            // An action needs a command and has no binding. It has 1 to 3 columns, defaulting to
            // 1.
            case "action":
                return new UiRow(UiRowKind.Action, Id(element), label, Str(element, "hint", 200, false),
                    "", Command(element, required: true, looks, worlds),
                    System.Array.Empty<UiOption>(), Int(element, "columns", 1, 3, 1), When(element));
            case "note":
                return new UiRow(UiRowKind.Note, Id(element), Str(element, "text", 300),
                    Str(element, "hint", 200, false), "", "",
                    System.Array.Empty<UiOption>(), 1, When(element));
            default: throw new Invalid("onbekend soort rij '" + kind + "'");
        }
    }

    /// <summary>
    /// The settings file has 1 to 8 pages, each with 1 to 6 sections of 1 to 16 rows.
    /// </summary>
    private static UiSettings ParseSettings(string text, IReadOnlySet<string> looks,
        IReadOnlySet<string> worlds)
    {
        JsonElement root = Root(text, SettingsFormat);
        List<UiPage> pages = new();
        HashSet<string> pageIds = new(StringComparer.Ordinal);
        // Row ids are collected across every page and section, so a row id must be unique in the
        // whole settings file. Section ids only need to be unique within their page.
        HashSet<string> rowIds = new(StringComparer.Ordinal);
        foreach (JsonElement page in Array(root, "pages", 8).EnumerateArray())
        {
            string id = Id(page);
            Unique(pageIds, id, "pagina");
            List<UiSection> sections = new();
            HashSet<string> sectionIds = new(StringComparer.Ordinal);
            foreach (JsonElement element in Array(page, "sections", 6).EnumerateArray())
            {
                string sectionId = Id(element);
                Unique(sectionIds, sectionId, "sectie");
                List<UiRow> rows = new();
                foreach (JsonElement item in Array(element, "rows", 16).EnumerateArray())
                {
                    UiRow row = ParseRow(item, looks, worlds);
                    Unique(rowIds, row.Id, "rij");
                    rows.Add(row);
                }
                sections.Add(new UiSection(sectionId, Str(element, "title", 40), rows));
            }
            pages.Add(new UiPage(id, Str(page, "title", 40), sections));
        }
        // Each page id listed under "settings.open" in UiIds.ParameterCommands must exist here, so
        // every page a menu command can open is guaranteed to be present.
        foreach (string command in UiIds.ParameterCommands["settings.open"])
            if (!pageIds.Contains(command))
                throw new Invalid("pagina '" + command + "' ontbreekt (de menucommando's openen haar)");
        return new UiSettings(Str(root, "title", 40), Str(root, "intro", 200, false), pages);
    }

    /// <summary>
    /// The HUD file has 1 to 8 top-bar buttons, each needing a command and an optional binding, and
    /// a required "quality" object with 1 to 12 rows.
    /// </summary>
    private static UiHud ParseHud(string text, IReadOnlySet<string> looks, IReadOnlySet<string> worlds)
    {
        JsonElement root = Root(text, HudFormat);
        List<UiTopButton> buttons = new();
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (JsonElement element in Array(root, "topBar", 8).EnumerateArray())
        {
            string id = Id(element);
            Unique(ids, id, "knop");
            buttons.Add(new UiTopButton(id, Str(element, "icon", 8, false), Str(element, "label", 30),
                Str(element, "tooltip", 200, false), Str(element, "key", 12, false),
                Command(element, required: true, looks, worlds), Binding(element, false), When(element)));
        }
        JsonElement quality = root.GetProperty("quality");
        List<UiRow> qualityRows = new();
        HashSet<string> qualityIds = new(StringComparer.Ordinal);
        // Quality row ids are checked only within this window, separately from the settings rows.
        foreach (JsonElement element in Array(quality, "rows", 12).EnumerateArray())
        {
            UiRow row = ParseRow(element, looks, worlds);
            Unique(qualityIds, row.Id, "rij");
            qualityRows.Add(row);
        }
        // The clean-screen button opacity is 10 to 100 percent, and 32 when absent.
        return new UiHud(buttons,
            new UiQualityWindow(Str(quality, "title", 40), Str(quality, "intro", 200, false), qualityRows),
            Int(root, "cleanScreenButtonOpacityPercent", 10, 100, 32));
    }

    /// <summary>
    /// Each world needs an accent colour, a start mode and the fields that mode depends on.
    /// </summary>
    private static IReadOnlyList<UiWorld> ParseWorlds(string text)
    {
        JsonElement root = Root(text, WorldsFormat);
        HashSet<string> ids = new(StringComparer.Ordinal);
        List<UiWorld> worlds = new();
        foreach (JsonElement element in Array(root, "worlds", 12).EnumerateArray())
        {
            string id = Id(element);
            Unique(ids, id, "wereld");
            string accent = Str(element, "accent", 9);
            if (!ColourPattern.IsMatch(accent))
                throw new Invalid($"wereld '{id}': '{accent}' is geen kleur (#rrggbb)");
            string start = Str(element, "start", 12);
            // The start mode decides the next checks. "new" needs an edition of classic, brick or
            // parts. "save" needs a save file name. "browser-only" needs neither.
            if (start is not ("new" or "save" or "browser-only"))
                throw new Invalid("wereld '" + id + "': start moet new, save of browser-only zijn");
            // For starts other than "new", an edition may still be present but is only checked for
            // length and control characters.
            string edition = Str(element, "edition", 10, required: start == "new");
            if (start == "new" && edition is not ("classic" or "brick" or "parts"))
                throw new Invalid("wereld '" + id + "': edition moet classic, brick of parts zijn");
            // A save name is checked against FilePattern whenever one is given, whatever the start
            // mode.
            string save = Str(element, "save", 60, required: start == "save");
            if (save.Length > 0 && !FilePattern.IsMatch(save))
                throw new Invalid($"wereld '{id}': '{save}' is geen veilige bestandsnaam");
            // The seed is optional, ranges from 0 to int.MaxValue, and defaults to 0.
            worlds.Add(new UiWorld(id, Str(element, "title", 60), Str(element, "tagline", 60),
                Str(element, "description", 320), accent,
                start, edition, Int(element, "seed", 0, int.MaxValue, 0), save,
                Str(element, "note", 120, false)));
        }
        return worlds;
    }

    /// <summary>
    /// This parses 1 to 24 looks, each with a name, an optional figure and a required "parts"
    /// object of short strings.
    /// </summary>
    private static IReadOnlyList<UiLook> ParseLooks(string text)
    {
        JsonElement root = Root(text, LooksFormat);
        HashSet<string> ids = new(StringComparer.Ordinal);
        List<UiLook> looks = new();
        foreach (JsonElement element in Array(root, "looks", 24).EnumerateArray())
        {
            string id = Id(element);
            Unique(ids, id, "look");
            // An absent figure stays null, which is different from an explicit 0. A present figure
            // must be 0 or 1.
            int? figure = element.TryGetProperty("figure", out _) ? Int(element, "figure", 0, 1, 0) : null;
            // Part names match ignoring case. When two names differ only in case, or repeat, the
            // later value overwrites the earlier one.
            Dictionary<string, string> parts = new(StringComparer.OrdinalIgnoreCase);
            if (!element.TryGetProperty("parts", out JsonElement bag) || bag.ValueKind != JsonValueKind.Object)
                throw new Invalid("look '" + id + "': 'parts' ontbreekt");
            foreach (JsonProperty property in bag.EnumerateObject())
            {
                // Each part value must be a string of 1 to 24 characters. Unlike Str, this check
                // does not refuse control characters.
                if (property.Value.ValueKind != JsonValueKind.String
                    || property.Value.GetString()!.Length is > 24 or 0)
                    throw new Invalid($"look '{id}': onderdeel '{property.Name}' is geen korte tekst");
                parts[property.Name] = property.Value.GetString()!;
            }
            looks.Add(new UiLook(id, Str(element, "name", 32), figure, parts));
        }
        return looks;
    }
    /// <summary>Every colour is #rrggbb, which gets a full alpha, or #aarrggbb.</summary>
    private static IReadOnlyList<UiTheme> ParseThemes(string text)
    {
        // This parses 1 to 4 themes, each of which must define every colour in RequiredColours and
        // every size in RequiredSizes. Extra keys are ignored.
        JsonElement root = Root(text, ThemeFormat);
        HashSet<string> ids = new(StringComparer.Ordinal);
        List<UiTheme> themes = new();
        foreach (JsonElement element in Array(root, "themes", 4).EnumerateArray())
        {
            string id = Id(element);
            Unique(ids, id, "thema");
            Dictionary<string, uint> colours = new(StringComparer.Ordinal);
            Dictionary<string, int> sizes = new(StringComparer.Ordinal);
            foreach (string entry in RequiredColours)
            {
                // A missing "colours" object throws KeyNotFoundException from GetProperty, and
                // Guard reports it as a missing required part.
                string value = Str(element.GetProperty("colours"), entry, 9);
                if (!ColourPattern.IsMatch(value))
                    throw new Invalid($"thema '{id}': kleur '{entry}' is geen #rrggbb of #aarrggbb");
                // The '#' is dropped, and the six or eight remaining hex digits are parsed as one
                // unsigned value. ColourPattern has already guaranteed the digits are valid hex.
                string hex = value[1..];
                uint colour = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // Six digits get an opaque alpha in the top byte: "#336699" becomes 0x336699, then
                // 0xFF336699. Eight digits are kept as they are, so "#80336699" stays 0x80336699.
                colours[entry] = value.Length == 7 ? 0xFF000000u | colour : colour;
            }
            foreach (string entry in RequiredSizes)
                sizes[entry] = Int(element.GetProperty("sizes"), entry, 0, 4000, 0, required: true);
            themes.Add(new UiTheme(id, Str(element, "name", 40), colours, sizes));
        }
        return themes;
    }

    /// <summary>A missing file is reported like any other problem.</summary>
    private static string Need(IUiSource source, string file)
        => source.Read(file) ?? throw new Invalid(file + ": het bestand ontbreekt");
}
