/*
 * Builds the element trees for two style resources and supplies an XML namespace table that one of
 * those builds passes to its context as a service. Each Build method creates a XamlIlContext for a
 * Styles root, and takes the root object from an IRootObjectProvider when the service provider
 * offers one. It then creates its elements inside BeginInit/EndInit brackets, registers named
 * parts in the context's name scope and returns the top element. XamlClosure_242 yields a single
 * ContentPresenter whose properties are template-bound to the templated parent's header, brushes,
 * alignment and spacing. XamlClosure_244 yields a Border holding a DataGridFrozenGrid with a row
 * header, cells, details and a bottom line. The ars class fills its dictionary once in its
 * constructor and shares one instance through its static Singleton field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
namespace CompiledAvaloniaXaml
{
    internal partial class XamlLoader
    {
        /// <summary>
        /// Builds the element for the ColoredStyle1.xaml resource: one ContentPresenter with no
        /// child elements, and unlike XamlClosure_244 it pushes no parent onto the context.
        /// </summary>
        class XamlClosure_242 {
        /// <summary>
        /// The provider may be null. The result is the presenter typed as object, so the caller
        /// must cast it.
        /// </summary>
        public static object Build(IServiceProvider prov)
        {
            // The context carries the provider, one extra service object (arr.Singleton) and the
            // resource URI, and it owns the name scope that the Register call below fills.
            var z = new XamlIlContext.Context<Avalonia.Styling.Styles>(
                    prov, new []{(object)arr.Singleton}, "avares://ArmCross/Styles/ColoredStyles/ColoredStyle1.xaml"
                );
			// A null provider skips the root lookup and leaves RootObject unset, but the build
			// still continues.
			if (prov != null)
			{
				// GetService returns null when no root provider is registered, and the check below
				// then skips the assignment.
				var rootProvider = prov.GetService(typeof(IRootObjectProvider));
				if (rootProvider !=  null)
				{
					var rootObject = ((IRootObjectProvider)rootProvider).RootObject;
                    // The cast throws InvalidCastException if the root is not a Styles instance,
                    // which ends the build before any element is created.
                    z.RootObject = (Avalonia.Styling.Styles)rootObject;
				}
			}
            // The presenter is stored on the context as IntermediateRoot before any of its
            // properties are set, so the context already holds the element under construction.
            z.IntermediateRoot = new Avalonia.Controls.Presenters.ContentPresenter();
            var elt_1 = (Avalonia.Controls.Presenters.ContentPresenter)z.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)(elt_1)).BeginInit();
            // The name is set after BeginInit, and every property and binding below is applied
            // while initialization is still open, until EndInit just before the return.
            elt_1.@Name = "PART_ContentPresenter";
            // e_2, e_1 and elt_2 are further references to the same presenter object, not copies,
            // so work done through any of them affects elt_1.
            object e_2;
            e_2 =(Avalonia.Controls.Presenters.ContentPresenter)elt_1;
            // The name scope key matches the Name set above, so a lookup by
            // "PART_ContentPresenter" in this context's scope finds this presenter.
            z.AvaloniaNameScope.Register("PART_ContentPresenter", e_2);
            var e_1 = (Avalonia.Controls.Presenters.ContentPresenter)elt_1;
            object elt_2 = e_1;
            Avalonia.Data.IBinding bind_1;
            // Each TemplateBinding names a property on the templated parent. ProvideValue yields
            // the IBinding that Bind then attaches to a property of the presenter. Here the
            // parent's Background drives the presenter's Background.
            bind_1 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,bind_1);
            Avalonia.Data.IBinding bind_2;
            // Opacity uses the same Visual property on both sides, so the presenter follows the
            // parent's opacity.
            bind_2 = new Avalonia.Data.TemplateBinding(Avalonia.Visual.OpacityProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Visual.OpacityProperty,bind_2);
            Avalonia.Data.IBinding bind_4;
            // The border brush and thickness below are both carried over from the parent, so the
            // presenter draws the parent's border settings itself.
            bind_4 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,bind_4);
            Avalonia.Data.IBinding bind_6;
            bind_6 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty,bind_6);
            Avalonia.Data.IBinding bind_8;
            // The parent's HeaderTemplate feeds the presenter's ContentTemplate, and with the next
            // binding the header feeds Content. The presenter therefore shows the parent's header,
            // not its Content.
            bind_8 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.HeaderedContentControl.HeaderTemplateProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty,bind_8);
            Avalonia.Data.IBinding bind_10;
            bind_10 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.HeaderedContentControl.HeaderProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.ContentProperty,bind_10);
            Avalonia.Data.IBinding bind_12;
            // The content alignments map one-to-one, so the header is placed within the presenter
            // the way the parent aligns its content.
            bind_12 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty,bind_12);
            Avalonia.Data.IBinding bind_14;
            bind_14 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.VerticalContentAlignmentProperty,bind_14);
            Avalonia.Data.IBinding bind_16;
            // Margin is the same Layoutable property on both sides, so the presenter takes the
            // parent's outer margin. Padding below maps the parent's inner spacing the same way.
            bind_16 = new Avalonia.Data.TemplateBinding(Avalonia.Layout.Layoutable.MarginProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Layout.Layoutable.MarginProperty,bind_16);
            Avalonia.Data.IBinding bind_17;
            bind_17 = new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue();
            Avalonia.AvaloniaObjectExtensions.Bind(((Avalonia.Controls.Presenters.ContentPresenter)elt_2),Avalonia.Controls.Presenters.ContentPresenter.PaddingProperty,bind_17);
            ((System.ComponentModel.ISupportInitialize)(elt_1)).EndInit();
            // The presenter is returned only after EndInit, so the caller gets an element whose
            // initialization is complete.
            return elt_1;
        }
        }
        /// <summary>
        /// Maps string keys to lists of CLR namespace and assembly pairs. The whole table is built
        /// in the constructor, and XamlClosure_244 passes the shared Singleton instance to its
        /// context.
        /// </summary>
        public class ars : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// This points at the Dictionary filled in the constructor. It is typed read-only but
            /// is internal and not readonly, so code in the same assembly can read it or replace
            /// it.
            /// </summary>
            internal IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> _services;
            /// <summary>
            /// Assigned by the static constructor before the type is first used. It is public and
            /// not readonly, so other code can reassign it.
            /// </summary>
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
            /// <summary>
            /// Returns the same dictionary object on every call instead of building a new one. It
            /// is virtual, so a subclass can supply a different table.
            /// </summary>
            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces => _services;
            /// <summary>
            /// The static constructor runs once, before Singleton is first read, so the first
            /// access already sees a fully built table.
            /// </summary>
            static ars() => Singleton = new ars();
            /// <summary>
            /// Each call to new ars() builds a separate dictionary, so instances created beside
            /// Singleton share no state with it.
            /// </summary>
            public ars()
            {
                // The local services and the field _services refer to the same object, so every
                // Add below becomes visible through XmlNamespaces.
                var services = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>();
                _services = services;
                {
                    // Each brace block scopes its own variables, which lets every entry below
                    // reuse the name n without conflict.
                    List<AvaloniaXamlIlXmlNamespaceInfo> namespaces;
                    {
                        // The entries are added in source order, and that is the order anyone
                        // iterating the list will see.
                        namespaces = new List<AvaloniaXamlIlXmlNamespaceInfo>();
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                // Namespace names can repeat with a different assembly:
                                // Avalonia.Animation comes back later paired with
                                // Avalonia.Visuals, and both entries stay in the list.
                                n.ClrNamespace = "Avalonia.Animation";
                                n.ClrAssemblyName = "Avalonia.Animation";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Animation.Easings";
                                n.ClrAssemblyName = "Avalonia.Animation";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Animation.Animators";
                                n.ClrAssemblyName = "Avalonia.Animation";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Data.Converters";
                                n.ClrAssemblyName = "Avalonia.Base";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                // Avalonia.Controls appears three times, with the assemblies
                                // Avalonia.Controls.DataGrid, Avalonia.Controls and
                                // Avalonia.Styling, and each is its own entry.
                                n.ClrNamespace = "Avalonia.Controls";
                                n.ClrAssemblyName = "Avalonia.Controls.DataGrid";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Collections";
                                n.ClrAssemblyName = "Avalonia.Controls.DataGrid";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                // Avalonia.Controls.Primitives is listed for the DataGrid assembly
                                // here and for Avalonia.Controls further down.
                                n.ClrNamespace = "Avalonia.Controls.Primitives";
                                n.ClrAssemblyName = "Avalonia.Controls.DataGrid";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                // The bare Avalonia namespace is paired with Avalonia.Controls
                                // here and with Avalonia.Visuals at the end of the list.
                                n.ClrNamespace = "Avalonia";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Embedding";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Presenters";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Primitives";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Shapes";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Templates";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Notifications";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls.Chrome";
                                n.ClrAssemblyName = "Avalonia.Controls";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Input";
                                n.ClrAssemblyName = "Avalonia.Input";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Input.GestureRecognizers";
                                n.ClrAssemblyName = "Avalonia.Input";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Layout";
                                n.ClrAssemblyName = "Avalonia.Layout";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                // Avalonia.Data comes from Avalonia.Markup, while
                                // Avalonia.Data.Converters came earlier from Avalonia.Base. The
                                // two are distinct namespace names, so each needs its own entry.
                                n.ClrNamespace = "Avalonia.Data";
                                n.ClrAssemblyName = "Avalonia.Markup";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Markup.Data";
                                n.ClrAssemblyName = "Avalonia.Markup";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Markup.Xaml.MarkupExtensions";
                                n.ClrAssemblyName = "Avalonia.Markup.Xaml";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Markup.Xaml.Styling";
                                n.ClrAssemblyName = "Avalonia.Markup.Xaml";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Markup.Xaml.Templates";
                                n.ClrAssemblyName = "Avalonia.Markup.Xaml";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Controls";
                                n.ClrAssemblyName = "Avalonia.Styling";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.LogicalTree";
                                n.ClrAssemblyName = "Avalonia.Styling";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Styling";
                                n.ClrAssemblyName = "Avalonia.Styling";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Themes.Fluent";
                                n.ClrAssemblyName = "Avalonia.Themes.Fluent";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Animation";
                                n.ClrAssemblyName = "Avalonia.Visuals";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Media";
                                n.ClrAssemblyName = "Avalonia.Visuals";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Media.Imaging";
                                n.ClrAssemblyName = "Avalonia.Visuals";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                n.ClrNamespace = "Avalonia.Media.Transformation";
                                n.ClrAssemblyName = "Avalonia.Visuals";
                            }
                            namespaces.Add(n);
                        }
                        {
                            AvaloniaXamlIlXmlNamespaceInfo n;
                            {
                                n = new AvaloniaXamlIlXmlNamespaceInfo();
                                // This is the last of the 33 entries in the first list.
                                n.ClrNamespace = "Avalonia";
                                n.ClrAssemblyName = "Avalonia.Visuals";
                            }
                            namespaces.Add(n);
                        }
                    }
                    // Dictionary.Add throws ArgumentException on a duplicate key, so each key may
                    // be added only once per constructor run. This key maps to the 33 entries
                    // above.
                    services.Add("", (IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>)namespaces);
                }
                {
                    List<AvaloniaXamlIlXmlNamespaceInfo> namespaces;
                    {
                        // This list receives no entries, so a lookup under "x" finds the key but
                        // an empty namespace list.
                        namespaces = new List<AvaloniaXamlIlXmlNamespaceInfo>();
                    }
                    // The cast only changes the static type; callers still hold the underlying
                    // List object.
                    services.Add("x", (IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>)namespaces);
                }
            }
        }
        /// <summary>
        /// Builds the element for the ColoredStyle2.xaml resource: a Border whose only child is a
        /// 3-row by 2-column DataGridFrozenGrid holding five named or positioned children.
        /// </summary>
        class XamlClosure_244 {
        public static object Build(IServiceProvider prov)
        {
            // The ars.Singleton namespace table is passed as the context's extra service object,
            // and the resource URI identifies this build.
            var z = new XamlIlContext.Context<Avalonia.Styling.Styles>(
                    prov, new []{(object)ars.Singleton}, "avares://ArmCross/Styles/ColoredStyles/ColoredStyle2.xaml"
                );
			// As in the other Build, a missing provider or a missing root provider leaves
			// RootObject unset, and a root that is not a Styles instance throws.
			if (prov != null)
			{
				var rootProvider = prov.GetService(typeof(IRootObjectProvider));
				if (rootProvider !=  null)
				{
					var rootObject = ((IRootObjectProvider)rootProvider).RootObject;
                    z.RootObject = (Avalonia.Styling.Styles)rootObject;
				}
			}
            // The Border is stored on the context as IntermediateRoot before it has a child or any
            // properties.
            z.IntermediateRoot = new Avalonia.Controls.Border();
            var elt_1 = (Avalonia.Controls.Border)z.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)(elt_1)).BeginInit();
            {
            // Every PushParent here is matched by a PopParent in reverse order: the bottom line
            // rectangle is popped first, then the grid, then the border. The brace blocks mirror
            // that nesting.
            z.PushParent(elt_1);
            var elt_2 = elt_1;
            // The grid gets BeginInit before it is assigned as the border's Child, and its EndInit
            // comes only after all five children have been added.
            var elt_4 = new Avalonia.Controls.Primitives.DataGridFrozenGrid();
            ((System.ComponentModel.ISupportInitialize)(elt_4)).BeginInit();
            elt_1.@Child = (Avalonia.Controls.Primitives.DataGridFrozenGrid)elt_4;
            var elt_5 = (Avalonia.Controls.Primitives.DataGridFrozenGrid)elt_4;
            var elt_6 = elt_5;
            {
            z.PushParent(elt_5);
            var elt_7 = elt_5;
            // PART_Root is both set as the Name and registered in the context's name scope under
            // the same string.
            elt_5.@Name = "PART_Root";
            var e_1 = (Avalonia.Controls.Primitives.DataGridFrozenGrid)elt_5;
            object e_2;
            e_2 = (object)(Avalonia.Controls.Primitives.DataGridFrozenGrid)e_1;
            z.AvaloniaNameScope.Register("PART_Root", e_2);
            var elt_8 = elt_5;
            Avalonia.Controls.RowDefinitions elt_9;
            // There are three rows: row 0 is 1 star and takes the leftover height, while rows 1
            // and 2 use default GridLength values. Setting Capacity to 3 sizes the list for
            // exactly these adds.
            elt_9 = new Avalonia.Controls.RowDefinitions();
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.RowDefinition>)elt_9).Capacity = (int)(3);
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.RowDefinition>)elt_9).Add((Avalonia.Controls.RowDefinition)(Avalonia.Controls.RowDefinition)new Avalonia.Controls.RowDefinition(new Avalonia.Controls.GridLength((double)(1), Avalonia.Controls.GridUnitType.Star)));
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.RowDefinition>)elt_9).Add((Avalonia.Controls.RowDefinition)(Avalonia.Controls.RowDefinition)new Avalonia.Controls.RowDefinition(default(Avalonia.Controls.GridLength)));
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.RowDefinition>)elt_9).Add((Avalonia.Controls.RowDefinition)(Avalonia.Controls.RowDefinition)new Avalonia.Controls.RowDefinition(default(Avalonia.Controls.GridLength)));
            elt_5.@RowDefinitions = (Avalonia.Controls.RowDefinitions)elt_9;
            var elt_10 = elt_5;
            Avalonia.Controls.ColumnDefinitions elt_11;
            // There are two columns: column 0 uses the default GridLength and column 1 is 1 star,
            // so the cells area takes the remaining width.
            elt_11 = new Avalonia.Controls.ColumnDefinitions();
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)elt_11).Capacity = (int)(2);
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)elt_11).Add((Avalonia.Controls.ColumnDefinition)(Avalonia.Controls.ColumnDefinition)new Avalonia.Controls.ColumnDefinition(default(Avalonia.Controls.GridLength)));
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)elt_11).Add((Avalonia.Controls.ColumnDefinition)(Avalonia.Controls.ColumnDefinition)new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength((double)(1), Avalonia.Controls.GridUnitType.Star)));
            elt_5.@ColumnDefinitions = (Avalonia.Controls.ColumnDefinitions)elt_11;
            var elt_12 = elt_5;
            // Each child follows the same order: create it, BeginInit, add it to the grid's
            // Children, set its name and grid position, then EndInit.
            var elt_15 = new Avalonia.Controls.Shapes.Rectangle();
            var e_3 = (Avalonia.Controls.Shapes.Rectangle)elt_15;
            var elt_16 = e_3;
            ((System.ComponentModel.ISupportInitialize)(elt_15)).BeginInit();
            var elt_14 = (Avalonia.Controls.IControl)((object)elt_15);
            // The Children collection is read again for each child, but every read goes to the
            // same grid, so the children end up in the order they are added.
            Avalonia.Controls.Controls elt_17 = ((Avalonia.Controls.Panel)elt_5).Children;
            elt_14 = (Avalonia.Controls.IControl)(object)elt_14;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.IControl>)(object)elt_17).Add((Avalonia.Controls.IControl)elt_14);
            var elt_18 = (Avalonia.Controls.Shapes.Rectangle)elt_15;
            var elt_19 = elt_18;
            elt_18.@Name = "BackgroundRectangle";
            var e_4 = (Avalonia.Controls.Shapes.Rectangle)elt_18;
            object e_5;
            e_5 = (object)(Avalonia.Controls.Shapes.Rectangle)e_4;
            z.AvaloniaNameScope.Register("BackgroundRectangle", e_5);
            // Row 0 and column 0 are the defaults, so spans of 2 and 2 cover rows 0–1 and columns
            // 0–1. Row 2, which holds the bottom line, is left uncovered.
            Avalonia.Controls.Grid.SetRowSpan((Avalonia.Controls.Control)elt_18, (int)(2));
            Avalonia.Controls.Grid.SetColumnSpan((Avalonia.Controls.Control)elt_18, (int)(2));
            ((System.ComponentModel.ISupportInitialize)(elt_15)).EndInit();
            var elt_20 = elt_5;
            var elt_23 = new Avalonia.Controls.Primitives.DataGridRowHeader();
            var e_6 = (Avalonia.Controls.Primitives.DataGridRowHeader)elt_23;
            var elt_24 = e_6;
            ((System.ComponentModel.ISupportInitialize)(elt_23)).BeginInit();
            var elt_22 = (Avalonia.Controls.IControl)((object)elt_23);
            Avalonia.Controls.Controls elt_25 = ((Avalonia.Controls.Panel)elt_5).Children;
            elt_22 = (Avalonia.Controls.IControl)(object)elt_22;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.IControl>)(object)elt_25).Add((Avalonia.Controls.IControl)elt_22);
            var elt_26 = (Avalonia.Controls.Primitives.DataGridRowHeader)elt_23;
            // A RowSpan of 3 from row 0 in column 0 makes the header run the full height of all
            // three rows.
            Avalonia.Controls.Grid.SetRowSpan((Avalonia.Controls.Control)elt_26, (int)(3));
            var elt_27 = elt_26;
            elt_26.@Name = "PART_RowHeader";
            var e_7 = (Avalonia.Controls.Primitives.DataGridRowHeader)elt_26;
            object e_8;
            e_8 = (object)(Avalonia.Controls.Primitives.DataGridRowHeader)e_7;
            z.AvaloniaNameScope.Register("PART_RowHeader", e_8);
            // Only the row header and the cells presenter get IsFrozen set to true. The details
            // presenter and both rectangles keep the default value.
            Avalonia.Controls.Primitives.DataGridFrozenGrid.SetIsFrozen((Avalonia.Controls.Control)elt_26, (bool)(true));
            ((System.ComponentModel.ISupportInitialize)(elt_23)).EndInit();
            var elt_28 = elt_5;
            var elt_31 = new Avalonia.Controls.Primitives.DataGridCellsPresenter();
            var e_9 = (Avalonia.Controls.Primitives.DataGridCellsPresenter)elt_31;
            var elt_32 = e_9;
            ((System.ComponentModel.ISupportInitialize)(elt_31)).BeginInit();
            var elt_30 = (Avalonia.Controls.IControl)((object)elt_31);
            Avalonia.Controls.Controls elt_33 = ((Avalonia.Controls.Panel)elt_5).Children;
            elt_30 = (Avalonia.Controls.IControl)(object)elt_30;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.IControl>)(object)elt_33).Add((Avalonia.Controls.IControl)elt_30);
            var elt_34 = (Avalonia.Controls.Primitives.DataGridCellsPresenter)elt_31;
            // The cells presenter stays in row 0 by default and moves to column 1, so it sits to
            // the right of the header in the star-sized top row.
            Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)elt_34, (int)(1));
            var elt_35 = elt_34;
            elt_34.@Name = "PART_CellsPresenter";
            var e_10 = (Avalonia.Controls.Primitives.DataGridCellsPresenter)elt_34;
            object e_11;
            e_11 = (object)(Avalonia.Controls.Primitives.DataGridCellsPresenter)e_10;
            z.AvaloniaNameScope.Register("PART_CellsPresenter", e_11);
            Avalonia.Controls.Primitives.DataGridFrozenGrid.SetIsFrozen((Avalonia.Controls.Control)elt_34, (bool)(true));
            ((System.ComponentModel.ISupportInitialize)(elt_31)).EndInit();
            var elt_36 = elt_5;
            var elt_39 = new Avalonia.Controls.Primitives.DataGridDetailsPresenter();
            var e_12 = (Avalonia.Controls.Primitives.DataGridDetailsPresenter)elt_39;
            var elt_40 = e_12;
            ((System.ComponentModel.ISupportInitialize)(elt_39)).BeginInit();
            var elt_38 = (Avalonia.Controls.IControl)((object)elt_39);
            Avalonia.Controls.Controls elt_41 = ((Avalonia.Controls.Panel)elt_5).Children;
            elt_38 = (Avalonia.Controls.IControl)(object)elt_38;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.IControl>)(object)elt_41).Add((Avalonia.Controls.IControl)elt_38);
            var elt_42 = (Avalonia.Controls.Primitives.DataGridDetailsPresenter)elt_39;
            // Row 1, column 1 puts the details area directly under the cells and beside the
            // header.
            Avalonia.Controls.Grid.SetRow((Avalonia.Controls.Control)elt_42, (int)(1));
            Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)elt_42, (int)(1));
            var elt_43 = elt_42;
            elt_42.@Name = "PART_DetailsPresenter";
            var e_13 = (Avalonia.Controls.Primitives.DataGridDetailsPresenter)elt_42;
            object e_14;
            e_14 = (object)(Avalonia.Controls.Primitives.DataGridDetailsPresenter)e_13;
            z.AvaloniaNameScope.Register("PART_DetailsPresenter", e_14);
            ((System.ComponentModel.ISupportInitialize)(elt_39)).EndInit();
            var elt_44 = elt_5;
            // This rectangle is the only child that pushes itself as parent, which it does while
            // its Fill is converted below.
            var elt_47 = new Avalonia.Controls.Shapes.Rectangle();
            var e_15 = (Avalonia.Controls.Shapes.Rectangle)elt_47;
            var elt_48 = e_15;
            ((System.ComponentModel.ISupportInitialize)(elt_47)).BeginInit();
            var elt_46 = (Avalonia.Controls.IControl)((object)elt_47);
            Avalonia.Controls.Controls elt_49 = ((Avalonia.Controls.Panel)elt_5).Children;
            elt_46 = (Avalonia.Controls.IControl)(object)elt_46;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.IControl>)(object)elt_49).Add((Avalonia.Controls.IControl)elt_46);
            var elt_50 = (Avalonia.Controls.Shapes.Rectangle)elt_47;
            var elt_51 = elt_50;
            {
            z.PushParent(elt_50);
            // Row 2, column 1 places the line under the details area and beside the header.
            Avalonia.Controls.Grid.SetRow((Avalonia.Controls.Control)elt_50, (int)(2));
            Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)elt_50, (int)(1));
            var elt_52 = elt_50;
            elt_50.@Name = "PART_BottomGridLine";
            var e_16 = (Avalonia.Controls.Shapes.Rectangle)elt_50;
            object e_17;
            e_17 = (object)(Avalonia.Controls.Shapes.Rectangle)e_16;
            z.AvaloniaNameScope.Register("PART_BottomGridLine", e_17);
            elt_50.@HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            // Stretch alignment with a height of 1 makes the rectangle a line of height 1 across
            // the full width of column 1.
            elt_50.@Height = (double)1;
            // The context z is passed as the ITypeDescriptorContext to BrushConverter, and
            // invariant culture is used so the parse of the string "Black" does not depend on the
            // current culture. The result is cast to IBrush.
            elt_50.@Fill = (Avalonia.Media.IBrush)(Avalonia.Media.IBrush)new Avalonia.Media.BrushConverter().ConvertFrom((System.ComponentModel.ITypeDescriptorContext)z, System.Globalization.CultureInfo.InvariantCulture, (object)"Black");
            // This pops the rectangle that was pushed above, making the grid the current parent
            // again.
            z.PopParent();
            }
            ((System.ComponentModel.ISupportInitialize)(elt_47)).EndInit();
            // This pops the grid, so the border is the current parent when the grid's EndInit
            // runs.
            z.PopParent();
            }
            ((System.ComponentModel.ISupportInitialize)(elt_4)).EndInit();
            // This pops the border, leaving the context's parent stack as it was before this build
            // started.
            z.PopParent();
            }
            ((System.ComponentModel.ISupportInitialize)(elt_1)).EndInit();
            // The border is returned after its EndInit, with the grid and all its children already
            // initialized beneath it.
            return elt_1;
        }
        }
    }
}
