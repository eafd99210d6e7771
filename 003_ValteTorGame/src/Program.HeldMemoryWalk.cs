using System.Reflection;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ma
    {
        public Dictionary<Type, (int Size, FieldInfo[] NodeFields)> layouts;
        public Stack<(object, string)> stack;
    }
}
