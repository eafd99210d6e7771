/*
 * Runs the town lifts each frame and the player's dealings with them. It collects the foot
 * positions of local and remote players, lets World advance the lifts, lifts standing players by
 * the carry offset, then drains lift arrivals to play a ding and show the stop. X near a lift
 * either calls the car or steps through stops, and TownLiftHint shows matching HUD text. The same
 * class also holds a lazily built living-district sign table, a repeating four-step moon-base
 * mission cycle that pays a star per mission, chatter for moon and Ninjago actors, and the Ninjago
 * gong.
 */
using System.Numerics;

namespace ValteTor.Core;

// ================================================================== SIMULATION
public sealed partial class Simulation
{
    /// <summary>
    /// Order matters: World must see this frame's positions before carry offsets are read, and
    /// carry is applied before arrivals are checked, so arrival tests use the lifted positions.
    /// </summary>
    private void UpdateRealTownLifts(float dt)
    {
        // With rides off or no lifts, nothing runs: no carry, no arrival sound, and queued
        // arrivals stay untaken.
        if (!World.RealTownRidesActive || World.RealTownLiftCount == 0) return;
        int count = 0;
        // _liftPeople is a field kept across frames and only ever grows: when count reaches its
        // length the array is doubled, so a steady crowd causes no new allocation.
        void Add(Vector3 feet) { if (count == _liftPeople.Length) System.Array.Resize(ref _liftPeople, count * 2); _liftPeople[count++] = feet; }
        // Local players 1 to 4 count only when active and not riding a town ride; remote players
        // below are added without that check.
        for (int p = 1; p <= 4; p++) if (IsLocalPlayerActive(p) && !World.IsRidingRealTownRide(p)) Add(LocalPlayer(p).Position);
        if (RemotePlayers != null) foreach (var pl in RemotePlayers) Add(pl.Pos);
        // Only the first count slots go to World; older entries past count are left over from
        // earlier frames and ignored.
        World.UpdateRealTownLifts(dt, _liftPeople.AsSpan(0, count));
        // Riders near a lift floor come along with the lifts (not while flying or riding).
        for (int p = 1; p <= 4; p++)
        {
            if (!IsLocalPlayerActive(p)) continue;
            var pl = LocalPlayer(p);
            // Flying players and ride passengers are never carried, even when their position lies
            // over a lift floor.
            if (pl.Flying || World.IsRidingRealTownRide(p)) continue;
            // A zero carry means the player is not on a moving floor; any other value, up or down,
            // is added straight to Y.
            float carry = World.RealTownLiftCarry(pl.Position);
            if (carry != 0f)
            {
                pl.Position = pl.Position with { Y = pl.Position.Y + carry };
                // Only a downward speed is cleared, so the player stops moving down against the
                // floor, while an upward jump speed is kept.
                if (pl.Velocity.Y < 0f) pl.Velocity = pl.Velocity with { Y = 0f };
                var pr = Planetary;
                // With Planetary null, pr?.Actor(p).Mounted is null, which is not equal to false,
                // so the pose step is skipped with no null check needed.
                if (pr?.Actor(p).Mounted == false && pr.Actor(p).IsLegacyCompatible && !LegacyPlanetaryVehicle(p))
                {
                    pr.AdoptCompatibilityPose(p, false);
                }
            }
        }
        // Each call takes one queued (lift, stop) arrival; the loop empties the queue every frame
        // even when nobody is near.
        while (World.TakeRealTownLiftArrival(out int lift, out int stop))
        {
            Vector3 floorAt = World.RealTownLiftAt(lift).Foot;
            bool aboard = false, waiting = false;
            for (int p = 1; p <= 4; p++)
            {
                if (!IsLocalPlayerActive(p)) continue;
                var here = LocalPlayer(p).Position;
                // A player inside this very lift is aboard; anyone else, including someone inside
                // another lift, counts as waiting when within 6 units of this car's floor.
                if (World.TryFindRealTownLift(here, out int l, out bool inside, out _) && l == lift && inside) aboard = true;
                else if (Vector3.Distance(here, floorAt) < 6f) waiting = true;
            }
            // Arrivals with no local player aboard or waiting stay silent; remote players are
            // never tested here.
            if (!aboard && !waiting) continue;
            // Waiting players hear the ding as well, but only players aboard get a message.
            PlayMelody(new[] { 1318.51f, 1046.50f });    // the soft "ding" of a lift
            // The roof text needs both the last stop index and the name "het dak": a lift with 3
            // stops arriving at stop 2 named "het dak" gives the view line, while any other stop
            // gives its capitalised name.
            if (aboard) LastCraft = World.RealTownLiftStops(lift) - 1 == stop && World.RealTownLiftStopName(lift, stop) == "het dak"
                ? "🛗 Pling! Het dak. Wat een uitzicht over Steentjesstad!"
                : $"🛗 Pling! {Capital(World.RealTownLiftStopName(lift, stop))}.";
        }
    }

