/*
 * Turns the running simulation into browser snapshot records and turns browser input into
 * simulation input. The snapshots cover guidebook animals, board game and chess state, the brick
 * set gallery, part and prefab picks and targets, and city water and terrain. The board game and
 * brick set captures keep their last result in session fields and reuse it. The board game result
 * is reused while the simulation and its board revision are unchanged; the brick sets are reused
 * for 0.2 seconds of UI clock. Part previews are cached per part and colour, and that cache is
 * cleared when the atlas edition changes. City water maps send their cells only when a map id
 * changes, and terrain samples are recentred on a camera origin through the planetary runtime.
 */
namespace ValteTor.Common.Browser;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;

/// <summary>Browser-clock session around the deterministic C# simulation.</summary>
public sealed partial class BrowserGameSession {
	/// <summary>
	/// Builds one entry per wildlife model, in model order, using the loop index as the entry id;
	/// editions without ordinary animals get an empty array.
	/// </summary>
	BrowserAnimal[] CaptureAnimals() {
		var sim = _engine!;
		if (!sim.EditionRules.AllowOrdinaryAnimals) return Array.Empty<BrowserAnimal>();
		var companions = AnimalBookCompanions();
		// Maps an animal name to the first placeable registry index that carries it, since TryAdd
		// ignores later duplicates; names with no placeable get -1.
		var billboardIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
		for (int i = 0; i < PlaceableRegistry.All.Count; i++) {
			var placeable = PlaceableRegistry.All[i];
			if (placeable.IsAnimal && placeable.AnimalModel!.Name is { } animalName) billboardIndexes.TryAdd(animalName, i);
		}
		var models = Models.WildlifeAnimals;
		var animals = new BrowserAnimal[models.Count];
		for (int i = 0; i < models.Count; i++) {
			var model = models[i];
			// Without a tamed companion the tuple stays default (Tame 0, Earliest null), so the
			// entry reports bond level -1 and an empty pet name.
			companions.TryGetValue(model.Name, out var companion);
			var companionEntity = companion.Earliest;
			// Any behaviour not listed falls back to "Loopt rond".
			var status = model.Behavior switch {
				Behavior.Fly => "Vliegt rond",
				Behavior.Swim => "Zwemt in water",
				Behavior.Climb => "Klimt",
				Behavior.Dig => "Graaft",
				Behavior.Hop => "Huppelt",
				_ => "Loopt rond"
			};
			animals[i] = new BrowserAnimal(i, model.Name, model.Name,
				sim.Encountered.Contains(model.Name), Models.HabitatOf(model).ToString().ToLowerInvariant(),
				status, companion.Tame, companionEntity is null ? -1 : companion.BondLevel,
				companionEntity is null ? "" : sim.GetPetName(companionEntity),
				AnimalBookHint(model.Name), billboardIndexes.GetValueOrDefault(model.Name, -1));
		}
		return animals;
	}

	/// <summary>
	/// Groups tamed entities by model name into a count, the entity with the highest friendship
	/// level, and that level; entities whose model has no name are skipped. Because the comparison
	/// is strict, ties keep the entity seen first: levels 2, 3, 3 give count 3, the second entity
	/// and level 3.
	/// </summary>
	Dictionary<string, (int Tame, Entity? Earliest, int BondLevel)> AnimalBookCompanions() {
		var sim = _engine!;
		var result = new Dictionary<string, (int Tame, Entity? Earliest, int BondLevel)>(StringComparer.Ordinal);
		foreach (var entity in sim.Entities) {
			if (!entity.Tamed) continue;
			var name = entity.Model.Name;
			if (name is null) continue;
			int bondLevel = sim.PetFriendshipLevel(entity);
			if (result.TryGetValue(name, out var current)) {
				result[name] = (current.Tame + 1, bondLevel > current.BondLevel ? entity : current.Earliest,
					Math.Max(bondLevel, current.BondLevel));
			} else result.Add(name, (1, entity, bondLevel));
		}
		return result;
	}

