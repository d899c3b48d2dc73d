/*
 * Code-behind for a window with no behaviour in code; the constructor only loads the XAML, which
 * supplies all controls and any bindings.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.Directory
{
	public class DirectoryTypeAddOtherLang: Window
	{
		public DirectoryTypeAddOtherLang()
		{
			InitializeComponent();
		}

	
		

		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
