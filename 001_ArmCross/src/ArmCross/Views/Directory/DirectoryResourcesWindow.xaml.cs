/*
 * Code-behind for a window whose content is defined entirely in XAML, which is loaded once in the
 * constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.Directory
{
	public class DirectoryResourcesWindow: Window
	{
		public DirectoryResourcesWindow()
		{
			InitializeComponent();
		}

		

		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
