/*
 * Handles local players getting into, steering and leaving the town's real vehicles, and holds a
 * lookup table of set signs. HandleTownVehicleFrame is the per-frame entry point. It returns false
 * to let other input handling run, or it consumes the frame to board, leave or steer. Steering is
 * passed to World by vehicle kind: horse, aircraft, or ground and water vehicle.
 * NearbyTownVehicleName uses the same World search as boarding and also caches the found building
 * and vehicle in fields. Local players are numbered from 1: player 1's cockpit view is
 * CockpitView, and players 2 to 4 use _townCockpit.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Maps a sign word to a TownSign built from five strings: an emoji, the set title, the
    /// heading, the kind "info" and a Dutch body that starts with the title. Matching is exact and
    /// case-sensitive, so "disneyset43302" falls through to the discard arm. Any unknown word, and
    /// a null word, return null. The bodies use two fixed templates, one describing a playable
    /// world and one describing a historical build with its own collection guide.
    /// </summary>
    private static TownSign? DisneySetSignFor(string word) => word switch
    {
        "DISNEYSET43302" => new("✨", "Main Street, U.S.A.", "Over deze set", "info", "Main Street, U.S.A.. Een speelbare Disneywereld geïnspireerd op LEGO set 43302. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40478" => new("✨", "Mini Disney kasteel", "Over deze set", "info", "Mini Disney kasteel. Een speelbare Disneywereld geïnspireerd op LEGO set 40478. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43263" => new("✨", "Belle en het Beest kasteel", "Over deze set", "info", "Belle en het Beest kasteel. Een speelbare Disneywereld geïnspireerd op LEGO set 43263. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40708" => new("✨", "Mini Disney kasteel van Ariël", "Over deze set", "info", "Mini Disney kasteel van Ariël. Een speelbare Disneywereld geïnspireerd op LEGO set 40708. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43297" => new("✨", "Rapunzels kasteel", "Over deze set", "info", "Rapunzels kasteel. Een speelbare Disneywereld geïnspireerd op LEGO set 43297. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43295" => new("✨", "Jasmines sieradendoos", "Over deze set", "info", "Jasmines sieradendoos. Een speelbare Disneywereld geïnspireerd op LEGO set 43295. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43289" => new("✨", "Het betoverde kasteel van Belle en het Beest", "Over deze set", "info", "Het betoverde kasteel van Belle en het Beest. Een speelbare Disneywereld geïnspireerd op LEGO set 43289. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43283" => new("✨", "Assepoesters kasteel met dierenvriendjes", "Over deze set", "info", "Assepoesters kasteel met dierenvriendjes. Een speelbare Disneywereld geïnspireerd op LEGO set 43283. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43285" => new("✨", "Ariëls magische minipaleis", "Over deze set", "info", "Ariëls magische minipaleis. Een speelbare Disneywereld geïnspireerd op LEGO set 43285. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43303" => new("✨", "Mini Jasmine en Rapunzel", "Over deze set", "info", "Mini Jasmine en Rapunzel. Een speelbare Disneywereld geïnspireerd op LEGO set 43303. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43291" => new("✨", "Mini Belle en Tiana met kasteel", "Over deze set", "info", "Mini Belle en Tiana met kasteel. Een speelbare Disneywereld geïnspireerd op LEGO set 43291. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43299" => new("✨", "Ariëls koninklijke trouwboot", "Over deze set", "info", "Ariëls koninklijke trouwboot. Een speelbare Disneywereld geïnspireerd op LEGO set 43299. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43294" => new("✨", "Rapunzels minitoren", "Over deze set", "info", "Rapunzels minitoren. Een speelbare Disneywereld geïnspireerd op LEGO set 43294. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43267" => new("✨", "Prinsessenkasteel en koninklijke huisdieren", "Over deze set", "info", "Prinsessenkasteel en koninklijke huisdieren. Een speelbare Disneywereld geïnspireerd op LEGO set 43267. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET41595" => new("✨", "Belle", "Over deze set", "info", "Belle. Een historisch LEGO bouwmodel uit 2017, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET41596" => new("✨", "Beast", "Over deze set", "info", "Beast. Een historisch LEGO bouwmodel uit 2017, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET43287" => new("✨", "Olaf en Bruni's picknickplezier", "Over deze set", "info", "Olaf en Bruni's picknickplezier. Een speelbare Disneywereld geïnspireerd op LEGO set 43287. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43284" => new("✨", "Mini Anna en Elsa", "Over deze set", "info", "Mini Anna en Elsa. Een speelbare Disneywereld geïnspireerd op LEGO set 43284. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43281" => new("✨", "Elsa's ijskasteel en sneeuwrit", "Over deze set", "info", "Elsa's ijskasteel en sneeuwrit. Een speelbare Disneywereld geïnspireerd op LEGO set 43281. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43265" => new("✨", "Frozen kasteel van Arendelle", "Over deze set", "info", "Frozen kasteel van Arendelle. Een speelbare Disneywereld geïnspireerd op LEGO set 43265. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43278" => new("✨", "Mini kasteel van Arendelle en Elsa's ijspaleis", "Over deze set", "info", "Mini kasteel van Arendelle en Elsa's ijspaleis. Een speelbare Disneywereld geïnspireerd op LEGO set 43278. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET10462" => new("✨", "Frozen creatieve doos met Elsa en Olaf", "Over deze set", "info", "Frozen creatieve doos met Elsa en Olaf. Een speelbare Disneywereld geïnspireerd op LEGO set 10462. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET41617" => new("✨", "Elsa", "Over deze set", "info", "Elsa. Een historisch LEGO bouwmodel uit 2018, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET41618" => new("✨", "Anna & Olaf", "Over deze set", "info", "Anna & Olaf. Een historisch LEGO bouwmodel uit 2018, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET43292" => new("✨", "Pua", "Over deze set", "info", "Pua. Een speelbare Disneywereld geïnspireerd op LEGO set 43292. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43272" => new("✨", "Heihei", "Over deze set", "info", "Heihei. Een speelbare Disneywereld geïnspireerd op LEGO set 43272. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43293" => new("✨", "Kakamora", "Over deze set", "info", "Kakamora. Een speelbare Disneywereld geïnspireerd op LEGO set 43293. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43282" => new("✨", "Dorpshuis en boot", "Over deze set", "info", "Dorpshuis en boot. Een speelbare Disneywereld geïnspireerd op LEGO set 43282. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43270" => new("✨", "Vaiana's avonturenkano", "Over deze set", "info", "Vaiana's avonturenkano. Een speelbare Disneywereld geïnspireerd op LEGO set 43270. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43258" => new("✨", "Kakamora boot", "Over deze set", "info", "Kakamora boot. Een speelbare Disneywereld geïnspireerd op LEGO set 43258. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43260" => new("✨", "Vaiana's speeleiland", "Over deze set", "info", "Vaiana's speeleiland. Een speelbare Disneywereld geïnspireerd op LEGO set 43260. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43268" => new("✨", "Lilo en Stitch strandhuis", "Over deze set", "info", "Lilo en Stitch strandhuis. Een speelbare Disneywereld geïnspireerd op LEGO set 43268. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43296" => new("✨", "Stitch en Scrump", "Over deze set", "info", "Stitch en Scrump. Een speelbare Disneywereld geïnspireerd op LEGO set 43296. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43257" => new("✨", "Angel", "Over deze set", "info", "Angel. Een speelbare Disneywereld geïnspireerd op LEGO set 43257. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43280" => new("✨", "Strandplezier met Lilo en Stitch", "Over deze set", "info", "Strandplezier met Lilo en Stitch. Een speelbare Disneywereld geïnspireerd op LEGO set 43280. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43249" => new("✨", "Stitch", "Over deze set", "info", "Stitch. Een speelbare Disneywereld geïnspireerd op LEGO set 43249. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40922" => new("✨", "Lilo en Stitch: Angel", "Over deze set", "info", "Lilo en Stitch: Angel. Een speelbare Disneywereld geïnspireerd op LEGO set 40922. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40674" => new("✨", "Stitch", "Over deze set", "info", "Stitch. Een speelbare Disneywereld geïnspireerd op LEGO set 40674. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET77255" => new("✨", "Bliksem McQueen", "Over deze set", "info", "Bliksem McQueen. Een speelbare Disneywereld geïnspireerd op LEGO set 77255. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43279" => new("✨", "WALL-E en EVE", "Over deze set", "info", "WALL-E en EVE. Een speelbare Disneywereld geïnspireerd op LEGO set 43279. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43301" => new("✨", "Toy Story Slinky Hond boekensteunen", "Over deze set", "info", "Toy Story Slinky Hond boekensteunen. Een speelbare Disneywereld geïnspireerd op LEGO set 43301. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43307" => new("✨", "Alien met Pizza Planet raket", "Over deze set", "info", "Alien met Pizza Planet raket. Een speelbare Disneywereld geïnspireerd op LEGO set 43307. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET21357" => new("✨", "Disney Pixar Luxo Jr.", "Over deze set", "info", "Disney Pixar Luxo Jr.. Een speelbare Disneywereld geïnspireerd op LEGO set 21357. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43304" => new("✨", "Blaze's paardenranch", "Over deze set", "info", "Blaze's paardenranch. Een speelbare Disneywereld geïnspireerd op LEGO set 43304. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43217" => new("✨", "Huis uit de film 'Up'", "Over deze set", "info", "Huis uit de film 'Up'. Een speelbare Disneywereld geïnspireerd op LEGO set 43217. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43306" => new("✨", "Lotso", "Over deze set", "info", "Lotso. Een speelbare Disneywereld geïnspireerd op LEGO set 43306. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43290" => new("✨", "Kevin en Dug", "Over deze set", "info", "Kevin en Dug. Een speelbare Disneywereld geïnspireerd op LEGO set 43290. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40860" => new("✨", "Toy Story", "Over deze set", "info", "Toy Story. Een speelbare Disneywereld geïnspireerd op LEGO set 40860. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43264" => new("✨", "Toy Story feesttrein en RC auto", "Over deze set", "info", "Toy Story feesttrein en RC auto. Een speelbare Disneywereld geïnspireerd op LEGO set 43264. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40752" => new("✨", "Carl, Russell en Kevin", "Over deze set", "info", "Carl, Russell en Kevin. Een speelbare Disneywereld geïnspireerd op LEGO set 40752. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40861" => new("✨", "Figuren van Sulley, Mike en Boe", "Over deze set", "info", "Figuren van Sulley, Mike en Boe. Een speelbare Disneywereld geïnspireerd op LEGO set 40861. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40749" => new("✨", "Plezier, Verdriet en Onzekerheid", "Over deze set", "info", "Plezier, Verdriet en Onzekerheid. Een speelbare Disneywereld geïnspireerd op LEGO set 40749. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40619" => new("✨", "EVE & WALL•E", "Over deze set", "info", "EVE & WALL•E. Een speelbare Disneywereld geïnspireerd op LEGO set 40619. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET21303" => new("✨", "WALL•E [Original Version]", "Over deze set", "info", "WALL•E [Original Version]. Een historisch LEGO bouwmodel uit 2015, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET41613" => new("✨", "Mr. Incredible & Frozone", "Over deze set", "info", "Mr. Incredible & Frozone. Een historisch LEGO bouwmodel uit 2018, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET21351" => new("✨", "Disney Tim Burton's The Nightmare Before Christmas", "Over deze set", "info", "Disney Tim Burton's The Nightmare Before Christmas. Een speelbare Disneywereld geïnspireerd op LEGO set 21351. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43300" => new("✨", "Winnie de Poeh", "Over deze set", "info", "Winnie de Poeh. Een speelbare Disneywereld geïnspireerd op LEGO set 43300. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43269" => new("✨", "101 Dalmatiërs puppy", "Over deze set", "info", "101 Dalmatiërs puppy. Een speelbare Disneywereld geïnspireerd op LEGO set 43269. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43277" => new("✨", "Cruella de Vils auto", "Over deze set", "info", "Cruella de Vils auto. Een speelbare Disneywereld geïnspireerd op LEGO set 43277. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43286" => new("✨", "De Aristokatten: schattige Marie", "Over deze set", "info", "De Aristokatten: schattige Marie. Een speelbare Disneywereld geïnspireerd op LEGO set 43286. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43271" => new("✨", "Lucky en Penny uit 101 Dalmatiërs", "Over deze set", "info", "Lucky en Penny uit 101 Dalmatiërs. Een speelbare Disneywereld geïnspireerd op LEGO set 43271. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43305" => new("✨", "Knorretjes verjaardagsfeest", "Over deze set", "info", "Knorretjes verjaardagsfeest. Een speelbare Disneywereld geïnspireerd op LEGO set 43305. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43288" => new("✨", "Sally's bloempot", "Over deze set", "info", "Sally's bloempot. Een speelbare Disneywereld geïnspireerd op LEGO set 43288. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET10941" => new("✨", "Mickey & Minnie Verjaardagstrein", "Over deze set", "info", "Mickey & Minnie Verjaardagstrein. Een speelbare Disneywereld geïnspireerd op LEGO set 10941. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET43262" => new("✨", "De jurken van Maleficent en Cruella De Vil", "Over deze set", "info", "De jurken van Maleficent en Cruella De Vil. Een speelbare Disneywereld geïnspireerd op LEGO set 43262. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET10465" => new("✨", "Mickey Mouse clubhuis met Minnie en Pluto", "Over deze set", "info", "Mickey Mouse clubhuis met Minnie en Pluto. Een speelbare Disneywereld geïnspireerd op LEGO set 10465. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40925" => new("✨", "Alice in Wonderland", "Over deze set", "info", "Alice in Wonderland. Een speelbare Disneywereld geïnspireerd op LEGO set 40925. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40797" => new("✨", "Iejoor", "Over deze set", "info", "Iejoor. Een speelbare Disneywereld geïnspireerd op LEGO set 40797. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET40377" => new("✨", "Donald Duck", "Over deze set", "info", "Donald Duck. Een historisch LEGO bouwmodel uit 2020, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET40378" => new("✨", "Goofy and Pluto", "Over deze set", "info", "Goofy and Pluto. Een historisch LEGO bouwmodel uit 2020, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET40456" => new("✨", "Mickey Mouse", "Over deze set", "info", "Mickey Mouse. Een historisch LEGO bouwmodel uit 2021, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET40457" => new("✨", "Minnie Mouse", "Over deze set", "info", "Minnie Mouse. Een historisch LEGO bouwmodel uit 2021, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET41624" => new("✨", "Mickey Mouse", "Over deze set", "info", "Mickey Mouse. Een historisch LEGO bouwmodel uit 2018, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET41625" => new("✨", "Minnie Mouse", "Over deze set", "info", "Minnie Mouse. Een historisch LEGO bouwmodel uit 2018, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET41630" => new("✨", "Jack Skellington & Sally", "Over deze set", "info", "Jack Skellington & Sally. Een historisch LEGO bouwmodel uit 2018, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET10365" => new("✨", "Het piratenschip van kapitein Jack Sparrow", "Over deze set", "info", "Het piratenschip van kapitein Jack Sparrow. Een speelbare Disneywereld geïnspireerd op LEGO set 10365. Ontdek de verschillende vormen en kleine details."),
        "DISNEYSET41593" => new("✨", "Captain Jack Sparrow", "Over deze set", "info", "Captain Jack Sparrow. Een historisch LEGO bouwmodel uit 2017, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        "DISNEYSET41594" => new("✨", "Captain Armando Salazar", "Over deze set", "info", "Captain Armando Salazar. Een historisch LEGO bouwmodel uit 2017, gemaakt door een LDraw-bouwer en met eigen collectiegids."),
        _ => null,
    };

    /// <summary>
    /// True only when a part world exists and World reports this local player as driving a real
    /// town vehicle. The &amp;&amp; short-circuits, so IsDrivingRealTownVehicle is never asked when
    /// PartWorld is null.
    /// </summary>
    public bool InTownVehicleFor(int local) =>
        World.PartWorld is not null && World.IsDrivingRealTownVehicle(local);
    /// <summary>
    /// Shorthand for local player 1.
    /// </summary>
    public bool InTownVehicle => InTownVehicleFor(1);

    /// <summary>
    /// Player 1 reads the shared CockpitView flag, and players 2 to 4 read _townCockpit at local -
    /// 1, so player 3 reads index 2. Any other number gives false. The range test runs before the
    /// index, so an out-of-range player never touches the array. Every case first requires the
    /// player to be in a town vehicle.
    /// </summary>
    public bool TownVehicleCockpitFor(int local)
        => InTownVehicleFor(local)
            && (local == 1 ? CockpitView : local >= 2 && local <= 4 && _townCockpit[local - 1]);

    public string? NearbyTownVehicleName(int local)
    {
        // Town vehicles only exist with a part world on layout version 9 or later; otherwise there
        // is nothing to name.
        if (World.PartWorld is null || World.PartsLayoutVersion < 9) return null;
        var p = PlayerByIndex(local);
        // Besides returning the name, the search writes the found building and vehicle into
        // _nearbyTownBuilding and _nearbyTownVehicle. Those fields are overwritten on every call
        // that passes the guard, even when no vehicle is found and null is returned.
        return World.TryFindDrivableRealTownVehicle(p.Position, out _nearbyTownBuilding, out _nearbyTownVehicle, out var name)
            ? name : null;
    }

    /// <summary>
    /// Returns true when town-vehicle logic used this frame and false when the caller should
    /// process it normally. Without a driven vehicle it only looks for a boarding request. With
    /// one, it handles in this order: leaving or catching a robber, the cockpit toggle, the fire
    /// cannon, one steering path, and finally the camera follow.
    /// </summary>
    private bool HandleTownVehicleFrame(int local, ref FrameInput frame, float dt)
    {
        if (World.PartWorld is null || World.PartsLayoutVersion < 9) return false;
        var p = PlayerByIndex(local);
        if (!World.IsDrivingRealTownVehicle(local))
        {
            // Boarding needs every condition to hold: the mount key pressed this frame, and the
            // player not on a theme-park ride, in a figure car, in another local vehicle or
            // seated. There must also be a drivable town vehicle near the player's position. If
            // any one fails, the frame is left untouched and false hands it back to the caller.
            if (!frame.MountToggle || IsThemeParkRider(local) || FigureCarForLocal(local) >= 0
                || LocalVehicleIndex(local) >= 0 || IsLocalPlayerSeated(local)
                || !World.TryFindDrivableRealTownVehicle(p.Position, out var bi, out var vi, out var name))
                return false;
            // Clearing the toggle marks the press as used, so no later handler acts on it. This
            // happens even when boarding is then refused for a network client.
            frame.MountToggle = false;
            // A LAN client only gets a refusal message, but true is still returned because the
            // press has been answered.
            if (LanClientActive)
            {
                LastCraft = "Samen op het netwerk kun je nog niet in de auto's van de stad rijden.";
                return true;
            }
            BoardTownVehicle(local, bi, vi, name);
            return true;
        }
        // While driving, the mount key first tries to catch a robber. A catch consumes the press,
        // so the player stays in the vehicle instead of getting out.
        if (frame.MountToggle && CatchTownRobber(local)) frame.MountToggle = false;
        if (frame.MountToggle)
        {
            frame.MountToggle = false;
            // The vehicle kind is read before the leave call, so the message below can describe
            // the vehicle that was just left.
            var water = World.IsSailingRealTownVehicle(local);
            bool flying = World.IsFlyingRealTownVehicle(local, out _);
            bool riding = World.IsRidingRealTownHorse(local);
            // On success, exit holds the spot to place the player. On failure, refusal holds the
            // text to show and the player stays aboard, so the camera keeps following the vehicle.
            if (World.LeaveRealTownVehicle(local, new(0.3f, 1.8f, 0.3f), out var exit, out var refusal))
            {
                // Clearing the seated pose, velocity and flying flag stops the player from
                // carrying the vehicle's motion or a seated or flight state onto foot.
                p.ClearSeatedPose(); p.Position = exit; p.Velocity = Vector3.Zero; p.Flying = false;
                Planetary?.AdoptCompatibilityAction(local);
                // Message priority is horse first, then boat, then aircraft, with car as the
                // fallback. A vehicle that reports more than one kind gets the first matching
                // text.
                LastCraft = riding ? "🐴 Afgestapt. Het paard wacht hier op je."
                    : water ? "⛵ Aan wal! De boot ligt hier aangemeerd."
                    : flying ? "🛬 Uitgestapt. Hij blijft hier staan."
                    : "🚗 Uitgestapt. Hij blijft hier staan.";
            }
            else { LastCraft = refusal; FollowTownVehicle(local); }
            return true;
        }
        // Only players 2 to 4 flip their own cockpit flag here. Player 1's view is CockpitView,
        // which this method never changes.
        if (local > 1 && frame.CycleCameraView) _townCockpit[local - 1] = !_townCockpit[local - 1];
        // The fire cannon gets Jump on every driving frame, before any movement. The same Jump
        // press also counts as climb when flying and as the drive call's extra input on the
        // ground.
        SprayTownFireCannon(local, frame.Jump, dt);
        // Exactly one steering path runs: horse first, then aircraft, then every other vehicle.
        if (World.IsRidingRealTownHorse(local)) World.RideRealTownHorse(local, frame.MoveF, frame.MoveS, frame.Sprint, frame.Jump, dt);
        else if (World.IsFlyingRealTownVehicle(local, out _))
        {
            // Jump gives climb. Crouch or Sprint gives descent, because ?: binds looser than ||.
            // Holding Jump and Crouch together cancels to zero.
            float up = frame.Jump ? 1 : 0, down = frame.Crouch || frame.Sprint ? 1 : 0;
            // A NaN or infinite throttle becomes 0, and finite values are clamped, so 1.7 becomes
            // 1 and -3 becomes -1.
            float commanded = float.IsFinite(frame.Throttle) ? Math.Clamp(frame.Throttle, -1, 1) : 0;
            // A helicopter takes MoveF as forward and adds the throttle to the climb input. Other
            // aircraft take the throttle as forward and subtract MoveF from the climb input. For
            // example, with Jump held, MoveF 0.5 and throttle 0.8, a helicopter gets forward 0.5
            // and vertical clamp(1 + 0.8) = 1. Any other aircraft gets forward 0.8 and vertical
            // clamp(1 - 0.5) = 0.5.
            if (World.IsRealTownHelicopter(local))
                World.FlyRealTownVehicle(local, frame.MoveF, Math.Clamp(up - down + commanded, -1, 1), frame.MoveS, dt);
            else World.FlyRealTownVehicle(local, commanded, Math.Clamp(up - down - frame.MoveF, -1, 1), frame.MoveS, dt);
        }
        else
        {
            // Runs before the drive call and takes the frame by reference, so any change it makes
            // to the frame is what DriveRealTownVehicle reads next.
            MoveTownBoatHead(local, ref frame, dt);
            // The last argument is 1 for Jump and -1 for Crouch, and Jump wins when both are held.
            World.DriveRealTownVehicle(local, frame.MoveF, frame.MoveS, dt, frame.Jump ? 1 : frame.Crouch ? -1 : 0);
            // World sets this flag when the drive moved a stuck vehicle to a free spot nearby, and
            // the player is told why they jumped.
            if (World.LastDrivenVehicleFreed)
                LastCraft = "🚗 Je zat klem, dus je rijdt verder vanaf een vrij plekje vlakbij.";
            // The wake is laid after the drive call, so it follows from the position that call
            // produced.
            TrailTownBoatWake(local, dt);
        }
        // Camera follow runs last, after whichever steering path ran, so it tracks the vehicle's
        // position for this frame.
        FollowTownVehicle(local);
        return true;
    }
}
