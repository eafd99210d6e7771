/*
 * A private auto-layout struct pairing a PlanetaryRuntime with a PlanetVector origin for
 * BrowserGameSession.
 */
using System.Runtime.InteropServices;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    [StructLayout(LayoutKind.Auto)]
    private struct GameVenueAxisFrame
    {
        public PlanetaryRuntime runtime;
        public PlanetVector origin;
    }
}
