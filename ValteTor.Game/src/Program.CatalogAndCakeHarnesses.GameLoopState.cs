using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ValteTor.Game;

internal static partial class Program
{
private sealed partial class NetworkCatalogHarness
{
    public Simulation host;
    public Simulation guest;
    public NetServer server;
    public NetClient client;
    public WorldRenderer renderer;
    public OffscreenSurface fullhd;
    public OffscreenSurface fivek;
    public Settings settings;
    public int cx, cz, floor, stone;
    public int sequence;
    public string probe;
    public HashSet<int> capturedPages = new();

    internal void Check(bool passed, string label, ref HarnessReport a)
    {
        a.checks++;
        if (!passed) a.failures++;
        string line = label + ": " + (passed ? "OK" : "FAIL");
        a.report.AppendLine(line);
        Console.WriteLine(line);
    }

    /// <summary>Every capture starts from both worlds in step, so the guest shows the host's state.</summary>
    internal void BeginCapture(ref HarnessReport a) => Sync(ref a);

    /// <summary>Presses a button of the screen that is open on this side, by its label.</summary>
    internal void Press(Simulation sim, string label, ref HarnessReport a)
    {
        UiButton button = PickActiveScreenButtons(sim, out List<UiButton> buttons, out _, out _)
            ? buttons.FirstOrDefault(b => b.Label == label)
            : null;
        Check(button != null, "visible-button/" + label + "/" + probe, ref a);
        if (button != null) UiRouter.InvokeButton(sim, settings, button);
    }

    /// <summary>
    /// One real TCP round trip: the guest's frame reaches the host, the host steps and its
    /// snapshot comes back and is applied by the guest.
    /// </summary>
    internal void Sync(ref HarnessReport a)
    {
        sequence++;
        if (!client.SendInput(BuildLanInput(guest, null, sequence)))
        {
            Check(false, "tcp/guest-input-sent/" + probe, ref a);
            return;
        }
        var wait = new InputBatchWait { harness = this };
        if (!SpinWait.SpinUntil(wait.ReadOwnBatch, 1500))
        {
            Check(false, "tcp/host-receives-current-guest-frame/" + probe, ref a);
            return;
        }
        var players = HostApplyPeerInputs(host, wait.batch);
        host.RemotePlayers.Clear();
        host.RemotePlayers.AddRange(players);
        host.Update(NeutralInput(), 0.05f);
        server.Broadcast(BuildLanSnapshot(host, null));
        if (!SpinWait.SpinUntil(wait.ReceiveSnapshot, 1500))
        {
            Check(false, "tcp/guest-receives-host-snapshot/" + probe, ref a);
            return;
        }
        ClientApplySnapshot(guest, wait.received, client.MySlot);
        guest.RemotePlayers.Clear();
        guest.RemotePlayers.AddRange(wait.received.PlayersExceptSlot(client.MySlot));
    }

    /// <summary>
    /// One tenth of a second of ordinary input for the host and both guest seats, then an optional
    /// step of the caller's and an optional network round trip.
    /// </summary>
    internal void Advance(FrameInput hostInput, FrameInput guestOne, FrameInput guestTwo, Action afterStep, bool sync, ref HarnessReport a)
    {
        host.Update(hostInput, 0.1f);
        guest.Update(guestOne, 0.1f);
        guest.UpdatePlayer2(in guestTwo, 0.1f);
        afterStep?.Invoke();
        if (sync) Sync(ref a);
    }

