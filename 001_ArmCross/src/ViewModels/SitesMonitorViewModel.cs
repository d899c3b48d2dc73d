/*
 * Pages the monitored sites (those with at least one device) for a monitor view, and sends arm or
 * disarm commands and opens dialogs for the selected site. AllSites holds the full ordered list
 * and DisplaySites holds the slice for the current Page. That slice is rebuilt by ShowPage, or
 * patched in place when sites come and go or the page capacity changes. Capacity comes from
 * MaxSitesOnPage: the configured limit, capped when Autosize is off by how many items the attached
 * SitesMonitorControl fits. Site collection events, SITE responses and configuration saves each
 * end by clamping Page and raising the paging properties the view binds to.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Views;
using ArmCross.Views.SiteCard;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class SitesMonitorViewModel : ViewModelBase
    {
		private ObservableCollection<SiteModel> allSites;
		public ObservableCollection<SiteModel> AllSites
		{
			get => allSites;
			set => this.RaiseAndSetIfChanged(ref allSites, value);
		}
		/// <summary>
		/// Holds the sites of the current page, in the same order as AllSites, so an index into it
		/// maps to AllSites index (Page - 1) * MaxSitesOnPage plus that index.
		/// </summary>
		public ObservableCollection<SiteModel> DisplaySites { get; set; }
		private int page;
		public int Page
		{
			get => page;
			set
			{
				// The slice is rebuilt before the field changes. ShowPage receives the new number
				// as an argument, so it does not depend on the old field value.
				ShowPage(value);
				page = value;

				if (Autosize)
                {
					SitesMonitorControl smc = UserControl as SitesMonitorControl;
					if (smc != null)
					{
						// With autosize on, the badge size is recomputed for every page change.
						// When no SitesMonitorControl is attached, calculateSize defers the work
						// to the UserControlChanged handler.
						BadgesSize = smc.CalculateAutosize();
					}
					else
                    {
						calculateSize = true;
					}					
				}
				this.RaiseAndSetIfChanged(ref page, value);
				this.RaisePropertyChanged(nameof(HavePrevious));
				this.RaisePropertyChanged(nameof(HaveNext));
			}
		}
		private double maxBadgeSize;
		public double MaxBadgeSize
        {
			get => maxBadgeSize;
			set => this.RaiseAndSetIfChanged(ref maxBadgeSize, value);
		}
		public bool ShowPageChanger => Pages > 1;
		public string PageInfo => $"{Page}/{Pages}";
		private int pages;
		public int Pages{
			get
			{
				// Caches the result in pages, which UpdateCurrentPage reads as the previous count.
				// Example: 25 sites at 10 per page gives ceil(2.5) = 3.
				pages = (AllSites != null)? (int)Math.Ceiling((decimal)AllSites.Count() / MaxSitesOnPage) : 0;
				return pages;
			}
		}
		private bool autosize;
		public bool Autosize
		{
			get => autosize;
			set
			{
				this.RaiseAndSetIfChanged(ref autosize, value);
				if (value)
				{
					// When autosize is switched on, the current page is clamped into range and
					// re-assigned, so its slice is rebuilt with the configured capacity.
					if (Pages != 0)
					{
						var temp = Page;
						if (Page > Pages)
							temp = Pages;
						Page = temp;
					}									
				}
				this.RaisePropertyChanged(nameof(HavePrevious));
				this.RaisePropertyChanged(nameof(HaveNext));
				this.RaisePropertyChanged(nameof(ShowPageChanger));
				if (!value)
					UpdatePages();

				if (value)
				{
					SitesMonitorControl smc = UserControl as SitesMonitorControl;
					if (smc != null)
					{
						BadgesSize = smc.CalculateAutosize();
					}
					else
					{
						calculateSize = true;
					}
				}
			}
		}
		public bool HavePrevious => Page > 1;
		public bool HaveNext => Page < Pages;
		private double badgesSize;
		public double BadgesSize
		{
			get => badgesSize;
			set
			{
				this.RaiseAndSetIfChanged(ref badgesSize, value);
				// With a fixed size, a new badge size can change ItemsFitsByRows, so the displayed
				// slice is trimmed or refilled.
				if (!Autosize)
					UpdateCurrentPage();
			}
		}
		private SiteModel currentSite;
		public SiteModel CurrentSite
		{
			get => currentSite;
			set => this.RaiseAndSetIfChanged(ref currentSite, value);
		}
		/// <summary>
		/// Returns the configured limit when Autosize is on. Otherwise it returns the smaller of
		/// that limit and the control's ItemsFitsByRows; for example, a limit of 12 with 9 fitting
		/// gives 9.
		/// </summary>
		public int MaxSitesOnPage
		{
			get
			{
				int result;
				if (Autosize)
					return App.ConfigurationService.Sites_MaxSitesOnPageInMonitor;
				else
				{
					if (UserControl != null)
					{
						if (UserControl is SitesMonitorControl)
						{
							if(App.ConfigurationService.Sites_MaxSitesOnPageInMonitor > (UserControl as SitesMonitorControl).ItemsFitsByRows)
								result = (UserControl as SitesMonitorControl).ItemsFitsByRows;
							else
								result = App.ConfigurationService.Sites_MaxSitesOnPageInMonitor;
						}
						else
							result = App.ConfigurationService.Sites_MaxSitesOnPageInMonitor;
					}
					else
						result = App.ConfigurationService.Sites_MaxSitesOnPageInMonitor;
				}
				return result;
			}
		}

		/// <summary>
		/// Set when a badge size was wanted but no SitesMonitorControl was attached; checked on
		/// each control change.
		/// </summary>
		public bool calculateSize = false;
        public SitesMonitorViewModel()
        {
			// DisplaySites and AllSites must exist before Page is assigned, because the Page
			// setter calls ShowPage, which fills one from the other.
			DisplaySites = new ObservableCollection<SiteModel>();
			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
			App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
			App.DataService.Sites.CollectionChanged += Sites_CollectionChanged;
			UserControlChanged += SitesMonitorViewModel_UserControlChanged;

			// Only sites that already have devices are monitored; later additions are filtered the
			// same way.
			AllSites = new ObservableCollection<SiteModel>(App.DataService.Sites.Where(s => s.Devices.Count != 0));
			
			MaxBadgeSize = 800;
			Page = 1;
			BadgesSize = 130;
			// Autosize is set last. Its setter re-assigns Page and requests the automatic badge
			// size once the earlier values are in place.
			Autosize = true;
		}

        private void SitesMonitorViewModel_UserControlChanged(object sender, EventArgs e)
        {
			// Completes a badge-size calculation that was requested before the control was
			// attached.
			if(calculateSize && UserControl != null)
            {
				SitesMonitorControl smc;
				if (UserControl is SitesMonitorControl)
				{
					smc = UserControl as SitesMonitorControl;
					BadgesSize = smc.CalculateAutosize();
				}
			}
        }

        private void Sites_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled per item. Every action still falls through to the
            // clamp and ShowPage below, which rebuilds the current page from AllSites.
            switch (e.Action)
            {                
                case NotifyCollectionChangedAction.Remove:
					
                    foreach (var site in e.OldItems)
                    {
						DelSiteFromMonitor((site as SiteModel).Id);
                    }
                    break;
                case NotifyCollectionChangedAction.Add:

                    foreach (SiteModel site in e.NewItems)
                    {
                        // Added sites without devices are not monitored. New sites go to the end
                        // of AllSites, so they appear immediately only when the last page is shown
                        // and has room.
                        if (site.Devices != null && site.Devices.Count != 0)
                        {
							AllSites.Add(site);
							if (Page == Pages && DisplaySites.Count < MaxSitesOnPage)
							{
								DisplaySites.Add(site);
							}
						}                            
                    }
                    break;

            }
			if (DisplaySites.Count == 0)
				Previous();
			this.RaisePropertyChanged(nameof(Pages));
			if (Page > Pages)
				Page = Pages;
			// Rebuilds the slice after the incremental edits above, so the page always matches
			// AllSites positions.
			ShowPage(Page);

			this.RaisePropertyChanged(nameof(HavePrevious));
			this.RaisePropertyChanged(nameof(HaveNext));
			this.RaisePropertyChanged(nameof(ShowPageChanger));
			this.RaisePropertyChanged(nameof(PageInfo));
		}

        private void DelSiteFromMonitor(int id)
        {
            // Removes the site from AllSites and, if it was shown, also from DisplaySites. The
            // next site is then pulled in so the page stays full.
            var siteForMA = AllSites.FirstOrDefault(s => s.Id == id);
			if (siteForMA != null)
			{
				AllSites.Remove(siteForMA);
				var sufmd = DisplaySites.FirstOrDefault(s => s.Id == id);
				if (sufmd != null)
				{
					DisplaySites.Remove(sufmd);
					if(Pages > 1)
                    {
						ShlFirstFromNextPage();
					}
				}
				else
                {
					// IndexOf runs after the removal. Whatever this branch leaves, the caller's
					// ShowPage rebuilds the page afterwards.
					var index = AllSites.IndexOf(siteForMA);
					if(index < (Page - 1) * MaxSitesOnPage)
                    {
						DisplaySites.RemoveAt(0);
						ShlFirstFromNextPage();
					}
				}
			}
		}

		public void UpdatePages()
        {
			
			this.RaisePropertyChanged(nameof(MaxSitesOnPage));
			this.RaisePropertyChanged(nameof(HavePrevious));
			this.RaisePropertyChanged(nameof(HaveNext));
			this.RaisePropertyChanged(nameof(ShowPageChanger));
			this.RaisePropertyChanged(nameof(PageInfo));
			UpdateCurrentPage();			
		}
		/// <summary>
		/// Called after one site has been removed from AllSites. The current page's last slot then
		/// holds the former first item of the next page. Example: 10 per page on page 2 reads index
		/// 19, which held index 20 before the removal.
		/// </summary>
		private void ShlFirstFromNextPage()
        {
			var indexNew = (MaxSitesOnPage * Page) - 1;

			if (indexNew < AllSites.Count)
			{
				var siteNew = AllSites[indexNew];
				if (siteNew != null)
					DisplaySites.Add(siteNew);
			}
		}
        /// <summary>
        /// A saved configuration can change the configured page limit, so the page count, the
        /// current page and the badge size are all recomputed.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {

			this.RaisePropertyChanged(nameof(Pages));
			if (Page > Pages)
				Page = Pages;
			ShowPage(Page);

			this.RaisePropertyChanged(nameof(HavePrevious));
			this.RaisePropertyChanged(nameof(HaveNext));
			this.RaisePropertyChanged(nameof(ShowPageChanger));
			this.RaisePropertyChanged(nameof(PageInfo));

			if (Autosize)
			{
				SitesMonitorControl smc = UserControl as SitesMonitorControl;
				if (smc != null)
					BadgesSize = smc.CalculateAutosize();
				else
					calculateSize = true;
			}
		}
		/// <summary>
		/// Reshapes the current slice in place after MaxSitesOnPage has changed, keeping the page
		/// number where possible. It compares the cached pages with a fresh Pages to detect a
		/// shrinking page count.
		/// </summary>
		public void UpdateCurrentPage()
        {
			if(DisplaySites.Count > MaxSitesOnPage)
            {
				if (Page == 1)
                {
					while(DisplaySites.Count > MaxSitesOnPage)
						DisplaySites.RemoveAt(DisplaySites.Count - 1);
				}
				else
                {
					// Shrinking capacity moves the page start earlier by (Page - 1) times the
					// shrink. Example: page 3 showing indices 20..29 with the new capacity 8 gives
					// count = 2 * 2 = 4, so indices 19..16 are prepended, then the slice is
					// trimmed to 16..23.
					var count = (DisplaySites.Count - MaxSitesOnPage) * (Page - 1);
					var firstDisplay = AllSites.IndexOf(DisplaySites.First());

					for(int i = firstDisplay - 1; i >= firstDisplay - count; i--)
					{						
						DisplaySites.Insert(0, AllSites[i]);
                    }
					while (DisplaySites.Count > MaxSitesOnPage)
						DisplaySites.RemoveAt(DisplaySites.Count - 1);
				}
            }
			
            // Compares against the page count cached before this call; if more pages are now
            // needed, the page is rebuilt.
            if ((double)AllSites.Count / MaxSitesOnPage > pages && Page == page)
            {
				ShowPage(Page);
            }
				
			var locpages = pages;
			// The page was the last one and the page count dropped, so it moves to the new last
			// page.
			if (locpages == Page && locpages > Pages)
            {
				Page = Pages;
			}
			else if(Page != 1 && DisplaySites.Count < MaxSitesOnPage && Page < locpages)
			{
				
				// Growing capacity moves the page start later. Example: page 2 showing 8..15 with
				// the new capacity 10 gives chilcount = 1 * 2 = 2, which drops 8 and 9. Then li =
				// 15 and maxIndex = 4 + 15 + 1 = 20, which appends 16..19.
				var chilcount = (Page - 1) * (MaxSitesOnPage - DisplaySites.Count);
				if (chilcount < DisplaySites.Count)
				{
					for (int i = chilcount - 1; i >= 0; i--)
					{
						DisplaySites.RemoveAt(i);
					}

					if (DisplaySites.Count > 0)
					{
						int li = AllSites.IndexOf(DisplaySites.Last());
						int maxIndex = MaxSitesOnPage - DisplaySites.Count;
						if (AllSites.Count < maxIndex + li + 1)
							maxIndex = AllSites.Count;
						else
							maxIndex = maxIndex + li + 1;

						if (li < AllSites.Count - 1)
						{
							for (int i = li + 1; i < maxIndex; i++)
							{
								DisplaySites.Add(AllSites[i]);
							}
						}
					}
					else
						ShowPage(Page);
				}
				else
				{
					// When too few items remain to trim, the view steps back a page if later items
					// exist, otherwise it jumps to the last page, ceil(count / capacity).
					if((Page) * MaxSitesOnPage < AllSites.Count)
						Previous();
					else
                    {
						var newPage = (int)Math.Ceiling((double)AllSites.Count / MaxSitesOnPage);
						Page = newPage;
					}
				}				
			}			
			// With a single page, every site after the last shown one is appended.
			if(DisplaySites.Count < MaxSitesOnPage && (DisplaySites.Count != AllSites.Count && (Pages == 1)))
            {				
				var li = AllSites.IndexOf(DisplaySites.Last());
					
				if (li < AllSites.Count - 1)
				{
					for (int i = li + 1; i < AllSites.Count; i++)
					{
						DisplaySites.Add(AllSites[i]);
					}
				}
            }
			if (Page == 1 && (DisplaySites.Count < MaxSitesOnPage && DisplaySites.Count != AllSites.Count))
            {
				// On page 1, the page is topped up after its last item. Example: capacity 10
				// showing 0..5 of 20 appends 6..9; the end is capped at the last index.
				int recountInt = MaxSitesOnPage - DisplaySites.Count;
				int start = AllSites.IndexOf(DisplaySites.Last()) + 1;
				int end = start + recountInt - 1;
				if (end >= AllSites.Count) end = AllSites.Count - 1;
				for (int i = start; i <= end; i++)
				{
					DisplaySites.Add(AllSites[i]);
				}
            }
			// When every site fits on one page, the view returns to page 1.
			if (MaxSitesOnPage > AllSites.Count && Page != 1)
				Page = 1;
			this.RaisePropertyChanged(nameof(HavePrevious));
			this.RaisePropertyChanged(nameof(HaveNext));
			this.RaisePropertyChanged(nameof(ShowPageChanger));
			this.RaisePropertyChanged(nameof(PageInfo));
		}
		private void ShowPage(int _page)
        {
			DisplaySites.Clear();
			// Shows AllSites[(_page - 1) * M, min(_page * M, Count)). Example: page 3 with M = 10
			// and 25 sites shows indices 20..24.
			int start = (_page - 1) * MaxSitesOnPage;
			int end = _page * MaxSitesOnPage;
			if (end >= AllSites.Count)
			{
				end = AllSites.Count;
			}
			for (int i = start; i < end; i++)
			{
				DisplaySites.Add(AllSites[i]);
			}
			this.RaisePropertyChanged(nameof(DisplaySites));
		}
		private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
		{
			// Only SITE responses affect the monitor. The work is handed to the shell service as
			// an action and not run inline.
			switch (response.Query)
			{
				case "SITE":
					{
						App.ShellService.AddAction(new Action(() => 
						{
							var model = JsonConvert.DeserializeObject<VallalinResponseModel<SiteModel>>(packet);

							// The site is looked up both in the monitored list and in the data
							// service, whose copy supplies the current device list.
							var site = AllSites.FirstOrDefault(s => s.Id == model.Data.Id);
							var site1 = App.DataService.Sites.FirstOrDefault(s => s.Id == model.Data.Id);
							if (site != null)
							{                                
								if (site1.Devices == null || site1.Devices.Count == 0)
								{
									var tempIndex = AllSites.IndexOf(site);                                    

									AllSites.Remove(site);
									// Only removals at or before the current page shift its
									// contents. A removal on a later page leaves the displayed
									// slice unchanged.
									if(tempIndex < Page * MaxSitesOnPage)
                                    {
										if(tempIndex >= (Page - 1) * MaxSitesOnPage)
                                        {
											var delDSite = DisplaySites.FirstOrDefault(s => s.Id == site.Id);
											if(delDSite != null)
												DisplaySites.Remove(delDSite);
											ShlFirstFromNextPage();
										}
										else
                                        {
											// A site on an earlier page was removed, so the window
											// slides forward by one: the next page's first item is
											// added and the old first item is dropped.
											ShlFirstFromNextPage();
											DisplaySites.RemoveAt(0);
										}
									}									
                                }
							}
							else
							{
								// A site gaining devices is appended to AllSites and shown only if
								// the current page has room.
								if (site1.Devices != null && site1.Devices.Count != 0)
								{
									AllSites.Add(site1);
									if (DisplaySites.Count < MaxSitesOnPage)
										DisplaySites.Add(site1);
								}
							}
							// If the last site of a page was removed, the view steps back so it is
							// not left on an empty page.
							if (DisplaySites.Count == 0)
								Previous();
							this.RaisePropertyChanged(nameof(DisplaySites));
							this.RaisePropertyChanged(nameof(PageInfo));
							this.RaisePropertyChanged(nameof(Pages));
							this.RaisePropertyChanged(nameof(HavePrevious));
							this.RaisePropertyChanged(nameof(HaveNext));
							this.RaisePropertyChanged(nameof(ShowPageChanger));
						}));
						break;
					}
			}			
		}		
		public void Previous()
		{
			if (Page > 1)
				Page--;
			this.RaisePropertyChanged(nameof(PageInfo));
		}
		public void Next()
		{
			if (Page < Pages)
				Page++;
			this.RaisePropertyChanged(nameof(PageInfo));
		}
		public void Arm()
		{
			if(CurrentSite != null)
            {
                // Devices with Parted equal to 0 get one whole-device arm command. Other devices
                // get one command per section linked to this site in DeviceSites, skipping the
                // section value -1; if no section matches, nothing is sent for that device.
                foreach (var device in CurrentSite.Devices)
                {
					if (device.Parted == 0)
						App.RequestService.DeviceCommand(device.Id, new RequestArm<RequestEmpty>(new RequestEmpty()));
					else
                    {
						List<int> sections = new List<int>();
                        foreach (var dSite in App.DataService.DeviceSites)
                        {
							if(dSite.DeviceId == device.Id && dSite.Section != -1 && (long)dSite.Site == CurrentSite.Id)
                            {
								sections.Add(dSite.Section);
                            }
                        }
						foreach (var section in sections)
						{
							App.RequestService.DeviceCommand(device.Id, new RequestArm<RequestSection<int>>(new RequestSection<int>(section)));
						}
					}
						
				}
            }
		}
		public void Disarm()
		{
			if (CurrentSite != null)
			{
				// Mirrors Arm with disarm requests: one whole-device command, or one command per
				// linked section.
				foreach (var device in CurrentSite.Devices)
				{
					if (device.Parted == 0)
						App.RequestService.DeviceCommand(device.Id, new RequestDisarm<RequestEmpty>(new RequestEmpty()));
					else
					{
						List<int> sections = new List<int>();
						foreach (var dSite in App.DataService.DeviceSites)
						{
							if (dSite.DeviceId == device.Id && dSite.Section != -1 && (long)dSite.Site == CurrentSite.Id)
							{
								sections.Add(dSite.Section);
							}
						}
						foreach (var section in sections)
						{
							App.RequestService.DeviceCommand(device.Id, new RequestDisarm<RequestSection<int>>(new RequestSection<int>(section)));
						}
					}

				}
			}
		}
		/// <summary>
		/// async void lets a command handler await the modal card window without returning a task.
		/// </summary>
		public async void OpenCard()
		{
			if (CurrentSite != null)
			{
				var scw = new CardWindow(CurrentSite);
				await scw.ShowDialog(App.MainWindow);
			}
		}
		public void OpenInfo()
		{
			if (CurrentSite != null)
			{
				// The creator view model gets the selected site and false, and its UserControl is
				// pointed back at the window. The dialog is not awaited, so OpenInfo returns once
				// it is shown.
				var siteCreateWindow = new SiteCreatorWindow()
				{
					DataContext = new SiteCreatorViewModel(CurrentSite, false)
				};
				((SiteCreatorViewModel)siteCreateWindow.DataContext).UserControl = siteCreateWindow;
				siteCreateWindow.ShowDialog(App.MainWindow);
			}
		}

		/// <summary>
		/// Detaches the configuration handler only; the constructor's other event subscriptions are
		/// not removed here.
		/// </summary>
		~SitesMonitorViewModel()
        {
			App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
		}
	}
}
