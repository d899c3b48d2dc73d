/*
 * Fills a Styles collection with a theme for the grid, tab, window, menu, scroll bar and button
 * controls. The theme is built in code, one style at a time, through a shared XamlIl context.
 * PopulateColoredStyle1 drives the work: it opens the context on the Styles object and then builds
 * each style with the BeginStyle/EndStyle pair. The setters come from the small helpers below,
 * which make brushes, dynamic-resource bindings and deferred templates. The context's parent stack
 * must stay balanced: every push in a helper is popped before control returns, and the root is
 * popped last, just before the name scope is completed.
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
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal partial class XamlPopulators
    {
        /// <summary>
        /// Builds every style in order and appends each to styles. Order matters because a later
        /// matching style overrides an earlier one's setter for the same property.
        /// </summary>
        public static void PopulateColoredStyle1(IServiceProvider services, Styles styles)
        {
            // The context carries the caller's service provider and a namespace provider, plus a
            // resource URI naming the source of these styles. Nested value providers and templates
            // read their surroundings from it.
            var context = new XamlIlContext.Context<Styles>(services, new object[] { NamespaceInfoProvider.Singleton }, "resm:ArmCross.Styles.ColoredStyles.ColoredStyle1.xaml?assembly=ArmCross");
            // Root and intermediate root both point at styles, so lookups made while building
            // resolve against this collection.
            context.RootObject = styles;
            context.IntermediateRoot = styles;
            // Pushed first so it sits at the bottom of the parent stack; the PopParent near the
            // end of the method removes it.
            context.PushParent(styles);

            // A keyed resource on the collection itself; controls under these styles can look it
            // up as RowBackground.
            styles.Resources.Add("RowBackground", SolidColorBrush.Parse("White"));

            var rowHeader = BeginStyle(context, Selectors.OfType(null, typeof(DataGridRowHeader)));
            // The template is created once here, but its content factory runs later, once per
            // control that gets the template.
            rowHeader.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateControlTemplate(context, XamlClosure_1.Build)));
            EndStyle(context, styles, rowHeader);

            var columnHeader = BeginStyle(context, Selectors.OfType(null, typeof(DataGridColumnHeader)));
            columnHeader.Setters.Add(BrushSetter(TemplatedControl.ForegroundProperty, "White"));
            columnHeader.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold));
            columnHeader.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            columnHeader.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            columnHeader.Setters.Add(BrushSetter(DataGridColumnHeader.SeparatorBrushProperty, "White"));
            columnHeader.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 4, 4)));
            columnHeader.Setters.Add(new Setter(Layoutable.HeightProperty, 30d));
            columnHeader.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#1E90FF"));
            columnHeader.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 0, 1, 0)));
            columnHeader.Setters.Add(BrushSetter(TemplatedControl.BorderBrushProperty, "Black"));
            // The Template setter is added after the visual setters. A control that takes this
            // template then gets its own tree built by the closure.
            columnHeader.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateControlTemplate(context, XamlClosure_2.Build)));
            EndStyle(context, styles, columnHeader);

            var cell = BeginStyle(context, Selectors.OfType(null, typeof(DataGridCell)));
            cell.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "Transparent"));
            cell.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            cell.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
            cell.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateControlTemplate(context, XamlClosure_3.Build)));
            EndStyle(context, styles, cell);

            var grid = BeginStyle(context, Selectors.OfType(null, typeof(DataGrid)));
            // Both row and alternating row get the same brush, so no row striping is visible.
            grid.Setters.Add(BrushSetter(DataGrid.RowBackgroundProperty, "#ADB0C7"));
            grid.Setters.Add(BrushSetter(DataGrid.AlternatingRowBackgroundProperty, "#ADB0C7"));
            // Background is bound by key rather than fixed. The brush is resolved when the
            // DataGrid is styled and follows later changes to ThemeBackgroundBrush.
            grid.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, DynamicResource(context, "ThemeBackgroundBrush")));
            grid.Setters.Add(new Setter(DataGrid.HeadersVisibilityProperty, DataGridHeadersVisibility.Column));
            grid.Setters.Add(new Setter(DataGrid.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
            grid.Setters.Add(new Setter(DataGrid.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
            grid.Setters.Add(new Setter(DataGrid.SelectionModeProperty, DataGridSelectionMode.Extended));
            grid.Setters.Add(new Setter(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.All));
            grid.Setters.Add(BrushSetter(DataGrid.HorizontalGridLinesBrushProperty, "LightGray"));
            grid.Setters.Add(BrushSetter(DataGrid.VerticalGridLinesBrushProperty, "WhiteSmoke"));
            grid.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, DynamicResource(context, "ThemeBorderDarkBrush")));
            grid.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, DynamicResource(context, "ThemeBorderThickness")));
            // The drop indicator uses a plain Template rather than a ControlTemplate;
            // CreateTemplate wraps the same deferred-factory step.
            grid.Setters.Add(new Setter(DataGrid.DropLocationIndicatorTemplateProperty, CreateTemplate(context, XamlClosure_4.Build)));
            grid.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateControlTemplate(context, XamlClosure_5.Build)));
            EndStyle(context, styles, grid);

            var tabItem = BeginStyle(context, Selectors.OfType(null, typeof(TabItem)));
            tabItem.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#1E90FF"));
            // FontSizeLarge is resolved per TabItem at runtime; if no resource has that key, the
            // size is left to the lookup's behaviour.
            tabItem.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, DynamicResource(context, "FontSizeLarge")));
            tabItem.Setters.Add(BrushSetter(TemplatedControl.ForegroundProperty, "White"));
            tabItem.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold));
            tabItem.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            tabItem.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 6, 6, 6)));
            tabItem.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateControlTemplate(context, XamlClosure_6.Build)));
            EndStyle(context, styles, tabItem);

            // The selector is built from the inside out: TabItem, then the :selected pseudo-class,
            // then a step into its template, then ContentPresenter, then the name. It matches only
            // the ContentPresenter named PART_ContentPresenter inside the template of a TabItem
            // that is currently selected.
            var selectedTabContent = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(TabItem)), ":selected")), typeof(ContentPresenter)), "PART_ContentPresenter"));
            selectedTabContent.Setters.Add(BrushSetter(ContentPresenter.BackgroundProperty, "#0768CA"));
            EndStyle(context, styles, selectedTabContent);

            var window = BeginStyle(context, Selectors.OfType(null, typeof(Window)));
            window.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#ADB0C7"));
            EndStyle(context, styles, window);

            // This is the base background for each TabStripItem's PART_LayoutRoot border; the two
            // styles below refine it for the selected and hovered states.
            var tabStripRoot = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.OfType(null, typeof(TabStripItem))), typeof(Border)), "PART_LayoutRoot"));
            tabStripRoot.Setters.Add(BrushSetter(Border.BackgroundProperty, "#E5E4E2"));
            EndStyle(context, styles, tabStripRoot);

            // Adds a border only while the item is selected. The base style above sets no border
            // on PART_LayoutRoot, so unselected items keep whatever their template gives.
            var selectedTabStripRoot = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(TabStripItem)), ":selected")), typeof(Border)), "PART_LayoutRoot"));
            selectedTabStripRoot.Setters.Add(BrushSetter(Border.BackgroundProperty, "#0768CA"));
            selectedTabStripRoot.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            selectedTabStripRoot.Setters.Add(BrushSetter(Border.BorderBrushProperty, "#4e4e4e"));
            EndStyle(context, styles, selectedTabStripRoot);

            // Added after the selected style, so a hovered item that is also selected takes this
            // background. It keeps the selected style's border thickness and brush, since this
            // style sets neither.
            var hoveredTabStripRoot = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(TabStripItem)), ":pointerover")), typeof(Border)), "PART_LayoutRoot"));
            hoveredTabStripRoot.Setters.Add(BrushSetter(Border.BackgroundProperty, "#4295D3"));
            EndStyle(context, styles, hoveredTabStripRoot);

            var userControl = BeginStyle(context, Selectors.OfType(null, typeof(UserControl)));
            userControl.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#ADB0C7"));
            EndStyle(context, styles, userControl);

            // Because this style follows the first DataGrid style, its fixed Background takes
            // precedence over the ThemeBackgroundBrush binding set there.
            var gridBackground = BeginStyle(context, Selectors.OfType(null, typeof(DataGrid)));
            gridBackground.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#ADB0C7"));
            EndStyle(context, styles, gridBackground);

            var gridBackgroundAgain = BeginStyle(context, Selectors.OfType(null, typeof(DataGrid)));
            gridBackgroundAgain.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#ADB0C7"));
            EndStyle(context, styles, gridBackgroundAgain);

            // Matches any Grid inside a ScrollBar's template, not just a named part. Every Grid
            // there gets this background.
            var scrollBarGrid = BeginStyle(context, Selectors.OfType(Selectors.Template(Selectors.OfType(null, typeof(ScrollBar))), typeof(Grid)));
            scrollBarGrid.Setters.Add(BrushSetter(Panel.BackgroundProperty, "#979BB8"));
            EndStyle(context, styles, scrollBarGrid);

            var scrollBarButton = BeginStyle(context, Selectors.OfType(Selectors.Template(Selectors.OfType(null, typeof(ScrollBar))), typeof(RepeatButton)));
            scrollBarButton.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#979BB8"));
            EndStyle(context, styles, scrollBarButton);

            var menuItem = BeginStyle(context, Selectors.OfType(null, typeof(MenuItem)));
            menuItem.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#E5E4E2"));
            EndStyle(context, styles, menuItem);

            // Targets the border named root in the template of a MenuItem under the pointer. A
            // template without a Border named root is left unchanged.
            var hoveredMenuItem = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(MenuItem)), ":pointerover")), typeof(Border)), "root"));
            hoveredMenuItem.Setters.Add(BrushSetter(Border.BackgroundProperty, "#4295D3"));
            EndStyle(context, styles, hoveredMenuItem);

            // toolBtn has no leading colon, so it is a style class set on the Button by its
            // author, not a state pseudo-class. Buttons without that class are not matched.
            var toolButton = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(Button)), "toolBtn")), typeof(ContentPresenter)), "PART_ContentPresenter"));
            toolButton.Setters.Add(BrushSetter(ContentPresenter.BackgroundProperty, "White"));
            EndStyle(context, styles, toolButton);

            var row = BeginStyle(context, Selectors.OfType(null, typeof(DataGridRow)));
            row.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#ADB0C7"));
            EndStyle(context, styles, row);

            // This only changes Foreground. The selected background comes from the next style,
            // which fills the template's BackgroundRectangle instead of setting the row's
            // Background.
            var selectedRow = BeginStyle(context, Selectors.Class(Selectors.OfType(null, typeof(DataGridRow)), ":selected"));
            selectedRow.Setters.Add(BrushSetter(TemplatedControl.ForegroundProperty, "Black"));
            EndStyle(context, styles, selectedRow);

            var selectedRowBackground = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(DataGridRow)), ":selected")), typeof(Rectangle)), "BackgroundRectangle"));
            selectedRowBackground.Setters.Add(BrushSetter(Shape.FillProperty, "#b4d5fa"));
            EndStyle(context, styles, selectedRowBackground);

            // Added after the selected-row style. A selected row under the pointer therefore shows
            // this fill rather than the selected fill.
            var hoveredRowBackground = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(DataGridRow)), ":pointerover")), typeof(Rectangle)), "BackgroundRectangle"));
            hoveredRowBackground.Setters.Add(BrushSetter(Shape.FillProperty, "#c7e1ff"));
            EndStyle(context, styles, hoveredRowBackground);

            // This covers only the PART_Root frozen grid inside a DataGridRow template. The style
            // after it matches every DataGridRow frozen grid wherever it appears.
            var rowRoot = BeginStyle(context, Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.OfType(null, typeof(DataGridRow))), typeof(DataGridFrozenGrid)), "PART_Root"));
            rowRoot.Setters.Add(BrushSetter(Panel.BackgroundProperty, "#ADB0C7"));
            EndStyle(context, styles, rowRoot);

            var frozenGrid = BeginStyle(context, Selectors.OfType(null, typeof(DataGridFrozenGrid)));
            frozenGrid.Setters.Add(BrushSetter(Panel.BackgroundProperty, "#ADB0C7"));
            EndStyle(context, styles, frozenGrid);

            var tabStripItem = BeginStyle(context, Selectors.OfType(null, typeof(TabStripItem)));
            // Font size, weight, foreground, padding and minimum height come from dynamic
            // resources. They follow resource changes, while background and margin are fixed here.
            tabStripItem.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, DynamicResource(context, "TabItemHeaderFontSize")));
            tabStripItem.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, DynamicResource(context, "TabItemHeaderThemeFontWeight")));
            tabStripItem.Setters.Add(BrushSetter(TemplatedControl.BackgroundProperty, "#8388AA"));
            tabStripItem.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource(context, "TabItemHeaderForegroundUnselected")));
            tabStripItem.Setters.Add(new Setter(TemplatedControl.PaddingProperty, DynamicResource(context, "TabItemHeaderMargin")));
            tabStripItem.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)));
            tabStripItem.Setters.Add(new Setter(Layoutable.MinHeightProperty, DynamicResource(context, "TabStripItemMinHeight")));
            tabStripItem.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            tabStripItem.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateControlTemplate(context, XamlClosure_7.Build)));
            EndStyle(context, styles, tabStripItem);

            // Built without BeginStyle, so it is never pushed as a parent. Its single value is a
            // plain CornerRadius, which needs no template or resource lookup while the style is
            // built.
            var selectedPipe = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.OfType(null, typeof(TabStripItem))), typeof(Border)), "PART_SelectedPipe")
            };
            selectedPipe.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(2, 2, 2, 2)));
            styles.Add(selectedPipe);

            // Pops the root pushed at the start; the stack is balanced only if every BeginStyle
            // above was paired with EndStyle.
            context.PopParent();
            // Completes the name scope once all templates and styles are registered, so no further
            // names are added to it.
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Must be paired with EndStyle. The push lets setter values created in between see this
        /// style as their parent.
        /// </summary>
        private static Style BeginStyle(XamlIlContext.Context<Styles> context, Selector selector)
        {
            var style = new Style { Selector = selector };
            context.PushParent(style);
            return style;
        }

        private static void EndStyle(XamlIlContext.Context<Styles> context, Styles styles, Style style)
        {
            // Pops before adding, keeping the stack balanced. The style joins the collection only
            // here, so the order of EndStyle calls fixes precedence.
            context.PopParent();
            styles.Add(style);
        }

        /// <summary>
        /// Brush.Parse accepts both named colours and hex strings such as the ones used above. Each
        /// call creates its own brush instance.
        /// </summary>
        private static Setter BrushSetter(AvaloniaProperty property, string color)
        {
            return new Setter(property, Brush.Parse(color));
        }

        private static object DynamicResource(XamlIlContext.Context<Styles> context, string key)
        {
            // Tells the extension its target is a Setter's Value, so it returns a value suited to
            // a setter rather than one for a control property.
            context.ProvideTargetProperty = XamlIlHelpers.SetterValueProperty();
            var binding = new DynamicResourceExtension(key).ProvideValue(context);
            // Cleared right away so later providers using the same context do not see a stale
            // target property.
            context.ProvideTargetProperty = null;
            return binding;
        }

        private static ControlTemplate CreateControlTemplate(XamlIlContext.Context<Styles> context, Func<IServiceProvider, object> build)
        {
            // The template is pushed as a parent before the factory is created, so the deferred
            // builder captures it as an enclosing object.
            var template = new ControlTemplate();
            context.PushParent(template);
            // The build delegate is not run now. The factory calls it with the captured context
            // each time the template is applied, giving each control a fresh subtree.
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(build, context);
            context.PopParent();
            return template;
        }

        private static Template CreateTemplate(XamlIlContext.Context<Styles> context, Func<IServiceProvider, object> build)
        {
            // Same steps as CreateControlTemplate but with a plain Template, used for the
            // DataGrid's drop location indicator.
            var template = new Template();
            context.PushParent(template);
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<IControl>(build, context);
            context.PopParent();
            return template;
        }
    }
}
