/*
 * A private auto-layout struct of BrowserGameSession that carries a single JsonElement value.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    [StructLayout(LayoutKind.Auto)]
    private struct CityBuildingSwapRequest
    {
        public JsonElement Value;
    }
}
