using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
	/// <summary>
	/// Advances every local human player with independent player-local input snapshots. Remote
	/// room peers are simulated authoritatively by TypeScript and arrive as networked actors.
	/// </summary>
	public void AdvancePlayers(
		IReadOnlyDictionary<int, BrowserInput> inputs,
		float deltaSeconds)
	{
		RequireEngine();
		inputs ??= new Dictionary<int, BrowserInput>();
		long started = Stopwatch.GetTimestamp();
		World world = _engine.World;
		// Owner/peer mode may keep the default singleplayer world. The gross load-work measurement describes only
		// generation uploaded through this advance, not idle worlds already loaded by earlier reset/startup calls.
		double workBefore = world.TotalColumnLoadMilliseconds;
		StreamDiagnosticStart streamDiagnostic = BeginStreamDiagnostics();
		float dt = BoundedElapsed(deltaSeconds);
		_uiClock += dt;
		// The array is indexed by player number 1 to 4, and slot 0 is never used. Inactive players
		// keep a frame that is empty apart from HotbarSet = -1.
		FrameInput[] frames = new FrameInput[5];
		for (int p = 1; p <= 4; p++)
		{
			frames[p].HotbarSet = -1;
			if (!_engine.IsLocalPlayerActive(p)) continue;
			// A player with no input entry still gets a frame built from an empty input, so queued
			// physical input and menu handling run for that player.
			BrowserInput input = inputs.GetValueOrDefault(p) ?? new BrowserInput { DeltaSeconds = dt };
			// The lambda captures a copy of the loop variable for each player.
			int local = p;
			frames[p] = ForLocalUi(p, () =>
			{
				ApplyActions(input.Actions, local);
				if (input.CloseMenu)
				{
					CloseMenus(_engine);
					_browserMenu = "";
				}
				bool paused = input.Paused;
				if (!paused) ApplyStorageAction(input, local);
				// While paused or while an overlay is open, every movement and action field stays
				// at its default and InputSuspended is set; only queued physical input is merged,
				// and it is told that input is not live.
				bool ui = paused || _engine.AnyOverlayOpen;
				var c = new FrameInput { HotbarSet = -1, InputSuspended = ui };
				if (!ui)
				{
					c.MoveF = Bounded(input.MoveF);
					c.MoveS = Bounded(input.MoveS);
					c.Throttle = Bounded(input.Throttle);
					// Look deltas are bounded to 0.75 per frame, not to the default bound used for
					// movement, so one large pointer jump cannot spin the camera.
					c.LookYaw = Bounded(input.LookYaw, .75f);
					c.LookPitch = Bounded(input.LookPitch, .75f);
					c.Jump = input.Jump; c.Crouch = input.Crouch; c.Sprint = input.Sprint; c.ToggleFly = input.ToggleFly;
					c.Break = input.Break;
					// A place request for a hotbar slot whose item is unavailable is dropped; a
					// negative index means no slot was named and is allowed through.
					c.Place = input.Place && (input.HotbarIndex < 0 || Available(input.HotbarIndex));
					// Pick applies only when neither place nor break is pressed in the same frame.
					c.Pick = input.Pick && !input.Place && !input.Break;
					c.BuildUndo = input.Undo;
					c.MountToggle = input.Mount;
					c.CycleCameraView = input.CameraView;
					c.BuildRotate = input.RotateBuild;
					c.RocketDestinationSelect = ValidRocketDestinationSelection(input.RocketDestinationSelect)
						? input.RocketDestinationSelect : default;
					c.RocketTravelConfirm = input.RocketTravelConfirm;
					ApplyBuildingSelectionInput(ref c, input, _engine.HotbarIndex);
					if (local == 1)
					{
						ApplyExtraInput(ref c, input);
						// In a shared room, player 1's warp home goes through the action path and
						// is then cleared, so the engine's own warp handling does not run it a
						// second time.
						if (SharedRoom && c.WarpHome)
						{
							ExecuteAction(new BrowserAction { Command = BrowserCommand.WarpHome }, local);
							c.WarpHome = false;
						}
					}
					else ApplySecondaryEdges(input, local);
					ApplyFigureKey(input, local);
					PrepareBrowserWorldUse(ref c, local);
				}
				MergeQueuedBrowserPhysicalInput(local, ref c, !ui);
				return c;
			});
		}
		// Browser controls are absolute versions of per-frame bindings; hold them across every
		// substep. Continuing motion supersedes transient edges, each of which is consumed once.
		MenuState menus = ReadMenus();
		CloseMenus(_engine);
		int steps = SimulationSteps(dt);
		// Splitting keeps every substep at or below MaximumSimulationStepSeconds; 0.05 s against a
		// 0.02 s cap gives 3 steps of about 0.0167 s each, and a zero delta still runs one step of
		// length zero.
		float step = dt / steps;
		for (int loop = 0; loop < steps; loop++)
		{
			_engine.SelectedCraftedId = _localMenus.GetValueOrDefault(1)?.Crafted ?? -1;
			WithBrowserDisplay(1, () => WithBrowserFrameMotion(1, () =>
			{
				_engine.Update(frames[1], step);
				return true;
			}));
			// An overlay, chat or diary opened during player 1's update belongs to player 1: it is
			// stored in that player's menu state and closed on the engine, so the next player's
			// update does not see it.
			if (_engine.AnyOverlayOpen || _engine.ChatOpen || _engine.DiaryOpen)
			{
				_localMenus[1] = ReadMenus(); CloseMenus(_engine);
				// Input is cleared for the rest of this advance once a menu opens, so held
				// movement does not keep driving the player behind the menu.
				frames[1] = new FrameInput { HotbarSet = -1 };
			}
			NormalizeCraftedMenu(1);
			for (int p = 2; p <= 4; p++)
			{
				if (!_engine.IsLocalPlayerActive(p)) continue;
				UpdateLocalInput(p, frames[p], step);
				if (_engine.AnyOverlayOpen || _engine.ChatOpen || _engine.DiaryOpen)
				{
					_localMenus[p] = ReadMenus(); CloseMenus(_engine);
					frames[p] = new FrameInput { HotbarSet = -1 };
				}
				NormalizeCraftedMenu(p);
				_engine.AdvanceLocalUiNavigation(p, step);
			}
			// After the first substep only held movement, jump, crouch and sprint carry forward,
			// so a break, place or menu edge fires once per advance, not once per substep.
			for (int p = 1; p <= 4; p++)
				frames[p] = ContinuingInput(frames[p]);
		}
		// This restores the menu state saved before the substeps; menus opened during them were
		// already moved into the per-player menu store.
		ApplyMenus(menus);
		_paused = false;
		AdvanceBrowserBackups(dt);
		_lastAdvanceMilliseconds = ElapsedMilliseconds(started);
		// Load time is measured as a difference across this call and floored at zero, so work done
		// by earlier resets is not counted here.
		_lastAdvanceLoadMilliseconds = Math.Max(0, world.TotalColumnLoadMilliseconds - workBefore);
		FinishStreamDiagnostics(streamDiagnostic);
	}

	void ApplySecondaryEdges(BrowserInput i, int local)
	{
		void ApplyEdge(bool edge, BrowserCommand command)
		{ if (edge) ExecuteAction(new() { Command = command }, local); }
		ApplyEdge(i.Craft, BrowserCommand.OpenMenu); if (i.Craft) OpenBrowserMenu("craft");
		ApplyEdge(i.Tame, BrowserCommand.Tame); ApplyEdge(i.Untame, BrowserCommand.Untame);
		ApplyEdge(i.Whistle, BrowserCommand.Whistle); ApplyEdge(i.ShooFriends, BrowserCommand.ShooFriends);
		ApplyEdge(i.Snowball, BrowserCommand.Snowball); ApplyEdge(i.Party, BrowserCommand.Party);
		ApplyEdge(i.Fish, BrowserCommand.Fish); ApplyEdge(i.Sleep, BrowserCommand.Sleep);
		ApplyEdge(i.WarpHome, BrowserCommand.WarpHome); ApplyEdge(i.Paint, BrowserCommand.Paint);
	}

	void UpdateLocalInput(int local, FrameInput input, float dt)
	{
		WithBrowserDisplay(local, () => WithBrowserFrameMotion(local, () =>
		{
			// Each browser keyboard sees its own local 1-9 state; RunLocalPlayerFrame publishes
			// it to the shared simulation only around that actor's use action.
			_engine.RunLocalPlayerFrame(local, input, dt,
				_localMenus.GetValueOrDefault(local)?.Crafted ?? -1);
			return true;
		}));
	}

	T WithBrowserFrameMotion<T>(int local, Func<T> action)
	{
		ValteTor.Core.Simulation e = _engine;
		bool saved = e.ReducedMotion;
		// Preference 8 is this player's reduced-motion setting; players with no menu state keep
		// the engine's current value.
		e.ReducedMotion = _localMenus.TryGetValue(local, out MenuState? state) ? state.Preferences[8] : saved;
		// The preference is restored only if the engine was not replaced during the action;
		// otherwise a stale value would be written onto the new engine.
		try { return action(); } finally { if (ReferenceEquals(e, _engine)) e.ReducedMotion = saved; }
	}

	void NormalizeCraftedMenu(int local)
	{
		// A selected crafted item is cleared once the shared inventory holds none of it; the
		// cached UI is then invalidated so the change is shown.
		if (_localMenus.TryGetValue(local, out MenuState state) && state.Crafted >= 0 &&
			_engine.Inventory.GetValueOrDefault(state.Crafted) <= 0)
		{
			_localMenus[local] = state with { Crafted = -1 };
			InvalidateBrowserUi();
		}
	}

	/// <summary>
	/// Selects the exact number of dirty chunk/slice records for this actor's camera scene. External servers
	/// pass remote LocalSlot values; owner/peer mode lets each admitted guest keep an independent cache. The
	/// finite caches mirror renderer visibility rather than adding a farther simulation-distance band.
	/// </summary>
	public List<BrowserChunkMesh> DrainChunksForLocal(int localSlot, int maxCount = 2)
	{
		RequireEngine();
		// Outside a shared room, slot 1 uses the owner's main chunk cache; every other slot gets
		// its own cache of sent chunk versions, created on first use.
		if (!SharedRoom && localSlot == 1) return DrainChunks(maxCount);
		if (!_localSentChunks.TryGetValue(localSlot, out var cache))
			_localSentChunks.Add(localSlot, cache = new Dictionary<long, long>());
		return ForLocalUi(localSlot, () => DrainChunksWithCache(maxCount, cache));
	}

	/// <summary>Clears only one guest's cache; an owner's own renderer can join without rebuilding other actors.</summary>
	public void ResetLocalRendering(int localSlot)
	{
		if (localSlot is < 1 or > 4)
			throw new ArgumentOutOfRangeException(nameof(localSlot));
		_localSentChunks.Remove(localSlot);
		foreach (PlanetaryVisualCapture capture in _planetaryCaptures.Values)
			capture.ResetViewer(localSlot);
		// Slot 1 also owns the main sent-chunk cache, so resetting it forces every chunk to be
		// sent again.
		if (localSlot == 1) _sentChunks.Clear();
	}

	/// <summary>Renderer-facing semantic vehicle identity. Browser input itself stays ordinary movement.</summary>
	string VehicleForLocal(int local)
	{
		ValteTor.Core.Simulation engine = _engine;
		if (engine.Planetary?.Actor(local).Mounted == true) return "rocket";
		if (engine.IsThemeParkRider(local)) return "coaster";
		if (engine.FigureCarForLocal(local) >= 0) return "car";
		if (engine.OnTownRideFor(local)) return "town-ride";
		if (engine.InTownVehicleFor(local))
		{
			bool flying = false;
			if (engine.World.IsFlyingRealTownVehicle(local, out flying))
				return engine.World.IsRealTownHelicopter(local) ? "town-helicopter" : "town-plane";
			if (engine.World.IsRidingRealTownHorse(local)) return "town-horse";
			if (engine.World.IsSailingRealTownVehicle(local)) return "town-boat";
			return "town-car";
		}
		// Player 1 is checked through the engine's single-player vehicle flags, and other players
		// through the split-driver slot of each vehicle; the first match wins, and an empty string
		// means on foot.
		return (local == 1 ? engine.InTrain : engine.TrainSplitDriver == local) ? "train"
			: (local == 1 ? engine.InBoat : engine.BoatSplitDriver == local) ? "boat"
			: (local == 1 ? engine.InAirplane : engine.PlaneSplitDriver == local) ? "airplane"
			: (local == 1 ? engine.InHelicopter : engine.HeliSplitDriver == local) ? "helicopter"
			: (local == 1 ? engine.InRocket : engine.RocketSplitDriver == local) ? "rocket"
			: (local == 1 ? engine.InBalloon : engine.BalloonSplitDriver == local) ? "balloon" : "";
	}

	/// <summary>Debug helper: selects a map destination, issues its server warp, and rebuilds rendering.</summary>
	public bool DebugTravel(string area)
	{
		RequireEngine();
		if (SharedRoom || !_engine.TryTravelToWorldMapArea(1, area)) return false;
		_physicalMapGoals[1] = null;
		ResetLocalRendering(1);
		return true;
	}

	/// <summary>Finite automated-test clock setup. Zero hold leaves normal browser time untouched.</summary>
	public bool DebugSetTime(float day, int season, bool hold)
	{
		RequireEngine();
		if (SharedRoom || !float.IsFinite(day) || day < 0 || day >= 1) return false;
		WorldTime time = _engine.Time;
		time.Day = day;
		if (season is >= 0 and <= 3)
			time.SeasonClock = (season + .5f) * MathF.Max(1, time.SeasonLength);
		if (hold) time.SpeedMul = 0;
		_engine.SettingsDirty = true;
		return true;
	}

	public bool DebugSetWeather(int kind)
	{
		RequireEngine();
		if (SharedRoom || kind is < 0 or > 3) return false;
		_engine.WeatherSel = kind;
		_engine.Weather.ForceState((Weather.Kind)kind);
		_engine.Weather.Locked = true;
		_engine.SettingsDirty = true;
		return true;
	}

	public bool DebugSetFlying(bool flying)
	{
		RequireEngine();
		if (SharedRoom) return false;
		_engine.Player.Flying = flying;
		return true;
	}

	public bool DebugBoardVehicle(int building, int vehicle, bool place, Vector3 at, float yaw)
	{
		RequireEngine();
		return !SharedRoom && _engine.DebugBoardTownVehicle(building, vehicle) && (!place || _engine.DebugPlaceTownVehicle(at + new Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ), yaw));
	}

	/// <summary>Finite automated-test lens control; real City Builder preserves angle while its own wheel controls altitude.</summary>
	public bool DebugCityLens(float degrees)
	{
		RequireEngine();
		Simulation.CityBuilderState session = _engine.CityBuilder;
		if (SharedRoom || session == null || !session.Engaged || !float.IsFinite(degrees)) return false;
		session.Camera.SetBirdFov(degrees);
		return true;
	}

	/// <summary>Finite automated-test builder helper. The input model is canonical, so the source build byte-matches a stock lift destination.</summary>
	public bool DebugPlaceBeside(string model, string beside)
	{
		RequireEngine();
		Vector3 min = default, max = default;
		if (SharedRoom || !World.TryGetRealTownModelBounds(model, out min, out max)) return false;
		World world = _engine.World;
		World.PlacedTownSet source = world.PlacedTownSets.FirstOrDefault(set => set.Model == beside);
		if (source.Model == null) return false;
		int slot = 0;
		for (HashSet<int> used = world.PlacedTownSets.Select(set => set.Slot).ToHashSet(); used.Contains(slot); slot++) { }
		world.LoadPlacedTownSet(new World.PlacedTownSet(slot, model, source.Position, source.QuarterTurns));
		// The lowest free slot number is used, so a set whose slot is already taken is never
		// overwritten; with slots {0,1,3} in use the new set gets slot 2.
		return true;
	}

	/// <summary>Finite automated-test avatar/environment placement. Coordinates are local to the compact town preview; hooking/POIs are unchanged.</summary>
	public bool DebugCityCamera(float x, float z, float zoom, float yaw, float tilt)
	{
		RequireEngine();
		Simulation.CityBuilderState session = _engine.CityBuilder;
		if (SharedRoom || session == null || !session.Engaged ||
			!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(zoom) || !float.IsFinite(yaw) || !float.IsFinite(tilt))
			return false;
		CityCamera camera = session.Camera;
		camera.JumpFocus(new(x + BrickRealTownPlan.OriginX, camera.Focus.Y, z + BrickRealTownPlan.OriginZ));
		camera.SetZoomTarget(zoom);
		// IEEERemainder wraps the yaw difference into the range -π to π, so the camera orbits the
		// short way to reach the target yaw.
		camera.Orbit(MathF.IEEERemainder(yaw - camera.Yaw, 2 * MathF.PI), tilt - camera.Tilt);
		return true;
	}

	/// <summary>Finite test read-back in invariant units; never part of normal gameplay serialization.</summary>
	public string DebugTestState()
	{
		RequireEngine();
		Simulation engine = _engine; World world = engine.World; var culture = System.Globalization.CultureInfo.InvariantCulture;
		string N(float value) => value.ToString("0.####", culture);
		Vector3 p = engine.Player.Position; Camera camera = engine.Camera;
		var state = new System.Text.StringBuilder("{")
			.Append("\"x\":").Append(N(p.X - BrickRealTownPlan.OriginX))
			.Append(",\"y\":").Append(N(p.Y - 41))
			.Append(",\"z\":").Append(N(p.Z - BrickRealTownPlan.OriginZ))
			.Append(",\"yaw\":").Append(N(camera.Yaw)).Append(",\"pitch\":").Append(N(camera.Pitch))
			.Append(",\"day\":").Append(N(engine.Time.Day)).Append(",\"season\":").Append((int)engine.Time.SeasonNow)
			.Append(",\"weather\":").Append((int)engine.Weather.State).Append(",\"flying\":").Append(engine.Player.Flying ? "true" : "false")
			.Append(",\"seed\":").Append(world.Seed.ToString(culture))
			.Append(",\"edition\":\"").Append(engine.Edition == WorldEdition.Parts ? "parts" : engine.Edition == WorldEdition.Brick ? "brick" : "classic").Append('"')
			.Append(",\"layout\":").Append(world.PartsLayoutVersion.ToString(culture))
			.Append(",\"template\":\"").Append(world.CustomLandscape && world.Landscape != null ? CityLandscape.TemplateName(world.Landscape.Template) : "").Append('"')
			.Append(",\"shared\":").Append(SharedRoom ? "true" : "false");
		Vector3 vehicle = default;
		float yaw = 0, extraA = 0, extraB = 0;
		if (world.PartWorld != null && world.TryGetDrivenRealTownVehicle(1, out vehicle, out yaw, out extraA, out extraB))
		{
			int building = -1, stock = -1;
			foreach (World.RealTownCar car in world.RealTownCars)
				if (car.Position == vehicle) { building = car.Building; stock = car.Vehicle; break; }
			state.Append(",\"vehicle\":{\"building\":").Append(building.ToString(culture)).Append(",\"vehicle\":").Append(stock.ToString(culture))
				.Append(",\"x\":").Append(N(vehicle.X - BrickRealTownPlan.OriginX)).Append(",\"y\":").Append(N(vehicle.Y))
				.Append(",\"z\":").Append(N(vehicle.Z - BrickRealTownPlan.OriginZ)).Append(",\"yaw\":").Append(N(yaw)).Append('}');
		}
		Simulation.CityBuilderState city = engine.CityBuilder;
		if (city != null && city.Engaged && city.Open)
		{
			CityCamera cityCamera = city.Camera;
			state.Append(",\"city\":{\"x\":").Append(N(cityCamera.Focus.X - BrickRealTownPlan.OriginX))
				.Append(",\"z\":").Append(N(cityCamera.Focus.Z - BrickRealTownPlan.OriginZ))
				.Append(",\"zoom\":").Append(N(cityCamera.ZoomTarget)).Append(",\"yaw\":").Append(N(cityCamera.Yaw)).Append(",\"tilt\":").Append(N(cityCamera.Tilt)).Append('}');
		}
		return state.Append('}').ToString();
	}

	/// <summary>VM timestamps may be delayed; cap a hidden/background frame before simulating it.</summary>
	static float BoundedElapsed(float seconds) => float.IsFinite(seconds)
		? Math.Clamp(seconds, 0, MaximumElapsedSeconds) : 0;

	/// <summary>Preserve the native simulation's fixed-size motion invariants at browser frame rates.</summary>
	static int SimulationSteps(float seconds) => Math.Max(1, (int)Math.Ceiling(
		seconds / MaximumSimulationStepSeconds));

	// Booleans consume each physical key edge once. A guest's packet may aggregate several network frames;
	// a local player's retained frame likewise owns every successive browser substep until the next packet
	// replaces it, preventing edge release before its consumer.
	static FrameInput ContinuingInput(in FrameInput input) => new()
	{
		HotbarSet = -1, MoveF = input.MoveF, MoveS = input.MoveS, Throttle = input.Throttle,
		Jump = input.Jump, Crouch = input.Crouch, Sprint = input.Sprint, InputSuspended = input.InputSuspended,
	};

	BrowserTownSet[] CaptureTownSetAssets() => _engine.Edition != WorldEdition.Parts ? Array.Empty<BrowserTownSet>()
		: BrickRealTownSetCatalog.All.Select(s => new BrowserTownSet(s.Model, s.Name, s.SetNumber, s.Year, s.Group)).ToArray();

	BrowserTownSetSelection? CaptureTownSetSelection(int local)
	{
		RealTownSetSelection s = _engine.SelectedTownSet(local);
		return s.Model == null ? null
			: new BrowserTownSetSelection(s.Model, s.Name, s.SetNumber, s.Year, s.QuarterTurns);
	}

	/// <summary>Reads the same target City Setup shows, including its occupied-bounds rejection reason.</summary>
	BrowserTownSetTarget? CaptureTownSetTarget(int local)
	{
		if (_engine.SelectedTownSet(local).Model == null) return null;
		RealTownSetTarget target = _engine.GetTownSetTarget(local);
		return new BrowserTownSetTarget(target.Valid, Point(target.Position), target.Reason,
			target.QuarterTurns, Point(target.Min), Point(target.Max));
	}

	/// <summary>Gameplay state invalidation clears the small stable-actor snapshot cache.</summary>
	void InvalidateBrowserUi() => Array.Clear(_uiSnapshots);

	BrowserUi CaptureUi(int local)
	{
		BrowserUi? cached = _uiSnapshots[local];
		string menu = CurrentBrowserMenu();
		// The mask of active players sits in the low four bits and the player count above them, so
		// a change in either one invalidates the cache.
		int actors = _engine.ActiveLocalPlayerMask | (_engine.LocalPlayers << 4);
		// A cached snapshot is reused only while the menu, craft version, player set and every
		// game revision still match, and for no more than 0.2 s of UI clock.
		if (cached != null && cached.Menu == menu && _uiSnapshotVersions[local] == _engine.LastCraftVersion &&
			_uiSnapshotActors[local] == actors &&
			(cached.Chess?.Revision ?? 0) == (_engine.ChessBoard == null ? 0 : _engine.ChessRevision) &&
			(cached.Chess?.Focus ?? -1) == _engine.ChessFocusForLocal(local) &&
			cached.Arcade?.HitRevision == _engine.Arcade?.HitRevision &&
			cached.Arcade?.PickupRevision == _engine.Arcade?.PickupRevision &&
			(cached.BoardGame?.Revision ?? 0) == (_engine.BoardGameActive ? _engine.BoardGameRevision : 0) &&
			(cached.GardenGame is null) == (_engine.GardenRound is null) &&
			(cached.GardenGame?.Revision ?? 0) == (_engine.GardenRound?.Revision ?? 0) &&
			_uiClock - _uiSnapshotTimes[local] < .2f) return cached;
		// Creature books turn over slowly, while the item store's rotating window changes every
		// 20 seconds.  Reuse that full cold scan amid churn; cheap live fields are still rebuilt above.
		bool heavyFresh = cached != null && string.IsNullOrEmpty(menu) && _uiClock - _uiHeavyTimes[local] < 2f &&
			_uiSnapshotVersions[local] == _engine.LastCraftVersion;
		BrowserUi result = BuildUiWithCachedBooks(
			local, heavyFresh ? cached : null);
		if (!heavyFresh) _uiHeavyTimes[local] = _uiClock;
		_uiSnapshots[local] = result; _uiSnapshotTimes[local] = _uiClock; _uiSnapshotVersions[local] = _engine.LastCraftVersion;
		_uiSnapshotActors[local] = actors;
		return result;
	}

	BrowserUi BuildUi(int local) => BuildUiWithCachedBooks(local, null);
}
