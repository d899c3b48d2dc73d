/*
 * Builds two Avalonia visual trees in code for the ColoredStyle3 style resource, along with the
 * prefix-to-namespace table used while those trees are built. The nested class art builds one
 * shared instance in its static constructor, and each Build method passes that instance to a fresh
 * context together with the caller's service provider and the resource address. XamlClosure_251
 * builds a Border around a DataGridFrozenGrid that holds a row header, cells, details and a
 * bottom-line part. XamlClosure_252 builds a Grid holding a content presenter, a sort arrow and a
 * vertical separator, with several values template-bound to the templated parent. Every element
 * follows the same order: BeginInit, attach to its parent, optionally push it as the context
 * parent, set properties and register its name, pop, then EndInit.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Animators;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ArmCross.Utils.CustomControls.VerticalTrackBar;
namespace CompiledAvaloniaXaml
{
    internal partial class arp
    {
        public partial class art : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// The static constructor runs once, before art is first used, so Singleton is built
            /// once and both Build methods share that one prefix table instead of rebuilding the
            /// dictionary on every call.
            /// </summary>
            static art()
            {
                Singleton = new art();
            }

            /// <summary>
            /// Each call fills a new dictionary from fixed strings, so every instance holds equal
            /// content; the constructor is public, but the Build methods here read only Singleton.
            /// </summary>
            public art()
            {
                var namespaces0 = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>>();
                // The dictionary is stored before its lists are filled; because the lists are
                // reference objects added by reference, the entries added below are still visible
                // through _services.
                _services = namespaces0;
                var namespace0 = new global::System.Collections.Generic.List<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>();
                // The empty-string key stands for the default, unprefixed XML namespace, so this
                // long list covers element names written without a prefix.
                namespaces0.Add("", namespace0);
                // Avalonia.Animation is listed here for the Avalonia.Animation assembly and again
                // further down for Avalonia.Visuals; each entry is a namespace and assembly pair,
                // so the same namespace may appear once per assembly that contributes types to it.
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation", ClrAssemblyName = "Avalonia.Animation" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation.Easings", ClrAssemblyName = "Avalonia.Animation" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation.Animators", ClrAssemblyName = "Avalonia.Animation" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Data.Converters", ClrAssemblyName = "Avalonia.Base" });
                // Avalonia.Controls occurs three times in this list, paired with the DataGrid,
                // Controls and Styling assemblies; removing one pair drops only the types that
                // live in that assembly.
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls", ClrAssemblyName = "Avalonia.Controls.DataGrid" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Collections", ClrAssemblyName = "Avalonia.Controls.DataGrid" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Primitives", ClrAssemblyName = "Avalonia.Controls.DataGrid" });
                // The root Avalonia namespace is also paired twice, here with Avalonia.Controls
                // and later with Avalonia.Visuals.
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Embedding", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Presenters", ClrAssemblyName = "Avalonia.Controls" });
                // Avalonia.Controls.Primitives is listed for Avalonia.Controls as well as for the
                // DataGrid assembly above, which is where DataGridFrozenGrid and the other row
                // parts built below come from.
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Primitives", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Shapes", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Templates", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Notifications", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Chrome", ClrAssemblyName = "Avalonia.Controls" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Input", ClrAssemblyName = "Avalonia.Input" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Input.GestureRecognizers", ClrAssemblyName = "Avalonia.Input" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Layout", ClrAssemblyName = "Avalonia.Layout" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Data", ClrAssemblyName = "Avalonia.Markup" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Data", ClrAssemblyName = "Avalonia.Markup" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Xaml.MarkupExtensions", ClrAssemblyName = "Avalonia.Markup.Xaml" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Xaml.Styling", ClrAssemblyName = "Avalonia.Markup.Xaml" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Xaml.Templates", ClrAssemblyName = "Avalonia.Markup.Xaml" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls", ClrAssemblyName = "Avalonia.Styling" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.LogicalTree", ClrAssemblyName = "Avalonia.Styling" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Styling", ClrAssemblyName = "Avalonia.Styling" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Themes.Fluent", ClrAssemblyName = "Avalonia.Themes.Fluent" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation", ClrAssemblyName = "Avalonia.Visuals" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Media", ClrAssemblyName = "Avalonia.Visuals" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Media.Imaging", ClrAssemblyName = "Avalonia.Visuals" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Media.Transformation", ClrAssemblyName = "Avalonia.Visuals" });
                namespace0.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia", ClrAssemblyName = "Avalonia.Visuals" });
                var namespace1 = new global::System.Collections.Generic.List<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>();
                // The x prefix gets an empty list, so no CLR namespace entries are recorded for it
                // in this table.
                namespaces0.Add("x", namespace1);
                var namespace2 = new global::System.Collections.Generic.List<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>();
                // The trackbar prefix maps to a single namespace in the ArmCross assembly, the
                // only entry outside the Avalonia assemblies; if that namespace or assembly is
                // renamed, both strings on the next line must change with it.
                namespaces0.Add("trackbar", namespace2);
                namespace2.Add(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "ArmCross.Utils.CustomControls.VerticalTrackBar", ClrAssemblyName = "ArmCross" });
            }
        }

        /// <summary>
        /// Builds a Border whose single child is a three-row, two-column frozen grid of named
        /// parts: a background rectangle, row header, cells presenter, details presenter and a
        /// one-unit bottom line.
        /// </summary>
        private class XamlClosure_251
        {
            /// <summary>
            /// Returns the finished Border typed as object, so callers must cast it; prov may be
            /// null, in which case no root object is attached.
            /// </summary>
            public static object Build(global::System.IServiceProvider prov)
            {
                // The context receives the service provider, the art singleton as its only extra
                // object and the resource address of the style file; it is typed to Styles, which
                // is the type the root object must have.
                var ctx = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(prov, new object[] {arp.art.Singleton}, "avares://ArmCross/Styles/ColoredStyles/ColoredStyle3.xaml");
                // With a null prov the null-conditional call yields null, the if is skipped and
                // RootObject stays unset while building still goes on.
                var srv = prov?.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                if (srv != null)
                    ctx.RootObject = (global::Avalonia.Styling.Styles)((global::Avalonia.Markup.Xaml.IRootObjectProvider)srv).RootObject;
                // IntermediateRoot is set before any child is made, so the context exposes the
                // tree's root during the whole build.
                ctx.IntermediateRoot = new global::Avalonia.Controls.Border();
                var root = (global::Avalonia.Controls.Border)ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                // Three parents are pushed in this method (root, frozenGrid, bottomGridLine) and
                // three are popped in reverse order; an unmatched push would leave a wrong parent
                // on the context's stack.
                ctx.PushParent(root);

                // BeginInit on the grid comes before it is attached and its EndInit comes only
                // after all five children are added, so its initialization spans the whole
                // subtree.
                var frozenGrid = new global::Avalonia.Controls.Primitives.DataGridFrozenGrid();
                ((global::System.ComponentModel.ISupportInitialize)frozenGrid).BeginInit();
                root.Child = frozenGrid;
                ctx.PushParent(frozenGrid);
                frozenGrid.Name = "PART_Root";
                // Setting Name alone does not make the grid findable; registering it in the
                // context's name scope is what lets a lookup by "PART_Root" return this instance,
                // and each named part below repeats both steps.
                ctx.AvaloniaNameScope.Register("PART_Root", frozenGrid);

                // Rows are Star, Auto, Auto; for example, with 30 units of height, empty details
                // and the 1-unit bottom line, rows 1 and 2 take 0 and 1 and row 0 gets the
                // remaining 29.
                var rowDefinitions = new global::Avalonia.Controls.RowDefinitions();
                rowDefinitions.Capacity = 3;
                rowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)));
                rowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
                rowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
                frozenGrid.RowDefinitions = rowDefinitions;

                // Columns are Auto then Star: column 0 is sized by the row header, and column 1,
                // which takes the remaining width, holds the cells, details and bottom line.
                var columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
                columnDefinitions.Capacity = 2;
                columnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
                columnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)));
                frozenGrid.ColumnDefinitions = columnDefinitions;

                var backgroundRectangle = new global::Avalonia.Controls.Shapes.Rectangle();
                ((global::System.ComponentModel.ISupportInitialize)backgroundRectangle).BeginInit();
                // The background rectangle is the first child added, so later children with the
                // same z-index are drawn over it.
                frozenGrid.Children.Add(backgroundRectangle);
                backgroundRectangle.Name = "BackgroundRectangle";
                ctx.AvaloniaNameScope.Register("BackgroundRectangle", backgroundRectangle);
                // Spanning rows 0 and 1 and both columns puts the background under the header,
                // cells and details but not under row 2, where the bottom line sits.
                global::Avalonia.Controls.Grid.SetRowSpan(backgroundRectangle, 2);
                global::Avalonia.Controls.Grid.SetColumnSpan(backgroundRectangle, 2);
                ((global::System.ComponentModel.ISupportInitialize)backgroundRectangle).EndInit();

                var rowHeader = new global::Avalonia.Controls.Primitives.DataGridRowHeader();
                ((global::System.ComponentModel.ISupportInitialize)rowHeader).BeginInit();
                frozenGrid.Children.Add(rowHeader);
                // No column is set, so the header stays in column 0 and spans all three rows down
                // the left edge.
                global::Avalonia.Controls.Grid.SetRowSpan(rowHeader, 3);
                rowHeader.Name = "PART_RowHeader";
                ctx.AvaloniaNameScope.Register("PART_RowHeader", rowHeader);
                // Only the row header and the cells presenter get the frozen flag set to true; the
                // details presenter and bottom line keep the default.
                global::Avalonia.Controls.Primitives.DataGridFrozenGrid.SetIsFrozen(rowHeader, true);
                ((global::System.ComponentModel.ISupportInitialize)rowHeader).EndInit();

                var cellsPresenter = new global::Avalonia.Controls.Primitives.DataGridCellsPresenter();
                ((global::System.ComponentModel.ISupportInitialize)cellsPresenter).BeginInit();
                frozenGrid.Children.Add(cellsPresenter);
                // No row is set, so the cells presenter sits in row 0, the Star row, and fills
                // whatever height the two Auto rows leave.
                global::Avalonia.Controls.Grid.SetColumn(cellsPresenter, 1);
                cellsPresenter.Name = "PART_CellsPresenter";
                ctx.AvaloniaNameScope.Register("PART_CellsPresenter", cellsPresenter);
                global::Avalonia.Controls.Primitives.DataGridFrozenGrid.SetIsFrozen(cellsPresenter, true);
                ((global::System.ComponentModel.ISupportInitialize)cellsPresenter).EndInit();

                var detailsPresenter = new global::Avalonia.Controls.Primitives.DataGridDetailsPresenter();
                ((global::System.ComponentModel.ISupportInitialize)detailsPresenter).BeginInit();
                frozenGrid.Children.Add(detailsPresenter);
                // Row 1 is Auto, so the details presenter's desired height sets that row's height,
                // and it is zero when the presenter wants no space.
                global::Avalonia.Controls.Grid.SetRow(detailsPresenter, 1);
                global::Avalonia.Controls.Grid.SetColumn(detailsPresenter, 1);
                detailsPresenter.Name = "PART_DetailsPresenter";
                ctx.AvaloniaNameScope.Register("PART_DetailsPresenter", detailsPresenter);
                ((global::System.ComponentModel.ISupportInitialize)detailsPresenter).EndInit();

                var bottomGridLine = new global::Avalonia.Controls.Shapes.Rectangle();
                ((global::System.ComponentModel.ISupportInitialize)bottomGridLine).BeginInit();
                frozenGrid.Children.Add(bottomGridLine);
                // This is the only leaf child pushed as the context parent; it stays pushed while
                // its Fill is converted with ctx as the descriptor context, then is popped before
                // EndInit.
                ctx.PushParent(bottomGridLine);
                global::Avalonia.Controls.Grid.SetRow(bottomGridLine, 2);
                global::Avalonia.Controls.Grid.SetColumn(bottomGridLine, 1);
                bottomGridLine.Name = "PART_BottomGridLine";
                ctx.AvaloniaNameScope.Register("PART_BottomGridLine", bottomGridLine);
                bottomGridLine.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                // A fixed height of 1 with horizontal stretch makes the Auto row 2 exactly one
                // unit tall and the line as wide as column 1.
                bottomGridLine.Height = 1d;
                // BrushConverter parses the color name with the invariant culture, so the result
                // does not depend on the user's locale; the returned object is cast to IBrush.
                bottomGridLine.Fill = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom((global::System.ComponentModel.ITypeDescriptorContext)ctx, global::System.Globalization.CultureInfo.InvariantCulture, "Black");
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)bottomGridLine).EndInit();

                // frozenGrid is popped and ended only after all of its children are complete,
                // matching the push order in reverse.
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)frozenGrid).EndInit();
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                // The Border is returned with its name scope entries already registered on the
                // context for PART_Root and the other parts.
                return root;
            }
        }

        /// <summary>
        /// Builds a Grid with a content area and a one-unit separator, where the content area holds
        /// a presenter bound to the templated parent's Content and a small triangular sort icon.
        /// </summary>
        private class XamlClosure_252
        {
            /// <summary>
            /// Follows the same context, root-object and init steps as XamlClosure_251.Build and
            /// returns the root Grid typed as object.
            /// </summary>
            public static object Build(global::System.IServiceProvider prov)
            {
                var ctx = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(prov, new object[] {arp.art.Singleton}, "avares://ArmCross/Styles/ColoredStyles/ColoredStyle3.xaml");
                var srv = prov?.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                if (srv != null)
                    ctx.RootObject = (global::Avalonia.Styling.Styles)((global::Avalonia.Markup.Xaml.IRootObjectProvider)srv).RootObject;
                // The root Grid is created and stored as IntermediateRoot before any of its
                // children exist.
                ctx.IntermediateRoot = new global::Avalonia.Controls.Grid();
                var root = (global::Avalonia.Controls.Grid)ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                ctx.PushParent(root);

                // Root columns are Star then Auto; for example, at width 100 the Auto column takes
                // the separator's 1 unit and the content grid in column 0 gets 99.
                var rootColumns = new global::Avalonia.Controls.ColumnDefinitions();
                rootColumns.Capacity = 2;
                rootColumns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)));
                rootColumns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
                root.ColumnDefinitions = rootColumns;
                // The background comes from a hex color string parsed by BrushConverter with the
                // invariant culture.
                root.Background = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom((global::System.ComponentModel.ITypeDescriptorContext)ctx, global::System.Globalization.CultureInfo.InvariantCulture, "#4295D3");

                // No column is set on contentGrid, so it stays in root column 0, the Star column.
                var contentGrid = new global::Avalonia.Controls.Grid();
                ((global::System.ComponentModel.ISupportInitialize)contentGrid).BeginInit();
                root.Children.Add(contentGrid);
                ctx.PushParent(contentGrid);

                // Inner columns are Star then Auto, and the Auto column is sized by the sort icon:
                // an 8-unit width plus a 4-unit left margin gives 12, leaving the rest to the
                // content presenter.
                var contentColumns = new global::Avalonia.Controls.ColumnDefinitions();
                contentColumns.Capacity = 2;
                contentColumns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)));
                contentColumns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
                contentGrid.ColumnDefinitions = contentColumns;

                // Each TemplateBinding reads a property of the templated parent, so the content
                // grid takes its horizontal and vertical alignment from the parent's
                // content-alignment properties.
                global::Avalonia.Data.IBinding binding = new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty).ProvideValue();
                // The binding variable is reused, but each Bind call receives the current binding
                // before it is reassigned, so each target gets its own source property.
                global::Avalonia.AvaloniaObjectExtensions.Bind(contentGrid, global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, binding, null);
                binding = new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty).ProvideValue();
                global::Avalonia.AvaloniaObjectExtensions.Bind(contentGrid, global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, binding, null);
                binding = new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue();
                // The parent's Padding is bound to the content grid's Margin, so the padding
                // insets the content and the sort icon but not the separator in root column 1.
                global::Avalonia.AvaloniaObjectExtensions.Bind(contentGrid, global::Avalonia.Layout.Layoutable.MarginProperty, binding, null);

                var contentPresenter = new global::Avalonia.Controls.Presenters.ContentPresenter();
                ((global::System.ComponentModel.ISupportInitialize)contentPresenter).BeginInit();
                contentGrid.Children.Add(contentPresenter);
                binding = new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue();
                // The presenter keeps the default column 0 of contentGrid and shows whatever the
                // templated parent's Content holds.
                global::Avalonia.AvaloniaObjectExtensions.Bind(contentPresenter, global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, binding, null);
                ((global::System.ComponentModel.ISupportInitialize)contentPresenter).EndInit();

                var sortIcon = new global::Avalonia.Controls.Shapes.Path();
                ((global::System.ComponentModel.ISupportInitialize)sortIcon).BeginInit();
                contentGrid.Children.Add(sortIcon);
                ctx.PushParent(sortIcon);
                // The sort icon is registered by name like the other parts, so it can be found as
                // "SortIcon" through the context's name scope.
                sortIcon.Name = "SortIcon";
                ctx.AvaloniaNameScope.Register("SortIcon", sortIcon);
                global::Avalonia.Controls.Grid.SetColumn(sortIcon, 1);
                sortIcon.Fill = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom((global::System.ComponentModel.ITypeDescriptorContext)ctx, global::System.Globalization.CultureInfo.InvariantCulture, "#FF444444");
                sortIcon.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                sortIcon.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                // Uniform stretch scales the geometry to fit the 8-unit width while keeping its
                // aspect ratio: the path is about 10.43 wide by 6.099 high, so it draws about 8 by
                // 4.68.
                sortIcon.Stretch = global::Avalonia.Media.Stretch.Uniform;
                sortIcon.Width = 8d;
                sortIcon.Margin = new global::Avalonia.Thickness(4d, 0d, 0d, 0d);
                // The path runs from the left base point to the right base point, then to the apex
                // at the origin, and closes; since y grows downward, the apex is above the base
                // and the triangle points up, with F1 selecting the nonzero fill rule.
                sortIcon.Data = global::Avalonia.Media.Geometry.Parse("F1 M -5.215,6.099L 5.215,6.099L 0,0L -5.215,6.099 Z ");
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)sortIcon).EndInit();

                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)contentGrid).EndInit();

                var verticalSeparator = new global::Avalonia.Controls.Shapes.Rectangle();
                ((global::System.ComponentModel.ISupportInitialize)verticalSeparator).BeginInit();
                // The separator is added to the root Grid, not to contentGrid, so the padding
                // margin on the content grid does not move it.
                root.Children.Add(verticalSeparator);
                ctx.PushParent(verticalSeparator);
                verticalSeparator.Name = "VerticalSeparator";
                ctx.AvaloniaNameScope.Register("VerticalSeparator", verticalSeparator);
                // Column 1 of the root is Auto, so the separator's 1-unit width is the whole width
                // of that column.
                global::Avalonia.Controls.Grid.SetColumn(verticalSeparator, 1);
                verticalSeparator.Width = 1d;
                // Vertical stretch with no fixed height makes the separator run the full height of
                // the root Grid.
                verticalSeparator.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch;
                verticalSeparator.Fill = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom((global::System.ComponentModel.ITypeDescriptorContext)ctx, global::System.Globalization.CultureInfo.InvariantCulture, "White");
                // True is already the default for IsVisible, so this line leaves visibility
                // unchanged on a new element.
                verticalSeparator.IsVisible = true;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)verticalSeparator).EndInit();

                // Popping the root here balances the three pushes in this method (root,
                // contentGrid, sortIcon) and the one for the separator, which was popped just
                // above.
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                // The root Grid is returned only after EndInit, so its whole subtree, including
                // both nested grids, has finished initializing.
                return root;
            }
        }
    }
}
