/*
 * Holds the game's user settings as public fields and moves them between memory and a plain-text
 * "key=value" file. Load builds a default instance, overwrites fields from recognised lines and
 * then clamps or resets out-of-range values. Save writes every setting back through WriteAtomic,
 * and both swallow exceptions. ApplyGraphicsPreset, ApplySafeModePreset and ApplyProfile change
 * groups of fields at once, and each finishes with ClampView so ViewDistance stays within
 * MinView..MaxView. NextHudQuickProfile reads the HUD flags and names the profile to apply next,
 * and ProfileDescription gives display text for the same aliases.
 */
using System;
using System.Globalization;
using System.IO;
namespace ValteTor.Core; public sealed class Settings { public string FigureVisitorIdentity = Guid.NewGuid().ToString("N");
    /// <summary>
    /// These defaults are only starting values. Load clamps ViewDistance to MinView..MaxView,
    /// WorldChunks to 12..64, Sensitivity to 0.0008..0.012 and FovDeg to 50..100.
    /// </summary>
    public int ViewDistance=16,WorldChunks=36,Seed=20240519; public bool TutorialShown; public float Sensitivity=.0024f; public int FovDeg=70;
    public int UiScalePct=100;
    public bool AutoViewDistance=true;
    public int RenderScalePct=100;
    public int TextureQuality=1;
    public int GraphicsPreset=1;
    public bool MusicEnabled=true;
    public bool SoundEnabled=true;
    public bool DiscoveryHelperEnabled=true;
    public bool CompassEnabled=true;
    public bool HudEssentialsMode;
    public bool HudInventoryEnabled=true;
    public bool HudQuestTrackerEnabled=true;
    public bool HudMinimapEnabled=true;
    public bool LightEffectsEnabled=true;
    public bool SoftEdgesEnabled=true;
    public bool HudScoreBadgeEnabled=true;
    public bool HudControlsHintEnabled=true;
    public bool DistantTerrain=true;
    public bool RdpMouseMode;
    public bool ReducedMotion;
    public bool HeadBob=true;
    public bool HighContrastUi;
    /// <summary>
    /// Load rejects a stored footCameraDistance outside 16..80 and a footCameraShoulder whose
    /// magnitude exceeds 12, keeping the current value. The shoulder offset may be negative.
    /// </summary>
    public const int FootCameraDefaultTenths=46, FootCameraMinTenths=16, FootCameraMaxTenths=80, FootCameraMaxShoulderTenths=12;
    /// <summary>
    /// Every choice here lies inside FootCameraMinTenths..FootCameraMaxTenths and includes the
    /// default of 46.
    /// </summary>
    public static readonly int[] FootCameraDistanceChoices={20,30,46,60,80};
    /// <summary>
    /// Load resets a RenderScalePct that is not exactly one of these steps to 100. A value of 110
    /// does not snap to 100 or 125; it becomes 100.
    /// </summary>
    public static readonly int[] RenderScaleSteps={50,75,100,125,150};
    /// <summary>
    /// Load resets any TextureQuality outside this set to 1. A stored 3, for example, becomes 1.
    /// </summary>
    public static readonly int[] TextureQualitySteps={1,2,4};
    public bool FootThirdPerson;
    public int FootCameraDistanceTenths=FootCameraDefaultTenths;
    public int FootCameraShoulderTenths;
    public int UiTheme;
    public bool QualityWindowShown;
    public bool CleanScreen;
    /// <summary>
    /// Every name in this list is accepted by ApplyProfile and has its own text in
    /// ProfileDescription. Some aliases accepted there, such as "fast", "speed" and "rdp", are not
    /// listed here.
    /// </summary>
    public static readonly string[] SettingsProfileNames={"safe","performance","balanced","quality","ultra","comfort","accessibility","toegankelijk","remote","essentials","online-essentials","photo-mode","foto","fotomodus","screenshot","beeldmodus","smart-hints","slimme-hints","context-hints","contextueel","compact-hud","compact","beknopt","tussenstand","action-focus","actie-focus","actie","spellen","online","lan","multiplayer","samen","rustig","focus","full-hud","full","volledig","widgets","classic","accessible","leesbaar","beeldrust","calm"};
    /// <summary>
    /// Each recommended name is also in SettingsProfileNames and is a case that ApplyProfile
    /// handles.
    /// </summary>
    public static readonly string[] RecommendedSettingsProfileNames={"online-essentials","action-focus","smart-hints","photo-mode","compact-hud","full-hud","comfort","performance","balanced","quality","ultra","remote","safe"};
    /// <summary>
    /// Load keeps this value unless the stored crowd lies in 1..5, so the default is already the
    /// highest accepted value.
    /// </summary>
    public int Crowd=5;
    /// <summary>
    /// Load and Save pass ChristmasMode through NormaliseChristmasMode, so the file only ever holds
    /// one of these three constants.
    /// </summary>
    public const string ChristmasOff="uit", ChristmasAutomatic="automatisch", ChristmasOn="aan";
    public string ChristmasMode=ChristmasOff;
    public int ChristmasSnow=2;
    public bool ChristmasLights=true;
    /// <summary>
    /// ClampView and Load both use these bounds. ApplyProfile and the presets may raise or cap
    /// ViewDistance first, but the result always ends inside 3..28.
    /// </summary>
    public const int MinView=3, MaxView=28;
    /// <summary>
    /// The input is trimmed and lower-cased before matching. " JA " becomes "ja" and maps to
    /// ChristmasOn, "2" maps to ChristmasAutomatic, and null, empty or unknown text falls to
    /// ChristmasOff.
    /// </summary>
    public static string NormaliseChristmasMode(string? value){
        string s=(value??"").Trim().ToLowerInvariant();
        if(s==ChristmasOn||s=="1"||s=="true"||s=="ja")return ChristmasOn;
        if(s==ChristmasAutomatic||s=="2"||s=="auto")return ChristmasAutomatic;
        return ChristmasOff;
    }
    /// <summary>
    /// Sets only the five widget flags. HudEssentialsMode and CompassEnabled are left alone, so
    /// callers set those themselves.
    /// </summary>
    public void SetHudWidgets(bool enabled) {
        HudInventoryEnabled = enabled; HudQuestTrackerEnabled = enabled; HudMinimapEnabled = enabled; HudScoreBadgeEnabled = enabled; HudControlsHintEnabled = enabled;
    }
    /// <summary>
    /// Reads the current HUD flags. The caller must pass the returned name to ApplyProfile for
    /// anything to change.
    /// </summary>
    public string NextHudQuickProfile() => NextHudQuickProfile(HudEssentialsMode,HudInventoryEnabled,HudQuestTrackerEnabled,HudMinimapEnabled,HudScoreBadgeEnabled,HudControlsHintEnabled);
    /// <summary>
    /// Chooses the next step in a three-state cycle. Take the exact compact state: essentials off,
    /// with only the quest tracker and score badge on. That state gives "full-hud". Any other state
    /// with essentials off gives "action-focus", including the all-widgets state. Essentials on
    /// gives "compact-hud". Applying each result leads into the next: action-focus turns essentials
    /// on, compact-hud sets the compact pattern, and full-hud turns every widget on with essentials
    /// off.
    /// </summary>
    public static string NextHudQuickProfile(bool hudEssentialsMode, bool inventory, bool questTracker, bool minimap, bool scoreBadge, bool controlsHint) {
        bool allWidgets=!hudEssentialsMode&&inventory&&questTracker&&minimap&&scoreBadge&&controlsHint;
        bool essentials=hudEssentialsMode;
        bool compact=!essentials&&!inventory&&questTracker&&!minimap&&scoreBadge&&!controlsHint;
        if(compact) return "full-hud";
        if(allWidgets||!essentials) return "action-focus";
        return "compact-hud";
    }
    /// <summary>
    /// The preset is clamped first, so 7 acts as 3 and -1 as 0. Preset 0 caps ViewDistance at 6, so
    /// 16 becomes 6. Presets 1 to 3 only raise it to a floor of 6, 10 or 14, so a larger view is
    /// kept.
    /// </summary>
    public void ApplyGraphicsPreset(int preset) {
        GraphicsPreset = Math.Clamp(preset,0,3);
        switch(GraphicsPreset) {
            case 0: RenderScalePct=75; TextureQuality=1; ViewDistance=Math.Min(ViewDistance,6); AutoViewDistance=true; break;
            case 1: RenderScalePct=100; TextureQuality=1; ViewDistance=Math.Max(ViewDistance,6); AutoViewDistance=true; break;
            case 2: RenderScalePct=100; TextureQuality=2; ViewDistance=Math.Max(ViewDistance,10); AutoViewDistance=false; break;
            case 3: RenderScalePct=125; TextureQuality=4; ViewDistance=Math.Max(ViewDistance,14); AutoViewDistance=false; break;
        }
        ClampView();
    }
    /// <summary>
    /// Applies the same graphics values as preset 0 without calling ApplyGraphicsPreset. It also
    /// turns on the remote-mouse, reduced-motion, high-contrast and essentials-HUD options and
    /// hides all five HUD widgets.
    /// </summary>
    public void ApplySafeModePreset() {
        GraphicsPreset=0; RenderScalePct=75; TextureQuality=1; ViewDistance=Math.Min(ViewDistance,6); AutoViewDistance=true;
        DistantTerrain=false; RdpMouseMode=true; ReducedMotion=true; HighContrastUi=true; DiscoveryHelperEnabled=true;
        HudEssentialsMode=true; SetHudWidgets(false); CompassEnabled=true; ClampView();
    }
    /// <summary>
    /// Matches the same trimmed, lower-cased aliases as ApplyProfile. Null, empty or unknown input
    /// returns the fallback text instead of throwing.
    /// </summary>
    public static string ProfileDescription(string? profile) => (profile??string.Empty).Trim().ToLowerInvariant() switch {
        "safe" => "Veilige start: lage belasting, rustige HUD, hoog contrast en hulp aan.",
        "fast" or "performance" or "speed" => "Sneller beeld: lagere renderbelasting en automatisch zicht.",
        "balanced" or "normal" or "default" => "Gebalanceerd: normale kwaliteit met automatisch zicht.",
        "high" or "quality" => "Mooier beeld: hogere kwaliteit en verder zicht.",
        "ultra" => "Maximale kwaliteit: ver zicht en auto-zicht uit.",
        "calm" or "leesbaar" or "comfort" or "accessibility" or "accessible" or "toegankelijk" or "beeldrust" => "Toegankelijk: minder beweging, hoog contrast, ontdek-hulp en rustige HUD.",
        "focus" or "clean" or "quiet" or "rustig" or "essentials" or "essential" => "Essentials HUD: alleen hotbar, vizier en de ene gekozen pijl.",
        "multiplayer" or "samen" or "online" or "online-essentials" or "lan" => "Online rust: minder schermdrukte, minder verre wereld, ideaal voor samen spelen.",
        "compact-hud" or "tussenstand" or "compact" or "beknopt" => "Compact HUD: minder widgets, maar opdrachten en score blijven zichtbaar.",
        "smart-hints" or "contextueel" or "context-hints" or "slimme-hints" => "Slimme hints: gewone widgets blijven, permanente toets-hints gaan uit.",
        "action-focus" or "actie-focus" or "actie" or "spellen" => "Actie-focus: rustige HUD met alleen de gekozen actie-pijl.",
        "photo-mode" or "screenshot" or "beeldmodus" or "fotomodus" or "foto" => "Fotomodus: rustige HUD, minder beweging en verre wereld voor screenshots.",
        "full" or "full-hud" or "volledig" or "widgets" or "classic" => "Volledige HUD: alle widgets en helpers weer zichtbaar.",
        "remote" or "rdp" or "remote-desktop" => "Remote Desktop: lage belasting en RDP-muisstand.",
        _ => "Onbekend profiel.",
    };
    /// <summary>
    /// Returns false and changes nothing when the name is unknown or null. Each accepted alias
    /// changes only the fields listed in its case, so applying a HUD profile keeps the current
    /// graphics settings, and the other way round.
    /// </summary>
    public bool ApplyProfile(string? profile) {
        switch((profile??string.Empty).Trim().ToLowerInvariant()) {
            case "safe":
                ApplySafeModePreset(); return true;
            case "fast" or "performance" or "speed":
                GraphicsPreset=0; RenderScalePct=75; TextureQuality=1; ViewDistance=Math.Min(ViewDistance,8); AutoViewDistance=true; DistantTerrain=false; ClampView(); return true;
            case "balanced" or "normal" or "default":
                // The ViewDistance floor is 16. A player at view 10 is raised to 16.
                GraphicsPreset=1; RenderScalePct=100; TextureQuality=1; ViewDistance=Math.Max(ViewDistance,16); AutoViewDistance=true; DistantTerrain=true; ClampView(); return true;
            // ApplyGraphicsPreset(2) raises ViewDistance to at least 10, and the next step raises
            // it again to 16. A view of 8 therefore ends at 16.
            case "high" or "quality":
                ApplyGraphicsPreset(2); ViewDistance=Math.Max(ViewDistance,16); DistantTerrain=true; ClampView(); return true;
            // Preset 3 gives a floor of 14, which is then raised to 20. AutoViewDistance is
            // already false after preset 3 and is set again here.
            case "ultra":
                ApplyGraphicsPreset(3); ViewDistance=Math.Max(ViewDistance,20); DistantTerrain=true; AutoViewDistance=false; ClampView(); return true;
            case "calm" or "leesbaar" or "comfort" or "accessibility" or "accessible" or "toegankelijk" or "beeldrust":
                ReducedMotion=true; HighContrastUi=true; AutoViewDistance=true; DiscoveryHelperEnabled=true; HudEssentialsMode=true; SetHudWidgets(false); CompassEnabled=true; ClampView(); return true;
            case "focus" or "clean" or "quiet" or "rustig" or "essentials" or "essential":
                // SetHudWidgets(false) has already cleared HudControlsHintEnabled, so setting it
                // false again changes nothing.
                HudEssentialsMode=true; SetHudWidgets(false); CompassEnabled=true; DiscoveryHelperEnabled=false; HudControlsHintEnabled=false; ClampView(); return true;
            case "multiplayer" or "samen" or "online" or "online-essentials" or "lan":
                HudEssentialsMode=true; SetHudWidgets(false); CompassEnabled=true; DiscoveryHelperEnabled=false; HudControlsHintEnabled=false;
                // ViewDistance is capped at 12, so 16 becomes 12.
                ReducedMotion=true; AutoViewDistance=true; DistantTerrain=false; ViewDistance=Math.Min(ViewDistance,12); ClampView(); return true;
            // Sets the exact flag pattern that NextHudQuickProfile treats as compact, so the next
            // quick profile after this one is "full-hud".
            case "compact-hud" or "tussenstand" or "compact" or "beknopt":
                HudEssentialsMode=false; CompassEnabled=true; DiscoveryHelperEnabled=false; HudInventoryEnabled=false; HudQuestTrackerEnabled=true; HudMinimapEnabled=false; HudScoreBadgeEnabled=true; HudControlsHintEnabled=false;
                AutoViewDistance=true; ClampView(); return true;
            case "smart-hints" or "contextueel" or "context-hints" or "slimme-hints":
                HudEssentialsMode=false; CompassEnabled=true; DiscoveryHelperEnabled=false; HudInventoryEnabled=true; HudQuestTrackerEnabled=true; HudMinimapEnabled=true; HudScoreBadgeEnabled=true; HudControlsHintEnabled=false;
                AutoViewDistance=true; ClampView(); return true;
            case "action-focus" or "actie-focus" or "actie" or "spellen":
                HudEssentialsMode=true; SetHudWidgets(false); CompassEnabled=true; DiscoveryHelperEnabled=false; HudControlsHintEnabled=false;
                AutoViewDistance=true; DistantTerrain=true; ClampView(); return true;
            case "photo-mode" or "screenshot" or "beeldmodus" or "fotomodus" or "foto":
                HudEssentialsMode=true; SetHudWidgets(false); CompassEnabled=true; DiscoveryHelperEnabled=false; HudControlsHintEnabled=false;
                // ViewDistance is raised to at least 18 here, while the online profiles cap it at
                // 12.
                ReducedMotion=true; AutoViewDistance=true; DistantTerrain=true; ViewDistance=Math.Max(ViewDistance,18); ClampView(); return true;
            case "full" or "full-hud" or "volledig" or "widgets" or "classic":
                HudEssentialsMode=false; SetHudWidgets(true); CompassEnabled=true; DiscoveryHelperEnabled=true; HudControlsHintEnabled=true;
                DistantTerrain=true; ClampView(); return true;
            // Applies the same graphics values as safe mode but leaves the HUD and contrast
            // settings untouched.
            case "remote" or "rdp" or "remote-desktop":
                GraphicsPreset=0; RenderScalePct=75; TextureQuality=1; ViewDistance=Math.Min(ViewDistance,6); AutoViewDistance=true; DistantTerrain=false;
                RdpMouseMode=true; ReducedMotion=true; ClampView(); return true;
            default: return false;
        }
    }
    /// <summary>
    /// The path is built again on each access from AppPaths.DataFile and a fixed file name.
    /// </summary>
    public static string DefaultPath => AppPaths.DataFile("valtetor-settings.txt");
    public void ClampView() { ViewDistance = Math.Clamp(ViewDistance, MinView, MaxView); }

