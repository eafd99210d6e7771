/*
 * Turns browser UI actions into engine calls for one local player, and runs the menus, settings
 * and backup list that go with them. ExecuteActionCore first filters the command: it checks for an
 * active mini-game, then the edition rules. Each command then either calls the engine directly and
 * returns its result, or sets flags on a FrameInput that is dispatched at the end. Chest and
 * circuit commands must pass reach and line-of-sight checks against the stored chest or circuit
 * coordinates. Backups are kept in _backups: one is added every 900 seconds of play or on request,
 * and imported ones are checked through a temporary save file before they are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Math=System.Math;
using V3=System.Numerics.Vector3;
using ValteTor.Core;
namespace ValteTor.Common.Browser;
/// <summary>C#-Klasse für ValteTor.Common.Browser.BrowserGameSession.</summary>
public sealed partial class BrowserGameSession
{
    /// <summary>Private C#-Methode für ExecuteActionCore.</summary>
    private bool ExecuteActionCore(BrowserAction action, int local)
    {
        // The UI is invalidated first, so it is marked for refresh even when the action is
        // rejected later.
        InvalidateBrowserUi();
        // Null text becomes empty, and the text is trimmed and cut to 240 characters before any
        // case uses it as a menu, quest, part or setting id.
        var g=_engine; string text=(action.Text??"").Trim(); if(text.Length>240)text=text[..240];
        int a=action.Id, v=action.Value; string? requestError=null;
        // Cases that break instead of returning set flags on this input with `with` expressions,
        // and the dispatch after the switch sends it. `handled` turns false only for commands no
        // case covers.
        FrameInput input=new(){HotbarSet=-1}; bool handled=true;
        // While an arcade or board game runs, only this switch decides which commands may go on to
        // the main switch.
        if(g.ArcadeActive||g.BoardGameActive) switch(action.Command)
        {
            // Menus, game control, photo, settings, backups, avatar parts and board cells fall
            // through and are handled normally during a mini-game.
            case BrowserCommand.None: case BrowserCommand.OpenMenu: case BrowserCommand.CloseMenu: case BrowserCommand.StartGame: case BrowserCommand.StopGame: case BrowserCommand.RestartGame: case BrowserCommand.Photo: case BrowserCommand.Setting: case BrowserCommand.CreateBackup: case BrowserCommand.RestoreBackup: case BrowserCommand.AvatarPart: case BrowserCommand.BoardCell: break;
            // Sleep and WarpHome only end the mini-games here and report success; no sleep or warp
            // input is sent.
            case BrowserCommand.Sleep: case BrowserCommand.WarpHome: g.EndActiveMiniGames(); g.LastCraft="Arcade gestopt · veilig terug in de wereld."; return true;
            // Every other command is refused during a mini-game, with a hint in LastCraft.
            default: g.LastCraft="Stop eerst het spel met X of via F1 om weer in de wereld te bouwen of iets te gebruiken."; return false;
        }
        // Animal and fishing commands are refused outright when the edition does not allow
        // ordinary animals.
        if(!g.EditionRules.AllowOrdinaryAnimals&&action.Command is BrowserCommand.Tame or BrowserCommand.Untame or BrowserCommand.Whistle or BrowserCommand.ShooFriends or BrowserCommand.Fish) return false;
        // Build-assist, rotate, quick-house and wire commands need voxel prefabs to be allowed.
        if(!g.EditionRules.AllowVoxelPrefabs&&(action.Command is BrowserCommand.ToggleBuildAssist or BrowserCommand.RotateBuild or BrowserCommand.BuildHouse or BrowserCommand.CircuitWire)) return false;
        // arming a direct world goal clears a saved local map tap
        if(action.Command is BrowserCommand.CycleGoal or BrowserCommand.ClearGoal or BrowserCommand.RecommendedGoal or BrowserCommand.NearestGoal or BrowserCommand.ChooseAdventure or BrowserCommand.StartFigureHunt or BrowserCommand.NextFigure or BrowserCommand.FollowFigure or BrowserCommand.FollowTreasure or BrowserCommand.FocusQuest or BrowserCommand.SelectQuest or BrowserCommand.ReplaceFocusedQuest or BrowserCommand.AbandonQuest)
            _physicalMapGoals[local]=null;
        // A case that returns gives the engine's own result. A case that breaks leaves `input` to
        // be dispatched after the switch.
        switch(action.Command)
        {
            case BrowserCommand.None: return false;
            case BrowserCommand.OpenMenu: OpenBrowserMenu(text); return true;
            // _browserMenu is cleared along with the engine menus, so the browser shows no open
            // menu.
            case BrowserCommand.CloseMenu: CloseMenus(g); _browserMenu=""; return true;
            case BrowserCommand.WorldMapTravel:
                // If travel fails, the method returns before the map goal, the menus or the
                // rendering are touched.
                if(!g.TryTravelToWorldMapArea(local,text))return false;
                _physicalMapGoals[local]=null;
                CloseMenus(g);_browserMenu="";ResetLocalRendering(local);
                return true;
            case BrowserCommand.StartGame: return StartBrowserGame(text);
            case BrowserCommand.StopGame: g.EndActiveMiniGames(); g.LastCraft="Spel gestopt. Kies een nieuwe ronde."; return true;
            case BrowserCommand.RestartGame: return g.RestartActiveMiniGame();
            case BrowserCommand.BoardCell: return g.SelectBoardGameCell(a);
            case BrowserCommand.SelectGoal: return SelectBrowserGoal(local,a,text);
            // Only the sign of v counts: a negative value steps back one target, and zero or a
            // positive value steps forward.
            case BrowserCommand.CycleGoal: return g.CycleActionTarget(g.GamesFilter,v<0?-1:1);
            case BrowserCommand.ClearGoal: return g.ChooseAdventure(3);
            case BrowserCommand.RecommendedGoal: return g.ChooseRecommendedActionTargetInGames();
            case BrowserCommand.NearestGoal: return g.ChooseNearestActionTarget();
            // The adventure index must be between 0 and 10 inclusive before the engine is asked.
            case BrowserCommand.ChooseAdventure: return a>=0&&a<=10&&g.ChooseAdventure(a);
            // Only 0, 1 or 2 are cast to FigureSeries.
            case BrowserCommand.SelectFigureSeries: if(a<0||a>2)return false; g.SelectFigureSeries((FigureSeries)a); return true;
            case BrowserCommand.StartFigureHunt: return ResumeBrowserFigureMenu(StartBrowserFigureHunt(local,a));
            case BrowserCommand.NextFigure: return ResumeBrowserFigureMenu(g.NextFigureHuntTarget());
            case BrowserCommand.StopFigureHunt: g.StopFigureHunt(); return ResumeBrowserFigureMenu(true);
            case BrowserCommand.FollowFigure: return ResumeBrowserFigureMenu(g.FollowFigure(a));
            case BrowserCommand.VisitFigure: return ResumeBrowserFigureMenu(g.VisitFigure(a));
            case BrowserCommand.FigureAction:
                // v arrives as 1 to 3 and is passed as a zero-based action index through v-1. For
                // example, v=3 gives action 2.
                if(a<0||a>=FigureCatalog.TotalCount||v<1||v>3)return false;
                // A figure that this local player has not found cannot have actions requested for
                // it.
                if(!g.IsFigureFoundForLocal(a,local)){g.LastCraft="Ontmoet dit figuur eerst om de acties op jouw spaarkaart te gebruiken.";return false;}
                return ResumeBrowserFigureMenu(g.RequestFigureAction(a,v-1,out requestError,local));
            case BrowserCommand.FollowTreasure: return g.FollowAlbumTreasure(a);
            case BrowserCommand.FocusQuest: return g.FocusActiveQuest(text);
            case BrowserCommand.SelectQuest: return g.SelectQuest(text);
            case BrowserCommand.ReplaceFocusedQuest: return g.ReplaceFocusedQuest(text);
            case BrowserCommand.AbandonQuest: return g.AbandonActiveQuest(text);
            case BrowserCommand.RefreshQuests: g.RerollQuests(); return true;
            case BrowserCommand.AdventureFollow: return g.FollowAdventureBookSuggestion();
            case BrowserCommand.AdventureAction: return g.PerformAdventureBookSuggestion();
            case BrowserCommand.Craft: if(!g.NearWerkbank){g.LastCraft="Loop naar een werkbank om je grondstoffen te combineren.";return false;}
                // Craftability is read before TryCraftPair runs, so the result says whether the
                // pair could be crafted when the request arrived.
                bool crafted=g.CanCraftPair(a,v); g.TryCraftPair(a,v); return crafted;
            case BrowserCommand.TakeCrafted: if(!g.TakeCraftedToHand(a))return false; g.ResumeBuilding(local); return true;
            case BrowserCommand.EmptyHands: return g.SelectEmptyHands(local);
            case BrowserCommand.ClearCrafted: g.ClearCraftedHand(); return true;
            case BrowserCommand.SelectPart: return g.SelectBrickPart(local,text,v,action.Secondary);
            case BrowserCommand.PartColour: return g.SetBrickPartColour(local,v);
            case BrowserCommand.RotatePart: return g.RotateBrickPart(local);
            case BrowserCommand.SelectBrickPrefab: return g.SelectBrickPrefab(local,text,v);
            case BrowserCommand.RotateBrickPrefab: return g.RotateBrickPrefab(local);
            case BrowserCommand.ClearBrickPrefab: g.ClearBrickPrefabSelection(local); return true;
            case BrowserCommand.SelectTownSet: return g.SelectTownSet(local,text,v);
            case BrowserCommand.RotateTownSet: return g.RotateTownSet(local);
            // City commands are accepted only from local player 1.
            case BrowserCommand.City: return local==1&&ApplyCityCommand(g,text,v,action.Secondary);
            // Block-book selection is refused while a part world exists, and also for ids that
            // Available rejects.
            case BrowserCommand.SelectBuild: if(g.World.PartWorld!=null||!Available(a))return false; return g.SelectFromBlockBook(a);
            case BrowserCommand.RotateBuild: input=input with{BuildRotate=true}; break;
            case BrowserCommand.ToggleBuildAssist: input=input with{ToggleBuildAssist=true}; break;
            case BrowserCommand.Undo: input=input with{BuildUndo=true}; break;
            case BrowserCommand.CircuitOpen:
                var circuitHit=VoxelRay.Cast(g.World,g.Player.Eye,g.Camera.Forward,g.Reach);
                return circuitHit.Hit&&g.TryOpenCircuitSettings(circuitHit.X,circuitHit.Y,circuitHit.Z);
            case BrowserCommand.CircuitRange: return CircuitReachable()&&g.TrySetCircuitRange(g.CircuitSettingsX,g.CircuitSettingsY,g.CircuitSettingsZ,v);
            case BrowserCommand.CircuitToggle:
                if(!CircuitReachable())return false;
                // At the stored circuit cell, a switch block gets its power set from v (any
                // non-zero value means on). Any other block has its light toggled.
                return CircuitBlocks.IsSwitch(g.World.Get(g.CircuitSettingsX,g.CircuitSettingsY,g.CircuitSettingsZ))
                    ?g.TrySetSwitchPower(g.CircuitSettingsX,g.CircuitSettingsY,g.CircuitSettingsZ,v!=0)
                    :g.TryToggleCircuitLight(g.CircuitSettingsX,g.CircuitSettingsY,g.CircuitSettingsZ);
            case BrowserCommand.CircuitSetting: return CircuitReachable()&&g.TrySetCircuitMachineSetting(g.CircuitSettingsX,g.CircuitSettingsY,g.CircuitSettingsZ,v);
            // The id must be below 38 before the byte cast to CircuitDeviceKind. v is clamped to
            // 0..3, and Secondary is clamped to a valid index into CircuitDevices.Spans.
            case BrowserCommand.CircuitDeviceSetting: return a>=0&&a<38&&CircuitReachable()&&g.TrySetCircuitDeviceSettings((CircuitDeviceKind)(byte)a,Math.Clamp(v,0,3),Math.Clamp(action.Secondary,0,CircuitDevices.Spans.Length-1));
            // IndexOfBlock gives -1 when Signaalblok is not registered, and then nothing is
            // selected.
            case BrowserCommand.CircuitWire: int wire=PlaceableRegistry.IndexOfBlock(BlockType.Signaalblok); return wire>=0&&g.SelectFromBlockBook(wire);
            // The 9999 per-slot cap is checked only for normal chests. Fruit storage skips it, and
            // ChestInventories is indexed only on that path.
            case BrowserCommand.DepositOne: if(!ValidInventoryId(a)||!ChestTransferAllowed())return false; if(!g.FruitStorageOpen&&g.ChestInventories[g.ChestPosKey].GetValueOrDefault(a)>=9999){g.LastCraft="Dit vak van de kist is vol. Je grondstof blijft in je tas.";return false;} g.ChestDepositOne(a); return true;
            case BrowserCommand.WithdrawOne: if(!ValidInventoryId(a)||!ChestTransferAllowed())return false; g.ChestWithdrawOne(a); return true;
            case BrowserCommand.DepositAll: if(!ChestTransferAllowed())return false; g.ChestDepositAll(); return true;
            case BrowserCommand.WithdrawAll: if(!ChestTransferAllowed())return false; g.ChestWithdrawAll(); return true;
            case BrowserCommand.Bake: return g.TryStartFruitBake(g.ChestPos.X,g.ChestPos.Y,g.ChestPos.Z,local);
            case BrowserCommand.DeliverTrain: return g.TryDeliverTrainFruit(g.ChestPos.X,g.ChestPos.Y,g.ChestPos.Z,local);
            case BrowserCommand.TakeCake: return g.TryTakeCakeFromOpenBakery();
            case BrowserCommand.EatFruit: return FruitLogistics.IsFruit(a)&&g.TryEatFruit(a,local);
            case BrowserCommand.Tame: input=input with{Tame=true}; break;
            case BrowserCommand.Untame: input=input with{Untame=true}; break;
            case BrowserCommand.Whistle: input=input with{PetWhistle=true}; break;
            case BrowserCommand.ShooFriends: input=input with{ShooFriends=true}; break;
            // The shoo radius is kept between 4 and 64. For example, v=100 becomes 64 and v=0
            // becomes 4.
            case BrowserCommand.ShooAnimals: input=input with{ShooAnimals=true,ShooAnimalsRadius=Math.Clamp(v,4,64)}; break;
            case BrowserCommand.Snowball: input=input with{ThrowSnowball=true}; break;
            case BrowserCommand.Party: input=input with{Party=true}; break;
            case BrowserCommand.Fish: input=input with{Fish=true}; break;
            case BrowserCommand.Sleep: input=input with{Sleep=true}; break;
            case BrowserCommand.WarpHome: input=input with{WarpHome=true}; break;
            case BrowserCommand.Mount: input=input with{MountToggle=true}; break;
            case BrowserCommand.CameraView: input=input with{CycleCameraView=true}; break;
            case BrowserCommand.ToggleFly: input=input with{ToggleFly=true}; break;
            case BrowserCommand.Waypoint: input=input with{Waypoint=true}; break;
            case BrowserCommand.StartHunt: input=input with{StartHunt=true}; break;
            case BrowserCommand.TreasureMap: input=input with{TreasureMap=true}; break;
            case BrowserCommand.MagicWand: input=input with{ToggleMagicWand=true}; break;
            case BrowserCommand.Paint: input=input with{Paint=true}; break;
            case BrowserCommand.BuildHouse: input=input with{QuickBuildHouse=true}; break;
            case BrowserCommand.Photo: input=input with{PhotoTaken=true}; break;
            // Display settings are tried first. SetBrowserSetting runs only when
            // TrySetBrowserDisplaySetting returns false.
            case BrowserCommand.Setting: return TrySetBrowserDisplaySetting(text,v,local)||SetBrowserSetting(text,v,local);
            // Any v is reduced to -1, 0 or 1.
            case BrowserCommand.TimeShift: input=input with{TimeShift=Math.Clamp(v,-1,1)}; break;
            case BrowserCommand.TimeSpeed: input=input with{TimeSpeed=true}; break;
            case BrowserCommand.WeatherCycle: input=input with{WeatherCycle=1}; break;
            case BrowserCommand.TimeCycle: input=input with{TimeCycle=1}; break;
            case BrowserCommand.SetDayPart: g.SetDayPart(v); return true;
            case BrowserCommand.WeatherLock: input=input with{WeatherLockToggle=1}; break;
            case BrowserCommand.WeatherStrength: input=input with{WeatherStrengthCycle=1}; break;
            case BrowserCommand.DayLength: input=input with{DayLengthCycle=1}; break;
            case BrowserCommand.SelectDiary: return g.SelectDiaryEntry(a);
            case BrowserCommand.SaveNote:
                if(text.Length==0)return false;
                // The diary keeps at most 12 notes. Saving a 13th removes the oldest at index 0,
                // and the new note, now last, is then selected.
                g.Diary.Add(text);while(g.Diary.Count>12)g.Diary.RemoveAt(0);
                g.SelectDiaryEntry(g.Diary.Count-1);g.DiaryDirty=true;return true;
            case BrowserCommand.AvatarPart: return SetAvatarPart(local,a,v);
            case BrowserCommand.Emote: if(!Enum.IsDefined(typeof(Simulation.Emote),(byte)v)||v<0||v>255)return false; g.DoEmoteFor(local,(Simulation.Emote)(byte)v); return true;
            case BrowserCommand.NpcChoice:
                // The choice needs an open chat, a non-empty option at index a, and an NPC still
                // in the entity list. Its squared distance must be at most 64, which is 8 world
                // units.
                if(!g.ChatOpen||a<0||a>=g.ChatOptions.Length||string.IsNullOrEmpty(g.ChatOptions[a])||g.ChatNpcEntity==null||!g.Entities.Contains(g.ChatNpcEntity)||V3.DistanceSquared(g.Player.Position,g.ChatNpcEntity.Pos)>64f)return false;
                string line=g.ChatOptions[a]; var reply=BrowserNpcDialogue.Reply(g.ChatNpcName,line);
                // The reply comes from BrowserNpcDialogue at once, so the wait flag is cleared and
                // the exchange is counted straight away.
                g.ChatLastPlayerLine=line; g.ChatLastReply=reply.reply; g.ChatWaitingForLlm=false; g.ChatExchangeCount++;
                g.ApplyChatAction(reply.action); g.ChatDirty=true; return true;
            case BrowserCommand.CreateBackup: CreateBrowserBackup("Handmatig herstelpunt"); return true;
            case BrowserCommand.RestoreBackup:
                // List.Find returns a default tuple when no id matches. Its null Save is how a
                // missing backup is detected.
                var backup=_backups.Find(b=>b.Id==a);
                if(backup.Save==null)return false;
                // After loading, rendering is reset for locals 1 to 4. The result is the load
                // flag, read after Load has run.
                Load(backup.Save);for(int p=1;p<=4;p++)ResetLocalRendering(p);return _lastLoadSucceeded;
            default: handled=false; break;
        }
        // Commands that no case covers end here and dispatch nothing.
        if(!handled)return false;
        bool wasOpen=g.SettingsOpen;
        // Weather and time commands are dispatched with SettingsOpen forced on. The previous value
        // is restored at the end.
        if(action.Command is BrowserCommand.WeatherCycle or BrowserCommand.TimeCycle or BrowserCommand.WeatherLock or BrowserCommand.WeatherStrength or BrowserCommand.DayLength)g.SettingsOpen=true;
        // Because && binds tighter than ||, Undo is queued only when a part world exists.
        // WarpHome, Mount and CameraView always go to the local physical input queue, and
        // everything else is dispatched at once as UI input.
        if(action.Command is BrowserCommand.WarpHome or BrowserCommand.Mount or BrowserCommand.CameraView || action.Command==BrowserCommand.Undo && g.World.PartWorld!=null)
            QueueBrowserPhysicalInput(local,input);
        else
            g.DispatchLocalUiInput(input);
        // The saved SettingsOpen value is put back whether or not it was forced on.
        g.SettingsOpen=wasOpen;
        return true;
    }
    /// <summary>Private C#-Methode für ValidInventoryId.</summary>
    private static bool ValidInventoryId(int id)=>id>=0&&id<CraftingDb.ItemNames.Length||id>=1000&&id<1210;
    /// <summary>Private C#-Methode für ResumeBrowserFigureMenu.</summary>
    private bool ResumeBrowserFigureMenu(bool success)
    {
        // Menus close only on success, so a failed figure command leaves the figure menu open.
        if(success){CloseMenus(_engine);_browserMenu="";}
        return success;
    }
    private bool StartBrowserFigureHunt(int local,int chosen)
    {
        // Works on the series selected in the engine, not on one chosen by the action.
        var g=_engine; var s=FigureCatalog.GetSeries(g.SelectedFigureSeries);
        // A normal hunt starts while this local player has not found every figure in the series.
        if(g.FigureSeriesFoundForLocal(s.Series,local)<s.Count)return g.StartFigureHunt();
        // Once the series is complete, the figure with the fewest encounters is visited. Ties go
        // first to the chosen index, then to the lowest index. For example, with counts 2,1,1 and
        // the last one chosen, the last one is visited.
        int next=Enumerable.Range(s.Start,s.Count).OrderBy(i=>g.FigureEncounterCountForLocal(i,local)).ThenBy(i=>i==chosen?0:1).ThenBy(i=>i).First();
        return g.VisitFigure(next);
    }
    /// <summary>Private C#-Methode für ChestTransferAllowed.</summary>
    private bool ChestTransferAllowed()
    {
        // Transfers need an open chest. Fruit storage skips every position and sight check below.
        var g=_engine; if(!g.ChestOpen)return false;
        if(g.FruitStorageOpen)return true;
        // World coordinates are split into 16-wide chunks. X=37 gives chunk 2 and local 5; X=-1
        // gives chunk -1 and local 15, because >> and & work on two's complement.
        var chestChunk=g.World.InBounds(g.ChestPos.X,g.ChestPos.Y,g.ChestPos.Z)?g.World.ChunkAt(g.ChestPos.X>>4,g.ChestPos.Z>>4):null;
        // The block at the stored position must still be a Kist or a Kast, so a chest broken while
        // open cannot be used.
        bool chestBlockStillPresent=chestChunk!=null&&chestChunk.GetLocal(g.ChestPos.X&15,g.ChestPos.Y,g.ChestPos.Z&15) is BlockType.Kist or BlockType.Kast;
        if(!chestBlockStillPresent||!g.ChestInventories.ContainsKey(g.ChestPosKey))return false;
        // Distance is measured from the eye to the center of the chest block.
        var chestCenter=new V3(g.ChestPos.X+.5f,g.ChestPos.Y+.5f,g.ChestPos.Z+.5f); var delta=chestCenter-g.Player.Eye;
        // The limit is Reach+1, compared in squared form. With Reach 5, the squared distance must
        // not exceed 36.
        if(delta.LengthSquared()>(g.Reach+1)*(g.Reach+1)){g.LastCraft="Kom dichter bij de kist. Alles blijft bewaard.";return false;}
        // The ray follows the eye-to-chest direction, not the camera direction.
        var sight=VoxelRay.Cast(g.World,g.Player.Eye,V3.Normalize(delta),g.Reach+1);
        // The ray must hit the chest's own cell. A hit anywhere else counts as a wall in between.
        if(!sight.Hit||sight.X!=g.ChestPos.X||sight.Y!=g.ChestPos.Y||sight.Z!=g.ChestPos.Z){g.LastCraft="De kist staat achter een muur. Alles blijft bewaard.";return false;}
        return true;
    }
    /// <summary>Private C#-Methode für CircuitReachable.</summary>
    private bool CircuitReachable()
    {
        var g=_engine;
        // Circuit settings need a valid target before the ray is cast.
        if(!g.IsCircuitSettingsTargetValid)return false;
        // Unlike the chest check, this ray follows the camera forward direction with plain Reach.
        // The player must be looking at the stored circuit cell.
        var circuitHit=VoxelRay.Cast(g.World,g.Player.Eye,g.Camera.Forward,g.Reach);
        return circuitHit.Hit&&circuitHit.X==g.CircuitSettingsX&&circuitHit.Y==g.CircuitSettingsY&&circuitHit.Z==g.CircuitSettingsZ;
    }
    /// <summary>Private C#-Methode für OpenBrowserMenu.</summary>
    private void OpenBrowserMenu(string menu)
    {
        // All engine menus close before the requested one opens, so only one panel is open at a
        // time.
        CloseMenus(_engine); _browserMenu=menu;
        switch(menu)
        {
            case "games":_engine.OpenGames(true);break; case "album":_engine.CollectionOpen=true;break; case "quests":_engine.QuestsOpen=true;break; case "adventure":_engine.AdventureBookOpen=true;break;
            case "recipes":_engine.RecipesOpen=true;break; case "craft":_engine.CraftPickerOpen=true;break; case "settings":_engine.SettingsOpen=true;break;
            case "stats":_engine.StatsOpen=true;break;
            // When animals are not allowed, the menu is recorded as "journal", but no engine panel
            // is opened.
            case "animals":if(_engine.EditionRules.AllowOrdinaryAnimals)_engine.BestiaryOpen=true;else _browserMenu="journal";break;
            case "achievements":_engine.AchievementsOpen=true;break; case "notes":_engine.DiaryOpen=true;break;
            case "journal":_engine.AdventureBookOpen=true;break; case "build":_engine.BlockBookOpen=true;break;
            case "help":_engine.HelpOpen=true;break; case "pause":_engine.PauseOpen=true;break; case "map":_engine.MinimapOpen=true;break;
            case "avatar":_engine.CharacterEditorOpen=true;break;
            // The circuit menu runs CircuitOpen as local player 1 through ExecuteAction, and
            // ignores its result.
            case "circuit":ExecuteAction(new BrowserAction{Command=BrowserCommand.CircuitOpen},1);break;
            // These menus only set _browserMenu; no engine panel is opened for them.
            case "photo": case "inventory": case "backups": case "activities":break;
            // An unknown menu name clears _browserMenu, after all menus have already been closed.
            default:_browserMenu="";return;
        }
    }
    /// <summary>Private C#-Methode für StartBrowserGame.</summary>
    private bool StartBrowserGame(string id)
    {
        // Menus close before the venue call, even if FollowGameVenue fails.
        var g=_engine; CloseMenus(g); _browserMenu="";
        return g.FollowGameVenue(id);
    }
    /// <summary>Private C#-Methode für SetBrowserSetting.</summary>
    private bool SetBrowserSetting(string id,int value,int local=1)
    {
        // Any non-zero value counts as on for the toggle settings.
        bool on=value!=0; var g=_engine;
        switch(id)
        {
            // A local player number outside 1..4 falls back to player 1.
            case "thirdPerson": g.SetFootThirdPerson(local is>=1 and<=4?local:1,on); return true;
            // The value is in tenths: 16..80 becomes a camera distance of 1.6 to 8.0.
            case "cameraDistance": if(value<16||value>80)return false; g.SetFootCameraDistance(local is>=1 and<=4?local:1,value/10f); return true;
            // The shoulder offset is in tenths from -1.2 to 1.2. For example, value -12 gives
            // -1.2.
            case "cameraShoulder": if(Math.Abs(value)>12)return false; g.SetFootCameraShoulder(local is>=1 and<=4?local:1,value/10f); return true;
            case "compass": g.CompassEnabled=on; break;
            case "essentials": g.HudEssentialsMode=on; break;
            case "inventory": g.HudInventoryEnabled=on; break;
            case "quests": g.HudQuestTrackerEnabled=on; break;
            case "minimap": g.HudMinimapEnabled=on; break;
            case "score": g.HudScoreBadgeEnabled=on; break;
            case "controls": g.HudControlsHintEnabled=on; break;
            case "discovery": g.DiscoveryHelperEnabled=on; break;
            case "motion": g.ReducedMotion=on; break;
            case "bob": g.HeadBobEnabled=on; break;
            case "saltoCam": g.SaltoCamera=on; break;
            case "sound": g.SoundEnabled=on; break;
            case "music": g.MusicEnabled=on; break;
            case "games": g.MiniGamesEnabled=on; break;
            // Only weather values 0 to 3 are forced, through a cast to Weather.Kind.
            case "weather": if(value<0||value>3)return false; g.WeatherSel=value; g.Weather.ForceState((Weather.Kind)value); break;
            default: return false;
        }
        // Only the toggle and weather cases reach this line. The camera cases return early without
        // setting SettingsDirty.
        g.SettingsDirty=true; return true;
    }
    /// <summary>Private C#-Methode für AdvanceBrowserBackups.</summary>
    private void AdvanceBrowserBackups(float dt)
    {
        // No automatic backups are made in a shared room, or for a zero or negative time step.
        if(SharedRoom||dt<=0)return;
        _backupClock+=dt;
        // After 900 seconds the clock goes back to zero rather than subtracting 900, so any time
        // beyond 900 is dropped.
        if(_backupClock>=900){_backupClock=0;CreateBrowserBackup("Automatisch · 15 speelminuten");}
    }
    /// <summary>Private C#-Methode für CreateBrowserBackup.</summary>
    private void CreateBrowserBackup(string name)
    {
        // The backup stores the full string returned by Save().
        string save=Save();
        // Ids come from a counter that only goes up, and the creation time is a round-trip UTC
        // timestamp.
        _backups.Add((++_nextBackup,name,DateTime.UtcNow.ToString("O"),save));
        // Trimming runs after every add, so the list size is limited by TrimBrowserBackups.
        TrimBrowserBackups();
        _engine.LastCraft="Herstelpunt bewaard · terugzetten via Wereld → Herstelpunten.";
    }
    /// <summary>C#-Methode ExportBackups.</summary>
    public BrowserBackupData[] ExportBackups()=>_backups.Select(b=>new BrowserBackupData(b.Name,b.Created,b.Save)).ToArray();
    /// <summary>C#-Methode ImportBackups.</summary>
    public void ImportBackups(IReadOnlyList<BrowserBackupData> backups)
    {
        // RequireEngine runs before the null check, so it is enforced even for a null list.
        RequireEngine();
        if(backups==null)return;
        // All current backups are dropped except those named OriginalFlatBackupName.
        _backups.RemoveAll(backup=>backup.Name!=OriginalFlatBackupName);
        // Only the last six incoming entries are considered.
        foreach(var backup in backups.TakeLast(6))
        {
            // Null entries, blank saves and saves longer than MaxSaveCharacters are skipped.
            if(backup==null||string.IsNullOrWhiteSpace(backup.Save)||backup.Save.Length>MaxSaveCharacters)continue;
            // Validate through the engine's normal save container before adopting the bytes.
            string temp=SavePath();
            // The finally block removes the temporary file on every path, including the continue
            // after a failed check.
            try
            {
                File.WriteAllText(temp,backup.Save);
                // Each save is written to the temporary path and must pass HasUsableSave before it
                // is kept.
                if(!SaveGame.HasUsableSave(temp))continue;
                // A missing name becomes "Herstelpunt", and names are cut to 80 characters.
                string name=backup.Name??"Herstelpunt"; if(name.Length>80)name=name[..80];
                // An imported original-flat backup whose content differs from the one kept is
                // renamed, so the kept one stays unique under that name.
                if(name==OriginalFlatBackupName&&_backups.Exists(b=>b.Name==OriginalFlatBackupName&&b.Save!=backup.Save))name="Geïmporteerde platte wereld vóór conversie";
                // CreatedUtc is normalised to UTC round-trip form. If it cannot be parsed, the
                // import time is used instead.
                string created=DateTime.TryParse(backup.CreatedUtc,out var when)
                    ?when.ToUniversalTime().ToString("O")
                    :DateTime.UtcNow.ToString("O");
                // An entry that matches an existing backup in both name and save text is not added
                // again.
                if(!_backups.Exists(b=>b.Name==name&&b.Save==backup.Save))_backups.Add((++_nextBackup,name,created,backup.Save));
            }
            finally{RemoveOwnedSave(temp);}
        }
        // The list is trimmed once after all imports, and the UI is marked for refresh.
        TrimBrowserBackups();InvalidateBrowserUi();
    }
}