	/// <summary>
	/// Returns the cached array untouched; its only effect is the GetPetName call for each wildlife
	/// model that has a companion. Earliest is non-null there because every dictionary entry is
	/// created with an entity.
	/// </summary>
	BrowserAnimal[] KeepAnimalBookNames(BrowserAnimal[] cached) {
		var sim = this._engine!;
		if (!sim.EditionRules.AllowOrdinaryAnimals) return cached;
		var companions = AnimalBookCompanions();
		foreach (var model in Models.WildlifeAnimals) {
			if (!companions.TryGetValue(model.Name, out var companion)) continue;
			sim.GetPetName(companion.Earliest!); // stores the generated name if it has not been named yet
		}
		return cached;
	}

	/// <summary>The guidebook's last line — where the creature lives and how to meet it.</summary>
	static string AnimalBookHint(string name) => name switch {
		"Kat" => "in grasvelden, overdag",
		"Hond" => "in grasvelden, blaft 's nachts",
		"Konijn" => "in struiken, hupt rond",
		"Schaap" => "geeft wol als getemd",
		"Kip" => "legt eieren als dichtbij",
		"Vos" => "in bossen, geeft cadeaus als getemd",
		"Wolf" => "huilt naar de maan in de nacht",
		"Egel" => "in TallGrass, verstopt zich",
		"Eekhoorn" => "klimt in bomen, dropt nootjes",
		"Geit" => "op grasvelden",
		"Pinguin" => "op sneeuw, in winter",
		"Vogel" => "vliegt vrij, V-formatie bij dageraad",
		"Vis" => "in water, springt af en toe",
		"Vlinder" => "in lente & zomer, rond bloemen",
		"Bij" => "in zomer, rond bloemen, geeft honing",
		"Schildpad" => "loopt langzaam, laat tracks na",
		"Zeester" => "in water",
		_ => ""
	};

	/// <summary>
	/// Returns null when no board game runs, and returns the previous record when it came from this
	/// simulation at the same board revision. Draughts copies 100 cells and any other kind copies
	/// 42.
	/// </summary>
	BrowserBoardGameState? CaptureBoardGameState(Simulation sim) {
		if (!sim.BoardGameActive) return null;
		if (ReferenceEquals(_boardStateWorld, sim) && _boardState?.Revision == sim.BoardGameRevision) return _boardState;
		bool draughts = sim.BoardGameKind == BoardGameKind.Draughts;
		var cells = new int[draughts ? 100 : 42];
		for (int i = 0; i < cells.Length; i++) cells[i] = draughts ? sim.Draughts.Cells[i] : sim.FourInRow.Cells[i];
		var targets = new int[sim.BoardGameLegalTargets.Count];
		for (int i = 0; i < targets.Length; i++) targets[i] = sim.BoardGameLegalTargets[i];
		// Stored before returning so that the next call's reference check compares against this
		// simulation.
		_boardStateWorld = sim;
		return _boardState = new BrowserBoardGameState(draughts ? "draughts" : "four-in-row", cells, sim.BoardGameCursor,
			sim.BoardGameSelection, targets, sim.BoardGameHumanTurn, sim.BoardGameWinner, sim.BoardGameThinking,
			sim.BoardGameRevision, sim.BoardGameProgress, sim.BoardGameInstruction);
	}

	/// <summary>
	/// Not cached, so it is rebuilt on every call; null when there is no chess board, and in-flight
	/// glides are reported only as a yes/no flag.
	/// </summary>
	BrowserChessState? CaptureChessState(Simulation sim, int local) {
		var board = sim.ChessBoard;
		if (board is null) return null;
		var squares = new int[64];
		for (int square = 0; square < 64; square++) squares[square] = sim.ChessDisplayPiece(square);
		var targets = new int[sim.ChessLegalTargets.Count];
		for (int i = 0; i < targets.Length; i++) targets[i] = sim.ChessLegalTargets[i];
		return new(squares, sim.ChessFocusForLocal(local), sim.ChessHeldFrom, targets, sim.LifeSizeChessActive,
			sim.ChessLocalToMove(local), sim.ChessThinking, sim.ChessPromotionPending, board.Winner,
			board.Ending.ToString(), board.InCheck, board.WhiteTurn, sim.ChessGlides.Count > 0,
			sim.ChessRevision, board.FullMoves);
	}

