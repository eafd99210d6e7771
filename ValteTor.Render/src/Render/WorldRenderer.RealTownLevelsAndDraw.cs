/*
 * Culls, sorts and draws the instanced buildings and figures of the town layer with Direct3D 11.
 * Each opaque frame extracts four clip planes from the town view-projection, gives every building
 * a detail code from frustum visibility and distance, runs an occlusion pass, and repacks the
 * instance list only when a level, an occlusion flag, the LOD bias or the view has changed.
 * Packing writes each batch's instances into one contiguous block (near studded instances, then
 * the other full-detail instances, then far LOD copies) and uploads them to the GPU. The blend
 * pass reuses the block offsets from the opaque pass, so the opaque call must come first in a
 * frame.
 */
using ValteTor.Core;
using System.Diagnostics;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace ValteTor.Render
{
    /// <summary>Draws the deterministic occupied world instances.</summary>
    public sealed partial class WorldRenderer : IDisposable
    {
        /// <summary>
        /// Normalizes the clip planes into _townUnitPlanes, which TownInstanceDistance needs, so it
        /// must run after UpdateRealTownLevels and before packing. It returns false while the eye
        /// stays within 2 units of the last packed eye and both side-plane normals stay within
        /// TownRepackTurn (a dot-product threshold) of their packed directions. A NaN packed eye
        /// always forces a repack. A zero-length normal is left unscaled rather than divided by
        /// zero.
        /// </summary>
        bool TownViewMoved(Vector3 eye)
        {
            for (int i = 0; i < 4; i++) { var pl = _townPlanes[i]; float l = new Vector3(pl.X, pl.Y, pl.Z).Length(); _townUnitPlanes[i] = l > 0f ? pl / l : pl; }
            Vector3 left = new(_townUnitPlanes[0].X, _townUnitPlanes[0].Y, _townUnitPlanes[0].Z), right = new(_townUnitPlanes[1].X, _townUnitPlanes[1].Y, _townUnitPlanes[1].Z);
            if (!float.IsNaN(_townPackedEye.X) && Vector3.Distance(eye, _townPackedEye) <= 2f && Vector3.Dot(left, _townPackedLeft) >= TownRepackTurn && Vector3.Dot(right, _townPackedRight) >= TownRepackTurn) return false;
            _townPackedEye = eye; _townPackedLeft = left; _townPackedRight = right; return true;
        }
        /// <summary>
        /// Returns the eye distance to an instance's transformed bounding-sphere centre, or -1 when
        /// the sphere lies outside any side plane. The rows act as an affine transform with W as
        /// the translation. The scale is the root of the summed squared row lengths, which
        /// overstates a uniform scale (scale 1 gives about 1.73) and keeps the cull conservative.
        /// The slack also grows with distance through TownViewMargin, plus a fixed 0.5.
        /// </summary>
        float TownInstanceDistance(in TownInstance t, Vector3 centre, float radius, Vector3 eye)
        {
            Vector3 worldCentre = new(t.Row0.X * centre.X + t.Row0.Y * centre.Y + t.Row0.Z * centre.Z + t.Row0.W, t.Row1.X * centre.X + t.Row1.Y * centre.Y + t.Row1.Z * centre.Z + t.Row1.W, t.Row2.X * centre.X + t.Row2.Y * centre.Y + t.Row2.Z * centre.Z + t.Row2.W);
            float scale = MathF.Sqrt(new Vector3(t.Row0.X, t.Row0.Y, t.Row0.Z).LengthSquared() + new Vector3(t.Row1.X, t.Row1.Y, t.Row1.Z).LengthSquared() + new Vector3(t.Row2.X, t.Row2.Y, t.Row2.Z).LengthSquared());
            float distance = Vector3.Distance(worldCentre, eye), slack = -(radius * scale + 0.5f + distance * TownViewMargin);
            foreach (var p in _townUnitPlanes) if (p.X * worldCentre.X + p.Y * worldCentre.Y + p.Z * worldCentre.Z + p.W < slack) return -1f;
            return distance;
        }
        /// <summary>
        /// Sphere test against the raw, unnormalized planes; multiplying the radius by each
        /// normal's length gives the same result as testing normalized planes.
        /// </summary>
        bool TownSphereInView(Vector3 centre, float radius)
        {
            foreach (var p in _townPlanes) if (p.X * centre.X + p.Y * centre.Y + p.Z * centre.Z + p.W < -radius * new Vector3(p.X, p.Y, p.Z).Length()) return false;
            return true;
        }
        /// <summary>
        /// Planes use the row-vector convention of System.Numerics (column 4 plus or minus column 1
        /// or 2), and a point is inside when its plane value is at least zero. Only the four side
        /// planes are built, so no near or far cull is applied here.
        /// </summary>
        bool UpdateRealTownLevels(Matrix4x4 townViewProjection, Vector3 eye)
        {
            // Gribb-Hartmann clip planes: left, right, bottom, top.
            var vp = townViewProjection;
            var v = _townPlanes;
            v[0] = new Vector4(vp.M14 + vp.M11, vp.M24 + vp.M21, vp.M34 + vp.M31, vp.M44 + vp.M41); v[1] = new Vector4(vp.M14 - vp.M11, vp.M24 - vp.M21, vp.M34 - vp.M31, vp.M44 - vp.M41);
            v[2] = new Vector4(vp.M14 + vp.M12, vp.M24 + vp.M22, vp.M34 + vp.M32, vp.M44 + vp.M42); v[3] = new Vector4(vp.M14 - vp.M12, vp.M24 - vp.M22, vp.M34 - vp.M32, vp.M44 - vp.M42);
            return UpdateBuildingLevels(_townBounds, _townDistances, _townLevels, eye);
        }
        /// <summary>
        /// Returns true when any building's level code changed, which triggers a repack. Codes: 3
        /// within RealTownStudDistance, 2 within RealTownDetailDistance, 1 up to
        /// RealTownDrawDistance, 0 when outside the frustum or beyond that range, all scaled by
        /// _townLodBias. With culling off, every building gets 3.
        /// </summary>
        bool UpdateBuildingLevels((Vector3, Vector3)[] bounds, float[] distances, byte[] levels, Vector3 eye)
        {
            var v = _townPlanes;
            bool changed = false;
            for (int i = 0; i < bounds.Length; i++)
            {
                var (min, max) = bounds[i];
                // An inverted box (min.X greater than max.X) marks a building without bounds, and
                // its level and distance are left untouched.
                if (min.X > max.X) continue;
                // Boxes grow by 2 units on each side, so buildings at the frustum edge are not
                // culled early.
                min -= new Vector3(2f); max += new Vector3(2f); bool visible = true;
                // Positive-vertex test: one plane with the box fully outside culls the building.
                foreach (var p in v)
                {
                    if (p.X * (p.X > 0 ? max.X : min.X) + p.Y * (p.Y > 0 ? max.Y : min.Y) + p.Z * (p.Z > 0 ? max.Z : min.Z) + p.W < 0f) { visible = false; break; }
                }
                // Clamping the eye into the box gives the nearest box point, so the distance is 0
                // when the eye is inside.
                var nearest = Vector3.Clamp(eye, min, max);
                var distance = (nearest - eye).Length();
                distances[i] = distance;
                // Written as !(distance > limit) rather than distance <= limit, so a NaN distance
                // still counts as in range. Example with bias 2: a building at 50 units is
                // compared with twice each threshold.
                byte requested = RealTownCulling ? (visible && !(distance > RealTownDrawDistance * _townLodBias) ? (distance < RealTownStudDistance * _townLodBias ? (byte)3 : (distance < RealTownDetailDistance * _townLodBias ? (byte)2 : (byte)1)) : (byte)0) : (byte)3;
                // During cinematic capture, _cinematicDetail can replace the requested code before
                // the change check.
                if (NativeCinematicCaptureEnabled) requested = _cinematicDetail.Resolve(levels, i, requested);
                if (requested != levels[i]) { levels[i] = requested; changed = true; }
            }
            return changed;
        }
        void PackRealTown(Vector3 eye)
        {
            // studNear is indexed by instance, so it is reallocated whenever the instance count
            // changes.
            if (_townStudNear.Length != _townInstanceData.Length) _townStudNear = new bool[_townInstanceData.Length];
            int n = PackTownLayer(_townBatches, _townRanges, _townInstanceData, _townVisible, _townLevels, _townOccluded, _townShellOf, _townStudNear, _townInterior, eye);
            _townVisibleCount = n; _townPackDirty = false; UploadTownInstances(_townInstances, _townVisible, n);
        }
        /// <summary>
        /// Returns the number of instances written into visible and stores in each batch DrawStart,
        /// DrawStuds (the leading near studded instances), DrawCount (all full-detail instances,
        /// studs included) and DrawLod (the LOD copies placed right after DrawCount). DrawTownBatch
        /// relies on this layout: body geometry covers DrawCount instances, stud geometry only the
        /// first DrawStuds, and the LOD mesh the block after them.
        /// </summary>
        int PackTownLayer(TownBatch[] batches, TownRange[] ranges,
            TownInstance[] data, TownInstance[] visible, byte[] levels, bool[] occluded,
            int[] shellOf, bool[] studNear, bool[] interior, Vector3 eye)
        {
            // Pack ranges by batch: studded instances first, then bodies, then far LOD copies.
            int written = 0; bool culling = RealTownCulling && !NativeCinematicCaptureEnabled && !float.IsNaN(_townPackedEye.X);
            // The LOD scratch is shared with the figure layer, so it is sized to the larger
            // instance array. Per-batch LOD counts never exceed the batch's instances.
            if (_townLodScratch.Length < data.Length) _townLodScratch = new TownInstance[Math.Max(data.Length, Math.Max(_townInstanceData.Length, _townFigureData.Length))];
            for (int index = 0; index < batches.Length; index++)
            {
                // The lod counter restarts for each batch because the scratch is copied out at the
                // end of every batch.
                ref var batch = ref batches[index]; batch.DrawStart = written; int lod = 0; bool batchLod = batch.HasLod;
                for (int j = batch.FirstRange; j < batch.FirstRange + batch.RangeCount; j++)
                {
                    var rangeEntry = ranges[j]; var level = levels[rangeEntry.Building];
                    // First pass: only the first Studded entries of a stud-level, unoccluded range
                    // are candidates for stud geometry. With culling, a studded instance also has
                    // to be in view and within 30 units times the LOD bias. Its studNear flag
                    // records the result for the second pass.
                    if (level == (byte)RealTownDetail.Studs && rangeEntry.Studded != 0 && !occluded[rangeEntry.Building])
                    {
                        if (!culling) { Array.Copy(data, rangeEntry.Start, visible, written, rangeEntry.Studded); written += rangeEntry.Studded; }
                        else for (int i = rangeEntry.Start; i < rangeEntry.Start + rangeEntry.Studded; i++)
                            {
                                float distance = TownInstanceDistance(data[i], batch.Centre, batch.Radius, eye); studNear[i] = distance >= 0f && distance < 30f * _townLodBias;
                                if (studNear[i]) visible[written++] = data[i];
                            }
                    }
                }
                batch.DrawStuds = written - batch.DrawStart;
                for (int j = batch.FirstRange; j < batch.FirstRange + batch.RangeCount; j++)
                {
                    var rangeEntry = ranges[j]; var level = levels[rangeEntry.Building];
                    if (level == (byte)RealTownDetail.Culled || occluded[rangeEntry.Building]) continue;
                    // Small batches drop body-level buildings entirely. At stud level they also
                    // drop instances beyond 30 units.
                    if (level == (byte)RealTownDetail.Body && batch.Small) continue;
                    // Body-level buildings with a shell are drawn by the shell pass instead.
                    if (level == (byte)RealTownDetail.Body && shellOf != null && shellOf[rangeEntry.Building] >= 0) continue;
                    // Without per-instance culling, or for body-level buildings, whole ranges are
                    // copied. At stud level only the plain part is copied here, because the
                    // studded part was written in the first pass. Body-level ranges of an LOD
                    // batch go to the LOD block.
                    if (!culling || level == (byte)RealTownDetail.Body)
                    {
                        int start = level == (byte)RealTownDetail.Studs ? rangeEntry.Start + rangeEntry.Studded : rangeEntry.Start;
                        int count = level == (byte)RealTownDetail.Studs ? rangeEntry.Plain : rangeEntry.Studded + rangeEntry.Plain;
                        if (level == (byte)RealTownDetail.Body && batchLod) { Array.Copy(data, start, _townLodScratch, lod, count); lod += count; }
                        else { Array.Copy(data, start, visible, written, count); written += count; }
                        continue;
                    }
                    for (int i = rangeEntry.Start; i < rangeEntry.Start + rangeEntry.Studded + rangeEntry.Plain; i++)
                    {
                        // Studded instances already written as near are skipped. Far studded ones
                        // fall through and are drawn here without studs.
                        if (level == (byte)RealTownDetail.Studs && i < rangeEntry.Start + rangeEntry.Studded && studNear[i]) continue;
                        float distance = TownInstanceDistance(data[i], batch.Centre, batch.Radius, eye);
                        // Instances marked interior are hidden only at detail level.
                        if (distance < 0f || batch.Small && distance > 30f || level == (byte)RealTownDetail.Detail && interior[i]) continue;
                        // Example with bias 1: an instance at or beyond RealTownLodDistance goes
                        // to the LOD block, and a nearer one stays in the full-detail block.
                        if (batchLod && distance >= RealTownLodDistance * _townLodBias) _townLodScratch[lod++] = data[i];
                        else visible[written++] = data[i];
                    }
                }
                batch.DrawCount = written - batch.DrawStart; batch.DrawLod = lod;
                // Appending the LOD copies after DrawCount keeps each batch's instances contiguous
                // for the LOD draw's start instance.
                if (lod > 0) { Array.Copy(_townLodScratch, 0, visible, written, lod); written += lod; }
            }
            return written;
        }
        unsafe void UploadTownInstances(ID3D11Buffer buffer, TownInstance[] visible, int n)
        {
            // With nothing to upload the buffer is not mapped, and the draws then see zero
            // instances.
            if (n == 0 || buffer == null) return;
            // WriteDiscard replaces the whole buffer contents; each instance is copied as 64
            // bytes, and Unmap must follow before drawing.
            var map = _gd.Ctx.Map(buffer, 0, MapMode.WriteDiscard, MapFlags.None);
            fixed (TownInstance* pinned = visible) Buffer.MemoryCopy(pinned, (void*)map.DataPointer, visible.Length * 64L, n * 64L);
            _gd.Ctx.Unmap(buffer, 0);
        }

        /// <summary>Distance cull for the authored catalog layer; it fades at 150 world units.</summary>
        private void DrawRealTown(Simulation sim, Matrix4x4 viewProjection, PlanetVector origin, PlanetVector eye, ref FrameCB frame, bool blend, int localViewer = 1)
        {
            // A finite RealTownLodBias goes through the cinematic bias function. Otherwise
            // graphics preset 3 doubles every distance threshold and any other preset leaves them
            // at 1.
            float graphicsLodBias = float.IsFinite(RealTownLodBias) ? NativeCinematicDetail.Bias(RealTownLodBias, NativePhotoMode) : (sim.GraphicsPresetSel == 3 ? 2f : 1f);
            // A bias change alters every distance threshold, so both the town layer and the placed
            // sets are marked for repacking.
            if (graphicsLodBias != _townLodBias) { _townLodBias = graphicsLodBias; _townPackDirty = true; if (_townPlaced != null) _townPlaced.PackDirty = true; }
            // Per-frame counters are reset and world state is refreshed only in the opaque pass;
            // the blend pass reuses both.
            if (!blend)
            {
                LastRealTownInstances = LastRealTownDrawCalls = 0; LastRealTownTriangles = LastRealTownShellTriangles = LastRealTownStudTriangles = LastRealTownBodyTriangles = LastRealTownFigureTriangles = 0; PrepareRealTown(sim, eye);
                PreparePlacedTownSets(sim); UpdateRealTownParts(sim.World); UpdatePlacedTownParts(sim.World); UpdateRealTownDoors(sim.World);
            }
            if (!blend) PrepareNativeCinematicActors();
            if (_townBatches.Length == 0 || _townInstances == null) { if (_townPlaced == null && _cinematicModels.Length == 0) return; }
            var vs = blend ? _townBlendVertices : _townVertices;
            if (vs == null && _townPlaced == null && _cinematicModels.Length == 0) return;
            var centre = eye.RelativeTo(_townAnchor);
            // On the Moon the distance is measured outside a 256-unit square (Chebyshev distance
            // minus 128). Otherwise the plan's own distance is used.
            float distance = _townBody == SpaceBody.Moon ? MathF.Max(0, MathF.Max(MathF.Abs(centre.X), MathF.Abs(centre.Z)) - 128f) : BrickRealTownPlan.DistanceLocal(centre.X, centre.Z);
            // On Earth, each placed set counts as a disc of radius 100 around its centre, and the
            // nearest of these or the plan wins.
            if (_townBody == SpaceBody.Earth) foreach (var placedCentre in _townPlacedCentres) { var local = new Vector2(centre.X - (placedCentre.X - _townCentre.X), centre.Z - (placedCentre.Z - _townCentre.Z)); distance = MathF.Min(distance, MathF.Max(0f, local.Length() - 100f)); }
            // Height only counts above 40. Example: horizontal distance 0 at height 140 gives 100,
            // compared with RealTownDrawDistance times the bias.
            if (MathF.Sqrt(distance * distance + MathF.Max(0, centre.Y - 40) * MathF.Max(0, centre.Y - 40)) > RealTownDrawDistance * _townLodBias) return;
            EnsureTownShader();
            var ctx = _gd.Ctx;
            // Instance data is town-local, so the anchor offset relative to the render origin is
            // prepended to the view-projection.
            frame.ViewProj = Matrix4x4.CreateTranslation(_townAnchor.RelativeTo(origin)) * viewProjection;
            if (!blend)
            {
                long packStart = Stopwatch.GetTimestamp();
                // Levels are updated before TownViewMoved normalizes the planes they just rebuilt.
                bool changed = UpdateRealTownLevels(frame.ViewProj, centre), viewMoved = TownViewMoved(centre);
                // The occluded-building counter is reset here and incremented inside
                // UpdateBuildingOcclusion.
                LastOccludedTownBuildings = 0; var anchor = _townAnchor.RelativeTo(origin);
                // The non-short-circuit | makes the occlusion pass run every frame, even when
                // levels already changed.
                if (changed | UpdateBuildingOcclusion(_townOcclusionBounds, _townLevels, _townOccluded, anchor) | _townPackDirty | viewMoved) PackRealTown(centre);
                PackPlacedTownSets(centre, viewMoved, anchor, sim, localViewer);
                SelectNativeSeededProfiles(sim, localViewer);
                // Pack time covers levels, occlusion, packing and profile selection. Figure time
                // is measured from the end of packing.
                long packEnd = Stopwatch.GetTimestamp(); UpdateRealTownFigures(sim, eye, localViewer); UpdateNativeCinematicActors(sim, localViewer); LastRealTownPackTicks = packEnd - packStart; LastRealTownFigureTicks = Stopwatch.GetTimestamp() - packEnd;
            }
            if (_townVisibleCount == 0 && _townFigureInstances == null) { if ((_townPlaced?.VisibleCount ?? 0) == 0 && _nativeSurfaceDraws.Count == 0 && LastNativeCinematicParts == 0) return; }
            // Camera position is rewritten into town-local space and keeps its existing W.
            frame.CamPos = new Vector4(eye.RelativeTo(_townAnchor), frame.CamPos.W);
            _gd.UpdateFrameCB(frame); BindSunLighting(_townAnchor, true, true, true);
            if (_townBatches.Length != 0) BindToyStorySurface();
            // The pixel shader is set only for the opaque pass; the blend pass keeps the one
            // already bound.
            ctx.VSSetShader(_townVs); ctx.IASetInputLayout(_townLayout);
            if (!blend) ctx.PSSetShader(_townPs);
            // Slot 0 holds vertices, slot 1 per-instance transforms and slot 2 normals of 12 bytes
            // each.
            ctx.IASetVertexBuffer(0, blend ? _townBlendVertices : _townVertices, Vertex.Stride, 0);
            ctx.IASetVertexBuffer(2, blend ? _townBlendNormals : _townNormals, 12, 0);
            ctx.IASetVertexBuffer(1, _townInstances, TownInstance.Stride, 0);
            ctx.IASetIndexBuffer(blend ? _townBlendIndices : _townIndices, Format.R32_UInt, 0);
            foreach (var batch in _townBatches) DrawTownBatch(batch, blend);
            DrawPlacedTownSets(blend);
            if (_nativeSurfaceDraws.Count > 0) DrawNativePlacedProfiles(blend);
            if (!blend && _townShellInstances != null)
            {
                // The shell buffer is indexed by building, so each shell draw uses that building's
                // index as its start instance.
                RetainVisibleTownShells(sim, localViewer);
                ctx.IASetVertexBuffer(1, _townShellInstances, TownInstance.Stride, 0);
                for (int i = 0; i < _townShellOf.Length; i++)
                {
                    if (_townShellOf[i] >= 0 && _townLevels[i] == (byte)RealTownDetail.Body && !_townOccluded[i] && !_nativeSeededSurfaceBuildings.Contains(i))
                    {
                        // The shell variant is the building's base shell offset by TownShellLevel,
                        // built on first use. An empty shell is skipped.
                        var shell = _townShells[_townShellOf[i] + TownShellLevel(i)]; EnsureTownShell(shell); if (shell.IndexCount == 0) continue;
                        ctx.IASetVertexBuffer(0, shell.Vertices, Vertex.Stride, 0);
                        // A zero stride makes every shell vertex read the same normal from the
                        // shared buffer.
                        ctx.IASetVertexBuffer(2, _townShellZeroNormal, 0, 0);
                        ctx.IASetIndexBuffer(shell.Indices, Format.R32_UInt, 0);
                        ctx.DrawIndexedInstanced((uint)shell.IndexCount, 1, 0, 0, (uint)i); LastRealTownDrawCalls++; LastDrawCalls++; LastRealTownTriangles += shell.IndexCount / 3; LastRealTownInstances++; LastRealTownShellTriangles += shell.IndexCount / 3;
                    }
                }
            }
            if (_townFigureInstances != null) { ctx.IASetVertexBuffer(0, blend ? _townBlendVertices : _townVertices, Vertex.Stride, 0); ctx.IASetVertexBuffer(2, blend ? _townBlendNormals : _townNormals, 12, 0); ctx.IASetIndexBuffer(blend ? _townBlendIndices : _townIndices, Format.R32_UInt, 0); ctx.IASetVertexBuffer(1, _townFigureInstances, TownInstance.Stride, 0); foreach (var batch in _townFigureBatches) { if (blend) { TownDraw(batch.BlendIndexCount, batch.DrawCount, batch.BlendStartIndex, batch.BlendBaseVertex, batch.DrawStart, 2); TownDraw(batch.LodBlendIndexCount, batch.DrawLod, batch.LodBlendStartIndex, batch.LodBlendBaseVertex, batch.DrawStart + batch.DrawCount, 2); } else { TownDraw(batch.IndexCount, batch.DrawCount, batch.StartIndex, batch.BaseVertex, batch.DrawStart, 2); TownDraw(batch.LodIndexCount, batch.DrawLod, batch.LodStartIndex, batch.LodBaseVertex, batch.DrawStart + batch.DrawCount, 2); } } if (!blend) TownDraw(_townStandIn.IndexCount, _townStandIn.DrawCount, _townStandIn.StartIndex, _townStandIn.BaseVertex, _townStandIn.DrawStart, 2); }
            DrawNativeCinematicActors(blend);
            // Slots 1 and 2 are cleared and the world layout and shaders restored, so later world
            // draws do not inherit town instancing.
            ctx.IASetVertexBuffer(1, null, 0, 0); ctx.IASetVertexBuffer(2, null, 0, 0); ctx.IASetInputLayout(_gd.WorldLayout); ctx.VSSetShader(_gd.WorldVS); if (!blend) ctx.PSSetShader(_gd.WorldPSOpaque);
        }
        /// <summary>
        /// Instance counts are added to the statistics only in the opaque branch, so the blend pass
        /// does not count the same instances twice.
        /// </summary>
        private void DrawTownBatch(in TownBatch batch, bool blend)
        {
            if (batch.DrawCount == 0 && batch.DrawLod == 0) return;
            if (blend) { TownDraw(batch.BlendIndexCount, batch.DrawCount, batch.BlendStartIndex, batch.BlendBaseVertex, batch.DrawStart, 0); TownDraw(batch.LodBlendIndexCount, batch.DrawLod, batch.LodBlendStartIndex, batch.LodBlendBaseVertex, batch.DrawStart + batch.DrawCount, 0); return; }
            TownDraw(batch.BodyIndexCount, batch.DrawCount, batch.StartIndex, batch.BaseVertex, batch.DrawStart, 0);
            // Stud geometry is the index range after the body indices and covers only the leading
            // DrawStuds instances.
            TownDraw(batch.IndexCount - batch.BodyIndexCount, batch.DrawStuds, batch.StartIndex + batch.BodyIndexCount, batch.BaseVertex, batch.DrawStart, 1);
            TownDraw(batch.LodIndexCount, batch.DrawLod, batch.LodStartIndex, batch.LodBaseVertex, batch.DrawStart + batch.DrawCount, 0);
            LastRealTownInstances += batch.DrawCount + batch.DrawLod;
        }
        /// <summary>
        /// counted picks the statistic: 0 body, 1 studs, anything else figures. Example: 36 indices
        /// times 10 instances adds 120 triangles. The product is taken in long.
        /// </summary>
        void TownDraw(int indexCount, int instances, int startIndex, int baseVertex, int startInstance, int counted)
        {
            if (indexCount <= 0 || instances <= 0) return;
            _gd.Ctx.DrawIndexedInstanced((uint)indexCount, (uint)instances, (uint)startIndex, baseVertex, (uint)startInstance);
            long triangles = (long)indexCount / 3 * instances; LastRealTownDrawCalls++; LastDrawCalls++; LastRealTownTriangles += triangles;
            if (counted == 0) LastRealTownBodyTriangles += triangles; else if (counted == 1) LastRealTownStudTriangles += triangles; else LastRealTownFigureTriangles += triangles;
        }
        /// <summary>
        /// Releases the GPU buffers, resets the per-town arrays to empty, and sets the seed,
        /// revisions and dirty flag to their sentinel values.
        /// </summary>
        void DisposeRealTown()
        {
            DisposeToyStorySurface();
            _townVertices?.Dispose(); _townIndices?.Dispose(); _townBlendVertices?.Dispose(); _townBlendIndices?.Dispose(); _townInstances?.Dispose(); _townNormals?.Dispose(); _townBlendNormals?.Dispose(); _townVertices = _townIndices = _townBlendVertices = _townBlendIndices = _townInstances = null; _townNormals = _townBlendNormals = null;
            _townFigureInstances?.Dispose(); _townFigureInstances = null; _townFigureBatches = Array.Empty<TownBatch>(); _townStandIn = default; _townStandInData = Array.Empty<TownInstance>(); _townShellInstances?.Dispose(); _townShellInstances = null; foreach (var s in _townShells) s.Release(); _townShells = Array.Empty<TownShell>(); _townShellOf = Array.Empty<int>(); DisposeNativeGeometryProfiles(); _townShellViewKeys.Clear(); _townShellZeroNormal?.Dispose(); _townShellZeroNormal = null;
            _townFigureData = Array.Empty<TownInstance>(); _townFigureSlots = Array.Empty<TownFigureSlot>();
            _townStoryPropSources.Clear(); _townStoryPropIds.Clear(); _townStoryPropParts.Clear(); _townStoryPropCapture.Clear(); _townStoryPropRenders = Array.Empty<StoryPropRender>();
            _townStoryAssignedSources.Clear(); _townStoryAssignedVehicles.Clear(); _townStoryAssignedFigures.Clear(); _townStorySources.Clear(); _townStoryFigures.Clear(); _townStoryVehicleActions.Clear(); _townStoryCapture.Clear(); _townWalkingRigs = Array.Empty<RealTownPack.FigureWalkingRig>(); _townStrollDistances = _townWalkingLifts = Array.Empty<float>(); _townLifeGaits.Clear(); _townBatches = Array.Empty<TownBatch>(); _townInstanceData = Array.Empty<TownInstance>(); _townWorldSeed = int.MinValue; _townRanges = Array.Empty<TownRange>(); _townBounds = _townOcclusionBounds = Array.Empty<(Vector3, Vector3)>(); _townLevels = Array.Empty<byte>(); _townOccluded = Array.Empty<bool>(); _townDistances = Array.Empty<float>(); _townVisible = Array.Empty<TownInstance>(); _townVisibleCount = 0; _townPackDirty = true; _townDoorSlots = Array.Empty<TownDoorSlot>(); _townDoorRevision = -1; _townPartSlots = new(); _townInstanceOriginal = Array.Empty<TownInstance>(); _townSlotHidden = Array.Empty<bool>(); _townInterior = Array.Empty<bool>(); _townHiddenParts.Clear(); _townPartRevision = -1;
            foreach (var s in _townShadowCasters) { s.Item1?.Dispose(); s.Item2?.Dispose(); } _townShadowCasters.Clear();
            DisposeChurchLight(false);
            DisposePlacedTownSets();
        }
        /// <summary>
        /// Rewritten each opaque frame: reset before the occlusion pass and incremented for every
        /// covered building.
        /// </summary>
        public int LastOccludedTownBuildings { get; private set; }
        /// <summary>
        /// Returns true when any building's occluded flag flipped. A building can only be covered
        /// when all culling switches are on, capture is off, its level is not culled and its box is
        /// valid. Short-circuiting skips the Occluded query otherwise. The box is moved by offset
        /// into the render-origin frame and grown by 0.5 units on each side before testing.
        /// </summary>
        private bool UpdateBuildingOcclusion((Vector3, Vector3)[] bounds, byte[] levels, bool[] occluded, Vector3 offset)
        {
            bool changed = false; var half = new Vector3(0.5f);
            for (int index = 0; index < bounds.Length; index++)
            {
                var (min, max) = bounds[index];
                bool covered = !NativeCinematicCaptureEnabled && RealTownOcclusionCulling && RealTownCulling && levels[index] != (byte)RealTownDetail.Culled && min.X <= max.X && Occluded(bounds, index, min + offset - half, max + offset + half);
                if (covered) LastOccludedTownBuildings++;
                if (covered != occluded[index]) { occluded[index] = covered; changed = true; }
            }
            return changed;
        }
        public int NativePaletteBuildings { get; private set; }
        public double LastPlacedTownSetsBuildMilliseconds { get; private set; }
    }
}
