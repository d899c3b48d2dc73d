/*
 * Fills a `Styles` collection with one resource and a fixed sequence of `Style` objects for
 * `DataGrid` parts, tabs, menus, scroll bars, windows and user controls. `Populate` is the only
 * entry point; the caller passes in an existing `Styles` and a service provider, and `Populate`
 * only adds to them. Each style pairs a selector with setters, and several setters swap in a whole
 * control template. Those templates are not built here: each one wraps a closure's `Build` method
 * in a deferred factory that receives the same service provider. Where two styles match the same
 * element with equal weight, the one added later wins, so the order of the `Add` calls matters.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    // Styles\ColoredStyles\ColoredStyle3.xaml
    internal partial class arp
    {
        /// <summary>
        /// Adds only and never clears, so calling it twice on the same `Styles` adds every style
        /// twice and makes the `Resources.Add` call meet a duplicate key.
        /// </summary>
        public static void Populate(IServiceProvider serviceProvider, Styles styles)
        {
            // Stored under the `RowBackground` key in this collection's resources, where any
            // lookup by that key can find it; none of the setters below refer to this key.
            styles.Resources.Add("RowBackground", SolidColorBrush.Parse("White"));

            // Replaces the row header template as a whole; the template content comes from the
            // deferred factory, which runs `XamlClosure_251.Build` with the captured provider when
            // a template is needed.
            styles.Add(new Style(x => x.OfType<DataGridRowHeader>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(XamlClosure_251.Build, serviceProvider) }),
                }
            });

            // Padding (10, 4, 4, 4) gives 10 on the left and 4 on the top, right and bottom, which
            // leaves room before left-aligned header text. Border thickness (1, 0, 1, 0) draws
            // only the left and right edges, so next to each other the headers form 1-pixel
            // dividers with no top or bottom line.
            styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("White")),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(DataGridColumnHeader.SeparatorBrushProperty, Brush.Parse("White")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 4, 4)),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#1E90FF")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 0, 1, 0)),
                    new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("Black")),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(XamlClosure_252.Build, serviceProvider) }),
                }
            });

            // The background is transparent so the row's fill shows through each cell, and stretch
            // alignment lets cell content fill the whole cell.
            styles.Add(new Style(x => x.OfType<DataGridCell>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("Transparent")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(XamlClosure_253.Build, serviceProvider) }),
                }
            });

            // `RowBackground` and `AlternatingRowBackground` are set to the same brush, so even
            // and odd rows look the same. The `Background` set here through the dynamic resource
            // is overridden by the later `DataGrid` style. The border brush and thickness stay
            // dynamic and follow the theme resources when those change.
            styles.Add(new Style(x => x.OfType<DataGrid>())
            {
                Setters =
                {
                    new Setter(DataGrid.RowBackgroundProperty, Brush.Parse("#C9CFAF")),
                    new Setter(DataGrid.AlternatingRowBackgroundProperty, Brush.Parse("#C9CFAF")),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ThemeBackgroundBrush")),
                    new Setter(DataGrid.HeadersVisibilityProperty, DataGridHeadersVisibility.Column),
                    new Setter(DataGrid.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto),
                    new Setter(DataGrid.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto),
                    new Setter(DataGrid.SelectionModeProperty, DataGridSelectionMode.Extended),
                    new Setter(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.All),
                    new Setter(DataGrid.HorizontalGridLinesBrushProperty, Brush.Parse("LightGray")),
                    new Setter(DataGrid.VerticalGridLinesBrushProperty, Brush.Parse("WhiteSmoke")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("ThemeBorderDarkBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new DynamicResourceExtension("ThemeBorderThickness")),
                    new Setter(DataGrid.DropLocationIndicatorTemplateProperty, new Template { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(XamlClosure_254.Build, serviceProvider) }),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(XamlClosure_255.Build, serviceProvider) }),
                }
            });

            // Sets the tab item's own background and a template built by `XamlClosure_256.Build`.
            // The font size is looked up by resource key at runtime rather than fixed here.
            styles.Add(new Style(x => x.OfType<TabItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#1E90FF")),
                    new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("FontSizeLarge")),
                    new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("White")),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 6, 6, 6)),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(XamlClosure_256.Build, serviceProvider) }),
                }
            });

            // Matches only the element of type `ContentPresenter` named `PART_ContentPresenter`
            // inside the template of a tab item in the `:selected` state. If the template has no
            // such named presenter, this style changes nothing.
            styles.Add(new Style(x => x.OfType<TabItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#0768CA")),
                }
            });

            // Uses the same brush value as the rows and the later `DataGrid` style, so the window
            // background blends with the grid.
            styles.Add(new Style(x => x.OfType<Window>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#C9CFAF")),
                }
            });

            // Styles the named `Border` inside the template, not the `TabStripItem` itself. It
            // sets the base background that the `:selected` and `:pointerover` styles below
            // replace.
            styles.Add(new Style(x => x.OfType<TabStripItem>().Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brush.Parse("#E5E4E2")),
                }
            });

            // For a tab strip item that is both selected and under the pointer, this style and the
            // next carry equal weight. The next one is added later, so its background wins, while
            // the border thickness and brush from this one still apply.
            styles.Add(new Style(x => x.OfType<TabStripItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brush.Parse("#0768CA")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.BorderBrushProperty, Brush.Parse("#4e4e4e")),
                }
            });

            // Added after the selected style, so hovering over a selected item shows this
            // background instead of the selected one.
            styles.Add(new Style(x => x.OfType<TabStripItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brush.Parse("#4295D3")),
                }
            });

            // Gives every `UserControl` the same brush value used for windows and the grid.
            styles.Add(new Style(x => x.OfType<UserControl>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#C9CFAF")),
                }
            });

            // Matches the same elements as the earlier `DataGrid` style but is added later, so
            // this fixed brush replaces the `ThemeBackgroundBrush` lookup for `Background`.
            styles.Add(new Style(x => x.OfType<DataGrid>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#C9CFAF")),
                }
            });

            // `Template()` limits the match to `Grid` elements created by a scroll bar's template,
            // not grids placed in the visual tree by other means.
            styles.Add(new Style(x => x.OfType<ScrollBar>().Template().OfType<Grid>())
            {
                Setters =
                {
                    new Setter(Panel.BackgroundProperty, Brush.Parse("#AAB481")),
                }
            });

            // Gives the scroll bar's template repeat buttons the same brush as its grid, so the
            // track and the arrow buttons share one color.
            styles.Add(new Style(x => x.OfType<ScrollBar>().Template().OfType<RepeatButton>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#AAB481")),
                }
            });

            // Sets the menu item's own background; the hover style below targets the `root` border
            // inside its template instead.
            styles.Add(new Style(x => x.OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#E5E4E2")),
                }
            });

            // Applies only if the menu item template contains a `Border` named `root`; other
            // templates ignore it.
            styles.Add(new Style(x => x.OfType<MenuItem>().Class(":pointerover").Template().OfType<Border>().Name("root"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brush.Parse("#4295D3")),
                }
            });

            // Needs the `toolBtn` style class on the button, so plain buttons keep their default
            // presenter background.
            styles.Add(new Style(x => x.OfType<Button>().Class("toolBtn").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("White")),
                }
            });

            // Rows get the same brush as the grid's row background properties, so unselected rows
            // look uniform whichever property a template reads.
            styles.Add(new Style(x => x.OfType<DataGridRow>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#C9CFAF")),
                }
            });

            // Black text on selected rows keeps them readable on the light selection fill set by
            // the next style.
            styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("Black")),
                }
            });

            // Matches the `Rectangle` named `BackgroundRectangle` in the row template; if a row is
            // both selected and under the pointer, the hover fill wins because that style comes
            // later.
            styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
            {
                Setters =
                {
                    new Setter(Shape.FillProperty, Brush.Parse("#b4d5fa")),
                }
            });

            // Gives rows under the pointer their own fill, different from the selection fill.
            styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":pointerover").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
            {
                Setters =
                {
                    new Setter(Shape.FillProperty, Brush.Parse("#c7e1ff")),
                }
            });

            // Also covered by the unqualified `DataGridFrozenGrid` style below with the same
            // value, so it is never the sole source of this background.
            styles.Add(new Style(x => x.OfType<DataGridRow>().Template().OfType<DataGridFrozenGrid>().Name("PART_Root"))
            {
                Setters =
                {
                    new Setter(Panel.BackgroundProperty, Brush.Parse("#C9CFAF")),
                }
            });

            // Matches every `DataGridFrozenGrid`, whether or not it comes from a row template.
            styles.Add(new Style(x => x.OfType<DataGridFrozenGrid>())
            {
                Setters =
                {
                    new Setter(Panel.BackgroundProperty, Brush.Parse("#C9CFAF")),
                }
            });

            // Sets `Background` on the `TabStripItem` itself, while the earlier `PART_LayoutRoot`
            // styles set the inner border, so these do not conflict. Most of the values are
            // dynamic resource lookups and follow theme changes; the margin is fixed at zero on
            // all sides.
            styles.Add(new Style(x => x.OfType<TabStripItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("TabItemHeaderFontSize")),
                    new Setter(TemplatedControl.FontWeightProperty, new DynamicResourceExtension("TabItemHeaderThemeFontWeight")),
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#8388AA")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TabItemHeaderForegroundUnselected")),
                    new Setter(TemplatedControl.PaddingProperty, new DynamicResourceExtension("TabItemHeaderMargin")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MinHeightProperty, new DynamicResourceExtension("TabStripItemMinHeight")),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(XamlClosure_257.Build, serviceProvider) }),
                }
            });

            // Rounds all four corners by 2. It only applies if the template built for tab strip
            // items contains a `Border` named `PART_SelectedPipe`.
            styles.Add(new Style(x => x.OfType<TabStripItem>().Template().OfType<Border>().Name("PART_SelectedPipe"))
            {
                Setters =
                {
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(2, 2, 2, 2)),
                }
            });
        }
    }
}