	/// <summary>
	/// The set list is fetched before the 0.2-second cache check, so editions without brick parts
	/// return early but others always pay for the lookup.
	/// </summary>
	BrowserBrickSet[] CaptureBrickSets(Simulation sim) {
		// Ordinary editions have no brick SETS. The persisted layer version says which set
		// gallery this save unlocked; earlier versions keep their collection intact but
		// remain locked so no new optional building is granted by loading an old save.
		if (!WorldEditions.UsesBrickParts(sim.Edition)) return Array.Empty<BrowserBrickSet>();
		var sets = BrickWorldSets.ForGuide(sim.Edition, sim.PartsLayoutVersion);
		if (ReferenceEquals(sim, _brickSetsSimulation) && _uiClock - _brickSetsAt < 0.2f) return _brickSets;
		_brickSetsAt = _uiClock;
		// An in-place update is only possible for the same simulation with the same set count.
		// Unchanged sets are skipped, and the cached array is cloned before the first change. When
		// nothing changed, the same array instance is returned, and an array handed out earlier is
		// never mutated.
		bool updateInPlace = ReferenceEquals(sim, _brickSetsSimulation) && _brickSets.Length == sets.Count;
		var result = updateInPlace ? _brickSets : new BrowserBrickSet[sets.Count];
		for (int i = 0; i < sets.Count; i++) {
			var set = sets[i];
			bool completed = sim.BrickSetCompleted(set.Id);
			var status = sim.BrickActivityStatus(set.Id) ?? "";
			if (updateInPlace && _brickSets[i].Completed == completed && _brickSets[i].Status == status) continue;
			if (result == _brickSets) result = (BrowserBrickSet[])_brickSets.Clone();
			// WalkIn, Iconic and ReleaseYear are computed only for new records; in-place updates
			// copy them and change only Completed and Status. The thresholds stack: at layout
			// version 5, a set found in the iconic plan is both WalkIn and Iconic.
			var record = updateInPlace
				? _brickSets[i] with {
					Completed = completed,
					Status = status
				}
				: new BrowserBrickSet(set.Id, set.Name, set.SetNumber, completed, set.Instruction, set.SourceUrl) {
					Status = status,
					WalkIn = (sim.PartsLayoutVersion >= 4
							&& BrickSpectacleBuildingPlan.TryFind(set.Id, out _))
						|| (sim.PartsLayoutVersion >= 5
							&& BrickIconicSetPlan.TryFind(set.Id, out _))
						|| (sim.PartsLayoutVersion >= 6
							&& BrickRecentSetPlan.TryFind(set.Id, out _))
						|| (sim.PartsLayoutVersion >= 7
							&& (BrickQualityCityPlan.TryFind(set.Id, out _)
								|| (BrickSetDestinationPlan.TryFind(set.Id, out var entrance)
									&& entrance.WalkIn)))
						|| (sim.PartsLayoutVersion >= 8
							&& (BrickCompactCityPlan.TryFindTower(set.Id, out _)
								|| set.Id == "compact-canyon")),
					Iconic = (sim.PartsLayoutVersion >= 5
							&& BrickIconicSetPlan.TryFind(set.Id, out _))
						|| (sim.PartsLayoutVersion >= 6
							&& BrickRecentSetPlan.TryFind(set.Id, out _))
						|| (sim.PartsLayoutVersion >= 7
							&& BrickQualityCityPlan.TryFind(set.Id, out _)),
					ReleaseYear = BrickRecentSetPlan.ReleaseYear(set.Id)
				};
			result[i] = record;
		}
		_brickSetsSimulation = sim;
		return _brickSets = result;
	}

	/// <summary>
	/// In a part world the three scrolls are only clamped and forwarded, and the hotbar is left
	/// alone. Otherwise HotbarSet is -1 when the selection ends where it started.
	/// </summary>
	void ApplyBuildingSelectionInput(ref FrameInput frame, BrowserInput input, int previousSelection) {
		if (this._engine!.World.PartWorld is not null) {
			frame.HotbarScroll = Math.Clamp(input.Scroll, -8, 8);
			frame.HotbarCategoryScroll = Math.Clamp(input.CategoryScroll, -6, 6);
			frame.HotbarColourScroll = Math.Clamp(input.ColourScroll, -8, 8);
			return;
		}
		// An unavailable requested index falls back to the previous selection before category
		// stepping and then colour stepping are applied.
		int selected = Available(input.HotbarIndex) ? input.HotbarIndex : previousSelection;
		selected = StepAvailable(selected, Math.Clamp(input.CategoryScroll, -6, 6), category: true);
		// Summing in long avoids int overflow; Scroll 5 plus ColourScroll 6 gives 11, which is
		// clamped to 8.
		selected = StepAvailable(selected, (int)Math.Clamp((long)input.Scroll + input.ColourScroll, -8L, 8L), category: false);
		// Building resumes on any explicit pick or scroll, even if the resulting selection is
		// unchanged.
		if (Available(input.HotbarIndex) || input.Scroll != 0 || input.CategoryScroll != 0 || input.ColourScroll != 0)
			this._engine.ResumeBuilding(this._engine.CurrentLocalUiSlot);
		frame.HotbarSet = selected == previousSelection ? -1 : selected;
	}

