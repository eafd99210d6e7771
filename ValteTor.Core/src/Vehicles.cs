/*
 * Declares byte-backed enums for city ground, landscape templates, starter districts and spots,
 * bridges and props, plus a delegate taking a model name and returning a bool with min and max
 * vectors as out parameters.
 */
using System.Numerics;

namespace ValteTor.Core;

public enum CityGround : byte { Grass, DarkGrass, Sand, Snow, Rock, Earth, Gravel, Paving, Asphalt }
public enum CityLandscapeTemplate : byte { Flat, Hills, Island, Coast, Starter, MountainValley, CliffCoast, Archipelago, VolcanoIsland, Highlands, ParkPlaza }
public enum CityStarterDistrict : byte { Downtown, Civic, Shops, Harbour, Water, Homes, Villas, Beach, Park, Countryside, Traffic, Canals, HarbourQuarter, Industry, HillQuarter, ParkEdge, NorthShore, Infill,
    Landmark, Leisure, Waterfront, Marina, Resort, Woodland, MorningColumns }
/// <summary>
/// As out parameters, min and max must be assigned on every return path of an implementing method,
/// including when it returns false.
/// </summary>
public delegate bool CityStarterBounds(string model, out Vector3 min, out Vector3 max);
public enum CityStarterSpotKind : byte { Square, Stop }
public enum CityBridgeKind : byte { Piers, Arch, Stone, Tunnel }
public enum CityPropKind : byte { TreeRound, TreeBirch, TreeBlossom, TreeAutumn, TreePoplar, TreeFir, TreePalm, TreeFruit, TreeWillow, Bush, FlowerRed, FlowerYellow, FlowerWhite, FlowerBlue, Grass, Fern, RockSmall, RockLarge, FenceWood, FenceWhite, Hedge, Lantern, Bench }
