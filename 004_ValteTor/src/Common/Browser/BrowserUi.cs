#nullable enable

using System;
using System.Text.Json.Serialization;

namespace ValteTor.Common.Browser;
/// <summary>
/// Whole browser screen state in one record; every array defaults to empty and every string to "",
/// so a fresh instance serialises without nulls and the view can iterate any list without checks.
/// </summary>
public sealed record BrowserUi
{ public string Menu { get; init; } = ""; [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[]? Keep { get; init; }
      /// <summary>
      /// FoundFigureId and SelectedCrafted start at -1 so that zero stays a valid index or id,
      /// meaning nothing found or selected. Map and Conversation default to explicit empty
      /// instances, while Circuit, Arcade, game states and Avatar keep whatever default their own
      /// types give.
      /// </summary>
      public BrowserThemeDistrict[] Districts { get; init; } = Array.Empty<BrowserThemeDistrict>(); public BrowserGame[] Games { get; init; } = Array.Empty<BrowserGame>(); public BrowserMap Map { get; init; } = new(Array.Empty<BrowserMapMarker>(), new BrowserGoal("", "", "", false, false, Array.Empty<float>(), 0f), true, 1); public BrowserFigureSeries[] FigureSeries { get; init; } = Array.Empty<BrowserFigureSeries>(); public BrowserFigure[] Figures { get; init; } = Array.Empty<BrowserFigure>(); public BrowserAnimal[] Animals { get; init; } = Array.Empty<BrowserAnimal>(); public BrowserTreasure[] Treasures { get; init; } = Array.Empty<BrowserTreasure>(); public BrowserQuest[] Quests { get; init; } = Array.Empty<BrowserQuest>(); public BrowserQuestChoice[] QuestCatalogue { get; init; } = Array.Empty<BrowserQuestChoice>(); public BrowserChapter[] Chapters { get; init; } = Array.Empty<BrowserChapter>(); public BrowserAchievement[] Achievements { get; init; } = Array.Empty<BrowserAchievement>(); public BrowserRecipe[] Recipes { get; init; } = Array.Empty<BrowserRecipe>(); public BrowserStat[] Stats { get; init; } = Array.Empty<BrowserStat>(); public BrowserSetting[] Settings { get; init; } = Array.Empty<BrowserSetting>(); public BrowserCircuit Circuit { get; init; } public BrowserNote[] Notes { get; init; } = Array.Empty<BrowserNote>(); public BrowserBackup[] Backups { get; init; } = Array.Empty<BrowserBackup>(); public BrowserInventoryItem[] ChestItems { get; init; } = Array.Empty<BrowserInventoryItem>(); public bool NearWorkbench { get; init; } public int WorkshopLevel { get; init; } public string AdventureNext { get; init; } = ""; public string Result { get; init; } = ""; public string ResultInstruction { get; init; } = ""; public string ActiveGame { get; init; } = ""; public string GameInstruction { get; init; } = ""; public string GameProgress { get; init; } = ""; public BrowserArcadeStatus Arcade { get; init; } public BrowserBoardGameState BoardGame { get; init; } public BrowserChessState Chess { get; init; } public BrowserGardenGameState GardenGame { get; init; } public string FoundTitle { get; init; } = ""; public string FoundInstruction { get; init; } = ""; public string FoundKind { get; init; } = ""; public int FoundFigureId { get; init; } = -1; public int Score { get; init; } public int SelectedCrafted { get; init; } = -1; public string SelectedCraftedName { get; init; } = ""; public string WorldSummary { get; init; } = ""; public BrowserAvatar Avatar { get; init; } public BrowserConversation Conversation { get; init; } = new(false, "", "", "", false, Array.Empty<string>()); }
