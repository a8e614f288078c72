/*
 * Tests the location lookup and the place address window against a local GeoServer started on a
 * free loopback port. The saved GeoService settings are pointed at that server before it starts,
 * and the server answers from places.xml in the test output folder.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Common;
using GeoService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PlaceAddressTests
{
	private static int FreePort()
	{
		// Port 0 makes the system pick a free port. The listener is stopped again so GeoServer can
		// bind the same port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private static GeoServer StartGeoService(int port)
	{
		Mate.SettingSave("GeoService", "LocationUrl", "http://127.0.0.1:" + port + "/location");
		// The {0} and {1} placeholders take the latitude and longitude of the requested place.
		Mate.SettingSave("GeoService", "AddressUrl0", "http://127.0.0.1:" + port + "/reverse?format=xml&lat={0}&lon={1}");
		return new GeoServer(port, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.xml"));
	}

	[Fact]
	public void MyLocationIsWhatTheServiceAnswersOrNull()
	{
		var port = FreePort();
		using (StartGeoService(port))
		{
			var location = Mate.GetMyLocation();
			Assert.Equal(55.7558, location.latitude);
			Assert.Equal(37.6173, location.longitude);
		}
		// Once the server is disposed nothing answers the location URL, and the lookup returns
		// null instead of throwing.
		Assert.Null(Mate.GetMyLocation());
	}

	[Fact]
	public void PlaceAddressReachesTheWindowAtTheClickedPoint()
	{
		using (StartGeoService(FreePort()))
		{
			// Localization is unloaded so the window title can be compared with the fixed text
			// "Place address".
			DialogTests.UnloadLocalization();
			Mate.GetPlaceAddressAsync(59.9390, 30.3150, 0, -1, 120, 80);

			Form window = null;
			var watch = Stopwatch.StartNew();
			// The address window opens asynchronously, so the loop polls every 100 ms for up to 20
			// seconds for a form holding a read-only TextBox.
			while (window == null && watch.Elapsed < TimeSpan.FromSeconds(20))
			{
				Thread.Sleep(100);
				window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<TextBox>().Any(t => t.ReadOnly));
			}
			Assert.NotNull(window);
			string text = null, title = null;
			System.Drawing.Point location = default(System.Drawing.Point);
			// The form is read and closed through Invoke so that the work runs on the form's own
			// thread.
			window.Invoke(new MethodInvoker(() =>
			{
				title = window.Text;
				text = window.Controls.OfType<TextBox>().Single().Text;
				location = window.Location;
				window.Close();
			}));
			Assert.Equal("Place address", title);
			Assert.Equal("Palace Square, Saint Petersburg, Russia", text);
			// The window opens at the 120, 80 passed to the call.
			Assert.Equal(new System.Drawing.Point(120, 80), location);
		}
	}
}
