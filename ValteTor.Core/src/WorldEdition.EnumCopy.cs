/*
 * Names the three world editions, stored as a byte, with Classic (0) as the default.
 */
namespace ValteTor.Core
{
public enum WorldEdition : byte
{
    Classic,
    Brick,
    Parts
}
}
