/*
 * Produces the interface-facing state of the simulation: overlay open flags with remembered
 * pause-menu return pages, the interaction and controls hint strings for the current local player
 * slot, thought-bubble icons for entities, world streaming around local players, and the focused
 * quest. UpdateInteractHint builds its hint through a series of overwrites. It starts with the
 * nearest animated entity, then boarding and door prompts, then vehicle, mini-game, posture and
 * pointer overrides, so the last matching assignment wins. EntityStatus wraps EntityStatusRaw with
 * a per-entity hold cache. StreamLocalPlayerWorld calls World.Stream only when movement, player
 * count, waiting columns or the ground-load mask call for it, and it adds up how long that took.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public bool BestiaryOpen
    {
        get => _bestiaryOpen;
        // Assigning the flag directly, whether opening or closing, clears the remembered pause
        // page to the -1 sentinel, so Back returns to the default page.
        set { _bestiaryOpen = value; _bestiaryReturnPausePage = -1; }
    }

    /// <summary>
    /// The -1 sentinel maps to pause page 2; any stored page from OpenBestiaryFromPause is returned
    /// as is.
    /// </summary>
    public int BestiaryBackPausePage => _bestiaryReturnPausePage < 0 ? 2 : _bestiaryReturnPausePage;

    /// <summary>
    /// The order matters here: setting BestiaryOpen resets the return page to -1, so the clamped
    /// page must be stored afterwards. For example, pausePage 7 is stored as 4 and -3 as 0.
    /// </summary>
    public void OpenBestiaryFromPause(int pausePage)
    {
        BestiaryOpen = true;
        BestiaryDirty = true;
        _bestiaryReturnPausePage = System.Math.Clamp(pausePage, 0, 4);
    }

    public bool CollectionOpen
    {
        get => _collectionOpen;
        set
        {
            // Only a closed-to-open transition marks the collection dirty; setting true while
            // already open, or closing, leaves CollectionDirty untouched.
            if (value && !_collectionOpen) CollectionDirty = true;
            _collectionOpen = value;
        }
    }

    public int TreasuresFound => TreasuresCollected.Count;
    public int TreasuresTotal => Treasures.Length;

    public bool HasWishFlower => _wishFlowerPos.HasValue;
    public Vector3? WishFlowerPos => _wishFlowerPos;
    /// <summary>
    /// Compares model references, so only an entity sharing the exact _ufoModel instance counts;
    /// this scans every entity on each read.
    /// </summary>
    public bool UfoActive => _ufoModel is not null && Entities.Exists(e => e.Model == _ufoModel);

    public void ForceUfoFlyover()
    {
        // Without a loaded UFO model the call does nothing and the flyover counter is not
        // incremented.
        if (_ufoModel is null) { return; }
        var heading = new Vector3(1, 0, 0);
        // The UFO starts 16 above the player and is shifted back against its +X heading by
        // 18, so it flies in toward and over the player.
        var ufoPosition = Player.Position + new Vector3(0, 16f, 0) - heading * 18f;
        Entities.Add(new Entity(ufoPosition, _ufoModel, _rng + 777, false));
        // Counts forced flyovers; the counter rises once per successful call.
        UfoFlyovers++;
        RecordAmbientMessage("🛸 UFO! Wat is dat in de lucht?");
        // This spawns 18 particles spaced 1.6 apart along the heading,
        // alternating between two tiles on even and odd indices.
        for (var i = 0; i < 18; i++)
        {
            // Worked example: index 17 lands 27.2 along +X from the spawn point, which is 18
            // behind the player, so the trail ends 9.2 past the player.
            Spawn(ufoPosition + heading * (i * 1.6f), heading * 1.2f, 1.8f, 0.18f,
                i % 2 == 0 ? Tile.WoolGreen : Tile.WoolPurple);
        }
    }

    public int PetHugCooldownTrackCount => _petHugCooldown.Count;
    /// <summary>
    /// Try-pattern accessor: without a rocket position it returns false with a default position and
    /// an age of 0.
    /// </summary>
    public bool HasRocket(out Vector3 pos, out float age)
    {
        if (_rocketPos.HasValue) { pos = _rocketPos.Value; age = _rocketAge; return true; }
        pos = default; age = 0f; return false;
    }

    public bool GamesOpen
    {
        get => _gamesOpen;
        // Like BestiaryOpen, assigning directly drops any remembered pause page, so Back falls to
        // the default page 1.
        set { _gamesOpen = value; _gamesReturnPausePage = -1; }
    }

    public int GamesBackPausePage => _gamesReturnPausePage < 0 ? 1 : _gamesReturnPausePage;
    /// <summary>
    /// Rebuilds InteractHint and ControlsHint for the current local slot and records which door [X]
    /// should toggle. After the entity and boarding sections, later assignments deliberately
    /// overwrite earlier ones, so moving a block changes its precedence.
    /// </summary>
    private void UpdateInteractHint()
    {
        // A story-mission hint for slot 1 wins over everything. It returns early, which leaves
        // ControlsHint, the door slot and InteractHintVersion as they were.
        if (CurrentLocalUiSlot == 1
            && TryStoryMissionInteractionHint(out var storyMissionHint))
        {
            InteractHint = storyMissionHint;
            NearestInteractTarget = null;
            return;
        }
        var localSlot = CurrentLocalUiSlot;
        // Slot 1 reads the single-player vehicle flags; other slots count as aboard only when the
        // vehicle's split-driver slot equals their own slot number.
        var inAirplane = localSlot == 1 ? InAirplane : PlaneSplitDriver == localSlot;
        var inBoat = localSlot == 1 ? InBoat : BoatSplitDriver == localSlot;
        var inTrain = localSlot == 1 ? InTrain : TrainSplitDriver == localSlot;
        var inHelicopter = localSlot == 1 ? InHelicopter : HeliSplitDriver == localSlot;
        var inRocket = localSlot == 1 ? InRocket : RocketSplitDriver == localSlot;
        var inBalloon = localSlot == 1 ? InBalloon : BalloonSplitDriver == localSlot;
        var inFigureCar = FigureCarForLocal(localSlot) >= 0;
        var inTownVehicle = InTownVehicleFor(localSlot);
        var onTownRide = OnTownRideFor(localSlot);
        // True while the slot is in or on any vehicle or ride. It suppresses the boarding and door
        // prompts and the swimming and crouching hints below.
        var eligibleVehicle = inAirplane || inBoat || inTrain || inHelicopter || inRocket || inBalloon || inFigureCar
            || IsThemeParkRider(localSlot)
            || inTownVehicle
            || onTownRide;
        Entity nearest = null;
        // nd2 holds a squared distance, so 25 serves as the squared cutoff radius of 5.
        // Comparing squares avoids a square root.
        float nd2 = 25f;
        var pp = Player.Position;
        foreach (var e in Entities)
        {
            // Only moving, animated entities with a model are candidates; stationary props are
            // never offered as interaction targets.
            if (e == null || e.Model == null || e.Stationary || !e.Model.Animated) { continue; }
            var dx = e.Pos.X - pp.X; var dy = e.Pos.Y - pp.Y; var dz = e.Pos.Z - pp.Z;
            var d2 = dx * dx + dy * dy + dz * dz;
            // The comparison is strict, so an entity exactly 5 away (d2 = 25) is ignored, and on a
            // tie the earlier entity in the list is kept.
            if (d2 < nd2) { nd2 = d2; nearest = e; }
        }

        NearestInteractTarget = nearest;

        var hint = "";
        if (nearest is not null)
        {
            // The model is known to be non-null here, so the fallback name only applies when the
            // model has no name.
            var name = nearest.Model?.Name ?? "Dier";
            // An entity counts as a person if it is a worker, is named "Kind", or is a world
            // figure; the vehicle check takes precedence below.
            var person = nearest.Model.Worker || name == "Kind" || Models.IsWorldFigure(nearest.Model);
            var vehicle = IsVehicle(nearest.Model);
            InteractTargetName = name;
            var actions = new List<string>();
            if (vehicle)
            {
                // The "-rijdend" suffix is stripped so a moving vehicle is shown under its base
                // name.
                var inspect = name.Replace("-rijdend", "");
                actions.Add("👀 kijken");
                actions.Add("[G] Sneeuwbal");
                hint = $"🚗 {inspect}  ·  " + string.Join("  ·  ", actions);
            }
            else if (person)
            {
                // In the Parts edition, only world figures get a wave prompt; other people leave
                // the hint empty.
                if (Edition != WorldEdition.Parts || Models.IsWorldFigure(nearest.Model))
                {
                    actions.Add("[T] Zwaai 👋");
                    actions.Add("[G] Sneeuwbal");
                    hint = $"👤 {name}  ·  " + string.Join("  ·  ", actions);
                }
            }
            else if (nearest.Model.Behavior == Behavior.Swim)
            {
                hint = $"🐟 {name} in het water  ·  [L] Vissen";
            }
            else
            {
                if (!nearest.Tamed) { actions.Add("[T] Tem"); }
                else
                {
                    // Friendship levels 1 to 3 get their own labels; any other value, including 0,
                    // shows the fresh-pet label.
                    var label = PetFriendshipLevel(nearest) switch
                    {
                        3 => "👑 Familie",
                        2 => "❤ Beste vriend",
                        1 => "🐾 Vriend",
                        _ => "🐾 Vers"
                    };
                    actions.Add($"[T] {label} · vasthouden=loslaten 🕊\uFE0F");
                    // A LAN client is told that riding happens at the host instead of being
                    // offered the [X] key.
                    actions.Add(LanClientActive ? "Berijden: bij de host" : "[X] Berijden / afstappen");
                    actions.Add("[G] Voer met sneeuwbal");
                }

                if (nearest.Tamed)
                {
                    // Tamed pets are shown by their given name with the species in parentheses.
                    var bond = GetPetName(nearest);
                    hint = $"🐾 {bond} ({name})  ·  " + string.Join("  ·  ", actions);
                }
                else { hint = $"🐾 {name}  ·  " + string.Join("  ·  ", actions); }
            }
        }
        else { InteractTargetName = ""; }

        var doorHint = false;
        if (!eligibleVehicle)
        {
            // Only indices 0 to 5 map to a label; any other return value yields null, meaning no
            // standard vehicle is boardable nearby.
            var availableVehicle = NearestBoardableVehicle(out _);
            string? boardHint = availableVehicle switch
            {
                0 => "🚁 Helikopter",
                1 => "🚀 Raket",
                2 => "🎈 Luchtballon",
                3 => "⛵ Boot",
                4 => "🚂 Treintje",
                5 => "✈️ Vliegtuig",
                _ => null
            };
            var figureCarIndex = NearbyBoardableFigureCar(localSlot);
            // The boarding checks form a priority chain: a figure car beats standard vehicles,
            // which beat town rides, town vehicles, waiting hints, town life, town interactions
            // and finally figure greetings. Any of them replaces the entity hint.
            if (figureCarIndex >= 0) { hint = IsCityTransport(figureCarIndex) ? $"🚗 {FigureCarDisplayName(figureCarIndex)} · [X] Instappen · W/S gas en rem · C camera" : $"🚗 {FigureCarDisplayName(figureCarIndex)} · [X] Instappen en rijden · 1/2/3 figuuracties"; }
            else if (boardHint is not null) { hint = $"{boardHint}  ·  [X] Instappen  ·  [Q] vriendjes opzij"; }
            else if (NearBoardableTownRide(localSlot)) { hint = TownPlayRideHint(localSlot) ?? (NearBoardablePlane(localSlot) ? "✈️ Rondvlucht  ·  [X] Instappen als passagier" : NearBoardableBus(localSlot) ? "🚌 Bus  ·  [X] Instappen" : TownRideBoardHint(localSlot)); }
            else if (NearbyTownVehicleName(localSlot) is { } townVehicle) { hint = TownVehicleHint(townVehicle); doorHint = true; }
            else if (TownRideWaitHint(localSlot) is { } waitHint) { hint = waitHint; }
            else if (TownLifeHint(localSlot) is { } townLifeHint && (!townLifeHint.StartsWith("📦") || TownInteractionHint(localSlot) is null)) { hint = townLifeHint; }
            else if (TownInteractionHint(localSlot) is { } townActionHint) { hint = townActionHint; }
            else { var actionIndex = GetNearbyFigureActionIndex(localSlot); if (actionIndex >= 0) { hint = $"★ {Models.WorldFigureNames[actionIndex]} · Kijk van dichtbij voor een begroeting"; } }
        }

        var door = -1;
        // Looks for a door within 2 units, and only when not already in a vehicle or ride.
        if (!eligibleVehicle && World.TryFindRealTownDoor(Player.Position, 2f, out var doorBlock, out var doorIsOpen, out var doorDistance))
        {
            // The door prompt takes over when the current hint does not use the interact key or
            // the door counts as direct at this distance. It never takes over from a town vehicle
            // hint whose door belongs to that vehicle.
            if ((!HintUsesInteractKey(hint) || DoorIsDirect(doorBlock, doorDistance)) && !(doorHint && World.IsRealTownVehicleDoor(doorBlock, _nearbyTownBuilding, _nearbyTownVehicle)))
            {
                // The block is kept so the final hint check can tell [X] which door to toggle.
                door = doorBlock;
                hint = doorIsOpen ? "🚪 Deur  ·  [X] Dichtdoen" : "🚪 Deur  ·  [X] Openen";
            }
        }

        // The ControlsHint chain checks ride and vehicle states first, then open overlays in a
        // fixed order, and falls back to the walking controls. Some ride branches also rewrite
        // hint.
        if (IsThemeParkRider(localSlot)) { ControlsHint = ThemeParkRideHint(localSlot); }
        else if (onTownRide && World.IsOnPlayRide(localSlot)) { var playSlide = World.IsOnPlaySlide(localSlot); hint = playSlide ? "🛝 Glijbaan · wiiieee!" : "🎠 Draaimolen · rond en rond!"; ControlsHint = playSlide ? "🛝 Je glijdt naar beneden..." : "🎠 Kijk rond met de muis · X stapt eraf"; }
        else if (onTownRide && World.IsBusPassenger(localSlot)) { hint = "🚌 Bus · rij mee door de stad"; ControlsHint = "🚌 Kijk rond met de muis · X stapt uit bij een halte"; }
        else if (onTownRide && World.IsPlanePassenger(localSlot)) { hint = World.TryGetRealTownRideSeat(localSlot, out _, out _, out var planeLanded) && planeLanded ? "✈️ Rondvlucht · zo vertrekken we!" : "✈️ Rondvlucht · geniet van het uitzicht!"; ControlsHint = "✈️ Kijk rond met de muis · na de landing stap je uit bij Gate A"; }
        else if (onTownRide) { var ride = TownRideRidingHints(localSlot); hint = ride.Hints; ControlsHint = ride.Controls; }
        else if (inTownVehicle)
        {
            World.TryGetDrivenRealTownVehicle(localSlot, out _, out _, out var drivenSteer, out var drivenSpeed);
            // Speeds are taken as absolute values and multiplied by 3.6 before printing, so a
            // drivenSpeed of -5 prints as 18 km/u.
            if (World.IsFlyingRealTownVehicle(localSlot, out var flying)) { var airName = World.DrivenRealTownVehicleName(localSlot) ?? ""; var heli = World.IsRealTownHelicopter(localSlot); hint = $"{AircraftEmoji(airName)} {MathF.Abs(drivenSpeed) * 3.6f:0} km/u · {(flying ? "in de lucht" : heli ? "op de grond · Spatie of R: opstijgen" : "op de grond · R gas, bij snelheid kort S/Spatie")}"; ControlsHint = heli ? "🚁 W/S kantelen voor/achter · A/D draaien · Spatie/R stijgen · Shift/F dalen · C camera · X na landen" : "✈️ R/F gas regelen · S/Spatie neus omhoog · W/Shift neus omlaag · A/D hellen/bocht · C camera · X uitstappen na landen"; }
            else if (World.IsSailingRealTownVehicle(localSlot)) { hint = $"⛵ {MathF.Abs(drivenSpeed) * 3.6f:0} km/u · X aan de kant, na stoppen"; ControlsHint = TownVehicleCockpitFor(localSlot) ? "⛵ W gas · S remmen/achteruit · A/D roer · Shift+WASD en R/F verplaatsen je hoofd · C camera · X aan de kant" : "⛵ W gas · S remmen/achteruit · A/D roer (hij draait en glijdt nog even door) · loslaten: hij vaart uit · C camera · X aan de kant"; }
            else if (World.TryGetClosedRealTownVehicleBounds(localSlot, out _)) { hint = $"🚗 Gesloten racewagen · camera van buiten · {MathF.Abs(drivenSpeed) * 3.6f:0} km/u · X uitstappen na stoppen"; ControlsHint = "🚗 W gas · S remmen/achteruit · A/D sturen · muis: camera draaien · X uitstappen"; }
            else { hint = $"🚗 {MathF.Abs(drivenSpeed) * 3.6f:0} km/u · X uitstappen na stoppen"; ControlsHint = "🚗 W gas · S remmen/achteruit · A/D sturen · C camera · X uitstappen"; }
        }
        else if (inFigureCar) { hint = $"🚗 {FigureCarDisplayName(FigureCarForLocal(localSlot))} · {MathF.Abs(FigureCarSpeed(localSlot)):0} m/s · X na stoppen"; ControlsHint = "🚗 W gas · S remmen/achteruit · A/D sturen · loslaten stopt · C camera · X uitstappen"; }
        else if (inAirplane) { ControlsHint = "✈️ A/D hellen/bocht · S/Space neus omhoog · W/Shift neus omlaag · " + SplitControls.AirplaneThrottleHintFor(localSlot, LocalPlayers) + " · landen: dalen + rem · X alleen stil op grond · C=camera"; }
        else if (inBoat) { ControlsHint = $"⛵ W/S varen/remmen · loslaten stopt · {BoatCameraViewName} · {BoatCameraSwitchHint} · X uitstappen"; }
        else if (inTrain) { ControlsHint = "🚂 W vooruit · S remmen/achteruit · loslaten stopt · C camera · X parkeren/uitstappen"; }
        else if (inHelicopter) { ControlsHint = "🚁 W/S kantelen voor/achter · A/D draaien · Space stijgen · Ctrl dalen · " + SplitControls.AirplaneThrottleHintFor(localSlot, LocalPlayers).Replace("gas/rem", "stijgen/dalen") + " · C camera · X na landen"; }
        else if (inRocket) { ControlsHint = "🚀 1 Aarde · 2 Maan · 3 Mars · Enter reis · W/R gas · S/F rem · Space/Ctrl kantelen · A/D draaien · C camera · X na landen"; }
        else if (inBalloon) { ControlsHint = "🎈 Space stijgen · Ctrl dalen · WASD drift · " + SplitControls.AirplaneThrottleHintFor(localSlot, LocalPlayers) + " · C camera · X na landen"; }
        else if (Player.Swimming) { ControlsHint = "🏊 WASD zwemmen · Shift sneller\nSpatie omhoog · Ctrl duiken · 2× Spatie vliegen"; }
        else if (ChatOpen) { ControlsHint = "1-4 = optie kiezen · ESC sluiten · klik rechtsboven"; }
        else if (DiaryOpen) { ControlsHint = "F4 = volgende dagboekregel · Esc sluiten · klik knoppen"; }
        else if (QuestsOpen) { ControlsHint = "1=volg opdracht · 2=opdrachten vervangen (bevestigen) · 3=avonturenboek · Esc sluiten"; }
        else if (GamesOpen) { ControlsHint = "1-6=kies doel · Q/E pagina · [ ] filter · H HUD · pijlen/Enter · Esc terug"; }
        else if (AdventureBookOpen) { ControlsHint = "1=opdrachten · 2=statistieken · 3=volgende stap · 4=markering uit · 5=bouw-assist · 6=undo bouw · Esc sluiten"; }
        else if (LanLobbyOpen) { ControlsHint = "1=host - 2=deze pc - 3=ander IP - 4=host zoeken - 5=firewall - 6=stop - 7=kopieer code - Esc=sluiten"; }
        else if (PauseOpen) { ControlsHint = "Esc/Tab sluiten · pijlen/Enter kiezen · klik knoppen"; }
        else if (HelpOpen)
        {
            ControlsHint = "Q vorige / E volgende pagina · Esc sluiten · pijlen/Enter knoppen";
        }
        else if (SettingsOpen) { ControlsHint = "Esc sluiten · Q vorige / E volgende · klik knoppen · F4 dagboek · F12 muziek"; }
        else if (StatsOpen || BestiaryOpen || CollectionOpen || AchievementsOpen || PhotoGalleryOpen || BlockBookOpen || CircuitSettingsOpen || CharacterEditorOpen || VehicleFinderOpen || GamesOpen || WelcomeOpen) { ControlsHint = "Esc sluiten · klik knoppen"; }
        else if (CraftPickerOpen || ChestOpen || RecipesOpen) { ControlsHint = "ESC of klik buiten = sluiten"; }
        else { var mountHint = AirplaneAlive || BoatAlive || TrainCartAlive || HelicopterAlive || RocketAlive || BalloonAlive ? " · X instappen" : ""; ControlsHint = $"WASD lopen · Space spring · T mens/dier{mountHint} · F1 actie · V voertuigen · Z quests · Esc menu"; }

        if (inAirplane)
        {
            // The cast truncates: an AirplaneSpeed of 12.9 gives 46.44, which displays as 46 km/u.
            var speed = (int)(AirplaneSpeed * 3.6f);
            var altitude = (int)MathF.Round(AirplaneAltitudeAboveGround);
            var tier = AirplaneTier switch
            {
                1 => "🟡 Sport",
                2 => "🌈 Mega",
                _ => "⚪ Basis"
            };
            // On the ground the hint depends on whether exiting is safe; in the air it always
            // shows landing instructions.
            var landing = AirplaneOnGround
                ? AirplaneCanExitSafely ? "Geparkeerd · X veilig uitstappen" : "Op de grond · rem tot stilstand"
                : "Landen: W/Ctrl dalen + remmen · X na stilstand";
            hint = $"✈️ {tier} · {speed} km/u · {altitude}m · {landing}\n{SplitControls.AirplaneThrottleHintFor(localSlot, LocalPlayers)} · A/D sturen · S/Space stijgen · C camera";
        }
        if (AnyMiniGameActive)
        {
            // Several local players without LAN share one progress and instruction text; otherwise
            // each slot gets its own.
            var sharedControls = LocalPlayers > 1 && !LanHostActive && !LanClientActive;
            var progress = sharedControls ? MiniGameProgressText : MiniGameProgressForLocal(localSlot);
            var controls = PointerMode
                ? "Klik Doorgaan om te spelen · F1 voor uitleg of stoppen"
                : (sharedControls ? MiniGameInstruction : MiniGameInstructionForLocal(localSlot)) + " · F1 uitleg";
            hint = $"{progress}\n{controls}";
        }
        else if (Target.Hit) { var blockHint = InteractBlockHint(Target.X, Target.Y, Target.Z); if (blockHint.Length > 0) { hint = blockHint; } }
        // While the post-game timer is positive and no game runs, the replay prompt overrides the
        // previous hints.
        if (!AnyMiniGameActive && _postGameHintTimer > 0f) { hint = "🔁 Nog een keer? Druk F1 voor de spelletjes!"; }
        if (inBoat && !AnyMiniGameActive) { hint = $"⛵ {BoatKindName(BoatKind)} · W/S varen · A/D sturen · muis kijkt\n{BoatCameraViewName} · {BoatCameraSwitchHint} · X uitstappen"; }
        if ((inHelicopter || inRocket || inBalloon) && !AnyMiniGameActive)
        {
            // Index 0 is the helicopter, 1 the rocket, and anything else is treated as the
            // balloon.
            var v = LocalVehicleIndex(localSlot);
            var kind = v switch
            {
                0 => "Helikopter",
                1 => "Raket",
                _ => "Luchtballon"
            };
            var releaseHint = v == 1 ? "Laat W/gas los om te dalen" : "Ctrl dalen · Space stijgen";
            hint = $"{kind} · {VehicleAltitudeAboveGround(v):0}m boven grond · {VehicleExitInstruction(v)}\n{releaseHint} · laat beweging los om te stoppen · C camera";
        }
        // The rocket travel hint then replaces the generic airborne text set just above.
        if (inRocket && !AnyMiniGameActive) { hint = RocketTravelHint(localSlot); }
        if (inTrain && !AnyMiniGameActive) { hint = "Treintje · W rijden · S remmen/achteruit · loslaten stopt\nC camera · X parkeren en uitstappen"; }
        if (Player.Swimming && !eligibleVehicle && !AnyMiniGameActive && !PointerMode) { hint = "🏊 WASD zwemmen · Shift sneller\nSpatie omhoog · Ctrl duiken · 2× Spatie vliegen"; }
        if (Player.Crouching && !eligibleVehicle && !AnyMiniGameActive)
        {
            // While facing a door, the door prompt must win so [X] open/close is obvious.
            if (!Player.AutoCrouched || door < 0) { hint = "Je bukt · " + SplitControls.PostureHintFor(localSlot, false, true, false, false); }
        }
        var seatHint = SeatInteractionHint(localSlot);
        // During a mini-game the seat hint only appears when the player is sitting, and it is
        // prefixed with the game instruction.
        if (!string.IsNullOrEmpty(seatHint) && (!AnyMiniGameActive || Player.Sitting)) { hint = AnyMiniGameActive ? MiniGameInstruction + "\n" + seatHint : seatHint; }
        if (PointerMode && !AnyMiniGameActive) { hint = "🖱️ Aanwijzen — klik de pijl (ander doel) of de hotbar · rechtsboven: groen = Doorgaan, grijs = Menu · Esc = verder spelen"; }
        // The 0.2 offset shifts the count: 2.1 seconds shows 2, 1.15 shows 1, and anything at or
        // below 0.2 gives n = 0, which shows GO.
        if (AnyMiniGameActive && GameCountdown > 0f) { var n = (int)MathF.Ceiling(GameCountdown - 0.2f); var phase = n < 1 ? "🏁 GO! Zet 'm op!" : $"🏁 Klaarstaan… {n}…"; hint = $"{phase}\n{MiniGameInstruction}"; }
        // Planetary hints can rewrite the hint in place through the ref parameter.
        ApplyPlanetaryHints(localSlot, ref hint);
        // Theme park and brick-edition hints override everything before them, except in pointer
        // mode; empty or null results are ignored.
        if (!PointerMode && ThemeParkRideHint(localSlot) is not("" or null) and var rideHint) { hint = rideHint; }
        if (!PointerMode && BrickEditionInteractionHint(localSlot) is not("" or null) and var brickHint) { hint = brickHint; }
        // A slot's door is stored only if the final hint is still the door prompt. If a later
        // override replaced it, -1 stops [X] from toggling an unseen door.
        if (localSlot is >= 1 and <= 4) { _doorForX[localSlot] = hint.StartsWith("🚪 Deur", StringComparison.Ordinal) ? door : -1; }
        // The version only increments on an actual text change, so readers can detect updates by
        // comparing a number.
        if (hint != InteractHint) { InteractHint = hint; InteractHintVersion++; }
    }

    /// <summary>
    /// Returns the bubble tile for an entity, holding each new status for 2.5 seconds so bubbles do
    /// not flicker. The hold state lives on the entity itself.
    /// </summary>
    public Tile? EntityStatus(Entity e)
    {
        if (e == null || e.Model == null) { return null; }
        // Disabling bubbles also clears the cache and the timer, so re-enabling starts fresh
        // instead of showing a stale icon.
        if (!EditionRules.ShowThoughtBubbles) { e.CachedBubbleTile = -1; e.BubbleHoldTimer = 0f; return null; }
        // The raw status is computed on every call, even while a held tile is returned.
        var now = EntityStatusRaw(e);
        // While the hold is active, the cached tile is returned even if the raw status has changed
        // or become null.
        if (e.BubbleHoldTimer > 0f && e.CachedBubbleTile >= 0) { return (Tile)e.CachedBubbleTile; }
        // A fresh status replaces the cache and restarts the 2.5-second hold.
        if (now.HasValue) { e.CachedBubbleTile = (int)now.Value; e.BubbleHoldTimer = 2.5f; return now; }
        // When nothing is held and nothing is current, the result is null and the cache is left
        // untouched.
        return null;
    }

    /// <summary>
    /// Priority order: dancing, then a working worker, then tamed, then a per-species tile, then a
    /// moving-phase fallback.
    /// </summary>
    private Tile? EntityStatusRaw(Entity e)
    {
        if (e.DanceTimer > 0f) { return Tile.Star; }                 // dancing (moving or not)
        if (e.Model.Worker && e.Working) { return e.Model.WorkIcon; }// crafting/guarding (hut worker)
        if (e.Tamed) { return Tile.FlowerPink; }                     // wants to stay with you
        // In the fallback, C# % keeps the sign of Phase, so any negative phase also falls below
        // 0.5 and shows a star while moving.
        return e.Model.Name switch
        {
            "Vogel" => Tile.WoolBlue,                   // singing / chirping
            "Bij" => Tile.Gold,                      // honey
            "Vlinder" => Tile.FlowerYellow,                        // butterflies like flowers
            "Vis" => Tile.Water,                  // swimming happily
            "Kip" => Tile.WoolWhite,                 // mind of eggs
            "Schaap" => Tile.WoolWhite,                 // warm wool
            "Konijn" or "Bunny" => Tile.FlowerPink,         // hops and is happy
            "Eekhoorn" => Tile.Planks,                        // wants nuts / wood
            "Krokodil" => Tile.WoolGreen,                 // grumpy, wants space
            "RegenboogEenhoorn" => Tile.Rainbow,                  // magical
            _ => e.Moving && ((e.Phase % MathF.Tau) < 0.5f) ? Tile.Star : null
        };
    }

    /// <summary>
    /// Mirrors EntityStatusRaw's priority order in text and adds an entry for "Kind". The default
    /// branch calls EntityStatus, which can start a new bubble hold as a side effect.
    /// </summary>
    public string EntityThoughtMeaning(Entity e)
    {
        if (!EditionRules.ShowThoughtBubbles) { return "geen status"; }
        if (e == null || e.Model == null) { return "geen status"; }
        return e.DanceTimer > 0f ? "heeft feest en danst"
            : e.Model.Worker && e.Working ? "is aan het werk"
            : e.Tamed ? "voelt zich thuis bij jou"
            : e.Model.Name switch
            {
                "Vogel" => "zingt of roept",
                "Bij" => "zoekt honing en bloemen",
                "Vlinder" => "zoekt bloemen",
                "Vis" => "zwemt in het water",
                "Kip" => "denkt aan een ei",
                "Schaap" => "heeft een warme vacht",
                "Bunny" or "Konijn" => "is vrolijk",
                "Eekhoorn" => "zoekt hout of nootjes",
                "Krokodil" => "wil ruimte",
                "RegenboogEenhoorn" => "voelt magie",
                "Kind" => "is vrolijk onderweg",
                _ => EntityStatus(e).HasValue ? "is vrolijk onderweg" : "is rustig op pad"
            };
    }

    public bool HasWishStar => _wishStarPos.HasValue;
    public Vector3? WishStarPos => _wishStarPos;
    /// <summary>
    /// Flooring the eye position gives its block cell, so an eye at Y = 10.9 tests block 10;
    /// outside the world the result is false.
    /// </summary>
    public bool IsSubmerged
    {
        get
        {
            var bx = (int)MathF.Floor(Player.Eye.X);
            var by = (int)MathF.Floor(Player.Eye.Y);
            var bz = (int)MathF.Floor(Player.Eye.Z);
            return World.InBounds(bx, by, bz) && World.Get(bx, by, bz) == BlockType.Water;
        }
    }

    private void StreamLocalPlayerWorld(bool force = false)
    {
        // The count is clamped to 1 to 4, matching the 32-bit load mask bits and the three
        // secondary-player slots below.
        var localPlayerCount = Math.Clamp(LocalPlayers, 1, 4);
        var needsUpdate = force || localPlayerCount != _lastStreamPlayerCount
            || World.StreamColumnsWaiting;
        // Compared squared on X and Z only: a move of 1 in X and 1.2 in Z gives 2.44, which
        // exceeds 2.25 and triggers a restream.
        const float playerMoveThreshold = 1.5f;
        var loadMask = 0u;
        // Slots 2 to 4 fill indices 0 to 2; slot 1 is passed separately as the primary stream
        // position.
        Span<Vector2> nearbyPlayerPositions = stackalloc Vector2[3];
        for (var slot = 0; slot < localPlayerCount; slot++)
        {
            var player = CityStreamPosition(slot + 1);
            var previous = _lastStreamPlayerPositions[slot];
            var dx = player.X - previous.X;
            var dz = player.Z - previous.Z;
            // A NaN previous X means the slot has never been streamed, which forces an update.
            if (float.IsNaN(previous.X) || dx * dx + dz * dz > playerMoveThreshold * playerMoveThreshold)
            {
                needsUpdate = true;
            }

            if (LoadLocalPlayerGroundDisk(slot + 1))
            {
                // Each slot that needs its ground disk loaded sets its own bit; slots 1 and 3 give
                // mask 0b101 = 5. A change in the mask alone also restreams.
                loadMask |= 1u << slot;
            }
            if (slot > 0)
            {
                nearbyPlayerPositions[slot - 1] = new Vector2(player.X, player.Z);
            }
        }
        if (needsUpdate || loadMask != _lastStreamPlayerLoadMask)
        {
            var localWorldStreamTicks = Stopwatch.GetTimestamp();
            var columnTime = World.TotalColumnLoadMilliseconds;
            var generatedColumns = World.TotalGeneratedColumns;
            try
            {
                Span<Vector2> keepVehiclePositions = stackalloc Vector2[1062];
                // Vehicle keep positions are written first, and seat positions are appended into
                // the remaining tail of the same buffer.
                var keepVehicleCount = CaptureActiveFigureKeepPositions(keepVehiclePositions);
                keepVehicleCount += CaptureSeatKeepPositions(keepVehiclePositions[keepVehicleCount..]);
                var primary = CityStreamPosition(1);
                if (CityEngaged)
                {
                    // With the city engaged, the first secondary entry becomes the main player's
                    // position, and only that single entry is passed on.
                    nearbyPlayerPositions[0] = new Vector2(Player.Position.X, Player.Position.Z);
                }
                // With one local player outside the city the secondary slice is empty, because its
                // length is localPlayerCount - 1 = 0.
                World.Stream(primary.X, primary.Z, null,
                    nearbyPlayerPositions[..(CityEngaged ? 1 : localPlayerCount - 1)],
                    keepVehiclePositions[..keepVehicleCount],
                    true,
                    loadMask);
                // Positions, count and mask are recorded only after Stream returns, so if it
                // throws, the next call retries.
                for (var slot = 0; slot < localPlayerCount; slot++)
                {
                    _lastStreamPlayerPositions[slot] = CityStreamPosition(slot + 1);
                }

                _lastStreamPlayerCount = localPlayerCount;
                _lastStreamPlayerLoadMask = loadMask;
            }
            finally
            {
                // The finally block adds the elapsed stopwatch ticks and the change in the world's
                // column counters even if streaming throws.
                _totalLocalWorldStreamTicks += Stopwatch.GetTimestamp() - localWorldStreamTicks;
                TotalLocalWorldStreamColumnLoadMilliseconds +=
                    World.TotalColumnLoadMilliseconds - columnTime;
                TotalLocalWorldStreamGeneratedColumns +=
                    World.TotalGeneratedColumns - generatedColumns;
            }
        }
    }

    /// <summary>The mission shown on the HUD and followed by the waypoint.</summary>
    public string FocusedQuestTitle => HasActiveQuest(_focusedQuestTitle)
        ? _focusedQuestTitle!
        : CurrentQuestTitle();

    /// <summary>The quest object for the focused mission, if it still exists.</summary>
    public Quest? FocusedQuest => Quests.Find(q => !q.Done && q.Title == FocusedQuestTitle);

    /// <summary>Focus a (possibly non-current) active mission and aim the waypoint at it.</summary>
    public bool FocusActiveQuest(string title)
    {
        // A title that is not an active quest changes nothing and returns false.
        if (!HasActiveQuest(title))
        {
            return false;
        }

        _focusedQuestTitle = title;
        // The waypoint follows the quest only when a target exists; a null target clears the
        // waypoint and leaves only the card message.
        var questTarget = QuestTargetForActive(title);
        Waypoint = questTarget;
        WaypointFollowQuestTarget = questTarget is not null;
        // Every other follow mode is reset so that only the quest target can steer the waypoint.
        WaypointFollowVehicle = -1;
        WaypointFollowMiniGameTarget = false;
        WaypointFollowAlbumTreasure = false;
        WaypointFollowAlbumTreasureIndex = -1;
        WaypointFollowRemoteSlot = -1;
        // Clearing these two flags resets the waypoint's arming and near-arrival announcement for
        // the new target.
        _waypointArmed = false;
        _waypointNearAnnounced = false;
        QuestsDirty = true;
        GamesDirty = true;
        LastCraft = questTarget is not null
            ? "🎯 Volg de pijl voor: " + title
            : "🎯 " + title + ": volg de stap op je opdrachtenkaart.";
        return true;
    }

    public int UniqueAnimalsTamedCount => _uniqueTamedSpecies.Count;
    /// <summary>
    /// Counted on each read by scanning all entities; tamed entities whose model is a vehicle are
    /// excluded.
    /// </summary>
    public int TamedPetCount
    {
        get
        {
            int n = 0;
            foreach (var e in Entities) { if (e is not null && e.Tamed && e.Model is not null && !IsVehicle(e.Model)) { n++; } }
            return n;
        }
    }

}
