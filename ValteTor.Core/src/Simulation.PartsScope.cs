/*
 * Pairs a string array of fields with a CultureInfo in one private, automatically laid-out value.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct PartsScope
    {
        public string[] fields;
        public CultureInfo culture;
    }
}
