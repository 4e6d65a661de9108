/*
 * Paints a tray menu's Windows Forms tool strip from a palette of colors held by a nested
 * renderer, which overrides the strip's background, border, hover highlight, item images, text and
 * separators. The overrides that anti-alias rounded shapes save the Graphics smoothing mode first
 * and restore it afterwards, so later painting on the same Graphics is unaffected. Layout uses
 * fixed pixel positions: images start at x 9, text at x 34, and separators are inset 12 pixels
 * from each side. A two-value enum of tray menu icon kinds is declared alongside.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using ToolStripItemRenderEventArgs = System.Windows.Forms.ToolStripItemRenderEventArgs;
using ToolStripItemImageRenderEventArgs = System.Windows.Forms.ToolStripItemImageRenderEventArgs;
using ToolStripItemTextRenderEventArgs = System.Windows.Forms.ToolStripItemTextRenderEventArgs;
using ToolStripSeparatorRenderEventArgs = System.Windows.Forms.ToolStripSeparatorRenderEventArgs;
using ToolStripRenderer = System.Windows.Forms.ToolStripRenderer;
using ToolStripRenderEventArgs = System.Windows.Forms.ToolStripRenderEventArgs;
using TextFormatFlags = System.Windows.Forms.TextFormatFlags;

namespace evvoVel.Views;

public partial class MainWindow : Window
{
    private readonly partial record struct TrayMenuPalette;

    private sealed class TrayMenuRenderer : ToolStripRenderer
    {
        /// <summary>
        /// Palette colors captured once in the constructor; every paint override reads its brushes
        /// and pens from this copy.
        /// </summary>
        private readonly TrayMenuPalette _palette;

        public TrayMenuRenderer(TrayMenuPalette palette)
        {
            _palette = palette;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs eventArgs)
        {
            using var background = new SolidBrush(_palette.Background);
            eventArgs.Graphics.FillRectangle(background, eventArgs.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs)
        {
            // The smoothing mode is saved here and put back at the end because the Graphics object
            // is shared with the other rendering steps.
            var previousSmoothingMode = eventArgs.Graphics.SmoothingMode;
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var border = new System.Drawing.Pen(_palette.Border, 1f);
            // Width - 1 and Height - 1 keep the 1-pixel pen's right and bottom edges inside the
            // strip instead of clipped off its far edges.
            using var path = CreateRoundedRectanglePath(
                new Rectangle(0, 0, eventArgs.ToolStrip.Width - 1, eventArgs.ToolStrip.Height - 1),
                7);
            eventArgs.Graphics.DrawPath(border, path);
            eventArgs.Graphics.SmoothingMode = previousSmoothingMode;
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs eventArgs)
        {
            // Only the selected item gets a highlight; other items leave the strip background
            // visible.
            if (!eventArgs.Item.Selected)
            {
                return;
            }

            var previousSmoothingMode = eventArgs.Graphics.SmoothingMode;
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset one pixel on every side; Math.Max keeps the size at least 1, so a 2-pixel-wide
            // item gives 2 - 2 = 0, which becomes 1.
            var rectangle = new Rectangle(
                1,
                1,
                Math.Max(1, eventArgs.Item.Width - 2),
                Math.Max(1, eventArgs.Item.Height - 2));
            using var hover = new SolidBrush(_palette.HoverBackground);
            using var path = CreateRoundedRectanglePath(rectangle, 5);
            eventArgs.Graphics.FillPath(hover, path);
            eventArgs.Graphics.SmoothingMode = previousSmoothingMode;
        }

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs eventArgs)
        {
            if (eventArgs.Image is null)
            {
                return;
            }

            // Drawn unscaled at x 9 and centered vertically, e.g. item height 30 and image height
            // 16 give y = 7; an image taller than the item gets a negative y.
            var x = 9;
            var y = (eventArgs.Item.Height - eventArgs.Image.Height) / 2;
            eventArgs.Graphics.DrawImageUnscaled(eventArgs.Image, x, y);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs eventArgs)
        {
            // An explicit item ForeColor wins; an empty one falls back to the palette text color.
            var color = eventArgs.Item.ForeColor.IsEmpty ? _palette.Text : eventArgs.Item.ForeColor;
            // Text starts at x 34, to the right of the image column, and leaves an 8-pixel right
            // margin: an item 200 wide gets 200 - 42 = 158 pixels of text.
            var textBounds = new Rectangle(
                34,
                0,
                Math.Max(1, eventArgs.Item.Width - 42),
                eventArgs.Item.Height);
            // NoPrefix draws '&' literally instead of as a mnemonic underline, and SingleLine
            // keeps long text on one vertically centered line.
            System.Windows.Forms.TextRenderer.DrawText(
                eventArgs.Graphics,
                eventArgs.Text,
                eventArgs.TextFont,
                textBounds,
                color,
                TextFormatFlags.Left
                    | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs eventArgs)
        {
            // A horizontal line at half the item height, running from x 12 to 12 pixels short of
            // the right edge.
            var y = eventArgs.Item.Height / 2;
            using var separator = new System.Drawing.Pen(_palette.Separator, 1f);
            eventArgs.Graphics.DrawLine(separator, 12, y, eventArgs.Item.Width - 12, y);
        }
    }

    private enum TrayMenuIconKind
    {
        Home,
        Power,
    }
}
