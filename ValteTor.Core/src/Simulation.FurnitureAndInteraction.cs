/*
 * Routes a use of a block to its effect. TryInteractBlock checks cakes, edibles and circuit blocks
 * first, then picks a handler by block type: chests, switches, beds, seats or the furniture
 * handler. UseFurniture plays each piece of furniture's reaction, mostly particles from Spawn, a
 * note or a melody, and a Dutch message in LastCraft; it passes the five game types to
 * PlayFurnitureGame, whose shared turn counter makes every third play a win. IsInteractiveTarget
 * and InteractBlockHint answer, for the same cell, whether it reacts and what hint text to show,
 * and both read the same enum ranges as TryInteractBlock. StartResting and UpdateResting share
 * RestingTime and _restSeat: the first arms a rest session and sends tamed animals to the seat,
 * and the second advances it by dt, cancels it when the player stands or drifts away, and pays out
 * at RestSeconds.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns false when there is no world, when the cell is outside it, or when the type has no
    /// case below. It returns true otherwise, except for the light types, whose result comes from
    /// TryToggleCircuitLight.
    /// </summary>
    public bool UseFurniture(int x, int y, int z)
    {
        if (World == null || !World.InBounds(x, y, z)) return false;
        var type = World.Get(x, y, z);
        // Effect origin at the horizontal center of the cell, 0.7 above its lower face; for
        // example, cell (4, 10, -2) gives (4.5, 10.7, -1.5).
        var pos = new Vector3(x + .5f, y + 0.7f, z + .5f);
        // Both counters rise before the type is known, so a type that ends in default still counts
        // as a use even though false is returned.
        FurnitureUses++;
        FurnitureInteractions++;
        switch (type)
        {
            // On and off variants of each lamp share this case. The sparkle, note and NoteHits
            // happen before the toggle, so they also occur when TryToggleCircuitLight returns
            // false.
            case BlockType.Kroonluchter:
            case BlockType.Vloerlamp:
            case BlockType.Nachtlampje:
            case BlockType.Kaarsenstandaard:
            case BlockType.KroonluchterUit:
            case BlockType.VloerlampUit:
            case BlockType.NachtlampjeUit:
            case BlockType.KaarsenstandaardUit:
                SparkleBurst(pos);
                // Single-tone reactions set LastNoteHz and increment NoteHits together. Reactions
                // with several tones call PlayMelody instead and leave both fields untouched.
                LastNoteHz = 660;
                NoteHits++;
                LastFurnitureAction = "licht";
                return TryToggleCircuitLight(x, y, z);
            case BlockType.Vuurkorf:
                // Ten particles with a vertical launch speed of 1.2 plus one Rnd() draw. Each
                // sideways component is (Rnd()-.5f)*.5f, drawn separately for x and z; the other
                // particle cases follow the same shape with their own counts and scales.
                for (int i = 0; i < 10; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.5f,1.2f+Rnd(),(Rnd()-.5f)*.5f), 1.2f, .1f, Tile.CandyRed);
                LastNoteHz = 220;
                NoteHits++;
                LastFurnitureAction = "vuur";
                LastCraft = "🔥 Het vuurtje knettert. Lekker warm!";
                return true;
            case BlockType.Koelkast:
                LastNoteHz = 300;
                NoteHits++;
                LastFurnitureAction = "koelkast";
                LastCraft = "🧊 Je pakt iets lekkers uit de koelkast.";
                return true;
            case BlockType.Fornuis:
                for (int i = 0; i < 6; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.4f,0.9f,(Rnd()-.5f)*.4f), 1f, .08f, Tile.Cloud);
                LastNoteHz = 392;
                NoteHits++;
                LastFurnitureAction = "koken";
                LastCraft = "🍳 Je kookt iets — het dampt heerlijk.";
                return true;
            case BlockType.Broodrooster:
                PlayMelody(new float[]{523.25f, 880});
                SparkleBurst(pos);
                LastFurnitureAction = "broodrooster";
                LastCraft = "🍞 Ping! De boterhammen springen omhoog.";
                return true;
            case BlockType.Waterkoker:
                for (int i = 0; i < 8; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.3f,1.1f,(Rnd()-.5f)*.3f), 1.3f, .07f, Tile.Cloud);
                LastNoteHz = 500;
                NoteHits++;
                LastFurnitureAction = "waterkoker";
                LastCraft = "☕ De waterkoker fluit — thee!";
                return true;
            case BlockType.Gootsteen:
                for (int i = 0; i < 8; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.3f,0.5f,(Rnd()-.5f)*.3f), 0.8f, .06f, Tile.Water);
                LastNoteHz = 350;
                NoteHits++;
                LastFurnitureAction = "kraan";
                LastCraft = "🚰 Klaar met afwassen!";
                return true;
            case BlockType.Schommel:
                // Math.Max only ever raises upward speed. A player already rising at 8 keeps 8,
                // and one falling at -2 is set to 6.5. Glijbaan, Trampolinetje and Tuinladder use
                // the same rule with 3, 11 and 5.5.
                Player.Velocity.Y = Math.Max(Player.Velocity.Y, 6.5f);
                LastFurnitureAction = "schommel";
                LastCraft = "🎠 Hoger, hoger! Wat een schommel.";
                return true;
            case BlockType.Glijbaan:
                Player.Velocity.Y = Math.Max(Player.Velocity.Y, 3f);
                SparkleBurst(pos);
                LastFurnitureAction = "glijbaan";
                LastCraft = "🛝 Wheee! Naar beneden!";
                return true;
            case BlockType.Trampolinetje:
                Player.Velocity.Y = Math.Max(Player.Velocity.Y, 11f);
                LastNoteHz = 700;
                NoteHits++;
                LastFurnitureAction = "trampoline";
                LastCraft = "🤸 Boing! Kijk hoe hoog!";
                return true;
            case BlockType.Zandbak:
                for (int i = 0; i < 10; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.8f,0.7f,(Rnd()-.5f)*.8f), 1f, .08f, Tile.Sand);
                LastFurnitureAction = "zandbak";
                LastCraft = "🏖️ Je maakt een zandkasteel!";
                return true;
            // The five game types share PlayFurnitureGame, which writes its own
            // LastFurnitureAction and message and always returns true.
            case BlockType.Voetbaldoel:
            case BlockType.Dartbord:
            case BlockType.Flipperkast:
            case BlockType.Tafelvoetbal:
            case BlockType.Bordspel:
                return PlayFurnitureGame(type, pos);
            case BlockType.Poppenhuis:
                SparkleBurst(pos);
                CheerPetsAround(pos, 8f, 3f);
                LastFurnitureAction = "poppenhuis";
                LastCraft = "🏠 Je speelt met het poppenhuis — je vriendjes kijken mee.";
                return true;
            case BlockType.Schilderij:
                LastFurnitureAction = "schilderij";
                LastCraft = "🖼️ Mooi schilderij. Wie heeft dat gemaakt?";
                return true;
            case BlockType.Spiegel:
                DoEmote(Emote.Wave);
                LastFurnitureAction = "spiegel";
                LastCraft = "🪞 Hé, dat ben jij! Je zwaait naar jezelf.";
                return true;
            case BlockType.Plantenbak:
                for (int i = 0; i < 6; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.4f,0.8f,(Rnd()-.5f)*.4f), 1.2f, .08f, Tile.FlowerRed);
                LastFurnitureAction = "plant";
                LastCraft = "🌷 Je geeft de plant water. Hij bloeit!";
                return true;
            case BlockType.Staandeklok:
                PlayMelody(new float[]{392, 523.25f, 392});
                LastFurnitureAction = "klok";
                LastCraft = $"🕰️ Bing-bong! Het is dag {DayNumber}.";
                return true;
            case BlockType.Aquarium:
                for (int i = 0; i < 8; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.3f,0.6f,(Rnd()-.5f)*.3f), 1.4f, .06f, Tile.Water);
                LastNoteHz = 600;
                NoteHits++;
                LastFurnitureAction = "aquarium";
                LastCraft = "🐠 De visjes zwemmen rondjes. Rustgevend.";
                return true;
            case BlockType.Tuinkabouter:
                DoEmote(Emote.Wave);
                LastFurnitureAction = "kabouter";
                LastCraft = "🧙 De tuinkabouter kijkt je vrolijk aan. Je zwaait terug.";
                return true;
            case BlockType.Vogelbadje:
            case BlockType.Vogelhuisje:
            case BlockType.Vogelvoedertafel:
                // Three bird types share one effect; only the message differs, and the bath
                // wording appears only for Vogelbadje.
                for (int i = 0; i < 7; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.7f,1.2f+Rnd(),(Rnd()-.5f)*.7f), 1.4f, .08f, Tile.Hartjes);
                LastNoteHz = 900;
                NoteHits++;
                LastFurnitureAction = "vogels";
                LastCraft = type == BlockType.Vogelbadje ? "🐦 De vogeltjes komen een badje nemen!" : "🐦 De vogeltjes komen eten. Wat een gefladder!";
                return true;
            case BlockType.Fontein:
                for (int i = 0; i < 14; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.5f, 1.6f + Rnd(),(Rnd()-.5f)*.5f), 1.6f, .07f, Tile.Water);
                LastNoteHz = 520;
                NoteHits++;
                LastFurnitureAction = "fontein";
                LastCraft = "⛲ De fontein spettert vrolijk omhoog.";
                return true;
            case BlockType.Windmolentje:
                SparkleBurst(pos);
                LastFurnitureAction = "windmolen";
                LastCraft = "🌬️ De wiekjes draaien rond in de wind.";
                return true;
            case BlockType.Vogelverschrikker:
                LastFurnitureAction = "verschrikker";
                LastCraft = "🎃 Hij bewaakt je moestuin. Streng maar eerlijk.";
                return true;
            case BlockType.Tuinhek:
                LastNoteHz = 280;
                NoteHits++;
                LastFurnitureAction = "hek";
                LastCraft = "🚧 Het hekje piept. Netjes afgezet!";
                return true;
            case BlockType.Kruiwagen:
                for (int i = 0; i < 6; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.5f,0.8f,(Rnd()-.5f)*.5f), 1f, .08f, Tile.Dirt);
                LastFurnitureAction = "kruiwagen";
                LastCraft = "🛒 Je kiept een lading aarde uit de kruiwagen.";
                return true;
            case BlockType.Tuinladder:
                Player.Velocity.Y = Math.Max(Player.Velocity.Y, 5.5f);
                LastFurnitureAction = "ladder";
                LastCraft = "🪜 Hup, een stukje omhoog!";
                return true;
            case BlockType.Vlaggenmast:
                PlayMelody(new float[]{523.25f, 659.25f});
                LastFurnitureAction = "vlag";
                LastCraft = "🚩 De vlag gaat in top!";
                return true;
            case BlockType.Tentje:
                LastFurnitureAction = "tent";
                LastCraft = "⛺ Lekker kamperen in je eigen tuin.";
                return true;
            case BlockType.Moestuinbak:
                for (int i = 0; i < 8; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.6f,0.7f,(Rnd()-.5f)*.6f), 1.2f, .08f, Tile.Leaves);
                LastFurnitureAction = "moestuin";
                LastCraft = "🥕 Je wiedt de moestuin. De plantjes groeien goed!";
                return true;
            case BlockType.Waslijn:
                LastFurnitureAction = "waslijn";
                LastCraft = "🧺 De was wappert in de wind.";
                return true;
            case BlockType.Barbecue:
                for (int i = 0; i < 9; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.4f,1.0f+Rnd()*.6f,(Rnd()-.5f)*.4f), 1.3f, .09f, Tile.Cloud);
                LastNoteHz = 340;
                NoteHits++;
                LastFurnitureAction = "bbq";
                LastCraft = "🍖 De barbecue sist en geurt heerlijk!";
                return true;
            case BlockType.Boekenplank:
                LastFurnitureAction = "boek";
                LastCraft = "📚 Je bladert door een boek. Mooie plaatjes!";
                return true;
            case BlockType.Wandkompas:
                LastFurnitureAction = "kompas";
                // The (int) casts truncate toward zero, so a player at x = -3.7 is reported as
                // x=-3. Height is not shown.
                LastCraft = $"🧭 Je staat op x={(int)Player.Position.X}, z={(int)Player.Position.Z}.";
                return true;
            case BlockType.Prullenbak:
                LastNoteHz = 240;
                NoteHits++;
                LastFurnitureAction = "prullenbak";
                LastCraft = "🗑️ Plop! Netjes weggegooid.";
                return true;
            case BlockType.Kapstok:
                LastFurnitureAction = "kapstok";
                LastCraft = "🧥 Je hangt je jas op. Welkom thuis!";
                return true;
            case BlockType.Schoenenrek:
                LastFurnitureAction = "schoenen";
                LastCraft = "👟 Schoenen netjes op een rijtje.";
                return true;
            case BlockType.Speelgoedkist:
                SparkleBurst(pos);
                CheerPetsAround(pos, 8f, 3f);
                LastFurnitureAction = "speelgoed";
                LastCraft = "🧸 Je haalt je speelgoed eruit — je vriendjes komen kijken!";
                return true;
            case BlockType.Muziekstandaard:
                PlayMelody(new float[]{392, 440, 493.88f, 523.25f});
                LastFurnitureAction = "muziek";
                LastCraft = "🎼 Je speelt een klein stukje van blad.";
                return true;
            case BlockType.Trommeltje:
                PlayMelody(new float[]{180, 180, 240});
                CheerPetsAround(pos, 10f, 3f);
                LastFurnitureAction = "trommel";
                LastCraft = "🥁 Boem-boem-tsj! De dieren dansen mee.";
                return true;
            case BlockType.Telescoop:
                LastFurnitureAction = "telescoop";
                // Night test on Time.Day: values below 0.1 or above 0.65 pick the starry message.
                // For example, 0.8 gives stars and 0.4 gives the come-back-tonight text.
                LastCraft = Time.Day < 0.1f || Time.Day > 0.65f
                    ? "🔭 Wauw, wat een sterrenhemel!" : "🔭 Overdag zie je weinig sterren — kom vanavond terug.";
                return true;
            case BlockType.Wereldbol:
                SparkleBurst(pos);
                LastFurnitureAction = "wereldbol";
                LastCraft = "🌍 Je draait de wereldbol rond. Waar zou je heen gaan?";
                return true;
            case BlockType.Schoolbord:
                LastFurnitureAction = "schoolbord";
                LastCraft = "🖍️ Je tekent iets op het bord.";
                return true;
            case BlockType.Tekentafel:
                SparkleBurst(pos);
                LastFurnitureAction = "tekenen";
                LastCraft = "🎨 Je maakt een tekening. Mooi geworden!";
                return true;
            case BlockType.Spaarpot:
                LastNoteHz = 780;
                NoteHits++;
                LastFurnitureAction = "spaarpot";
                // Reports the current Stars total without changing it.
                LastCraft = $"🐷 Kling! Je hebt {Stars} sterren gespaard.";
                return true;
            case BlockType.Fotolijstje:
                LastFurnitureAction = "foto";
                LastCraft = "🖼️ Een foto van een mooi moment.";
                return true;
            case BlockType.Deurbel:
                PlayMelody(new float[]{659.25f, 523.25f});
                LastFurnitureAction = "deurbel";
                LastCraft = "🔔 Ding-dong! Er is iemand aan de deur.";
                return true;
            case BlockType.Sleutelrek:
                LastNoteHz = 880;
                NoteHits++;
                LastFurnitureAction = "sleutels";
                LastCraft = "🔑 Rinkel — je sleutels hangen op hun plek.";
                return true;
            case BlockType.Postvakje:
                LastFurnitureAction = "post";
                LastCraft = "✉️ Er zit een briefje in het postvakje!";
                return true;
            case BlockType.Badeend:
                LastNoteHz = 1000;
                NoteHits++;
                for (int i = 0; i < 5; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.3f,0.7f,(Rnd()-.5f)*.3f), 1f, .06f, Tile.Water);
                LastFurnitureAction = "badeend";
                LastCraft = "🦆 Piep-piep! De badeend dobbert vrolijk.";
                return true;
            case BlockType.Wasmand:
                LastFurnitureAction = "wasmand";
                LastCraft = "🧺 De was is gesorteerd. Goed bezig!";
                return true;
            case BlockType.Koffiehoek:
                for (int i = 0; i < 6; i++) Spawn(pos, new Vector3((Rnd()-.5f)*.25f,0.9f,(Rnd()-.5f)*.25f), 1.1f, .06f, Tile.Cloud);
                LastFurnitureAction = "koffie";
                LastCraft = "☕ Even lekker uitrusten met wat warms.";
                return true;
            // Types without a case, including any inside the ranges TryInteractBlock sends here,
            // return false.
            default:
                return false;
        }
    }

    /// <summary>
    /// Public, so it can be called with any type and position. Types other than the four named ones
    /// get the dice wording.
    /// </summary>
    public bool PlayFurnitureGame(BlockType type, Vector3 pos)
    {
        // _furnitureGameTurns is shared by every game type and is not reset here. Turns 1 and 2
        // lose and turn 3 wins whatever furniture was used, so dartboard, pinball, dartboard
        // yields one win, on the third play.
        _furnitureGameTurns++;
        bool win = _furnitureGameTurns % 3 == 0;
        // A win adds one star and calls GameWinBurst(true); a loss only sparkles at pos.
        if (win) { Stars++; GameWinBurst(true); } else SparkleBurst(pos);
        LastFurnitureAction = win ? "gewonnen" : "gespeeld";
        LastCraft = type switch
        {
            BlockType.Voetbaldoel => win ? "⚽ GOAL! Wat een schot! +1 ⭐" : "⚽ Net ernaast — nog een keer!",
            BlockType.Dartbord => win ? "🎯 In de roos! +1 ⭐" : "🎯 Bijna in de roos, probeer nog eens.",
            BlockType.Flipperkast => win ? "🕹️ Highscore! +1 ⭐" : "🕹️ Balletje kwijt — opnieuw!",
            BlockType.Tafelvoetbal => win ? "🥅 Jij wint het potje! +1 ⭐" : "🥅 Spannend potje tafelvoetbal.",
            _ => win ? "🎲 Jij wint het spelletje! +1 ⭐" : "🎲 Jouw zet... spannend!",
        };
        // Always true, so UseFurniture reports every game use as handled.
        return true;
    }

    /// Even rusten op een zitplaats: pas na een paar seconden zitten komen tamme dieren erbij zitten.
    private void StartResting(int x, int y, int z, BlockType seat)
    {
        // Any positive value arms the session, because UpdateResting returns early while
        // RestingTime is zero or less. A value of 0.01 starts the count at practically zero.
        RestingTime = 0.01f;
        // Center of the seat block; UpdateResting measures the player's horizontal drift from this
        // point.
        _restSeat = new Vector3(x + .5f, y + .5f, z + .5f);
        // Tamme dieren die in de buurt zijn komen aangelopen en gaan zitten
        int sitters = 0;
        foreach (var e in Entities)
        {
            // Only non-null, tamed entities that have a model and whose behavior is not Swim are
            // sent to the seat.
            if (e == null || !e.Tamed || e.Model == null || e.Model.Behavior == Behavior.Swim) continue;
            float dx = e.Pos.X - _restSeat.X, dz = e.Pos.Z - _restSeat.Z;
            // Horizontal distance only, compared squared against 16 * 16 = 256. An animal 10 off
            // along x and 13 along z (100 + 169 = 269) is skipped, and height is ignored.
            if (dx * dx + dz * dz > 16 * 16) continue;
            // Places the animals on a ring of radius 1.6 around the seat, turning 1.9 radians per
            // animal. The first target is 1.6 along +x; the second is about (-0.52, 0, 1.51) from
            // the seat. Only FollowTarget is set here.
            e.FollowTarget = _restSeat + new Vector3(MathF.Cos(sitters * 1.9f) * 1.6f, 0, MathF.Sin(sitters * 1.9f) * 1.6f);
            sitters++;
        }
        string what = seat switch
        {
            BlockType.Bank => "Je ploft op de bank",
            BlockType.Hangmat => "Je schommelt in de hangmat",
            BlockType.Zitzak => "Je zakt weg in de zitzak",
            BlockType.Schommelstoel => "Je wiegt heen en weer",
            _ => "Je zit lekker",
        };
        // Zero sitters picks the wording that suggests taming an animal. Otherwise the count is
        // shown with the singular or plural form.
        LastCraft = sitters <= 0
            ? $"🪑 {what}. Blijf even zitten om uit te rusten (of tem een dier voor gezelschap)."
            : $"🪑 {what} — {sitters} {(sitters == 1 ? "vriendje komt" : "vriendjes komen")} erbij zitten. Blijf even zitten om uit te rusten.";
    }

    /// Tijd op de zitplaats: na ~25 s is het "uitgerust" (met sterrentelling en feestje).
    private void UpdateResting(float dt)
    {
        // Zero or below means no rest session is running.
        if (RestingTime <= 0f) return;
        // Standing up ends the session; RestingTime returns to zero, so counting starts again only
        // after a new StartResting.
        if (!Player.Sitting) { RestingTime = 0f; return; }
        float dx = Player.Position.X - _restSeat.X, dz = Player.Position.Z - _restSeat.Z;
        // Drifting more than 3 blocks horizontally (9 when squared) from _restSeat also cancels
        // the session; a move of 2 along x and 2.5 along z (10.25) cancels it.
        if (dx * dx + dz * dz > 9) { RestingTime = 0f; return; }
        // The count compares whole half-seconds before and after this step, so a heart spawns each
        // time a 0.5 s mark is crossed, for example going from 0.49 to 0.51. A step that spans
        // several marks still spawns only one heart.
        float before = RestingTime;
        RestingTime += dt;
        // Heel even een knipoog-hartje omhoog tijdens het rusten
        if ((int)(RestingTime * 2) != (int)(before * 2))
            Spawn(Player.Position + new Vector3(0, 1.7f, 0), new Vector3((Rnd() - .5f) * .3f, .7f, (Rnd() - .5f) * .3f), 1.6f, .1f, Tile.Hartjes);
        // Fires only on the step that crosses RestSeconds. RestingTime keeps growing afterwards
        // without firing again until the session is cancelled and re-armed.
        if (before < RestSeconds && RestingTime >= RestSeconds)
        {
            RestsCompleted++;
            CheerPetsAround(_restSeat, 12f, 4f);
            PlayMelody(new float[] { 523.25f, 659.25f, 783.99f });
            // The star is limited to one per DayNumber through _lastRestRewardDay. RestsCompleted,
            // the cheer and the melody still happen on every completed rest.
            if (_lastRestRewardDay != DayNumber)
            {
                _lastRestRewardDay = DayNumber;
                Stars++;
                LastCraft = "🪑 Lekker uitgerust! +1 ⭐ (één keer per dag)";
            }
            else LastCraft = "🪑 Lekker uitgerust! Je vriendjes vinden het ook gezellig.";
        }
    }

    /// Op de (gouden) troon zitten: eerste keer extra sterren, je dieren komen bij je zitten/staan.
    private void SitOnThrone(int x, int y, int z)
    {
        // ThroneSits counts every call and is not reset here; a value of 1 marks the first sit
        // below.
        ThroneSits++;
        // Origin is the cell's horizontal center one full block above its lower face, higher than
        // the 0.7 used by UseFurniture.
        var at = new Vector3(x + .5f, y + 1f, z + .5f);
        PlayMelody(new float[] { 392, 523.25f, 659.25f });
        for (int i = 0; i < 14; i++)
        {
            // A random angle over a full turn (2π) gives each of the 14 gold particles a
            // horizontal speed of 0.7 in its own direction.
            float a = Rnd() * 6.2831855f;
            Spawn(at, new Vector3(MathF.Cos(a) * .7f, 1.4f + Rnd() * .8f, MathF.Sin(a) * .7f), 1.8f, .12f, Tile.Gold);
        }
        CheerPetsAround(at, 10f, 4f);
        // Counts every entity in Entities whose DanceTimer is above zero, after CheerPetsAround,
        // with no distance or tamed filter, so animals dancing elsewhere also count.
        int bowing = 0;
        foreach (var e in Entities)
            if (e != null && e.DanceTimer > 0f) bowing++;
        // Only the first sit pays two stars and sets LastAchievement; LastCraft is written on
        // every sit.
        if (ThroneSits == 1)
        {
            Stars += 2;
            LastAchievement = "👑 Je eerste keer op de troon! +2 ⭐";
        }
        LastCraft = bowing <= 0
            ? "👑 Op de troon! Nu nog onderdanen — tem een dier."
            : $"👑 Op de troon! {bowing} {(bowing == 1 ? "dier buigt" : "dieren buigen")} voor je.";
    }

    /// <summary>
    /// Out-of-bounds cells give false. In bounds, it answers true for circuit blocks, edibles and
    /// the fruit bakery, then checks the type list below.
    /// </summary>
    public bool IsInteractiveTarget(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return false;
        if (CircuitBlocks.IsCircuit(World.Get(x, y, z)))
            return true;
        if (CakeEating.IsEdible(World.Get(x, y, z)))
            return true;
        if (World.Get(x, y, z) == BlockType.FruitBakkerij) return true;
        // Both bounds of each range are inclusive.
        var t = World.Get(x, y, z);
        // This range test depends on the enum order. Every type that UseFurniture handles must lie
        // between Kroonluchter and Koffiehoek, or between KroonluchterUit and KaarsenstandaardUit.
        // Adding or moving enum members changes what both this method and TryInteractBlock accept.
        return t is >= BlockType.Kroonluchter and <= BlockType.Koffiehoek ||
               t is >= BlockType.KroonluchterUit and <= BlockType.KaarsenstandaardUit ||
               t is BlockType.Knop or BlockType.KnopIngedrukt ||
               t is BlockType.Luik or BlockType.LuikOpen ||
               t is BlockType.Stoel or BlockType.Kast or BlockType.Oven or BlockType.OvenAan ||
               t is BlockType.Muziekdoos or BlockType.BedHoofd or BlockType.BedVoet ||
               t is BlockType.Bank or BlockType.Troon or BlockType.Kruk or BlockType.Schommelstoel or BlockType.Hangmat or BlockType.Zitzak or BlockType.Picknicktafel;
    }

    /// <summary>
    /// Returns an empty string for cells outside the world and for any type that nothing matches.
    /// The if checks run before the switch, so cakes, a circuit device that can be resolved and
    /// lights get their hint first.
    /// </summary>
    public string InteractBlockHint(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return "";
        BlockType block = World.Get(x, y, z);
        // The cake hint includes the remaining portion count from CakeEating.Portions.
        if (CakeEating.IsCake(block))
            return "Rechtsklik: stukje taart eten · " + CakeEating.Portions(block) + " stukjes over";
        if (block == BlockType.Cupcake)
            return "Rechtsklik: cupcake eten · 1 stukje";
        // The name is read from Definitions by the numeric value of Kind. If TryGetCircuitDevice
        // fails, the block falls through to the switch, which has no CircuitDevice arm, so the
        // hint is empty.
        if (block == BlockType.CircuitDevice && TryGetCircuitDevice(x, y, z, out var deviceView))
            return CircuitDevices.Definitions[(int)deviceView.Kind].Name +
                   " · Rechtsklik: uitleg · Shift+rechtsklik: instellen";
        // Lights are matched here before the switch, so they always get this hint.
        if (CircuitBlocks.IsLight(block))
            return "Rechtsklik: lamp aan/uit · Shift+rechtsklik: instellen";
        return World.Get(x, y, z) switch
        {
            BlockType.Kist or BlockType.Kast => "Rechtsklik: kist openen (spullen bewaren/pakken)",
            BlockType.Bom => "Rechtsklik: bom aansteken 💥 (3 sec lont, blaast blokken weg)",
            BlockType.Schakelaar or BlockType.SchakelaarAan => "Rechtsklik: schakelaar om · Shift+rechtsklik: instellen (bereik 4–64 m)",
            BlockType.Knop or BlockType.KnopIngedrukt => "Rechtsklik: knop indrukken · Shift+rechtsklik: instellen (bereik 4–64 m)",
            BlockType.Drukplaat or BlockType.DrukplaatIngedrukt => "Stap op de plaat: signaal aan · Rechtsklik: instellen",
            BlockType.Deur or BlockType.DeurOpen => "Deur: volgt een schakelaar of sensor · Rechtsklik: uitleg",
            BlockType.BandNoord or BlockType.BandOost or BlockType.BandZuid or BlockType.BandWest => "Lopende band: volgt een schakelaar of sensor · Rechtsklik: uitleg",
            BlockType.Luik or BlockType.LuikOpen => "Rechtsklik: luik open/dicht",
            BlockType.Oven or BlockType.OvenAan => "Rechtsklik: oven aan/uit (warmte + licht)",
            BlockType.Muziekdoos => "Rechtsklik: muziekdoos — speel het liedje af voor een dansfeest 💃",
            BlockType.BedHoofd or BlockType.BedVoet => "Rechtsklik: in bed gaan liggen (of druk N) — samen slapen = samen naar de ochtend",
            BlockType.Troon => "X: op de troon zitten 👑 (je dieren buigen) · X: opstaan",
            BlockType.Stoel or BlockType.Bank or BlockType.Kruk or BlockType.Schommelstoel or
                BlockType.Hangmat or BlockType.Zitzak or BlockType.Picknicktafel =>
                "X: zitten · X, springen of lopen: opstaan",
            BlockType.Nachtsensor => "Nacht-sensor: licht aan als het donker is · Rechtsklik: instellen",
            BlockType.Knippertimer => "Knipper-timer: licht om de beurt aan en uit · Rechtsklik: instellen",
            BlockType.Regensensor => "Regensensor: licht aan wanneer het regent · Rechtsklik: instellen",
            BlockType.Bewegingsmelder => "Bewegingsmelder: licht aan als iemand binnen 4 m komt · Rechtsklik: instellen",
            BlockType.Signaalblok => "Signaalverlenger: geeft het signaal verder door · Rechtsklik: instellen",
            BlockType.Bouwer => "Bouwer: bouwt vanzelf boven zichzelf · Rechtsklik: kies een blok",
            BlockType.Sloper => "Sloper: haalt bij een signaal blokken erboven weg · Rechtsklik: uitleg",
            BlockType.Vertrager => "Vertrager: geeft het signaal later door · Rechtsklik: wachttijd instellen",
            _ => ""
        };
    }

    /// <summary>
    /// Plain use, the same as passing adjusting as false.
    /// </summary>
    public bool TryInteractBlock(int x, int y, int z)
        => TryInteractBlock(x, y, z, false);

    /// <summary>
    /// adjusting selects the settings and pick-up paths, which the hint strings tie to
    /// Shift+right-click. The order of the checks decides which path wins when a block belongs to
    /// several groups.
    /// </summary>
    public bool TryInteractBlock(int x, int y, int z, bool adjusting)
    {
        if (!World.InBounds(x, y, z)) return false;
        var block = World.Get(x, y, z);
        // With adjusting, a cake is picked up instead of eaten. An edible block that is not a cake
        // is eaten either way.
        if (adjusting && CakeEating.IsCake(block))
            return TryPickUpCake(x, y, z, 1);
        if (CakeEating.IsEdible(block))
            return TryEatCake(x, y, z, 1);
        // Adjusting any circuit block opens its settings, and this check comes before the light
        // toggle below.
        if (adjusting && CircuitBlocks.IsCircuit(block))
            return TryOpenCircuitSettings(x, y, z);
        // A plain use on a light toggles it.
        if (CircuitBlocks.IsLight(block))
            return TryToggleCircuitLight(x, y, z);
        // A plain use on any other circuit block opens its settings. Blocks that IsSwitch accepts,
        // and the two button states, skip this and fall through to the switch below.
        if (CircuitBlocks.IsCircuit(block) && !CircuitBlocks.IsSwitch(block)
            && block is not BlockType.Knop and not BlockType.KnopIngedrukt)
            return TryOpenCircuitSettings(x, y, z);
        // C# takes the first matching arm and rejects an arm that earlier arms fully cover, so the
        // false arm and the Bouwer/Vertrager arm lie outside both inclusive furniture ranges.
        // Seats, Troon included, go to TryUseSeat before the ranges are tested. Furniture types go
        // to UseFurniture, which still returns false for those without a case. Unlisted types
        // return false.
        return World.Get(x, y, z) switch
        {
            BlockType.Kist or BlockType.Kast => TryOpenChest(x, y, z),
            BlockType.FruitBakkerij => TryOpenFruitBakery(x, y, z, 1),
            BlockType.Bom => LightBomb(x, y, z, 3f),
            BlockType.Schakelaar or BlockType.SchakelaarAan => ToggleSwitch(x, y, z),
            BlockType.Knop or BlockType.KnopIngedrukt => PressButton(x, y, z),
            BlockType.Luik or BlockType.LuikOpen => ToggleTrapdoor(x, y, z),
            BlockType.Oven or BlockType.OvenAan => ToggleOven(x, y, z),
            BlockType.Muziekdoos => PlayMusicBox(x, y, z),
            BlockType.BedHoofd or BlockType.BedVoet => TryUseBed(x, y, z),
            BlockType.Stoel or BlockType.Bank or BlockType.Troon or BlockType.Kruk or BlockType.Schommelstoel or BlockType.Hangmat or BlockType.Zitzak or BlockType.Picknicktafel => TryUseSeat(x, y, z),
            >= BlockType.Kroonluchter and <= BlockType.Koffiehoek => UseFurniture(x, y, z),
            >= BlockType.KroonluchterUit and <= BlockType.KaarsenstandaardUit => UseFurniture(x, y, z),
            BlockType.BomBrandend or BlockType.Tafel or BlockType.Nachtsensor or BlockType.Knippertimer or BlockType.Regensensor or BlockType.Bewegingsmelder or BlockType.Signaalblok or BlockType.Sterrentrofee or BlockType.Regenboogkristal or BlockType.Feestlampion or BlockType.Verrassingssteen => false,
            BlockType.Bouwer or BlockType.Vertrager => CycleMachineSetting(x, y, z),
            _ => false
        };
    }
}
