/*
 * Runs a per-frame set of ambient effects while the player stands on Earth. The effects are
 * independent blocks, most built the same way. Each block has its own countdown field that is
 * reduced by dt and, once it runs out, reset to a fixed or random interval. Many blocks then scan
 * Entities for a model name within a squared horizontal radius of the player, spawn particles and
 * increase a counter. Most blocks only spawn particles and update counters, but the stargazer and
 * combo blocks also add Stars and set LastCraft, and the V-formation block adds entities.
 * Discovery updates run last.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // Visuele wereld-detail zonder gameplay-invloed.
    private void UpdateMoreEffects(float dt)
    {
        // The whole method is skipped for brick-part editions, off Earth, and for a non-positive
        // step. No timer counts down in those cases, so each one resumes from where it stopped. A
        // negative dt would otherwise push every countdown back up.
        if (WorldEditions.UsesBrickParts(Edition)) return;
        if (World.SpaceBodyAt(Player.Position.X, Player.Position.Z) != SpaceBody.Earth)
            return;
        if (dt <= 0) return;

        // Walking needs ground contact, no flying and a squared 3D speed above 0.5, which is a
        // speed of about 0.71. The footstep, night-rainbow and snake-trail blocks share this flag.
        bool walking = !Player.Flying && Player.OnGround && Player.Velocity.LengthSquared() > 0.5f;

        // 🍁👣 Seizoen-voetstappen: andere kleur per seizoen.
        if (walking && Rnd() < 0.08f)
        {
            // Autumn splits evenly between Leaves and Planks; Summer or any other season value
            // falls to Sand.
            Tile step = Time.SeasonNow switch
            {
                Season.Autumn => Rnd() < 0.5f ? Tile.Leaves : Tile.Planks,
                Season.Winter => Tile.SnowTop,
                Season.Spring => Tile.WoolPink,
                _ => Tile.Sand,
            };
            // The particle starts 0.05 above the feet, with a small random sideways drift and an
            // upward speed of 0.18.
            Spawn(Player.Position + new Vector3(0, 0.05f, 0),
                new Vector3((Rnd() - 0.5f) * 0.5f, 0.18f, (Rnd() - 0.5f) * 0.5f), 0.4f, 0.07f, step);
            // This counts spawned footstep particles, one for each chance hit.
            SeasonFootsteps++;
        }

        // 🐕🌙 Hond blaft naar volle maan.
        _hondBlafTimer -= dt;
        // The block fires only when the countdown has run out and Night() exceeds 0.4. If the
        // countdown runs out by day, the else branch sets it to 20, so the check repeats 20 s
        // later instead of every frame.
        if (_hondBlafTimer <= 0 && Time.Night() > 0.4f)
        {
            // The countdown restarts before the search, so a cycle with no Hond in range still
            // waits the full 70 s plus random interval.
            _hondBlafTimer = 70f + Rnd() * 50f;
            foreach (var e in Entities)
            {
                // Entities without a model are skipped, and the name must match exactly.
                if (e.Model == null || e.Model.Name != "Hond") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                // 625 is 25 squared. Only X and Z count, so height differences are ignored.
                if (dx * dx + dz * dz > 625) continue;
                for (int g = 0; g < 5; g++)
                    Spawn(e.Pos + new Vector3(0, 0.8f + Rnd() * 0.3f, 0),
                        new Vector3((Rnd() - 0.5f) * 0.6f, 0.7f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.6f), 0.9f, 0.1f, Tile.WoolWhite);
                HondBlaffen++;
                RecordAmbientMessage("🐕 Woef! De hond blaft naar de maan");
                // Only the first Hond in range reacts, giving one counter step and one message per
                // cycle.
                break;
            }
        }
        else if (_hondBlafTimer <= 0) _hondBlafTimer = 20f;

        // 🐱 Kat spint: tevreden hartjes.
        _katPurrTimer -= dt;
        if (_katPurrTimer <= 0)
        {
            // The cat check runs on a fixed 6 s period, with no random spread.
            _katPurrTimer = 6f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Kat") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                // The cat range is compared against a squared distance, so 36 is a radius of 6
                // squared.
                if (dx * dx + dz * dz > 36f) continue;
                for (int g = 0; g < 3; g++)
                    Spawn(e.Pos + new Vector3((Rnd() - 0.5f) * 0.3f, 1f, (Rnd() - 0.5f) * 0.3f),
                        new Vector3(0, 0.5f + Rnd() * 0.3f, 0), 1.0f, 0.1f, Tile.WoolPink);
                KatPurrs++;
                break;
            }
        }

        // 🐓 Kip poept eieren.
        _kipFeatherTimer -= dt;
        if (_kipFeatherTimer <= 0)
        {
            // This interval is 20 s plus a random part scaled by 20, independent of the Kip timer
            // further down.
            _kipFeatherTimer = 20f + Rnd() * 20f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Kip") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                // 324 is 18 squared.
                if (dx * dx + dz * dz > 324) continue;
                // One particle with a downward speed of -0.4.
                Spawn(e.Pos + new Vector3(0, 0.4f, 0), new Vector3((Rnd() - 0.5f) * 0.2f, -0.4f, (Rnd() - 0.5f) * 0.2f),
                    2.5f, 0.1f, Tile.WoolWhite);
                KipFeathers++;
                break;
            }
        }

        // 🌟 Stargazer: 10s omhoog kijken → bonus.
        if (Time.Night() > 0.5f && Camera.Pitch < -0.6f)
        {
            // The count also advances while it is negative after a bonus. After the reset to -120,
            // reaching 10 again takes 130 s of looking up at night, or the negative part can
            // recover by dt in frames where the player is not looking.
            _stargazerLookSec += dt;
            // Any frame that breaks the condition while the count is positive resets it to 0, so
            // the 10 s must be continuous.
            if (_stargazerLookSec >= 10f)
            {
                Stars++;
                StargazerBonuses++;
                SparkleBurst(Player.Position + new Vector3(0, 2.2f, 0));
                LastCraft = "🌟 Stargazer! Sterren bewonderd: +1 ⭐";
                _stargazerLookSec = -120f; // 2 min cooldown
            }
        }
        else if (_stargazerLookSec > 0) _stargazerLookSec = 0;
        else if (_stargazerLookSec < 0) _stargazerLookSec += dt;

        // 🎇 Combo-megaklimmax.
        if (_comboCount >= 10 && _comboCount / 10 > _lastComboMega)
        {
            // This stores the highest tens bucket already rewarded. At combo 10 the bucket is 1,
            // so the block fires. From 11 to 19 the bucket is still 1, so nothing happens. At 20
            // the bucket becomes 2 and the block fires again.
            _lastComboMega = _comboCount / 10;
            Stars += 2;
            ComboMegaBursts++;
            // CamShake is raised to at least 0.5 and never lowered here.
            CamShake = MathF.Max(CamShake, 0.5f);
            FanfareEvents++;
            var mc = Player.Position + new Vector3(0, 1.4f, 0);
            var palMega = BirthdayPalette;
            for (int i = 0; i < 50; i++)
            {
                // 6.2831855 is 2π, so this is a random direction. Each of the 50 particles gets a
                // horizontal speed of 3 and cycles the palette by i % length.
                float a = Rnd() * 6.2831855f;
                Spawn(mc, new Vector3(MathF.Cos(a) * 3, 2f + Rnd() * 2.5f, MathF.Sin(a) * 3),
                    1.4f + Rnd() * 0.4f, 0.18f, palMega[i % palMega.Length]);
            }
            LastCraft = $"🎇 MEGA Combo {_comboCount}! +2 ⭐";
        }
        // Only a combo of exactly 0 clears the bucket, letting a new streak earn the bucket-1
        // reward again.
        if (_comboCount == 0) _lastComboMega = 0;

        // 🎈 Ballonnenzwerm.
        _balloonSwarmTimer -= dt;
        if (_balloonSwarmTimer <= 0)
        {
            // The swarm interval is 240 s plus a random part scaled by 180, with no time-of-day
            // condition.
            _balloonSwarmTimer = 240f + Rnd() * 180f;
            Tile[] cols = { Tile.WoolRed, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPink, Tile.WoolPurple };
            // The ground height is read once, at the player's column. All five balloons start from
            // that height even though they are placed 4 to 14 blocks away.
            int ground = World.GroundHeight((int)Player.Position.X, (int)Player.Position.Z) + 1;
            for (int i = 0; i < 5; i++)
            {
                float a = Rnd() * 6.2831855f;
                float dist = 4f + Rnd() * 10f;
                var bp = new Vector3(Player.Position.X + MathF.Cos(a) * dist, ground, Player.Position.Z + MathF.Sin(a) * dist);
                // Each balloon i takes cols[i]. The balloon and its white tail, 0.3 lower, each
                // get their own random rise speed.
                Spawn(bp + new Vector3(0, 0.5f, 0), new Vector3(0, 2.2f + Rnd() * 0.4f, 0), 8f, 0.45f, cols[i]);
                Spawn(bp + new Vector3(0, 0.2f, 0), new Vector3(0, 2.2f + Rnd() * 0.4f, 0), 8f, 0.1f, Tile.WoolWhite);
            }
            BalloonSwarmReleases++;
            RecordAmbientMessage("🎈🎈🎈 Ballon-zwerm omhoog!");
        }

        // 🌳 Boom schudt.
        _treeShakeTimer -= dt;
        if (_treeShakeTimer <= 0)
        {
            _treeShakeTimer = 100f + Rnd() * 80f;
            // Up to eight random probes are made within ±12 horizontally and 2 to 10 above the
            // player. The first Leaves block found triggers the effect. If none is found, the
            // countdown has still been reset.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                int tx = (int)(Player.Position.X + (Rnd() - 0.5f) * 24f);
                int tz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 24f);
                int ty = (int)(Player.Position.Y + 2 + Rnd() * 8);
                // InBounds is checked before Get, so coordinates outside the world are never read.
                if (World.InBounds(tx, ty, tz) && World.Get(tx, ty, tz) == BlockType.Leaves)
                {
                    Tile[] leafCols = { Tile.WoolGreen, Tile.WoolYellow, Tile.WoolOrange };
                    var tc = new Vector3(tx + 0.5f, ty + 0.5f, tz + 0.5f);
                    for (int i = 0; i < 14; i++)
                    {
                        float a = Rnd() * 6.2831855f;
                        Spawn(tc, new Vector3(MathF.Cos(a) * 1.4f, 0.2f + Rnd() * 0.3f, MathF.Sin(a) * 1.4f),
                            2.2f, 0.1f, leafCols[(int)(Rnd() * leafCols.Length) % leafCols.Length]);
                    }
                    TreeShakeEvents++;
                    break;
                }
            }
        }

        // 🎀 Haarbandje voor afgerichte dieren.
        foreach (var e in Entities)
        {
            if (!e.Tamed) continue;
            // Each tamed entity gets a 30 s ribbon budget when first seen. The budget only counts
            // down while the entity is tamed, and once it reaches 0 the entity never shows ribbons
            // again. Entries stay in the dictionary.
            if (!_petRibbonAge.ContainsKey(e)) _petRibbonAge[e] = 30f;
            float age = _petRibbonAge[e];
            if (age <= 0) continue;
            age -= dt;
            _petRibbonAge[e] = age;
            // There is a 25% chance per frame for each tamed entity with budget left. The height
            // scales with e.Scale.
            if (Rnd() < 0.25f)
            {
                Spawn(e.Pos + new Vector3(0, 1.4f * e.Scale + 0.2f, 0),
                    new Vector3((Rnd() - 0.5f) * 0.3f, 0.4f, (Rnd() - 0.5f) * 0.3f), 0.6f, 0.1f, Tile.WoolPink);
                PetRibbons++;
            }
        }

        // 🐦 Vogel veerwaaiers.
        _vogelFeatherTimer -= dt;
        if (_vogelFeatherTimer <= 0)
        {
            // A fixed 8 s period, with the first Vogel within 30 blocks (900 = 30²) dropping one
            // white particle.
            _vogelFeatherTimer = 8f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Vogel") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                if (dx * dx + dz * dz > 900) continue;
                Spawn(e.Pos + new Vector3((Rnd() - 0.5f) * 0.4f, -0.2f, (Rnd() - 0.5f) * 0.4f),
                    new Vector3((Rnd() - 0.5f) * 0.2f, -0.5f, (Rnd() - 0.5f) * 0.2f), 2.0f, 0.08f, Tile.WoolWhite);
                VogelFeatherTrails++;
                break;
            }
        }

        // 🦆 Vogelschaduw op grond.
        _birdShadowTimer -= dt;
        if (_birdShadowTimer <= 0)
        {
            // Unlike most blocks, this one has no break, so every Vogel within 26 blocks casts a
            // shadow every 0.35 s.
            _birdShadowTimer = 0.35f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Vogel") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                // The World null check comes after World was already used earlier in the method.
                if (dx * dx + dz * dz > 26 * 26 || World == null) continue;
                // The bird's position is floored before the ground lookup so that negative
                // coordinates map to the correct column.
                int gx = (int)MathF.Floor(e.Pos.X), gz = (int)MathF.Floor(e.Pos.Z);
                int gy = World.GroundHeight(gx, gz);
                // Birds less than 2 blocks above the ground get no shadow.
                if (e.Pos.Y - gy < 2f) continue;
                var sp = new Vector3(e.Pos.X + (Rnd() - 0.5f) * 0.1f, gy + 0.06f, e.Pos.Z + (Rnd() - 0.5f) * 0.1f);
                // The shadow particle has zero velocity and sits 0.06 above the ground height.
                Spawn(sp, Vector3.Zero, 0.5f, 0.22f, Tile.Cobble);
            }
        }

        // 🐝 Bij bloem-buzz area.
        _beeBuzzTimer -= dt;
        if (_beeBuzzTimer <= 0)
        {
            _beeBuzzTimer = 1.5f;
            // This is recounted from zero on every 1.5 s check. A strict less-than comparison is
            // used, so a bee at exactly radius 5 is not counted.
            int beeNearby = 0;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Bij") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                // Bees are counted within the squared range 25; three or more are needed
                // for the aura around the player.
                if (dx * dx + dz * dz < 25f) beeNearby++;
            }
            if (beeNearby >= 3)
            {
                for (int i = 0; i < 4; i++)
                {
                    float a = Rnd() * 6.2831855f;
                    // Four yellow specks appear at random angles on a 1.5-block ring around the
                    // player, 1 to 1.6 high.
                    Spawn(Player.Position + new Vector3(MathF.Cos(a) * 1.5f, 1f + Rnd() * 0.6f, MathF.Sin(a) * 1.5f),
                        new Vector3(0, 0.1f, 0), 0.7f, 0.07f, Tile.WoolYellow);
                }
                BeeBuzzAuras++;
            }
        }

        // 🐓 Kip klukken-hartjes.
        _kipKluckTimer -= dt;
        if (_kipKluckTimer <= 0)
        {
            // 144 is 12 squared. This countdown is separate from the Kip block above, so both can
            // fire on the same bird.
            _kipKluckTimer = 15f + Rnd() * 10f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Kip") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                if (dx * dx + dz * dz > 144) continue;
                for (int g = 0; g < 4; g++)
                    Spawn(e.Pos + new Vector3(0, 0.6f, 0),
                        new Vector3((Rnd() - 0.5f) * 0.5f, 0.5f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.5f), 0.7f, 0.09f, Tile.WoolWhite);
                KipKlucks++;
                break;
            }
        }

        // 🦊 Vos houdt de maan in de gaten.
        _vosHowlTimer -= dt;
        // This follows the same pattern as the Hond block, with a 90 s plus random interval, a
        // radius of 30 and a 20 s retry by day.
        if (_vosHowlTimer <= 0 && Time.Night() > 0.4f)
        {
            _vosHowlTimer = 90f + Rnd() * 60f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Vos") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                if (dx * dx + dz * dz > 30 * 30) continue;
                for (int g = 0; g < 5; g++)
                    Spawn(e.Pos + new Vector3(0, 1.4f, 0),
                        new Vector3(0, 1.3f + Rnd() * 0.5f, 0), 1.1f, 0.1f, Tile.WoolOrange);
                VosHowls++;
                break;
            }
        }
        else if (_vosHowlTimer <= 0) _vosHowlTimer = 20f;

        // 🌪\uFE0F Tree-canopy blad-draai.
        _treeSwirlTimer -= dt;
        if (_treeSwirlTimer <= 0)
        {
            _treeSwirlTimer = 35f + Rnd() * 30f;
            // Six probes are made within ±11 horizontally and 4 to 8 above the player, looking for
            // Leaves.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                int tx = (int)(Player.Position.X + (Rnd() - 0.5f) * 22);
                int tz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 22);
                int ty = (int)(Player.Position.Y + 4 + Rnd() * 4);
                if (!World.InBounds(tx, ty, tz) || World.Get(tx, ty, tz) != BlockType.Leaves) continue;
                var tc = new Vector3(tx + 0.5f, ty + 0.5f, tz + 0.5f);
                for (int i = 0; i < 8; i++)
                {
                    // The eight points are evenly spaced on a 0.8 ring. Adding 1.57 (about π/2)
                    // turns each velocity tangential, so the ring spins around its centre.
                    float ang = i / 8f * 6.2831855f;
                    Spawn(tc + new Vector3(MathF.Cos(ang) * 0.8f, 0, MathF.Sin(ang) * 0.8f),
                        new Vector3(MathF.Cos(ang + 1.57f) * 1.0f, 0.2f, MathF.Sin(ang + 1.57f) * 1.0f),
                        1.4f, 0.08f, Tile.WoolGreen);
                }
                TreeSwirls++;
                break;
            }
        }

        // 🌧\uFE0F Regendruppels op kop.
        if (Weather.State == Weather.Kind.Rain && Weather.Strength > 0.3f)
        {
            // The countdown only runs during rain stronger than 0.3. Otherwise it keeps its last
            // value.
            _rainHeadTimer -= dt;
            if (_rainHeadTimer <= 0)
            {
                _rainHeadTimer = 2.2f;
                Spawn(Player.Eye + new Vector3((Rnd() - 0.5f) * 1.2f, 2.4f, (Rnd() - 0.5f) * 1.2f),
                    new Vector3(0, -3f, 0), 0.5f, 0.06f, Tile.RainDrop);
                RainOnHead++;
            }
        }

        // 🐧 Pinguïn schoolt over sneeuw (volgende stap opruimen via korte levensduur).
        _pinguinGlideTimer -= dt;
        if (_pinguinGlideTimer <= 0)
        {
            _pinguinGlideTimer = 2f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Pinguin") continue;
                // The first sighting only records the position. The stored position is updated
                // only when a particle spawns, so slow movement adds up over several 2 s checks
                // until it exceeds 0.5 blocks (0.25 squared).
                if (!_pinguinLastPos.TryGetValue(e, out var last)) _pinguinLastPos[e] = e.Pos;
                else
                {
                    float dx = e.Pos.X - last.X, dz = e.Pos.Z - last.Z;
                    if (dx * dx + dz * dz > 0.25f)
                    {
                        _pinguinLastPos[e] = e.Pos;
                        Spawn(e.Pos + new Vector3(0, 0.05f, 0), new Vector3((Rnd() - 0.5f) * 0.2f, 0.05f, (Rnd() - 0.5f) * 0.2f),
                            1.2f, 0.1f, Tile.SnowTop);
                        PinguinGlides++;
                    }
                }
            }
        }

        // 🍰 Cake glow af en toe.
        _cakeGlowTimer -= dt;
        if (_cakeGlowTimer <= 0)
        {
            _cakeGlowTimer = 3f;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                int cx = (int)(Player.Position.X + (Rnd() - 0.5f) * 24f);
                int cz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 24f);
                // The probe looks one block above the ground height in the column, which is where
                // a Cake block would rest.
                int cy = World.GroundHeight(cx, cz) + 1;
                if (!World.InBounds(cx, cy, cz) || World.Get(cx, cy, cz) != BlockType.Cake) continue;
                // The particles start 0.7 above the cake's block base, centred in the column.
                var cc = new Vector3(cx + 0.5f, cy + 0.7f, cz + 0.5f);
                for (int i = 0; i < 3; i++)
                    Spawn(cc, new Vector3((Rnd() - 0.5f) * 0.3f, 0.5f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.3f), 0.8f, 0.1f, Tile.Star);
                CakeGlows++;
                break;
            }
        }

        // 🌊 Waterrimpels op oppervlak.
        _waterWaveTimer -= dt;
        if (_waterWaveTimer <= 0)
        {
            _waterWaveTimer = 2f;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                float a = Rnd() * 6.2831855f;
                float dist = 4f + Rnd() * 16f;
                int wx = (int)MathF.Floor(Player.Position.X + MathF.Cos(a) * dist);
                int wz = (int)MathF.Floor(Player.Position.Z + MathF.Sin(a) * dist);
                // Only the fixed layer y = 34 is checked for Water. The ripple appears at 35.05,
                // just above that block.
                if (!World.InBounds(wx, 34, wz) || World.Get(wx, 34, wz) != BlockType.Water) continue;
                Spawn(new Vector3(wx + 0.5f, 35.05f, wz + 0.5f),
                    new Vector3((Rnd() - 0.5f) * 0.1f, 0.05f, (Rnd() - 0.5f) * 0.1f), 1.4f, 0.13f, Tile.WoolBlue);
                WaterWaves++;
                break;
            }
        }

        // ☁️ Zonsondergang-wolkjes hog (alleen rond ondergang).
        _sunsetCloudTimer -= dt;
        // Sunset window is Time.Day between 0.46 and 0.55; outside it the timer is held
        // at 2 s.
        if (_sunsetCloudTimer <= 0 && Time.Day > 0.46f && Time.Day < 0.55f)
        {
            _sunsetCloudTimer = 0.5f;
            float a = Rnd() * 6.2831855f;
            float dist = 10f + Rnd() * 20;
            // The cloud is placed 10 to 30 blocks away and 22 to 30 blocks above the player's
            // position.
            var cp = Player.Position + new Vector3(MathF.Cos(a) * dist, 22f + Rnd() * 8f, MathF.Sin(a) * dist);
            Spawn(cp, new Vector3((Rnd() - 0.5f) * 0.3f, 0.05f, (Rnd() - 0.5f) * 0.3f),
                4.5f, 0.55f, Rnd() < 0.5f ? Tile.WoolRed : Tile.WoolOrange);
            SunsetClouds++;
        }
        else if (_sunsetCloudTimer <= 0) _sunsetCloudTimer = 2f;

        // 🦅 Adelaar vliegt over.
        if (_adelaarPos != null)
        {
            // While a position is set, the age counts up to 18 s. The path is recomputed every
            // frame around the player's current position, at radius 20 and 0.5 rad/s, giving 9 rad
            // (about 1.4 turns). At age 0 the formula gives +20 on X, which matches the start
            // position set below.
            _adelaarAge += dt;
            if (_adelaarAge < 18f)
            {
                float t = _adelaarAge;
                float radius = 20f;
                _adelaarPos = Player.Position + new Vector3(MathF.Cos(t * 0.5f) * radius, 22f, MathF.Sin(t * 0.5f) * radius);
                if (Rnd() < 0.6f)
                    Spawn(_adelaarPos.Value, new Vector3(0, -0.3f, 0), 1.5f, 0.18f, Tile.WoolWhite);
                // The Chocolate body particle spawns every frame. The white trail below it has a
                // 60% chance per frame.
                Spawn(_adelaarPos.Value, Vector3.Zero, 1.2f, 0.22f, Tile.Chocolate);
            }
            else
            {
                // Clearing the position hands control back to the countdown branch on the next
                // frame.
                _adelaarPos = null;
                _adelaarAge = 0f;
            }
        }
        else
        {
            // This countdown only runs while no eagle is flying, so the interval is measured from
            // the end of the last flight.
            _adelaarTimer -= dt;
            // Flights only start when Night() is below 0.3. Otherwise the countdown retries after
            // 30 s.
            if (_adelaarTimer <= 0 && Time.Night() < 0.3f)
            {
                _adelaarTimer = 280f + Rnd() * 180f;
                _adelaarPos = Player.Position + new Vector3(20f, 22f, 0);
                _adelaarAge = 0f;
                AdelaarLoops++;
                RecordAmbientMessage("🦅 Adelaar in de lucht!");
            }
            else if (_adelaarTimer <= 0) _adelaarTimer = 30f;
        }

        // ❄️ IJs-twijgjes van boom-takken in winter.
        _iceTwigTimer -= dt;
        // The block is for Winter only. Outside winter, an expired countdown is set to 25 s and
        // checked again.
        if (_iceTwigTimer <= 0 && Time.SeasonNow == Season.Winter)
        {
            _iceTwigTimer = 30f + Rnd() * 25f;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                int tx = (int)(Player.Position.X + (Rnd() - 0.5f) * 24f);
                int tz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 24f);
                int ty = (int)(Player.Position.Y + 2 + Rnd() * 6);
                // Six probes are made within ±12 horizontally and 2 to 8 above the player. The
                // first OakLog found gets five Diamond-tile specks on a 0.55 ring.
                if (World.InBounds(tx, ty, tz) && World.Get(tx, ty, tz) == BlockType.OakLog)
                {
                    var tp = new Vector3(tx + 0.5f, ty + 0.5f, tz + 0.5f);
                    // IJs-twijgjes rond de stam.
                    for (int i = 0; i < 5; i++)
                    {
                        float ang = Rnd() * 6.2831855f;
                        Spawn(tp + new Vector3(MathF.Cos(ang) * 0.55f, Rnd() * 0.5f, MathF.Sin(ang) * 0.55f),
                            new Vector3(0, -0.1f, 0), 1.6f, 0.1f, Tile.Diamond);
                    }
                    IceTwigs++;
                    break;
                }
            }
        }
        else if (_iceTwigTimer <= 0) _iceTwigTimer = 25f;

        // 🌪\uFE0F Verre tornado (zeldzaam).
        _distantTornadoTimer -= dt;
        if (_distantTornadoTimer <= 0)
        {
            // This interval is 360 s plus a random part scaled by 240, with no weather or time
            // condition.
            _distantTornadoTimer = 360f + Rnd() * 240f;
            float a = Rnd() * 6.2831855f;
            var tp = Player.Position + new Vector3(MathF.Cos(a) * 70f, 0, MathF.Sin(a) * 70f);
            // The tornado sits on the ground at its own column, 70 blocks away from the
            // player.
            int gy = World.GroundHeight((int)tp.X, (int)tp.Z);
            // Only Y is replaced. X and Z stay at the unrounded 70-block offset.
            tp.Y = gy;
            for (int i = 0; i < 40; i++)
            {
                // Forty particles make four turns (angle i/40·2π·4) rising to 12 blocks, with the
                // radius widening from 1 to 2.8.
                float ang = i / 40f * 6.2831855f * 4;
                float h = i / 40f * 12f;
                var sp = tp + new Vector3(MathF.Cos(ang) * (1 + h * 0.15f), h, MathF.Sin(ang) * (1 + h * 0.15f));
                // The velocity is tangential to the spiral, as in the leaf swirl.
                Spawn(sp, new Vector3(MathF.Cos(ang + 1.57f) * 0.8f, 0.3f, MathF.Sin(ang + 1.57f) * 0.8f),
                    2.5f, 0.18f, Tile.Sand);
            }
            DistantTornados++;
            RecordAmbientMessage("🌪\uFE0F Verre tornado in de verte!");
        }

        // 🌈 Regenboog's-nachts stap-spoor (alleen 's nachts lopen).
        if (walking && Time.Night() > 0.45f && Rnd() < 0.3f)
        {
            Tile[] rainbow = RainbowPalette;
            // The double modulo keeps the index in 0..6 for negative sums. For example, X + Z =
            // -3.2 truncates to -3; then -3 % 7 = -3, plus 7 gives 4, and 4 % 7 = 4. The palette
            // needs at least seven entries.
            int idx = ((int)(Player.Position.X + Player.Position.Z) % 7 + 7) % 7;
            Spawn(Player.Position + new Vector3(0, 0.1f, 0),
                new Vector3((Rnd() - 0.5f) * 0.4f, 0.3f, (Rnd() - 0.5f) * 0.4f), 0.6f, 0.1f, rainbow[idx]);
            NightRainbowSteps++;
        }

        // Vogel-V in vlucht (alleen buiten de nacht).
        _vogelVTimer -= dt;
        // The countdown is only reset when the formation appears. Once it expires, the formation
        // starts on the first frame with a model present and Night() below 0.4.
        if (_vogelVTimer <= 0 && _vogelModel != null && Time.Night() < 0.4f)
        {
            _vogelVTimer = 180f + Rnd() * 120f;
            float a = Rnd() * 6.2831855f;
            var vp = Player.Position + new Vector3(MathF.Cos(a) * 24f, 14f, MathF.Sin(a) * 24f);
            for (int i = 0; i < 5; i++)
            {
                // The ranks work out as: i = 0 is the leader at vp, with rank 0; i = 1 and 2 have
                // rank 1 on opposite sides; i = 3 and 4 have rank 2. Each rank sits 1.2 further
                // sideways, 0.4 higher and 1.6 back on Z.
                int side = i % 2 == 0 ? 1 : -1;
                int rank = (i + 1) / 2;
                var offs = new Vector3(side * rank * 1.2f, rank * 0.4f, -rank * 1.6f);
                // These are real entities, not particles, so Entities grows by five each time. The
                // adds happen outside any loop over Entities.
                Entities.Add(new Entity(vp + offs, _vogelModel, _rng + i * 41, false));
            }
            VogelVFormations++;
        }

        // \ud83d\udc0d + Slangenspoor (kruip end)
        if (walking && Rnd() < 0.2f)
        {
            // The floored coordinates give the block cell the player is standing in. The trail
            // only appears there when that cell holds TallGrass.
            int ex = (int)MathF.Floor(Player.Position.X);
            int ey = (int)MathF.Floor(Player.Position.Y);
            int ez = (int)MathF.Floor(Player.Position.Z);
            if (World.InBounds(ex, ey, ez) && World.Get(ex, ey, ez) == BlockType.TallGrass)
            {
                Spawn(Player.Position + new Vector3(0, 0.15f, 0),
                    new Vector3((Rnd() - 0.5f) * 0.6f, 0.2f, (Rnd() - 0.5f) * 0.6f), 0.5f, 0.1f, Tile.WoolGreen);
                SnakeTrails++;
            }
        }

        // \ud83c\udf81\ud83c\udf81\ud83c\udf81 Driedubbele cadeau-regen (zeldzaam).
        _tripleGiftTimer -= dt;
        // A new drop waits until _giftFall is null. The countdown is not reset meanwhile, so the
        // drop fires as soon as the previous gift is cleared.
        if (_tripleGiftTimer <= 0 && _giftFall == null)
        {
            _tripleGiftTimer = 600f + Rnd() * 300f;
            for (int i = 0; i < 3; i++)
            {
                // The three points sit at 0°, 120° and 240° on an 8-block ring, 24 above the
                // player. Only the first becomes the falling gift; the other two get 12 falling
                // Star particles each.
                float a = i / 3f * 6.2831855f;
                var gp = Player.Position + new Vector3(MathF.Cos(a) * 8f, 24f, MathF.Sin(a) * 8f);
                if (i == 0)
                {
                    _giftFall = gp;
                    _giftFallVel = new Vector3(0f, -1f, 0f);
                }
                else
                    for (int p = 0; p < 12; p++)
                        Spawn(gp, new Vector3((Rnd() - 0.5f) * 0.5f, -2f - Rnd(), (Rnd() - 0.5f) * 0.5f), 3f, 0.2f, Tile.Star);
            }
            TripleGiftDrops++;
            RecordAmbientMessage("\ud83c\udf81\ud83c\udf81\ud83c\udf81 Driedubbele cadeau-regen!");
        }

        // \u2601\ufe0f\ud83d\udca8 Wolkenschaduw: donkere plakjes op grond betekenen (visueel).
        _cloudShadowTimer -= dt;
        if (_cloudShadowTimer <= 0)
        {
            _cloudShadowTimer = 6f + Rnd() * 4f;
            // The ground is read at the player's column. Six Stone particles form a 2.5-block
            // ring, 1.05 above it.
            int bx = World.GroundHeight((int)Player.Position.X, (int)Player.Position.Z);
            for (int i = 0; i < 6; i++)
            {
                float a = i / 6f * 6.2831855f;
                var sp = new Vector3(Player.Position.X + MathF.Cos(a) * 2.5f, bx + 1.05f, Player.Position.Z + MathF.Sin(a) * 2.5f);
                Spawn(sp, new Vector3(0, 0.01f, 0), 1.5f, 0.14f, Tile.Stone);
            }
            CloudShadows++;
        }

        // 🦋 Vogel plukt bloem.
        _vogelPickTimer -= dt;
        if (_vogelPickTimer <= 0)
        {
            _vogelPickTimer = 60f + Rnd() * 40f;
            foreach (var e in Entities)
            {
                if (e.Model == null || e.Model.Name != "Vogel") continue;
                float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                // 625 is 25 squared. Only the first Vogel in range drops three FlowerPink
                // particles.
                if (dx * dx + dz * dz > 625) continue;
                for (int g = 0; g < 3; g++)
                    Spawn(e.Pos + new Vector3(0, -0.2f, 0),
                        new Vector3((Rnd() - 0.5f) * 0.3f, -0.4f, (Rnd() - 0.5f) * 0.3f), 1.4f, 0.12f, Tile.FlowerPink);
                VogelFlowerPicks++;
                break;
            }
        }

        // \ud83c\udf88 Ballon-pops extra spetters.
        if (BalloonReleases > BalloonPops && Rnd() < 0.005f)
        {
            // Pops can only happen while releases exceed pops, so each pop uses up one release.
            // The chance is 0.5% per frame. The burst appears 18 above the player's ground, up to
            // ±10 horizontally.
            BalloonPops++;
            int ry = World.GroundHeight((int)Player.Position.X, (int)Player.Position.Z) + 18;
            var rp = new Vector3(Player.Position.X + (Rnd() - 0.5f) * 20, ry, Player.Position.Z + (Rnd() - 0.5f) * 20);
            Tile[] pal = PartyPalette;
            for (int i = 0; i < 20; i++)
            {
                float a = Rnd() * 6.2831855f;
                Spawn(rp, new Vector3(MathF.Cos(a) * 2.5f, 1.5f + Rnd() * 0.6f, MathF.Sin(a) * 2.5f), 1.2f, 0.13f, pal[i % pal.Length]);
            }
        }

        // The discovery updates run only when none of the early returns above has fired.
        UpdateDiscoveries(dt);
        UpdateDiscoveryHelper(dt);
    }
}
