/*
 * Maps each valid world edition to a fixed profile of feature switches and uses it to decide
 * whether quests, achievements and actors may appear. Parts gets Components, Brick gets
 * LegacyBricks and every other valid edition gets Classic. An invalid edition throws wherever For
 * is reached.
 */
namespace ValteTor.Core;

/// <summary>De exacte editiegrens. Modelbestanden blijven aanwezig, maar niet elke editie biedt dezelfde wereld aan.</summary>
public sealed record GameEditionProfile(bool AllowOrdinaryAnimals,bool AllowVoxelPrefabs,ActorVisualStyle ActorStyle)
{ public bool AllowLegacyPropActors{get;init;}=true; public bool AllowFantasySkyEffects{get;init;}=true; public bool ShowThoughtBubbles{get;init;}=true; public bool ShowSkyParticles{get;init;}=true; }
public static class GameEditionRules
{
    static readonly GameEditionProfile Classic=new(true,true,ActorVisualStyle.Classic);
    // Bricks hoort nog bij de simpele brick/baksteen-feel:
    // alle bestaande dieren en Kubus-vormen blijven intact; alleen
    // fantasie-luchteffecten en gedachtewolkjes verdwijnen.
    static readonly GameEditionProfile LegacyBricks=new(true,true,ActorVisualStyle.Classic)
    { AllowFantasySkyEffects=false, ShowThoughtBubbles=false };
    /// <summary>
    /// The only profile with every switch off, so Parts alone hides animals, voxel prefabs, legacy
    /// prop actors and sky particles.
    /// </summary>
    static readonly GameEditionProfile Components=new(false,false,ActorVisualStyle.BrickMinifigure)
    { AllowLegacyPropActors=false, AllowFantasySkyEffects=false, ShowThoughtBubbles=false, ShowSkyParticles=false };
    /// <summary>
    /// Titles match exactly and case-sensitively.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> AnimalQuests=new(System.StringComparer.Ordinal)
    { "Tem 1 dier","Tem 3 verschillende dieren","Red het diertje uit de grot","Vang 5 vlinders","Vis 1 keer" };
    static readonly System.Collections.Generic.HashSet<string> VoxelQuests=new(System.StringComparer.Ordinal)
    { "Verzamel alle 4 edelstenen","Plant 5 boompjes","Verzamel 4 bloem-kleuren","Volg de glittersporen" };
    static readonly System.Collections.Generic.HashSet<string> AnimalAchievements=new(System.StringComparer.Ordinal)
    { "tame1","family1","buds3","whistler","fish1","fish10","zoo20","zoo30","rainbow_unicorn" };
    static System.Collections.Generic.HashSet<Model>? _ordinaryAnimals;
    public static GameEditionProfile For(WorldEdition edition)=>WorldEditions.IsValid(edition)?
        edition switch{ WorldEdition.Parts=>Components,WorldEdition.Brick=>LegacyBricks,_=>Classic }:
        throw new System.ArgumentOutOfRangeException(nameof(edition));
    /// <summary>
    /// Each clause vetoes one kind of content: story missions appear only in Parts, and animal,
    /// falling-star and voxel quests each need their own switch. For example, Brick rejects "Vang
    /// een vallende ster" because it turns off fantasy sky effects.
    /// </summary>
    public static bool QuestAllowed(WorldEdition edition,string title)=>
        (!Simulation.IsStoryMissionTitle(title) || edition==WorldEdition.Parts) &&
        (For(edition).AllowOrdinaryAnimals || title is null || !AnimalQuests.Contains(title)) &&
        (For(edition).AllowFantasySkyEffects || title != "Vang een vallende ster") &&
        (For(edition).AllowVoxelPrefabs || title is null || !VoxelQuests.Contains(title));
    public static bool AchievementAllowed(WorldEdition edition,string? id)=>For(edition).AllowOrdinaryAnimals || id is null || !AnimalAchievements.Contains(id);
    public static bool IsOrdinaryAnimal(Model model)
    {
        if(model is null||model.Worker||Models.IsWorldFigure(model)) return false;
        // The set is built from Models.WildlifeAnimals on first use and reused afterwards; workers
        // and world figures are ruled out before it is checked.
        _ordinaryAnimals??=new System.Collections.Generic.HashSet<Model>(Models.WildlifeAnimals);
        return _ordinaryAnimals.Contains(model);
    }
    /// <summary>
    /// Transport models are allowed only in Parts, whatever the profile. Other models need legacy
    /// prop actors (Classic and Brick) or must be workers or world figures, and null is never
    /// allowed.
    /// </summary>
    public static bool ActorAllowed(WorldEdition edition,Model model) => model is not null &&
        (CityTransportCatalog.IsTransport(model) ? edition==WorldEdition.Parts : For(edition).AllowLegacyPropActors || model.Worker ||
        Models.IsWorldFigure(model));
}