    /// <summary>
    /// Reads "key=value" lines. Keys are trimmed and lower-cased, so "ViewDistance" and
    /// "viewdistance" match. Lines without '=', starting with '=' or starting with '#' are skipped.
    /// When a key appears twice, the later line wins. The float parse is tried on every value, but
    /// only "sensitivity" uses it. Every other numeric key falls through to the integer parse, so
    /// "16" still reaches viewDistance. The uiTheme, crowd and foot-camera keys skip values outside
    /// their ranges and keep the default. Other keys take any integer and rely on the clamps after
    /// the loop. An identity that is not a GUID, or is the all-zero GUID, keeps the freshly
    /// generated one. Any I/O exception ends reading early: values read so far are kept, and the
    /// clamps still run. A missing file yields defaults. WorldChunks is clamped to 12..64.
    /// RenderScalePct and TextureQuality must be one of their step values, or they reset to 100
    /// and 1. ChristmasSnow is limited to 0..3.
    /// </summary>
    public static Settings Load(string path) { var s=new Settings(); try{ if(File.Exists(path)) foreach(var raw in File.ReadAllLines(path)){ var line=raw.Trim(); int eq=line.IndexOf('='); if(eq<=0||line.StartsWith("#",StringComparison.Ordinal))continue; string k=line[..eq].Trim().ToLowerInvariant(); string v=line[(eq+1)..].Trim(); if(k=="figurevisitoridentity"&&Guid.TryParse(v,out Guid figureIdentity)&&figureIdentity!=Guid.Empty) s.FigureVisitorIdentity=figureIdentity.ToString("N"); else if(k=="christmasmode") s.ChristmasMode=NormaliseChristmasMode(v);
                else if(float.TryParse(v,NumberStyles.Float,CultureInfo.InvariantCulture,out float f)&&k=="sensitivity") s.Sensitivity=f; else if(int.TryParse(v,NumberStyles.Integer,CultureInfo.InvariantCulture,out int i)){ switch(k){ case "viewdistance":s.ViewDistance=i;break; case "fovdeg":s.FovDeg=i;break; case "uiscalepct":s.UiScalePct=i;break; case "worldchunks":s.WorldChunks=i;break; case "seed":s.Seed=i;break; case "tutorialshown":s.TutorialShown=i!=0;break; case "autoviewdistance":s.AutoViewDistance=i!=0;break; case "renderscalepct":s.RenderScalePct=i;break; case "texturequality":s.TextureQuality=i;break; case "graphicspreset":s.GraphicsPreset=i;break; case "musicenabled":s.MusicEnabled=i!=0;break; case "soundenabled":s.SoundEnabled=i!=0;break; case "discoveryhelperenabled":s.DiscoveryHelperEnabled=i!=0;break; case "compassenabled":s.CompassEnabled=i!=0;break; case "hudessentialsmode":s.HudEssentialsMode=i!=0;break; case "hudinventoryenabled":s.HudInventoryEnabled=i!=0;break; case "lighteffectsenabled":s.LightEffectsEnabled=i!=0;break; case "softedgesenabled":s.SoftEdgesEnabled=i!=0;break; case "hudquesttrackerenabled":s.HudQuestTrackerEnabled=i!=0;break; case "hudminimapenabled":s.HudMinimapEnabled=i!=0;break; case "hudscorebadgeenabled":s.HudScoreBadgeEnabled=i!=0;break; case "hudcontrolshintenabled":s.HudControlsHintEnabled=i!=0;break; case "distantterrain":s.DistantTerrain=i!=0;break; case "rdpmousemode":s.RdpMouseMode=i!=0;break; case "reducedmotion":s.ReducedMotion=i!=0;break; case "headbob":s.HeadBob=i!=0;break; case "highcontrastui":s.HighContrastUi=i!=0;break; case "uitheme":if(i<0||i>1)continue;s.UiTheme=i;break; case "qualitywindowshown":s.QualityWindowShown=i!=0;break; case "cleanscreen":s.CleanScreen=i!=0;break; case "crowd":if(i<1||i>5)continue;s.Crowd=i;break; case "footthirdperson":s.FootThirdPerson=i!=0;break; case "footcameradistance":if(i<FootCameraMinTenths||i>FootCameraMaxTenths)continue;s.FootCameraDistanceTenths=i;break; case "footcamerashoulder":if(Math.Abs(i)>FootCameraMaxShoulderTenths)continue;s.FootCameraShoulderTenths=i;break; case "christmassnow":s.ChristmasSnow=i;break; case "christmaslights":s.ChristmasLights=i!=0;break; } } } }catch{} s.ViewDistance=Math.Clamp(s.ViewDistance,MinView,MaxView); s.WorldChunks=Math.Clamp(s.WorldChunks,12,64); s.Sensitivity=Math.Clamp(s.Sensitivity,.0008f,.012f); s.FovDeg=Math.Clamp(s.FovDeg,50,100); s.UiScalePct=Math.Clamp(s.UiScalePct,50,300); if(Array.IndexOf(RenderScaleSteps,s.RenderScalePct)<0)s.RenderScalePct=100; if(Array.IndexOf(TextureQualitySteps,s.TextureQuality)<0)s.TextureQuality=1; s.GraphicsPreset=Math.Clamp(s.GraphicsPreset,0,3); s.ChristmasSnow=Math.Clamp(s.ChristmasSnow,0,3); return s; }
    /// <summary>
    /// Writes to path + ".tmp" first, creating the folder if needed. A bare file name has no
    /// folder, so that step is skipped. If the target already exists, File.Replace swaps the file
    /// in and keeps the old copy as path + ".bak". If that fails, or there is no target yet,
    /// File.Move overwrites the target. As a last resort the temp file is copied over the target,
    /// and deleting the temp file is then tried.
    /// </summary>
    private static void WriteAtomic(string path,string content){ var folder=Path.GetDirectoryName(path); if(!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder); var temp=path+".tmp"; File.WriteAllText(temp,content); if(File.Exists(path)){ try{File.Replace(temp,path,path+".bak");return;}catch{} } try{File.Move(temp,path,true);}catch{ File.Copy(temp,path,true); try{File.Delete(temp);}catch{} } }
    /// <summary>
    /// Keys are written in camelCase. Load lower-cases keys, so they still match. Sensitivity uses
    /// four decimals in the invariant culture, so 0.0024 is written as "0.0024" with a dot whatever
    /// the system locale. Booleans are written as 1 or 0, which Load reads back with "i != 0".
    /// </summary>
    public void Save(string path) { try { var content="# ValteTor instellingen\n"+"figureVisitorIdentity="+FigureVisitorIdentity+"\n"+
            $"viewDistance={ViewDistance}\nfovDeg={FovDeg}\nuiScalePct={UiScalePct}\nworldChunks={WorldChunks}\nseed={Seed}\n"+
            "sensitivity="+Sensitivity.ToString("0.0000",CultureInfo.InvariantCulture)+"\n"+
            $"tutorialShown={(TutorialShown?1:0)}\nautoViewDistance={(AutoViewDistance?1:0)}\nrenderScalePct={RenderScalePct}\ntextureQuality={TextureQuality}\ngraphicsPreset={GraphicsPreset}\nmusicEnabled={(MusicEnabled?1:0)}\nsoundEnabled={(SoundEnabled?1:0)}\ndiscoveryHelperEnabled={(DiscoveryHelperEnabled?1:0)}\ncompassEnabled={(CompassEnabled?1:0)}\n"+
            $"hudEssentialsMode={(HudEssentialsMode?1:0)}\nhudInventoryEnabled={(HudInventoryEnabled?1:0)}\nlightEffectsEnabled={(LightEffectsEnabled?1:0)}\nsoftEdgesEnabled={(SoftEdgesEnabled?1:0)}\nhudQuestTrackerEnabled={(HudQuestTrackerEnabled?1:0)}\nhudMinimapEnabled={(HudMinimapEnabled?1:0)}\nhudScoreBadgeEnabled={(HudScoreBadgeEnabled?1:0)}\nhudControlsHintEnabled={(HudControlsHintEnabled?1:0)}\ndistantTerrain={(DistantTerrain?1:0)}\nrdpMouseMode={(RdpMouseMode?1:0)}\nreducedMotion={(ReducedMotion?1:0)}\nheadBob={(HeadBob?1:0)}\nhighContrastUi={(HighContrastUi?1:0)}\nuiTheme={UiTheme}\nqualityWindowShown={(QualityWindowShown?1:0)}\ncleanScreen={(CleanScreen?1:0)}\ncrowd={Crowd}\n"+$"footThirdPerson={(FootThirdPerson?1:0)}\nfootCameraDistance={FootCameraDistanceTenths}\nfootCameraShoulder={FootCameraShoulderTenths}\nchristmasMode={NormaliseChristmasMode(ChristmasMode)}\nchristmasSnow={Math.Clamp(ChristmasSnow,0,3)}\nchristmasLights={(ChristmasLights?1:0)}\n";
        // Any exception from building the text or from WriteAtomic is swallowed, so a failed save
        // returns normally and leaves the in-memory settings unchanged.
        WriteAtomic(path,content); } catch{} } }
