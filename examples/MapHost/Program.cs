// A short example host: a code-only WPF window whose Grid shows MapVector on the sample map with one subscriber.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MapViewer;

namespace MapHost
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			var grid = new Grid();
			var window = new Window { Title = "MapViewer example", Width = 900, Height = 650, Content = grid };
			// Everything below runs in Loaded, after the window and its Grid have been shown,
			// rather than before Run starts.
			window.Loaded += (sender, e) =>
			{
				// sample.mp is looked for in the executable's folder, and no zones or routes are
				// passed.
				var map = new MapVector(grid, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.mp"), 100,
					new MapZoneInfo[0], new MapRouteInfo[0]);
				map.LoadMap();
				map.ShowVeldatixObject(new MapVeldatixInfo(1)
				{
					Latitude = 55.7520,
					Longitude = 37.6100,
					Title = "Radio 1",
					Note = "On duty",
					NoteColor = System.Drawing.Color.LightGray,
					StatusColor = System.Drawing.Color.LimeGreen
				}, true);
				// Each selection overwrites the window title with the selected subscriber's id.
				map.OnObjectSelected += id => window.Title = "MapViewer example: subscriber " + id + " selected";
			};
			// Run blocks until the window closes; WPF needs the STA thread that STAThread gives
			// Main.
			new Application().Run(window);
		}
	}
}
