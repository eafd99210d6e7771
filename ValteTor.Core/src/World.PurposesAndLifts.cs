/*
 * Gives town residents a Dutch purpose line and reason, and runs the town lifts. For the purpose
 * text, a fixed per-name table is one source; the other is a default built from the actor's job
 * prefix, role and age, with a stable name hash picking the variant. Goal activities get their own
 * phrases. BuildRealTownLifts turns lift-mode ride models into LiftState entries. Button presses
 * and picks then feed each lift's target and call queue, and UpdateRealTownLifts moves doors and
 * cab and queues arrivals. The pose, carry and collision queries read that same shared state. Most
 * public lift methods call EnsureRealTownRides first, and lift indices go straight into _lifts, so
 * callers must pass a valid index.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Tries the job prefixes in order first, then the Sitter role, then age, and the first match
    /// wins. A non-default Role picks the stationed wording over the roaming one, and the caller's
    /// next text is passed through as the third field.
    /// </summary>
    private static LifePurposeProfileData DefaultLifePurpose(TownLifeActor actor, string next)
    {
        // The district name is used only by the Sitter sentence.
        var name = LifeDistrict(actor);
        if (actor.Job.StartsWith("tover-", StringComparison.Ordinal))
        {
            return new LifePurposeProfileData(
                actor.Role != default(TownLifeRole) ? "houdt zijn toverpost bezet" : "verkent zijn toverroute",
                "We bereiden samen een nieuwe toverles voor. Ik bekijk de herkenningspunten op mijn pad en blijf bij mijn eigen veilige route.",
                next);
        }

        if (actor.Job.StartsWith("indy-", StringComparison.Ordinal))
        {
            return new LifePurposeProfileData(
                actor.Role != default(TownLifeRole) ? "houdt de expeditiepost bezet" : "zoekt sporen langs de expeditieroute",
                "Onze expeditie onderzoekt de Avonturenkloof. Ik kijk vanaf mijn eigen pad uit naar sporen tussen de ruïnes.",
                next);
        }

        if (actor.Job.StartsWith("strand-", StringComparison.Ordinal))
        {
            return new LifePurposeProfileData(
                actor.Role != default(TownLifeRole) ? "geniet van zijn vaste vakantieplek" : "verkent zijn vakantieplekje",
                "Vandaag neem ik rustig de tijd voor dit deel van het strandresort. Ik kijk goed om me heen en blijf bij mijn eigen plekje.",
                next);
        }

        if (actor.Job.StartsWith("vriend-", StringComparison.Ordinal))
        {
            return new LifePurposeProfileData(
                actor.Role != default(TownLifeRole) ? "helpt op zijn vaste plek met de vriendendag" : "zoekt ideeën voor de vriendendag",
                "We bereiden samen een gezellige vriendendag voor. Ik verzamel op mijn ronde ideeën uit Heartlake City.",
                next);
        }

        // Reached only when no job prefix matched, so a sitter with a prefixed job keeps the job
        // text.
        if (actor.Role == TownLifeRole.Sitter)
            return new LifePurposeProfileData(
                "neemt tijd voor een afspraak",
                $"Ik heb hier mijn vaste rust- of ontmoetingsplek in {name}.",
                next);

        // Kid is tested before Old, so an actor flagged as both gets the child list. Kids and
        // adults have three activities and old actors two.
        string[] activities = actor.Kid
            ? ["verkent de buurt met een speurtocht", "zoekt ideeën voor een tekening", "oefent zijn buurtwandeling"]
            : actor.Old
                ? ["maakt zijn dagelijkse ommetje", "bekijkt hoe de buurt verandert"]
                : ["bekijkt de buurt voor een afspraak", "verzamelt ideeën voor het buurtfeest", "maakt zijn dagelijkse buurtronde"];

        // The name hash keeps the choice stable for a given name across runs, unlike
        // string.GetHashCode, which varies per process. The modulo keeps it within the list
        // length.
        var variant = (int)(LifeNameHash(actor.Name) % (uint)activities.Length);
        string[] reasons =
        [
            "Ik wil de buurt goed leren kennen. Daarom neem ik bij iedere halte rustig de tijd om rond te kijken.",
            "Ik zoek mooie kleuren en vormen voor een tekening van de buurt. Zo krijg ik onderweg steeds nieuwe ideeën.",
            "Een dagelijks rondje houdt me fit. Bij de rustpunten kijk ik hoe het met de buurt gaat."
        ];
        // Kids and adults use the same index for reason and activity. Old actors have only two
        // activities, so variant 0 maps to reason 2 (the fitness round) and variant 1 maps to
        // reason 0.
        var reasonIndex = actor.Old ? variant == 0 ? 2 : 0 : variant;
        return new LifePurposeProfileData(activities[variant], reasons[reasonIndex], next);
    }

    /// <summary>
    /// Matches the exact name with ordinal, case-sensitive string comparison and returns null for
    /// any name not listed. Names joined with or share one profile.
    /// </summary>
    private static LifePurposeProfileData? NamedLifePurpose(string name)
    {
        return name switch
        {
            "oma Riet" => new LifePurposeProfileData(
                "maakt haar verjaardagsrondje",
                "Ik ben vandaag tachtig! Ik wandel rond de fontein en verzamel de felicitaties van mijn buren.",
                "Bij mijn volgende halte kijk ik wie er op het plein is. Het verjaardagsfeest leeft in de hele buurt!"),
            "Lotte" => new LifePurposeProfileData(
                "zoekt kleuren voor de verjaardagsbloemen",
                "Oma Riet is jarig. Ik bekijk onderweg welke gele bloemen en kleuren mooi bij haar feest passen.",
                "Bij de volgende halte bekijk ik de etalages nog eens goed."),
            "Daan" => new LifePurposeProfileData(
                "verkent de straat voor zijn fietsplan",
                "Ik wil mijn fiets weer in orde maken. Op mijn rondje bedenk ik wat ik aan monteur Stijn wil vragen.",
                "Daarna maak ik mijn rondje over hetzelfde vrije pad af."),
            "opa Henk" => new LifePurposeProfileData(
                "maakt een rustig hondenrondje",
                "Mijn hond en ik blijven gezellig bij elkaar. We lopen ons vertrouwde rondje door de woonstraat.",
                "Bij de volgende halte laten we de hond even snuffelen en lopen we terug."),
            "Fleur" or "Lars" => new LifePurposeProfileData(
                "maakt een wandeling met zijn hond",
                "Mijn hond heeft iedere dag beweging nodig. Samen volgen we onze eigen route door de buurt.",
                "Bij de volgende halte nemen we even pauze en lopen we langs hetzelfde pad terug."),
            "Sem" => new LifePurposeProfileData(
                "zoekt zijn bal rond het plein",
                "Ik zoek mijn bal en kijk daarom goed rond bij de fontein. Wil jij ook je ogen openhouden?",
                "Bij de volgende halte kijk ik nog eens achterom."),
            "Emma" => new LifePurposeProfileData(
                "bekijkt de etalages met haar zakgeldplan",
                "Ik spaar mijn zakgeld en bekijk onderweg wat ik later wil kopen. Vandaag houd ik het bij rondkijken.",
                "Daarna vergelijk ik mijn ideeën bij de volgende halte."),
            "Julia" => new LifePurposeProfileData(
                "verzamelt ideeën tijdens haar kantoorpauze",
                "Tijdens mijn pauze kijk ik naar de winkels en gebouwen. Dat geeft me nieuwe ideeën voor mijn werk.",
                "Daarna loop ik mijn vertrouwde ronde weer terug."),
            "Eva" => new LifePurposeProfileData(
                "verzamelt ideeën voor een vriendinnenmiddag",
                "Ik bedenk wat we op onze volgende vriendinnenmiddag kunnen doen. Mijn wandeling geeft me inspiratie.",
                "Bij de volgende halte bekijk ik nog een stukje van de Hartenlaan."),
            "Lieke" or "Mila" => new LifePurposeProfileData(
                "zoekt onderwerpen voor haar volgende boek",
                "Ik zoek onderweg onderwerpen voor mijn volgende boek. Ik onthoud wat ik bij de haltes zie.",
                "Daarna neem ik mijn ideeën mee terug langs dezelfde route."),
            "Joep" => new LifePurposeProfileData(
                "verkent zijn krantenronde",
                "Ik bekijk de brievenbussen langs mijn route. Zo leer ik de buurt kennen voor mijn volgende krantenronde.",
                "Bij de volgende halte kijk ik welk huis ik herken."),
            "Jesse" or "Saar" => new LifePurposeProfileData(
                "zoekt goede verstopplekken",
                "We bedenken een nieuw verstopspel. Ik zoek vanaf dit pad herkenningspunten en goede plekjes.",
                "Daarna bekijk ik het pad vanaf de andere kant."),
            "opa Wim" => new LifePurposeProfileData(
                "wacht rustig op het bankje",
                "Ik ontzie mijn knie en kijk vanaf dit bankje naar de duiven en de mensen op het plein.",
                "Ik blijf hier nog even zitten; je mag gerust komen praten."),
            "oma Joke" => new LifePurposeProfileData(
                "denkt aan haar verjaardagscadeau",
                "Ik bedenk vanaf dit bankje welke kleuren ik voor de sjaal van oma Riet wil gebruiken.",
                "Ik blijf gezellig naast opa Wim zitten en bekijk het plein."),
            "Roos" => new LifePurposeProfileData(
                "houdt de ontmoetingsplek vrij",
                "Dit bankje is mijn vaste ontmoetingsplek. Ik kijk alvast uit naar bekenden op het plein.",
                "Ik blijf hier nog even wachten en genieten van het uitzicht."),
            "Linda" => new LifePurposeProfileData(
                "neemt pauze van de dierenwinkel",
                "Ik neem op dit bankje een rustige pauze en denk na over de dieren die ik verzorg.",
                "Daarna blijf ik nog even beschikbaar voor een praatje."),
            "Pim" => new LifePurposeProfileData(
                "geniet van zijn ijsmoment",
                "Ik zit rustig op het plein en geniet van mijn ijsmoment tussen het spelen door.",
                "Ik blijf nog even zitten en kijk naar de muziek en de fontein."),
            "Gert" => new LifePurposeProfileData(
                "bekijkt het nieuws uit de buurt",
                "Vanaf dit bankje vergelijk ik het buurtnieuws met wat ik zelf op het plein zie.",
                "Ik blijf nog even zitten en luister naar de gesprekken om me heen."),
            _ => null
        };
    }

    /// <summary>
    /// FNV-1a over the string's UTF-16 code units, using the standard 32-bit offset basis and
    /// prime. An empty name returns the basis unchanged.
    /// </summary>
    private static uint LifeNameHash(string name)
    {
        var hash = 2166136261U;
        foreach (var ch in name)
            hash = (hash ^ ch) * 16777619U;
        return hash;
    }

    /// <summary>
    /// Maps an activity keyword to a short Dutch verb phrase. "photo" and "tourist" share one
    /// phrase, and any unknown keyword, including an empty one, gets the generic day-programme
    /// phrase.
    /// </summary>
    private static string GoalPurposeTask(string activity)
    {
        return activity switch
        {
            "dog" => "laat de hond uit",
            "shop" => "doet boodschappen",
            "work" => "werkt",
            "school" => "gaat naar school",
            "post" => "bezorgt post",
            "bread" => "bezorgt brood",
            "pizza" => "bezorgt pizza",
            "sweep" => "veegt de route schoon",
            "windows" => "zorgt voor de ramen",
            "garden" => "zorgt voor de tuin",
            "paint" => "schildert",
            "fish" => "vist",
            "photo" or "tourist" => "maakt foto's",
            "patrol" => "houdt de wacht",
            "jog" => "traint voor de stadsloop",
            "cycle" => "fietst zijn ronde",
            "skate" => "schaatst",
            "ski" => "skiet",
            "queue" => "wacht op zijn beurt",
            "picnic" => "houdt een picknick",
            "football" => "speelt voetbal",
            "vendor" => "houdt zijn kraam open",
            "sunbathe" => "rust uit in de zon",
            "holiday" => "verkent zijn vakantiebestemming",
            "knight" => "bewaakt de burcht",
            "farm" => "zorgt voor de boerderij",
            "bus" => "reist met de bus",
            "fetch" => "speelt apporteren",
            "read" => "leest",
            "play" => "speelt",
            "museum" => "houdt de nachtwacht",
            "dino" => "speelt met het bot",
            "moai" => "ontvangt museumbezoekers",
            "exhibit" => "speelt mee in het museumverhaal",
            "vet" => "bezoekt de dierenarts",
            _ => "volgt zijn dagprogramma"
        };
    }

    /// <summary>
    /// Builds a first-person reason from the goal's activity and place. For dog and fetch it names
    /// goal.Pet when non-empty, otherwise a generic dog. The four museum activities share one fixed
    /// sentence, and anything else wraps GoalPurposeTask in a general sentence.
    /// </summary>
    private static string GoalPurposeReason(TownLifeActor actor, TownLifeGoal goal)
    {
        return goal.Activity switch
        {
            "shop" => $"Ik haal mijn boodschappen bij {goal.Place} en neem mijn tas weer mee terug.",
            "work" => $"Mijn werkdag speelt zich af bij {goal.Place}. Daarna ga ik langs mijn route weer naar huis.",
            "school" => $"Mijn lesdag begint bij {goal.Place}. Ik wil op tijd zijn voor mijn klas.",
            "vet" => $"Ik ga voor de verzorging van mijn dier naar {goal.Place} en kom langs mijn eigen route weer terug.",
            "post" or "bread" or "pizza" => $"De mensen bij {goal.Place} wachten op mijn bezorging. Daarom maak ik deze ronde.",
            "dog" or "fetch" => $"Samen bewegen en spelen hoort bij de dagelijkse verzorging van {(goal.Pet.Length > 0 ? goal.Pet : "de hond")}.",
            "dino" or "moai" or "museum" or "exhibit" => "Wij spelen samen het verhaal van het museum dat 's nachts tot leven komt.",
            _ => $"Mijn taak is: {GoalPurposeTask(goal.Activity)} bij {goal.Place}. Zo draag ik mijn eigen stukje bij aan de buurt."
        };
    }

    /// <summary>
    /// Rebuilds every lift from the ride models; a lift is a cab car with its two door-leaf cars
    /// plus at least two landing spots.
    /// </summary>
    private void BuildRealTownLifts()
    {
        // Arrivals are cleared too, so no queued lift index refers to an entry from the old list.
        _lifts.Clear();
        _liftArrivals.Clear();
        // Without a ride table both lists stay empty, and every lift query sees zero lifts.
        if (RealTownModelRides is not { } rides)
            return;

        foreach (var town in TownRideInstances())
        {
            var building = town.Building;
            // Only ride models in mode 4 are lifts; every other ride model is skipped here.
            if (!rides.TryGetValue(town.Model, out var ride) || ride.Mode != 4)
                continue;

            // All trains are flattened into one list. A lift's index into this list becomes
            // LiftState.Car, which PublishLiftCars uses to address the cab and its leaves.
            var cars = new List<RealTownRideCar>();
            foreach (var train in ride.Trains)
                cars.AddRange(train);
            var origin = town.Origin;
            var quarter = town.Quarter;
            // Every car instance of a lift model is registered as a ride part, including cars in
            // groups dropped below for lacking stops.
            foreach (var car in cars)
                foreach (var i in car.Instances)
                    _rideTownParts.Add(TownPartKey(building, i));

            // With no spot table or no entry for this model, the list is empty, so every group
            // falls short of two stops and no lift is made.
            var spots = RealTownModelSpots != null
                && RealTownModelSpots.TryGetValue(town.Model, out var found) ? found : [];
            // Cars come in threes: the cab at at, then its leaves at at+1 and at+2. With seven
            // cars, groups start at 0 and 3, and car 6 is ignored.
            for (var at = 0; at + 2 < cars.Count; at += 3)
            {
                var car = cars[at];
                var stops = new List<(float D, string Name)>();
                // Landings are matched in model space as "liftstop" spots within 1 unit of the cab
                // centre on X and Z. Only origin.Y is added, giving world heights.
                foreach (var spot in spots)
                    if (spot.Kind == "liftstop" && MathF.Abs(spot.At.X - car.Centre.X) < 1f && MathF.Abs(spot.At.Z - car.Centre.Z) < 1f)
                        stops.Add((spot.At.Y + origin.Y, spot.Text));
                if (stops.Count < 2)
                    continue; // fewer than two landings, no lift.
                // Ascending order makes index 0 the lowest landing and ^1 the top. The bounds and
                // NextRealTownLiftPick rely on this order.
                stops.Sort((p, q) => p.D.CompareTo(q.D));

                // Only the horizontal part of the cab's forward is kept, so Facing and Right span
                // the floor plane.
                var facing = BrickPartPlacement.Rotate(car.Forward, quarter);
                facing.Y = 0;
                // A forward that is vertical or zero falls back to -Z. Right is Facing turned a
                // quarter about Y: facing (0,0,1) gives right (-1,0,0).
                facing = facing.LengthSquared() > 1e-6f ? Vector3.Normalize(facing) : -Vector3.UnitZ;
                var lift = new LiftState
                {
                    Building = building, Car = at,
                    Home = BrickPartPlacement.Rotate(car.Centre, quarter) + origin,
                    Facing = facing, Right = new Vector3(-facing.Z, 0, facing.X),
                    CabForward = BrickPartPlacement.Rotate(car.Forward, quarter),
                    Stops = stops.ConvertAll(s => s.D).ToArray(),
                    Names = stops.ConvertAll(s => s.Name).ToArray(),
                };
                // The leaves' rest positions and slide directions get the same quarter turn and
                // origin as the cab.
                for (var half = 0; half < 2; half++)
                {
                    var leaf = cars[at + 1 + half];
                    lift.LeafHome[half] = BrickPartPlacement.Rotate(leaf.Centre, quarter) + origin;
                    lift.LeafSlide[half] = BrickPartPlacement.Rotate(leaf.Forward, quarter);
                }
                // The cab starts at the landing nearest its modelled height, and ties keep the
                // lower stop. With stops 0, 4 and 8 and Home.Y 3.9, it starts at stop 1.
                var start = 0;
                for (var stop = 1; stop < lift.Stops.Length; stop++)
                    if (MathF.Abs(lift.Stops[stop] - lift.Home.Y) < MathF.Abs(lift.Stops[start] - lift.Home.Y))
                        start = stop;
                lift.At = start;
                lift.Y = lift.Stops[start];

                // The coarse bounds reach 3.8 out from the shaft centre. Vertically they span from
                // half a unit below the lowest stop to the top stop plus the 3-unit cab and half a
                // unit. With stops 0 and 8 that is Y -0.5 to 11.5.
                var radius = new Vector3(3.8f, 0, 3.8f);
                lift.Min = new Vector3(lift.Home.X, lift.Stops[0] - 0.5f, lift.Home.Z) - radius;
                lift.Max = new Vector3(lift.Home.X, lift.Stops[^1] + 3f + 0.5f, lift.Home.Z) + radius;
                _lifts.Add(lift);
            }
        }
    }

    /// <summary>Publishes every lift's car and its two door leaves at their current height and opening.</summary>
    private void PublishLiftCars()
    {
        // Appends one pose for each cab and two for its leaves to _rideCars.
        foreach (var lift in _lifts)
        {
            // The offset from the modelled height is added to the cab and both leaves, so they
            // ride together.
            var rise = Vector3.UnitY * (lift.Y - lift.Home.Y);
            // The flattened car index is passed as its value shifted right by three and its low
            // three bits.
            _rideCars.Add(new RealTownRideCarPose(lift.Building, lift.Car >> 3, lift.Car & 7,
                lift.Home + rise, lift.CabForward));
            for (var half = 0; half < 2; half++)
            {
                // The leaves sit at Car+1 and Car+2, matching the grouping in BuildRealTownLifts.
                var leaf = lift.Car + 1 + half;
                // Each leaf moves along its slide vector by half of it at full opening (Door 1)
                // and not at all when shut.
                _rideCars.Add(new RealTownRideCarPose(lift.Building, leaf >> 3, leaf & 7,
                    lift.LeafHome[half] + rise + lift.LeafSlide[half] * (0.5f * lift.Door),
                    lift.LeafSlide[half]));
            }
        }
    }

    /// <summary>How many lifts the towns have.</summary>
    public int RealTownLiftCount
    {
        get
        {
            EnsureRealTownRides();
            return _lifts.Count;
        }
    }

    /// <summary>The lift's frame — where its car stands and which way it faces — and its stop heights.</summary>
    public (int Building, Vector3 Foot, Vector3 Facing, IReadOnlyList<float> Stops) RealTownLiftAt(int lift)
    {
        EnsureRealTownRides();
        var e = _lifts[lift];
        // The foot takes the shaft's X and Z with the cab's current Y, so it follows the cab while
        // it rides.
        return (e.Building, new Vector3(e.Home.X, e.Y, e.Home.Z), e.Facing, e.Stops);
    }

    /// <summary>Where a lift stands (-1 while it rides), where it is going, the stop picked in it
    /// and how far its doors are open.</summary>
    public (int At, int Target, int Pick, float Door) RealTownLiftState(int lift)
    {
        EnsureRealTownRides();
        var e = _lifts[lift];
        return (e.At, e.Target, e.Pick, e.Door);
    }

    /// <summary>What the landing is called when it stops at one — a verdieping says so,
    /// the ground floor says the ground floor.</summary>
    public string RealTownLiftStopName(int lift, int stop)
    {
        EnsureRealTownRides();
        var name = _lifts[lift].Names[stop];
        // Landing labels "0" and "dak" get fixed phrases, and any other label is prefixed with
        // "verdieping ".
        return name switch { "0" => "de begane grond", "dak" => "het dak", _ => "verdieping " + name };
    }

    /// <summary>How many landings this lift has.</summary>
    public int RealTownLiftStops(int lift)
    {
        EnsureRealTownRides();
        return _lifts[lift].Stops.Length;
    }

    /// <summary>A point in the lift's frame: along and across the car, and height above its floor.</summary>
    private static Vector3 LiftLocal(LiftState lift, Vector3 p)
    {
        // X is across the cab along Right, Y is height above its current floor, and Z is along
        // Facing. With Facing +Z, a point one unit in front of the cab at floor level gives
        // (0,0,1).
        var q = p - new Vector3(lift.Home.X, lift.Y, lift.Home.Z);
        return new Vector3(Vector3.Dot(q, lift.Right), q.Y, Vector3.Dot(q, lift.Facing));
    }

    /// <summary>Which lift a child is at, if any: inside the cab, or at one of its landings.</summary>
    public bool TryFindRealTownLift(Vector3 feet, out int lift, out bool inside, out int stop)
    {
        // The outs are reset first, so a false return leaves -1, false and -1.
        lift = -1; inside = false; stop = -1;
        EnsureRealTownRides();
        for (var i = 0; i < _lifts.Count; i++)
        {
            var e = _lifts[i];
            // The coarse bounds reject most lifts before any frame maths.
            if (feet.X < e.Min.X || feet.X > e.Max.X || feet.Z < e.Min.Z || feet.Z > e.Max.Z
                || feet.Y < e.Min.Y || feet.Y > e.Max.Y)
                continue;
            var local = LiftLocal(e, feet);
            // Inside the 3x3 cab and just above its floor counts as in the cab. The stop reported
            // is e.At, which is -1 while the lift rides.
            if (MathF.Abs(local.X) < 1.5f && MathF.Abs(local.Z) < 1.5f
                && local.Y > -0.4f && local.Y < 2.5f)
            {
                lift = i; inside = true; stop = e.At;
                return true;
            }
            // The landing zone lies in front of the doorway, 1.4 to 3.7 along Facing and within
            // 1.6 sideways.
            if (MathF.Abs(local.X) > 1.6f
                || local.Z < 1.4f || local.Z > 3.7f)
                continue;
            // A landing matches when the feet are within 0.6 of its height. The first lift in the
            // list that matches wins.
            for (var at = 0; at < e.Stops.Length; at++)
                if (MathF.Abs(feet.Y - e.Stops[at]) < 0.6f)
                {
                    lift = i; stop = at;
                    return true;
                }
        }
        return false;
    }

    /// <summary>Presses a landing's button. A lift standing there with nothing to do answers by
    /// opening; otherwise the stop goes in its queue. True when it is open here.</summary>
    public bool CallRealTownLift(int lift, int stop)
    {
        EnsureRealTownRides();
        var e = _lifts[lift];
        // A lift standing at this stop with no target gets a 4-second hold. UpdateRealTownLifts
        // then opens its doors and keeps them open.
        if (e.At == stop && e.Target < 0)
        {
            // Pressed where it stands is an answer, not a call into the shaft.
            e.Hold = 4f;
            return true;
        }
        // A stop that is already the target or already queued is not added again. A lift still at
        // this stop but about to leave queues it for a return.
        if (e.Target != stop && !e.Calls.Contains(stop))
            e.Calls.Add(stop);
        return false;
    }

    /// <summary>The next stop to offer when picking: the one after the current pick or target,
    /// skipping where the lift stands, or else the top floor (the ground floor from the top).</summary>
    public int NextRealTownLiftPick(int lift)
    {
        EnsureRealTownRides();
        var e = _lifts[lift];
        // Picking continues after the pending pick, else after the target. With neither, it offers
        // the top floor, or the ground floor when standing at the top.
        var count = e.Stops.Length;
        var after = e.Pick >= 0 ? e.Pick : e.Target >= 0 ? e.Target : -1;
        var next = after < 0 ? (e.At == count - 1 ? 0 : count - 1) : (after + 1) % count;
        // With three stops, the lift at 1 and a pick of 0, the next candidate is 1; it is skipped
        // and 2 is offered. With nothing chosen, the lift's own stop is never offered unless there
        // is only one stop.
        return next == e.At && after >= 0 ? (next + 1) % count : next;
    }

    /// <summary>A child telling the lift where to go, rather than calling it: after a short
    /// pause it goes there.</summary>
    public void PickRealTownLiftStop(int lift, int stop)
    {
        EnsureRealTownRides();
        var e = _lifts[lift];
        // An out-of-range stop is ignored.
        if (stop < 0 || stop >= e.Stops.Length)
            return;
        // A pending call for the same stop is dropped so the lift does not visit it twice.
        e.Calls.Remove(stop);
        // While riding, the target changes at once. UpdateRealTownLifts brakes any speed pointing
        // the wrong way before reversing.
        if (e.At < 0)
        {
            // Picked while it rides: go there.
            e.Target = stop;
            return;
        }
        // At a landing the pick waits 1.6 seconds, and each new pick restarts that wait.
        e.Pick = stop;
        e.PickTimer = 1.6f;
    }

    /// <summary>Takes the next landing a lift has arrived at, if any.</summary>
    public bool TakeRealTownLiftArrival(out int lift, out int stop)
    {
        // Arrivals come out in the order UpdateRealTownLifts queued them.
        if (_liftArrivals.Count == 0)
        {
            lift = stop = -1;
            return false;
        }
        (lift, stop) = _liftArrivals.Dequeue();
        return true;
    }

    /// <summary>Moves the lifts towards their landings and opens and shuts their doors; someone
    /// standing in a doorway keeps it open.</summary>
    public void UpdateRealTownLifts(float dt, ReadOnlySpan<Vector3> people)
    {
        // A zero, negative or non-finite dt changes nothing, so no lift moves and nothing is
        // republished.
        EnsureRealTownRides();
        if (_lifts.Count == 0 || !float.IsFinite(dt) || dt <= 0f)
            return;

        // A long frame only slows the lift, never makes it jump.
        dt = MathF.Min(dt, 0.1f);
        // This becomes true when any lift's height or door opening changed this frame.
        var stopped = false;
        for (var lift = 0; lift < _lifts.Count; lift++)
        {
            var e = _lifts[lift];
            var wasY = e.Y;
            var wasDoor = e.Door;
            e.Moved = 0;

            // The pick timer only counts while a pick is pending. A pick of the stop the lift
            // already stands at just clears, leaving the lift idle.
            if (e.Pick >= 0 && (e.PickTimer -= dt) <= 0f)
            {
                if (e.Pick != e.At)
                    e.Target = e.Pick;
                e.Pick = -1;
            }

            // Calls are served first in, first out, and only when there is no target, so a pick or
            // a journey under way is not overridden. A call for the current stop turns into a
            // 4-second hold.
            if (e.Target < 0 && e.Calls.Count > 0)
            {
                e.Target = e.Calls[0];
                e.Calls.RemoveAt(0);
                if (e.Target == e.At)
                {
                    e.Target = -1;
                    e.Hold = 4f;
                }
            }

            // Someone standing in the doorway keeps the doors open.
            var blocked = false;
            foreach (var person in people)
            {
                var local = LiftLocal(e, person);
                // The doorway box is just in front of the cab floor, within 0.8 sideways and below
                // head height.
                if (MathF.Abs(local.X) < 0.8f
                    && local.Z > 0.15f && local.Z < 2.1f
                    && local.Y > -0.5f && local.Y < 2f)
                {
                    blocked = true;
                    break;
                }
            }

            // The travel branch runs when there is a target other than the current stop, or while
            // riding with a target. An idle lift at a landing falls to the branch below.
            if (e.Target >= 0 && e.Target != e.At || e.At < 0 && e.Target >= 0)
            {
                // The doors must be fully shut before the cab moves. A person in the doorway while
                // the lift still stands at a landing opens them again instead.
                if (e.Door > 0f)
                    e.Door = blocked && e.At >= 0
                        ? MathF.Min(1f, e.Door + dt / LiftDoorSeconds)
                        : MathF.Max(0f, e.Door - dt / LiftDoorSeconds);
                else
                {
                    // At -1 marks the lift as riding from the first moving frame.
                    e.At = -1;
                    var to = e.Stops[e.Target];
                    var gap = to - e.Y;
                    // The wanted speed is the square root of four times the gap, kept between 0.3
                    // and 5. A gap of 4 gives 4, a gap of 9 is capped at 5, and a gap of 0.01 is
                    // raised to 0.3.
                    var direction = MathF.Sign(gap);
                    // The remaining distance sets the speed, so it slows to a creep near the landing.
                    var wanted = direction * MathF.Max(0.3f, MathF.Min(5f,
                        MathF.Sqrt(4f * MathF.Abs(gap))));
                    // A speed pointing away from the target is first braked at 2 per second
                    // squared down to zero. Otherwise the lift accelerates at that rate up to the
                    // wanted speed, and it drops straight to it when the wanted speed is lower.
                    if (MathF.Sign(e.Speed) != direction && e.Speed != 0f)
                        e.Speed = MathF.Sign(e.Speed)
                            * MathF.Max(0f, MathF.Abs(e.Speed) - 2f * dt);
                    else
                        e.Speed = MathF.Abs(wanted) > MathF.Abs(e.Speed)
                            ? direction * MathF.Min(MathF.Abs(wanted), MathF.Abs(e.Speed) + 2f * dt)
                            : wanted;
                    var step = e.Speed * dt;
                    // It arrives when the rest of the gap fits in this step plus 2 mm while
                    // heading towards the stop, or when the gap is under 2 mm. Y snaps exactly
                    // onto the stop height.
                    if (MathF.Abs(gap) <= MathF.Abs(step) + 0.002f && MathF.Sign(e.Speed) == direction || MathF.Abs(gap) < 0.002f)
                    {
                        e.Y = to;
                        e.Speed = 0f;
                        e.At = e.Target;
                        e.Target = -1;
                        // On arrival the doors get a 4-second hold, any queued call for this stop
                        // is dropped, and the arrival is queued for TakeRealTownLiftArrival.
                        e.Hold = 4f;
                        e.Calls.Remove(e.At);
                        _liftArrivals.Enqueue((lift, e.At));
                    }
                    else
                        e.Y += step;
                }
            }
            else if (e.At >= 0)
            {
                if (e.Hold > 0)
                {
                    // The doors open fully and stay open while the hold lasts.
                    e.Door = MathF.Min(1f, e.Door + dt / LiftDoorSeconds);
                    // The hold only counts down once the doors are fully open, so they stay fully
                    // open for 4 seconds.
                    if (e.Door >= 1f)
                        e.Hold -= dt;
                }
                else if (e.Pick >= 0)
                {
                    // Doors stay as they are for the child choosing until the cab has
                    // actually been told where to go.
                }
                else
                    e.Door = blocked
                        ? MathF.Min(1f, e.Door + dt / LiftDoorSeconds)
                        : MathF.Max(0f, e.Door - dt / LiftDoorSeconds);
            }
            // Moved is the height change of this update; RealTownLiftCarry reads it until the next
            // update.
            e.Moved = e.Y - wasY;
            stopped |= e.Y != wasY || e.Door != wasDoor;
        }

        // Republish only when a car or its doors moved.
        if (stopped)
            PublishRideCars();
    }

    /// <summary>How fast a child is carried by a lift they stand on this frame, if any.</summary>
    public float RealTownLiftCarry(Vector3 feet)
    {
        // Returns the height change of the last update, not a rate. It gives it for the first
        // moving lift whose cab footprint holds the feet.
        foreach (var lift in _lifts)
        {
            if (lift.Moved == 0)
                continue;
            // Where the carriage was before this frame's move.
            var was = new Vector3(lift.Home.X, lift.Y - lift.Moved, lift.Home.Z);
            // The test uses the cab's position before the move, so feet that have not yet been
            // carried still match.
            var q = feet - was;
            var sideways = Vector3.Dot(q, lift.Right);
            var along = Vector3.Dot(q, lift.Facing);
            // The box is the 3x3 cab, from just below its floor up to the 3-unit ceiling.
            if (MathF.Abs(sideways) < 1.5f && MathF.Abs(along) < 1.5f
                && q.Y > -0.3f && q.Y < 3f)
                return lift.Moved;
        }
        return 0f;
    }

    /// <summary>A lift box, expressed in the lift's own frame: along and across the car, and
    /// height above its floor. Frame-relative, so a lift of any orientation sweeps correctly.</summary>
    private static bool LiftBoxOverlaps(LiftState l, float y, float a0, float a1, float b0, float b1,
        float h0, float h1, Vector3 min, Vector3 max)
    {
        // Maps two opposite frame corners to world space. Heights come from y plus h0 and h1, so
        // only the X and Z of these corners matter.
        var p = l.Home + l.Right * a0 + l.Facing * b0;
        var q = l.Home + l.Right * a1 + l.Facing * b1;
        // Min and Max of the two corners give an axis-aligned box for the test.
        var lo = Vector3.Min(p, q);
        var hi = Vector3.Max(p, q);
        // Strict comparisons mean boxes that only touch faces do not overlap.
        return min.X < hi.X && max.X > lo.X && min.Z < hi.Z && max.Z > lo.Z && min.Y < y + h1 && max.Y > y + h0;
    }

    /// <summary>The buildings of the other lifts whose bounds a box reaches into.</summary>
    internal int[] LiftBuildingsNear(Vector3 min, Vector3 max, int except)
    {
        // This tests only the coarse lift bounds, not the cab pieces.
        if (_lifts.Count == 0)
            return [];
        // Several lifts in one building give that building once.
        var found = new HashSet<int>();
        foreach (var other in _lifts)
            if (other.Building != except && min.X < other.Max.X && max.X > other.Min.X
                && min.Z < other.Max.Z && max.Z > other.Min.Z && min.Y < other.Max.Y && max.Y > other.Min.Y)
                found.Add(other.Building);
        return found.Count == 0 ? [] : [.. found];
    }

    /// <summary>Whether a box runs into a lift: its car's floor, ceiling, walls and doors where it
    /// stands, or the gate at any of its landings.</summary>
    private bool OverlapsRealTownLifts(Vector3 min, Vector3 max, int[]? ignore = null)
    {
        // Lifts whose building is in ignore are skipped whole.
        if (_lifts.Count == 0)
            return false;
        foreach (var l in _lifts)
        {
            if (ignore != null && Array.IndexOf(ignore, l.Building) >= 0)
                continue;
            // The coarse bounds reject a lift before any of its pieces are tested.
            if (min.X > l.Max.X || max.X < l.Min.X || min.Z > l.Max.Z || max.Z < l.Min.Z || min.Y > l.Max.Y || max.Y < l.Min.Y)
                continue;
            // The cab pieces follow the cab's current height.
            var y = l.Y;

            // The floor, the ceiling, the back and side walls and the front either side
            // of the doorway.
            if (LiftBoxOverlaps(l, y, -1.5f, 1.5f, -1.5f, 1.5f, -0.2f, 0f, min, max)
                || LiftBoxOverlaps(l, y, -1.5f, 1.5f, -1.5f, 1.5f, 3f, 3.2f, min, max)
                || LiftBoxOverlaps(l, y, -1.5f, 1.5f, -1.5f, -1.38f, 0f, 3f, min, max)
                || LiftBoxOverlaps(l, y, -1.5f, -1.38f, -1.5f, 1.5f, 0f, 3f, min, max)
                || LiftBoxOverlaps(l, y, 1.38f, 1.5f, -1.5f, 1.5f, 0f, 3f, min, max)
                || LiftBoxOverlaps(l, y, -1.5f, -0.5f, 1f, 1.5f, 0f, 3f, min, max)
                || LiftBoxOverlaps(l, y, 0.5f, 1.5f, 1f, 1.5f, 0f, 3f, min, max))
                return true;

            // The car's two door leaves, sliding apart as they open.
            var leaf = 0.5f * l.Door;
            // Shut (Door 0), the leaves span -0.5 to 0 and 0 to 0.5 and close the doorway. Fully
            // open (Door 1), they span -1 to -0.5 and 0.5 to 1, behind the front returns.
            if (LiftBoxOverlaps(l, y, -0.5f - leaf, -leaf, 0.5f, 1f, 0f, 3f, min, max)
                || LiftBoxOverlaps(l, y, leaf, 0.5f + leaf, 0.5f, 1f, 0f, 3f, min, max))
                return true;

            // The gate at every landing.
            for (var stop = 0; stop < l.Stops.Length; stop++)
            {
                var p = l.Stops[stop];
                // A landing is tested only when the box reaches its 3-unit band above the stop
                // height.
                if (min.Y >= p + 3f || max.Y <= p)
                    continue;
                // Where the car stands with its doors open, the gate leaves the doorway free.
                if (l.At == stop && l.Door > 0.7f)
                {
                    // The gate has a doorway gap between -0.5 and 0.5 only when the cab stands at
                    // this stop with its doors more than 0.7 open. Otherwise, including while the
                    // lift rides, the whole gate blocks.
                    if (LiftBoxOverlaps(l, p, -1.6f, -0.5f, 1.5f, GateTo, 0, 3f, min, max)
                        || LiftBoxOverlaps(l, p, 0.5f, 1.6f, 1.5f, GateTo, 0, 3f, min, max))
                        return true;
                }
                else if (LiftBoxOverlaps(l, p, -1.6f, 1.6f, 1.5f, GateTo, 0, 3f, min, max))
                    return true;
            }
        }
        return false;
    }
}
