/*
 * Handles hotbar navigation, player emotes and automatic LAN greetings for the simulation, plus a
 * constructor that builds the world in one go. Item and category changes call ResumeBuilding for
 * the local UI slot first. The category paths save the current HotbarIndex per category in
 * _lastHotbarCategoryItems, so returning to a category restores its last item. Emotes set an emote
 * with a 2.5 second timer, and the local player's emotes also raise counters. The greeting code
 * keeps one bit per remote slot in _lanGreetingMask, so each nearby player is waved at only once
 * until they move away.
 */
using System;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        /// <summary>Stap door de items (±<paramref name="steps"/> stappen); blijft in de <b>huidige</b> categorie.</summary>
        public void CycleHotbarItem(int steps)
        {
            if (steps == 0) return;
            int cat = SelectedHotbarCategory;
            var items = AvailableHotbarItems(cat);
            if (items.Count == 0) return;
            // pos is where the current HotbarIndex sits within this category's item list, and the
            // step is counted from there.
            int pos = HotbarItemPosition(HotbarIndex);
            ResumeBuilding(CurrentLocalUiSlot);
            // The double modulo keeps the result non-negative when stepping backwards. Example: 4
            // items, pos 1, steps -3 gives (1-3)%4 = -2, then +4 = 2, then %4 = 2, so items[2] is
            // chosen.
            HotbarIndex = items[((pos + steps) % items.Count + items.Count) % items.Count];
            _lastHotbarCategoryItems[cat] = HotbarIndex;
            ClearCraftedHand();
        }

        /// <summary>Wisselt tussen categorieën.</summary>
        public void CycleHotbarCategory(int steps)
        {
            if (steps == 0) return;
            ResumeBuilding(CurrentLocalUiSlot);
            if (WorldEditions.UsesBrickParts(this.Edition))
            {
                // Brick-part editions step through BrickStep and skip the per-category memory
                // entirely.
                HotbarIndex = BrickStep(HotbarIndex, steps, true);
                ClearCraftedHand();
                return;
            }
            int cur = SelectedHotbarCategory;
            // The current item is saved before leaving, so coming back to this category restores
            // it.
            _lastHotbarCategoryItems[cur] = HotbarIndex;
            int count = PlaceableRegistry.HotbarCategoryNames.Length;
            int dir = System.Math.Sign(steps);
            int next = cur;
            // The category index moves one step at a time and wraps around. Example: 5 categories,
            // cur 1, steps -3 visits 0, 4, 3 and ends on 3.
            for (int k = 0; k < System.Math.Abs(steps); k++)
                next = ((next + dir) % count + count) % count;
            SelectHotbarCategory(next);
        }

        /// <summary>Kies categorie; houdt het laatste item daarvan in die categorie.</summary>
        public void SelectHotbarCategory(int category)
        {
            // An out-of-range category returns without changing any state.
            if (category < 0 || category >= PlaceableRegistry.HotbarCategoryNames.Length) return;
            ResumeBuilding(CurrentLocalUiSlot);
            _lastHotbarCategoryItems[SelectedHotbarCategory] = HotbarIndex;
            var items = AvailableHotbarItems(category);
            // For an empty category, the old category's item has already been saved but
            // HotbarIndex stays unchanged.
            if (items.Count == 0) return;
            int idx = _lastHotbarCategoryItems[category];
            // The remembered item is reused only if it is non-negative, still allowed by the
            // edition and still in this category. Otherwise the first available item is chosen.
            HotbarIndex = (idx >= 0 && EditionAllowsPlaceable(idx)
                && PlaceableRegistry.HotbarCategoryOf(idx) == category)
                ? idx
                : items[0];
            // LastCraft shows the category name with the name of the selection.
            LastCraft = $"{PlaceableRegistry.HotbarCategoryNames[category]}: {Selected.Name}";
            ClearCraftedHand();
        }

        /// <summary>Blokken of Bouwwerken — behoudt positie in die lijst.</summary>
        public void SelectHotbarCategory(bool structures)
        {
            ResumeBuilding(CurrentLocalUiSlot);
            // The position is saved in the list the current selection belongs to. A selection that
            // is neither a structure nor a block saves nothing.
            if (Selected.IsStructure) _lastStructureHotbarIndex = HotbarIndex;
            else if (Selected.IsBlock) _lastBlockHotbarIndex = HotbarIndex;
            if (structures)
            {
                int saved = _lastStructureHotbarIndex;
                // A saved structure index is reused only if it lies between StructureStartIndex
                // and the end of the registry and still points to a structure. Otherwise the list
                // starts at StructureStartIndex.
                HotbarIndex = saved >= PlaceableRegistry.StructureStartIndex
                    && saved < PlaceableRegistry.All.Count
                    && PlaceableRegistry.All[saved].IsStructure
                    ? saved
                    : PlaceableRegistry.StructureStartIndex;
            }
            else
            {
                int saved = _lastBlockHotbarIndex;
                // A saved block index is valid only below StructureStartIndex. Otherwise it falls
                // back to 0.
                HotbarIndex = saved >= 0 && saved < PlaceableRegistry.StructureStartIndex
                    ? saved
                    : 0;
            }
            LastCraft = structures ? "Bouwwerken gekozen" : "Losse blokken gekozen";
        }

        /// <summary>
        /// Slot 1 writes the local player's fields and is the only slot that counts towards
        /// EmotesDone. Any slot other than 1 to 4 is ignored, and no LastCraft message is set.
        /// </summary>
        public void DoEmoteFor(int slot, Simulation.Emote e)
        {
            switch (slot)
            {
                case 1:
                    ActiveEmote = e;
                    EmoteTimer = 2.5f;
                    EmotesDone++;
                    return;
                case 2:
                    Player2ActiveEmote = e;
                    Player2EmoteTimer = 2.5f;
                    return;
                case 3:
                    Player3ActiveEmote = e;
                    Player3EmoteTimer = 2.5f;
                    return;
                case 4:
                    Player4ActiveEmote = e;
                    Player4EmoteTimer = 2.5f;
                    return;
            }
        }

        /// <summary>
        /// The playful emotes a LAN player can cycle through, in turn.
        /// </summary>
        public static readonly Simulation.Emote[] SillyLanEmotes =
            [Simulation.Emote.Dance, Simulation.Emote.Laugh, Simulation.Emote.Magic, Simulation.Emote.Surprise, Simulation.Emote.Shrug];

        /// <summary>
        /// Checks membership by a linear search of SillyLanEmotes.
        /// </summary>
        public static bool IsSillyLanEmote(Simulation.Emote emote) => Array.IndexOf(Simulation.SillyLanEmotes, emote) >= 0;

        /// <summary>
        /// Plays the emote for the local player and shows a matching status line. An emote with no
        /// case leaves LastCraft empty.
        /// </summary>
        public void DoEmote(Simulation.Emote e)
        {
            this.ActiveEmote = e;
            this.EmoteTimer = 2.5f;
            this.EmotesDone++;
            string lastCraft;
            switch (e)
            {
                case Emote.Wave: lastCraft = "\U0001f44b Je zwaait naar iedereen"; break;
                case Emote.Dance: lastCraft = "\U0001f483 Je danst! Iedereen ziet het"; break;
                case Emote.Heart: lastCraft = "❤ Je stuurt een hartje"; break;
                case Emote.Sleep: lastCraft = "\U0001f4a4 Je doet alsof je slaapt"; break;
                case Emote.ThumbsUp: lastCraft = "\U0001f44d Duim omhoog!"; break;
                case Emote.Cry: lastCraft = "\U0001f622 Snik snik..."; break;
                case Emote.Laugh: lastCraft = "\U0001f602 HAHAHA!"; break;
                case Emote.Magic: lastCraft = "✨ Tovervlinder gemaakt!"; break;
                case Emote.Sword: lastCraft = "⚔ Zwaard-zwaai!"; break;
                case Emote.Shrug: lastCraft = "\U0001f937 Geen idee..."; break;
                case Emote.Surprise: lastCraft = "\U0001f62e WOW!"; break;
                case Emote.Boos: lastCraft = "\U0001f620 Hmpf!"; break;
                default: lastCraft = ""; break;
            }
            this.LastCraft = lastCraft;
        }

        public Simulation.Emote DoNextSillyLanEmote()
        {
            // The post-incremented counter taken modulo the array length walks through the emotes
            // in order. Example: counter 7 gives 7 % 5 = 2, which is Magic.
            Simulation.Emote result = Simulation.SillyLanEmotes[this._nextSillyLanEmote++ % Simulation.SillyLanEmotes.Length];
            this.DoEmote(result);
            this.LanSillyActions++;
            return result;
        }

        public void UpdateLanProximityGreetings()
        {
            // With no remote players the mask is cleared, so anyone who joins later can be greeted
            // again.
            if (this.RemotePlayers == null || this.RemotePlayers.Count == 0)
            {
                this._lanGreetingMask = 0UL;
                return;
            }
            ulong presentMask = 0UL;
            foreach (NetRemotePlayer remotePlayer in this.RemotePlayers)
            {
                NetRemotePlayer remote = remotePlayer;
                // Only slots 1 to 63 are considered, because each slot needs its own bit in the
                // 64-bit mask.
                if (remote.Slot > 0 && remote.Slot < 64)
                {
                    ulong maskBit = 1UL << remote.Slot;
                    presentMask |= maskBit;
                    float dx = remote.Pos.X - this.Player.Position.X;
                    float dy = remote.Pos.Y - this.Player.Position.Y;
                    float dz = remote.Pos.Z - this.Player.Position.Z;
                    // dist is the squared distance, so 324 means 18 units and 100 means 10 units.
                    float dist = dx * dx + dy * dy + dz * dz;
                    if (dist > 324f)
                    {
                        // Beyond 18 units the greeted bit is cleared, so this player will be
                        // greeted again the next time they come close.
                        this._lanGreetingMask &= ~maskBit;
                    }
                    else
                    {
                        // A greeting needs the player to be within 10 units, not yet greeted, and
                        // no active emote. Between 10 and 18 units nothing changes. Example: a
                        // player who was greeted and then stands 12 units away (144) stays marked.
                        if (!(dist > 100f) && (this._lanGreetingMask & maskBit) == 0UL && this.ActiveEmote == default(Simulation.Emote))
                        {
                            this._lanGreetingMask |= maskBit;
                            this.ActiveEmote = Simulation.Emote.Wave;
                            this.EmoteTimer = 2.5f;
                            this.EmotesDone++;
                            this.LanAutoGreetings++;
                            string text = string.IsNullOrWhiteSpace(remote.Name) ? "de andere speler" : remote.Name.Trim();
                            this.LastCraft = "Je zwaait naar " + text;
                        }
                    }
                }
            }
            // Bits of players who are no longer in the list are dropped.
            this._lanGreetingMask &= presentMask;
        }

        /// <summary>
        /// Maps each emote to the tile shown as its icon. Unlisted emotes fall back to Star.
        /// </summary>
        public static Tile EmoteIconTile(Simulation.Emote e)
            => e switch
            {
                Emote.Wave => Tile.WoolYellow,
                Emote.Dance => Tile.WoolPink,
                Emote.Heart => Tile.FlowerPink,
                Emote.Sleep => Tile.Cloud,
                Emote.ThumbsUp => Tile.Gold,
                Emote.Cry => Tile.WoolBlue,
                Emote.Laugh => Tile.Star,
                Emote.Magic => Tile.Rainbow,
                Emote.Sword => Tile.Diamond,
                Emote.Shrug => Tile.WoolWhite,
                Emote.Surprise => Tile.WoolOrange,
                Emote.Boos => Tile.WoolRed,
                _ => Tile.Star,
            };

        public Simulation(int seed, int height, int viewChunks, Action<float, string> onProgress = null,
            WorldEdition edition = WorldEdition.Classic, int partsLayoutVersion = 9,
            CityLandscapeTemplate landscapeTemplate = CityLandscapeTemplate.Flat)
            : this(seed, height, edition, partsLayoutVersion, landscapeTemplate)
        {
            // Fully enumerating ConstructionSteps runs every construction step and discards what
            // it yields, so the world is built and onProgress has been called before the
            // constructor returns.
            foreach (var _ in ConstructionSteps(viewChunks, onProgress)) { }
        }
    }
}