    internal void CaptureProfiles(Simulation sim, bool split, string file, bool bothProfiles, ref HarnessReport a)
    {
        foreach ((string label, int width, int height, int dpi, OffscreenSurface surface) in new (string, int, int, int, OffscreenSurface)[]
        {
            ("fullhd", 1920, 1080, 96, fullhd),
            ("5k", 5120, 2880, 192, fivek)
        })
        {
            // Without bothProfiles only the 1920×1080 capture runs; the 5120×2880 surface is
            // skipped.
            if (!bothProfiles && label == "5k")
            {
                continue;
            }
            // Each profile starts its own capture, and the menu image is rebuilt per profile after
            // the UI viewport is set for that resolution.
            BeginCapture(ref a);
            string directory = Path.Combine(a.directory, label);
            Directory.CreateDirectory(directory);
            WorldRenderer.SetUiViewportContext(width, height, width, height, dpi);
            WorldRenderer.UiScale = 1f;
            // Camera and target are saved because the portrait loop overwrites sim.Camera and
            // sim.Target with the second seat's view; both are restored after the loop.
            Camera initialCamera = sim.Camera;
            RayHit initialTarget = sim.Target;
            byte[]? menuPixels = null;
            int menuWidth = 0;
            int menuHeight = 0;
            // The games menu is made exclusive before its image is built, so the captured pixels
            // show only that overlay.
            if (sim.GamesOpen)
            {
                UiRouter.EnforceExclusive(sim);
                menuPixels = BuildGamesImage(sim, 1000, GamesHeight(), out menuWidth, out menuHeight);
                renderer.SetGamesImage(menuPixels, menuWidth, menuHeight);
            }
            int portrait = 1;
            // Split-screen renders two portraits, player 1 on top and player 2 in the lower half;
            // otherwise one full-height pass.
            while (portrait <= (split ? 2 : 1))
            {
                renderer.SetActivityHudImage(
                    portrait,
                    BuildActivityHudImage(sim, portrait, out int activityWidth, out int activityHeight),
                    activityWidth,
                    activityHeight);
                renderer.SetSelectedItemImage(
                    portrait,
                    BuildSelectedItemHudImage(
                        sim.Selected,
                        sim.HotbarIndex,
                        portrait,
                        out int selectedWidth,
                        out int selectedHeight,
                        split),
                    selectedWidth,
                    selectedHeight);
                sim.Camera = portrait == 2 ? sim.Camera2 : initialCamera;
                sim.Target = portrait == 2 ? sim.Target2 : initialTarget;
                // Eye and far plane are forced so both portraits render the same distance, and
                // Prewarm loads chunks within that range before the pass.
                sim.Camera.Eye = CameraForSlot(sim, portrait).Eye;
                sim.Camera.Far = 55f;
                renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
                int halfHeight = split ? height / 2 : height;
                // Cloud time is pinned so repeated captures draw identical skies.
                renderer.SetCloudTimeForHarness(40f);
                renderer.RenderPass(
                    surface,
                    sim,
                    true,
                    0,
                    split && portrait == 2 ? halfHeight : 0,
                    width,
                    halfHeight,
                    portrait == 1,
                    portrait == 1,
                    portrait);
                // A personal record/lobby belongs to one half of split-screen; its HUD
                // window must be drawn for that player.
                if (sim.AnyMiniGameActive && UiRouter.Active(sim) == ScreenId.None)
                {
                    // The HUD counts as drawn only if the renderer last drew it for this portrait
                    // and its NDC rectangle has positive width (Right > Left).
                    bool hudInside = renderer.LastActivityHudPlayer == portrait
                        && renderer.LastActivityHudRectNdc.Item3 > renderer.LastActivityHudRectNdc.Item1;
                    Check(hudInside,
                        $"{label}/{file}/personal-required-hud-P{portrait}", ref a);
                }
                portrait++;
            }
            sim.Camera = initialCamera;
            sim.Target = initialTarget;
            // The modal overlay is drawn once across the whole window, after both portraits, only
            // with two or more local players.
            if (sim.LocalPlayers >= 2)
            {
                renderer.RenderModalOverlay(surface, sim);
            }
            byte[] pixels = surface.Capture();
            if (menuPixels is not null)
            {
                // The panel rectangle must lie fully inside the window and be non-empty before
                // sampling, otherwise the screen index in the loop could leave the capture buffer.
                Rectangle m = MenuScreenBounds(UiRouter.Active(sim), menuWidth, menuHeight, width, height);
                Check(m.Left >= 0 && m.Top >= 0 && m.Right <= width && m.Bottom <= height
                    && m.Width > 0 && m.Height > 0,
                    $"{label}/{file}/menu-panel-inside-window", ref a);
                // Sample the complete semantic panel, not a few known labels. The GPU
                // path may bilinear-filter its own source texture while writing
                // nearest-sampled routed pixels to the surface, so allow only a small
                // texture tolerance.
                int opaquePatches = 0, matchedPatches = 0;
                // Patches are sampled every 27 rows and 31 columns, skipping a 24-pixel border; a
                // sample whose neighbours two pixels away would be out of the image is never
                // reached.
                for (int sy = 24; sy < menuHeight - 24; sy += 27)
                {
                    for (int sx = 24; sx < menuWidth - 24; sx += 31)
                    {
                        int source = (sy * menuWidth + sx) * 4;
                        // Sources with alpha under 250 are skipped because blended pixels depend
                        // on the scene behind the panel.
                        if (menuPixels[source + 3] < 250)
                        {
                            continue;
                        }
                        // A patch counts only if its neighbours two pixels up, down, left and
                        // right share its RGB, so bilinear filtering at glyph edges cannot turn a
                        // correct panel into a mismatch.
                        bool flat = true;
                        foreach (int offset in new[] { -menuWidth * 2, menuWidth * 2, -2, 2 })
                        {
                            for (int channel = 0; channel < 3; channel++)
                            {
                                flat &= menuPixels[source + channel]
                                    == menuPixels[source + offset * 4 + channel];
                            }
                        }
                        if (!flat)
                        {
                            continue;
                        }
                        // Maps the patch centre (sx + .5) from menu-image space into the on-screen
                        // panel rectangle; with a 1000-wide image in a 500-wide rect, sx = 24
                        // lands at m.Left + 12.
                        int screenX = m.Left + (int)((sx + .5f) * m.Width / menuWidth);
                        int screenY = m.Top + (int)((sy + .5f) * m.Height / menuHeight);
                        int target = (screenY * width + screenX) * 4;
                        opaquePatches++;
                        // Each RGB channel may differ by at most 16 from the source, allowing for
                        // texture filtering on the GPU path.
                        if (Enumerable.Range(0, 3).All(channel =>
                            Math.Abs(pixels[target + channel] - menuPixels[source + channel]) <= 16))
                        {
                            matchedPatches++;
                        }
                    }
                }
                a.report.AppendLine($"menu-panel/{label}/{file}: rect={m}; "
                    + $"opaque-flat-patches={opaquePatches}; matching-rendered-patches={matchedPatches}");
                // At least 40 flat opaque patches are required so a tiny or mostly transparent
                // panel cannot pass, and at least 90% of them must match; 50 patches need 45
                // matches.
                Check(opaquePatches >= 40 && matchedPatches >= opaquePatches * .9f,
                    $"{label}/{file}/actual-menu-pixels-fill-expected-panel", ref a);
            }
            SaveRgbaAsPng(pixels, width, height, Path.Combine(directory, file + ".png"));
        }
    }

