/*
 * A private auto-layout struct that keeps a StringBuilder of lines together with a CultureInfo for
 * BrowserGameSession.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    [StructLayout(LayoutKind.Auto)]
    private struct FigureRows
    {
        public StringBuilder lines;
        public CultureInfo culture;
    }
}
