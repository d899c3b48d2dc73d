/*
 * Shows site badges in a BadgesPresenter and sizes them to fit. Each bounds change runs CheckSize,
 * which sets the view model's maximum badge size, a starting size on first run, and the page
 * layout. Layout passes optionally recompute an autosize and push the size to the presenter. The
 * wheel pages through badges and a double tap opens a card.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using ArmCross.Utils.CustomControls.BadgesPresenter;
using Avalonia.Media;
using ArmCross.ViewModels;

namespace ArmCross.Views {

  public class SitesMonitorControl : UserControl {
    private BadgesPresenter badgesPresenter;
    private bool sizeInitialized = false;
    private SitesMonitorViewModel vm;

    public SitesMonitorControl() {
      InitializeComponent();
      badgesPresenter = this.FindControl<BadgesPresenter>("badgesPresenter");
      // Until a SitesMonitorViewModel is set, vm is null and CheckSize does nothing.
      badgesPresenter.GetObservable(BoundsProperty).Subscribe(OnBoundsChanged);
    }

    private void SitesMonitorControl_LayoutUpdated(object sender, EventArgs e) {
      // Autosize is recomputed only when both calculateSize and Autosize are set; the current size
      // is pushed to the presenter on every layout pass.
      if (DataContext is SitesMonitorViewModel vm && vm.calculateSize && vm.Autosize) vm.BadgesSize = CalculateAutosize();
      if (DataContext is SitesMonitorViewModel vm1) {
        badgesPresenter.FillSize(vm1.BadgesSize);
      }
    }

    private void SitesMonitorControl_PointerWheelChanged(object sender, Avalonia.Input.PointerWheelEventArgs e) {
      // A negative wheel delta (scrolling down) moves to the next page; anything else moves to the
      // previous one.
      if (e.Delta.Y < 0)
        vm.Next();
      else
        vm.Previous();
    }

    private void BadgesPresenter_DoubleTapped(object sender, RoutedEventArgs e) {
      vm.OpenCard();
    }

    private void Control_BadgePointerPressed(object sender, BadgesPointerPressedEventArgs e) {
      badgesPresenter.CurrentItem = e.Badge.DataContext;
    }

    private void InitializeComponent() {
      AvaloniaXamlLoader.Load(this);
    }
    /// <summary>
    /// A badge is size wide and 0.7 of size tall; for example, a 315 by 210 presenter with size 100
    /// gives 3 per row and 2 rows, so 6 badges.
    /// </summary>
    public int ItemsFitsByRows {
      get {
        double titleHeight = badgesPresenter.Bounds.Height - 10; // footer: DockPanel id,name
        double titleWidth = badgesPresenter.Bounds.Width - 15; // scrollbar width
        int fitsPerRow = (int)Math.Floor(titleWidth / vm.BadgesSize);
        int rows = (int)Math.Floor(titleHeight / (vm.BadgesSize * 0.7));
        return rows * fitsPerRow;
      }
    }

    private void CheckSize() {
      if (vm != null && vm.Autosize) vm.BadgesSize = CalculateAutosize();
      if (vm != null && badgesPresenter != null) {
        // Largest size at which one 0.7-high row fits the presenter height, minus 15.
        vm.MaxBadgeSize = badgesPresenter.Bounds.Height / 0.7 - 15;
        
        if (!sizeInitialized){
          // Only the first time, the size starts at a third of the maximum and the current page is
          // rebuilt, overriding any autosize just computed.
          vm.BadgesSize = vm.MaxBadgeSize / 3;
          sizeInitialized = true;
          vm.UpdateCurrentPage();
        }
      }
      if (vm != null)
        vm.UpdatePages();
    }
    /// <summary>
    /// Starting with all badges in one row, drops a column while the unused height exceeds one row,
    /// then adjusts for overflow or leftover width. For example, 6 badges in a 316 by 210 presenter
    /// end at 3 per row in 2 rows with size 100, which returns 99.8.
    /// </summary>
    public double CalculateAutosize() {
      int count = badgesPresenter.Items.Count;
      double height = badgesPresenter.Bounds.Height - 10; // footer: DockPanel id,name
      double width = badgesPresenter.Bounds.Width - 16; // scrollbar width
      double size, empty, freeWidth;
      int rowSize = count, rows = 1;
      size = width / count;
      double occupiedHeight = rows * (size * 0.7);
      empty = height - occupiedHeight;
      while (empty > size * 0.7 && rowSize > 1) {
        rowSize--;
        size = width / rowSize;
        rows = (int)Math.Ceiling(count / (double)rowSize);
        occupiedHeight = rows * (size * 0.7);
        empty = height - occupiedHeight;
      }
      if (empty < 0) {
        freeWidth = (width - size * rowSize) / width;
        if (empty * -1 / (size * 0.7) < freeWidth / size) {
          rowSize++;
          rows = (int)Math.Ceiling(count / (double)rowSize);
        }
        size = (height / rows) / 0.7;
      }
      else
      {
        freeWidth = (width - size * rowSize) / width;
        if (empty / (size * 0.7) < freeWidth / size) {
          size = (height / rows) / 0.7;
        }
        else {
          if (rows > 1){
            while (rows - 1 < (rows * rowSize) - count && empty > 0){
              rowSize--;
              size = width / rowSize;
              occupiedHeight = rows * (size * 0.7);
              empty = height - occupiedHeight;
            }
            if (empty < 0) size = (height / rows) / 0.7;
          }
        }
      }
      return size - 0.2;
    }

    protected override void OnDataContextChanged(EventArgs e) {
      base.OnDataContextChanged(e);
      if (DataContext is SitesMonitorViewModel) {
        vm = DataContext as SitesMonitorViewModel;
        if (vm != null && badgesPresenter != null) {
          vm.MaxBadgeSize = badgesPresenter.Bounds.Height / 0.7 - 15;
        }
      }
    }
    private void OnBoundsChanged(Rect value) => CheckSize();
  }
}
