/*
 * Tracks riders on the town roundabout and slide, gives town residents and traffic drivers a name,
 * a station, a role and a Dutch reason text, and loads resident metadata from a binary stream.
 * Resident description tries a chain of specialised describers first, then falls back to hashed
 * names, station text built from the model id, and role rules. TryGetTownDriverPurpose combines
 * the static town plan, the per-model vehicle table, live traffic and shop visits into one
 * snapshot of what a driver is doing. ReadRealTownResidents buffers and fully validates the stream
 * before InstallRealTownResidents replaces the shared static model table.
 * RealTownResidentStrollPose turns a clock value into a position on a looping walk that starts and
 * ends at home.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Only riders 1 to 4 are handled; any other rider gets false with feet left at default. A
    /// roundabout rider is put down 2.2 units from RoundaboutCentre at a fixed height, at an angle
    /// made of the current rotation, a fixed offset and half a turn per seat unit. A slide rider
    /// can leave only once PlaySlideDone reports true, and lands just past SlideEnd. A rider on
    /// neither ride gets false.
    /// </summary>
    private bool LeavePlayRide(int rider, out Vector3 feet)
    {
        feet = default;
        if (rider is < 1 or > 4) return false;
        if (_onRoundabout[rider])
        {
            // Each unit of _playSeat adds PI, so seats that differ by one land on opposite sides
            // of the roundabout.
            var angle = _playAngle + 2.3561945f + _playSeat[rider] * MathF.PI;
            feet = RoundaboutCentre + new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle)) * 2.2f;
            feet.Y = 41.22f;
            _onRoundabout[rider] = false;
            return true;
        }
        if (_onSlide[rider])
        {
            // An unfinished slide keeps the rider on it: the flag stays set and the caller gets
            // false with feet at default.
            if (!PlaySlideDone(rider)) return false;
            feet = SlideEnd + new Vector3(0.6f, 0.02f, 0f);
            _onSlide[rider] = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds frame time to _playSlide for every rider from 1 to 4 who is on the slide; roundabout
    /// riders are not touched here.
    /// </summary>
    private void UpdatePlayRiders(float dt)
    {
        for (int rider = 1; rider <= 4; rider++)
            if (_onSlide[rider]) _playSlide[rider] += dt;
    }

    public (float Rotation, float Phase) TownRoundabout => (_playAngle, _playSpin);

    /// <summary>
    /// Hashes building*131 + figure*17 into the name table. The cast to uint before the modulo
    /// keeps the index non-negative even when the product is negative or overflows. Example:
    /// building 2 and figure 1 give 279, so the name is entry 279 mod the table length. The same
    /// pair always gets the same name.
    /// </summary>
    private static string ResidentName(int building, int figure) => ResidentNames[(int)((uint)(building * 131 + figure * 17) % ResidentNames.Length)];

    /// <summary>
    /// Exact model ids are checked first, then ordinal substring tests in the order listed, so the
    /// first match wins; a model id containing both "cafe" and "hotel" gets the café text. When
    /// nothing matches, the position is turned into town-local coordinates by subtracting the plan
    /// origin and looked up in BrickWorldAtlas. A null area gives the generic building text.
    /// </summary>
    private static string ResidentStation(string model, Vector3 at) => model switch
    {
        "10182" => "het café op de hoek",
        "10185" => "de groenteboer",
        "10190" => "de Marktstraat",
        "10197" => "de brandweerkazerne",
        "10218" => "de dierenwinkel",
        "10224" => "het stadhuis",
        "10232" => "de bioscoop",
        "10243" => "het restaurant",
        "10246" => "het detectivebureau",
        "10251" => "de bank",
        "10264" => "de garage",
        "10270" => "de boekwinkel",
        "10278" => "het politiebureau",
        "10297" => "het hotel",
        "10326" => "het museum",
        "vrienden-eenhoorncafe" => "het Eenhoorncafé",
        _ when model.Contains("cafe", StringComparison.Ordinal) || model.Contains("café", StringComparison.Ordinal) => "het café",
        _ when model.Contains("hotel", StringComparison.Ordinal) => "het hotel",
        _ when model.Contains("bakker", StringComparison.Ordinal) => "de bakkerij",
        _ when model.Contains("museum", StringComparison.Ordinal) => "het museum",
        _ when model.Contains("school", StringComparison.Ordinal) => "de school",
        _ when model.Contains("politie", StringComparison.Ordinal) => "het politiebureau",
        _ when model.Contains("brandweer", StringComparison.Ordinal) => "de brandweerpost",
        _ when model.Contains("station", StringComparison.Ordinal) => "het station",
        _ when model.Contains("winkel", StringComparison.Ordinal) => "de winkel",
        _ when model.Contains("villa", StringComparison.Ordinal) || model.Contains("huis", StringComparison.Ordinal) => "dit huis",
        _ when model.StartsWith("maan", StringComparison.Ordinal) => "Maanbasis Beta",
        _ => BrickWorldAtlas.AreaAtLocal(at.X - BrickRealTownPlan.OriginX, at.Z - BrickRealTownPlan.OriginZ) is { } area
            ? "deze plek in " + area.Name
            : "dit gebouw"
    };

    /// <summary>
    /// Five specialised describers are tried in order, and the first one that returns true owns the
    /// slot. Otherwise the hashed name and the model station are set. Figures 0 to 2 of the unicorn
    /// café then get fixed names, roles and reasons that replace the hashed name. Every other slot
    /// falls through the role rules in order: sweeping, moon base, ride seat, police, fire, museum,
    /// house, castle, and finally visitor.
    /// </summary>
    private static void DescribeResident(ResidentSlot slot, string model)
    {
        if (TryDescribeToyStoryResident(slot, model)) return;
        if (TryDescribeLivingResident(slot, model)) return;
        if (TryDescribeDisneyHistoryResident(slot, model)) return;
        if (TryDescribeShoppingResident(slot, model)) return;
        if (TryDescribeDisneySetResident(slot, model)) return;
        slot.Name = ResidentName(slot.Building, slot.Figure);
        // Station has to be assigned before the role rules run, because ResidentVisitReason builds
        // its default text from slot.Station.
        slot.Station = ResidentStation(model, slot.Home);
        if (model == "vrienden-eenhoorncafe" && slot.Figure == 0)
        {
            slot.Name = "Iza";
            slot.Role = "café-eigenaar";
            slot.Reason = "Ik ben de eigenaar van het Eenhoorncafé. Achter deze toonbank help ik Paisley, Aliya en andere gasten met drankjes en iets lekkers.";
            return;
        }
        if (model == "vrienden-eenhoorncafe" && slot.Figure == 1)
        {
            slot.Name = "Paisley";
            slot.Role = "cafégast";
            slot.Reason = "Ik bekijk het gebak in de vitrine en heb alvast een cupcake. Aliya zit bij de wolkentafel; we genieten vandaag samen van het Eenhoorncafé.";
            return;
        }
        if (model == "vrienden-eenhoorncafe" && slot.Figure == 2)
        {
            slot.Name = "Aliya";
            slot.Role = "cafégast";
            slot.Reason = "Ik zit met mijn witte beker bij de wolkentafel naast de boom. Paisley kijkt naar het gebak en Iza helpt achter de toonbank.";
            return;
        }
        // The order of these tests matters. A sweeping figure in a police model is given the
        // cleaner role, not the police role.
        if (slot.Of.Sweeps)
        {
            slot.Role = "schoonmaker";
            slot.Reason = "Ik houd de vloer hier schoon, zodat iedereen prettig langs kan lopen.";
        }
        else if (model.StartsWith("maan", StringComparison.Ordinal))
        {
            slot.Role = "ruimteonderzoeker";
            slot.Reason = "Mijn werkplek is op Maanbasis Beta. Vanaf deze post help ik de basis in de gaten te houden.";
        }
        else if (slot.Train >= 0)
        {
            slot.Role = "attractiebezoeker";
            slot.Reason = "Ik maak een ritje mee. Mijn zitplaats is in deze attractie.";
        }
        else if (model.Contains("politie", StringComparison.Ordinal) || model == "10278")
        {
            slot.Role = "politiemedewerker";
            slot.Reason = "Dit is mijn post. Ik houd het politiebureau en de ingang in de gaten.";
        }
        else if (model.Contains("brandweer", StringComparison.Ordinal) || model == "10197")
        {
            slot.Role = "brandweermedewerker";
            slot.Reason = "Ik hoor bij deze brandweerpost. Het materieel moet hier klaar blijven staan.";
        }
        else if (model.Contains("museum", StringComparison.Ordinal) || model == "10326")
        {
            slot.Role = "museumbezoeker";
            slot.Reason = "Ik bekijk de verzameling van het museum. Vanaf mijn plek kan ik de details goed zien.";
        }
        else if (model.Contains("villa", StringComparison.Ordinal) || model.Contains("huis", StringComparison.Ordinal))
        {
            slot.Role = "bewoner";
            slot.Reason = "Dit is mijn huis. Vandaag ben ik hier thuis en geniet ik van mijn eigen plekje.";
        }
        else if (model.StartsWith("ridder", StringComparison.Ordinal) || model.StartsWith("rb-", StringComparison.Ordinal))
        {
            slot.Role = "kasteelbewoner";
            slot.Reason = "Mijn post hoort bij het kasteel. Vanaf hier kijk ik uit over de burcht.";
        }
        else
        {
            // A slot with at least one corner counts as a visitor who looks around; a null or
            // empty Corners array gives the plain visitor role.
            slot.Role = slot.Of.Corners is null || slot.Of.Corners.Length == 0 ? "bezoeker" : "rondkijkende bezoeker";
            slot.Reason = ResidentVisitReason(slot, model);
        }
    }

    /// <summary>
    /// Model prefixes pick the area first. Otherwise the area comes from the atlas at the home
    /// position, so the ids "bergdorp" and "stadsstrand" can only come from the atlas. An unknown
    /// area or a null id gets the station-based default text.
    /// </summary>
    private static string ResidentVisitReason(ResidentSlot slot, string model)
    {
        var areaId = model switch
        {
            _ when model.StartsWith("tover-", StringComparison.Ordinal) => "toverwereld",
            _ when model.StartsWith("ninjago-", StringComparison.Ordinal) => "ninjago",
            _ when model.StartsWith("winter-", StringComparison.Ordinal) => "winterdorp",
            _ when model.StartsWith("strand-", StringComparison.Ordinal) => "strandresort",
            _ when model.StartsWith("indy-", StringComparison.Ordinal) => "avonturenkloof",
            _ => BrickWorldAtlas.AreaAtLocal(slot.Home.X - BrickRealTownPlan.OriginX, slot.Home.Z - BrickRealTownPlan.OriginZ)?.Id
        };

        // Chooses one of three texts per area. Example: building 4 and figure 2 give phase 0. A
        // negative sum gives a negative phase, which matches none of 0 and 1 and falls to the
        // third text.
        var phase = (slot.Building + slot.Figure) % 3;
        return areaId switch
        {
            "toverwereld" => phase switch { 0 => "Ik ben gek op de oude torens en de kleine toverwinkels van de Toverwereld. Hier neem ik de tijd om de bouwdetails te bekijken.", 1 => "Voor mij zit de magie van de Toverwereld in de verborgen hoekjes. Ik blijf hier even om rustig rond te kijken.", _ => "Ik kom graag naar de Toverwereld vanwege de bijzondere gebouwen. Iedere gevel heeft weer andere details." },
            "ninjago" => phase switch { 0 => "In Ninjago City vind ik vooral de vele lagen van de gebouwen mooi. Ik neem graag de tijd voor de kleine details.", 1 => "Ik kom naar Ninjago City voor de grachten en de rode bruggen. Hier geniet ik van de sfeer van de wijk.", _ => "De winkels en torens maken Ninjago City voor mij bijzonder. Ik blijf hier graag even om de omgeving in me op te nemen." },
            "winterdorp" or "bergdorp" => phase switch { 0 => "Ik kom voor de lichtjes en de winterse sfeer van het Winterdorp. Hier neem ik een rustig moment tussen de sneeuw en de huisjes.", 1 => "De besneeuwde daken zijn mijn favoriete deel van het Winterdorp. Ik vind het fijn om hier even te blijven.", _ => "Voor mij hoort een rustig bezoek aan het Winterdorp bij de winter. Ik geniet hier van de sneeuw en de versieringen." },
            "stadsstrand" or "strandresort" => phase switch { 0 => "Ik ben hier voor een ontspannen dag aan het strand. Vanaf deze plek geniet ik van de vakantiesfeer.", 1 => "Aan het strand hoef ik even nergens haast mee te maken. Dit is mijn plekje om rustig van de kust te genieten.", _ => "Het strand is mijn favoriete plek voor een dagje uit. Vandaag neem ik hier uitgebreid de tijd voor de omgeving." },
            "avonturenkloof" => phase switch { 0 => "De oude bouwwerken in de Avonturenkloof maken me nieuwsgierig. Ik probeer te bedenken hoe deze plek er vroeger uitzag.", 1 => "Ik kom naar de Avonturenkloof omdat ik van archeologie houd. De kleine details aan de oude gebouwen interesseren me het meest.", _ => "Voor mij zit het avontuur in de raadsels van de Avonturenkloof. Ik neem hier rustig de tijd om de omgeving te bekijken." },
            _ => "Ik bezoek " + slot.Station + ". Ik neem graag de tijd om de details van deze plek te bekijken."
        };
    }

    /// <summary>
    /// Returns false when there is no PartWorld, when the layout version is below 9, when the
    /// building or vehicle index is out of range, when there is no vehicle table, or for kind 6 or
    /// a driver seat style of 255. The defaults describe a driver waiting at the parked vehicle's
    /// home pose. Live traffic then overrides them in this priority: waiting on the pavement, a
    /// shop visit, a visitor piloting, a fire brigade run, then free driving. Traffic that is taken
    /// or parked without any of these keeps the parked texts but uses the live position.
    /// </summary>
    public bool TryGetTownDriverPurpose(int building, int vehicle, out RealTownResidentPurpose purpose)
    {
        purpose = default!;
        if (PartWorld is null || PartsLayoutVersion < 9) return false;
        var buildings = BrickRealTownPlan.Buildings;
        if (building < 0 || building >= buildings.Length || RealTownTrafficVehicles is null
            || !RealTownTrafficVehicles.TryGetValue(buildings[building].Model, out var vehicles)
            || vehicle < 0 || vehicle >= vehicles.Length) return false;
        var metadata = vehicles[vehicle];
        if (metadata.Kind == 6 || metadata.DriverSeat?.Style == 255) return false;
        // Has to run before _traffic is scanned, so that the traffic list exists for this lookup.
        EnsureRealTownTraffic();
        TownTraffic? traffic = null;
        foreach (var active in _traffic)
        {
            if (active.Building != building || active.Vehicle != vehicle) continue;
            traffic = active;
            break;
        }
        // A parked vehicle that is not a rider vehicle has no driver to describe unless live
        // traffic for it is on the move.
        if (metadata.Parked && !metadata.Rider && (traffic is null || traffic.Parked)) return false;
        // Adding 97 to the vehicle index makes driver n hash differently from resident figure n of
        // the same building.
        var name = ResidentName(building, vehicle + 97);
        var role = metadata.Kind switch
        {
            1 => "fietser", 4 => "buschauffeur", 2 => "piloot",
            3 => "helikopterpiloot", 5 => "schipper",
            7 => "ruiter", _ => "bestuurder"
        };
        var home = RealTownVehicleHomePose(building, metadata);
        // The home pose's Centre is a Vector2 whose Y holds the world Z, while Floor supplies the
        // height.
        var feet = new Vector3(home.Centre.X, home.Floor, home.Centre.Y);
        var destination = feet;
        var station = ResidentStation(buildings[building].Model, feet);
        var state = "wacht bij het geparkeerde voertuig";
        var task = "Hier staat mijn voertuig. Dit is de vaste plek waar het bij deze buurt hoort.";
        var reason = "Ik blijf bij deze parkeerplek; je kunt het voertuig met X gebruiken.";
        bool walking = false, waitingAtStop = true;
        if (traffic is not null)
        {
            feet = new Vector3(traffic.Centre.X, traffic.Y, traffic.Centre.Y);
            destination = feet;
            if (traffic.HasWaiting)
            {
                feet = traffic.Waiting; destination = feet;
                station = "deze plek op de stoep"; state = "wacht op het voertuig";
                task = "Een bezoeker gebruikt mijn voertuig. Ik wacht hier op de stoep.";
                reason = "Als het voertuig vrij is en er niemand meer dichtbij staat, neem ik mijn route weer over.";
            }
            else if (_visits.TryGetValue(traffic, out var visit) && visit.State != Visit.None)
            {
                // Door packs the building index as Door / 1024; for example, Door 5130 gives
                // building 5. An index outside the plan falls back to the generic shop text.
                var storeBuilding = visit.Stop.Door / 1024;
                station = storeBuilding >= 0 && storeBuilding < buildings.Length ? ResidentStation(buildings[storeBuilding].Model, visit.Stop.Inside) : "de winkel";
                // While walking back from the door, the target is the vehicle seat; in every other
                // visit state it is the shop interior.
                destination = visit.State == Visit.FromDoor ? visit.Seat : visit.Stop.Inside;
                if (visit.State == Visit.FromDoor) station = "het voertuig bij " + station;
                // Only while walking to or from the door does the driver stand at the walker
                // position; while stopping or inside, the vehicle position is kept.
                if (visit.State == Visit.ToDoor || visit.State == Visit.FromDoor) feet = visit.Walker;
                state = visit.State switch
                {
                    Visit.Stopping => "stopt voor een winkelbezoek", Visit.ToDoor => "loopt naar de winkeldeur",
                    Visit.Inside => "is in de winkel", _ => "loopt terug naar het voertuig"
                };
                task = "Ik bezoek " + station + ". Daarvoor zet ik mijn voertuig aan de kant en ga ik door de deur naar binnen.";
                reason = "Na mijn bezoek loop ik terug naar mijn voertuig en vervolg ik dezelfde route.";
                walking = visit.State == Visit.ToDoor || visit.State == Visit.FromDoor;
                waitingAtStop = visit.State == Visit.Inside;
            }
            else if (traffic.Pilot > 0)
            {
                state = "laat een bezoeker rijden"; task = "Een bezoeker zit nu aan het stuur.";
                reason = "Je kunt uitstappen als het voertuig stilstaat.";
            }
            else if (traffic.Brigade)
            {
                state = "is onderweg voor een brandmelding";
                station = "de brandmelding";
                task = "Ik hoor bij de brandweer en help bij de melding.";
                reason = "Als de inzet klaar is, kan de brandweer weer terug naar de kazerne.";
                // Counts as moving when the speed magnitude is above 0.05, in either direction.
                walking = Math.Abs(traffic.Speed) > 0.05f; waitingAtStop = false;
            }
            else if (!traffic.Taken && !traffic.Parked)
            {
                walking = Math.Abs(traffic.Speed) > 0.05f; waitingAtStop = false;
                // A non-negative Air marks an aircraft. Value 2 flies from the airport and targets
                // the stand; other values index AirRoutes, and an index past the table leaves the
                // destination at the current position.
                if (traffic.Air >= 0)
                {
                    station = traffic.Air == 2 ? "de luchthaven" : "het luchtcircuit";
                    state = traffic.Air == 2 && traffic.Hold > 0 ? "wacht op de luchthaven" : "vliegt een vaste route";
                    if (traffic.Air == 2)
                    {
                        destination = new Vector3(BrickRealTownPlan.OriginX + StandX, RunwayY, BrickRealTownPlan.OriginZ + StandZ);
                    }
                    else if (traffic.Air < AirRoutes.Length)
                    {
                        var (routeCentreX, routeCentreZ, routeRadius, routeAltitude, routeAngle) = AirRoutes[traffic.Air];
                        // Distance is converted to an angle on the circle; adding
                        // 20 aims the destination a little ahead along the route.
                        var angle = (traffic.Distance + 20f) / routeRadius;
                        // Example: Distance 80 on a route of radius 50 gives an angle of 2 rad, so
                        // the target is the route centre plus (cos 2, sin 2) * 50, at height 41
                        // plus the route altitude.
                        destination = new Vector3(BrickRealTownPlan.OriginX + routeCentreX + MathF.Cos(angle) * routeRadius,
                            41f + routeAltitude, BrickRealTownPlan.OriginZ + routeCentreZ + MathF.Sin(angle) * routeRadius);
                    }
                    task = traffic.Air == 2 ? "Ik maak de rondvlucht vanaf de luchthaven en kom daar weer terug." : "Ik volg mijn vliegcircuit boven de stad.";
                    reason = "Mijn vlucht volgt het vaste circuit; ik ga niet dwars door de gebouwen.";
                }
                else
                {
                    // Looks 12 units ahead on the same street and lane. RealTownLoopPose gives
                    // town-local X/Z, so the plan origin is added, and the vehicle's own height is
                    // kept.
                    var (target, _) = RealTownLoopPose(traffic.Street, traffic.Lane, (float)traffic.Distance + 12f);
                    destination = new Vector3(BrickRealTownPlan.OriginX + target.X, traffic.Y, BrickRealTownPlan.OriginZ + target.Y);
                    station = traffic.Boat ? "de volgende bocht van de vaarroute" : "de volgende bocht van de straat";
                    // A ground vehicle at or below the speed threshold is reported as waiting for
                    // the road to clear.
                    state = walking ? (traffic.Boat ? "vaart een ronde" : metadata.Kind == 1 ? "fietst een ronde" : "rijdt een ronde") : "wacht tot de weg vrij is";
                    task = traffic.Boat ? "Ik volg de vaarroute over het water." : "Ik volg de straat, houd rechts en wacht voor wie voor me staat.";
                    reason = traffic.Boat ? "Na de bocht vaar ik verder over dezelfde waterroute." : "Na de bocht gaat mijn ronde verder over dezelfde straten.";
                }
            }
        }
        purpose = new(building, -1, vehicle, name, role, state, station,
                      task, reason, feet, destination, walking, waitingAtStop);
        return true;
    }

    /// <summary>
    /// The bounds are inclusive: at least 8 bytes and at most MaximumRealTownResidentBytes.
    /// </summary>
    public static bool RealTownResidentSizeAccepted(long bytes)
        => bytes is >= 8 and <= MaximumRealTownResidentBytes;
    public static bool RealTownResidentsInstalled => _residentModels is not null;
    public static IReadOnlyDictionary<string, RealTownResident[]>? RealTownModelResidents => _residentModels;
    /// <summary>
    /// The stream is parsed completely before the assignment. If parsing throws, the previous table
    /// and the install counter stay unchanged.
    /// </summary>
    public static void InstallRealTownResidents(System.IO.Stream stream)
    {
        _residentModels = ReadRealTownResidents(stream);
        _residentInstall++;
    }

    /// <summary>
    /// Copies the stream into memory in 8 KB chunks and stops as soon as the running total passes
    /// the maximum, so oversized input is never fully buffered. Then it parses: a header, up to
    /// 10000 models, each with a UTF-8 id and its residents. Every count, index, flag and
    /// coordinate is range-checked, and the input must be used up exactly. Running out of data is
    /// reported as truncated metadata.
    /// </summary>
    public static Dictionary<string, RealTownResident[]> ReadRealTownResidents(
        System.IO.Stream stream)
    {
        using var ms = new System.IO.MemoryStream();
        var chunk = new byte[8192];
        long total = 0;
        int count;
        while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            total += count;
            if (total > MaximumRealTownResidentBytes)
                throw new System.IO.InvalidDataException(
                    "Resident metadata exceeds its bound.");
            ms.Write(chunk, 0, count);
        }
        // This also rejects inputs shorter than 8 bytes.
        if (!RealTownResidentSizeAccepted(total))
            throw new System.IO.InvalidDataException(
                "Resident metadata size is invalid.");
        ms.Position = 0;
        try
        {
            // Passing true for leaveOpen stops disposal of the reader from closing ms, which is
            // disposed by its own using.
            using var reader = new System.IO.BinaryReader(ms,
                System.Text.Encoding.UTF8, true);
            // Rejects values above the limit before the cast, so the returned int is never
            // negative.
            int Count(int limit)
            {
                var value = reader.ReadUInt32();
                if (value > limit) throw new System.IO.InvalidDataException(
                    "Resident count is out of range.");
                return (int)value;
            }
            int Index()
            {
                var value = reader.ReadUInt32();
                if (value > 1_000_000U) throw new System.IO.InvalidDataException(
                    "Resident part index is out of range.");
                return (int)value;
            }
            // Rejects NaN, infinities and any magnitude above 100000.
            float F()
            {
                var value = reader.ReadSingle();
                if (!float.IsFinite(value) || MathF.Abs(value) > 100_000f)
                    throw new System.IO.InvalidDataException(
                        "Resident coordinate is invalid.");
                return value;
            }
            // C# evaluates arguments left to right, so the three floats are read as X, Y, Z in
            // that order.
            Vector3 V() => new(F(), F(), F());
            // Reads a count and then that many indices into the set; a repeated index is stored
            // once.
            void Indices(int limit, HashSet<int> parts)
            {
                for (int n = Count(limit), j = 0; j < n; j++)
                    parts.Add(Index());
            }
            var magic = reader.ReadUInt32();
            // The third header value turns on both attachment lists and stories, the second turns
            // on stories only, and the first turns on neither.
            var attachments = magic == 0x33465446u;
            var stories = attachments || magic == 0x32465446u;
            if (magic != 0x31465446u && !stories)
                throw new System.IO.InvalidDataException(
                    "Not FTF1/FTF2/FTF3 resident metadata.");
            int modelCount = Count(10000), seen = 0;
            Dictionary<string, RealTownResident[]> models = new(StringComparer.Ordinal);
            for (int model = 0; model < modelCount; model++)
            {
                int length = reader.ReadUInt16();
                if (length is < 1 or > 512)
                    throw new System.IO.InvalidDataException(
                        "Resident model id is invalid.");
                // ReadBytes returns a shorter array at the end of the stream instead of throwing,
                // hence the explicit length check.
                byte[] idBytes = reader.ReadBytes(length);
                if (idBytes.Length != length)
                    throw new System.IO.EndOfStreamException();
                string modelId = System.Text.Encoding.UTF8.GetString(idBytes);
                int xmlResidents = Count(1024);
                // The total is counted across all models. Example: 19 full models hold 19456
                // residents, and a twentieth with 1024 reaches 20480, which is rejected.
                seen += xmlResidents;
                if (seen > 20_000)
                    throw new System.IO.InvalidDataException(
                        "Too many residents.");
                var residents = new RealTownResident[xmlResidents];
                for (int resident = 0; resident < xmlResidents; resident++)
                {
                    int part = Index();
                    var flags = reader.ReadByte();
                    // Only the low four bits may be set. Bit 2 marks a walk, and is read only in
                    // the story formats; in the first format it passes this check but no walk data
                    // is read.
                    if ((flags & ~0b1111) != 0)
                        throw new System.IO.InvalidDataException(
                            "Resident flags are invalid.");
                    // The set collects the primary part and every index read later for this
                    // resident. Duplicates collapse, and HashSet does not define the order that
                    // CopyTo produces.
                    var parts = new HashSet<int> { part };
                    var groups = new Vector3[5];
                    var counts = new int[5];
                    // Each of the five groups holds an anchor vector followed by a list of at most
                    // 256 part indices.
                    for (int group = 0; group < 5; group++)
                    {
                        groups[group] = V();
                        counts[group] = Count(256);
                        for (int j = 0; j < counts[group]; j++)
                            parts.Add(Index());
                    }
                    // The hip comes from the group 3 anchor if that group has parts, otherwise
                    // from group 4, otherwise 0.60 below the group 0 anchor. Example: group 0 at y
                    // 2.0 with groups 3 and 4 empty gives a hip at y 1.4 and a default lift at y
                    // 0.6.
                    var hip = counts[3] > 0 ? groups[3]
                        : counts[4] > 0 ? groups[4]
                        : groups[0] - Vector3.UnitY * 0.60f;
                    var lift = hip - Vector3.UnitY * 0.80f;
                    Vector2[]? tile = null;
                    if (stories && (flags & 0b100) != 0)
                    {
                        lift = V();
                        // At most 8 points, which matches the 8-corner limit of
                        // RealTownResidentStrollPose.
                        int points = reader.ReadByte();
                        if (points > 8)
                            throw new System.IO.InvalidDataException(
                                "Resident walk is too long.");
                        tile = new Vector2[points];
                        for (int p = 0; p < points; p++)
                        {
                            tile[p] = new Vector2(F(), F());
                            // A squared length above 1024 means a point farther than 32 units from
                            // the station.
                            if (tile[p].LengthSquared() > 1024f)
                                throw new System.IO.InvalidDataException(
                                    "Resident walk leaves its local station.");
                        }
                        Indices(1024, parts);
                    }
                    if (attachments)
                        Indices(1024, parts);
                    int[] ids = new int[parts.Count];
                    parts.CopyTo(ids);
                    // Flag bits 1, 3 and 0 are passed in that order. Groups 1 or 2 with parts give
                    // a story rig, and groups 3 or 4 with parts allow sitting.
                    residents[resident] = new RealTownResident(
                        part, lift, tile, (flags & 0b10) != 0, (flags & 0b1000) != 0, (flags & 0b1) != 0)
                    { Instances = ids, HasStoryRig = counts[1] > 0 || counts[2] > 0,
                      Hip = hip, CanSit = counts[3] > 0 || counts[4] > 0 };
                }
                // Model ids are compared ordinally, and a repeated id rejects the whole input.
                if (!models.TryAdd(modelId, residents))
                    throw new System.IO.InvalidDataException(
                        "Duplicate resident model.");
            }
            if (ms.Position != ms.Length)
                throw new System.IO.InvalidDataException(
                    "Trailing resident metadata.");
            return models;
        }
        catch (System.IO.EndOfStreamException e)
        {
            throw new System.IO.InvalidDataException(
                "Truncated resident metadata.", e);
        }
    }

    /// <summary>
    /// Example: building 2 and figure 5 give (2*37 + 5) % 997 = 79. Non-negative inputs stay within
    /// 0 to 996; negative ones can give a negative phase.
    /// </summary>
    public static int RealTownResidentPhase(int building, int figure)
        => (building % 997 * 37 + figure) % 997;
    public double RealTownResidentClock => _lifeClock;

    /// <summary>
    /// The route is home at the local origin, then each corner, then back home; positions are
    /// relative to home. The walking speed is 0.75 units per second, with a 3 second pause at home
    /// on each lap, and figure*7.31 shifts figures out of step. Example: corners (3,0) and (3,4)
    /// give legs of 3, 4 and 5, so a lap lasts 12/0.75 + 3 = 19 s.
    /// </summary>
    public static (Vector2 Position, float Yaw, bool Moving) RealTownResidentStrollPose(
        int figure, Vector2[]? corners, float homeYaw, double seconds)
    {
        static double Length(Vector2 a, Vector2 b) => Math.Sqrt(
            (b.X - (double)a.X) * (b.X - (double)a.X)
            + (b.Y - (double)a.Y) * (b.Y - (double)a.Y));
        static double Wrap(double angle)
        {
            while (angle > Math.PI) angle -= Math.Tau;
            while (angle < -Math.PI) angle += Math.Tau;
            return angle;
        }
        // Null, empty or over-long corner lists and non-finite time give the home pose, not
        // moving.
        if (corners is null || corners.Length == 0 || corners.Length > 8
            || !double.IsFinite(seconds))
        {
            return (default, homeYaw, false);
        }
        int count = corners.Length + 1;
        // Nine slots are enough for home plus the maximum of 8 corners.
        Span<Vector2> route = stackalloc Vector2[9];
        route[0] = default;
        for (int i = 0; i < corners.Length; i++) route[i + 1] = corners[i];
        double cycle = 0;
        for (int i = 0; i < count; i++) cycle += Length(route[i], route[(i + 1) % count]);
        cycle = cycle / 0.75 + 3.0;
        var phase = (seconds + figure * 7.31) % cycle;
        // C# remainder keeps the sign of the dividend, so negative clock values are wrapped into
        // the cycle here.
        if (phase < 0) phase += cycle;
        // A deterministic pause at home before following the route.
        if (phase < 3.0) return (default, homeYaw, false);
        var remaining = (phase - 3.0) * 0.75;
        for (int i = 0; i < count; i++)
        {
            var from = route[i]; var to = route[(i + 1) % count];
            var length = Length(from, to);
            // The final leg is never skipped, and the clamp below keeps any rounding leftover at
            // the end of that leg.
            if (remaining > length && i < count - 1) { remaining -= length; continue; }
            remaining = Math.Min(remaining, length);
            // A leg of near-zero length gets the direction +Z, which gives a yaw of 0.
            var dx = length > 1e-5 ? (to.X - from.X) / length : 0;
            var dz = length > 1e-5 ? (to.Y - from.Y) / length : 1;
            var yaw = Math.Atan2(dx, dz);
            // Within 0.30 of a leg's end, the yaw turns toward the next leg, reaching half the
            // corner angle at the corner. Within 0.30 of a leg's start, it still leans half back
            // toward the previous leg, so the turn is continuous across the corner. Example: at
            // time 7 for figure 0 in the route above, the walker is at (3,0) facing +X, and the
            // yaw becomes PI/4, halfway to +Z.
            if (length - remaining < 0.30)
            {
                var next = route[(i + 2) % count];
                var nx = next.X - (double)to.X;
                var nz = next.Y - (double)to.Y;
                if (nx * nx + nz * nz > 1e-8)
                {
                    // Wrap picks the shorter way round, so the blend never spins through more than
                    // half a turn.
                    yaw += Wrap(Math.Atan2(nx, nz) - yaw)
                        * (0.30 - (length - remaining)) / 0.60;
                }
            }
            else if (remaining < 0.30)
            {
                var prev = route[(i + count - 1) % count];
                var px = from.X - (double)prev.X;
                var pz = from.Y - (double)prev.Y;
                if (px * px + pz * pz > 1e-8)
                {
                    yaw += Wrap(Math.Atan2(px, pz) - yaw) * (0.30 - remaining) / 0.60;
                }
            }
            return (new Vector2((float)(from.X + dx * remaining),
                                (float)(from.Y + dz * remaining)),
                    (float)yaw, true);
        }
        return (default, homeYaw, false);
    }
    /// <summary>
    /// Floors both coordinates to cell indices. X goes into the high 32 bits, and z passes through
    /// uint so that a negative z does not sign-extend over x. Example: cell (1, -1) becomes
    /// 0x00000001FFFFFFFF.
    /// </summary>
    private static long ResidentCellKey(float x, float z) =>
        ((long)(int)MathF.Floor(x / ResidentCell)) << 32
        | (uint)(int)MathF.Floor(z / ResidentCell);
}
