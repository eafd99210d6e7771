/*
 * Maps each of up to four local players to Windows virtual-key codes and Dutch hint strings, and
 * turns raw key states into hotbar steps. Key codes live only in the private Vk table. The public
 * methods take a 1-based player number and fall back to empty strings or zero codes for any other
 * number. The reservation check, the key tuples and the hint texts all describe the same key
 * lanes, so changing a binding means changing each of them.
 */
namespace ValteTor.Core;

/// <summary>
/// Controls for local splitscreen players.
///
/// Player 1 is keyboard-and-mouse. Players 2–4 are keyboard lanes, each with its own
/// keys for moving, jumping, crouching, the vehicle and the hotbar.
/// </summary>
public static class SplitControls
{
    public const int MaxPlayers = 4;

    /// <summary>
    /// Windows virtual-key codes; only the keys used by the bindings below are listed.
    /// </summary>
    static class Vk
    {
        public const int Left = 37;
        public const int Up = 38;
        public const int Right = 39;
        public const int Down = 40;
        public const int B = 66;
        public const int F = 70;
        public const int G = 71;
        public const int H = 72;
        public const int I = 73;
        public const int J = 74;
        public const int K = 75;
        public const int L = 76;
        public const int M = 77;
        public const int O = 79;
        public const int P = 80;
        public const int R = 82;
        public const int T = 84;
        public const int U = 85;
        public const int V = 86;
        public const int Y = 89;
        public const int Numpad0 = 96;
        public const int Numpad1 = 97;
        public const int Numpad2 = 98;
        public const int Numpad3 = 99;
        public const int Numpad4 = 100;
        public const int Numpad5 = 101;
        public const int Numpad6 = 102;
        public const int Numpad7 = 103;
        public const int Numpad8 = 104;
        public const int Numpad9 = 105;
        public const int NumpadMul = 106;
        public const int Add = 107;
        public const int Subtract = 109;
        public const int NumpadDecimal = 110;
        public const int NumpadDivide = 111;
        public const int RightShift = 161;
        public const int RightCtrl = 163;
        public const int LeftAlt = 164;
        public const int RightAlt = 165;
        public const int OemPlus = 187;
        public const int OemMinus = 189;
    }

    /// <summary>
    /// Reservations grow with the player count: two players reserve player 2's keys, three add
    /// player 3's, four add player 4's. For example, Vk.I is free with two players but reserved
    /// with three, and R and F only become reserved with four.
    /// </summary>
    public static bool IsKeyReservedForOtherPlayer(int virtualKey, int localPlayers)
    {
        if (localPlayers > 1 && virtualKey is
            Vk.Left or Vk.Up or Vk.Right or Vk.Down or
            Vk.Numpad8 or Vk.Numpad2 or Vk.Numpad4 or Vk.Numpad5 or Vk.Numpad6 or Vk.Numpad7 or Vk.Numpad9 or Vk.Add or Vk.Subtract or Vk.Numpad0 or Vk.NumpadDecimal or Vk.RightShift or Vk.RightCtrl)
            return true;

        if (localPlayers > 2 && virtualKey is
            Vk.I or Vk.J or Vk.K or Vk.L or Vk.U or Vk.O or Vk.M or Vk.P or Vk.Numpad1 or Vk.Numpad3 or Vk.LeftAlt)
            return true;

        if (localPlayers > 3 && virtualKey is
            Vk.T or Vk.F or Vk.G or Vk.H or Vk.R or Vk.Y or Vk.V or Vk.B or Vk.NumpadMul or Vk.NumpadDivide or Vk.RightAlt)
            return true;

        return false;
    }

    /// <summary>
    /// Player numbers outside 1–4 get an empty string, as in the other per-player lookups.
    /// </summary>
    public static string LabelFor(int player) => player switch
    {
        1 => "🟦 Speler 1  —  muis = kijken · WASD = lopen · spatie = springen",
        2 => "🟥 Speler 2  —  pijltjes = lopen · numpad 8/2/4/6 = kijken · ⇧-rechts = springen · numpad 9 = 🚗 voertuig",
        3 => "🟩 Speler 3  —  I/J/K/L lopen · U springen · M voertuig · num 1/3 item · links-Alt categorie",
        4 => "🟨 Speler 4  —  T/F/G/H lopen · R springen · V voertuig · num /,* item · rechts-Alt categorie",
        _ => ""
    };

    public static string ShortFor(int player) => player switch
    {
        1 => "🟦 Speler 1",
        2 => "🟥 Speler 2",
        3 => "🟩 Speler 3",
        4 => "🟨 Speler 4",
        _ => ""
    };

