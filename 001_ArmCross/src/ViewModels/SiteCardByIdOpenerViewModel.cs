/*
 * Looks up a site while the user types: each non-null change to SearchText runs Search, which
 * picks the first loaded site whose id contains the text and shows its name. OpenSiteCard shows
 * that site's card as a modal dialog over the main window, then Close clears the state and closes
 * the owning window.
 */
using System;
using System.Linq;
using ArmCross.Models;
using ArmCross.Views;
using ArmCross.Views.SiteCard;
using ReactiveUI;

namespace ArmCross.ViewModels;

public class SiteCardByIdOpenerViewModel : ViewModelBase, IDisposable
{
	private string searchText;

	private string siteName;

	private SiteModel findedSite;

	public string SearchText
	{
		get
		{
			return searchText;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref searchText, value, "SearchText");
			if (value != null)
			{
				Search(value);
			}
		}
	}

	public string SiteName
	{
		get
		{
			return siteName;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref siteName, value, "SiteName");
		}
	}

	public void Search(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			findedSite = null;
			SiteName = "";
		}
		else
		{
			// This is a substring match, not equality: typing 12 picks site 312 if that site comes
			// earlier in the list than site 12.
			findedSite = App.DataService.Sites.FirstOrDefault((SiteModel s) => s.Id.ToString().Contains(text));
			SiteName = findedSite?.Name;
		}
	}

	public void OpenSiteCard()
	{
		if (findedSite != null)
		{
			new CardWindow(findedSite).ShowDialog(App.MainWindow);
			Close();
		}
	}

	public void Close()
	{
		Dispose();
		if (UserControl != null)
		{
			(UserControl as SiteCardByIdOpenerWindow).Close();
		}
	}

	public void Dispose()
	{
		findedSite = null;
		SiteName = null;
		searchText = null;
	}
}
