/*
 * Code-behind for a window whose whole layout and bindings come from its XAML, which is loaded
 * when the window is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.Directory
{
	public class AlarmReasonsListWindow: Window
	{
		public AlarmReasonsListWindow()
		{
			InitializeComponent();
		}

		

		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
