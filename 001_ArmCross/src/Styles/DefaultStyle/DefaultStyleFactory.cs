/*
 * Creates the content presenter for a headered control's header area. It gives the presenter its
 * template part name and wires its appearance and layout properties to the templated parent
 * through template bindings. All setup runs between BeginInit and EndInit, so the name and
 * bindings are applied as one batch before the element is returned.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace CompiledAvaloniaXaml;

/// <summary>
/// Builds the header content presenter used by the default style template.
/// </summary>
internal static class DefaultStyleFactory
{
    /// <summary>
    /// The presenter is registered in the name scope under this name, so it must match whatever
    /// name is used to look the part up.
    /// </summary>
    private const string ContentPresenterName = "PART_ContentPresenter";

    public static object Build(IServiceProvider serviceProvider)
    {
        var presenter = new ContentPresenter();
        presenter.BeginInit();
        presenter.Name = ContentPresenterName;

        // A null provider, or one that offers no INameScope, skips registration. The presenter is
        // still built and returned, but it cannot be found by name in the scope.
        var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;
        nameScope?.Register(ContentPresenterName, presenter);

        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        presenter.Bind(Visual.OpacityProperty, new TemplateBinding(Visual.OpacityProperty));
        presenter.Bind(ContentPresenter.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        presenter.Bind(ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        // HeaderTemplate and Header feed the presenter instead of Content, so it shows the
        // templated control's header rather than its main content.
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(Layoutable.MarginProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        // Closes the batch opened by BeginInit. The two calls must stay paired around all the
        // setup above.
        presenter.EndInit();
        return presenter;
    }
}
