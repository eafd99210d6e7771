/*
 * Answers several spatial and town-life questions for the world. It finds the highest lift surface
 * under a footprint and describes residents from a fixed table keyed by model and torso value.
 * Moon-base and ninja actors are split out of the shared walker list and stepped with their own
 * random streams, which are swapped in and out around each update. For placed town sets, it finds
 * the nearest door, builds door boxes and groups double-door leaves, using caches rebuilt whenever
 * PlacedTownSetRevision or the installed town changes. It also tracks placed-set lineage, tests
 * farm-plot scene areas and memoises model bounds under a lock.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed unsafe partial class World
{
    /// <summary>
    /// Returns the highest lift surface between minimumY and maximumY that the footprint min..max
    /// touches, starting from best; a result is never lower than the best passed in. Vector2.Y
    /// holds world Z. Example: a lift floor at Y 10 has its roof at 13.2; with maximumY 12 only 10
    /// can win, and only if best is null or below 10.
    /// </summary>
    private float? RealTownLiftSupport(Vector2 min, Vector2 max, float maximumY, float minimumY, float? best)
    {
        foreach (var lift in _lifts)
        {
            // Skips lifts whose X/Z bounds do not overlap the footprint, before the more detailed
            // box test runs.
            if (min.X > lift.Max.X || max.X < lift.Min.X || min.Y > lift.Max.Z || max.Y < lift.Min.Z) continue;
            // The footprint is flattened to Y 0 because height is chosen by the loop below, not by
            // this box.
            Vector3 lo = new(min.X, 0f, min.Y), hi = new(max.X, 0f, max.Y);
            // The platform floor and the roof of the cage both carry a standing player.
            Span<float> heights = stackalloc float[] { lift.Y, lift.Y + 3f + 0.2f };
            foreach (float y in heights)
            {
                // Drops heights above maximumY (with a 0.0001 tolerance) or below minimumY, and
                // heights not above the current best; when best is null, `best >= y` is false, so
                // the first candidate is accepted.
                if (y > maximumY + 0.0001f || y < minimumY || best >= y) continue;
                // Only a height that passes the overlap test replaces best, so across all lifts
                // the result is the highest qualifying surface.
                if (LiftBoxOverlaps(lift, 0f, -1.5f, 1.5f, -1.5f, 1.5f, -1e6f, 1e6f, lo, hi)) best = y;
            }
        }
        // When nothing qualifies, best comes back unchanged, so a null input stays null.
        return best;
    }

    /// <summary>
    /// Builds the resident lookup keyed by (model name, torso value); the describe methods below
    /// read it through LivingResidentData.Value.
    /// </summary>
    private static IReadOnlyDictionary<(string Model, int Shirt), LivingResident> BuildLivingResidentData()
    {
        var rows = new Dictionary<(string, int), LivingResident>();
        AddLivingResidents(rows);
        return rows;
    }

    /// <summary>
    /// Each row pairs a model with torso 94 and carries Dutch display text for a resident.
    /// Dictionary.Add throws if a key repeats, so every (model, torso) pair must be unique.
    /// </summary>
    private static void AddLivingResidents(Dictionary<(string, int), LivingResident> rows)
    {
        rows.Add(("living-disney-life-park-welcome", 94), new("Mila", "parkfotograaf", "het entreehof", "Ik zoek de kleine details aan Main Street. Vanaf dit hofje zie je steeds een andere gevel tussen de bomen.", "zoekt een mooi doorkijkje naar Main Street", "bekijkt de gevels vanaf het entreehof", "Na mijn korte fotoronde kom ik hier terug. Kijk ook naar de kraampjes en de kleine lampjes langs het pad."));
        rows.Add(("living-disney-life-princess-court", 94), new("Tess", "rozentuinier", "het rozenhof", "Ik verzorg het rozenhof. De open plek tussen de bloemen is expres vrij, zodat je de kastelen vanuit de tuin kunt bekijken.", "controleert de rozen langs het hofje", "bekijkt de bloemen in het rozenhof", "Ik loop mijn eigen ronde langs de rozen en kom hier terug. De kasteelpoorten blijven vrij voor bezoekers."));
        rows.Add(("living-disney-life-frozen-clearing", 94), new("Noor", "winterbezoeker", "de winteropen plek", "Ik vergelijk de sneeuwranden en de blauwe torens. Deze open plek is mijn rustige uitkijkpunt in de wintertuin.", "bekijkt de winterse vormen langs haar ronde", "kijkt rond tussen de winterbomen", "Na mijn rondje kom ik terug op deze plek. Zoek onderweg een klein winterdetail dat je nog niet had gezien."));
        rows.Add(("living-disney-life-pirate-quay", 94), new("Finn", "havenverkenner", "het havenhof", "Ik blijf op de droge havenroute en bekijk de touwen en masten van het schip. De echte aanlegtrap ligt apart van onze wandelplek.", "controleert het droge pad bij het havenhof", "kijkt uit over het piratenschip", "Ik kom na mijn kleine havenronde hier terug. Gebruik de echte trap als je dichter bij het water wilt kijken."));
        rows.Add(("living-disney-life-moana-grove", 94), new("Lena", "natuurzoeker", "het palmenhof", "Ik zoek verschillende bladeren tussen de palmen. Vanaf dit hof kun je de avonturenscènes tussen het groen ontdekken.", "zoekt mooie bladvormen langs het palmenhof", "bekijkt de bladeren in het palmenhof", "Na mijn ronde kom ik hier terug. Kijk eens hoe de bladeren en de stenen langs het pad steeds veranderen."));
        rows.Add(("living-disney-life-stitch-terrace", 94), new("Milo", "picknickbezoeker", "het tropische terras", "Ik bezoek het terras voor een rustige picknick. Mijn favoriete plek ligt waar je tussen het groen de kleurrijke bouwwerken ziet.", "bekijkt de picknickplek vanaf zijn ronde", "geniet van het tropische terras", "Ik loop nog een klein rondje en kom terug bij het terras. De zitplekken en de bekers horen echt bij deze plek."));
        rows.Add(("living-disney-life-pixar-picnic", 94), new("Yuna", "verhalenzoeker", "het picknickhof", "Ik zoek kleine dingen die een verhaal vertellen: een lamp, een wiel of een bijzondere deur. In dit hofje neem ik rustig de tijd.", "zoekt herkenbare details langs het picknickhof", "bekijkt de verhalen rond het picknickhof", "Ik kom na mijn ontdekronde hier terug. Kies eens één klein detail en bedenk welk avontuur erbij hoort."));
        rows.Add(("living-disney-life-classic-music", 94), new("Sam", "muziekliefhebber", "het muziekterras", "Ik houd van de kleine muziekvormen tussen de bouwwerken. Dit terras is een ontmoetingsplek tussen de verschillende verhalen.", "verkent het muziekterras op zijn eigen ronde", "luistert op het muziekterras", "Ik maak mijn rondje af en kom weer op het terras. Ontdek de muziekplek en probeer daar de gewone X-actie."));
        rows.Add(("living-disney-life-history-festival", 94), new("Aya", "feestbezoeker", "het verhalenfeest", "Ik zoek de kleine feestdetails in de ontdektuinen. Hier is ruimte om samen te komen voordat we verder door de verhalen lopen.", "zoekt feestdetails langs haar eigen ronde", "kijkt naar de feestelijke bouwwerken", "Na mijn kleine ronde kom ik bij het feesthof terug. Kijk ook naar de tafeltjes en de voorwerpen van de verschillende verhalen."));
        rows.Add(("living-disney-life-history-castle", 94), new("Robin", "kasteelbezoeker", "de kasteeltuin", "Ik bekijk graag hoe een poort, een toren en een venster samen een kasteel vormen. De tuin geeft je steeds een ander doorkijkje.", "verkent het vrije tuinpad bij de kastelen", "bekijkt de kasteeldetails vanuit de tuin", "Ik kom na mijn tuinronde hier terug. Ga daarna gerust via de echte ingang het bouwwerk bekijken."));
        rows.Add(("living-disney-life-history-friends", 94), new("Elin", "vriendenzoeker", "het vriendenhof", "Ik probeer de figuren aan hun kleine kenmerken te herkennen. In dit hofje kun je er rustig samen naar kijken.", "zoekt herkenbare figuren langs het vriendenhof", "bekijkt de figuren rond het vriendenhof", "Na mijn rondje kom ik hier terug. Let eens op een hoed, een kleur of een voorwerp dat bij een figuur hoort."));
        rows.Add(("living-disney-life-history-winter", 94), new("Otis", "winterverzamelaar", "het winterhof", "Ik verzamel ideeën voor een winterdorp. De kleine sneeuwranden en lampjes zijn voor mij net zo bijzonder als de grote gebouwen.", "bekijkt de winterdetails op zijn korte ronde", "kijkt rond in het winterhof", "Na mijn rondje kom ik hier terug. Zoek eens het kleinste winterdetail dat je kunt vinden."));
        rows.Add(("living-harry-life-london-books", 94), new("Pippa", "boekenzoeker", "de boekenmarkt", "Ik zoek een boek voor het nieuwe schooljaar. De markt ligt vlak bij de echte winkels van de Wegisweg; ik bekijk hier eerst rustig de boeken.", "bekijkt de boekenmarkt op haar eigen ronde", "zoekt een mooi boek voor school", "Na mijn marktrondje kom ik hier terug. Ga daarna zelf eens een van de boeken- of toverstokkenwinkels binnen."));
        rows.Add(("living-harry-life-bank-courier", 94), new("Abel", "pleinverkenner", "het bankhof", "Ik houd het bankhof overzichtelijk. De hoofdtrap en de ingang naar de kluis moeten vrij blijven, ook als het gezellig druk is op het plein.", "controleert het vrije pad rond het bankhof", "kijkt naar de grote banktrap", "Ik kom na mijn korte ronde hier terug. De bank heeft een echte trap en een aparte ingang naar de kluis."));
        rows.Add(("living-harry-life-orchard-post", 94), new("Nora", "uilenpostbezoeker", "de familietuin", "Ik bezoek de tuin bij Het Nest. Tussen de appelbomen en de postplek voelt het hier als een echt thuis. Molly en Arthur hebben hun eigen plekje in de tuin.", "bekijkt de familietuin langs haar ronde", "kijkt naar de uilenpost bij de tuin", "Ik kom na mijn tuinrondje hier terug. Kijk ook bij de uilenpost en gebruik de echte zitplekken."));
        rows.Add(("living-harry-life-hogsmeade-taster", 94), new("Bram", "dorpsbezoeker", "het dorpsplein", "Ik bezoek Zweinsveld voor de winkels en iets lekkers. Vanaf dit plein zie ik de winkelgevels én de rode trein bij het station.", "verkent het plein tussen dorp en station", "bekijkt de winkels van Zweinsveld", "Na mijn kleine dorpsronde kom ik terug op het plein. In de winkels en bij de theekraam is nog meer te ontdekken."));
        rows.Add(("living-harry-life-station-explorer", 94), new("Sem", "treinliefhebber", "het stationshof", "Ik kom voor de rode Hogwarts Express. De echte perrontrap ligt vrij, zodat je gewoon naar de trein toe kunt lopen.", "bekijkt de rode trein vanaf het stationshof", "kijkt naar het perron en de trein", "Ik keer na mijn ronde terug op het stationshof. Zoek de kaartjesplek en bekijk de kleine details op het perron."));
        rows.Add(("living-harry-life-artifact-garden", 94), new("Imani", "sterrenzoeker", "de artefactentuin", "Ik vergelijk de uil, de boeken en de grote LEGOfiguren. De tuin is een rustige plek tussen het dorp en het bospad naar het kasteel.", "vergelijkt de grote bouwwerken langs haar ronde", "bekijkt de bijzondere voorwerpen in de tuin", "Na mijn ontdekronde kom ik hier terug. Probeer de lichtplek en zoek een klein detail tussen de grote voorwerpen."));
        rows.Add(("living-harry-life-castle-ranger", 94), new("Bo", "bospadverkenner", "de kasteelroute", "Ik verken het bospad. Op een paar plekken laten de bomen expres een venster open, zodat je de kasteeltorens ineens weer ziet.", "controleert het vrije bospad naar het kasteel", "kijkt door de bomen naar het kasteel", "Ik kom na mijn korte ronde hier terug. Volg het kronkelpad; het brengt je via de echte ingang bij het kasteel."));
        rows.Add(("living-harry-life-ruin-scout", 94), new("Ravi", "ruïnezoeker", "het stille ruïnehof", "Ik zoek kleine sporen tussen de oude muurtjes. De ruïne blijft laag en open, zodat je er gewoon doorheen en omheen kunt lopen.", "zoekt kleine sporen langs het ruïnehof", "bekijkt de lage oude muurtjes", "Ik keer na mijn ruïnerondje terug. Kijk bij de fonkelsteen en loop daarna verder naar de doorkijkjes tussen de bomen."));
    }

    /// <summary>
    /// Matches on both the given model and the slot's torso value, so the same model with another
    /// torso finds no row. On a miss the slot is left untouched and false is returned. On a hit the
    /// four identity fields are copied.
    /// </summary>
    private static bool TryDescribeLivingResident(ResidentSlot slot, string model)
    {
        if (!LivingResidentData.Value.TryGetValue((model, slot.Of.Torso), out var design))
        {
            return false;
        }
        slot.Name = design.Name;
        slot.Role = design.Role;
        slot.Station = design.Station;
        slot.Reason = design.Reason;
        return true;
    }

    /// <summary>
    /// Looks up the row through the slot's building model in BrickRealTownPlan rather than a passed
    /// model. On a miss, doing and next keep whatever the caller already stored, because they are
    /// ref parameters. On a hit, moving selects the walking text and otherwise the waiting text.
    /// </summary>
    private static void DescribeLivingResidentTask(ResidentSlot slot, bool moving, ref string doing, ref string next)
    {
        if (!LivingResidentData.Value.TryGetValue((BrickRealTownPlan.Buildings[slot.Building].Model, slot.Of.Torso), out var design))
        {
            return;
        }
        doing = moving ? design.WalkingDoing : design.WaitingDoing;
        next = design.Next;
    }

    /// <summary>
    /// Moon actors are recognised only by an ordinal "maan-" prefix on their job.
    /// </summary>
    private static bool IsMoonLife(LifeActor a) => a.Info.Job.StartsWith("maan-", StringComparison.Ordinal);
    /// <summary>
    /// Clears _moonWalkers first so a repeated call does not list actors twice. It then moves
    /// matching walkers out of _lifeWalkers so UpdateMoonLife can step them with their own stream.
    /// </summary>
    private void PlaceMoonLifeAtStart()
    {
        _moonWalkers.Clear();
        foreach (var actor in _lifeWalkers) if (IsMoonLife(actor)) _moonWalkers.Add(actor);
        _lifeWalkers.RemoveAll(IsMoonLife);
        // The moon stream is seeded from Seed XORed with a fixed constant, so it differs per world
        // seed and stays apart from _lifeRandom.
        _moonRandom = 0x2545F491u ^ (uint)Seed;
        // Every moon actor in _life, walker or fixed, gets Wake 0 and Bed 2.
        foreach (var actor in _life) if (IsMoonLife(actor)) { actor.Wake = 0; actor.Bed = 2; }
        foreach (var actor in _moonWalkers) actor.Speed *= 0.8f;
    }
    private void UpdateMoonLife(float dt, ReadOnlySpan<TownLifePerson> people)
    {
        // With no moon walkers, the random swap and list splice are skipped; fixed actors are
        // still handled.
        if (_moonWalkers.Count > 0)
        {
            // The Moon base has its own small random stream.
            uint originalRandom = _lifeRandom, walkerCount = (uint)_lifeWalkers.Count; _lifeRandom = _moonRandom; _lifeWalkers.AddRange(_moonWalkers);
            // The finally block runs even if UpdateWalker throws. It trims _lifeWalkers back to
            // its saved length, keeps the advanced moon state and restores the shared stream.
            // Example: 20 shared walkers plus 5 moon walkers make 25 entries, and RemoveRange(20,
            // 5) removes the appended ones.
            try { foreach (var actor in _moonWalkers) UpdateWalker(actor, dt, people); }
            finally { _lifeWalkers.RemoveRange((int)walkerCount, _lifeWalkers.Count - (int)walkerCount); _moonRandom = _lifeRandom; _lifeRandom = originalRandom; }
        }
        // Fixed moon actors that are talking turn toward LookAt at rate 4. Otherwise they turn
        // back to face opposite their authored Facing at dt × 2.
        foreach (var actor in _lifeFixed)
        {
            if (actor.Hidden || !IsMoonLife(actor)) continue;
            float guardTurn = actor.Info.Facing + MathF.PI;
            if (actor.Talk > 0f) TurnToward(actor, actor.LookAt, dt, 4f);
            else actor.Facing = TurnAngle(actor.Facing, guardTurn, dt * 2f);
            // Pilots and commanders who are not talking get flag bit 2 when the sine exceeds 0.94.
            // At 0.35 rad/s that window lasts about 2 s in each 18 s cycle, and Index × 2.3
            // offsets the phase per actor. Nothing here clears the bit.
            if (actor.Talk <= 0f && actor.Info.Job is "maan-piloot" or "maan-commandant"
                && MathF.Sin(0.35f * _lifeClock + actor.Index * 2.3f) > 0.94f) actor.Flags |= 2;
        }
    }

    /// <summary>
    /// Ninja folk are recognised only by an ordinal "ninja-" prefix on their job.
    /// </summary>
    private static bool IsNinjagoFolk(LifeActor a) => a.Info.Job.StartsWith("ninja-", StringComparison.Ordinal);
    /// <summary>
    /// Moves ninja walkers from _lifeWalkers into their own list and seeds their stream from Seed
    /// XORed with a different fixed constant.
    /// </summary>
    private void PlaceNinjagoLifeAtStart()
    {
        _ninjagoWalkers.Clear();
        foreach (var actor in _lifeWalkers)
            if (IsNinjagoFolk(actor)) _ninjagoWalkers.Add(actor);
        _lifeWalkers.RemoveAll(IsNinjagoFolk); _ninjagoRandom = 0x27D4EB2Fu ^ (uint)Seed;
    }
    /// <summary>
    /// Same splice-and-restore pattern as the moon update. It runs without a count check, which is
    /// harmless because an empty AddRange and RemoveRange change nothing.
    /// </summary>
    private void UpdateNinjagoLife(float dt, ReadOnlySpan<TownLifePerson> people)
    {
        uint originalRandom = _lifeRandom, walkerCount = (uint)_lifeWalkers.Count; _lifeRandom = _ninjagoRandom; _lifeWalkers.AddRange(_ninjagoWalkers);
        try { foreach (var actor in _ninjagoWalkers) UpdateWalker(actor, dt, people); }
        finally { _lifeWalkers.RemoveRange((int)walkerCount, _lifeWalkers.Count - (int)walkerCount); _ninjagoRandom = _lifeRandom; _lifeRandom = originalRandom; }
        // Only walkers whose job is exactly "ninja-ninja" with Dance above zero spin here. Walkers
        // given Dance through the 0.6 branch of StartNinjagoSpinjitzu are skipped.
        foreach (var actor in _ninjagoWalkers)
        {
            if (actor.Hidden || actor.Dance <= 0) continue;
            if (actor.Info.Job != "ninja-ninja") continue;
            // Spins at 15 rad/s. The Y term adds between 0.25 and 0.40 depending on a sine of the
            // clock offset by Index.
            actor.Facing += dt * 15f;
            actor.At.Y += 0.25f + 0.15f * MathF.Abs(MathF.Sin(_lifeClock * 9f + actor.Index));
            // LookAt is placed one unit away in the horizontal direction Facing + 1 rad, so the
            // gaze leads the spin.
            actor.LookAt = actor.At + new Vector3(MathF.Sin(actor.Facing + 1f), 0, MathF.Cos(actor.Facing + 1f));
        }
    }

    /// <summary>Turn the ninja near the gong toward it and let them dance; returns where the dancing ninja start.</summary>
    public List<Vector3> StartNinjagoSpinjitzu(Vector3 gong, float seconds)
    {
        // Only visible ninja folk within 45 units of the gong are affected, compared as squared
        // distances (2025). Each one stops talking and looks at the gong. A guard whose job is
        // "ninja-ninja" dances for the full time and has its position returned. Other guards dance
        // for 60 percent, e.g. 6 s of 10, and non-guards only turn.
        EnsureRealTownLife();
        var starts = new List<Vector3>();
        foreach (var a in _life)
        {
            if (a.Hidden || !IsNinjagoFolk(a) || Vector3.DistanceSquared(a.At, gong) > 45f * 45f) continue;
            a.Talk = 0; a.LookAt = gong;
            if (a.Info.Job == "ninja-ninja" && a.Info.Role == TownLifeRole.Guard)
            { a.Dance = seconds; starts.Add(a.At); }
            else if (a.Info.Role == TownLifeRole.Guard)
                a.Dance = seconds * 0.6f;
        }
        return starts;
    }
    /// <summary>
    /// Succeeds only when the building is a placed set, its model parses into a recipe, the door
    /// table is loaded and it holds doors for the recipe's source model. Any failure returns false.
    /// </summary>
    private bool PlacedTownDoorSource(int building, out PlacedTownSet set, out CityModelVariants.Recipe recipe, out RealTownDoor[]? doors)
    {
        doors = null; recipe = default;
        return TryGetPlacedTownSet(building, out set) && CityModelVariants.TryParse(set.Model, out recipe)
            && RealTownModelDoors is not null && RealTownModelDoors.TryGetValue(recipe.Source, out doors);
    }
    /// <summary>
    /// Lowers best, and sets key, only when a door is closer than the best passed in. Callers seed
    /// best with their search radius and key with their current choice.
    /// </summary>
    private void FindPlacedTownDoor(Vector3 feet, ref float best, ref int key)
    {
        // The candidate set only changes when the placed sets or the installed town change.
        if (_placedDoorsRevision != PlacedTownSetRevision || _placedDoorsInstall != _townInstall)
        {
            // Rebuilds the cached entries from every placed set that has doors. A source without a
            // recorded extent uses 12 units.
            _placedDoorEntries.Clear(); _placedDoorsRevision = PlacedTownSetRevision; _placedDoorsInstall = _townInstall;
            foreach (var set in _placedTownSets.Values)
                if (PlacedTownDoorSource(set.Building, out _, out var recipe, out var doors) && doors!.Length != 0)
                    _placedDoorEntries.Add((set, recipe, doors, _doorExtents.TryGetValue(recipe.Source, out var extent) ? extent : 12f));
            int count = _placedDoorEntries.Count;
            // The coordinate arrays only grow; the loops below are bounded by the entry count, so
            // stale tail values are never read.
            if (_placedDoorX.Length < count) { _placedDoorX = new float[count]; _placedDoorZ = new float[count]; _placedDoorExtent = new float[count]; }
            for (int i = 0; i < count; i++)
            {
                var entry = _placedDoorEntries[i];
                _placedDoorX[i] = entry.Set.Position.X; _placedDoorZ[i] = entry.Set.Position.Z; _placedDoorExtent[i] = entry.Extent;
            }
        }
        var columnsX = _placedDoorX; var columnsZ = _placedDoorZ; var columnsExtent = _placedDoorExtent;
        for (int i = 0; i < _placedDoorEntries.Count; i++)
        {
            // Coarse rejection: a set is skipped when the feet lie outside a square of half-size
            // extent + best around its origin. Example: with extent 12 and best 3, feet 16 units
            // away in X are skipped.
            float columnReach = columnsExtent[i] + best;
            if (MathF.Abs(feet.X - columnsX[i]) > columnReach || MathF.Abs(feet.Z - columnsZ[i]) > columnReach) continue;
            var entry = _placedDoorEntries[i];
            var set = entry.Set; var recipe = entry.Recipe; var doors = entry.Doors;
            // Takes the feet into the model's own frame: `4 - q & 3` parses as (4 - q) & 3, the
            // inverse quarter turn, e.g. 1 gives 3 and 0 gives 0. Flipping X afterwards undoes a
            // mirrored recipe.
            var local = BrickPartPlacement.Rotate(feet - set.Position, 4 - set.QuarterTurns & 3);
            if (recipe.Mirrored) local.X = -local.X;
            // Door indices stop at 1024 because keys pack building × 1024 + door.
            for (int d = 0; d < doors.Length && d < 1024; d++)
            {
                var door = doors[d];
                // A door counts only when the feet are between 1.8 below its bottom and 0.5 below
                // its top.
                if (local.Y < door.Min.Y - 1.8f || local.Y > door.Max.Y - 0.5f) continue;
                // dx and dz are the distance from the point to the door rectangle along each axis,
                // zero inside. Example: door X 0..2 and local X 3 give dx 1.
                float dx = MathF.Max(MathF.Max(door.Min.X - local.X, 0), local.X - door.Max.X);
                float dz = MathF.Max(MathF.Max(door.Min.Z - local.Z, 0), local.Z - door.Max.Z);
                float distance = MathF.Sqrt(dx * dx + dz * dz);
                if (distance < best)
                {
                    best = distance; key = set.Building * 1024 + d;
                }
            }
        }
    }
    /// <summary>
    /// Decodes the packed key, with door &lt; 0 rejecting negative keys. It applies the recipe to
    /// the source door box, rotates both corners by the set's turns, then re-sorts them with
    /// Min/Max, because rotation can swap which corner is lower, and finally offsets by the set
    /// position.
    /// </summary>
    private bool TryPlacedTownDoorBox(int key, out Vector3 min, out Vector3 max)
    {
        min = max = default;
        int building = key / 1024, door = key % 1024;
        if (door < 0 || !PlacedTownDoorSource(building, out var set, out var recipe, out var doors) || door >= doors!.Length) return false;
        var (sourceMin, sourceMax) = CityModelVariants.Apply(recipe, doors[door].Min, doors[door].Max);
        var a = BrickPartPlacement.Rotate(sourceMin, set.QuarterTurns);
        var b = BrickPartPlacement.Rotate(sourceMax, set.QuarterTurns);
        min = Vector3.Min(a, b) + set.Position; max = Vector3.Max(a, b) + set.Position;
        return true;
    }
    /// <summary>
    /// Buildings outside the placed-set range go to RealTownDoorLeaves; an invalid placed door
    /// yields an empty array.
    /// </summary>
    private int[] TownDoorLeavesAt(int key)
    {
        int building = key / 1024, door = key % 1024;
        if (!IsPlacedTownSetBuilding(building)) return RealTownDoorLeaves(key);
        if (door < 0 || !PlacedTownDoorSource(building, out _, out _, out var doors) || door >= doors!.Length) return Array.Empty<int>();
        return DoorLeaves(building, door, doors);
    }
    /// <summary>
    /// The result always starts with the requested door's own key, followed by matching leaves.
    /// </summary>
    private static int[] DoorLeaves(int building, int door, RealTownDoor[] doors)
    {
        // Leaves sharing a frame open together as one double door.
        var d = doors[door]; var leaves = new List<int> { building * 1024 + door };
        for (int i = 0; i < doors.Length && i < 1024; i++)
        {
            if (i == door) continue;
            var o = doors[i];
            // Frames match when the X/Z boxes overlap or come within 0.3 units of each other.
            bool sameFrame = d.Min.X <= o.Max.X + 0.3f && o.Min.X <= d.Max.X + 0.3f
                && d.Min.Z <= o.Max.Z + 0.3f && o.Min.Z <= d.Max.Z + 0.3f;
            // Either the bottoms are within 0.3, which means side-by-side leaves, or one top meets
            // the other bottom within 0.15, which means stacked leaves.
            bool supportedPair = MathF.Abs(d.Min.Y - o.Min.Y) < 0.3f
                || MathF.Abs(d.Max.Y - o.Min.Y) < 0.15f || MathF.Abs(o.Max.Y - d.Min.Y) < 0.15f;
            if (sameFrame && supportedPair) leaves.Add(building * 1024 + i);
        }
        return leaves.ToArray();
    }
    /// <summary>
    /// A null building clears boxes for every placed-set building; a given building clears only its
    /// own keys. Keys are gathered before any are removed.
    /// </summary>
    private void ClearPlacedTownDoorBoxes(int? building = null)
    {
        var stale = new List<int>();
        foreach (int key in _townDoorBoxes.Keys)
            if (building is null ? IsPlacedTownSetBuilding(key / 1024) : key / 1024 == building.Value) stale.Add(key);
        foreach (int key in stale) _townDoorBoxes.Remove(key);
    }
    private void ClearPlacedTownDoors(int? building = null)
    {
        // RealTownDoorRevision is bumped only when an open door was actually removed, so a clear
        // that changes nothing does not signal a change.
        if (_openTownDoors.RemoveWhere(key => building is null
            ? IsPlacedTownSetBuilding(key / 1024) : key / 1024 == building.Value) > 0)
            RealTownDoorRevision++;
        ClearPlacedTownDoorBoxes(building);
    }
    public IReadOnlyCollection<PlacedTownSet> ParkedPlacedTownSets => _parkedTownSets.Values;
    /// <summary>
    /// A generation with no recorded origin is its own origin.
    /// </summary>
    private long PlacedTownSetLineage(long generation) => _placedTownSetOrigin.TryGetValue(generation, out long origin) ? origin : generation;
    /// <summary>
    /// Two generations share an identity when they are equal or trace back to the same origin.
    /// </summary>
    internal bool PlacedTownSetSameIdentity(long a, long b) => a == b || PlacedTownSetLineage(a) == PlacedTownSetLineage(b);
    /// <summary>
    /// Same record means equal slot, model, position and turns, plus a shared identity, so a
    /// restored set matches the set it came from.
    /// </summary>
    internal bool PlacedTownSetSameRecord(in PlacedTownSet a, in PlacedTownSet b) => a.Slot == b.Slot
        && a.Model == b.Model && a.Position == b.Position && a.QuarterTurns == b.QuarterTurns
        && PlacedTownSetSameIdentity(a.Generation, b.Generation);
    /// <summary>
    /// Zero means there is no earlier generation, so nothing is recorded. The restored generation
    /// maps to the earlier one's root, which keeps chains one step deep. When full, the map is
    /// cleared wholesale and all lineage is forgotten.
    /// </summary>
    private void RememberPlacedTownSetOrigin(long restored, long earlier)
    {
        if (earlier == 0) return;
        if (_placedTownSetOrigin.Count >= MaximumPlacedTownSetOrigins) _placedTownSetOrigin.Clear();
        _placedTownSetOrigin[restored] = PlacedTownSetLineage(earlier);
    }
    public IReadOnlyCollection<PlacedTownSet> PlacedTownSets => _placedTownSets.Values;
    /// <summary>
    /// Serves as the cache key for the door and scene-plot caches, which rebuild when it changes.
    /// </summary>
    public int PlacedTownSetRevision { get; private set; }
    public bool InAuthoredScenePlot(float x, float z)
    {
        // Rebuilds the plot list only from placed sets whose source is a farm plot and which have
        // a known box.
        if (_scenePlotRevision != PlacedTownSetRevision || _scenePlotInstall != _townInstall)
        {
            _scenePlotRevision = PlacedTownSetRevision; _scenePlotInstall = _townInstall; _scenePlots.Clear();
            foreach (var set in _placedTownSets.Values)
                if (CityModelVariants.TryParse(set.Model, out var recipe) && CityOwnModels.IsFarmPlot(recipe.Source)
                    && TryGetPlacedTownSetBox(set.Model, set.Position, set.QuarterTurns, out var lo, out var hi))
                {
                    // The box grows to include a strip centred on the rotated point (0, 0, -124).
                    // The strip spans 76 units either way along X when QuarterTurns is even and
                    // along Z when it is odd; for example, a centre X of 100 widens the box to
                    // 24..176.
                    var center = BrickPartPlacement.Rotate(new(0, 0, -124), set.QuarterTurns) + set.Position;
                    lo = Vector3.Min(lo, center - new Vector3(set.QuarterTurns % 2 == 0 ? 76 : 0, 0, set.QuarterTurns % 2 == 0 ? 0 : 76));
                    hi = Vector3.Max(hi, center + new Vector3(set.QuarterTurns % 2 == 0 ? 76 : 0, 0, set.QuarterTurns % 2 == 0 ? 0 : 76));
                    _scenePlots.Add((lo, hi));
                }
        }
        // Bounds are inclusive, and only X/Z are tested.
        foreach (var (lo, hi) in _scenePlots) if (x >= lo.X && x <= hi.X && z >= lo.Z && z <= hi.Z) return true;
        return false;
    }
    /// <summary>
    /// Building ids from PlacedTownSetBase up to base + MaximumPlacedTownSets map to slots by
    /// subtracting the base.
    /// </summary>
    public static bool IsPlacedTownSetBuilding(int building) => building >= PlacedTownSetBase && building < PlacedTownSetBase + MaximumPlacedTownSets;
    public bool TryGetPlacedTownSet(int building, out PlacedTownSet set)
    { set = default; return IsPlacedTownSetBuilding(building) && _placedTownSets.TryGetValue(building - PlacedTownSetBase, out set); }
    private static bool ModelBoxes(string source, out (Vector3 Min, Vector3 Max)[]? boxes)
    {
        // Returns false while RealTownModelBoxes is unloaded, even for own models. When loaded,
        // own models are checked before the shared table.
        boxes = null; var models = RealTownModelBoxes; if (models is null) return false;
        return CityOwnModels.TryGetBoxes(source, out boxes) || models.TryGetValue(source, out boxes);
    }
    /// <summary>Full authored model bounds, independent of the collision compiler's bounded box cap. Returns the same
    /// compiled Local transform used by authored doors and placed town sets.</summary>
    public static bool TryGetRealTownModelBounds(string model, out Vector3 min, out Vector3 max)
    {
        min = max = default;
        // A model with no boxes, or an empty box list, yields false rather than an inverted box.
        if (!CityModelVariants.TryParse(model, out var recipe) || !ModelBoxes(recipe.Source, out var boxes) || boxes!.Length == 0) return false;
        // The lock on the memo dictionary also guards the install check and the clear.
        lock (_townModelBounds)
        {
            // _townInstall changes whenever the generated catalog is published. Keeping this memo beyond that point
            // would let a future asset regeneration retain dimensions from an older same-named model for the session.
            if (_townModelBoundsInstall != _townInstall) { _townModelBounds.Clear(); _townModelBoundsInstall = _townInstall; }
            if (!_townModelBounds.TryGetValue(model, out var bounds))
            {
                // Starts from inverted extremes so the first box sets both corners.
                bounds = (new Vector3(float.MaxValue), new Vector3(float.MinValue));
                foreach (var (lo, hi) in boxes) { bounds.Min = Vector3.Min(bounds.Min, lo); bounds.Max = Vector3.Max(bounds.Max, hi); }
                // The union is built in source space and then the recipe is applied. The memo is
                // keyed by the full model string, so each variant gets its own entry.
                _townModelBounds[model] = bounds = CityModelVariants.Apply(recipe, bounds.Min, bounds.Max);
            }
            (min, max) = bounds;
            return true;
        }
    }
}
