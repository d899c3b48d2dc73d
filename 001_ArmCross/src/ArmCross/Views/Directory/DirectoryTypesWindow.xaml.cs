/*
 * Code-behind for a window that adds nothing in code; its XAML markup, loaded at construction,
 * defines the whole view.
 */
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.Directory
{
	public class DirectoryTypesWindow:Window
	{
		public DirectoryTypesWindow()
		{
			InitializeComponent();
		}

		

		private void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
