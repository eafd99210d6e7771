/*
 * Keyboard and pointer focus for menus laid out as rectangles. MenuNav picks targets by cycling,
 * by reading order (top to bottom, then left to right) or by scoring buttons in an arrow
 * direction. MenuNavigationState keeps the focused index across frames for one context at a time
 * and treats keys as pressed only on the frame they go down. It lets hover take focus until the
 * keyboard is used, and it reports activation and page turns.
 */
using System;
using System.Collections.Generic;

namespace ValteTor.Core;

public readonly record struct MenuBounds(float X, float Y, float Width, float Height, bool Enabled = true, bool Preferred = false)
{
    public float CenterX => X + Width * .5f;
    public float CenterY => Y + Height * .5f;
    /// <summary>
    /// Disabled or zero-area buttons are skipped by every focus search.
    /// </summary>
    public bool CanFocus => Enabled && Width > 0 && Height > 0;
}

public readonly record struct MenuNavigationInput(
    bool Up, bool Down, bool Left, bool Right, bool Tab, bool Shift, bool Home, bool End, bool Activate,
    bool PreviousPage = false, bool NextPage = false);

public static class MenuNav
{
    /// <summary>
    /// An out-of-range focus resets to 0 before stepping; prev and next together cancel out, and
    /// count ≤ 0 gives 0.
    /// </summary>
    public static int CycleFocus(int focus, int count, bool prev, bool next)
    {
        if (count <= 0) return 0;
        if (focus < 0 || focus >= count) focus = 0;
        if (prev) focus = (focus - 1 + count) % count;
        if (next) focus = (focus + 1) % count;
        return focus;
    }

    /// <summary>
    /// int.MinValue and int.MaxValue pick the first and last button in reading order. Any other
    /// direction steps by its sign with wraparound, and a focus outside the order starts at the
    /// matching end. The result is −1 when nothing can take focus.
    /// </summary>
    public static int ReadingFocus(int focus, IReadOnlyList<MenuBounds> buttons, int direction)
    {
        List<int> order = new(); if (buttons == null) return -1;
        for (int i = 0; i < buttons.Count; i++)
            if (buttons[i].CanFocus) order.Add(i);
        order.Sort((a, b) => { int c = buttons[a].Y.CompareTo(buttons[b].Y); return c != 0 ? c : buttons[a].X.CompareTo(buttons[b].X); });
        if (order.Count == 0) return -1;
        if (direction == int.MinValue) return order[0];
        if (direction == int.MaxValue) return order[order.Count - 1];
        int at = order.IndexOf(focus);
        if (at < 0) return direction >= 0 ? order[0] : order[order.Count - 1];
        return order[(at + (direction < 0 ? -1 : 1) + order.Count) % order.Count];
    }

    public static int MoveFocus(int focus, IReadOnlyList<MenuBounds> buttons, int dx, int dy)
    {
        if (buttons == null || buttons.Count == 0) return -1;
        // An unusable focus falls back to the first button in reading order; a move with no
        // direction or a diagonal one keeps focus.
        if (focus < 0 || focus >= buttons.Count || !buttons[focus].CanFocus) return ReadingFocus(-1, buttons, int.MinValue);
        if ((dx == 0) == (dy == 0)) return focus;
        MenuBounds origin = buttons[focus];
        bool horizontal = dx != 0;
        int sign = horizontal ? Math.Sign(dx) : Math.Sign(dy);
        float primary = horizontal ? origin.CenterX : origin.CenterY;
        float secondary = horizontal ? origin.CenterY : origin.CenterX;
        float baseStart = horizontal ? origin.Y : origin.X;
        float baseEnd = baseStart + (horizontal ? origin.Height : origin.Width);
        int best = -1;
        bool bestAligned = false;
        float bestScore = float.MaxValue;
        for (int i = 0; i < buttons.Count; i++)
        {
            if (i == focus || !buttons[i].CanFocus) continue;
            MenuBounds other = buttons[i];
            float delta = ((horizontal ? other.CenterX : other.CenterY) - primary) * sign;
            // Buttons behind, or within 0.5 of level with the origin's centre, are not candidates.
            if (delta <= 0.5f) continue;
            float start = horizontal ? other.Y : other.X;
            float end = start + (horizontal ? other.Height : other.Width);
            // Aligned means the spans overlap across the move axis. Any aligned button beats any
            // unaligned one, and sideways offset weighs 0.25 against 4. With delta 100 and offset
            // 20, the score is 105 aligned and 180 not.
            bool aligned = Math.Min(baseEnd, end) > Math.Max(baseStart, start);
            float lateral = Math.Abs((horizontal ? other.CenterY : other.CenterX) - secondary);
            float score = delta + lateral * (aligned ? .25f : 4f);
            if (best < 0 || (aligned && !bestAligned) || (aligned == bestAligned && score < bestScore))
            {
                best = i; bestAligned = aligned; bestScore = score;
            }
        }
        // With nothing ahead, focus wraps to the button farthest back along the axis, such as the
        // leftmost button when moving right. Ties within 0.5 go to the button closest sideways.
        if (best >= 0) return best;
        float bestPrimary = sign > 0 ? float.MaxValue : float.MinValue;
        float bestLateral = float.MaxValue;
        for (int i = 0; i < buttons.Count; i++)
        {
            if (i == focus || !buttons[i].CanFocus) continue;
            MenuBounds other = buttons[i];
            float candidatePrimary = horizontal ? other.CenterX : other.CenterY;
            float candidateLateral = Math.Abs((horizontal ? other.CenterY : other.CenterX) - secondary);
            if ((sign > 0 ? candidatePrimary < bestPrimary - .5f : candidatePrimary > bestPrimary + .5f)
                || (Math.Abs(candidatePrimary - bestPrimary) <= .5f && candidateLateral < bestLateral))
            {
                best = i; bestPrimary = candidatePrimary; bestLateral = candidateLateral;
            }
        }
        // Focus stays put when no other button can take it.
        return best >= 0 ? best : focus;
    }
}

