using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brilalin.LordaZo.Shared.Controls
{
    /// <summary>
    /// An enhanced ScrollViewer that converts vertical mouse wheel scrolling to horizontal scrolling.
    /// Useful for horizontal carousels and category selectors in touch-based POS systems.
    /// </summary>
    public class HorizontalScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Preview stage runs before children handle the wheel, so nested controls never get
        /// vertical scrolling here.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            // Convert vertical scroll wheel delta to horizontal scroll
            // Mouse wheel scroll up (positive delta) = scroll left
            // Mouse wheel scroll down (negative delta) = scroll right

            double newHorizontalOffset = HorizontalOffset - e.Delta;
            ScrollToHorizontalOffset(newHorizontalOffset);

            e.Handled = true; // Prevent default vertical scroll behavior
        }
    }
}
