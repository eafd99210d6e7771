/*
 * Immutable records, compared by value, that hold chapter, achievement, recipe, stat and setting
 * data for display.
 */
using System;
namespace ValteTor.Common.Browser
{
    public sealed record BrowserChapter(string Id, string Title, string Detail, int Progress, int Target, bool Done);
    public sealed record BrowserAchievement(string Id, string Name, bool Unlocked);
    /// <summary>
    /// Ingredient names start empty and owned counts start at zero unless set by an object
    /// initializer.
    /// </summary>
    public sealed record BrowserRecipe(int Id,string Name,int IngredientA,int IngredientB,bool Discovered,int Count,bool CanCraft,string Reason,int PlaceBlock,int IconTile){public string IngredientAName{get;init;}="";public string IngredientBName{get;init;}="";public int OwnedA{get;init;}public int OwnedB{get;init;}}
    public sealed record BrowserStat(string Name,string Value);
    /// <summary>
    /// Reason is empty when omitted.
    /// </summary>
    public sealed record BrowserSetting(string Id,string Name,string Value,int Number,bool Enabled,string Reason="");
}
