/*
 * Keeps players out of solid geometry when structures are placed or when they leave vehicles, and
 * runs the build-assist and build-undo commands. Placement goes from TryBuildStructureSafely to
 * TryCommitSafePlacement to TryKeepLocalPlayersSafeAfterBuild, which either moves each trapped
 * local player to a spot found by TryFindSafeBuildExit or rolls the transaction back with an
 * error. PlayerBodyIsClear is the shared body-box test for standing checks, rescues, boat exits
 * and deck carrying, with a separate branch when the world has a PartWorld. Undo pushes and pops
 * keep _worldBuildingOrder no longer than the undo history. Boat helpers first search land and
 * then water for an exit spot, and they move or snap riders standing on a deck.
 */
using System;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Tests whether a player body box fits at the given feet: 0.3 out on each horizontal side
        /// and 1.8 tall. A null World or any non-finite coordinate gives false. With a PartWorld,
        /// the box is checked against bounds and part geometry. Otherwise, circuit devices and
        /// world bounds are checked, then each solid voxel in the covered cell range is tested with
        /// CakeEating.Overlaps against the block type, so a solid cell blocks only where that test
        /// reports contact.
        /// </summary>
        private bool PlayerBodyIsClear(Vector3 feet)
        {
            if (World is null || !float.IsFinite(feet.X) || !float.IsFinite(feet.Y) || !float.IsFinite(feet.Z)) return false;
            if (World.PartWorld != null)
            {
                // The 0.001 insets at the bottom and top keep a body resting exactly on a surface,
                // or touching a ceiling, from counting as overlap.
                Vector3 lo=feet+new Vector3(-0.3f,0.001f,-0.3f);
                Vector3 hi=feet+new Vector3(0.3f,1.8f-0.001f,0.3f);
                // The upper Y limit is PartWorldMaximumBodyY plus the 1.8 body height plus one
                // more unit, and X and Z must stay strictly below the world size.
                return lo.X>=0f && lo.Y>=0f && lo.Z>=0f && hi.X<World.SizeX && hi.Z<World.SizeZ && hi.Y<PartWorldMaximumBodyY+1.8f+1f && !World.OverlapsPartGeometry(lo,hi);
            }
            if (World.IntersectsCircuitDevices(feet-new Vector3(0.3f,0f,0.3f),feet+new Vector3(0.3f,1.8f,0.3f))) return false;
            // The top of the body must stay strictly below World.Height, so feet at exactly Height
            // minus 1.8 already fail.
            if (feet.Y < 0f || feet.Y + 1.8f >= World.Height) return false;
            if (feet.X - 0.3f < 0f || feet.Z - 0.3f < 0f) return false;
            if (feet.X + 0.3f >= World.SizeX || feet.Z + 0.3f >= World.SizeZ) return false;
            // Cell range example: feet X 5.2 gives floor(4.9)=4 to floor(5.5)=5, so two columns
            // are scanned. Y uses 1.8-0.001, so a body at Y 3.0 covers cells 3 and 4 but not 5.
            int minX=(int)MathF.Floor(feet.X - 0.3f),maxX=(int)MathF.Floor(feet.X + 0.3f);
            int minY=(int)MathF.Floor(feet.Y),maxY=(int)MathF.Floor(feet.Y + 1.8f - 0.001f);
            int minZ=(int)MathF.Floor(feet.Z - 0.3f),maxZ=(int)MathF.Floor(feet.Z + 0.3f);
            // pmax repeats the 0.001 top inset so the exact shape test agrees with the cell range
            // above.
            Vector3 pmin=feet-new Vector3(0.3f,0f,0.3f),pmax=feet+new Vector3(0.3f,1.8f-.001f,0.3f);
            for (int x=minX; x<=maxX; x++)
            for (int y=minY; y<=maxY; y++)
            for (int z=minZ; z<=maxZ; z++)
                if (World.IsSolid(x,y,z)&&CakeEating.Overlaps(World.Get(x,y,z),x,y,z,pmin,pmax))return false;
            return true;
        }

        /// <summary>
        /// A position is safe to stand on when the body fits and something supports the feet
        /// without water. In a PartWorld, support is searched under the body footprint from 0.025
        /// above the feet down to 0.13 below, clamped at zero. In a voxel world, the block under
        /// the feet cell must be solid, and neither the feet cell nor the one above it may be
        /// water.
        /// </summary>
        private bool IsSafeStandingPosition(Vector3 feet)
        {
            if (!PlayerBodyIsClear(feet)) return false;
            if (World.PartWorld != null)
            {
                var support = World.PartSupportHeight(new Vector2(feet.X-0.3f,feet.Z-0.3f),new Vector2(feet.X+0.3f,feet.Z+0.3f),feet.Y+0.025f,MathF.Max(0f,feet.Y-0.13f));
                // Support must lie within 0.025 of the feet, and the body box, extended 0.02
                // below the feet, must not touch water.
                return support.HasValue && MathF.Abs(support.Value-feet.Y)<=0.025f && !PartWaterOverlaps(feet-new Vector3(0.3f,.02f,0.3f),feet+new Vector3(0.3f,1.8f,0.3f));
            }
            int x=(int)MathF.Floor(feet.X),y=(int)MathF.Floor(feet.Y),z=(int)MathF.Floor(feet.Z);
            // y of zero or less is rejected because the support check below reads the cell at y-1.
            if (y <= 0 || !World.InBounds(x, y, z)) return false;
            if (!World.IsSolid(x, y - 1, z)) return false;
            // Only the two cells in the feet's own column are checked for water, not the full
            // width of the body.
            if (World.Get(x,y,z) == BlockType.Water || World.Get(x,y + 1,z) == BlockType.Water) return false;
            return true;
        }

        /// <summary>
        /// Finds the nearest safe standing cell outside a built structure. Candidates are cell
        /// centres at ground height. Each is scored as its squared horizontal distance to the
        /// original position plus one fifth of its squared vertical distance, so height differences
        /// weigh less. Returns false, with safe left at default, when neither search finds a spot.
        /// </summary>
        private bool TryFindSafeBuildExit(Vector3 original, int anchorX, int anchorZ, int footprintRadius, out Vector3 safe)
        {
            safe = default;
            Vector3 best = default;
            float bestScore = float.MaxValue;
            // Consider keeps the lowest-scoring candidate in best and bestScore. Only a strictly
            // lower score replaces it, so on a tie the earlier candidate stays.
            void Consider(int x, int z)
            {
                // Columns outside the world are skipped before GroundHeight is read.
                if (!World.InBounds(x, 1, z)) return;
                int groundY = World.GroundHeight(x, z);
                Vector3 candidate = new(x + 0.5f, groundY, z + 0.5f);
                if (!IsSafeStandingPosition(candidate)) return;
                float dx = candidate.X - original.X, dz = candidate.Z - original.Z;
                float dy = candidate.Y - original.Y;
                float score = dx * dx + dz * dz + dy * dy * 0.2f;
                if (score >= bestScore) return;
                bestScore = score;
                best = candidate;
            }
            // The radius is clamped to 1..36. Example: radius 5 gives clearance 7 and searchEnd
            // 15, so cells with Chebyshev ring 7 to 15 around the anchor are tried, which is a
            // 31×31 square minus its 13×13 centre.
            footprintRadius = Math.Clamp(footprintRadius, 1, 36);
            int buildingClearance = footprintRadius + 2;
            int searchEnd = buildingClearance + 8;
            for (int x = anchorX - searchEnd; x <= anchorX + searchEnd; x++)
            for (int z = anchorZ - searchEnd; z <= anchorZ + searchEnd; z++)
            {
                int ring = Math.Max(Math.Abs(x - anchorX), Math.Abs(z - anchorZ));
                if (ring < buildingClearance) continue;
                Consider(x, z);
            }
            if (bestScore < float.MaxValue)
            {
                safe = best;
                return true;
            }
            // No free space around the building; search rings around the
            // player's original position instead.
            int ox = (int)MathF.Floor(original.X), oz = (int)MathF.Floor(original.Z);
            // Rings grow from radius 0, the player's own cell, out to 12, and the ring filter
            // visits each cell once. There is no early exit, so every ring is scanned and the
            // overall best score wins rather than the first ring with a hit.
            for (int radius = 0; radius <= 12; radius++)
            for (int x = ox - radius; x <= ox + radius; x++)
            for (int z = oz - radius; z <= oz + radius; z++)
            {
                if (radius > 0 && Math.Max(Math.Abs(x - ox), Math.Abs(z - oz)) != radius) continue;
                Consider(x, z);
            }
            if (bestScore < float.MaxValue)
            {
                safe = best;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A local player counts as attached when mounted on a pet, seated, or given a non-negative
        /// index by FigureCarForLocal. Otherwise, slot 1 is judged by the single-player vehicle
        /// flags and other slots by the split-screen driver indices.
        /// </summary>
        private bool LocalPlayerIsAttached(int playerIndex)
        {
            if (IsLocalPetMounted(playerIndex)) return true;
            if (IsLocalPlayerSeated(playerIndex)) return true;
            if (FigureCarForLocal(playerIndex) >= 0) return true;
            if (playerIndex==1) return MountedIndex>=0||InAirplane||InBoat||InTrain||InHelicopter||InRocket||InBalloon;
            return PlaneSplitDriver==playerIndex||HeliSplitDriver==playerIndex||BoatSplitDriver==playerIndex||TrainSplitDriver==playerIndex||RocketSplitDriver==playerIndex||BalloonSplitDriver==playerIndex;
        }
        /// <summary>
        /// After a rescue spawn, moves that slot's camera eye to the player's eye and recasts the
        /// reach ray so the target block matches the new view. Slot 1 also resets the camera blend
        /// and view bob, and slot numbers outside 1..4 do nothing.
        /// </summary>
        private void SyncCameraAfterBuildRescue(int playerIndex)
        {
            var pl=PlayerByIndex(playerIndex);
            switch(playerIndex)
            {
                case 1: _camBlendT=0f;ResetViewBob(1);Camera.Eye=pl.Eye;
                    Target=VoxelRay.Cast(World,Camera.Eye,Camera.Forward,Reach);return;
                case 2: Camera2.Eye=pl.Eye;Target2=VoxelRay.Cast(World,Camera2.Eye,Camera2.Forward,Reach);return;
                case 3: Camera3.Eye=pl.Eye;Target3=VoxelRay.Cast(World,Camera3.Eye,Camera3.Forward,Reach);return;
                case 4: Camera4.Eye=pl.Eye;Target4=VoxelRay.Cast(World,Camera4.Eye,Camera4.Forward,Reach);return;
            }
        }
        /// <summary>
        /// Works in two passes. The first pass finds every player's rescue spot and fails as a
        /// whole on the first player who cannot be moved; the second pass spawns players only after
        /// all spots are known, so a failure leaves every player where they were. A player needs a
        /// rescue when the body no longer fits, or when the body overlaps the build's vertical
        /// range and stands within footprintRadius+0.75 of the anchor column centre.
        /// </summary>
        private bool TryKeepLocalPlayersSafeAfterBuild(Vector3[] originalPositions,int anchorX,int anchorZ,int footprintRadius,int minBuildY,int maxBuildY,out string error)
        {
            error=null;
            var rescue=new Vector3?[originalPositions.Length];
            for(int playerIndex=0;playerIndex<originalPositions.Length;playerIndex++)
            {
                int slot=playerIndex+1;var pl=PlayerByIndex(slot);
                // Vertical overlap uses margins: the body top must be above minBuildY-0.05 and the
                // feet below maxBuildY+1.05. An empty range, with min above max, never overlaps.
                bool verticalOverlap=minBuildY<=maxBuildY && pl.Position.Y+1.8f > minBuildY-0.05f
                    && pl.Position.Y<maxBuildY+1.05f;
                // Horizontal distance is Chebyshev from the anchor cell centre. Example: anchor X
                // 10 and player X 14.2 give 3.7, which needs an exit when footprintRadius is 3,
                // since the limit is 3.75.
                float horizontal=MathF.Max(MathF.Abs(pl.Position.X-(anchorX+.5f)),MathF.Abs(pl.Position.Z-(anchorZ+.5f)));
                bool footprintNeedsExit=horizontal<=footprintRadius+0.75f;
                bool bodyStillFits=PlayerBodyIsClear(pl.Position);
                if(bodyStillFits && !(verticalOverlap && footprintNeedsExit)) continue;
                // Attached players are not moved, and the whole build is refused with an error
                // that names the slot.
                if(LocalPlayerIsAttached(slot)){error=$"speler {slot} zit nog op een stoel, in een voertuig of op een dier";return false;}
                // The search starts from the position captured before building, not from the
                // player's current position.
                if(!TryFindSafeBuildExit(originalPositions[playerIndex],anchorX,anchorZ,footprintRadius,out var safeFeet)){error=$"geen vrije plek gevonden voor speler {slot}";return false;}
                rescue[playerIndex]=safeFeet;
            }
            for(int i=0;i<rescue.Length;i++)
            {
                // rescue is indexed from 0 while player slots start at 1, hence i+1 here and on
                // the next line.
                if(!rescue[i].HasValue)continue;var pl=PlayerByIndex(i+1);pl.Spawn(rescue[i].Value);pl.Flying=false;pl.Gliding=false;
                int player=i+1; SyncCameraAfterBuildRescue(player);
            }
            return true;
        }
        /// <summary>
        /// On rescue failure the transaction is rolled back and no snapshot is taken; on success
        /// the snapshot comes from the transaction under the given label. The vertical range for
        /// the overlap test is the transaction's MinY and MaxY.
        /// </summary>
        private bool TryCommitSafePlacement(PlacementTransaction transaction,string label,Vector3[] originalPositions,int anchorX,int anchorZ,int footprintRadius,out BuildUndoHistory.Snapshot snapshot,out string error)
        {
            snapshot=default;
            if(!TryKeepLocalPlayersSafeAfterBuild(originalPositions,anchorX,anchorZ,footprintRadius,
                transaction.MinY,transaction.MaxY,out error))
            {
                transaction.Rollback();return false;
            }
            snapshot=transaction.Snapshot(label);return true;
        }
        /// <summary>
        /// Validates before building: the edition rules must allow voxel prefabs, the index must be
        /// in the registry, and the structure must fit the surface chart. The structure named
        /// Fruitfabriekhal also gets its own placement check. Player positions are captured before
        /// BuildRotated writes into the transaction, so rescues search from where players stood,
        /// and any exception while building rolls the transaction back. The structure's measured
        /// radius sets the footprint used for the rescue.
        /// </summary>
        private bool TryBuildStructureSafely(int structureIndex,int x,int y,int z,int rotation,out BuildUndoHistory.Snapshot snapshot,out string error)
        {
            snapshot=default;error=null;
            if(!EditionRules.AllowVoxelPrefabs)
            {
                error="Bouw in deze onderdelenwereld met echte onderdelen uit het bouwboek.";return false;
            }
            if(structureIndex<0||structureIndex>=StructureRegistry.All.Count){error="onbekend bouwwerk";return false;}
            var structure=StructureRegistry.All[structureIndex];
            if(!StructureFitsSurfaceChart(structureIndex,x,y,z,rotation))
            {
                error="Dit grote bouwwerk past niet binnen de lokale werkplek. Gebruik de fysieke planeetbouw vanuit de gewone bouwknop.";return false;
            }
            if(structure.Name=="Fruitfabriekhal"&&!ValidateFruitHallPlacement(structure,x,y,z,rotation,out error))
                return false;
            var transaction=new PlacementTransaction(World);
            var originalPositions=CaptureLocalPlayerPositions();
            try{StructureRegistry.BuildRotated(structure,transaction,x,y,z,rotation);}
            catch{transaction.Rollback();error="het bouwwerk kon niet volledig worden geplaatst";return false;}
            var info=StructureRegistry.MeasuredInfo(structureIndex);
            return TryCommitSafePlacement(transaction,structure.Name,originalPositions,x,z,info.Radius,out snapshot,out error);
        }
        private Vector3[] CaptureLocalPlayerPositions()
        {
            // LocalPlayers is clamped to 1..4, so slot 1 is always captured, and array index i
            // maps to slot i+1.
            int count=Math.Clamp(LocalPlayers,1,4);
            var positions=new Vector3[count];
            for(int i=0;i<count;i++)positions[i]=PlayerByIndex(i+1).Position;
            return positions;
        }
        private BuildUndoHistory.Snapshot CaptureBlockUndoSnapshot(string label,int x,int y,int z)
            => _buildUndo.CaptureBlockSnapshot(World,label,x,y,z);
        /// <summary>
        /// Captures an area around the anchor that is 2 wider than the measured radius and 3 taller
        /// than the measured height. A null World yields the default snapshot.
        /// </summary>
        private BuildUndoHistory.Snapshot CaptureStructureUndoSnapshot(string label,int x,int y,int z,int structIndex)
        {
            if(World is null)return default;
            var info=StructureRegistry.MeasuredInfo(structIndex);
            return _buildUndo.CaptureAreaSnapshot(World,label,x,y,z,info.Radius+2,
                info.Height+3);
        }
        private void PushBuildUndoChanges(BuildUndoHistory.Snapshot snapshot)
        {
            // The building-order list grows only when PushChanged advances PushRevision. When it
            // does, the oldest entries are dropped until the list is no longer than the undo
            // history count. The book dirty flags are set either way.
            long before=_buildUndo.PushRevision;
            _buildUndo.PushChanged(World,snapshot);
            if(_buildUndo.PushRevision!=before)
            {
                _worldBuildingOrder.Add(++_buildingOrder);
                while(_worldBuildingOrder.Count>_buildUndo.Count)_worldBuildingOrder.RemoveAt(0);
            }
            this.BlockBookDirty=this.AdventureBookDirty=true;
        }
        // ---------- build assist / build undo ----------
        public void ToggleBuildAssistMode()
        {
            BuildAssistEnabled=!BuildAssistEnabled;
            // Besides flipping the mode, the status message is replaced and the adventure book is
            // marked for refresh.
            LastCraft=BuildAssistEnabled
                ? "Bouwmodus AAN: bouwvoorbeeld en draaien. Ctrl+Z werkt altijd."
                : "Bouwmodus UIT";
            this.AdventureBookDirty=true;
        }
        public string BuildAssistStatusLine()
        {
            string mode=BuildAssistEnabled?"Bouw-assist aan":"Bouw-assist uit";
            // Example with assist on, 3 undos available and rotation 2: the line reads
            // "Bouw-assist aan - undo 3/12 - rotatie 180 graden".
            string undo=mode+" - undo "+BuildUndoAvailable+"/"+12;
            if(BuildAssistEnabled)undo+=" - rotatie "+(BuildRotation*90)+" graden";
            return undo;
        }
        public void RotateBuildAssistMarker()
        {
            // Masking with 3 wraps the rotation in 0..3, so the step after 3 returns to 0, and
            // each step is shown as 90 degrees.
            BuildRotation=(BuildRotation+1)&3;
            LastCraft=$"Bouw-rotatie marker: {BuildRotation*90} graden";
            this.AdventureBookDirty=true;
        }
        public bool UndoLastBuild()
        {
            // For the current UI slot, the planetary undo runs first when it is newer than the
            // block history. Otherwise the block undo runs with CanRestoreBuildUndoBlock filtering
            // each block, and the newest building-order entry is removed only when an action was
            // undone. Circuit devices are refreshed even when nothing was undone.
            int local=CurrentLocalUiSlot;
            if(PlanetaryUndoIsNewest(local))
            {
                this.BlockBookDirty=this.AdventureBookDirty=true;return UndoPlanetaryBuild(local);
            }
            var result=_buildUndo.UndoDetailed(World,onRestored:null,
                canRestore:CanRestoreBuildUndoBlock);
            if(result.HasAction&&_worldBuildingOrder.Count>0)
                _worldBuildingOrder.RemoveAt(_worldBuildingOrder.Count-1);
            UpdateCircuitDevices(0f);
            this.BlockBookDirty=this.AdventureBookDirty=true;
            if(!result.HasAction)
            {
                LastCraft="Bouw-undo: niets om terug te zetten";
                this.AdventureBookDirty=true;return false;
            }
            // When SkippedCount is nonzero, the message also reports how many blocks were kept
            // instead of restored.
            LastCraft=result.SkippedCount==0? "Ongedaan gemaakt: "+result.Label+".":
                $"Ongedaan: {result.Label}. {result.SkippedCount} gewijzigde of bezette blokken behouden.";
            UpdateSeating(0f);return true;
        }

        /// <summary>
        /// Decides whether undo may put block type before back into a cell that now holds after.
        /// Replacing a circuit device is refused when CanRemoveBuildableTransport refuses for that
        /// packed position. Restoring a non-solid block is always allowed. A solid block is refused
        /// when any local player, using their body height, or any remote player, using a fixed 1.8,
        /// occupies the cell.
        /// </summary>
        public bool CanRestoreBuildUndoBlock(BlockType before,BlockType after,int x,int y,int z)
        {
            // Never stamp a solid block over a player.
            if(after==BlockType.CircuitDevice&&before!=after&&!CanRemoveBuildableTransport(PackPos(x,y,z),out _))
                return false;
            if(!BlockRegistry.IsSolid(before))return true;
            for(int i=1;i<=Math.Clamp(LocalPlayers,1,4);i++)
            {
                var pl=PlayerByIndex(i);
                if(PlayerOccupiesBlock(pl.Position,pl.BodyHeight,before,x,y,z))return false;
            }
            if(RemotePlayers!=null)
            {
                foreach(var r in RemotePlayers)if(PlayerOccupiesBlock(r.Pos,1.8f,before,x,y,z))return false;
            }
            return true;
        }

        public bool InAirplane2 => PlaneSplitDriver==2;
        public float AirplaneSpeed => AirplaneVelocity.Length();

        public bool FollowLanPlayer(int slot)
        {
            // Slot 0 or below, or no remote player with that slot, shows a not-connected message
            // and returns false.
            NetRemotePlayer? found=slot<=0?null:RemotePlayers?.Find(p=>p.Slot==slot);
            if(slot<=0||!found.HasValue||found.Value.Slot!=slot)
            {
                LastCraft="Deze LAN-speler is niet meer verbonden.";return false;
            }
            var rp=found.Value;
            // A blank remote name falls back to a generic label, and slot 1 is marked as the host
            // in either case.
            string name=string.IsNullOrWhiteSpace(rp.Name)
                ?(rp.Slot==1?"Host-speler":"Speler "+rp.Slot):(rp.Slot==1?"Host: "+rp.Name:rp.Name);
            return ChoosePointOfInterest(new PointOfInterest(
                name,rp.Pos,Simulation.PoiKind.Player,rp.Slot));
        }
        public bool ActivateLanShortcut(int slot,string[] ips)
        {
            // Shortcut slots 1..7 each trigger one LAN request, and any other slot returns false.
            switch(slot)
            {
                case 1:RequestLanHost();break;
                case 2:RequestLanJoinLocal();break;
                case 3:RequestLanJoinAddressPrompt();break;
                case 4:RequestLanDiscoverHost();break;
                case 5:RequestLanFirewall();break;
                case 6:RequestLanDisconnect();break;
                case 7:RequestLanCopyJoinCode();break;
                default:return false;
            }
            return true;
        }

        /// <summary>
        /// Brings idle flying vehicles down beside position p. Each vehicle that is alive, has
        /// local owner value 0, is not remotely occupied and counts as high is moved 8 units from p
        /// along one axis: the airplane to +X, the helicopter to -X, the rocket to +Z and the
        /// balloon to -Z.
        /// </summary>
        public void ParkAirborneVehiclesNear(Vector3 p)
        {
            // High is true only on the same space body as p and more than 6 above the ground of
            // the vehicle's own column. An out-of-bounds column uses ground 0.
            bool High(Vector3 v){
                if(World.SpaceBodyAt(v.X,v.Z)!=World.SpaceBodyAt(p.X,p.Z))return false;
                int gx=(int)MathF.Floor(v.X),gz=(int)MathF.Floor(v.Z);
                int ground=World.InBounds(gx,0,gz)?World.GroundHeight(gx,gz):0;
                return v.Y>ground+6f;
            }
            if(World == null) return;
            int x=(int)MathF.Floor(p.X), z=(int)MathF.Floor(p.Z);
            if(!World.InBounds(x,0,z)) return;
            // Every vehicle uses the ground height at p's column plus 0.5, not the ground at its
            // own new spot.
            float groundFeet=World.GroundHeight(x,z)+0.5f;
            // The airplane is set directly, with its velocity, controls, pitch and roll zeroed;
            // the other vehicles go through PlaceFlyingVehicleNear.
            if(AirplaneAlive && VehicleLocalOwner(5)==0 && !VehicleIsRemotelyOccupied(5) && High(AirplanePos)) { AirplanePos=new Vector3(p.X+8,groundFeet,p.Z);
                AirplaneVelocity=Vector3.Zero;ResetAircraftControls(5);AirplanePitch=AirplaneRoll=0; }
            if(HelicopterAlive && VehicleLocalOwner(0)==0 && !VehicleIsRemotelyOccupied(0) && High(HelicopterPos)) PlaceFlyingVehicleNear(0,new Vector3(p.X-8,groundFeet,p.Z),p);
            if(RocketAlive && VehicleLocalOwner(1)==0 && !VehicleIsRemotelyOccupied(1) && High(RocketPos)) PlaceFlyingVehicleNear(1,new Vector3(p.X,groundFeet,p.Z+8),p);
            if(BalloonAlive && VehicleLocalOwner(2)==0 && !VehicleIsRemotelyOccupied(2) && High(BalloonPos)) PlaceFlyingVehicleNear(2,new Vector3(p.X,groundFeet,p.Z-8),p);
        }
        /// <summary>
        /// Picks where a rider lands on leaving a vehicle. With a PartWorld and a surface chart at
        /// the vehicle, the part-world search decides, falling back to the vehicle position.
        /// Otherwise, twelve fixed offsets are tried in order, and the first is used whose ground
        /// is at least minGroundY, that fits the surface chart, and whose ground cell and the cell
        /// above are free. After that, the column directly below is tried, and finally the vehicle
        /// position itself is returned.
        /// </summary>
        private Vector3 SafeDismountSpot(Vector3 vehiclePos,int minGroundY=1)
        {
            if (World == null) return vehiclePos;
            if(World.PartWorld!=null&&TryVehicleSurfaceChart(vehiclePos,out var surfaceChart))
            {
                return TryPartVehicleDismount(vehiclePos,out var safe)?safe:vehiclePos;
            }
            int vx = (int)MathF.Floor(vehiclePos.X), vz = (int)MathF.Floor(vehiclePos.Z);
            // Probeer eerst de kant rondom het voertuig (offsets in blokken)
            int[] dx = { 2, -2, 0, 0, 2, -2, -2, 2, 1, -1, 3, -3 };
            // Paired by index with dx: first the four sides two cells out, then the four diagonals
            // two cells out, then one and three cells along X in both directions.
            int[] dz = { 0, 0, 2, -2, 2, -2, 2, -2, 0, 0, 0, 0 };
            for (int i = 0; i < dx.Length; i++)
            {
                int tx = vx + dx[i], tz = vz + dz[i];
                if (!World.InBounds(tx, 0, tz) || !SurfaceChartSearchCellFits(vehiclePos,tx,tz)) continue;
                int groundY = World.GroundHeight(tx, tz);
                if (groundY < minGroundY) continue;
                Vector3 spot = new(tx + 0.5f, groundY, tz + 0.5f);
                if(!SurfaceChartExitFits(vehiclePos,spot))continue;
                // The full standing check is applied only when a surface chart exists for the
                // vehicle.
                if(TryVehicleSurfaceChart(vehiclePos,out _)&&!IsSafeStandingPosition(spot))continue;
                if (!World.IsSolid(tx, groundY, tz) && !World.IsSolid(tx, groundY + 1, tz))
                    return spot;
            }
            // Zo anders gewoon onder het voertuig (mits geen lucht)
            if (World.InBounds(vx, 0, vz))
            {
                int groundY = World.GroundHeight(vx, vz);
                Vector3 direct=new(vehiclePos.X,groundY,vehiclePos.Z);
                // groundY above zero keeps this fallback from landing on ground height 0. The
                // standing check again applies only when a surface chart exists.
                if(groundY>0&&SurfaceChartExitFits(vehiclePos,direct)
                    &&(!TryVehicleSurfaceChart(vehiclePos,out _)||IsSafeStandingPosition(direct)))return direct;
            }
            return vehiclePos; // hangt waar het voertuig hangt
        }
        private Vector3 SafeBoatDismountSpot()
        {
            // floorY is one above the boat's cell, and land floors are accepted from floorY-1 to
            // floorY+2.
            int minY=(int)MathF.Floor(BoatPos.Y);float floorY=minY+1f;
            int bx=(int)MathF.Floor(BoatPos.X),bz=(int)MathF.Floor(BoatPos.Z);
            {
                Vector3 best=default;float bestD=float.MaxValue;
                // First searches the 11×11 cells around the boat for dry land outside the hull and
                // keeps the nearest by horizontal distance. Failing that, eight water points
                // around the hull are tried, and last the general vehicle search runs with floorY
                // as the minimum ground.
                for(int dz=-5;dz<=5;dz++)for(int dx=-5;dx<=5;dx++)
                {
                    int x=bx+dx,z=bz+dz;
                    if(!SurfaceChartSearchCellFits(BoatPos,x,z)||!World.InBounds(x,minY,z)||World.Get(x,minY,z)==BlockType.Water)continue;
                    float localX=x+.5f-BoatPos.X,localZ=z+.5f-BoatPos.Z,yc=MathF.Cos(BoatYaw),ys=MathF.Sin(BoatYaw);
                    float deckScale=BoatKindScale(BoatKind);
                    // Rotates the cell centre into boat space and skips cells under the hull:
                    // half-width 0.61 and half-length 1.1, both scaled by boat kind, plus the 0.3
                    // body radius. At scale 1 the limits are 0.91 and 1.4.
                    if(MathF.Abs(localX*yc-localZ*ys)<.61f*deckScale+0.3f&&MathF.Abs(localX*ys+localZ*yc)<1.1f*deckScale+0.3f)continue;
                    if(TryBoatDismountFloor(x,z,floorY,out int floor)&&floor>=floorY-1&&floor<=floorY+2
                        &&SurfaceChartExitFits(BoatPos,new Vector3(x+.5f,floor,z+.5f))
                        &&PlayerBodyIsClear(new Vector3(x+.5f,floor,z+.5f)))
                    {
                        float d=(x+0.5f - BoatPos.X) * (x+0.5f - BoatPos.X) + (z+0.5f - BoatPos.Z) * (z+0.5f - BoatPos.Z);
                        if(d<bestD){bestD=d;best=new Vector3(x+.5f,floor,z+.5f);}
                    }
                }
                if(bestD<float.MaxValue)return best;
            }
            // When no land is found, eight points at the hull's sides, ends and corners are tried
            // in water, pushed 0.75 beyond the hull.
            float hw=0.61f*BoatKindScale(BoatKind)+0.75f,hl=1.1f*BoatKindScale(BoatKind)+0.75f;
            float cy=MathF.Cos(BoatYaw),sy=MathF.Sin(BoatYaw);
            Vector3 right=new Vector3(cy,0,-sy),fwd=new Vector3(sy,0,cy);
            // The first four points are the midpoints of the sides and ends, and the last four are
            // the corners.
            Span<Vector3> spotOffsets=stackalloc Vector3[8]{
                right*hw,-right*hw,fwd*hl,-fwd*hl,
                right*hw+fwd*hl,-right*hw+fwd*hl,right*hw-fwd*hl,-right*hw-fwd*hl};
            foreach(Vector3 off in spotOffsets)
            {
                // Each water point starts 1.2 below floorY. It is then lifted to 1.002 above the
                // highest solid cell found under the body footprint between the boat's cell level
                // and that start.
                Vector3 c=BoatPos+off;c.Y=floorY-1.2f;
                int cx=(int)MathF.Floor(c.X),cz=(int)MathF.Floor(c.Z);
                // A point is used only when the cell at the boat's level in its column is water.
                if(!SurfaceChartExitFits(BoatPos,c)||World.Get(cx,minY,cz)!=BlockType.Water)continue;
                var originalWaterY=(int)MathF.Floor(c.Y);
                for(int x=(int)MathF.Floor(c.X-0.3f);x<=(int)MathF.Floor(c.X+0.3f);++x)
                for(int z=(int)MathF.Floor(c.Z-0.3f);z<=(int)MathF.Floor(c.Z+0.3f);++z)
                for(int y=minY;y>=originalWaterY;--y)if(World.IsSolid(x,y,z)){c.Y=MathF.Max(c.Y,y+1.002f);break;}
                if(SurfaceChartExitFits(BoatPos,c)&&PlayerBodyIsClear(c))
                    return c;
            }
            return SafeDismountSpot(BoatPos,(int)floorY);
        }
        /// <summary>Keeps riders with their vehicle as its deck yaws and moves.</summary>
        private void CarryBoatDeckPassengers(Vector3 before,Vector3 after,float beforeYaw,Player pilot)
            => CarryBoatDeckPassengers(before,after,beforeYaw,BoatYaw,BoatKind,pilot);
        /// <summary>
        /// Moves local players standing on the deck along with the boat. Each rider's offset is
        /// turned into deck coordinates with the old yaw, then placed back with the new yaw around
        /// the new position, plus the boat's vertical change. Position and yaw changes both under
        /// 1e-6 do nothing. The path is sampled in steps of at most 0.2, and if any sample would
        /// not fit, that rider stays put.
        /// </summary>
        private void CarryBoatDeckPassengers(Vector3 before,Vector3 after,float beforeYaw,float afterYaw,int kind,Player pilot)
        {
            Vector3 delta=after-before;
            if(delta.LengthSquared()<1e-6f&&MathF.Abs(afterYaw-beforeYaw)<1e-6f)return;
            var profile=BoatDeckProfile(kind);
            // Deck height is taken from the position before the move: half a unit above the boat
            // origin plus the profile's surface offset.
            float deckY=before.Y+0.5f+profile.surfaceOffset;
            float oldCy=MathF.Cos(beforeYaw),oldSy=MathF.Sin(beforeYaw);
            float newCy=MathF.Cos(afterYaw),newSy=MathF.Sin(afterYaw);
            void Carry(Player passenger,int local)
            {
                // The pilot is moved by the vehicle itself, so it is skipped. Only grounded riders
                // within 0.08 of the deck surface count as standing on it.
                if(passenger==pilot||!passenger.OnGround||MathF.Abs(passenger.Position.Y-deckY)>0.08f)return;
                float dx=passenger.Position.X-before.X,dz=passenger.Position.Z-before.Z;
                float localX=dx*oldCy-dz*oldSy,localZ=dx*oldSy+dz*oldCy;
                if(MathF.Abs(localX)>profile.halfWidth||MathF.Abs(localZ)>profile.halfLength)return;
                // Inverse of the rotation above. Example: yaw stays 0 and the boat moves +1 in X,
                // so a rider at local (0.5, 0) ends 1 unit further along X.
                Vector3 target=new(
                    after.X+localZ*newSy+localX*newCy,
                    passenger.Position.Y+delta.Y,
                    after.Z+localZ*newCy-localX*newSy);
                // Example: a 0.5 move gives ceil(2.5)=3 samples, at one third, two thirds and the
                // full distance.
                int steps=Math.Max(1,(int)MathF.Ceiling(Vector3.Distance(passenger.Position,target)/0.2f));
                for(int step=1;step<=steps;++step)
                    if(!PlayerBodyIsClear(Vector3.Lerp(passenger.Position,target,step/(float)steps)))return;
                passenger.Position=target;
                // After the move, the planetary pose is resynced for an active local player who is
                // not mounted there, is legacy compatible and is not in a legacy planetary
                // vehicle.
                var planets=Planetary;
                if(planets!=null&&IsLocalPlayerActive(local)&&!planets.Actor(local).Mounted
                    &&planets.Actor(local).IsLegacyCompatible&&!LegacyPlanetaryVehicle(local))
                    planets.AdoptCompatibilityPose(local,false);
            }
            // Riders are handled in slot order up to LocalPlayers, and slot 1 is always
            // considered.
            Carry(Player,1);
            if(LocalPlayers>=2)Carry(Player2,2);
            if(LocalPlayers>=3)Carry(Player3,3);
            if(LocalPlayers>=4)Carry(Player4,4);
        }
        /// <summary>
        /// Snaps a player onto a boat deck. It tries the active boat, then each docked boat, then
        /// the nearest ambient boat within 5, and the first that accepts ends the search. Flying
        /// players are skipped, and so are players moving upward, unless they are swimming with
        /// climbFromWater set.
        /// </summary>
        private void SupportPlayerOnBoatDeck(Player player,Vector3 previousFeet,bool climbFromWater=false)
        {
            static bool TryDeck(Simulation sim,Player p,Vector3 pos,float yaw,int kind,Vector3 previous,bool climb)
            {
                var profile=sim.BoatDeckProfile(kind);
                float dx=p.Position.X-pos.X,dz=p.Position.Z-pos.Z;
                float cyaw=MathF.Cos(yaw),syaw=MathF.Sin(yaw);
                float localX=dx*cyaw-dz*syaw,localZ=dx*syaw+dz*cyaw;
                if(MathF.Abs(localX)>profile.halfWidth||MathF.Abs(localZ)>profile.halfLength)return false;
                float deckY=pos.Y+0.5f+profile.surfaceOffset;
                // The allowed rise from the previous feet to the deck is 1.8 when climbing out
                // while swimming and 1.15 otherwise. Feet already more than 0.08 above the deck
                // are not snapped.
                float maximumDrownedPlayerLift=p.Swimming&&climb?1.8f:1.15f;
                // A swimming player who was below the deck is lifted only when climbFromWater is
                // set.
                if(p.Swimming&&previous.Y<deckY-0.08f&&!climb)return false;
                if(previous.Y<deckY-maximumDrownedPlayerLift
                    ||p.Position.Y>deckY+0.08f)return false;
                // The snap happens only when the body fits at deck height. Then vertical velocity
                // is cleared, and the player is grounded and no longer swimming.
                if(!sim.PlayerBodyIsClear(new Vector3(p.Position.X,deckY,p.Position.Z)))return false;
                p.Position.Y=deckY;
                p.Velocity.Y=0;
                p.OnGround=true;
                p.Swimming=false;
                return true;
            }
            if(player.Flying || player.Velocity.Y>0 && (!climbFromWater || !player.Swimming))return;
            if(BoatAlive&&TryDeck(this,player,BoatPos,BoatYaw,BoatKind,previousFeet,climbFromWater))return;
            foreach(var boat in DockedBoats)if(TryDeck(this,player,boat.Pos,boat.Yaw,boat.Kind,previousFeet,climbFromWater))return;
            if(TryFindNearestAmbientBoat(player.Position,5f,out var ambient,out _))
                TryDeck(this,player,ambient.Pos,ambient.Yaw,ambient.Kind,previousFeet,climbFromWater);
        }
    }
}
