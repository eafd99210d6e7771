/*
 * Builds the speech lines and header icons that town residents show for their daily goal, and runs
 * the small tasks a player can take on for a resident. StartGoalTask records the task kind, the
 * resident index and fresh timers. UpdateTownGoalTasks then checks the finish or abandon condition
 * for that kind on each frame and clears _goalTask when the task ends. Every finished task goes
 * through RewardTownGoal, which counts it and grants a star only once per resident and task pair.
 * The purpose and story helpers choose which sentence a resident says from a running line number,
 * so repeated talks cycle through different sentences.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Picks one sentence for a resident from their goal activity and walking stage; stage 4 counts
    /// as homeward and stage 3 as arrived, and any other stage gets the outbound lines.
    /// </summary>
    private static string GoalLine(TownLifeGoal goal, int stage, bool carrying, int stop, int line, TownLifeActor actor)
    {
        // A non-null friends line always takes priority over the activity lines below.
        var friends = FriendsGoalLine(goal, stage, carrying, line, actor);
        if (friends != null)
        {
            return friends;
        }
        var place = goal.Place;
        var pet = goal.Pet;
        var homeward = stage == 4;
        var atPlace = stage == 3;
        // Unknown activities fall through to a single greeting line, so the array is never empty
        // and the modulo below cannot divide by zero.
        string[] lines = goal.Activity switch
        {
            "dog" => homeward
                ? [$"We gaan weer naar huis. {pet} is moe van het rennen!", $"Wat een fijne wandeling, hè {pet}? Op naar huis!"]
                : atPlace
                    ? [$"Hier mag {pet} lekker rennen en snuffelen!", $"Kijk {pet} eens kwispelen. Dit is zijn lievelingsplek!"]
                    : [$"Ik laat {pet} uit, we gaan naar {place}!", $"{pet} moet bij elke boom even snuffelen. Wat ruikt hij toch allemaal?", $"Kom {pet}, we gaan naar {place}!"],
            "shop" => carrying
                ? ["Kijk, mijn tas zit vol! Nu gauw naar huis.", "Ik heb alles gekregen wat ik nodig had. Fijn!"]
                : [$"Ik ga boodschappen doen bij {place}.", $"Op naar {place}! Mijn boodschappenlijstje is heel lang."],
            "work" => homeward
                ? ["Hè hè, klaar met werken. Op naar huis!", "Wat een drukke dag! Nu lekker naar huis."]
                : [$"Ik ga naar mijn werk, {place}. Tot vanavond!", $"Snel, ik moet op tijd zijn bij {place}!"],
            "school" => homeward
                ? ["School is uit! Nu nog even spelen.", "Ik heb vandaag een tekening gemaakt. Mooi hè?"]
                : [$"Ik ga naar school, {place}!", "Vandaag hebben we gym! Leuk!"],
            "post" => ["Ik breng de post rond in " + place + ". Wat een stapel brieven!", "Tring tring, post voor u!"],
            "bread" => ["Ik breng verse broodjes naar " + place + ". Ruik eens!", "Mijn broodjes komen zo uit de oven. Lekker warm!"],
            "pizza" => [$"Pizza-bezorger! Ik breng een pizza naar {place}.", "Snel, snel, de pizza moet warm blijven!"],
            "sweep" => [$"Ik veeg {place} schoon. Gooi jij je papiertjes in de prullenbak?", "Bezem erdoor, en alles is weer netjes!"],
            "windows" => [$"Ik maak de ramen schoon. Kijk eens hoe ze glimmen!", "Alle ramen van " + place + " moeten vandaag nog schoon!"],
            "garden" => ["Ik geef de bloemen water. Ruik eens hoe lekker!", $"Ik zorg dat {place} er mooi uitziet."],
            "paint" => ["Ik schilder " + place + ". Mooi, hè?", "Nog een beetje blauw voor de lucht... zo!"],
            "fish" => ["Sssst, niet zo hard, anders schrikken de vissen!", "Ik vis hier bij " + place + ". Vanochtend ving ik er al drie!"],
            "photo" or "tourist" => ["Wat is " + place + " mooi! Ik maak heel veel foto's.", "Ik ben op vakantie in Steentjesstad. Wat een mooie stad!"],
            "patrol" => [$"Ik loop mijn ronde door {place}. Alles rustig!", "Goedendag! Is alles in orde hier?"],
            "jog" => ["Hijg... ik ren een rondje " + place + "!", "Nog één rondje, dan ga ik douchen!"],
            "cycle" => ["Tring tring! Ik fiets naar " + place + ".", "Fietsen is gezond en snel!"],
            "skate" => ["Kijk mij eens zwieren op het ijs!", "Schaatsen is het leukste wat er is!"],
            "ski" => ["Wiii, de piste af! Straks met de lift weer omhoog.", "Ik ben al tien keer naar beneden geskied!"],
            "queue" => [$"We staan in de rij voor {place}. Nog even wachten!", "Ik heb mijn kaartje al. Het gaat zo beginnen!"],
            "picnic" => ["Wij picknicken! Wat een mooi plekje, hè?", "De limonade is heerlijk koud."],
            "football" => ["Hier, op mij! Ik sta vrij!", "Gooooaaal!"],
            "vendor" => ["Vers van de markt: " + place + "! Kom maar kijken.", "Wat mag het zijn?"],
            "sunbathe" => ["Heerlijk in de zon liggen. Vakantie!", "Hier bij " + place + " is het altijd lekker weer."],
            "holiday" => homeward
                ? ["Wat een leuke dag! Nu even uitrusten in het hotel.", "Morgen ga ik weer, hoor!"]
                : [$"Ik ben op vakantie! Ik ga naar {place}.", "Heerlijk, vakantie! Ik heb de hele dag vrij."],
            "knight" => ["Ik bewaak de burcht. Halt, wie daar? Oh, jij bent het!", "Mijn zwaard is heel zwaar. Gelukkig ben ik sterk!"],
            "farm" => ["Ik zorg voor de dieren op de boerderij.", "De koeien moeten zo gemolken worden. Boe!"],
            "bus" => [$"Ik wacht op de bus naar {place}.", "Daar komt de bus al aan! Zwaai maar."],
            "fetch" => [$"{pet} haalt elke bal terug. Gooi jij hem eens?", $"Brave {pet}! Wat kan jij hard rennen!"],
            "read" => ["Ik lees een spannend boek. Over draken!", "Sst, het is net zo spannend!"],
            "play" => ["Tikkertje! Jij bent 'm!", "Zullen we samen spelen?"],
            "museum" => [
                "Ik ben de nachtwaker van het museum. Als het donker wordt, komt hier alles tot leven!",
                "Rexie wil altijd spelen. Gooi jij het bot eens voor hem?",
                "Sst... hoor je dat? Dat is de farao. Die loopt 's nachts graag een rondje.",
                "Kijk uit voor het Paaseilandhoofd: hij wil altijd kauwgom!",
            ],
            "dino" => [
                "Rawr! (Rexie kwispelt met zijn staart. Hij wil spelen!)",
                "Klik klak klik... Rexie snuffelt aan je. Hij is heel lief, hoor!",
                "Rexie kijkt naar het bot. Gooi het maar!",
            ],
            "moai" => [
                "Hé jij! Dom-Dom! Heb jij kauwgom-gom voor mij?",
                "Ik ben Dom-Dom van het Paaseiland. Ik sta hier al heel lang!",
                "Dom-Dom wil kauwgom! Jij geven kauwgom-gom?",
            ],
            "exhibit" => actor.Name switch
            {
                "farao Ahkmenrah" =>
                [
                    "Ik ben farao Ahkmenrah, uit het oude Egypte. Overdag sta ik heel stil... maar 's nachts wandel ik door mijn zaal!",
                    "Wist je dat de piramides van steentjes zijn gebouwd? Nou ja, van heel grote steentjes.",
                ],
                "Romeinse soldaat Octavius" =>
                [
                    "Ave! Ik ben Octavius, een Romeinse soldaat. 's Nachts houd ik de wacht bij de zuilen!",
                    "Ik ben vriendjes met de cowboy uit de andere zaal. Hij is wel klein, maar heel dapper!",
                ],
                "cowboy Jedediah" =>
                [
                    "Yeehaw! Ik ben cowboy Jedediah uit het Wilde Westen. Zie je mijn treintje in het diorama?",
                    "'s Nachts rijd ik op mijn paard door het museum. Wiehaa!",
                ],
                "astronaut Sterre" =>
                [
                    "Hallo vanaf de maan! Ik ben astronaut Sterre. 's Nachts zweef ik bijna door mijn zaal!",
                    "Zie je die raket in de hoek? Daarmee ben ik naar de maan gevlogen. Bijna!",
                ],
                _ =>
                [
                    "Oe oe! Ik ben Kruk, een holbewoner. Ik heb net het vuur ontdekt... in een lampje!",
                    "'s Nachts kijk ik naar de olifant en de leeuwen. Die zijn wel groot, hè?",
                ],
            },
            _ => ["Hallo! Mooi weertje, hè?"],
        };
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    /// <summary>Een koptje bij de regel, zodat je in één oogopslag ziet wat iemand doet.</summary>
    private static string GoalEmoji(string activity) => activity switch
    {
        "dog" or "fetch" => "🐕",
        "shop" => "🛍️",
        "work" => "💼",
        "school" => "🎒",
        "post" => "✉️",
        "bread" => "🥖",
        "pizza" => "🍕",
        "sweep" => "🧹",
        "windows" => "🪟",
        "garden" => "🌷",
        "paint" => "🎨",
        "fish" => "🎣",
        "photo" or "tourist" => "📷",
        "patrol" => "👮",
        "jog" => "🏃",
        "cycle" => "🚲",
        "skate" => "⛸️",
        "ski" => "⛷️",
        "queue" => "🎟️",
        "picnic" => "🧺",
        "holiday" => "🏝️",
        "football" => "⚽",
        "vendor" => "🛒",
        "sunbathe" => "🏖️",
        "knight" => "⚔️",
        "farm" => "🐄",
        "bus" => "🚌",
        "vet" => "🐾",
        "museum" => "🔦",
        "dino" => "🦖",
        "moai" => "🗿",
        "exhibit" => "🏛️",
        _ => "💬",
    };

    /// <summary>Begint een opdracht van een bewoner.</summary>
    private void StartGoalTask(string kind, int index)
    {
        // Resets both timers so nothing carries over from an earlier task; fish and paint count
        // _goalTaskTimer down to finish, and fetch counts it up toward its 30-second limit.
        _goalTask = kind;
        _goalTaskActor = index;
        _goalTaskTimer = 0f;
        _goalTaskAway = 0f;
    }

    /// <summary>Telt een klaar opdracht mee; de eerste keer per bewoner en opdracht krijg je een ster.</summary>
    private string RewardTownGoal(string name, string what, string text)
    {
        // The done counter rises on every completion, including repeats.
        TownGoalTasksDone++;
        // The set holds (name, what) pairs, so a second fishing trip with the same resident
        // returns the plain text with no star. The same task with a different resident still earns
        // one.
        if (!_townGoalRewards.Add((name, what)))
        {
            return text;
        }
        Stars++;
        return text + " +1 ⭐";
    }

    /// <summary>
    /// Converts the local player's camera yaw into a ground-plane direction with X from the sine
    /// and Y from the cosine. Yaw 0 gives (0, 1), and yaw π/2 gives (1, 0).
    /// </summary>
    private Vector2 TownLookDirection(int local)
    {
        ref var camera = ref TownDriveCamera(local);
        return new Vector2(MathF.Sin(camera.Yaw), MathF.Cos(camera.Yaw));
    }

    /// <summary>De bal ligt op het dorpsplein: schop hem terug, dan speel je echt mee!</summary>
    private string KickedTownBall(string name)
    {
        // _goalKicks is not reset here, so the count carries across calls until something else
        // clears it.
        _goalKicks++;
        PlayMelody(new[] { 392f, 523.25f });
        // The third kick ends the task. The player joins the resident's football game and the
        // reward text replaces the countdown.
        if (_goalKicks >= 3)
        {
            World.JoinTownFootball(_goalTaskActor, 0);
            _goalTask = null;
            Confetti(Player.Position, 30);
            return RewardTownGoal(name, "football", "⚽ Gooooaaal! Wat kan jij goed voetballen!");
        }
        // Counts the remaining kicks down. After the first kick the text reads "Nog 2 keer".
        return $"⚽ Je schopt de bal terug! Nog {3 - _goalKicks} keer...";
    }

    /// <summary>Je opdracht van een bewoner: meelopen, vissen, stilstaan voor een schilderij, een brief bezorgen, voetballen of de bal gooien.</summary>
    private void UpdateTownGoalTasks(float dt)
    {
        // De hond haalt de bal terug: dan is je opdracht af!
        foreach (var (actorIndex, stopCount) in World.TakeTownFetchesDone())
        {
            // Only completions reported with a stop count of exactly 1 are rewarded. Other entries
            // are taken from the world queue and dropped.
            if (stopCount != 1)
            {
                continue;
            }
            World.TownLifeActorState(actorIndex);
            PlayMelody(new[] { 523.25f, 659.25f, 783.99f });
            Sparkle(Player.Position, 12);
            // Falls back to the generic name "De hond" when the goal lookup fails or the pet name
            // is empty. That name is also the reward key, so unnamed dogs share one star.
            var petName = World.TryGetTownLifeGoal(actorIndex, out var goal, out _, out _, out _) && goal.Pet.Length > 0 ? goal.Pet : "De hond";
            // Museum and dino residents return a bone with Rexie's text instead of a ball with the
            // pet's name.
            var museumDog = goal.Activity is "museum" or "dino";
            LastCraft = museumDog
                ? RewardTownGoal(petName, "fetch", "🦖 Rexie brengt het bot terug en zwaait blij met zijn staart. Brave dino! Nog een keer? Druk X.")
                : RewardTownGoal(petName, "fetch", "🐕 " + petName + " brengt de bal netjes terug en kwispelt. Brave hond! Nog een keer? Druk X.");
            // Fetch completions are handled even while another task runs, so only a running fetch
            // task is cleared here.
            if (_goalTask == "fetch")
            {
                _goalTask = null;
            }
        }
        // Everything below needs an active task and an active local player 1.
        if (_goalTask is null || !IsLocalPlayerActive(1))
        {
            return;
        }
        var feet = Player.Position;
        // Waar de bewoner van je opdracht nu is en wat hij doet.
        var (actor, actorPosition, finished, _) = World.TownLifeActorState(World.TownLifeGoalShown(_goalTaskActor));
        // Capitalises the first letter for display. An empty name becomes an empty string, so the
        // slice n[1..] is never taken on it.
        var name = actor.Name is { Length: > 0 } n ? char.ToUpperInvariant(n[0]) + n[1..] : "";
        switch (_goalTask)
        {
            case "walk":
                // Loop mee tot hij er is.
                var walking = World.TownLifeGoalLeft(_goalTaskActor, out var progress);
                // Gap is measured on the ground plane only (X and Z), so height differences such
                // as stairs do not count.
                var gap = Vector2.Distance(new Vector2(actorPosition.X, actorPosition.Z), new Vector2(feet.X, feet.Z));
                if (gap > 18f)
                {
                    // _goalTaskAway only builds up while the player stays more than 18 units away,
                    // and any return within range resets it. Six seconds apart in a row abandons
                    // the walk.
                    _goalTaskAway += dt;
                    if (_goalTaskAway > 6f)
                    {
                        _goalTask = null;
                        LastCraft = "💬 " + name + " is al verder gelopen. Loop een andere keer mee!";
                    }
                }
                else
                {
                    _goalTaskAway = 0f;
                }
                // The task stays open while the resident is still walking to an unfinished goal.
                if (walking && !finished)
                {
                    break;
                }
                _goalTask = null;
                // The walk only pays out if the player is within 10 units when the resident
                // arrives. A walk that ended from the away timeout is always past 18 units, so it
                // never gets the reward.
                if (gap < 10f)
                {
                    PlayMelody(new[] { 523.25f, 659.25f, 783.99f, 1046.5f });
                    Confetti(feet, 30);
                    LastCraft = RewardTownGoal(name, "walk", "🎉 We zijn er! Dank je wel voor het meelopen, wat gezellig!");
                }
                break;
            case "fish":
                // Blijf bij hem staan tot er een vis bijt.
                if (finished || !NearGoalTaskActor(feet, actorPosition))
                {
                    _goalTask = null;
                    LastCraft = $"🎣 {name}: De hengel is nog hier! Kom maar terug als je verder wilt vissen.";
                }
                else
                {
                    _goalTaskTimer -= dt;
                    if (_goalTaskTimer <= 0f)
                    {
                        _goalTask = null;
                        FishCaught++;
                        PlayMelody(new[] { 587.33f, 783.99f, 1046.5f });
                        Sparkle(feet, 14);
                        // Uses the catch count after the increment, so the species cycles every
                        // four catches. If the count started at 0, catch 1 is a baars, 2 a karper,
                        // 3 a forel and 4 the tiny fish.
                        var catchName = (FishCaught % 4) switch
                        {
                            1 => "een glimmende baars",
                            2 => "een dikke karper",
                            3 => "een snelle forel",
                            _ => "een piepklein visje",
                        };
                        LastCraft = RewardTownGoal(name, "fish", $"🎣 BEET! Je haalt {catchName} binnen! {name} klapt in de handen. Daarna zwemt hij weer vrij.");
                    }
                }
                break;
            case "paint":
                // Hij zit klaar met zijn palet naast zijn schilderij: even stilstaan en dan is hij af.
                _goalTaskTimer -= dt;
                // A squared speed above 1 means any speed over 1 unit per second counts as moving.
                if (finished || !NearGoalTaskActor(feet, actorPosition) || Player.Velocity.LengthSquared() > 1f)
                {
                    _goalTask = null;
                    LastCraft = $"🎨 {name}: Oei, je bewoog! Kom maar terug als je stil kunt staan.";
                }
                else if (_goalTaskTimer <= 0f)
                {
                    _goalTask = null;
                    PlayMelody(new[] { 523.25f, 659.25f, 783.99f });
                    Sparkle(feet, 16);
                    LastCraft = RewardTownGoal(name, "paint", $"🖼️ {name}: Klaar! Kijk, daar sta jij op het schilderij. Prachtig!");
                }
                break;
            case "letter":
                // De brief zit in de bus: aankomen bij de brievenbus is de opdracht af.
                if (MathF.Abs(_goalTaskTo.Y - feet.Y) <= 2.5f &&
                    Vector2.DistanceSquared(new Vector2(_goalTaskTo.X, _goalTaskTo.Z), new Vector2(feet.X, feet.Z)) < 3.2f * 3.2f)
                {
                    _goalTask = null;
                    PlayMelody(new[] { 523.25f, 659.25f, 783.99f, 1046.5f });
                    Confetti(feet, 30);
                    LastCraft = RewardTownGoal(name, "letter", "✉️ Bezorgd! Tring tring... de brief zit in de bus. De postbode is je dankbaar!");
                }
                break;
            case "football":
                // Loop je heel ver weg, dan speel je gewoon mee en stopt de opdracht.
                if (Vector2.Distance(new Vector2(actorPosition.X, actorPosition.Z), new Vector2(feet.X, feet.Z)) > 30f)
                {
                    World.JoinTownFootball(_goalTaskActor, 0);
                    _goalTask = null;
                }
                break;
            case "fetch":
                // Je gooide de bal: na een halve minuut wachten stopt de opdracht.
                _goalTaskTimer += dt;
                if (_goalTaskTimer > 30f)
                {
                    _goalTask = null;
                }
                break;
        }
    }

    /// <summary>
    /// Requires at most 2.5 units of height difference and at most 4.5 units of 3D distance. Feet
    /// at (0,0,0) and an actor at (3,2,3) are about 4.7 apart, so that counts as not near.
    /// </summary>
    private static bool NearGoalTaskActor(Vector3 feet, Vector3 actor) =>
        MathF.Abs(feet.Y - actor.Y) <= 2.5f && Vector3.DistanceSquared(feet, actor) <= 4.5f * 4.5f;

    /// <summary>De plek waar je de brief moet bezorgen, voor de aanwijs-pijl (en om te zien dat de opdracht loopt).</summary>
    public Vector3? TownGoalLetterTo => _goalTask == "letter" ? _goalTaskTo : null;

    /// <summary>Wat de bewoner nu bezig is volgens zijn vaste dagplanning, of anders volgens zijn rol.</summary>
    private string TownPurposeDoing(int index, TownLifeActor actor)
    {
        // A fixed day plan takes priority; only residents without one fall back to the role-based
        // text.
        if (World.TryGetTownLifePurpose(index, out var purpose))
        {
            return purpose.Doing;
        }
        return TownLifeDoing(actor);
    }

    /// <summary>Een korte zin over waarom iemand onderweg is, wat hij nu doet of wat hij straks gaat doen.</summary>
    private string? TownPurposeLine(int index, int line)
    {
        if (!World.TryGetTownLifePurpose(index, out var purpose))
        {
            return null;
        }
        return (line % 3) switch
        {
            0 => purpose.Why,
            1 => $"Nu: {purpose.Doing}. Mijn bestemming is {purpose.Destination}.",
            _ => purpose.Next,
        };
    }

    private string WithTownPurpose(string text, int index, int line)
    {
        // Appends the resident's reason only on every third line (line % 3 == 0) and only when the
        // resident has a day plan. Otherwise the text is returned unchanged.
        if (line % 3 != 0 || !World.TryGetTownLifePurpose(index, out var purpose))
        {
            return text;
        }
        return $"{text} {purpose.Why}";
    }

    /// <summary>Eén zin uit het verhaal van een dorpsbewoner: het eerste deel of het tweede deel.</summary>
    private static string? StoryPart(TownStory story, int line)
    {
        // Like WithTownPurpose, stories only speak on lines divisible by three, and a story
        // without a Why never speaks.
        if (story.Why is null || line % 3 != 0)
        {
            return null;
        }
        return (line / 3) % 2 == 0 ? story.Why : story.Next ?? story.Why;
    }

    /// <summary>Welke zin uit het verhaal er omgaat is steeds anders, maar staat voor de bewoner stevig vast.</summary>
    private static int StoryPick(string name, int count)
    {
        // A 32-bit FNV-1a hash over the name's UTF-16 characters, so the same name always gives
        // the same pick across runs. Unsigned multiplication wraps on overflow, which the hash
        // relies on.
        var hash = 2166136261u;
        foreach (var ch in name)
        {
            hash = (hash ^ ch) * 16777619u;
        }
        // count must be positive, because a count of zero makes the modulo throw
        // DivideByZeroException. Example: a hash ending in remainder 2 with count 3 picks index 2.
        return (int)(hash % (uint)count);
    }

    /// <summary>Wat een bewoner doet volgens zijn rol: glijden, draaien of zijn eigen verhaal.</summary>
    private static string? TownLifeDoing(TownLifeActor actor) => actor.Role switch
    {
        TownLifeRole.SlideKid => "glijdt van de glijbaan",
        TownLifeRole.SpinKid => "draait rondjes op de draaimolen",
        _ when (int)actor.Role is 0 or 1 => LifeStory(actor).Doing,
        _ => null,
    };
}
