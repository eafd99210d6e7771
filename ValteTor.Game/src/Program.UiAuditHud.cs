/*
 * Size and rectangle of the selected item, with the viewport size it was measured in.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct UiAuditHud
    {
        public int selectedW;
        public int selectedH;
        /// <summary>
        /// The rectangle is stored as left, bottom, right, top.
        /// </summary>
        public (float L, float B, float R, float T) selectedRect;
        public int viewportW;
        public int viewportH;
    }
}
