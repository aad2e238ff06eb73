/*
 * Computes the panel's preferred size from its children rather than from current row sizes. Each
 * row adds the height of its tallest child, measured at the content width less that child's
 * horizontal margin, plus that child's vertical margin.
 */
using System.Windows.Forms;

namespace CheckPrinterPro.App;

/// <summary>Prevents table rows from retaining zero height when a preferred size call happens before layout.</summary>
internal sealed class AutoHeightTableLayoutPanel : TableLayoutPanel
{
    public override Size GetPreferredSize(Size proposedSize)
    {
        // A zero or negative proposed width falls back to MinimumSize.Width. If both are zero,
        // every child is measured at width 0.
        var width = proposedSize.Width > 0 ? proposedSize.Width : MinimumSize.Width;
        var availableContentWidth = Math.Max(0, width - Padding.Horizontal);
        var height = Padding.Vertical;
        for (var row = 0; row < RowCount; row++)
        {
            var rowHeight = 0;
            foreach (Control control in Controls)
            {
                if (GetPositionFromControl(control).Row != row) continue;
                var childWidth = Math.Max(0, availableContentWidth - control.Margin.Horizontal);
                var preferred = control.GetPreferredSize(new Size(childWidth, 0));
                rowHeight = Math.Max(rowHeight, preferred.Height + control.Margin.Vertical);
            }
            height += rowHeight;
        }
        // Both dimensions are floored at MinimumSize, so an empty panel still reports at least its
        // minimum.
        return new Size(Math.Max(MinimumSize.Width, width), Math.Max(MinimumSize.Height, height));
    }
}