    internal void StopRunningGames(ref HarnessReport a)
    {
        // A running game is stopped through its instructions panel, the way a player would; with
        // none running the end call clears any leftover state.
        if (host.AnyMiniGameActive)
        {
            OpenActiveGameInstructions(host);
            Press(host, "Stop lopend spel", ref a);
        }
        else
        {
            host.EndActiveMiniGames();
        }
        AuditAllesDicht(host);
        AuditAllesDicht(guest);
        // The guest's first seat is placed 55 blocks away on both axes so later venue checks start
        // from a known spot away from the host.
        RespawnLocalPlayer(host, 1, new Vector3(cx + .5f, floor, cz + .5f), false);
        RespawnLocalPlayer(guest, 1, new Vector3(cx + 55, floor, cz + 55), false);
        RespawnLocalPlayer(guest, 2, new Vector3(cx + 8.5f, floor, cz + .5f), false);
        // Sync runs after the teleports so both sides see the stopped state before the check.
        Sync(ref a);
        Check(!host.AnyMiniGameActive && !guest.AnyMiniGameActive, "lifecycle/host-stop-clears-both", ref a);
    }

    internal NetMiniGameRequest StartCatalogGame(string id, [Optional, DefaultParameterValue(false)] bool captureMenu, ref HarnessReport a)
    {
        // Every catalog row starts from stopped hosted and guest lifecycles.  Stopping
        // a completed panel must not strand the second real local-seat client, otherwise the
        // following scripted network input is correctly rejected as not-a-player.
        StopRunningGames(ref a);
        probe = id;
        // HotbarSet = -1 keeps the current hotbar slot while the games toggle is pressed.
        guest.Update(new FrameInput { HotbarSet = -1, ToggleGames = true }, 0f);
        if (!guest.GamesOpen)
        {
            guest.OpenGames(false, GamesCatalogPageSize);
        }
        Press(guest, "Spelletjes starten", ref a);
        int wanted = Array.IndexOf(GameCatalogIds, id);
        // The catalog shows six games per page; index 13 is on page 2.
        int page = wanted / GamesCatalogPageSize;
        // At most five page presses are tried, so a page button that never moves cannot loop
        // forever; the check below records the failure.
        for (int guard = 0; guest.GamesPage != page && guard < 5; guard++)
        {
            Press(guest, guest.GamesPage < page ? "Meer spellen →" : "← Vorige spellen", ref a);
        }
        Check(guest.GamesPage == page, "catalog/actual-page/" + id, ref a);
        Press(guest, SpelLijst(guest)[wanted].Item1, ref a);
        // Each page is captured once as complete-menu evidence. Later games on the
        // same page prove the same button routing without duplicate PNGs.
        if (captureMenu || capturedPages.Add(page))
        {
            CaptureProfiles(guest, false, "catalog-" + id, true, ref a);
        }
        Press(guest, "Loop naar speelplek →", ref a);
        // Choosing a route only sets a waypoint; it must neither start the game nor send a network
        // request.
        Check(!guest.AnyMiniGameActive && guest.CaptureNetworkMiniGameRequest() is null
            && guest.Waypoint is not null,
            "catalog/route-does-not-start/" + id, ref a);
        Vector3 expected = guest.GetGameVenues().First(venue => venue.Id == id).Position;
        Vector3 beforeHost = host.Player.Position, beforeGuest = guest.Player.Position, beforeSeat = guest.Player2.Position;
        // All three seats are placed at the venue so the mount input below starts the game there;
        // positions are restored afterwards so the next row starts from where this one did.
        RespawnLocalPlayer(guest, 1, expected, false);
        // Occupy the venue with both guest seats and the host.
        RespawnLocalPlayer(guest, 2, expected + Vector3.UnitX * 2f, false);
        RespawnLocalPlayer(host, 1, expected + Vector3.UnitZ * 2f, false);
        Sync(ref a);
        guest.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, .1f);
        RespawnLocalPlayer(guest, 1, beforeGuest, false);
        RespawnLocalPlayer(guest, 2, beforeSeat, false);
        RespawnLocalPlayer(host, 1, beforeHost, false);
        // The request is read after the positions are restored; the guest must not start the game
        // locally, only ask the host.
        NetMiniGameRequest? request = guest.CaptureNetworkMiniGameRequest();
        Check(request is not null && !guest.AnyMiniGameActive && !guest.GamesOpen && !(guest.PointerMode),
            "catalog/guest-request-without-local-start/" + id, ref a);
        // After Sync the host, which holds authority, has started the game and shared it with the
        // guest.
        Sync(ref a);
        Check(host.ActiveMiniGameId == id && guest.ActiveMiniGameId == id,
            "catalog/host-authority-and-shared-start/" + id, ref a);
        Check(!(guest.CanManageActiveMiniGame), "catalog/host-keeps-management/" + id, ref a);
        // If the request check failed, a default value is returned instead of throwing.
        return request.GetValueOrDefault();
    }

    internal bool IsGuestSecondSeat(NetRemotePlayer player)
    {
        // The guest's second seat reaches the host as the guest name with " · P2" appended.
        return player.Name == (guest.PlayerName + " · P2");
    }

    internal void WalkGuestSecondSeat(Vector3 target, [Optional, DefaultParameterValue(.3f)] float tolerance,
        [Optional, DefaultParameterValue(300)] int limit, ref HarnessReport a)
    {
        int guard = 0;
        // Distance is measured on X and Z only, so height differences never stop the walk.
        while (new Vector2(guest.Player2.Position.X - target.X,
            guest.Player2.Position.Z - target.Z).Length() > tolerance && guard++ < limit)
        {
            Advance(NeutralInput(), NeutralInput(), JumpTo(guest, 2, target), null, false, ref a);
        }
        // guard is one past limit only when the walk ran out of steps, so this fails exactly then.
        Check(guard <= limit, "guest-P2/ordinary-walking-reaches-target/" + probe, ref a);
    }