    /// <summary>
    /// Upper-cases only the first character with invariant rules and leaves the rest: "begane
    /// grond" becomes "Begane grond"; an empty string is returned as is.
    /// </summary>
    static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>A riding lift this avatar can call or board, when it isn't flying, riding or seated.</summary>
    private bool NearbyTownLift(int local, out int lift, out bool inside, out int stop)
    {
        // The outs are set before any early return, so a false result always comes with lift -1,
        // inside false and stop -1.
        lift = -1; inside = false; stop = -1;
        if (!World.RealTownRidesActive || World.RealTownLiftCount == 0) return false;
        var player = PlayerByIndex(local);
        // Any one of these states rules a lift out: flying, theme-park ride, figure car, local
        // vehicle, seat, town vehicle or town ride.
        if (player.Flying || IsThemeParkRider(local) || FigureCarForLocal(local) >= 0 ||
            LocalVehicleIndex(local) >= 0 || IsLocalPlayerSeated(local) || InTownVehicleFor(local) ||
            World.IsRidingRealTownRide(local)) return false;
        return World.TryFindRealTownLift(player.Position, out lift, out inside, out stop);
    }

    /// <summary>The HUD line when the player's avatar stands near a riding lift:
    /// X calls the car, or picks the stop once inside.</summary>
    public string? TownLiftHint(int local)
    {
        if (!NearbyTownLift(local, out int lift, out bool inside, out int stop)) return null;
        // here is the car's current stop, target its set destination, pick a stop chosen but not
        // yet confirmed, and door how far the doors stand open.
        var (here, target, pick, door) = World.RealTownLiftState(lift);
        if (inside)
        {
            // Inside, a pending pick wins over the target, and the target over the idle line; a
            // negative here is shown as stop 0.
            if (pick >= 0) return $"🛗 Lift naar {World.RealTownLiftStopName(lift, pick)}  ·  [X] verder kiezen";
            if (target >= 0) return $"🛗 Lift naar {World.RealTownLiftStopName(lift, target)}  ·  [X] andere verdieping";
            return $"🛗 Lift  ·  {Capital(World.RealTownLiftStopName(lift, Math.Max(0, here)))}  ·  [X] kies een verdieping";
        }
        // From outside, "step in" shows only when the car is at the player's own stop, has no
        // target and its doors are more than half open.
        if (here == stop && target < 0 && door > 0.5f) return "🛗 Lift  ·  stap maar in!  ·  [X] deuren open houden";
        return "🛗 Lift  ·  [X] roepen";
    }

