/*
 * Fills a Styles collection with one keyed brush resource and a long run of Style objects for data
 * grid parts, tabs and tab strip items, windows, user controls, scroll bars, menu items and tool
 * buttons. A single XAML context is built from the caller's service provider and a resource URI,
 * and it is shared throughout: it keeps a stack of parent objects, and brush converters, dynamic
 * resource extensions and deferred template factories all receive it. Each style follows the same
 * path: create it, set a selector, add setters, add it to the collection, with PushParent and
 * PopParent kept in matched pairs around the objects whose values go through the context. Setter
 * values are constants, brushes parsed from color strings, dynamic resource references resolved
 * later from the element tree, or control templates whose content comes from separate Build
 * methods. Order matters, because when several styles match one control Avalonia applies them in
 * the order added and the last setter for a property wins.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
namespace CompiledAvaloniaXaml
{
	internal partial class AvaloniaResources
	{
		/// <summary>
		/// Populates the given collection in place rather than returning a new one; the collection
		/// becomes the root object of the context, so callers must pass the instance they intend to
		/// keep.
		/// </summary>
		public static void PopulateColoredStyle2(global::System.IServiceProvider serviceProvider, global::Avalonia.Styling.Styles styles)
		{
			// The object array passed here supplies extra services for lookups through the
			// context, and the URI names the resource these styles belong to, so relative lookups
			// made through the context resolve against it.
			XamlIlContext.Context<Avalonia.Styling.Styles> context = new XamlIlContext.Context<Avalonia.Styling.Styles>(serviceProvider, new object[]{AvaloniaResources.ars.Singleton}, "avares://ArmCross/Styles/ColoredStyles/ColoredStyle2.xaml");
			// Root and intermediate root both point at the collection being filled, so extensions
			// that ask the context for the root object reach these styles.
			context.RootObject = styles;
			context.IntermediateRoot = styles;
			Avalonia.Styling.Style style;
			Avalonia.Styling.Setter setter;
			Avalonia.Markup.Xaml.Templates.ControlTemplate template;
			// This first push of the collection is balanced by the final PopParent after the last
			// style; every push inside must be matched before then, or later providers would see
			// the wrong parent.
			context.PushParent(styles);
			// A keyed resource stored on the collection itself, so elements that use these styles
			// can look up "RowBackground" by key; SolidColorBrush.Parse accepts named colors as
			// well as hex strings.
			styles.Resources.Add("RowBackground", Avalonia.Media.SolidColorBrush.Parse("White"));

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// OfType with a null predecessor matches controls of exactly this type anywhere in the
			// tree; subclasses of the type do not match.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.DataGridRowHeader));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			// Replacing the Template property swaps the whole visual tree of every matching row
			// header, not just its colors.
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
			template = new Avalonia.Markup.Xaml.Templates.ControlTemplate();
			context.PushParent(template);
			// The template content is stored as a factory over the Build method and the shared
			// context, so the controls inside are created each time the template is applied to a
			// control, not while these styles are loaded.
			template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Avalonia.Controls.IControl>(AvaloniaResources.XamlClosure_244.Build, context);
			context.PopParent();
			// The template is attached only after its content is set and its parent popped, so the
			// parent stack is back to the setter when the setter receives its value.
			setter.Value = template;
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			// The style is added only after all of its setters, matching the order in which the
			// parents were pushed and popped.
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGridColumnHeader));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
			// BrushConverter turns the color string into an IBrush; the invariant culture keeps
			// parsing the same on every locale, and the cast is needed because ConvertFrom returns
			// object.
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "White");
			context.PopParent();
			style.Setters.Add(setter);
			// Setters with constant values are built with object initializers and never touch the
			// parent stack, since no converter or extension reads the context for them.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty,
				Value = Avalonia.Media.FontWeight.Bold
			});
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty,
				Value = global::Avalonia.Layout.HorizontalAlignment.Left
			});
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty,
				Value = global::Avalonia.Layout.VerticalAlignment.Center
			});
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			// SeparatorBrush is declared on DataGridColumnHeader itself, so only column headers
			// use this setter.
			setter.Property = Avalonia.Controls.DataGridColumnHeader.SeparatorBrushProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "White");
			context.PopParent();
			style.Setters.Add(setter);
			// Thickness takes left, top, right, bottom: here 10 on the left and 4 on the other
			// three sides, which indents header text further from the left edge.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
				Value = new Avalonia.Thickness(10, 4, 4, 4)
			});
			// The d suffix boxes the value as a double, matching the type of HeightProperty; a
			// boxed int would not match the property's value type.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Layout.Layoutable.HeightProperty,
				Value = 30d
			});
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			// The header background uses the same color string as the TabItem background set
			// further down, so changing one alone makes headers and tabs differ.
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#1E90FF");
			context.PopParent();
			style.Setters.Add(setter);
			// Left and right 1, top and bottom 0: headers get vertical border lines between them
			// but no horizontal lines.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
				Value = new Avalonia.Thickness(1, 0, 1, 0)
			});
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "Black");
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
			template = new Avalonia.Markup.Xaml.Templates.ControlTemplate();
			context.PushParent(template);
			// Like the row header, the column header gets a full replacement template, so any part
			// names other styles target must exist in the content built here.
			template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Avalonia.Controls.IControl>(AvaloniaResources.XamlClosure_245.Build, context);
			context.PopParent();
			setter.Value = template;
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Cells get a transparent background so the row's background shows through; content
			// alignment is stretched to fill the cell in both directions.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGridCell));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "Transparent");
			context.PopParent();
			style.Setters.Add(setter);
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty,
				Value = global::Avalonia.Layout.HorizontalAlignment.Stretch
			});
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty,
				Value = global::Avalonia.Layout.VerticalAlignment.Stretch
			});
			// This template is set inline without pushing it as a parent, yet its deferred content
			// still receives the shared context.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
				Value = new Avalonia.Markup.Xaml.Templates.ControlTemplate
				{
					Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Avalonia.Controls.IControl>(AvaloniaResources.XamlClosure_246.Build, context)
				}
			});
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// First of two styles matching DataGrid; the second, added later, sets Background
			// again, and because it comes later its value takes precedence over the dynamic
			// resource set here.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGrid));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			// Row background and alternating row background use the same color string, so
			// alternating rows look identical to normal rows.
			setter.Property = Avalonia.Controls.DataGrid.RowBackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.DataGrid.AlternatingRowBackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			// DynamicResourceExtension yields a reference resolved from resources in scope when
			// the style is applied and updated if the resource changes; its key is not defined in
			// this method.
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ThemeBackgroundBrush").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			// Only column headers are shown, which leaves the row header template above in effect
			// only where a grid sets HeadersVisibility itself.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.DataGrid.HeadersVisibilityProperty,
				Value = global::Avalonia.Controls.DataGridHeadersVisibility.Column
			});
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.DataGrid.HorizontalScrollBarVisibilityProperty,
				Value = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
			});
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.DataGrid.VerticalScrollBarVisibilityProperty,
				Value = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
			});
			// Extended selection lets users select several rows with modifier keys, unlike single
			// selection.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.DataGrid.SelectionModeProperty,
				Value = Avalonia.Controls.DataGridSelectionMode.Extended
			});
			// Grid lines are turned on in both directions; the two brushes below color horizontal
			// and vertical lines separately.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.DataGrid.GridLinesVisibilityProperty,
				Value = Avalonia.Controls.DataGridGridLinesVisibility.All
			});
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.DataGrid.HorizontalGridLinesBrushProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "LightGray");
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.DataGrid.VerticalGridLinesBrushProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "WhiteSmoke");
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
			// Border brush and border thickness both come from dynamic resources, so the grid's
			// border follows whatever those keys hold at run time rather than fixed values.
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ThemeBorderDarkBrush").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ThemeBorderThickness").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.DataGrid.DropLocationIndicatorTemplateProperty;
			// The drop indicator uses a plain Template rather than a ControlTemplate because it
			// builds a standalone control, not the visual tree of a templated control; it is
			// pushed and popped the same way.
			Avalonia.Markup.Xaml.Templates.Template dropIndicatorTemplate = new Avalonia.Markup.Xaml.Templates.Template();
			context.PushParent(dropIndicatorTemplate);
			dropIndicatorTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Avalonia.Controls.IControl>(AvaloniaResources.XamlClosure_247.Build, context);
			context.PopParent();
			setter.Value = dropIndicatorTemplate;
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
			template = new Avalonia.Markup.Xaml.Templates.ControlTemplate();
			context.PushParent(template);
			// This replaces the grid's entire template; the DataGridRow and scroll bar styles
			// below reach into their own templates, so their named parts depend on what the
			// various Build methods create.
			template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Avalonia.Controls.IControl>(AvaloniaResources.XamlClosure_248.Build, context);
			context.PopParent();
			setter.Value = template;
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Selects TabItem controls; the next style narrows to the selected state and reaches
			// into the tab's template.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.TabItem));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#1E90FF");
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty;
			// Font size comes from the "FontSizeLarge" resource, looked up at run time, so tabs
			// resize if that resource changes.
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeLarge").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "White");
			context.PopParent();
			style.Setters.Add(setter);
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty,
				Value = Avalonia.Media.FontWeight.Bold
			});
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty,
				Value = global::Avalonia.Layout.HorizontalAlignment.Left
			});
			// Equal padding of 6 on all four sides: left, top, right, bottom.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
				Value = new Avalonia.Thickness(6, 6, 6, 6)
			});
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
				Value = new Avalonia.Markup.Xaml.Templates.ControlTemplate
				{
					Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Avalonia.Controls.IControl>(AvaloniaResources.XamlClosure_249.Build, context)
				}
			});
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Read inside out: TabItem, then the :selected pseudo-class, then /template/ into its
			// template, then a ContentPresenter, then the name PART_ContentPresenter; only that
			// presenter in a selected tab matches, not the tab itself.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.TabItem)), ":selected")), typeof(Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#0768CA");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// OfType matches the exact Window type, so a class derived from Window does not pick
			// up this background from this selector.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Window));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Targets the Border named PART_LayoutRoot inside any TabStripItem template; the two
			// styles after it override the same Background for selected and hovered items.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.TabStripItem))), typeof(Avalonia.Controls.Border)), "PART_LayoutRoot");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Border.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#E5E4E2");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Because this :selected style comes after the plain one above, a selected item gets
			// this background instead of the default tab strip color.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.TabStripItem)), ":selected")), typeof(Avalonia.Controls.Border)), "PART_LayoutRoot");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Border.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#0768CA");
			context.PopParent();
			style.Setters.Add(setter);
			// The selected item also gets a 1-unit border on all sides, which the plain and hover
			// styles do not set.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Border.BorderThicknessProperty,
				Value = new Avalonia.Thickness(1, 1, 1, 1)
			});
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Border.BorderBrushProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#4e4e4e");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// The hover style is added after the selected one, so an item that is both selected
			// and under the pointer takes this background while keeping the selected border.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.TabStripItem)), ":pointerover")), typeof(Avalonia.Controls.Border)), "PART_LayoutRoot");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Border.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#4295D3");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Exact-type match again: controls derived from UserControl are not matched by this
			// selector.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.UserControl));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Second DataGrid style; added after the first, so this fixed color overrides the
			// "ThemeBackgroundBrush" reference set earlier for Background.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGrid));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Matches Grid panels inside the template of any ScrollBar; the Background property is
			// declared on Panel, which Grid derives from.
			style.Selector = Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.ScrollBar))), typeof(Avalonia.Controls.Grid));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Panel.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#8AB481");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Gives the repeat buttons inside scroll bar templates the same color as the scroll
			// bar grid above, so both parts share one color.
			style.Selector = Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.ScrollBar))), typeof(Avalonia.Controls.RepeatButton));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#8AB481");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Sets a base background on menu items; the next style overrides the template border
			// named root while the pointer is over the item.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.MenuItem));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#E5E4E2");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Targets a Border named "root" inside the MenuItem template; if the template names
			// that border differently, this style matches nothing and hover shows no change.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.MenuItem)), ":pointerover")), typeof(Avalonia.Controls.Border)), "root");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Border.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#4295D3");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// "toolBtn" has no leading colon, so it is a style class that must be added to a
			// Button's Classes, not a pseudo-class set by the control.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Button)), "toolBtn")), typeof(Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "White");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Sets the row's own background; the selected and hover states below change a
			// rectangle inside the row template, not this property.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGridRow));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Selected rows only switch their text color here; the highlight comes from the
			// rectangle style that follows.
			style.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGridRow)), ":selected");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "Black");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Fills the rectangle named BackgroundRectangle in selected rows; the row's Background
			// above stays unchanged underneath it.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGridRow)), ":selected")), typeof(Avalonia.Controls.Shapes.Rectangle)), "BackgroundRectangle");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Shapes.Shape.FillProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#b4d5fa");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Added after the selected style and of equal specificity, so a row that is selected
			// and hovered shows this fill instead of the selected one.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGridRow)), ":pointerover")), typeof(Avalonia.Controls.Shapes.Rectangle)), "BackgroundRectangle");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Shapes.Shape.FillProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#c7e1ff");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Targets the frozen grid named PART_Root inside each DataGridRow template with the
			// same color used for rows and the grid itself.
			style.Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.DataGridRow))), typeof(Avalonia.Controls.Primitives.DataGridFrozenGrid)), "PART_Root");
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Panel.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Matches every DataGridFrozenGrid, including the one reached by the template selector
			// above, with the same color, so both styles agree.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.DataGridFrozenGrid));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Panel.BackgroundProperty;
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#B4CFAF");
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			style = new Avalonia.Styling.Style();
			context.PushParent(style);
			// Base look for tab strip items; the template border styles above change backgrounds
			// per state, while this one sets fonts, padding, height and template.
			style.Selector = Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.TabStripItem));
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty;
			// Font size, font weight, foreground, padding and minimum height all come from dynamic
			// resources here, so those keys must exist in scope for these properties to get
			// values.
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TabItemHeaderFontSize").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty;
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TabItemHeaderThemeFontWeight").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
			// This Background is on the TabStripItem itself; the template's PART_LayoutRoot border
			// gets its own background from the earlier styles.
			setter.Value = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.BrushConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "#8388AA");
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TabItemHeaderForegroundUnselected").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TabItemHeaderMargin").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			// Margin is zeroed so adjacent tab strip items sit flush against each other.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Layout.Layoutable.MarginProperty,
				Value = new Avalonia.Thickness(0, 0, 0, 0)
			});
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Layout.Layoutable.MinHeightProperty;
			setter.Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TabStripItemMinHeight").ProvideValue(context);
			context.PopParent();
			style.Setters.Add(setter);
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty,
				Value = global::Avalonia.Layout.VerticalAlignment.Center
			});
			setter = new Avalonia.Styling.Setter();
			context.PushParent(setter);
			setter.Property = Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
			template = new Avalonia.Markup.Xaml.Templates.ControlTemplate();
			context.PushParent(template);
			// The TabStripItem template built here must contain a Border named PART_LayoutRoot and
			// one named PART_SelectedPipe for the styles around it to match anything.
			template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Avalonia.Controls.IControl>(AvaloniaResources.XamlClosure_250.Build, context);
			context.PopParent();
			setter.Value = template;
			context.PopParent();
			style.Setters.Add(setter);
			context.PopParent();
			styles.Add(style);

			// This style is created with an initializer and not pushed as a parent; nothing in it
			// reads the context.
			style = new Avalonia.Styling.Style
			{
				Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.OfType(null, typeof(Avalonia.Controls.Primitives.TabStripItem))), typeof(Avalonia.Controls.Border)), "PART_SelectedPipe")
			};
			// Rounds all four corners of the selected pipe border by 2.
			style.Setters.Add(new Avalonia.Styling.Setter
			{
				Property = Avalonia.Controls.Border.CornerRadiusProperty,
				Value = new Avalonia.CornerRadius(2, 2, 2, 2)
			});
			styles.Add(style);
			// Pops the collection pushed at the start, leaving the parent stack empty; it must
			// stay last so every earlier pair is closed.
			context.PopParent();

			// The cast through object lets the pattern test compile whatever the root type; the
			// name scope is attached only when the root is a StyledElement.
			if ((object)styles is Avalonia.StyledElement styledElement) Avalonia.Controls.NameScope.SetNameScope(styledElement, context.AvaloniaNameScope);
			// Completing the name scope ends registration of names in it, so names must all be
			// registered before this call.
			context.AvaloniaNameScope.Complete();
		}
	}
}
