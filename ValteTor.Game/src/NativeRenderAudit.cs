/*
 * Runs an offscreen render audit of the game's own renderer and writes the resulting frames,
 * videos and JSON evidence into a fresh output directory. RunCore parses and bounds the
 * command-line settings, then hashes the scene save before and after rendering so that a changed
 * source save fails the run. Depending on the flags, it renders the save's own world, a church
 * street walk, a surface-profile proof, a scripted film scene or a live city, or it only exports a
 * film context. Every world goes through Warm, which waits until the terrain and other resources
 * have settled, and then through Render, which captures each frame, checks its quality flags and
 * appends one evidence record per shot. The static fields hold the parsed settings that all of
 * these steps share, so RunCore must set them before any render method runs.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using ValteTor.Core;
using static ValteTor.Core.World;
using ValteTor.Render;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ValteTor.Game;

/// <summary>
/// Static settings and accumulated evidence shared by every render path; RunCore resets or
/// overwrites them at the start of each run.
/// </summary>
internal static class NativeRenderAudit {
	/// <summary>
	/// View distance in chunks, passed both to each Simulation constructor and to SetViewDistance
	/// in Configure.
	/// </summary>
	const int View = 14;
	/// <summary>
	/// FrameLimit 0 means no cap beyond the shot length; StartSeconds offsets the first rendered
	/// frame within each shot.
	/// </summary>
	static int FrameLimit; static float StartSeconds; static string Out = null!;
	static string Encoder = null!; static string Save = null!;
	static bool Draft;
	static bool LiveCity; static bool LiveWalker;
	/// <summary>
	/// OutputWidth and OutputHeight are the encoder's scaled video size, while Width and Height
	/// below are the size the GPU actually renders.
	/// </summary>
	static int Fps = 30, OutputWidth = 1920, OutputHeight = 1080;
	/// <summary>
	/// True selects pipelined GPU readback in NativeVideoWriter; "--readback serial" sets it to
	/// false.
	/// </summary>
	static bool Pipeline = true;
	/// <summary>
	/// Shot names to render; null means every shot the chosen world provides.
	/// </summary>
	static HashSet<string>? Only;
	static string? ReferenceFile;
	static int ReferenceFrame;
	static string Diagnostic = null!;
	/// <summary>
	/// Ground point from a camera reference, applied in CameraAt as the terrain capture focus for
	/// the "reference" shot only.
	/// </summary>
	static Vector2? ReferenceFocus;
	static string? CameraPlan;
	static string? StreetPlan;
	static int Width = 2880, Height = 1620;
	static bool FixedDetail;
	static bool ForwardDepth;
	static string? DiskBaseline;
	/// <summary>
	/// Parsed film scene; when set, it overrides the timeline for poses, animation time, actors and
	/// focus.
	/// </summary>
	static NativeFilmScene? Film;
	/// <summary>
	/// IncludeFields is needed because Vector3 exposes X, Y and Z as fields, which System.Text.Json
	/// skips by default.
	/// </summary>
	static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true };
	/// <summary>
	/// One record is appended per rendered shot (plus one for live play) and written into the final
	/// result JSON.
	/// </summary>
	static readonly List<object> Evidence = [];
	/// <summary>
	/// Real-town LOD bias; must lie in 0.5–6, and is reported as a percentage, so 2 becomes 200.
	/// </summary>
	static float FilmLod = 2;

	/// <summary>
	/// Throws when recording would take more shared disk space than allowed; without a baseline
	/// file it does nothing.
	/// </summary>
	static void CheckDiskBudget() {
		if (DiskBaseline is null) return;
		var snapshot = new FileInfo(DiskBaseline);
		// The baseline file is capped at 16 KiB before it is parsed.
		if (snapshot.Length > 16 * 1024) throw new InvalidDataException("Disk baseline exceeds its bound.");
		using var doc = JsonDocument.Parse(File.ReadAllText(DiskBaseline));
		var root = doc.RootElement;
		// Free space is read from drives C and H and compared against the byte counts stored under
		// the "C" and "H" keys of the baseline.
		long currentC = new DriveInfo("C").AvailableFreeSpace;
		long currentH = new DriveInfo("H").AvailableFreeSpace;
		// Drop is the total shrink in free space across both drives since the baseline; growth on
		// one drive offsets a drop on the other.
		long drop = root.GetProperty("C").GetInt64() - currentC;
		drop += root.GetProperty("H").GetInt64() - currentH;
		// Not used by the check below, which compares the raw drop.
		long additional = Math.Max(0, drop);
		string limit = Path.Combine(Path.GetDirectoryName(DiskBaseline)!, "disk-limit.json");
		// Default allowance of 100 GB, replaced by maxAdditionalBytes when a disk-limit.json sits
		// beside the baseline.
		long maxAdditional = 100_000_000_000;
		if (File.Exists(limit)) {
			using var limitDoc = JsonDocument.Parse(File.ReadAllText(limit));
			maxAdditional = limitDoc.RootElement.GetProperty("maxAdditionalBytes").GetInt64();
		}
		// An allowance outside 1 GB to 1 TB is rejected rather than clamped.
		if (maxAdditional is < 1_000_000_000 or > 1_000_000_000_000)
			throw new IOException("Invalid shared disk limit.");
		// A 16 MB margin is added to the drop: with a 100 GB allowance and a 20 GB drop, the check
		// passes only if both drives also keep at least 10 GiB free.
		bool enoughSpace = drop + 16000000 <= maxAdditional
			&& currentC >= 10L * 1024 * 1024 * 1024
			&& currentH >= 10L * 1024 * 1024 * 1024;
		if (!enoughSpace) throw new IOException($"The shared disk budget has insufficient recording space.");
	}
	/// <summary>
	/// Entry point; any exception that escapes RunCore, including argument errors raised before the
	/// failure-file handler is in place, becomes a console message and exit code 1.
	/// </summary>
	internal static int Run(string[] args) {
		try {
			return RunCore(args);
		} catch (Exception ex) {
			Console.Error.WriteLine(ex.Message);
			return 1;
		}
	}

	/// <summary>
	/// Parses options in order, validates each against fixed bounds, then renders inside a handler
	/// that writes native-render-failure.result.json on error.
	/// </summary>
	static int RunCore(string[] args) {
		// Output and save paths are made absolute first, because every later file operation
		// combines with them.
		Out = Path.GetFullPath(Arg("output", null) ?? throw new ArgumentException("--output is required."));
		Save = Path.GetFullPath(Arg("save", null) ?? throw new ArgumentException("--save is required."));
		Encoder = Arg("ffmpeg", null)!;
		Draft = args.Contains("--draft");
		Directory.CreateDirectory(Out);
		LiveCity = args.Contains("--live-city-life");
		LiveWalker = args.Contains("--live-walker");
		ForwardDepth = args.Contains("--forward-depth");
		DiskBaseline = Arg("disk-baseline", null);
		// The disk budget is checked before any rendering, and again during capture loops.
		CheckDiskBudget();
		Evidence.Clear();
		// Numbers are parsed without culture except StartSeconds and LOD, which use the invariant
		// culture so that "0.5" parses the same everywhere.
		Fps = int.Parse(Arg("fps", "30")!);
		OutputWidth = int.Parse(Arg("output-width", "1920")!);
		OutputHeight = int.Parse(Arg("output-height", "1080")!);
		FrameLimit = int.Parse(Arg("frame-limit", "0")!);
		StartSeconds = float.Parse(Arg("start-seconds", "0")!, CultureInfo.InvariantCulture);
		string readback = Arg("readback", "pipelined")!;
		if (readback is not ("serial" or "pipelined")) throw new ArgumentException("Unknown GPU readback mode.");
		Pipeline = readback == "pipelined";
		// Only 30 or 60 fps are accepted; a frame limit of at most 18000 is 10 minutes at 30 fps.
		if (Fps is not (30 or 60) || FrameLimit < 0 || FrameLimit > 18000
			|| !float.IsFinite(StartSeconds) || StartSeconds < 0 || StartSeconds > 60
			|| OutputWidth is < 640 or > 3840 || OutputHeight is < 360 or > 2160)
			throw new ArgumentException("Invalid bounded video settings.");
		CameraPlan = Arg("camera-plan", null);
		StreetPlan = Arg("street-plan", null);
		Film = null;
		string? filmScene = Arg("film-scene", null);
		bool filmContext = args.Contains("--film-context");
		FilmLod = float.Parse(Arg("lod", "2")!, CultureInfo.InvariantCulture);
		FixedDetail = args.Contains("--fixed-detail");
		if (!float.IsFinite(FilmLod) || FilmLod is < .5f or > 6)
			throw new ArgumentException("Film LOD must be within 50–600 percent.");
		// Refuses to reuse an output directory that already holds a result of the same kind, draft
		// or full.
		if (File.Exists(Path.Combine(Out, Draft ? "native-draft.result.json" : "native-render.result.json")))
			throw new IOException("Native output already exists; choose a new output directory.");
		Width = int.Parse(Arg("width", "2880")!);
		Height = int.Parse(Arg("height", "1620")!);
		// Besides the per-axis limits, the pixel count is capped at 4096×2304.
		if (Width < 640 || Height < 360 || Width > 4096 || Height > 2304 || (long)Width * Height > 4096L * 2304)
			throw new ArgumentException("Audit dimensions exceed their bound.");
		ReferenceFile = Arg("camera-reference", null);
		ReferenceFrame = int.Parse(Arg("reference-frame", "0")!);
		Diagnostic = Arg("diagnostic", "none")!;
		if (Diagnostic is not "none" and not "no-far" and not "no-near-blend" and not "terrain-mask" and not "road-mask" and not "no-fog")
			throw new ArgumentException("Unknown audit diagnostic.");
		// A live city forces the single "live" shot and a film scene forces "film"; otherwise
		// "--shots" is split on commas and matched case-insensitively.
		Only = LiveCity ? ["live"] : filmScene is not null ? ["film"]
			: Arg("shots", null)?.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (Only?.Any(n => n is not ("house" or "corn" or "wide" or "film" or "live" or "church" or "profiles" or "volcano" or "reference")) == true)
			throw new ArgumentException("Unknown native shot.");
		// The encoder executable is required only when a video will be written, that is, neither
		// in draft mode nor for a film-context export.
		if (!File.Exists(Save)
			|| (!Draft && !filmContext && !File.Exists(Encoder)))
			throw new ArgumentException("The encoder and original read-only scene save must exist.");
		// Lower-case SHA-256 of the save, compared again at the end to prove that the export left
		// the save untouched.
		string hashBefore = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Save))).ToLowerInvariant();
		try {
			// The shared asset pack must exist before any world or film scene is built, since film
			// reading and profile rendering use it.
			if (!RealTownPack.InstallColliders())
				throw new Exception("The existing real game asset bank could not be loaded.");
			RealTownPack pack = RealTownPack.Shared
				?? throw new Exception("The existing real game asset bank could not be loaded.");
			// A film-context export writes only JSON and returns before any GPU device is created.
			if (filmContext) {
				WriteFilmContext(
					hashBefore,
					Arg("film-models", null),
					Arg("film-slices", null));
				return 0;
			}
			if (filmScene is not null) {
				using var scene = File.OpenRead(filmScene);
				Film = NativeFilmScene.Read(scene, pack, hashBefore);
				// The film's own frame rate must match the requested fps, because frame times are
				// derived from Fps.
				if (Film.Fps != Fps) throw new InvalidDataException("Native film frame rate differs from the scene contract.");
			}
			// One hardware device and one offscreen surface of the render size are reused by every
			// world rendered in this run.
			using var device = new GraphicsDevice(new TextureAtlas(), software: false);
			using var surface = new OffscreenSurface(device, Width, Height);
			WorldRenderer.SetUiViewportContext(Width, Height, Width, Height, 96);
			WorldRenderer.UiScale = 1f;
			Console.WriteLine("Offscreen D3D11: " + device.AdapterDescription);
			// Exactly one primary world is chosen: live city, then film, then the own world, which
			// runs unless the only requested shot is "church".
			if (LiveCity) RenderLiveCity(device, surface);
			else if (Film is not null) RenderFilmWorld(device, surface);
			else if (Only is null || Only.Any(n => n is not "church")) RenderOwnWorld(device, surface);
			// Release the now-idle renderer state before rendering the next world.
			device.Ctx.ClearState();
			// Collecting twice with finalizers run in between lets objects held only by finalizers
			// be freed before the next world allocates.
			device.Ctx.Flush();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			// The church world is skipped for films and otherwise runs when no shot filter is set
			// or the filter names "church"; profiles run only when named.
			if (Film is null && (Only is null || Only.Contains("church"))) RenderChurchWorld(device, surface);
			if (Only?.Contains("profiles") == true) RenderProfileWorld(device, surface);
			// Re-hashes the save after all rendering; a mismatch turns the run into a failure even
			// though the frames were written.
			string hashAfter = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Save))).ToLowerInvariant();
			if (hashBefore != hashAfter) throw new Exception("The source scene save changed during the export.");
			// In draft mode no encoder scales the frames, so the reported output size is the
			// render size and fps is 0.
			File.WriteAllText(Path.Combine(Out, Draft ? "native-draft.result.json" : "native-render.result.json"), JsonSerializer.Serialize(new {
				success = true, backend = "actual-game-D3D11-offscreen", warp = false, adapter = device.AdapterDescription,
				executablePath = Environment.ProcessPath, assemblyVersion = typeof(WorldRenderer).Module.ModuleVersionId.ToString(),
				renderWidth = Width, renderHeight = Height, outputWidth = Draft ? Width : OutputWidth, outputHeight = Draft ? Height : OutputHeight,
				fps = Draft ? 0 : Fps, lodPercent = (int)(FilmLod * 100), fixedDetail = FixedDetail,
				graphicsPreset = "Ultra", multisamples = 4, surfaceProfilesPerFrame = 150, scene = Save,
				sceneSha256 = hashAfter, sceneUnchanged = hashBefore == hashAfter, realTownParts = RealTownPack.Shared.Models.Count, film = Film?.Id,
				evidence = Evidence, diagnostic = Diagnostic, camera = ReferenceFile, referenceFrame = ReferenceFrame,
				readback = Pipeline ? "pipelined" : "serial", frameLimit = FrameLimit, startSeconds = StartSeconds, generatedUtc = DateTime.UtcNow
			}, Json));
			return 0;
		}
		catch (Exception ex) {
			// Only exceptions raised after hashing reach this handler; earlier argument errors go
			// to Run instead.
			File.WriteAllText(Path.Combine(Out, "native-render-failure.result.json"), JsonSerializer.Serialize(new { success = false, error = ex.ToString(), occurredUtc = DateTime.UtcNow }, Json));
			Console.Error.WriteLine(ex.Message);
			return 1;
		}

		// Returns the token after the first "--name"; when the flag is missing or is the last
		// token, the fallback is returned instead.
		string? Arg(string name, string? fallback) {
			int index = Array.IndexOf(args, "--" + name);
			// For example, with args ["--fps", "60"], Arg("fps", "30") gives "60", and ["--fps"]
			// alone gives "30".
			return index < 0 || index + 1 >= args.Length ? fallback : args[index + 1];
		}
	}

	/// <summary>
	/// Renders the loaded save with the camera plan's shots plus the optional reference and volcano
	/// shots, all into the "01-own" video.
	/// </summary>
	static void RenderOwnWorld(GraphicsDevice device, OffscreenSurface surface) {
		Simulation sim = LoadOwn();
		// Single throws unless exactly one placed set uses this model; its position relative to
		// the plan origin becomes the farm offset.
		PlacedTownSet station = sim.World.PlacedTownSets.Single(s => s.Model == "foto-molenvelden~m");
		// Shots flagged Farm are shifted by this offset in CameraAt, so their poses are written
		// relative to the placed set.
		Vector2 farm = new(station.Position.X - BrickRealTownPlan.OriginX, station.Position.Z - BrickRealTownPlan.OriginZ);
		NativeTrailerShot[] cameraShots = OwnCameraShots();
		// The reference shot is added only when "reference" is requested, and is then read from
		// the camera reference file.
		if (Only?.Contains("reference") == true) cameraShots = [.. cameraShots, ReferenceShot()];
		// A volcano shot is added only when requested and the landscape has a starter volcano; the
		// pose is centred on it with a fixed zoom and lens.
		if (Only?.Contains("volcano") == true && sim.World.Landscape?.StarterVolcano is CityVolcanoFeature volcano) {
			NativeTrailerPose pose = new(volcano.X - BrickRealTownPlan.OriginX, volcano.Z - BrickRealTownPlan.OriginZ, .85f, .7f, -.45f, 45);
			cameraShots = [.. cameraShots, new NativeTrailerShot("volcano", 1, pose, pose, false, false)];
		}
		using var renderer = Renderer(device);
		Render(sim, renderer, surface, cameraShots, farm, "01-own");
	}

	/// <summary>
	/// Builds a single still shot from one frame of a camera reference JSON file, validating every
	/// number before using it.
	/// </summary>
	static NativeTrailerShot ReferenceShot() {
		// The reference file must exist, be set and be at most 1 MiB.
		if (ReferenceFile is null || new FileInfo(ReferenceFile).Length > 1024 * 1024)
			throw new InvalidDataException("Bounded existing camera reference required.");
		using var doc = JsonDocument.Parse(File.ReadAllText(ReferenceFile));
		var frames = doc.RootElement.GetProperty("cameraFrames").EnumerateArray();
		// Single requires exactly one frame whose index equals ReferenceFrame; a missing or
		// duplicated index throws.
		var frame = frames.Single(f => f.GetProperty("index").GetInt32() == ReferenceFrame);
		float[] eye = [.. frame.GetProperty("renderCameraEye").EnumerateArray().Select(v => v.GetSingle())];
		// The eye must have three finite coordinates, each within ±10000.
		if (eye.Length != 3 || eye.Any(v => !float.IsFinite(v) || MathF.Abs(v) > 10000) || ReferenceFrame is < 0 or > 18000)
			throw new InvalidDataException("Camera reference position invalid.");
		// Reads a finite float and throws, naming the key, when it falls outside [min, max].
		float Number(JsonElement parent, string key, float min, float max) {
			float value = parent.GetProperty(key).GetSingle();
			if (!float.IsFinite(value) || value < min || value > max) throw new InvalidDataException($"Camera reference value invalid: {key}");
			return value;
		}
		float zoom = Number(frame, "zoom", 0, 1);
		float tilt = Number(frame, "tilt", -2, 2);
		float yaw = Number(frame, "yaw", -100, 100);
		float lens = Number(frame.GetProperty("expected"), "lens", 15, 70);
		float depth = Number(frame.GetProperty("expected"), "depth", 0, 1);
		// Without a forward vector, pitch is derived from zoom, tilt and lens the same way the
		// city camera does.
		float pitch = CityCamera.PitchAt(zoom, tilt, lens);
		// A stored unit forward vector overrides both angles: (0, 0, 1) gives yaw 0 and pitch 0,
		// and (1, 0, 0) gives yaw π/2.
		if (frame.TryGetProperty("forward", out var forward)) {
			float[] f = [.. forward.EnumerateArray().Select(v => v.GetSingle())];
			if (f.Length != 3 || f.Any(v => !float.IsFinite(v) || MathF.Abs(v) > 1.0001f))
				throw new InvalidDataException("Camera reference direction invalid.");
			Vector3 direction = new(f[0], f[1], f[2]);
			if (MathF.Abs(direction.Length() - 1) > .001f) throw new InvalidDataException("Camera direction must be normalized.");
			// Yaw is measured from +Z towards +X, matching the sin/cos order used in CameraAt.
			yaw = MathF.Atan2(direction.X, direction.Z);
			pitch = MathF.Asin(Math.Clamp(direction.Y, -1, 1));
		}
		var pose = new NativeTrailerPose(eye[0], eye[2], zoom, yaw, pitch, lens, depth);
		var expected = frame.GetProperty("expected");
		// The expected focus point is kept for CameraAt, which turns it into the terrain capture
		// centre.
		ReferenceFocus = new(Number(expected, "x", -10000, 10000), Number(expected, "z", -10000, 10000));
		// Without an explicit animation time, the frame index is read as 30 fps, so frame 90
		// becomes 3 seconds.
		float seconds = frame.TryGetProperty("animationSeconds", out _)
			? Number(frame, "animationSeconds", 0, 3600) : ReferenceFrame / 30f;
		// Start and end poses are identical, so the shot holds still; the eye height is passed
		// along with the animation seconds.
		return new NativeTrailerShot("reference", 1, pose, pose, false, true, eye[1], seconds);
	}

	/// <summary>
	/// Loads the own-world camera timeline from a plan file, or from the embedded scene data when
	/// no file exists.
	/// </summary>
	static NativeTrailerShot[] OwnCameraShots() {
		// Without "--camera-plan", the default path is scenes/trailer.json beside the executable.
		string planPath = CameraPlan ?? Path.Combine(AppContext.BaseDirectory, "scenes", "trailer.json");
		using Stream resource = !File.Exists(planPath)
			? typeof(WorldRenderer).Assembly.GetManifestResourceStream("FunCraft.CameraScenes.json")
				?? throw new InvalidDataException("Native camera scene missing.")
			: File.OpenRead(planPath);
		// An explicit plan path that does not exist is rejected instead of silently falling back
		// to the embedded scene.
		if (CameraPlan is not null && !File.Exists(CameraPlan)) throw new FileNotFoundException("Explicit camera plan missing.", CameraPlan);
		return NativeTrailerTimeline.ReadOwn(resource);
	}

	/// <summary>
	/// Renders one street camera shot through a freshly generated world with the fixed seed, not
	/// the save, into "02-church".
	/// </summary>
	static void RenderChurchWorld(GraphicsDevice device, OffscreenSurface surface) {
		// The seed is fixed at 94071 with height 256 and the own-city layout version, so this
		// world is the same on every run.
		Simulation sim = new(94071, 256, View, edition: WorldEdition.Parts, partsLayoutVersion: BrickCityPlan.OwnCityLayoutVersion);
		Configure(sim);
		sim.EnablePlanetaryRoundWorld();
		string planPath = StreetPlan ?? Path.Combine(AppContext.BaseDirectory, "scenes", "church-trailer.json");
		using Stream resource = !File.Exists(planPath)
			? typeof(WorldRenderer).Assembly.GetManifestResourceStream("FunCraft.StreetCamera.json")
				?? throw new InvalidDataException("Street camera data missing.")
			: File.OpenRead(planPath);
		// As with the camera plan, a named street plan must exist.
		if (StreetPlan is not null && !File.Exists(StreetPlan)) throw new FileNotFoundException("Explicit street plan missing.", StreetPlan);
		NativeTrailerShot shot = NativeTrailerTimeline.ReadStreet(resource);
		using var renderer = Renderer(device);
		Render(sim, renderer, surface, [shot], Vector2.Zero, "02-church");
	}

	/// <summary>
	/// Proves that an enabled surface-profile model is actually drawn by placing one still shot on
	/// a building that uses it.
	/// </summary>
	static void RenderProfileWorld(GraphicsDevice device, OffscreenSurface surface) {
		HashSet<string> models;
		// Collects the model names of profiles whose kind is "surface" and that are enabled.
		using (Stream resource = typeof(WorldRenderer).Assembly.GetManifestResourceStream("FunCraft.NativeProfiles.json")!)
		using (JsonDocument doc = JsonDocument.Parse(resource)) {
			var profiles = doc.RootElement.GetProperty("profiles").EnumerateArray()
				.Where(p => p.GetProperty("kind").GetString() == "surface" && p.GetProperty("enabled").GetBoolean());
			models = [.. profiles.Select(p => p.GetProperty("model").GetString()!)];
		}
		// The first plan building whose model is one of those profiles; First throws if none
		// matches.
		BrickRealTownPlan.Building building = BrickRealTownPlan.Buildings.First(b => models.Contains(b.Model));
		// Aims from the eye at half the model height, lowered by the 2.9 eye height, over a
		// horizontal distance of about 198 (140√2); a 40-unit model gives about 0.086 rad.
		float eyePitch = MathF.Atan2(
			RealTownPack.Shared!.Models[building.Model].Height * .5f - 2.9f,
			MathF.Sqrt(140 * 140 * 2));
		// The eye stands 140 units back on both X and Z, and yaw π/4 looks along +X and +Z
		// straight at the building.
		var pose = new NativeTrailerPose(building.X - 140, building.Z - 140, 0, MathF.PI / 4, eyePitch, 25);
		Simulation sim = new(94071, 256, View, edition: WorldEdition.Parts, partsLayoutVersion: BrickCityPlan.OwnCityLayoutVersion);
		Configure(sim);
		sim.EnablePlanetaryRoundWorld();
		using var renderer = Renderer(device);
		Render(sim, renderer, surface, [new("profiles", 1, pose, pose, false, true)], Vector2.Zero, "profile-proof");
		// Fails when the renderer reports no surface-profile building in the last pass.
		if (renderer.LastNativeSurfaceBuildings == 0)
			throw new InvalidOperationException("No native optional surface profile was actually drawn.");
	}

	/// <summary>
	/// Creates a simulation matching the save's seed, height, edition and layout, loads the save
	/// into it and applies the audit configuration.
	/// </summary>
	static Simulation LoadOwn() {
		// When the save does not record a value, the fixed defaults used elsewhere (seed 94071,
		// height 256, Parts edition) are used.
		Simulation sim = new(SaveGame.PeekSeed(Save) ?? 94071, SaveGame.PeekWorldHeight(Save) ?? 256,
			View, null, SaveGame.PeekWorldEdition(Save) ?? WorldEdition.Parts,
			SaveGame.PeekPartsLayoutVersion(Save).GetValueOrDefault(), CityLandscapeTemplate.Starter);
		// A failed load stops the run with the loader's status text.
		if (!SaveGame.TryLoad(sim, Save, out string? status)) throw new Exception("Read-only scene load failed: " + status);
		Configure(sim);
		sim.EnablePlanetaryRoundWorld();
		return sim;
	}

	/// <summary>
	/// Puts a simulation into a fixed presentation state: no UI hints, empty hands, fixed quality
	/// selections, no sound and a locked clear sky.
	/// </summary>
	static void Configure(Simulation sim) {
		sim.WelcomeOpen = false;
		sim.DiscoveryHelperEnabled = false;
		sim.HudControlsHintEnabled = false;
		sim.SelectEmptyHands(1);
		sim.GraphicsPresetSel = 3;
		sim.TextureQualitySel = 2;
		sim.DistantTerrain = true;
		sim.HeadBobEnabled = false;
		sim.SoundEnabled = false;
		sim.SetViewDistance(View);
		sim.Weather.ForceState(Weather.Kind.Clear);
		sim.Weather.Locked = true;
		// The day phase is fixed at 0.54; Warm and Render reset it after every update so that
		// lighting stays comparable.
		sim.Time.Day = .54f;
		ChunkMesher.LightEffectsEnabled = true;
	}

	/// <summary>
	/// Creates a renderer in photo mode and applies the detail, depth and diagnostic options; the
	/// caller owns and disposes it.
	/// </summary>
	static WorldRenderer Renderer(GraphicsDevice device) {
		var renderer = new WorldRenderer(device) {
			ShowFirstPersonHand = false, SoftEdgesEnabled = true, FinishingPass = true,
			PlanetaryDrawFar = true, RealTownLodBias = FilmLod,
			NativePhotoMode = true, NativePreviewQuality = true,
			NativeReversedDepth = !ForwardDepth,
		};
		// Fixed-detail capture turns off both occlusion cullers, so visibility changes cannot
		// alter which models are drawn.
		if (FixedDetail) {
			renderer.PlanetaryOcclusionCulling = false;
			renderer.RealTownOcclusionCulling = false;
		}
		// Each diagnostic switches off or isolates one part of the image; "none" leaves all of
		// them on.
		if (Diagnostic == "no-far") renderer.PlanetaryDrawFar = false;
		if (Diagnostic == "no-near-blend") renderer.PlanetaryDrawNearBlend = false;
		renderer.NativeTerrainDiagnostic = Diagnostic == "terrain-mask";
		renderer.NativeRoadDiagnostic = Diagnostic == "road-mask";
		renderer.NativeSuppressFogForAudit = Diagnostic == "no-fog";
		// Logs the process private memory in MiB at each preparation stage.
		renderer.PreparationProgress = stage => Console.WriteLine(
			$"{stage}: {Process.GetCurrentProcess().PrivateMemorySize64 / 1048576} MiB process");
		// A camera shot is not gameplay: vehicles, flyers and figures stay visible twice as far.
		renderer.RealTownVehicleDistance *= 2;
		renderer.RealTownFlyerDistance *= 2;
		renderer.RealTownLifeDistance *= 2;
		return renderer;
	}

	/// <summary>
	/// A loaded film always supplies the pose; otherwise the shot's timeline is sampled.
	/// </summary>
	static NativeTrailerPose Sample(NativeTrailerShot shot, float seconds) =>
		Film?.At(seconds).Pose ?? NativeTrailerTimeline.Sample(shot, seconds);

	/// <summary>
	/// Film time wins, then a fixed animation time when finite, and otherwise playback seconds plus
	/// the shot's offset.
	/// </summary>
	static float AnimationAt(NativeTrailerShot shot, float seconds) =>
		Film?.At(seconds).Animation ?? (float.IsFinite(shot.AnimationTime) ? shot.AnimationTime : seconds + shot.AnimationOffset);

	/// <summary>
	/// Drives every animated system from one animation time, so clouds, church lights and figures
	/// stay in step within a frame.
	/// </summary>
	static void SetPresentationClock(WorldRenderer renderer, NativeTrailerShot shot, float seconds) {
		float animation = AnimationAt(shot, seconds);
		renderer.NativeAnimationSeconds = animation;
		renderer.SetCloudTimeForHarness(animation);
		WorldRenderer.ChurchLightSeconds = animation;
		WorldRenderer.RealTownFigureClock = animation;
		// Film actors are replaced at every sample, so they follow the film's timeline rather than
		// the simulation.
		if (Film is not null) renderer.SetNativeCinematicActors(Film.At(seconds).Actors);
	}

	/// <summary>
	/// Places the simulation camera and player for the shot at the given time, either as a direct
	/// eye position or as an orbit around a ground target.
	/// </summary>
	static void CameraAt(Simulation sim, NativeTrailerShot shot, float time, Vector2 farm) {
		NativeTrailerPose pose = Sample(shot, time);
		// Farm shots are shifted by the placed-set offset; other shots are already relative to the
		// plan origin.
		float x = pose.X + (shot.Farm ? farm.X : 0);
		float z = pose.Z + (shot.Farm ? farm.Y : 0);
		Vector3 eye;
		float tilt;
		// Direct-eye branch: the pose gives the eye's plan position, and its height is measured
		// from a floor at 41.
		if (shot.Church) {
			float originX = BrickRealTownPlan.OriginX + x;
			float cathedralFloor = 41;
			// Eye height comes from film feet, else street feet, else an explicit finite
			// EyeHeight, else 2.9; the first two add the player's eye height.
			float eyeHeight = Film?.At(time).Feet is { } filmFeet ? filmFeet.Y + sim.Player.EyeHeight
				: shot.Street is not null ? NativeTrailerTimeline.StreetFeetHeight(shot, time) + sim.Player.EyeHeight
				: float.IsFinite(shot.EyeHeight) ? shot.EyeHeight : 2.9f;
			eye = new Vector3(originX, cathedralFloor + eyeHeight, BrickRealTownPlan.OriginZ + z);
			tilt = pose.Tilt;
			// No terrain capture focus is set in this branch; the orbit branch sets one.
			sim.CaptureStreamFocus = null;
		}
		else {
			// Orbit branch: the pose gives the ground target, and the eye is placed behind it
			// along the view direction.
			float originX = BrickRealTownPlan.OriginX + x;
			float originZ = BrickRealTownPlan.OriginZ + z;
			// The target sits one unit above the landscape cell height under it.
			int supportY = sim.World.Landscape!.Cell(
				(int)MathF.Floor(originX), (int)MathF.Floor(originZ)).Height + 1;
			Vector3 target = new(originX, supportY, originZ);
			sim.CaptureStreamFocus = target;
			tilt = CityCamera.PitchAt(pose.Zoom, pose.Tilt, pose.Lens);
			// Outward is the unit view direction: yaw 0 with tilt −0.5 gives about (0, −0.48,
			// 0.88), so the eye ends up behind and above the target on −Z.
			Vector3 outward = new(MathF.Sin(pose.Yaw) * MathF.Cos(tilt), MathF.Sin(tilt), MathF.Cos(pose.Yaw) * MathF.Cos(tilt));
			// Distance scales with zoom and lens through the city camera functions.
			eye = target - outward * (CityCamera.DistanceAt(pose.Zoom) * CityCamera.EyeScaleAt(pose.Zoom, pose.Lens));
			int surface = sim.World.Landscape!.Cell((int)MathF.Floor(eye.X), (int)MathF.Floor(eye.Z)).Height + 1;
			// The eye is lifted to at least 2.5 above the terrain cell under it, so a low orbit
			// does not end up inside a hill.
			eye.Y = MathF.Max(eye.Y, surface + 2.5f);
		}
		// The player is spawned so that its eye lands on the camera eye, and flying keeps gravity
		// from moving it between frames.
		sim.Player.Spawn(eye - new Vector3(0, sim.Player.EyeHeight, 0));
		sim.Player.Flying = true;
		var cam = Camera.Default;
		// Lens is in degrees: 45 becomes a vertical field of view of about 0.785 radians.
		cam.Eye = eye; cam.Far = 3000f; cam.FovY = pose.Lens * MathF.PI / 180f; cam.Yaw = pose.Yaw; cam.Pitch = tilt;
		sim.Camera = cam;
		// Both compatibility calls keep the planetary view in line with the camera just set.
		sim.Planetary.AdoptCompatibilityPose(1, preserveCamera: true);
		sim.Planetary.SyncCompatibility(1);
		// For the reference shot, the capture focus moves to the expected point on the terrain,
		// replacing the orbit target.
		if (shot.Name == "reference" && ReferenceFocus is { } active) {
			float fx = BrickRealTownPlan.OriginX + active.X;
			float fz = BrickRealTownPlan.OriginZ + active.Y;
			sim.CaptureStreamFocus = new(fx, sim.World.Landscape.Cell((int)MathF.Floor(fx), (int)MathF.Floor(fz)).Height + 1, fz);
		}
	}

	/// <summary>
	/// Prepares the renderer for one shot: positions the camera at the first captured time,
	/// prewarms terrain and loops until four consecutive passes report nothing pending.
	/// </summary>
	static void Warm(Simulation sim, WorldRenderer renderer, OffscreenSurface surface, NativeTrailerShot shot, Vector2 farm) {
		// A draft captures only the shot's midpoint, so warming starts there; otherwise it starts
		// at StartSeconds.
		float firstSeconds = Draft ? shot.Seconds * .5f : StartSeconds;
		NativeTrailerPose firstPose = Sample(shot, firstSeconds);
		SetPresentationClock(renderer, shot, firstSeconds);
		renderer.NativeFocusStrength = firstPose.Depth;
		renderer.NativeFocusHint = CityCamera.DistanceAt(firstPose.Zoom) * CityCamera.EyeScaleAt(firstPose.Zoom, firstPose.Lens);
		// The camera is set both before and after the simulation update, because the update can
		// move player and camera, and the second call restores the pose.
		CameraAt(sim, shot, firstSeconds, farm);
		sim.Update(new FrameInput { HotbarSet = -1 }, 1f / Fps);
		sim.Time.Day = .54f;
		CameraAt(sim, shot, firstSeconds, farm);
		renderer.NativeFocusPoint = NativeTrailerTimeline.DepthUv(firstPose.FocusPoint);
		// Must follow the second camera placement, because the focus projection reads the camera
		// eye and forward.
		ApplyFilmFocus(sim, renderer, firstSeconds);
		renderer.PrepareWorldEdition(sim);
		renderer.SetPlanetaryViewport(Width, Height);
		int warmSteps = 0;
		// Progress is logged every 128 prewarm captures; the distant terrain is included.
		renderer.PrewarmPlanetary(sim, _ => {
			if (++warmSteps % 128 == 0)
				Console.WriteLine($"warm {shot.Name}: {warmSteps} captures; {renderer.LastPlanetaryPendingChunks} near pending; {renderer.LastPlanetaryGpuBytes / 1048576} MiB GPU; {Process.GetCurrentProcess().PrivateMemorySize64 / 1048576} MiB process");
		}, includeDistant: true);
		Console.WriteLine($"warm {shot.Name} completed: {Process.GetCurrentProcess().PrivateMemorySize64 / 1048576} MiB process");
		// On a custom landscape, both station and cathedral models must have rows and no model
		// error, or the run stops.
		if (sim.World.CustomLandscape && (renderer.NativeCityModelRowCount("foto-plek") == 0
			|| renderer.NativeCityModelRowCount("foto-molenvelden~m") == 0 || renderer.LastNativeCityModelError is not null))
			throw new Exception("Native own models are incomplete: " + renderer.LastNativeCityModelError);
		// The captured frame itself must be complete; rendering a white fallback
		// target would falsely look like a passed quality video.
		int stable = 0; var stopwatch = Stopwatch.StartNew();
		// One complete pass could be transient, so four in a row are required; any incomplete pass
		// resets the count, within a 90 second limit.
		while (stable < 4) {
			renderer.RenderPass(surface, sim, false, 0, 0, Width, Height, true);
			bool complete = renderer.LastPlanetaryPendingChunks == 0 && renderer.LastPlanetaryPendingDistantRegions == 0
				&& !renderer.NativeWaterPending && !renderer.NativeLandPending && renderer.NativeSurfacePending == 0;
			stable = complete ? stable + 1 : 0;
			if (stopwatch.Elapsed.TotalSeconds > 90) throw new Exception("Visible terrain did not settle: " + shot.Name);
		}
	}

	/// <summary>
	/// The buffer must hold Width×Height RGBA pixels in row order; the PNG goes into the output
	/// directory.
	/// </summary>
	static void Png(byte[] rgba, string name) {
		using Image<Rgba32> image = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(rgba, Width, Height);
		image.SaveAsPng(Path.Combine(Out, name + ".png"));
	}

	/// <summary>
	/// Starts the external encoder reading raw RGBA frames of the render size from stdin and
	/// writing an H.264 MP4 scaled to the output size.
	/// </summary>
	static Process EncoderProcess(string name) {
		var info = new ProcessStartInfo(Encoder) { UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardInput = true, RedirectStandardError = true };
		// "-n" makes the encoder refuse to overwrite an existing video; "-an" writes no audio;
		// yuv420p with faststart keeps the file widely playable.
		foreach (string value in new[] {
			"-hide_banner", "-loglevel", "error", "-n", "-f", "rawvideo", "-pixel_format", "rgba",
			"-video_size", $"{Width}x{Height}", "-framerate", Fps.ToString(), "-i", "pipe:0", "-an",
			"-vf", $"scale={OutputWidth}:{OutputHeight}:flags=lanczos", "-c:v", "libx264", "-preset", "fast", "-crf", "15",
			"-pix_fmt", "yuv420p", "-movflags", "+faststart", Path.Combine(Out, name + ".mp4") })
			info.ArgumentList.Add(value);
		return Process.Start(info)!;
	}

	/// <summary>
	/// Renders each selected shot of a world into one video, checking every frame's readiness and
	/// quality, and records per-shot evidence.
	/// </summary>
	static void Render(Simulation sim, WorldRenderer renderer, OffscreenSurface surface, NativeTrailerShot[] shots, Vector2 farm, string file) {
		// Drafts write no video; the writer is disposed after all shots of this world.
		using var video = Draft ? null : new NativeVideoWriter(EncoderProcess(file), surface, Pipeline);
		foreach (NativeTrailerShot shot in shots) {
		// Shots outside the filter are skipped but still share the same video and renderer.
		if (Only is not null && !Only.Contains(shot.Name)) continue;
		// Fixed detail first warms at three times to find the largest shadow radius, then freezes
		// LOD and model choices for the whole shot.
		if (FixedDetail) {
			renderer.BeginNativeCinematicCapture();
			float originalStart = StartSeconds;
			float widestShadowRadius = 0;
			try {
				// The probe times are the start, the last frame time and their midpoint; Warm
				// reads StartSeconds, so it is temporarily overwritten.
				foreach (float value in new[] { originalStart, MathF.Max(originalStart, shot.Seconds - 1f / Fps), (originalStart + shot.Seconds) * .5f }) {
					StartSeconds = value;
					Warm(sim, renderer, surface, shot, farm);
					widestShadowRadius = Math.Max(widestShadowRadius, renderer.SunShadowRadius);
				}
			} finally { StartSeconds = originalStart; }
			// The radius gets an 8% margin and is rounded up to a multiple of 8: 100 becomes 108,
			// then 13.5 eights, which rounds up to 112.
			renderer.NativeCinematicShadowRadius = MathF.Ceiling(widestShadowRadius * 1.08f / 8) * 8;
			renderer.FreezeNativeCinematicCapture();
			// A final warm at the real start time runs with the frozen state, so the first
			// captured frame matches the rest.
			Warm(sim, renderer, surface, shot, farm);
		} else Warm(sim, renderer, surface, shot, farm);
		// Frames remaining from the start to the end of the shot: a 10 second shot starting at 2
		// seconds at 30 fps gives 240.
		int framesLeft = (int)MathF.Round((shot.Seconds - StartSeconds) * Fps);
		if (framesLeft <= 0) throw new ArgumentException("Start time lies beyond the selected shot.");
		// Drafts capture one frame; otherwise a positive limit caps the count.
		int count = Draft ? 1 : FrameLimit > 0 ? Math.Min(FrameLimit, framesLeft) : framesLeft;
		var frameMs = new List<double>(count);
		var diagnostics = new List<object>();
		var sw = Stopwatch.StartNew();
		(uint, uint)? frozenSignature = null;
		for (int i = 0; i < count; ++i) {
				// The disk budget is checked every 30 frames, once per second at 30 fps.
				if (i % 30 == 0) CheckDiskBudget();
			// Frame times advance by 1/Fps from StartSeconds; a draft uses the midpoint instead.
			float time = Draft ? shot.Seconds * .5f : StartSeconds + i / (float)Fps;
			NativeTrailerPose pose = Sample(shot, time);
			SetPresentationClock(renderer, shot, time);
			renderer.NativeFocusStrength = pose.Depth;
			renderer.NativeFocusHint = CityCamera.DistanceAt(pose.Zoom) * CityCamera.EyeScaleAt(pose.Zoom, pose.Lens);
			renderer.NativeFocusPoint = NativeTrailerTimeline.DepthUv(pose.FocusPoint);
			// Drafts skip the simulation step, so their world state stays at the warm state.
			if (!Draft) sim.Update(new FrameInput { HotbarSet = -1 }, 1f / Fps);
			// A fixed sun makes every lit surface, shadow direction and sky
			// band comparable between the camera shots.
			sim.Time.Day = .54f;
			CameraAt(sim, shot, time, farm);
			ApplyFilmFocus(sim, renderer, time);
			long start = Stopwatch.GetTimestamp();
			renderer.RenderPass(surface, sim, false, 0, 0, Width, Height, true);
			var wait = Stopwatch.StartNew();
			// Re-renders every 5 ms until nothing is pending, for up to 30 seconds; the frame time
			// below includes this settling.
			while (renderer.LastPlanetaryPendingChunks != 0 || renderer.LastPlanetaryPendingDistantRegions != 0
				|| renderer.NativeWaterPending || renderer.NativeLandPending || renderer.NativeSurfacePending != 0) {
				if (wait.Elapsed.TotalSeconds > 30)
					throw new Exception($"Frame did not settle at {shot.Name}/{time}: near={renderer.LastPlanetaryPendingChunks}; far={renderer.LastPlanetaryPendingDistantRegions}; water={renderer.NativeWaterPending}; land={renderer.NativeLandPending}; profiles={renderer.NativeSurfacePending}.");
				Thread.Sleep(5);
				renderer.RenderPass(surface, sim, false, 0, 0, Width, Height, true);
			}
			// Frame time measures the render call plus any settling passes.
			frameMs.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
			// The first frame sets the signature and every later frame must match it.
			if (FixedDetail) {
				// The frozen LOD/model identifiers must not change during the shot.
				var signature = renderer.NativeCinematicSignature();
				if (frozenSignature is { } expected && expected != signature)
					throw new InvalidOperationException("Een model- of terreinniveau veranderde tijdens de vaste filmopname.");
				frozenSignature = signature;
			}
			// Repeats the terrain pending check after the loop as a hard failure for the frame.
			if (renderer.LastPlanetaryPendingChunks != 0 || renderer.LastPlanetaryPendingDistantRegions != 0)
				throw new Exception("Native frame is incomplete: " + shot.Name + " at " + time);
			// Each frame must have multisampling of at least 2, ambient occlusion, depth of field
			// whenever focus strength is set, no post fallback and no pending or failed water,
			// land or surface work.
			if (renderer.LastMultisampleCount < 2 || !renderer.LastAmbientOcclusionActive
				|| (renderer.NativeFocusStrength > .001f && !renderer.LastDepthOfFieldActive)
				|| renderer.NativePostFallbackReason != "none"
				|| renderer.NativeWaterPending
				|| renderer.NativeLandPending || renderer.NativeLandError is not null || renderer.NativeSurfacePending != 0)
				throw new Exception($"Native frame quality/readiness failed: {shot.Name}/{time}; post={renderer.NativePostFallbackReason}; MSAA={renderer.LastMultisampleCount}; AO={renderer.LastAmbientOcclusionActive}; DOF={renderer.LastDepthOfFieldActive}; land={renderer.NativeLandError}.");
			// The presentation pass must have run exactly three bloom passes, a working cloud
			// shader and the terrain material.
			if (renderer.LastNativeBloomPasses != 3 || renderer.NativeCloudError is not null
				|| renderer.NativeCloudStatus is "gradient" or "shader-error"
				|| !renderer.LastNativeTerrainMaterial || !renderer.NativePresentationEnabled)
				throw new Exception("Native presentation pass failed: " + shot.Name + "; " + renderer.NativeCloudError);
				// Stills are taken at the first, middle and last frames; with a single draft
				// frame, all three are frame 0, so one PNG without an index suffix is written.
				if (i == 0 || i == count / 2 || i == count - 1) {
					// Capture reads the same target as video encoding; flush the
					// writer first so both see the finished frame.
					video?.Flush();
					// The middle frame is saved without an index suffix; the other two carry a
					// six-digit frame index.
					Png(surface.Capture(), "native-" + shot.Name + (i == count / 2 ? "" : $"-{i:D6}"));
					diagnostics.Add(new { frame = i, timeSeconds = time, eye = sim.Camera.Eye, forward = sim.Camera.Forward, focusPoint = renderer.NativeFocusPoint, focusDistance = float.IsFinite(renderer.NativeFocusDistance) ? renderer.NativeFocusDistance : (float?)null, focusBlend = renderer.NativeFocusBlend, zoom = pose.Zoom, yaw = pose.Yaw, tilt = pose.Tilt, lens = pose.Lens, depth = pose.Depth, animationSeconds = Film?.At(time).Actors, animationSignature = renderer.LastNativeCinematicJointSignature });
				}
				// Every frame, including still frames, is also handed to the video writer.
				video?.Capture();
			}
		// Flushes after each shot so the evidence below follows the shot's final frame.
		video?.Flush();
		sw.Stop();
		// Sorted so that the median and 95th-percentile reads below are plain index lookups.
		frameMs.Sort();
		// Evidence describes the shot's last frame; with 240 frames, the median is index 120 and
		// the 95th percentile index 227.
		Evidence.Add(new { shot = shot.Name, frames = count,
			realTownInstances = renderer.LastRealTownInstances, realTownTriangles = renderer.LastRealTownTriangles,
			animationFirstSeconds = AnimationAt(shot, StartSeconds), animationLastSeconds = AnimationAt(shot, StartSeconds + (count - 1) / (float)Fps),
			nearPending = renderer.LastPlanetaryPendingChunks,
			antialiasingActive = renderer.LastAntialiasingActive, antialiasingShaderSamples = renderer.LastAntialiasingShaderSamples,
			multisamples = renderer.LastMultisampleCount, depthOfFieldActive = renderer.LastDepthOfFieldActive,
			depthOfFieldTaps = renderer.LastDepthOfFieldTaps, ambientOcclusionActive = renderer.LastAmbientOcclusionActive,
			nativePresentation = renderer.NativePresentationEnabled, terrainMaterial = renderer.LastNativeTerrainMaterial,
			bloomPasses = renderer.LastNativeBloomPasses, softCloudActive = renderer.LastNativeSoftCloudActive,
			cloudStatus = renderer.NativeCloudStatus, cloudSteps = renderer.LastNativeCloudSteps,
			cloudQuadsSkipped = renderer.LastNativeCloudQuadsSkipped, cloudError = renderer.NativeCloudError,
			eye = sim.Camera.Eye, focusOffsetFromThreeQuarterTarget = sim.Camera.Eye - new Vector3(BrickRealTownPlan.OriginX, 41, BrickRealTownPlan.OriginZ), forward = sim.Camera.Forward, fovY = sim.Camera.FovY, dayPhase = sim.Time.Day,
			animationSeconds = renderer.NativeAnimationSeconds, atmosphereSpace = renderer.NativeAtmosphereSpace, atmosphereFog = renderer.NativeAtmosphereFog,
			postWorkingBytes = renderer.NativePostWorkingBytes, multisampleBytes = renderer.NativeMultisampleBytes,
			postFallback = renderer.NativePostFallbackReason, collapsedCityCatalogueCount = renderer.NativeSurfaceCatalogueCount,
			collapsedSilhouetteSets = renderer.NativeSurfaceMatchingSets, collapsedSilhouetteInstances = renderer.LastNativeSurfaceBuildings,
			collapsedSilhouetteTriangles = renderer.LastNativeSurfaceTriangles, collapsedSilhouetteBytes = renderer.NativeSurfaceGpuBytes,
			collapsedSilhouettePending = renderer.NativeSurfacePending, rampantSilhouetteError = renderer.NativeGeometryProfileError,
			fineWaterMapId = renderer.NativeFineWaterMapId, coarseWaterMapId = renderer.NativeCoarseWaterMapId,
			waterTextureBytes = renderer.NativeWaterTextureBytes, waterPending = renderer.NativeWaterPending,
			landTextureBytes = renderer.NativeLandTextureBytes, landPending = renderer.NativeLandPending,
			landError = renderer.NativeLandError, reversedDepth = renderer.LastNativeReversedDepth,
			studDistance = renderer.RealTownStudDistance, detailDistance = renderer.RealTownDetailDistance,
			sunShadowCasters = renderer.LastSunShadowCasters, sunFocusDistance = renderer.LastSunFocusDistance,
			sunShadowRadius = renderer.SunShadowRadius, sunFocusShift = renderer.LastSunFocusShift,
			terrainGpuBytes = renderer.LastPlanetaryGpuBytes, terrainStudGpuBytes = renderer.LastPlanetaryGroundStudGpuBytes,
			roadMaskBytes = renderer.NativeRoadMaskBytes, roadBackdropTriangles = renderer.NativeRoadBackdropTriangles,
			city30TerrainCaptureCenter = sim.CaptureStreamFocus,
			paletteBuildings = renderer.NativePaletteBuildings, cityModelCount = renderer.NativeCityModelCount,
			cityModelRows = renderer.NativeCityModelRows, cityModelError = renderer.LastNativeCityModelError,
			cinematicActors = renderer.LastNativeCinematicActors, cinematicParts = renderer.LastNativeCinematicParts,
			cinematicTriangles = renderer.LastNativeCinematicTriangles,
			cinematicStationRows = renderer.NativeCityModelRowCount("foto-plek"),
			cinematicCathedralRows = renderer.NativeCityModelRowCount("foto-molenvelden~m"),
			realTownLodBias = renderer.ActiveRealTownLodBias, cinematicTerrainFrozen = renderer.NativeCinematicTerrainFrozen,
			cinematicTerrainMeshes = renderer.NativeCinematicTerrainMeshes,
			cinematicResidentStaticParts = FixedDetail ? 0 : -1,
			cinematicStaticUploads = FixedDetail ? 0 : -1,
			cinematicBuildingLodSignature = frozenSignature,
			realTownResidentShells = renderer.RealTownResidentShells, realTownShellGpuBytes = renderer.RealTownShellGpuBytes,
			configuredShellChunks = sim.ViewDistanceChunks, electedMeshTriangles = renderer.LastPlanetaryTriangles,
			electedMeshParts = renderer.LastPlanetaryPartInstances,
			groundPresentation = sim.Planetary.GroundPresentation,
			generatedTerrainGeometry = sim.World.CustomLandscape ? (object?)renderer.NativeTerrainGeometryAudit(sim) : null,
			processMemoryBytes = Process.GetCurrentProcess().PrivateMemorySize64,
			observedTransition = shot.Linear ? "linear" : "eased",
			diagnostics,
			videoWallSeconds = Draft ? 0 : (float)count / Fps, renderWallSeconds = sw.Elapsed.TotalSeconds,
			gpuMedianFrameMs = frameMs[frameMs.Count / 2], gpuP95FrameMs = frameMs[(int)((frameMs.Count - 1) * .95)],
			readback = Pipeline ? "pipelined" : "serial", gpuReadbackBytes = video?.GpuReadbackBytes ?? 0, videoCaptureMs = video?.CaptureMilliseconds ?? 0, videoBackpressureMs = video?.BackpressureMilliseconds ?? 0
		});
		// One summary line per shot with the instance, triangle and GPU memory counts of the last
		// frame.
		Console.WriteLine($"{shot.Name}: {count} frames; {renderer.LastRealTownInstances} real part instances; {renderer.LastRealTownTriangles} triangles; terrain GPU {renderer.LastPlanetaryGpuBytes / 1048576} MiB, studs {renderer.LastPlanetaryGroundStudGpuBytes / 1048576} MiB; models {renderer.NativeCityModelCount}/{renderer.NativeCityModelRows}.");
		}
	}

	/// <summary>
	/// Packs one instance as 14 floats: part, colour, the 3×3 rotation-scale part transposed, then
	/// the translation.
	/// </summary>
	static float[] FilmRow(RealTownPack.Instance p) {
		// Native Matrix is row-vector major; write the shader's column-major rows explicitly.
		Matrix4x4 m = p.Transform;
		return [p.Part, p.Colour, m.M11, m.M21, m.M31, m.M12, m.M22, m.M32, m.M13, m.M23, m.M33, m.M41, m.M42, m.M43];
	}
	/// <summary>
	/// Exports the world, models, slices, occluders and motion data a film scene needs as one JSON
	/// file, without rendering anything.
	/// </summary>
	static void WriteFilmContext(string sourceHash, string? requested, string? requestedSlices = null) {
		string path = Path.Combine(Out, "native-film-context.json");
		// An existing context file is never overwritten.
		if (File.Exists(path)) throw new IOException("Film context already exists.");
		Simulation sim = LoadOwn();
		// Only the starter world with seed 94071 and a custom landscape is accepted.
		if (!sim.World.CustomLandscape || sim.World.Seed != 94071)
			throw new InvalidDataException("The native film context requires the original Starter world.");
		RealTownPack pack = RealTownPack.Shared!;
		Vector3 origin = new(BrickRealTownPlan.OriginX, 41, BrickRealTownPlan.OriginZ);
		// Requested model ids are comma-separated; an empty or missing list gives no models.
		string[] ids = (requested ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
		// At most 16 distinct ids, each at most 100 characters and present in the pack.
		if (ids.Length > 16 || ids.Distinct().Count() != ids.Length
			|| ids.Any(id => id.Length > 100 || !pack.Models.ContainsKey(id)))
			throw new InvalidDataException("Unknown resident film model.");
		// Each model contributes 14 floats per instance, at most 1200 instances.
		var models = ids.Select(id => {
			RealTownPack.Model model = pack.Models[id];
			// 1200 instances give at most 16800 floats per model.
			if (model.Instances.Length > 1200) throw new InvalidDataException("Film library model exceeds its row budget.");
			return new { id, count = model.Instances.Length, instances = model.Instances.SelectMany(FilmRow).ToArray() };
		}).ToArray();
		// Slices are written as "model:start:count", separated by commas.
		string[][] slices = (requestedSlices ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
			.Select(static s => s.Split(':')).ToArray();
		// Slice model ids resolve first through the own city models, then through a variant recipe
		// of a pack model, which also carries the mirror flag.
		NativeCityModels ownModels = NativeCityModels.LoadShared(pack);
		(RealTownPack.Model Model, bool Mirrored)? Resolve(string id) {
			// Resolve returns null when neither lookup knows the id, and BadSlice rejects that
			// slice.
			if (ownModels.TryResolve(id, out var own, out bool mirrored)) return (own.Model, mirrored);
			CityModelVariants.Recipe recipe = default;
			return CityModelVariants.TryParse(id, out recipe) && pack.Models.TryGetValue(recipe.Source, out RealTownPack.Model? source)
				? (source, recipe.Mirrored) : null;
		}
		// A slice needs three parts, a resolvable model, 1 to 512 rows and an end inside the
		// model: "m:10:20" needs at least 30 instances.
		bool BadSlice(string[] p) => p.Length != 3
			|| Resolve(p[0]) is not ({ } slicedModel, _)
			|| !int.TryParse(p[1], out int start) || !int.TryParse(p[2], out int count)
			|| start < 0 || count is < 1 or > 512
			|| start + count > slicedModel.Instances.Length;
		// At most four slices; any bad slice rejects the whole export.
		if (slices.Length > 4 || slices.Any(BadSlice))
			throw new InvalidDataException("Invalid film row slice.");
		var sliced = slices.Select(p => {
			int start = int.Parse(p[1]), count = int.Parse(p[2]);
			var (source, mirrored) = Resolve(p[0])!.Value;
			return new { model = p[0], start, count, mirrored,
				instances = source.Instances.Skip(start).Take(count).SelectMany(FilmRow).ToArray() };
		}).ToArray();
		// Spectators and motion data come from the city-life catalogue, relative to the same
		// origin.
		object spectators = FilmSpectators(pack);
		var occluders = new List<object>();
		Vector3 min = default, max = default;
		// Only placed sets whose box spans at most 110 on both X and Z become occluders, stored
		// relative to the film origin.
		foreach (var set in sim.World.PlacedTownSets)
			if (World.TryGetPlacedTownSetBox(set.Model, set.Position, set.QuarterTurns, out min, out max)
				&& max.X - min.X <= 110 && max.Z - min.Z <= 110) {
				min -= origin; max -= origin;
				occluders.Add(new { minX = min.X, minY = min.Y, minZ = min.Z, maxX = max.X, maxY = max.Y, maxZ = max.Z, marker = "", skip = false });
			}
		// Single requires exactly one cathedral set; its position is stored relative to the same
		// origin as all other rows.
		var station = sim.World.PlacedTownSets.Single(s => s.Model == "foto-molenvelden~m");
		Vector3 cathedralRow = station.Position - origin;
		// The context ties itself to the save hash, the pack fingerprint and the renderer module
		// id, so a film scene built from it can be checked against those.
		var context = new {
			format = "funcraft-native-film-context-v1", seed = sim.World.Seed,
			sourceSaveSha256 = sourceHash, packFingerprint = NativeFilmScene.Fingerprint(pack), cathedralRow = new {
				model = station.Model, quarterTurns = station.QuarterTurns, slot = station.Slot,
				position = new[] { cathedralRow.X, cathedralRow.Y, cathedralRow.Z } }, streetMap = sim.CityStreetMap(p => p - origin),
			occluders, parts = pack.Parts.Select(p => new { name = p.Name,
				min = new[] { p.Min.X, p.Min.Y, p.Min.Z },
				max = new[] { p.Max.X, p.Max.Y, p.Max.Z },
				triangles = p.Indices.Length / 3 }).ToArray(), models, sliced,
			spectators, motion = FilmMotionContext(sim, pack, origin), sourceRenderer = typeof(WorldRenderer).Module.ModuleVersionId.ToString(), physicalVehicleHierarchy = true
		};
		// Unlike the result files, this JSON is written compact with camel-case names.
		var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
		string json = JsonSerializer.Serialize(context, options);
		// The serialized context is limited to 8 MiB of UTF-8.
		if (Encoding.UTF8.GetByteCount(json) > 8 * 1024 * 1024)
			throw new InvalidDataException("Film context exceeds 8 MiB.");
		// The save is hashed once more just before writing, so a change during preparation
		// prevents the file from being created.
		string hashNow = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Save))).ToLowerInvariant();
		if (hashNow != sourceHash) throw new IOException("The source save changed while preparing the native film.");
		File.WriteAllText(path, json);
		Console.WriteLine("Read-only native film context: " + path);
	}
	/// <summary>
	/// Renders the loaded film as a single shot whose poses and animation all come from the film
	/// itself.
	/// </summary>
	static void RenderFilmWorld(GraphicsDevice device, OffscreenSurface surface) {
		// A street film uses a freshly generated starter world; any other film uses the loaded
		// save.
		Simulation sim = Film!.Street
			? new(94071, 256, View, edition: WorldEdition.Parts, partsLayoutVersion: BrickCityPlan.OwnCityLayoutVersion,
				landscapeTemplate: CityLandscapeTemplate.Starter)
			: LoadOwn();
		Configure(sim);
		sim.EnablePlanetaryRoundWorld();
		using var renderer = Renderer(device);
		// Film models and hidden source parts are installed before warming, so the first settled
		// pass already includes them.
		renderer.SetNativeCinematicModels(Film!.Models);
		renderer.SetNativeCinematicHiddenParts(sim.World, Film.HiddenParts);
		// Timeline values are placeholders, since Sample and AnimationAt both read the film while
		// it is set.
		var shot = new NativeTrailerShot("film", Film.Seconds, Film.Frames[0].Pose, Film.Frames[^1].Pose, false, Film.Street, float.NaN, float.NaN, true);
		Render(sim, renderer, surface, [shot], Vector2.Zero, "film");
	}

	/// <summary>
	/// Chooses a depth-of-field distance on parade shots by projecting the film's tracked actors
	/// into the current view.
	/// </summary>
	static void ApplyFilmFocus(Simulation sim, WorldRenderer renderer, float seconds) {
		// Defaults that apply whenever no film focus is chosen: distance unset (NaN) and blend 1.
		renderer.NativeFocusDistance = float.NaN;
		renderer.NativeFocusBlend = 1;
		// Only films that enable parade focus go further.
		if (Film?.ParadeFocus != true) return;
		NativeFilmFrame frame = Film.At(seconds);
		Vector3 eye = sim.Camera.Eye, forward = sim.Camera.Forward;
		// Builds a right and up basis from the camera forward and world up for the projection
		// below.
		Vector3 right = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, forward));
		Vector3 up = Vector3.Cross(forward, right);
		// Vertical is the half-height of the view at unit distance; aspect uses the render size,
		// 1.78 for 2880×1620.
		float vertical = MathF.Tan(sim.Camera.FovY * .5f), aspect = (float)Width / Height;
		var candidates = new List<(int Id, float Distance, float Error)>();
		// Only actors with ids 0 to 2 are considered.
		foreach (NativeCinematicActor actor in frame.Actors.Where(a => a.Id is >= 0 and <= 2)) {
			// Actor positions are relative to the plan origin; the fixed height places the point
			// above the cathedral floor at 41.
			Vector3 point = actor.Position + new Vector3(BrickRealTownPlan.OriginX, 43.3f, BrickRealTownPlan.OriginZ) - eye;
			float dot = Vector3.Dot(point, forward);
			// Actors behind the camera or less than 0.5 ahead are ignored.
			if (dot < .5f) continue;
			// Normalised screen position, where ±1 is the frame edge: 100 ahead and 20 to the
			// right at a 45° lens gives x ≈ 20/(100·0.414·1.78) ≈ 0.27.
			float x = Vector3.Dot(point, right) / (dot * vertical * aspect);
			float y = Vector3.Dot(point, up) / (dot * vertical);
			// A margin of 8% beyond the frame edge is allowed; the distance is capped at 2000.
			if (MathF.Abs(x) <= 1.08f && MathF.Abs(y) <= 1.08f)
				candidates.Add((actor.Id, MathF.Min(2000, dot), MathF.Abs(x) + MathF.Abs(y)));
		}
		// When no actor is in view, the defaults set above stay in place.
		if (candidates.Count == 0) return;
		// Actor 1 is preferred whenever it is visible; otherwise the actor nearest the centre, by
		// |x|+|y|, wins.
		var selected = candidates.Any(a => a.Id == 1) ? candidates.First(a => a.Id == 1)
			: candidates.MinBy(a => a.Error);
		renderer.NativeFocusDistance = selected.Distance;
		renderer.NativeFocusBlend = frame.FocusBlend;
	}

	/// <summary>
	/// Drives the ordinary city-life controller through the renderer, records live play, then tests
	/// pause, mask rebuilding and world switching.
	/// </summary>
	static void RenderLiveCity(GraphicsDevice device, OffscreenSurface surface) {
		Simulation sim = LoadOwn();
		using var renderer = Renderer(device);
		using var life = new NativeCityLife(Console.WriteLine);
		// Live play turns photo mode and preview quality off, unlike the other paths.
		renderer.NativePhotoMode = false;
		renderer.NativePreviewQuality = false;
		// Fixed inspection pose in plan coordinates, used until a moving actor has been found.
		var inspection = new NativeTrailerPose(-948.53f, -110.38f, .36f, 1.6572f, -.16f, 45);
		var view = new NativeTrailerShot("live", 4, inspection, inspection, false, false);
		CameraAt(sim, view, 0, default);
		life.Update(sim, renderer, 1f / Fps);
		// Polls every 2 ms until the controller is ready and its last frame is less than 0.034 s
		// behind its clock, which is about one 30 fps frame, within 15 seconds.
		void Ready() {
			var readyTimer = Stopwatch.StartNew();
			// A controller error stops the wait at once instead of running into the timeout.
			while (!life.Ready || life.LastFrame.Time < life.Clock - .034) {
				if (life.Error is not null) throw new Exception("Live controller: " + life.Error);
				if (readyTimer.Elapsed.TotalSeconds > 15) throw new Exception("Live worker did not produce its next frame.");
				Thread.Sleep(2);
				life.ReadReadyFrame(renderer);
			}
		}
		// The first update must finish before warming starts.
		Ready();
		// One live step: advance the simulation, re-place the camera, advance city life by one
		// frame and wait for its result.
		void Step(NativeTrailerShot shot) {
			sim.Update(new FrameInput { HotbarSet = -1 }, 1f / Fps);
			CameraAt(sim, shot, 0, default);
			life.Update(sim, renderer, 1f / Fps);
			Ready();
		}
		// The warm pass prepares the inspection view; NaN afterwards leaves the animation clock to
		// the live controller.
		Warm(sim, renderer, surface, view, default);
		renderer.NativeAnimationSeconds = double.NaN;
		// Six seconds of steps at the inspection view let traffic and walkers get moving before
		// one is chosen.
		for (int i = 0; i < Fps * 6; ++i) Step(view);
		// Frame the nearest moving vehicle or walker from the side of its lane.
		var lane = life.LastFrame.Actors
			.Where(a => (LiveWalker ? a.Id is >= 1000 and < 2000 : a.Id >= 2000) && a.Speed > .5f)
			.OrderBy(a => Vector2.DistanceSquared(new(a.Position.X, a.Position.Z), new(inspection.X, inspection.Z))).First();
		// Along and across are the lane direction and its side vector in the XZ plane, derived
		// from the actor's yaw.
		Vector2 along = new(MathF.Cos(lane.Yaw), -MathF.Sin(lane.Yaw));
		Vector2 across = new(MathF.Sin(lane.Yaw), MathF.Cos(lane.Yaw));
		// The focus sits 2 (walker) or 7 (vehicle) to the side of the actor, and the eye 10 or 15
		// further along the lane.
		Vector2 focus = new Vector2(lane.Position.X, lane.Position.Z) + across * (LiveWalker ? 2f : 7f);
		Vector2 eyePoint = focus + along * (LiveWalker ? 10f : 15f);
		// Yaw points from the eye towards the focus, with the same atan2 order as the reference
		// direction.
		float viewYaw = MathF.Atan2(focus.X - eyePoint.X, focus.Y - eyePoint.Y);
		var motionPose = new NativeTrailerPose(eyePoint.X, eyePoint.Y, 0, viewYaw, -.12f, 56);
		// The eye height is set relative to the actor's height.
		view = new NativeTrailerShot("live", 4, motionPose, motionPose, false, true,
			EyeHeight: lane.Position.Y + (LiveWalker ? 2.5f : 3.2f));
		// A supplied still reference replaces the automatic first-traffic view.
		if (ReferenceFile is not null) view = ReferenceShot();
		// Prepare the exact camera before measuring the moving renderer, then
		// reset its animation clock at the first measured frame.
		Warm(sim, renderer, surface, view, default);
		// Reset again after the second warm, so the measured frames start from the controller's
		// own clock.
		renderer.NativeAnimationSeconds = double.NaN;
		var frames = new List<object>();
		var vehicles = new HashSet<int>();
		var walkers = new HashSet<int>();
		var previous = new Dictionary<int, Vector3>();
		var cpuMs = new List<double>();
		using var writer = Draft ? null : new NativeVideoWriter(EncoderProcess("live-play"), surface, Pipeline);
		// Live recording lasts at most four seconds, and the frame limit can shorten it.
		int total = FrameLimit > 0 ? Math.Min(FrameLimit, Fps * 4) : Fps * 4;
		for (int i = 0; i < total; ++i) {
			// Unlike Render, the disk budget is checked on every live frame.
			CheckDiskBudget();
			long cpu = Stopwatch.GetTimestamp();
			Step(view);
			cpuMs.Add(Stopwatch.GetElapsedTime(cpu).TotalMilliseconds);
			renderer.RenderPass(surface, sim, false, 0, 0, Width, Height, true);
			// More than 128 actors, 16384 parts or two million triangles in any frame stop the
			// run.
			if (life.LastFrame.Actors.Length > 128 || life.LastFrame.Parts > 16384 || life.LastFrame.Triangles > 2000000) throw new Exception("Live actor budget exceeded.");
			// An actor counts as moving once its position changes by more than 0.001 between
			// consecutive frames; ids from 2000 are vehicles and 1000–1999 walkers.
			foreach (var a in life.LastFrame.Actors) {
				if (previous.TryGetValue(a.Id, out var p) && Vector3.Distance(a.Position, p) > .001f) {
					if (a.Id >= 2000) vehicles.Add(a.Id);
					else if (a.Id >= 1000) walkers.Add(a.Id);
				}
				previous[a.Id] = a.Position;
			}
			// Stills at the first, middle and last frames, with the writer flushed first as in
			// Render.
			if (i == 0 || i == total / 2 || i == total - 1) {
				writer?.Flush();
				Png(surface.Capture(), "live-play-" + i.ToString("D6"));
				frames.Add(new { frame = i, clock = life.Clock, actorTime = life.LastFrame.Time,
					actors = life.LastFrame.Actors, signature = renderer.LastNativeCinematicJointSignature,
					realPartInstances = renderer.LastNativeCinematicParts, triangles = renderer.LastNativeCinematicTriangles,
					eye = sim.Camera.Eye, forward = sim.Camera.Forward });
			}
			writer?.Capture();
		}
		writer?.Flush();
		// At least one vehicle and one walker must have moved during recording.
		if (vehicles.Count == 0 || walkers.Count == 0) throw new Exception("The ordinary controller did not move traffic and walkers.");
		// Five updates with zero time step must leave the controller clock, the cinematic seconds
		// and the joint signature unchanged.
		double before = life.Clock, beforeCinematic = renderer.NativeCinematicSeconds;
		uint beforeSignature = renderer.LastNativeCinematicJointSignature;
		for (int i = 0; i < 5; ++i) {
			sim.Update(new FrameInput { HotbarSet = -1 }, 0);
			life.Update(sim, renderer, 0);
			renderer.RenderPass(surface, sim, false, 0, 0, Width, Height, true);
		}
		if (life.Clock != before || renderer.NativeCinematicSeconds != beforeCinematic
		 || renderer.LastNativeCinematicJointSignature != beforeSignature)
			throw new Exception("Live actors moved while paused.");
		// The camera moves to the first resident of the motion context to stand near a source
		// figure.
		var startMotion = NativeCityLifeCatalog.FilmMotionContext(sim, RealTownPack.Shared!, new(BrickRealTownPlan.OriginX, 41, BrickRealTownPlan.OriginZ));
		var firstResident = startMotion.Residents.First();
		var pedestrian = new NativeTrailerPose(firstResident.Position[0], firstResident.Position[2], .4f, 1.6f, -.16f, 45);
		var idle = new NativeTrailerShot("live", 1, pedestrian, pedestrian, false, false);
		CameraAt(sim, idle, 0, default); Step(idle);
		// Removing a source figure must rebuild the live masks.
		NativeCinematicHiddenPart old = life.SourceMasks.First();
		// Removing the first masked source part must raise the rebuild count and drop that mask.
		int beforeRestart = life.Rebuilds;
		sim.World.RemoveRealTownPart(2000000 + old.Slot, old.Instance);
		Step(idle);
		if (life.Rebuilds <= beforeRestart || life.SourceMasks.Contains(old))
			throw new Exception("A removed source figure retained its old live mask.");
		// Handing the controller a different world must clear its readiness, hidden parts and
		// drawn actors.
		int beforeWorldSwitch = life.Rebuilds;
		Simulation sim2 = new(123, 96, 3, edition: WorldEdition.Parts, partsLayoutVersion: BrickCityPlan.OwnCityLayoutVersion);
		life.Update(sim2, renderer, 1f / Fps);
		if (life.Ready || life.HiddenParts != 0 || renderer.LastNativeCinematicActors != 0)
			throw new Exception("Live actors leaked into another world.");
		var oldWorld = sim.World;
		// Reloading the own save creates a new world object, which must make the controller ready
		// again through a further rebuild.
		sim = LoadOwn();
		CameraAt(sim, idle, 0, default);
		Step(idle);
		if (ReferenceEquals(oldWorld, sim.World) || !life.Ready || life.Rebuilds <= beforeWorldSwitch)
			throw new Exception("Returning to an own city did not restart live actors.");
		// The live result file records the moved actor counts, CPU step times and the still-frame
		// details.
		File.WriteAllText(Path.Combine(Out, "native-live.result.json"), JsonSerializer.Serialize(new {
			success = true, controller = "same NativeCityLife.Update as ordinary Program loop",
			embeddedJavaScript = "embedded Jint, no Node/browser process", vehicleActors = vehicles.Count,
			walkerActors = walkers.Count, firstActor = lane.Id, walkerMode = LiveWalker,
			realWorkersActivateParts = true, discreteMotionRowsWithoutRebuild = true,
			livesLockedWhilePaused = true, modelReloadReestablishesActors = true,
			sameCameraRestartsLivingCity = false,
			averageCpuFrameMs = cpuMs.Average(), maxCpuFrameMs = cpuMs.Max(),
			rebuilds = life.Rebuilds, frames }, Json));
		// The live shot is added to the evidence that the final result file of RunCore includes.
		Evidence.Add(new { shot = "live-play", frames = total, realWorkersActivateParts = true,
			vehicleActors = vehicles.Count, walkerActors = walkers.Count,
			discreteMotionRowsWithoutRebuild = true, livesLockedWhilePaused = true, modelReloadReestablishesActors = true });
	}

	/// <summary>
	/// Delegates to the city-life catalogue, as FilmMotionContext below does.
	/// </summary>
	static object FilmSpectators(RealTownPack pack) => NativeCityLifeCatalog.FilmSpectators(pack);

	static object FilmMotionContext(Simulation sim, RealTownPack pack, Vector3 origin) => NativeCityLifeCatalog.FilmMotionContext(sim, pack, origin);
}
