using System.Globalization;
using System.Runtime.InteropServices;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Auto layout leaves the field order to the runtime, so nothing may depend on it.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct VisibleRows
    {
        public CultureInfo culture;
    }
}
