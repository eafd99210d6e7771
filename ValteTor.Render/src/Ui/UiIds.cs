using System.Collections.Generic;
using System.Linq;

namespace ValteTor.Ui;

/// <summary>What UI-gegevens mogen verwijzen — gesloten lijsten die UiValidator tegen de code houdt.</summary>
public static class UiIds
{
    /// <summary>Conditions die een BUILD kan zetten.</summary>
    public static readonly IReadOnlySet<string> Conditions = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "parts", "animals", "lan", "never",
        "figureWorld", "streetLife", "christmas",
    };

    /// <summary>Actie-codes die de render-kant kan uitvoeren.</summary>
    public static readonly IReadOnlySet<string> Commands = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "menu.resume", "menu.open", "settings.page", "pause.page", "settings.open",
        "screen.adventure", "screen.figures", "screen.games", "screen.goals", "screen.districts",
        "screen.lan", "screen.recipes", "screen.album", "screen.buildbook", "screen.help",
        "screen.character", "screen.vehicles", "screen.updates", "world.save", "world.load",
        "world.backups", "world.new", "world.switch", "world.cards", "world.restart", "world.home",
        "screen.bestiary", "quality.window", "screen.clean", "camera.toggle",
        "game.quit", "look.apply", "look.random", "action", "quality.max", "quality.previous",
        "hud.profile", "players.set", "emote", "christmas.toggle",
    };

    /// <summary>Sommige codes werken maar op één ding van een kleine lijst — bindingen en
    /// commando's.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> ParameterCommands =
        new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.Ordinal)
        {
            ["pause.page"] = new[] { "0", "1", "2", "3" },
            ["settings.open"] = new[] { "game", "view", "controls", "hud", "figure" },
            ["hud.profile"] = new[] { "rustig", "compact", "alles", "foto" },
            ["players.set"] = new[] { "1", "2", "3", "4" },
            ["emote"] = new[] { "wave", "dance", "heart", "sleep" },
            ["action"] = new[]
            {
                "mount", "tame", "house", "fish", "snowball", "party", "photo", "fly", "wand",
                "waypoint", "sleep", "hunt", "craft", "minimap", "zoomin", "zoomout", "pump",
                "shoo", "home", "gamesopen",
            },
            // Stijl en wereld worden tegen de meegegeven lijsten gecontroleerd.
            ["look.apply"] = System.Array.Empty<string>(),
            ["world.switch"] = System.Array.Empty<string>(),
        };

    /// <summary>Instellingen die een knop mag zetten.</summary>
    public static readonly IReadOnlySet<string> Bindings = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "quality.preset", "render.scale", "texture.quality", "view.distance", "view.auto",
        "view.far", "view.softEdges", "view.light", "view.fov", "ui.scale", "ui.contrast",
        "ui.motion", "ui.headbob", "mouse.rdp", "mouse.sensitivity", "theme", "camera.on",
        "camera.distance", "camera.shoulder", "crowd", "quality.window.shown", "screen.clean.on",
        "sound.master", "sound.music", "help.discovery", "hud.compass", "hud.essentials",
        "hud.inventory", "hud.quests", "hud.minimap", "hud.score", "hud.controlsHint", "time.part",
        "time.speed", "weather", "weather.lock", "players.local", "christmas",
        "christmas.snow", "christmas.lights",
    };

    /// <summary>True als <paramref name="condition"/> een gekende conditie is (voorloopteken
    /// <c>!</c> telt niet mee).</summary>
    public static bool IsCondition(string condition) =>
        Conditions.Contains(condition.StartsWith('!') ? condition[1..] : condition);

    /// <summary>Splitst een commando in naam en parameter: "pause.page:3" → ("pause.page", "3").</summary>
    public static (string Name, string Parameter) SplitCommand(string command)
    {
        // Only the first colon splits, so "look.apply:a:b" gives name "look.apply" and parameter
        // "a:b"; without a colon the parameter is empty.
        var colon = command.IndexOf(':');
        return colon < 0 ? (command, "") : (command[..colon], command[(colon + 1)..]);
    }

    /// <summary>Wat er niet klopt aan een commando, null als het goed is. <paramref name="lookIds"/>
    /// en <paramref name="worldIds"/> zeggen welke stijlen en werelden te kiezen zijn.</summary>
    public static string? CommandProblem(string command, IReadOnlySet<string> lookIds, IReadOnlySet<string> worldIds)
    {
        // A null or empty command is reported as a problem rather than passed to SplitCommand.
        if (string.IsNullOrEmpty(command))
        {
            return "no command";
        }
        var (name, parameter) = SplitCommand(command);
        if (!Commands.Contains(name))
        {
            return $"unknown command '{name}'";
        }
        // Commands outside ParameterCommands must have no parameter at all; even a trailing colon
        // as in "menu.open:" is accepted because the parameter is then empty.
        if (!ParameterCommands.TryGetValue(name, out var allowed))
        {
            return parameter.Length == 0 ? null : $"command '{name}' takes no parameter";
        }
        // Every command in ParameterCommands needs a non-empty parameter, including look.apply and
        // world.switch whose own lists are empty.
        if (parameter.Length == 0)
        {
            return $"command '{name}' needs a parameter";
        }
        // Een stijl of wereld is een keuze uit een lijst die de aanroeper meegeeft.
        if (name == "look.apply")
        {
            return lookIds.Contains(parameter) ? null : $"unknown look '{parameter}'";
        }
        if (name == "world.switch")
        {
            return worldIds.Contains(parameter) ? null : $"unknown world '{parameter}'";
        }
        // Comparison is ordinal and case-sensitive, so "pause.page:3" passes and "emote:Wave" does
        // not.
        return allowed.Contains(parameter) ? null : $"'{parameter}' is not a parameter of '{name}'";
    }

    /// <summary>Alle bekende actie-codes, alfabetisch — taalbestanden en testkaart verwijzen
    /// hiernaar zodat er niets dubbel staat.</summary>
    public static IEnumerable<string> AllCommandNames => Commands.OrderBy(c => c, System.StringComparer.Ordinal);
}