    /// <summary>X near a riding lift: call the car from outside, or pick the stop inside.</summary>
    private bool HandleTownLiftFrame(int local, ref FrameInput frame)
    {
        // Without an X press or a usable lift, frame is left untouched and false lets other
        // handlers take the press.
        if (!frame.MountToggle || !NearbyTownLift(local, out int lift, out bool inside, out int stop)) return false;
        // Clearing MountToggle uses up the press, so code reading frame after this sees no X for
        // this frame.
        frame.MountToggle = false;
        if (inside)
        {
            // Each X inside moves to the stop World gives as the next pick, so repeated presses
            // step through the floors one at a time.
            int chosen = World.NextRealTownLiftPick(lift);
            World.PickRealTownLiftStop(lift, chosen);
            LastCraft = "🛗 Lift naar " + World.RealTownLiftStopName(lift, chosen);
            PlayMelody(new[] { 880f });
            return true;
        }
        // World's result picks the feedback: true gives the doors-open line with the higher
        // 1046.50 Hz tone, false the "lift is coming" line with 880 Hz.
        bool underway = World.CallRealTownLift(lift, stop);
        LastCraft = underway ? "🛗 Pling! De deuren gaan open. Stap maar in!" : "🛗 Je drukt op de knop. De lift komt eraan!";
        PlayMelody(new[] { underway ? 1046.50f : 880f });
        return true;
    }

