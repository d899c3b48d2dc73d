/*
 * Renders one site as a tile whose layout depends on its size. A change to BadgeSize runs SetSize,
 * which sizes the border and chooses between two layouts: three small text blocks, or one large
 * id. A DataContext of type SiteModel binds those text blocks to its Name and Id. Pointer presses
 * go to OwningPresenter, which the presenter sets when it prepares the container. The constructor
 * looks up the named children right after loading the XAML, and the ShowText setter needs them to
 * be present.
 */
using ArmCross.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using System;

namespace ArmCross.Utils.CustomControls.BadgesPresenter;

public class Badge : UserControl
{
    public static readonly DirectProperty<Badge, double> BadgeSizeProperty =
        AvaloniaProperty.RegisterDirect<Badge, double>(
            nameof(BadgeSize),
            o => o.BadgeSize,
            (o, v) => o.BadgeSize = v);
    private double badgeSize;
    public double BadgeSize
    {
        get { return badgeSize; }
        set { SetAndRaise(BadgeSizeProperty, ref badgeSize, value); }
    }

    public static readonly DirectProperty<Badge, bool> ShowTextProperty =
        AvaloniaProperty.RegisterDirect<Badge, bool>(
            nameof(ShowText),
            o => o.ShowText,
            (o, v) => o.ShowText = v);
    private bool showText;
    public bool ShowText
    {
        get { return showText; }
        set
        {
            SetAndRaise(ShowTextProperty, ref showText, value);
            // The three small blocks and the big id block always show opposite visibility. The
            // setter runs these lines even when SetAndRaise sees no change in value.
            this.siteIdTextBlock.IsVisible = value;
            this.numTextBlock.IsVisible = value;
            this.siteNameTextBlock.IsVisible = value;
            this.siteIdBigTextBlock.IsVisible = !value;
        }
    }

    /// <summary>
    /// Lets SetSize catch small text blocks that are visible while ShowText is already false, for
    /// example after the initial load, so it still hides them.
    /// </summary>
    private bool GetNameVisibility()=> this.siteIdTextBlock.IsVisible || this.numTextBlock.IsVisible || this.siteNameTextBlock.IsVisible;
    


    public BadgesPresenter? OwningPresenter { get; set; }

    public Badge()
    {
        InitializeComponent();
        mainBorder = this.FindControl<Border>("mainBorder");
        content = this.FindControl<Border>("content");
        innerContent = this.FindControl<Border>("innerContent");
        siteNameTextBlock = this.FindControl<TextBlock>("siteNameTextBlock");
        siteIdTextBlock = this.FindControl<TextBlock>("siteIdTextBlock");
        numTextBlock = this.FindControl<TextBlock>("numTextBlock");
        siteIdBigTextBlock = this.FindControl<TextBlock>("siteIdBigTextBlock");
    }

    static Badge()
    {
        // A static constructor registers the class handler once, and it serves every Badge
        // instance.
        BadgeSizeProperty.Changed.AddClassHandler<Badge>((x, e) => x.OnBadgeSizeChanged(e));
    }
    /// <summary>
    /// The press is raised on the presenter's BadgePointerPressed event first. If no subscriber
    /// marks the shared event args handled during a left-button press, focus moves to the
    /// presenter.
    /// </summary>
    private void Badge_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (OwningPresenter != null)
        {
            OwningPresenter.OnBadgePointerPressed(new BadgesPointerPressedEventArgs(this, e));
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsLeftButtonPressed)
            {
                if (!e.Handled)
                {
                    OwningPresenter.Focus();
                }
            }
        }
    }

    private void OnBadgeSizeChanged(AvaloniaPropertyChangedEventArgs e)
    {
        SetSize((double)e.NewValue);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // On hover the 3-pixel inset moves from the outer content border to the inner one, so the
        // visible frame appears to grow.
        content.Margin = new Avalonia.Thickness(0);
        innerContent.Margin = new Avalonia.Thickness(3);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        content.Margin = new Avalonia.Thickness(3);
        innerContent.Margin = new Avalonia.Thickness(0);
    }

    private void SetSize(double size)
    {
        
        // Zero or negative sizes leave the previous layout untouched.
        if (size <= 0) return;
        this.mainBorder.Width = size;
        // The tile keeps a 10:7 aspect ratio, so size 130 gives a 130 by 91 border.
        this.mainBorder.Height = size * 0.7d;
        // Above 60 the detailed layout is used: size 130 gives id and number fonts of 15.6 and a
        // name font of 14.3. At 60 or less only the big id shows, so size 50 gives a font of 12.5.
        if (size > 60)
        {
            if(!this.ShowText)
                this.ShowText = true;
            siteIdTextBlock.FontSize = numTextBlock.FontSize = size*0.12d;
                siteNameTextBlock.FontSize = size * 0.11d;
        }
        else
        {
            if (this.ShowText || GetNameVisibility())
                this.ShowText = false;
            siteIdBigTextBlock.FontSize = size * 0.25d;
        }
        // The padding scales with the tile: 4 percent of 130 is 5.2.
        innerContent.Padding = new Thickness(size * 0.04d);
        
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The bindings resolve against the new DataContext. A context that is not a SiteModel
        // leaves the previous bindings in place.
        if (this.DataContext is SiteModel)
        {
            var model = this.DataContext as SiteModel;
            siteNameTextBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            siteIdTextBlock.Bind(TextBlock.TextProperty, new Binding("Id"));
            siteIdBigTextBlock.Bind(TextBlock.TextProperty, new Binding("Id"));
        }
    }

    Border mainBorder;
    Border content;
    Border innerContent; 
    TextBlock siteNameTextBlock;
    TextBlock siteIdTextBlock;
    TextBlock numTextBlock;
    TextBlock siteIdBigTextBlock;

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