    internal bool IsOwnSlot((int Slot, string Name, NetInput)peer)
    {
        return peer.Slot == client.MySlot;
    }

    internal void PlaceStone(Simulation sim, int local, int x, int z, ref HarnessReport a)
    {
        // The seat stands three blocks up and 2.5 blocks before the block's centre, so the view
        // looks down onto the target's top face.
        RespawnLocalPlayer(sim, local, new Vector3(x + .5f, floor + 3, z - 2.5f), true);
        Camera view = CameraOfLocal(sim, local);
        Vector3 direction = new Vector3(x + .5f, floor - .5f, z + .5f) - view.Eye;
        // Yaw uses atan2(X, Z) and pitch uses atan2(rise, horizontal distance), aiming the ray at
        // the centre of the block below (floor - .5).
        view.Yaw = MathF.Atan2(direction.X, direction.Z);
        float rise = direction.Y;
        FrameInput q;
        Vector2 horizontal = new Vector2(direction.X, direction.Z);
        view.Pitch = MathF.Atan2(rise, horizontal.Length());
        SetCameraOfLocal(sim, local, view);
        q = new FrameInput { HotbarSet = stone, Place = true };
        // Only the chosen seat gets the place input; the other two seats get empty input this
        // frame.
        Advance(sim == host ? q : NeutralInput(),
            sim == guest && local == 1 ? q : NeutralInput(), sim == guest && local == 2 ? q : NeutralInput(), null, false, ref a);
        // Three syncs give the host time to accept the edit and send it back to the guest before
        // both worlds are checked.
        for (int frame = 0; frame < 3; frame++)
        {
            Sync(ref a);
        }
        Check(host.World.Get(x, floor, z) == BlockType.Stone
            && guest.World.Get(x, floor, z) == BlockType.Stone,
            "build/actual-placement-accepted-and-shared/" + local, ref a);
    }

    internal bool NoPeersConnected()
    {
        return server.ConnectedCount == 0;
    }

}

private sealed class InputBatchWait
{
    public List<(int Slot, string Name, NetInput)> batch;

    public NetSnapshot received;

    public NetworkCatalogHarness harness;

    public InputBatchWait()
    {
    }

    internal bool ReadOwnBatch()
    {
        List<(int Slot, string Name, NetInput)> read = harness.server.ReadAllInputs();
        // A batch is accepted only if it holds this client's input with the current action
        // sequence; earlier batches are dropped and the wait goes on.
        if (!(read.Any(peer => peer.Slot == harness.client.MySlot
            && peer.Item3.EntityActionSequence == harness.sequence)))
        {
            return false;
        }
        batch = read;
        return true;
    }

    internal bool ReceiveSnapshot()
    {
        // The latest snapshot is stored even when it is null, and the result says whether one
        // arrived.
        return (received = harness.client.ConsumeLatest()) is not null;
    }

}

private sealed class SimonFlashRecorder
{
    public int serial;

    public List<int> remembered;

    public NetworkCatalogHarness harness;

    public SimonFlashRecorder()
    {
    }

    internal void Remember()
    {
        // A flash is recorded only while Simon is showing, not taking input, and only once per new
        // serial, so repeated frames with the same flash add nothing.
        if (!harness.guest.SimonInInput && harness.guest.SharedSimonFlashSerial != serial)
        {
            serial = harness.guest.SharedSimonFlashSerial;
            // A negative pad is a serial change with no pad to remember.
            if (harness.guest.SharedSimonFlashPad >= 0)
            {
                remembered.Add(harness.guest.SharedSimonFlashPad);
            }
        }
    }

}

/// <summary>
/// Puts the player in front of the cake spot at 208/41/208, looking at it, so the interaction
/// hint is worked out from the real ray target in the current world.
/// </summary>
private static void PrepareCakeScene(int player, ref CakeScene a)
{
    var body = LocalPlayerOf(a.sim, player);
    body.Spawn(new Vector3(208.5f, 41f, 206.3f));
    body.Flying = false;
    var view = CameraOfLocal(a.sim, player);
    PointCameraAt(ref view, body.Eye, new Vector3(208.5f, 41.4f, 208.5f));
    SetCameraOfLocal(a.sim, player, view);
    if (player == 1)
        a.sim.Target = VoxelRay.Cast(a.sim.World, view.Eye, view.Forward, a.sim.Reach);
    else
        a.sim.Target2 = VoxelRay.Cast(a.sim.World, view.Eye, view.Forward, a.sim.Reach);
    a.renderer.PrepareWorldEdition(a.sim);
}

private sealed class CakeHintHarness
{
    public int checks;

    public int failures;

    public StringBuilder report;

    public CakeHintHarness()
    {
    }

    internal void Record(bool passed, string label)
    {
        checks++;
        if (!passed)
        {
            failures++;
        }
        string text = label + ": " + (passed ? "OK" : "FAIL");
        report.AppendLine(text);
        Console.WriteLine(text);
    }