	BrowserPartSelection? CapturePartSelection(int local) {
		var sim = this._engine!;
		if (sim.World.PartWorld is null) return null;
		var part = sim.GetPartSelection(local);
		return new BrowserPartSelection(part.PartId, part.Colour, part.QuarterTurns, part.Name,
			part.WidthStuds, part.DepthStuds, part.HeightPlates);
	}

	/// <summary>
	/// Unlike the neighbouring captures, this one does not check for a part world first.
	/// </summary>
	BrowserPartSelection[] CapturePartChoices(int local) {
		var sim = this._engine!;
		return sim.GetVisiblePartChoices(local).Select(p => new BrowserPartSelection(p.PartId, p.Colour, p.QuarterTurns, p.Name, p.WidthStuds, p.DepthStuds, p.HeightPlates)).ToArray();
	}

	BrowserPartTarget? CapturePartTarget(int local) {
		var sim = this._engine!;
		if (sim.World.PartWorld is null) return null;
		var target = sim.GetPartTarget(local);
		return new BrowserPartTarget(target.Valid, new[]{ target.Position.X, target.Position.Y, target.Position.Z },
			target.Reason, target.StudX, target.PlateY, target.StudZ, target.SubPlateY, target.QuarterTurns, target.HitPartId);
	}

	/// <summary>
	/// Throws ArgumentOutOfRangeException for an unknown part, an unsupported colour, or a part
	/// without collision support. The checks run before the cache lookup, so invalid keys never
	/// reach the cache.
	/// </summary>
	public BrowserItemPreview GetPartPreview(string partId, int colour) {
		RequireEngine();
		if (!BrickPartCatalog.TryGetPart(partId, out var definition) || !definition.SupportsColour(colour)
			|| !BrickPartCollision.Supports(definition)) throw new ArgumentOutOfRangeException(nameof(partId));
		// A cached mesh was built against the previous atlas, so an edition change discards all
		// cached previews.
		if (this._partPreviewEdition != this._atlas.Edition) {
			this._partPreviewEdition = _atlas.Edition;
			_partPreviews.Clear();
		}
		var key = (partId, colour);
		if (_partPreviews.TryGetValue(key, out var ready)) return ready;
		var mesh = BrickPartMeshBuilder.Build(_atlas, partId, colour, studs: true, surfaceDetail: true);
		var preview = new BrowserItemPreview(definition.Name, "part", BrickPartMeshBuilder.AssetKey(partId, colour), 0,
			Flatten(mesh.Opaque), mesh.OpaqueIdx.ToArray(), Flatten(mesh.Blend), mesh.BlendIdx.ToArray());
		if (_partPreviews.Count >= 64) {
			// Colours can be changed continuously in the inventory. Keep the newest swatch and
			// a bounded number of previous colours instead of growing the cache forever.
			_partPreviews.Remove(_partPreviews.Keys.First());
		}
		_partPreviews[key] = preview;
		return preview;
	}

	/// <summary>Part preview for one local human.</summary>
	public BrowserItemPreview GetPartPreviewForLocal(string partId, int colour, int localSlot = 1) =>
		this.ForLocalUi(localSlot, () => GetPartPreview(partId, colour));

