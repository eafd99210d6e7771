/*
 * Declares the record types the session keeps for a distant edited-tops snapshot, for menu state
 * and for an NPC chat. MenuState carries one ChatState in its Chat property.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Pairs an edited-tops snapshot and its fingerprint with the world, revision and edit count it
    /// belongs to.
    /// </summary>
    private sealed record DistantEditedTops(
        World World,
        long Revision,
        int Edits,
        World.EditedTopsSnapshot Tops,
        ulong Fingerprint);

    private sealed record MenuState(
        bool[] Flags,
        int[] Pages,
        string BrowserMenu,
        long ChestKey,
        (int x, int y, int z) ChestPos,
        string StorageName,
        int CircuitX,
        int CircuitY,
        int CircuitZ,
        int Crafted)
    {
        /// <summary>
        /// Each read builds a new record with new arrays, so no two callers share Flags or Pages:
        /// 20 flags, 9 pages, chest at the origin and Crafted at -1.
        /// </summary>
        public static MenuState Empty => new(
            new bool[20],
            new int[9],
            "",
            0,
            (0, 0, 0),
            "Kist",
            0,
            0,
            0,
            -1);

        public bool Avatar { get; init; }

        /// <summary>
        /// Eleven defaults, with a fresh array for each record unless an initializer sets another.
        /// </summary>
        public bool[] Preferences { get; init; } =
        [
            true,
            false,
            false,
            true,
            true,
            true,
            true,
            false,
            false,
            true,
            false
        ];

        /// <summary>
        /// Starts with no NPC, empty texts, no options and zero exchanges.
        /// </summary>
        public ChatState Chat { get; init; } = new(null, "", [], "", "", 0);
    }

    private sealed record ChatState(
        Entity? Npc,
        string Name,
        string[] Options,
        string Reply,
        string PlayerLine,
        int Exchanges);
}
