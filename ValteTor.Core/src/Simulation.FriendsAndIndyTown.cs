/*
 * Gives the Heartlake friends and the canyon crew their spoken lines, builds the hints for
 * vehicles near the player, and runs the golden idol event with its rolling boulder. The two
 * dialogue methods filter actors by a job prefix, pick a per-job array, and index it by the line
 * counter plus the actor's name length, so actors sharing a job still say different lines at the
 * same moment. IndyIdol starts the boulder by setting _indyBoulder to zero. UpdateIndyBoulder then
 * advances it with each time step until it reaches IndyBoulderSeconds, and puts it back to -1, the
 * idle value both methods check.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>One line a friend says about where she is going or what she carries, or null
    /// for every other villager.</summary>
    private static string FriendsGoalLine(TownLifeGoal goal, int stage, bool carrying, int line, TownLifeActor actor)
    {
        // Only jobs starting with "vriend-" go on, with an ordinal match so culture settings
        // cannot change the result; every other villager gets null.
        if (!actor.Job.StartsWith("vriend-", StringComparison.Ordinal)) return null;
        string place = goal.Place;
        string pet = goal.Pet;
        // Stage 4 or carrying anything both count as coming back with goods, which swaps the
        // going-there lines for the loot lines; stage 3 only matters for the dog walker.
        bool withLoot = stage == 4 || carrying;
        bool atPlay = stage == 3;
        // For "vriend-hond" the loot test comes before atPlay, so a dog walker who is carrying
        // something at stage 3 still says the go-home lines.
        string[] pab = actor.Job switch
        {
            "vriend-donuts" => withLoot
                ? new[] { "Kijk, een doos vol donuts! Roze met sprinkels, de lekkerste van Heartlake.", "Mmm, de donuts zijn nog warm. Snel naar huis, voor mijn vriendinnen!" }
                : new[] { $"Ik ga donuts halen bij {place}! Daar staat een reuzendonut op het dak.", "Ruik je het al? Ze bakken de donuts daar elke ochtend vers." },
            "vriend-snoep" => withLoot
                ? new[] { "Mijn zakje zit vol snoep! Wil jij een aardbeien-snoepje?", "Niet alles in één keer opeten, zegt mijn moeder. Eentje per dag!" }
                : new[] { $"Ik ga naar {place} aan de Vriendenweg. Ik mag één zakje kiezen!", "Zuurstokken, lolly's, dropjes... wat zal ik vandaag eens nemen?" },
            "vriend-kapper" => withLoot
                ? new[] { "Kijk eens naar mijn nieuwe haar! Mooi roze, hè?", "Ik voel me net een filmster met dit kapsel." }
                : new[] { $"Ik ga naar {place} in de Hartenlaan. Vandaag wil ik eens een andere kleur haar!", "Zou roze haar mij staan? Wat denk jij?" },
            "vriend-cafe-bezoek" => withLoot
                ? new[] { "Een warme chocolademelk met een eenhoorn erop! Heerlijk.", "Het Eenhoorncafé is mijn lievelingscafé van heel Heartlake." }
                : new[] { $"Ik ga naar {place}. Daar hebben ze regenboog-milkshakes!", "Heb je de eenhoorn op het dak van het café al gezien?" },
            "vriend-puppy" => withLoot
                ? new[] { "Dit is mijn nieuwe puppy, Pluis! Is ze niet lief?", "Pluis loopt al heel netjes aan de lijn. Brave meid!" }
                : new[] { $"Ik breng bloemen naar dierenarts Sanne. Vandaag mag ik mijn puppy ophalen bij {place}!", "Ik heb al een mandje en een riempje voor mijn puppy. Spannend!" },
            "vriend-hond" => withLoot
                ? new[] { $"{pet} is moe van het snuffelen. We gaan naar huis!", $"Kom {pet}, naar huis. Daar staat je etensbak klaar." }
                : atPlay
                    ? new[] { $"Hier mag {pet} lekker snuffelen! Wat ruikt hij toch allemaal?", $"Kijk {pet} eens kwispelen. Dit is zijn lievelingsplek!" }
                    : new[] { $"Ik laat {pet} uit, we gaan naar {place}!", $"{pet} wil altijd naar {place}. Loop je mee?" },
            "vriend-school" => withLoot
                ? new[] { "School is uit! Zullen we naar het Hartenplein gaan?", "Ik heb vandaag een tekening van een eenhoorn gemaakt!" }
                : new[] { $"Ik ga naar {place}! Vandaag hebben we muziekles.", "De juf zegt dat we een toneelstuk gaan oefenen. Ik wil de prinses zijn!" },
            "vriend-diner" => withLoot
                ? new[] { "Klaar met werken! Het was heel druk in de diner.", "Vandaag heb ik wel honderd pannenkoeken gebakken. Nu lekker naar huis!" }
                : new[] { $"Ik werk in {place}. Daar maken we de lekkerste milkshakes van Heartlake!", "Ik moet opschieten, de diner gaat zo open!" },
            _ => null
        };
        // A "vriend-" job that is not in the switch falls to the default arm and also gets null.
        if (pab == null) return null;
        string pick = pab[(line + actor.Name.Length) % pab.Length];
        // Now and then a friend says her own name, so the players hear all five by name.
        if (line % 4 == 3 && Array.IndexOf(FriendsGirls, actor.Name) >= 0)
            pick = $"Ik ben {actor.Name}! Wij zijn de vijf beste vriendinnen van Heartlake. {pick}";
        return pick;
    }

    /// <summary>Starts the friends' concert and plays its melody; the line depends on whether
    /// anyone joined in.</summary>
    private string[] FriendsConcert()
    {
        // The count this returns only chooses the spoken line: more than zero gives the "everyone
        // dances" version, zero gives the invitation.
        int reached = World.StartFriendsConcert(9f);
        // Twelve notes in hertz, opening on 523.25 and closing an octave higher on 1046.50.
        PlayMelody(new float[] { 523.25f, 587.33f, 659.25f, 523.25f, 659.25f, 783.99f, 698.46f, 659.25f, 587.33f, 523.25f, 659.25f, 1046.50f });
        return reached > 0
            ? new[] { "Luister, mijn nieuwste liedje! La la laaa... kijk, iedereen danst mee!" }
            : new[] { "Luister, mijn nieuwste liedje! La la laaa... Dans je mee?" };
    }

    /// <summary>The hint for a vehicle standing still near the player: the horse can be ridden,
    /// the aircraft flown, the crane operated, and every other ride driven.</summary>
    private string TownVehicleHint(string name)
    {
        // Upper-cases only the first character, culture-invariantly, so "bus" becomes "Bus"; the
        // name must have at least one character or name[0] throws.
        string hero = char.ToUpperInvariant(name[0]) + name[1..];
        // The kind of ride is decided by the nearby building and vehicle fields, not by the name;
        // the checks run horse, aircraft, crane, and the first match wins, with everything else
        // treated as something to drive.
        if (World.IsRealTownHorse(_nearbyTownBuilding, _nearbyTownVehicle)) return "🐴 " + hero + "  ·  [X] Opstappen en rijden";
        if (World.IsRealTownAircraft(_nearbyTownBuilding, _nearbyTownVehicle)) return AircraftEmoji(name) + " " + hero + "  ·  [X] Instappen en zelf vliegen";
        if (World.IsRealTownCraneAt(_nearbyTownBuilding, _nearbyTownVehicle)) return "🏗\uFE0F " + hero + "  ·  [X] Instappen en bedienen";
        return TownVehicleEmoji(name) + " " + hero + "  ·  [X] Instappen en rijden";
    }

    private static string TownVehicleEmoji(string name) =>
        name.Contains("brandweer") ? "🚒" : name.Contains("politie") ? "🚓" : name.Contains("ambulance") ? "🚑"
        : name.Contains("bus") ? "🚌" : name.Contains("trekker") ? "🚜" : name.Contains("race") || name.Contains("kart") ? "🏎\uFE0F"
        : name.Contains("motor") || name.Contains("scooter") || name.Contains("quad") ? "🏍\uFE0F" : name.Contains("fiets") ? "🚲"
        : name.Contains("luchtballon") ? "🎈" : name.Contains("helikopter") ? "🚁" : name.Contains("vliegtuig") ? "✈\uFE0F"
        : name.Contains("boot") ? "⛵" : name.Contains("schip") ? "🚢" : name.Contains("vrachtwagen") || name.Contains("truck") || name.Contains("wagen") ? "🚚" : "🚗";

    /// <summary>
    /// Used only once the ride is known to be an aircraft, so anything that is not a balloon or
    /// helicopter shows the plane.
    /// </summary>
    private static string AircraftEmoji(string name) => name.Contains("luchtballon") ? "🎈" : name.Contains("helikopter") ? "🚁" : "✈\uFE0F";

    /// <summary>
    /// The name is inserted as given, without the capitalisation TownVehicleHint applies.
    /// </summary>
    private static string TownHorseMountMessage(string name) =>
        "🐴 Op " + name + "! W lopen · Shift+W draven · Spatie springen · A/D sturen · S stoppen · X afstappen";

    /// <summary>What a friend reads at one of Indy's place signs (Lezen); null away from a sign.</summary>
    private static TownSign? IndySignFor(string word) => word switch
    {
        "AVONTURENKLOOF" => new TownSign("🗺\uFE0F", "De Avonturenkloof", "Lezen", "info",
            "Welkom in de Avonturenkloof! Hier vind je de Tempel van de Gouden Afgod, een opgraving, een piramide, een sfinx, een touwbrug en een vliegveldje. Indiana Jones is er ook!"),
        "AFGOD" => new TownSign("🗿", "De Gouden Afgod", "Ruilen voor een zakje zand", "idol", ""),
        "OPGRAVING" => new TownSign("🏺", "Opgraving", "Voorzichtig graven", "discover",
            "Je veegt met een kwastje het zand weg... een gouden beker van duizend jaar oud! Wat een vondst!"),
        "TOUWBRUG" => new TownSign("🌉", "Touwbrug", "Lezen",
            "info", "De touwbrug wiebelt een beetje. Hou je goed vast aan het touw en loop rustig naar de overkant!"),
        "LANDINGSBAAN" => new TownSign("🛩\uFE0F", "Landingsbaan", "Lezen",
            "info", "Hier landen de avonturiers met hun vliegtuigjes. Druk X bij een vliegtuig om zelf te vliegen!"),
        _ => null
    };

    /// <summary>The golden idol: it gets swapped for a bag of sand and the boulder rolls.</summary>
    private void IndyIdol(int index, Vector3 at)
    {
        // A non-negative _indyBoulder means a roll is in progress; taking the idol again then only
        // shows a message and neither restarts the roll nor gives a star.
        if (_indyBoulder >= 0f)
        {
            LastCraft = "🗿 De kei rolt al! Kijk maar, langs de tempel naar beneden!";
            return;
        }
        // Add reports whether this index was new, so the star is given once; after the roll ends
        // the idol can be swapped again and the event replays without another star.
        bool first = _townTreasures.Add(index);
        if (first) Stars++;
        LastCraft = "🗿 Heel voorzichtig... je ruilt de gouden afgod voor een zakje zand. Rommel, rommel... DE KEI ROLT! Kijk, hij rolt over zijn baan langs de tempel naar beneden!" + (first ? " +1 ⭐" : "");
        PlayMelody(new float[] { 130.81f, 123.47f, 130.81f, 116.54f, 110f }); // low rumble, down to A2
        Sparkle(at, 10);
        // Set last, after the message, melody and sparkle; zero starts the clock that
        // UpdateIndyBoulder advances and also arms the guard above.
        _indyBoulder = 0f;
    }

    /// <summary>Rolls the Minecraft boulder from the gold idol down the kloof path, dust behind
    /// it; at the end it lands in a burst of sand and confetti.</summary>
    private void UpdateIndyBoulder(float dt)
    {
        // A negative value means no roll is active; a time step that is NaN, infinite, zero or
        // negative is ignored, so the clock only moves forward.
        if (_indyBoulder < 0f || !float.IsFinite(dt) || dt <= 0f) return;
        _indyBoulder += dt;
        var route = BrickRealTownPlan.IndyBoulder;
        var origin = new Vector3((float)BrickRealTownPlan.OriginX, 0f, (float)BrickRealTownPlan.OriginZ);
        // Route points are offsets from the plan origin; only the first and last (route[^1]) are
        // used for the path.
        Vector3 start = origin + route[0];
        Vector3 end = origin + route[^1];
        // s is time progress clamped to 1; squaring it makes the distance lag behind at first,
        // e.g. halfway through the time s = 0.5 and e = 0.25, a quarter of the way down.
        float s = MathF.Min(1f, _indyBoulder / IndyBoulderSeconds);
        float e = s * s; // starts slow at the ledge, speeds up going down
        // Straight from the top of the route to its end, a little above the ground.
        Vector3 pos = Vector3.Lerp(start, end, e) + Vector3.UnitY * 0.9f;
        if (s < 1f)
        {
            // The ring turns by 9 radians for each second of rolling.
            float spin = _indyBoulder * 9f;
            for (int i = 0; i < 10; i++)
            {
                // A ring of "blocks" spinning around the big one — it's tumbling down the path.
                float a = i * 0.628f + spin, y = i * 1.7f;
                // 0.628 is close to a tenth of a full turn, so the ten blocks go once around; the
                // steps of 1.7 in y scatter them up and down over a sphere flattened to 0.9 in
                // height.
                Vector3 c = new(MathF.Cos(a) * MathF.Cos(y), MathF.Sin(y) * 0.9f, MathF.Sin(a) * MathF.Cos(y));
                // Every third block (i = 0, 3, 6, 9) is drawn as bricks and the rest as stone, all
                // placed 0.65 from the centre.
                SpawnFx(pos + c * 0.65f, Vector3.Zero, 0.06f, 0.32f, i % 3 == 0 ? Tile.Bricks : Tile.Stone, 11f);
            }
            // On about half the updates a sand puff drops below the boulder, drifting up to 0.6
            // sideways and rising at 0.6 to 1.6.
            if (FxRand() < 0.5f) SpawnFx(pos - Vector3.UnitY * 0.7f, new Vector3((FxRand() - 0.5f) * 1.2f, 0.6f + FxRand(), (FxRand() - 0.5f) * 1.2f), 1.2f, 0.22f + FxRand() * 0.12f, Tile.Sand, 9f);
            // Returning here keeps the landing code from running until s reaches 1.
            return;
        }
        // Reset before the landing effects so the finish runs only once; the next update stops at
        // the guard, and the idol can be swapped again.
        _indyBoulder = -1f;
        // Splash of sand where it comes to rest, and the whole kloof cheers.
        for (int i = 0; i < 24; i++)
            SpawnFx(end + new Vector3((FxRand() - 0.5f) * 2f, 0.3f, (FxRand() - 0.5f) * 2f), new Vector3((FxRand() - 0.5f) * 3f, 1.5f + FxRand() * 2f, (FxRand() - 0.5f) * 3f), 1.6f + FxRand(), 0.25f + FxRand() * 0.15f, Tile.Sand, 8f);
        LastCraft = "🎉 Plof! De kei rolt in de zandbak en ligt stil. Iedereen is veilig. Hoera! Je bent een echte avonturier!";
        PlayMelody(new float[] { 523.25f, 659.25f, 783.99f, 1046.50f, 783.99f, 1046.50f }); // C5→C6 hurray
        // The landing happens at the route's last point, not at the boulder's raised drawing
        // position.
        Confetti(end + Vector3.UnitY, 30);
    }

    /// <summary>What the Avonturenkloof crew says at the moment; null for every other actor.</summary>
    private string IndyLifeLine(TownLifeActor actor, int line, int local)
    {
        // Same prefix filter as the friends' lines: only "indy-" jobs speak here, and everyone
        // else gets null.
        if (!actor.Job.StartsWith("indy-", StringComparison.Ordinal)) return null;
        // On every fourth line (1, 5, 9, …) the weather and the hour may take over; rain is
        // checked first, so on a rainy evening the shelter line wins.
        if (line % 4 == 1)
        {
            if (Weather.State == ValteTor.Core.Weather.Kind.Rain) return "Regen in de kloof! Gauw schuilen in de tempel, daar blijf je droog.";
            // Only the fractional part of Time.Day counts, e.g. 3.8 gives 0.8, which is past 0.74
            // and brings the torch line.
            if (Time.Day - MathF.Floor(Time.Day) > 0.74f) return "Het wordt donker. Gelukkig hebben we fakkels! Morgen gaan we verder met zoeken.";
        }
        // An "indy-" job not listed below gets a single welcome line, so the modulo below always
        // has at least one entry.
        string[] lines = actor.Job switch
        {
            "indy-indy" => new[] { "Ik zoek de gouden afgod! Pas op voor de rollende kei!", "Slangen... waarom moeten het altijd slangen zijn? Gelukkig zijn deze van LEGO!", "Mijn hoed raak ik nooit kwijt. Nooit!", "In de tempel ligt de gouden afgod. Ruil hem voor een zakje zand... als je durft! Druk X bij de afgod.", "Een echte avonturier is nieuwsgierig, maar ook voorzichtig. En hij heeft altijd zijn hoed op!", "Kom je mee? Over de touwbrug naar de piramide!" },
            "indy-marion" => new[] { "Ik ben Marion. Ik ben niet bang, hoor! Nou ja... een klein beetje voor slangen.", "Indy is weer eens zijn hoed aan het zoeken. Hij ligt gewoon op zijn hoofd!", "Heb je de sfinx al gezien? Hij is zo groot als een huis!", "Aan de overkant van de touwbrug staat een piramide. Ga maar kijken!" },
            "indy-shortround" => new[] { "Hé dokter Jones! Wacht op mij!", "Ik ben Short Round! Ik rij de jeep... als ik bij de pedalen kan.", "Wie het eerst bij de touwbrug is! Klaar? Af!", "Er staan jeeps bij het kamp. Druk X en rij een rondje!" },
            "indy-sallah" => new[] { "Ik ben Sallah, de beste gids van de woestijn! Volg mij maar.", "In het kamp maken we 's avonds een kampvuur. Iedereen zingt mee!", "Op de opgraving vinden ze elke dag iets nieuws: potten, bekers, munten!", "Wist je dat de piramide een geheime kamer heeft?" },
            "indy-johnny" => new[] { "Hallo! Ik ben Johnny Thunder, avonturier! Ik heb al op elk eiland gezocht.", "Mijn vliegtuigje staat op de landingsbaan. Vlieg je een rondje mee?", "Een echte avonturier neemt altijd een kaart, een touw en een boterham mee.", "Op de rivier ligt een junglebootje. Hoor je de krokodil? Hij is heel lief, hoor!" },
            "indy-jake" => new[] { "Ik ben Jake Raines. Ik zoek de verloren schatten van de farao's!", "De sfinx bewaakt de schatkamer. Maar hij is van steen, dus hij doet niks!", "In de piramide is een grafkamer met een gouden masker. Ga maar kijken!", "Bij de cobratempel staat Helena. Zij weet alles van oude tempels." },
            "indy-henry" => new[] { "Junior! Eh... o, jij bent het. Hallo! Ik ben Henry Jones, de vader van Indy.", "Kijk, een stenen hoofd van wel duizend jaar oud! Met een kwastje vegen we het schoon.", "Graven doe je heel voorzichtig. Elk scherfje is een stukje van het verhaal.", "In mijn notitieboekje staat waar de gouden afgod ligt. In de tempel, natuurlijk!" },
            "indy-hale" => new[] { "Ik ben professor Hale. Deze piramide is wel vierduizend jaar oud!", "Binnen in de piramide zijn trappen en een grafkamer. Kijk maar rond!", "Lees jij ook graag over Egypte? De farao's bouwden de grootste piramides van de wereld." },
            "indy-mutt" => new[] { "Hé! Ik ben Mutt. Mooie motor, hè? Je mag er best op rijden: druk X!", "Ik kam mijn haar altijd even voor een avontuur. Je moet er netjes uitzien!", "Indy is mijn vader, wist je dat? Hij heeft me alles over avonturen geleerd." },
            "indy-piloot" => new[] { "Ik ben Jock, de piloot! Mijn dubbeldekker staat klaar. Stap maar in: druk X bij het vliegtuig!", "Vliegen boven de canyon is het allermooiste. Je ziet de rivier van bovenaf kronkelen!", "Houd je hoed vast, het waait op de landingsbaan! Kijk maar naar de windzak." },
            "indy-helena" => new[] { "Ik ben Helena. Dit is de tempel van de cobra. Hij is van steen, hoor, hij bijt niet!", "Oude tempels vertellen verhalen. Je moet alleen goed kijken naar de tekens.", "De piramide, de sfinx en de cobratempel: wat een avontuur in één kloof!" },
            "indy-brug" => new[] { "Ik ben Lotte! Ik ben al drie keer over de touwbrug gelopen. Hij wiebelt zo leuk!", "Kijk, onder de brug stroomt de rivier. Er zwemmen visjes in!", "Later word ik ook avonturier, net als Indy. Ik heb al een helm!" },
            "indy-tempel" => new[] { "Welkom bij de Tempel van de Gouden Afgod! Binnen is het een beetje donker, maar er branden fakkels.", "Loop maar naar binnen. Achterin, op de sokkel, staat de gouden afgod. Druk X bij de afgod!", "Pas op voor de tegels op de vloer... grapje! Er gebeurt niks. Alleen bij de afgod... dan rolt de kei!", "Zie je de kei bovenop de baan naast de tempel? Die rolt naar beneden als iemand de afgod pakt!" },
            _ => new[] { "Welkom in de Avonturenkloof!" }
        };
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    /// <summary>
    /// Readable from outside, but only this class can change it.
    /// </summary>
    public int TownTreats { get; private set; }

    /// <summary>
    /// Readable from outside, but only this class can change it.
    /// </summary>
    public int TownGamesWon { get; private set; }
}
