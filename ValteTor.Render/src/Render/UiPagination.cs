/*
 * Computes grid column counts and page windows for card layouts; Slice clamps a requested page and
 * returns its start and length, and Move reuses Slice's page count to step pages with wraparound.
 */
using ValteTor.Core;
using ValteTor.Common;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D11.Shader;
using Vortice.DXGI;
using Vortice.Mathematics;
using SharpGen.Runtime;

namespace ValteTor.Render;

public static class UiPagination
{
    public static int ColumnsForWidth(int width, int horizontalPadding, int preferredCardWidth, int minimumColumns = 1)
    {
        var availableWidth = Math.Max(0, width - Math.Max(0, horizontalPadding));
        var preferred = Math.Max(1, preferredCardWidth);
        // Width 1000, padding 40 and card 300 give 960 / 300 = 3 columns.
        return Math.Max(Math.Max(1, minimumColumns), availableWidth / preferred);
    }

    public static (int Page, int PageCount, int Start, int PageLength) Slice(
        int itemCount,
        int requestedPage,
        int itemsPerPage)
    {
        var safeItemCount = Math.Max(0, itemCount);
        var safeItemsPerPage = Math.Max(1, itemsPerPage);
        // Ceiling division with at least one page, so zero items still yield page 0 of length 0;
        // 10 items at 4 per page give 3 pages.
        var pageCount = Math.Max(1, (safeItemCount + safeItemsPerPage - 1) / safeItemsPerPage);
        var page = Math.Clamp(requestedPage, 0, pageCount - 1);
        var start = page * safeItemsPerPage;
        var pageLength = Math.Min(safeItemsPerPage, Math.Max(0, safeItemCount - start));
        return (page, pageCount, start, pageLength);
    }

    public static int Move(int currentPage, int delta, int itemCount, int itemsPerPage)
    {
        var pageCount = Slice(itemCount, currentPage, itemsPerPage).PageCount;
        var target = (Math.Clamp(currentPage, 0, pageCount - 1) + delta) % pageCount;
        // C# remainder keeps the sign, so stepping back from page 0 of 3 gives -1, corrected here
        // to 2.
        return target < 0 ? target + pageCount : target;
    }
}