    internal bool GlyphsMatch(byte[] screen, byte[] source, int width, int height,
      (float Left, float Bottom, float Right, float Top) rect, Rectangle area, string label,
      ref CakeProfile a)
    {
        int matched = 0, glyphs = 0;
        // Only every second pixel on both axes of the area is sampled.
        for (int y = area.Top; y < area.Bottom; y += 2)
        {
            for (int x = area.Left; x < area.Right; x += 2)
            {
                int source0 = (y * width + x) * 4;
                // Only bright, nearly opaque overlay pixels are taken as glyph pixels: a channel
                // at least 205 and alpha at least 220.
                if (Math.Max(source[source0], Math.Max(source[source0 + 1], source[source0 + 2])) < 205
                    || source[source0 + 3] < 220)
                {
                    continue;
                }
                glyphs++;
                // Maps the overlay pixel through the hint's NDC rectangle into screen pixels; NDC
                // Y points up, so the row starts from 1 - Top.
                int px = (int)((rect.Left + 1f) * a.profile.Width * .5f
                    + (x + .5f) * (rect.Right - rect.Left) * a.profile.Width / (2 * width));
                int py = (int)((1f - rect.Top) * a.profile.Height * .5f
                    + (y + .5f) * (rect.Top - rect.Bottom) * a.profile.Height / (2 * height));
                bool row = false;
                // A glyph pixel matches if any screen pixel within two pixels either way is within
                // 55 per channel, which absorbs scaling and filtering.
                for (int offset = -2; offset <= 2 && !row; offset++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        if (px + dx < 0 || px + dx >= a.profile.Width || py + offset < 0 || py + offset >= a.profile.Height)
                        {
                            continue;
                        }
                        int target = ((py + offset) * a.profile.Width + px + dx) * 4;
                        if (Math.Abs(screen[target] - source[source0]) <= 55
                            && Math.Abs(screen[target + 1] - source[source0 + 1]) <= 55
                            && Math.Abs(screen[target + 2] - source[source0 + 2]) <= 55)
                        {
                            row = true;
                            break;
                        }
                    }
                }
                if (row)
                {
                    matched++;
                }
            }
        }
        report.AppendLine($"{label}/glyph-samples={matched}/{glyphs}");
        // More than 25 glyph pixels are required and at least 75% must match, so an empty area
        // cannot pass.
        return glyphs > 25 && matched >= glyphs * .75f;
    }

    internal byte[] CaptureCakeHint(string file, [Optional, DefaultParameterValue(1)] int player, ref CakeScene a, ref CakeProfile b, ref CakeView c)
    {
        PrepareCakeScene(1, ref a);
        a.sim.Camera = c.observer;
        a.sim.InteractHint = "";
        string? name = CakeContextHintLabel(a.sim, 1);
        // A hint name must exist exactly when the block at (208, 41, 208) is edible.
        Record(name is not null == CakeEating.IsEdible(a.sim.World.Get(208, 41, 208)),
            $"{b.profile.Name}/{file}/context-follows-actual-ray-target-and-current-world");
        byte[] overlay = BuildInteractHintImage("", 900, 80,
            out int overlayWidth, out int overlayHeight, cakeHintLabel: name);
        a.renderer.SetInteractHintImage(overlay, overlayWidth, overlayHeight);
        a.renderer.Prewarm(a.sim.World, c.observer.Eye, c.observer.Far);
        // The pass runs twice with pinned cloud time; only the second frame is captured.
        for (int pass = 0; pass < 2; pass++)
        {
            a.renderer.SetCloudTimeForHarness(40f);
            a.renderer.RenderPass(c.surface, a.sim, true, 0, 0, b.profile.Width, b.profile.Height, true, true, player);
        }
        byte[] pixels = c.surface.Capture();
        SaveRgbaAsPng(pixels, b.profile.Width, b.profile.Height, Path.Combine(c.folder, file + ".png"));
        if (name is not null)
        {
            (float Left, float Bottom, float Right, float Top) rect = a.renderer.LastInteractHintRectNdc;
            // The hint must be drawn as a rectangle with positive width and height while the
            // transient hint text stays empty.
            Record(a.sim.InteractHint.Length == 0 && rect.Item3 > rect.Item1 && rect.Item4 > rect.Item2,
                $"{b.profile.Name}/{file}/persistent-hint-really-drawn-without-transient-text");
            Record(GlyphsMatch(pixels, overlay, overlayWidth, overlayHeight, rect, new Rectangle(22, 7, 620, 66), file, ref b),
                $"{b.profile.Name}/{file}/readable-cake-name-count-and-own-action");
            Record(GlyphsMatch(pixels, overlay, overlayWidth, overlayHeight, rect, new Rectangle(665, 10, 222, 60), file + "/eat-chip", ref b),
                $"{b.profile.Name}/{file}/HAPJE-ETEN-chip-readable");
        }
        else
        {
            // Once the food is gone the hint rectangle must have no width.
            Record(a.renderer.LastInteractHintRectNdc.Item3 <= a.renderer.LastInteractHintRectNdc.Item1,
                $"{b.profile.Name}/{file}/food-hint-vanishes-after-last-bite");
        }
        return pixels;
    }

}

private sealed class FoodMatcher
{
    public BlockType food;

    public FoodMatcher()
    {
    }

    internal bool IsFood(Placeable item)
    {
        return item.IsBlock && item.Block == food;
    }

}

private sealed partial class GameLoop
{

