/*
 * Declares the shared vocabulary for browser messages: a record pairing planetary and game visuals
 * from the render namespace, a list of command names, and a narrower list of storage actions that
 * repeats some command names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

/// <summary>
/// Positional record, so two captures compare equal when both components are equal, and it
/// deconstructs into its two parts.
/// </summary>
public sealed record PlanetaryCapture(BrowserPlanetaryVisuals Planetary, BrowserGameVisuals GameVisuals);

/// <summary>
/// Members take implicit sequential values from zero, so inserting one anywhere renumbers every
/// later member; None is the zero default.
/// </summary>
public enum BrowserCommand
{
    None,
    OpenMenu,
    CloseMenu,
    StartGame,
    StopGame,
    RestartGame,
    SelectGoal,
    CycleGoal,
    ClearGoal,
    RecommendedGoal,
    NearestGoal,
    ChooseAdventure,
    SelectFigureSeries,
    StartFigureHunt,
    NextFigure,
    StopFigureHunt,
    FollowFigure,
    VisitFigure,
    FigureAction,
    FollowTreasure,
    FocusQuest,
    SelectQuest,
    RefreshQuests,
    AdventureFollow,
    AdventureAction,
    Craft,
    TakeCrafted,
    ClearCrafted,
    SelectBuild,
    RotateBuild,
    ToggleBuildAssist,
    Undo,
    CircuitOpen,
    CircuitRange,
    CircuitToggle,
    CircuitSetting,
    CircuitDeviceSetting,
    CircuitWire,
    DepositOne,
    WithdrawOne,
    DepositAll,
    WithdrawAll,
    Bake,
    DeliverTrain,
    TakeCake,
    EatFruit,
    Tame,
    Untame,
    Whistle,
    ShooFriends,
    ShooAnimals,
    Snowball,
    Party,
    Fish,
    Sleep,
    WarpHome,
    Mount,
    CameraView,
    ToggleFly,
    Waypoint,
    StartHunt,
    TreasureMap,
    MagicWand,
    Paint,
    BuildHouse,
    Photo,
    Setting,
    TimeShift,
    WeatherCycle,
    TimeCycle,
    TimeSpeed,
    WeatherLock,
    WeatherStrength,
    DayLength,
    SelectDiary,
    SaveNote,
    CreateBackup,
    RestoreBackup,
    AvatarPart,
    Emote,
    NpcChoice,
    SelectPart,
    PartColour,
    RotatePart,
    SetDayPart,
    WorldMapTravel,
    SelectBrickPrefab,
    RotateBrickPrefab,
    ClearBrickPrefab,
    EmptyHands,
    SelectTownSet,
    RotateTownSet,
    ReplaceFocusedQuest,
    AbandonQuest,
    BoardCell,
    City,
}

/// <summary>
/// Values do not line up with the same-named commands: DepositAll is 1 here but sits at a different
/// ordinal in BrowserCommand, so an integer cast between these enums picks a different member.
/// </summary>
public enum BrowserStorageAction
{
    None,
    DepositAll,
    WithdrawAll,
    DepositOne,
    WithdrawOne,
    Bake,
    DeliverTrain,
    TakeCake,
    EatFruit
}
