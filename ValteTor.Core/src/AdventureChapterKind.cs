/*
 * Enumerates eight chapter kinds; Build is zero and the default.
 */
namespace ValteTor.Core;

public enum AdventureChapterKind { Build, Tame, Craft, Treasure, Travel, Photos, Quests, Score }
