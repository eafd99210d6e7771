/*
 * Renders each of a host simulation's four local players standing, crouching and sitting at two
 * screen sizes, and compares each avatar with the same player carried to a one-player guest
 * simulation through the LAN snapshot writer and reader. Poses are reached through the game's own
 * local-player input step. The renderer's scratch vertex list is read by reflection after every
 * draw. Each comparison goes through CheckResult, which counts it and appends OK or FAIL to a
 * report, and a thrown exception counts as one more failure. Full-HD captures are cropped to the
 * projected avatar and tiled into two contact sheets, and the report goes to a text file and the
 * console.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using Vortice.Direct3D11;
using IoPath = System.IO.Path;
using SdImage = System.Drawing.Image;
using SdGraphics = System.Drawing.Graphics;
using SdColor = System.Drawing.Color;
using SdBmpData = System.Drawing.Imaging.BitmapData;
using SdImageFormat = System.Drawing.Imaging.ImageFormat;
using SdImageLock = System.Drawing.Imaging.ImageLockMode;
using SdBitmap = System.Drawing.Bitmap;
using SdRect = System.Drawing.Rectangle;
using SdPoint = System.Drawing.Point;
using SdSize = System.Drawing.Size;
using SdSizeF = System.Drawing.SizeF;
using SdRectF = System.Drawing.RectangleF;
using SdPixelFormat = System.Drawing.Imaging.PixelFormat;
using SdBrush = System.Drawing.Brush;
using SdSolidBrush = System.Drawing.SolidBrush;
using SdFont = System.Drawing.Font;
using SdFontStyle = System.Drawing.FontStyle;
using SdGraphicsUnit = System.Drawing.GraphicsUnit;
using SdSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using SdTextRenderingHint = System.Drawing.Text.TextRenderingHint;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Returns 0 when no check failed and 1 otherwise, including when an exception stopped the run
    /// part-way.
    /// </summary>
    static int RunPlayerPostureRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        var report = new StringBuilder();
        int checks = 0, failures = 0;
        // Counts every check and each failure; the report keeps one line per check, in the order
        // the checks ran.
        void CheckResult(bool pass, string name) { checks++; if (!pass) failures++; report.AppendLine($"{(pass ? "OK" : "FAIL")}: {name}"); }
        // Surrounding blanks and double quotes are stripped before the path is made absolute, so a
        // quoted path such as "out dir" still resolves.
        string output = IoPath.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(output);
        try
        {
            // The chair stands in the centre of block 200,40,200, on the stone top at Y 40 that
            // Prime(Simulation) builds. The spawn spot is 1.55 further along Z, and the parking
            // spot 270.5 lies inside the yard that is filled out to 290.
            var chair = new Vector3(200.5f, 40, 200.5f);
            var hintBoatOrigin = chair + Vector3.UnitZ * 1.55f;
            var far = new Vector3(270.5f, 40, 270.5f);
            // Host and guest are built with identical arguments and both go through Prime, so
            // their yards match and LAN geometry can be compared with local geometry vertex by
            // vertex.
            var host = new Simulation(20261013, 96, 1, null, default, 9, default);
            var guest = new Simulation(20261013, 96, 1, null, default, 9, default);
            var settings = new Settings();
            Prime(host);
            Prime(guest);
            host.LocalPlayers = 4;
            guest.LocalPlayers = 1;
            guest.SetLanRaceRole(false, true, 2);
            // NetIO is looked up by name and its two static methods are taken by reflection. If
            // any of them is missing, the null is dereferenced and the exception becomes a counted
            // failure.
            var ioType = typeof(NetSnapshot).Assembly.GetType("ValteTor.Core.NetIO")!;
            var writeSnapshot = ioType.GetMethod("WriteSnapshot", BindingFlags.Static | BindingFlags.Public)!;
            var readSnapshot = ioType.GetMethod("ReadSnapshot", BindingFlags.Static | BindingFlags.Public)!;

            // One device and one renderer serve both profiles. The check fails when the device
            // reports the software WARP adapter.
            using var device = new GraphicsDevice(new TextureAtlas(1, default), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false, FarBoats = false };
            CheckResult(!device.IsWarp, "hardware-d3d11");
            // RenderWorld slices the private _entScratch vertex list using
            // LastPlayerAvatarVertexStart and LastPlayerAvatarVertexCount to get the last drawn
            // avatar's world positions.
            var meshField = typeof(WorldRenderer).GetField("_entScratch", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var updateInteractHint = typeof(Simulation).GetMethod("UpdateInteractHint", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // Compares the RGB bytes of the pixel at byte offset p and ignores alpha. For example,
            // (100,100,100) against (120,120,120) sums to 60, which is over 45 and so counts as
            // different.
            bool Different(byte[] lhs, byte[] rhs, int p) => Math.Abs(lhs[p] - rhs[p]) + Math.Abs(lhs[p + 1] - rhs[p + 1]) + Math.Abs(lhs[p + 2] - rhs[p + 2]) > 45;
            // Counts pixels that differ from the empty baseline in at least one frame and also
            // differ between the two frames. These are avatar pixels that changed, while
            // background noise shared by both frames is not counted.
            int ActorChanges(byte[] a, byte[] b, byte[] empty)
            {
                int n = 0;
                for (int p = 0; p < a.Length; p += 4)
                    if ((Different(a, empty, p) || Different(b, empty, p)) && Different(a, b, p)) n++;
                return n;
            }
            // Takes the lowest Y of two 36-vertex ranges, indices 72 to 107 and 180 to 215. Below
            // 216 vertices it yields NaN, and any comparison with NaN fails its check.
            float SeatedShoeBottom(Vector3[] mesh) =>
                mesh.Length >= 216 ? mesh.Skip(72).Take(36).Concat(mesh.Skip(180).Take(36)).Min(p => p.Y) : float.NaN;
            // Only full-HD captures are added: 2 groups × 4 slots × 3 poses = 24. The final count
            // check and the contact sheets' Single lookups depend on exactly that many.
            var outputs = new List<(string Group, int Slot, string Pose, string File, SdRect Bounds)>();
            // Each tuple is a folder name, width, height, and a fourth value that is passed to
            // SetUiViewportContext.
            var profiles = new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) };
            foreach (var profile in profiles)
            {
                string profileDirectory = IoPath.Combine(output, profile.Item1); Directory.CreateDirectory(profileDirectory);
                // This surface exists per profile and is disposed when that profile's iteration
                // ends.
                using var profileSurface = new OffscreenSurface(device, profile.Item2, profile.Item3);
                WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3, profile.Item4);
                WorldRenderer.UiScale = 1;
                var observer = Camera.Default; observer.Eye = chair + new Vector3(4.3f, 2.7f, 6.8f); observer.Far = 48;
                // Aims the observer at a point 0.9 above the chair and 0.5 beyond it. The offset
                // (-4.3, -1.8, -6.3) gives yaw atan2(-4.3, -6.3) ≈ -2.54 rad and pitch atan2(-1.8,
                // 7.63) ≈ -0.23 rad.
                var hint = (chair + new Vector3(0, .9f, .5f) - observer.Eye);
                observer.Yaw = MathF.Atan2(hint.X, hint.Z); observer.Pitch = MathF.Atan2(hint.Y, new Vector2(hint.X, hint.Z).Length());
                renderer.Prewarm(host.World, observer.Eye, observer.Far); renderer.Prewarm(guest.World, observer.Eye, observer.Far);
                // Aims a host player's own camera from its eye at the chair, so its seat is the one in reach.
                void Prime(int slot) => AimLocalCamera(host, PlayerForSlot(host, slot).Eye, chair + new Vector3(0, .5f, 0), slot);
                // One host frame of this local player's own input, through the game's own local-player step.
                void Step(int slot, FrameInput input) { input.HotbarSet = -1; StepLocalPlayer(host, settings, slot, input); }
                // Draws the world through the viewport of local player `viewer`, seen from the observer
                // camera, and returns the frame with the world vertices of the last drawn player avatar.
                (byte[] Pixels, Vector3[] Mesh) RenderWorld(Simulation world, int viewer, string? file, bool hud)
                {
                    // The viewer's own camera is swapped for the observer camera and put back in
                    // finally, so a failed draw cannot leave the player looking from the
                    // observer's position.
                    var own = LocalCamera(world, viewer);
                    SetLocalCamera(world, viewer, observer);
                    try
                    {
                        // Each frame is drawn twice with cloud time fixed at 40, and the surface
                        // is captured after the second pass.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            renderer.SetCloudTimeForHarness(40f);
                            renderer.RenderPass(profileSurface, world, hud, 0, 0, profile.Item2, profile.Item3, true, true, viewer);
                        }
                    }
                    finally { SetLocalCamera(world, viewer, own); }
                    var pixels = profileSurface.Capture();
                    // The vertex slice comes from the last pass, so it holds only the avatar drawn
                    // there.
                    var mesh = ((List<Vertex>)meshField.GetValue(renderer)!).Skip(renderer.LastPlayerAvatarVertexStart)
                        .Take(renderer.LastPlayerAvatarVertexCount).Select(vertex => vertex.Pos).ToArray();
                    // The empty baseline passes null and is not saved.
                    if (file != null) SaveRgbaAsPng(pixels, profile.Item2, profile.Item3, file);
                    return (pixels, mesh);
                }
                // The pixel rectangle around the avatar vertices as the observer camera sees them, with a
                // margin of a 35th of the height (at least 15 px).
                SdRect VisibleFigureBounds(Vector3[] mesh)
                {
                    if (mesh.Length == 0) return SdRect.Empty;
                    // Projects each vertex to pixels, with Y flipped. At full HD, an NDC point (0,
                    // 0.5) lands on x 960, y 270.
                    var viewProjection = observer.View * observer.Proj((float)profile.Item2 / profile.Item3);
                    float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
                    foreach (var point in mesh)
                    {
                        var clip = Vector4.Transform(new Vector4(point, 1f), viewProjection);
                        float x = (1f + clip.X / clip.W) * profile.Item2 * .5f, y = (1f - clip.Y / clip.W) * profile.Item3 * .5f;
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    }
                    // The margin is 30 px at full HD (1080/35) and 82 px at 5K (2880/35).
                    int margin = Math.Max(15, profile.Item3 / 35);
                    return SdRect.FromLTRB((int)MathF.Floor(minX) - margin, (int)MathF.Floor(minY) - margin, (int)MathF.Ceiling(maxX) + margin, (int)MathF.Ceiling(maxY) + margin);
                }
                // The host's LAN picture with this local player facing `yaw`, written and read back through
                // the real wire format; the guest takes the players it carries.
                NetSnapshot RoundTrip(int slot, float yaw)
                {
                    // Replaces any entry for peer 1 at this local slot with one that carries the
                    // given yaw and the body's posture. The test passes a yaw that turns the
                    // remote avatar toward the observer or matches the seat.
                    var snapshot = BuildLanSnapshot(host, null);
                    var who = PlayerForSlot(host, slot);
                    snapshot.Players.RemoveAll(p => p.PeerSlot == 1 && p.LocalSlot == slot);
                    snapshot.Players.Add(new NetRemotePlayer { Slot = 1, PeerSlot = 1, LocalSlot = slot, Name = host.PlayerName, Pos = who.Position, Yaw = yaw,
                        Crouching = who.Crouching, Sitting = who.Sitting });
                    using var wire = new MemoryStream();
                    // The writer leaves the stream open and is disposed before rewinding, so the
                    // data is flushed and the reader can still use the stream.
                    using (var writer = new BinaryWriter(wire, Encoding.UTF8, true)) writeSnapshot.Invoke(null, new object[] { writer, snapshot });
                    wire.Position = 0;
                    using var reader = new BinaryReader(wire, Encoding.UTF8);
                    var received = (NetSnapshot)readSnapshot.Invoke(null, new object[] { reader })!;
                    // The guest's remote players are replaced by everything received, not only the
                    // changed entry.
                    guest.RemotePlayers.Clear();
                    guest.RemotePlayers.AddRange(received.Players);
                    return received;
                }
                bool VisibleHudTextOverHudBackground(byte[] pixels, byte[] source, int iw, int ih, (float L, float B, float R, float T) rect, SdRect region)
                {
                    // Wraps TextReadableOnScreen with a frame that carries the current profile's
                    // width and height.
                    var frame = new FruitWorkflowFrame { width = profile.Item2, height = profile.Item3 };
                    return TextReadableOnScreen(pixels, source, iw, ih, rect, region, ref frame);
                }
                // This baseline is drawn before any slot is moved beside the chair. ActorChanges
                // measures avatar pixels against it.
                var empty = RenderWorld(host, 1, null, false).Item1;
                foreach (int slot in Enumerable.Range(1, 4))
                {
                    var body = PlayerForSlot(host, slot); body.Spawn(hintBoatOrigin);
                    Prime(slot);
                    Step(slot, new FrameInput());
                    // Renders through a viewport other than the posing player's own: slot 1 is
                    // seen from viewport 2, and every other slot from viewport 1.
                    int observer2 = slot == 1 ? 2 : 1;
                    var byPose = new Dictionary<string, (byte[] Local, byte[] Lan, Vector3[] Mesh)>();
                    foreach (var pose in new[] { "standing", "crouching", "sitting" })
                    {
                        // Poses build on one another in this order. Sitting starts from the
                        // crouched body left by the previous pose, and the check below requires
                        // crouch to be gone once the player is seated. Player two's crouch input
                        // first goes through ApplyPlayerTwoModifier.
                        if (pose == "crouching") { var crouch = new FrameInput { Crouch = true }; if (slot == 2) LocalPlayerInput.ApplyPlayerTwoModifier(ref crouch, true, false, false); Step(slot, crouch); }
                        else if (pose == "sitting") { Step(slot, new FrameInput()); Prime(slot); Step(slot, new FrameInput { MountToggle = true }); }
                        CheckResult(body.Crouching == (pose == "crouching") && body.Sitting == (pose == "sitting") && host.IsLocalPlayerSeated(slot) == (pose == "sitting"), $"{profile.Item1}/p{slot}/real-input-{pose}");
                        // The player's own camera must sit within 0.01 of the body eye, and the
                        // eye must be EyeHeight above the body's position, within 0.001.
                        bool fpv = Vector3.Distance(LocalCamera(host, slot).Eye, body.Eye) < .01f && MathF.Abs(body.Eye.Y - body.Position.Y - body.EyeHeight) < .001f;
                        CheckResult(fpv, $"{profile.Item1}/p{slot}/{pose}/own-camera-follows-real-eye-height={body.EyeHeight}");
                        string localFile = IoPath.Combine(profileDirectory, $"local-p{slot}-{pose}.png");
                        var (localPixels, localMesh) = RenderWorld(host, observer2, localFile, false);
                        int localCrouchGeometry = renderer.LastCrouchingPlayerGeometryVertices, localSittingGeometry = renderer.LastSittingPlayerGeometryVertices;
                        // The avatar needs more than 500 vertices. When crouching or sitting, the
                        // renderer's matching posture counter must cover the whole avatar slice.
                        CheckResult(localMesh.Length > 500 && (pose != "crouching" || localCrouchGeometry == localMesh.Length) && (pose != "sitting" || localSittingGeometry == localMesh.Length), $"{profile.Item1}/p{slot}/{pose}/uploaded-local-avatar-pose-vertices={localMesh.Length}");
                        var localBounds = VisibleFigureBounds(localMesh);
                        // No vertex may be more than 0.015 below the floor top at 40, and the
                        // padded bounds must fit inside the frame.
                        CheckResult(localBounds.Left >= 0 && localBounds.Top >= 0 && localBounds.Right <= profile.Item2 && localBounds.Bottom <= profile.Item3 && localMesh.All(p => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z)) && localMesh.Min(p => p.Y) >= 39.985f, $"{profile.Item1}/p{slot}/{pose}/whole-avatar-in-frame-and-above-support-floor");
                        // Points the remote avatar from the body toward the observer's eye, so the
                        // LAN capture faces the camera.
                        float observerYaw = MathF.Atan2(observer.Eye.X - body.Position.X, observer.Eye.Z - body.Position.Z);
                        // Single throws when the received snapshot has no entry, or more than one,
                        // for peer 1 at this slot; that counts as a failure.
                        var actors = RoundTrip(slot, observerYaw).Players.Single(p => p.PeerSlot == 1 && p.LocalSlot == slot);
                        CheckResult(actors.Crouching == body.Crouching && actors.Sitting == body.Sitting && Vector3.Distance(actors.Pos, body.Position) < .001f, $"{profile.Item1}/p{slot}/{pose}/host-local-posture-survives-real-wire-format");
                        string lanFile = IoPath.Combine(profileDirectory, $"lan-p{slot}-{pose}.png");
                        var (lanPixels, lanMesh) = RenderWorld(guest, 1, lanFile, false);
                        // Standing is checked by vertex count only. Crouching and sitting must
                        // also match the local mesh vertex by vertex within 0.002.
                        CheckResult(lanMesh.Length == localMesh.Length && (pose != "crouching" || renderer.LastCrouchingPlayerGeometryVertices == lanMesh.Length) && (pose != "sitting" || renderer.LastSittingPlayerGeometryVertices == lanMesh.Length), $"{profile.Item1}/p{slot}/{pose}/real-remote-avatar-has-same-posture-geometry");
                        if (pose != "standing") CheckResult(localMesh.Zip(lanMesh, Vector3.Distance).Max() < .002f, $"{profile.Item1}/p{slot}/{pose}/local-and-LAN-body-and-bent-knees-have-identical-world-geometry");
                        byPose.Add(pose, (localPixels, lanPixels, localMesh));
                        if (profile.Item1 == "fullhd") { outputs.Add(("local", slot, pose, localFile, localBounds)); outputs.Add(("lan", slot, pose, lanFile, VisibleFigureBounds(lanMesh))); }
                        // Slots 2 to 4, while crouched or seated, must get a control hint that
                        // names their own release key and fits the split label.
                        if (slot >= 2 && pose != "standing")
                        {
                            var seatedLabel = BuildSplitLabelImage(slot, out int seatedLabelWidth, out int seatedLabelHeight, host);
                            var seatedControls = SplitControlLines(slot, host);
                            using var measure = new SdBitmap(seatedLabelWidth, seatedLabelHeight);
                            using var mg = SdGraphics.FromImage(measure);
                            using var probeFont = new SdFont("Segoe UI", 14);
                            float readableWidth = 14f * (seatedLabelWidth - 40);
                            // Picks the font size that stretches the text to the label width minus
                            // 40, clamped to 12–14. For example, a 400-wide label whose text
                            // measures 420 at 14 pt gets 14 × 360 / 420 = 12 pt.
                            float size = Math.Clamp(readableWidth / mg.MeasureString(seatedControls.Item2, probeFont).Width, 12f, 14f);
                            using var labelFont = new SdFont("Segoe UI", size);
                            var measurement = mg.MeasureString(seatedControls.Item2, labelFont);
                            bool ownConcisePill = measurement.Width <= seatedLabelWidth - 32 && seatedControls.Item2.Contains(pose == "sitting"
                                ? SplitControls.InteractKeyFor(slot) + " opstaan"
                                : SplitControls.CrouchKeyFor(slot) + " loslaten");
                            CheckResult(ownConcisePill, $"{profile.Item1}/p{slot}/{pose}/own-key-hint-fits-without-ellipsis");
                            renderer.SetSplitLabelImage(slot, seatedLabel, seatedLabelWidth, seatedLabelHeight);
                            // The controls hint is shown only for this render. The settings are
                            // then put back to Prime's essentials HUD, so later renders show no
                            // controls hint.
                            host.HudEssentialsMode = false;
                            host.HudControlsHintEnabled = true;
                            var ownControlMarker = RenderWorld(host, slot, IoPath.Combine(profileDirectory, $"p{slot}-{pose}-own-controls.png"), true).Item1;
                            // The label's NDC rectangle is anchored at -0.98, 0.98 and sized by
                            // CornerNdc. The pixel region 16,34 inset by 32 is the label area
                            // checked for readable glyphs.
                            var labelNdc = WorldRenderer.CornerNdc(seatedLabelWidth, seatedLabelHeight, profile.Item2, profile.Item3, .95f, .18f);
                            CheckResult(VisibleHudTextOverHudBackground(ownControlMarker, seatedLabel, seatedLabelWidth, seatedLabelHeight,
                                    (-.98f, .98f - labelNdc.Item2, -.98f + labelNdc.Item1, .98f),
                                    new SdRect(16, 34, seatedLabelWidth - 32, 26)),
                                $"{profile.Item1}/p{slot}/{pose}/own-control-hint-has-native-readable-glyphs");
                            host.HudEssentialsMode = true;
                            host.HudControlsHintEnabled = false;
                        }
                    }
                    // Each lowered pose must change more than 100 pixels against standing, both
                    // locally and over LAN. Its top vertex must also drop by more than 0.6 when
                    // crouching or 0.2 when sitting, so a standing top of 41.8 needs a crouching
                    // top below 41.2.
                    foreach (string pose in new[] { "crouching", "sitting" })
                    {
                        int changedLocal = ActorChanges(byPose["standing"].Local, byPose[pose].Local, empty);
                        int changedLan = ActorChanges(byPose["standing"].Lan, byPose[pose].Lan, empty);
                        float standingTop = byPose["standing"].Mesh.Max(p => p.Y), poseTop = byPose[pose].Mesh.Max(p => p.Y);
                        CheckResult(changedLocal > 100 && changedLan > 100 && poseTop < standingTop - (pose == "crouching" ? .6f : .2f), $"{profile.Item1}/p{slot}/{pose}/actual-local-and-LAN-pixels-show-lowered-body={changedLocal}/{changedLan}");
                    }
                    // The player is still seated from the sitting pose. The seated position is
                    // saved so a look step can be shown to leave both the body position and
                    // SeatedYaw unchanged.
                    var eye = body.Position; Prime(slot);
                    Step(slot, new FrameInput { LookYaw = .35f });
                    CheckResult(body.Sitting && body.Position == eye && MathF.Abs(body.SeatedYaw) < .001f, $"{profile.Item1}/p{slot}/sitting-look-does-not-turn-body-or-drift-off-chair");
                    Step(slot, new FrameInput { MountToggle = true });
                    // Standing up must leave room to stand and keep the body at least 39.99 high.
                    CheckResult(!body.Sitting && !host.IsLocalPlayerSeated(slot) && body.CanStand(host.World) && body.Position.Y >= 39.99f, $"{profile.Item1}/p{slot}/real-X-stands-safely-beside-chair");
                    // Parks each slot 2·slot beyond the parking spot along X, from 272.5 for slot
                    // 1 to 278.5 for slot 4, so parked bodies do not overlap.
                    body.Spawn(far + Vector3.UnitX * slot * 2.0f);
                }
                // The shoes must rest on Y 40 whatever block type stands at the chair cell,
                // including water and a glowing block.
                foreach (var blockForChair in new[] { BlockType.Stone, BlockType.Bricks, BlockType.OakLog, BlockType.Water, BlockType.Gloeiblok })
                {
                    // The same cell is changed in both worlds so local and LAN seats stand on
                    // identical blocks.
                    host.World.Set(200, 40, 200, blockForChair); guest.World.Set(200, 40, 200, blockForChair);
                    host.Player2.Spawn(hintBoatOrigin); Prime(2); Step(2, new FrameInput { MountToggle = true });
                    CheckResult(host.Player2.Sitting && host.IsLocalPlayerSeated(2), $"{profile.Item1}/low-seat-{blockForChair}/real-interact-key-acquires-seat");
                    var lowLocal = RenderWorld(host, 1, IoPath.Combine(profileDirectory, $"{blockForChair}-sitting-feet.png"), false).Item2;
                    // The seated shoe ranges must end within 0.015 of Y 40.
                    float lowShoeBottom = SeatedShoeBottom(lowLocal);
                    CheckResult(host.Player2.Sitting && lowLocal.Length > 500 && lowLocal.Min(p => p.Y) >= 39.985f && MathF.Abs(lowShoeBottom - 40) <= .015f, $"{profile.Item1}/low-seat-{blockForChair}/actual-shoes-rest-on-support-floor={lowShoeBottom}");
                    // Sending the seat yaw makes the LAN avatar face the same way as the local
                    // one, so their meshes can be compared vertex by vertex.
                    var actual = RoundTrip(2, host.Player2.SeatedYaw).Players.Single(p => p.PeerSlot == 1 && p.LocalSlot == 2);
                    var lowLan = RenderWorld(guest, 1, IoPath.Combine(profileDirectory, $"lan-{blockForChair}-sitting-feet.png"), false).Item2;
                    float lowLanShoeBottom = SeatedShoeBottom(lowLan);
                    CheckResult(actual.Sitting && lowLan.Length == lowLocal.Length && lowLan.Length > 500 && lowLan.Zip(lowLocal, Vector3.Distance).Max() < .002f, $"{profile.Item1}/low-seat-{blockForChair}/actual-LAN-body-and-shoes-match-local-seat");
                    CheckResult(actual.Sitting && lowLan.Length > 500 && lowLan.Min(p => p.Y) >= 39.985f && MathF.Abs(lowLanShoeBottom - 40) <= .015f, $"{profile.Item1}/low-seat-{blockForChair}/actual-LAN-shoes-rest-on-support-floor={lowLanShoeBottom}");
                    // Stands player two up and parks it. The last block type stays at the chair
                    // cell until the next line restores the chair.
                    Step(2, new FrameInput { MountToggle = true }); host.Player2.Spawn(far);
                }
                // Puts the chair back at the chair cell for the hint checks.
                host.World.Set(200, 40, 200, BlockType.Stoel); guest.World.Set(200, 40, 200, BlockType.Stoel);
                host.Player.Spawn(hintBoatOrigin); Prime(1); Step(1, new FrameInput());
                // A live boat 9 units away along X makes the check prove that the chair's hint
                // takes priority over the vehicle label.
                host.BoatAlive = true; host.BoatPos = chair + Vector3.UnitX * 9;
                // UpdateInteractHint is private and runs by reflection, so InteractHint is
                // refreshed without stepping the simulation.
                updateInteractHint.Invoke(host, null);
                CheckResult(host.SeatInteractionHint(1).Contains("X: zitten") && host.InteractHint.Contains("X: zitten") && BoardableVehicleLabel(host) is null, $"{profile.Item1}/near-chair-X-hint-priority-over-boat-nine-metres-away");
                foreach (bool sittingHint in new[] { false, true })
                {
                    if (sittingHint) { Prime(1); Step(1, new FrameInput { MountToggle = true }); }
                    updateInteractHint.Invoke(host, null);
                    // The hint image is rebuilt from the refreshed text and passed to the renderer
                    // before the HUD render. LastInteractHintRectNdc then places the readability
                    // check.
                    var hintPixels = BuildInteractHintImage(host.InteractHint, 900, 80, out int hintWidth, out int hintHeight);
                    renderer.SetInteractHintImage(hintPixels, hintWidth, hintHeight);
                    // The first pass renders with player one standing by the chair and expects the
                    // sit hint. The second pass renders with player one seated and expects the
                    // stand-up hint.
                    var hinted = RenderWorld(host, 2, IoPath.Combine(profileDirectory, sittingHint ? "X-opstaan-hint.png" : "X-zitten-hint.png"), true).Item1;
                    CheckResult(host.InteractHint.Contains(sittingHint ? "X: opstaan" : "X: zitten") && VisibleHudTextOverHudBackground(hinted, hintPixels, hintWidth, hintHeight, renderer.LastInteractHintRectNdc, new SdRect(18, 8, hintWidth - 36, hintHeight - 16)), $"{profile.Item1}/{(sittingHint ? "always-visible-X-opstaan" : "contextual-X-zitten")}/actual-HUD-text-is-readable");
                }
                // Returns player one, the boat and the guest to their start state so the next
                // profile begins from a parked, empty scene.
                Step(1, new FrameInput { MountToggle = true }); host.Player.Spawn(far); host.BoatAlive = false; guest.RemotePlayers.Clear();
            }
            foreach (string group in new[] { "local", "lan" })
            {
                // The sheet holds three 390-wide columns and four 320-high rows below a 54-pixel
                // title band: 54 + 4 × 320 = 1334.
                using var sheet = new SdBitmap(1170, 1334);
                using var g = SdGraphics.FromImage(sheet);
                g.Clear(SdColor.FromArgb(22, 28, 44));
                using var title = new SdFont("Segoe UI", 21, SdFontStyle.Bold);
                using var tileTitle = new SdFont("Segoe UI", 14, SdFontStyle.Bold);
                using var white = new SdSolidBrush(SdColor.White);
                g.DrawString(group == "local" ? "Zitten en bukken · lokale spelers" : "Zitten en bukken · gezien via LAN",
                    title, white, 16, 8);
                var poses = new[] { "standing", "crouching", "sitting" };
                var captions = new[] { "Staan", "Bukken", "Zitten" };
                for (int slot = 1; slot <= 4; slot++)
                {
                    for (int pose = 0; pose < 3; pose++)
                    {
                        var capture = outputs.Single(v => v.Group == group && v.Slot == slot && v.Pose == poses[pose]);
                        using var captured = new SdBitmap(capture.File);
                        // Scales each crop to fit 366×270 without changing its shape and centres
                        // it in its column. A 200×300 crop scales by min(1.83, 0.9) = 0.9 to
                        // 180×270, offset 105 from the column's left edge.
                        float imageScale = Math.Min(366f / capture.Bounds.Width, 270f / capture.Bounds.Height);
                        var drawn = new SdRectF(pose * 390 + (390f - capture.Bounds.Width * imageScale) / 2f,
                            54 + (slot - 1) * 320, capture.Bounds.Width * imageScale, capture.Bounds.Height * imageScale);
                        g.DrawImage(captured, drawn, capture.Bounds, SdGraphicsUnit.Pixel);
                        // Captions sit 38 above the bottom of each row, for example at y 336 for
                        // slot 1.
                        g.DrawString($"Speler {slot} · {captions[pose]}", tileTitle, white, pose * 390 + 16, 54 + slot * 320 - 38);
                    }
                }
                sheet.Save(IoPath.Combine(output, group == "local" ? "lokale-houdingen.png" : "LAN-houdingen.png"), SdImageFormat.Png);
            }
            CheckResult(outputs.Count == 24, "all-four-local-and-LAN-players-have-three-real-posture-captures");
        }
        catch (Exception ex) { failures++; report.AppendLine("EXCEPTION: " + ex); }
        // The summary line is written even after an exception, so the report file always ends with
        // the final counts.
        report.AppendLine($"playerPostureRenderSmoke: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}");
        File.WriteAllText(IoPath.Combine(output, "player-posture-render-smoke.txt"), report.ToString(), Encoding.UTF8);
        Console.Write(report.ToString());
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Readies a posture-smoke world: no dialogs, helpers, animals or vehicles, clear noon weather,
    /// the essentials HUD, and a flat stone yard with its top at 40 around the chair at 200,40,200
    /// and the parking spot at 270,270.
    /// </summary>
    private static void Prime(Simulation sim)
    {
        // The wider world setup runs first, and the yard and HUD state below then overwrite what
        // they cover.
        AuditAllesDicht(sim);
        sim.WelcomeOpen = sim.DistantTerrain = sim.DiscoveryHelperEnabled = false;
        sim.HudEssentialsMode = true; sim.HudControlsHintEnabled = false;
        sim.Entities.Clear(); sim.Particles.Clear(); sim.DockedBoats.Clear();
        sim.AirplaneAlive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
        sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.5f;
        // The area is ensured before the fill. Every column from 184 to 290 becomes stone below Y
        // 40 and air from 40 up, so floors and the chair cell start at Y 40.
        sim.World.EnsureArea(184, 184, 290, 290);
        for (int z = 184; z <= 290; z++) for (int x = 184; x <= 290; x++) for (int y = 0; y < sim.World.Height; y++)
            sim.World.Set(x, y, z, y < 40 ? BlockType.Stone : BlockType.Air);
        // The chair is set after the fill, which would otherwise overwrite it with air.
        sim.World.Set(200, 40, 200, BlockType.Stoel);
    }
}
