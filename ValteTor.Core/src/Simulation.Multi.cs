/*
 * Works out what the real town and its themed areas do each frame, and what players see and hear
 * there. Wizard-world townsfolk get a spoken line chosen from their job, the weather and the time
 * of day, and sign words map to Toy Story sign texts. The per-frame town update advances traffic,
 * rides, life, fires and robbers, and a list of player foot positions feeds both the traffic and
 * the fires. Doors open when a player keeps walking into them or presses X, and `_walkedOpenDoors`
 * remembers walked-open doors so they can close again later. The rest places drivers and walkers
 * as ambient poses and runs the rocket camera and thrust axis.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns null (through `null!`) for any job that does not start with "tover-". For other
    /// jobs, one call in three (`line % 3 == 1`) may give a weather or time-of-day line instead of
    /// a job line; the professor and Hagrid never do.
    /// </summary>
    private string ToverLifeLine(TownLifeActor actor, int line, int local)
    {
        if (!actor.Job.StartsWith("tover-", StringComparison.Ordinal)) return null!;
        if (line % 3 == 1 && actor.Job is not "tover-professor" and not "tover-hagrid")
        {
            if (Weather.State == Weather.Kind.Rain) return "Regen! Snel naar binnen. In De Drie Bezemstelen hebben ze warm boterbier.";
            if (Weather.State == Weather.Kind.Snow) return "Sneeuw op het kasteel! Straks gaan we sneeuwballen gooien bij het meer.";
            // Only the fractional part of `Time.Day` is used. For example, 3.25 gives 0.25, which
            // is the morning line, and 3.8 gives the evening line. Values from 0.33 to 0.72 fall
            // through to the job lines.
            float tod = Time.Day - MathF.Floor(Time.Day);
            if (tod < 0.33f) return "Goedemorgen! Ik ga zo naar de les. Vandaag leren we een veer laten zweven.";
            if (tod > 0.72f) return "Het wordt al donker. Kijk, in de Grote Zaal gaan de zwevende kaarsen aan!";
        }
        // The house is used only by the fallback arm below. A non-null house gives four feast-hall
        // lines with the house name filled in; a null house leaves just the single greeting.
        string? house = ToverHouse(actor.Job);
        string[] lines = actor.Job switch
        {
            "tover-winkelen" => new[] { "Ik koop nieuwe boeken voor school. En een ganzenveer die vanzelf schrijft!", "Heb je de snoepwinkel al gezien? Ze hebben chocoladekikkers die echt springen!", "In de Wegisweg kun je alles kopen voor school: toverstokken, ketels, gewaden en boeken.", "Bij de Toverbank aan het eind van de straat liggen bergen goud. Druk X bij de kluis!" },
            "tover-toverstok" => new[] { "Kijk, mijn nieuwe toverstok! Van hulst, met een veer erin.", "De toverstok kiest de tovenaar, zegt de verkoper. Mijn stok koos mij meteen!", "Wil jij ook een toverstok? Ga naar de winkel met TOVERSTOKKEN op het bord." },
            "tover-snoep" => new[] { "Wil je een chocoladekikker? Pas op, hij springt weg! Hap!", "In de snoepwinkel hebben ze snoepjes in álle smaken. Ook spruitjessmaak, bah!", "Mmm, toversnoep. Ik bewaar er een paar voor de trein." },
            "tover-bezem" => new[] { "Ik ga zo vliegen op het zwerkbalveld! Druk daar X bij de bezems, dan vlieg je mee.", "Dit is mijn eigen bezem. Hij is supersnel!", "Zwerkbal is het allerleukste spel. Je vliegt door de ringen!" },
            "tover-uil" => new[] { "Dit is mijn uil. Ze brengt brieven naar mijn opa en oma. Oehoe!", "In de uilentoren bij het kasteel wonen nog veel meer uilen.", "Uilen slapen overdag en vliegen 's nachts. Slim, hè?" },
            "tover-spreuk" => new[] { "Wingardium leviosa! Kijk, mijn veer zweeft... bijna!", "We oefenen spreuken bij de fontein. Zwaaien en tikken, zwaaien en tikken!", "Lumos! Zie je het lichtje op mijn toverstok?", "Ik kan al een kopje laten dansen. Nou ja, een klein beetje." },
            "tover-les" => new[] { "Ik ga naar de les. Vandaag: toverdranken maken in een ketel!", "Kom je mee naar de Grote Zaal? Daar staat de Sorteerhoed. Druk X bij het bordje!", "Op de binnenplaats is het altijd gezellig. En de bibliotheek is hier vlakbij.", "Ik ben vandaag de uilen gaan voeren in de uilentoren. Ze zijn zo lief!" },
            "tover-professor" => new[] { "Welkom op Zweinstein! Heb je de Sorteerhoed al op gehad? Hij staat hier vlakbij.", "Ik ben professor Uilenhorst. Wie goed zijn best doet, verdient punten voor zijn afdeling!", "De zandlopers in de hal tellen de punten van de vier afdelingen. Wie wint er dit jaar?" },
            "tover-hagrid" => new[] { "Hallo daar! Ik ben Hagrid, de terreinknecht van Zweinstein. Mooie pompoenen, hè?", "Kom gerust binnen in mijn huisje. Ik heb thee en rotsvaste koekjes!", "Die pompoenen worden zo groot als een koets. Ik zing er elke ochtend voor!", "Hagrid weet alles van dieren. Uilen, kikkers, en mijn grote vriend Scheurbek." },
            "tover-station" => new[] { "Tuuut! De Zweinstein Express rijdt door het hele dal. Druk X op het perron om in te stappen.", "Instappen, alstublieft! Vergeet je koffer en je uil niet.", "De trein is helemaal rood met goud. De mooiste trein van de wereld!" },
            "tover-zwerkbal" => new[] { "Wil je vliegen? Druk X bij de bezems, dan vlieg je een rondje over het veld!", "Bij zwerkbal gooi je de bal door de ringen. Drie ringen aan elke kant!", "Hou je goed vast op je bezem. En kijk niet te veel naar beneden!" },
            _ => house != null
                ? new[] { $"Ik zit in {house}! Dat is de allerbeste afdeling. Nou ja... dat vindt iedereen van zijn eigen afdeling.",
                          "Mmm, het feestmaal! Pompoensap, broodjes en heel veel taart.",
                          "Kijk omhoog: het plafond lijkt net de echte sterrenhemel. Dat is tovenarij!",
                          "Wil je weten in welke afdeling jij hoort? Ga naar de Sorteerhoed voorin de zaal en druk X!" }
                : new[] { "Hallo! Welkom in de Toverwereld!" }
        };
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    /// <summary>
    /// Four fixed words give the overview signs. Any other word goes to the set lookup, so a word
    /// matched nowhere ends up as null.
    /// </summary>
    private static TownSign? ToyStorySignFor(string word) => word switch
    {
        "TOYSTORYWELCOME" => new TownSign("🤠", "Toy Story Speelwereld", "Ontdekken", "info", "Welkom tussen Andy's speelgoed! Volg de brede speelmat naar de sets, de speelgoedkist en het grote bed. Zoek Woody, Buzz en hun vrienden; bij een poppetje druk je X om zijn eigen verhaal en klus te horen."),
        "TOYSTORYROUNDUP" => new TownSign("⭐", "Speelgoed op verkenning", "De route lezen", "info", "Alle speelgoedvrienden hebben hun eigen ronde. De cowboy zoekt zijn vrienden, de Space Ranger controleert de landingsplek en de anderen zorgen voor hun eigen stukje speelwereld. Volg de speelmat; alle straten komen samen op dit plein."),
        "TOYSTORYBED" => new TownSign("🛏️", "Andy's reusachtige bed", "De speelplek ontdekken", "info", "Nu ben je zelf zo klein als speelgoed! Onder het gestreepte bed kun je gewoon doorlopen en bij de bekers zitten. De brede houten trap aan de voorkant brengt je naar het matras."),
        "TOYSTORYTOYBOX" => new TownSign("🧸", "De open speelgoedkist", "Binnen kijken", "info", "De oranje speelgoedkist heeft een brede open ingang. Loop tussen de enorme bouwblokken door en zoek het bankje achterin. De gekleurde toren staat naast de ingang, zodat de weg naar buiten vrij blijft."),
        _ => ToyStorySetSignFor(word)
    };

    /// <summary>
    /// Builds a brick-set sign from a table of title and description pairs. The set number is taken
    /// from the word itself, so the text never has to repeat it.
    /// </summary>
    private static TownSign? ToyStorySetSignFor(string word)
    {
        // The fallback arm yields a pair of nulls, and the null title is the only signal the check
        // below uses to reject the word.
        var set = word switch
        {
            "TOYSTORYSET7590" => ("Woody en Buzz op reddingsmissie", "Zoek de groene RC-auto, de rode raket en de verkeerskegels. Woody en Buzz proberen hun vrienden veilig te bereiken."),
            "TOYSTORYSET7591" => ("Bouwbare Zurg", "De paarse robot heeft een gehoornde kop en een drievoudige blaster. Loop eromheen en bekijk hoe de gewone LEGO-onderdelen samen die grote vorm maken."),
            "TOYSTORYSET7592" => ("Bouwbare Buzz Lightyear", "Witte ruimte-uitrusting, limoengroene details, paarse vleugels en de knoppen op zijn borst: herken je de Space Ranger?"),
            "TOYSTORYSET7593" => ("Buzz' Star Command ruimteschip", "Ontdek de witte ruimtecapsule met groene vinnen en het paarse controlekamertje. Buzz houdt de landingsplek in de gaten."),
            "TOYSTORYSET7594" => ("Woody's Roundup", "Het sheriffkantoor, de traliecel, de mijningang en de watertoren vormen samen een klein westernstadje. Woody zoekt zijn speelgoedvrienden in de buurt."),
            "TOYSTORYSET7595" => ("Legerpatrouille", "Groene soldaatjes gaan met hun jeep op patrouille. Zoek de medische voorraad en luister naar de Sergeant op zijn eigen verkenningsronde."),
            "TOYSTORYSET7596" => ("Ontsnapping uit de afvalpers", "De oranje transportband loopt tussen twee perswanden. Zoek de groene grijper en de sorteerbakken; hier wordt afval speelgoedavontuur."),
            "TOYSTORYSET7597" => ("Achtervolging met de westerntrein", "Een zwart-rode stoomlocomotief met drie verschillende wagons staat bij het westernperron. Bekijk de lading en de kleine treinonderdelen."),
            "TOYSTORYSET7598" => ("Pizza Planet truck", "De gele bestelwagen herken je aan de witte opbouw en de rode dakraket. Kijk bij de pizzalading: Alien kent deze bezorgplek heel goed."),
            "TOYSTORYSET7599" => ("Ontsnapping met de vuilniswagen", "Bij de groen-witte vuilniswagen staan recyclingbakken. Bekijk de grote laadopening achteraan en de route langs de wagen."),
            "TOYSTORYSET7789" => ("Lotso's kiepwagen", "De gele wagen heeft een paarse kiepbak. Zoek de aardbeienkist en ga daarna bij de roze beer Lotso langs."),
            "TOYSTORYSET10766" => ("Woody en RC", "RC is groen en heeft een grote blauwe spoiler en ogen voorop. Volg de kegels langs de slalom en zoek Woody in zijn sheriffkostuum."),
            "TOYSTORYSET10767" => ("Duke Cabooms stuntshow", "De rood-witte schans, de motor en de vuurring horen bij Dukes stuntplek. Dit zijn vaste bouwmodellen; Duke vertelt zelf over zijn oefenronde."),
            "TOYSTORYSET10768" => ("Buzz en Bo Peeps speeltuinavontuur", "Een paars-rood speelhuis, een gele klimwand en een turquoise glijbaan maken de speeltuin herkenbaar. Bo Peep houdt haar eigen speelgoedronde in de buurt."),
            "TOYSTORYSET10769" => ("Toy Story kampeervakantie", "De crème camper heeft rode randen en kleine meubels: een bed, toilet en wasbak. Buiten staan de picknickplek en het kampvuur."),
            "TOYSTORYSET10770" => ("Buzz en Woody's kermis", "Zoek de gestreepte schietkraam, de paarse spinattractie en de ijskraam. Het is een vaste LEGO-kermisscène om tussen de bouwdetails te ontdekken."),
            "TOYSTORYSET10771" => ("Spannende kermisachtbaan", "De paarse baan, rode karretjes en gele toegangspoort zijn hier als vast bouwmodel neergezet. Voor een echte rit met bewegende karretjes kun je naar Pretpark Steentjesland reizen."),
            "TOYSTORYSET76830" => ("Zyclops achtervolging", "Zoek de grote gele robot met één oog, de industriële platforms en de ruimtekisten. Buzz kan je meer vertellen over zijn Space Ranger-patrouille."),
            "TOYSTORYSET76831" => ("Strijd met Zurg", "De grote paarse Zurg-mech staat tegenover wit-groene ruimte-uitrusting. Zoek de oranje energiecel en ontmoet daarna Zurg op zijn eigen post."),
            "TOYSTORYSET76832" => ("XL-15 ruimteschip", "Een grijs toestel met deltavleugels, een gele cockpit en twee blauwe motoren staat op zijn serviceplatform. Zoek de brandstofcel en de kleine uitrustingskisten."),
            _ => (((string?)null)!, ((string?)null)!)
        };
        if (set.Item1 == null) return null;
        // Every word matched above starts with the prefix, so this slice is always in range. For
        // example, "TOYSTORYSET7590" gives "7590".
        var number = word["TOYSTORYSET".Length..];
        return new TownSign("🧱", set.Item1, "De set ontdekken", "info",
            $"{set.Item1} · LEGO-set {number}. {set.Item2} Dit is een eigen speelbare interpretatie met LEGO-onderdelen; vormen, poppetjes en details zijn opnieuw opgebouwd.");
    }

    /// <summary>
    /// With a custom landscape and rides active, only the works, the rides and ride-following run,
    /// and everything after the early return is skipped. Otherwise traffic needs a part world,
    /// parts layout version 9 or higher, and a vehicle roster.
    /// </summary>
    private void UpdateRealTownTraffic(float dt)
    {
        World.Works?.Advance(dt);
        if (World.CustomLandscape && World.RealTownRidesActive)
        {
            World.UpdateRealTownRides(dt);
            for (int local = 1; local <= 4; local++)
                if (IsLocalPlayerActive(local) && World.IsRidingRealTownRide(local))
                    FollowTownRide(local);
            return;
        }
        if (World.PartWorld == null || World.PartsLayoutVersion < 9 || World.RealTownTrafficVehicles == null) return;
        // `count` restarts at zero each frame, so entries left over from earlier frames in
        // `_trafficPeople` are ignored. The spans below cover only the first `count` entries.
        int count = 0;
        void Add(Vector3 feet)
        {
            // The reused buffer doubles when it is full, so it only grows and is never reallocated
            // on ordinary frames.
            if (count == _trafficPeople.Length) Array.Resize(ref _trafficPeople, count * 2);
            _trafficPeople[count++] = feet;
        }
        // A local player on a ride is left out of the foot positions. Remote players are all
        // added.
        for (int local = 1; local <= 4; local++)
            if (IsLocalPlayerActive(local) && !World.IsRidingRealTownRide(local)) Add(LocalPlayer(local).Position);
        if (RemotePlayers != null)
            foreach (var remote in RemotePlayers) Add(remote.Pos);
        World.UpdateRealTownTraffic(dt, _trafficPeople.AsSpan(0, count));
        World.UpdateRealTownRides(dt);
        // Local play remains authoritative here. A connected host instead owns
        // the town stories.
        World.TownStoriesAuthoritative = !LanClientActive;
        // Riders follow only after this frame's ride update, so they take the ride's new position.
        for (int local = 1; local <= 4; local++)
            if (IsLocalPlayerActive(local) && World.IsRidingRealTownRide(local)) FollowTownRide(local);
        UpdateRealTownLife(dt);
        // Fires receive the same foot-position span as traffic.
        UpdateRealTownFires(dt, _trafficPeople.AsSpan(0, count));
        UpdateRealTownRobbers(dt);
        UpdateTownSplashes();
        UpdateBeachSlides();
    }

    /// <summary>
    /// Player-1 shortcut for the per-player overload.
    /// </summary>
    private void PushRealTownDoor(FrameInput inp, float dt) => PushRealTownDoor(1, inp, dt);
    /// <summary>
    /// A closed door opens after the player has pushed toward it, within 0.9 units, for 0.2 seconds
    /// in total. Any break in the push resets the timer for that player.
    /// </summary>
    private void PushRealTownDoor(int local, FrameInput inp, float dt)
    {
        // Only the player-1 call advances the auto-close timers, so they tick once per player-1
        // update rather than once for each local player.
        if (local == 1) CloseWalkedDoors(dt);
        var player = PlayerByIndex(local);
        float yaw = TownDoorCamera(local).Yaw;
        // Pushing needs a stick deflection of at least 0.3 on either axis, a player on foot who is
        // not flying, and a door that is closed. An open door resets the timer.
        if (!LocalOnFoot(local) || player.Flying || (MathF.Abs(inp.MoveF) < 0.3f && MathF.Abs(inp.MoveS) < 0.3f) ||
            !World.TryFindRealTownDoor(player.Position, 0.9f, out int key, out bool isOpen) ||
            TowardDoor(local, key) is not Vector2 toward || isOpen)
        {
            _doorPush[local] = 0f;
            return;
        }
        // Stick input is turned into a ground-plane direction from the camera yaw. For example,
        // yaw 0 with `MoveF` 1 gives (0, 1), and `MoveS` 1 gives (1, 0).
        Vector2 push = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw)) * inp.MoveF +
                       new Vector2(MathF.Cos(yaw), -MathF.Sin(yaw)) * inp.MoveS;
        // A dot product below 0.5 means the push points more than about 60 degrees away from the
        // door, so it does not count.
        if (push.LengthSquared() < 1e-4f || toward.LengthSquared() < 1e-4f ||
            Vector2.Dot(Vector2.Normalize(push), Vector2.Normalize(toward)) < 0.5f)
        {
            _doorPush[local] = 0f;
            return;
        }
        // Time adds up only while the player keeps pushing the same door; switching to another
        // door starts again from `dt`. At a `dt` of about 0.0167, around twelve frames reach 0.2.
        _doorPush[local] = _doorPushKey[local] == key ? _doorPush[local] + dt : dt;
        _doorPushKey[local] = key;
        if (_doorPush[local] < 0.2f) return;
        _doorPush[local] = 0f;
        // A door that really opened is entered with age 0, which lets `CloseWalkedDoors` shut it
        // later.
        if (World.ToggleRealTownDoor(key))
        {
            LastCraft = "🚪 Deur open!";
            _walkedOpenDoors[key] = 0f;
        }
    }

    /// <summary>
    /// Player 1 uses `_primaryUiCamera` while `_localUiSlot` is above 1, and `Camera` otherwise.
    /// Every other player uses their own `LocalCamera`.
    /// </summary>
    private Camera TownDoorCamera(int local) => local != 1 ? LocalCamera(local) : _localUiSlot > 1 ? _primaryUiCamera : Camera;

    /// <summary>
    /// Player 1 counts as on foot whenever `InAnyVehicle` is false. Other players must pass every
    /// check: no vehicle index, no figure car, no theme-park seat, no town vehicle and no town
    /// ride.
    /// </summary>
    private bool LocalOnFoot(int local) => local == 1
        ? !InAnyVehicle
        : LocalVehicleIndex(local) < 0 && FigureCarForLocal(local) < 0 && !IsThemeParkRider(local) &&
          !InTownVehicleFor(local) && !OnTownRideFor(local);

    // A walked-open door closes again once every player has stayed out of its
    // range for three seconds and nobody stands in the doorway.
    private void CloseWalkedDoors(float dt)
    {
        if (_walkedOpenDoors.Count == 0) return;
        // The keys are copied first so the dictionary can be changed inside the loop.
        foreach (int key in _walkedOpenDoors.Keys.ToArray())
        {
            // A key splits into `key / 1024` and `key % 1024`; for example, 5123 gives 5 and 3. A
            // door that is already shut, or can no longer be found, is simply forgotten.
            if (!World.IsRealTownDoorOpen(key / 1024, key % 1024) ||
                !World.TryRealTownDoorCentre(key, out var center))
            {
                _walkedOpenDoors.Remove(key);
                continue;
            }
            bool near = false;
            // Player 1 is always checked and other players only when active. Any player in range
            // sets the door's age back to 0.
            for (int local = 1; local <= 4 && !near; local++)
            {
                if (local > 1 && !IsLocalPlayerActive(local)) continue;
                var position = PlayerByIndex(local).Position;
                float dx = center.X - position.X, dz = center.Z - position.Z;
                near = dx * dx + dz * dz <= DoorCloseDistance * DoorCloseDistance;
            }
            float age = near ? 0f : _walkedOpenDoors[key] + dt;
            if (age < DoorCloseAfter)
            {
                _walkedOpenDoors[key] = age;
                continue;
            }
            // The test box for each player is their footprint, `HalfW` each side, stretched to
            // full `Height`. The door stays open if any checked player's box overlaps the doorway.
            bool safe = true;
            for (int local = 1; local <= 4 && safe; local++)
            {
                if (local > 1 && !IsLocalPlayerActive(local)) continue;
                var position = PlayerByIndex(local).Position;
                var half = new Vector3(Player.HalfW, 0f, Player.HalfW);
                if (World.IsRealTownDoorBlocked(key, position - half,
                    position + half + new Vector3(0f, Player.Height, 0f))) safe = false;
            }
            // If the door is blocked or will not toggle, its age resets to 0, so the full delay
            // must pass again before the next try.
            if (safe && World.ToggleRealTownDoor(key)) _walkedOpenDoors.Remove(key);
            else _walkedOpenDoors[key] = 0f;
        }
    }

    public bool TryRealTownDoorForInteract(out bool open) => TryRealTownDoorForInteract(1, out open);
    /// <summary>
    /// Reads the door recorded for this player in `_doorForX`; player numbers outside 1 to 4 count
    /// as no door. `open` is false when there is no door, and the result is true only when there is
    /// a door and the player is on foot.
    /// </summary>
    public bool TryRealTownDoorForInteract(int local, out bool open)
    {
        int key = local >= 1 && local <= 4 ? _doorForX[local] : -1;
        open = key >= 0 && World.IsRealTownDoorOpen(key / 1024, key % 1024);
        return key >= 0 && LocalOnFoot(local);
    }

    // Only a player on foot at the same door consumes the X press to toggle it.
    private bool UseRealTownDoorForX(int local, ref FrameInput inp)
    {
        // The X press is used only when all of these hold: the press is set, the player is on
        // foot, the door found within 2 units is the same one recorded in `_doorForX`, and the
        // toggle call reports a door. That call also returns true when the doorway is blocked, so
        // a blocked press is still used up.
        if (!inp.MountToggle || local < 1 || local > 4 || _doorForX[local] < 0 || !LocalOnFoot(local) ||
            !World.TryFindRealTownDoor(PlayerByIndex(local).Position, 2f, out int key, out _) ||
            key != _doorForX[local] || !ToggleRealTownDoorByPlayer(local)) return false;
        // `inp` is passed by reference, so clearing the press here hides it from the caller's
        // later handling of the same frame.
        inp.MountToggle = false;
        return true;
    }
    /// <summary>
    /// Matches a hint containing "[X]", "X:" or " X " with spaces, using ordinal comparison. Null
    /// or empty hints never match.
    /// </summary>
    private static bool HintUsesInteractKey(string hint) => !string.IsNullOrEmpty(hint) && (hint.Contains("[X]", StringComparison.Ordinal) || hint.Contains("X:", StringComparison.Ordinal) || hint.Contains(" X ", StringComparison.Ordinal));

    // Direction from the player to the nearest point of the door box; from inside
    // the box, toward its centre line across the door's thin side.
    private Vector2? TowardDoor(int key) => TowardDoor(CurrentLocalUiSlot is >= 1 and <= 4 ? CurrentLocalUiSlot : 1, key);
    /// <summary>
    /// Clamping the player position into the box gives the offset to the nearest box point. For
    /// example, a player at x = 2 beside a box spanning x 0 to 1 gets (-1, 0). When the offset is
    /// almost zero the player is inside the box, and the thinner horizontal axis is used instead.
    /// </summary>
    private Vector2? TowardDoor(int local, int key)
    {
        if (!World.TryRealTownDoorBox(key, out var min, out var max)) return null;
        var p = PlayerByIndex(local).Position;
        Vector2 outside = new(Math.Clamp(p.X, min.X, max.X) - p.X, Math.Clamp(p.Z, min.Z, max.Z) - p.Z);
        if (outside.LengthSquared() > 1e-4f) return outside;
        return max.X - min.X < max.Z - min.Z
            ? new((min.X + max.X) * 0.5f - p.X, 0f)
            : new(0f, (min.Z + max.Z) * 0.5f - p.Z);
    }

    // A door counts as targeted when it is close and roughly ahead of the camera.
    private bool DoorIsDirect(int key, float distance)
    {
        // Only doors within 1 unit count. Standing inside the door box counts as direct.
        if (distance > 1f || TowardDoor(key) is not Vector2 toward) return false;
        if (toward.LengthSquared() < 1e-4f) return true;
        var view = new Vector2(MathF.Sin(Camera.Yaw), MathF.Cos(Camera.Yaw));
        // A dot product of at least 0.4 accepts doors up to about 66 degrees off the primary
        // camera's view direction.
        return Vector2.Dot(Vector2.Normalize(toward), view) >= 0.4f;
    }

    private bool ToggleRealTownDoorByPlayer() => ToggleRealTownDoorByPlayer(1);
    /// <summary>
    /// `closing` is the door's state before the toggle. Returns true whenever an on-foot player
    /// finds a door within 2 units, even when the toggle is refused because the player's box is in
    /// the doorway; in that case the message asks them to step out.
    /// </summary>
    private bool ToggleRealTownDoorByPlayer(int local)
    {
        var player = PlayerByIndex(local);
        if (!LocalOnFoot(local) || !World.TryFindRealTownDoor(player.Position, 2f, out int key, out bool closing)) return false;
        var half = new Vector3(Player.HalfW, 0f, Player.HalfW);
        LastCraft = World.ToggleRealTownDoor(key, player.Position - half, player.Position + half + new Vector3(0f, Player.Height, 0f)) ? (closing ? "🚪 Deur dicht." : "🚪 Deur open!") : "🚪 Stap eerst uit de deuropening.";
        return true;
    }

    // Arm pitch for a driver reaching from the hips to the steering grip,
    // clamped to a natural range.
    public static float RealTownDriverArmPitch(Vector3 grip, Vector3 hips)
    {
        // Seat coordinates use X as forward and Z as up, as the hip placement in
        // `CollectRealTownDrivers` shows, so Y is ignored here. A grip level with the shoulder and
        // straight ahead gives an atan2 of about 1.571, so the pitch is the rest pitch minus 1.571
        // before the clamp to between -2.1 and -0.35.
        Vector3 toGrip = grip - hips, planar = new Vector3(toGrip.X, 0f, toGrip.Z);
        return Math.Clamp(RealTownDriverArmRest - MathF.Atan2(planar.X, -(toGrip.Z - RealTownDriverShoulderRise)),
            -2.1f, -0.35f);
    }

    // Pose keys are cached per building/vehicle pair.
    private static string AmbientKey(System.Collections.Generic.Dictionary<long, string> keys, string prefix, int building, int vehicle)
    {
        // Building goes in the high 32 bits and vehicle, taken as unsigned, in the low 32 bits.
        // For example, building 3 and vehicle 5 produce the string "driver:3:5" once, and later
        // calls reuse it.
        long identity = ((long)building << 32) | (uint)vehicle;
        if (!keys.TryGetValue(identity, out var key)) keys.Add(identity, key = prefix + building + ":" + vehicle);
        return key;
    }
    /// <summary>
    /// Appends driver and walker poses within `radius` of `eye` until the list reaches
    /// `MaximumAmbientLifePoses`. Poses already in the list count toward that limit.
    /// </summary>
    private void CollectRealTownDrivers(Vector3 eye, float radius, List<AmbientLifePose> output)
    {
        var vehicles = World.RealTownTrafficVehicles;
        if (vehicles == null || World.PartWorld == null) return;
        var buildings = BrickRealTownPlan.Buildings;
        var cars = World.RealTownCars;
        for (int index = 0; index < cars.Count && output.Count < MaximumAmbientLifePoses; index++)
        {
            var rider = cars[index];
            // Skips entries whose building index, building model or vehicle index does not match
            // the roster.
            if (rider.Building >= buildings.Length || !vehicles.TryGetValue(buildings[rider.Building].Model, out var roster) || rider.Vehicle >= roster.Length) continue;
            var vehicle = roster[rider.Vehicle];
            if (vehicle.Rider || vehicle.Flies || vehicle.Kind == 7 || rider.RiderAway || Vector3.DistanceSquared(eye, rider.Position) > radius * radius) continue;
            // `compact` only picks the fallback seat, so vehicles with their own driver seat never
            // use it.
            bool compact = vehicle.Kind == 1 || vehicle.Size.Z < 2.2f;
            if (vehicle.DriverSeat?.Style == 255) continue;
            // Forward and side vectors come from the car's yaw. Seat offsets are projected onto
            // them below.
            Vector3 forward = new(MathF.Sin(rider.Yaw), 0f, MathF.Cos(rider.Yaw)), side = new(-MathF.Cos(rider.Yaw), 0f, MathF.Sin(rider.Yaw));
            // Colour is fixed per car. For example, building 2 and vehicle 3 use index 17 modulo
            // the palette length.
            var tile = DriverColours[(rider.Building * 7 + rider.Vehicle) % DriverColours.Length];
            var key = AmbientKey(_driverKeys, "driver:", rider.Building, rider.Vehicle);
            if (vehicle.DriverSeat is { } seat)
            {
                // Seat hips are in vehicle space: X along forward, Y along side, Z straight up.
                var hips = rider.Position + forward * seat.Hips.X + side * seat.Hips.Y + Vector3.UnitY * seat.Hips.Z;
                bool standing = seat.Posture == 1;
                // Feet are placed one hip height below the hips, using the standing or seated
                // height to match the posture.
                var feet = hips - Vector3.UnitY * (standing ? RealTownDriverStandingHips : RealTownDriverSeatedHips);
                float armPitch = RealTownDriverArmPitch(seat.Grip, seat.Hips);
                output.Add(new AmbientLifePose(key, AmbientLifeKind.Person, feet, rider.Yaw,
                    0f, 0f, 0f, standing ? AmbientLifeActivity.Standing : AmbientLifeActivity.Sitting,
                    tile, false, default) { Driver = true, ArmPitch = armPitch,
                    LegPitch = seat.Posture == 2 ? RealTownStraddleLegPitch : null });
                continue;
            }
            // The fallback seat offsets are fractions of the vehicle size: the first is scaled by
            // `Size.X` forward, the second by `Size.Z` sideways, and the third by `Size.Y` upward.
            var local = vehicle.Kind == 4 ? RealTownBusSeat : compact ? RealTownScooterSeat : RealTownCarSeat;
            var seated = rider.Position + forward * (local.X * vehicle.Size.X) + side * (local.Y * vehicle.Size.Z) + Vector3.UnitY * (local.Z * vehicle.Size.Y);
            output.Add(new AmbientLifePose(key, AmbientLifeKind.Person, seated, rider.Yaw,
                0f, 0f, 0f, AmbientLifeActivity.Sitting, tile, false, default) { Driver = true });
        }
        foreach (var walker in World.RealTownWalkers)
        {
            // Reaching the limit here ends the whole collection, not just the walker loop.
            if (output.Count >= MaximumAmbientLifePoses) return;
            if (Vector3.DistanceSquared(eye, walker.Position) > radius * radius) continue;
            // A walker colour of 0 means the walker takes the same building-and-vehicle palette
            // index that drivers use.
            var tile = walker.Colour != 0 ? BrickModelPalette.TileForRgb(walker.Colour) :
                DriverColours[(walker.Building * 7 + walker.Vehicle) % DriverColours.Length];
            output.Add(new AmbientLifePose(AmbientKey(_walkerKeys, "walker:", walker.Building, walker.Vehicle),
                AmbientLifeKind.Person, walker.Position, walker.Yaw, 0f, 0f, walker.Phase,
                AmbientLifeActivity.Walking, tile, walker.Moving, default) { Driver = true });
        }
    }

    public bool RocketLandingThrottleLatched => _rocketLandingThrottleLatched;
    /// <summary>
    /// Clears both the space-attitude flag and the landing-throttle latch together.
    /// </summary>
    public void ResetRocketFlightAttitude()
    {
        _rocketSpaceAttitude = false;
        _rocketLandingThrottleLatched = false;
    }

    // Split-screen players in the rocket switch between a seat view and a chase camera.
    private void UpdateSecondaryRocketCamera(int local, in FrameInput input)
    {
        // Each cycle-view press flips between seat view and chase view and announces the new view.
        if (input.CycleCameraView)
        {
            _secondaryRocketCockpit[local] = !_secondaryRocketCockpit[local];
            LastCraft = _secondaryRocketCockpit[local] ? "🎥 Raket: zitplaats-camera" : "🎥 Raket: achtervolgcamera";
        }
        PlayerByIndex(local).ClearSeatedPose();
        // Player 2 uses `Camera2`, player 3 uses `Camera3`, and any other number uses `Camera4`.
        var camera = local switch { 2 => Camera2, 3 => Camera3, _ => Camera4 };
        camera.AddLook(input.LookYaw, input.LookPitch);
        // The seat view sits 0.2 ahead and 0.8 up; the chase view sits 6 behind and 2.5
        // up. The camera is a copy, so it is written back along with its ray target.
        camera.Eye = _secondaryRocketCockpit[local]
            ? RocketPos + camera.FlatForward * 0.2f + new Vector3(0f, 0.8f, 0f)
            : RocketPos - camera.FlatForward * 6f + new Vector3(0f, 2.5f, 0f);
        // The aim target is cast from the new eye along the camera's forward direction, up to
        // `Reach`.
        var target = VoxelRay.Cast(World, camera.Eye, camera.Forward, Reach);
        switch (local) { case 2: Camera2 = camera; Target2 = target; break; case 3: Camera3 = camera; Target3 = target; break; default: Camera4 = camera; Target4 = target; break; }
    }

    /// <summary>
    /// Pitch 0 gives (0, 1, 0), straight up. Pitch π/2 with yaw 0 gives (0, 0, 1). The result
    /// always has length 1, since sin² + cos² = 1.
    /// </summary>
    public static Vector3 RocketAxis(float yaw, float pitch)
    {
        float crossRange = MathF.Sin(pitch);
        return new Vector3(MathF.Sin(yaw) * crossRange, MathF.Cos(pitch), MathF.Cos(yaw) * crossRange);
    }
    public Vector3 RocketThrustDirection => RocketAxis(RocketYaw, RocketPitch);
}