    public static string CrouchKeyFor(int player) => player switch { 1 => "Ctrl", 2 => "R-Ctrl", 3 => "O", 4 => "Y", _ => "" };
    public static string InteractKeyFor(int player) => player switch { 1 => "X", 2 => "Num 9", 3 => "M", 4 => "V", _ => "" };
    public static string PlaceKeyFor(int player) => player switch { 1 => "Rechtsklik", 2 => "Num .", 3 => "P", 4 => "B", _ => "" };

    public static string PostureHintFor(int player, bool sitting = false, bool crouching = false, bool swimming = false, bool flying = false)
    {
        var crouch = CrouchKeyFor(player);
        var interact = InteractKeyFor(player);
        // An empty crouch key means the player number is outside 1–4, so no hint is built.
        if (crouch.Length == 0) return "";

        if (sitting) return interact + " opstaan";

        // Sitting wins first, then swimming, flying and crouching; for example, player 3 crouching
        // gives "O loslaten · M zitten/instappen".
        var posture = swimming
            ? "duiken"
            : flying
                ? "dalen"
                : crouching ? "loslaten" : "bukken";
        return crouch + " " + posture + " · " + interact + " zitten/instappen";
    }

    // Per-player controls for the hotbar.
    public static (string Category, string Item) HotbarHintsFor(int player) => player switch
    {
        1 => ("CATEGORIEËN · Ctrl+wiel", "ITEMS · wiel / 1–9"),
        2 => ("CATEGORIEËN · Rechts-Ctrl+numpad +/−", "ITEMS · numpad +/−"),
        3 => ("CATEGORIEËN · Links-Alt+numpad 1/3", "ITEMS · numpad 1/3"),
        4 => ("CATEGORIEËN · Rechts-Alt+numpad /,*", "ITEMS · numpad /,*"),
        _ => ("CATEGORIEËN", "ITEMS")
    };

    /// <summary>
    /// Players 1 and 2 get default, meaning all three codes are zero; their hotbar input is not
    /// expressed as key codes here.
    /// </summary>
    public static (int Previous, int Next, int CategoryModifier) HotbarKeysFor(int player) => player switch
    {
        3 => (Vk.Numpad1, Vk.Numpad3, Vk.LeftAlt),
        4 => (Vk.NumpadDivide, Vk.NumpadMul, Vk.RightAlt),
        _ => default
    };
    /// <summary>
    /// Player 3 raises the throttle with Numpad3 and lowers it with Numpad1; other player numbers
    /// return zero codes.
    /// </summary>
    public static (int Increase, int Decrease) AirplaneThrottleKeysFor(int player) => player switch
    {
        1 => (Vk.OemPlus, Vk.OemMinus), // = / -
        2 => (Vk.Add, Vk.Subtract), // numpad + / -
        3 => (Vk.Numpad3, Vk.Numpad1), // numpad 3 / 1
        4 => (Vk.NumpadMul, Vk.NumpadDivide), // numpad * / /
        _ => default
    };
    /// <summary>
    /// With four players, R and F are reserved for player 4, so player 1's hint drops them.
    /// </summary>
    public static string AirplaneThrottleHintFor(int player, int localPlayers = 1) => player switch
    {
        1 => localPlayers >= 4 ? "=/− gas/rem" : "R/F of =/− gas/rem",
        2 => "Num +/− gas/rem",
        3 => "Num 3/1 gas/rem",
        4 => "Num */÷ gas/rem",
        _ => ""
    };

    public static (int Items, int Categories) HotbarStep(
        bool previousDown,
        bool nextDown,
        bool previousWasDown,
        bool nextWasDown,
        bool categoryModifierDown)
    {
        // Counts only fresh presses, so a key held since the last frame contributes nothing. If
        // next is newly down and previous is held, the result is 1; if both are newly down, they
        // cancel to 0.
        int delta = (nextDown && !nextWasDown ? 1 : 0) - (previousDown && !previousWasDown ? 1 : 0);
        // The category modifier sends the whole step to categories instead of items, never to
        // both.
        return categoryModifierDown ? (0, delta) : (delta, 0);
    }

    /// <summary>
    /// Counts of 1 or less, including 0, show solo mode; any count from 4 up shows the four-player
    /// text.
    /// </summary>
    public static string ToggleMessage(int players) => players switch
    {
        <= 1 => "👤 Solo modus",
        2    => "👥 2-speler splitscreen  ·  " + LabelFor(2),
        3    => "👥👤 3-speler splitscreen  ·  " + LabelFor(3),
        _    => "👥👥 4-speler splitscreen  ·  " + LabelFor(4)
    };

}
