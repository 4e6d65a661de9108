/*
 * Lays out equally sized item containers in rows that wrap at the viewport width, realizing
 * containers only for rows near the visible area, and provides vertical scrolling to its
 * ScrollViewer through IScrollInfo. MeasureOverride computes items per row, the extent and the
 * visible row range, then removes out-of-range containers with CleanupItems before creating
 * missing ones with RealizeItems. ArrangeOverride places each realized child from its item index
 * and the current offset. The fields _itemsPerRow, _extent, _viewport and _offset are written
 * during measure and read by arrange and the scroll methods, so arrange relies on a preceding
 * measure. Horizontal scrolling does nothing.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace evvoVel.Controls
{
    /// <summary>
    /// A custom panel that arranges its items horizontally, wrapping them to a
    /// new line when they exceed the available width. It implements
    /// <see cref="IScrollInfo"/> so it can participate in scrolling.
    /// Virtualisation is inherited from <see cref="VirtualizingPanel"/>
    /// so only items that are actually visible get realized into containers.
    /// The <see cref="ItemWidth"/> dependency property defines the width to use
    /// for layout calculations and must be set to match the item presentation.
    /// </summary>
    public sealed class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// The width of each item. Layout calculations use this value rather
        /// than querying item size at runtime, which keeps scrolling smooth.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register(
                nameof(ItemWidth),
                typeof(double),
                typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(260d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Also serves as the row height for every offset and row calculation below.
        /// </summary>
        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register(
                nameof(ItemHeight),
                typeof(double),
                typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(210d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double ItemWidth
        {
            get => (double)GetValue(ItemWidthProperty);
            set => SetValue(ItemWidthProperty, value);
        }

        public double ItemHeight
        {
            get => (double)GetValue(ItemHeightProperty);
            set => SetValue(ItemHeightProperty, value);
        }

        /// <summary>
        /// Index of the first item in the row under the current vertical offset. It is set during
        /// measure and is 0 when there are no items.
        /// </summary>
        public int FirstVisibleIndex { get; private set; }

        /// <summary>
        /// While this is false, SetHorizontalOffset forces the offset to 0.
        /// </summary>
        public bool CanHorizontallyScroll
        {
            get; set;
        }
        public bool CanVerticallyScroll
        {
            get; set;
        } = true;

        /// <summary>
        /// The width always equals the viewport width. The height is the row count times the item
        /// height.
        /// </summary>
        private Size _extent;

        public double ExtentWidth => _extent.Width;
        public double ExtentHeight => _extent.Height;

        private Size _viewport;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;

        private Point _offset;
        public double HorizontalOffset => _offset.X;
        public double VerticalOffset => _offset.Y;

        /// <summary>
        /// Assigned by the hosting ScrollViewer. It may be null, so every use is null-conditional.
        /// </summary>
        public ScrollViewer ScrollOwner { get; set; }

        // ----------------------------------------------------------------
        // Layout
        // ----------------------------------------------------------------

        // ItemWidth/ItemHeight assumes all items have the same
        // fixed size; this panel does not support variable item sizes.
        private int _itemsPerRow = 1;

        protected override Size MeasureOverride(Size availableSize)
        {
            // Without an owning ItemsControl the count is 0 and the panel lays out as empty.
            var itemsOwner = System.Windows.Controls.ItemsControl.GetItemsOwner(this);
            int count = itemsOwner?.Items.Count ?? 0;

            // When nothing better is known, the width falls back to a single item width, which
            // gives one column.
            var viewportWidth = ResolveViewportDimension(
                availableSize.Width,
                ScrollOwner?.ViewportWidth,
                ActualWidth,
                ItemWidth);
            // The height falls back to three rows when neither the constraint, the scroll viewer
            // nor the actual size gives a usable value.
            var viewportHeight = ResolveViewportDimension(
                availableSize.Height,
                ScrollOwner?.ViewportHeight,
                ActualHeight,
                ItemHeight * 3);
            // Clamping to at least 1 keeps the divisions below from dividing by zero when a size
            // is set to 0.
            var itemWidth = Math.Max(1, ItemWidth);
            var itemHeight = Math.Max(1, ItemHeight);

            // For example, 800 / 260 = 3.07 floors to 3 items per row. A viewport narrower than
            // one item still gives 1.
            _itemsPerRow = Math.Max(1, (int)Math.Floor(viewportWidth / itemWidth));
            _viewport = new Size(viewportWidth, viewportHeight);

            // For example, 10 items at 3 per row make 4 rows, so the extent height is 4 × 210 =
            // 840.
            int totalRows = count == 0 ? 0 : (int)Math.Ceiling((double)count / _itemsPerRow);
            _extent = new Size(viewportWidth, totalRows * itemHeight);
            // Coercing after the extent changes keeps a shrinking list from leaving the offset
            // past the new end. The scroll owner is then told to reread the extent, viewport and
            // offsets.
            CoerceOffsets();
            ScrollOwner?.InvalidateScrollInfo();

            // The range 0..-1 matches no index, so every container is removed.
            if (count == 0)
            {
                CleanupItems(0, -1);
                FirstVisibleIndex = 0;
                return _viewport;
            }

            // Example: offset 500 with 210-high rows gives first row 2, and a 600 viewport gives 3
            // visible rows. Realized rows then run from row 1 to row 6, one row beyond on each
            // side, capped at the last row.
            int firstVisibleRow = Math.Max(0, (int)Math.Floor(VerticalOffset / itemHeight));
            int visibleRows = Math.Max(1, (int)Math.Ceiling(viewportHeight / itemHeight));
            int startRow = Math.Max(0, firstVisibleRow - 1);
            int endRow = Math.Min(totalRows - 1, firstVisibleRow + visibleRows + 1);
            int firstItemIndex = startRow * _itemsPerRow;
            int lastItemIndex = Math.Min(count - 1, (endRow + 1) * _itemsPerRow - 1);
            // Continuing the example with 3 per row, FirstVisibleIndex is 6.
            FirstVisibleIndex = Math.Min(count - 1, firstVisibleRow * _itemsPerRow);
            // Cleanup runs first so that InternalChildren and the generator hold only kept
            // containers when RealizeItems computes insertion positions.
            CleanupItems(firstItemIndex, lastItemIndex);
            RealizeItems(firstItemIndex, lastItemIndex, new Size(itemWidth, itemHeight));

            return _viewport;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var itemWidth = Math.Max(1, ItemWidth);
            var itemHeight = Math.Max(1, ItemHeight);
            foreach (UIElement child in InternalChildren)
            {
                int index = GetItemIndex(child);
                // Children that no longer map to an item are skipped.
                if (index < 0) continue;

                // Example: index 7 at 3 per row is row 2, column 1, placed at x 260 and y 420
                // minus the vertical offset.
                int row = index / _itemsPerRow;
                int col = index % _itemsPerRow;
                // Subtracting the offset here is why scrolling within the same row only needs an
                // arrange pass.
                var rect = new Rect(
                    col * itemWidth - HorizontalOffset,
                    row * itemHeight - VerticalOffset,
                    itemWidth,
                    itemHeight);
                child.Arrange(rect);
            }

            return finalSize;
        }

        private void RealizeItems(int firstItemIndex, int lastItemIndex, Size constraint)
        {
            if (lastItemIndex < firstItemIndex)
                return;

            var generator = ItemContainerGenerator;
            var startPos = generator.GeneratorPositionFromIndex(firstItemIndex);
            // Offset 0 means the item already has a container at Index. Otherwise Index is the
            // nearest realized container before it (-1 if none), so the new child goes right after
            // that one.
            int childIndex = startPos.Offset == 0 ? startPos.Index : startPos.Index + 1;
            // Disposing the returned object ends the generation batch when the method exits.
            using var _ = generator.StartAt(startPos, GeneratorDirection.Forward, true);

            for (int itemIndex = firstItemIndex; itemIndex <= lastItemIndex; itemIndex++, childIndex++)
            {
                // Existing containers are returned too, and childIndex still advances so that it
                // stays aligned with item order.
                var child = (UIElement)generator.GenerateNext(out var isNewlyRealized);
                if (isNewlyRealized)
                {
                    // Appending or inserting at childIndex keeps InternalChildren in item order,
                    // which CleanupItems and OnItemsChanged rely on.
                    if (childIndex >= InternalChildren.Count)
                        AddInternalChild(child);
                    else
                        InsertInternalChild(childIndex, child);
                    generator.PrepareItemContainer(child);
                }
                // Every container in the range, new or reused, is measured at the fixed item size.
                child.Measure(constraint);
            }
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            // Containers of removed, replaced or moved items leave the children with the generator.
            switch (args.Action)
            {
                // ItemUICount counts the realized containers affected, and Position.Index is the
                // child index of the first one.
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    if (args.ItemUICount > 0)
                        RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                // Moved containers are removed from their old child position, taken from
                // OldPosition.
                case NotifyCollectionChangedAction.Move:
                    if (args.ItemUICount > 0)
                        RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                    break;
            }
            base.OnItemsChanged(sender, args);
        }

        private void CleanupItems(int firstItemIndex, int lastItemIndex)
        {
            var generator = ItemContainerGenerator;
            // Walking backwards means removing child i does not shift the children still to be
            // visited.
            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                // Containers the owner no longer knows return -1 and fall outside every non-empty
                // range, so they are removed.
                int itemIndex = GetItemIndex(InternalChildren[i]);
                if (itemIndex < firstItemIndex || itemIndex > lastItemIndex)
                {
                    // Child index i is used as the generator position, which holds only while
                    // children stay in the same order as the generator's realized items.
                    generator.Remove(new GeneratorPosition(i, 0), 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        /// <summary>
        /// X always ends at 0 because the extent width equals the viewport width.
        /// </summary>
        private void CoerceOffsets()
        {
            _offset.X = CoerceOffset(_offset.X, ExtentWidth, ViewportWidth);
            _offset.Y = CoerceOffset(_offset.Y, ExtentHeight, ViewportHeight);
        }

        // ----------------------------------------------------------------
        // IScrollInfo implementation
        // ----------------------------------------------------------------

        public void LineUp() => SetVerticalOffset(VerticalOffset - GetLineScrollAmount());
        /// <summary>
        /// With the default 210 height, a line step is max(36, 52.5) = 52.5.
        /// </summary>
        public void LineDown() => SetVerticalOffset(VerticalOffset + GetLineScrollAmount());
        public void LineLeft() { }
        public void LineRight() { }

        public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - GetWheelScrollAmount());
        /// <summary>
        /// With the default height, a wheel step is max(72, 105) = 105.
        /// </summary>
        public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + GetWheelScrollAmount());
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }

        public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
        public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
        public void PageLeft() { }
        public void PageRight() { }

        /// <summary>
        /// Scrolls so that the item's row sits at the top. For example, index 7 at 3 per row gives
        /// an offset of 420 before coercion. Negative indexes are ignored.
        /// </summary>
        protected override void BringIndexIntoView(int index)
        {
            if (index < 0)
                return;
            int row = index / Math.Max(1, _itemsPerRow);
            SetVerticalOffset(row * Math.Max(1, ItemHeight));
        }

        public void ScrollToIndex(int index) => BringIndexIntoView(index);

        public void SetHorizontalOffset(double offset)
        {
            if (!CanHorizontallyScroll)
                offset = 0;
            offset = CoerceOffset(offset, ExtentWidth, ViewportWidth);
            // Changes under 0.1 are ignored, so no invalidation is raised for them.
            if (Math.Abs(offset - _offset.X) >= 0.1)
            {
                _offset.X = offset;
                ScrollOwner?.InvalidateScrollInfo();
                InvalidateArrange();
            }
        }

        public void SetVerticalOffset(double offset)
        {
            if (!CanVerticallyScroll)
                offset = 0;
            // The old offset is kept so its row can be compared with the new one below.
            double oldOffset = _offset.Y;
            offset = CoerceOffset(offset, ExtentHeight, ViewportHeight);
            if (Math.Abs(offset - _offset.Y) < 0.1)
                return;

            _offset.Y = offset;
            ScrollOwner?.InvalidateScrollInfo();
            double rowHeight = Math.Max(1, ItemHeight);
            // With 210-high rows, moving from 300 to 400 stays in row 1 and only rearranges.
            // Moving to 450 enters row 2 and remeasures so that the realized range follows.
            int oldRow = (int)Math.Floor(oldOffset / rowHeight);
            int newRow = (int)Math.Floor(offset / rowHeight);
            if (oldRow != newRow)
                InvalidateMeasure();
            else
                InvalidateArrange();
        }

        /// <summary>
        /// Scrolls the least amount needed. An item above the viewport is aligned to the top and
        /// one below to the bottom, then its rectangle is returned relative to the viewport after
        /// scrolling. Example: top 630, height 210, offset 0 and viewport 600 scroll to 240 and
        /// return y 390.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (visual is not UIElement element)
                return rectangle;
            int index = GetItemIndex(element);
            if (index < 0)
                return rectangle;

            double itemHeight = Math.Max(1, ItemHeight);
            // Integer division picks the row before multiplying by the row height.
            double itemTop = index / Math.Max(1, _itemsPerRow) * itemHeight;
            if (itemTop < VerticalOffset)
                SetVerticalOffset(itemTop);
            else if (itemTop + itemHeight > VerticalOffset + ViewportHeight)
                SetVerticalOffset(itemTop + itemHeight - ViewportHeight);

            return new Rect(0, itemTop - VerticalOffset, ItemWidth, itemHeight);
        }

        private double GetLineScrollAmount() => Math.Max(36, ItemHeight / 4);

        private double GetWheelScrollAmount() => Math.Max(72, ItemHeight / 2);

        /// <summary>
        /// Returns -1 when the panel has no owner or the owner does not know the container.
        /// </summary>
        private int GetItemIndex(DependencyObject container)
        {
            var owner = System.Windows.Controls.ItemsControl.GetItemsOwner(this);
            if (owner is null)
                return -1;
            return owner.ItemContainerGenerator.IndexFromContainer(container);
        }

        /// <summary>
        /// NaN becomes 0, and the result lies in [0, max(0, extent - viewport)]. Extent 840 and
        /// viewport 600 allow at most 240, while content shorter than the viewport pins the offset
        /// to 0.
        /// </summary>
        private static double CoerceOffset(double offset, double extent, double viewport)
        {
            if (double.IsNaN(offset)) offset = 0;
            return Math.Clamp(offset, 0, Math.Max(0, extent - viewport));
        }

        /// <summary>
        /// Resolves a viewport dimension used for layout. When the constraint is
        /// infinite or unusable, the owning ScrollViewer's viewport is used,
        /// then the actual size, then the fallback.
        /// </summary>
        private static double ResolveViewportDimension(double available, double? scrollViewport, double actual, double fallback)
        {
            // Infinite or NaN constraints fall through to the next source. For example, an
            // infinite height with a scroll viewer reporting 600 resolves to 600.
            if (!double.IsInfinity(available) && !double.IsNaN(available) && available > 0)
                return available;
            if (scrollViewport is > 0 and < double.PositiveInfinity)
                return scrollViewport.Value;
            return actual > 0 ? actual : fallback;
        }
    }
}
