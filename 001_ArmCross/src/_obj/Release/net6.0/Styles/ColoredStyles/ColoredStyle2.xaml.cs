/*
 * Builds Avalonia visual trees for control templates. Each nested Build method takes a service
 * provider, creates a root control and sets it up between BeginInit and EndInit, then returns it
 * as object. Where a part has a name, that part is registered in the INameScope fetched from the
 * provider. Most properties reach the new controls through TemplateBinding, so values set on the
 * templated parent flow into the presenters and panels. The nested art class exposes a dictionary
 * of XML namespace info through an overridable property and holds a static Singleton field.
 */
#pragma warning disable 1591
namespace CompiledAvaloniaXaml
{
    internal partial class arp
    {
        /// <summary>
        /// Builds a two-column header layout. The left, star-sized column holds an inner grid with
        /// the content and a triangular SortIcon. The right, auto-sized column holds a 1-pixel
        /// white VerticalSeparator over a #4295D3 background.
        /// </summary>
        private class XamlClosure_245 {
            public static object Build(global::System.IServiceProvider prov)
            {
                // The cast yields null when prov is null or offers no INameScope. Every Register
                // call below uses ?. so in that case the parts are still built but no names are
                // registered.
                var nameScope = prov?.GetService(typeof(global::Avalonia.Controls.INameScope)) as global::Avalonia.Controls.INameScope;
                var __root = new global::Avalonia.Controls.Grid();
                // BeginInit defers the control's initialization until the matching EndInit just
                // before the return. Children are added and configured inside that window.
                __root.BeginInit();
                __root.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions {
                    // The Star column takes whatever width the Auto column leaves. Auto ignores
                    // its 0 value and sizes to content. For example, in a 200-pixel-wide header
                    // the 1-pixel separator gets column 1 and the inner grid gets the remaining
                    // 199.
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1D, global::Avalonia.Controls.GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0D, global::Avalonia.Controls.GridUnitType.Auto))
                };
                __root.Background = global::Avalonia.Media.Brush.Parse("#4295D3");
                {
                    var __item_child = new global::Avalonia.Controls.Grid();
                    __item_child.BeginInit();
                    // No Grid.Column is set on the inner grid, so it stays in column 0, the star
                    // column, of the outer grid.
                    __root.Children.Add(__item_child);
                    __item_child.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions {
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1D, global::Avalonia.Controls.GridUnitType.Star)),
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0D, global::Avalonia.Controls.GridUnitType.Auto))
                    };
                    // The three TemplateBindings read from the templated parent. Its content
                    // alignments position the inner grid, and its Padding becomes the inner grid's
                    // Margin. Padding therefore insets the content and the sort icon but not the
                    // separator.
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty));
                    {
                        var __item_child1 = new global::Avalonia.Controls.Presenters.ContentPresenter();
                        __item_child1.BeginInit();
                        __item_child.Children.Add(__item_child1);
                        // Shows the parent's Content in column 0 of the inner grid. No
                        // ContentTemplate is bound here, so the presenter picks a template by its
                        // own lookup.
                        global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child1, global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty));
                        __item_child1.EndInit();
                    }
                    {
                        var __item_child2 = new global::Avalonia.Controls.Shapes.Path();
                        __item_child2.BeginInit();
                        __item_child.Children.Add(__item_child2);
                        // The name is set on the control and also registered in the scope, so a
                        // later lookup of "SortIcon" through that scope returns this Path.
                        __item_child2.Name = @"SortIcon";
                        nameScope?.Register("SortIcon", __item_child2);
                        // Column 1 of the inner grid is Auto, so the icon sits just right of the
                        // content. That column is 12 pixels wide: the 8-pixel Width plus the
                        // 4-pixel left Margin.
                        global::Avalonia.Controls.Grid.SetColumn(__item_child2, 1);
                        __item_child2.Fill = global::Avalonia.Media.Brush.Parse("#FF444444");
                        __item_child2.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                        __item_child2.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                        // Uniform stretch scales the geometry to the fixed Width while keeping its
                        // aspect ratio. The triangle spans 10.43 by 6.099 units, so at Width 8 it
                        // scales by about 0.767 and is drawn about 4.68 pixels tall.
                        __item_child2.Stretch = global::Avalonia.Media.Stretch.Uniform;
                        __item_child2.Width = 8D;
                        __item_child2.Margin = new global::Avalonia.Thickness(4, 0, 0, 0);
                        // The apex sits at y 0 and the base at y 6.099. Because y grows downward
                        // on screen, the triangle points up. F1 selects the nonzero fill rule.
                        __item_child2.Data = global::Avalonia.Media.Geometry.Parse("F1 M -5.215,6.099L 5.215,6.099L 0,0L -5.215,6.099 Z ");
                        __item_child2.EndInit();
                    }
                    __item_child.EndInit();
                }
                {
                    var __item_child1 = new global::Avalonia.Controls.Shapes.Rectangle();
                    __item_child1.BeginInit();
                    __root.Children.Add(__item_child1);
                    // The separator shares outer column 1 with nothing else, so that Auto column
                    // is exactly 1 pixel wide. With Stretch alignment it runs the full height of
                    // the header.
                    __item_child1.Name = @"VerticalSeparator";
                    nameScope?.Register("VerticalSeparator", __item_child1);
                    global::Avalonia.Controls.Grid.SetColumn(__item_child1, 1);
                    __item_child1.Width = 1D;
                    __item_child1.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch;
                    __item_child1.Fill = global::Avalonia.Media.Brush.Parse("White");
                    __item_child1.IsVisible = true;
                    __item_child1.EndInit();
                }
                __root.EndInit();
                return __root;
            }
        }
        /// <summary>
        /// Builds a cell-style layout. A grid takes the parent's Background, a content presenter
        /// fills the star column, and a 1-pixel rectangle named PART_RightGridLine fills the auto
        /// column.
        /// </summary>
        private class XamlClosure_246 {
            public static object Build(global::System.IServiceProvider prov)
            {
                var nameScope = prov?.GetService(typeof(global::Avalonia.Controls.INameScope)) as global::Avalonia.Controls.INameScope;
                var __root = new global::Avalonia.Controls.Grid();
                __root.BeginInit();
                {
                    // __root1 is the same Grid as __root. Setting properties through it changes
                    // the root itself.
                    var __root1 = __root;
                    __root1.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions {
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1D, global::Avalonia.Controls.GridUnitType.Star)),
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0D, global::Avalonia.Controls.GridUnitType.Auto))
                    };
                    // The grid's Panel.Background follows the templated parent's Background, so
                    // changing the parent's brush recolors the whole cell.
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Panel.BackgroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty));
                    {
                        var __item_child = new global::Avalonia.Controls.Presenters.ContentPresenter();
                        __item_child.BeginInit();
                        __root1.Children.Add(__item_child);
                        // Both ContentTemplate and Content come from the parent, so the parent's
                        // template choice decides how the content is rendered.
                        global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentTemplateProperty));
                        global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty));
                        // The parent's Padding becomes the presenter's Margin. The grid line in
                        // column 1 sits outside the presenter and is not affected by it.
                        global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty));
                        // TextBlock.ForegroundProperty is set on the presenter rather than on a
                        // TextBlock, so text inside the presented content can take up the parent's
                        // Foreground from here.
                        global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty));
                        global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty));
                        global::Avalonia.AvaloniaObjectExtensions.Bind(__item_child, global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty));
                        __item_child.EndInit();
                    }
                    {
                        var __item_child = new global::Avalonia.Controls.Shapes.Rectangle();
                        __item_child.BeginInit();
                        __root1.Children.Add(__item_child);
                        // No Fill is set on this rectangle, so it draws nothing unless a brush is
                        // supplied to it by name, for example by a style.
                        __item_child.Name = @"PART_RightGridLine";
                        nameScope?.Register("PART_RightGridLine", __item_child);
                        global::Avalonia.Controls.Grid.SetColumn(__item_child, 1);
                        __item_child.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch;
                        __item_child.Width = 1D;
                        __item_child.EndInit();
                    }
                }
                __root.EndInit();
                return __root;
            }
        }
        /// <summary>
        /// Builds a bare 2-pixel-wide rectangle filled with #FF3F4346. Nothing is named, so the
        /// provider is never read. No height or alignment is set, so the rectangle keeps the
        /// default Stretch vertical alignment.
        /// </summary>
        private class XamlClosure_247 {
            public static object Build(global::System.IServiceProvider prov)
            {
                var __root = new global::Avalonia.Controls.Shapes.Rectangle();
                __root.BeginInit();
                {
                    var __root1 = __root;
                    __root1.Fill = global::Avalonia.Media.Brush.Parse("#FF3F4346");
                    __root1.Width = 2D;
                }
                __root.EndInit();
                return __root;
            }
        }
        /// <summary>
        /// Builds a single ContentPresenter named PART_ContentPresenter. It shows the parent's
        /// Header through HeaderTemplate rather than its Content, and passes through the parent's
        /// visual and layout settings.
        /// </summary>
        private class XamlClosure_249 {
            public static object Build(global::System.IServiceProvider prov)
            {
                var nameScope = prov?.GetService(typeof(global::Avalonia.Controls.INameScope)) as global::Avalonia.Controls.INameScope;
                var __root = new global::Avalonia.Controls.Presenters.ContentPresenter();
                __root.BeginInit();
                __root.Name = @"PART_ContentPresenter";
                nameScope?.Register("PART_ContentPresenter", __root);
                {
                    var __root1 = __root;
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty));
                    // Opacity is bound to the parent's own Opacity property, unlike the other
                    // bindings, which read TemplatedControl or ContentControl properties.
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Visual.OpacityProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Visual.OpacityProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty));
                    // Header and HeaderTemplate come from HeaderedContentControl. The presenter
                    // therefore fills in its content only when the templated parent is that kind
                    // of control.
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.HeaderedContentControl.HeaderTemplateProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.HeaderedContentControl.HeaderProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.VerticalContentAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty));
                    // The presenter's Margin copies the parent's Margin, which spaces the
                    // presenter inside the parent by the same amount the parent is spaced outside.
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Layout.Layoutable.MarginProperty));
                    global::Avalonia.AvaloniaObjectExtensions.Bind(__root1, global::Avalonia.Controls.Presenters.ContentPresenter.PaddingProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty));
                }
                __root.EndInit();
                return __root;
            }
        }
        public partial class art : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// XmlNamespaces returns this reference as is, so it stays null until something assigns
            /// _services. Each key is a string that maps to a read-only list of namespace info
            /// entries.
            /// </summary>
            internal global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> _services;
            /// <summary>
            /// This static field has no initializer here and can be reassigned from outside the
            /// class, so readers see null until it is set.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
            /// <summary>
            /// Declared virtual, so a derived provider can return a different dictionary instead of
            /// _services.
            /// </summary>
            public virtual global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces => _services;
        }
    }
}
#pragma warning restore 1591
