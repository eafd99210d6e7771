/*
 * Runs the solo story missions: stage hints, world visuals for each mission's anchors, reach and
 * line-of-sight tests for interactions, per-frame timed effects, and lookup of venues and floor
 * spots. Active missions live in _storyMissions, keyed by definition id, and finished ids are bits
 * in _storyMissionCompleted. The generated Quest entries read progress back through
 * StoryMissionProgress. Almost every entry point first requires the Parts edition, a single local
 * player with no LAN session, and no open overlay. HandleStoryMissionFrame records the use button
 * and consumes the interact toggle, and UpdateStoryMissions then advances clocks, flights and
 * spraying with a clamped dt.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Picks the Dutch hint from progress first, then stage, then definition id, so a finished
    /// mission always reads as done whatever its stage. Held is a zero-based item index, shown plus
    /// one. For example, mission 1 with Mask 0b101 and Held -1 reads "(2/3 gemonteerd)".
    /// </summary>
    private string StoryMissionStageText(StoryMissionState s)
    {
        if (s.Progress >= s.Definition.Target) return "Verhaal klaar · bedankt voor je hulp!";
        if (s.Stage == 0) return "Lees het opdrachtbord bij de echte stadsplek · dichtbij: X.";
        // Counts placed items in the low three mask bits: mask 5 gives 2, mask 7 gives 3.
        int done = StoryBits(s.Mask);
        // For missions 5 and 6, stage 3 with Fluid at or below 0.001 falls back to the refill
        // text. Unknown ids get the generic card text.
        return s.Definition.Id switch
        {
            0 => s.Stage == 1 ? "Zoek de pizzadoos en pak hem met X."
                : s.Stage == 2 ? "Draag de pizza naar de studiobalie · X: neerzetten."
                : "De pizza is afgeleverd. X bij de balie: neem het ontvangstbewijs mee.",
            1 => s.Stage == 2 ? "Alle drie fossielen zijn gemonteerd. X bij het museumbord: meld de vondst."
                : s.Held >= 0 ? $"Breng fragment met {s.Held + 1} tekens naar de houder met {s.Held + 1} tekens · X."
                : $"Zoek het volgende fossielfragment · X: oppakken ({done}/3 gemonteerd).",
            2 => s.Stage == 2 ? "De drie koffers staan op hun juiste band. X bij de balie: afmelden."
                : s.Held >= 0 ? $"Deze koffer heeft {s.Held + 1} tekens. X bij de band met {s.Held + 1} tekens."
                : $"Pak een nog niet gesorteerde koffer met X ({done}/3 juist bezorgd).",
            3 => s.Stage == 1 ? "Pak de stroomkabel met X."
                : s.Stage == 2 ? "Draag de kabel naar de versterker · X: aansluiten."
                : s.Stage == 3 ? "De versterker heeft stroom. Luister tot de bestaande muzikant echt speelt."
                : "Je hoorde het echte concert. X bij het bord: haal de bedankkaart op.",
            4 => s.Stage == 2 ? "Alle lantaarns branden. X bij het winterbord: meld je terug."
                : s.Held >= 0 ? "Je draagt een batterij. X bij een donkere lantaarn: plaatsen."
                : $"Haal een batterij met X ({done}/3 lantaarns aan).",
            5 => s.Stage == 1 ? "Pak de oefenslang met X."
                : s.Stage == 2 || (s.Stage == 3 && s.Fluid <= 0.001f) ? "X bij de pomp: zet waterdruk op de slang."
                : s.Stage == 3 ? $"Richt op het brandende oefendoel. Houd de plaatsknop of zet de straal met X aan · vuur {s.Heat:P0}."
                : s.Stage == 4 ? "Het vuur is echt uit. X bij de slanghouder: opruimen."
                : "X bij het oefenbord: haal je diploma.",
            6 => s.Stage == 1 ? "Pak de gieter met X."
                : s.Stage == 2 || (s.Stage == 3 && s.Fluid <= 0.001f) ? "X bij het watervat: vul de gieter."
                : s.Stage == 3 ? $"Richt op droge aarde en giet met de plaatsknop of X ({done}/3 bedden nat, water {s.Fluid:0.0})."
                : s.Stage == 4 ? "De drie bedden zijn nat. Zet de gieter met X terug."
                : "X bij het tuinbord: meld de verzorgde planten.",
            7 => s.Stage == 1 ? "Lees met X ook de tweede kaartaanwijzing."
                : s.Stage == 2 ? $"Druk de runen met X: twee, één, drie ({s.Sequence}/3)."
                : s.Stage == 3 ? "De runen openen het slot. X bij de kist: deksel openen."
                : s.Stage == 4 ? "Pak met X de gouden steen uit de geopende kist."
                : s.Stage == 5 ? "Draag de gouden steen naar de onderzoekstafel · X."
                : "De steen ligt op tafel. X: teken het vondstbewijs.",
            8 => s.Stage == 1
                    ? (s.Held >= 0 ? $"Draag tandwiel {s.Held + 1} naar houder {s.Held + 1} en druk X."
                        : $"Zoek een echt los tandwiel en pak het met X ({done}/3 gemonteerd).")
                : s.Stage == 2 ? "De tandwielen zitten vast. X bij de startknop: lanceer de miniraket."
                : s.Stage == 3 ? "Kijk naar de echte vlucht van je miniraket."
                : "De vliegtest is gelukt. X bij het werkbord: meld de test.",
            9 => s.Stage == 1 ? $"Maak met de fotoknop een echte, vrij zichtbare foto van het gemarkeerde gebouw ({done}/3)."
                : "Drie verschillende stadsgezichten gefotografeerd. X bij de fotokaart: inleveren.",
            _ => "Volg de aanwijzing op je opdrachtenkaart.",
        };
    }

    /// <summary>
    /// Each public story entry point below checks this flag, so other editions and older part
    /// layouts see no story content.
    /// </summary>
    public bool StoryMissionEditionEnabled => Edition == WorldEdition.Parts && PartsLayoutVersion >= 9;

    /// <summary>
    /// The list is cleared before any gate, so a disabled, arcade, non-slot-1 or
    /// non-finite/non-positive far request returns it empty. Range is capped at 128 and the result
    /// at 64 entries.
    /// </summary>
    public void CaptureStoryMissionVisuals(Vector3 eye, float far, List<StoryMissionVisual> output, int viewerSlot = 1)
    {
        ArgumentNullException.ThrowIfNull(output);
        output.Clear();
        if (!StoryMissionEditionEnabled || ArcadeActive || viewerSlot != 1 || !float.IsFinite(far) || far <= 0f) return;
        AppendStoryMissionVisuals(eye, MathF.Min(far, 128f), output, viewerSlot);
        // Truncation keeps the first 64 in append order, so missions enumerated earlier keep their
        // visuals.
        if (output.Count > 64) output.RemoveRange(64, output.Count - 64);
    }

    /// <summary>
    /// Null when the edition is off or the title is not a story mission; otherwise
    /// ReadStoryMissionHint fills it.
    /// </summary>
    public string? StoryMissionHint(string title)
    {
        string? hint = null;
        if (StoryMissionEditionEnabled) ReadStoryMissionHint(title, ref hint);
        return hint;
    }

    /// <summary>
    /// True only for slot 1 outside arcade mode when some active mission reports a held item.
    /// </summary>
    public bool StoryMissionCarrying(int slot = 1)
    {
        bool carrying = false;
        if (StoryMissionEditionEnabled && !ArcadeActive && slot == 1) ReadStoryMissionCarrying(ref carrying);
        return carrying;
    }

    /// <summary>
    /// Anchor 0 of every mission is its clue board, drawn as read once Stage leaves 0. The rest of
    /// the layout depends on the id, and the small integer after the state keeps each visual
    /// distinct within one mission. For missions 1, 2 and 8, anchors 1–3 are loose items and 4–6
    /// their receivers.
    /// </summary>
    private void AppendStoryMissionVisuals(Vector3 eye, float far, List<StoryMissionVisual> output, int viewerSlot)
    {
        if (!StoryMissionSolo || _storyMissions is null) return;
        foreach (var s in _storyMissions.Values)
        {
            var at = s.Anchors;
            AddStoryVisual(output, eye, far, s, 0, "clue", at[0], true, false, s.Stage > 0, 0f, 0f);
            switch (s.Definition.Id)
            {
                case 0:
                    if (s.Stage > 0)
                        StoryItemVisual(output, eye, far, s, 0, at[1], at[2] + Vector3.UnitY * StoryMissionReceiverTop, s.Mask != 0);
                    AddStoryVisual(output, eye, far, s, 4, "receiver", at[2], true, false, s.Mask != 0, 0f, 0f);
                    break;
                case 1:
                case 2:
                case 8:
                    for (int item = 0; item < 3; item++)
                    {
                        // Bit n of Mask marks item n as placed on receiver n.
                        bool placed = (s.Mask & (1 << item)) != 0;
                        if (s.Stage > 0)
                            StoryItemVisual(output, eye, far, s, item, at[1 + item], at[4 + item] + Vector3.UnitY * StoryMissionReceiverTop, placed);
                        AddStoryVisual(output, eye, far, s, 4 + item, "receiver", at[4 + item], true, false, placed, item, 0f);
                    }
                    // The fossil frame shares anchor 5 with the middle receiver.
                    if (s.Definition.Id == 1)
                        AddStoryVisual(output, eye, far, s, 8, "fossil-frame", at[5], true, false, false, 0f, 0f);
                    if (s.Definition.Id == 8)
                    {
                        // The launch pad counts as active only when all three gears are set (Mask
                        // 7), and shows as used after launch.
                        AddStoryVisual(output, eye, far, s, 7, "pump", at[7], s.Mask == 7, false, s.Launched, 0f, 0f);
                        // The rocket draws at its anchor raised by Flight. It stays active until
                        // 24, is flagged from 12 (the same height that advances the stage), and
                        // carries Flight/24, so 6 gives 0.25.
                        AddStoryVisual(output, eye, far, s, 8, "rocket", at[8] + Vector3.UnitY * s.Flight,
                            s.Launched && s.Flight < 24f, false, s.Flight >= 12f, s.Flight / 24f, 0f);
                    }
                    break;
                case 3:
                    if (s.Stage > 0)
                        StoryItemVisual(output, eye, far, s, 0, at[1], at[2] + Vector3.UnitY * StoryMissionAmplifierTop, s.Mask != 0);
                    // The amplifier value switches to 1 from stage 4, after the concert was heard.
                    AddStoryVisual(output, eye, far, s, 4, "amplifier", at[2], s.Mask != 0, false, s.Mask != 0, s.Stage >= 4 ? 1 : 0, 0f);
                    break;
                case 4:
                    // Anchor 1 is the battery source. Each lamp's battery starts on top of it,
                    // shifted sideways by (lamp−1)·0.3, so −0.3, 0 and 0.3.
                    AddStoryVisual(output, eye, far, s, 7, "receiver", at[1], true, false, false, 0f, 0f);
                    for (int lamp = 0; lamp < 3; lamp++)
                    {
                        bool lit = (s.Mask & (1 << lamp)) != 0;
                        if (s.Stage > 0)
                            StoryItemVisual(output, eye, far, s, lamp, at[1] + new Vector3((lamp - 1) * .3f, StoryMissionReceiverTop, 0f),
                                at[2 + lamp] + Vector3.UnitY * StoryMissionBatteryBase, lit);
                        AddStoryVisual(output, eye, far, s, 4 + lamp, "lantern", at[2 + lamp], lit, false, lit, lamp, 0f);
                    }
                    break;
                case 5:
                    // Hose and can use anchor 1 for both loose and stowed positions, marked stowed
                    // from stage 5.
                    if (s.Stage > 0) StoryItemVisual(output, eye, far, s, 0, at[1], at[1], s.Stage >= 5);
                    // Pump value is Fluid/6, so 3 units of water show as 0.5.
                    AddStoryVisual(output, eye, far, s, 7, "pump", at[2], s.Fluid > 0f, false, false, s.Fluid / 6f, 0f);
                    // The fire stays active while Heat is above zero and is flagged out once it
                    // reaches zero or below.
                    AddStoryVisual(output, eye, far, s, 8, "fire", at[3], s.Heat > 0f, false, s.Heat <= 0f, s.Heat, 0f);
                    break;
                case 6:
                    if (s.Stage > 0) StoryItemVisual(output, eye, far, s, 0, at[1], at[1], s.Stage >= 5);
                    AddStoryVisual(output, eye, far, s, 7, "pump", at[2], true, false, false, 1f, 0f);
                    // Each bed is active as soon as it has any water, flagged done at 1, and
                    // passes its water level as the value.
                    for (int bed = 0; bed < 3; bed++)
                        AddStoryVisual(output, eye, far, s, 4 + bed, "flower", at[3 + bed], s.Water[bed] > 0f, false, s.Water[bed] >= 1f, s.Water[bed], 0f);
                    break;
                case 7:
                    // The second clue card counts as read from stage 2 onward.
                    AddStoryVisual(output, eye, far, s, 7, "clue", at[1], true, false, s.Stage >= 2, 1f, 0f);
                    for (int rune = 0; rune < 3; rune++)
                    {
                        bool pressed = (s.Mask & (1 << rune)) != 0;
                        AddStoryVisual(output, eye, far, s, 1 + rune, "rune", at[2 + rune], pressed, false, pressed, rune, 0f);
                    }
                    // The chest becomes active once all three runes were pressed in order
                    // (Sequence 3), and Lid drives its opening amount.
                    AddStoryVisual(output, eye, far, s, 8, "chest", at[5], s.Sequence == 3, false, s.Stage >= 4, s.Lid, 0f);
                    // A treasure held by the player (Held 0) is drawn only when carried cargo is
                    // visible. Otherwise it sits on the table from stage 6 or inside the chest
                    // before that.
                    if (s.Stage >= 4 && (s.Held != 0 || StoryMissionCargoVisible(1)))
                    {
                        var treasure = s.Held == 0 ? StoryHand()
                            : s.Stage >= 6 ? at[6] + Vector3.UnitY * 0.8f
                            : at[5] + Vector3.UnitY * .35f;
                        AddStoryVisual(output, eye, far, s, 10, "treasure", treasure, true, s.Held == 0, s.Stage >= 6, 0f, 0f);
                    }
                    AddStoryVisual(output, eye, far, s, 9, "receiver", at[6], true, false, s.Stage >= 6, 0f, 0f);
                    break;
                case 9:
                    // The camera follows the same rule: in hand when held and cargo is visible,
                    // otherwise floating above the clue board.
                    if (s.Stage > 0 && (s.Held != 0 || StoryMissionCargoVisible(1)))
                        AddStoryVisual(output, eye, far, s, 11, "camera", s.Held == 0 ? StoryHand() : at[0] + Vector3.UnitY * .7f,
                            true, s.Held == 0, false, 0f, 0f);
                    // Only buildings not yet photographed keep their target marker.
                    for (int photo = 0; photo < 3; photo++)
                        if ((s.Mask & (1 << photo)) == 0)
                            AddStoryVisual(output, eye, far, s, 1 + photo, "photo-target", at[1 + photo], true, false, false, photo, 0f);
                    break;
            }

            // The water stream needs a flow target, a held tool and visible cargo. Mission 5 asks
            // for the hose nozzle, other missions the can.
            if (s.FlowTarget >= 0 && s.Held >= 0 && StoryMissionCargoVisible(1))
            {
                var nozzle = StoryMissionNozzle(s.Definition.Id == 5, viewerSlot);
                var aim = at[s.FlowTarget] + Vector3.UnitY * .2f;
                for (int drop = 0; drop < 6; drop++)
                {
                    // Six drops are spaced a sixth of a cycle apart, and each loop lasts 1/1.5 ≈
                    // 0.67 s. With the clock at 0.5, drop 0 sits at t 0.75 and drop 1 at about
                    // 0.92.
                    float t = (_storyMissionClock * 1.5f + drop / 6f) % 1f;
                    // The drops follow a straight line from nozzle to aim plus a sine arc that
                    // peaks 0.15 above it at t 0.5.
                    var p = Vector3.Lerp(nozzle, aim, t) + Vector3.UnitY * (MathF.Sin(t * MathF.PI) * .15f);
                    AddStoryVisual(output, eye, far, s, 16 + drop, "water", p, true, false, false, t, 0f);
                }
            }
        }
    }

    /// <summary>
    /// An unknown title leaves the hint null. Otherwise, in order: the solo-only notice, the live
    /// stage text for an active mission, the completed notice, or the description with the start
    /// prompt.
    /// </summary>
    private void ReadStoryMissionHint(string title, ref string? hint)
    {
        var definition = StoryDefinition(title);
        if (definition is null) return;
        if (!StoryMissionSolo)
        {
            hint = "Dit stadsverhaal speel je solo met één lokale speler.";
            return;
        }
        if (_storyMissions is not null && _storyMissions.TryGetValue(definition.Id, out var state))
        {
            hint = StoryMissionStageText(state);
            return;
        }
        // Completion is one bit per definition id, so ids must stay below 32.
        hint = (_storyMissionCompleted & (1 << definition.Id)) != 0
            ? "Voltooid · je beloning is al ontvangen."
            : definition.Description + " Start dit verhaal bewust via Z.";
    }

    /// <summary>
    /// Stops at the first active mission holding an item. An absent dictionary leaves carrying
    /// false.
    /// </summary>
    private void ReadStoryMissionCarrying(ref bool carrying)
    {
        if (!StoryMissionSolo || _storyMissions is null) return;
        foreach (var s in _storyMissions.Values)
            if (s.Held >= 0) { carrying = true; return; }
    }

    public static IReadOnlyList<QuestCatalogEntry> StoryMissionCatalogue => StoryMissionBook.Entries;

    /// <summary>
    /// Linear exact-title search. The first definition with that title wins.
    /// </summary>
    private static StoryMissionDefinition? StoryDefinition(string title)
    {
        foreach (var d in StoryMissionBook.All)
            if (d.Title == title) return d;
        return null;
    }

    public static bool IsStoryMissionTitle(string title) => StoryDefinition(title) is not null;

    public static string? StoryMissionDescription(string title) => StoryDefinition(title)?.Description;

    /// <summary>
    /// Solo means exactly one local player and neither LAN hosting nor joining.
    /// </summary>
    private bool StoryMissionSolo => LocalPlayers == 1 && !LanHostActive && !LanClientActive;

    /// <summary>
    /// A completed mission reports its full Target even with no live state. An active one reports
    /// its Progress, and anything else reports 0.
    /// </summary>
    private int StoryMissionProgress(int id)
    {
        if ((_storyMissionCompleted & (1 << id)) != 0) return StoryMissionBook.All[id].Target;
        return _storyMissions is not null && _storyMissions.TryGetValue(id, out var s) ? s.Progress : 0;
    }

    /// <summary>
    /// Builds one Quest per definition. Id is copied into a local, so each Read/Setup lambda keeps
    /// its own mission id, and AbsoluteProgress marks the value as a total rather than an
    /// increment.
    /// </summary>
    private IEnumerable<Quest> StoryMissionQuests()
    {
        foreach (var d in StoryMissionBook.All)
        {
            int id = d.Id;
            yield return new Quest
            {
                Title = d.Title,
                Target = d.Target,
                Reward = d.Reward,
                AbsoluteProgress = true,
                Read = sim => sim.StoryMissionProgress(id),
                Setup = sim => sim.SetupStoryMission(id),
            };
        }
    }

    /// <summary>
    /// Ready only when a live state exists for that title's id.
    /// </summary>
    private bool StoryMissionReady(string title)
    {
        var d = Array.Find(StoryMissionBook.All, x => x.Title == title);
        return d is not null && _storyMissions is not null && _storyMissions.ContainsKey(d.Id);
    }

    /// <summary>
    /// Drops every live mission. The completion bits are kept, so finished missions still report
    /// full progress.
    /// </summary>
    private void ResetStoryMissions() { _storyMissions = null; }

    /// <summary>
    /// Returns at once if the completion bit is already set. Otherwise it stops any spraying, fills
    /// progress, sets the bit and immediately reruns quest evaluation.
    /// </summary>
    private void FinishStoryMission(StoryMissionState s)
    {
        if ((_storyMissionCompleted & (1 << s.Definition.Id)) != 0) return;
        s.Progress = s.Definition.Target;
        s.Spraying = false;
        s.FlowTarget = -1;
        _storyMissionCompleted |= 1 << s.Definition.Id;
        QuestsDirty = GamesDirty = true;
        TickQuests();
    }

    /// <summary>
    /// Every step adds exactly one to Progress, so Target counts the steps taken, whatever stage
    /// number is jumped to.
    /// </summary>
    private void StoryStep(StoryMissionState s, int next)
    {
        s.Stage = next;
        s.Progress++;
        QuestsDirty = GamesDirty = true;
    }

    /// <summary>
    /// Lowest unset bit among the first three: mask 0b011 gives 2, and mask 7 gives −1.
    /// </summary>
    private static int FirstStoryMissing(int mask)
    {
        for (int bit = 0; bit < 3; bit++)
            if ((mask & (1 << bit)) == 0) return bit;
        return -1;
    }

    /// <summary>
    /// Bits above the third are ignored: mask 6 gives 2, and so does mask 14.
    /// </summary>
    private static int StoryBits(int mask) => (mask & 1) + ((mask >> 1) & 1) + ((mask >> 2) & 1);

    /// <summary>
    /// Ids 0–8 map to their prop kind. Every other id, including 9, maps to camera.
    /// </summary>
    private string StoryHeldKind(StoryMissionState s) => s.Definition.Id switch
    {
        0 => "pizza",
        1 => "fossil",
        2 => "suitcase",
        3 => "cable",
        4 => "battery",
        5 => "hose",
        6 => "watering-can",
        7 => "treasure",
        8 => "gear",
        _ => "camera",
    };

    /// <summary>
    /// Player 1's hand point: the figure style's cargo offset moved into the carry frame.
    /// </summary>
    private Vector3 StoryHand() =>
        Vector3.Transform(StoryMissionCargoOffset(FigureStyleFor(1)), StoryMissionCarryFrame(1));

    /// <summary>Only one carried object at a time.</summary>
    private bool StoryHandsFree(StoryMissionState? except = null)
    {
        // Any other mission holding an item blocks a pick. After that the excepted mission must
        // itself be empty, and with no exception only the first loop decides.
        if (_storyMissions is not null)
            foreach (var other in _storyMissions.Values)
                if (!ReferenceEquals(other, except) && other.Held >= 0) return false;
        return except is null || except.Held < 0;
    }

    /// <summary>
    /// On refusal nothing changes except the message. On success the item index is stored and the
    /// hand swing restarts.
    /// </summary>
    private bool StoryPick(StoryMissionState s, int item)
    {
        if (!StoryHandsFree(s))
        {
            LastCraft = "Je handen zijn al vol. Breng eerst het voorwerp dat je draagt naar zijn doel.";
            return false;
        }
        s.Held = item;
        HandSwing = 1f;
        LastCraft = "Opgepakt · " + StoryMissionStageText(s);
        QuestsDirty = GamesDirty = true;
        return true;
    }

    /// <summary>
    /// Reach fails while flying, swimming, riding or seated, and beyond the range. The last test is
    /// a line of sight from the eye to a point 0.45 above the target in both the town and the part
    /// world.
    /// </summary>
    private bool StoryReach(Vector3 target, float range = 2.3f)
    {
        if (Player.Flying || Player.Swimming || InAnyVehicle || OnTownRide || IsLocalPlayerSeated(1)) return false;
        // The squared test adds 1, so the default 2.3 really allows about 2.51 units.
        if (Vector3.DistanceSquared(Player.Position, target) > range * range + 1f) return false;
        var delta = target + Vector3.UnitY * 0.45f - Player.Eye;
        float distance = delta.Length();
        // A target almost at the eye counts as reached and skips normalising a near-zero vector.
        if (distance < 0.05f) return true;
        var direction = delta / distance;
        // Trek een fractie aan het doelvlak af; anders kan een teller, pad of amplifier zijn
        // eigen botsingsvorm opvatten als obstructie.
        return !World.RaycastRealTown(Player.Eye, direction, MathF.Max(0f, distance - 0.12f)).Hit
            && (World.PartWorld?.Raycast(Player.Eye, direction, MathF.Max(0f, distance - 0.12f)).Hit != true);
    }

    /// <summary>
    /// Standard reach against one of the mission's anchors.
    /// </summary>
    private bool StoryNear(StoryMissionState s, int anchor) => StoryReach(s.Anchors[anchor]);

    private void StoryFeedback(string text) { LastCraft = text; QuestsDirty = GamesDirty = true; }

    /// <summary>
    /// The first unfinished mission, in dictionary order, whose current target is in reach supplies
    /// the prompt.
    /// </summary>
    private bool TryStoryMissionInteractionHint(out string hint)
    {
        hint = null!;
        if (!StoryMissionEditionEnabled || !StoryMissionSolo || _storyMissions is null) return false;
        foreach (var s in _storyMissions.Values)
        {
            if (s.Progress >= s.Definition.Target || !StoryReach(StoryTarget(s))) continue;
            hint = "[X] " + s.Definition.Title + " · " + StoryMissionStageText(s);
            return true;
        }
        return false;
    }

    /// <summary>Solo-only nearby station/action handling.</summary>
    private void HandleStoryMissionFrame(ref FrameInput input, float dt)
    {
        // Recorded before every gate, so UpdateStoryMissions sees this frame's use button even
        // when story handling returns early.
        _storyMissionUseHeld = input.Place;
        if (!StoryMissionEditionEnabled || !StoryMissionSolo || _storyMissions is null || AnyOverlayOpen) return;

        // The interact toggle goes to the first mission whose StoryInteract accepts it, and is
        // then cleared so nothing else acts on the same press.
        if (input.MountToggle)
        {
            foreach (var s in _storyMissions.Values)
                if (StoryInteract(s)) { input.MountToggle = false; break; }
        }

        // While anything is carried, place, break and pick are cleared for the rest of this
        // frame's input handling.
        if (StoryMissionCarrying()) input.Place = input.Break = input.Pick = false;
    }

    private void UpdateStoryMissions(float dt)
    {
        if (_storyMissions is null || !StoryMissionEditionEnabled || !StoryMissionSolo || AnyOverlayOpen) return;
        // A non-finite dt becomes 0 and others are clamped to [0, 0.1], so a 0.25 s hitch advances
        // only 0.1 s.
        dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.1f) : 0f;
        _storyMissionClock += dt;
        foreach (var s in _storyMissions.Values)
        {
            // In the concert stage the mission advances once the band plays. Otherwise it starts
            // the concert, but only if no town music is playing and the player is within 12 units
            // of the amplifier anchor.
            if (s.Definition.Id == 3 && s.Stage == 3)
            {
                if (StoryBandPlaying(s)) StoryStep(s, 4);
                else if (!World.TownMusicPlaying && Vector3.DistanceSquared(Player.Position, s.Anchors[2]) < 12f * 12f)
                    StartStoryConcert();
            }
            // At 1.5 per second, the lid opens fully in about 0.67 s once the runes unlock the
            // chest.
            if (s.Definition.Id == 7 && s.Stage >= 4) s.Lid = Math.Min(1f, s.Lid + dt * 1.5f);
            if (s.Definition.Id == 8 && s.Launched && s.Flight < 24f)
            {
                var tip = s.Anchors[8] + Vector3.UnitY * s.Flight;
                // The rocket climbs at most 3 units per second and never past 24; it
                // only rises when both worlds are clear for the step plus a 0.1 margin above its
                // top, so a roof or overhang stops it in place without ending the flight.
                float step = Math.Min(24f - s.Flight, dt * 3f);
                var town = World.RaycastRealTown(tip + Vector3.UnitY * 0.8f, Vector3.UnitY, step + .1f);
                var part = World.PartWorld?.Raycast(tip + Vector3.UnitY * 0.8f, Vector3.UnitY, step + .1f);
                if (!town.Hit && part?.Hit != true) s.Flight += step;
                // At 3 units/s the rocket passes 12, and the stage, after about 4 s of clear
                // climb, and tops out near 8 s.
                if (s.Stage == 3 && s.Flight >= 12f) StoryStep(s, 4);
            }

            // Only hose and can missions in stage 3 with a held tool flow, driven by the spray
            // toggle or a held use button. Every other case clears FlowTarget, which hides the
            // water drops.
            if (s.Held >= 0 && s.Definition.Id is 5 or 6 && s.Stage == 3 && (s.Spraying || _storyMissionUseHeld))
                StoryFlow(s, dt);
            else s.FlowTarget = -1;
        }
    }

    /// <summary>
    /// Results are cached per id, misses (−1) included. Only a failed exact model match tries the
    /// prefix fallback, and only for ids 7 and 8.
    /// </summary>
    private int StoryVenue(StoryMissionDefinition d)
    {
        if (_storyMissionVenues.TryGetValue(d.Id, out int cached)) return cached;
        var buildings = BrickRealTownPlan.Buildings;
        int index = Array.FindIndex(buildings, b => b.Model == d.Venue);
        if (index < 0)
        {
            string prefix = d.Id == 7 ? "gc-" : d.Id == 8 ? "toystory-set-" : "";
            if (prefix.Length > 0)
                index = Array.FindIndex(buildings, b => b.Model.StartsWith(prefix, StringComparison.Ordinal));
        }
        _storyMissionVenues[d.Id] = index;
        return index;
    }

    /// <summary>
    /// Without a venue, returns the spawn point facing −Z. Otherwise outward is the building's −Z
    /// turned by its quarter turns, and right is perpendicular to it in the ground plane.
    /// </summary>
    private Vector3 StoryVenueFront(StoryMissionDefinition d, out Vector3 outward, out Vector3 right)
    {
        int venue = StoryVenue(d);
        if (venue < 0)
        {
            outward = -Vector3.UnitZ;
            right = Vector3.UnitX;
            return SpawnPos;
        }
        var building = BrickRealTownPlan.Buildings[venue];
        outward = BrickPartPlacement.Rotate(-Vector3.UnitZ, building.QuarterTurns);
        right = Vector3.Cross(Vector3.UnitY, outward);
        // A cached guide is returned only after outward and right have been set.
        if (_storyMissionGuides.TryGetValue(d.Id, out var guide)) return guide;
        float front = -8f;
        if (ValteTor.Core.World.RealTownModelBoxes is not null
            && ValteTor.Core.World.RealTownModelBoxes.TryGetValue(building.Model, out var boxes) && boxes.Length != 0)
        {
            front = float.MaxValue;
            // The front is the smallest Item1.Z over the model's boxes. The guide stands 4 units
            // beyond it and 0.8 up, and only this path is cached.
            foreach (var box in boxes) front = MathF.Min(front, box.Item1.Z);
            guide = BrickRealTownPlan.WorldPosition(building)
                + BrickPartPlacement.Rotate(new Vector3(0f, 0.8f, front - 4f), building.QuarterTurns);
            _storyMissionGuides[d.Id] = guide;
            return guide;
        }
        // Without box data the front is taken as −8, so the uncached guide sits at local z −12.
        return BrickRealTownPlan.WorldPosition(building)
            + BrickPartPlacement.Rotate(new Vector3(0f, 0.8f, front - 4f), building.QuarterTurns);
    }

    /// <summary>
    /// Unknown titles guide to the spawn point.
    /// </summary>
    private Vector3 StoryMissionGuide(string title)
    {
        var d = StoryDefinition(title);
        return d is null ? SpawnPos : StoryVenueFront(d, out _, out _);
    }

    /// <summary>
    /// Searches outward from desired for a floor spot with support in range, inside the world, at
    /// least 1.3 horizontally from every occupied point, and clear for 2.65 above.
    /// </summary>
    private bool TryStoryFloor(Vector3 desired, List<Vector3> occupied, out Vector3 at)
    {
        at = default;
        for (int attempt = 0; attempt < 49; attempt++)
        {
            // Attempt 0 probes the desired spot itself, then attempts 1–48 walk six rings of eight
            // directions, 45° apart, each ring 1.25 further out; attempt 9, for
            // example, is ring 2 at angle 0.
            int ring = attempt == 0 ? 0 : 1 + (attempt - 1) / 8;
            float angle = (attempt == 0 ? 0 : (attempt - 1) % 8) * MathF.PI * .25f;
            float x = desired.X + MathF.Cos(angle) * ring * 1.25f, z = desired.Z + MathF.Sin(angle) * ring * 1.25f;
            var min = new Vector2(x - .28f, z - .28f); var max = new Vector2(x + .28f, z + .28f);
            // Support is sought from 1.3 above to 2 below the desired height under a 0.56-wide
            // square. The higher of town and part support wins, and a miss in both gives −∞, so
            // the candidate is skipped.
            float level = MathF.Max(World.RealTownSupportHeight(min, max, desired.Y + 1.3f, desired.Y - 2) ?? float.NegativeInfinity,
                World.PartWorld?.SupportHeight(min, max, desired.Y + 1.3f, desired.Y - 2) ?? float.NegativeInfinity);
            if (!float.IsFinite(level) || !World.InBounds((int)x, (int)level, (int)z)) continue;
            // The spot sits 0.015 above the surface.
            var apply = new Vector3(x, level + .015f, z);
            bool conflict = false;
            // Spacing ignores height, so stacked spots on different floors still conflict.
            foreach (var p in occupied) if (Vector2.DistanceSquared(new Vector2(x, z), new Vector2(p.X, p.Z)) < 1.3f * 1.3f) { conflict = true; break; }
            if (conflict) continue;
            bool shellFree = true;
            // Nine upward rays on a 3×3 grid, 0.28 apart and starting 0.05 above the spot, must
            // all miss both worlds.
            foreach (float sx in new[] { -.28f, 0f, .28f })
            {
                foreach (float sz in new[] { -.28f, 0f, .28f })
                {
                    var sample = apply + new Vector3(sx, .05f, sz);
                    if (!World.RaycastRealTown(sample, Vector3.UnitY, 2.65f).Hit
                        && World.PartWorld?.Raycast(sample, Vector3.UnitY, 2.65f).Hit != true) continue;
                    shellFree = false; break;
                }
                if (!shellFree) break;
            }
            if (!shellFree) continue;
            at = apply;
            return true;
        }
        // After all 49 candidates fail, at stays default and the caller gets false.
        return false;
    }
}
