/*
 * Builds two Avalonia visual trees in code: a data grid row, and a column header whose content and
 * layout follow its templated parent. Each Build method takes an optional service provider and
 * asks it for an INameScope. It registers the named parts there so the owning control can look
 * them up by name. Each element is put into its parent before its own setup, and every BeginInit
 * is closed by an EndInit. Children are closed before their parents, and the finished root is
 * returned as an object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    internal partial class arp
    {
        private class XamlClosure_258
        {
            /// <summary>
            /// Returns a Border wrapping the row grid; when the provider is null or has no
            /// INameScope, parts still get their Name but are not registered anywhere.
            /// </summary>
            public static object Build(IServiceProvider prov)
            {
                var nameScope = prov?.GetService(typeof(INameScope)) as INameScope;

                var border = new Border();
                border.BeginInit();

                var rootGrid = new DataGridFrozenGrid();
                rootGrid.BeginInit();
                border.Child = rootGrid;
                rootGrid.Name = "PART_Root";
                nameScope?.Register("PART_Root", rootGrid);
                // Row 0 takes all height left over after rows 1 and 2, which size to their
                // content. Column 0 sizes to the row header and column 1 gets the remaining width.
                rootGrid.RowDefinitions = new RowDefinitions("*,Auto,Auto");
                rootGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*");

                var backgroundRectangle = new Rectangle();
                backgroundRectangle.BeginInit();
                // Added first, so with equal z-order it draws beneath the header and cells added
                // after it.
                rootGrid.Children.Add(backgroundRectangle);
                backgroundRectangle.Name = "BackgroundRectangle";
                nameScope?.Register("BackgroundRectangle", backgroundRectangle);
                // Covers rows 0 and 1 across both columns, leaving the bottom line row uncovered.
                Grid.SetRowSpan(backgroundRectangle, 2);
                Grid.SetColumnSpan(backgroundRectangle, 2);
                backgroundRectangle.EndInit();

                var rowHeader = new DataGridRowHeader();
                rowHeader.BeginInit();
                rootGrid.Children.Add(rowHeader);
                // Spans all three rows in column 0, so the header sits beside the cells, the
                // details and the bottom line.
                Grid.SetRowSpan(rowHeader, 3);
                rowHeader.Name = "PART_RowHeader";
                nameScope?.Register("PART_RowHeader", rowHeader);
                // Only the row header and the cells presenter are flagged through the grid's
                // IsFrozen attached property; the details presenter and bottom line are not.
                DataGridFrozenGrid.SetIsFrozen(rowHeader, true);
                rowHeader.EndInit();

                var cellsPresenter = new DataGridCellsPresenter();
                cellsPresenter.BeginInit();
                rootGrid.Children.Add(cellsPresenter);
                Grid.SetColumn(cellsPresenter, 1);
                cellsPresenter.Name = "PART_CellsPresenter";
                nameScope?.Register("PART_CellsPresenter", cellsPresenter);
                DataGridFrozenGrid.SetIsFrozen(cellsPresenter, true);
                cellsPresenter.EndInit();

                var detailsPresenter = new DataGridDetailsPresenter();
                detailsPresenter.BeginInit();
                rootGrid.Children.Add(detailsPresenter);
                // Row 1, column 1 puts details under the cells only, not under the header column.
                Grid.SetRow(detailsPresenter, 1);
                Grid.SetColumn(detailsPresenter, 1);
                detailsPresenter.Name = "PART_DetailsPresenter";
                nameScope?.Register("PART_DetailsPresenter", detailsPresenter);
                detailsPresenter.EndInit();

                var bottomGridLine = new Rectangle();
                bottomGridLine.BeginInit();
                rootGrid.Children.Add(bottomGridLine);
                Grid.SetRow(bottomGridLine, 2);
                Grid.SetColumn(bottomGridLine, 1);
                bottomGridLine.Name = "PART_BottomGridLine";
                nameScope?.Register("PART_BottomGridLine", bottomGridLine);
                bottomGridLine.HorizontalAlignment = HorizontalAlignment.Stretch;
                // Because row 2 is Auto, this 1-unit height sets that row's height, and Stretch
                // spans the full width of column 1.
                bottomGridLine.Height = 1d;
                bottomGridLine.Fill = Brush.Parse("Black");
                bottomGridLine.EndInit();

                // The grid is closed only after every child has ended its own initialisation.
                rootGrid.EndInit();
                border.EndInit();
                return border;
            }
        }

        private class XamlClosure_259
        {
            /// <summary>
            /// Returns the header Grid itself; only the sort icon and separator are registered by
            /// name.
            /// </summary>
            public static object Build(IServiceProvider prov)
            {
                var nameScope = prov?.GetService(typeof(INameScope)) as INameScope;

                var headerGrid = new Grid();
                headerGrid.BeginInit();
                headerGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
                // The outer grid paints the header background; its column 1 holds only the
                // separator.
                headerGrid.Background = Brush.Parse("#4295D3");

                var contentGrid = new Grid();
                contentGrid.BeginInit();
                headerGrid.Children.Add(contentGrid);
                contentGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
                // Each TemplateBinding reads from the templated parent, so the parent's content
                // alignments and Padding become this inner grid's alignment and margin; the one
                // binding variable is reassigned for each.
                IBinding binding = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty);
                contentGrid.Bind(Layoutable.HorizontalAlignmentProperty, binding);
                binding = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty);
                contentGrid.Bind(Layoutable.VerticalAlignmentProperty, binding);
                binding = new TemplateBinding(TemplatedControl.PaddingProperty);
                contentGrid.Bind(Layoutable.MarginProperty, binding);

                var contentPresenter = new ContentPresenter();
                contentPresenter.BeginInit();
                contentGrid.Children.Add(contentPresenter);
                binding = new TemplateBinding(ContentControl.ContentProperty);
                // Shows whatever Content the templated parent holds, in column 0 of the inner
                // grid.
                contentPresenter.Bind(ContentPresenter.ContentProperty, binding);
                contentPresenter.EndInit();

                var sortIcon = new Path();
                sortIcon.BeginInit();
                contentGrid.Children.Add(sortIcon);
                sortIcon.Name = "SortIcon";
                nameScope?.Register("SortIcon", sortIcon);
                Grid.SetColumn(sortIcon, 1);
                sortIcon.Fill = Brush.Parse("#FF444444");
                sortIcon.HorizontalAlignment = HorizontalAlignment.Left;
                sortIcon.VerticalAlignment = VerticalAlignment.Center;
                // The triangle path runs from x -5.215 to 5.215 and y 0 to 6.099, apex at the top.
                // Uniform stretch to width 8 scales it by 8/10.43, giving a height of about 4.68.
                sortIcon.Stretch = Stretch.Uniform;
                sortIcon.Width = 8d;
                sortIcon.Margin = new Thickness(4d, 0d, 0d, 0d);
                sortIcon.Data = Geometry.Parse("F1 M -5.215,6.099L 5.215,6.099L 0,0L -5.215,6.099 Z ");
                sortIcon.EndInit();

                contentGrid.EndInit();

                var verticalSeparator = new Rectangle();
                verticalSeparator.BeginInit();
                headerGrid.Children.Add(verticalSeparator);
                verticalSeparator.Name = "VerticalSeparator";
                nameScope?.Register("VerticalSeparator", verticalSeparator);
                Grid.SetColumn(verticalSeparator, 1);
                // A 1-unit white strip in the outer Auto column, so that column is 1 unit wide.
                verticalSeparator.Width = 1d;
                verticalSeparator.VerticalAlignment = VerticalAlignment.Stretch;
                verticalSeparator.Fill = Brush.Parse("White");
                verticalSeparator.IsVisible = true;
                verticalSeparator.EndInit();

                headerGrid.EndInit();
                return headerGrid;
            }
        }
    }
}
