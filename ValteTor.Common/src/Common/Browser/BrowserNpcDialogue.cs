/*
 * Maps a player's chat line to a fixed NPC reply and an action tag. It checks lowercase keywords
 * in a fixed order, so the first matching rule wins, and null or unmatched input falls back to a
 * wave.
 */
using System;
using System.Linq;

namespace ValteTor.Common.Browser;

/// <summary>Deterministic npcdialoog for KidsBuddy NPCs (browser/offline).</summary>
public static class BrowserNpcDialogue {
    public static (string reply, string action) Reply(string npcName, string playerLine) {
        string lower = playerLine?.ToLowerInvariant() ?? "";
        // These are substring checks, so a keyword inside a longer word also matches.
        if (lower.Contains("hoi") || lower.Contains("wie")) {
            return ($"Hoi! Ik ben {npcName}. Leuk je te zien!", "wave");
        }
        if (lower.Contains("leuk") || lower.Contains("doen")) {
            return ("Ik vind dansen het leukste!", "dance");
        }
        if (lower.Contains("meelopen") || lower.Contains("mee")) {
            return ("Tof, ik loop met je mee!", "follow");
        }
        if (lower.Contains("cadeau") || lower.Contains("bloem")) {
            return ("Hier, een bloemetje voor jou!", "gift");
        }
        return ($"{npcName}: dat is leuk!", "wave");
    }
}
