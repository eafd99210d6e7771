/*
 * Holds helpers on the partial Program class in two groups. The first converts town-local x,z into
 * world positions by adding the town plan origin, and measures planar heading and distance between
 * points. The second drives a Simulation in fixed 1/60 s ticks for the harnesses: it renders
 * frames to a surface, captures and saves the pixels, and appends OK/FAIL lines to report structs
 * passed by ref. The HUD checks render one frame with the HUD and one without, then count the
 * changed pixels inside panel rectangles given in normalized device coordinates. Reflection seeds
 * private treasure caches and dumps public field state. The rest draws the build-book and chest
 * buttons and registers their click actions.
 */
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// The height is fixed at 41.25 and only x and z are offset. For example, local (3, 4) becomes
    /// (OriginX+3, 41.25, OriginZ+4).
    /// </summary>
    internal static Vector3 TownPoint(float x, float z) => new(BrickRealTownPlan.OriginX + x, 41.25f, BrickRealTownPlan.OriginZ + z);
    /// <summary>
    /// Floor runs before the origin is added, so local -0.5 reads the cell at OriginX-1. A plain
    /// int cast would truncate toward zero and read OriginX instead.
    /// </summary>
    private static bool HasTownWater(float x, float z, ref WaterQuery a) => a.source.HasWater(BrickRealTownPlan.OriginX + (int)MathF.Floor(x), BrickRealTownPlan.OriginZ + (int)MathF.Floor(z));
    internal static Vector3 RoutePoint((float x, float z) p, float y) => new(BrickRealTownPlan.OriginX + p.x, y, BrickRealTownPlan.OriginZ + p.z);
    /// <summary>
    /// Atan2(dx, dz) makes heading 0 face +Z and π/2 face +X. For example, dx=1, dz=0 gives π/2. Y
    /// is ignored.
    /// </summary>
    internal static float RouteHeading(Vector3 a, Vector3 c) => MathF.Atan2(c.X - a.X, c.Z - a.Z);
    /// <summary>
    /// IEEERemainder by 2π folds an angle into [-π, π]. For example, 3π/2 comes back as -π/2.
    /// </summary>
    internal static float RouteWrap(float a) => MathF.IEEERemainder(a, MathF.Tau);
    /// <summary>
    /// This is the distance in the horizontal plane only, so a height difference does not change
    /// it.
    /// </summary>
    internal static float RouteDistance(Vector3 a, Vector3 c) => MathF.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Z - c.Z) * (a.Z - c.Z));
    /// <summary>
    /// The Path, Walk, Tour, Lane and Plot helpers below use the same origin offset, heading and
    /// wrap conventions as the Route ones.
    /// </summary>
    internal static Vector3 PathPoint((float x, float z) p, float y) => new(BrickRealTownPlan.OriginX + p.x, y, BrickRealTownPlan.OriginZ + p.z);
    internal static float PathHeading(Vector3 a, Vector3 c) => MathF.Atan2(c.X - a.X, c.Z - a.Z);
    internal static Vector3 WalkPoint((float x, float z) p, float y) => new(BrickRealTownPlan.OriginX + p.x, y, BrickRealTownPlan.OriginZ + p.z);
    internal static float WalkHeading(Vector3 a, Vector3 c) => MathF.Atan2(c.X - a.X, c.Z - a.Z);
    internal static float WalkWrap(float a) => MathF.IEEERemainder(a, MathF.Tau);
    internal static float WalkDistance(Vector3 a, Vector3 c) => MathF.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Z - c.Z) * (a.Z - c.Z));
    internal static Vector3 TourPoint((float x, float z) p, float y) => new(BrickRealTownPlan.OriginX + p.x, y, BrickRealTownPlan.OriginZ + p.z);
    internal static float TourHeading(Vector3 a, Vector3 c) => MathF.Atan2(c.X - a.X, c.Z - a.Z);
    internal static float TourWrap(float a) => MathF.IEEERemainder(a, MathF.Tau);
    internal static float TourDistance(Vector3 a, Vector3 c) => MathF.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Z - c.Z) * (a.Z - c.Z));
    /// <summary>
    /// This reverses the point helpers by subtracting the origin, and it drops Y.
    /// </summary>
    internal static Vector2 LocalXZ(Vector3 p) => new(p.X - BrickRealTownPlan.OriginX, p.Z - BrickRealTownPlan.OriginZ);
    /// <summary>
    /// Floor keeps negative offsets in the lower cell. For example, -0.2 maps to OriginX-1.
    /// </summary>
    internal static int TownX(float x) => BrickRealTownPlan.OriginX + (int)MathF.Floor(x);
    internal static int TownZ(float z) => BrickRealTownPlan.OriginZ + (int)MathF.Floor(z);
    /// <summary>
    /// This offsets by the frame's own ox/oz rather than by the town origin.
    /// </summary>
    private static Vector3 PlotPoint((float x, float z) p, float y, ref PlotFrame a) => new(a.ox + p.x, y, a.oz + p.z);
    internal static float PlotHeading(Vector3 a, Vector3 c) => MathF.Atan2(c.X - a.X, c.Z - a.Z);
    internal static float PlotWrap(float a) => MathF.IEEERemainder(a, MathF.Tau);
    internal static float PlotDistance(Vector3 a, Vector3 c) => MathF.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Z - c.Z) * (a.Z - c.Z));
    internal static Vector3 LanePoint((float x, float z) p, float y) => new(BrickRealTownPlan.OriginX + p.x, y, BrickRealTownPlan.OriginZ + p.z);
    internal static float LaneHeading(Vector3 a, Vector3 c) => MathF.Atan2(c.X - a.X, c.Z - a.Z);
    internal static float LaneWrap(float a) => MathF.IEEERemainder(a, MathF.Tau);
    internal static float LaneDistance(Vector3 a, Vector3 c) => MathF.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Z - c.Z) * (a.Z - c.Z));
    /// <summary>
    /// Every call counts one check. A failure also counts one failure, and each result appends a
    /// "name: OK" or "name: FAIL" line.
    /// </summary>
    private static void Check(bool ok, string name, ref FlipReport a) { a.checks++; if (!ok) a.failures++; a.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL")); }
    /// <summary>
    /// After each update, entities are cleared and Day is pinned to 0.45, so stepping never moves
    /// the time of day. HotbarSet is set to -1 before every update.
    /// </summary>
    private static void Step(ValteTor.Core.FrameInput input, ref FlipRig a) { input.HotbarSet = -1; a.sim.Update(input, 1 / 60f); a.sim.Entities.Clear(); a.sim.Time.Day = 0.45f; }
    /// <summary>
    /// The point goes through View*Proj at a 16:9 aspect, then the perspective divide. NDC x maps
    /// to 0..1280 and y is flipped onto 0..720. For example, NDC (0,0) lands at (640,360).
    /// </summary>
    private static System.Numerics.Vector2 Screen(System.Numerics.Vector3 point, ref FlipRig a)
    { var q = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(point,1), a.observer.View*a.observer.Proj(16/9f)); return new((1+q.X/q.W)*1280*.5f,(1-q.Y/q.W)*720*.5f); }
    /// <summary>
    /// The observer camera is swapped in only for the two render passes. It is restored before
    /// capture, so the report's roll and pitch come from the restored camera. The stored screen
    /// point is computed from the observer and sits 0.9 above the player position.
    /// </summary>
    private static void Frame(string name, ref FlipReport a, ref FlipRig b) {
        var original = b.sim.Camera; b.sim.Camera = b.observer;
        byte[] pixels = default!;
        string file = default!;
        // The cloud time is reset to 40 before each pass, so the sky is the same in every captured
        // frame.
        for (int i = 0; i < 2; i++) { b.renderer.SetCloudTimeForHarness(40); b.renderer.RenderPass(b.surface, b.sim, false, 0, 0, 1280, 720, true, true, 2); }
        b.sim.Camera = original; pixels = b.surface.Capture();
        file = Path.Combine(a.directory, name + ".png"); SaveRgbaAsPng(pixels, 1280, 720, file);
        b.frames.Add((file, pixels, Screen(b.sim.Player.Position+Vector3.UnitY*.9f,ref b), b.sim.Player.Air.FlipAngle));
        a.report.AppendLine(System.FormattableString.Invariant($"{name}: flip={b.sim.Player.Air.FlipAngle:F2} rad tuck={b.sim.Player.Air.Tuck:F2} height={b.sim.Player.Position.Y-b.start.Y:F2} m camera roll={b.sim.Camera.Roll:F3} pitch={b.sim.Camera.Pitch:F3}"));
    }
    /// <summary>
    /// The flag is set back to false in finally, so even when run throws, later code does not see
    /// goals left out.
    /// </summary>
    internal static TResult WithoutTownLifeGoals<TResult>(Func<TResult> run) {
        World.TownLifeGoalsLeftOut = true;
        try { return run(); } finally { World.TownLifeGoalsLeftOut = false; }
    }
    internal static string Decimals2(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// The route is a flat array with three floats per point: local x, world y, local z. For
    /// example, k=2 reads indices 6, 7 and 8.
    /// </summary>
    internal static Vector3 RoutePointAt(float[] route,int k)=>new(BrickRealTownPlan.OriginX+route[k*3],route[k*3+1],BrickRealTownPlan.OriginZ+route[k*3+2]);
    internal static string LocalText(Vector3 p)=>$"({p.X-BrickRealTownPlan.OriginX:0.0}, {p.Y:0.0}, {p.Z-BrickRealTownPlan.OriginZ:0.0})";
    internal static string Decimals3(float v)=>v.ToString("0.###",CultureInfo.InvariantCulture);
    /// <summary>
    /// This reads a public instance field by name. A missing field fails at GetValue on null, and
    /// the cast throws if the type differs.
    /// </summary>
    internal static TValue FieldOf<TValue>(object actor, string field)=>(TValue)actor.GetType().GetField(field)!.GetValue(actor)!;
    /// <summary>
    /// Each position is transformed and folded into an axis-aligned box. A part with no positions
    /// returns +∞ for the minimum and -∞ for the maximum.
    /// </summary>
    internal static (Vector3 minimum, Vector3 maximum) PartBounds(RealTownPack.Part part, Matrix4x4 transform)
    {
        var min=new Vector3(float.PositiveInfinity); var max=new Vector3(float.NegativeInfinity);
        foreach(var raw in part.Positions){var p=Vector3.Transform(raw,transform);min=Vector3.Min(min,p);max=Vector3.Max(max,p);}
        return (min,max);
    }
    private static void Check(bool ok,string name,ref HudReport a){a.checks++;if(!ok)a.failures++;a.report.AppendLine(name+": "+(ok?"OK":"FAIL"));}
    /// <summary>
    /// The rectangle is (left, bottom, right, top) in NDC. A finite sum rejects NaN and infinity,
    /// the width and height must be positive, and every edge must lie within [-1, 1].
    /// </summary>
    internal static bool OnScreen((float l,float b,float r,float t) r) => float.IsFinite(r.l+r.b+r.r+r.t) && r.r>r.l && r.t>r.b && r.l>=-1 && r.b>=-1 && r.r<=1 && r.t<=1;
    /// <summary>
    /// Every treasure except index is marked collected and parked at (1200+20i, 40.5, 1200), with
    /// its marker 16 units above. The chosen treasure goes to position. The private placement
    /// caches are replaced through reflection and the method throws if either field is missing. It
    /// then follows the chosen treasure and clears the last craft text.
    /// </summary>
    private static void PlaceTreasure(int index, System.Numerics.Vector3 position, ref HudScene a)
    {
        a.sim.LastTreasureGlow = 0;
        a.sim.TreasuresCollected.Clear();
        var placements = new Vector3?[Simulation.Treasures.Length];
        var markers = new Vector3?[Simulation.Treasures.Length];
        for (int i = 0; i < placements.Length; i++)
        {
            placements[i] = new Vector3(1200 + i * 20, 40.5f, 1200);
            markers[i] = placements[i]!.Value + new Vector3(0, 16, 0);
            if (i != index) a.sim.TreasuresCollected.Add(Simulation.Treasures[i].Id);
        }
        placements[index] = position;
        markers[index] = position + new Vector3(0, 16, 0);
        foreach (var field in new[] { ("_treasurePos", placements), ("_treasureMarker", markers) })
            (typeof(Simulation).GetField(field.Item1, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) ?? throw new InvalidOperationException("Missing placement cache " + field.Item1)).SetValue(a.sim, field.Item2);
        if (!a.sim.FollowAlbumTreasure(index)) throw new InvalidOperationException("Cannot follow fixture treasure.");
        a.sim.LastCraft = "";
    }
    private static void Tick(float dt, ref HudScene a) => a.sim.Update(new FrameInput { HotbarSet = -1 }, dt);
    /// <summary>
    /// Yaw uses the same Atan2(x, z) convention as the heading helpers. Pitch is the vertical
    /// offset over the horizontal length, measured from the camera eye.
    /// </summary>
    private static void LookAt(System.Numerics.Vector3 point, ref HudScene a)
    {
        var local = point - a.sim.Camera.Eye;
        a.sim.Camera.Yaw = MathF.Atan2(local.X, local.Z);
        a.sim.Camera.Pitch = MathF.Atan2(local.Y, new System.Numerics.Vector2(local.X, local.Z).Length());
    }
    /// <summary>
    /// This rebuilds each overlay image from the current simulation state. The compass image is set
    /// only when there is a target, the interact image only when the hint is not blank, and the
    /// message image is cleared when the craft text is hidden. The out w and h are reused by each
    /// build.
    /// </summary>
    private static void Hints(ref HudScene a)
    {
        a.renderer.SetCollectionHintImage(BuildCollectionHintImage(a.sim, out int w, out int h), w, h);
        if (a.sim.HasAlbumTreasureTarget)
            a.renderer.SetCompassStatusImage(BuildCompassStatusImage(a.sim.AlbumTreasureTargetName, a.sim.AlbumTreasureTargetMeters, out w, out h, a.sim.AlbumTreasureTargetInstruction), w, h);
        if (!string.IsNullOrWhiteSpace(a.sim.InteractHint))
            a.renderer.SetInteractHintImage(BuildInteractHintImage(a.sim.InteractHint, 900, 80,
                out w, out h, a.sim.CanBoardBoatNow, a.sim.AnyMiniGameActive || a.sim.Player.Swimming), w, h);
        if (a.sim.LastCraftVisible)
            a.renderer.SetMessageImage(BuildMessageToastImage(a.sim.LastCraft, out w, out h), w, h, false);
        else a.renderer.ClearMessageImage();
    }
    /// <summary>
    /// This runs six passes with cloud time fixed. A null name skips saving but still returns the
    /// pixels for comparison.
    /// </summary>
    private static byte[] Frame(string? name, ref HudScene a, ref HudCapture b, bool hud = true)
    {
        if (hud) Hints(ref a);
        for (int i = 0; i < 6; i++) { a.renderer.SetCloudTimeForHarness(40); a.renderer.RenderPass(b.surface, a.sim, hud, 0, 0, b.width, b.height, true, true, 0); }
        var pixels = b.surface.Capture();
        if (name is not null) SaveRgbaAsPng(pixels, b.width, b.height, Path.Combine(b.profileDirectory, name + ".png"));
        return pixels;
    }
    /// <summary>
    /// The NDC edges are converted to pixel bounds, with y flipped and the values clamped to the
    /// image. For example, at width 1280, l=-1 gives 0 and r=0 gives 640. A pixel counts when its
    /// summed R, G and B differences exceed 30. Alpha is ignored.
    /// </summary>
    private static int ChangedPixels(byte[] with,byte[] without,(float l,float b,float r,float t) r,ref HudCapture a)
    {
        int left=Math.Clamp((int)MathF.Floor((r.l+1)*a.width/2),0,a.width),right=Math.Clamp((int)MathF.Ceiling((r.r+1)*a.width/2),0,a.width);
        int top=Math.Clamp((int)MathF.Floor((1-r.t)*a.height/2),0,a.height),bot=Math.Clamp((int)MathF.Ceiling((1-r.b)*a.height/2),0,a.height);
        int n=0; for(int y=top;y<bot;y++)for(int x=left;x<right;x++){int i=(y*a.width+x)*4; if(Math.Abs(with[i]-without[i])+Math.Abs(with[i+1]-without[i+1])+Math.Abs(with[i+2]-without[i+2])>30)n++;}
        return n;
    }
    /// <summary>
    /// The panel rectangles are read right after the HUD frame and before the frame without the
    /// HUD. Each panel must then show more than 100 changed pixels against that unsaved frame. The
    /// toast checks run only when toast is true.
    /// </summary>
    private static void Status(string name,bool found,bool toast,ref HudReport a,ref HudScene b,ref HudProfile c,ref HudCapture d)
    {
        var with=Frame(name,ref b,ref d);var one=b.renderer.LastTreasureStatusRectNdc;var two=b.renderer.LastInteractHintRectNdc;var three=b.renderer.LastMessageRectNdc;
        Check(found?b.renderer.LastTreasureFoundStatusDrawn:b.renderer.LastAlbumTreasureStatusDrawn,c.profile.Item1+"/"+name+"/status-drawn",ref a);
        Check(OnScreen(one) && OnScreen(two),c.profile.Item1+"/"+name+"/panels-on-screen",ref a);
        Check(!HudRectsOverlap(one,two),c.profile.Item1+"/"+name+"/status-clears-movement-hint",ref a);
        if(toast)
        {
            Check(OnScreen(three),c.profile.Item1+"/"+name+"/ordinary-toast-drawn",ref a);
            Check(!HudRectsOverlap(one,three)&&!HudRectsOverlap(two,three),c.profile.Item1+"/"+name+"/three-panels-do-not-overlap",ref a);
        }
        a.report.AppendLine($"{name}: title={(found?b.sim.TreasureFoundTitle:b.sim.AlbumTreasureTargetName+" · "+b.sim.AlbumTreasureTargetMeters+" m")}; instruction={(found?b.sim.TreasureFoundInstruction:b.sim.AlbumTreasureTargetInstruction)}; movement={b.sim.InteractHint.Replace('\n',' ')}; toast={b.sim.LastCraft}");
        var without=Frame(null,ref b,ref d,false);int difOne=ChangedPixels(with,without,one,ref d),difTwo=ChangedPixels(with,without,two,ref d);
        Check(difOne>100&&difTwo>100,c.profile.Item1+"/"+name+$"/visible-status-and-movement-pixels={difOne},{difTwo}",ref a);
        if(toast)Check(ChangedPixels(with,without,three,ref d)>100,c.profile.Item1+"/"+name+"/visible-toast-pixels",ref a);
    }
    /// <summary>
    /// Null values are skipped. Primitives, enums, strings, decimals and Vector3 are written as
    /// name=value|. Collections, and other types with an int Count property, are written as
    /// name.count=n|. Anything else is left out.
    /// </summary>
    private static void SignalState(string name, object? value, ref SignalDump a)
    {
        if (value is null) return;
        var type=value.GetType();
        if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is Vector3)
            a.state.Append(name).Append('=').Append(value).Append('|');
        else if (value is System.Collections.ICollection collection)
            a.state.Append(name).Append(".count=").Append(collection.Count).Append('|');
        else if (type.GetProperty("Count") is {} count && count.PropertyType==typeof(int))
            a.state.Append(name).Append(".count=").Append(count.GetValue(value)).Append('|');
    }
    /// <summary>
    /// Only public instance fields are dumped, and names ending in "Dirty" are skipped. Each name
    /// is prefixed with the runtime type name.
    /// </summary>
    private static void SignalState(object source, ref SignalDump a)
    {
        foreach (var field in source.GetType().GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public))
            if (!field.Name.EndsWith("Dirty", StringComparison.Ordinal)) SignalState(source.GetType().Name+"."+field.Name,field.GetValue(source),ref a);
    }

    /// <summary>
    /// The first matching flag wins. For example, a placeable that is both furniture and a block
    /// sorts as 0.
    /// </summary>
    internal static int SortGroup(Placeable p) => p.IsFurniture ? 0 : p.IsInteractive ? 1 : p.IsBlock ? 2 : p.IsStructure ? 3 : 4;
    /// <summary>
    /// The row width, less 32 at each side and 12 between buttons, is split evenly. For example,
    /// w=1000 with four choices gives (1000-64-36)/4 = 225. A button is highlighted when its value
    /// equals the current filter.
    /// </summary>
    private static void FilterOptions(System.ValueTuple<string, int>[] choices, int y, ref BookLayout a)
    {
        int gap=12,width=(a.w-64-(choices.Length-1)*gap)/choices.Length;
        for(int i=0;i<choices.Length;i++)
        {
            var choice=choices[i];
            DrawButton(a.g,32+i*(width+gap),y,width,56,choice.Item1,a.sim.BlockBookFilter==choice.Item2,(x,_)=>x.SetBlockBookFilter(choice.Item2),18);
        }
    }
    /// <summary>
    /// The page count is worked out at click time from the live filter and edition. Filter 5 lists
    /// materials. In brick editions, the pages are part tabs of 16 plus set tabs of 4, each rounded
    /// up. Otherwise the count is ceil(count/size), at least 1. Adding pages before the modulo
    /// wraps backward: page 0 with delta -1 and 3 pages gives 2. Afterwards, the newest
    /// _infoButtons entry is tagged with delta.
    /// </summary>
    private static void PageButton(int x, string label, int delta,ref BookLayout a)
    {
        DrawButton(a.g,x,644,170,56,label,false,(s,_)=>{
            bool mats=s.BlockBookFilter==5;int count=mats?(WorldEditions.UsesBrickParts(s.Edition)?16:CraftingDb.ItemNames.Length):BuildBookCatalog(s.BlockBookFilter,s.Edition).Count;
            int size=mats?BuildBookMaterialsPerPage:BuildBookCardsPerPage;
            int brickTabs=mats&&WorldEditions.UsesBrickParts(s.Edition)?(BrickPartCatalog.Parts.Count+15)/16+(BrickWorldSets.ForEdition(s.Edition).Count+3)/4:0;
            int pages=mats&&WorldEditions.UsesBrickParts(s.Edition)?brickTabs:Math.Max(1,(count+size-1)/size);
            s.BlockBookPage=(s.BlockBookPage+delta+pages)%pages;s.BlockBookDirty=true;
        },18);_infoButtons[^1].PageDelta=delta;
    }
    /// <summary>Switches the build book between models and parts, optionally to the places list, and marks it for redraw.</summary>
    internal static void OpenBuildBook(Simulation s,bool models,bool discover=false){if(!discover)BuildBookViews.GetOrCreateValue(s).Models=models;if(!models && !discover)s.ClearBrickPrefabSelection(1);var state=PanelStates.GetOrCreateValue(s);state.PartBookPlaces=discover;state.PartBookDistricts=false;s.BlockBookDirty=true;}
    /// <summary>
    /// This scales a channel by the face tint's fourth component and clamps the result to 0..255.
    /// </summary>
    private static int Shade(int v, ref FaceTint a) => Math.Clamp((int)(v * a.face.Item4), 0, 255);
    /// <summary>
    /// Odd turns are quarter rotations, so the X and Z extents swap. For example, a 4×6 box with
    /// turns=1 prints "6 × 4 m". A model without bounds returns the fixed text instead.
    /// </summary>
    internal static string FootprintText(string model, int turns)
    {
        if (!World.TryGetRealTownModelBounds(model, out var lo, out var hi)) return "niet geladen";
        bool rotated = (turns & 1) != 0;
        float x = rotated ? hi.Z - lo.Z : hi.X - lo.X, z = rotated ? hi.X - lo.X : hi.Z - lo.Z;
        return $"{x:0.#} × {z:0.#} m";
    }
    /// <summary>
    /// Each frame copies the input and forces HotbarSet=-1, then clears entities and pins Day to
    /// 0.45, as Step does.
    /// </summary>
    private static void Settle(int frames,ref SettleRun a,FrameInput input=default)
    {
        for(int i=0;i<frames;i++)
        {
            var start=input;start.HotbarSet=-1;
            a.sim.Update(start,1/60f);
            a.sim.Entities.Clear();a.sim.Time.Day=.45f;
        }
    }
    /// <summary>
    /// This passes only when the list is not empty and every button has a click action, a positive
    /// size and fits inside width × height. It also requires that no pair of rectangles intersects,
    /// checking each later button against every earlier one.
    /// </summary>
    internal static bool Valid(List<UiButton> buttons,int width,int height)=>buttons.Count>0&&buttons.All(button=>button.OnClick!=null&&button.Rect.Width>0&&button.Rect.Height>0&&button.Rect.X>=0&&button.Rect.Y>=0&&button.Rect.Right<=width&&button.Rect.Bottom<=height)&&buttons.Select((button,index)=>buttons.Skip(index+1).All(other=>!button.Rect.IntersectsWith(other.Rect))).All(x=>x);
    /// <summary>
    /// This is a fixed oblique projection where x shifts left with depth and y is negated and
    /// skewed. For example, (1, 0, 0) maps to (1, 0.14).
    /// </summary>
    internal static PointF Oblique(System.Numerics.Vector3 p) => new(p.X - .42f * p.Z, -p.Y + .14f * p.X + .18f * p.Z);
    /// <summary>
    /// Gameplay resumes before the wrapped action runs. The settings argument is ignored.
    /// </summary>
    internal static Action<Simulation, Settings> Resume(Action<Simulation> action) => (s,_)=>{UiRouter.ResumeGameplay(s);action(s);};
    /// <summary>
    /// Help is closed and marked for redraw before the wrapped action runs.
    /// </summary>
    internal static Action<Simulation, Settings> CloseHelp(Action<Simulation> action) => (s, _) => { s.HelpOpen = false; s.HelpDirty = true; action(s); };
    /// <summary>
    /// This shows at most six items, starting at the page offset a.page.Item3, in rows 66 px apart
    /// from y=186. Each row registers a chest button whose click deposits or withdraws one of the
    /// row's block. When no row fits, the message differs depending on whether the list is empty or
    /// the offset is past its items.
    /// </summary>
    private static void Chest(List<(int block,int count)> items, int x, bool deposit,ref ChestLayout a)
    {
        int visible=0;
        for(int i=0;i<6&&a.page.Item3+i<items.Count;i++)
        {
            var item=items[a.page.Item3+i];
            int y=186+i*66;
            HudPanel(a.g,x,y,a.colW,56,HudAccent,10);
            PanelText(a.g,CraftingDb.ItemNames[item.block],x+16,y+14,a.colW-182,18,false,false,30,true);
            PanelText(a.g,$"×{item.count}  {(deposit?"→":"←")}",x+a.colW-150,y+14,134,18,true,false,30,true);
            _chestButtons.Add(new(){Rect=new(x,y,a.colW,56),LabelFontPt=18,Label=CraftingDb.ItemNames[item.block]+(deposit?" in kist":" meenemen"),OnClick=(s,_)=>{if(deposit)s.ChestDepositOne(item.block);else s.ChestWithdrawOne(item.block);}});visible++;
        }
        if(visible==0)PanelText(a.g,items.Count==0?(deposit?"Je tas is leeg.":"Hier ligt nog niets."):"Op deze pagina staan aan deze kant geen grondstoffen.",x+16,204,a.colW-32,18,false,true,0,false);
    }
}
