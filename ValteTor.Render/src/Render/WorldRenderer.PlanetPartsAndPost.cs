/*
 * Builds, caches and draws instanced planetary part batches, and runs a full-screen post chain for
 * depth of field, ambient occlusion, bloom and a final compose. RetainPlanetPartView keeps one
 * view per local index and rebuilds it only when the set or versions of usable planets change.
 * Batches hold reference-counted shared prototype meshes, which TrimPlanetPartPrototypes frees
 * once unreferenced. DrawPlanetParts draws the near or far batches of a view and restores world
 * shader state afterwards. Per frame, ConfigureNativePost decides which effects are wanted, then
 * RenderNativePost runs its passes through NativePostPass, and all passes share the _post
 * constants, which each pass overwrites in part.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using ValteTor.Common;
using ValteTor.Common.Browser;
using ValteTor.Core;
using Jint;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Buffer = Vortice.Direct3D11.ID3D11Buffer;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable {
	private PlanetPartView RetainPlanetPartView(BrowserPlanetaryVisuals visual, int local)
	{
		// A missing entry gets an empty placeholder view, so the reuse test below fails whenever
		// any usable planet exists, and the placeholder is replaced later.
		if (!_planetPartViews.TryGetValue(local, out var newView)) _planetPartViews[local] = newView = new PlanetPartView();
		bool reusable = true;
		int usablePlanets = 0;
		// A planet counts only when it has GPU data with at least one part source. The cached view
		// is reused when every such planet's version matches and the counts agree: cached
		// {A:3,B:5} against usable A at 3 and B at 5 is reused, but if B loses its parts the count
		// is 1 against 2 and the view is rebuilt.
		foreach (var key in visual.Keys) if (_planetGpu.TryGetValue(key, out var gpu) && gpu.PartSources.Length > 0)
		{
			usablePlanets++;
			if (!newView.Versions.TryGetValue(key, out var version) || version != gpu.Version) reusable = false;
		}
		if (reusable && usablePlanets == newView.Versions.Count) return newView;
		var view = new PlanetPartView();
		var changedGroups = new Dictionary<PlanetPartGroupKey, List<PlanetPartInstance>>();
		foreach (var key in visual.Keys) if (_planetGpu.TryGetValue(key, out var gpu) && gpu.PartSources.Length > 0)
		{
			// The first usable planet's anchor becomes the view anchor. The other planets'
			// instances are offset relative to it, so all batches of a view share one coordinate
			// origin.
			if (view.Versions.Count == 0) view.Anchor = gpu.Anchor;
			view.Versions.Add(key, gpu.Version);
			var offset = new Vector4(gpu.Anchor.RelativeTo(view.Anchor), 0);
			foreach (var source in gpu.PartSources) AddPlanetPartSpatialGroups(changedGroups, source.PartIndex, source.Colour, !gpu.Far || gpu.Atmospheric, source.Instances, offset, PlanetarySpatialCulling, gpu.Far);
		}
		var batches = new List<PlanetPartBatch>(changedGroups.Count);
		try
		{
			foreach (var group in changedGroups)
			{
				var prototype = PlanetPartMesh(group.Key.Part, group.Key.Colour, !group.Key.Far);
				var instances = group.Value.ToArray();
				// Bounds cover the prototype box placed at every instance, in anchor space.
				// DrawPlanetParts uses them for frustum culling and occlusion.
				var bounds = PlanetPartInstanceBounds(prototype.Min, prototype.Max, instances);
				var instanceBuffer = Vb(instances, instances.Length * PlanetPartInstance.Stride);
				// Raising the count keeps this prototype out of TrimPlanetPartPrototypes, which
				// frees only prototypes at zero references.
				prototype.References++;
				batches.Add(new PlanetPartBatch
				{
					Prototype = prototype, InstanceBuffer = instanceBuffer, Count = instances.Length,
					Atmospheric = group.Key.Atmospheric, Far = group.Key.Far, Colour = group.Key.Colour, Min = bounds.Minimum, Max = bounds.Maximum
				});
			}
			view.Batches = [.. batches];
			// The old view is disposed only after every batch was built, so a failure leaves the
			// previous cached view intact.
			newView.Dispose();
			_planetPartViews[local] = view;
			TrimPlanetPartPrototypes();
			return view;
		}
		catch
		{
			// Partly built batches are released, prototypes left without references are trimmed,
			// and the exception is rethrown while the cache keeps the old view.
			foreach (var batch in batches) batch.Dispose();
			TrimPlanetPartPrototypes();
			throw;
		}
	}
	private void TrimPlanetPartPrototypes()
	{
		// The keys are snapshotted with ToArray because entries are removed from the dictionary
		// inside the loop.
		foreach (var key in _planetPartPrototypes.Where(p => p.Value.References == 0).Select(p => p.Key).ToArray())
		{
			_planetPartPrototypes[key].Dispose();
			_planetPartPrototypes.Remove(key);
		}
	}
	private void EnsurePlanetPartShader()
	{
		// The shader and layout are compiled once and then reused. A failure leaves _planetPartVs
		// null, so the next call tries again.
		if (_planetPartVs is not null) return;
		var compile = Compiler.Compile(PlanetPartShaderSource, "VSPlanetPart", "planet-part-instances.hlsl", "vs_4_0", out var blob, out var errors);
		try
		{
			if (compile.Failure) throw new InvalidOperationException("De componentshader kon niet worden gemaakt: " + errors?.AsString());
			// If the input layout cannot be created, the catch disposes the new vertex shader and
			// clears it, so the early return above does not see a half-built state.
			_planetPartVs = _gd.Device.CreateVertexShader(blob.AsSpan());
			_planetPartLayout = _gd.Device.CreateInputLayout(PlanetPartLayout, blob.AsSpan());
		}
		catch { _planetPartVs?.Dispose(); _planetPartVs = null; throw; }
		finally { blob?.Dispose(); errors?.Dispose(); }
	}
	/// <summary>
	/// The far flag selects which batches of the view are drawn, so the near and far passes can
	/// share one view. Only the far pass runs occlusion tests.
	/// </summary>
	private void DrawPlanetParts(PlanetPartView view, Matrix4x4 projection, PlanetVector origin, PlanetVector eye, float[] fog, float density, ref FrameCB frame, bool far = true)
	{
		if (view.Batches.Length == 0) return;
		EnsurePlanetPartShader();
		var c = _gd.Ctx;
		// The anchor's offset from the origin goes into ViewProj, so instance data stays in small
		// anchor-relative coordinates.
		frame.ViewProj = Matrix4x4.CreateTranslation(view.Anchor.RelativeTo(origin)) * projection;
		// The eye is moved into anchor space and CamPos.W is kept as it was.
		frame.CamPos = new Vector4(eye.RelativeTo(view.Anchor), frame.CamPos.W);
		BindPlanetCoverage(view.Anchor);
		BindSunLighting(view.Anchor, true, !far);
		c.VSSetShader(_planetPartVs);
		c.IASetInputLayout(_planetPartLayout);
		foreach (var batch in view.Batches)
		{
			if (batch.Far != far) continue;
			// Batch bounds are in anchor space, which matches ViewProj because the anchor
			// translation is already part of it.
			if (PlanetarySpatialCulling && !PlanetFarInView(batch.Min, batch.Max, frame.ViewProj)) continue;
			var pending = batch;
			if (far) {
				var relativeMin = view.Anchor.RelativeTo(origin);
				// For occlusion the bounds are moved into origin-relative space by adding the
				// anchor offset.
				if (PlanetOccluded(pending, relativeMin + pending.Min, relativeMin + pending.Max)) {
					LastOccludedFarPartBatches++;
					// Triangles are counted as long: 36 indices and 100 instances give 12 × 100 =
					// 1200.
					LastOccludedFarTriangles += pending.Prototype.IndexCount / 3L * pending.Count;
					continue;
				}
			}
			var prototype = pending.Prototype;
			// Only atmospheric batches get the fog colour and density. The constant buffer is
			// updated per batch because Fog can change between batches.
			frame.Fog = batch.Atmospheric
				? new Vector4(fog[0], fog[1], fog[2], density)
				: Vector4.Zero;
			_gd.UpdateFrameCB(in frame);
			c.IASetVertexBuffer(0, prototype.VertexBuffer, Vertex.Stride, 0);
			c.IASetVertexBuffer(1, batch.InstanceBuffer, PlanetPartInstance.Stride, 0);
			c.IASetIndexBuffer(prototype.IndexBuffer, Format.R32_UInt, 0);
			c.DrawIndexedInstanced((uint)prototype.IndexCount, (uint)batch.Count, 0, 0, 0);
			LastPlanetaryPartInstances += batch.Count;
			LastPlanetaryPartDrawCalls++;
			LastDrawCalls++;
			LastPlanetaryTriangles += prototype.IndexCount / 3L * batch.Count;
		}
		// World layout and shader are restored, the far pass restoring _planetFarVs, and instance
		// slot 1 is unbound so later world draws do not read the instance buffer.
		c.IASetInputLayout(_gd.WorldLayout);
		c.VSSetShader(far ? _planetFarVs : _gd.WorldVS);
		c.IASetVertexBuffer(1, null, 0, 0);
	}
	private void DisposePlanetaryParts()
	{
		foreach (var view in _planetPartViews.Values) view.Dispose();
		_planetPartViews.Clear();
		foreach (var prototype in _planetPartPrototypes.Values) prototype.Dispose();
		_planetPartPrototypes.Clear();
		_planetPartVs?.Dispose(); _planetPartVs = null;
		_planetPartLayout?.Dispose(); _planetPartLayout = null;
		DisposePlanetOcclusion();
		DisposeRealTown();
		_townVs?.Dispose(); _townVs = null; _townPs?.Dispose(); _townPs = null; _townLayout?.Dispose(); _townLayout = null; _townConstants?.Dispose(); _townConstants = null;
	}
	/// <summary>
	/// Each vertex takes 15 floats, with the position at 9–11. Positions relative to `from` are
	/// made absolute and then made relative to `to`. A copy is returned, so the source array is
	/// left unchanged.
	/// </summary>
	internal static float[] RebasePlanetQuads(float[] source, PlanetVector from, PlanetVector to)
	{
		if (source.Length % 15 != 0) throw new ArgumentException("Incomplete planetary quad.");
		var rebased = (float[])source.Clone();
		for (int v = 0; v < rebased.Length; v += 15)
		{
			var p = (from + new PlanetVector(source[v + 9], source[v + 10], source[v + 11])).RelativeTo(to);
			rebased[v + 9] = p.X; rebased[v + 10] = p.Y; rebased[v + 11] = p.Z;
		}
		return rebased;
	}
	public bool NativePhotoMode { get; set; }
	public bool NativePreviewQuality { get; set; }
	public bool LastDepthOfFieldActive { get; private set; }
	public bool LastAmbientOcclusionActive { get; private set; }
	/// <summary>
	/// Profile.X is read as a flag: any value above one half counts as on.
	/// </summary>
	public bool NativePresentationEnabled => _presentation.Profile.X > .5f;
	public bool NativeTerrainDiagnostic { get; set; }
	public bool NativeRoadDiagnostic { get; set; }
	public bool NativeSuppressFogForAudit { get; set; }
	public float NativeAtmosphereSpace { get; private set; }
	public float NativeAtmosphereFog { get; private set; }
	public int LastNativeBloomPasses { get; private set; }
	public long NativePostWorkingBytes => AntialiasingTargetBytes +
		(_postA?.Bytes ?? 0) + (_postB?.Bytes ?? 0) + (_postTile?.Bytes ?? 0) +
		(_postFocus?.Bytes ?? 0) + (_postAoA?.Bytes ?? 0) + (_postAoB?.Bytes ?? 0) +
		(_postBloomA?.Bytes ?? 0) + (_postBloomB?.Bytes ?? 0);
	public int LastDepthOfFieldTaps => LastDepthOfFieldActive ? 32 : 0;

	private void ConfigureNativePost(Simulation s)
	{
		// Per-frame results are reset first, so effects skipped later report as inactive.
		LastDepthOfFieldActive = LastAmbientOcclusionActive = false;
		LastNativeBloomPasses = 0;
		// The preset is clamped to 0–3 because RenderNativePost uses it as an index into its four
		// bloom strengths.
		_postBloomQuality = Math.Clamp(s.GraphicsPresetSel, 0, 3);
		bool deliberate = NativePhotoMode || s.CityEngaged;
		// A finite NativeFocusStrength overrides everything, clamped to 0–1. When it is
		// non-finite, city mode derives the strength from camera zoom, and otherwise it is 0.
		_postStrength = float.IsFinite(NativeFocusStrength) ? Math.Clamp(NativeFocusStrength, 0, 1) : s.CityEngaged ? NativePostProcessing.FocusStrength(s.CityBuilder.Camera.Zoom) : 0;
		_postWantsDof = deliberate && s.GraphicsPresetSel > 0 && _postStrength > .001f;
		_postWantsAo = deliberate && NativeAmbientOcclusion && s.GraphicsPresetSel >= 2;
		_postFocusHint = float.IsFinite(NativeFocusHint) ? Math.Clamp(NativeFocusHint, .5f, 4000) : s.CityEngaged ? s.CityBuilder.Camera.EyeDistance : 60;
		var camera = s.Camera;
		// Near is at least .001 and far at least near + 1, which keeps the lens range positive.
		// Aspect and daylight are passed as 1.
		SetNativePostCamera(MathF.Max(.001f, camera.Near), MathF.Max(camera.Near + 1, camera.Far), camera.FovY, 1, 1);
	}

	private void SetNativePostCamera(float near, float far, float fov, float aspect, float daylight, bool reversed = false)
	{
		// With a 90° field of view, t = tan(45°) = 1, so Lens is (near, far, aspect, 1). Lens.Z /
		// Lens.W then gives the aspect back.
		float t = MathF.Tan(fov * .5f);
		_post.Lens = new(reversed ? -near : near, far, t * aspect, t);
		_post.Frame.Z = daylight;
		_postDaylight = daylight;
	}

	private static byte[] CompilePost(string source, string entry, string profile)
	{
		var result = Compiler.Compile(source, entry, "native-post.hlsl", profile, out var blob, out var errors);
		using (blob) using (errors)
		{
			if (result.Failure) throw new InvalidOperationException($"{entry}: {errors?.AsString()}");
			// The bytecode is copied to an array so the blob can be disposed when the using block
			// ends.
			ReadOnlySpan<byte> bytecode = blob.AsSpan(); return bytecode.ToArray();
		}
	}
	private void EnsureNativePost()
	{
		// Once shaders exist, the file stamp is checked at most once every 1000 ms.
		if (_postVs is not null && Environment.TickCount64 < _postShaderCheck) return;
		_postShaderCheck = Environment.TickCount64 + 1000;
		string path = Path.Combine(AppContext.BaseDirectory, "shaders", "NativePost.hlsl");
		// When the file is absent, GetLastWriteTimeUtc returns a constant, so the embedded
		// resource is compiled only on the first load.
		var stamp = File.GetLastWriteTimeUtc(path);
		if (_postVs is not null && stamp == _postShaderStamp) return;
		using Stream source = File.Exists(path)
			? File.OpenRead(path)
			: typeof(WorldRenderer).Assembly.GetManifestResourceStream("FunCraft.NativePost.hlsl")
				?? throw new InvalidDataException("Native post shader missing.");
		if (source.Length > 64 * 1024) throw new InvalidDataException("Native post shader exceeds its bound.");
		using var reader = new StreamReader(source);
		string code = reader.ReadToEnd();
		// The new set is built completely before it replaces the current shaders, so a compile
		// error never leaves a mixed set.
		var next = new Dictionary<string, ID3D11PixelShader>(); ID3D11VertexShader vs = null; Buffer cb = null;
		try
		{
			vs = _gd.Device.CreateVertexShader(CompilePost(code, "VS", "vs_4_0"));
			foreach (string name in new[] { "PSFocus", "PSCoc", "PSTile", "PSGather", "PSFilter", "PSAo", "PSBlur", "PSBloom", "PSCompose" })
				next[name] = _gd.Device.CreatePixelShader(CompilePost(code, name, "ps_4_0"));
			var bd = new BufferDescription((uint)Unsafe.SizeOf<PostConstants>(), BindFlags.ConstantBuffer);
			cb = _gd.Device.CreateBuffer(bd);
			foreach (var item in _postShaders.Values) item.Dispose();
			_postShaders.Clear(); _postVs?.Dispose(); _postBuffer?.Dispose();
			foreach (var pair in next) _postShaders[pair.Key] = pair.Value;
			_postVs = vs; _postBuffer = cb; _postShaderStamp = stamp;
		}
		catch (Exception ex)
		{
			foreach (var item in next.Values) item.Dispose();
			vs?.Dispose(); cb?.Dispose();
			// A failure on the first load propagates. Later failures keep the previous set and
			// record the stamp, so the same broken file is not recompiled every second.
			if (_postVs is null) throw;
			_postShaderStamp = stamp;
			Console.Error.WriteLine("Previous native post shader retained: " + ex.Message);
		}
	}
	private void EnsurePostTarget(ref PostTarget target, int w, int h, bool srgb = true, bool scalar = false, bool pair = false)
	{
		// A null target makes the comparison false and a target is created. Only a size change
		// reallocates: different srgb, scalar or pair flags at the same size keep the old target.
		if (target?.Width == w && target.Height == h) return;
		target?.Dispose(); target = null;
		target = new PostTarget(_gd, w, h, srgb, scalar, pair);
	}
	private void ReleaseDepthPostTargets(bool keepBloom = false)
	{
		_postA?.Dispose(); _postB?.Dispose(); _postTile?.Dispose(); _postFocus?.Dispose(); _postAoA?.Dispose(); _postAoB?.Dispose();
		_postA = _postB = _postTile = _postFocus = _postAoA = _postAoB = null;
		if (keepBloom) return;
		_postBloomA?.Dispose(); _postBloomB?.Dispose(); _postBloomA = _postBloomB = null;
	}
	/// <summary>
	/// Slots 0–5 are cleared first, so the target is never bound as input and output at once.
	/// Scale.X and Scale.Y become the target's texel size. Draw(3) draws one full-screen triangle.
	/// </summary>
	private unsafe void NativePostPass(string shader, PostTarget target, ID3D11ShaderResourceView source = null, ID3D11ShaderResourceView auxiliary = null)
	{
		var c = _gd.Ctx;
		for (uint s = 0; s <= 5; s++) c.PSSetShaderResource(s, null);
		c.OMSetRenderTargets(target.Target);
		c.RSSetViewport(0, 0, target.Width, target.Height);
		_post.Scale.X = 1f / target.Width; _post.Scale.Y = 1f / target.Height;
		// _post is copied to a local so that Unsafe.AsPointer points at stack memory, not at a
		// field of a movable object.
		var constants = _post;
		c.UpdateSubresource(_postBuffer, 0, null, (IntPtr)Unsafe.AsPointer(ref constants), 0, 0);
		c.PSSetConstantBuffer(3, _postBuffer);
		c.VSSetShader(_postVs); c.PSSetShader(_postShaders[shader]);
		c.PSSetShaderResource(0, _antialiasingSurface.Resource);
		c.PSSetShaderResource(1, _antialiasingSurface.DepthResource);
		c.PSSetShaderResource(2, source);
		c.PSSetShaderResource(3, auxiliary);
		// The focus result is not bound as an input while it is the render target.
		c.PSSetShaderResource(4, ReferenceEquals(target, _postFocus) ? null : _postFocus?.Resource);
		c.Draw(3, 0);
	}
	private unsafe void RenderNativePost(IRenderSurface output, int x, int y, int width, int height)
	{
		EnsureNativePost(); var c = _gd.Ctx;
		c.IASetInputLayout(null); c.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
		c.RSSetState(_gd.RasterNoCull); c.OMSetDepthStencilState(_gd.DepthOff); c.OMSetBlendState(_gd.BlendOpaque);
		c.PSSetSampler(0, _gd.LinearSampler);
		c.PSSetSampler(1, _gd.PointSampler);
		_post.Texel = new(1f / output.Width, 1f / output.Height, 0, 0);
		_post.Viewport = NativeAntialiasing.ViewportUv(output.Width, output.Height, x, y, width, height);
		// A non-finite NativeFocusDistance becomes 0 in Shape.X, and a finite one is clamped to
		// 0.5–4000.
		_post.Shape = new(float.IsFinite(NativeFocusDistance) ? Math.Clamp(NativeFocusDistance, .5f, 4000) : 0, .04f, .32f, .45f);
		_post.Options = new(float.IsFinite(NativeFocusBlend) ? Math.Clamp(NativeFocusBlend, 0, 1) : 1, 0, SoftEdgesEnabled ? 1 : 0, _postFocusHint * 12f + 200f);
		// With a focus hint of 60, Scale.Z = 1.2 and Options.W = 60 × 12 + 200 = 920.
		_post.Scale.Z = Math.Clamp(_postFocusHint * 0.02f, 0.5f, 10f);
		_post.Scale.W = 0;
		_post.Frame = new(Math.Clamp(NativeFocusPoint.X, 0, 1), Math.Clamp(NativeFocusPoint.Y, 0, 1), _post.Frame.Z,
			FinishingPass && WorldEditions.UsesBrickParts(_gd.Atlas.Edition) ? 1 : 0);
		// Half-resolution depth targets are used when full resolution exceeds the limit. The
		// budget check then applies to whichever size was picked, so when even half size is over
		// the limit, the depth effects and bloom are skipped.
		bool halfDepth = NativePostProcessing.WorkingBytes(width, height, false) > NativePostProcessing.MaximumWorkingBytes;
		bool budget = NativePostProcessing.WorkingBytes(width, height, halfDepth) <= NativePostProcessing.MaximumWorkingBytes;
		NativePostFallbackReason = budget ? halfDepth ? "bounded-half-depth" : "none" : "depth-target-budget";
		if ((_postWantsAo || _postWantsDof) && budget)
		{
			int dw = halfDepth ? Math.Max(1, width / 2) : width, dh = halfDepth ? Math.Max(1, height / 2) : height;
			if (_postWantsDof)
			{
			EnsurePostTarget(ref _postA, dw, dh, true);
			EnsurePostTarget(ref _postB, dw, dh, true);
			// Focus is a 1×1 scalar target and the tile target is an eighth of the size in each
			// axis, each at least 1.
			EnsurePostTarget(ref _postFocus, 1, 1, false, true);
			EnsurePostTarget(ref _postTile, Math.Max(1, width / 8), Math.Max(1, height / 8));
			NativePostPass("PSFocus", _postFocus);
			NativePostPass("PSCoc", _postA);
			// From here Frame.Z and W carry the blur scale. Lens.Z / Lens.W is the aspect, floored
			// at .1: at strength 1 and aspect 16/9, Z ≈ .014 / 1.778 ≈ .0079 and W = .014.
			_post.Frame.Z = .014f * _postStrength / MathF.Max(.1f, _post.Lens.Z / _post.Lens.W);
			_post.Frame.W = .014f * _postStrength;
			NativePostPass("PSTile", _postTile, _postA.Resource);
			NativePostPass("PSGather", _postB, _postA.Resource, _postTile.Resource);
			NativePostPass("PSFilter", _postA, _postB.Resource);
			_post.Options.X = 1; LastDepthOfFieldActive = true;
			}
			if (_postWantsAo)
			{
			EnsurePostTarget(ref _postAoA, Math.Max(1, width / 2), Math.Max(1, height / 2), false, false, true);
			EnsurePostTarget(ref _postAoB, _postAoA.Width, _postAoA.Height, false, false, true);
			NativePostPass("PSAo", _postAoA);
			// The blur is separable, and Frame.Z/W give the texel step. The horizontal pass writes
			// B and the vertical pass writes back to A, so the result ends up in _postAoA.
			_post.Frame.Z = 1f / _postAoA.Width; _post.Frame.W = 0;
			NativePostPass("PSBlur", _postAoB, _postAoA.Resource);
			_post.Frame.Z = 0; _post.Frame.W = 1f / _postAoA.Height;
			NativePostPass("PSBlur", _postAoA, _postAoB.Resource);
			_post.Options.Y = .8f; LastAmbientOcclusionActive = true;
			}
		}
		else { ReleaseDepthPostTargets(keepBloom: true); }
		if (FinishingPass && budget)
		{
			var bloom = NativePostProcessing.BloomSize(width, height, _postBloomQuality);
			EnsurePostTarget(ref _postBloomA, bloom.Width, bloom.Height);
			EnsurePostTarget(ref _postBloomB, bloom.Width, bloom.Height);
			NativePostPass("PSBloom", _postBloomA);
			// Bloom uses the same horizontal-then-vertical blur, ending in _postBloomA.
			_post.Frame.Z = 1f / bloom.Width; _post.Frame.W = 0;
			NativePostPass("PSBlur", _postBloomB, _postBloomA.Resource);
			_post.Frame.Z = 0; _post.Frame.W = 1f / bloom.Height;
			NativePostPass("PSBlur", _postBloomA, _postBloomB.Resource);
			LastNativeBloomPasses = 3;
			// The bloom strength is picked by preset quality 0–3.
			_post.Scale.W = new[] { .08f, .1f, .16f, .21f }[_postBloomQuality];
		}
		else
		{
			// Without a finishing pass, or when over budget, bloom targets are released, so
			// compose sees null in slot 5.
			_postBloomA?.Dispose(); _postBloomB?.Dispose(); _postBloomA = _postBloomB = null;
		}
		// The passes overwrote Frame.Z and W, so daylight and the brick-parts flag are restored
		// before composing.
		_post.Frame.Z = _postDaylight; _post.Frame.W = FinishingPass && WorldEditions.UsesBrickParts(_gd.Atlas.Edition) ? 1 : 0;
		for (uint s = 0; s <= 5; s++) c.PSSetShaderResource(s, null);
		c.OMSetRenderTargets(output.Rtv); c.RSSetViewport(x, y, width, height);
		var constants = _post;
		c.UpdateSubresource(_postBuffer, 0, null, (IntPtr)Unsafe.AsPointer(ref constants), 0, 0);
		c.PSSetConstantBuffer(3, _postBuffer);
		c.VSSetShader(_postVs); c.PSSetShader(_postShaders["PSCompose"]);
		c.PSSetShaderResource(0, _antialiasingSurface.Resource);
		c.PSSetShaderResource(1, _antialiasingSurface.DepthResource);
		// Compose reads the DoF result from _postA and AO from _postAoA, but only when the
		// matching effect ran this frame.
		c.PSSetShaderResource(2, LastDepthOfFieldActive ? _postA.Resource : null);
		c.PSSetShaderResource(3, LastAmbientOcclusionActive ? _postAoA.Resource : null);
		c.PSSetShaderResource(4, _postFocus?.Resource);
		c.PSSetShaderResource(5, _postBloomA?.Resource);
		c.Draw(3, 0);
		// Inputs are unbound afterwards so these targets can be written by the next frame's
		// passes.
		for (uint s = 0; s <= 5; s++) c.PSSetShaderResource(s, null);
	}
	private void DisposeNativePost()
	{
		// The call without arguments releases bloom targets too, and then shaders and the constant
		// buffer are freed and cleared.
		ReleaseDepthPostTargets(); foreach (var s in _postShaders.Values) s.Dispose(); _postShaders.Clear();
		_postVs?.Dispose(); _postBuffer?.Dispose(); _postVs = null; _postBuffer = null;
	}
}
