using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ArmCross.Utils.CustomControls.EventsViewer
{
	public partial class EventsViewer
	{		
        private static Control BuildDatetimeFilterTemplate()
        {
            var assets = AvaloniaLocator.Current.GetService<IAssetLoader>();

            return new Border
            {
                BorderThickness = new Thickness(2),
                Child = new StackPanel
                {
                    Background = Brushes.LightGray,
                    Children =
                    {
                        new Image
                        {
                            Source = new Bitmap(assets.Open(new Uri("resm:ArmCross.Assets.Images.icon_filter_datetime16.png?assembly=ArmCross"))),
                            Margin = new Thickness(6)
                        }
                    }
                }
            };
        }
	}
}
