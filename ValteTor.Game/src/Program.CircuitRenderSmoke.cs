/*
 * Runs an end-to-end render check of the circuit settings UI. It builds a flat fixture world with
 * a switch, two lamps and later other devices, and drives the real Simulation and UiRouter calls a
 * player would trigger. Each state is rendered offscreen at two resolutions and saved as a PNG.
 * AssertSmoke counts every check and failure, ClickCircuitSettingsButton presses panel buttons by
 * label, and PixelNear confirms that bright panel pixels really appear on the captured screen.
 * Steps inside a profile rely on the world and menu state left by earlier steps, so their order
 * matters. The run writes a summary file and returns 1 when any check failed or an exception
 * escaped, otherwise 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using Rectangle = System.Drawing.Rectangle;

namespace ValteTor.Game;

internal static partial class Program
{
    private static int RunCircuitRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Surrounding spaces and quotes are stripped from outputDirectory before it is made
        // absolute, and the folder is created if it does not exist.
        var folder=Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(folder);
        // Only an escaped exception and the final summary go into this report; AssertSmoke prints
        // the names of failing checks to the console only.
        var report=new System.Text.StringBuilder();
        // Shared by every AssertSmoke call through ref; failures also grows by one when an
        // exception aborts the run.
        int checks=0,failures=0;
        try
        {
            var sim=new Simulation(20_261_017,96,1,null,default,9,default);
            // This Settings instance is passed to every button invocation and panel build below.
            var settings=new Settings();
            AuditAllesDicht(sim);
            //  Reset state the audit may leave behind before the render checks.
            sim.CircuitSettingsOpen=false;
            // Overlays, entities, vehicles and remote players are cleared so only the fixture is
            // drawn in the frames.
            sim.WelcomeOpen=sim.DistantTerrain=sim.DiscoveryHelperEnabled=false;
            sim.Entities.Clear();sim.Particles.Clear();sim.SkyRings.Clear();sim.ChallengeRings.Clear();sim.DockedBoats.Clear();sim.RemotePlayers.Clear();
            sim.RocketAlive=sim.AirplaneAlive=sim.AirplaneTier2Alive=sim.HelicopterAlive=sim.BoatAlive=sim.TrainCartAlive=sim.BalloonAlive=false;
            // Weather is forced and locked so it cannot change between the on and off captures
            // that are compared pixel by pixel.
            sim.Weather.ForceState(Weather.Kind.Clear);sim.Weather.Locked=true;sim.Time.Day=0.77f;
            //  Flat test ground around the fixture.
            sim.World.EnsureArea(190,190,248,210);
            // Fills x 190..248 and z 190..210 over the full world height: stone below y 39, grass
            // at y 39 and air above, so the walking surface is y 40, where the player spawns.
            // EnsureArea first makes sure these columns exist.
            for(int big=190;big<=210;big++)for(int bix=190;bix<=248;bix++)for(int biy=0;biy<sim.World.Height;biy++)
                sim.World.Set(bix,biy,big,biy<39?BlockType.Stone:biy==39?BlockType.Grass:BlockType.Air);
            sim.Player.Spawn(new Vector3(200.5f,40,197.5f));
            //  One switch and two lamps on different floors.
            sim.World.Set(200,41,200,BlockType.Schakelaar);
            sim.World.Set(204,41,200,BlockType.Lamp);
            // The upper lamp is 40 blocks east of the switch and 18 blocks above it. Both offsets
            // are larger than the range of 8 set below and smaller than the 64 of the castle
            // preset, which the later count of 2 relies on.
            sim.World.Set(240,59,200,BlockType.Lamp);
            var observer=Camera.Default;
            // The observer is a separate camera; Capture swaps it into sim.Camera only while
            // rendering.
            observer.Eye=new Vector3(222,62,234);
            //  Aim between the switch and the lamps.
            {var loot=new Vector3(219,46,200)-observer.Eye;observer.Yaw=MathF.Atan2(loot.X,loot.Z);observer.Pitch=MathF.Atan2(loot.Y,new Vector2(loot.X,loot.Z).Length());}
            observer.Far=78;
            // The device and renderer serve both profiles and are disposed when the try block
            // ends, also when an exception escapes.
            using var device=new GraphicsDevice(new TextureAtlas(1,default),false);
            using var renderer=new WorldRenderer(device){ShowFirstPersonHand=false,FarBoats=false};

            // A device reporting IsWarp counts as a failure, but the run continues.
            AssertSmoke(!device.IsWarp,"hardware-d3d11",ref checks,ref failures);
            // Each tuple is (folder name, width, height, the last argument of
            // SetUiViewportContext). Every capture of a profile lands in its own subfolder.
            var profiles=new[]{("fullhd",1920,1080,96),("5k",5120,2880,192)};
            for(int profileIndex=0;profileIndex<profiles.Length;profileIndex++)
            {
                var profile=profiles[profileIndex];
                var folderForProfile=Path.Combine(folder,profile.Item1);
                Directory.CreateDirectory(folderForProfile);
                // Set per profile before any capture. The panel regions checked below use the same
                // fixed panel-pixel rectangles for both sizes.
                WorldRenderer.SetUiViewportContext(profile.Item2,profile.Item3,profile.Item2,profile.Item3,profile.Item4);
                WorldRenderer.UiScale=1;
                // Created at the profile's size and disposed at the end of each profile pass.
                using var surface=new OffscreenSurface(device,profile.Item2,profile.Item3);
                // Prewarm before each capture so chunks changed by the block edits are rebuilt and
                // the picture shows the current world.
                // Renders the observer's view with the HUD and any open screen (twice, cloud time
                // pinned), saves it as name.png and returns the frame as BGRA bytes, the order the
                // pixel checks below read.
                byte[] Capture(string name)
                {
                    renderer.Prewarm(sim.World,observer.Eye,observer.Far);
                    // The finally restores the game camera even if a render throws, so later
                    // gameplay updates work with the player's camera again.
                    var gameCamera=sim.Camera;sim.Camera=observer;
                    // Cloud time is set again before each of the two passes, so every frame draws
                    // clouds at the same moment.
                    try{for(int pass=0;pass<2;pass++){renderer.SetCloudTimeForHarness(40f);renderer.RenderPass(surface,sim,true,0,0,profile.Item2,profile.Item3,true,true);}}
                    finally{sim.Camera=gameCamera;}
                    var rgba=surface.Capture();
                    SaveRgbaAsPng(rgba,profile.Item2,profile.Item3,Path.Combine(folderForProfile,name+".png"));
                    // Cloning keeps the RGBA array that was written to the PNG intact. The loop
                    // swaps bytes 0 and 2 of every 4-byte pixel, e.g. RGBA (10,20,30,255) becomes
                    // (30,20,10,255).
                    var bgra=(byte[])rgba.Clone();
                    for(int p=0;p+3<bgra.Length;p+=4)(bgra[p],bgra[p+2])=(bgra[p+2],bgra[p]);
                    return bgra;
                }
                // Builds the active screen's panel image and hands it to the renderer for the
                // screen UiRouter reports as active. It captures the frame through screen and
                // returns the panel pixels, so callers can compare panel and screen with
                // PixelNear.
                byte[] CapturePanel(string name,out byte[] screen)
                {var panel=BuildActiveScreenImage(sim,settings,out int panelWidth,out int panelHeight);SetActiveScreenImage(renderer,UiRouter.Active(sim),panel,panelWidth,panelHeight);screen=Capture(name);return panel;}
                // Prewarms once before the first switch change; Capture prewarms again before
                // every frame.
                renderer.Prewarm(sim.World,observer.Eye,observer.Far);
                //  Use the real gameplay/API path.
                sim.TrySetSwitchPower(200,41,200,false);
                // Starts each profile from a known state, switch off and range 8, before the
                // castle preset raises the range to 64.
                sim.TrySetCircuitRange(200,41,200,8);
                // The panel opened here stays open for the captures and clicks that follow.
                AssertSmoke(sim.TryOpenCircuitSettings(200,41,200),profile.Item1+"/switch-opens-settings",ref checks,ref failures);
                var roomPanel=CapturePanel("schakelaar-kamer-instellen",out var roomScreen);
                // Every button rectangle, read after CapturePanel built the panel, must lie inside
                // the 1000×760 panel that is also passed to PixelNear.
                AssertSmoke(_infoButtons.All(button=>button.Rect.Left>=0&&button.Rect.Top>=0&&button.Rect.Right<=1000&&button.Rect.Bottom<=760),profile.Item1+"/all-menu-buttons-inside-panel",ref checks,ref failures);
                //  Real text must fit its button.
                {
                    using var textMeasuringBitmap=new System.Drawing.Bitmap(1000,760);
                    using var textMeasuringGraphics=System.Drawing.Graphics.FromImage(textMeasuringBitmap);
                    using var textMeasuringFont=new System.Drawing.Font(EmojiFontFamily,19);
                    // Each label is measured with a 19-point EmojiFontFamily font on a panel-sized
                    // bitmap. It fits when its width is at most the button width minus 16, so a
                    // 200 px button allows 184 px of text.
                    AssertSmoke(_infoButtons.All(button=>textMeasuringGraphics.MeasureString(button.Label,textMeasuringFont).Width<=button.Rect.Width-16),profile.Item1+"/all-button-labels-fit",ref checks,ref failures);
                }
                // The rectangle is in panel pixels; PixelNear maps it onto the centred panel on
                // the screen.
                AssertSmoke(PixelNear(roomScreen,profile.Item2,profile.Item3,roomPanel,1000,760,new System.Drawing.Rectangle(32,292,936,138)),profile.Item1+"/all-six-range-options-visible",ref checks,ref failures);
                //  Castle preset: real 64 m range and a controlled count of 2.
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Kasteel · 64 m")&&sim.SourceRange(200,41,200)==64,profile.Item1+"/castle-preset-changes-real-range",ref checks,ref failures);
                var castlePanel=CapturePanel("schakelaar-kasteel-instellen",out var castleScreen);
                // Read after the preset click: with range 64 both lamps must count.
                AssertSmoke(sim.GetCircuitControlledCount(200,41,200)==2,profile.Item1+"/count-includes-far-upper-floor-lamp",ref checks,ref failures);
                AssertSmoke(PixelNear(castleScreen,profile.Item2,profile.Item3,castlePanel,1000,760,new System.Drawing.Rectangle(32,458,936,145)),profile.Item1+"/count-and-multiple-floor-explanation-visible",ref checks,ref failures);
                //  The menu switch changes the loaded lamps immediately.
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Zet aan")&&sim.World.Get(204,41,200)==BlockType.LampAan&&sim.World.Get(240,59,200)==BlockType.LampAan,profile.Item1+"/menu-switch-turns-on-both-floor-levels-immediately",ref checks,ref failures);
                CapturePanel("schakelaar-kasteel-aan",out _);
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Sluiten")&&UiRouter.Active(sim)==ScreenId.None,profile.Item1+"/close-returns-to-game",ref checks,ref failures);
                // Captured with the menu closed so only the world is in view; lampOffGame below is
                // compared with it.
                var lampOnGame=Capture("kasteel-lampen-aan");
                // Reopens the same switch without a check, since this open path was already
                // asserted.
                sim.TryOpenCircuitSettings(200,41,200);
                CapturePanel("schakelaar-kasteel-uitzetten",out _);
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Zet uit")&&sim.World.Get(204,41,200)==BlockType.Lamp&&sim.World.Get(240,59,200)==BlockType.Lamp,profile.Item1+"/menu-switch-turns-off-far-lamp-immediately",ref checks,ref failures);
                CapturePanel("schakelaar-kasteel-uit",out _);
                // Closed without a check so the next capture shows the bare world again.
                ClickCircuitSettingsButton(sim,settings,"Sluiten");
                var lampOffGame=Capture("kasteel-lampen-uit");
                int lampDifferent=0;
                // Counts pixels whose summed difference over the first three bytes exceeds 40. A
                // pixel going from (50,50,50) to (70,70,70) differs by 60 and counts. More than 80
                // such pixels are required.
                for(int p=0;p<lampOnGame.Length;p+=4)
                    if(Math.Abs(lampOnGame[p]-lampOffGame[p])+Math.Abs(lampOnGame[p+1]-lampOffGame[p+1])+Math.Abs(lampOnGame[p+2]-lampOffGame[p+2])>40)lampDifferent++;
                AssertSmoke(lampDifferent>80,profile.Item1+"/actual-rendered-world-changes-between-light-on-off",ref checks,ref failures);
                //  Furniture lights share the same path: switching off must
                //  remove their emission and switching on must relight them.
                sim.World.Set(202,41,205,BlockType.Kroonluchter);
                // Removing the switch leaves the furniture light at (202,41,205) as the block
                // whose menu opens next.
                sim.World.Set(200,41,200,BlockType.Air);
                AssertSmoke(sim.TryOpenCircuitSettings(202,41,205),profile.Item1+"/furniture-light-opens-menu",ref checks,ref failures);
                CapturePanel("kroonluchter-lamp-aan",out _);
                // The circuit view and the block registry must agree: after switching off, the
                // block no longer counts as lit and its registered Light value is 0.
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Zet uit")&&!CircuitBlocks.IsLightOn(sim.World.Get(202,41,205))&&BlockRegistry.Get(sim.World.Get(202,41,205)).Light==0,profile.Item1+"/furniture-light-menu-really-removes-emission",ref checks,ref failures);
                CapturePanel("kroonluchter-lamp-uit",out _);
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Zet aan")&&CircuitBlocks.IsLightOn(sim.World.Get(202,41,205)),profile.Item1+"/furniture-light-can-be-relit",ref checks,ref failures);
                CapturePanel("kroonluchter-lamp-weer-aan",out _);
                ClickCircuitSettingsButton(sim,settings,"Sluiten");
                // Removed again so it does not light later captures.
                sim.World.Set(202,41,205,BlockType.Air);
                //  Builder machine: its choices, a saved selection and the
                //  note shown once the builder is removed.
                sim.World.Set(201,41,202,BlockType.Bouwer);
                // Opened without a check; the following PixelNear confirms the menu by its drawn
                // choices.
                sim.TryOpenCircuitSettings(201,41,202);
                var builderMenu=CapturePanel("bouwer-keuzemenu",out var builderScreen);
                AssertSmoke(PixelNear(builderScreen,profile.Item2,profile.Item3,builderMenu,1000,760,new Rectangle(32,248,936,140)),profile.Item1+"/builder-all-eight-choices-visible",ref checks,ref failures);
                // MachineSettings is keyed by the packed position and stores an index into
                // Simulation.BuilderBlocks, so the click must store the index of BlockType.Glass.
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Glas")&&sim.MachineSettings[Simulation.PackPos(201,41,202)]==Array.IndexOf(Simulation.BuilderBlocks,BlockType.Glass),profile.Item1+"/builder-button-selects-glass",ref checks,ref failures);
                CapturePanel("bouwer-glas-gekozen",out _);
                // The block is removed while its menu is still open, so the next panel build must
                // show the removed-device note.
                sim.World.Set(201,41,202,BlockType.Air);
                var removedLocal=CapturePanel("apparaat-verwijderd",out var removedScreen);
                AssertSmoke(PixelNear(removedScreen,profile.Item2,profile.Item3,removedLocal,1000,760,new Rectangle(32,132,936,170)),profile.Item1+"/removed-device-explanation-visible",ref checks,ref failures);
                // The removed-device panel closes through its own button label, not the usual
                // close label.
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Terug naar het spel")&&UiRouter.Active(sim)==ScreenId.None,profile.Item1+"/removed-device-menu-remains-closable",ref checks,ref failures);
                // The switch comes back because the look-at and chip checks below aim at
                // (200,41,200).
                sim.World.Set(200,41,200,BlockType.Schakelaar);
                //  The help page for switches must be rendered.
                sim.HelpOpen=true;SetHelpSection(sim,0,3);
                // Requested 1000 wide with HelpHeight(0) as height. hw and hh give the size
                // actually built, and the region keeps a 32 px margin on both sides (width hw-64).
                var helpImage=BuildHelpImage(0,1000,HelpHeight(0),out int hw,out int hh,sim);
                renderer.SetHelpImage(helpImage,hw,hh);UiRouter.EnforceExclusive(sim);
                AssertSmoke(PixelNear(Capture("hulp-schakelaars"),profile.Item2,profile.Item3,helpImage,hw,hh,new Rectangle(32,278,hw-64,336)),profile.Item1+"/three-step-help-and-automation-hints-visible",ref checks,ref failures);
                // Leaves help so the gameplay updates below run normally.
                UiRouter.ResumeGameplay(sim);
                sim.Player.Spawn(new Vector3(200.5f,40,197.5f));
                // The camera sits at the player's eye with yaw and pitch 0. With the yaw
                // convention used above (atan2 of x over z), that looks toward +z, so the switch
                // at z 200 lies ahead of the player at z 197.5.
                sim.Camera=Camera.Default;sim.Camera.Eye=sim.Player.Eye;sim.Camera.Yaw=sim.Camera.Pitch=0;
                //  Looking at the switch offers the settings hint, also in
                //  pointer mode.
                sim.Update(new FrameInput{HotbarSet=-1},1/60f);
                var lookHint=CircuitSettingsHintLabel(sim);
                AssertSmoke(lookHint!=null&&sim.Target.Hit&&sim.Target.X==200&&sim.Target.Y==41&&sim.Target.Z==200,profile.Item1+"/actual-look-at-switch-offers-settings",ref checks,ref failures);
                // In pointer mode the update runs with zero elapsed time, refreshing the hint
                // only.
                sim.PointerMode=true;sim.Update(new FrameInput{HotbarSet=-1},0);
                lookHint=CircuitSettingsHintLabel(sim);
                AssertSmoke(lookHint!=null&&sim.InteractHint.Contains("Aanwijzen",StringComparison.Ordinal),profile.Item1+"/settings-chip-stays-available-after-tab-pointer-hint",ref checks,ref failures);
                // The last argument is the settings label, so the image carries both the pointer
                // hint and the settings chip.
                var interactImage=BuildInteractHintImage(sim.InteractHint,900,80,out int iHintW,out int iHintH,false,false,null,null,lookHint);
                renderer.SetInteractHintImage(interactImage,iHintW,iHintH);
                var settingsHint=Capture("schakelaar-zichtbare-instellen-knop");
                // The renderer publishes the NDC rectangle it drew the hint at, so it is read
                // after Capture. Item1..Item4 are x0, y0, x1, y1.
                var settingsChipRect=renderer.LastInteractHintRectNdc;
                AssertSmoke(settingsChipRect.Item3>settingsChipRect.Item1&&PixelNear(settingsHint,profile.Item2,profile.Item3,interactImage,iHintW,iHintH,new Rectangle(665,10,222,60),settingsChipRect),profile.Item1+"/settings-action-chip-glyphs-visible",ref checks,ref failures);
                //  Clicking the rendered chip hits its published rectangle.
                int settingsChipPixelX=(int)((1+settingsChipRect.Item1+0.8622222f*(settingsChipRect.Item3-settingsChipRect.Item1))*profile.Item2/2f);
                int settingsChipPixelY=(int)((1-settingsChipRect.Item4+0.5f*(settingsChipRect.Item4-settingsChipRect.Item2))*profile.Item3/2f);
                // The pixel and the published rectangle go to HitBoatBoardPrompt with the profile
                // size passed for both size pairs; the check expects a hit.
                AssertSmoke(HitBoatBoardPrompt(settingsChipPixelX,settingsChipPixelY,profile.Item2,profile.Item3,profile.Item2,profile.Item3,settingsChipRect),profile.Item1+"/rendered-settings-chip-hitbox",ref checks,ref failures);
                // Opens through sim.Target, the block the update above found, rather than a fixed
                // position.
                AssertSmoke(sim.TryOpenCircuitSettings(sim.Target.X,sim.Target.Y,sim.Target.Z),profile.Item1+"/settings-chip-target-opens-actual-menu",ref checks,ref failures);
                UiRouter.EnforceExclusive(sim);
                AssertSmoke(UiRouter.Active(sim)==ScreenId.CircuitSettings,profile.Item1+"/settings-chip-route-is-modal",ref checks,ref failures);
                // Pointer mode is switched off so the device steps start from normal mode.
                UiRouter.ResumeGameplay(sim);sim.PointerMode=false;

                //  Place a real device and exercise every catalogue entry.
                string placeReason=null;
                bool placed=sim.TryPlaceCircuitDevice(CircuitDeviceKind.Alarm,220,41,200,0,out placeReason);
                AssertSmoke(placed,profile.Item1+"/real-device-fixture-placed-"+placeReason,ref checks,ref failures);
                // Every step below needs this device, so a failed placement aborts the run, and
                // the catch counts it as one more failure.
                if(!placed)throw new InvalidOperationException("Circuit device fixture: "+placeReason);
                AssertSmoke(sim.TryOpenCircuitSettings(220,41,200),profile.Item1+"/device-opens-settings",ref checks,ref failures);
                CapturePanel("apparaat-bediening",out _);
                for(int index=0;index<CircuitDevices.Definitions.Count;index++)
                {
                    var definition=CircuitDevices.Definitions[index];
                    //  Transport devices get a clear strip to move over.
                    if(CircuitDevices.IsTransport(definition.Kind))
                        for(int x=217;x<=223;x++)for(int z=196;z<=204;z++)sim.World.Set(x,40,z,BlockType.Stone);
                    // The catalogue tab label includes the number of definitions, so it follows
                    // the catalogue size.
                    AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Apparaat kiezen · "+CircuitDevices.Definitions.Count),profile.Item1+"/catalog-tab-opens-"+index,ref checks,ref failures);
                    var catalogPanel=CapturePanel("apparaat-catalogus-"+index,out var catalogScreen);
                    // Nine entries per page: index 20 lies on page 2.
                    int wantedPage=index/9;
                    // Clicks the next-page button at most three times and stops early when that
                    // button is missing. A page that was not reached is reported by the assert
                    // after the loop.
                    for(int shift=0;CircuitDevicePanel(sim).Page!=wantedPage&&shift<3;shift++)
                    {
                        if(!ClickCircuitSettingsButton(sim,settings,"Volgende →"))break;
                        catalogPanel=CapturePanel("apparaat-catalogus-blad-"+(CircuitDevicePanel(sim).Page+1),out catalogScreen);
                    }
                    AssertSmoke(CircuitDevicePanel(sim).Page==wantedPage,profile.Item1+"/catalog-page-reached-"+wantedPage,ref checks,ref failures);
                    // index%9==0 picks the first entry of each page, so each page is checked once.
                    if(index%9==0)
                    {
                        //  Check the labels and button bounds once per page.
                        AssertSmoke(PixelNear(catalogScreen,profile.Item2,profile.Item3,catalogPanel,1000,760,new Rectangle(32,282,936,274)),profile.Item1+"/catalog-nine-real-labels-visible-page-"+wantedPage,ref checks,ref failures);
                        AssertSmoke(_infoButtons.All(button=>button.Rect.Left>=0&&button.Rect.Top>=0&&button.Rect.Right<=1000&&button.Rect.Bottom<=760),profile.Item1+"/catalog-buttons-fit-page-"+wantedPage,ref checks,ref failures);
                    }
                    // Choosing an entry must set the real device's kind and leave the catalogue
                    // view.
                    AssertSmoke(ClickCircuitSettingsButton(sim,settings,definition.Name)&&sim.TryGetCircuitDevice(220,41,200,out var selected)&&selected.Kind==definition.Kind&&!CircuitDevicePanel(sim).Catalog,profile.Item1+"/catalog-click-configures-real-device-"+definition.Kind,ref checks,ref failures);
                    CapturePanel("apparaat-"+definition.Kind,out _);
                    //  The length control is only shown where it has an effect.
                    if(CircuitDevices.IsFactory(definition.Kind))
                    {bool meter=_infoButtons.Any(b=>b.Label=="2 meter");AssertSmoke(meter==(definition.Kind is CircuitDeviceKind.FruitCollector or CircuitDeviceKind.FruitLift),profile.Item1+"/factory-dimension-controls-only-shown-when-they-have-an-effect-"+definition.Kind,ref checks,ref failures);}
                    //  Device texts must fit their boxes without clipping.
                    using(var measure=new System.Drawing.Bitmap(1000,760))
                    using(var graphics=System.Drawing.Graphics.FromImage(measure))
                    using(var buttonFont=new System.Drawing.Font(EmojiFontFamily,16))
                    using(var statusFont=new System.Drawing.Font(EmojiFontFamily,14))
                    using(var bodyFont=new System.Drawing.Font(EmojiFontFamily,18))
                    {
                        // Each text is wrapped to the 932 px column, and its height is capped. The
                        // limits are 62 px for the off explanation at 16 pt, 54 for the hint at 14
                        // pt, and 68 for the description and the blocked explanation at 18 pt.
                        AssertSmoke(WrapCircuitDeviceText(CircuitDeviceOffExplanation(definition.Kind),buttonFont,graphics)<=62&&WrapCircuitDeviceText(definition.Hint,statusFont,graphics)<=54&&WrapCircuitDeviceText(definition.Description,bodyFont,graphics)<=68&&WrapCircuitDeviceText(CircuitDeviceBlockedExplanation(definition.Kind),bodyFont,graphics)<=68,profile.Item1+"/complete-device-instructions-fit-without-clipping-"+definition.Kind,ref checks,ref failures);
                    }
                    //  Every selected device carries its own build help.
                    var buildHint=CircuitSelectedDeviceBuildHint(Placeable.FromDevice(definition.Kind),false,1);
                    // The two calls differ only in their second argument, false for the short hint
                    // and true for the instruction.
                    var instruction=CircuitSelectedDeviceBuildHint(Placeable.FromDevice(definition.Kind),true,1);
                    // Non-transport devices must mention "Schakelaar" and "instellen". Transport
                    // devices must mention "Rechtsklik", plus "rijden" for FreightTrain or
                    // "draaien" for the others.
                    AssertSmoke(!CircuitDevices.IsTransport(definition.Kind)?buildHint?.Contains("Schakelaar",StringComparison.Ordinal)==true&&instruction?.Contains("instellen",StringComparison.Ordinal)==true:buildHint?.Contains("Rechtsklik",StringComparison.Ordinal)==true&&instruction?.Contains(definition.Kind==CircuitDeviceKind.FreightTrain?"rijden":"draaien",StringComparison.Ordinal)==true,profile.Item1+"/selected-device-has-persistent-build-help-"+definition.Kind,ref checks,ref failures);
                }
                //  Direction buttons change the saved rotation.
                for(int direction=0;direction<4;direction++)
                {
                    // The saved rotation must equal the index of the clicked label in
                    // CircuitDeviceDirections, 0 to 3.
                    AssertSmoke(ClickCircuitSettingsButton(sim,settings,CircuitDeviceDirections[direction])&&sim.TryGetCircuitDevice(220,41,200,out var oriented)&&oriented.Rotation==direction,profile.Item1+"/direction-button-configures-real-rotation-"+direction,ref checks,ref failures);
                    CapturePanel("apparaat-richting-"+direction,out _);
                }
                //  The fruit lift is reached through the page buttons; every
                //  length button changes the saved span.
                ClickCircuitSettingsButton(sim,settings,"Apparaat kiezen · "+CircuitDevices.Definitions.Count);
                CapturePanel("apparaat-lifthoogte-kiezen",out _);
                int liftPage=3;
                // Up to five clicks, choosing the previous-page button when past page 3 and the
                // next-page button before it; a missing button ends the walk.
                for(int turn=0;CircuitDevicePanel(sim).Page!=liftPage&&turn<5;turn++)
                {
                    if(!ClickCircuitSettingsButton(sim,settings,CircuitDevicePanel(sim).Page>liftPage?"← Vorige":"Volgende →"))break;
                    CapturePanel("apparaat-lifthoogte-blad-"+(CircuitDevicePanel(sim).Page+1),out _);
                }
                AssertSmoke(CircuitDevicePanel(sim).Page==liftPage,profile.Item1+"/fruit-lift-page-reached-through-real-controls",ref checks,ref failures);
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,CircuitDevices.Definition(CircuitDeviceKind.FruitLift).Name),profile.Item1+"/choose-real-fruit-lift-for-height-controls",ref checks,ref failures);
                CapturePanel("apparaat-lifthoogte",out _);
                for(int height=0;height<CircuitDeviceLengths.Length;height++)
                {
                    // Each label is the length followed by " meter", and the stored Span must
                    // equal that same length.
                    AssertSmoke(ClickCircuitSettingsButton(sim,settings,CircuitDeviceLengths[height]+" meter")&&sim.TryGetCircuitDevice(220,41,200,out var lifted)&&lifted.Span==CircuitDeviceLengths[height],profile.Item1+"/length-button-configures-real-span-"+height,ref checks,ref failures);
                    CapturePanel("apparaat-afstand-"+CircuitDeviceLengths[height],out _);
                }

                ClickCircuitSettingsButton(sim,settings,"Apparaat kiezen · "+CircuitDevices.Definitions.Count);
                CapturePanel("apparaat-toetsenbord-catalogus",out _);
                //  Keyboard navigation over the active buttons: move, then
                //  Enter selects the second catalogue entry of the page.
                PickActiveScreenButtons(sim,out var buttons,out _,out _);
                var route=new MenuNavigationState();
                var bounds=buttons.Select(button=>new MenuBounds(button.Rect.X,button.Rect.Y,button.Rect.Width,button.Rect.Height,
                    button.OnClick!=null,button.DefaultFocus)).ToArray();
                var context=UiRouter.NavigationContext(sim,PanelNavigationContext(sim));
                // The first catalogue button is the one at panel y 282, the same top as the
                // catalogue region checked earlier.
                int firstCatalog=buttons.FindIndex(button=>button.Rect.Y==282);
                // Seeds focus on that button with no input.
                route.Update(context,bounds,default,firstCatalog,false);
                // Sends an input with only its fourth flag set; the resulting focus must be the
                // next button, firstCatalog+1.
                route.Update(context,bounds,new MenuNavigationInput(false,false,false,true,false,false,false,false,false,false,false),-1,false);int returnedFocus=route.FocusIndex;
                route.Update(context,bounds,default,-1,false);
                // After an empty update, an input with only its ninth flag set returns the index
                // of the button to activate.
                int enterButton=route.Update(context,bounds,new MenuNavigationInput(false,false,false,false,false,false,false,false,true,false,false),-1,false);
                // The expected kind is the second entry of the current page, page*9+1; on page 1
                // that is definition 10.
                var keyboardKind=CircuitDevices.Definitions[CircuitDevicePanel(sim).Page*9+1].Kind;
                // The button is invoked only when one was returned and the navigation context is
                // still the one the navigation ran in.
                if(enterButton>=0&&context==UiRouter.NavigationContext(sim,PanelNavigationContext(sim)))UiRouter.InvokeButton(sim,settings,buttons[enterButton]);
                // Besides the chosen kind, the context must have changed afterwards, showing that
                // the selection resets the focus context.
                AssertSmoke(returnedFocus==firstCatalog+1&&enterButton==firstCatalog+1&&sim.TryGetCircuitDevice(220,41,200,out var chosenByKeyboard)&&chosenByKeyboard.Kind==keyboardKind&&context!=UiRouter.NavigationContext(sim,PanelNavigationContext(sim)),profile.Item1+"/actual-arrow-and-Enter-select-device-and-reset-focus-context",ref checks,ref failures);
                CapturePanel("apparaat-toetsenbord-gekozen",out _);
                //  Back and Esc both leave the panel.
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"← Terug")&&UiRouter.Active(sim)!=ScreenId.CircuitSettings,profile.Item1+"/device-back-button-leaves-panel",ref checks,ref failures);
                UiRouter.ResumeGameplay(sim);
                sim.TryOpenCircuitSettings(220,41,200);
                CapturePanel("apparaat-Esc-terug",out _);
                // BackActive is the Esc route named by the check; it must return true and leave
                // the circuit settings screen.
                AssertSmoke(UiRouter.BackActive(sim)&&UiRouter.Active(sim)!=ScreenId.CircuitSettings,profile.Item1+"/device-Esc-route-leaves-panel",ref checks,ref failures);
                // statused holds whatever kind the keyboard step selected. The views below copy it
                // and override only the fields under test.
                UiRouter.ResumeGameplay(sim);sim.TryGetCircuitDevice(220,41,200,out var statused);
                //  The status text tells Off apart from Blocked.
                var view=statused;
                // The with expression leaves statused unchanged, so every view starts from the
                // same snapshot.
                view=view with{Powered=false,Blocked=false};
                bool off=CircuitDeviceStatus(view).StartsWith("UIT",StringComparison.Ordinal);
                view=statused;
                view=view with{Powered=true,Blocked=true};
                bool blocked=CircuitDeviceStatus(view).Contains("geblokkeerd",StringComparison.Ordinal);
                AssertSmoke(off&&blocked,profile.Item1+"/device-status-distinguishes-off-from-obstruction",ref checks,ref failures);
                //  Every rocket phase has its own label.
                var rocketPhases=new[]{"UIT · klaar voor vertrek","Aftellen · 2 s","Stijgt op","Keert terug","Herlaadt"};
                // Phases 0 to 4 are each checked against the label at the same index.
                AssertSmoke(Enumerable.Range(0,5).All(phase=>RocketStatusMatchesPhase(statused,rocketPhases,phase)),profile.Item1+"/all-five-rocket-phase-labels-match-state",ref checks,ref failures);
                view=statused;
                view=view with{Kind=CircuitDeviceKind.RocketPad,Powered=false,Blocked=false,Phase=2};
                bool countdown=CircuitDeviceStatus(view)=="Bom onderweg";
                view=statused;
                view=view with{Kind=CircuitDeviceKind.BombLauncher,Powered=false,Blocked=false,Phase=4};
                bool liveCycle=CircuitDeviceStatus(view)=="Herlaadt";
                AssertSmoke(countdown&&liveCycle,profile.Item1+"/launchers-display-active-cycle-after-switch-off",ref checks,ref failures);
                //  The device hint persists without a transient interact text.
                sim.Target=new RayHit{Hit=true,X=220,Y=41,Z=200,Block=BlockType.Bewegingsmelder};
                sim.InteractHint="";
                var deviceHint=CircuitSettingsHintLabel(sim);
                // The device name is looked up with the kind's numeric value as an index into
                // Definitions.
                AssertSmoke(deviceHint?.Contains(CircuitDevices.Definitions[(int)statused.Kind].Name,StringComparison.Ordinal)==true&&deviceHint.Contains("Shift+rechtsklik",StringComparison.Ordinal),profile.Item1+"/device-hud-context-persists-without-transient-interact-text",ref checks,ref failures);
                //  A LAN guest receives the same device state.
                sim.LanClientActive=true;
                // As a LAN guest, the earlier snapshot is applied through the network path, and
                // the hint label must stay identical.
                AssertSmoke(sim.ApplyNetworkCircuitDevices(new[]{statused}),profile.Item1+"/guest-receives-device-state-through-real-snapshot-api",ref checks,ref failures);
                AssertSmoke(CircuitSettingsHintLabel(sim)==deviceHint,profile.Item1+"/guest-keeps-device-name-state-action-without-transient-hint",ref checks,ref failures);
                //  A swimming player keeps the device hint.
                var before=sim.Player.Position;bool flying=sim.Player.Flying;
                // A four-block water column at (244, 40..43, 205). Spawning at y 41 inside it with
                // flying off and one player update must make the player swim.
                for(int water=40;water<=43;water++)sim.World.Set(244,water,205,BlockType.Water);
                sim.Player.Spawn(new(244.5f,41f,205.5f));sim.Player.Flying=false;
                sim.Player.Update(sim.World,Vector3.Zero,false,false,false,false,1/60f,1,1);
                AssertSmoke(sim.Player.Swimming&&CircuitSettingsHintLabel(sim)==deviceHint,profile.Item1+"/swimmers-keep-context-for-underwater-devices",ref checks,ref failures);
                sim.Player.Spawn(before);sim.Player.Flying=flying;
                for(int water=40;water<=43;water++)sim.World.Set(244,water,205,BlockType.Air);
                // An empty transient text with deviceHint as label; the checked region covers only
                // the context chip.
                var guestHint=BuildInteractHintImage("",900,80,out var guestHintW,out var guestHintH,false,false,null,null,deviceHint);
                renderer.SetInteractHintImage(guestHint,guestHintW,guestHintH);
                var statusLocal=Capture("apparaat-altijd-context-zonder-tijdelijke-hint");
                var guestChip=renderer.LastInteractHintRectNdc;
                AssertSmoke(guestChip.Item3>guestChip.Item1&&PixelNear(statusLocal,profile.Item2,profile.Item3,guestHint,guestHintW,guestHintH,new Rectangle(22,7,612,66),guestChip),profile.Item1+"/device-name-state-and-action-render-with-empty-transient-hint",ref checks,ref failures);
                // Opened while still a LAN guest, so the panel includes the guest note checked
                // next.
                sim.TryOpenCircuitSettings(220,41,200);
                var guestNote=CapturePanel("apparaat-gast-zonder-bron-uitleg",out var guestScreen);
                AssertSmoke(PixelNear(guestScreen,profile.Item2,profile.Item3,guestNote,1000,760,new Rectangle(34,526,932,62)),profile.Item1+"/guest-device-menu-explains-connection-and-no-source-off-state",ref checks,ref failures);
                AssertSmoke(ClickCircuitSettingsButton(sim,settings,"Sluiten")&&UiRouter.Active(sim)==ScreenId.None,profile.Item1+"/guest-device-menu-closes-without-server-connection",ref checks,ref failures);
                sim.LanClientActive=false;
                //  The held device shows its build help, compact and full.
                sim.HotbarIndex=PlaceableRegistry.All.FindIndex(placeable=>placeable.IsDevice&&placeable.DeviceKind==statused.Kind);
                foreach(bool compact in new[]{false,true})
                {
                    // Built once full and once compact. The compact image is checked in a thin
                    // strip, the full one in a larger block.
                    var selectedImage=BuildSelectedItemHudImage(sim.Selected,sim.HotbarIndex,1,out int selectedW,out int selectedH,compact);
                    renderer.SetSelectedItemImage(1,selectedImage,selectedW,selectedH);
                    var selectedLocal=Capture(compact?"apparaat-bouwhulp-compact":"apparaat-bouwhulp-volledig");
                    // The HUD rectangle is computed from the image and screen sizes, so it matches
                    // where the capture drew the image.
                    var selectedRect=WorldRenderer.SelectedItemHudRect(selectedW,selectedH,profile.Item2,profile.Item3);
                    AssertSmoke(PixelNear(selectedLocal,profile.Item2,profile.Item3,selectedImage,selectedW,selectedH,compact?new Rectangle(9,2,390,18):new Rectangle(14,64,672,118),selectedRect),profile.Item1+"/selected-device-build-help-rendered-"+(compact?"compact":"full"),ref checks,ref failures);
                }
                //  The device hint also stays in pointer mode.
                sim.PointerMode=true;sim.InteractHint="Aanwijzen";
                AssertSmoke(CircuitSettingsHintLabel(sim)==deviceHint,profile.Item1+"/device-hud-context-persists-in-pointer-mode",ref checks,ref failures);
                // sim is shared by both profiles, so the next pass starts with the switch and
                // lamps in place and this device gone; its first steps reset switch power and
                // range.
                sim.PointerMode=false;sim.World.Set(220,41,200,BlockType.Air);
            }
        }
        catch(Exception ex){failures++;report.AppendLine("exception="+ex);Console.Error.WriteLine(ex);}
        var summary=$"circuitRenderSmoke: checks={checks} failures={failures} status={(failures==0?"OK":"FAIL")}";
        report.AppendLine(summary);Console.WriteLine(summary);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(folder,"circuit-render-smoke.txt"),report.ToString(),new System.Text.UTF8Encoding(false));
        // Exit code 1 when any check failed or an exception escaped, otherwise 0.
        return failures!=0?1:0;
    }

    /// <summary>Counts one smoke check and prints a failing one.</summary>
    static void AssertSmoke(bool ok, string name, ref int checks, ref int failures)
    {
        checks++;
        if (ok) return;
        failures++;
        // Failing names go to standard output only; the report file receives just the summary and
        // any exception.
        Console.WriteLine("FAIL " + name);
    }

    /// <summary>
    /// Clicks the button of the open panel with this label through the router, then paints the
    /// open screen again so the next lookup sees the new state. False when no such button exists.
    /// </summary>
    static bool ClickCircuitSettingsButton(Simulation sim, Settings settings, string label)
    {
        if (!PickActiveScreenButtons(sim, out var buttons, out _, out _)) return false;
        // Only buttons with a handler match, so a label shown as plain text is never clicked; with
        // duplicate labels the first in list order wins.
        var button = buttons.FirstOrDefault(b => b.Label == label && b.OnClick != null);
        if (button == null) return false;
        UiRouter.InvokeButton(sim, settings, button);
        // When the click closed the screen, nothing is rebuilt.
        if (UiRouter.Active(sim) != ScreenId.None) BuildActiveScreenImage(sim, settings, out _, out _);
        return true;
    }

    /// <summary>
    /// True when the bright, opaque pixels of a panel region (text and icons) appear on the captured
    /// BGRA screen where the centred panel is drawn: more than 25 samples and at least three in four
    /// of them found within two pixels and 55 per channel.
    /// </summary>
    static bool PixelNear(byte[] screen, int screenW, int screenH, byte[] panel, int panelW, int panelH, System.Drawing.Rectangle region)
    {
        // CenterRect's edges are passed as the NDC tuple of the general overload.
        var centered = CenterRect(panelW, panelH, screenW, screenH);
        return PixelNear(screen, screenW, screenH, panel, panelW, panelH, region,
            (centered.Left, centered.Top, centered.Right, centered.Bottom));
    }

    /// <summary>
    /// Same check for an image the renderer drew at an explicit NDC rectangle
    /// (x0, y0 = bottom-left; x1, y1 = top-right), such as a hint chip or the selected-item HUD.
    /// </summary>
    static bool PixelNear(byte[] screen, int screenW, int screenH, byte[] panel, int panelW, int panelH, System.Drawing.Rectangle region,
        (float X0, float Y0, float X1, float Y1) ndc)
    {
        // RectangleF.Bottom is Y0 plus the height, i.e. Y1, the top edge in NDC, which the row
        // mapping below starts from.
        var rect = new System.Drawing.RectangleF(ndc.X0, ndc.Y0, ndc.X1 - ndc.X0, ndc.Y1 - ndc.Y0);
        // An empty or inverted rectangle, such as that of a chip that was not drawn, fails at
        // once.
        if (rect.Width <= 0 || rect.Height <= 0) return false;
        int strong = 0, matched = 0;
        // Samples every second pixel in both directions and clips the region to the panel size.
        for (int y = region.Top; y < region.Bottom && y < panelH; y += 2)
            for (int x = region.Left; x < region.Right && x < panelW; x += 2)
            {
                int p = (y * panelW + x) * 4;
                // Only bright, nearly opaque pixels count: alpha at least 220 and the largest of
                // the first three bytes at least 205. Other pixels are skipped and do not lower
                // the score.
                if (panel[p + 3] < 220 || Math.Max(panel[p], Math.Max(panel[p + 1], panel[p + 2])) < 205) continue;
                strong++;
                // Maps the panel pixel's centre into screen pixels through the NDC rectangle. With
                // rect.Left -0.5, width 1, a 1920 px screen and a 1000 px panel, x 100 gives 480 +
                // 100.5*1920/2000 = 576.48, so sx is 576.
                int sx = (int)((rect.Left + 1) * screenW * .5f + (x + .5f) * rect.Width * screenW / (2f * panelW));
                int sy = (int)((1 - rect.Bottom) * screenH * .5f + (y + .5f) * rect.Height * screenH / (2f * panelH));
                bool found = false;
                // Searches a 5×5 window around the mapped pixel, stopping at the first match;
                // positions off the screen are skipped.
                for (int dy = -2; dy <= 2 && !found; dy++)
                    for (int dx = -2; dx <= 2 && !found; dx++)
                    {
                        int px = sx + dx, py = sy + dy;
                        if (px < 0 || py < 0 || px >= screenW || py >= screenH) continue;
                        int o = (py * screenW + px) * 4;
                        // The screen bytes are BGRA, while the panel's first byte is compared with
                        // the screen's red byte, so bytes 0 and 2 are crossed; each channel may
                        // differ by up to 55.
                        found = Math.Abs(screen[o + 2] - panel[p]) <= 55 && Math.Abs(screen[o + 1] - panel[p + 1]) <= 55 && Math.Abs(screen[o] - panel[p + 2]) <= 55;
                    }
                if (found) matched++;
            }
        // Needs more than 25 strong samples, so a nearly empty region fails, and at least three
        // quarters of them matched; 40 strong samples need 30 matches.
        return strong > 25 && matched >= strong * .75f;
    }

    /// <summary>Height in pixels that a device text needs when wrapped in the 932 px text column of the 1000 px panel.</summary>
    static int WrapCircuitDeviceText(string text, System.Drawing.Font font, System.Drawing.Graphics graphics) =>
        (int)Math.Ceiling(graphics.MeasureString(SafeUiText(text), font, 932).Height);

    /// <summary>The status of the device shown as a rocket in the given phase starts with that phase's label.</summary>
    static bool RocketStatusMatchesPhase(CircuitDeviceView device, string[] labels, int phase) =>
        CircuitDeviceStatus(device with { Kind = CircuitDeviceKind.RocketPad, Phase = phase, Powered = false, Blocked = false })
            .StartsWith(labels[phase], StringComparison.Ordinal);
}
