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
    internal partial class CompiledXamlTemplates
    {
        private class DataGridRowTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope ?? new NameScope();

                var root = new Border();

                var rowRoot = new DataGridFrozenGrid
                {
                    Name = "PART_Root",
                    RowDefinitions = new RowDefinitions("*,Auto,Auto"),
                    ColumnDefinitions = new ColumnDefinitions("Auto,*")
                };
                root.Child = rowRoot;
                nameScope.Register("PART_Root", rowRoot);

                var backgroundRectangle = new Rectangle
                {
                    Name = "BackgroundRectangle"
                };
                rowRoot.Children.Add(backgroundRectangle);
                nameScope.Register("BackgroundRectangle", backgroundRectangle);
                Grid.SetRowSpan(backgroundRectangle, 2);
                Grid.SetColumnSpan(backgroundRectangle, 2);

                var rowHeader = new DataGridRowHeader();
                rowRoot.Children.Add(rowHeader);
                Grid.SetRowSpan(rowHeader, 3);
                rowHeader.Name = "PART_RowHeader";
                nameScope.Register("PART_RowHeader", rowHeader);
                DataGridFrozenGrid.SetIsFrozen(rowHeader, true);

                var cellsPresenter = new DataGridCellsPresenter();
                rowRoot.Children.Add(cellsPresenter);
                Grid.SetColumn(cellsPresenter, 1);
                cellsPresenter.Name = "PART_CellsPresenter";
                nameScope.Register("PART_CellsPresenter", cellsPresenter);
                DataGridFrozenGrid.SetIsFrozen(cellsPresenter, true);

                var detailsPresenter = new DataGridDetailsPresenter();
                rowRoot.Children.Add(detailsPresenter);
                Grid.SetRow(detailsPresenter, 1);
                Grid.SetColumn(detailsPresenter, 1);
                detailsPresenter.Name = "PART_DetailsPresenter";
                nameScope.Register("PART_DetailsPresenter", detailsPresenter);

                var bottomGridLine = new Rectangle();
                rowRoot.Children.Add(bottomGridLine);
                Grid.SetRow(bottomGridLine, 2);
                Grid.SetColumn(bottomGridLine, 1);
                bottomGridLine.Name = "PART_BottomGridLine";
                nameScope.Register("PART_BottomGridLine", bottomGridLine);
                bottomGridLine.HorizontalAlignment = HorizontalAlignment.Stretch;
                bottomGridLine.Height = 1;
                bottomGridLine.Fill = Brush.Parse("Black");

                return root;
            }
        }

        private class DataGridColumnHeaderTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope ?? new NameScope();

                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Background = Brush.Parse("#4295D3")
                };

                var contentGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                root.Children.Add(contentGrid);
                contentGrid.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                contentGrid.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                contentGrid.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                var contentPresenter = new ContentPresenter();
                contentGrid.Children.Add(contentPresenter);
                contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

                var sortIcon = new Path
                {
                    Name = "SortIcon"
                };
                contentGrid.Children.Add(sortIcon);
                nameScope.Register("SortIcon", sortIcon);
                Grid.SetColumn(sortIcon, 1);
                sortIcon.Fill = Brush.Parse("#FF444444");
                sortIcon.HorizontalAlignment = HorizontalAlignment.Left;
                sortIcon.VerticalAlignment = VerticalAlignment.Center;
                sortIcon.Stretch = Stretch.Uniform;
                sortIcon.Width = 8;
                sortIcon.Margin = new Thickness(4, 0, 0, 0);
                sortIcon.Data = Geometry.Parse("F1 M -5.215,6.099L 5.215,6.099L 0,0L -5.215,6.099 Z ");

                var verticalSeparator = new Rectangle
                {
                    Name = "VerticalSeparator"
                };
                root.Children.Add(verticalSeparator);
                nameScope.Register("VerticalSeparator", verticalSeparator);
                Grid.SetColumn(verticalSeparator, 1);
                verticalSeparator.Width = 1;
                verticalSeparator.VerticalAlignment = VerticalAlignment.Stretch;
                verticalSeparator.Fill = Brush.Parse("White");
                verticalSeparator.IsVisible = true;

                return root;
            }
        }

        private class DataGridCellTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope ?? new NameScope();

                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                root.Bind(Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

                var contentPresenter = new ContentPresenter();
                root.Children.Add(contentPresenter);
                contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                contentPresenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                contentPresenter.Bind(TextBlock.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                contentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                contentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

                var rightGridLine = new Rectangle
                {
                    Name = "PART_RightGridLine"
                };
                root.Children.Add(rightGridLine);
                nameScope.Register("PART_RightGridLine", rightGridLine);
                Grid.SetColumn(rightGridLine, 1);
                rightGridLine.VerticalAlignment = VerticalAlignment.Stretch;
                rightGridLine.Width = 1;

                return root;
            }
        }

        private class DropLocationIndicatorTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                var root = new Rectangle
                {
                    Fill = Brush.Parse("#FF3F4346"),
                    Width = 2
                };

                return root;
            }
        }
    }
}
