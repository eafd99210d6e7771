/*
 * Restores a saved quest session from an encoded snapshot, lets the player swap or drop active
 * quests, and runs small beach and race routines. TryRestoreActiveQuestState decodes and checks
 * the whole snapshot first, then writes live fields, then respawns the entities that the active
 * quests track. ReplaceFocusedQuest and AbandonActiveQuest both edit the shared Quests list and
 * the _storyMissions dictionary. They then call ClearAbandonedQuestObjects, which clears the
 * targets tied to a quest title. The race helpers freeze local riders and their input, and the
 * beach code steps sandcastle builds per spot and detects slide landings from seat height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Restore a few quest-critical volatile objects from QA_STATE without
    /// replaying gameplay side effects (quest completion, rewards, fallback
    /// spawning). Everything is validated before live state is replaced;
    /// malformed data therefore cannot corrupt an active session.
    /// </summary>
    public bool TryRestoreActiveQuestState(string encoded)
    {
        // Rejects blank or oversized input before any decoding, so the Base64, UTF-8 and JSON work
        // has a bounded size.
        if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > 16_384)
            return false;
        ActiveQuestSave? snapshot;
        try
        {
            // Decoding runs Base64, then UTF-8, then JSON through the generated context. Any
            // exception on the way, such as bad Base64 or bad JSON, makes the restore fail without
            // touching state.
            snapshot = System.Text.Json.JsonSerializer.Deserialize(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded)),
                QuestSaveJsonContext.Default.ActiveQuestSave);
        }
        catch (Exception) { return false; }

        // A null snapshot gives null != 1, which is true, so it is rejected here too. A save must
        // hold between one and three quests.
        if (snapshot?.Version != 1 || snapshot.Quests == null ||
            snapshot.Quests.Count is < 1 or > 3)
            return false;

        // Validate and build the complete replacement state before touching the
        // live world. A malformed save must not leave a half-restored session.
        var pool = CreateQuestPool(includeDisallowed: true);
        // The restored list keeps the same order as snapshot.Quests, and any bad entry returns
        // early. restored[i] therefore always matches snapshot.Quests[i], which the Start loop
        // further down relies on.
        var restored = new List<Quest>(snapshot.Quests.Count);
        // Ordinal set: a second entry with the same title fails Add and rejects the whole save.
        var titles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in snapshot.Quests)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Title) ||
                !titles.Add(entry.Title))
                return false;
            // Titles are looked up in a pool that includes disallowed quests, so a save from
            // another edition still validates. Those quests are filtered out at commit time.
            var quest = Array.Find(pool, q => q.Title == entry.Title);
            // Progress must lie in [0, Target], and an unfinished quest must be below Target. With
            // Target 5, Done=false with Progress 5 is rejected, while Done=true with Progress 5 is
            // accepted.
            if (quest == null || entry.Progress < 0 || entry.Progress > quest.Target ||
                (!entry.Done && entry.Progress >= quest.Target)) return false;
            quest.Done = entry.Done;
            quest.Progress = entry.Progress;
            restored.Add(quest);
        }
        // A focus title, when present, must name a restored quest that is not yet done.
        if (snapshot.Focused != null &&
            !restored.Exists(q => !q.Done && q.Title == snapshot.Focused))
            return false;

        // The trail may be null, but the flower, gem and sapling collections are required. Each
        // flag field must be 0 or 1, counts must be non-negative, and TowerBase must be finite.
        if (snapshot.Trail is { Length: > 4 } || snapshot.Flowers is null or { Count: > 4 } ||
            snapshot.Gems is null or { Count: > 4 } || snapshot.SaplingSpots is null or { Count: > 5 } ||
            snapshot.TrailNext < 0 || snapshot.TrailComplete is < 0 or > 1 ||
            snapshot.CaveComplete is < 0 or > 1 || snapshot.RainbowFound is < 0 or > 1 ||
            snapshot.ChestFound is < 0 or > 1 || snapshot.SaplingBase < 0 ||
            snapshot.TowerHeight < 0 || !float.IsFinite(snapshot.TowerBase) ||
            snapshot.CavePetId < 0)
            return false;
        // TrailNext may equal Trail.Length, meaning every waypoint has been passed. Without a
        // trail, TrailNext must be 0.
        if (snapshot.Trail != null)
        {
            if (snapshot.TrailNext > snapshot.Trail.Length) return false;
            foreach (var v in snapshot.Trail)
                if (!ValidQuestVector(v, out _)) return false;
        }
        else if (snapshot.TrailNext != 0) return false;
        // Every optional position must be either absent or a valid vector.
        if (!ValidOptionalQuestVector(snapshot.Cave) || !ValidOptionalQuestVector(snapshot.Rainbow) ||
            !ValidOptionalQuestVector(snapshot.Chest) || !ValidOptionalQuestVector(snapshot.Sleep) ||
            !ValidOptionalQuestVector(snapshot.Fishing))
            return false;
        // Each key, cast through byte to BlockType, must be one of the known flower blocks, and
        // its position must pass ValidQuestVector.
        foreach (var item in snapshot.Flowers)
            if (Array.IndexOf(QuestFlowerBlocks, (BlockType)(byte)item.Key) < 0 ||
                !ValidQuestVector(item.Value, out _)) return false;
        foreach (var item in snapshot.Gems)
            if (Array.IndexOf(QuestGemBlocks, (BlockType)(byte)item.Key) < 0 ||
                !ValidQuestVector(item.Value, out _)) return false;
        foreach (var v in snapshot.SaplingSpots)
            if (!ValidQuestVector(v, out _)) return false;
        // Story missions are validated into a separate dictionary, which is only assigned after
        // every check has passed.
        if (!ValidateStoryMissionState(snapshot, out var restoredStoryMissions))
            return false;

        // Commit point: from here on the method never returns false, so live state is only
        // replaced once the whole snapshot is accepted.
        ResetQuestMissionState();
        _storyMissions = restoredStoryMissions;
        _storyMissionCompleted = snapshot.StoryCompleted;
        Quests.Clear();
        // Quests not allowed in the current edition are dropped here, after validation.
        Quests.AddRange(restored.Where(quest => GameEditionRules.QuestAllowed(Edition, quest.Title)));
        _questsBuilt = true;
        // The focus is kept only if the edition allows that title; otherwise it is cleared.
        _focusedQuestTitle = GameEditionRules.QuestAllowed(Edition, snapshot.Focused)
            ? snapshot.Focused : null;
        TrailWaypoints = snapshot.Trail == null ? null : Array.ConvertAll(
            snapshot.Trail, v => new Vector3(v[0], v[1], v[2]));
        TrailNextIndex = snapshot.TrailNext;
        TrailCompleted = snapshot.TrailComplete;
        // Runs after all three trail fields are set, so it sees the complete restored trail state.
        RepairRestoredTrail();
        CaveRescuePos = snapshot.Cave == null ? null : new Vector3(
            snapshot.Cave[0], snapshot.Cave[1], snapshot.Cave[2]);
        CaveRescueCompleted = snapshot.CaveComplete;
        RainbowFlowerPos = snapshot.Rainbow == null ? null : new Vector3(
            snapshot.Rainbow[0], snapshot.Rainbow[1], snapshot.Rainbow[2]);
        RainbowFlowerFound = snapshot.RainbowFound;
        TreasureChestPos = snapshot.Chest == null ? null : new Vector3(
            snapshot.Chest[0], snapshot.Chest[1], snapshot.Chest[2]);
        TreasureChestFound = snapshot.ChestFound;
        SleepQuestPos = snapshot.Sleep == null ? null : new Vector3(
            snapshot.Sleep[0], snapshot.Sleep[1], snapshot.Sleep[2]);
        FishingQuestPos = snapshot.Fishing == null ? null : new Vector3(
            snapshot.Fishing[0], snapshot.Fishing[1], snapshot.Fishing[2]);
        // Assigns by key, so each flower block keeps one position.
        foreach (var item in snapshot.Flowers)
            FlowerQuestPositions[(BlockType)(byte)item.Key] = new Vector3(
                item.Value[0], item.Value[1], item.Value[2]);
        foreach (var item in snapshot.Gems)
            GemQuestPositions[(BlockType)(byte)item.Key] = new Vector3(
                item.Value[0], item.Value[1], item.Value[2]);
        foreach (var v in snapshot.SaplingSpots)
            SaplingQuestPositions.Add(new Vector3(v[0], v[1], v[2]));
        SaplingQuestBaseCount = snapshot.SaplingBase;
        TowerBaseY = snapshot.TowerBase;
        MaxTowerHeight = snapshot.TowerHeight;
        // Start is set so that the quest's current reading minus Start equals the saved progress.
        // For example, Read returns 10 and the saved progress is 3, so Start becomes 7. Quests
        // with AbsoluteProgress use Start 0.
        for (var i = 0; i < restored.Count; i++)
            restored[i].Start = restored[i].AbsoluteProgress
                ? 0 : restored[i].Read(this) - snapshot.Quests[i].Progress;

        // Recreate volatile entities that quest code assumes exist. Position
        // alone cannot identify the tiny rabbit: match the saved networked entity
        // first, then at most create one fresh quest animal.
        if (HasActiveQuest("Red het diertje uit de grot") && CaveRescuePos != null)
        {
            // An existing entity is reused only if it has the saved positive NetworkId, is untamed
            // and uses the "Konijn" model. Position alone is not used.
            foreach (var entity in Entities)
                if (entity.NetworkId == snapshot.CavePetId && snapshot.CavePetId > 0 &&
                    !entity.Tamed && entity.Model?.Name == "Konijn")
                { CaveRescuePet = entity; break; }
            // At most one rabbit is created, at the cave position. If no "Konijn" model exists,
            // CaveRescuePet stays null.
            if (CaveRescuePet == null)
            {
                var model = Models.Creatures.Find(m => m.Name == "Konijn");
                if (model != null)
                {
                    // The new entity's seed is derived from _rng.
                    CaveRescuePet = new Entity(CaveRescuePos.Value, model, _rng + 404);
                    Entities.Add(CaveRescuePet);
                }
            }
        }

        // Dynamic objects that the active quest tracks disappear from a fresh
        // session, so set them up again.
        if (HasActiveQuest("Vang een vallende ster") && _cometLife <= 0f)
            SetupFallingStarMission();
        // Each mission is set up again only when none of its tracked objects exist, so restoring
        // twice does not duplicate them.
        if (HasActiveQuest("Vang 5 vlinders") && NearestQuestEntity("Vlinder") == null)
            SetupButterflyMission();
        if (HasActiveQuest("Tem 1 dier") && NearestQuestAnimal(requireNewSpecies: false) == null)
            SetupAnimalTamingMission(1, false);
        if (HasActiveQuest("Tem 3 verschillende dieren") &&
            NearestQuestAnimal(requireNewSpecies: true) == null)
            SetupAnimalTamingMission(3, true);

        // Flags quest and game data as changed so both get written again.
        QuestsDirty = true;
        GamesDirty = true;
        return true;
    }

    /// <summary>Focus an already-active quest, or swap the focused (or first
    /// unfinished) quest for the given one. If selecting the new quest fails,
    /// the original quests and focus are restored.</summary>
    public bool ReplaceFocusedQuest(string title)
    {
        // A quest that is already active is only focused, never added twice.
        if (HasActiveQuest(title)) return FocusActiveQuest(title);
        // With a free slot (fewer than three quests), or with a finished quest present, the new
        // quest is selected directly without removing anything.
        if (Quests.Count < 3 || Quests.Exists(quest => quest.Done)) return SelectQuest(title);
        // Copies of the quests, story missions and focus are taken here so a failed selection can
        // be rolled back.
        var originalQuests = Quests.ToArray();
        var originalStory = _storyMissions == null
            ? null : new Dictionary<int, StoryMissionState>(_storyMissions);
        var originalFocus = _focusedQuestTitle;
        // Removes the focused quest if it is still active, and otherwise the first unfinished one.
        var removed = _focusedQuestTitle is { } focused && HasActiveQuest(focused)
            ? focused : Quests.Find(quest => !quest.Done)?.Title;
        // No unfinished quest to swap out, so the selection is left to SelectQuest.
        if (removed == null) return SelectQuest(title);
        Quests.RemoveAll(quest => quest.Title == removed);
        if (StoryDefinition(removed) is { } definition) _storyMissions?.Remove(definition.Id);
        // On failure, the quest list, story missions and focus are all restored. Quest objects
        // have not been cleared yet, so they need no rollback.
        if (!SelectQuest(title))
        {
            Quests.Clear(); Quests.AddRange(originalQuests);
            _storyMissions = originalStory; _focusedQuestTitle = originalFocus;
            return false;
        }
        // Targets of the removed quest are cleared only after the swap has succeeded.
        ClearAbandonedQuestObjects(removed);
        return true;
    }

    /// <summary>
    /// Permanently remove one active objective without redirecting unrelated
    /// saved progress. If it was focused, the focus and waypoint are cleared so
    /// the HUD cannot continue pointing at a deleted target.
    /// </summary>
    public bool AbandonActiveQuest(string title)
    {
        // Only unfinished quests can be abandoned. A finished or unknown title returns false and
        // changes nothing.
        var index = Quests.FindIndex(quest => quest.Title == title && !quest.Done);
        if (index < 0) return false;
        Quests.RemoveAt(index);
        // The quest's story mission entry is removed as well, if the quest has one.
        if (StoryDefinition(title) is { } definition) _storyMissions?.Remove(definition.Id);
        ClearAbandonedQuestObjects(title);
        // If the dropped quest was focused, the focus and waypoint are cleared too.
        if (_focusedQuestTitle == title)
        {
            _focusedQuestTitle = null;
            WaypointFollowQuestTarget = false;
            Waypoint = null;
        }
        _questsBuilt = true; // Prevent generation of a replacement same session.
        QuestsDirty = GamesDirty = true;
        LastCraft = "Opdracht teruggelegd. Je andere opdrachten blijven bewaard.";
        return true;
    }

    /// <summary>Remove transient targets that belong to the given quest.</summary>
    void ClearAbandonedQuestObjects(string title)
    {
        // Titles without a case are ignored; those quests have no transient targets here.
        switch (title)
        {
            case "Volg de glittersporen":
                // Must be {null,0,0}: a null trail with a residual non-zero
                // sparkle count would leave a stale trail target behind.
                TrailWaypoints = null; TrailNextIndex = 0; TrailCompleted = 0;
                _trailNeedsRecovery = false;
                break;
            case "Red het diertje uit de grot": CaveRescuePet = null; CaveRescuePos = null; CaveRescueCompleted = 0; break;
            case "Vind de regenboog-bloem": RainbowFlowerPos = null; RainbowFlowerFound = 0; break;
            case "Vind de verstopte schatkist": TreasureChestPos = null; TreasureChestFound = 0; break;
            case "Slaap 3 nachten": SleepQuestPos = null; break;
            case "Vis 1 keer": FishingQuestPos = null; break;
            case "Plant 5 boompjes": SaplingQuestPositions.Clear(); break;
            case "Verzamel 4 bloem-kleuren": FlowerQuestPositions.Clear(); break;
            case "Verzamel alle 4 edelstenen": GemQuestPositions.Clear(); break;
        }
    }

    /// <summary>True while the race countdown holds the local racers in place.</summary>
    bool RaceCountdownBlocksMovement => RaceActive && (RaceCountdown > 0f || _raceCountdownHeldThisFrame);

    /// <summary>
    /// Called to put every local player on foot and at rest. Viewer indices are 1-based, up to
    /// LocalPlayers.
    /// </summary>
    void ReleaseLocalRaceRiders()
    {
        for (var viewerIndex = 1; viewerIndex <= LocalPlayers; viewerIndex++)
        {
            // Exit seats and saddles so held input cannot activate a mount
            // again the instant input resumes.
            ClearLocalSeat(viewerIndex, delivered: true);
            ClearLocalPetMount(viewerIndex);
        }
        // After the per-viewer exits, all vehicle flags, split-driver slots, velocities and camera
        // rolls are reset globally, for all four cameras.
        ResetFigureCars();
        MountedIndex = -1;
        InAirplane = InBoat = InTrain = InHelicopter = InRocket = InBalloon = false;
        PlaneSplitDriver = HeliSplitDriver = BoatSplitDriver = TrainSplitDriver =
            RocketSplitDriver = BalloonSplitDriver = 0;
        AirplaneVelocity = BoatVelocity = HelicopterVelocity = RocketVelocity =
            BalloonVelocity = Vector3.Zero;
        TrainCartSpeed = 0f;
        RocketFiring = false;
        Camera.Roll = Camera2.Roll = Camera3.Roll = Camera4.Roll = 0f;
        // Clear leftover motion so every local rider starts standing still.
        for (var viewerIndex = 1; viewerIndex <= LocalPlayers; viewerIndex++)
        {
            // Velocity is cleared only after the seats are released, so no leftover vehicle motion
            // carries over to the rider.
            var rider = PlayerByIndex(viewerIndex);
            rider.Velocity = Vector3.Zero;
            rider.Flying = rider.Gliding = rider.Swimming = false;
        }
    }

    /// <summary>
    /// Outside the countdown, input passes through unchanged. During it, movement, jump, sprint,
    /// fly and mount actions are zeroed.
    /// </summary>
    FrameInput RaceCountdownInput(in FrameInput input, Player player)
    {
        if (!RaceCountdownBlocksMovement) return input;
        var held = input;
        held.MoveF = held.MoveS = held.Throttle = 0f;
        held.Jump = held.Crouch = held.Sprint = false;
        held.ToggleFly = held.MountToggle = false;
        // Only horizontal velocity is zeroed, so a player in the air still falls during the
        // countdown.
        player.Velocity.X = player.Velocity.Z = 0f;
        return held;
    }

    /// <summary>
    /// Compares squared distance with 9, which means the position counts as at the finish when it
    /// is within 3 units.
    /// </summary>
    bool IsAtRaceFinish(Vector3 position) =>
        System.Numerics.Vector3.DistanceSquared(position, RaceFinish) < 9f;
    // Total sand castles built in the Beach Town.
    public int TownSandcastles { get; private set; }

    /// <summary>
    /// Maps an uppercase sign word to its town sign. GLIJBANEN and RIVIER are built by the Ride
    /// helper, and any unknown word gives null.
    /// </summary>
    static TownSign? StrandSignFor(string word) => word switch
    {
        "STRANDRESORT" => new("🏖️", "Strandresort", "Lezen",
            "info", "Welkom in het Strandresort! Strand, pier, vuurtoren, drie hotels en het waterpark met glijbanen en de luie rivier. In de zee mag je zwemmen!"),
        "ZEEZICHT" => new("🛎️", "Hotel Zeezicht", "Bellen",
            "care", "Ding! Welkom in Hotel Zeezicht. Vanaf je balkon zie je de zee en de pier."),
        "BRANDING" => new("🛎️", "Grand Hotel De Branding", "Bellen",
            "care", "Ding! Welkom in het Grand Hotel. Achter het hotel ligt ons eigen zwembad!"),
        "STRANDTOREN" => new("🛎️", "De Strandtoren", "Bellen",
            "care", "Ding! Welkom in de Strandtoren. Neem de lift in de hal naar het dakterras: wat een uitzicht!"),
        "ZANDKASTEEL" => new("🏰", "Zandkasteel", "Bouwen!", "sandcastle", ""),
        "SCHELPEN" => new("🐚", "Schelpen zoeken", "Zoeken",
            "discover", "Je vindt een prachtige roze schelp! Hou hem bij je oor... je hoort de zee ruisen."),
        "SURFSCHOOL" => new("🏄", "Surfschool", "Les nemen",
            "care", "Peddelen, peddelen... en opstaan! Je surft je eerste golfje. Wat goed!"),
        "STRANDBAR" => new("🍹", "Strandbar", "Iets te drinken",
            "drink", "glas limonade met een parasolletje"),
        "STRANDWACHT" => new("🛟", "Strandwacht", "Vragen",
            "info", "De badmeester let op iedereen in het water. Rode vlag: niet zwemmen. Gele vlag: voorzichtig. Vandaag is het heerlijk zwemweer!"),
        "JACHTHAVEN" => new("⛵", "Jachthaven", "Lezen",
            "info", "Hier liggen de boten. Druk X bij een boot of een waterscooter om zelf over de baai te varen!"),
        "VUURTOREN" => new("🗼", "Vuurtoren", "Naar boven",
            "discover", "Hoog bovenin de vuurtoren draait de lamp, zodat de boten 's nachts de haven vinden. Druk X bij de trap om naar boven te gaan!"),
        "PIER" => new("🎣", "Pier", "Lezen",
            "info", "De pier gaat ver de zee in. Aan het eind staat het vispaviljoen: daar halen ze verse kibbeling!"),
        "GLIJBANEN" => Ride("🌊", "Glijbanen"),
        "RIVIER" => Ride("🛟", "Luie rivier"),
        "GOLFSLAGBAD" => new("🌊", "Golfslagbad", "Golven!",
            "splash", "Daar komt een golf... woesh! Je dobbert op en neer. Nog een!"),
        "KINDERBAD" => new("🐤", "Kinderbad", "Spetteren!",
            "splash", "Plons! In het kinderbad is het water lekker ondiep en warm."),
        "KAARTJES" => new("🎟️", "Kaartjes", "Een polsbandje",
            "info", "Alsjeblieft, een polsbandje voor het waterpark. Voor jou is alles gratis! Veel plezier!"),
        _ => null,
    };

    // Each press of X at a beach spot adds a stage (toren 1 -> toren 2 -> klaar).
    void BuildTownSandcastle(int spot, Vector3 at)
    {
        // A spot not yet in the dictionary starts at stage 0, so the first press gives stage 1.
        _sandcastleStage.TryGetValue(spot, out var stage); stage++;
        switch (stage)
        {
            case 1:
                LastCraft = "🏰 Je schept zand in je emmertje en klopt het aan... de eerste toren staat! (druk nog eens X)";
                PlayMelody([392f, 440f]);  // zachte G-A: de eerste toren staat
                SandPuff(at, 10);
                break;
            case 2:
                LastCraft = "🏰 Nog een toren, en een muur ertussen, en een gracht eromheen... (nog één keer X)";
                PlayMelody([440f, 493.88f, 523.25f]);  // A-B-C omhoog
                SandPuff(at, 14);
                break;
            // Reached on the third press. It counts a finished castle and resets the spot's stage.
            default:
                TownSandcastles++;
                stage = 0;
                // A star is awarded only for the very first castle across all spots. Later castles
                // show their ordinal instead.
                bool first = TownSandcastles == 1;
                if (first) Stars++;
                LastCraft = $"🏰 Een vlaggetje erop... je zandkasteel is klaar! Het mooiste van het hele strand!{(first ? " +1 ⭐" : $" (al je {TownSandcastles}e zandkasteel)")}";
                // Zegeliedje: C-E-G-C-G-C — het klassieke fanfare-akkoord.
                PlayMelody([523.25f, 659.25f, 783.99f, 1046.5f, 783.99f, 1046.5f]);
                Confetti(at, 30);
                break;
        }
        // Storing 0 after completion means the next press at this spot starts a new castle.
        _sandcastleStage[spot] = stage;
    }

    // A shower of sand grains.
    void SandPuff(Vector3 at, int count)
    {
        // count sand particles scattered around the spot; about 70% use Sand and the rest
        // Zandsteen.
        for (var i = 0; i < count; i++)
            SpawnFx(at + new Vector3((FxRand() - 0.5f) * .8f, .3f, (FxRand() - 0.5f) * .8f),
                new Vector3((FxRand() - 0.5f) * 1.6f, 1.5f + FxRand() * 1.5f, (FxRand() - 0.5f) * 1.6f),
                .7f + FxRand() * 0.4f, .08f + FxRand() * .05f,
                FxRand() < .7f ? Tile.Sand : Tile.Zandsteen, 9f);
    }

    // Each local player can ride a beach slide; landing in the pool gives a
    // splash and a small celebration.
    public int TownSlides { get; private set; }

    /// <summary>
    /// Called once per frame. It detects slide landings for local player slots 1 to 4 by tracking
    /// each player's seat height between frames.
    /// </summary>
    void UpdateBeachSlides()
    {
        // Slots 1 to 4 are used directly as indices into _slideRiding and _slideSeatY.
        for (int i = 1; i <= 4; i++)
        {
            bool riding = false;
            Vector3 seat = default;
            if (IsLocalPlayerActive(i) && World.RealTownRideModelOf(i) is { } model
                && model.StartsWith("strand-glijbaan", StringComparison.Ordinal)
                && World.TryGetRealTownRideSeat(i, out seat, out _, out _))
                riding = true;
            if (!riding)
            {
                // Leaving or never riding clears the flag, so the next mount starts fresh.
                _slideRiding[i] = false;
                continue;
            }
            // Stores the new height every riding frame, so the next frame compares against this
            // one.
            var prevSeatY = _slideSeatY[i];
            _slideSeatY[i] = seat.Y;
            // On the first riding frame the stored height may be stale, so only the current height
            // is recorded and no landing is checked.
            if (!_slideRiding[i])
            {
                _slideRiding[i] = true;   // just stepped onto a slide
                continue;
            }
            // Finished the ride: the seat height crosses sand level (the pool).
            if (prevSeatY > 35.75f && seat.Y <= 35.75f && !AnyOverlayOpen)
            {
                // The splash is centred at height 35, just below the landing threshold.
                var lift = new Vector3(seat.X, 35f, seat.Z);
                // A little splash where the rider lands.
                for (var k = 0; k < 56; k++)
                {
                    // 56 particles spaced evenly around a circle, with a little random jitter,
                    // burst outwards and upwards.
                    var a2 = k / 56f * MathF.PI * 2f + FxRand() * .3f;
                    var sp = 2f + FxRand() * 3.5f;
                    SpawnFx(lift + new Vector3(MathF.Sin(a2) * .6f, .1f, MathF.Cos(a2) * .6f),
                        new Vector3(MathF.Sin(a2) * sp, 3.5f + FxRand() * 4f, MathF.Cos(a2) * sp),
                        1f + FxRand() * .6f, .14f + FxRand() * .1f,
                        FxRand() < .65f ? Tile.Water : Tile.WoolYellow, 0f);
                }
                // Only player 1's landings show a message and advance TownSlides; other players
                // only get the splash and the melody.
                if (i == 1)
                {
                    string[] celebrations = ["🌊 PLONS! Wat een spetter! Iedereen juicht: hoera!",
                        "💦 SPLASH! Kletsnat... en wat was dat snel!",
                        "🌊 WOESH... PLONS! Nog een keer? Druk X bij de glijbaan!"];
                    // Cycles through the three messages. For example, with TownSlides at 4 it
                    // shows index 1 and then moves the counter to 5.
                    LastCraft = celebrations[TownSlides++ % celebrations.Length];
                }
                // The landing melody plays for any local player's landing.
                PlayMelody([783.99f, 659.25f, 523.25f, 1046.5f, 1318.51f]);
            }
        }
    }
}
