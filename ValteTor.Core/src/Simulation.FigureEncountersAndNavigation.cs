/*
 * Persists, restores and exports per-figure encounter counts, both world-wide and per visitor
 * profile, and rejects any save that is malformed or claims more encounters than the world allows.
 * Each tick, the authoritative side detects players who stand near a found figure and look at it,
 * and has the figure greet them with a randomly chosen action. It also builds the player obstacle
 * list, plans a short route through unfound figures and drives the timed arrow and distance hints
 * that lead the local player to a target. Figure placement can run in batches: FigureHuntSteps
 * yields after every twelve figures, and EnsureFigureHuntEntities drains it in one go.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValteTor.Core;
public sealed partial class Simulation {
	/// <summary>
	/// Expects "1|sequence|counts". Every figure-scoped field is set only after parsing and
	/// validation succeed, so a rejected save leaves the current state untouched. Transient state
	/// such as the last-found toast, visit tracking and received-network flags is cleared because
	/// it describes the session that was replaced.
	/// </summary>
	public bool RestoreFigureEncounterSave(string? saved) {
		if (string.IsNullOrWhiteSpace(saved) || saved.Length > 1024) return false;
		string[] p = saved.Split('|'); if (p.Length != 3 || p[0] != "1" || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int saveSequence) || !TryReadFigureEncounterCounts(p[2], out int[] saveCounts, out ulong saveMask) || !ValidFigureEncounterState(saveCounts, saveSequence, -1, 0, FigureFoundMask)) return false;
		Array.Copy(saveCounts, _figureEncounterCounts, saveCounts.Length); FigureEncounterEventSequence = saveSequence;
		_lastFigureEncounterIndex = -1; _lastFigureEncounterFinderSlot = _lastFigureEncounterCount = 0; _receivedFigureEncounterState = false; FigureEncounterToastSequence = 0; ResetFigureEncounterVisits(); LastFigureFound = ""; LastFigureFoundTimer = 0f; _lastFoundGrantedCompletionBonus = false; FigureCollectionDirty = CollectionDirty = true; return true;
	}
	/// <summary>
	/// Needs exactly FigureCatalog.TotalCount comma-separated values. NumberStyles.None rejects
	/// signs and whitespace, so every count is a non-negative integer no larger than
	/// MaximumFigureEncounterCount. The mask gets one bit per figure whose count is positive, so
	/// "0,3,0,…" sets only bit 1.
	/// </summary>
	static bool TryReadFigureEncounterCounts(string? saved, out int[] counts, out ulong mask) {
		counts = null!; mask = 0; if (saved is null || saved.Length > 1024) return false;
		string[] values = saved.Split(','); if (values.Length != FigureCatalog.TotalCount) return false;
		int[] parsed = new int[FigureCatalog.TotalCount];
		for (int figure = 0; figure < parsed.Length; figure++) {
			if (!int.TryParse(values[figure], NumberStyles.None, CultureInfo.InvariantCulture, out parsed[figure]) || parsed[figure] > MaximumFigureEncounterCount) return false;
			if (parsed[figure] > 0) mask |= 1UL << figure;
		}
		counts = parsed; return true;
	}
	/// <summary>
	/// A local slot's personal counts may only cover figures the world has found and may never
	/// exceed the world's own count for any figure. The profile's sequence becomes the sum of its
	/// counts, and its last-seen markers are cleared.
	/// </summary>
	public bool RestoreLocalFigureEncounterSave(string? saved, int localSlot = 1) {
		if (localSlot is < 1 or > 4 || !TryReadFigureEncounterCounts(saved, out int[] counts, out ulong mask) || (mask & ~FigureFoundMask) != 0) return false;
		for (int i = 0; i < counts.Length; i++) if (counts[i] > FigureEncounterCount(i)) return false;
		FigureVisitorProgress profile = FigureVisitorProfile(FigureVisitorIdentity, localSlot, true); if (profile is null) return false;
		Array.Copy(counts, profile.Counts, counts.Length); profile.Mask = mask; profile.Sequence = counts.Sum(); profile.LastIndex = -1; profile.LastWorldSequence = 0;
		ResetFigureEncounterVisits(); CollectionDirty = FigureCollectionDirty = true; return true;
	}
	/// <summary>
	/// Records are sorted by identity (ordinal) and then by slot, so the same profiles always give
	/// the same text. Each record is "identity:slot:counts", and records are joined with ';'.
	/// </summary>
	public string CaptureFigurePersonalSave() => "1|" + FigureVisitorIdentity + "|" +
		string.Join(';', _figureVisitorProfiles.OrderBy(pair => pair.Key.Identity, StringComparer.Ordinal).ThenBy(pair => pair.Key.Slot).Select(pair => pair.Key.Identity + ":" + pair.Key.Slot.ToString(CultureInfo.InvariantCulture) + ":" + string.Join(',', pair.Value.Counts)));
	/// <summary>
	/// Every record is parsed into a scratch dictionary before anything is replaced, so any bad
	/// record, duplicate (identity, slot) pair or over-count rejects the whole save and keeps the
	/// existing profiles.
	/// </summary>
	public bool RestoreFigurePersonalSave(string? saved) {
		if (saved is null || saved.Length > 524288) return false;
		string[] parts = saved.Split('|');
		if (parts.Length != 3 || parts[0] != "1" || !TryFigureVisitorIdentity(parts[1], out string savedIdentity)) return false;
		string[] records = parts[2].Length == 0 ? [] : parts[2].Split(';'); if (records.Length > 1024) return false;
		var restored = new Dictionary<(string Identity, int Slot), FigureVisitorProgress>(); var total = new long[FigureCatalog.TotalCount];
		foreach (string record in records) {
			string[] fields = record.Split(':');
			if (fields.Length != 3 || !TryFigureVisitorIdentity(fields[0], out string identity) || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out int slot) ||
				slot is < 1 or > 4 || !TryReadFigureEncounterCounts(fields[2], out int[] counts, out ulong mask) || (mask & ~FigureFoundMask) != 0 || restored.ContainsKey((identity, slot))) return false;
			var progress = new FigureVisitorProgress { Mask = mask, Sequence = counts.Sum() };
			// Totals are summed across all profiles in long, so the combined claims for a figure
			// can never exceed the world's encounter count for it. For example, two profiles with
			// 3 each fail when the world count is 5.
			for (int figure = 0; figure < counts.Length; figure++) { total[figure] += counts[figure]; if (total[figure] > FigureEncounterCount(figure)) return false; }
			Array.Copy(counts, progress.Counts, counts.Length);
			restored.Add((identity, slot), progress);
		}
		// The saved identity is adopted only when none was set explicitly.
		if (!_figureVisitorIdentityExplicit) _figureVisitorIdentity = savedIdentity;
		_figureVisitorProfiles.Clear(); foreach (var pair in restored) _figureVisitorProfiles.Add(pair.Key, pair.Value);
		BeginFigureEncounterNetworkSession(); LastFigureFound = ""; LastFigureFoundTimer = 0f; CollectionDirty = FigureCollectionDirty = true;
		return true;
	}
	public bool FigureTargetIsExact => HasFigureTarget && _figureTargetRevealed;
	/// <summary>
	/// The arrow shows during the first 5 s of each 35 s cycle. It is always shown when there is no
	/// target.
	/// </summary>
	public bool FigureSearchArrowVisible => !HasFigureTarget || _figureSearchArrowCycle < 5f;
	/// <summary>
	/// While the arrow shows, this counts down to its hiding. While it is hidden, it counts down to
	/// its return. At cycle 12 it reads 35 - 12 = 23 s.
	/// </summary>
	public float FigureSearchArrowSecondsRemaining => HasFigureTarget ? (_figureSearchArrowCycle < 5f ? 5f : 35f) - _figureSearchArrowCycle : 0f;
	/// <summary>
	/// The distance shows during the first 15 s of each 30 s cycle.
	/// </summary>
	public bool FigureSearchDistanceVisible => HasFigureTarget && _figureSearchDistanceCycle < 15f;
	/// <summary>
	/// Before the exact position is revealed, the distance is to the search-area centre and gets an
	/// approximate prefix.
	/// </summary>
	public string FigureTargetDistanceText => !FigureSearchDistanceVisible ? "" : !FigureTargetIsExact ? "ca. " + FigureTargetMeters + " m naar zoekgebied" : FigureTargetMeters + " m";
	/// <summary>
	/// Runs only where figure entities are simulated locally, and only with a positive, finite
	/// step. The present-set is rebuilt from scratch every tick, and afterwards any dwell, greeted
	/// or visit-anchor state for keys that did not stay present is dropped.
	/// </summary>
	void UpdateFigureGreetings(float dt) {
		if (LanClientActive || NetworkEntitiesControlled || !float.IsFinite(dt) || dt <= 0f) return;
		_figurePresentEncounters.Clear();
		for (int index = 0; index < _figureGreetingCooldowns.Length; index++) _figureGreetingCooldowns[index] = Math.Max(0f, _figureGreetingCooldowns[index] - dt);
		for (int index = 0; index < FiguresTotal; index++) {
			if (IsFigureCarOccupied(index) || !IsFigureFound(index)) continue;
			Entity figure = FigureEntity(index); if (figure is null) continue;
			// Each active local player is checked with the yaw and pitch of their own camera.
			for (int localSlot = 1; localSlot <= Math.Clamp(LocalPlayers, 1, 4); localSlot++) if (IsLocalPlayerActive(localSlot)) {
				Camera camera = localSlot == 2 ? Camera2! : localSlot == 3 ? Camera3! : localSlot == 4 ? Camera4! : Camera;
				FigureGreetingEncounter(index, figure, 0, localSlot, PlayerByIndex(localSlot).Position, camera.Yaw, camera.Pitch, true, dt);
			}
			// On the host, validated seeker input takes precedence. Without a batch, remote
			// players are used with their peer slot and local slot 1.
			if (LanHostActive) {
				if (_hasFigureInputBatch) foreach (var seeker in _validatedFigureSeekers) FigureGreetingEncounter(index, figure, seeker.Peer, seeker.LocalSlot, seeker.Pos, seeker.Yaw, seeker.Pitch, seeker.HasFacing, dt);
				else foreach (NetRemotePlayer peer in RemotePlayers) if (peer.Slot > 0) FigureGreetingEncounter(index, figure, peer.Slot, 1, peer.Pos, peer.Yaw, peer.Pitch, true, dt);
			}
		}
		// Keys are first collected into a scratch list because entries cannot be removed from a
		// dictionary while it is being enumerated.
		_figureExpiredEncounters.Clear(); foreach (long key in _figureGreetingDwell.Keys) if (!_figurePresentEncounters.Contains(key)) _figureExpiredEncounters.Add(key);
		foreach (long key in _figureExpiredEncounters) _figureGreetingDwell.Remove(key);
		_figureGreetedEncounters.RemoveWhere(key => !_figurePresentEncounters.Contains(key));
		_figureExpiredEncounters.Clear();
		foreach (long key in _figureGreetingVisitAnchors.Keys) if (!_figurePresentEncounters.Contains(key)) _figureExpiredEncounters.Add(key);
		foreach (long key in _figureExpiredEncounters) _figureGreetingVisitAnchors.Remove(key);
	}
	void FigureGreetingEncounter(int index, Entity figure, int peer, int localSlot, Vector3 position, float yaw, float pitch, bool hasFacing, float dt) {
		// Rejects non-finite or beyond-vertical facing, and peer or slot values outside the range
		// the packed key can hold.
		if (!ValidFigureSeeker(position) || !float.IsFinite(yaw) || !float.IsFinite(pitch) || MathF.Abs(pitch) > MathF.PI / 2f || peer is < 0 or > 256 || localSlot is < 1 or > 4) return;
		// The local slot (at most 4) fits in bits 0–2, the peer (at most 256) in bits 3–11, and
		// the figure index starts at bit 16. Index 5, peer 2, slot 1 gives 327680 + 16 + 1 =
		// 327697.
		long key = ((long)index << 16) | ((long)peer << 3) | (uint)localSlot;
		// Being present means within 5 m horizontally and 2.5 m vertically of the figure.
		bool currentPresence = HorizontalDistanceSquared(position, figure.Pos) <= 25f && MathF.Abs(position.Y - figure.Pos.Y) <= 2.5f;
		if (_figureGreetingVisitAnchors.TryGetValue(key, out var visit)) {
			// A visit becomes ready once the player has moved more than 5 m from where the
			// greeting happened, and it stays ready. Until then, a player who has stepped out of
			// range keeps the key present, so the greeting is not repeated when they step straight
			// back.
			bool visitReady = visit.VisitReady || Vector3.DistanceSquared(position, visit.Feet) > 25f; if (visitReady != visit.VisitReady) _figureGreetingVisitAnchors[key] = (visit.Feet, visitReady);
			if (!currentPresence && !visitReady) { _figurePresentEncounters.Add(key); return; }
		}
		if (!currentPresence) return;
		_figurePresentEncounters.Add(key);
		// Once greeted, a player has to leave, which removes the key, before this figure greets
		// them again.
		if (_figureGreetedEncounters.Contains(key)) return;
		Vector3 toFigure = figure.Pos - position; toFigure.Y = 0f;
		// Looking away or losing line of sight resets the accumulated dwell time.
		if (!hasFacing || !IsLookingAtFigure(position, yaw, pitch, figure) || !CanSeeFigure(position, figure)) { _figureGreetingDwell.Remove(key); return; }
		// A figure that is already acting counts as having greeted, so it does not interrupt
		// itself.
		if (IsFigurePerformingAction(figure)) { MarkFigureVisitGreeted(key, position); return; }
		// Each step adds at most 0.2 s, so a single long frame cannot satisfy the 0.3 s dwell on
		// its own.
		_figureGreetingDwell.TryGetValue(key, out float dwell); _figureGreetingDwell[key] = dwell += Math.Min(dt, .2f);
		if (dwell < 0.3f || _figureActionCooldowns[index] > 0f || _figureGreetingCooldowns[index] > 0f) return;
		// Turn the figure toward the player when that pose is safe; otherwise it greets in place if its current pose is safe.
		float towardPlayer = MathF.Atan2(-toFigure.X, -toFigure.Z);
		if (figure.IsGroundPoseSafe(World, figure.Pos, towardPlayer, 4) && figure.PlayerSpaceIsClear(figure.Pos, towardPlayer, figure.Pos, figure.Yaw)) figure.Yaw = towardPlayer;
		else if (!figure.IsGroundPoseSafe(World, figure.Pos, figure.Yaw, 4) || !figure.PlayerSpaceIsClear(figure.Pos, figure.Yaw, figure.Pos, figure.Yaw)) return;
		// The action kind is 0–2, mixed from the world seed, the figure index and the global
		// action sequence, so every simulation derives the same choice.
		int seed = WorldSeed + index * 7919 + FigureActionSequence * 31; seed = unchecked((seed ^ (int)((uint)seed >> 16)) * unchecked((int)0x7FEB352D)); seed = unchecked((seed ^ (int)((uint)seed >> 15)) * unchecked((int)0x846CA68B)); int kind = (int)((uint)(seed ^ (int)((uint)seed >> 16)) % 3);
		// Kinds are tried cyclically starting at the chosen one. Local players are identified by
		// slot and remote ones by peer. Success sets a 20 s per-figure greeting cooldown.
		for (int attempt = 0; attempt < 3; attempt++) if (TryStartFigureAction(index, (kind + attempt) % 3, position, peer == 0 ? localSlot : peer, out _)) { MarkFigureVisitGreeted(key, position); _figureGreetingCooldowns[index] = 20f; return; }
	}
	/// <summary>
	/// The current feet position becomes the anchor that the 5 m walk-away test measures from.
	/// </summary>
	void MarkFigureVisitGreeted(long key, Vector3 position) { _figureGreetedEncounters.Add(key); _figureGreetingDwell.Remove(key); _figureGreetingVisitAnchors[key] = (position, false); }
	void ResetFigureGreetingEncounters() { _figureGreetingDwell.Clear(); _figureGreetedEncounters.Clear(); _figurePresentEncounters.Clear(); _figureGreetingVisitAnchors.Clear(); _figureExpiredEncounters.Clear(); Array.Clear(_figureGreetingCooldowns); }
	static bool IsLookingAtFigure(Vector3 feet, float yaw, float pitch, Entity figure) {
		// Horizontally, the figure must lie within roughly 49° of the facing direction, since
		// cos⁻¹ 0.65 ≈ 49.5°.
		Vector3 toBody = figure.Pos - feet; toBody.Y = 0f; float distance = toBody.Length(); if (distance < .03f || Vector3.Dot(toBody / distance, new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw))) < .65f) return false;
		float bottom = float.PositiveInfinity, top = float.NegativeInfinity, footprint = 0f;
		// The height comes from the model boxes, and the radius from the horizontally furthest box
		// corner.
		foreach (var box in figure.Model.Boxes) { bottom = MathF.Min(bottom, box.Min.Y); top = MathF.Max(top, box.Max.Y); float x = MathF.Max(MathF.Abs(box.Min.X), MathF.Abs(box.Max.X)), z = MathF.Max(MathF.Abs(box.Min.Z), MathF.Abs(box.Max.Z)); footprint = MathF.Max(footprint, x * x + z * z); }
		// Eye height is 1.74 m above the feet, and the body's vertical span gets 0.1 m of margin
		// at each end.
		if (!float.IsFinite(bottom) || !float.IsFinite(top)) return false; float eyeY = feet.Y + 1.74f, lowY = figure.Pos.Y + bottom * figure.Scale - .1f - eyeY, highY = figure.Pos.Y + top * figure.Scale + .1f - eyeY;
		float radius = MathF.Sqrt(footprint) * figure.Scale, near = MathF.Max(.03f, distance - radius), far = distance + radius;
		// Each bound uses the nearer or farther edge so the angular span is as wide as possible. A
		// point below eye level looks steepest from the near edge, and a point above looks lowest
		// from the far edge.
		float lower = MathF.Atan2(lowY, lowY < 0 ? near : far), upper = MathF.Atan2(highY, highY < 0 ? far : near);
		// The pitch may fall up to about 5° (0.0873 rad) outside the span.
		return pitch >= lower - .087266464f && pitch <= upper + .087266464f;
	}

	/// <summary>
	/// Positions beyond the fixed buffer's capacity, or ones that fail seeker validation, are
	/// silently dropped.
	/// </summary>
	void CaptureLandActorPlayerObstacles() {
		_landActorPlayerObstacleCount = 0;
		for (int localSlot = 1; localSlot <= Math.Clamp(LocalPlayers, 1, 4); localSlot++) if (IsLocalPlayerActive(localSlot)) addPlayerObstacle(PlayerByIndex(localSlot).Position);
		if (!LanHostActive) return;
		if (_hasFigureInputBatch) { foreach (var seeker in _validatedFigureSeekers) addPlayerObstacle(seeker.Pos); }
		else foreach (NetRemotePlayer peer in RemotePlayers) if (peer.Slot > 0) addPlayerObstacle(peer.Pos);
		void addPlayerObstacle(Vector3 p) { if (_landActorPlayerObstacleCount < _landActorPlayerObstacles.Length && ValidFigureSeeker(p)) _landActorPlayerObstacles[_landActorPlayerObstacleCount++] = p; }
	}

	/// <summary>
	/// Only unfound figures with an entity in the selected series are considered, and the excluded
	/// index is skipped. Returns -1 when none are left.
	/// </summary>
	int NextFigureOnShortRoute(int excludedFigure = -1) {
		static float distance(Vector3 a, Vector3 b) => MathF.Sqrt(HorizontalDistanceSquared(a, b));
		Span<int> route = stackalloc int[FigureCatalog.TotalCount]; int length = 0; ulong remaining = 0;
		var series = FigureCatalog.GetSeries(SelectedFigureSeries);
		for (int i = series.Start; i < series.Start + series.Count; i++)
			if (i != excludedFigure && !IsFigureFoundForLocal(i) && FigureEntity(i) is not null) remaining |= 1UL << i;
		Vector3 from = Player.Position;
		// Builds a greedy nearest-neighbour path, starting from the player and always moving on to
		// the closest remaining figure.
		while (remaining != 0) {
			int best = -1; float bestDistance = float.PositiveInfinity;
			for (int i = series.Start; i < series.Start + series.Count; i++) if ((remaining & (1UL << i)) != 0) {
				float d = HorizontalDistanceSquared(from, FigureEntity(i).Pos);
				if (d < bestDistance) { bestDistance = d; best = i; }
			}
			route[length++] = best; remaining &= ~(1UL << best);
			from = FigureEntity(best).Pos;
		}
		// Refines the open path by reversing the segment i..j whenever that shortens its two
		// boundary edges. Interior edge lengths are symmetric, so they do not change. The loop
		// stops after a pass with no change, or after 12 passes.
		for (int pass = 0; pass < 12; pass++) {
			bool changed = false;
			for (int i = 0; i + 1 < length; i++) for (int j = i + 1; j < length; j++) {
				Vector3 start = i == 0 ? Player.Position : FigureEntity(route[i - 1]).Pos;
				Vector3 a = FigureEntity(route[i]).Pos;
				Vector3 b = FigureEntity(route[j]).Pos;
				float currentLength = distance(start, a), swappedLength = distance(start, b);
				if (j + 1 < length) {
					Vector3 end = FigureEntity(route[j + 1]).Pos;
					currentLength += distance(b, end);
					swappedLength += distance(a, end);
				}
				// The 0.1 m threshold stops float noise from toggling equal-length routes back and
				// forth.
				if (swappedLength + .1f < currentLength) { for (int left = i, right = j; left < right; left++, right--) (route[left], route[right]) = (route[right], route[left]); changed = true; }
			}
			if (!changed) break;
		}
		return length == 0 ? -1 : route[0];
	}

	Vector3 FigureHomePosition(int index) {
		Entity? figure = FigureEntity(index);
		// Falls back from the stored home to the entity position, and then to the computed ideal
		// home.
		Vector3 home = _figureHomes[index] ?? (figure is not null ? figure.Pos : FigureIdealHome(index));
		// A hunt-placed figure that has drifted more than 64 m (64² = 4096) from home is reported
		// where it actually is.
		return figure is not null && HorizontalDistanceSquared(figure.Pos, home) > 4096f && (_figureHuntPlacedMask & (1UL << index)) != 0
			? figure.Pos : home;
	}
	static float HorizontalDistanceSquared(Vector3 a, Vector3 b) { float x = a.X - b.X, z = a.Z - b.Z; return x * x + z * z; }

	Vector3 FigureSeriesOrigin(FigureSeries series) {
		if (series == FigureSeries.Disney) return _figureHuntOrigin;
		// Nijntje shifts 2300 m along X and Cars 2300 m along Z, each toward the world centre, and
		// the result is kept 1100 m from the edges. With origin X 1500 in a wider world, Nijntje's
		// X becomes 3800.
		float xSide = _figureHuntOrigin.X < World.SizeX / 2f ? 2300f : -2300f;
		float zSide = _figureHuntOrigin.Z < World.SizeZ / 2f ? 2300f : -2300f;
		return new Vector3(Math.Clamp(_figureHuntOrigin.X + (series == FigureSeries.Nijntje ? xSide : 0f), 1100f, World.SizeX - 1100f), _figureHuntOrigin.Y,
			Math.Clamp(_figureHuntOrigin.Z + (series == FigureSeries.Cars ? zSide : 0f), 1100f, World.SizeZ - 1100f));
	}
	Vector3 FigureIdealHome(int index) {
		var series = FigureCatalog.GetSeriesForFigure(index); int local = index - series.Start;
		float gridSpacing = series.Series == FigureSeries.Nijntje ? 650f : series.Series == FigureSeries.Cars ? 560f : FigureGridSpacing;
		// Figures sit in a grid four wide, centred on the series origin. With 10 figures there are
		// 3 rows, and local index 6 lands at (0.5, 0) × spacing.
		int rows = (series.Count + 3) / 4;
		float row = (local % 4 - 1.5f) * gridSpacing;
		float column = (local / 4 - (rows - 1) * .5f) * gridSpacing;
		// Seed bit 4 mirrors the grid, and seed % 8 rotates it in 45° steps.
		if ((WorldSeed & (1 << 4)) != 0) row = -row;
		float angle = (uint)WorldSeed % 8u * MathF.PI / 4f; float sine = MathF.Sin(angle), cosine = MathF.Cos(angle);
		return FigureSeriesOrigin(series.Series) + new Vector3(row * cosine + column * sine, 0f, column * cosine - row * sine);
	}
	public string FigureSearchAreaName(int index) {
		if (index < 0 || index >= FiguresTotal) return "";
		var series = FigureCatalog.GetSeriesForFigure(index);
		Vector3 offset = FigureHomePosition(index) - FigureSeriesOrigin(series.Series);
		// Offsets within 100 m of the origin on an axis add no direction. Negative Z reads as
		// north and negative X as west.
		string lateral = offset.Z < -100 ? "noord" : offset.Z > 100f ? "zuid" : ""; string longitudinal = offset.X < -100 ? "west" : offset.X > 100f ? "oost" : "";
		string block = lateral + longitudinal; if (block.Length == 0) block = "rond het kamp";
		// The cell label uses the global index. Index 6 gives letter C (6 % 4 = 2) and number 2 (6
		// / 4 + 1), so "C2".
		return $"zoekgebied {block} · vak {(char)('A' + index % 4)}{index / 4 + 1}";
	}
	Vector3 FigureNavigationPosition(int index) {
		Entity? figure = FigureEntity(index);
		if (_figureTargetRevealed) return figure is not null ? figure.Pos : FigureHomePosition(index);
		Vector3 home = FigureHomePosition(index);
		// An unrevealed target points to the centre of its 128 m cell. A home X of 300 gives 2 ×
		// 128 + 64 = 320.
		return new Vector3(MathF.Floor(home.X / 128f) * 128f + 64f, home.Y, MathF.Floor(home.Z / 128f) * 128f + 64f);
	}
	void StartFigureNavigation(bool visit, int index) {
		// Restarting both cycles shows the arrow and distance straight away.
		_figureSearchArrowCycle = 0; _figureSearchDistanceCycle = 0;
		// Stores the current count so a later increase can be recognised as having found the
		// target.
		_figureTargetEncounterCount = FigureEncounterCountForLocal(index); Entity? figure = FigureEntity(index);
		// The exact position is revealed at once within 40 m (1600 = 40²).
		_figureTargetRevealed = figure is not null && HorizontalDistanceSquared(Player.Position, figure.Pos) <= 1600f;
	}
	void AdvanceFigureHuntNavigation(float dt) {
		// The hunt ends as soon as the followed figure's local encounter count rises above the
		// stored value.
		if (OwnsFigureWaypoint && FigureEncounterCountForLocal(_followFigureIndex) > _figureTargetEncounterCount) { StopFigureHunt(); return; }
		if (!HasFigureTarget) return;
		if (float.IsFinite(dt) && dt > 0f) { _figureSearchArrowCycle = (_figureSearchArrowCycle + dt) % 35f; _figureSearchDistanceCycle = (_figureSearchDistanceCycle + dt) % 30f; }
		if (!_figureTargetRevealed && FigureEntity(_followFigureIndex) is Entity target && HorizontalDistanceSquared(Player.Position, target.Pos) <= 1600f) {
			_figureTargetRevealed = true; FigureCollectionDirty = CollectionDirty = true;
		}
	}
	void InitialiseFigureHunt(Vector3 center) {
		// Setting the version marks the hunt as initialised, so FigureHuntSteps calls this only
		// once.
		_figureHuntVersion = 2;
		_figureHuntOrigin = new Vector3(Math.Clamp(center.X, 1100f, World.SizeX - 1100f), Math.Clamp(center.Y, 0f, World.Height - 1f), Math.Clamp(center.Z, 1100f, World.SizeZ - 1100f));
	}
	int EnsureFigureHuntEntities(Vector3 center) { int created = 0; foreach (int nextCreated in FigureHuntSteps(center)) created = nextCreated; return created; }
	/// <summary>
	/// Each intermediate yield returns the running creation count, so callers can spread placement
	/// over several frames.
	/// </summary>
	IEnumerable<int> FigureHuntSteps(Vector3 center) {
		if (_figureHuntVersion == 0) InitialiseFigureHunt(center);
		int created = 0;
		for (int index = 0; index < FiguresTotal; index++) {
			if (index > 0 && index % 12 == 0) yield return created;
			Entity? existing = FigureEntity(index);
			// Found figures keep the spot where they were found and are never moved again by
			// placement.
			if (existing is not null && IsFigureFound(index)) { _figureHomes[index] ??= existing.Pos; _figureHuntPlacedMask |= 1UL << index; }
			if (existing is not null && (_figureHuntPlacedMask & (1UL << index)) != 0) {
				// Placed figures near seekers are re-landed, within a small search radius, if
				// their current pose has become unsafe.
				if (IsFigureActiveNearSeekers(existing)) {
					EnsureFigureTerrain(existing.Pos);
					if (!existing.IsGroundPoseSafe(World, existing.Pos, existing.Yaw, 4) && TryFindFigureFloor(existing, existing.Pos.X, existing.Pos.Z, 6, existing.Pos, out Vector3 landed, 0f, existing.Pos.Y)) { existing.Pos = landed; _figureHomes[index] = landed; FigureCollectionDirty = CollectionDirty = true; }
				}
				continue;
			}
			bool createdFigure = existing is null; Entity? figure = existing ?? new Entity(new Vector3(), Models.WorldFigures[index], WorldSeed + 41003 + index * 997, false);
			if (TryPlaceFigureInSearchArea(index, figure, out Vector3 target)) {
				figure.Pos = target;
				_figureHomes[index] = target;
				_figureHuntPlacedMask |= 1UL << index;
				FigureCollectionDirty = CollectionDirty = true;
			} else if (createdFigure) {
				// A new figure that fits nowhere in its search area falls back to floor near the
				// centre, then near spawn. If both fail, it is skipped and is not added to the
				// world.
				if (!TryFindFigureFloor(figure, center.X, center.Z, 24, center, out target, 18f) &&
					!TryFindFigureFloor(figure, SpawnPos.X, SpawnPos.Z, 24, SpawnPos, out target, 18f)) continue;
				figure.Pos = target;
				_figureHomes[index] = target;
			} else _figureHomes[index] ??= figure.Pos;
			if (!createdFigure) continue;
			while (_nextEntityNetworkId <= 0 || Entities.Exists(e => e is not null && e.NetworkId == _nextEntityNetworkId)) _nextEntityNetworkId++;
			figure.NetworkId = _nextEntityNetworkId++; Entities.Add(figure); created++;
		}
		if (created > 0) FigureCollectionDirty = true;
		// The final yield is the total number created, which EnsureFigureHuntEntities returns.
		yield return created;
	}
}