    /// <summary>Last slot-1 snapshot applied: detects changes for save/flush + audio SFX.</summary>
    public int prevHotbar;
    public int prevPlace;
    public int prevBreak;
    public int prevCraft;
    public int prevStars;
    public int prevSnow;
    public int prevFish;
    public int prevHouses;
    public bool prevFly;
    public int prevSensSel;
    public int prevVdSel;
    public int prevRenderScale;
    public int prevTexQual;
    public int prevPreset;
    public int prevResSel;
    public int prevMaxReq;
    public int prevReseedReq;
    public int prevHomeReq;
    // DIER-30: vorige actie-tellers.
    public int pSnow;
    public int pParty;
    public int pTame;
    public int pMount;
    public int pWay;
    public int pSleep;
    public int pFish;
    public int pHunt;
    public int pHouse;
    public int pPhoto;
    public int pWand;
    public int pCraft;
    public int pMini;
    // DIER-41: vorige waarden countervelden (edge-detect).
    public int pBook;
    public int pFly;
    public int pRec;
    public int pSave;
    public int pShooAnimals;
    public int pLoad;
    public int pZoomIn;
    public int pZoomOut;
    public int pReset;
    public int pWStrength;
    public int pDayLen;
    public int pTShiftF;
    public int pTShiftB;
    /// <summary>Vorige SFX-tellers (MOLEN-38).</summary>
    public int prevFanfares;
    public int prevDoubleJumps;
    public int prevBombTicks;
    public int prevFootsteps;
    public int prevWaterChanges;
    public int prevSnowImpacts;
    public int prevSpringBounces;
    public int prevNoteHits;
    public bool _splitscreenScaleDone;
    public double lastSave;
    public Settings settings;
    public WorldRenderer rend;
    public Simulation sim;

    /// <summary>Host: local block edits waiting to be broadcast on the next snapshot.</summary>
    public PendingBlockDeltaQueue blockChanges;
    public bool hostBlockChangesOverflowed;

    /// <summary>Client: own edits to ship to the host in the next input packet.</summary>
    public PendingBlockDeltaQueue clientBlockChanges;
    public bool clientBlockChangesOverflowed;
    public bool fatal;

    public GameForm form;
    public SwapChainSurface surf;
    public Stopwatch clock;
    public double last;

    public string[] args;
    public NetServer netServer;
    public NetClient netClient;
    /// <summary>Total elapsed seconds since launch.</summary>
    public double totalElapsed;
    /// <summary>DEMO-084: POPPETJE-configuratie (null = demo uit).</summary>
    public List<DemoPoppetje> demoConfig;

    /// <summary>FPS/frames per second counter state.</summary>
    public int fpsFrames;
    public double fpsClock;
    public int fps;
    public double avdCooldown;
    /// <summary>Gamesmenu/raket op/neer-presentie van de vorige frame.</summary>
    public bool[] rocketDestinationPrev;

    /// <summary>F edge-detect for fly toggle.</summary>
    public bool flyEdge;

    /// <summary>PageUp/PageDown edge-detect for the graphics preset (one step per press).</summary>
    public bool pgUpPrev;
    public bool pgDnPrev;

    /// <summary>C edge-detect for quick-save.</summary>
    public bool cPrev;

    /// <summary>0–9/+ edge-detect for DIER-036 emote wheel (10 slots + toggle).</summary>
    public bool emote0Prev;
    public bool emoteMinusPrev;
    public bool emotePlusPrev;
    public bool emoteBracketPrev;

    /// <summary>Edge-detect voor recepten/kaart/CraftMaster/Blokkeninfo/Figuurtjes.</summary>
    public bool iPrev;
    public bool oPrev;
    public bool escPrevOverlay;
    public bool tPrev;
    public int tHeld;
    public bool jPrev;
    public bool rPrev;
    public bool bPrev;
    public bool nPrev;
    public int gUpFrames;
    public bool mPrev;
    public bool xPrev;
    public int mountCdFrames;
    public bool qPrev;
    public bool gamesRecommendedPrev;
    public bool gamesNearestPrev;
    public bool gamesCyclePrev;
    public bool gamesClearPrev;
    public bool yPrev;
    public bool vPrev;
    public bool lPrev;
    public bool uPrev;
    public bool hPrev;
    public bool zPrev;
    public bool f7Prev;
    public bool f8Prev;
    public bool insertPrev;
    public bool semicolonPrev;
    public bool tabPrev;
    public bool f11Prev;
    public bool f12Prev;
    public bool backtickPrev;
    public bool obracketPrev;
    public bool cbracketPrev;
    public bool apostrofPrev;
    public bool backslashPrev;
    public bool slashPrev;
    public bool vfKeyPrev;
    public bool colKeyPrev;
    public bool f10Prev;
    public bool homePrev;
    public bool f4Prev;
    public bool f5Prev;
    public bool f6Prev;
    public bool f9Prev;
    public bool periodPrev;
    public bool commaPrev;
    public bool periodPaintPrev;
    public bool rbrkPrev;
    public bool lbrkPrev;
    public bool f1Prev;
    public bool f2Prev;
    public bool f3Prev;
    public bool pPrev;
    /// <summary>Photo capture destination (lazily created).</summary>
    public OffscreenSurface photoSurf;

    public GraphicsDevice gd;
    public int photoCount;

    /// <summary>Semantic, pointer-aware receiver for all routed full-screen overlays.</summary>
    public MenuNavigationState menuNavigation;

    /// <summary>True when the last menu input came from an actual mouse. Overlay drawing then
    /// always shows one unmistakable hover/focus state; seeding a keyboard arrow into a mouse
    /// menu repairs an empty fresh focus without ever stealing or recentering the pointer.</summary>
    public bool menuPointerKnown;

    /// <summary>Previous-frame left-click edge for pointer-aware menus.</summary>
    public bool lbEdge;

    public Point menuPointer;

    /// <summary>Primary-button bounds for the visible mouse game menu.</summary>
    public List<MenuBounds> menuButtonBounds;

