/*
 * Three static Build methods each construct a small Avalonia control tree for a style template and
 * return its root as object. They share one pattern. First, create a XamlIlContext from the
 * incoming service provider. Next, adopt the provider's root Styles object when one is offered,
 * and record the new element as the intermediate root. Then build the elements inside
 * BeginInit/EndInit pairs, wiring most properties to the templated parent through TemplateBinding.
 * DefaultXmlNamespaceProvider maps XML prefixes to lists of CLR namespace and assembly pairs, and
 * exposes that map through XmlNamespaces and a shared static Singleton instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace CompiledAvaloniaXaml
{
    partial class CompiledStyleLoader
    {
        /// <summary>
        /// Builds a two-column Grid. The left column holds a ContentPresenter that shows the
        /// templated control's Content, and the right column holds a 1-unit-wide Rectangle named
        /// PART_RightGridLine.
        /// </summary>
        class HeaderGridWithRightLineBuilder
        {
            /// <summary>
            /// prov may be null, in which case the root-object lookup is skipped and
            /// context.RootObject is left unset. The result is typed object, so callers cast it
            /// back to the control they expect.
            /// </summary>
            public static object Build(IServiceProvider prov)
            {
                // The context carries the service provider, a namespace info provider and the
                // resource URI. It also owns the AvaloniaNameScope used further down to register
                // named parts.
                var context = new XamlIlContext.Context<Styles>(prov, new object[] { EmptyXmlNamespaceInfoProvider.Singleton }, "avares://ArmCross/Styles/DefaultStyle/DefaultStyle.xaml");
                if (prov != null)
                {
                    // The root object is cast straight to Styles, so a provider whose root object
                    // is something else throws InvalidCastException here instead of being ignored.
                    var rootProvider = prov.GetService(typeof(IRootObjectProvider));
                    if (rootProvider != null)
                        context.RootObject = (Styles)((IRootObjectProvider)rootProvider).RootObject;
                }

                var grid = new Grid();
                // The grid is recorded as the intermediate root before any children are created,
                // so the context already knows the top of the tree while the children are built.
                context.IntermediateRoot = grid;
                ((ISupportInitialize)grid).BeginInit();
                // Capacity matches the two definitions added next, so the collection does not grow
                // while they are added.
                var columns = new ColumnDefinitions();
                columns.Capacity = 2;
                // A star column takes whatever width the auto column leaves. With a 100-unit-wide
                // grid and the 1-unit line in column 1, the presenter gets 99.
                columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
                grid.ColumnDefinitions = columns;
                // TemplateBinding reads the Background of the templated parent, so restyling the
                // host control recolours this grid. The trailing null means no explicit anchor
                // object is passed.
                AvaloniaObjectExtensions.Bind(grid, Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue(), null);

                var contentPresenter = new ContentPresenter();
                ((ISupportInitialize)contentPresenter).BeginInit();
                // No Grid.SetColumn call is made for the presenter, so it sits in column 0, the
                // star column, by default.
                grid.Children.Add(contentPresenter);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue(), null);
                // The parent's Padding becomes the presenter's Margin, which insets the content
                // inside column 0 without needing a Padding property on the grid.
                AvaloniaObjectExtensions.Bind(contentPresenter, Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty).ProvideValue(), null);
                // The host's Foreground is carried onto the presenter through TextBlock's
                // Foreground property, so text rendered inside the content picks up the host
                // colour.
                AvaloniaObjectExtensions.Bind(contentPresenter, TextBlock.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty).ProvideValue(), null);
                // The parent's content alignment settings become the presenter's own layout
                // alignment inside its grid cell.
                AvaloniaObjectExtensions.Bind(contentPresenter, Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty).ProvideValue(), null);
                ((ISupportInitialize)contentPresenter).EndInit();

                var rightGridLine = new Rectangle();
                ((ISupportInitialize)rightGridLine).BeginInit();
                grid.Children.Add(rightGridLine);
                // The name is both set on the control and registered in the context's name scope.
                // Registering it is what makes the element findable by that name within the built
                // template.
                rightGridLine.Name = "PART_RightGridLine";
                context.AvaloniaNameScope.Register("PART_RightGridLine", rightGridLine);
                // Column 1 is the Auto column, so the column's width is driven entirely by this
                // rectangle's fixed Width of 1.
                Grid.SetColumn(rightGridLine, 1);
                // Stretch makes the line span the full row height whatever height the header ends
                // up with.
                rightGridLine.VerticalAlignment = VerticalAlignment.Stretch;
                rightGridLine.Width = 1;
                ((ISupportInitialize)rightGridLine).EndInit();
                ((ISupportInitialize)grid).EndInit();
                // The grid is returned only after EndInit has run on it, so initialization is
                // complete for the whole tree when callers receive it.
                return grid;
            }
        }

        /// <summary>
        /// Builds a single standalone Rectangle, 2 units wide, whose Fill is parsed from a colour
        /// string. It uses no template bindings and has no named parts.
        /// </summary>
        class WideSeparatorRectangleBuilder
        {
            public static object Build(IServiceProvider prov)
            {
                var context = new XamlIlContext.Context<Styles>(prov, new object[] { EmptyXmlNamespaceInfoProvider.Singleton }, "avares://ArmCross/Styles/DefaultStyle/DefaultStyle.xaml");
                if (prov != null)
                {
                    var rootProvider = prov.GetService(typeof(IRootObjectProvider));
                    if (rootProvider != null)
                        context.RootObject = (Styles)((IRootObjectProvider)rootProvider).RootObject;
                }

                var rectangle = new Rectangle();
                context.IntermediateRoot = rectangle;
                ((ISupportInitialize)rectangle).BeginInit();
                // The rectangle is pushed as the current parent so the context, handed to the
                // converter below as an ITypeDescriptorContext, reflects the element being filled.
                // It is popped right after the conversion.
                context.PushParent(rectangle);
                // BrushConverter parses the string using the invariant culture, and the result is
                // cast to IBrush. If the string cannot be parsed, building the rectangle fails at
                // this point.
                rectangle.Fill = (IBrush)new BrushConverter().ConvertFrom((ITypeDescriptorContext)context, CultureInfo.InvariantCulture, "#FF3F4346");
                // Only Width is fixed. Height is left to layout, so the separator stretches or
                // shrinks with its container.
                rectangle.Width = 2;
                context.PopParent();
                ((ISupportInitialize)rectangle).EndInit();
                return rectangle;
            }
        }

        /// <summary>
        /// Builds one ContentPresenter named PART_ContentPresenter that displays a headered
        /// control's Header, using HeaderTemplate, rather than its Content.
        /// </summary>
        class HeaderContentPresenterBuilder
        {
            public static object Build(IServiceProvider prov)
            {
                var context = new XamlIlContext.Context<Styles>(prov, new object[] { EmptyXmlNamespaceInfoProvider.Singleton }, "avares://ArmCross/Styles/DefaultStyle/DefaultStyle.xaml");
                if (prov != null)
                {
                    var rootProvider = prov.GetService(typeof(IRootObjectProvider));
                    if (rootProvider != null)
                        context.RootObject = (Styles)((IRootObjectProvider)rootProvider).RootObject;
                }

                var contentPresenter = new ContentPresenter();
                // Here the presenter itself is the intermediate root, because it has no container
                // element.
                context.IntermediateRoot = contentPresenter;
                ((ISupportInitialize)contentPresenter).BeginInit();
                contentPresenter.Name = "PART_ContentPresenter";
                context.AvaloniaNameScope.Register("PART_ContentPresenter", contentPresenter);
                // Background, Opacity, BorderBrush and BorderThickness are all forwarded from the
                // templated parent, so the presenter draws the host's chrome as well as its
                // header.
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, Visual.OpacityProperty, new TemplateBinding(Visual.OpacityProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue(), null);
                // Header and HeaderTemplate feed the presenter's Content and ContentTemplate, so
                // swapping the header on the host updates what is shown here.
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty).ProvideValue(), null);
                // Unlike the grid builder, which turns Padding into Margin, this presenter takes
                // the parent's Margin as its Margin and the parent's Padding as its own Padding.
                AvaloniaObjectExtensions.Bind(contentPresenter, Layoutable.MarginProperty, new TemplateBinding(Layoutable.MarginProperty).ProvideValue(), null);
                AvaloniaObjectExtensions.Bind(contentPresenter, ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty).ProvideValue(), null);
                ((ISupportInitialize)contentPresenter).EndInit();
                return contentPresenter;
            }
        }

        /// <summary>
        /// Maps each XML prefix to the CLR namespaces and assemblies that prefix resolves to.
        /// </summary>
        public class DefaultXmlNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Keys are prefixes, with "" as the default namespace. Under "", some CLR namespaces
            /// appear under more than one assembly. For example, Avalonia.Controls is listed for
            /// Avalonia.Controls.DataGrid, Avalonia.Controls and Avalonia.Styling, so all three
            /// assemblies stay in the list for that namespace.
            /// </summary>
            internal IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> _services;
            public DefaultXmlNamespaceProvider()
            {
                // The "x", "d" and "mc" prefixes map to empty lists, so they contribute no CLR
                // types. "vm" maps to one namespace in the ArmCross assembly.
                _services = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>{
                    {
                        "", new List<AvaloniaXamlIlXmlNamespaceInfo>
                        {
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation", ClrAssemblyName = "Avalonia.Animation"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation.Easings", ClrAssemblyName = "Avalonia.Animation"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation.Animators", ClrAssemblyName = "Avalonia.Animation"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Data.Converters", ClrAssemblyName = "Avalonia.Base"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls", ClrAssemblyName = "Avalonia.Controls.DataGrid"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Collections", ClrAssemblyName = "Avalonia.Controls.DataGrid"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Primitives", ClrAssemblyName = "Avalonia.Controls.DataGrid"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Embedding", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Presenters", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Primitives", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Shapes", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Templates", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Notifications", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls.Chrome", ClrAssemblyName = "Avalonia.Controls"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Input", ClrAssemblyName = "Avalonia.Input"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Input.GestureRecognizers", ClrAssemblyName = "Avalonia.Input"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Layout", ClrAssemblyName = "Avalonia.Layout"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Data", ClrAssemblyName = "Avalonia.Markup"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Data", ClrAssemblyName = "Avalonia.Markup"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Xaml.MarkupExtensions", ClrAssemblyName = "Avalonia.Markup.Xaml"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Xaml.Styling", ClrAssemblyName = "Avalonia.Markup.Xaml"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Markup.Xaml.Templates", ClrAssemblyName = "Avalonia.Markup.Xaml"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Controls", ClrAssemblyName = "Avalonia.Styling"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.LogicalTree", ClrAssemblyName = "Avalonia.Styling"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Styling", ClrAssemblyName = "Avalonia.Styling"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Themes.Fluent", ClrAssemblyName = "Avalonia.Themes.Fluent"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Animation", ClrAssemblyName = "Avalonia.Visuals"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Media", ClrAssemblyName = "Avalonia.Visuals"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Media.Imaging", ClrAssemblyName = "Avalonia.Visuals"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia.Media.Transformation", ClrAssemblyName = "Avalonia.Visuals"},
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "Avalonia", ClrAssemblyName = "Avalonia.Visuals"},
                        }
                    },

                    {
                        "x", new List<AvaloniaXamlIlXmlNamespaceInfo>
                        {
                        }
                    },

                    {
                        "d", new List<AvaloniaXamlIlXmlNamespaceInfo>
                        {
                        }
                    },

                    {
                        "mc", new List<AvaloniaXamlIlXmlNamespaceInfo>
                        {
                        }
                    },

                    {
                        "vm", new List<AvaloniaXamlIlXmlNamespaceInfo>
                        {
                            new AvaloniaXamlIlXmlNamespaceInfo { ClrNamespace = "ArmCross.Utils.CustomControls.MessageBoxControl", ClrAssemblyName = "ArmCross"},
                        }
                    },

                };
            }
            /// <summary>
            /// Returns the same dictionary instance on every call; no copy is made.
            /// </summary>
            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces => _services;

            /// <summary>
            /// Created once, when the type is first initialized. The field is public and not
            /// readonly, so any code can replace the shared instance.
            /// </summary>
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new DefaultXmlNamespaceProvider();
        }

        public partial class EmptyXmlNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            internal IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> _services;
            /// <summary>
            /// Exposes the _services field as-is, with the same shape as
            /// DefaultXmlNamespaceProvider.XmlNamespaces.
            /// </summary>
            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces => _services;

            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
        }
    }
}
