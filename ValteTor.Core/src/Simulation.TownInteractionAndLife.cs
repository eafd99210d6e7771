/*
 * Handles the town's X-button interactions and keeps the town's crowd of people up to date.
 * NearbyTownSpot and NearbyTownLife decide what the local player is standing next to. The hint
 * methods and the frame handlers both call them, so the shown hint and the action taken on X come
 * from the same check. When X is pressed, the frame handlers clear MountToggle, write a message to
 * LastCraft, and may play a melody, spawn particles, award a star or move the player.
 * UpdateRealTownLife gathers the feet and velocity of every local and remote player into a reused
 * buffer and hands it to World. After that it updates errands and goal tasks and finishes slide
 * rides.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Used as the "sign" filter in NearbyTownSpot, so only signs whose text TownSignFor recognises
    /// are ever found; that is what lets the later TownSignFor(...)!.Value there hold a value.
    /// </summary>
    public static bool IsTownSignWord(string word) => TownSignFor(word).HasValue;

    /// <summary>
    /// Every ride sign shares the same verb, kind "info" and help text; only the emoji and name
    /// differ. Kind "info" lands in the default case of HandleTownInteractionFrame, which shows the
    /// emoji followed by this text.
    /// </summary>
    private static TownSign Ride(string emoji, string name)
        => new TownSign(emoji, name, "Hoe werkt het?", "info",
            "De ingang is vlakbij: druk daar op X om in te stappen. In de rit kijk je vanaf je stoeltje; met C zie je jezelf van buiten.");

    /// <summary>
    /// Also kind "info", so pressing X just shows the "this way to" line with the destination
    /// appended.
    /// </summary>
    private static TownSign Signpost(string emoji, string to)
        => new TownSign(emoji, "Wegwijzer", "Lezen", "info", "Deze kant op naar " + to + "!");

    /// <summary>
    /// The whole message is built up front from thing, bin and sound, and the "recycle" case later
    /// prints it with a short tune and eight sparkles.
    /// </summary>
    private static TownSign Recycle(string thing, string bin, string sound)
        => new TownSign("♻\uFE0F", "Recycling", "Weggooien", "recycle", $"Je gooit {thing} in {bin}: {sound} Goed gesorteerd!");

    /// <summary>
    /// Finds the town spot the player may use and the TownSign describing it. On false, index stays
    /// -1 and sign stays default, so callers must test the result before reading either.
    /// </summary>
    private bool NearbyTownSpot(int local, out int index, out TownSign sign)
    {
        index = -1;
        sign = default;
        // Without a part world, or with a parts layout version below 9, no spot is searched and
        // nothing is offered.
        if (World.PartWorld == null || World.PartsLayoutVersion < 9) return false;
        var p = PlayerByIndex(local);
        // A player who is flying, on a theme-park or town ride, in a figure car or any vehicle, or
        // seated gets no spot, so no hint is shown and X is not taken here.
        if (p.Flying || IsThemeParkRider(local) || FigureCarForLocal(local) >= 0 ||
            LocalVehicleIndex(local) >= 0 ||
            IsLocalPlayerSeated(local) || InTownVehicleFor(local) ||
            World.IsRidingRealTownRide(local))
            return false;
        // Only six spot kinds pass the filter, and signs pass only if their text is a known sign
        // word; every other kind is skipped by the search.
        if (!World.TryFindRealTownSpot(p.Position, s => s.Kind switch
            {
                "sign" => IsTownSignWord(s.Text!),
                "fountain" or "bounce" or "checkin" or "balloon" or "lift" => true,
                _ => false,
            }, out index))
            return false;
        var spot = World.RealTownSpotAt(index);
        // The five fixed kinds get a TownSign built here; the lift verb follows the lift's
        // direction and the balloon verb depends on whether this player already holds a balloon.
        // The default arm is reached only by "sign" spots, and its Kind (eat, game, treasure and
        // so on) is what HandleTownInteractionFrame switches on.
        sign = spot.Kind switch
        {
            "fountain" => new TownSign("⛲","Fontein","Doe een wens","fountain",""),
            "bounce" => new TownSign("🏰","Springkasteel","Springen!","bounce",""),
            "lift" => new TownSign("🛗", "Lift",
                World.RealTownLiftGoesUp(index) ? "Naar het dak" : "Naar beneden", "lift", ""),
            "balloon" => new TownSign("🎈", "Ballonnenverkoper",
                World.HasTownBalloon(local) ? "Praten" : "Een ballon!", "balloon", ""),
            "checkin" => new TownSign("🎫","Incheckbalie","Inchecken","info",
                "Alsjeblieft, je instapkaart: rondvlucht over Steentjesstad, Gate A. Goede vlucht! ✈️"),
            _ => TownSignFor(spot.Text!)!.Value,
        };
        return true;
    }
    /// <summary>
    /// The lift hint wins when there is one; otherwise the nearby spot is shown as "emoji name ·
    /// [X] verb", or null when nothing is near.
    /// </summary>
    public string? TownInteractionHint(int local)
        => TownLiftHint(local)
           ?? (NearbyTownSpot(local, out _, out var s) ? $"{s.Emoji} {s.Name}  ·  [X] {s.Verb}" : null);

    /// <summary>
    /// Returns true when it used this frame's X press. The lift handler runs first, and when it
    /// claims the frame the boulder update for player 1 is skipped for that frame too.
    /// </summary>
    private bool HandleTownInteractionFrame(int local, ref FrameInput frame, float dt)
    {
        if (HandleTownLiftFrame(local, ref frame)) return true;
        if (local == 1) UpdateIndyBoulder(dt);
        // The boulder keeps moving every frame whether or not X is pressed; only what follows
        // needs the press and a nearby spot.
        if (!frame.MountToggle || !NearbyTownSpot(local, out var spotIndex, out var spot)) return false;
        // Clearing the press stops any later handler in the same frame from acting on it again.
        frame.MountToggle = false;
        var player = PlayerByIndex(local); var at = player.Position;
        // One roll counter serves all players and all spots and rises by one on every use. It
        // picks winning turns, prizes, gifts, books, houses and bounce lines without any random
        // call.
        var k = _townSpotRoll++;
        switch (spot.Kind)
        {
            case "eat":
            case "drink":
                // The counter is raised before choosing a flavour and counts drinks as well as
                // food. Flavours follow TownTreats % 5: 1 strawberry, 2 vanilla, 3 chocolate, 4
                // lemon, 0 pistachio. For example, a 7th treat that is an "ijsje" gets vanilla.
                TownTreats++;
                var smaakje = spot.Thing == "ijsje" && TownTreats % 5 == 1 ? " Smaakje aardbei!"
                    : spot.Thing == "ijsje" && TownTreats % 5 == 2 ? " Smaakje vanille!"
                    : spot.Thing == "ijsje" && TownTreats % 5 == 3 ? " Smaakje chocolade!"
                    : spot.Thing == "ijsje" && TownTreats % 5 == 4 ? " Smaakje citroen!"
                    : spot.Thing == "ijsje" ? " Smaakje pistache!" : "";
                // The running count is added only from the second treat onward.
                var eerByGrootste = TownTreats > 1 ? $" (al je {TownTreats}e lekkernij vandaag)" : "";
                LastCraft = spot.Kind == "eat"
                    ? $"{spot.Emoji} Mmm, een {spot.Thing}!{smaakje} Smakelijk eten!{eerByGrootste}"
                    : $"{spot.Emoji} Een {spot.Thing}. Mmm, lekker!{eerByGrootste}";
                PlayMelody(new float[]{ 659.25f, 783.99f, 1046.5f });
                Sparkle(at, 6);
                break;
            case "toy":
                LastCraft = spot.Emoji + " Kijk eens: een " + spot.Thing + " voor jou! Zuinig op zijn.";
                PlayMelody(new float[] { 523.25f, 659.25f, 783.99f, 1046.5f });
                Sparkle(at, 12);
                break;
            case "game":
                // Two turns in every three win: k = 0, 2, 3, 5 win and k = 1, 4 lose. For example,
                // with k = 5 and spotIndex = 7, 5 % 3 = 2 wins and the prize is prizes[(1 + 7) %
                // 6] = "een springbal".
                var win = k % 3 != 1;
                var prizes = new[]{ "een knuffelbeer", "een lolly", "een springbal", "een fluitje", "een glimmende medaille", "een stickervel" };
                var prijs = prizes[(k / 3 + spotIndex) % prizes.Length];
                // An unknown Thing falls through to the wheel-of-fortune text.
                var tell = spot.Thing switch
                {
                    "eendje" => win ? "Je vist een eendje op... met een ster eronder!" : "Je vist een eendje op... zonder ster. Nog een keer?",
                    "blikken" => win ? "Bam! Alle blikken vallen om!" : "De bal scheert er net langs... bijna!",
                    "ring" => win ? "Je ring valt precies om de fles!" : "De ring stuitert van de fles af... bijna!",
                    "grijper" => win ? "De grijper pakt iets vast... en laat het in het bakje vallen!" : "De grijper pakt iets vast... en laat het weer vallen. Oei!",
                    "golf" => win ? "Tik... rol... plop! Hole-in-one!" : "De bal rolt net langs de hole. Bijna!",
                    "pijl" => win ? "Je schiet een pijl... midden in de roos! 🎯" : "Je pijl landt net naast het doel. Bijna!",
                    _ => win ? "Het rad draait, tikt langzamer... en stopt op een prijs!" : "Het rad draait... en stopt op 'nog een keer'.",
                };
                // Only wins raise TownGamesWon and throw confetti; a loss plays a falling two-note
                // tune and asks for another try.
                if (win) { TownGamesWon++; LastCraft = $"{spot.Emoji} {tell} Je wint {prijs}! 🎉"; PlayMelody(new float[] { 523.25f, 659.25f, 783.99f, 1046.5f, 783.99f, 1046.5f }); Confetti(at, 30); }
                else { LastCraft = spot.Emoji + " " + tell + " Druk nog eens op X!"; PlayMelody(new float[] { 392f, 349.23f }); }
                break;
            case "gong":
                // The gong is rung at the spot's own position, not the player's, and
                // RingNinjagoGong supplies the whole message.
                var gong = World.RealTownSpotAt(spotIndex);
                LastCraft = RingNinjagoGong(gong.At);
                break;
            case "bell":
                LastCraft = spot.Thing == "klokken"
                    ? "🔔 Bim, bam, bom! De klokken van de grote kerk luiden over de hele stad."
                    : "🔔 Bim, bam! De klok van de kapel luidt over de bergen.";
                PlayMelody(new float[] { 392, 329.63f, 392, 329.63f, 392, 329.63f });
                break;
            case "treasure":
                // Add reports whether this spot index is new. Treasure, discover and present spots
                // share _townTreasures across all players, so each spot gives at most one star in
                // total.
                var nieuw = _townTreasures.Add(spotIndex);
                if (nieuw) Stars++;
                var afloof = spot.Thing switch
                {
                    "goudklompje" => "een glimmend goudklompje",
                    "goudstaven" => "een stapel glimmende goudstaven",
                    "galjoenen" => "een berg gouden galjoenen",
                    "kleine glanzende fonkelstenen" => "kleine glanzende fonkelstenen",
                    _ => "een kist vol gouden munten",
                };
                // A repeat visit gets the "already found" line and a small sparkle instead of
                // confetti.
                LastCraft = nieuw ? $"{spot.Emoji} Je vindt {afloof}! +1 ⭐" : $"{spot.Emoji} Hier heb je het goud al gevonden. Zoek verder!";
                PlayMelody(new float[] { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.51f });
                if (nieuw) Confetti(at, 40); else Sparkle(at, 8);
                break;
            case "lift":
                // When the lift move fails nothing happens, but the press is still used because
                // the method returns true.
                if (World.TryRealTownLiftTo(spotIndex, out var naar, out var boven))
                {
                    // The player is placed at the other floor with velocity zeroed and flying
                    // cleared, so no earlier motion carries over.
                    player.Position = naar;
                    player.Velocity = Vector3.Zero;
                    player.Flying = false;
                    Planetary?.AdoptCompatibilityAction(local);
                    LastCraft = boven
                        ? "🛗 Pling! Je bent op het dak. Wat een uitzicht over Steentjesstad! (X bij de lift: weer naar beneden)"
                        : "🛗 Pling! Weer beneden in de hal.";
                    PlayMelody(new float[] { 783.99f, 1046.5f });
                }
                break;
            case "balloon":
                // A player already holding a balloon only gets advice, and an empty supply ends
                // with a message; neither plays a tune.
                if (World.HasTownBalloon(local)) { LastCraft = "🎈 Hou je ballon goed vast! Laat je hem los (X), dan vliegt hij naar de wolken."; break; }
                if (!World.GiveTownBalloon(local)) { LastCraft = "🎈 Oei, de ballonnen zijn even op. Kom straks terug!"; break; }
                // Balloon colour follows the local player number: 2 blue, 3 yellow, 4 green, and
                // red for any other.
                var bollen = local switch { 2 => "blauwe", 3 => "gele", 4 => "groene", _ => "rode" };
                LastCraft = $"🎈 Alsjeblieft, een {bollen} ballon voor jou! Kijk maar omhoog.";
                PlayMelody(new float[] { 523.25f, 659.25f, 783.99f });
                break;
            case "discover":
                var fris = _townTreasures.Add(spotIndex);
                if (fris) Stars++;
                LastCraft = spot.Emoji + " " + spot.Thing + (fris ? " +1 ⭐" : "");
                PlayMelody(new float[] { 659.25f, 783.99f, 987.77f, 1318.51f });
                if (fris) Confetti(at, 30); else Sparkle(at, 8);
                break;
            case "present":
                var cadeau = _townTreasures.Add(spotIndex);
                if (cadeau) Stars++;
                var wat = new[] { "een LEGO-treintje", "een knuffelrendier", "een sneeuwbol met een huisje erin", "een rode slee", "een doos vol stenen", "een muts met een pompon" };
                // The gift text changes with k on every press, while the star comes only the first
                // time this spot is used.
                LastCraft = "🎅 Ho, ho, ho! De Kerstman geeft je " + wat[k % wat.Length] + ". Vrolijk kerstfeest!" + (cadeau ? " +1 ⭐" : "");
                PlayMelody(new float[] { 659.25f, 659.25f, 659.25f, 659.25f, 659.25f, 659.25f, 659.25f, 783.99f, 523.25f, 587.33f, 659.25f });
                Confetti(at, 40);
                break;
            case "show":
                LastCraft = spot.Emoji + " " + spot.Thing;
                PlayMelody(new float[] { 523.25f, 659.25f, 783.99f, 659.25f, 783.99f, 1046.5f });
                Confetti(at, 24);
                break;
            case "music":
                LastCraft = spot.Emoji + " " + spot.Thing;
                PlayMelody(new float[] { 523.25f, 587.33f, 659.25f, 698.46f, 783.99f, 880, 987.77f, 1046.5f });
                Sparkle(at, 10);
                break;
            case "fun":
                LastCraft = spot.Emoji + " " + spot.Thing;
                PlayMelody(new float[] { 587.33f, 783.99f, 987.77f });
                Sparkle(at, 10);
                break;
            case "book":
                // The book is chosen from both the roll and the spot, so neighbouring book spots
                // tend to show different titles on the same roll.
                LastCraft = spot.Emoji + " " + TownBooks[(k + spotIndex) % TownBooks.Length];
                PlayMelody(new float[] { 523.25f, 659.25f, 587.33f, 523.25f });
                break;
            case "story":
                LastCraft = spot.Emoji + " " + spot.Thing;
                PlayMelody(new float[] { 523.25f, 659.25f, 587.33f, 523.25f });
                break;
            case "horn":
                LastCraft = spot.Emoji + " " + spot.Thing;
                PlayMelody(new float[] { 196, 196, 261.63f, 196 });
                break;
            case "splash":
                LastCraft = spot.Emoji + " " + spot.Thing;
                PlayMelody(new float[] { 783.99f, 987.77f, 1174.66f });
                Splash(at, 30);
                break;
            case "recycle":
                LastCraft = spot.Emoji + " " + spot.Thing;
                PlayMelody(new float[] { 659.25f, 880 });
                Sparkle(at, 8);
                break;
            case "moon-mission":
                GiveMoonMission(at);
                break;
            case "moon-place":
                // Thing is asserted non-null here; a moon-place sign is expected to name its
                // place.
                VisitMoonPlace(spot.Thing!, at);
                break;
            case "launch":
                LastCraft = $"{spot.Emoji} {spot.Thing}";
                PlayMelody(new float[] { 261.63f, 329.63f, 392f, 523.25f, 659.25f, 783.99f, 1046.5f });
                var launch = World.RealTownSpotAt(spotIndex);
                // The smoke and fire rise from the launch spot itself rather than from the player.
                Puff(launch.At, 40, true);
                break;
            case "idol":
                IndyIdol(spotIndex, at);
                break;
            case "lava":
                LastCraft = $"{spot.Emoji} {spot.Thing}";
                PlayMelody(new float[] { 130.81f, 123.47f, 110f });
                Puff(at + Vector3.UnitY * 0.5f, 16, true);
                break;
            case "stars":
                LastCraft = $"{spot.Emoji} {spot.Thing}";
                PlayMelody(new float[] { 1046.5f, 1318.51f, 1567.98f, 2093f });
                // Twenty-four star tiles spread over a 6 by 6 area, starting 2 to 4.5 units above
                // the player.
                for (var i = 0; i < 24; i++)
                    SpawnFx(at + new Vector3((FxRand() - 0.5f) * 6f,2f + FxRand() * 2.5f,(FxRand() - 0.5f) * 6f),
                        new Vector3(0, 0.15f, 0), 2.5f + FxRand(), 0.1f + FxRand() * 0.06f, Tile.Star, 10f);
                break;
            case "sort":
                // The house depends on the roll and the spot. Any house name not listed in the
                // switch gets the last, "kind and honest" reason.
                var huis = ToverHouses[(k + spotIndex) % ToverHouses.Length];
                var reden = huis switch { "Griffoendor" => "Wat een moed!", "Zwadderich" => "Wat ben jij slim en vastberaden!", "Ravenklauw" => "Wat een slimme kop!", _ => "Wat ben jij lief en eerlijk!" };
                LastCraft = $"🎩 De Sorteerhoed denkt na... Hmm, hmm... {reden} Ik weet het: {huis.ToUpperInvariant()}! 🎉";
                PlayMelody(new float[] { 392f, 523.25f, 659.25f, 783.99f, 1046.5f, 783.99f, 1046.5f });
                Confetti(at, 48);
                break;
            case "fountain":
                LastCraft = "⛲ Je gooit een muntje in de fontein... plons! Doe een wens. ✨";
                PlayMelody(new float[] { 783.99f, 987.77f, 1174.66f });
                Splash(World.RealTownSpotAt(spotIndex).At, 24);
                break;
            case "sandcastle":
                var zand = spotIndex;
                var zandAt = World.RealTownSpotAt(spotIndex).At;
                BuildTownSandcastle(zand, zandAt);
                break;
            case "bounce":
                // Bouncing works only from the ground; in the air it asks the player to land
                // first.
                if (!player.OnGround)
                {
                    LastCraft = "🏰 Eerst landen... en dan weer springen!";
                    break;
                }
                // Only the vertical speed is replaced, set to 9.5, so horizontal movement keeps
                // going through the jump.
                player.Velocity = new Vector3(player.Velocity.X, 9.5f, player.Velocity.Z);
                // The three cheers take turns in k order.
                LastCraft = (k % 3) switch
                {
                    0 => "🏰 Boing! Hoog de lucht in!",
                    1 => "🏰 Boing, boing! Wat een sprong!",
                    _ => "🏰 Hup! Nog hoger!",
                };
                PlayMelody([392f, 523.25f]);
                break;
            // Info signs, rides, signposts and any unlisted kind end here and just show emoji plus
            // text; only "care" also plays a tune.
            default:
                LastCraft = spot.Emoji + " " + spot.Thing;
                if (spot.Kind == "care") PlayMelody(new float[] { 523.25f, 659.25f });
                break;
        }
        // Any spot case counts as handled, even one that changed nothing.
        return true;
    }
    /// <summary>Een kleine fonkeling van gekleurde steentjes boven je hoofd.</summary>
    /// <param name="at">Het feest zelf.</param>
    /// <param name="count">Hoeveel ervan.</param>
    private void Sparkle(Vector3 at, int count)
    {
        // Every particle starts at the same point 1.5 above at, and the tiles cycle through
        // ConfettiTiles by loop index so the colours take turns.
        for (var i = 0; i < count; i++)
            SpawnFx(at + new Vector3(0, 1.5f, 0),
                new Vector3((FxRand() - 0.5f) * 2f, 1.5f + FxRand() * 2f, (FxRand() - 0.5f) * 2f),
                1.2f + FxRand() * 0.5f, 0.08f + FxRand() * 0.05f, ConfettiTiles[i % ConfettiTiles.Length], 2f);
    }
    /// <summary>Gekleurde confetti die omhoog spat en weer neerdwarrelt.</summary>
    /// <param name="at">Het feest zelf.</param>
    /// <param name="count">Hoeveel ervan.</param>
    private void Confetti(Vector3 at, int count)
    {
        // Same pattern as Sparkle but with wider sideways spread, stronger upward values and
        // larger numbers in the last three arguments, giving a bigger burst.
        for (var i = 0; i < count; i++)
            SpawnFx(at + new Vector3(0, 1.6f, 0),
                new Vector3((FxRand() - 0.5f) * 5f, 3f + FxRand() * 4f, (FxRand() - 0.5f) * 5f),
                2.2f + FxRand(), 0.13f + FxRand() * 0.08f, ConfettiTiles[i % ConfettiTiles.Length], 7f);
    }
    /// <summary>Een rookwolk, met vuur erbij als dat gevraagd wordt.</summary>
    /// <param name="at">Het feest zelf.</param>
    /// <param name="count">Hoeveel ervan.</param>
    /// <param name="fire">Ook vonken.</param>
    private void Puff(Vector3 at, int count, bool fire)
    {
        // Each loop adds one cloud tile near ground level. With fire on, every even index also
        // adds a spark, red when i % 4 == 0 and orange otherwise. For example, count 40 gives 40
        // clouds, 10 red and 10 orange sparks.
        for (var i = 0; i < count; i++)
        {
            SpawnFx(at + new Vector3((FxRand() - 0.5f) * 1.5f, 0.3f, (FxRand() - 0.5f) * 1.5f),
                new Vector3((FxRand() - 0.5f) * 1.2f, 2f + FxRand() * 3f, (FxRand() - 0.5f) * 1.2f),
                2.5f + FxRand() * 1.5f, 0.25f + FxRand() * 0.2f, Tile.Cloud, 12f);
            if (fire && i % 2 == 0)
                SpawnFx(at + new Vector3(FxRand() - 0.5f, 0.2f, FxRand() - 0.5f),
                    new Vector3((FxRand() - 0.5f) * 0.8f, 3f + FxRand() * 3f, (FxRand() - 0.5f) * 0.8f),
                    0.9f + FxRand() * 0.5f, 0.12f + FxRand() * 0.08f, i % 4 == 0 ? Tile.WoolRed : Tile.WoolOrange, 9f);
        }
    }
    /// <summary>Opspattend water.</summary>
    /// <param name="at">Het feest zelf.</param>
    /// <param name="count">Hoeveel ervan.</param>
    private void Splash(Vector3 at, int count)
    {
        // Water tiles start 0.6 above at, in a small square around it.
        for (var i = 0; i < count; i++)
            SpawnFx(at + new Vector3((FxRand() - 0.5f) * 1.2f, 0.6f, (FxRand() - 0.5f) * 1.2f),
                new Vector3((FxRand() - 0.5f) * 1.5f, 2.5f + FxRand() * 2.5f, (FxRand() - 0.5f) * 1.5f),
                1f + FxRand() * 0.6f, 0.1f + FxRand() * 0.06f, Tile.Water, 4f);
    }

    public int TownIceCreams { get; private set; }
    public int TownErrandsDone { get; private set; }

    /// <summary>
    /// Rebuilds the list of moving people each frame and hands it to World, then runs errands, goal
    /// tasks and slide exits. A non-finite or non-positive dt stops everything, which also keeps
    /// the remote speed division below valid.
    /// </summary>
    private void UpdateRealTownLife(float dt)
    {
        if (World.PartWorld == null || World.PartsLayoutVersion < 9 ||
            World.RealTownTrafficVehicles == null || !float.IsFinite(dt) || dt <= 0f) return;
        var people = _townLifePeople;
        // Grows the shared buffer by doubling when it is full, for example from 8 to 16 entries.
        // Across frames the array is reused, because only Count is reset.
        void Add(Vector3 feet, Vector3 velocity)
        {
            if (people.Count == people.List.Length) Array.Resize(ref people.List, people.Count * 2);
            people.List[people.Count++] = new World.TownLifePerson(feet, velocity);
        }
        people.Count = 0;
        for (var i = 1; i <= 4; i++)
        {
            // Players sitting on a town ride are left out of the crowd and also get no
            // balloon-hand update.
            if (IsLocalPlayerActive(i) && !World.IsRidingRealTownRide(i))
            {
                var p = PlayerByIndex(i);
                // A driving player counts at the vehicle's position, moving along the steering
                // angle. For example, stuur = 0 and snelheid = 5 give a velocity of (0, 0, 5).
                if (World.TryGetDrivenRealTownVehicle(i, out var rijdend, out var stuur, out _, out var snelheid))
                {
                    var vooruit = new Vector3(MathF.Sin(stuur), 0f, MathF.Cos(stuur)) * snelheid;
                    Add(rijdend, vooruit);
                }
                else
                {
                    Add(p.Position, p.Velocity);
                }
                // The balloon hand sits 1.35 up, 0.45 to the side and 0.25 ahead along the camera
                // yaw. With yaw 0, v = (0, 0, 1) and zijn = (1, 0, 0), so the hand is at the
                // position plus (0.45, 1.35, 0.25).
                var kijk = TownDriveCamera(i);
                var v = new Vector3(MathF.Sin(kijk.Yaw), 0, MathF.Cos(kijk.Yaw));
                var zijn = new Vector3(v.Z, 0, -v.X);
                World.SetTownBalloonHand(i, p.Position + Vector3.UnitY * 1.35f + zijn * 0.45f + v * 0.25f, kijk.Yaw);
            }
        }
        // Spelers op afstand: hun snelheid volgt uit het verschil met de vorige positie.
        if (RemotePlayers != null)
            foreach (var rp in RemotePlayers)
            {
                // The slot is clamped into the Last array. Slot 0, or a stored position still
                // equal to Vector3.Zero, counts as having no earlier sample and gives zero
                // velocity. For example, moving from (10, 0, 0) to (10.5, 0, 0) in dt = 0.05 gives
                // (10, 0, 0).
                var slot = Math.Clamp(rp.Slot, 0, people.Last.Length - 1);
                var v = rp.Slot > 0 && people.Last[slot] != default
                    ? (rp.Pos - people.Last[slot]) / dt : Vector3.Zero;
                people.Last[slot] = rp.Pos;
                Add(rp.Pos, v);
            }
        // Only the filled part of the buffer is passed, together with the time of day.
        World.UpdateRealTownLife(dt, people.List.AsSpan(0, people.Count), Time.Day);
        UpdateTownErrands();
        UpdateTownGoalTasks(dt);
        // For each local player whose slide is done and who can leave, the seated pose is cleared
        // and the player is put at the exit with no speed. If two finish in the same frame, the
        // later message overwrites the earlier one.
        for (var i = 1; i <= 4; i++)
            if (World.PlaySlideDone(i) && World.LeaveRealTownRide(i, out var aan))
            {
                var p = PlayerByIndex(i);
                p.ClearSeatedPose();
                p.Position = aan;
                p.Velocity = Vector3.Zero;
                p.Flying = false;
                Planetary?.AdoptCompatibilityAction(i);
                LastCraft = TownPlayRideText(-5, false);
            }
    }
    /// <summary>
    /// Ride id -5 is the slide and -4 the carousel; any other id gives no hint.
    /// </summary>
    private string? TownPlayRideHint(int local)
        => NearBoardableRide(local) switch
        {
            -5 => "🛝 Glijbaan  ·  [X] Klim de ladder op",
            -4 => "🎠 Draaimolen  ·  [X] Erop en rond!",
            _ => null,
        };
    /// <summary>
    /// An unknown ride id falls back to the slide's "off" line.
    /// </summary>
    private string TownPlayRideText(int ride, bool on)
        => ride switch
        {
            -5 => on
                ? "🛝 Je klimt de ladder op... en wiiieee, de glijbaan af!"
                : "🛝 Wat een vaart! Nog een keer? Druk X bij de ladder.",
            -4 => on
                ? "🎠 Op de draaimolen! Rond en rond en rond... · kijk rond met de muis · X stapt eraf"
                : "🎠 Eraf! Een beetje duizelig? Nog een rondje: X bij de draaimolen.",
            _ => "🛝 Wat een vaart! Nog een keer? Druk X bij de ladder.",
        };

    /// <summary>
    /// Checks run in priority order: the football during player 1's football task, then a
    /// townsperson within 2.4, pigeons, ducks and finally letting go of a balloon. A held balloon
    /// is therefore offered for release only when nothing else is near.
    /// </summary>
    private Simulation.TownLifeAction NearbyTownLife(int local, out int actor)
    {
        actor = -1;
        if (World.PartWorld == null || World.PartsLayoutVersion < 9)
            return TownLifeAction.None;
        var p = PlayerByIndex(local);
        if (p.Flying || IsThemeParkRider(local) || FigureCarForLocal(local) >= 0 ||
            LocalVehicleIndex(local) >= 0 || IsLocalPlayerSeated(local) || InTownVehicleFor(local) ||
            World.IsRidingRealTownRide(local))
            return TownLifeAction.None;
        int ball;
        // During the football task, standing at the ball counts as talking to the goal-task actor
        // even when that actor is far away.
        if (local == 1 && TownGoalTask == "football"
            && World.TownBallAtPlayer(p.Position, out ball))
        {
            actor = _goalTaskActor;
            return TownLifeAction.Talk;
        }
        if (World.TryFindTownLifeActor(p.Position, 2.4f, out actor, out _))
            return TownLifeAction.Talk;
        if (NearTownPigeons(p.Position)) return TownLifeAction.Pigeons;
        // Ducks answer only at the waterside and within 60 units of the duck position, checked
        // with squared distances to avoid a square root.
        if (World.AtTownWaterside(p.Position) && Vector3.DistanceSquared(
                World.TownDuckPosition, p.Position) < 60f * 60f) return TownLifeAction.Ducks;
        if (World.HasTownBalloon(local)) return TownLifeAction.LetGo;
        return TownLifeAction.None;
    }
    /// <summary>
    /// Pigeons count only inside a box 46 to 82 along X and -17 to 17 along Z from the town origin,
    /// and only if a pigeon actor whose used flag is false is within 9 units and less than 1 unit
    /// apart in height.
    /// </summary>
    private bool NearTownPigeons(Vector3 feet)
    {
        var dx = feet.X - BrickRealTownPlan.OriginX;
        var dz = feet.Z - BrickRealTownPlan.OriginZ;
        if (dx < 46f || dx > 82f || dz < -17f || dz > 17f) return false;
        for (var i = 0; i < World.TownLifeActorCount; i++)
        {
            var (actor, position, used, _) = World.TownLifeActorState(i);
            if (!used && actor.Role == TownLifeRole.Pigeon && Vector3.DistanceSquared(position, feet) < 9f * 9f && MathF.Abs(position.Y - feet.Y) < 1f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The robber hint comes first, then the nearby-life hint. When nothing is near, a resident
    /// hint is shown, or for player 1 with an active errand a reminder of what to deliver and to
    /// whom.
    /// </summary>
    public string? TownLifeHint(int local)
    {
        var robber = TownRobberHint(local);
        if (robber != null) return robber;
        switch (NearbyTownLife(local, out var actor))
        {
            case TownLifeAction.Talk:
                var a = World.TownLifeActorState(actor).Item1;
                // Only the first letter of the name is capitalised for display.
                var naam = char.ToUpperInvariant(a.Name[0]) + a.Name[1..];
                return a.Role switch
                {
                    TownLifeRole.Dog => $"🐶 {naam}  ·  [X] Aaien",
                    TownLifeRole.Musician => $"🎸 {naam}  ·  [X] Vraag om een liedje",
                    TownLifeRole.IceCream => $"🍦 {naam}  ·  [X] Een ijsje!",
                    TownLifeRole.BalloonSeller => World.HasTownBalloon(local) ? $"🎈 {naam}  ·  [X] Praten" : $"🎈 {naam}  ·  [X] Een ballon!",
                    TownLifeRole.Goal => TownGoalHint(local, actor, a, naam),
                    _ => ErrandFrom(a.Name) >= 0 && _errand < 0 && local == 1
                        ? $"💬 {naam}{DoingHint(TownPurposeDoing(actor, a))}  ·  [X] Praten  ·  heeft een klusje voor je!"
                        : $"💬 {naam}{DoingHint(TownPurposeDoing(actor, a))}  ·  [X] Praten",
                };
            case TownLifeAction.Pigeons:
                return "🐦 Duiven  ·  [X] Strooi broodkruimels";
            case TownLifeAction.Ducks:
                return "🦆 Eendjes  ·  [X] Roep ze: kwak kwak!";
            case TownLifeAction.LetGo:
                return "🎈 Je ballon  ·  [X] Laat hem los";
            default:
                return TownResidentHint(local) ?? (local == 1 && _errand >= 0 ? $"📦 Breng {TownErrands[_errand].Item2} naar {TownErrands[_errand].Item4}" : null);
        }
    }

    /// <summary>
    /// Runs only on an X press. Catching a robber comes first, except inside a town vehicle. When
    /// nothing is near, the press is passed still set to the resident handler.
    /// </summary>
    private bool HandleTownLifeFrame(int local, ref FrameInput frame, float dt)
    {
        if (!frame.MountToggle) return false;
        if (!InTownVehicleFor(local) && CatchTownRobber(local))
        {
            frame.MountToggle = false;
            return true;
        }
        var action = NearbyTownLife(local, out var actor);
        if (action == TownLifeAction.None)
            return HandleTownResidentFrame(local, ref frame);
        // From here on the press belongs to this handler, even if feeding or calling fails with a
        // "too far" message.
        frame.MountToggle = false;
        var p = PlayerByIndex(local);
        switch (action)
        {
            case TownLifeAction.Talk:
                LastCraft = TalkToTownsperson(local, actor, p.Position);
                break;
            case TownLifeAction.Pigeons:
                if (World.FeedTownPigeons(p.Position))
                {
                    LastCraft = "🐦 Je strooit broodkruimels... daar komen de duiven! Roekoe, roekoe!";
                    PlayMelody(new[] { 330f, 294f, 330f, 294f });
                }
                else LastCraft = "🐦 De duiven zijn te ver weg.";
                break;
            case TownLifeAction.Ducks:
                if (World.CallTownDucks(p.Position))
                {
                    LastCraft = "🦆 Kwak kwak! Mama eend en haar eendjes zwemmen naar je toe.";
                    PlayMelody(new[] { 587.33f, 523.25f, 587.33f, 523.25f });
                }
                else LastCraft = "🦆 De eendjes zijn te ver weg.";
                break;
            case TownLifeAction.LetGo:
                // The balloon is released with no further check, because NearbyTownLife offers
                // LetGo only while one is held.
                World.ReleaseTownBalloon(local);
                LastCraft = "🎈 Je laat je ballon los... daar gaat hij, hoog de lucht in! Dag ballon!";
                PlayMelody(new[] { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.51f });
                break;
        }
        return true;
    }
}
