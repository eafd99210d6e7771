// Split partial: entity, player-figure and scene-marker drawing (DrawEntities).
using System.Linq;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    /// <summary>
    /// Collects one view's moving and marker geometry into two scratch lists, then uploads and
    /// draws them. The geometry covers creatures, remote and local players, vehicles, game markers
    /// and activity props. Blob shadows go to _shadowScratch and are drawn first, alpha-blended
    /// with depth read-only; everything else goes to _entScratch and is drawn opaque, with the cull
    /// state chosen by EntityCullMode. Most items are skipped when farther than far from eye, and
    /// rideable vehicles are also hidden by HideDriverVehicle while the view is the driver's own
    /// camera inside the cabin. The counters and Last* fields are reset at the start and filled as
    /// geometry is emitted, and the local functions capture sim, eye, far and playerIndex.
    /// </summary>
    private void DrawEntities(Simulation sim, Vector3 eye, Vector3 fwd, float far, int playerIndex)
    {
        // True only while this view is a driver's own camera and the eye sits inside the vehicle's cabin box.
        bool HideDriverVehicle(Vector3 pos, float radius, float minY, float maxY, bool p1Driving, int splitDriver)
        {
            // The view is recognised by its eye: if it lies within 0.1 units (squared distance
            // 0.01) of the primary camera's eye while p1Driving is set, this is the driver's view.
            bool driverView = p1Driving && Vector3.DistanceSquared(eye, sim.Camera.Eye) < 0.01f;
            // splitDriver names the local slot 2, 3 or 4 that drives, and that slot's camera eye
            // is compared the same way; any other value adds nothing.
            if (splitDriver == 2)
            {
                driverView |= Vector3.DistanceSquared(eye, sim.Camera2.Eye) < 0.01f;
            }
            else if (splitDriver == 3)
            {
                driverView |= Vector3.DistanceSquared(eye, sim.Camera3.Eye) < 0.01f;
            }
            else if (splitDriver == 4)
            {
                driverView |= Vector3.DistanceSquared(eye, sim.Camera4.Eye) < 0.01f;
            }
            // Views that are not the driver's camera always see the vehicle, even when their eye
            // lies inside its box.
            if (!driverView)
            {
                return false;
            }
            // The cabin is a vertical cylinder around pos. For example, the airplane uses radius
            // 1.5 and height -0.5..2.5, so an eye 1.0 to the side and 1.0 up gives 1.0 ≤ 2.25 with
            // 1.0 inside the range, and the airplane is hidden.
            Vector3 rel = eye - pos;
            return rel.X * rel.X + rel.Z * rel.Z <= radius * radius && rel.Y >= minY && rel.Y <= maxY;
        }

        // Draws one local slot's figure and blob shadow. Position, yaw and pose depend on whether
        // the slot pilots an aircraft, steers the boat, rides a pet, sits, or is the viewing slot
        // shown from its own camera.
        void DrawLocalPlayer(
            Vector3 pos,
            Tile color,
            Tile? hat,
            Tile skin,
            Tile? hair,
            Tile eyes,
            Tile? accessory,
            Tile? cape,
            Simulation.Emote emote,
            int slot)
        {
            // Theme-park riders are left to the ride section further down, which emits the seated
            // riders for each visible seat.
            if (sim.IsThemeParkRider(slot))
            {
                return;
            }

            // Any slot outside 2..4 reads player 1's state.
            Player player = slot switch
            {
                2 => sim.Player2,
                3 => sim.Player3,
                4 => sim.Player4,
                _ => sim.Player
            };
            // Slot 1 counts as the boat pilot from InBoat; the other slots count only when
            // BoatSplitDriver equals their slot number.
            bool boatScenePilot = slot == 1
                ? sim.InBoat
                : sim.BoatSplitDriver == slot;
            bool aircraftPilot = sim.TryGetLocalAircraftPilot(slot, out AircraftPilotAnchor aircraftPilotAnchor);
            // A playerIndex outside 1..4 falls back to slot 1. The same rule is used below for the
            // clearance, story missions, chess and ride seats.
            int firstPersonSlot = playerIndex is >= 1 and <= 4 ? playerIndex : 1;
            // When true, this slot is the viewer but its body is still drawn, turned to its camera
            // yaw (see bodyYaw).
            bool ownFirstPersonSplitBody = slot == firstPersonSlot
                && !aircraftPilot
                && !boatScenePilot
                && sim.SeesOwnFigure(slot);
            // For an aircraft pilot viewing its own slot, this decides the early return below. In
            // a town vehicle it follows TownVehicleCockpitFor; otherwise it is true for slots
            // 2..4, and for slot 1 only in cockpit view.
            bool townCartExternal = aircraftPilot
                && (sim.InTownVehicleFor(slot)
                    ? sim.TownVehicleCockpitFor(slot)
                    : slot != 1 || sim.CockpitView);
            // The viewing slot's own body is skipped unless it is drawn as a seated boat pilot
            // outside the cockpit view, or as an aircraft pilot whose cockpit body is shown.
            if (slot == firstPersonSlot && !ownFirstPersonSplitBody)
            {
                // Worked cases for slot 1 viewing itself: as boat pilot with CockpitView off the
                // condition is false and the body is drawn; with CockpitView on it returns; with
                // no vehicle, !boatScenePilot is true and it returns.
                if (aircraftPilot ? townCartExternal : !boatScenePilot || (slot == 1 && sim.CockpitView))
                {
                    return;
                }
            }

            var lv = pos - eye;
            // The range test uses the player's real position, not the render position chosen
            // below.
            if (lv.Length() > far) return;

            // While the slot is mounted on a pet, the figure sits at the rider position above the
            // pet and takes the pet's yaw.
            bool burrowed = sim.IsLocalPetMounted(slot);
            // The aircraft anchor wins over the boat seat, the boat seat over the pet rider
            // position, and the player position is used otherwise.
            Vector3 localRenderPos = aircraftPilot
                ? aircraftPilotAnchor.Position
                : boatScenePilot
                    ? BoatPilotRenderPosition(sim.BoatPos, sim.BoatYaw, sim.BoatKind)
                    : burrowed ? SceneGeometryWriter.PetRiderRenderPosition(pos) : pos;
            // A sitting player rests on the support height from PlayerAvatarSupportY instead of
            // its own Y. localSitDY below is the non-negative gap between the two.
            float localSupportY = player.Sitting
                ? PlayerAvatarSupportY(sim.World, pos, true)
                : pos.Y;
            // A boat pilot's shadow centre is 0.85 above its seat render position; for others it
            // is 0.02 above the support height, lifting it just off the surface.
            Vector3 bc = boatScenePilot
                ? new Vector3(localRenderPos.X, localRenderPos.Y + 0.85f, localRenderPos.Z)
                : new Vector3(pos.X, localSupportY + 0.02f, pos.Z);
            // Half-extents of 0.30 make the shadow a 0.6 by 0.6 square in the XZ plane.
            var shp = new Vector3(0.30f, 0, 0);
            var shf = new Vector3(0, 0, 0.30f);
            _gd.Atlas.GetUV(Tile.EntityShadow, out float shU0, out float shV0, out float shU1, out float shV1);
            // Aircraft pilots get no shadow. The six vertices form two triangles,
            // (-,-),(-,+),(+,+) and (-,-),(+,+),(+,-), with the EntityShadow tile's UV corners.
            if (!aircraftPilot)
            {
                _shadowScratch.Add(new Vertex(bc - shp - shf, new Vector2(shU0, shV1), 0.18f));
                _shadowScratch.Add(new Vertex(bc - shp + shf, new Vector2(shU0, shV0), 0.18f));
                _shadowScratch.Add(new Vertex(bc + shp + shf, new Vector2(shU1, shV0), 0.18f));
                _shadowScratch.Add(new Vertex(bc - shp - shf, new Vector2(shU0, shV1), 0.18f));
                _shadowScratch.Add(new Vertex(bc + shp + shf, new Vector2(shU1, shV0), 0.18f));
                _shadowScratch.Add(new Vertex(bc + shp - shf, new Vector2(shU1, shV1), 0.18f));
            }
            // dx and dz point from the player to the eye, so Atan2(dx, dz) turns a free-standing
            // figure to face the camera.
            float dx = eye.X - pos.X, dz = eye.Z - pos.Z;
            // The yaw comes from the aircraft anchor, then the boat, the pet, the seat, then the
            // camera yaw for an own-view body or a story-mission carrier, and facing the eye
            // otherwise.
            float bodyYaw = aircraftPilot ? aircraftPilotAnchor.Yaw
                : boatScenePilot ? sim.BoatYaw
                : burrowed ? sim.GetLocalPetMount(slot).Yaw
                : player.Sitting
                ? player.SeatedYaw
                : ownFirstPersonSplitBody || sim.StoryMissionCarrying(slot) ? sim.LocalCamera(slot).Yaw
                : MathF.Atan2(dx, dz);
            // The vertex count before emitting lets the boat pilot's share of _entScratch be
            // measured afterwards.
            int localFigureVertexStart = _entScratch.Count;
            // Aircraft pilots get no sit offset, because their placement comes from the anchor's
            // PilotFrame.
            float localSitDY = player.Sitting && !aircraftPilot ? MathF.Max(0f, localSupportY - pos.Y) : 0f;
            // Only slot 1 passes PlayerExtraKind, and the other slots pass None. The air pose is
            // left at its default for aircraft and boat pilots, and the cargo shows only while
            // carrying with the cargo visible.
            EmitPlayerCharacter3D(localRenderPos, bodyYaw, color, hat, skin, hair, eyes, accessory, cape,
                emote, slot == 1 ? sim.PlayerExtraKind : Simulation.PlayerExtra.None,
                sim.PlayerExtraTile, seated: aircraftPilot || boatScenePilot || player.Sitting || burrowed,
                crouching: !aircraftPilot && player.Crouching, localSitDY, boatPilot: boatScenePilot,
                authoredRoot: aircraftPilot ? aircraftPilotAnchor.PilotFrame : null,
                flip: aircraftPilot || boatScenePilot ? default : sim.LocalPlayerAirPose(slot),
                locomotion: sim.LocalPlayerLocomotion(slot),
                figureStyle: sim.FigureStyleFor(slot),
                carrying: sim.StoryMissionCarrying(slot) && sim.StoryMissionCargoVisible(slot));
            if (boatScenePilot)
            {
                // This accumulates across slots and was reset to zero at the start of the pass.
                LastBoatPilotGeometryVertices += _entScratch.Count - localFigureVertexStart;
            }
        };

        // 255 and any id at or beyond 250 mean "no tile", so the caller can fall back to a default
        // with ??.
        Tile? DrawTile(byte id) => id == 255 || id >= 250 ? null : (Tile)id;

        _figureActionSimulation = sim;
        List<Entity> entities = sim.Entities;
        // These per-frame counters start at zero. EntityBoxVertexCount is assigned from
        // figureGeometryBase only at the end, after the shadow draw.
        EntityBoxVertexCount = 0;
        EntityDrawCandidateCount = 0;
        LanGroundMarkerCount = 0;
        LanGroundMarkerVertexCount = 0;
        _entScratch.Clear();
        // This sums only the vertex counts that EmitEntityModel3D returns for creatures.
        int figureGeometryBase = 0;
        LastRideableBoatGeometryVertices = 0;
        LastRideableBoatHidden = false;
        // This stays -1 when no rideable boat is alive this frame.
        LastRideableBoatDistance = -1f;
        LastBoatPilotGeometryVertices = 0;
        LastSittingPlayerGeometryVertices = LastCrouchingPlayerGeometryVertices = 0;
        LastPlayerAvatarVertexStart = LastPlayerAvatarVertexCount = 0;
        // The shadow UVs are looked up once and reused for every creature shadow.
        _gd.Atlas.GetUV(Tile.EntityShadow, out float entU0, out float entV0, out float entU1, out float entV1);
        _shadowScratch.Clear();
        // cameraRight comes from sim.Camera in every view. It is used for the creature icon
        // billboards and the helper's speech bubble.
        Vector3 cameraRight = sim.Camera.Right;
        // While the clearance is active, creatures it blocks are skipped before any geometry is
        // emitted and are counted in LastCameraClearedEntities.
        CameraClearance clearance = FlatClearance(sim, playerIndex is >= 1 and <= 4 ? playerIndex : 1);
        LastCameraClearedEntities = 0;

        // Creatures: blob shadow near the ground, optional work / crown icons, then the box model,
        // reduced to its larger boxes beyond the LOD distance.
        foreach (Entity entity in entities)
        {
            // The distance for level-of-detail is measured to a point 0.6 above the entity's feet,
            // not to its origin.
            Vector3 toEntity = entity.Pos + new Vector3(0f, 0.6f, 0f) - eye;
            float entityDistance = toEntity.Length();
            // Visibility is tested at the feet position, not at the raised point used for
            // distance.
            if (!SceneVisibility.EntityVisible(entity.Pos, eye, fwd, far)) continue;
            // The clearance test point rises 0.4 + 0.5 × Scale above the feet with radius 0.4 ×
            // Scale. For example, Scale 2 gives a point 1.4 up with radius 0.8.
            if (clearance.Active
                && clearance.Blocks(entity.Pos + new Vector3(0f, 0.4f + 0.5f * entity.Scale, 0f) - eye, 0.4f * entity.Scale))
            {
                LastCameraClearedEntities++;
                continue;
            }
            EntityDrawCandidateCount++;
            // The ground is sampled in the cell containing the entity, and Floor keeps negative
            // coordinates in the right cell (-0.3 maps to -1).
            int cellX = (int)MathF.Floor(entity.Pos.X);
            int cellZ = (int)MathF.Floor(entity.Pos.Z);
            float ground = sim.World.GroundHeight(cellX, cellZ);
            float height = entity.Pos.Y - ground;
            // A shadow is drawn only for heights -0.5..22 above ground, at ground + 0.06, and it
            // shrinks linearly. At height 13, fade is 0.5 and half is 0.275 × Scale; negative
            // heights clamp to full size.
            if (height >= -0.5f && height <= 22f)
            {
                float fade = 1f - MathF.Max(0f, height) / 26f;
                float half = 0.55f * entity.Scale * fade;
                Vector3 ec = new(entity.Pos.X, ground + 0.06f, entity.Pos.Z);
                Vector3 ep = new(half, 0f, 0f);
                Vector3 ef = new(0f, 0f, half);
                _shadowScratch.Add(new Vertex(ec - ep - ef, new Vector2(entU0, entV1), 0.18f));
                _shadowScratch.Add(new Vertex(ec - ep + ef, new Vector2(entU0, entV0), 0.18f));
                _shadowScratch.Add(new Vertex(ec + ep + ef, new Vector2(entU1, entV0), 0.18f));
                _shadowScratch.Add(new Vertex(ec - ep - ef, new Vector2(entU0, entV1), 0.18f));
                _shadowScratch.Add(new Vertex(ec + ep + ef, new Vector2(entU1, entV0), 0.18f));
                _shadowScratch.Add(new Vertex(ec + ep - ef, new Vector2(entU1, entV1), 0.18f));
            }
            // The work icon sits 1.7 × Scale + 0.25 above the feet, and like the crown it depends
            // on ShowThoughtBubbles.
            if (sim.EditionRules.ShowThoughtBubbles && entity.Model.Worker && entity.Working)
            {
                Vector3 iconPos = entity.Pos + new Vector3(0f, 1.7f * entity.Scale + 0.25f, 0f);
                EmitBillboard(_entScratch, iconPos, cameraRight, Vector3.UnitY, 0.16f, 0.16f, entity.Model.WorkIcon, 1.0f, 0.0f);
            }
            // Tamed pets that have a crown get a Gold billboard at 1.6 × Scale + 0.15, just below
            // the work-icon height.
            if (sim.EditionRules.ShowThoughtBubbles && entity.Tamed && sim.PetHasCrown(entity))
            {
                Vector3 crownPos = entity.Pos + new Vector3(0f, 1.6f * entity.Scale + 0.15f, 0f);
                EmitBillboard(_entScratch, crownPos, cameraRight, Vector3.UnitY, 0.14f, 0.14f, Tile.Gold, 1.0f, 0.0f);
            }
            // Beyond lodDistance, the model is emitted in LOD mode with a volume cut-off. The
            // cut-off is the largest box volume times the near or far fraction; the far fraction
            // applies beyond lodDistance × EntityLodFarMul.
            float lodDistance = EntityLodDistanceFor(far);
            bool lod = entityDistance > lodDistance;
            float minBoxVolume = 0f;
            if (lod)
            {
                float largestVolume = 0f;
                ModelBox[] boxes = entity.Model.Boxes;
                for (int bi = 0; bi < boxes.Length; bi++)
                {
                    // Box volume is the product of the Max - Min extents; for example, a 1 × 2 ×
                    // 0.5 box gives 1.0.
                    Vector3 size = boxes[bi].Max - boxes[bi].Min;
                    float volume = size.X * size.Y * size.Z;
                    if (volume > largestVolume)
                    {
                        largestVolume = volume;
                    }
                }
                float fraction = entityDistance > lodDistance * EntityLodFarMul ? EntityLodFarFrac : EntityLodDetailFrac;
                minBoxVolume = largestVolume * fraction;
            }
            // EmitEntityModel3D returns the vertex count it added, which feeds
            // EntityBoxVertexCount.
            figureGeometryBase += EmitEntityModel3D(entity, lod, minBoxVolume);
        }

        // Remote players: drawn for each, using the orientation carried in their snapshot.
        if (sim.RemotePlayers is not null && sim.RemotePlayers.Count > 0)
        {
            // When a remote player has no colour, it gets a slot colour at index (Slot - 1) modulo
            // the palette length. For example, slot 1 takes index 0, and slots wrap around past
            // the palette's end.
            Tile[] palette = SlotColors;
            foreach (NetRemotePlayer remote in sim.RemotePlayers)
            {
                // Remote riders on the theme-park ride are drawn by the ride section instead.
                if (SceneGeometryWriter.IsThemeParkRideRemotePlayer(sim, remote))
                {
                    continue;
                }
                // The distance is measured to player 1's position in every view. Within about 0.71
                // units (squared 0.5) the remote entry is skipped.
                Vector3 delta = remote.Pos - sim.Player.Position;
                // Skip the local player's own reflection (server echo lag).
                if (delta.LengthSquared() < 0.5f)
                {
                    continue;
                }
                Vector3 offsetFromEye = remote.Pos - eye;
                if (offsetFromEye.Length() > far)
                {
                    continue;
                }

                // A remote aircraft pilot is placed and turned by its anchor instead of its
                // snapshot position and yaw.
                bool aircraftPilot = sim.TryGetRemoteAircraftPilot(
                    remote, out AircraftPilotAnchor remotePilotAnchor);
                Vector3 pilotRenderPosition = aircraftPilot ? remotePilotAnchor.Position : remote.Pos;
                float supportY = aircraftPilot
                    ? pilotRenderPosition.Y
                    : PlayerAvatarSupportY(sim.World, remote.Pos, remote.Sitting);
                // The ground marker and shadow appear only for non-pilots whose support height is
                // above 0; at or below 0 both are skipped.
                if (!aircraftPilot && supportY > 0f)
                {
                    EmitLanGroundMarker(remote.Pos, supportY);

                    Vector3 rc = new(remote.Pos.X, supportY + 0.06f, remote.Pos.Z);
                    Vector3 rp = new(0.30f, 0f, 0f);
                    Vector3 rf = new(0f, 0f, 0.30f);
                    _gd.Atlas.GetUV(Tile.EntityShadow, out float rU0, out float rV0, out float rU1, out float rV1);
                    _shadowScratch.Add(new Vertex(rc - rp - rf, new Vector2(rU0, rV1), 0.18f));
                    _shadowScratch.Add(new Vertex(rc - rp + rf, new Vector2(rU0, rV0), 0.18f));
                    _shadowScratch.Add(new Vertex(rc + rp + rf, new Vector2(rU1, rV0), 0.18f));
                    _shadowScratch.Add(new Vertex(rc - rp - rf, new Vector2(rU0, rV1), 0.18f));
                    _shadowScratch.Add(new Vertex(rc + rp + rf, new Vector2(rU1, rV0), 0.18f));
                    _shadowScratch.Add(new Vertex(rc + rp - rf, new Vector2(rU1, rV1), 0.18f));
                }

                // When DrawTile yields null, the fallbacks are Sand skin, Stone eyes and a Slate
                // extra. Hat, hair, accessory and cape stay null.
                Tile colorTile = DrawTile(remote.ColorTile) ?? palette[(remote.Slot - 1) % palette.Length];
                Tile skinTile = DrawTile(remote.SkinTile) ?? Tile.Sand;
                Tile eyeTile = DrawTile(remote.EyeTile) ?? Tile.Stone;
                // The sit offset is the positive gap between the support height and the snapshot
                // Y, as for local players.
                float sitDY = remote.Sitting && !aircraftPilot ? MathF.Max(0f, supportY - remote.Pos.Y) : 0f;
                // The emote and extra kind are cast straight from the snapshot ids. The yaw comes
                // from the snapshot, or from the anchor for pilots, whose locomotion stays at its
                // default.
                EmitPlayerCharacter3D(pilotRenderPosition, aircraftPilot ? remotePilotAnchor.Yaw : remote.Yaw,
                    colorTile, DrawTile(remote.HatTile), skinTile,
                    DrawTile(remote.HairTile), eyeTile, DrawTile(remote.AccessoryTile),
                    DrawTile(remote.CapeTile),
                    (Simulation.Emote)remote.EmoteId, (Simulation.PlayerExtra)remote.ExtraKind,
                    DrawTile(remote.ExtraTile) ?? Tile.Slate,
                    seated: aircraftPilot || remote.Sitting,
                    crouching: !aircraftPilot && remote.Crouching,
                    sitDY, boatPilot: false,
                    authoredRoot: aircraftPilot ? remotePilotAnchor.PilotFrame : null,
                    locomotion: aircraftPilot
                        ? default
                        : sim.RemotePlayerLocomotion(remote));
            }
        }

        // Local figures are considered only with split-screen, a boat ride, a slot-1 aircraft
        // pilot, or when the viewing slot sees its own figure. DrawLocalPlayer then filters each
        // slot further.
        if (sim.LocalPlayers >= 2 || sim.InBoat
            || sim.TryGetLocalAircraftPilot(1, out _)
            || sim.SeesOwnFigure(playerIndex is >= 1 and <= 4 ? playerIndex : 1))
        {
            // The slots are drawn in order, from 1 up to LocalPlayers.
            DrawLocalPlayer(sim.Player.Position, sim.PlayerColor, sim.PlayerHat, sim.PlayerSkin, sim.PlayerHair,
                sim.PlayerEyes, sim.PlayerAccessory, sim.PlayerCape, sim.ActiveEmote, 1);
            if (sim.LocalPlayers >= 2)
            {
                DrawLocalPlayer(sim.Player2.Position, sim.Player2Color, sim.Player2Hat, sim.Player2Skin, sim.Player2Hair,
                    sim.Player2Eyes, sim.Player2Accessory, sim.Player2Cape, sim.Player2ActiveEmote, 2);
            }

            if (sim.LocalPlayers >= 3)
            {
                DrawLocalPlayer(sim.Player3.Position, sim.Player3Color, sim.Player3Hat, sim.Player3Skin, sim.Player3Hair,
                    sim.Player3Eyes, sim.Player3Accessory, sim.Player3Cape, sim.Player3ActiveEmote, 3);
            }

            if (sim.LocalPlayers >= 4)
            {
                DrawLocalPlayer(sim.Player4.Position, sim.Player4Color, sim.Player4Hat, sim.Player4Skin, sim.Player4Hair,
                    sim.Player4Eyes, sim.Player4Accessory, sim.Player4Cape, sim.Player4ActiveEmote, 4);
            }
        }

        // The airplane is hidden for its driver by a cabin cylinder of radius 1.5 and height
        // -0.5..2.5.
        if (sim.AirplaneAlive)
        {
            var oc = sim.AirplanePos - eye; float od0 = oc.Length();
            bool oh = HideDriverVehicle(sim.AirplanePos, 1.5f, -0.5f, 2.5f, sim.InAirplane, sim.PlaneSplitDriver);
            if (od0 < far && !oh) EmitAirplane3D(sim.AirplanePos, sim.AirplaneYaw, sim.AirplaneTier, sim.AirplanePitch, sim.AirplaneRoll);
        }

        if (sim.AirplaneTier2Alive)
        {
            var od = sim.AirplaneTier2Pos - eye; float od1 = od.Length();
            // The second airplane is never hidden for a driver and is always drawn at tier 1, with
            // no pitch or roll passed.
            if (od1 < far) EmitAirplane3D(sim.AirplaneTier2Pos, sim.AirplaneTier2Yaw, 1);
        }
        // Story missions are emitted for the viewing slot.
        SharedScene.EmitStoryMissions(sim, eye, far, playerIndex is >= 1 and <= 4 ? playerIndex : 1);
        // Challenge rings — a ring of twelve small cube posts facing the viewer.
        if (sim.ChallengeRings.Count > 0)
        {
            // Ring 0 is drawn larger (radius 1.9, posts 0.34) than the others (1.5 and 0.26).
            for (int r = 0; r < sim.ChallengeRings.Count; r++)
            {
                Vector3 center = sim.ChallengeRings[r];
                var ro = center - eye;
                if (ro.Length() >= far) continue;
                // right and up span a plane facing the eye. When the eye is straight above or
                // below, the cross product is near zero and UnitX or UnitY is used instead.
                Vector3 normal = eye - center;
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, normal))
                    : Vector3.UnitX;
                Vector3 up = Vector3.Cross(normal, right).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(normal, right))
                    : Vector3.UnitY;
                float radius = r == 0 ? 1.9f : 1.5f;
                float post = r == 0 ? 0.34f : 0.26f;
                for (int seg = 0; seg < 12; seg++)
                {
                    // Posts sit at 30° steps; for example, seg 3 gives angle π/2, which is center
                    // + up × radius.
                    float ring = seg / 12f * (MathF.Tau);
                    Vector3 post2 = center + (right * MathF.Cos(ring) + up * MathF.Sin(ring)) * radius;
                    EmitMiniBoxAt(post2, post, Tile.Gold);
                }
            }
        }
        // Sprint speed bursts — star billboards at each burst position in range.
        if (sim.SprintStars.Count > 0)
        {
            foreach (var sp in sim.SprintStars)
            {
                var so = sp - eye; if (so.Length() >= far) continue;
                // The billboard's right axis is horizontal and perpendicular to the view
                // direction, or UnitX when the eye is straight above. Up stays world Y, so stars
                // remain upright; the markers below repeat this pattern.
                Vector3 normal = Vector3.Normalize(eye - sp);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - sp)) : Vector3.UnitX;
                EmitBillboard(_entScratch, sp, right, Vector3.UnitY, 1.30f, 1.30f, Tile.Star, 1.0f, 0.0f);
            }
        }

        // slow pulses marker sizes between 0.88 and 1.12, and ease is a vertical bob within ±0.18.
        // Both are driven by _cloudTime.
        float slow = 1.0f + MathF.Sin(_cloudTime * 3.2f) * 0.12f;
        float ease = MathF.Sin(_cloudTime * 2f) * 0.18f; // soft bob
        if (sim.CoopGems.Count > 0)
        {
            for (int gi = 0; gi < sim.CoopGems.Count; gi++)
            {
                var g = sim.CoopGems[gi];
                var go = g - eye; if (go.Length() >= far) continue;
                Vector3 normal = Vector3.Normalize(eye - g);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - g)) : Vector3.UnitX;
                // Gems alternate Emerald and Saffier by even or odd index. Each gem's bob phase is
                // shifted by 0.7 rad, so they move out of step with an amplitude of 0.16.
                Tile tile = (gi & 1) == 0 ? Tile.Emerald : Tile.Saffier;
                float off = MathF.Sin(_cloudTime * 2.4f + gi * 0.7f) * 0.16f;
                EmitBillboard(_entScratch, g + new Vector3(0f, off, 0f), right, Vector3.UnitY, 1.1f * slow, 1.1f * slow, tile, 1.0f, 0.0f);
            }
        }

        EmitCoopSwitchChallenge(sim, eye, far);
        EmitSharedSimonActivity(sim, eye, far);
        SharedScene.EmitBrickActivities(sim, eye, far);
        SharedScene.EmitArcadeDynamic(sim);
        SharedScene.EmitBoardGames(sim, eye, far);
        SharedScene.EmitChess(sim, eye, far, playerIndex is >= 1 and <= 4 ? playerIndex : 1);
        SharedScene.EmitGameVenues(sim, eye, far);
        SharedScene.EmitGardenGames(sim, eye, far);
        // Parcour checkpoints, marked by the local player's progress.
        int cp = sim.ParcoursProgressForLocal(playerIndex);
        for (int ci = 0; ci < sim.ParcoursCheckpoints.Count; ci++)
        {
            Vector3 p = sim.ParcoursCheckpoints[ci];
            var po = p - eye; if (po.Length() >= far) continue;
            bool isCurrent = ci == cp;
            bool isCompleted = ci < cp;
            Vector3 normal = Vector3.Normalize(eye - p);
            Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - p)) : Vector3.UnitX;
            // Completed: StrikedWhiteBlock. Current: pulsing, raised DiamondOre. Upcoming: StrikedBlock.
            Tile tile = isCompleted ? Tile.WoolWhite
                : isCurrent ? Tile.Diamond
                : Tile.Slate;
            // The current checkpoint is scaled 2 × slow (1.76..2.24) and raised 1 + ease
            // (0.82..1.18). The others use 1.2 and 0.4.
            float scale = isCurrent ? (2f * slow) : 1.2f;
            float bob = isCurrent ? (1f + ease) : 0.4f;
            EmitBillboard(_entScratch, p + new Vector3(0f, bob, 0f), right, Vector3.UnitY, scale, scale, tile, 1.0f, 0.0f);
        }
        // Top Race goal marker — a larger bobbing marker above the goal.
        if (sim.TopRaceActive)
        {
            Vector3 goal = sim.TopGoal;
            var go = goal - eye;
            // The goal marker's range is 1.5 times far, not far itself, unlike most markers
            // here.
            if (go.Length() < far * 1.5f)
            {
                Vector3 normal = Vector3.Normalize(eye - goal);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - goal)) : Vector3.UnitX;
                // The goal marker bobs by ease and is sized 2.4 × slow, so 2.11..2.69.
                EmitBillboard(_entScratch, goal + new Vector3(0f, ease, 0f), right, Vector3.UnitY, 2.4f * slow, 2.4f * slow, Tile.Gold, 1.0f, 0.0f);
            }
        }
        // Collect-race items — two alternating tiles.
        if (sim.CollectRaceItems.Count > 0)
        {
            for (int ii = 0; ii < sim.CollectRaceItems.Count; ii++)
            {
                Vector3 g = sim.CollectRaceItems[ii];
                var go = g - eye; if (go.Length() >= far) continue;
                Vector3 normal = Vector3.Normalize(eye - g);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - g)) : Vector3.UnitX;
                // This uses the same bob formula and per-index phase as the coop gems, alternating
                // Emerald and Ruby.
                float bob = MathF.Sin(_cloudTime * 2.4f + ii * 0.7f) * 0.16f;
                Tile kind = (ii & 1) == 0 ? Tile.Emerald : Tile.Ruby;
                EmitBillboard(_entScratch, g + new Vector3(0f, bob, 0f), right, Vector3.UnitY, 1.1f * slow, 1.1f * slow, kind, 1.0f, 0.0f);
            }
        }

        SharedScene.EmitKingHillMarker(sim, eye, far);
        if (sim.HideSeekActive)
        {
            Vector3 hc = sim.HideSeekArenaCenter;
            float hr = sim.HideSeekArenaRadius;
            // Twenty-four Diamond billboards ring the arena at radius hr, 1.2 above the centre Y,
            // every 15°, and each one is range-tested on its own.
            for (int i = 0; i < 24; i++)
            {
                float a = i * (MathF.PI * 2f / 24f);
                Vector3 p = new(hc.X + MathF.Cos(a) * hr, hc.Y + 1.2f, hc.Z + MathF.Sin(a) * hr);
                var po = p - eye; if (po.Length() >= far) continue;
                Vector3 normal = Vector3.Normalize(eye - p);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - p)) : Vector3.UnitX;
                EmitBillboard(_entScratch, p, right, Vector3.UnitY, 1.0f, 1.0f, Tile.Diamond, 1.0f, 0.0f);
            }
            if (sim.HideSeekHintTarget.HasValue)
            {
                // The hint marker floats 2.2 above the target and, like the Top Race goal, stays
                // visible out to 1.5 × far.
                Vector3 ht = sim.HideSeekHintTarget.Value + new Vector3(0f, 2.2f, 0f);
                var ho = ht - eye;
                if (ho.Length() < far * 1.5f)
                {
                    Vector3 normal = Vector3.Normalize(eye - ht);
                    Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                        ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - ht)) : Vector3.UnitX;
                    EmitBillboard(_entScratch, ht, right, Vector3.UnitY, 1.8f, 1.8f, Tile.Slate, 1.0f, 0.0f);
                }
            }
        }

        // Falling leaves.
        if (sim.FallingLeaves.Count > 0)
        {
            foreach (var lv in sim.FallingLeaves)
            {
                var lo = lv - eye; if (lo.Length() >= far) continue;
                Vector3 normal = Vector3.Normalize(eye - lv);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - lv)) : Vector3.UnitX;
                EmitBillboard(_entScratch, lv, right, Vector3.UnitY, 0.8f, 0.8f, Tile.Chocolate, 1.0f, 0.0f);
            }
        }
        // Pop-the-Balloons — colour-banded targets.
        if (sim.PopBalloons.Count > 0)
        {
            for (int i = 0; i < sim.PopBalloons.Count; i++)
            {
                var bp = sim.PopBalloons[i];
                var bo = bp - eye; if (bo.Length() >= far) continue;
                Vector3 normal = Vector3.Normalize(eye - bp);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - bp)) : Vector3.UnitX;
                // The band cycles Koper, Marble, WoolWhite; for example, i = 4 gives band 1,
                // Marble. Each balloon is 1.5 wide and 2.0 tall.
                int band = i % 3;
                Tile t = band == 0 ? Tile.Koper : band == 1 ? Tile.Marble : Tile.WoolWhite;
                EmitBillboard(_entScratch, bp, right, Vector3.UnitY, 1.5f, 2.0f, t, 1.0f, 0.0f);
            }
        }
        // Hop on the Pads — the current pad is drawn larger.
        if (sim.HopPads.Count > 0)
        {
            for (int i = 0; i < sim.HopPads.Count; i++)
            {
                var hp = sim.HopPads[i];
                var ho = hp - eye; if (ho.Length() >= far) continue;
                Vector3 normal = Vector3.Normalize(eye - hp);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - hp)) : Vector3.UnitX;
                // The pad at HopIndex is drawn at 1.7 instead of 1.0, and every pad is lifted 0.1.
                float scale = (i == sim.HopIndex) ? 1.7f : 1.0f;
                EmitBillboard(_entScratch, hp + new Vector3(0f, 0.10f, 0f), right, Vector3.UnitY, scale, scale, Tile.Star, 1.0f, 0.0f);
            }
        }
        // Fireflies — small billboards.
        if (sim.Fireflies.Count > 0)
        {
            foreach (var fv in sim.Fireflies)
            {
                var fo = fv - eye; if (fo.Length() >= far) continue;
                Vector3 normal = Vector3.Normalize(eye - fv);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - fv)) : Vector3.UnitX;
                EmitBillboard(_entScratch, fv, right, Vector3.UnitY, 0.70f, 0.70f, Tile.Star, 1.0f, 0.0f);
            }
        }
        // Treasure island marker above the hidden island position.
        if (sim.TreasureIslandPos.HasValue && !sim.TreasureIslandFound)
        {
            // The marker floats 2.5 above the island only until it is found.
            Vector3 t = sim.TreasureIslandPos.Value;
            var to = t - eye; if (to.Length() < far)
            {
                Vector3 normal = Vector3.Normalize(eye - t);
                Vector3 right = Vector3.Cross(Vector3.UnitY, normal).Length() > 0.001f
                    ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, eye - t)) : Vector3.UnitX;
                EmitBillboard(_entScratch, t + new Vector3(0f, 2.5f, 0f), right, Vector3.UnitY, 0.8f, 0.8f, Tile.Star, 1.0f, 0.0f);
            }
        }
        EmitDecorativeBoats(sim, eye);
        EmitAmbientLife(sim, eye, fwd, far);
        if (sim.BoatAlive)
        {
            var rod = sim.BoatPos - eye; float rd = rod.Length();
            // With slot 1 driving in cockpit view on the primary view (playerIndex ≤ 1), the boat
            // is always drawn; otherwise the cabin cylinder decides. Worked case: playerIndex 1,
            // InBoat and CockpitView make hideBoat false.
            bool hideBoat = !(sim.InBoat && sim.CockpitView && playerIndex <= 1)
                && HideDriverVehicle(sim.BoatPos, 1.4f, -0.5f, 2.2f, sim.InBoat, sim.BoatSplitDriver);
            // The distance and hidden flag are recorded even when the boat then falls outside far.
            LastRideableBoatDistance = rd;
            LastRideableBoatHidden = hideBoat;
            if (rd < far && !hideBoat)
            {
                int boatStart = _entScratch.Count;
                EmitBoat3D(
                    sim.BoatPos,
                    sim.BoatYaw,
                    Simulation.BoatKindScale(sim.BoatKind),
                    sim.BoatKind,
                    distant: false);
                // This records how many vertices the rideable boat added.
                LastRideableBoatGeometryVertices = _entScratch.Count - boatStart;
            }
        }
        // Docked boats are only range-tested and are never hidden for a driver.
        foreach (Simulation.DockedBoat d in sim.DockedBoats)
        {
            var ov = d.Pos - eye; if (ov.Length() >= far) continue;
            EmitBoat3D(
                d.Pos,
                d.Yaw,
                Simulation.BoatKindScale(d.Kind),
                d.Kind,
                distant: false);
        }
        DrawFruitLogistics(sim, eye, fwd, far);
        if (sim.TrainCartAlive)
        {
            // The rails are emitted whenever the cart is alive; the cart and its fruit chest need
            // range and no driver hiding.
            EmitRails(sim);
            var tdo = sim.TrainCartPos - eye; var td0 = tdo.Length();
            bool tdh = HideDriverVehicle(sim.TrainCartPos, 1.3f, -0.5f, 2.2f, sim.InTrain, sim.TrainSplitDriver);
            if (td0 < far && !tdh)
            {
                EmitTrainCart3D(sim.TrainCartPos, sim.TrainCartYaw, sim.HasBuildableTrain);
                EmitTrainFruitChest(sim);
            }
        }

        // Theme-park ride: cart plus the riders visible to this view.
        if (sim.ThemeParkRideAvailable
            && Vector3.DistanceSquared(sim.ThemeParkRideCartPosition, eye) < (far + sim.ThemeParkRideRenderRadius) * (far + sim.ThemeParkRideRenderRadius))
        {
            // The ride is drawn while its cart lies within far plus ThemeParkRideRenderRadius of
            // the eye, compared as squared distances.
            SharedScene.EmitThemeParkCart3D(sim);
            int rs = playerIndex is >= 1 and <= 4 ? playerIndex : 1;
            // Each of the four seats is checked for visibility to the viewing slot before its
            // rider is emitted.
            for (int seat = 0; seat < 4; seat++)
            {
                if (SceneGeometryWriter.ThemeParkRideSeatVisibleTo(sim, seat, rs))
                {
                    SharedScene.EmitThemeParkRideRider3D(sim, seat);
                }
            }
        }
        if (sim.HelicopterAlive)
        {
            var hto = sim.HelicopterPos - eye; var ht = hto.Length();
            // The helicopter uses the widest cabin cylinder here, radius 1.7.
            bool hth = HideDriverVehicle(sim.HelicopterPos, 1.7f, -0.5f, 2.5f, sim.InHelicopter, sim.HeliSplitDriver);
            if (ht < far && !hth) EmitHelicopter3D(sim.HelicopterPos, sim.HelicopterYaw, sim.HelicopterPitch, sim.HelicopterRoll);
        }

        if (sim.RocketAlive)
        {
            var roc = sim.RocketPos - eye; var roc0 = roc.Length();
            // The rocket's cabin reaches higher than the others, up to 3.0 above its position.
            bool roch = HideDriverVehicle(sim.RocketPos, 1.2f, -0.5f, 3.0f, sim.InRocket, sim.RocketSplitDriver);
            if (roc0 < far && !roch) EmitRocket3D(sim.RocketPos, sim.RocketYaw, sim.RocketPitch, sim.RocketFiring);
        }

        if (sim.BalloonAlive)
        {
            var bo = sim.BalloonPos - eye; var bal = bo.Length();
            // With ExpandedCityTransportEnabled the balloon is never hidden for its driver, and
            // the same flag is passed to EmitBalloon3D.
            bool balh = !sim.ExpandedCityTransportEnabled
                && HideDriverVehicle(sim.BalloonPos, 1.6f, -0.5f, 2.5f, sim.InBalloon, sim.BalloonSplitDriver);
            if (bal < far && !balh) EmitBalloon3D(sim.BalloonPos, sim.BalloonYaw, sim.ExpandedCityTransportEnabled);
        }

        // Sky rings — twelve cube posts on a vertical circle.
        foreach (Vector3 sr in sim.SkyRings)
        {
            // Sky rings lie in a fixed XY-plane circle of radius 2 instead of facing the viewer.
            // Their range test uses > far, so a ring exactly at far is still drawn.
            var srd = sr - eye; if (srd.Length() > far) continue;
            for (int seg = 0; seg < 12; seg++)
            {
                float a = seg / 12f * MathF.Tau;
                Vector3 p = sr + new Vector3(MathF.Cos(a) * 2f, MathF.Sin(a) * 2f, 0f);
                EmitMiniBoxAt(p, 0.30f, Tile.Gold);
            }
        }

        if (sim.EditionRules.ShowThoughtBubbles
            && sim.DiscoveryHelperPos.HasValue)
        {
            Vector3 hp = sim.DiscoveryHelperPos.Value; var ho = hp - eye;
            if (ho.Length() < far)
            {
                // The helper turns toward player 1's position. Its bob uses TickCount in
                // milliseconds: amplitude 0.5, period about 524 ms (2π / 0.012).
                float yaw = MathF.Atan2(sim.Player.Position.X - hp.X, sim.Player.Position.Z - hp.Z);
                float bob = MathF.Sin(System.Environment.TickCount * 0.012f) * 0.5f;
                EmitTinker3D(hp, yaw, bob);

                // Thought bubble while the helper has a hint to show.
                if (!string.IsNullOrEmpty(sim.DiscoveryHelperHint))
                {
                    // The bubble sits 1.0 above the helper and shows a Star tile.
                    EmitSpeechBubble(_entScratch,
                        hp + new Vector3(0f, 1.0f, 0f),
                        cameraRight, Vector3.UnitY,
                        fwd, Tile.Star);
                }
            }
        }

        DrawCircuitDevices(sim, eye, fwd, far);

        var ctx = _gd.Ctx;
        if (_shadowScratch.Count > 0)
        {
            // Soft blob shadows: alpha-blended with depth writes off, then opaque state restored.
            int shn = _shadowScratch.Count;
            EnsureShadow(shn);
            // Vertex.Stride (44 bytes) must match the layout used by both vertex buffers.
            UploadList(_shadowVb, _shadowScratch, _shadowCap, Vertex.Stride);
            ctx.PSSetShader(_gd.WorldPSBlend);
            // Shadows read depth, so nearer geometry hides them, but they write none, so figures
            // drawn afterwards are not clipped by them.
            ctx.OMSetDepthStencilState(NativeDepthReadOnly, 0);
            ctx.OMSetBlendState(_gd.BlendAlpha);
            ctx.IASetVertexBuffer(0, _shadowVb, Vertex.Stride);
            ctx.Draw((uint)shn, 0);
            // The opaque shader, default depth and opaque blend are restored so the entity pass
            // starts from the usual state.
            ctx.PSSetShader(_gd.WorldPSOpaque);
            ctx.OMSetDepthStencilState(NativeDepthDefault, 0);
            ctx.OMSetBlendState(_gd.BlendOpaque);
        }

        // This is set before the early return, so the counter holds even when no entity geometry
        // exists.
        EntityBoxVertexCount = figureGeometryBase;
        // With no entity vertices the method returns without changing the rasterizer state.
        if (_entScratch.Count == 0) return;

        int n = _entScratch.Count;
        EnsureEnt(n);
        UploadList(_entVb, _entScratch, _entCap, Vertex.Stride);
        ctx.PSSetShader(_gd.WorldPSOpaque);
        // EntityCullMode 1 culls back faces and 2 culls nothing; any other value culls front
        // faces.
        var er = EntityCullMode == 1 ? _gd.RasterBackCull
            : EntityCullMode == 2 ? _gd.RasterNoCull
            : _gd.RasterFrontCull;
        ctx.RSSetState(er);
        ctx.IASetVertexBuffer(0, _entVb, Vertex.Stride);
        ctx.Draw((uint)n, 0);
        // After the draw, the rasterizer is left in the no-cull state.
        ctx.RSSetState(_gd.RasterNoCull);
    }
}
