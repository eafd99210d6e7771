/*
 * Drives one scripted playtest of the fruit factory through ordinary game input, and writes a text
 * report of named checks along with PNG screenshots. For each screen profile it clears a flat test
 * area in a fresh simulation and builds eight machines and a row of crops by placing them. It
 * picks the grown fruit by right-click, loads the machine input chests, and toggles one switch to
 * run, pause and restart the factory. All results go into a tuple of report builder, check count
 * and failure count, passed by ref to every helper. The helpers aim the camera before each place
 * or click, because placing and use act on the block the view ray hits.
 */
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise. The report file is written even after an
    /// exception.
    /// </summary>
    static int RunFactoryWorkflowPlaytest(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Surrounding whitespace and quote characters are stripped first, so a quoted path
        // argument still resolves to a folder.
        string root = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(root);
        // The checks and failures counters start at zero. Check and the catch block are the only
        // places that change them.
        var state = (report: new StringBuilder(), checks: 0, failures: 0);
        try
        {
            using var d3 = new GraphicsDevice(new TextureAtlas(1, default(WorldEdition)), false);
            using var renderer = new WorldRenderer(d3) { ShowFirstPersonHand = false, FarBoats = false };
            // Fails the run when the device fell back to WARP software rendering.
            Check(!d3.IsWarp, "hardware-d3d11", ref state);
            // Each profile is a folder name, a pixel width and height, and a fourth value passed
            // as the last argument of SetUiViewportContext.
            var profiles = new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) };
            foreach (var profile in profiles)
            {
                string folder = Path.Combine(root, profile.Item1); Directory.CreateDirectory(folder);
                // A new simulation is built for every profile with the same arguments, so both
                // runs start from the same world.
                var sim = new Simulation(20261027, 96, 1, null, default(WorldEdition), 9, default(CityLandscapeTemplate)){BuildAssistEnabled=false,SelectedCraftedId=-1};
                AuditAllesDicht(sim); sim.CircuitSettingsOpen=false; sim.DiscoveryHelperEnabled=sim.WelcomeOpen=sim.DistantTerrain=false;
                // Clearing entities, boats, rings, vehicles, track and inventory leaves only what
                // this test builds. The fruit and inventory counts checked later then come only
                // from the test's own crops.
                sim.Entities.Clear(); sim.Particles.Clear(); sim.DockedBoats.Clear(); sim.RemotePlayers.Clear();
                sim.SkyRings.Clear(); sim.ChallengeRings.Clear(); sim.Inventory.Clear(); sim.AirplaneAlive=sim.AirplaneTier2Alive=sim.HelicopterAlive=sim.RocketAlive=sim.BoatAlive=sim.BalloonAlive=sim.TrainCartAlive=false; sim.TrainTrack.Clear();
                sim.ResetFruitLogisticsForLoad();
                sim.ResetCircuitRuntime(); sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked=true; sim.Time.Day=.77f;
                // EnsureArea runs before the writes so the cells exist. The loop then makes a
                // stone floor at y=40 with air above it, for x 200..274 and z 198..244.
                sim.World.EnsureArea(200,198,274,244); for(int z=198;z<=244;z++)for(int x=200;x<=274;x++)for(int y=40;y<sim.World.Height;y++)sim.World.Set(x,y,z,y==40?BlockType.Stone:BlockType.Air);
                sim.Player.Spawn(new Vector3(202f,41f,200f)); sim.Player.Flying=true; var settings=new Settings();
                WorldRenderer.SetUiViewportContext(profile.Item2,profile.Item3,profile.Item2,profile.Item3,profile.Item4); WorldRenderer.UiScale=1f;
                using var surface=new OffscreenSurface(d3,profile.Item2,profile.Item3);
                float updateSeconds=0f;
                // Eight machines. The index i sets each one's x position.
                var devices=new[]{CircuitDeviceKind.FruitCollector,CircuitDeviceKind.FruitFeeder,CircuitDeviceKind.FruitSorter,CircuitDeviceKind.FruitLift,CircuitDeviceKind.FruitMixer,CircuitDeviceKind.FruitPress,CircuitDeviceKind.FruitPacker,CircuitDeviceKind.TrainLoader};
                for(int i=0;i<devices.Length;i++)
                {
                    // Machines stand 8 blocks apart on row z=208: i=0 gives x=208, i=1 gives 216,
                    // and so on up to i=7 (TrainLoader) at x=264.
                    int x=208+i*8; var k=devices[i];
                    PlaceBlock(sim,x,41,208,Placeable.FromDevice(k),renderer,profile,ref state);
                    // Processing machines (sorter, lift, mixer, press, packer) get a FruitFeeder
                    // at z=204 that feeds them from a Kist at z=202. The feeder and the train
                    // loader instead take input from a Kist at z=206, and the collector has no
                    // input chest.
                    if(k!=CircuitDeviceKind.FruitCollector&&k!=CircuitDeviceKind.FruitFeeder&&k!=CircuitDeviceKind.TrainLoader)
                    {
                        PlaceBlock(sim,x,41,204,Placeable.FromDevice(CircuitDeviceKind.FruitFeeder),renderer,profile,ref state); PlaceBlock(sim,x,41,202,new Placeable(BlockType.Kist),renderer,profile,ref state);
                    }
                    else if(k==CircuitDeviceKind.FruitFeeder||k==CircuitDeviceKind.TrainLoader)PlaceBlock(sim,x,41,206,new Placeable(BlockType.Kist),renderer,profile,ref state);
                    // The lift's output Kist sits two blocks up at y=43, resting on two Leaves
                    // blocks. The mixer outputs into a FruitBakkerij, and the other machines
                    // except the train loader output into a Kist at z=210.
                    if(k==CircuitDeviceKind.FruitLift){PlaceBlock(sim,x,41,210,new Placeable(BlockType.Leaves),renderer,profile,ref state);PlaceBlock(sim,x,42,210,new Placeable(BlockType.Leaves),renderer,profile,ref state);PlaceBlock(sim,x,43,210,new Placeable(BlockType.Kist),renderer,profile,ref state);}
                    else if(k!=CircuitDeviceKind.TrainLoader) PlaceBlock(sim, x, 41, 210, new Placeable(k==CircuitDeviceKind.FruitMixer ? BlockType.FruitBakkerij : BlockType.Kist),renderer,profile,ref state);
                    // The sorter gets a second output Kist to its side at x+2, which is x=226 for
                    // the sorter at i=2.
                    if(k==CircuitDeviceKind.FruitSorter)PlaceBlock(sim, x+2, 41, 208, new Placeable(BlockType.Kist),renderer,profile,ref state);
                    CaptureDeviceSettings(sim,surface,settings,folder,x,41,208,"01-settings-" + k,renderer,profile,ref state);
                }
                // The freight train is placed at x=267, three blocks past the train loader at 264.
                PlaceBlock(sim,267,41,208,Placeable.FromDevice(CircuitDeviceKind.FreightTrain),renderer,profile,ref state);
                PlaceBlock(sim,240,41,220,new Placeable(BlockType.Schakelaar),renderer,profile,ref state);
                // Shift is the settings modifier, so this right-click must open the switch
                // settings rather than toggle the switch.
                Check(RightClickBlock(sim,240,41,220,true,profile,ref state) && sim.CircuitSettingsOpen,Id(profile,"normal-switch-settings-open"),ref state);
                // The check passes only if the labelled button exists and the switch's source
                // range at its cell then reads 64.
                Check(ClickUiText(sim,surface,settings,"Kasteel · 64 m",renderer,profile,ref state) && sim.SourceRange(240,41,220)==64,Id(profile,"actual-switch-range-selects-entire-factory"),ref state);
                RenderFrame(sim,surface,settings,renderer);
                CaptureScreenshot(sim,surface,settings,folder,"02-one-switch-controls-all-machines",renderer,profile,ref state);
                ClickUiText(sim,surface,settings,"Sluiten",renderer,profile,ref state);
                // This tree stands two blocks west of the collector at x=208. Its fruit is the
                // collector source tracked later through collectorSourceIds.
                PlaceBlock(sim,206,41,208,new Placeable(BlockType.Appelboom),renderer,profile,ref state);
                var marks=new[]{BlockType.Appelboom,BlockType.Sinaasappelboom,BlockType.Aardbeiplant,BlockType.Meloenplant};
                // Four different crops are planted on row z=236, at x = 216, 222, 228 and 234.
                for(int i=0;i<marks.Length;i++)PlaceBlock(sim,216+i*6,41,236,new Placeable(marks[i]),renderer,profile,ref state);
                AimCamera(sim,new Vector3(224f,42f,232f),new Vector3(224f,42f,236f));
                CaptureScreenshot(sim,surface,settings,folder,"03-self-built-orchard-growing",renderer,profile,ref state);
                // At 1/30 s per update, 35.2 seconds is about 1056 normal game updates of growth.
                AdvanceTime(sim,ref updateSeconds,35.2f,null);
                state.report.AppendLine(Id(profile,$"orchard-state/sites={sim.FruitSiteViews.Count}/fruit={sim.FruitViews.Count}/ripe={sim.FruitViews.Count(f=>f.Ripe)}/falling={sim.FruitViews.Count(f=>f.Falling)}/collected={sim.FruitCollected}/menu={UiRouter.Active(sim)}"));
                foreach (var entry in sim.SaveFruitLogisticsLines().Where(line=>line.Key is "fruitMeta" or "fruitSite" or "fruitDrop"))
                    state.report.AppendLine(Id(profile,"orchard-detail/"+entry.Key+"="+entry.Value));
                // Counts only ripe fruit that is resting, on the crop row beyond z=228. This keeps
                // fruit from the collector tree at z≈208 out of the count.
                Check(sim.FruitViews.Count(f=>f.Ripe && !f.Falling && f.Position.Z>228f)==12,Id(profile,"normal-game-updates-ripen-all-four-self-built-crops"),ref state);
                // The fruit ids of the collector tree (x<210, z<212) are taken now, before
                // anything moves. The later conservation check expects exactly four of them.
                HashSet<int> collectorSourceIds=sim.FruitViews.Where(f=>f.Position.X<210f && f.Position.Z<212f).Select(f=>f.Id).ToHashSet();
                int picked=0;
                // The limit of 24 stops the loop even if fruit keeps reporting ripe. A click that
                // picks nothing also ends it through the break below.
                while(sim.FruitViews.Any(f=>f.Ripe && f.Position.Z>228f) && picked<24)
                {
                    var fruit=sim.FruitViews.First(f=>f.Ripe && f.Position.Z>228f);
                    bool pickedOne=false;
                    // Six standing spots around the fruit, 1.4 blocks away on the axes or one
                    // block on the diagonals, are tried in turn until a click picks it.
                    foreach(var offset in new[]{new Vector2(0f,-1.4f),new Vector2(-1.4f,0f),new Vector2(1.4f,0f),new Vector2(0f,1.4f),new Vector2(-1f,-1f),new Vector2(1f,1f)})
                    {
                        AimCamera(sim,new Vector3(fruit.Position.X+offset.X,41f,fruit.Position.Z+offset.Y),fruit.Position);
                        // For the first fruit, this file is written again for every spot tried, so
                        // the saved picture shows the last spot tried.
                        if(picked==0)CaptureScreenshot(sim,surface,settings,folder,"04-ripe-fruit-player-camera-picking-hint",renderer,profile,ref state);
                        int collectedBefore=sim.FruitCollected;
                        int ripeBefore=sim.FruitViews.Count(f=>f.Ripe && f.Position.Z>228f);
                        // A pick counts only if one click raised FruitCollected by exactly one and
                        // lowered the ripe count on the crop row by exactly one.
                        if(TryHandleWorldUseClick(sim,false,false) && sim.FruitCollected==collectedBefore+1
                            && sim.FruitViews.Count(f=>f.Ripe && f.Position.Z>228f)==ripeBefore-1)
                        {
                            pickedOne=true;
                            break;
                        }
                    }
                    Check(pickedOne,Id(profile,"normal-world-rightclick-picks-self-grown-fruit/"+fruit.ItemId+"/"+fruit.Id),ref state);
                    // Stops at the first fruit no spot could pick, so the same fruit is not
                    // retried forever.
                    if(!pickedOne)break;
                    picked++;
                }
                // All twelve picked fruits must end up in the bag under item ids 20 to 23. The
                // workflow then starts only with fruit that was really picked.
                Check(picked==12 && sim.FruitCollected==12 && Enumerable.Range(20,4).Sum(id=>InventoryCount(sim,id))==12,Id(profile,"entire-workflow-begins-with-real-picked-inventory-no-injected-fruit"),ref state);
                // A -1 entry deposits any fruit from the bag. These calls store ten of the twelve
                // picked fruits: one each for the feeder, lift, press, packer and train loader,
                // ids 20 and 21 for the sorter, and three for the mixer.
                LoadInputChest(sim,surface,settings,216,206,[-1],renderer,profile,ref state);
                LoadInputChest(sim,surface,settings,224,202,[20,21],renderer,profile,ref state);
                LoadInputChest(sim,surface,settings,232,202,[-1],renderer,profile,ref state);
                LoadInputChest(sim,surface,settings,240,202,[-1,-1,-1],renderer,profile,ref state);
                LoadInputChest(sim,surface,settings,248,202,[-1],renderer,profile,ref state);
                LoadInputChest(sim,surface,settings,256,202,[-1],renderer,profile,ref state);
                LoadInputChest(sim,surface,settings,264,206,[-1],renderer,profile,ref state);
                // Loading the chests must not power any factory machine while the switch is still
                // off.
                Check(sim.CaptureCircuitDevices().Where(v=>CircuitDevices.IsFactory(v.Kind)).All(v=>!v.Powered),Id(profile,"self-built-machines-remain-off-before-switch-use"),ref state);
                // A right-click without shift toggles the block, so the switch cell must now read
                // SchakelaarAan.
                Check(RightClickBlock(sim,240,41,220,false,profile,ref state) && sim.World.Get(240,41,220)==BlockType.SchakelaarAan,Id(profile,"normal-world-rightclick-turns-factory-switch-on"),ref state);
                AimCamera(sim,new Vector3(226f,42f,200f),new Vector3(224f,41.6f,208f));
                AdvanceTime(sim,ref updateSeconds,1f,null);
                CaptureScreenshot(sim,surface,settings,folder,"05-picked-fruit-starts-through-real-machines",renderer,profile,ref state);
                LogFactoryState(sim,"running-first-second",profile,ref state);
                // One second after switch-on there must be fruit resting near the machine row
                // (z<213), and every factory machine must report power.
                Check(sim.FruitViews.Any(f=>f.Grounded && f.Position.Z<213f) && sim.CaptureCircuitDevices().Where(v=>CircuitDevices.IsFactory(v.Kind)).All(v=>v.Powered),Id(profile,"switch-produces-visible-real-fruit-on-all-active-lines"),ref state);
                Check(RightClickBlock(sim,240,41,220,false,profile,ref state) && sim.World.Get(240,41,220)==BlockType.Schakelaar,Id(profile,"normal-world-rightclick-stops-the-whole-factory"),ref state);
                // About nine updates, so the circuit update can turn the machines off before
                // positions are taken.
                AdvanceTime(sim,ref updateSeconds,0.3f,null);
                Check(sim.CaptureCircuitDevices().Where(v=>CircuitDevices.IsFactory(v.Kind)).All(v=>!v.Powered),Id(profile,"normal-circuit-update-observes-all-machines-off"),ref state);
                // Takes the ids and positions of resting fruit while the factory is off.
                var grounded=sim.FruitViews.Where(f=>f.Grounded).Select(f=>(f.Id,f.Position)).ToArray();
                LogFactoryState(sim,"off-before-position-check",profile,ref state);
                AdvanceTime(sim,ref updateSeconds,0.7f,null);
                LogFactoryState(sim,"off-after-position-check",profile,ref state);
                // SequenceEqual needs the same fruit in the same order at exactly the same
                // positions after about 21 more updates. Any drift while paused fails the check.
                Check(grounded.SequenceEqual(sim.FruitViews.Where(f=>f.Grounded).Select(f=>(f.Id,f.Position))),Id(profile,"all-existing-products-stay-in-place-while-factory-off"),ref state);
                Check(RightClickBlock(sim,240,41,220,false,profile,ref state),Id(profile,"normal-switch-restarts-paused-products"),ref state);
                AimCamera(sim,new Vector3(235f,43f,214f),new Vector3(232f,43f,208f));
                bool lifted=false, naturallyFell=false;
                // About 750 updates. The observer runs after each one, so a lift or a natural fall
                // is noticed even if it lasts only a few frames.
                AdvanceTime(sim,ref updateSeconds,25f,()=>ObserveLiftAndFall(sim,ref lifted,ref naturallyFell));
                CaptureScreenshot(sim,surface,settings,folder,"06-real-fruit-lift-completes-upper-floor",renderer,profile,ref state);
                LogFactoryState(sim,"completed-lines",profile,ref state);
                state.report.AppendLine(Id(profile,$"factory-state/cakes={sim.FruitCakesBaked}/trainCargo={Enumerable.Range(20,4).Sum(id=>LoadedTrainFruitCount(sim,id))}/fruit={sim.FruitViews.Count}/lifted={lifted}/naturallyFell={naturallyFell}/menu={UiRouter.Active(sim)}"));
                foreach (var entry in sim.SaveFruitLogisticsLines().Where(line=>line.Key is "fruitDrop" or "fruitChest" or "fruitBake" or "fruitCargo"))
                    state.report.AppendLine(Id(profile,"factory-detail/"+entry.Key+"="+entry.Value));
                // The collector's output chest is at 208,41,210, two cells in front of it.
                Check(naturallyFell && ChestCount(sim,208,41,210,-1)>0,Id(profile,"FruitCollector-catches-naturally-fallen-tree-fruit-and-stores-it"),ref state);
                // No fruit from the source tree may be lost or doubled: fruit in the collector
                // chest plus source fruit still in the world must total four. ChestCount with -1
                // counts every item in that chest.
                Check(collectorSourceIds.Count==4 && ChestCount(sim,208,41,210,-1)+sim.FruitViews.Count(f=>IsCollectorSourceFruit(f,collectorSourceIds))==4,Id(profile,"FruitCollector-retains-blocked-tree-fruit-without-loss-or-duplication"),ref state);
                // The feeder's input chest must be empty and its output must hold exactly the one
                // fruit deposited.
                Check(ChestCount(sim,216,41,206,-1)==0 && ChestCount(sim,216,41,210,-1)==1,Id(profile,"FruitFeeder-withdraws-one-picked-fruit-and-delivers-once"),ref state);
                // Id 20 must reach the forward chest at z=210, id 21 the side chest at x=226, and
                // the sorter's input Kist must be empty.
                Check(ChestCount(sim,224,41,210,20)==1 && ChestCount(sim,226,41,208,21)==1 && ChestCount(sim,224,41,202,-1)==0,Id(profile,"FruitSorter-sends-real-apple-forward-and-real-melon-right"),ref state);
                // The lift output chest is at y=43 on the Leaves pillar, and the fruit must also
                // have been seen high up at the lift.
                Check(lifted && ChestCount(sim,232,43,210,-1)==1 && ChestCount(sim,232,41,202,-1)==0,Id(profile,"FruitLift-raises-picked-fruit-and-delivers-to-upper-floor-chest"),ref state);
                // The cake appears as a block at 240,42,211. ChestCount gives 0 for a cell with no
                // chest inventory, so the FruitBakkerij at 240,41,210 must hold nothing.
                Check(sim.FruitCakesBaked==1 && sim.World.Get(240,42,211)==BlockType.FruitCake && ChestCount(sim,240,41,202,-1)==0 && ChestCount(sim,240,41,210,-1)==0,Id(profile,"FruitMixer-delivers-three-real-picked-fruits-and-bakes-one-cake"),ref state);
                Check(ChestCount(sim,248,41,210,-1)==1 && ChestCount(sim,248,41,202,-1)==0,Id(profile,"FruitPress-presses-and-delivers-one-real-picked-fruit"),ref state);
                Check(ChestCount(sim,256,41,210,-1)==1 && ChestCount(sim,256,41,202,-1)==0,Id(profile,"FruitPacker-packs-one-real-picked-fruit-into-output-chest"),ref state);
                // Fruit ids 20 to 23 in the train's cargo must add up to one, the one fruit put in
                // the loader's input chest.
                Check(sim.HasBuildableTrain && sim.TrainCartAlive && Enumerable.Range(20,4).Sum(id=>LoadedTrainFruitCount(sim,id))==1 && ChestCount(sim,264,41,206,-1)==0,Id(profile,"TrainLoader-loads-one-real-picked-fruit-into-self-built-stationary-train"),ref state);
                AimCamera(sim,new Vector3(241.5f,41f,213.5f),new Vector3(240.5f,42.5f,211.5f));
                CaptureScreenshot(sim,surface,settings,folder,"07-self-built-bakery-real-cake-player-camera",renderer,profile,ref state);
                // Right-clicking the cake takes one bite, after which its block must show five
                // portions.
                Check(TryHandleWorldUseClick(sim,false,false) && CakeEating.Portions(sim.World.Get(240,42,211))==5,Id(profile,"normal-world-rightclick-eats-the-real-factory-cake"),ref state);
                CaptureScreenshot(sim,surface,settings,folder,"08-self-built-factory-cake-after-one-bite",renderer,profile,ref state);
                for(int i=0;i<devices.Length;i++)
                {
                    int x=208+i*8;
                    // The camera stands about 3 blocks west and 4 south of each machine and looks
                    // at it, for one picture per machine.
                    AimCamera(sim,new Vector3(x-3.2f,42f,212.3f),new Vector3(x+0.5f,41.8f,208.5f));
                    CaptureScreenshot(sim,surface,settings,folder,"09-working-model-"+devices[i],renderer,profile,ref state);
                    bool collector=devices[i]==CircuitDeviceKind.FruitCollector;
                    bool sourceHeld=sim.FruitViews.Any(f=>IsHeldCollectorSource(sim,collectorSourceIds,f));
                    CircuitDeviceView device=default;
                    // The collector passes if its chest holds fruit and it is either unblocked or
                    // blocked only by source fruit lying on it. Every other machine must be
                    // powered and unblocked after finishing its work.
                    Check(sim.TryGetCircuitDevice(x,41,208,out device) && device.Powered && (collector ? ChestCount(sim,x,41,210,-1)>0 && (!device.Blocked || sourceHeld) : !device.Blocked),
                        Id(profile,(collector?"real-built-collector-delivered-fruit-and-retains-obstructed-source/":"real-built-machine-ready-after-completing-work/")+devices[i]),ref state);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception ends all remaining work, including any profile not yet run, and counts
            // as a single failure.
            state.failures++;
            state.report.AppendLine("exception="+ex);
            Console.Error.WriteLine(ex);
        }
        string summary=$"factoryWorkflowPlaytest: checks={state.checks} failures={state.failures} status={(state.failures==0?"OK":"FAIL")}";
        state.report.AppendLine(summary);
        Console.WriteLine(summary);
        // UTF8Encoding(false) writes the report without a byte order mark.
        File.WriteAllText(Path.Combine(root,"factory-workflow-playtest.txt"),state.report.ToString(),new UTF8Encoding(false));
        return state.failures!=0 ? 1 : 0;
    }

    /// <summary>A check name within one screen profile.</summary>
    static string Id((string, int, int, int) profile, string name) => profile.Item1 + "/" + name;

    /// <summary>Counts one factory check; the report lists every check with its outcome.</summary>
    static void Check(bool ok, string name, ref (StringBuilder report, int checks, int failures) state)
    {
        state.checks++;
        if (!ok) state.failures++;
        state.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
    }

    /// <summary>
    /// Puts the player on its feet at a spot and turns its view to a point, then aims the block
    /// target from the eye as gameplay does.
    /// </summary>
    static void AimCamera(Simulation sim, Vector3 feet, Vector3 target)
    {
        sim.Player.Spawn(feet);
        var camera = sim.Camera;
        // The camera is changed through a local and assigned back to sim.Camera.
        PointCameraAt(ref camera, sim.Player.Eye, target);
        sim.Camera = camera;
        sim.Target = VoxelRay.Cast(sim.World, sim.Player.Eye, camera.Forward, sim.Reach);
    }

    /// <summary>
    /// Builds one item at a cell the normal way: the item is taken in hand, the player looks down
    /// at the top of the block below from two blocks away and presses place.
    /// </summary>
    static void PlaceBlock(Simulation sim, int x, int y, int z, Placeable item, WorldRenderer renderer,
        (string, int, int, int) profile, ref (StringBuilder report, int checks, int failures) state)
    {
        // A device entry matches by DeviceKind and a structure by StructIndex. A plain block
        // matches by Block, excluding device entries that share that block type. FindIndex gives
        // -1 when nothing matches.
        int index = PlaceableRegistry.All.FindIndex(p => item.IsDevice ? p.IsDevice && p.DeviceKind == item.DeviceKind
            : item.IsStructure ? p.IsStructure && p.StructIndex == item.StructIndex : p.IsBlock && !p.IsDevice && p.Block == item.Block);
        // Example: for 208,41,208 the feet go to (208.5, 41, 205.5) and the view ends at (208.5,
        // 40.99, 208.5), just inside the top of the floor block below.
        AimCamera(sim, new Vector3(x + 0.5f, y, z - 2.5f), new Vector3(x + 0.5f, y - 0.01f, z + 0.5f));
        // A single 1/60 s update both selects the hotbar slot and presses place.
        sim.Update(new FrameInput { HotbarSet = index, Place = true }, 1f / 60f);
        // A device counts only if a circuit device of the same kind reports at that cell. Any
        // other item counts if the cell is no longer Air.
        bool placed = item.IsDevice ? sim.TryGetCircuitDevice(x, y, z, out var device) && device.Kind == item.DeviceKind
            : sim.World.Get(x, y, z) != BlockType.Air;
        Check(index >= 0 && placed, Id(profile, $"place/{item.Name}/{x},{y},{z}"), ref state);
    }

    /// <summary>Right-clicks a block from just in front of it; shift is the settings modifier.</summary>
    static bool RightClickBlock(Simulation sim, int x, int y, int z, bool shift, (string, int, int, int) profile,
        ref (StringBuilder report, int checks, int failures) state)
    {
        AimCamera(sim, new Vector3(x + 0.5f, y, z - 2.5f), new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
        bool used = TryHandleWorldUseClick(sim, shift, false);
        state.report.AppendLine(Id(profile, $"rightclick/{x},{y},{z}/shift={shift}: {(used ? "used" : "nothing")} · {UiRouter.Active(sim)}"));
        return used;
    }

    /// <summary>Clicks the button with this text on the open screen through the router.</summary>
    static bool ClickUiText(Simulation sim, OffscreenSurface surface, Settings settings, string text, WorldRenderer renderer,
        (string, int, int, int) profile, ref (StringBuilder report, int checks, int failures) state)
    {
        BuildActiveScreenImage(sim, settings, out _, out _);
        if (!PickActiveScreenButtons(sim, out var buttons, out _, out _) || buttons.FirstOrDefault(b => b.Label == text) is not { } button)
        {
            state.report.AppendLine(Id(profile, $"click/{text}: button missing on {UiRouter.Active(sim)}"));
            return false;
        }
        UiRouter.InvokeButton(sim, settings, button);
        return true;
    }

    /// <summary>Renders the game view with the HUD and whatever screen is open over it.</summary>
    static void RenderFrame(Simulation sim, OffscreenSurface surface, Settings settings, WorldRenderer renderer)
    {
        if (UiRouter.Active(sim) != ScreenId.None)
        {
            var panel = BuildActiveScreenImage(sim, settings, out int w, out int h);
            SetActiveScreenImage(renderer, UiRouter.Active(sim), panel, w, h);
        }
        renderer.Prewarm(sim.World, sim.Camera.Eye, 60f);
        // The world is drawn twice into the same surface each frame.
        for (int pass = 0; pass < 2; pass++)
            renderer.RenderPass(surface, sim, true, 0, 0, surface.Width, surface.Height, true, true, 1);
    }

    /// <summary>Renders the current frame and saves it into the profile folder.</summary>
    static void CaptureScreenshot(Simulation sim, OffscreenSurface surface, Settings settings, string folder, string name,
        WorldRenderer renderer, (string, int, int, int) profile, ref (StringBuilder report, int checks, int failures) state)
    {
        RenderFrame(sim, surface, settings, renderer);
        string file = Path.Combine(folder, name + ".png");
        SaveRgbaAsPng(surface.Capture(), surface.Width, surface.Height, file);
        state.report.AppendLine(Id(profile, "screenshot=" + file));
    }

    /// <summary>Runs ordinary game updates for the given seconds, calling the observer after each one.</summary>
    static void AdvanceTime(Simulation sim, ref float updateSeconds, float seconds, Action? observe)
    {
        const float step = 1f / 30f;
        for (float done = 0f; done < seconds; done += step)
        {
            // HotbarSet = -1 with no other input, so these updates only let time pass.
            sim.Update(new FrameInput { HotbarSet = -1 }, step);
            updateSeconds += step;
            observe?.Invoke();
        }
    }

    /// <summary>Writes the state of every factory machine to the report.</summary>
    static void LogFactoryState(Simulation sim, string label, (string, int, int, int) profile, ref (StringBuilder report, int checks, int failures) state)
    {
        foreach (var device in sim.CaptureCircuitDevices().Where(v => CircuitDevices.IsFactory(v.Kind)))
            state.report.AppendLine(Id(profile, $"{label}/{device.Kind}@{device.X},{device.Y},{device.Z}: powered={device.Powered} blocked={device.Blocked} phase={device.Phase} progress={device.Progress:0.00}"));
    }

    /// <summary>
    /// Opens a machine's input chest at floor level with a normal click and stores picked fruit in
    /// it: a listed item id, or any fruit from the bag for -1.
    /// </summary>
    static void LoadInputChest(Simulation sim, OffscreenSurface surface, Settings settings, int x, int z, int[] items,
        WorldRenderer renderer, (string, int, int, int) profile, ref (StringBuilder report, int checks, int failures) state)
    {
        // The count covers every item already in the chest, before anything is deposited.
        int before = ChestCount(sim, x, 41, z, -1);
        bool opened = RightClickBlock(sim, x, 41, z, false, profile, ref state) && sim.ChestOpen;
        foreach (int wanted in items)
        {
            // For -1, picks the lowest id from 20 to 23 that the bag still holds, or skips the
            // deposit when none remain.
            int item = wanted >= 0 ? wanted : Enumerable.Range(20, 4).FirstOrDefault(id => InventoryCount(sim, id) > 0, -1);
            if (item >= 0) sim.ChestDepositOne(item);
        }
        // Closes the chest screen so later aiming and clicks act on the world again.
        UiRouter.ResumeGameplay(sim);
        Check(opened && ChestCount(sim, x, 41, z, -1) == before + items.Length, Id(profile, $"load-input-chest/{x},{z}"), ref state);
    }

    /// <summary>How many of an item (or of everything, for -1) a chest holds.</summary>
    static int ChestCount(Simulation sim, int x, int y, int z, int item) =>
        sim.ChestInventories.TryGetValue(Simulation.PackPos(x, y, z), out var chest)
            ? item < 0 ? chest.Values.Sum() : chest.GetValueOrDefault(item) : 0;

    /// <summary>How many of one fruit the self-built train carries.</summary>
    static int LoadedTrainFruitCount(Simulation sim, int item) => sim.TrainFruitCargo.GetValueOrDefault(item);

    /// <summary>
    /// How many of one item the player's bag holds, or 0 when it holds none.
    /// </summary>
    static int InventoryCount(Simulation sim, int item) => sim.Inventory.GetValueOrDefault(item);

    /// <summary>
    /// True when the fruit is one of the collector tree's fruit taken at the start.
    /// </summary>
    static bool IsCollectorSourceFruit(FruitView fruit, HashSet<int> sources) => sources.Contains(fruit.Id);

    /// <summary>A source fruit lying on the collector, which keeps it from reporting itself free.</summary>
    static bool IsHeldCollectorSource(Simulation sim, HashSet<int> sources, FruitView fruit) =>
        sources.Contains(fruit.Id) && fruit.Grounded && sim.CaptureCircuitDevices().Any(device =>
            device.Kind == CircuitDeviceKind.FruitCollector
            && Vector2.Distance(new Vector2(device.X + 0.5f, device.Z + 0.5f), new Vector2(fruit.Position.X, fruit.Position.Z)) < 2.5f);

    /// <summary>Opens a machine's settings, saves a picture of them and closes them again.</summary>
    static void CaptureDeviceSettings(Simulation sim, OffscreenSurface surface, Settings settings, string folder, int x, int y, int z, string name,
        WorldRenderer renderer, (string, int, int, int) profile, ref (StringBuilder report, int checks, int failures) state)
    {
        bool opened = sim.TryOpenCircuitSettings(x, y, z);
        Check(opened && UiRouter.Active(sim) == ScreenId.CircuitSettings, Id(profile, "device-settings-open/" + name), ref state);
        CaptureScreenshot(sim, surface, settings, folder, name, renderer, profile, ref state);
        UiRouter.ResumeGameplay(sim);
    }

    /// <summary>Notes, while time runs, a fruit carried up by the lift and a fruit falling by itself near the collector.</summary>
    static void ObserveLiftAndFall(Simulation sim, ref bool lifted, ref bool naturallyFell)
    {
        // Lifted fruit is resting fruit within 1.5 blocks of x=232.5, the lift column, and above
        // y=42. |= keeps the flag set once it has been seen.
        lifted |= sim.FruitViews.Any(f => MathF.Abs(f.Position.X - 232.5f) < 1.5f && f.Position.Y > 42f && !f.Falling);
        // A natural fall is any falling fruit in the collector tree's area, x<210 and z<212.
        naturallyFell |= sim.FruitViews.Any(f => f.Falling && f.Position.X < 210f && f.Position.Z < 212f);
    }
}