	/// <summary>
	/// Only the Parts edition exposes prefabs; every catalog prefab is flattened together with its
	/// local part placements.
	/// </summary>
	BrowserBrickPrefab[] CapturePartPrefabAssets() {
		if (this._engine!.Edition != WorldEdition.Parts) return Array.Empty<BrowserBrickPrefab>();
		return BrickPartPrefabCatalog.All.Select(p => new BrowserBrickPrefab(p.Id, p.Name, p.Group, p.Description,
			p.WidthStuds, p.DepthStuds, p.HeightPlates, p.PartCount,
			p.LocalParts.Select(a => new BrowserPrefabPart(a.PartId, a.Colour, a.StudX, a.PlateY, a.StudZ,
				a.QuarterTurns, a.SubPlateY, Point(a.ModelOrigin))).ToArray())).ToArray();
	}

	BrowserPartPrefabSelection? CapturePartPrefabSelection(int local) {
		var sim = this._engine!;
		var selection = sim.SelectedBrickPrefab(local);
		return selection.Id is null ? null : new BrowserPartPrefabSelection(selection.Id, selection.Name,
			selection.QuarterTurns, selection.WidthStuds, selection.DepthStuds, selection.HeightPlates, selection.PartCount);
	}

	/// <summary>
	/// Null while no prefab is selected; otherwise the target also carries the prefab's Min and Max
	/// bounds.
	/// </summary>
	BrowserPartPrefabTarget? CapturePartPrefabTarget(int local) {
		var sim = this._engine!;
		if (sim.SelectedBrickPrefab(local).Id is null) return null;
		var target = sim.GetBrickPrefabTarget(local);
		return new BrowserPartPrefabTarget(target.Valid, Point(target.Position), target.Reason, target.StudX,
			target.PlateY, target.StudZ, target.SubPlateY, target.QuarterTurns, Point(target.Min), Point(target.Max), target.HitPartId);
	}

	/// <summary>
	/// In shared rooms the short-circuit means CityCommand is never called and the result is false.
	/// </summary>
	bool ApplyCityCommand(Simulation sim, string text, int value, int secondary) =>
		!this.SharedRoom && sim.CityCommand(text, value, secondary);

	/// <summary>
	/// Pointer and zoom arrays with fewer than two values count as absent. Their optional third and
	/// fourth values default to 1 and 70.
	/// </summary>
	void ApplyCityInput(BrowserInput input, float seconds) {
		if (this.SharedRoom || !this._engine!.CityEngaged) return;
		var city = input.City;
		float[]? pointer = city?.Pointer is { Length: >= 2 } ? city.Pointer : null;
		float[]? zoom = city?.ZoomAt is { Length: >= 2 } ? city.ZoomAt : null;
		var frame = new CityFrameInput(
			city?.ZoomTarget, city?.ZoomDelta ?? 0f, city?.PanRight ?? 0f, city?.PanForward ?? 0f,
			city?.Orbit ?? 0f, city?.Tilt ?? 0f,
			pointer is not null, pointer?[0] ?? 0f, pointer?[1] ?? 0f, pointer is { Length: >= 3 } ? pointer[2] : 1f,
			pointer is { Length: >= 4 } ? pointer[3] : 70f,
			city?.Tap == true, city?.StrokeHeld == true, city?.PointerUp == true,
			zoom is not null, zoom?[0] ?? 0f, zoom?[1] ?? 0f,
			zoom is { Length: >= 3 } ? zoom[2] : 1f, zoom is { Length: >= 4 } ? zoom[3] : 70f);
		// When paused, the update still runs with zero seconds, so camera and pointer input are
		// applied without advancing time.
		this._engine.CityUpdate(ref frame, this._paused ? 0f : seconds);
	}

	/// <summary>
	/// Map id 0 means no map and yields null. Cells are base64-encoded only when the id differs
	/// from the last id sent. For example, with sent 0 and id 7 the cells go out and sent becomes
	/// 7; a second call with id 7 sends null cells.
	/// </summary>
	BrowserCityWaterMap? CityWaterMapFrame(CityWaterMap map, PlanetaryRuntime runtime,
			ref int sent) {
		if (map.Id == 0) return null;
		string? cells = map.Id == sent ? null : Convert.ToBase64String(map.Cells);
		sent = map.Id;
		return new BrowserCityWaterMap(map.Id,
			(float)(map.X - runtime.Legacy.EarthOriginX),
			(float)(map.Z - runtime.Legacy.EarthOriginZ),
			map.CellMetres, 256, map.Levels, cells);
	}

