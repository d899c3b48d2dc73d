/*
 * Code-behind for a window with no logic of its own; its XAML markup is loaded during construction
 * and defines everything shown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.Directory
{
	public class DirectoryResourceAddWindow: Window
	{
		public DirectoryResourceAddWindow()
		{
			InitializeComponent();
		}

		

		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
