/*
 * Builds the element trees for the templates in the ColoredStyle1 styles resource: a data grid
 * row, two column-header variants and a narrow filled bar. Each Build first calls
 * CreateColoredStyle1Context for a context tied to the resource URI and, when available, the root
 * Styles object. It then creates the elements, sets grid placement and looks, and returns the root
 * as object. Named parts go into the context's name scope so the templated control can find them
 * by name. Each call builds a new tree, and no state is shared between calls beyond what the
 * provider supplies.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    internal partial class XamlIlPopulateTrampoline
    {
        /// <summary>
        /// Every Build calls this for a new context. RootObject is assigned only when prov is
        /// non-null and returns an IRootObjectProvider. In any other case it stays unset. If the
        /// root object is not a Styles, the cast throws InvalidCastException.
        /// </summary>
        private static XamlIlContext.Context<Styles> CreateColoredStyle1Context(IServiceProvider prov)
        {
            XamlIlContext.Context<Styles> ctx = new XamlIlContext.Context<Styles>(prov, new object[] { arr.Singleton }, "avares://ArmCross/Styles/ColoredStyles/ColoredStyle1.xaml");
            if (prov?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootProvider)
            {
                ctx.RootObject = (Styles)rootProvider.RootObject;
            }
            return ctx;
        }

        /// <summary>
        /// Builds a row template: a Border holding a grid with three rows and two columns. The row
        /// header sits in column 0, and cells, details and the bottom line sit in column 1.
        /// </summary>
        private class XamlClosure_237
        {
            public static object Build(IServiceProvider prov)
            {
                XamlIlContext.Context<Styles> ctx = CreateColoredStyle1Context(prov);

                Border border = new Border();

                // Each PART_ name is registered in the name scope so the control can look the part
                // up. A renamed part would no longer be found under its old name.
                DataGridFrozenGrid root = new DataGridFrozenGrid { Name = "PART_Root" };
                border.Child = root;
                ctx.AvaloniaNameScope.Register("PART_Root", root);
                // Rows 1 and 2 are Auto, so they take only the height of the details and the
                // 1-unit line. Row 0, the star row, gets the rest. For example, 30 units available
                // with 6 units of details leaves 30 − 6 − 1 = 23 for the cells.
                root.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                };
                root.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                };

                Rectangle backgroundRectangle = new Rectangle { Name = "BackgroundRectangle" };
                root.Children.Add(backgroundRectangle);
                ctx.AvaloniaNameScope.Register("BackgroundRectangle", backgroundRectangle);
                // Spanning rows 0–1 and both columns puts the background behind the header, cells
                // and details, but not behind the bottom line's row.
                Grid.SetRowSpan(backgroundRectangle, 2);
                Grid.SetColumnSpan(backgroundRectangle, 2);

                DataGridRowHeader rowHeader = new DataGridRowHeader();
                root.Children.Add(rowHeader);
                // The header stays in column 0, the default, and covers all three rows, so it runs
                // the full height of the row.
                Grid.SetRowSpan(rowHeader, 3);
                rowHeader.Name = "PART_RowHeader";
                ctx.AvaloniaNameScope.Register("PART_RowHeader", rowHeader);
                // The frozen flag is set on the header and the cells presenter but not on the
                // details presenter.
                DataGridFrozenGrid.SetIsFrozen(rowHeader, true);

                DataGridCellsPresenter cellsPresenter = new DataGridCellsPresenter();
                root.Children.Add(cellsPresenter);
                Grid.SetColumn(cellsPresenter, 1);
                cellsPresenter.Name = "PART_CellsPresenter";
                ctx.AvaloniaNameScope.Register("PART_CellsPresenter", cellsPresenter);
                DataGridFrozenGrid.SetIsFrozen(cellsPresenter, true);

                // Row 1 is Auto, so empty details take no height and the star row keeps the space.
                DataGridDetailsPresenter detailsPresenter = new DataGridDetailsPresenter();
                root.Children.Add(detailsPresenter);
                Grid.SetRow(detailsPresenter, 1);
                Grid.SetColumn(detailsPresenter, 1);
                detailsPresenter.Name = "PART_DetailsPresenter";
                ctx.AvaloniaNameScope.Register("PART_DetailsPresenter", detailsPresenter);

                // Placed in row 2, column 1, the line stretches only across the cells column and
                // never under the row header.
                Rectangle bottomGridLine = new Rectangle();
                root.Children.Add(bottomGridLine);
                Grid.SetRow(bottomGridLine, 2);
                Grid.SetColumn(bottomGridLine, 1);
                bottomGridLine.Name = "PART_BottomGridLine";
                ctx.AvaloniaNameScope.Register("PART_BottomGridLine", bottomGridLine);
                bottomGridLine.HorizontalAlignment = HorizontalAlignment.Stretch;
                bottomGridLine.Height = 1;
                bottomGridLine.Fill = Brush.Parse("Black");

                return border;
            }
        }

        /// <summary>
        /// Header template with a fixed background colour. The inner grid's placement and margin
        /// come from the templated control through TemplateBindings.
        /// </summary>
        private class XamlClosure_238
        {
            public static object Build(IServiceProvider prov)
            {
                XamlIlContext.Context<Styles> ctx = CreateColoredStyle1Context(prov);

                Grid header = new Grid();
                header.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };
                header.Background = Brush.Parse("#4295D3");

                Grid contentGrid = new Grid();
                header.Children.Add(contentGrid);
                contentGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };
                // These bindings target the inner grid rather than the presenter, so the content
                // and the sort icon align and pad together.
                AvaloniaObjectExtensions.Bind(contentGrid, Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                AvaloniaObjectExtensions.Bind(contentGrid, Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                AvaloniaObjectExtensions.Bind(contentGrid, Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                ContentPresenter contentPresenter = new ContentPresenter();
                contentGrid.Children.Add(contentPresenter);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

                // The sort icon sits in the inner grid's Auto column, just right of the content.
                Path sortIcon = new Path();
                contentGrid.Children.Add(sortIcon);
                sortIcon.Name = "SortIcon";
                ctx.AvaloniaNameScope.Register("SortIcon", sortIcon);
                Grid.SetColumn(sortIcon, 1);
                sortIcon.Fill = Brush.Parse("#FF444444");
                sortIcon.HorizontalAlignment = HorizontalAlignment.Left;
                sortIcon.VerticalAlignment = VerticalAlignment.Center;
                // With Uniform stretch and Width 8, the path scales to fit while keeping its
                // shape. Its bounds are about 10.43 by 6.099, so the scale is 8 / 10.43 ≈ 0.767
                // and it draws about 4.68 high.
                sortIcon.Stretch = Stretch.Uniform;
                sortIcon.Width = 8;
                sortIcon.Margin = new Thickness(4, 0, 0, 0);
                sortIcon.Data = Geometry.Parse("F1 M -5.215,6.099L 5.215,6.099L 0,0L -5.215,6.099 Z ");

                // The separator is in the outer grid's Auto column, so it is 1 unit wide, runs the
                // full header height and sits outside the padded content area.
                Rectangle verticalSeparator = new Rectangle();
                header.Children.Add(verticalSeparator);
                verticalSeparator.Name = "VerticalSeparator";
                ctx.AvaloniaNameScope.Register("VerticalSeparator", verticalSeparator);
                Grid.SetColumn(verticalSeparator, 1);
                verticalSeparator.Width = 1;
                verticalSeparator.VerticalAlignment = VerticalAlignment.Stretch;
                verticalSeparator.Fill = Brush.Parse("White");
                verticalSeparator.IsVisible = true;

                return header;
            }
        }

        /// <summary>
        /// Header variant that takes its background, foreground, padding, content template and
        /// alignment from the templated control rather than fixing them.
        /// </summary>
        private class XamlClosure_239
        {
            public static object Build(IServiceProvider prov)
            {
                XamlIlContext.Context<Styles> ctx = CreateColoredStyle1Context(prov);

                Grid header = new Grid();
                header.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };
                // The background is bound on the outer grid, so it fills behind both the content
                // and the grid line column.
                AvaloniaObjectExtensions.Bind(header, Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

                ContentPresenter contentPresenter = new ContentPresenter();
                header.Children.Add(contentPresenter);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                AvaloniaObjectExtensions.Bind(contentPresenter, Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                // Foreground is set on the presenter, so text in the content that inherits
                // Foreground follows the control's value.
                AvaloniaObjectExtensions.Bind(contentPresenter, TextBlock.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                AvaloniaObjectExtensions.Bind(contentPresenter, Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                AvaloniaObjectExtensions.Bind(contentPresenter, Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

                // The right grid line occupies the Auto column and is 1 unit wide. No Fill is
                // assigned in this builder.
                Rectangle rightGridLine = new Rectangle();
                header.Children.Add(rightGridLine);
                rightGridLine.Name = "PART_RightGridLine";
                ctx.AvaloniaNameScope.Register("PART_RightGridLine", rightGridLine);
                Grid.SetColumn(rightGridLine, 1);
                rightGridLine.VerticalAlignment = VerticalAlignment.Stretch;
                rightGridLine.Width = 1;

                return header;
            }
        }

        /// <summary>
        /// Builds a plain rectangle 2 units wide with a fixed fill. Nothing is named, so the
        /// context from the call below is not kept.
        /// </summary>
        private class XamlClosure_240
        {
            public static object Build(IServiceProvider prov)
            {
                CreateColoredStyle1Context(prov);

                Rectangle rectangle = new Rectangle();
                rectangle.Fill = Brush.Parse("#FF3F4346");
                rectangle.Width = 2;
                return rectangle;
            }
        }
    }
}
