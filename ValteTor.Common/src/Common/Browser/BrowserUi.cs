/*
 * Holds the state a browser view is built from, as one record whose properties are serialised as
 * JSON. Every string starts as empty text and most collections as empty arrays, so a new instance
 * serialises without null strings or lists. Keep is the exception: it starts null and is then left
 * out of the output. Menu, Keep and Games can be set only at construction, while every other
 * property can still be changed afterwards.
 */
#nullable enable

using System;
using System.Text.Json.Serialization;

namespace ValteTor.Common.Browser;
/// <summary>
/// Because this is a record, two instances are equal when all their property values are equal.
/// Array properties are compared by reference, though, so two instances holding equal but separate
/// arrays are not equal.
/// </summary>
public sealed record BrowserUi
{ public string Menu { get; init; } = ""; [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[]? Keep { get; init; }
      /// <summary>
      /// FoundFigureId and SelectedCrafted start at -1 rather than 0, so a default instance does
      /// not point at index 0. Map starts with no markers. Its goal is built from three empty
      /// strings, two false flags, an empty float array and 0f, and the map itself is followed by
      /// true and 1.
      /// </summary>
      public BrowserThemeDistrict[] Districts { get; set; } = Array.Empty<BrowserThemeDistrict>(); public BrowserGame[] Games { get; init; } = Array.Empty<BrowserGame>(); public BrowserMap Map { get; set; } = new(Array.Empty<BrowserMapMarker>(), new BrowserGoal("", "", "", false, false, Array.Empty<float>(), 0f), true, 1); public BrowserFigureSeries[] FigureSeries { get; set; } = Array.Empty<BrowserFigureSeries>(); public BrowserFigure[] Figures { get; set; } = Array.Empty<BrowserFigure>(); public BrowserAnimal[] Animals { get; set; } = Array.Empty<BrowserAnimal>(); public BrowserTreasure[] Treasures { get; set; } = Array.Empty<BrowserTreasure>(); public BrowserQuest[] Quests { get; set; } = Array.Empty<BrowserQuest>(); public BrowserQuestChoice[] QuestCatalogue { get; set; } = Array.Empty<BrowserQuestChoice>(); public BrowserChapter[] Chapters { get; set; } = Array.Empty<BrowserChapter>(); public BrowserAchievement[] Achievements { get; set; } = Array.Empty<BrowserAchievement>(); public BrowserRecipe[] Recipes { get; set; } = Array.Empty<BrowserRecipe>(); public BrowserStat[] Stats { get; set; } = Array.Empty<BrowserStat>(); public BrowserSetting[] Settings { get; set; } = Array.Empty<BrowserSetting>(); public BrowserCircuit Circuit { get; set; } public BrowserNote[] Notes { get; set; } = Array.Empty<BrowserNote>(); public BrowserBackup[] Backups { get; set; } = Array.Empty<BrowserBackup>(); public BrowserInventoryItem[] ChestItems { get; set; } = Array.Empty<BrowserInventoryItem>(); public bool NearWorkbench { get; set; } public int WorkshopLevel { get; set; } public string AdventureNext { get; set; } = ""; public string Result { get; set; } = ""; public string ResultInstruction { get; set; } = ""; public string ActiveGame { get; set; } = ""; public string GameInstruction { get; set; } = ""; public string GameProgress { get; set; } = ""; public BrowserArcadeStatus Arcade { get; set; } public BrowserBoardGameState BoardGame { get; set; } public BrowserChessState Chess { get; set; } public BrowserGardenGameState GardenGame { get; set; } public string FoundTitle { get; set; } = ""; public string FoundInstruction { get; set; } = ""; public string FoundKind { get; set; } = ""; public int FoundFigureId { get; set; } = -1; public int Score { get; set; } public int SelectedCrafted { get; set; } = -1; public string SelectedCraftedName { get; set; } = ""; public string WorldSummary { get; set; } = ""; public BrowserAvatar Avatar { get; set; } public BrowserConversation Conversation { get; set; } = new(false, "", "", "", false, Array.Empty<string>()); }