	BrowserCityWater CaptureCityWater(Simulation.CityBuilderState city, PlanetaryRuntime runtime,
			PlanetVector origin) {
		// A different city state object resets both sent ids, so the new city's fine and coarse
		// maps are sent in full.
		if (!ReferenceEquals(_cityWaterFor, city)) {
			_cityWaterFor = city;
			_cityFineSent = _cityCoarseSent = 0;
		}
		// Boats travel as absolute planetary coordinates and enter the camera's recentred space
		// through the high-precision conversion.
		var boats = new float[city.Boats.Count * 3];
		for (int i = 0; i < city.Boats.Count; i++) {
			var boat = city.Boats[i];
			var global = runtime.Legacy.ToGlobalSmooth(new Vector3(boat.X, boat.Y, boat.Z)).RelativeTo(origin);
			int o = i * 3;
			boats[o] = boat.Id;
			boats[o + 1] = global.X;
			boats[o + 2] = -global.Z;
		}

		int[] tiles = CityWaterTiles;
		var terrain = this._engine!.World.Landscape;
		// Relief tiles are sent only when the world has no landscape.
		int[] relief = terrain is not null
			? Array.Empty<int>()
			: CityReliefTiles;
		return new BrowserCityWater(
			CityWaterMapFrame(city.FineWater, runtime, ref _cityFineSent),
			CityWaterMapFrame(city.CoarseWater, runtime, ref _cityCoarseSent), tiles, relief, boats);
	}

	/// <summary>The city map around a centre for the browser's build camera; empty in shared
	/// rooms or while the city builder is not engaged.</summary>
	public byte[] CityMapBytes(int centreX, int centreZ, int size, int step) =>
		this.SharedRoom || !this._engine!.CityEngaged ? Array.Empty<byte>() : this._engine.CityMap(centreX, centreZ, size, step);

	/// <summary>Smooth ground for the browser's build camera, in the same local block
	/// coordinates as <see cref="CityMapBytes"/>. The first float is the height beneath the
	/// build camera. Then follow count by count samples, row by row along z and column by
	/// column along x, four floats each: x, y and -z recentred on the build camera through the
	/// planetary runtime, then the surface kind. WebGL therefore receives small relative
	/// terrain vertices. Empty in shared rooms, while the city builder is not engaged or
	/// without a planetary runtime. count is clamped to 2–96.</summary>
	public byte[] CityHeightBytes(int x, int z, int step, int count) {
		if (this.SharedRoom || !this._engine!.CityEngaged) return Array.Empty<byte>();
		if (this._engine.Planetary is not { } runtime) return Array.Empty<byte>();
		// Step is clamped to 1–64 before sampling, while count keeps the documented 2–96 range.
		step = Math.Clamp(step, 1, 64);
		count = Math.Clamp(count, 2, 96);
		float focusY = this._engine.CityBuilder.Camera.Focus.Y;
		// The origin uses the camera focus height at the requested x and z. Every sample is made
		// relative to it, and the same height is written as the first float.
		var cameraOrigin = runtime.Legacy.ToGlobalSmooth(new Vector3(x, focusY, z));
		var floats = new float[1 + count * count * 4];
		floats[0] = focusY;
		for (int row = 0; row < count; row++) {
			for (int column = 0; column < count; column++) {
				int sx = x + column * step, sz = z + row * step;
				// Each sample sits at its cell corner but takes the height and kind found at the
				// cell centre, half a step in on both axes.
				var (exact, kind) = this._engine.CitySurfaceAt(sx + step / 2, sz + step / 2);
				var relative = runtime.Legacy.ToGlobalSmooth(new Vector3(sx, exact, sz))
					.RelativeTo(cameraOrigin);
				// With count 2 the buffer holds 1 + 2·2·4 = 17 floats, and sample (row 1, column
				// 0) starts at float 9.
				int at = 1 + (row * count + column) * 4;
				floats[at] = relative.X;
				floats[at + 1] = relative.Y;
				floats[at + 2] = -relative.Z;
				floats[at + 3] = kind;
			}
		}
		// Each float becomes four bytes in the machine's byte order, so 17 floats give 68 bytes.
		var bytes = new byte[floats.Length * 4];
		Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
		return bytes;
	}
}