    /// <summary>Edge-detect state for the secondary player's keys.</summary>
    public bool p2BreakPrev;
    public bool p2PlacePrev;
    public bool p2PickPrev;
    public bool p2FlyPrev;
    public bool p2MountPrev;
    public bool p2PlusPrev;
    public bool p2MinusPrev;
    public bool f6Prev2;       // Dag/Nacht netwerk-toggle ook vanaf P2's toetsenbord (host-autoriteit)

    // DEEL-16 derde/vierde speler: hun eigen instaptoetsen en hotbar-toetsen.
    public bool p3MountPrev;
    public bool p3PlacePrev;
    public bool p3HotbarPreviousPrev;
    public bool p3HotbarNextPrev;
    public bool p4MountPrev;
    public bool p4PlacePrev;
    public bool p4HotbarPreviousPrev;
    public bool p4HotbarNextPrev;
    public Dictionary<int, int> appliedEntityActionSequences;
    public int prevCoopStartReq;
    public int pendingEntityActionSequence;
    public int pendingEntityActionId;
    public byte pendingEntityActionKind;
    public byte pendingEntityActionValue;
    public int prevLanCopyJoinCodeReq;
    // Fase-8 mens-UI: bord-/host-adres-prompts (lokaal, N sluit, Esc annuleert).
    public int prevLanNamePromptReq;
    public int prevLanJoinAddressPromptReq;
    public int prevLanDiscoverHostReq;
    public Task<List<LanHostInfo>> lanDiscoveryTask;
    public int prevLanJoinRemoteReq;

    /// <summary>Attraction coordinates belong to one connected LAN world only. A host stop,
    /// disconnect, autosave return, or different seed advances this generation. The renderer
    /// cannot safely distinguish a second host with the same terrain seed from “still connected”.</summary>
    public long lastAttractionConnectionGeneration;

    /// <summary>DIER-066: maakt de snapshots van andere spelers vloeiend.</summary>
    public RemotePlayerSmoother remotePlayerSmoother;

    /// <summary>Vorige eigen LAN-slot: een climate-/regio-wissel herverbindt en roteert
    /// daarmee in principe ook de eigen spelersslot. Zowel de eigen spriet (geworteld op die
    /// slot) als alle niet-meer-aanwezige andere spelers moeten in dat overgangsmoment uit de
    /// nabijheidsring.</summary>
    public int lastLanClientSlot;
    public bool lanRemotePlayersStale;
    /// <summary>Spelertijdlijn voor lokaal vloeiend bewegende figuurtjes.</summary>
    public double snapshotClock;
    public bool lanWorldIdentityConfirmed;
    /// <summary>Pakketvak waarover de nieuwe LAN-wereld wordt opgehaald.</summary>
    public int lanWorldSyncTotal;
    /// <summary>Resterende pakketvakken.</summary>
    public int lanWorldSyncRemaining;
    public int prevLanDisconnectReq;
    public int prevLanHostReq;
    /// <summary>DIER-83: één auto-poging per sessie de UDP-firewallregel aanspannen, mocht die ontbreken.</summary>
    public bool firewallAutoEnsured;

    /// <summary>Laatste aantal/serie voor de hoofdlijn van live-niveausynchronisatie, inclusief de genoemde spelers.</summary>
    public int lastNetClientCount;
    public long lastNetConnectionGeneration;
    public int prevLanJoinReq;
    public int prevLanFirewallReq;

    /// <summary>DIER-51: peerstatus éénmaal per ~0,75 s formatteren (geen list-join per UI-frame).</summary>
    public double lanStatusClock;
    public int currentSeed;
    public double lanGamesRefreshClock;
    public AudioEngine audio;

    public int prevTreasurePickups;

    /// <summary>Resolution presets (width, height, label).</summary>
    public (int w, int h, string label)[] resPresets;

    public double questHudClock;

    public double collectionHudClock;

    public string lastCompassHudName;
    public int lastCompassHudMeters;
    public string lastCompassHudInstruction;

    /// <summary>Current kind per player. The image HUD is rebuilt only
    /// when the block type OR variant changes — never per frame.</summary>
    public BrickPartSelection[] selectedHudPartStates;
    public int[] selectedHudIndices;
    public BrickPartPrefabSelection[] selectedHudPrefabStates;
    public RealTownSetSelection[] selectedHudTownSetStates;
    public WorldEdition[] selectedHudEditions;
    public bool[] selectedHudCompactModes;
    public BlockType[] selectedHudCakeStates;
    public bool[] selectedHudCakePendingStates;
    public int[] selectedHudCraftedStates;
    public int[] selectedHudCraftedCounts;
    public double splitVehicleHudClock;
    public int lastSplitVehicleOwners;
    public int lastSplitPostureHudState;
    /// <summary>Event-signature cache: rebuilt ONLY when something changed
    /// (or the slot just appeared). Last signatures — PLAYGROUND-052 image HUD.</summary>
    public string[] previousActivityHud;
    public int lastInteractHintVersion;
    public bool lastBoatPromptVisible;
    public string lastBoardingVehicleLabel;
    public string lastFigureActionLabel;
    public string lastCircuitSettingsLabel;
    public SpaceBody? lastRocketDestinationButtons;
    public bool? vehicleButtonFinderOpen;
    public int vehicleButtonLocalPlayers;
    public bool menuBtnPointerMode;
    public bool menuBtnBuiltOnce;

    /// <summary>Score + crafting notices: HUD only rebuilt on change.</summary>
    public int lastScoreShown;
    public bool scoreBuiltOnce;
    public int scoreFrameC;

    /// <summary>V (field of view) key state.</summary>
    public int vfFrameC;
    public bool vfWasOpen;

