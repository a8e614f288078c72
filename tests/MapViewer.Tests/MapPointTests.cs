/*
 * Tests that zones, routes and points of interest appear as the right shapes and pushpins on a
 * live MapPoint map control. Each test makes a fresh 400 by 300 map of Europe, shows an object,
 * reads back its vertices, colours or position, and checks that hiding or editing removes the
 * shape.
 */
using System.Linq;
using AxMapPoint;
using Common;
using MapPoint;
using MapViewer;
using Xunit;
using Location = MapPoint.Location;

public class MapPointTests
{
	/// <summary>
	/// With a 400 by 300 control the map's centre is pixel (200,150), which the pushpin test uses
	/// as its hit point.
	/// </summary>
	private static AxMappointControl NewMapControl()
	{
		var control = new AxMappointControl { Width = 400, Height = 300 };
		control.NewMap(GeoMapRegion.geoMapEurope);
		return control;
	}

	private static double[] LatLons(Shape shape)
	{
		// Vertices comes back as an object array of Location values, flattened here into latitude,
		// longitude pairs for a direct array comparison.
		return ((object[])shape.Vertices).Cast<Location>().SelectMany(l => new[] { l.Latitude, l.Longitude }).ToArray();
	}

	[Fact]
	public void ZoneShowsAsAFilledPolygonAndHidesWhileEdited()
	{
		var control = NewMapControl();
		var zone = new MapPointZoneInfo(new MapZoneInfo(4, "Depot", "#FF102030", true, "(55.75,37.6),(55.76,37.61),(55.77,37.59)"));

		zone.ShowZone(control);
		// a closed outline (first vertex repeated at the end): MapPoint fills only that
		Assert.Equal(new[] { 55.75, 37.6, 55.76, 37.61, 55.77, 37.59, 55.75, 37.6 }, LatLons(zone.Zone));
		Assert.True(zone.Zone.Fill.Visible);
		Assert.False(zone.Zone.Line.Visible);
		// MapPoint colours keep red in the low byte, so "#FF102030" (red 0x10, green 0x20, blue
		// 0x30) becomes 0x302010.
		Assert.Equal(0x302010, zone.Zone.Fill.ForeColor);

		// Editing hands back a shape with the same closed outline and clears Zone. Once the zone
		// is marked hidden, ShowZone draws nothing.
		var edited = zone.BeginEditZone(control);
		Assert.Equal(new[] { 55.75, 37.6, 55.76, 37.61, 55.77, 37.59, 55.75, 37.6 }, LatLons(edited));
		Assert.Null(zone.Zone);

		zone.EndEditZone();
		zone.MapZoneInfo.SetShow(false);
		zone.ShowZone(control);
		Assert.Null(zone.Zone);
	}

	[Fact]
	public void RouteShowsAsALineAndTakesANewColour()
	{
		var control = NewMapControl();
		var route = new MapPointRouteInfo(new MapRouteInfo(2, "Patrol", "#FF0000FF", 50, true,
			"<Route><Point Lat=\"55.75\" Lon=\"37.6\" Name=\"\" KeyPoint=\"False\"/><Point Lat=\"55.76\" Lon=\"37.61\" Name=\"\" KeyPoint=\"False\"/></Route>"));

		route.ShowRoute(control);
		Assert.Equal(new[] { 55.75, 37.6, 55.76, 37.61 }, LatLons(route.Route));
		Assert.False(route.Route.Fill.Visible);
		// "#FF0000FF" is pure blue, which lands in the high byte as 0xFF0000.
		Assert.Equal(0xFF0000, route.Route.Line.ForeColor);

		route.SetColor("#FF00FF00");
		Assert.Equal(0x00FF00, route.Route.Line.ForeColor);
		Assert.Equal("#FF00FF00", route.MapRouteInfo.Color);

		Assert.NotNull(route.BeginEditRoute(control));
		Assert.Null(route.Route);

		// While the route is being edited Route is null, but the new colour is still kept and
		// shows up as 0x332211 once the route is drawn again.
		route.SetColor("#FF112233");
		route.EndEditRoute();
		route.ShowRoute(control);
		Assert.Equal(0x332211, route.Route.Line.ForeColor);
	}

	[Fact]
	public void PointOfInterestIsPinnedWhereItIsAndRemovedWhenHidden()
	{
		var control = NewMapControl();
		var map = control.ActiveMap;
		// The MapPointImages folder is created before SetIcon runs.
		Mate.CreateCommonDir(Mate.strAppFolder + "MapPointImages\\");
		var pointInfo = new PointInfo { Id = 7, Name = "Gate", Icon = Mate.strAppFolder + "Resources/StationDefault.png", ShowOnMap = true };
		pointInfo.SetCoordinates(50.01, 10.02);
		var poi = new MapPointPOI(map);

		poi.SetIcon(pointInfo);
		poi.ShowObjectOnMap(pointInfo);

		Assert.Equal("Gate", poi.Pushpin.Name);
		Assert.NotNull(map.Symbols.ItemByID(poi.Pushpin.Symbol));
		// Centring the map on the pushpin's coordinates puts it at the control's centre pixel,
		// where it must be the only object found.
		map.GoToLatLong(50.01, 10.02, 0);
		Assert.Same(poi.Pushpin, map.ObjectsFromPoint(200, 150).Cast<object>().Single());

		// A bitmap icon must also end up as a symbol registered in the map.
		pointInfo.Icon = Mate.strAppFolder + "Resources/StationDefault.bmp";
		poi.SetIcon(pointInfo);
		poi.ShowObjectOnMap(pointInfo);
		Assert.NotNull(map.Symbols.ItemByID(poi.Pushpin.Symbol));

		// Hiding the point removes the pushpin itself, so the centre pixel then has no objects.
		pointInfo.ShowOnMap = false;
		poi.ShowObjectOnMap(pointInfo);
		Assert.Null(poi.Pushpin);
		Assert.Empty(map.ObjectsFromPoint(200, 150).Cast<object>());
	}
}
