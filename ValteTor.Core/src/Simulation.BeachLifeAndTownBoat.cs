/*
 * Drives beach-side town life and the player's ride on a sailing town boat. Beach actors whose job
 * starts with "strand-" get chat lines chosen from a per-job list, with rain or dusk remarks
 * replacing some turns. While a boat sails, MoveTownBoatHead lets throttle and sprint-held
 * movement shift a per-player head offset in _boatHead, which TownBoatHeadOffset turns back into
 * world space along the boat's current heading. TrailTownBoatWake spawns bump puffs, stern foam
 * and bow-side spray from per-player distance accumulators. FinishUnicornCafePartLoad drops the
 * café's entries from the removed-part list unless the revision flag is set.
 */
using System;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>A beach-goer's chat line: weather and dusk remarks on every
    /// third line, otherwise a pick from the lines for their job.</summary>
    private string StrandLifeLine(TownLifeActor actor, int line, int local)
    {
        // Returns null for any actor whose job lacks the "strand-" prefix, so only beach jobs get
        // these lines.
        if (!actor.Job.StartsWith("strand-", StringComparison.Ordinal)) return null;
        if (line % 3 == 1)
        {
            // Rain is checked before dusk, so a rainy evening gives the rain remark.
            if (Weather.State == ValteTor.Core.Weather.Kind.Rain)
                return "Oei, regen! Snel onder de parasol... of gewoon lekker doorzwemmen, nat ben je toch al!";
            // The fractional part of Time.Day is the time of day; for example Day 3.8 gives 0.8,
            // which is past the 0.72 dusk threshold.
            if (Time.Day - MathF.Floor(Time.Day) > 0.72f)
                return "Kijk, de zon zakt in de zee. En de vuurtoren gaat zo aan!";
        }
        // Unknown beach jobs get a single generic greeting, so lines is never empty and the modulo
        // below never divides by zero.
        string[] lines = actor.Job switch
        {
            "strand-ijs" => new[]
            {
                "Mmm, een aardbeienijsje! Snel opeten, anders smelt hij in de zon.",
                "Bij het kraampje met IJS erop krijg je ook een ijsje. Of bij Mario op het plein bij het waterpark!",
                "Ik heb al twee ijsjes gehad vandaag. Op vakantie mag dat!",
            },
            "strand-wandelen" => new[]
            {
                "Wat een heerlijk zeebriesje, hè? Ik loop elke dag over de boulevard.",
                "Vroeger bouwde ik hier ook zandkastelen. Nu kijk ik naar de kleinkinderen!",
                "Heb je de vuurtoren al gezien? Rood en wit, net een zuurstok!",
                "Op de pier zitten de vissers. Soms vangen ze een heel grote vis!",
            },
            "strand-zandkastelen" => new[]
            {
                "Ik ga het grootste zandkasteel van de wereld bouwen! Help je mee? Bij de bordjes ZANDKASTEEL!",
                "Met mijn emmertje maak ik torens. En met water uit de zee een gracht!",
                "Pas op voor de golven, die spoelen je kasteel weg!",
            },
            "strand-jog" => new[]
            {
                "Ik ren elke ochtend van de vuurtoren naar het hotel en terug. Puf puf!",
                "Rennen op de boulevard, met uitzicht op zee. Heerlijk!",
            },
            "strand-vissen" => new[]
            {
                "Sst... niet zo hard, anders schrikken de vissen! Ik heb er al drie gevangen.",
                "Aan het eind van de pier halen ze verse kibbeling. Mmm!",
                "Ik gooi ze altijd weer terug in de zee. Dag visje, zwem maar lekker!",
            },
            "strand-pier" => new[]
            {
                "De pier is zo lang! Helemaal tot ver in de zee.",
                "Kijk, daar varen de waterscooters! Brrrm!",
                "Van de pier kun je de dolfijnen soms zien springen. Echt waar!",
            },
            "strand-surf" => new[]
            {
                "Ik ga surfen! Wil je ook leren? Bij de surfschool krijg je les.",
                "Hang loose! Vandaag zijn de golven perfect.",
            },
            "strand-bal" => new[]
            {
                "Vang! Haha, je mag mijn strandbal wel even hebben.",
                "Zullen we volleyballen? Bij het net spelen ze een wedstrijd!",
            },
            "strand-schelpen" => new[]
            {
                "Ik zoek schelpen! Ik heb al een hele emmer vol. Kijk, een roze!",
                "Bij het water bij het bordje SCHELPEN liggen de mooiste.",
            },
            "strand-papa" => new[]
            {
                "Hebben jullie allemaal zonnebrandcrème op? Anders word je zo rood als een kreeft!",
                "Ik ga zo een windscherm opzetten. En dan lekker een boek lezen.",
                "Straks gaan we naar het waterpark. De gele glijbaan gaat in een spiraal!",
            },
            "strand-glijbaan" => new[]
            {
                "De turboglijbaan is zóóó snel! Je vliegt bijna!",
                "De gele glijbaan draait wel tweeënhalf rondje. Daarna PLONS!",
                "Druk X bij de glijbaan, dan stap je in een band. De lopende band trekt je omhoog!",
                "In de luie rivier dobber je in een zwemband rond het eiland.",
            },
            "strand-vakantie" => new[]
            {
                "Wij logeren in het vakantiehuisje met het zwembad! Mag ik straks weer zwemmen?",
                "In de speeltuin hier achter is een glijbaan. Een gewone, zonder water.",
            },
            "strand-hotelgast" => new[]
            {
                "Ik kom net aan! Waar is mijn hotel? O ja, de Strandtoren, met de lift naar het dak.",
                "Twee weken vakantie aan zee. Eerst mijn koffer uitpakken!",
            },
            "strand-badmeester" => new[]
            {
                "Ik ben badmeester Kees. Ik let op iedereen in het water!",
                "Zwem niet te ver weg, en blijf in de buurt van de anderen.",
                "Als je hulp nodig hebt, zwaai dan met je armen. Dan kom ik eraan!",
            },
            "strand-zonnen" => new[]
            {
                "Heerlijk, in het zonnetje liggen. Zzz...",
                "Ik lees een boek over een zeemeermin. Spannend!",
                "Vergeet niet te drinken, hoor. Het is warm vandaag!",
            },
            "strand-zwemmen" => new[]
            {
                "Kom erin, het water is lekker! Een beetje koud in het begin...",
                "Kijk, ik kan al op mijn rug drijven!",
                "Wie het eerst bij de pier is! Klaar... af!",
            },
            "strand-golfslagbad" => new[]
            {
                "Daar komt weer een golf! Woesh!",
                "In het golfslagbad lijkt het net de echte zee!",
            },
            "strand-ijsverkoper" => new[]
            {
                "Ijsjes! Wie wil er een ijsje?",
            },
            "strand-zandkasteel" => new[]
            {
                "Dit wordt een kasteel voor een prinses. Met vier torens!",
                "Help je mee? Druk X bij het bordje ZANDKASTEEL.",
            },
            "strand-surfles" => new[]
            {
                "Hoi, ik ben surfleraar Dewi! Eerst oefenen we op het zand: liggen, peddelen... opstaan!",
                "Bij de surfschool liggen de planken klaar. Kies maar een mooie kleur!",
            },
            "strand-volleybal" => new[]
            {
                "Bal! Bal! Mijn bal! Yes, punt voor ons!",
                "Doe je mee? We spelen tot elf punten.",
            },
            "strand-havenmeester" => new[]
            {
                "Ik ben de havenmeester. Druk X bij een waterscooter of een boot om zelf te varen!",
                "De waterscooters varen rondjes in de baai. Spring maar achterop!",
                "Bij storm blijven alle boten in de haven. Vandaag is het mooi weer!",
            },
            "strand-zwemles" => new[]
            {
                "Armen rond, benen breed... en sluiten! Goed zo, je zwemt!",
                "Na de zwemles krijg je een diploma met een eendje erop.",
            },
            _ => new[] { "Hoi! Fijne dag aan het strand!" },
        };
        return lines[(line + actor.Name.Length) % lines.Length];
    }

    /// <summary>
    /// Moves the player's viewpoint on a sailing town boat from the cockpit: throttle raises or
    /// lowers it, and with sprint held the movement stick slides it across and along the hull. It
    /// acts only when all four lookups succeed.
    /// </summary>
    private void MoveTownBoatHead(int local, ref FrameInput frame, float dt)
    {
        if (!TownVehicleCockpitFor(local) ||
            !World.TryGetSailingRealTownBoat(local, out var f) ||
            !World.TryGetRealTownVehicleSeat(local, out _, out var seat, out var forward) ||
            !World.TryGetDrivenRealTownVehicle(local, out var body, out _, out var deckY, out _))
            return;
        // Throttle becomes a vertical push clamped to [-1, 1]; NaN or infinity counts as zero.
        Vector3 push = new(0f, float.IsFinite(frame.Throttle)
            ? Math.Clamp(frame.Throttle, -1f, 1f) : 0f, 0f);
        // Because frame is passed by ref, zeroing the throttle here also clears it in the caller's
        // frame.
        frame.Throttle = 0f;
        // Sprint works as a modifier: while it is held, MoveS becomes sideways and MoveF forward
        // head motion, and both axes and Sprint are cleared from the frame.
        if (frame.Sprint)
        {
            push.X = frame.MoveS;
            push.Z = frame.MoveF;
            frame.MoveS = frame.MoveF = 0f;
            frame.Sprint = false;
        }
        // With no input, the stored offset stays exactly as it was, including its earlier clamps.
        if (push == Vector3.Zero) return;
        // This is the same right axis TownBoatHeadOffset uses, so head.X means across the boat and
        // head.Z means ahead.
        Vector3 right = new(forward.Z, 0f, -forward.X);
        // mount is the seat's offset from the hull centre; ahead and across express it on the
        // boat's axes so the limits below are measured from the hull centre.
        Vector3 mount = seat - body;
        float ahead = Vector3.Dot(mount, forward), across = Vector3.Dot(mount, right);
        ref var head = ref _boatHead[local];
        // Full input moves the head 2 units per second on that axis.
        head += push * 2f * dt;
        // Keeps seat plus head within the half-width plus 0.5 on each side. Example: HalfWidth 2
        // and across 0.5 give X in [-3, 2].
        head.X = Math.Clamp(head.X,
            -f.HalfWidth - 0.5f - across, f.HalfWidth + 0.5f - across);
        // Applies the same limit lengthwise, using HalfLength and the seat's ahead offset.
        head.Z = Math.Clamp(head.Z,
            -f.HalfLength - 0.5f - ahead, f.HalfLength + 0.5f - ahead);
        // Keeps mount.Y + head.Y at most deckY + 1.5. The head may drop to world height 35.4, but
        // never below the seat when the seat is already lower.
        head.Y = Math.Clamp(head.Y,
            Math.Min(0f, 35.4f - seat.Y), deckY + 1.5f - mount.Y);
    }

    /// <summary>
    /// Converts the stored boat-frame offset to world space on every call, so the viewpoint turns
    /// with the boat; right ignores forward.Y.
    /// </summary>
    private Vector3 TownBoatHeadOffset(int local, Vector3 forward)
    {
        var head = _boatHead[local];
        Vector3 right = new(forward.Z, 0f, -forward.X);
        return right * head.X + Vector3.UnitY * head.Y + forward * head.Z;
    }

    /// <summary>One wake per boat: a foam trail behind the stern and, at
    /// speed, a wider spray further along the hull. Each boat keeps its own
    /// timers; nothing happens for a boat that isn't sailing.</summary>
    private void TrailTownBoatWake(int local, float dt)
    {
        if (!World.TryGetSailingRealTownBoat(local, out var f)) return;
        // Fixed height at which every wake particle starts.
        const float deck = 35.05f;
        float speed = f.Velocity.Length();
        // Perpendicular to the 2D heading; it matches the 3D right axis, with 2D Y standing for
        // world Z.
        Vector2 beam = new(f.Forward.Y, -f.Forward.X);
        // The puff count is three times Bump, clamped to 3..18, and a third of that under
        // ReducedMotion. Example: Bump 2 gives 6 puffs, or 2 with reduced motion, scattered over a
        // square two half-widths across around BumpAt.
        if (f.Bump > 0f)
        {
            int puff = (int)Math.Clamp(f.Bump * 3f, 3f, 18f);
            if (ReducedMotion) puff /= 3;
            for (int i = 0; i < puff; i++)
                SpawnFx(new Vector3(f.BumpAt.X + (FxRand() - .5f) * f.HalfWidth * 2f,
                        deck, f.BumpAt.Y + (FxRand() - .5f) * f.HalfWidth * 2f),
                    new Vector3((FxRand() - .5f) * 2.4f, 1.6f + FxRand() * 2f,
                        (FxRand() - .5f) * 2.4f),
                    0.55f + FxRand() * 0.25f, 0.13f + FxRand() * 0.08f,
                    FxRand() < 0.6f ? Tile.WoolWhite : Tile.Pearl, 0f);
        }
        // Below speed 0.8 neither foam nor spray spawns, and both accumulators keep their values.
        if (speed < 0.8f) return;
        // Accumulates distance sailed; under ReducedMotion it fills three times slower, so fewer
        // particles appear.
        _boatFoam[local] += speed * dt / (ReducedMotion ? 3 : 1);
        if (_boatFoam[local] >= 0.7f)
        {
            // The remainder is carried over but capped at 0.7, so a long frame emits one pair now
            // and one on the next call rather than a burst. Example: adding 3.0 leaves min(2.3,
            // 0.7) = 0.7.
            _boatFoam[local] = MathF.Min(_boatFoam[local] - 0.7f, 0.7f);
            // Foam size grows with hull length: HalfLength 5 gives 0.2 + 0.016 * 10 = 0.36.
            float size = 0.2f + 0.016f * f.HalfLength * 2f;
            float foam = 0.25f + 0.09f * speed;
            // pod -1 and +1 put one particle on each side of the stern, 0.55 half-widths out,
            // drifting outward faster as the boat speeds up.
            for (int pod = -1; pod <= 1; pod += 2)
                SpawnFx(new Vector3(
                        f.Stern.X + beam.X * pod * f.HalfWidth * 0.55f + (FxRand() - .5f) * 0.25f, deck,
                        f.Stern.Y + beam.Y * pod * f.HalfWidth * 0.55f + (FxRand() - .5f) * 0.25f),
                    new Vector3(beam.X * pod * foam + f.Velocity.X * 0.06f, 0f,
                        beam.Y * pod * foam + f.Velocity.Y * 0.06f),
                    1.3f + FxRand() * 0.7f, size * (0.8f + FxRand() * 0.5f),
                    FxRand() < 0.8f ? Tile.WoolWhite : Tile.Pearl, lift: 11f, flat: true);
        }
        // Spray needs speed 4 and uses its own accumulator, which emits every 1.2 units.
        if (speed < 4f) return;
        _boatSpray[local] += speed * dt / (ReducedMotion ? 3 : 1);
        if (_boatSpray[local] < 1.2f) return;
        _boatSpray[local] = MathF.Min(_boatSpray[local] - 1.2f, 1.2f);
        // Starting 1.7 half-lengths ahead of the stern places the spray 85% of the hull length
        // toward the bow; higher speed throws it further out and up.
        for (int pod = -1; pod <= 1; pod += 2)
            SpawnFx(new Vector3(
                    f.Stern.X + f.Forward.X * f.HalfLength * 1.7f + beam.X * pod * f.HalfWidth * 0.6f,
                    deck + 0.1f,
                    f.Stern.Y + f.Forward.Y * f.HalfLength * 1.7f + beam.Y * pod * f.HalfWidth * 0.6f),
                new Vector3(beam.X * pod * (0.8f + 0.15f * speed) + f.Velocity.X * 0.5f,
                    1.2f + 0.18f * speed, beam.Y * pod * (0.8f + 0.15f * speed) + f.Velocity.Y * 0.5f),
                0.45f + FxRand() * 0.2f, 0.12f + FxRand() * 0.06f,
                FxRand() < 0.7f ? Tile.WoolWhite : Tile.Pearl, 0f);
    }

    /// <summary>Puts back every removed part of the unicorn café, unless the
    /// loaded save already carries the café's current revision.</summary>
    private void FinishUnicornCafePartLoad()
    {
        // A save already carrying the current café revision keeps its removed parts as loaded.
        if (_loadedUnicornCafeRevision) return;
        // The café's position in Buildings is its building number, which the part keys encode.
        int cafe = Array.FindIndex(BrickRealTownPlan.Buildings,
            b => b.Model == "vrienden-eenhoorncafe");
        // The bits of a key from 24 upward hold the building index; nothing changes when there is
        // no café or none of its parts are removed.
        if (cafe < 0 || !World.RemovedRealTownParts.Any(key => key >> 24 == cafe))
            return;
        // Reloading the list without the café's keys restores all of its parts, while removals in
        // other buildings stay.
        World.LoadRemovedRealTownParts(World.RemovedRealTownParts
            .Where(key => key >> 24 != cafe).ToArray());
    }
}
