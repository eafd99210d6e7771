/*
 * Carries per-type sizes with reflected fields, plus a stack of object and label pairs.
 */
using System.Reflection;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct HeldMemoryWalk
    {
        public Dictionary<Type, (int Size, FieldInfo[] NodeFields)> layouts;
        public Stack<(object, string)> stack;
    }
}
