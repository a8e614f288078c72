/*
 * Tests for the zone and route data records, the brush wrappers built on them, and the saved tile
 * server URL. Zones and routes are built from the raw strings they are stored as, and each test
 * checks what is parsed from them and how copies and colour changes behave.
 */
using System.IO;
using System.Linq;
using Common;
using MapViewer;
using Xunit;

public class MapInfoTests
{
	[Fact]
	public void ZoneReadsItsPointsText()
	{
		// Each "(a,b)" pair gives one point with Y taken from the first number and X from the
		// second, so the second pair gives X = 37.61 and Y = 55.76.
		var zone = new MapZoneInfo(4, "Depot", "#FF102030", true, "(55.75,37.6),(55.76,37.61),(55.77,37.59)");

		Assert.Equal(3, zone.Points.Count);
		Assert.Equal(37.61, zone.Points[1].X);
		Assert.Equal(55.76, zone.Points[1].Y);
		Assert.Empty(new MapZoneInfo(-1, "", "#FF000000", true, "").Points);
	}

	[Fact]
	public void ZoneCopyIsDeep()
	{
		var zone = new MapZoneInfo(4, "Depot", "#FF102030", true, "(55.75,37.6),(55.76,37.61),(55.77,37.59)");
		// The copy gets its own point list and colour, so removing a point and recolouring the
		// copy leaves the original's 3 points and its colour as they were.
		var copy = zone.Copy();
		copy.Points.RemoveAt(0);
		copy.SetColor("#FF000000");

		Assert.Equal(3, zone.Points.Count);
		Assert.Equal("#FF102030", zone.Color);
	}

	[Fact]
	public void RouteReadsItsXmlAndSkipsBadPoints()
	{
		// The point whose Lat is "bad" is dropped, so three Point elements yield two points, and
		// text that is not XML yields none.
		var route = new MapRouteInfo(2, "Patrol", "#FF0000FF", 50, true,
			"<Route><Point Lat=\"55.75\" Lon=\"37.6\" Name=\"Start\" KeyPoint=\"True\"/>" +
			"<Point Lat=\"bad\" Lon=\"37.6\" Name=\"\" KeyPoint=\"False\"/>" +
			"<Point Lat=\"55.76\" Lon=\"37.61\" Name=\"\" KeyPoint=\"False\"/></Route>");

		Assert.Equal(2, route.Points.Count);
		Assert.Equal("Start", route.Points[0].Name);
		Assert.True(route.Points[0].IsKeyPoint);
		Assert.Equal(37.61, route.Points[1].Longitude);
		Assert.Empty(new MapRouteInfo(2, "", "", 0, true, "not xml").Points);
	}

	[Fact]
	public void ZoneAndRouteBrushesTakeTheirColour()
	{
		var zone = new MapTatukZoneInfo(new MapZoneInfo(4, "", "#FF102030", true, "(55.75,37.6),(55.76,37.61),(55.77,37.59)"));
		// The colour's own alpha is replaced: "#FF102030" gives a brush colour of alpha 0x60 with
		// red 0x10, green 0x20 and blue 0x30.
		Assert.Equal(System.Drawing.Color.FromArgb(0x60, 0x10, 0x20, 0x30).ToArgb(), zone.Brush.Color.ToArgb());

		var ingitZone = new MapIngitZoneInfo(new MapZoneInfo(4, "", "#FF102030", true, ""));
		// SetColor updates the wrapped zone's colour string and the brush together.
		ingitZone.SetColor("#FF405060");
		Assert.Equal("#FF405060", ingitZone.MapZoneInfo.Color);
		Assert.Equal(System.Drawing.Color.FromArgb(0x60, 0x40, 0x50, 0x60).ToArgb(), ingitZone.Brush.Color.ToArgb());
	}

	[Fact]
	public void OsmTilesUrlIsKeptInItsFileAndTheDefaultRemovesIt()
	{
		var file = Mate.strAppFolder + "OsmTiles.xml";
		// Setting the URL writes OsmTiles.xml with the URL in its Path attribute, and an empty
		// value deletes the file, after which the getter returns the default tile server.
		MapSettings.OsmTilesUrl = "http://127.0.0.1:9/tiles/";

		Assert.True(File.Exists(file));
		var doc = new System.Xml.XmlDocument();
		doc.Load(file);
		Assert.Equal("http://127.0.0.1:9/tiles/", doc.DocumentElement.Attributes["Path"].Value);

		MapSettings.OsmTilesUrl = "";
		Assert.Equal("http://b.tile.openstreetmap.org/", MapSettings.OsmTilesUrl);
		Assert.False(File.Exists(file));
	}
}
