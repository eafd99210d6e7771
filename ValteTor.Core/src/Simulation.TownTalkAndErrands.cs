/*
 * Builds the chat text a player gets when talking to a town resident, and runs the delivery
 * errands and goal tasks that some of those chats start. TalkToTownsperson is the entry point: a
 * resident watching a fire answers about the fire first, then the resident's role picks a reply.
 * Goal-role residents go through TalkToGoalActor, and TownGoalHint builds the matching prompt
 * shown before talking. Errands and goal tasks are offered only to local player 1. An accepted
 * errand is stored in _errand and completed by UpdateTownErrands once that player stands near one
 * of the target building's doors.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns the full reply line, emoji and speaker name included, and may play a melody or
    /// change counters, the active errand or balloon state as a side effect. The line value from
    /// World.TalkToTownLife drives which variant is chosen in every branch below.
    /// </summary>
    private string TalkToTownsperson(int local, int index, Vector3 from)
    {
        var actor = World.TownLifeActorState(index).Info;
        var line = World.TalkToTownLife(index, from);
        // Uppercases only the first character and keeps the rest, so "bas" becomes "Bas"; this
        // needs a name of at least one character.
        var name = char.ToUpperInvariant(actor.Name[0]) + actor.Name[1..];
        // Fire talk overrides every role, including goal actors and dogs. Only the first listed
        // fire is named, and the count check guards that index.
        if (World.RealTownFires.Count > 0 && World.IsTownLifeWatchingFire(index))
            return "💬 " + name + ": " + TownFireWatchLine(actor, line, World.RealTownFires[0].Name);
        switch (actor.Role)
        {
            case TownLifeRole.Goal: return TalkToGoalActor(local, index, actor, line);
            case TownLifeRole.Dog:
                PlayMelody([196f, 233.08f]); // G3, A#3 - zacht blafgeluidje
                return (line % 3) switch
                {
                    0 => "🐶 Woef! " + name + " kwispelt blij met zijn staart.",
                    1 => "🐶 " + name + " springt vrolijk omhoog. Woef woef!",
                    _ => "🐶 " + name + " geeft je een pootje!",
                };
            case TownLifeRole.Musician:
                // The music request is made before TownMusicPlaying is read, so the flag reflects
                // this request. The return value is only tested for being above zero to pick the
                // dancing text.
                var dancing = World.PlayTownMusic(7f);
                if (!World.TownMusicPlaying)
                    return WithTownPurpose("🎸 " + name + ": Na onze pauze spelen we het volgende liedje voor je!", index, line);
                PlayMelody([392f, 440f, 493.88f, 523.25f, 587.33f, 523.25f, 493.88f, 440f, 392f, 493.88f, 587.33f, 783.99f]);
                return WithTownPurpose(dancing > 0
                    ? "🎸 " + name + " speelt een vrolijk liedje... en iedereen op het plein danst mee!"
                    : "🎸 " + name + " speelt een vrolijk liedje voor je!", index, line);
            case TownLifeRole.IceCream:
                // The counter is raised before the flavour is picked, so the first ice cream
                // (count 1) is aardbei, the fourth is citroen and the fifth cycles back to
                // aardbei. Only the first one gets the welcome text.
                TownIceCreams++;
                var flavor = (TownIceCreams % 4) switch { 1 => "aardbei", 2 => "vanille", 3 => "chocolade", _ => "citroen" };
                PlayMelody([659.25f, 783.99f, 1046.5f]);
                return WithTownPurpose(TownIceCreams == 1
                    ? $"🍦 {name}: Een ijsje voor jou, smaakje {flavor}! Smakelijk eten!"
                    : $"🍦 {name}: Nog een ijsje? Deze keer {flavor}! Dat is al je {TownIceCreams}e ijsje vandaag. Mmm!", index, line);
            case TownLifeRole.BalloonSeller:
                // A player who already holds a balloon gets a reminder, not a second balloon.
                // GiveTownBalloon returning false means none could be handed out.
                if (World.HasTownBalloon(local))
                    return "🎈 " + name + ": Hou je ballon goed vast! Laat je hem los, dan vliegt hij naar de wolken.";
                if (!World.GiveTownBalloon(local))
                    return "🎈 " + name + ": Oei, mijn ballonnen zijn op. Kom straks terug!";
                // Colour follows the local player number: 2, 3 and 4 get blue, yellow and green,
                // and player 1 or any other number gets red.
                var color = local switch { 2 => "blauwe", 3 => "gele", 4 => "groene", _ => "rode" };
                PlayMelody([523.25f, 659.25f, 783.99f]);
                return WithTownPurpose($"🎈 {name}: Alsjeblieft, een {color} ballon voor jou! Kijk maar omhoog. [X] laat hem los.", index, line);
            default:
                // Residents listed as errand givers can hand out a job, but only to player 1. Only
                // one errand is held at a time, so a giver spoken to while a different errand is
                // active falls through to normal talk.
                var errandIndex = ErrandFrom(actor.Name);
                if (local == 1 && errandIndex >= 0)
                {
                    if (_errand == errandIndex)
                        return $"💬 {name}: Breng je {TownErrands[errandIndex].Item2} naar {TownErrands[errandIndex].Item4}? Ik wacht hier op je!";
                    // A new errand is offered only when none is active and the line is even, so
                    // not every chat with a giver starts one.
                    if (_errand < 0 && line % 2 == 0)
                    {
                        _errand = errandIndex;
                        var e = TownErrands[errandIndex];
                        return $"📦 {name}: Wil jij {e.Item2} naar {e.Item4} brengen? Dat zou fijn zijn! (loop naar de deur)";
                    }
                }
                // Walkers and sitters prefer their current purpose line when one exists, except
                // the "vriend-zingen" job, which always uses the themed or generic lines.
                if ((actor.Role is TownLifeRole.Walker or TownLifeRole.Sitter) && actor.Job != "vriend-zingen")
                    if (TownPurposeLine(index, line) is { } purpose)
                        return "💬 " + name + ": " + purpose;
                return WithTownPurpose("💬 " + name + ": " + TownLifeLine(actor, line, local), index, line);
        }
    }

    /// <summary>
    /// Returns an empty string for null, so callers can append the result without checking it.
    /// </summary>
    private static string DoingHint(string doing) => doing is not null ? "  ·  " + doing : "";

    /// <summary>
    /// Tries each themed line source in a fixed order and returns the first non-null answer. Only
    /// when all of them give null does it fall back to context lines and job or role line tables.
    /// </summary>
    private string TownLifeLine(TownLifeActor actor, int line, int local)
    {
        if (RobberLifeLine(actor, line) is { } robber)
            return robber;
        if (FriendsLifeLine(actor, line, local) is { } friend)
            return friend;
        if (ToverLifeLine(actor, line, local) is { } tover)
            return tover;
        if (NinjagoLifeLine(actor, line) is { } ninjago)
            return ninjago;
        if (IndyLifeLine(actor, line, local) is { } indy)
            return indy;
        if (StrandLifeLine(actor, line, local) is { } strand)
            return strand;
        if (MoonLifeLine(actor, line, local) is { } moon)
            return moon;
        // On every third line value the reply reacts to the world instead, in priority order:
        // fire, rain, snow, a held balloon, then time of day.
        if (line % 3 == 1)
        {
            if (World.RealTownFires.Count > 0)
            {
                string building = World.RealTownFires[0].Name;
                return "Er is brand in " + building + "! Snel, pak de brandweerauto bij de kazerne!";
            }
            if (Weather.State == Core.Weather.Kind.Rain)
                return actor.Kid ? "Ik spring in alle plassen! Plons!" : "Wat een regen, hè? Gelukkig is het binnen lekker warm.";
            if (Weather.State == Core.Weather.Kind.Snow)
                return actor.Kid ? "Sneeuw! Zullen we een sneeuwpop maken?" : "Brr, wat koud! Doe je je muts wel op?";
            if (World.HasTownBalloon(local))
                return actor.Kid ? "Wauw, wat een mooie ballon! Mag ik hem even vasthouden?" : "Wat een mooie ballon heb je! Hou hem goed vast, hoor.";
            // Keeps only the fractional part of Time.Day; 3.8 gives 0.8, which is past 0.72 and
            // picks the evening line. Between 0.33 and 0.72 nothing is returned here and the job
            // lines below are used.
            var clock = Time.Day - MathF.Floor(Time.Day);
            if (clock < 0.33f) return "Goedemorgen! Lekker vroeg op pad, hè?";
            if (clock > 0.72f) return actor.Kid ? "Ik moet zo naar huis, naar bed. Welterusten!" : "Goedenavond! Kijk, de lantaarns gaan al aan.";
        }
        // Known jobs have fixed tables. Other residents are sorted by role first, then by the kid
        // flag before the old flag, so a kid who is also old gets kid lines.
        string[] lines = actor.Job switch
        {
            "police" =>
            [
                "Goedendag! Ik ben agent Bas. Ik let op dat iedereen veilig is.",
                "Steek altijd over bij het zebrapad, hè! Eerst kijken, dan lopen.",
                "Als er brand is, rijdt de brandweer uit. Jij mag ook met de brandweerauto rijden!",
                "Ik heb vandaag nog geen enkele boef gezien. Wat een brave stad!",
            ],
            "post" =>
            [
                "Hallo! Ik breng de post rond. Al die brieven, wat een werk!",
                "Elke dag loop ik de hele woonstraat af. Goed voor mijn benen!",
                "Er zit vandaag een kaart voor het stadhuis bij. Van de koning, denk ik!",
            ],
            "chef" =>
            [
                "Bonjour! Ik ben de kok van het Franse restaurant op het plein.",
                "Vanavond maak ik pannenkoeken met aardbeien. Mmm!",
                "Mijn croissants zijn de lekkerste van heel Steentjesstad!",
            ],
            "doctor" =>
            [
                "Hallo! Ik ben dokter Anna. Eet je wel genoeg groente?",
                "Lekker buiten spelen is gezond. Wandel je even mee?",
                "Heb je een pleister nodig? Nee? Gelukkig maar!",
            ],
            "fire" =>
            [
                "Ik ben brandweerman! Als er brand is, spuiten we hem samen uit.",
                "Weet je dat jij ook met de brandweerauto mag rijden? Druk X bij de kazerne!",
                "Met de spuit kun je heel ver spuiten. Wel twintig meter!",
            ],
            "waiter" =>
            [
                "Welkom! Zin in een kopje warme chocolademelk?",
                "In het café op de hoek hebben ze de lekkerste taart van de stad.",
                "Ik loop de hele dag met dienbladen. Pas op, niet morsen!",
            ],
            "jogger" =>
            [
                "Hijg... hijg... ik ren elke dag een rondje door het park!",
                "Ren je mee? Kom op, nog één rondje!",
                "Hardlopen is leuk! Vooral als je wint.",
            ],
            "mechanic" =>
            [
                "Is er iets kapot? Ik maak alles weer heel!",
                "In de garage maken we auto's. Vroem vroem!",
                "Ik heb olie aan mijn handen. Niet schudden, haha!",
            ],
            "gardener" =>
            [
                "Ik zorg voor alle bloemen en bomen in de stad. Ruik eens, wat lekker!",
                "Zie je die roze bloesembomen? Die heb ik zelf geplant!",
                "Vandaag ga ik het gras maaien. Brrrrrm!",
            ],
            "conductor" =>
            [
                "Ik ben conducteur op de trein. Tuuut tuuut!",
                "Instappen alstublieft, de trein vertrekt!",
                "Heb je al met de bus door de woonstraat gereden? Wacht maar bij een halte.",
            ],
            _ => actor.Role is TownLifeRole.SlideKid or TownLifeRole.SpinKid ? PlayKidLines
                : actor.Role == TownLifeRole.Sitter ? actor.Kid ? KidSitterLines : actor.Old ? OldSitterLines : SitterLines
                : actor.Kid ? KidLines : actor.Old ? OldLines : WalkerLines,
        };
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    /// <summary>
    /// Picks a bystander remark while a fire is burning; building is put into the text as given.
    /// </summary>
    private string TownFireWatchLine(TownLifeActor actor, int line, string building)
    {
        // Brigade stage 1 is read as on the way and 2 as on the scene; any other stage goes
        // straight to the general fire lines.
        var arrived = World.RealTownBrigadeStage == 2;
        var coming = World.RealTownBrigadeStage == 1;
        // Stage remarks are used only on even line values, so odd values still give the general
        // fire lines even after the brigade arrives.
        if (arrived && line % 2 == 0)
            return actor.Kid
                ? "Kijk, de brandweer spuit! Wat een straal water, wel tot op het dak!"
                : "Gelukkig, de brandweer is er al. Die hebben het zo geblust!";
        if (coming && line % 2 == 0)
            return actor.Kid
                ? "Hoor je de sirene? Tatuu tatuu! Daar komt de brandweer!"
                : "De brandweer is onderweg. Nog even geduld!";
        string[] lines = actor.Kid ?
        [
            "Oei, er is brand in " + building + "! Er is niemand binnen, hoor.",
            "Ik wil later ook brandweerman worden! Met zo'n grote spuit!",
            "Kijk die rook eens hoog gaan! Wij blijven hier veilig op de stoep staan.",
        ] :
        [
            "Brand in " + building + "! Iedereen is al veilig buiten, gelukkig.",
            "We blijven op een afstandje staan, zodat de brandweer erbij kan.",
            "Wie spuit hem uit? De brandweerauto staat bij de kazerne, met Spatie spuit je water!",
        ];
        // Same index rule as the normal town lines: line plus name length, wrapped to the table
        // size.
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    // Boodschappen: een paar steentjes vragen je iets weg te brengen.
    private static int ErrandFrom(string name)
    {
        // Linear search by exact, case-sensitive name; the first matching entry wins and -1 means
        // the name gives no errand. Item1 is the giver, Item2 the delivery, Item3 the building
        // model and Item4 the recipient, as the other methods use them.
        for (var i = 0; i < TownErrands.Length; i++)
            if (TownErrands[i].Item1 == name)
                return i;
        return -1;
    }

    /// <summary>
    /// Lets other code check whether a resident gives errands without exposing the errand table.
    /// </summary>
    public static bool IsTownErrandGiver(string name) => ErrandFrom(name) >= 0;

    /// <summary>
    /// Null while no errand is active; otherwise the delivery and recipient of the current one.
    /// </summary>
    public (string Delivery, string Destination)? TownErrand =>
        _errand >= 0 ? (TownErrands[_errand].Item2, TownErrands[_errand].Item4) : null;

    /// <summary>
    /// Returns world positions where the given errand can be handed in, or an empty array when no
    /// planned building uses the errand's model. Only the first building with that model is used.
    /// </summary>
    public Vector3[] TownErrandDoors(int errand)
    {
        var plan = BrickRealTownPlan.Buildings;
        var index = Array.FindIndex(plan, building => building.Model == TownErrands[errand].Item3);
        if (index < 0) return [];
        var doors = new List<Vector3>();
        // Door boxes are stored in model space. Each one is reduced to its centre, rotated by the
        // building's quarter turns and then moved by the building's world position.
        if (World.RealTownModelDoors is not null && World.RealTownModelDoors.TryGetValue(plan[index].Model, out var localDoors))
            for (var i = 0; i < localDoors.Length && i < 1024; i++)
            {
                var door = localDoors[i];
                // Only doors whose box starts at or below 1.2 are kept, which drops boxes that
                // begin higher up on the model.
                if (door.Min.Y <= 1.2f)
                    doors.Add(BrickPartPlacement.Rotate((door.Min + door.Max) * .5f, plan[index].QuarterTurns)
                        + BrickRealTownPlan.WorldPosition(plan[index]));
            }
        // De leveringen zijn bewust simpel; als de onderdelenkaart ooit een model verliest,
        // blijft de centrale ingang wel bruikbaar in plaats van de bezorger vast te zetten.
        if (doors.Count == 0) doors.Add(BrickRealTownPlan.WorldPosition(plan[index]));
        // Always holds at least one entry here, because the fallback above adds the building
        // position when no door qualified.
        return [.. doors];
    }

    private void UpdateTownErrands()
    {
        // Runs only while an errand is active and player 1 is in play; the other players never
        // complete errands.
        if (_errand < 0 || !IsLocalPlayerActive(1)) return;
        // Door positions are cached per errand index and rebuilt only when the errand changes, so
        // the model lookup is not repeated every update.
        if (_errandDoorsFor != _errand)
        {
            _errandDoors = TownErrandDoors(_errand);
            _errandDoorsFor = _errand;
        }
        var at = Player.Position;
        foreach (var door in _errandDoors)
        {
            // Delivery counts within 3.2 horizontally and 2.5 vertically of a door, so standing on
            // another floor directly above it does not count.
            if (Vector2.Distance(new Vector2(door.X, door.Z), new Vector2(at.X, at.Z)) > 3.2f ||
                MathF.Abs(door.Y - at.Y) > 2.5f)
                continue;
            var e = TownErrands[_errand];
            // The errand is cleared before the reward is given and the loop breaks, so one arrival
            // pays out once even when several doors are in range.
            _errand = -1;
            TownErrandsDone++;
            Stars++;
            // Uppercases only the recipient's first character for the message, just as resident
            // names are shown.
            LastCraft = $"🎉 Bezorgd! {char.ToUpperInvariant(e.Item4[0])}{e.Item4[1..]} is heel blij met {e.Item2}. Dank je wel! +1 ⭐";
            PlayMelody([523.25f, 659.25f, 783.99f, 1046.5f, 783.99f, 1046.5f]);
            // Launches 40 confetti particles from head height, cycling through ConfettiTiles so
            // every tile is used in turn.
            for (var i = 0; i < 40; i++)
                SpawnFx(at + new Vector3(0, 1.6f, 0), new Vector3((FxRand() - 0.5f) * 5f, 3f + FxRand() * 4f, (FxRand() - 0.5f) * 5f), 2.2f + FxRand(), 0.13f + FxRand() * 0.08f, ConfettiTiles[i % ConfettiTiles.Length], 7f, false);
            break;
        }
    }

    /// <summary>
    /// Counts finished goal tasks; it can only be changed inside this class.
    /// </summary>
    public int TownGoalTasksDone { get; private set; }
    public string TownGoalTask => _goalTask;

    /// <summary>
    /// Builds the prompt shown next to a goal actor: name, what they are doing, and an invite when
    /// player 1 could start something.
    /// </summary>
    private string TownGoalHint(int local, int index, TownLifeActor actor, string name)
    {
        // Geen doel-state: terugvallen op het normale praatje.
        if (!World.TryGetTownLifeGoal(index, out var goal, out var kicks, out var moving, out _))
            return "💬 " + name + "  ·  [X] Praten";
        // De bal is bij je: schop hem terug.
        if (local == 1 && _goalTask == "football" && World.TownBallAtPlayer(PlayerByIndex(local).Position, out _))
            return "⚽ De bal!  ·  [X] Schop hem terug";
        // Fraction of the current day, as used elsewhere for the time of day.
        var time = Time.Day - MathF.Floor(Time.Day);
        // Museum exhibits walk only early in the day or after 0.8; otherwise
        // they stand still.
        var doing = DoingHint(goal.Activity == "exhibit"
            ? (time < 0.23f || time > 0.8f ? "loopt door het museum!" : "staat stil op zijn sokkel")
            : goal.Kind == "bus" && World.TryGetTownLifePurpose(index, out var purpose) ? purpose.Doing : GoalDoing(goal, kicks, moving));
        // While player 1 already has a task, the prompt drops the invite and only offers talking.
        if (local == 1 && _goalTask is not null)
            return "💬 " + name + doing + "  ·  [X] Praten";
        // The walk invite uses the same kicks 1 or 2 condition as TalkToGoalActor. The fetch
        // invite changes to a waiting text while the dog is still fetching.
        var invite = goal.Invite switch
        {
            "walk" when kicks is 1 or 2 => "loop je mee?",
            "fish" => "probeer de hengel!",
            "farm" => "help de kippen voeren!",
            "fetch" => (goal.Activity is "museum" or "dino") ? (World.TownDogFetching(index) ? "Rexie haalt het bot..." : "gooi het bot voor Rexie!") : (World.TownDogFetching(index) ? "de hond haalt de bal..." : "gooi de bal!"),
            "photo" => "maak een foto!",
            "paint" => "laat je schilderen!",
            "treat" => goal.Activity == "pizza" ? "een punt pizza?" : "iets lekkers?",
            "letter" => "help de post rond te brengen!",
            "knight" => "word ridder!",
            "football" => "doe je mee?",
            _ => null,
        };
        // Without an invite the prompt is the name, the doing hint and the talk key alone.
        return invite is null ? "💬 " + name + doing + "  ·  [X] Praten" : $"💬 {name}{doing}  ·  [X] Praten  ·  {invite}";
    }

    /// <summary>
    /// Handles talking to a goal-role resident. It may start a goal task, give a reward or just
    /// reply, and it returns the chat line.
    /// </summary>
    private string TalkToGoalActor(int local, int index, TownLifeActor actor, int line)
    {
        var name = char.ToUpperInvariant(actor.Name[0]) + actor.Name[1..];
        // Residents without goal data only greet.
        if (!World.TryGetTownLifeGoal(index, out var goal, out var kicks, out var moving, out var stage))
            return "💬 " + name + ": Hallo!";
        var at = PlayerByIndex(local).Position;
        var place = goal.Place;
        var pet = goal.Pet;
        // During a football task, talking first tries to kick the ball from player 1's position
        // and returns right away if that succeeds.
        if (local == 1 && _goalTask == "football" && World.KickTownBall(at))
            return KickedTownBall(name);
        // Tasks start only for player 1 with no task running, and only on even line values, except
        // fetch, which is tried on every talk.
        if (local == 1 && _goalTask is null && (line % 2 == 0 || goal.Invite == "fetch"))
        {
            switch (goal.Invite)
            {
                // A walk invite whose kicks value is not 1 or 2 matches no case and falls through
                // to the normal lines below.
                case "walk" when kicks is 1 or 2:
                    StartGoalTask("walk", index);
                    return goal.Activity == "dog" ? $"🐕 {name}: Loop je mee met {pet} en mij naar {place}? Gezellig! Blijf maar bij ons in de buurt."
                        : goal.Activity == "patrol" ? "👮 " + name + ": Loop je mee op mijn ronde? Blijf maar dicht bij me!"
                        : $"💬 {name}: Loop je mee naar {place}? Gezellig!";
                case "fish":
                    StartGoalTask("fish", index);
                    // The bite comes after a random wait between 3.5 and two
                    // seconds more.
                    _goalTaskTimer = 3.5f + 2f * FxRand();
                    return "🎣 " + name + ": Hier, hou de hengel maar vast. Sssst... even wachten op een beet...";
                // Farm, photo, treat and knight reward at once through RewardTownGoal instead of
                // starting a timed task.
                case "farm":
                    PlayMelody([523.25f, 587.33f, 523.25f]);
                    Sparkle(at, 12);
                    return RewardTownGoal(name, "farm", "🐔 " + name + ": Strooi maar wat graan... kijk, daar komen de kippen al! Tok tok tok! Dank je wel!");
                case "fetch":
                    var toward = TownLookDirection(local);
                    var fetchMuseum = goal.Activity is "museum" or "dino";
                    // If the throw does not go through, the dog is treated as still fetching and
                    // no task starts.
                    if (World.ThrowTownBall(index, local, at, toward))
                    {
                        StartGoalTask("fetch", index);
                        PlayMelody([523.25f, 659.25f]);
                        return fetchMuseum
                            ? "🦴 Je gooit het bot door de grote hal... Rexie stampt er vrolijk achteraan! Klik klak klik!"
                            : "🎾 Je gooit de bal zo ver je kan... " + pet + " rent erachteraan!";
                    }
                    return fetchMuseum ? "🦖 " + name + ": Rexie is het bot nog aan het halen. Even wachten!"
                        : $"🐕 {name}: {pet} is de bal nog aan het halen. Even wachten!";
                case "photo":
                    PlayMelody([1046.5f, 1318.51f]);
                    Sparkle(at, 10);
                    PhotosTaken++;
                    return RewardTownGoal(name, "photo", $"📷 Klik! Wat een mooie foto van {name} bij {place}!");
                case "paint":
                    StartGoalTask("paint", index);
                    // The painting task runs on a fixed 5-second timer.
                    _goalTaskTimer = 5f;
                    return "🎨 " + name + ": Blijf even stilstaan, dan schilder ik jou erbij! Niet bewegen, hoor...";
                case "treat":
                    TownTreats++;
                    PlayMelody([659.25f, 783.99f, 1046.5f]);
                    Sparkle(at, 6);
                    return RewardTownGoal(name, "treat", $"😋 {name}: Alsjeblieft, {goal.Activity switch { "pizza" => "een warme punt pizza", "bread" => "een vers broodje", "picnic" => "een boterham met kaas", "vendor" => "een sappige appel", _ => "iets lekkers" }} voor jou! Smakelijk eten!");
                // Looks holds flat x,z pairs. The letter goes to the last pair, so a length of 6
                // gives steps 2 and reads entries 4 and 5.
                case "letter" when goal.Looks is { Length: >= 2 }:
                    var steps = goal.Looks.Length / 2 - 1;
                    // Skip NaN entries; they are not letterbox positions.
                    while (steps > 0 && float.IsNaN(goal.Looks[steps * 2]))
                        steps--;
                    // The target keeps the player's current height and adds the town origin to the
                    // stored x and z offsets.
                    _goalTaskTo = new Vector3(BrickRealTownPlan.OriginX + goal.Looks[steps * 2], at.Y, BrickRealTownPlan.OriginZ + goal.Looks[steps * 2 + 1]);
                    StartGoalTask("letter", index);
                    return $"✉️ {name}: Wil jij deze brief bezorgen? Hij moet naar de deur verderop in {place}. Ik wijs je de weg: kijk naar het pijltje!";
                case "knight":
                    PlayMelody([392f, 523.25f, 659.25f, 783.99f]);
                    Confetti(at, 30);
                    return RewardTownGoal(name, "knight", "⚔️ " + name + ": Kniel maar... Ik sla je tot ridder van de Ridderburcht! Sta op, dappere ridder!");
                case "football":
                    // When joining fails no task starts and the kick count is not reset, but the
                    // same invite text is still returned.
                    if (World.JoinTownFootball(index, local))
                    {
                        StartGoalTask("football", index);
                        _goalKicks = 0;
                    }
                    return $"⚽ " + name + ": Doe je mee? Ik speel de bal naar je toe! Druk X als hij bij je is.";
            }
        }
        // Bus riders use their purpose line whenever one exists; other goal actors use it only on
        // every third line value.
        if (goal.Kind == "bus" && TownPurposeLine(index, line) is { } busLine)
            return "🚌 " + name + ": " + busLine;
        if (line % 3 == 0 && TownPurposeLine(index, line) is { } doingLine)
            return $"{GoalEmoji(goal.Activity)} {name}: {doingLine}";
        // Default reply from GoalLine, led by the emoji for the goal's activity.
        return $"{GoalEmoji(goal.Activity)} {name}: {GoalLine(goal, kicks, moving, stage, line, actor)}";
    }
}
