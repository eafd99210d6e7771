/*
 * Runs the simulation's ambient "discovery" events and a few one-shot player actions. Each event
 * keeps a countdown that drops by dt on every update; when it reaches zero it is re-armed with a
 * randomized interval and the event usually spawns a particle burst through Spawn, bumps a counter
 * and may post an ambient message. The mystery box in UpdateDiscoveries and the gift drop in
 * UpdateGiftDrop share _giftFall and _giftFallVel, so a fall started by either one is moved and
 * landed by UpdateGiftDrop, which hands out resources via AddItem. Crafting takes two item ids,
 * checks them with CanCraftPair and spends them in DoCraftPair, with the output scaled by
 * WorkshopLevel's scan of nearby blocks.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Seven independent timers are checked in turn, and several can fire in the same call. The
    /// early returns also stop every countdown, so time spent in a brick-part edition or away from
    /// Earth does not bring any event closer.
    /// </summary>
    private void UpdateDiscoveries(float dt)
    {
        if (WorldEditions.UsesBrickParts(Edition))
        {
            return;
        }

        // Verstop-bezweringen alleen in de open wereld (ruimte/weddenschap kennen ze niet).
        if (World.SpaceBodyAt(Player.Position.X, Player.Position.Z) != SpaceBody.Earth)
        {
            return;
        }

        // ❓📦 MYSTERIEUZE DOOS (everyone) — valt uit de lucht met random voorwerpen.
        _mysteryBoxTimer -= dt;
        // The box only starts when no gift is already falling, because _giftFall is shared with
        // UpdateGiftDrop. While a fall is in progress this timer stays at or below zero, so the
        // box fires on the first update after the earlier gift lands.
        if (_mysteryBoxTimer <= 0f && !_giftFall.HasValue)
        {
            // For Rnd() between 0 and 1 the next box comes 240 to 420 seconds later.
            _mysteryBoxTimer = 240f + Rnd() * 180f;
            float theta = Rnd() * MathF.PI * 2f;
            float distH = 10f + Rnd() * 14f;
            // The box starts 10 to 24 blocks away horizontally, at a random angle, and 30 blocks
            // above the player.
            _giftFall = new Vector3(
                Player.Position.X + MathF.Cos(theta) * distH,
                Player.Position.Y + 30f,
                Player.Position.Z + MathF.Sin(theta) * distH);
            // The starting downward speed is 1 block per second; UpdateGiftDrop then adds the
            // acceleration.
            _giftFallVel = new Vector3(0f, -1f, 0f);
            // This counts boxes that start falling, not boxes that land.
            MysteryBoxDrops += 1;
            RecordAmbientMessage("❓📦 Een mysterieuze doos valt uit de lucht!");
        }

        // 🐦 SINGING BIRD SPARKLE — nabije vogel "zingt" met sterretjes (everyone)
        _singingBirdTimer -= dt;
        if (_singingBirdTimer <= 0f)
        {
            // The timer is re-armed to 25 to 50 seconds whether or not a bird is found.
            _singingBirdTimer = 25f + Rnd() * 25f;
            // Zoek nabijste VOGEL — 1 per burst.
            Entity? singer = null;
            // Squared distances are compared, so this limit means 30 blocks. Only horizontal
            // distance counts, because height is never read.
            float bestDist = 30f * 30f;
            foreach (Entity e in Entities)
            {
                // Birds are recognized only by the exact model name "Vogel".
                if (e.Model != null && e.Model.Name == "Vogel")
                {
                    float ddx = e.Pos.X - Player.Position.X;
                    float ddz = e.Pos.Z - Player.Position.Z;
                    float dist = ddx * ddx + ddz * ddz;
                    if (dist < bestDist) { bestDist = dist; singer = e; }
                }
            }
            if (singer != null)
            {
                // Burst sterretjes boven vogel.
                for (int i = 0; i < 10; i++)
                {
                    // Ten stars are spread evenly around a circle, each turned by up to 0.3 rad of
                    // jitter; for example, i = 5 gives an angle of π plus the jitter.
                    float angle = (i / 10f) * MathF.PI * 2f + Rnd() * 0.3f;
                    // Each star sits higher than the last, so the burst forms a rising spiral: i =
                    // 0 starts 1.3 above the bird and i = 9 starts 1.3 + 1.62 = 2.92 above it.
                    Vector3 wPos = singer.Pos + new Vector3(MathF.Cos(angle) * 0.4f, 1.3f + i * 0.18f, MathF.Sin(angle) * 0.4f);
                    Vector3 wVel = new(MathF.Cos(angle) * 0.6f, 0.7f + i * 0.05f, MathF.Sin(angle) * 0.6f);
                    // Colours cycle on i % 4: 0 is pink, 1 blue, 2 yellow and 3 purple, so i = 4
                    // is pink again.
                    Tile col = i % 4 == 0 ? Tile.WoolPink : i % 4 == 1 ? Tile.WoolBlue : i % 4 == 2 ? Tile.WoolYellow : Tile.WoolPurple;
                    Spawn(wPos, wVel, 2.2f, 0.12f, col);
                }
                // A single gold particle rises straight up above the bird's head.
                Spawn(singer.Pos + new Vector3(0f, 1.8f, 0f), new Vector3(0f, 1.2f, 0f), 2.4f, 0.18f, Tile.Gold);
                SingingBirdSparkles += 1;
                // Sparkles show for any bird in range, but a star is only given when the squared
                // distance is under 36, within 6 blocks.
                if (bestDist < 36f) { Stars += 1; LastCraft = "🎵🐦 Een zingende vogel! +1 ⭐"; }
            }
        }

        // 🍄💃 DANCING MUSHROOM BURST — rode paddenstoel vlakbij: regenboog-woolstof-stuif. (everyone)
        _dancingMushroomTimer -= dt;
        if (_dancingMushroomTimer <= 0f)
        {
            // The next scan comes 90 to 150 seconds later.
            _dancingMushroomTimer = 90f + Rnd() * 60f;
            // Scan 6 random blokken dichtbij voor rode paddenstoelen.
            for (int k = 0; k < 6; k++)
            {
                // Sample columns lie up to 11 blocks either side of the player; the int cast
                // truncates toward zero.
                int mx = (int)(Player.Position.X + (Rnd() - 0.5f) * 22f);
                int mz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 22f);
                // Only the block at the column's ground height is tested, so a mushroom is found
                // only when it sits at exactly that height.
                int my = World.GroundHeight(mx, mz);
                // The InBounds check keeps Get from reading outside the world when a sample lands
                // past the edge.
                if (World.InBounds(mx, my, mz) && World.Get(mx, my, mz) == BlockType.MushroomRed)
                {
                    Vector3 mushPos = new Vector3(mx + 0.5f, my + 0.5f, mz + 0.5f);
                    Tile[] palette = { Tile.WoolRed, Tile.WoolPink, Tile.WoolPurple, Tile.WoolYellow };
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight directions 45 degrees apart, all starting from the mushroom's
                        // centre.
                        float angle = (i / 8f) * MathF.PI * 2f;
                        Vector3 wPos = mushPos;
                        Vector3 wVel = new(MathF.Cos(angle) * 1.2f, 0.6f + Rnd() * 0.3f, MathF.Sin(angle) * 1.2f);
                        Spawn(wPos, wVel, 1.4f, 0.1f, palette[i % palette.Length]);
                    }
                    DancingMushroomBursts += 1;
                    // The break limits this to one burst per firing; if none of the six samples
                    // hits a red mushroom, nothing happens until the timer fires again.
                    break;
                }
            }
        }

        // 🌟✨ FAIRY DUST DROP — random sterren-stuif in de buurt van de speler. (everyone)
        _fairyDustTimer -= dt;
        if (_fairyDustTimer <= 0f)
        {
            // The next fairy dust comes 150 to 250 seconds later.
            _fairyDustTimer = 150f + Rnd() * 100f;
            float angle = Rnd() * MathF.PI * 2f;
            float distH = 5f + Rnd() * 8f;
            // The cloud centre is 5 to 13 blocks away horizontally and 4 to 8 blocks above the
            // player.
            Vector3 fairyPos = Player.Position + new Vector3(
                MathF.Cos(angle) * distH,
                4f + Rnd() * 4f,
                MathF.Sin(angle) * distH);
            for (int i = 0; i < 16; i++)
            {
                float a = (i / 16f) * MathF.PI * 2f;
                Vector3 wPos = fairyPos + new Vector3(MathF.Cos(a) * 0.5f, 0f, MathF.Sin(a) * 0.5f);
                Vector3 wVel = new((Rnd() - 0.5f) * 0.3f, 0.4f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.3f);
                // i % 3 == 0 holds for i = 0, 3, 6, 9, 12 and 15, so six particles are stars and
                // ten are blue wool.
                Tile stars = (i % 3 == 0) ? Tile.Star : Tile.WoolBlue;
                Spawn(wPos, wVel, 2.5f, 0.1f, stars);
            }
            FairyDustEvents += 1;
        }

        // 🌈💧 RAINBOW PUDDLE DROP — regenboog-stuif op speler met subtiele kleuren. (everyone)
        _rainbowPuddleTimer -= dt;
        if (_rainbowPuddleTimer <= 0f)
        {
            // The next puddle comes 200 to 320 seconds later.
            _rainbowPuddleTimer = 200f + Rnd() * 120f;
            float angle = Rnd() * MathF.PI * 2f;
            float distH = 6f + Rnd() * 10f;
            // The puddle is placed 0.5 above the player's own height, not at the ground height of
            // its column.
            Vector3 puddlePos = Player.Position + new Vector3(
                MathF.Cos(angle) * distH,
                0.5f,
                MathF.Sin(angle) * distH);
            Tile[] rainbow = RainbowPalette;
            // Twelve particles on a ring of radius 0.8 cycle through the palette by i % length.
            for (int i = 0; i < 12; i++)
            {
                float a = (i / 12f) * MathF.PI * 2f;
                Vector3 wPos = puddlePos + new Vector3(MathF.Cos(a) * 0.8f, 0f, MathF.Sin(a) * 0.8f);
                Vector3 wVel = new(0f, 0.05f, 0f);
                Spawn(wPos, wVel, 3.5f, 0.13f, rainbow[i % rainbow.Length]);
            }
            RainbowPuddleDrops += 1;
        }

        // 🍕✈️ FLYING PIZZA — eenmaal per ~6-10 min, vliegende rij pizza's. (everyone, zeldzaam)
        _flyingPizzaTimer -= dt;
        if (_flyingPizzaTimer <= 0f)
        {
            // The next pizza flight comes 360 to 600 seconds later, which matches the
            // six-to-ten-minute note above.
            _flyingPizzaTimer = 360f + Rnd() * 240f;
            // Richting van vliegende pizza
            float angle = Rnd() * MathF.PI * 2f;
            Vector3 dir = new(MathF.Cos(angle), 0f, MathF.Sin(angle));
            // The row starts 22 blocks behind the player along dir and 12 to 16 blocks up, then
            // flies along dir at 6 blocks per second, so it passes over the player.
            Vector3 startPos = Player.Position + new Vector3(0f, 12f + Rnd() * 4f, 0f) - dir * 22f;
            // Rij van 16 pizza's
            for (int i = 0; i < 16; i++)
            {
                // Pizzas are 1.4 apart, so the 16 of them span 21 blocks; the leading one starts
                // at −22 + 21 = −1 along dir.
                Vector3 wPos = startPos + dir * (i * 1.4f);
                Vector3 wVel = dir * 6f;
                // Mix van taart en goud
                Spawn(wPos, wVel, 2.0f, 0.3f, i % 3 == 0 ? Tile.CakeTop : Tile.Gold);
            }
            FlyingPizzaSightings += 1;
            RecordAmbientMessage("🍕✈️ Vliegende pizza spotted! (zeldzaam!)");
        }

        // 👻 GHOST FOOTPRINTS — nacht-spook-voetstappenspoor lopen naast speler. (everyone, 's nachts)
        _ghostFootprintTimer -= dt;
        if (_ghostFootprintTimer <= 0f)
        {
            // Footprints appear only when Night() is above 0.3; otherwise the timer retries after
            // 30 seconds instead of a full interval.
            if (Time.Night() > 0.3f)
            {
                _ghostFootprintTimer = 180f + Rnd() * 120f;
                float angle = Rnd() * MathF.PI * 2f;
                Vector3 dir = new(MathF.Cos(angle), 0f, MathF.Sin(angle));
                // Spoor-markeerstuif in blauw, 8 stappen
                Vector3 footstepPos = Player.Position + new Vector3(MathF.Cos(angle) * 6f, 0.1f, MathF.Sin(angle) * 6f);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 wPos = footstepPos + dir * (i * 0.6f);
                    Vector3 wVel = new(0f, 0.05f, 0f);
                    Spawn(wPos, wVel, 3.0f, 0.1f, Tile.WoolBlue);
                }
                GhostFootprints += 1;
                RecordAmbientMessage("👻 Spook-voetstappen! Wie liep daar?");
            }
            else
            {
                _ghostFootprintTimer = 30f;
            }
        }
    }

    /// <summary>
    /// Moves a helper that circles the player, shows timed hints and idle tips, and sheds star
    /// particles around itself.
    /// </summary>
    private void UpdateDiscoveryHelper(float dt)
    {
        // When the helper is off, its position and hint are set to null, but its timers and the
        // intro flag keep their values, so turning it back on resumes where it stopped.
        if (!DiscoveryHelperEnabled || !EditionRules.ShowThoughtBubbles)
        {
            DiscoveryHelperPos = null;
            DiscoveryHelperHint = null;
            return;
        }

        // _helperBob grows by 2 per second and drives both the orbit and the vertical bob.
        _helperBob += dt * 2f;
        _helperLifetime += dt;

        // Zachte cirkelbeweging rond Telvatec met een beetje op-en-neer-zweven.
        float phase = _helperBob * 0.4f;
        float circleRadius = 6f;
        float circleX = MathF.Cos(phase) * circleRadius;
        float circleZ = MathF.Sin(phase) * circleRadius;
        float bobHeight = 3.4f + MathF.Sin(_helperBob) * 0.3f;
        Vector3 targetPos = Player.Position + new Vector3(circleX, bobHeight, circleZ);

        // On the first frame the helper snaps straight to the target; after that each call closes
        // 5% of the remaining gap, so it trails its path smoothly.
        if (!DiscoveryHelperPos.HasValue)
        {
            DiscoveryHelperPos = targetPos;
        }
        else
        {
            DiscoveryHelperPos = Vector3.Lerp(DiscoveryHelperPos.Value, targetPos, 0.05f);
        }

        // Eerste hint
        if (!_helperIntroShown && _helperLifetime > 1.5f)
        {
            // The intro runs once, 1.5 seconds after the helper starts. It stays up for 12 seconds
            // and pushes the first regular hint out to 45 seconds.
            _helperIntroShown = true;
            DiscoveryHelperHint = "👋 Hoi! Ik ben Tinker — ik wijs je geheimen aan ✨";
            _discoveryHintTimer = 12f;
            _discoveryNextTimer = 45f;
            RecordAmbientMessage("🧚 " + DiscoveryHelperHint);
            DiscoveryHints += 1;
        }

        // Both countdowns run on every call, including before the intro has been shown.
        _discoveryNextTimer -= dt;
        _discoveryHintTimer -= dt;
        if (_discoveryNextTimer <= 0f)
        {
            // A new regular hint comes every 35 to 60 seconds and stays for 8 seconds.
            _discoveryNextTimer = 35f + Rnd() * 25f;
            _discoveryHintTimer = 8f;
            DiscoveryHelperHint = PickDiscoveryHint();
            DiscoveryHints += 1;
            RecordAmbientMessage("🧚 " + DiscoveryHelperHint);
        }
        // Once the display time has run out the hint is cleared; this runs every call, so a hint
        // set by any path disappears on schedule.
        if (_discoveryHintTimer <= 0f)
        {
            DiscoveryHelperHint = null;
        }

        // 💡 Tinker speelt 'tipjes' als de speler lang niks bouwt/breekt — kindjes
        // weten niet altijd wat ze moeten doen. Een tip elke minuut.
        if (BreakCount != _lastSeenBreakCount || PlaceCount != _lastSeenPlaceCount)
        {
            // Any change in either count, including from QuickBuildHouse's bulk add, stores the
            // new baseline and restarts the idle countdown.
            _lastSeenBreakCount = BreakCount;
            _lastSeenPlaceCount = PlaceCount;
            _idleTipTimer = 0f;
        }
        else
        {
            _idleTipTimer += dt;
            // A tip is shown after 60 seconds with no break or place change, and then again every
            // further 60 idle seconds.
            if (_idleTipTimer >= 60f)
            {
                _idleTipTimer = 0f;
                string[] idleTips = {
                    "💪 Probeer een blok kapot te slaan met linkermuis!",
                    "🏗 Plaats een blok met rechtermuis om iets te bouwen",
                    EditionRules.AllowOrdinaryAnimals
                        ? "🐾 Vind een dier en druk T om 'n vriendje te maken"
                        : "🧱 Ontdek de LEGO-speelplekken op de kaart en druk X bij hun gele knoppen",
                    "🎒 Open de instellingen met O voor allerlei opties",
                    "🌟 Vergeet niet sterren op de grond op te rapen",
                    "🛠 Plaats een werkbank en druk C om te combineren",
                    "🗺️ Druk op \\ voor een schatkaart — volg dan het kompas naar de schat!",
                    "🏝️ Er ligt een schat-eiland in het water — pak een boot en ga op avontuur!",
                    "🎮 Er verschijnen vanzelf MINI-SPELLETJES op de grond — volg het GROENE pijltje ernaartoe!",
                };
                // This picks one of nine tips; the modulo keeps the index inside the array even if
                // the product equals the length.
                DiscoveryHelperHint = idleTips[(int)(Rnd() * idleTips.Length) % idleTips.Length];
                // The tip stays for 10 seconds. The regular hint timer is not reset, so a regular
                // hint can replace the tip early.
                _discoveryHintTimer = 10f;
                RecordAmbientMessage("🧚 " + DiscoveryHelperHint);
                DiscoveryHints += 1;
                IdleTipsShown += 1;
            }
        }

        // Sterrenregen rond de helper; vaker als er een hint zichtbaar is.
        bool hasHint = !string.IsNullOrEmpty(DiscoveryHelperHint);
        // The chance is per call, not per second, so the particle rate follows the update rate.
        float starRate = hasHint ? 0.9f : 0.4f;
        if (Rnd() < starRate && DiscoveryHelperPos.HasValue)
        {
            // At most one particle per call. The tile is a star with chance 0.3, a cloud with 0.7
            // × 0.6 = 0.42, and white wool with 0.28.
            Spawn(
                DiscoveryHelperPos.Value + new Vector3((Rnd() - 0.5f) * 0.3f, (Rnd() - 0.5f) * 0.3f, (Rnd() - 0.5f) * 0.3f),
                new Vector3((Rnd() - 0.5f) * 0.4f, 0.2f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.4f),
                hasHint ? 1.0f : 0.6f,
                hasHint ? 0.09f : 0.06f,
                Rnd() < 0.3f ? Tile.Star : (Rnd() < 0.6f ? Tile.Cloud : Tile.WoolWhite));
        }
    }

    /// <summary>
    /// Returns one of the sixteen fixed hints at random, so the same hint can come up twice in a
    /// row.
    /// </summary>
    private string PickDiscoveryHint()
    {
        // Hints wijzen naar de geheimen die in de wereld te vinden zijn.
        string[] pool = {
            "✨ Sla wat steen kapot — soms zit er een dino-bot in!",
            "🪙 Graaf zand of aarde — misschien vind je een muntje!",
            "💎 Edelstenen kunnen een EPIC geode geven!",
            "👻 Nachts lopen er soms spook-voetstappen rond...",
            "🍕 Een vliegende pizza is heel zeldzaam — kijk omhoog!",
            "🎵 Vogels zingen — kom dichtbij voor een ster!",
            "🌈 Regenboog-plasjes verschijnen in de buurt!",
            "🦋 Vlinders houden van bloemen in je hand",
            "🐔 Een Kip dichtbij legt soms een ei voor je",
            "🐑 Tem een Schaap — die geeft wol!",
            "🦊 Tem een Vos — die brengt bloemen!",
            "⭐ 's Nachts is er een wens-ster verstopt",
            "🌺 Overdag bloeit een wensbloem ergens op gras",
            "🛸 Heel zeldzaam: 's nachts vliegt een UFO!",
            "🎁 Mysterie-doos? Loop ernaartoe als 'ie valt!",
            "🐝 Bijen zoemen — komt er een honingpot van?",
        };
        return pool[(int)(Rnd() * pool.Length) % pool.Length];
    }

    /// <summary>
    /// Either moves the active rocket or counts down to the next launch; launches are blocked while
    /// _rocketPos has a value, so only one rocket exists at a time.
    /// </summary>
    private void UpdateRocket(float dt)
    {
        if (_rocketPos.HasValue)
        {
            _rocketAge += dt;
            Vector3 pos = _rocketPos.Value;
            // The climb speed grows from 4 to 4 + 6 × 8 = 52 blocks per second, so over its
            // 8-second life the rocket rises about 32 + 192 = 224 blocks.
            float rise = 4f + _rocketAge * 6f;
            pos.Y += rise * dt;
            _rocketPos = pos;
            // Rook
            for (int i = 0; i < 3; i++)
            {
                Spawn(pos + new Vector3(0f, -0.4f, 0f),
                    new Vector3((Rnd() - 0.5f) * 1.5f, -3f - Rnd() * 2f, (Rnd() - 0.5f) * 1.5f),
                    0.6f, 0.18f, Rnd() < 0.5f ? Tile.WoolOrange : Tile.Gold);
            }
            if (Rnd() < 0.7f)
            {
                Spawn(pos + new Vector3((Rnd() - 0.5f) * 0.4f, -0.6f, (Rnd() - 0.5f) * 0.4f),
                    new Vector3(0f, -0.2f, 0f),
                    1.4f, 0.22f, Tile.Cloud);
            }
            // After 8 seconds the rocket is removed and the launch countdown resumes on later
            // calls.
            if (_rocketAge > 8f)
            {
                _rocketPos = null;
                _rocketAge = 0f;
            }
        }
        else
        {
            _rocketTimer -= dt;
            if (_rocketTimer <= 0f)
            {
                // The next launch comes 240 to 360 seconds later.
                _rocketTimer = 240f + Rnd() * 120f;
                float theta = Rnd() * MathF.PI * 2f;
                float dist = 18f + Rnd() * 12f;
                // The launch point is 18 to 30 blocks away, and the rocket starts one block above
                // the ground height there.
                int rx = (int)(Player.Position.X + MathF.Cos(theta) * dist);
                int rz = (int)(Player.Position.Z + MathF.Sin(theta) * dist);
                int ry = World.GroundHeight(rx, rz);
                _rocketPos = new Vector3(rx + 0.5f, ry + 1, rz + 0.5f);
                _rocketAge = 0f;
                RecordAmbientMessage("🚀 Een raket stijgt op in de verte!");
                // The shake is raised to at least 0.5 but is never lowered if it is already
                // stronger.
                CamShake = MathF.Max(CamShake, 0.5f);
            }
        }
    }

    /// <summary>
    /// Either moves a live shooting star or counts down to the next one, using the same gating as
    /// the rocket.
    /// </summary>
    private void UpdateShootingStar(float dt)
    {
        if (_shootingStarLife > 0f)
        {
            _shootingStarLife -= dt;
            // The star moves 80 blocks per second horizontally and drops 10 per second. It starts
            // 50 blocks behind the player, so it passes overhead after about 0.63 seconds, at
            // roughly 23.8 blocks up.
            _ssPos += _ssVel * dt;
            // Two particles with no velocity are dropped at the current point, leaving a trail
            // behind the star.
            Spawn(_ssPos, Vector3.Zero, 0.5f, 0.22f, Tile.Star);
            Spawn(_ssPos, Vector3.Zero, 0.5f, 0.18f, Tile.Gold);
        }
        else
        {
            _shootingStarTimer -= dt;
            if (_shootingStarTimer <= 0f)
            {
                // Stars need Night() above 0.4; otherwise the timer retries after 30 seconds.
                if (Time.Night() > 0.4f)
                {
                    _shootingStarTimer = 55f + Rnd() * 35f;
                    // A star lives 1.2 to 1.8 seconds.
                    _shootingStarLife = 1.2f + Rnd() * 0.6f;
                    float sp = Rnd() * MathF.PI * 2f;
                    Vector3 d = new(MathF.Cos(sp), 0f, MathF.Sin(sp));
                    _ssPos = Player.Position + new Vector3(0f, 30f, 0f) - d * 50f;
                    _ssVel = d * 80f + new Vector3(0f, -10f, 0f);
                    ShootingStarsSpawned += 1;
                    RecordAmbientMessage("🌠 Vallende ster! Doe een wens!");
                }
                else
                {
                    _shootingStarTimer = 30f;
                }
            }
        }
    }

    /// <summary>
    /// Moves a falling gift, whether it came from this timer or from the mystery box.
    /// _giftDropTimer only counts down while nothing is falling.
    /// </summary>
    private void UpdateGiftDrop(float dt)
    {
        if (_giftFall.HasValue)
        {
            Vector3 pos = _giftFall.Value;
            // Gravity is 4 blocks per second squared from a start of −1. Over flat ground, falling
            // 29.5 blocks solves t + 2t² = 29.5, so landing comes after about 3.6 seconds.
            _giftFallVel.Y -= 4f * dt;
            pos += _giftFallVel * dt;
            _giftFall = pos;
            if (Rnd() < 0.6f)
            {
                Spawn(pos,
                    new Vector3((Rnd() - 0.5f) * 0.6f, 0.4f, (Rnd() - 0.5f) * 0.6f),
                    0.8f, 0.18f, Tile.Star);
            }
            // Ground is sampled under the box's current column on every call, and landing triggers
            // at or below 0.5 above that height.
            int groundY = World.GroundHeight((int)MathF.Floor(pos.X), (int)MathF.Floor(pos.Z));
            if (pos.Y <= groundY + 0.5f)
            {
                // This gives 4 to 6 items; each id is in 0–19, repeats are allowed, and AddItem
                // caps each stack at MaxStack.
                int count = 4 + (int)(Rnd() * 3f);
                for (int i = 0; i < count; i++)
                {
                    int rid = (int)(Rnd() * 20f) % 20;
                    AddItem(rid);
                }
                Stars += 1;
                SparkleBurst(new Vector3(pos.X, groundY + 1f, pos.Z));
                LastCraft = $"🎁 Cadeau-pakket geland! {count} grondstoffen + 1 ⭐";
                // Clearing the fall lets either the gift timer or the mystery box start a new one.
                _giftFall = null;
            }
        }
        else
        {
            _giftDropTimer -= dt;
            if (_giftDropTimer <= 0f)
            {
                // The next gift comes 140 to 220 seconds later, 6 to 20 blocks from the player and
                // 30 blocks up.
                _giftDropTimer = 140f + Rnd() * 80f;
                float a = Rnd() * MathF.PI * 2f;
                float d = 6f + Rnd() * 14f;
                _giftFall = new Vector3(
                    Player.Position.X + MathF.Cos(a) * d,
                    Player.Position.Y + 30f,
                    Player.Position.Z + MathF.Sin(a) * d);
                _giftFallVel = new Vector3(0f, -1f, 0f);
                RecordAmbientMessage("🪂 Er valt een cadeau uit de lucht!");
            }
        }
    }

    /// <summary>
    /// Collects a 5×5 house into one PlacementTransaction and commits it as a single undo step. The
    /// three styles take turns through _houseStyle, which only advances when a build succeeds.
    /// </summary>
    private void QuickBuildHouse()
    {
        int style = _houseStyle % 3;
        int cx = (int)MathF.Floor(Player.Position.X);
        int baseY = (int)MathF.Floor(Player.Position.Y);
        // The footprint spans cx−2..cx+2 and cz−2..cz+2; with cz two blocks past the player, the
        // wall at cz−2 falls on the player's own row.
        int cz = (int)MathF.Floor(Player.Position.Z) + 2;

        PlacementTransaction house = new(World);
        Vector3[] oldPositions = CaptureLocalPlayerPositions();
        BlockType log;
        BlockType floor;
        BlockType roof;
        switch (style)
        {
            case 0: log = BlockType.OakLog; floor = BlockType.OakPlanks; roof = BlockType.OakPlanks; break;
            case 1: log = BlockType.Bricks; floor = BlockType.StoneBricks; roof = BlockType.WoolRed; break;
            default: log = BlockType.WoolWhite; floor = BlockType.WoolPink; roof = BlockType.Rainbow; break;
        }
        // The floor sits one block below the player's feet and the roof four blocks above them,
        // each 25 blocks.
        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++)
            {
                house.Set(cx + x, baseY - 1, cz + z, floor);
                house.Set(cx + x, baseY + 3, cz + z, roof);
            }
        for (int y = 0; y <= 2; y++)
            for (int x = -2; x <= 2; x++)
            {
                // Skipping x = 0 and 1 at y = 0 and 1 leaves a 2×2 doorway in both the cz−2 and
                // cz+2 walls.
                if (x == 0 || x == 1) { if (y <= 1) { continue; } }
                house.Set(cx + x, baseY + y, cz - 2, log);
                house.Set(cx + x, baseY + y, cz + 2, log);
            }
        for (int y = 0; y <= 2; y++)
            for (int z = -2; z <= 2; z++)
            {
                // At y = 1 the side walls get glass at z = ±1. The corners at z = ±2 overlap the
                // front and back walls and are simply written again with the same block.
                if (y == 1 && (z == -1 || z == 1)) { house.Set(cx - 2, baseY + y, cz + z, BlockType.Glass); house.Set(cx + 2, baseY + y, cz + z, BlockType.Glass); continue; }
                house.Set(cx - 2, baseY + y, cz + z, log);
                house.Set(cx + 2, baseY + y, cz + z, log);
            }
        // The roof decoration depends on the style: a lantern, a yellow block with a star on top,
        // or two balloons around a cake.
        if (style == 0) { house.Set(cx, baseY + 4, cz, BlockType.Lantern); }
        else if (style == 1) { house.Set(cx, baseY + 4, cz, BlockType.WoolYellow); house.Set(cx, baseY + 5, cz, BlockType.Star); }
        else { house.Set(cx - 1, baseY + 4, cz, BlockType.Balloon); house.Set(cx + 1, baseY + 4, cz, BlockType.Balloon); house.Set(cx, baseY + 4, cz, BlockType.Cake); }

        // If the commit fails, the failure text is shown and the style stays the same, so the next
        // attempt tries that style again.
        if (!TryCommitSafePlacement(house, "snel huis", oldPositions, cx, cz, 2, out BuildUndoHistory.Snapshot snapshot, out string failure))
        {
            LastCraft = "⚠ Snel huis niet gebouwd: " + failure + ".";
            return;
        }

        _houseStyle = _houseStyle + 1;
        SparkleBurst(new Vector3(cx + 0.5f, baseY + 2, cz + 0.5f));
        PushBuildUndoChanges(snapshot);
        string name = style switch { 0 => "Houten huisje gebouwd!", 1 => "Bakstenen-huisje gebouwd!", _ => "Regenboog-huisje gebouwd!" };
        LastCraft = name + " (Ctrl+Z = hele huis ongedaan maken)";
        // A flat 28 is added to PlaceCount. This also changes the count the helper watches, which
        // resets its idle-tip countdown.
        PlaceCount += 28;
        HousesBuilt += 1;
        CamShake = MathF.Max(CamShake, 0.3f);
    }

    /// <summary>
    /// Spawns seven butterfly entities in a line across the view, 10 blocks behind the camera's
    /// flat forward and 8 blocks up, all facing forward. Nothing happens off Earth or when the
    /// butterfly model is not loaded.
    /// </summary>
    private void ButterflyStorm()
    {
        if (World.SpaceBodyAt(Player.Position.X, Player.Position.Z) != SpaceBody.Earth) { return; }
    Model? vModel = _vlinderModel;
        if (vModel == null) return;
        Vector3 forward = Camera.FlatForward;
        Vector3 right = Camera.Right;
        Vector3 center = Player.Position + forward * -10f + new Vector3(0f, 8f, 0f);
        for (int i = 0; i < 7; i++)
        {
            // The sideways offsets run from (0−3)×1.5 = −4.5 to +4.5, plus 0 to 2 blocks of jitter
            // along forward.
            Vector3 offset = right * (i - 3) * 1.5f + forward * (Rnd() * 2f);
            // Each entity gets a different integer offset from _rng, 17 apart.
            Entity entity = new(center + offset, vModel, _rng + i * 17, false);
            // Atan2(x, z) turns the flat forward vector into a yaw that faces along it.
            entity.Yaw = MathF.Atan2(forward.X, forward.Z);
            Entities.Add(entity);
        }
        RecordAmbientMessage("🦋 Vlinderzwerm vliegt voorbij!");
    }

    /// <summary>
    /// Lines up five entities of one randomly chosen ground-walker model, 14 blocks to the player's
    /// right, 1.5 blocks apart along the camera's forward direction.
    /// </summary>
    private void AnimalParade()
    {
        if (World.SpaceBodyAt(Player.Position.X, Player.Position.Z) != SpaceBody.Earth) { return; }
        var walkers = _groundWalkers;
        if (walkers.Count == 0) return;
        Model model = walkers[(int)(Rnd() * walkers.Count) % walkers.Count];
        Vector3 forward = Camera.FlatForward;
        Vector3 right = Camera.Right;
        Vector3 spawn = Player.Position + right * 14f;
        int gx = (int)spawn.X;
        int gz = (int)spawn.Z;
        // Ground height is sampled once, at the first spawn column, and all five share it even
        // where the terrain differs.
        int gy = World.GroundHeight(gx, gz);
        for (int i = 0; i < 5; i++)
        {
            Entity e = new(
                new Vector3(spawn.X + i * forward.X * 1.5f, gy, spawn.Z + i * forward.Z * 1.5f),
                model,
                _rng + i * 31,
                false);
            e.Yaw = MathF.Atan2(forward.X, forward.Z);
            Entities.Add(e);
        }
        RecordAmbientMessage("🎺 Parade van " + model.Name + "s loopt voorbij!");
    }

    /// <summary>
    /// Grows a trunk 4 to 6 blocks tall. The base block is always overwritten, and the trunk stops
    /// early at the first non-air block above it.
    /// </summary>
    private void GrowTree(int x, int y, int z)
    {
        int height = 4 + (int)(Rnd() * 3f);
        int placed = 0;
        for (int dy = 0; dy < height; dy++)
        {
            BlockType existing = World.Get(x, y + dy, z);
            if (dy > 0 && existing != BlockType.Air) { break; }
            World.Set(x, y + dy, z, BlockType.OakLog);
            placed += 1;
        }
        // topY is one above the last log placed; a trunk cut short after two logs gives topY = y +
        // 2.
        int topY = y + placed;
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
                for (int dy = -1; dy <= 2; dy++)
                {
                    // Offsets whose squared length is at most 6 form a rough ball: (2,1,1) gives 6
                    // and is kept, (2,2,0) gives 8 and is skipped. Only air cells are filled, so
                    // the trunk and existing blocks stay.
                    if (dx * dx + dz * dz + dy * dy > 6) { continue; }
                    if (World.Get(x + dx, topY + dy, z + dz) != BlockType.Air) { continue; }
                    World.Set(x + dx, topY + dy, z + dz, BlockType.Leaves);
                }
        if (World.Get(x, topY + 2, z) == BlockType.Air)
        {
            World.Set(x, topY + 2, z, BlockType.Leaves);
        }
        SparkleBurst(new Vector3(x + 0.5f, y + 1, z + 0.5f));
    }

    /// <summary>
    /// Raises the item's count by one, capped at MaxStack. Ids below 20 are also moved to the front
    /// of Recent, which keeps up to six entries without duplicates.
    /// </summary>
    private void AddItem(int id)
    {
        Inventory[id] = Math.Min(MaxStack, (Inventory.TryGetValue(id, out int c) ? c : 0) + 1);
        if (id < 20)
        {
            Recent.Remove(id);
            // Removing before inserting keeps entries unique: adding 5 to [3,5,7] gives [5,3,7].
            Recent.Insert(0, id);
            if (Recent.Count > 6)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }
        }
    }

    public bool CraftFxVisible => CraftFxTime > 0f;

    /// <summary>Kan de kindjes-speler DEZE twee items combineren? 2 stuks nodig bij twee keer
    /// hetzelfde item.</summary>
    public bool CanCraftPair(int a, int b)
    {
        // Only ids 0–19 can be combined; crafted ids fail here.
        if (a < 0 || a >= 20 || b < 0 || b >= 20) { return false; }
        if (!Inventory.TryGetValue(a, out int ca)) { return false; }
        // Using the same item twice needs two of it; otherwise one of each is enough.
        int need = a == b ? 2 : 1;
        if (ca < need) { return false; }
        if (!Inventory.TryGetValue(b, out int cb)) { return false; }
        return cb >= 1;
    }

    /// <summary>Kindjes-aanroep: ALLEEN combineren als het werkt; anders netjes uitleg met een
    /// mislukt-signaal in de CraftFX.</summary>
    public void TryCraftPair(int a, int b)
    {
        // A failure clears the ingredient and result texts, shows the failed state for 4 seconds,
        // and bumps CraftFxVersion so the display sees the change.
        if (!CanCraftPair(a, b))
        {
            // Mislukt-signaal voor LEERPROCES: iedereen kan falen.
            CraftFxIngredientA = ""; CraftFxIngredientB = ""; CraftFxResult = ""; CraftFxBrandNew = false;
            CraftFxFailed = true;
            CraftFxTime = 4f; CraftFxVersion++;
            // The "need two" text is only used when both ids are the same valid base item.
            LastCraft = a == b && a >= 0 && a < 20
                ? "Je hebt 2 keer " + CraftingDb.ItemNames[a] + " nodig voor dit recept."
                : "Kies eerst 2 grondstoffen die je hebt.";
            return;
        }
        DoCraftPair(a, b);
    }

    /// <summary>Pakt de twee meest-recente verschillende grondstoffen uit Recent en combineert ze;
    /// zonder twee grondstoffen volgt een mislukt-signaal.</summary>
    private void TryCraft()
    {
        // Walks Recent from newest to oldest, skips items with no stock, and takes the first two
        // distinct ids.
        int a = -1, b = -1;
        foreach (int id in Recent)
        {
            if (!Inventory.TryGetValue(id, out int c) || c <= 0) { continue; }
            if (a < 0) { a = id; }
            else if (id != a) { b = id; break; }
        }
        if (a < 0 || b < 0)
        {
            LastCraft = "Verzamel eerst 2 grondstoffen om te combineren";
            CraftFxIngredientA = ""; CraftFxIngredientB = ""; CraftFxResult = ""; CraftFxBrandNew = false;
            CraftFxFailed = true;
            CraftFxTime = 4f; CraftFxVersion++;
            return;
        }
        DoCraftPair(a, b);
    }

    private void DoCraftPair(int a, int b)
    {
        // The check is repeated so that the TryCraft path is validated the same way as
        // TryCraftPair.
        if (!CanCraftPair(a, b)) { return; }
        Inventory[a] -= 1;
        Inventory[b] -= 1;
        int pairIdx = RecipeBook.PairIndex((Item)a, (Item)b);
        // Add returns true only the first time a pair is seen, which marks a new discovery and
        // sets RecipesDirty.
        bool brandNew = Discovered.Add(pairIdx);
        if (brandNew) { RecipesDirty = true; }
        // Crafted items are stored under 1000 + the pair index, so for a non-negative index
        // AddItem never puts them in Recent.
        int craftId = 1000 + pairIdx;
        // Betere werkplaats: 1/2/3 exemplaren per combinatie.
        int bench = System.Math.Clamp(WorkshopLevel(), 1, 3);
        for (int w = 0; w < bench; w++)
        {
            AddItem(craftId);
        }
        LastWorkshopYield = bench;
        CraftCount += 1;
        string na = CraftingDb.ItemNames[a];
        string nb = CraftingDb.ItemNames[b];
        string newTag = brandNew ? "  ✨ nieuw!" : "";
        LastCraft = bench > 1
            ? $"{na} + {nb} = {RecipeBook.NameOf(craftId)} x{bench} (goede werkplaats!){newTag}"
            : $"{na} + {nb} = {RecipeBook.NameOf(craftId)}{newTag}";
        CraftFxIngredientA = na;
        CraftFxIngredientB = nb;
        CraftFxResult = RecipeBook.NameOf(craftId);
        CraftFxBrandNew = brandNew;
        CraftFxFailed = false;
        // New discoveries stay on screen for 5 seconds and repeat crafts for 3.5.
        CraftFxTime = brandNew ? 5f : 3.5f;
        CraftFxVersion++;
        // Neerzetbaar → kindjes kunnen 'm IN de speelwereld zetten.
        if (CraftedPlaceBlock(craftId).HasValue)
        {
            SelectedCraftedId = craftId;
            LastCraft = $"{na} + {nb} = {RecipeBook.NameOf(craftId)} — rechtsklik zet 'm neer in je huisje!{newTag}";
        }
    }

    /// <summary>
    /// Welk neerzet-blok hoort bij een ontdekt recept? Minecraft-bouwtrots: hoe meer
    /// je combineert, hoe meer moois kan erin. Eerlijke spiegel (nooit willekeurig).
    /// </summary>
    /// <summary>
    /// Crafted items that can be placed, by recipe name, with the block each one puts down.
    /// </summary>
    static readonly Dictionary<string, BlockType> _craftedPlaceMap = new(StringComparer.Ordinal)
    {
        ["Tafel"] = BlockType.Tafel, ["Stoel"] = BlockType.Stoel, ["Kruk"] = BlockType.Kruk, ["Kast"] = BlockType.Kast,
        ["Oven"] = BlockType.Oven, ["Muziekdoos"] = BlockType.Muziekdoos, ["Bed"] = BlockType.BedHoofd, ["Bank"] = BlockType.Bank,
        ["Troon"] = BlockType.Troon, ["Schommelstoel"] = BlockType.Schommelstoel, ["Zitzak"] = BlockType.Zitzak,
        ["Picknicktafel"] = BlockType.Picknicktafel, ["Kroonluchter"] = BlockType.Kroonluchter, ["Vloerlamp"] = BlockType.Vloerlamp,
        ["Nachtlampje"] = BlockType.Nachtlampje, ["Vuurkorf"] = BlockType.Vuurkorf, ["Koelkast"] = BlockType.Koelkast,
        ["Fornuis"] = BlockType.Fornuis, ["Aquarium"] = BlockType.Aquarium, ["Fontein"] = BlockType.Fontein,
        ["Plantenbak"] = BlockType.Plantenbak, ["Moestuinbak"] = BlockType.Moestuinbak, ["Vogelverschrikker"] = BlockType.Vogelverschrikker,
        ["Vogelhuisje"] = BlockType.Vogelhuisje, ["Schoolbord"] = BlockType.Schoolbord, ["Spiegel"] = BlockType.Spiegel,
        ["Schilderij"] = BlockType.Schilderij, ["Staandeklok"] = BlockType.Staandeklok, ["Sterrentrofee"] = BlockType.Sterrentrofee,
        ["Regenboogkristal"] = BlockType.Regenboogkristal, ["Feestlampion"] = BlockType.Feestlampion, ["Koffiehoek"] = BlockType.Koffiehoek,
        ["Zandbak"] = BlockType.Zandbak, ["Schommel"] = BlockType.Schommel, ["Vogelbadje"] = BlockType.Vogelbadje,
        ["Barbecue"] = BlockType.Barbecue, ["Telescoop"] = BlockType.Telescoop,
    };

    /// <summary>
    /// Looks the recipe name up in _craftedPlaceMap and returns null for an empty name or a name
    /// that is not in the map.
    /// </summary>
    public static BlockType? CraftedPlaceBlock(int craftId)
    {
        string name = RecipeBook.NameOf(craftId);
        return !string.IsNullOrEmpty(name) && _craftedPlaceMap.TryGetValue(name, out BlockType b) ? b : null;
    }

    /// <summary>
    /// A SelectedCraftedId below zero means nothing is selected, which gives an empty name.
    /// </summary>
    public string SelectedCraftedName => SelectedCraftedId < 0 ? "" : RecipeBook.NameOf(SelectedCraftedId);

    /// <summary>
    /// Returns 0 when nothing is selected or the item is not in the inventory.
    /// </summary>
    public int SelectedCraftedCount => SelectedCraftedId >= 0 && Inventory.TryGetValue(SelectedCraftedId, out int a) ? a : 0;

    /// <summary>
    /// Scans a 7-high, 13×13 box (1183 cells) around the player for a workbench, an oven (lit or
    /// unlit) and a chest or cabinet.
    /// </summary>
    public int WorkshopLevel()
    {
        if (World == null)
        {
            // With no world loaded the level is always 1.
            return 1;
        }
        bool hasTable = false, hasOven = false, hasCrate = false;
        int ox = (int)MathF.Floor(Player.Position.X), oy = (int)MathF.Floor(Player.Position.Y), oz = (int)MathF.Floor(Player.Position.Z);
        for (int dy = -3; dy <= 3; dy++)
            for (int dx = -6; dx <= 6; dx++)
                for (int dz = -6; dz <= 6; dz++)
                {
                    if (!World.InBounds(ox + dx, oy + dy, oz + dz)) { continue; }
                    switch (World.Get(ox + dx, oy + dy, oz + dz))
                    {
                        case BlockType.Werkbank: hasTable = true; break;
                        case BlockType.Oven:
                        case BlockType.OvenAan: hasOven = true; break;
                        case BlockType.Kist:
                        case BlockType.Kast: hasCrate = true; break;
                    }
                }
        if (!hasTable)
        {
            return 1;
        }
        // All three kinds present give level 3, a table with an oven gives 2, and a table with
        // only a chest or cabinet stays at 1.
        if (hasTable && hasOven && hasCrate)
        {
            return 3;
        }
        return hasTable && hasOven ? 2 : 1;
    }
}