    /// <summary>
    /// Keys use ordinal comparison, so a lookup must match case and characters exactly.
    /// </summary>
    static IReadOnlyDictionary<string, TownSign> BuildLivingDistrictSigns()
    {
        var signs = new Dictionary<string, TownSign>(StringComparer.Ordinal);
        AddLivingDistrictSigns(signs);
        return signs;
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated key, so every key added here must be new. The last
    /// argument varies by kind: a full message for music, discover, story, stars and info, a short
    /// noun phrase for drink and treasure, and empty for book and fountain.
    /// </summary>
    static void AddLivingDistrictSigns(Dictionary<string, TownSign> signs)
    {
        signs.Add("LIVING_GARDEN_4", new TownSign("📖", "Het open sprookjesboek", "Een verhaaltje lezen", "book", ""));
        signs.Add("LIVING_GARDEN_8", new TownSign("🎵", "De kleine tuinmuziekdoos", "Aan het sleuteltje draaien", "music", "Je draait aan de kleine muziekdoos. Een vrolijk melodietje klinkt tussen de bomen!"));
        signs.Add("LIVING_GARDEN_12", new TownSign("⛲", "De fonkelende wensput", "Een wens doen", "fountain", ""));
        signs.Add("LIVING_GARDEN_16", new TownSign("🍋", "Een beker limonade", "Een slok nemen", "drink", "beker frisse citroenlimonade"));
        signs.Add("LIVING_GARDEN_20", new TownSign("✨", "Het geheime tuinmedaillon", "Het geheim bekijken", "discover",
            "Je ontdekt een glanzend tuinmedaillon. Op de achterkant staat een piepkleine ster. Een geheim voor echte speurders!"));
        signs.Add("LIVING_GARDEN_24", new TownSign("💰", "Een verstopte verhalenschat", "De kist openen", "treasure", "gouden munten"));
        signs.Add("LIVING_GARDEN_28", new TownSign("📖", "Het open sprookjesboek", "Een verhaaltje lezen", "book", ""));
        signs.Add("LIVING_GARDEN_32", new TownSign("🎵", "De kleine tuinmuziekdoos", "Aan het sleuteltje draaien", "music", "Je draait aan de kleine muziekdoos. Een vrolijk melodietje klinkt tussen de bomen!"));
        signs.Add("LIVING_GARDEN_36", new TownSign("⛲", "De fonkelende wensput", "Een wens doen", "fountain", ""));
        signs.Add("LIVING_GARDEN_40", new TownSign("🍋", "Een beker limonade", "Een slok nemen", "drink", "beker frisse citroenlimonade"));
        signs.Add("LIVING_GARDEN_44", new TownSign("✨", "Het geheime tuinmedaillon", "Het geheim bekijken", "discover",
            "Je ontdekt een glanzend tuinmedaillon. Op de achterkant staat een piepkleine ster. Een geheim voor echte speurders!"));
        signs.Add("LIVING_GARDEN_48", new TownSign("💰", "Een verstopte verhalenschat", "De kist openen", "treasure", "gouden munten"));
        signs.Add("LIVING_GARDEN_52", new TownSign("📖", "Het open sprookjesboek", "Een verhaaltje lezen", "book", ""));
        signs.Add("LIVING_GARDEN_60", new TownSign("⛲", "De fonkelende wensput", "Een wens doen", "fountain", ""));
        signs.Add("LIVING_GARDEN_64", new TownSign("🍋", "Een beker limonade", "Een slok nemen", "drink", "beker frisse citroenlimonade"));
        signs.Add("LIVING_GARDEN_68", new TownSign("✨", "Het geheime tuinmedaillon", "Het geheim bekijken", "discover",
            "Je ontdekt een glanzend tuinmedaillon. Op de achterkant staat een piepkleine ster. Een geheim voor echte speurders!"));
        signs.Add("LIVING_GARDEN_72", new TownSign("💰", "Een verstopte verhalenschat", "De kist openen", "treasure", "gouden munten"));
        signs.Add("LIVING_GARDEN_76", new TownSign("📖", "Het open sprookjesboek", "Een verhaaltje lezen", "book", ""));
        signs.Add("LIVING_GARDEN_80", new TownSign("🎵", "De kleine tuinmuziekdoos", "Aan het sleuteltje draaien", "music", "Je draait aan de kleine muziekdoos. Een vrolijk melodietje klinkt tussen de bomen!"));
        signs.Add("LIVING_GARDEN_84", new TownSign("⛲", "De fonkelende wensput", "Een wens doen", "fountain", ""));
        signs.Add("LIVING_HP_BOOKS", new TownSign("📖", "Boekenmarkt", "Een verhaaltje lezen", "story",
            "Het boek valt open bij een getekende kaart van de buurt: de boekenmarkt, het stationsplein en de kronkelroute naar het kasteel."));
        signs.Add("LIVING_HP_LUMOS", new TownSign("🪄", "Lichtwerkplaats", "Het lichtje proberen", "stars",
            "Je tikt op het kleine lampje. Een wolkje glitters wijst de weg naar het bankhof en verdwijnt weer tussen de bomen."));
        signs.Add("LIVING_HP_TEA", new TownSign("☕", "Theekraam", "Een slok nemen", "drink", "beker warme kruidenthee"));
        signs.Add("LIVING_HP_OWLPOST", new TownSign("✨", "Uilenpost", "De post bekijken", "discover",
            "Onder het uilenluikje ligt een briefje: neem de tijd voor een rondje door de boomgaard. Nora houdt de post hier in de gaten."));
        signs.Add("LIVING_HP_RUIN", new TownSign("💰", "De fonkelsteenruïne", "De kist openen", "treasure", "kleine glanzende fonkelstenen"));
        signs.Add("LIVING_HP_DRYBRIDGE", new TownSign("🪧", "De droge bosbeek", "Lezen", "info",
            "Deze oude stenen beek staat droog. Je kunt over het houten bruggetje naar het kasteelbos; kijk tussen de bomen door naar de torens."));
    }

    /// <summary>
    /// Unknown words give null; the first call builds the table through the Lazy below.
    /// </summary>
    static TownSign? LivingDistrictSignFor(string word) => LivingDistrictSigns.Value.TryGetValue(word, out var sign) ? sign : null;
    /// <summary>
    /// The Lazy builds the dictionary once on the first read of Value, and every later call shares
    /// that instance.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, TownSign>> LivingDistrictSigns = new(BuildLivingDistrictSigns);

    /// <summary>
    /// Moon-base missions handed out in turn: what Commander Nova asks, the moon-place key where it
    /// is done and the line shown when it is done.
    /// </summary>
    static readonly MoonMissionStep[] MoonMissions =
    [
        new("RADAR", "Luister of de radar nog signalen van de aarde opvangt. Loop naar de RADAR!", "📡 Piep piep! De radar vangt de aarde weer op."),
        new("MAANSTENEN", "We hebben maanstenen nodig voor het lab. Pak er een bij de MAANSTENEN!", "🪨 Een echte maansteen! Het lab is er blij mee."),
        new("ZONNEPANELEN", "Er ligt stof op de zonnepanelen. Poets ze schoon bij de ZONNEPANELEN!", "☀️ Blinkend schoon! De basis heeft weer volop stroom."),
        new("LANDINGSPLAATS", "Er komt een raket aan. Controleer de lichten op de LANDINGSPLAATS!", "🛬 Alle lichten branden. De raket kan veilig landen."),
    ];

    /// <summary>
    /// Counts finished moon missions and is never lowered here; it chooses the next mission and
    /// feeds the commander's praise line.
    /// </summary>
    public int MoonMissionsDone { get; private set; }

    /// <summary>
    /// Each moon-place sign carries its own key as the last argument, the same string as the Place
    /// of the matching MoonMissions entry, and words not listed give null.
    /// </summary>
    private static TownSign? MoonSignFor(string word) => word switch
    {
        "MAANBASIS" => new TownSign("🌙", "Maanbasis Beta", "Lezen", "info", "Welkom op Maanbasis Beta! Pas op, hier spring je heel hoog! Bij het MISSIE-bord voor de commandopost krijg je een missie, en in de rovergarage staan maanwagens: druk X om er een te besturen."),
        "MISSIE" => new TownSign("🚀", "Missiebord", "Een missie!", "moon-mission", ""),
        "RADAR" => new TownSign("📡", "Radar", "Luisteren", "moon-place", "RADAR"),
        "MAANSTENEN" => new TownSign("🪨", "Maanstenen", "Een steen pakken", "moon-place", "MAANSTENEN"),
        "ZONNEPANELEN" => new TownSign("☀️", "Zonnepanelen", "Poetsen", "moon-place", "ZONNEPANELEN"),
        "LANDINGSPLAATS" => new TownSign("🛬", "Landingsplaats", "De lichten controleren", "moon-place", "LANDINGSPLAATS"),
        _ => null,
    };

    private void GiveMoonMission(Vector3 at)
    {
        // -1 means no mission is active. A new one is picked only then, as done count modulo 4:
        // with 5 done the board hands out index 1, MAANSTENEN. Asking again while one is active
        // repeats the same mission.
        if (MoonMission < 0) MoonMission = MoonMissionsDone % MoonMissions.Length;
        LastCraft = "🚀 Commandant Nova: " + MoonMissions[MoonMission].Ask;
        PlayMelody(new[] { 523.25f, 659.25f, 783.99f });
        Sparkle(at, 10);
    }

    private void VisitMoonPlace(string place, Vector3 at)
    {
        // Only the place of the active mission finishes it; every other visit falls to the else
        // branch with info text.
        if (MoonMission >= 0 && MoonMissions[MoonMission].Place == place)
        {
            MoonMissionsDone++;
            MoonMission = -1;
            Stars++;
            // A lap is complete whenever the done count is a multiple of 4, so the astronaut
            // praise and the larger confetti burst of 64 come after every fourth mission.
            bool lap = MoonMissionsDone % MoonMissions.Length == 0;
            // (MoonMissionsDone - 1) modulo 4 is the index handed out when the count was one
            // lower: going from 3 to 4 done gives index 3, LANDINGSPLAATS, and with lap true the
            // full-lap text.
            LastCraft = MoonMissions[(MoonMissionsDone - 1) % MoonMissions.Length].Done + " +1 ⭐" + (lap ? " Alle missies gedaan: jij bent een echte maanastronaut! 🧑‍🚀🎉" : " Haal je volgende missie bij het MISSIE-bord.");
            PlayMelody(new[] { 523.25f, 659.25f, 783.99f, 1046.50f, 783.99f, 1046.50f, 1318.51f });
            Confetti(at, lap ? 64 : 40);
        }
        else
        {
            // Any place besides the three named ones, LANDINGSPLAATS included, gets the
            // landing-pad text through the default arm.
            LastCraft = place switch
            {
                "RADAR" => "📡 De grote schotel luistert naar de aarde en de sterren. Bliep... Haal een missie bij het MISSIE-bord!",
                "MAANSTENEN" => "🪨 Grijze maanstenen, en hier en daar een glinsterend kristal. Haal een missie bij het MISSIE-bord!",
                "ZONNEPANELEN" => "☀️ De zonnepanelen vangen het zonlicht en maken stroom voor de hele basis.",
                _ => "🛬 Hier landen de raketten. Rem goed af en land rustig rechtop in de gele ring!",
            };
            PlayMelody(new[] { 659.25f, 880f });
            Sparkle(at, 6);
        }
    }

    private string? MoonLifeLine(TownLifeActor actor, int line, int local)
    {
        // Actors without the "maan-" job prefix get null, so callers can try another line source.
        if (!actor.Job.StartsWith("maan-", StringComparison.Ordinal)) return null;
        var lines = actor.Job switch
        {
            "maan-commandant" => new[] { "Welkom op Maanbasis Beta! Pas op, hier spring je heel hoog!", "Ik ben commandant Nova. Wil je een missie? Druk X bij het MISSIE-bord naast me!", MoonMissionsDone <= 0 ? "Op de maan weeg je veel minder dan op aarde. Spring maar eens!" : $"Je hebt al {MoonMissionsDone} {(MoonMissionsDone == 1 ? "missie" : "missies")} gedaan. Wat een kanjer!", "Achter de commandopost staat de radar. Die luistert naar de aarde!" },
            "maan-piloot" => new[] { "Ik ben Sterre, de piloot. Raketten landen hier in de gele ring van de landingsplaats.", "Remmen, remmen... en rustig rechtop landen. Zo doe je dat!", "Daar staat de Galaxy Explorer. Mooi blauw met grijs, hè?", "Vanaf de maan zie je duizenden sterren. Er is hier geen lucht, dus ze twinkelen niet!" },
            "maan-radar" => new[] { "Bas hier, van de radar. Bliep... bliep... Ik luister naar de aarde!", "De grote schotel draait naar de sterren. Soms hoor ik een berichtje!", "Heb je een missie? Misschien moet je wel naar de radar!" },
            "maan-geoloog" => new[] { "Ik ben Fien, de geoloog. Ik onderzoek maanstenen!", "Kijk, in deze steen zit een blauw kristal. Wat glinstert hij mooi!", "Maanstof is grijs en heel fijn, net poedersuiker. Maar niet opeten, hoor!" },
            "maan-monteur" => new[] { "Ik ben Mo, de monteur. Ik repareer de maanwagens.", "In de rovergarage staan drie maanwagens. Druk X bij een wagen en rij een rondje!", "De Mobile Lab is mijn lievelingswagen: een heel laboratorium op wielen!" },
            "maan-bram" => new[] { "Hoi! Ik ben Bram. Ik maak een wandeling over de basis.", "Hop, hop, hop! Op de maan loop je een beetje huppelend.", "Ik ga zo naar de commandopost. Daar staan de computers!" },
            "maan-lieke" => new[] { "Hallo! Ik ben Lieke. Ik ga even naar de zonnepanelen kijken.", "Achter de basis staan de ruimteschepen klaar. Ze zijn blauw met gele ramen!", "Weet je wat ik het leukst vind? Heel hoog springen. Probeer het maar!" },
            "maan-jip" => new[] { "Hé! Ik ben Jip. Ik doe de ronde langs alle lampen van de basis.", "Als de zon ondergaat, gaan alle lampjes van de basis aan. Zo mooi!", "Op de maan is het heel stil. Er is geen lucht, dus ook geen wind!" },
            _ => new[] { "Welkom op Maanbasis Beta!" },
        };
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    private string? NinjagoLifeLine(TownLifeActor actor, int line)
    {
        // Only "ninja-" jobs are answered here; others get null.
        if (!actor.Job.StartsWith("ninja-", StringComparison.Ordinal)) return null;
        // On every fourth line (line % 4 == 1) weather and evening remarks come first: rain before
        // snow, then evening. When none applies, the normal job lines below are used.
        if (line % 4 == 1)
        {
            if (Weather.State == Weather.Kind.Rain) return "Regen in Ninjago City! Kom schuilen onder de dakjes, daar hangen de lantaarns.";
            if (Weather.State == Weather.Kind.Snow) return "Sneeuw op de pagodedaken... wat is Ninjago City dan mooi!";
            // Day minus its floor is the fraction of the current day: with Day 3.8 it is 0.8,
            // above 0.72, so the lantern line is shown.
            if (Time.Day - MathF.Floor(Time.Day) > 0.72f) return "Kijk, de rode lantaarns gaan aan! 's Avonds glimt de hele stad.";
        }
        // ninja-ninja lines are picked by the actor's name as well as by job; unknown names and
        // unknown jobs fall back to a single line.
        var lines = actor.Job switch
        {
            "ninja-ninja" => actor.Name switch
            {
                "Kai" => new[] { "Ik ben Kai, meester van het vuur! Hier gebruik ik het alleen om mijn noedels warm te maken.", "Sla de gong op het plein, dan doen we spinjitzu! Wiiieee!", "Mijn zus Nya is de snelste op het water. Ik ben de snelste op de Marktstraat!" },
                "Jay" => new[] { "Hoi! Ik ben Jay, meester van de bliksem. Zzzap! Grapje, ik doe niks.", "Heb je de Destiny's Bounty in de haven gezien? Daar woonden we vroeger op!", "Ik heb een vlieger gekocht bij het vliegerwinkeltje. Hij lijkt op een draak!" },
                "Zane" => new[] { "Goedendag. Ik ben Zane, meester van het ijs. Er zijn zes rode bruggen in de stad: ik heb ze allemaal geteld.", "Volgens mijn berekening is het plein de beste plek om de gong te slaan.", "Ik ben een robot, maar ik hou toch van kersenbloesem." },
                "Cole" => new[] { "Ik ben Cole, meester van de aarde. En meester van het taarten eten!", "Ik loop graag langs de haven. Daar ruikt het naar zee en vis.", "Bij de vishal hebben ze verse vis. Ik neem liever een taartje." },
                "Lloyd" => new[] { "Hoi! Ik ben Lloyd, de groene ninja. Welkom in onze stad!", "Sla de grote gong in het paviljoen. Dan doen alle ninja spinjitzu!", "Meester Wu zegt: een echte ninja helpt altijd anderen. Zullen we samen iemand helpen?" },
                "Nya" => new[] { "Ik ben Nya, meester van het water. Ik hou van de grachten!", "Met een bootje kun je door de grachten varen. Druk X bij een boot!", "Kijk naar de sampans: de bootslieden dragen strohoeden tegen de zon." },
                "Pixal" => new[] { "Hallo, ik ben Pixal. Ik scan de stad... alles is veilig en vrolijk!", "In de stille tuin achter de stadstoren is het heel rustig. Mooi, hè?", "De tempel heeft drie daken boven elkaar. Tel ze maar!" },
                _ => new[] { "Ninjaaa-go!" },
            },
            "ninja-wu" => new[] { "Ah, een jonge leerling. Een kopje thee? In het theehuis is de thee het lekkerst.", "Geduld is de kracht van een ninja. En een goed glas thee.", "In de dojo leren de ninja spinjitzu. Draaien, draaien... en nooit duizelig worden!", "Een boom met diepe wortels valt niet om in de wind. Onthoud dat, kleine ninja." },
            "ninja-kid" => new[] { "Ninjaaa-go! Ik word later ook een ninja!", "Heb jij de gong al geslagen? Dan gaan de ninja draaien als een tol!", "In de noedelbar hebben ze een reuzenkom noedels op het dak!", "Ik heb een rode lantaarn gekocht op de markt. Vanavond gaat hij aan!" },
            "ninja-dareth" => new[] { "Ik ben Dareth, de bruine ninja! Nou ja... bijna een ninja.", "Hi-ya! Zag je dat? Mijn snelste trap! Oeps, bijna omgevallen.", "Ik geef les in de dojo. Nou, ik veeg vooral de vloer." },
            "ninja-tourist" => new[] { "Wat een stad! Torens op torens, en overal lantaarns. Klik, een foto!", "Weet jij waar het theehuis is? Ik wil groene thee proeven.", "We zijn met de boot door de grachten gevaren. Prachtig!" },
            "ninja-folk" => new[] { "Welkom in Ninjago City! Proef de noedels op de Marktstraat.", "De kersenbomen bloeien. Is het niet mooi, al dat roze?", "Ik woon boven de markt, op de vierde verdieping. Wat een uitzicht!", "Ga eens kijken in de tempel. Daar is het stil en vredig." },
            "ninja-fisher" => new[] { "Sst... ik vis. Hier in de gracht zwemmen de dikste karpers!", "Gisteren ving ik een vis zo groot als een bootje. Echt waar!", "Een goede visser heeft geduld. Net als een ninja." },
            "ninja-cook" => new[] { "Noedels! Verse noedels! Met stokjes eten, hoor!", "Mijn noedelsoep is de lekkerste van Ninjago City. Kai eet er elke dag drie kommen van.", "Zie je de reuzenkom op het dak? Daaraan herken je mijn noedelbar." },
            "ninja-tea" => new[] { "Welkom in het theehuis. Groene thee, warm en rustig.", "Kijk in de vijver achter het theehuis: daar zwemmen oranje koikarpers.", "Meester Wu komt hier elke middag een kopje thee drinken." },
            "ninja-harbour" => new[] { "Ik ben de havenmeester. De Destiny's Bounty ligt vandaag veilig in de haven.", "In de vuurtoren brandt 's nachts een fel licht voor de boten.", "De kraan tilt kisten vol vis en rijst van de boten. Hoppa!" },
            _ => new[] { "Welkom in Ninjago City!" },
        };
        // Same index rule as the moon lines: the line counter plus name length, modulo the number
        // of lines for that actor.
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    /// <summary>
    /// World starts spinjitzu around the gong (passing 6f) and returns the positions of the ninja
    /// that spin. The gong gets 40 confetti and each spinning ninja 12 more, and the message gives
    /// the count: 1 gives "een ninja doet", 3 gives "3 ninja doen", and 0 gives a hint line
    /// instead.
    /// </summary>
    private string RingNinjagoGong(Vector3 gong)
    {
        var spinning = World.StartNinjagoSpinjitzu(gong, 6f);
        PlayMelody(new[] { 98f, 98f, 130.81f, 98f, 196f, 261.63f, 392f, 523.25f });
        Confetti(gong, 40);
        foreach (var ninja in spinning) Confetti(ninja, 12);
        return spinning.Count > 0 ? $"🥁 BOOONG! De gong galmt over Ninjago City... en {(spinning.Count == 1 ? "een ninja doet" : $"{spinning.Count} ninja doen")} spinjitzu! Wiiieee! 🌪️" : "🥁 BOOONG! De gong galmt over heel Ninjago City. Staan er ninja in de buurt, dan doen ze spinjitzu!";
    }
}