    /// <summary>Crafting announcement (already present in Simulation.CraftingFx /
    /// CraftingMessage): HUD only rebuilt on change.</summary>
    public int lastCraftFxVersion;
    public double craftFxShownUntil;
    public int lastCraftMsgVersion;
    public double msgShownUntil;
    public NativeCityLife liveCityLife;
    public string fatalMsg;
    public double tipClock;
    public int tipIndex;
    public string[] tips;
    public int frame;
    public bool rbEdge;
    public bool mbEdge;

    /// <summary>Edge-detect per slot voor de cijfertoetsen.</summary>
    public bool[] prevDigit;
    public int qHold;
    public int eHold;
    public int lbHold;
    public int rbHold;
    public long _lastPlaceTargetKey;
    public int errCount;

    internal void ResetCounters(Simulation world)
    {
        prevHotbar = world.HotbarIndex;
        prevPlace = world.PlaceCount;
        prevBreak = world.BreakCount;
        prevCraft = world.CraftCount;
        prevStars = world.Stars;
        prevSnow = world.SnowballsThrown;
        prevFish = world.FishCaught;
        prevHouses = world.HousesBuilt;
        prevFly = world.Player.Flying;
        prevSensSel = world.SensitivitySel;
        prevVdSel = world.ViewDistanceSel;
        prevRenderScale = world.RenderScaleSel;
        prevTexQual = world.TextureQualitySel;
        prevPreset = world.GraphicsPresetSel;
        prevResSel = world.WindowResolutionSel;
        prevMaxReq = world.MaximizeRequests;
        prevReseedReq = world.WorldReseedRequest;
        prevHomeReq = world.HomeWarpRequest;
        pSnow = world.ActionSnowball;
        pParty = world.ActionParty;
        pTame = world.ActionTame;
        pMount = world.ActionMount;
        pWay = world.ActionWaypoint;
        pSleep = world.ActionSleep;
        pFish = world.ActionFish;
        pHunt = world.ActionHunt;
        pHouse = world.ActionHouse;
        pPhoto = world.ActionPhoto;
        pWand = world.ActionMagicWand;
        pCraft = world.ActionCraft;
        pMini = world.ActionMinimap;
        pBook = world.ActionBlockBook;
        pFly = world.ActionFly;
        pRec = world.ActionRecipes;
        pSave = world.ActionQuickSave;
        pShooAnimals = world.ActionShooAnimals;
        pLoad = world.ActionQuickLoad;
        pZoomIn = world.ActionMinimapZoomIn;
        pZoomOut = world.ActionMinimapZoomOut;
        pReset = world.ActionResetProgress;
        pWStrength = world.ActionWeatherStrength;
        pDayLen = world.ActionDayLength;
        pTShiftF = world.ActionTimeShiftFwd;
        pTShiftB = world.ActionTimeShiftBack;
        prevFanfares = world.FanfareEvents;
        prevDoubleJumps = world.DoubleJumpEvents;
        prevBombTicks = world.BombTicks;
        prevFootsteps = world.FootstepTicks;
        prevWaterChanges = world.WaterStateChanges;
        prevSnowImpacts = world.SnowballImpacts;
        prevSpringBounces = world.SpringpadBounces;
        prevNoteHits = world.NoteHits;
        _splitscreenScaleDone = false;
        // G2: lastSave = 0 ⇒ first autosave window won't trigger during its warm-up frames.
        lastSave = 0.0;
    }

    /// <summary>Record a block edit for network sync.
    /// The host tracks dirty blocks to broadcast them on the next snapshot tick; the client
    /// tracks their own deltas to send to the host with the next input packet.</summary>
    internal void QueueHostBlock(int x, int y, int z, BlockType b)
    {
        // The fruit site is registered before queueing, whether or not the queue has room.
        sim.RegisterFruitSite(x, y, z);
        // When the queue is full the edit is not queued; the overflow flag is set for the caller
        // to handle.
        if (!blockChanges.TryEnqueue(new NetBlockDelta(x, y, z, b)))
        {
            hostBlockChangesOverflowed = true;
        }
    }

    internal void QueueClientBlock(int x, int y, int z, BlockType b)
    {
        sim.RegisterFruitSite(x, y, z);
        // The client's delta is built by the simulation rather than from the raw values as on the
        // host.
        if (!clientBlockChanges.TryEnqueue(sim.CreateLocalBlockDelta(x, y, z, b)))
        {
            clientBlockChangesOverflowed = true;
        }
    }

    internal void OnIdle(object a, EventArgs b)
    {
        // Frames run back to back until a fatal error, the form closing, or a pending window
        // message; returning lets Windows Forms handle the message and raise Idle again.
        while (!(fatal) && !(form.IsDisposed) && !(MessagePending()))
        {
            RunFrame();
        }
    }

    internal void RenderPlayerPass(Camera cam, RayHit target, int vx, int vy, int vw, int vh, bool first, int playerIdx)
    {
        // RenderPass leest sim.Camera/sim.Target (highlight + crosshair). Voor het
        // tweede paneel swapt UpdatePhase zowel camera als target naar die van P2;
        // zonder spiegel zou P2's vierkant om P1's blok heen draaien.
        Camera oc = sim.Camera;
        RayHit ot = sim.Target;
        // sim.Camera and sim.Target are swapped in for this pass and restored afterwards, so the
        // caller's view is never changed.
        sim.Camera = cam;
        sim.Target = target;
        // The second-to-last argument is always false here.
        rend.RenderPass(surf, sim, true, vx, vy, vw, vh, first, false, playerIdx);
        sim.Camera = oc;
        sim.Target = ot;
    }

}

}
