/*
 * Record holding a theme district's id, name, position, radius and description.
 */
namespace ValteTor.Core;

public sealed record BrickThemeDistrict(string Id, string Name, int X, int Z, int Radius, string Description);
