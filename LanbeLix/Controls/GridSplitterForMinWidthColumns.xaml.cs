/*
 * Lets a user resize two neighbouring columns or rows of the Grid that is this control's direct
 * parent, by mouse drag or arrow keys, within each definition's Min and Max size. The direction
 * and the pair to resize come from ResizeDirection and ResizeBehavior, or from the control's
 * alignment and size when those are Auto and BasedOnAlignment. A left press captures the mouse and
 * records the grab point. Each move turns the offset from that point into a pixel delta for
 * ResizeColumns, and release ends the drag. ResizeColumns and ResizeRows clamp the delta, then
 * write new GridLength values, recomputing star weights where needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Windows.Controls.Grid;

namespace LanbeLix.Controls
{
    using Grid = System.Windows.Controls.Grid;

    public partial class GridSplitterForMinWidthColumns
    {
        /// <summary>
        /// Defaults to BasedOnAlignment, so DetermineEffectiveResizeBehavior picks the pair from
        /// the alignment properties.
        /// </summary>
        public static readonly DependencyProperty ResizeBehaviorProperty =
            DependencyProperty.Register("ResizeBehavior", typeof (GridResizeBehavior), typeof (GridSplitterForMinWidthColumns),
                new PropertyMetadata(GridResizeBehavior.BasedOnAlignment));

        public GridResizeBehavior ResizeBehavior
        {
            get { return (GridResizeBehavior) GetValue(ResizeBehaviorProperty); }
            set { SetValue(ResizeBehaviorProperty, value); }
        }

        /// <summary>
        /// Defaults to Auto; each change refreshes the resize cursor through
        /// OnResizeDirectionChanged.
        /// </summary>
        public static readonly DependencyProperty ResizeDirectionProperty =
            DependencyProperty.Register("ResizeDirection", typeof (GridResizeDirection), typeof (GridSplitterForMinWidthColumns),
                new PropertyMetadata(GridResizeDirection.Auto, OnResizeDirectionChanged));

        public GridResizeDirection ResizeDirection
        {
            get { return (GridResizeDirection) GetValue(ResizeDirectionProperty); }
            set { SetValue(ResizeDirectionProperty, value); }
        }

        private static void OnResizeDirectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (GridSplitterForMinWidthColumns) d;
            var oldOfValue = (GridResizeDirection) e.OldValue;
            // Reads the property after the change, which holds the same value as e.NewValue.
            var newOfValue = control.ResizeDirection;
            control.OnResizeDirectionChanged(oldOfValue, newOfValue);
        }

        /// <summary>
        /// Virtual hook so a derived splitter can react to a direction change; the base only
        /// re-evaluates the cursor.
        /// </summary>
        protected virtual void OnResizeDirectionChanged(GridResizeDirection oldResizeDirection, GridResizeDirection newResizeDirection)
        {
            DetermineResizeCursor();
        }

        /// <summary>
        /// The pixel delta that one arrow key press passes to ResizeColumns or ResizeRows; defaults
        /// to DefaultKeyboardIncrement, which is 1.
        /// </summary>
        public static readonly DependencyProperty KeyboardIncrementProperty =
            DependencyProperty.Register("KeyboardIncrement", typeof (double), typeof (GridSplitterForMinWidthColumns),
                new FrameworkPropertyMetadata(DefaultKeyboardIncrement));

        public double KeyboardIncrement
        {
            get { return (double) GetValue(KeyboardIncrementProperty); }
            set { SetValue(KeyboardIncrementProperty, value); }
        }

        /// <summary>
        /// An explicit Columns or Rows wins. For Auto, any horizontal alignment other than Stretch
        /// means columns, and horizontal Stretch with non-Stretch vertical means rows. When both
        /// stretch, the thinner axis decides: a 5 by 200 splitter gives columns, a 200 by 5 one
        /// gives rows, and a square one gives columns.
        /// </summary>
        private GridResizeDirection DetermineEffectiveResizeDirection()
        {
            if (ResizeDirection == GridResizeDirection.Columns)
                return GridResizeDirection.Columns;
            if (ResizeDirection == GridResizeDirection.Rows)
                return GridResizeDirection.Rows;

            if (HorizontalAlignment != HorizontalAlignment.Stretch)
                return GridResizeDirection.Columns;
            if (HorizontalAlignment == HorizontalAlignment.Stretch && VerticalAlignment != VerticalAlignment.Stretch)
                return GridResizeDirection.Rows;

            if (HorizontalAlignment == HorizontalAlignment.Stretch && VerticalAlignment == VerticalAlignment.Stretch && ActualWidth <= ActualHeight)
                return GridResizeDirection.Columns;
            return GridResizeDirection.Rows;
        }

        /// <summary>
        /// Explicit pairs are returned as set. For BasedOnAlignment, Top or Left means previous and
        /// current, and Bottom or Right means current and next. Any other alignment, center or
        /// stretch, means previous and next. The vertical alignment is checked when the effective
        /// direction is rows, otherwise the horizontal one.
        /// </summary>
        private GridResizeBehavior DetermineEffectiveResizeBehavior()
        {
            if (ResizeBehavior == GridResizeBehavior.CurrentAndNext)
                return GridResizeBehavior.CurrentAndNext;
            if (ResizeBehavior == GridResizeBehavior.PreviousAndCurrent)
                return GridResizeBehavior.PreviousAndCurrent;
            if (ResizeBehavior == GridResizeBehavior.PreviousAndNext)
                return GridResizeBehavior.PreviousAndNext;

            if (DetermineEffectiveResizeDirection() == GridResizeDirection.Rows)
            {
                if (VerticalAlignment == VerticalAlignment.Top)
                    return GridResizeBehavior.PreviousAndCurrent;
                if (VerticalAlignment == VerticalAlignment.Bottom)

                    return GridResizeBehavior.CurrentAndNext;
                return GridResizeBehavior.PreviousAndNext;
            }
            if (HorizontalAlignment == HorizontalAlignment.Left)
                return GridResizeBehavior.PreviousAndCurrent;
            if (HorizontalAlignment == HorizontalAlignment.Right)
                return GridResizeBehavior.CurrentAndNext;
            return GridResizeBehavior.PreviousAndNext;
        }

        /// <summary>
        /// Uses SizeWE for columns and SizeNS for rows; it is re-run wherever the direction may
        /// have changed.
        /// </summary>
        private void DetermineResizeCursor()
        {
            if (DetermineEffectiveResizeDirection() == GridResizeDirection.Columns)
                Cursor = Cursors.SizeWE;
            else Cursor = Cursors.SizeNS;
        }

        /// <summary>
        /// Focusable and IsTabStop let the splitter take keyboard focus so OnKeyDown sees arrow
        /// keys. The cursor is set after InitializeComponent so values from the control's own XAML
        /// count. ActualWidth and ActualHeight are still 0 here, so a fully stretched splitter
        /// starts with the columns cursor.
        /// </summary>
        public GridSplitterForMinWidthColumns()
        {
            Focusable = true;
            IsTabStop = true;
            InitializeComponent();
            DetermineResizeCursor();
        }

        /// <summary>
        /// Refreshes the cursor on entry because the Auto direction depends on alignment and actual
        /// size, which can change without any callback here.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            DetermineResizeCursor();
        }

        const double DefaultKeyboardIncrement = 1;
        /// <summary>
        /// True from a left press until the left button is released; MouseMove does nothing while
        /// it is false.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// The press point in the splitter's own coordinates; drag deltas are measured against it.
        /// </summary>
        private Point capturedDeltaFromSplitter;

        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capture keeps move and release events coming to the splitter even when the pointer
            // leaves it during a drag.
            CaptureMouse();
            // GetGrid throws here if the parent is not a Grid, before any drag state is set.
            Grid grid = GetGrid();
            capturedDeltaFromSplitter = e.GetPosition(this);
            dragging = true;
            // Focus lets the arrow keys act on this splitter after a click.
            Focus();
            e.Handled = true;
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (!dragging)
                return;

            // The direction is re-evaluated on each move. In the rows direction a move is consumed
            // without resizing, since only columns are handled here.
            var resizeDirection = DetermineEffectiveResizeDirection();
            Grid grid = GetGrid();
            Point pos3 = e.GetPosition(grid);
            if (resizeDirection == GridResizeDirection.Columns)
            {
                // Measured in the splitter's coordinates rather than the grid's. If the splitter
                // has moved with the resized columns, the next delta is only the distance still
                // left, not the total since the press. For example, a grab at x 3 and a pointer
                // now at x 10 give a delta of 7.
                double deltaX = (e.GetPosition(this) - capturedDeltaFromSplitter).X;
                ResizeColumns(grid, deltaX);
            }

            e.Handled = true;
        }

        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Runs on any left release over the splitter, so it also clears the state when no drag
            // was started.
            ReleaseMouseCapture();
            dragging = false;
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Base handling runs first. Only the two arrow keys of the effective direction are
            // marked handled; other keys pass on.
            base.OnKeyDown(e);
            if (DetermineEffectiveResizeDirection() == GridResizeDirection.Columns)
            {
                if (e.Key == Key.Left)
                {
                    ResizeColumns(GetGrid(), -KeyboardIncrement);
                    e.Handled = true;
                }
                else if (e.Key == Key.Right)
                {
                    ResizeColumns(GetGrid(), KeyboardIncrement);
                    e.Handled = true;
                }
            }
            else
            {
                if (e.Key == Key.Up)
                {
                    ResizeRows(GetGrid(), -KeyboardIncrement);
                    e.Handled = true;
                }
                else if (e.Key == Key.Down)
                {
                    ResizeRows(GetGrid(), KeyboardIncrement);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Resizes the column pair chosen by the effective behavior by deltaX pixels; a positive
        /// delta grows the first column and shrinks the second.
        /// </summary>
        private void ResizeColumns(Grid grid, double deltaX)
        {
            GridResizeBehavior resizeBehavior = DetermineEffectiveResizeBehavior();
            int currentValue = GetColumn(this);
            int num2, num3;
            // PreviousAndCurrent pairs column c-1 with c. PreviousAndNext pairs c-1 with c+1 and
            // leaves the splitter's own column alone. CurrentAndNext, the default branch, pairs c
            // with c+1.
            switch (resizeBehavior)
            {
                case GridResizeBehavior.PreviousAndCurrent:
                    num2 = currentValue - 1;
                    num3 = currentValue;
                    break;
                case GridResizeBehavior.PreviousAndNext:
                    num2 = currentValue - 1;
                    num3 = currentValue + 1;
                    break;
                default:
                    num2 = currentValue;
                    num3 = currentValue + 1;
                    break;
            }
            // No change when either column of the pair does not exist, e.g. PreviousAndCurrent in
            // column 0 or a grid with no column definitions.
            if (num2 < 0 || num3 >= grid.ColumnDefinitions.Count)
                return;

            ColumnDefinition column1 = grid.ColumnDefinitions[num2];
            ColumnDefinition column2 = grid.ColumnDefinitions[num3];

            GridUnitType column1GridUnitType = column1.Width.GridUnitType;
            GridUnitType column2GridUnitType = column2.Width.GridUnitType;

            double columnWidth = column1.ActualWidth;
            double nextcolumnWidth = column2.ActualWidth;

            double widthColumn1Max = column1.MaxWidth;
            double widthColumn2Max = column2.MaxWidth;

            double widthColumn1Min = column1.MinWidth;
            double widthColumn2Min = column2.MinWidth;

            // Four clamps run in order, each overriding the delta from the one before, so the
            // second column's limits win when both columns conflict. For example, take widths 100
            // and 200, a first Max of 120, a second Min of 190 and a delta of 30. The first clamp
            // gives 20; then 200 - 20 = 180 is below 190, so the last gives 10, ending at 110 and
            // 190.
            if (columnWidth + deltaX > widthColumn1Max)
                deltaX = Math.Max(0, column1.MaxWidth - columnWidth);
            if (columnWidth + deltaX < widthColumn1Min)
                deltaX = Math.Min(0, column1.MinWidth - columnWidth);
            if (nextcolumnWidth - deltaX > widthColumn2Max)
                deltaX = -Math.Max(0, column2.MaxWidth - nextcolumnWidth);
            if (nextcolumnWidth - deltaX < widthColumn2Min)
                deltaX = -Math.Min(0, column2.MinWidth - nextcolumnWidth);

            double column1ActualWidth = columnWidth + deltaX;
            double column2ActualWidth = nextcolumnWidth - deltaX;

            // Width changes are made between BeginInit and EndInit; every path after this point,
            // including the early return, reaches EndInit.
            grid.BeginInit();

            double starResWeightSum = 0;
            // Becomes the pixel space left for star columns: the grid width minus the actual width
            // of every non-star column, pixel or auto. Both sums are only built when one of the
            // pair is star-sized.
            double gridWidthSansFixedColumns = grid.ActualWidth;
            if (column1GridUnitType == GridUnitType.Star || column2GridUnitType == GridUnitType.Star)
            {
                foreach (ColumnDefinition columnDef in grid.ColumnDefinitions)
                {
                    if (columnDef.Width.GridUnitType == GridUnitType.Star)
                        starResWeightSum += columnDef.Width.Value;
                    else
                        gridWidthSansFixedColumns -= columnDef.ActualWidth;
                }
            }

            if (column1GridUnitType == GridUnitType.Star)
            {
                if (column2GridUnitType == GridUnitType.Star)
                {
                    // With under one pixel of star space the weights can't be derived, so both
                    // widths are left unchanged.
                    if (gridWidthSansFixedColumns < 1)
                    {
                        grid.EndInit();
                        return;
                    }

                    double sum = column1.Width.Value;
                    // The new weight keeps weight / total weight equal to pixels / star space. The
                    // second column absorbs the difference, so the pair's sum, and with it the
                    // total weight, stays the same. For example, two 1* columns of 200 in 400
                    // pixels with a delta of 50: the first gets 2 * 250 / 400 = 1.25, the second 1
                    // - 1.25 + 1 = 0.75.
                    double starResultForCol1 = Math.Max(0, starResWeightSum * column1ActualWidth / gridWidthSansFixedColumns);

                    column1.Width = new GridLength(starResultForCol1, GridUnitType.Star);
                    column2.Width = new GridLength(Math.Max(0, column2.Width.Value - starResultForCol1 + sum), GridUnitType.Star);
                }
                else
                {
                    // The second column is not star-sized, so its pixel change shifts the star
                    // space by the opposite amount. The weight then solves w / (w + other weights)
                    // = new width / adjusted space. For example, with 1* columns of 200 each in
                    // 400 pixels, a 100-pixel second column and a delta of 50, the space is 450
                    // and the weight is 1 * 250 / 200 = 1.25. With under one pixel left for the
                    // other stars, the weight is kept.
                    double adjustedFixedSpace = gridWidthSansFixedColumns + nextcolumnWidth - column2ActualWidth;
                    if (adjustedFixedSpace - column1ActualWidth >= 1)
                    {
                        double column1Weight = Math.Max(0,
                            (starResWeightSum - column1.Width.Value)*
                            column1ActualWidth/
                            (adjustedFixedSpace - column1ActualWidth));
                        column1.Width = new GridLength(column1Weight, GridUnitType.Star);
                    }
                }
            }
            else
            {
                // A non-star column, auto included, is turned into a fixed pixel width.
                column1.Width = new GridLength(column1ActualWidth, GridUnitType.Pixel);
            }

            if (column2GridUnitType == GridUnitType.Star)
            {
                if (column1GridUnitType != GridUnitType.Star)
                {
                    // Mirror of the first column's case, with the first column's pixel change
                    // adjusting the star space.
                    double adjustedFixedSpace = gridWidthSansFixedColumns + columnWidth - column1ActualWidth;
                    if (adjustedFixedSpace - column2ActualWidth >= 1)
                    {
                        double column2Weight = Math.Max(0,
                            (starResWeightSum - column2.Width.Value)*
                            column2ActualWidth/
                            (adjustedFixedSpace - column2ActualWidth));
                        column2.Width = new GridLength(column2Weight, GridUnitType.Star);
                    }
                }
            }
            else
            {
                column2.Width = new GridLength(column2ActualWidth, GridUnitType.Pixel);
            }
            grid.EndInit();
        }

        /// <summary>
        /// Same algorithm as ResizeColumns, applied to row heights. The deltaX parameter carries
        /// the vertical change, and a positive value grows the first row.
        /// </summary>
        private void ResizeRows(Grid grid, double deltaX)
        {
            GridResizeBehavior resizeBehavior = DetermineEffectiveResizeBehavior();
            int currentValue = GetRow(this);
            int num2, num3;
            switch (resizeBehavior)
            {
                case GridResizeBehavior.PreviousAndCurrent:
                    num2 = currentValue - 1;
                    num3 = currentValue;
                    break;
                case GridResizeBehavior.PreviousAndNext:
                    num2 = currentValue - 1;
                    num3 = currentValue + 1;
                    break;
                default:
                    num2 = currentValue;
                    num3 = currentValue + 1;
                    break;
            }
            // No change when either row of the pair falls outside the row definitions.
            if (num2 < 0 || num3 >= grid.RowDefinitions.Count)
                return;

            RowDefinition row1 = grid.RowDefinitions[num2];
            RowDefinition row2 = grid.RowDefinitions[num3];

            GridUnitType row1GridUnitType = row1.Height.GridUnitType;
            GridUnitType row2GridUnitType = row2.Height.GridUnitType;

            double rowHeight = row1.ActualHeight;
            double nextRowHeight = row2.ActualHeight;

            double heightRow1Max = row1.MaxHeight;
            double heightRow2Max = row2.MaxHeight;

            double heightRow1Min = row1.MinHeight;
            double heightRow2Min = row2.MinHeight;

            if (rowHeight + deltaX > heightRow1Max)
                deltaX = Math.Max(0, row1.MaxHeight - rowHeight);
            if (rowHeight + deltaX < heightRow1Min)
                deltaX = Math.Min(0, row1.MinHeight - rowHeight);
            if (nextRowHeight - deltaX > heightRow2Max)
                deltaX = -Math.Max(0, row2.MaxHeight - nextRowHeight);
            if (nextRowHeight - deltaX < heightRow2Min)
                deltaX = -Math.Min(0, row2.MinHeight - nextRowHeight);

            double row1ActualHeight = rowHeight + deltaX;
            double row2ActualHeight = nextRowHeight - deltaX;

            // BeginInit is matched by EndInit on both exits below.
            grid.BeginInit();

            double starResWeightSum = 0;
            double gridHeightSansFixedRows = grid.ActualHeight;
            if (row1GridUnitType == GridUnitType.Star || row2GridUnitType == GridUnitType.Star)
            {
                foreach (RowDefinition rowDef in grid.RowDefinitions)
                {
                    if (rowDef.Height.GridUnitType == GridUnitType.Star)
                        starResWeightSum += rowDef.Height.Value;
                    else
                        gridHeightSansFixedRows -= rowDef.ActualHeight;
                }
            }

            if (row1GridUnitType == GridUnitType.Star)
            {
                if (row2GridUnitType == GridUnitType.Star)
                {
                    // Less than one pixel of star height leaves both rows unchanged.
                    if (gridHeightSansFixedRows < 1)
                    {
                        grid.EndInit();
                        return;
                    }

                    double sum = row1.Height.Value;
                    double starResultForRow1 = Math.Max(0, starResWeightSum * row1ActualHeight / gridHeightSansFixedRows);

                    row1.Height = new GridLength(starResultForRow1, GridUnitType.Star);
                    row2.Height = new GridLength(Math.Max(0, row2.Height.Value - starResultForRow1 + sum), GridUnitType.Star);
                }
                else
                {
                    double adjustedFixedSpace = gridHeightSansFixedRows + nextRowHeight - row2ActualHeight;
                    if (adjustedFixedSpace - row1ActualHeight >= 1)
                    {
                        double column1Weight = Math.Max(0,
                            (starResWeightSum - row1.Height.Value)*
                            row1ActualHeight/
                            (adjustedFixedSpace - row1ActualHeight));
                        row1.Height = new GridLength(column1Weight, GridUnitType.Star);
                    }
                }
            }
            else
            {
                // An auto or pixel row ends up with a fixed pixel height.
                row1.Height = new GridLength(row1ActualHeight, GridUnitType.Pixel);
            }

            if (row2GridUnitType == GridUnitType.Star)
            {
                if (row1GridUnitType != GridUnitType.Star)
                {
                    double adjustedFixedSpace = gridHeightSansFixedRows + rowHeight - row1ActualHeight;
                    if (adjustedFixedSpace - row2ActualHeight >= 1)
                    {
                        double column2Weight = Math.Max(0,
                            (starResWeightSum - row2.Height.Value)*
                            row2ActualHeight/
                            (adjustedFixedSpace - row2ActualHeight));
                        row2.Height = new GridLength(column2Weight, GridUnitType.Star);
                    }
                }
            }
            else
            {
                row2.Height = new GridLength(row2ActualHeight, GridUnitType.Pixel);
            }
            grid.EndInit();
        }

        private Grid GetGrid()
        {
            // Only the direct logical parent counts; a splitter nested in another panel inside a
            // Grid throws.
            var grid = Parent as Grid;
            if (grid == null)
            {
                throw new InvalidOperationException("GridSplitterForMinWidthColumns only works when hosted in a Grid.");
            }
            return grid;
        }
    }
}
