/*
 * Immutable records pairing each avatar part with its selected id and its available options.
 */
namespace ValteTor.Common.Browser;
public sealed record BrowserAvatarOption(int Id,string Name,int Tile);
public sealed record BrowserAvatarPart(int Id,string Name,int Selected,BrowserAvatarOption[] Options);
