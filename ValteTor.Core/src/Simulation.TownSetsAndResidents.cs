/*
 * Manages two features. The first lets a local player pick a real LEGO town set, aim it from the
 * camera, place it, and undo the placement or its later removal. The second lets a player talk to
 * nearby town residents, and it also builds the text for small interactive signs. Placement and
 * removal each store a numbered record in a dictionary and push a single-edit marker onto the
 * player's part undo history. PruneTownSetUndoTokens keeps those dictionaries in step with the
 * markers that are still in any history. UndoTownSetAction then uses a marker's token to find the
 * record it belongs to.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Maps a sign keyword to its emoji, title, button label, effect tag and message, using an
    /// exact, case-sensitive match; a keyword beginning with "WEGWIJZER|" is built by Wegwijzer
    /// instead, and any other word yields null.
    /// </summary>
    private static TownSign? OvergangSignFor(string word) => word switch
    {
        "FEEENDEUR" => new("🧚", "Een piepklein deurtje", "Kloppen", "stars", "Klop, klop... Het deurtje in de boom gaat open: een fee zwaait naar je en strooit glitters over je heen! ✨"),
        "KIKKER" => new("🐸", "Kikkervijver", "Kwaak terug", "splash", "Kwaak! De kikker springt van zijn blaadje... plons! En hup, weer terug."),
        "VERLORENSCHAT" => new("💰", "Verloren schatkist", "De kist openen", "treasure", "gouden munten"),
        "MUIZEN" => new("🐭", "Muizenpicknick", "Stilletjes kijken", "discover", "Sst! Drie muisjes houden picknick met een stukje kaas. Piep, piep! Ze geven jou ook een kruimeltje."),
        "SNEEUWPOP" => new("⛄", "Smeltende sneeuwman", "Helpen", "discover", "Oei, de sneeuwman smelt in de zon! Je stopt zijn wortelneus terug en geeft hem een nieuwe sneeuwbal. Dankjewel!"),
        "KAMPVUUR" => new("🔥", "Kampvuurtje", "Een marshmallow roosteren", "eat", "geroosterde marshmallow, lekker kleverig"),
        "VOGELVERSCHRIKKER" => new("🐦", "Vogelverschrikker", "Zwaaien", "fun", "Je zwaait met je armen, net als de vogelverschrikker... Kras, kras! De kraaien fladderen weg van de worteltjes."),
        "LIMONADEKRAAM" => new("🍋", "Limonadekraampje", "Een glas limonade", "drink", "glas zelfgemaakte citroenlimonade"),
        "GLIJHEUVEL" => new("🛝", "Verstopte glijbaan", "Glijden!", "fun", "Klim, klim, klim... en wieeee! Je roetsjt van de verstopte glijbaan zo de sneeuw in."),
        "VOGELBAD" => new("🐦", "Vogelbadje", "Kijken", "splash", "Tjiep, tjiep! De vogeltjes nemen een bad en spetteren je helemaal nat."),
        "TIJDCAPSULE" => new("📦", "Tijdcapsule", "Openmaken", "discover", "In de tijdcapsule zit een tekening van lang geleden: een LEGO-huisje en 'Groetjes uit Steentjesstad!' Je legt er zelf ook een tekening bij."),
        "WENSPUT" => new("✨", "Wensput", "Een wens doen", "stars", "Je gooit een muntje in de put... plons! Het water fonkelt en schittert. Je wens komt vast uit!"),
        "HONING" => new("🐝", "Bijenkorf", "Een lepel honing", "eat", "lepel zoete honing van de bijtjes. Zoem, zoem"),
        "ZWAARD" => new("🗡️", "Zwaard in de steen", "Eruit trekken", "discover", "Je trekt en trekt... en het zwaard schuift uit de steen! Jij bent de echte koning van de Ridderburcht! 👑"),
        "UIL" => new("🦉", "De uil in de boom", "Oehoe roepen", "discover", "Oehoe! De uil knippert met één oog en kijkt je wijs aan. Hij woont al honderd jaar in deze boom."),
        "KOI" => new("🐟", "Koivijver", "De vissen voeren", "splash", "De koikarpers komen naar je toe: hap, hap! Je strooit een paar korreltjes in het water."),
        "GOUDZOEKEN" => new("⛏️", "Goud zoeken", "Zeven", "treasure", "goudklompje"),
        "DRINKBAK" => new("🐴", "Drinkbak", "Het paard aaien", "care", "Het paard drinkt een slok, schudt zijn manen en snuift zachtjes in je hand. Hiii!"),
        "IGLO" => new("🧊", "Iglo", "Naar binnen kruipen", "fun", "Je kruipt in de iglo... wat knus! Buiten ligt een stapeltje sneeuwballen klaar voor een sneeuwballengevecht."),
        "TOVERKETEL" => new("🧪", "Toverketel", "Roeren", "stars", "Blub, blub... je roert in de toverketel. Poef! Een wolkje groene glitters en de toverdrank ruikt naar aardbeien."),
        "VLINDERS" => new("🦋", "Vlindertuin", "Stil staan", "discover", "Als je heel stil staat, komt er een vlinder op je neus zitten. Kriebel, kriebel!"),
        "VERREKIJKER" => new("🔭", "Verrekijker", "Kijken", "info", "Je kijkt door de verrekijker... je ziet de vuurtoren van het strand, de torens van de Toverwereld en heel ver weg de besneeuwde bergen!"),
        "BOOMSCHOMMEL" => new("🌳", "Schommel in de boom", "Schommelen", "fun", "Je schommelt hoog... nog hoger! Je tenen raken bijna de blaadjes van de boom."),
        "EENDENFAMILIE" => new("🦆", "Eendenfamilie", "Kijken", "discover", "Kwak, kwak! Mama eend loopt voorbij met vijf kleine eendjes netjes achter haar aan."),
        "BRIEVENBUS" => new("📬", "Brievenbus", "Het briefje lezen", "info", "Er zit een briefje in: 'Lieve ontdekker, tussen de wijken zijn nog veel meer verrassingen verstopt. Zoek het feeëndeurtje, de wensput en de iglo!'"),
        "SLEE" => new("🛷", "Slee", "Sleeën!", "fun", "Je gaat op de slee zitten... en roetsjt de besneeuwde heuvel af. Joepie!"),
        "KABOUTER" => new("🍄", "Kabouterhuisje", "Aanbellen", "discover", "Ding dong! De kabouter doet open en geeft je een glimmend knoopje als cadeautje. Wat lief!"),
        _ => word.StartsWith("WEGWIJZER|", StringComparison.Ordinal) ? Wegwijzer(word) : null,
    };

    /// <summary>
    /// Reads the pipe-separated destinations after the keyword, each written as name:distance, and
    /// turns them into one sentence.
    /// </summary>
    private static TownSign Wegwijzer(string word)
    {
        var destinations = new System.Collections.Generic.List<string>();
        // The [1..] slice skips the keyword itself.
        foreach (var part in word.Split('|')[1..])
        {
            var bits = part.Split(':');
            // Only parts with exactly one colon are used; underscores become spaces, so
            // "Bos_rand:40" reads "Bos rand (40 m)".
            if (bits.Length == 2) destinations.Add(bits[0].Replace('_', ' ') + " (" + bits[1] + " m)");
        }
        // With one destination it stands alone; with more, all but the last are comma-joined and
        // the last is joined with " en ", e.g. "Strand (120 m), Bos (40 m) en Haven (75 m)".
        string names = destinations.Count <= 1 ? string.Concat(destinations) :
            string.Join(", ", destinations.GetRange(0, destinations.Count - 1)) + " en " + destinations[^1];
        return new TownSign("🪧", "Wegwijzer", "Lezen", "info",
            "De pijlen wijzen naar " + names + ". Volg de weg maar!");
    }

    /// <summary>
    /// Collects the tokens of every town-set marker still present in any player's undo history,
    /// then drops placement and restore records whose token no longer appears there.
    /// </summary>
    private void PruneTownSetUndoTokens()
    {
        var placements = new System.Collections.Generic.HashSet<long>();
        var restores = new System.Collections.Generic.HashSet<long>();
        foreach (var history in _partUndo)
        {
            // A history slot may be null, for example for a player who has no history yet.
            if (history == null) continue;
            foreach (BrickPartEdit[] snapshot in history)
            {
                // Town-set markers are always pushed as one-edit snapshots, so any longer snapshot
                // is an ordinary part edit.
                if (snapshot.Length != 1) continue;
                BrickPartEdit edit = snapshot[0];
                if (IsTownSetUndo(edit)) placements.Add(edit.Id - TownSetUndoBase);
                else if (IsTownSetRestore(edit)) restores.Add(edit.Id - TownSetRestoreBase);
            }
        }
        // Keys are copied to an array first because entries are removed during the loop.
        foreach (long token in _townSetPlacements.Keys.ToArray())
            if (!placements.Contains(token)) _townSetPlacements.Remove(token);
        foreach (long token in _townSetRestores.Keys.ToArray())
            if (!restores.Contains(token)) _townSetRestores.Remove(token);
    }

    /// <summary>
    /// Records which building a player just placed, along with its current generation, so that
    /// undoing can later confirm it is still the same set.
    /// </summary>
    private void RememberTownSetPlacementUndo(int local, int building)
    {
        // Pruning before allocating frees tokens whose markers are gone, so the search below can
        // reuse them.
        PruneTownSetUndoTokens();
        if (!World.TryGetPlacedTownSet(building, out World.PlacedTownSet set)) return;
        long token;
        // The counter wraps freely through unchecked and is masked to 32 bits, which keeps the
        // token range 0 to 4294967295; any token still in use is skipped.
        do { token = unchecked(_townSetPlacementNext++) & 0xFFFFFFFFL; }
        while (_townSetPlacements.ContainsKey(token));
        _townSetPlacements[token] = (local, building, set.Generation);
        // The marker carries no part; its Id, base plus token, is the only link back to the
        // record.
        PushPartUndo(local, new BrickPartEdit(TownSetUndoBase + token, null));
        // Pruned again after the push so the record dictionaries match the histories as they are
        // now.
        PruneTownSetUndoTokens();
    }

    /// <summary>
    /// A placement marker has a null part and an Id in [TownSetUndoBase, TownSetRestoreBase).
    /// </summary>
    private static bool IsTownSetUndo(BrickPartEdit edit)
        => edit.Part == null && edit.Id >= TownSetUndoBase && edit.Id < TownSetRestoreBase;
    /// <summary>
    /// A restore marker has a null part and an Id within 2^32 above TownSetRestoreBase, which
    /// matches the 32-bit token mask.
    /// </summary>
    private static bool IsTownSetRestore(BrickPartEdit edit)
        => edit.Part == null && edit.Id >= TownSetRestoreBase && edit.Id < TownSetRestoreBase + (1L << 32);

    /// <summary>
    /// Returns the default value (null Model) for a player index outside 1 to 4, or when the stored
    /// model is not in the catalog.
    /// </summary>
    public RealTownSetSelection SelectedTownSet(int local = 1)
    {
        // Local players are numbered 1 to 4 and index the per-player arrays at local - 1.
        if (local < 1 || local > 4) return default;
        var set = BrickRealTownSetCatalog.Find(_townSetIds[local - 1]);
        return set == null ? default : new RealTownSetSelection(set.Model, set.Name, set.SetNumber, set.Year, _townSetTurns[local - 1]);
    }

    /// <summary>
    /// Selecting a set replaces any brick prefab choice for that player and puts them back into
    /// building mode. Rotation is limited to 0 to 3 quarter turns.
    /// </summary>
    public bool SelectTownSet(int local, string model, int quarterTurns = 0)
    {
        if (World.PartWorld == null || local < 1 || local > 4 || !IsLocalPlayerActive(local)
            || quarterTurns is < 0 or > 3) return false;
        var set = BrickRealTownSetCatalog.Find(model);
        if (set == null) return false;
        // Layouts older than version 9 cannot hold real sets.
        if (World.PartsLayoutVersion < 9) { LastCraft = "Echte sets passen alleen in de LEGO-stadwereld."; return false; }
        // The set must also exist in the loaded model pack, not only in the catalog.
        if (!World.TryGetRealTownModelBounds(model, out _, out _)) { LastCraft = "Deze set zit (nog) niet in het geladen modelpakket."; return false; }
        // Clearing the prefab id and its cache makes the set the player's only active build
        // choice.
        _brickPrefabIds[local - 1] = null;
        _brickPrefabCaches[local - 1] = null;
        _townSetIds[local - 1] = model;
        _townSetTurns[local - 1] = quarterTurns;
        ClearCraftedHand();
        ResumeBuilding(local);
        LastCraft = $"Echte set: {set.Name} ({set.SetNumber}) · richt op een vrije vlakke plek · F3 draaien · Ctrl+Z ongedaan";
        return true;
    }

    /// <summary>Picks a real set for a local player; see SelectTownSet.</summary>
    public bool SelectRealTownSet(int local, string model, int quarterTurns = 0) => SelectTownSet(local, model, quarterTurns);

    /// <summary>Turns the chosen real set a quarter; see RotateTownSet.</summary>
    public bool RotateRealTownSet(int local = 1) => RotateTownSet(local);

    /// <summary>
    /// Only the model is cleared; the stored turn count stays and is reused the next time a set is
    /// selected.
    /// </summary>
    public void ClearTownSetSelection(int local = 1) { if (local is >= 1 and <= 4) _townSetIds[local - 1] = null; }

    /// <summary>
    /// Advances the turn by one, wrapping 3 back to 0. It goes through SelectTownSet, so every
    /// check runs again, and it returns false when nothing is selected.
    /// </summary>
    public bool RotateTownSet(int local = 1)
    {
        var set = SelectedTownSet(local);
        return set.Model != null && SelectTownSet(local, set.Model, (set.QuarterTurns + 1) & 3);
    }

    /// <summary>
    /// Works out the placement preview for the player's current camera, or returns an invalid
    /// target with a hint when no set is chosen.
    /// </summary>
    public RealTownSetTarget GetTownSetTarget(int local = 1)
    {
        var set = SelectedTownSet(local);
        return set.Model == null || World.PartWorld == null
            ? new(false, default, "Kies eerst een echte set.", 0, default, default)
            : TownSetTargetFromCamera(local, set.Model, set.QuarterTurns, LocalCamera(local));
    }

    /// <summary>
    /// Casts the view ray against both placed parts and the static real-town geometry and lands on
    /// the nearer hit. It then turns the set to face away from the camera, snaps it to a half-unit
    /// grid and rests it on the highest support under its footprint. Finally it checks for blocking
    /// sets and players.
    /// </summary>
    private RealTownSetTarget TownSetTargetFromCamera(int local, string model, int turns, Camera camera)
    {
        if (!World.TryGetRealTownModelBounds(model, out Vector3 size0, out Vector3 size1))
            return new(false, default, "Deze set zit niet in het geladen modelpakket.", 0, default, default);
        // The ray reaches at least the larger of Reach and CityPointerPiece, trimmed by the
        // world's surface chart.
        float length = World.SurfaceChartRayLength(camera.Eye, camera.Forward, MathF.Max(Reach, CityPointerPiece));
        BrickPartRayHit partHit = World.PartWorld!.Raycast(camera.Eye, camera.Forward, length);
        World.RealTownRayHit mountainHit = World.RaycastRealTown(camera.Eye, camera.Forward, length);
        // Town geometry wins only when it is more than 0.01 closer than the part hit, so near ties
        // go to the part.
        bool mountainClosest = mountainHit.Hit && (!partHit.Hit || mountainHit.Distance < Vector3.Distance(camera.Eye, partHit.Point) - 0.01f);
        if (!mountainClosest && !partHit.Hit)
            return new(false, default, "Richt op een vrije vlakke plek op de grond.", 0, default, default);
        Vector3 target = mountainClosest ? mountainHit.Point : partHit.Point;
        Vector3 normal = mountainClosest ? mountainHit.Normal : partHit.Normal;
        float floor = target.Y;
        if (!mountainClosest && World.PartWorld.TryGet(partHit.PartId, out BrickPartPlacement hitPart))
        {
            // Counts as on top when the hit is within 0.001 of the part's body top, so that the
            // upper face of a part is accepted even if the ray grazed its edge.
            bool onTop = target.Y >= hitPart.ModelOrigin.Y + (float)hitPart.Definition.BodyHeightWorld - 0.001f;
            // A normal with Y below 0.45 is too steep to count as a floor, unless the hit is on
            // top of the part.
            if (normal.Y < 0.45f && !onTop) return new(false, target, "Richt op de bovenkant van een vlakke vloer.", 0, default, default);
            // When aiming at a part, the floor becomes the part's top face rather than the exact
            // hit height.
            floor = hitPart.ModelOrigin.Y + (float)hitPart.Definition.BodyHeightWorld;
        }
        else if (normal.Y < 0.45f)
            return new(false, target, "Richt op de bovenkant van een vlakke vloer.", 0, default, default);
        Vector2 horizontal = new(camera.Forward.X, camera.Forward.Z);
        // Looking almost straight up or down gives no horizontal direction, so +Z is used in its
        // place.
        if (horizontal.LengthSquared() < 0.000001f) horizontal = Vector2.UnitY;
        horizontal = Vector2.Normalize(horizontal);
        // Picks a base yaw from the dominant horizontal axis of the view: +Z gives 0, -Z gives 2,
        // +X gives 3 and -X gives 1.
        int spinToCamera = MathF.Abs(horizontal.X) > MathF.Abs(horizontal.Y) ? (horizontal.X > 0 ? 3 : 1) : (horizontal.Y > 0 ? 0 : 2);
        // The player's extra turns are added on top of that base yaw and wrapped to 0 to 3.
        int rotation = (spinToCamera + turns) & 3;
        Vector3 rotated0 = BrickPartPlacement.Rotate(size0, rotation), rotated1 = BrickPartPlacement.Rotate(size1, rotation);
        // Rotation can swap or negate axes, so min and max are taken again to get valid bounds.
        Vector3 bounds0 = Vector3.Min(rotated0, rotated1), bounds1 = Vector3.Max(rotated0, rotated1);
        Vector3 centre = (bounds0 + bounds1) * 0.5f, halfSpan = (bounds1 - bounds0) * 0.5f;
        // Push the model's plan-view centre half of this yaw's footprint past the
        // aimed point, so the set starts where the player aims and extends away
        // from the camera.
        float extentTowardCamera = MathF.Abs(horizontal.X) * halfSpan.X + MathF.Abs(horizontal.Y) * halfSpan.Z + 0.5f;
        // Snapping to a half-unit grid: 3.3 doubles to 6.6, rounds to 7 and halves to 3.5.
        float worldX = MathF.Round((target.X + horizontal.X * extentTowardCamera - centre.X) * 2f) * 0.5f;
        float worldZ = MathF.Round((target.Z + horizontal.Y * extentTowardCamera - centre.Z) * 2f) * 0.5f;
        // Raise the floor to the highest support found under the slightly inset footprint.
        Vector2 visualMinimum = new(worldX + bounds0.X + 0.05f, worldZ + bounds0.Z + 0.05f);
        // The 0.05 inset keeps neighbours that only touch the edge from counting as support.
        Vector2 visualMaximum = new(worldX + bounds1.X - 0.05f, worldZ + bounds1.Z - 0.05f);
        // Support is searched from 0.05 below to 0.6 above the aimed floor, so a slightly raised
        // step under the footprint lifts the whole set.
        float footprintFloor = MathF.Max(
            World.RealTownStaticSupportHeight(visualMinimum, visualMaximum, floor + 0.6f, floor - 0.05f) ?? floor,
            World.PartSupportHeight(visualMinimum, visualMaximum, floor + 0.6f, floor - 0.05f) ?? floor);
        floor = MathF.Max(floor, footprintFloor);
        // Subtracting bounds0.Y places the model's lowest point on the floor.
        var position = new Vector3(worldX, floor - bounds0.Y, worldZ);
        Vector3 min = bounds0 + position, max = bounds1 + position;
        string? reason = World.PlacedTownSetBlocked(model, position, rotation);
        // Players are checked only when the world reports no other blocking reason.
        if (reason == null && BoxTrapsPlayer(min, max)) reason = "Hier staat iemand. Kies een plek naast jullie.";
        var set = BrickRealTownSetCatalog.Find(model);
        // The target is valid exactly when no reason was found; otherwise the reason becomes the
        // hint text.
        return new RealTownSetTarget(reason == null, position,
            reason ?? $"Plaats echte set: {set!.Name} ({set.SetNumber}) · F3 draaien", rotation, min, max);
    }

    /// <summary>
    /// Reports whether any active local player or any remote player overlaps the box. Strict
    /// comparisons mean a player who only touches a face does not count.
    /// </summary>
    private bool BoxTrapsPlayer(Vector3 min, Vector3 max)
    {
        // The footprint is grown by Player.HalfW on each horizontal side, and vertically a
        // player overlaps when any part of their body height falls inside the box.
        bool Overlaps(Vector3 p, float height) => p.X + Player.HalfW > min.X && p.X - Player.HalfW < max.X
            && p.Z + Player.HalfW > min.Z && p.Z - Player.HalfW < max.Z
            && p.Y + height > min.Y && p.Y < max.Y;
        for (int index = 1; index <= LocalPlayers; index++)
            if (IsLocalPlayerActive(index)) { Player local = LocalPlayer(index); if (Overlaps(local.Position, local.BodyHeight)) return true; }
        // Remote players are treated as 1.8 units tall.
        foreach (NetRemotePlayer remote in RemotePlayers) if (Overlaps(remote.Pos, 1.8f)) return true;
        return false;
    }

    /// <summary>
    /// Checks the player's state, recomputes the target from the live camera instead of reusing an
    /// earlier preview, and asks the world to place the set. On success it records an undo entry
    /// and sets error to a success message.
    /// </summary>
    public bool TryPlaceTownSet(int local, out string error)
    {
        // error starts as the no-selection message because the first check below returns without
        // setting it.
        error = "Kies eerst een echte set.";
        var selected = SelectedTownSet(local);
        if (selected.Model == null || World.PartWorld == null || !IsLocalPlayerActive(local)) return false;
        if (EmptyHandsForLocal(local)) { error = LastCraft = "Je hebt lege handen. Kies eerst een bouwstuk."; return false; }
        if (LocalPlayerIsAttached(local) || IsThemeParkRider(local) || LocalVehicleIndex(local) >= 0)
        { error = LastCraft = "Stap eerst af om een set te plaatsen."; return false; }
        // Only a host or a single-player game may place sets.
        if (LanClientActive) { error = LastCraft = "Samen op het netwerk kan alleen de host echte sets plaatsen."; return false; }
        var target = TownSetTargetFromCamera(local, selected.Model, selected.QuarterTurns, LocalCamera(local));
        if (!target.Valid) { error = LastCraft = target.Reason; return false; }
        int building = World.PlaceTownSet(selected.Model, target.Position, target.QuarterTurns);
        // A negative building index means the world refused; the blocking reason is looked up
        // again, with a fallback text.
        if (building < 0)
        {
            error = LastCraft = World.PlacedTownSetBlocked(selected.Model, target.Position, target.QuarterTurns) ?? "Hier past de set niet.";
            return false;
        }
        RememberTownSetPlacementUndo(local, building);
        // Marks the block book and adventure book as needing a refresh.
        PlaceCount++; BlockBookDirty = AdventureBookDirty = true;
        error = LastCraft = selected.Name + " geplaatst · sloop losse stukjes eruit · Ctrl+Z: hele set weg";
        return true;
    }

    /// <summary>
    /// Removes a placed set and remembers it, together with any of its parts the player had already
    /// knocked out, so that Ctrl+Z can put it back.
    /// </summary>
    private bool TakeAwayPlacedTownSet(int local, int building)
    {
        if (!World.TryGetPlacedTownSet(building, out World.PlacedTownSet set)) return false;
        if (LanClientActive)
        {
            LastCraft = "Samen op het netwerk kan alleen de host echte sets weghalen.";
            return false;
        }
        var removed = new System.Collections.Generic.List<long>();
        // Removed-part keys hold the building in the bits above 24 and the part index in the low
        // 24 bits.
        foreach (long key in World.RemovedRealTownParts)
            if ((key >> 24) == building) removed.Add(key);
        // The removed-part keys are collected before this call so that they can be applied again
        // after a restore.
        if (!World.RemovePlacedTownSet(building)) return false;
        PruneTownSetUndoTokens();
        long token;
        // Uses the same 32-bit wrapping token allocation as placements, but with its own counter
        // and dictionary.
        do { token = unchecked(_townSetRestoreNext++) & 0xFFFFFFFFL; }
        while (_townSetRestores.ContainsKey(token));
        _townSetRestores[token] = (local, set, removed.ToArray());
        PushPartUndo(local, new BrickPartEdit(TownSetRestoreBase + token, null));
        PruneTownSetUndoTokens();
        BreakCount++;
        LastCraft = (BrickRealTownSetCatalog.Find(set.Model)?.Name ?? "Set") + " weggehaald · Ctrl+Z: terugzetten";
        return true;
    }

    /// <summary>
    /// Handles a town-set marker popped from the undo history. A placement marker removes the set
    /// if it is still the same generation. A restore marker puts the set back and knocks out the
    /// same parts again.
    /// </summary>
    private bool UndoTownSetAction(BrickPartEdit edit)
    {
        PruneTownSetUndoTokens();
        if (IsTownSetUndo(edit))
        {
            // For a placement marker, the record is removed first, so a repeated or stale marker
            // only shows a message.
            long placementToken = edit.Id - TownSetUndoBase;
            // A generation mismatch means that building now holds a different set, which is left
            // standing; true is still returned.
            if (!_townSetPlacements.Remove(placementToken, out var placement)
                || !World.TryGetPlacedTownSet(placement.Building, out var current)
                || current.Generation != placement.Generation)
            {
                LastCraft = "De oorspronkelijke set is al weggehaald. De nieuwe set blijft staan.";
                return true;
            }
            World.RemovePlacedTownSet(placement.Building);
            LastCraft = "De set is weer weggehaald.";
            return true;
        }
        long token = edit.Id - TownSetRestoreBase;
        // The record is taken out and is put back only if the restore fails, so a failed restore
        // can be tried again.
        if (!_townSetRestores.Remove(token, out var restore)) { LastCraft = "Deze set is al teruggezet."; return true; }
        string? blocked = World.PlacedTownSetBlocked(restore.Set.Model, restore.Set.Position, restore.Set.QuarterTurns);
        // A restore is refused while anything blocks the spot or the building index is already
        // occupied.
        if (blocked != null || World.TryGetPlacedTownSet(restore.Set.Building, out _))
        { _townSetRestores[token] = restore; LastCraft = blocked ?? "Op die plek staat nu een andere set."; return false; }
        if (!World.RestorePlacedTownSet(restore.Set))
        { _townSetRestores[token] = restore; LastCraft = "De set kan hier nog niet terug."; return false; }
        // Restoring can give the set a new generation, so it is read back here.
        World.TryGetPlacedTownSet(restore.Set.Building, out World.PlacedTownSet restoredSet);
        // Earlier placement records that point at the old generation are moved to the new one;
        // without this, undoing the original placement would treat the restored set as a different
        // set and leave it standing.
        foreach (long placementToken in _townSetPlacements.Keys.ToArray())
        {
            var placement = _townSetPlacements[placementToken];
            if (placement.Local == restore.Local && placement.Building == restore.Set.Building
                && placement.Generation == restore.Set.Generation)
                _townSetPlacements[placementToken] = (placement.Local, placement.Building, restoredSet.Generation);
        }
        // Applies the saved removals again, splitting each key into a building (upper bits) and a
        // part index (low 24 bits).
        foreach (long key in restore.Removed) World.RemoveRealTownPart((int)(key >> 24), (int)(key & 0xFFFFFFL));
        LastCraft = "De set staat er weer.";
        return true;
    }

    /// <summary>
    /// Talking needs a part world with layout version 9 or later, and a player on foot: not flying,
    /// riding, driving, seated or in a town vehicle.
    /// </summary>
    private bool CanTalkToTownResident(int local)
        => World.PartWorld != null && World.PartsLayoutVersion >= 9
        && !PlayerByIndex(local).Flying && !IsThemeParkRider(local) && FigureCarForLocal(local) < 0
        && LocalVehicleIndex(local) < 0 && !IsLocalPlayerSeated(local)
        && !InTownVehicleFor(local) && !World.IsRidingRealTownRide(local);

    /// <summary>
    /// Returns the talk prompt for the resident this player may talk to, or null when there is
    /// none.
    /// </summary>
    private string? TownResidentHint(int local)
    {
        if (!TryTownResidentForInteraction(local, out var resident)) return null;
        return $"💬 {resident.Name} · {resident.Role} · {resident.Doing} bij {resident.Destination} · [X] Praten";
    }

    /// <summary>
    /// Finds a resident within 2.4 units of the player's feet. It gives way to a lift hint and to
    /// any nearby town spot that is not clearly farther away.
    /// </summary>
    private bool TryTownResidentForInteraction(int local, out World.RealTownResidentPurpose resident)
    {
        resident = default;
        if (!CanTalkToTownResident(local) || TownLiftHint(local) != null) return false;
        Vector3 feet = PlayerByIndex(local).Position;
        if (!World.TryFindTownResident(feet, 2.4f, out resident)) return false;
        // A nearby town spot wins unless the resident is clearly closer.
        if (NearbyTownSpot(local, out int spot, out _))
        {
            var touched = World.RealTownSpotAt(spot);
            Vector3 stand = World.TownSpotStand(touched);
            float influence = SquaredFlatDistance(stand);
            // A sign can also be reached from its far side, so the stand point mirrored through
            // the sign (2 * At - stand) is measured too and the nearer one is used.
            if (touched.Kind == "sign") influence = MathF.Min(influence, SquaredFlatDistance(2f * touched.At - stand));
            if (influence <= SquaredFlatDistance(resident.Position) + 0.15f) return false;
        }
        return true;

        // Squared distance on the ground plane only, ignoring height.
        float SquaredFlatDistance(Vector3 point)
        {
            float distanceX = feet.X - point.X, distanceZ = feet.Z - point.Z;
            return distanceX * distanceX + distanceZ * distanceZ;
        }
    }

    private bool HandleTownResidentFrame(int local, ref FrameInput frame)
    {
        // Acts only on the mount/interact toggle; it consumes the toggle so no other handler
        // reacts to the same press.
        if (!frame.MountToggle || !TryTownResidentForInteraction(local, out var resident)) return false;
        frame.MountToggle = false;
        // Building index in the upper 32 bits; the figure index in the lower bits, or 10000 plus
        // the vehicle index when there is no figure.
        long personId = ((long)resident.Building << 32) | (uint)(resident.Figure >= 0 ? resident.Figure : 10000 + resident.Vehicle);
        _residentConversations.TryGetValue(personId, out int turn);
        // Counts conversations per resident so that repeated talks cycle through the lines below.
        _residentConversations[personId] = turn + 1;
        string first = $"💬 {resident.Name} ({resident.Role}): ";
        // Turns 0, 1, 2 give the reason, a first-person line and the next plan; the fourth talk
        // (turn 3) starts over with the reason.
        string second = (turn % 3) switch
        {
            0 => resident.Reason,
            1 => $"Ik {ResidentFirstPerson(resident.Doing)}. Mijn plek is bij {resident.Destination}.",
            _ => resident.Next,
        };
        LastCraft = first + second;
        // Plays a short two-tone cue to confirm the conversation.
        PlayMelody(523.25f, 659.25f);
        return true;
    }

    /// <summary>
    /// Changes only the first word, a third-person verb, into first person using the table. Unknown
    /// verbs stay as they are, and the rest of the sentence is appended unchanged.
    /// </summary>
    private static string ResidentFirstPerson(string doing)
    {
        int space = doing.IndexOf(' ');
        string verb = space < 0 ? doing : doing[..space];
        verb = verb switch
        {
            "is" => "ben", "loopt" => "loop", "rijdt" => "rijd", "vaart" => "vaar", "fietst" => "fiets", "stopt" => "stop",
            "blijft" => "blijf", "pauzeert" => "pauzeer", "veegt" => "veeg", "vliegt" => "vlieg", "werkt" => "werk", "kijkt" => "kijk",
            "ontvangt" => "ontvang", "bekijkt" => "bekijk", "maakt" => "maak", "oefent" => "oefen", "houdt" => "houd", "vertelt" => "vertel",
            "bestudeert" => "bestudeer", "bereidt" => "bereid", "versiert" => "versier", "verzorgt" => "verzorg", "bespreekt" => "bespreek",
            "bewaakt" => "bewaak", "controleert" => "controleer", "sorteert" => "sorteer", "staat" => "sta", "toont" => "toon",
            "vult" => "vul", "wijst" => "wijs", "zoekt" => "zoek", "verkent" => "verken", "vergelijkt" => "vergelijk",
            "luistert" => "luister", "wast" => "was", "geeft" => "geef", "zet" => "zet", "speelt" => "speel", "buigt" => "buig",
            "stapt" => "stap", "gaat" => "ga", "aait" => "aai", "zwaait" => "zwaai", "schildert" => "schilder", "vist" => "vis",
            "neemt" => "neem", "repareert" => "repareer",
            _ => verb,
        };
        // doing[space..] keeps the leading space, so "loopt naar huis" becomes "loop naar huis".
        return space < 0 ? verb : verb + doing[space..];
    }

    /// <summary>
    /// Resets this player's ride orbit: yaw and pitch go to zero, the cached hulls and world are
    /// dropped, and the key is set to -1. Unlike the set arrays, these arrays are indexed by local
    /// directly.
    /// </summary>
    private void ResetTownRideOrbit(int local) { _townRideOrbitYaw[local] = _townRideOrbitPitch[local] = 0; _townRideOrbitHulls[local] = null; _townRideOrbitWorld[local] = null; _townRideOrbitKey[local] = -1; }
}