public sealed class MenuNavigationState
{
    public int FocusIndex { get; private set; } = -1;
    public bool KeyboardActive { get; private set; }
    public int PageDelta { get; private set; }

    static int StartingFocus(IReadOnlyList<MenuBounds> buttons)
    {
        if (buttons != null)
            for (int i = 0; i < buttons.Count; i++)
                if (buttons[i].CanFocus && buttons[i].Preferred) return i;
        return MenuNav.ReadingFocus(-1, buttons, int.MinValue);
    }

    public void FocusPointer(int index) { FocusIndex = index; KeyboardActive = false; }

    /// <summary>
    /// Called once per frame. It returns the activated index or −1, and PageDelta holds −1, 0 or 1
    /// for this frame only.
    /// </summary>
    public int Update(long context, IReadOnlyList<MenuBounds> buttons, MenuNavigationInput input, int hoveredIndex = -1, bool pointerMoved = false)
    {
        PageDelta = 0;
        // A new context restarts at the preferred button and takes the current input as already
        // held, so a key held across the switch does not act.
        if (context != _context)
        {
            _context = context; FocusIndex = StartingFocus(buttons); KeyboardActive = false; _previous = input;
        }
        // Context 0 or an empty list means no menu, so focus clears.
        if (context == 0 || buttons == null || buttons.Count == 0) { FocusIndex = -1; KeyboardActive = false; _previous = input; return -1; }
        if (FocusIndex < 0 || FocusIndex >= buttons.Count || !buttons[FocusIndex].CanFocus) FocusIndex = StartingFocus(buttons);
        if (pointerMoved) KeyboardActive = false;
        // Hover takes focus only while the keyboard is not in use; moving the pointer hands
        // control back to hover.
        if (!KeyboardActive && hoveredIndex >= 0 && hoveredIndex < buttons.Count && buttons[hoveredIndex].CanFocus)
            FocusIndex = hoveredIndex;
        // Each key counts only on the frame it goes from up to down.
        bool up = input.Up && !_previous.Up, down = input.Down && !_previous.Down, left = input.Left && !_previous.Left, right = input.Right && !_previous.Right;
        bool tab = input.Tab && !_previous.Tab, home = input.Home && !_previous.Home, end = input.End && !_previous.End;
        if (input.PreviousPage && !_previous.PreviousPage) PageDelta = -1;
        else if (input.NextPage && !_previous.NextPage) PageDelta = 1;
        if (up || down || left || right || tab || home || end)
        {
            KeyboardActive = true;
            // Tab beats Home and End, which beat arrows; up beats down and left beats right, and a
            // horizontal and a vertical arrow together leave focus unchanged.
            if (tab) FocusIndex = MenuNav.ReadingFocus(FocusIndex, buttons, input.Shift ? -1 : 1);
            else if (home || end) FocusIndex = MenuNav.ReadingFocus(FocusIndex, buttons, home ? int.MinValue : int.MaxValue);
            else FocusIndex = MenuNav.MoveFocus(FocusIndex, buttons, left ? -1 : right ? 1 : 0, up ? -1 : down ? 1 : 0);
        }
        bool activated = input.Activate && !_previous.Activate;
        _previous = input;
        // Activation returns the focused index and marks keyboard use, so hover does not move
        // focus on later frames.
        if (!activated || FocusIndex < 0) return -1;
        KeyboardActive = true;
        return FocusIndex;
    }

    /// <summary>
    /// The long.MinValue start value makes the first Update treat its context as new.
    /// </summary>
    long _context = long.MinValue;
    MenuNavigationInput _previous;
}
