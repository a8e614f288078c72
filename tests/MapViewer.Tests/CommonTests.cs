/*
 * Exercises the viewer's shared helpers through their real effects: the settings file, vertex
 * validation, the error log, localization lookups, and the render types and icons built from
 * embedded resources. The tests share the application's static state and files, so each one checks
 * only the values it wrote itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Logging;
using MapViewer;
using Xunit;
using WinPoint = System.Windows.Point;

public class CommonTests
{
	[Fact]
	public void SettingsRoundTripThroughTheSettingsFile()
	{
		// The same key is saved twice so that the load below shows the later value replacing the
		// earlier one rather than sitting beside it.
		Mate.SettingSave("Map", "OsmOnlineZoom", "12.5");
		Mate.SettingSave("Map", "OsmOnlineZoom", "13");
		Mate.SettingSave("Map", "GoogleMapZoom", "7");

		Assert.Equal("13", Mate.SettingLoad("Map", "OsmOnlineZoom"));
		Assert.Equal("7", Mate.SettingLoad("Map", "GoogleMapZoom"));
		// A missing key and a missing section must both come back as null or empty, without
		// throwing.
		Assert.True(string.IsNullOrEmpty(Mate.SettingLoad("Map", "NoSuchKey")));
		Assert.True(string.IsNullOrEmpty(Mate.SettingLoad("NoSuchSection", "OsmOnlineZoom")));
	}

	[Fact]
	public void VerifyPointsCountsDistinctVertices()
	{
		var triangle = new List<WinPoint> { new WinPoint(1, 1), new WinPoint(2, 1), new WinPoint(2, 2) };
		// The three points have only two distinct positions because the last repeats the first, so
		// this list must fail a check for 3.
		var closedSegment = new List<WinPoint> { new WinPoint(1, 1), new WinPoint(2, 1), new WinPoint(1, 1) };

		// VerifyPoints is called both as an extension and as a static method; the triangle passes
		// when asked for 3 and fails when asked for 4.
		Assert.True(triangle.VerifyPoints(3));
		Assert.False(Mate.VerifyPoints(closedSegment, 3));
		Assert.False(Mate.VerifyPoints(triangle, 4));
		Assert.False(Mate.VerifyPoints(null, 3));
	}

	[Fact]
	public void SaveErrorWritesItsEntryToTheLog()
	{
		// A fresh GUID makes this run's lines findable in a log that may already hold earlier
		// entries.
		var marker = Guid.NewGuid().ToString();
		ErrorHandler.SaveError(new InvalidOperationException("broken " + marker), ErrorType.Error, ErrorSource.OpenMapFile);
		MyErrorHandler.Save("saved " + marker);

		var log = File.ReadAllText(Mate.strAppFolder + "MapViewer.log");
		// Exactly one log line must carry the exception message, and that same line must name the
		// error source.
		Assert.Contains("OpenMapFile", log.Split('\n').Single(l => l.Contains("broken " + marker)));
		Assert.Contains("saved " + marker, log);
	}

	[Fact]
	public void LocalizationGivesTheEntryOrTheKey()
	{
		D.Init();
		// A key containing spaces and a dash is looked up as one whole string.
		Assert.Equal("The MapPoint map {0} could not be loaded", D.W("MapPointNotLoad"));
		Assert.Equal("Too many track points are shown on the map.", D.W("GoogleMap - TooManyTracks"));
		Assert.Equal("Find", D.W("Find"));
	}

	[Fact]
	public void TypesInitBuildsRenderTypesFromEmbeddedResources()
	{
		D.Init();
		Types.Init();

		// The indexes are type codes: the listed polygon codes exist and carry texture brushes,
		// while code 15 is marked absent.
		Assert.Equal(1, Types.PolygonsTypes[0x50].Exist);
		Assert.IsType<System.Drawing.TextureBrush>(Types.PolygonsTypes[40].Brush);
		Assert.IsType<System.Drawing.TextureBrush>(Types.PolygonsTypes[26].Brush);
		Assert.Equal(0, Types.PolygonsTypes[15].Exist);
		Assert.Equal("Roads - Residential street", Types.LinesTypes[0x06].Description);
		Assert.Equal(1, Types.LabelType[0x2f06].Exist);
	}

	[Fact]
	public void MapResourcesLoadEveryEmbeddedIcon()
	{
		// The class is fetched by name through reflection, and its static Init is invoked;
		// afterwards every static field must hold a value.
		var resources = typeof(D).Assembly.GetType("MapViewer.MapResources");
		resources.GetMethod("Init").Invoke(null, null);

		Assert.All(resources.GetFields(), field => Assert.NotNull(field.GetValue(null)));
	}
}
