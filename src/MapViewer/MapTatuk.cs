/*
 * Shows a map from one of several TatukGIS sources inside a WPF Grid and draws application
 * objects, zones, routes, user points, tracks, an animated marker and a coverage bitmap over it.
 * The constructor wraps the zone and route collections and measures DPI. LoadMap must run next: it
 * picks the source from the file name, creates the viewer in a WindowsFormsHost, records the map
 * bounds in degrees and in map units, and adds four overlay vector layers whose paint events do
 * all the custom drawing. Mouse and keyboard handlers set shared state fields (the create and edit
 * wrappers, editPoint, ctrlDown, newPointInfo) that the paint handlers read, and the paint
 * handlers in turn refresh the screen-space arrays and rectangles that the next mouse event
 * hit-tests. The public Map overrides change veldatixList, the track list or the create/edit state
 * and then invalidate the viewer, while degrees are converted to and from map units through
 * currentCs, which works in radians for non-WGS systems.
 */
using Common;
using Common.Location;
using Common.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using TatukGIS.NDK;
using TatukGIS.NDK.WinForms;
using Brushes = System.Drawing.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Forms.Cursor;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontStyle = System.Drawing.FontStyle;
using LinearGradientBrush = System.Drawing.Drawing2D.LinearGradientBrush;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using ToolTip = System.Windows.Controls.ToolTip;

namespace MapViewer
{
	/// <summary>
	/// Nearly every public member returns early or does nothing until LoadMap has set mapIsLoaded,
	/// and most also bail out once the viewer control has been disposed, so callers may invoke them
	/// in any state without exceptions from a missing viewer.
	/// </summary>
	public class MapTatuk : Map
	{
		/// <summary>
		/// Overlay whose PaintLayer handler draws zones, routes, user points and tracks, clipped to
		/// the map bounds; it is assigned only after LoadMap gets past every failure exit, so it
		/// stays null when loading fails.
		/// </summary>
		public TGIS_LayerVector TrackAndPointLayer { private set; get; }

		/// <summary>
		/// Becomes true only on the last statement of LoadMap; every early return there leaves it
		/// false.
		/// </summary>
		public override bool IsLoaded { get { return mapIsLoaded; } }

		/// <summary>
		/// Holds either the literal OpenStreetMap, a name beginning with PixelStore_ followed by a
		/// database catalog, or a file path whose extension selects the map type in LoadMap.
		/// </summary>
		private readonly string fileName;
		private TatukMapType mapType;
		private readonly Grid parentGrid;

		private WindowsFormsHost windowsFormsHost;

		/// <summary>
		/// Shapes on this layer belong to the displayed objects; abonentLayer_PaintShape draws each
		/// one from the object stored in the shape's TagPointer.
		/// </summary>
		private TGIS_LayerVector abonentLayer;
		/// <summary>
		/// Despite its name, this overlay draws the point being placed, the zone or route under
		/// creation or edit, and the Ctrl selection rectangle.
		/// </summary>
		private TGIS_LayerVector trackAnimationLayer;
		private TGIS_LayerVector coverageLayer;
		/// <summary>
		/// Objects shown through ShowVeldatixObject, keyed by id; the emergency object, rescue
		/// objects created in SetEmergencyState and the animated track marker may live on
		/// abonentLayer without being in this dictionary.
		/// </summary>
		private readonly Dictionary<int, VeldatixTatukObject> veldatixList = new Dictionary<int, VeldatixTatukObject>();
		/// <summary>
		/// Id followed by ShowVeldatixObject, which recenters the map whenever that object is
		/// updated; -1 means nothing is followed.
		/// </summary>
		private int lookingForObjectId = -1;
		/// <summary>
		/// Updated on left and right clicks on an object, before OnObjectSelected is raised.
		/// </summary>
		public int SelectedObjectId = -1;

		/// <summary>
		/// Stays null until LoadMap has passed the file-type checks, so members that dereference it
		/// without checking mapIsLoaded assume a loaded map.
		/// </summary>
		private TGIS_ViewerWnd GIS;
		private XmlDocument tatukMapDoc;
		/// <summary>
		/// Taken from the first base layer with a known coordinate system, else from the viewer;
		/// GetMapCoordinates and GetLatLonFromMapCoordinates depend on it.
		/// </summary>
		private TGIS_CSCoordinateSystem currentCs;

		/// <summary>
		/// One tooltip is reused for objects, user points and route key points; its Tag records
		/// what it currently describes so mouse moves over the same target do not reopen it.
		/// </summary>
		private readonly ToolTip veldatixToolTip = new ToolTip();
		private readonly Run toolTipRun1 = new Run();
		private readonly Run toolTipRun2 = new Run();

		private bool mapIsLoaded;
		/// <summary>
		/// Map extent in degrees, used to reject objects, coverage and positions that lie off the
		/// loaded map.
		/// </summary>
		private double boundLatMin, boundLatMax, boundLngMin, boundLngMax;
		/// <summary>
		/// The same extent in map units, used for clipping and for ignoring clicks outside the map.
		/// </summary>
		private double boundYMin, boundYMax, boundXMin, boundXMax;

		/// <summary>
		/// Handed out and then decremented on every object creation and BringToFront call, so
		/// successive calls receive ever smaller values starting from one million.
		/// </summary>
		private int currentIndex = 1000000;	// Положение нового объекта в стеке на карте
		/// <summary>
		/// Recomputed by SetDeltaValues on load and after every zoom change, so an arrow key moves
		/// by a fixed screen distance at any zoom.
		/// </summary>
		private double deltaX, deltaY;		// Смещение центра при нажатии на кнопку направления
		/// <summary>
		/// Screen DPI divided by 96, for example 1.5 at 144 DPI; used to scale object icons and to
		/// turn pixel positions into WPF units for the tooltip.
		/// </summary>
		private readonly float dpiXkoef = 1, dpiYkoef = 1;
		/// <summary>
		/// Created in LoadMap; AnimateTrack starts and stops it, and each tick advances the
		/// animated marker by one track point.
		/// </summary>
		private DispatcherTimer timer;
		/// <summary>
		/// animateTrackIndex is -1 when no track is animated; trackPointIndex is the next point of
		/// that track to show.
		/// </summary>
		private int animateTrackIndex = -1, trackPointIndex;
		private readonly List<AbonentPath> abonentPathes = new List<AbonentPath>();
		/// <summary>
		/// Marker moved along the animated track; it is not in veldatixList, so clicks and hovers
		/// never find it.
		/// </summary>
		private VeldatixTatukObject animateAbonent;

		/// <summary>
		/// Set when ShowVeldatixObject centers the map, and read by the one-shot GIS_BeforePaint so
		/// a saved OSM position does not override that center.
		/// </summary>
		private bool _osmOnlineCoordinatesIsSetting;
		/// <summary>
		/// ctrlDown records a Ctrl press that began with no mouse button held; conturCreate is true
		/// while a selection rectangle is open; mouseMove tells a drag from a plain click.
		/// </summary>
		private bool ctrlDown, conturCreate, mouseMove;
		/// <summary>
		/// Corners of the Ctrl selection rectangle in viewer pixel coordinates.
		/// </summary>
		private Point conturBegPoint, conturEndPoint;

		public ObservableCollection<MapTatukZoneInfo> MapZoneCollection;
		/// <summary>
		/// Index of the vertex or midpoint handle grabbed on mouse down, -1 for none; both are
		/// reset on every mouse up.
		/// </summary>
		private int editPoint = -1, editPointVirt = -1;
		/// <summary>
		/// editMapZoneInfo is a copy made by BeginEditZone, so drags change the copy and not the
		/// wrapper in MapZoneCollection; createMapZoneInfo is the zone being drawn.
		/// </summary>
		private MapTatukZoneInfo editMapZoneInfo, createMapZoneInfo;
		/// <summary>
		/// Half side of the square vertex handle; hit tests accept offsets from -4 to +4 inclusive,
		/// a 9 by 9 pixel box.
		/// </summary>
		private const int CORN_RADIUS = 4;
		/// <summary>
		/// Set once a double click has given the new zone at least three points or EndCreateZone
		/// ends creation; after that clicks no longer add points.
		/// </summary>
		private bool createZoneComplete;
		/// <summary>
		/// Last mouse position during creation, the loose end of the dashed preview line.
		/// </summary>
		private Point curCreatePoint;
		/// <summary>
		/// Screen rectangle of each user point icon, keyed by point id; rebuilt on every paint and
		/// read by GIS_MouseMove for tooltips.
		/// </summary>
		private readonly Dictionary<int, Rectangle> pointsRectList = new Dictionary<int, Rectangle>();

		public ObservableCollection<MapTatukRouteInfo> MapRouteCollection;
		private MapTatukRouteInfo editMapRouteInfo, createMapRouteInfo;
		private bool createRouteComplete;

		/// <summary>
		/// Coverage bitmap with its geographic corners; null means nothing is drawn by
		/// coverageLayer.
		/// </summary>
		private DisplayCoverageMapInfo? mapCoverage;

		/// <summary>
		/// Non-null between BeginCreatePoint and EndCreatePoint; a left click inside the map stores
		/// its coordinates here.
		/// </summary>
		private PointInfo newPointInfo;

		/// <summary>
		/// Object drawn with the red emergency glow; it may or may not also be in veldatixList,
		/// which decides whether it is later demoted or removed.
		/// </summary>
		private VeldatixTatukObject emergencyVeldatixObject;
		/// <summary>
		/// Objects kept visible during the emergency display, keyed by id; entries not in
		/// veldatixList are removed again by RemoveEmergencyState.
		/// </summary>
		private readonly Dictionary<int, VeldatixTatukObject> rescueList = new Dictionary<int, VeldatixTatukObject>();

		/// <summary>
		/// Only wraps the incoming collections and reads the screen DPI; no viewer or layer exists
		/// until LoadMap is called.
		/// </summary>
		public MapTatuk(Grid grid, string pathToMap, ObservableCollection<MapZoneInfo> mapZoneCollection, ObservableCollection<MapRouteInfo> mapRouteCollection)
		{
			fileName = pathToMap;
			parentGrid = grid;

			// Получим MapTatukZoneInfo
			MapZoneCollection = new ObservableCollection<MapTatukZoneInfo>();
			foreach (var mapZoneInfo in mapZoneCollection)
			{
				// Zones whose point list fails VerifyPoints(3) are left out here and again in
				// RenderMapZones and RenderZone; routes are taken as they come.
				if (mapZoneInfo.Points.VerifyPoints(3))
					MapZoneCollection.Add(new MapTatukZoneInfo(mapZoneInfo));
			}

			MapRouteCollection = new ObservableCollection<MapTatukRouteInfo>();
			foreach (var mapRouteInfo in mapRouteCollection)
				MapRouteCollection.Add(new MapTatukRouteInfo(mapRouteInfo));

			// A 1 by 1 bitmap supplies a Graphics for reading the DPI; at 96 DPI both coefficients
			// are 1, at 120 DPI they are 1.25.
			using (var g = Graphics.FromImage(new Bitmap(1, 1)))
			{
				dpiXkoef = g.DpiX / 96;
				dpiYkoef = g.DpiY / 96;
			}

			MapResources.Init();
			D.Init();
		}

		/// <summary>
		/// Chooses the map type from fileName, builds the viewer and its base layers, and on any
		/// failure shows a red message in the grid instead and returns with mapIsLoaded still
		/// false. On success it records the bounds, adds the overlay layers and tooltip, wires the
		/// mouse events and sets the initial zoom.
		/// </summary>
		public override void LoadMap()
		{
			bool mapOk = false;
			XmlNode layersList = null;
			// Default tile server from the settings; a .tilesurl file replaces it below.
			string tilesUrl = MapSettings.OsmTilesUrl;
			// Здесь тип карты определим
			if (fileName == "OpenStreetMap")
			{
				mapType = TatukMapType.OsmOnline;
				mapOk = true;
			}
			else if (fileName.StartsWith("PixelStore_"))
			{
				// The catalog name is whatever follows the 11-character PixelStore_ prefix, used
				// when the connection string is built.
				mapType = TatukMapType.PixelStore;
				mapOk = true;
			}
			else if (File.Exists(fileName))
			{
				mapOk = true;
				// Extensions are compared in lower case, so .TTKGP and .ttkgp are treated the
				// same.
				if (fileName.ToLower().EndsWith(".ttkgp"))
				{
					mapType = TatukMapType.TtkgpFile;
				}
				else if (fileName.ToLower().EndsWith(".spmap"))
				{
					mapType = TatukMapType.MapInfo;

					// With a null resolver, loading the settings document fetches no external
					// resources it might reference.
					tatukMapDoc = new XmlDocument { XmlResolver = null };
					try
					{
						tatukMapDoc.Load(fileName);
						// The file is accepted only if it has a Settings/Layers node; each child
						// of that node describes one layer.
						layersList = tatukMapDoc.SelectSingleNode("Settings/Layers");
						mapOk = (layersList != null);
					}
					catch
					{
						mapOk = false;
					}
				}
				else if (fileName.ToLower().EndsWith(".osm"))
				{
					mapType = TatukMapType.OsmFile;
				}
				else if (fileName.ToLower().EndsWith(".tilesurl"))
				{
					try
					{
						// Only the first line is read; a value without a trailing slash gets one
						// so the {level}/{col}/{row} template below joins as a path, and an empty
						// or unreadable file marks the map as failed.
						tilesUrl = File.ReadAllLines(fileName)[0];
						if (!tilesUrl.EndsWith("/"))
							tilesUrl += "/";
						ErrorHandler.SaveEntry(ErrorType.Info, ErrorSource.MapModule, string.Format("tilesUrl = {0}", tilesUrl));
					}
					catch
					{
						mapOk = false;
					}
					// The type is set even when reading failed; the mapOk check below returns
					// before it is used.
					mapType = TatukMapType.OsmOnline;
				}
				else
					mapOk = false;
			}

			// Covers unknown names, missing files, unsupported extensions and unreadable settings
			// or tile files; a host left from an earlier LoadMap call is detached first.
			if (!mapOk)
			{
				if (windowsFormsHost != null)
				{
					parentGrid.Children.Remove(windowsFormsHost);
					windowsFormsHost.Child = null;
				}
				var loadingError = new TextBlock
				{
					Text = D.W("GWX_LoadMapError"),
					Foreground = new SolidColorBrush(Color.FromArgb(120, 255, 0, 0)),
					FontSize = 22,
					TextWrapping = TextWrapping.Wrap,
					HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
					VerticalAlignment = System.Windows.VerticalAlignment.Center
				};
				parentGrid.Children.Add(loadingError);
				return;
			}

			// The viewer is a WinForms control, hosted in WPF through WindowsFormsHost.
			GIS = new TGIS_ViewerWnd
			{
				Dock = System.Windows.Forms.DockStyle.Fill,
				MinZoomSize = -5,
				CachedPaint = true,
				IncrementalPaint = true,
			};
			windowsFormsHost = new WindowsFormsHost
			{
				Child = GIS,
			};
			// Keyboard navigation is wired on the WPF host, whose Preview events see the keys
			// before they are routed on.
			windowsFormsHost.PreviewKeyDown += windowsFormsHost_PreviewKeyDown;
			windowsFormsHost.PreviewKeyUp += windowsFormsHost_PreviewKeyUp;
			parentGrid.Children.Add(windowsFormsHost);

			switch (mapType)
			{
				case TatukMapType.TtkgpFile:
					try
					{
						// Open errors are ignored; an empty viewer is caught by the IsEmpty check
						// after the switch.
						GIS.Open(fileName);
					}
					catch
					{ }

					if (!GIS.IsEmpty)
					{
						// Labels of every vector layer in the project are drawn in layer order
						// rather than on top.
						foreach (var item in GIS.Items)
						{
							var layer = item as TGIS_LayerVector;
							if (layer != null)
								layer.LabelsOnTop = false;
						}
					}
				break;

				case TatukMapType.MapInfo:
					foreach (XmlNode layerNode in layersList)
					{
						try
						{
							// A layer node without a Path attribute throws here, and the catch
							// below skips that layer only.
							var path = layerNode.Attributes["Path"].Value;
							int ind = path.LastIndexOf('.');
							// OSM entries listed in the settings file are skipped; ind > 0 means a
							// path that merely starts with a dot is not treated as having an
							// extension.
							if (ind > 0 && path.Substring(ind).ToLower() == ".osm")
								continue;
							var layer = new TGIS_LayerTAB
							{
								Path = path,
								IncrementalPaint = true,
								CachedPaint = true,
								LabelsOnTop = false
							};
							ind = layer.Path.LastIndexOf('\\');
							// The layer name is the part after the last backslash, so
							// C:\maps\roads.tab is named roads.tab.
							layer.Name = (ind >= 0 && layer.Path.Length > ind) ? layer.Path.Substring(ind + 1) : layer.Path;

							// Получить Params.Area.SmartSize
							int val;
							// A missing or non-numeric SmartSize counts as 1, giving -1 below.
							try { val = int.Parse(layerNode.Attributes["SmartSize"].Value); }
							catch { val = 1; }
							layer.Params.Area.SmartSize = -val;	// Отрицательное значение означает размер в пикселах

							// Получить Params.MinScale
							try { val = int.Parse(layerNode.Attributes["DrawingScale"].Value); }
							catch { val = 0; }
							// DrawingScale 5000 gives MinScale 1/5000 = 0.0002; zero, negative or
							// unparsable values leave MinScale untouched.
							if (val > 0)
								layer.Params.MinScale = 1.0 / val;

							// The initializer's IncrementalPaint = true is overridden here, so
							// these layers are added with it off.
							layer.IncrementalPaint = false;
							GIS.Add(layer);

							// The first layer with a known coordinate system fixes currentCs for
							// the whole map.
							if (currentCs == null && !(layer.CS is TGIS_CSUnknownCoordinateSystem))
								currentCs = layer.CS;
						}
						catch
						{}
					}
				break;

				case TatukMapType.OsmFile:
					var layerOsm = new TGIS_LayerOSM
					{
						Path = fileName, 
						IncrementalPaint = true,
						CachedPaint = true,
						LabelsOnTop = false
					};
					int col = layerOsm.Path.LastIndexOf('\\');
					// Named after the file part of the path, as for the MapInfo layers.
					layerOsm.Name = (col >= 0 && layerOsm.Path.Length > col) ? layerOsm.Path.Substring(col + 1) : layerOsm.Path;
					try
					{
						GIS.Add(layerOsm);
					}
					catch
					{}

					if (currentCs == null && !(layerOsm.CS is TGIS_CSUnknownCoordinateSystem))
						currentCs = layerOsm.CS;
				break;

				case TatukMapType.OsmOnline:
					// The web tiles layer is configured by a key=value text with CRLF line ends;
					// the four identical Url lines carry the {level}, {col} and {row}
					// placeholders.
					var layerWebTiles = new TGIS_LayerWebTiles();
					var sbOsmOnline = new StringBuilder();
					sbOsmOnline.Append("Storage=WEBTILES");
					sbOsmOnline.Append("\r\n");
					sbOsmOnline.Append("Name=mapquest_osm");
					sbOsmOnline.Append("\r\n");
					sbOsmOnline.Append("Caption=OpenStreetMaps Tiles");
					sbOsmOnline.Append("\r\n");
					sbOsmOnline.Append("Style=TMS");
					sbOsmOnline.Append("\r\n");

					sbOsmOnline.Append("Url1=" + tilesUrl + "{level}/{col}/{row}.{ext}");
					sbOsmOnline.Append("\r\n");
					sbOsmOnline.Append("Url2=" + tilesUrl + "{level}/{col}/{row}.{ext}");
					sbOsmOnline.Append("\r\n");
					sbOsmOnline.Append("Url3=" + tilesUrl + "{level}/{col}/{row}.{ext}");
					sbOsmOnline.Append("\r\n");
					sbOsmOnline.Append("Url4=" + tilesUrl + "{level}/{col}/{row}.{ext}");
					sbOsmOnline.Append("\r\n");
					sbOsmOnline.Append("Format=png");
					sbOsmOnline.Append("\r\n");
					layerWebTiles.Path = sbOsmOnline.ToString();
					layerWebTiles.IncrementalPaint = true;
					layerWebTiles.CachedPaint = true;
					layerWebTiles.LabelsOnTop = false;
					GIS.Add(layerWebTiles);
					// The tile layer's coordinate system is taken unconditionally, and only this
					// map type hooks GIS_BeforePaint to restore the last position.
					currentCs = layerWebTiles.CS;
					GIS.BeforePaint += GIS_BeforePaint;
				break;

				case TatukMapType.PixelStore:
					StringBuilder sb;
					sb = new StringBuilder();
					// The PixelStore layer is also configured by key=value text; the connection
					// string's catalog comes from fileName, so PixelStore_Maps opens catalog Maps.
					sb.Append("[TatukGIS Layer]");
					sb.Append("\r\n");
					sb.Append("Storage=PixelStore2");
					sb.Append("\r\n");
					sb.Append("Layer=BigMapLayer");
					sb.Append("\r\n");
					sb.Append("Dialect=MSSQL");
					sb.Append("\r\n");
					sb.Append("ReadOnly=True");
					sb.Append("\r\n");
					sb.Append("ADONET=Integrated Security=SSPI;Data Source=localhost\\SQLExpress;Initial Catalog=");
					sb.Append(fileName.Substring(11));
					sb.Append(";Connection Timeout=30");
					sb.Append("\r\n");
					sb.Append("Provider=System.Data.SqlClient");
					sb.Append("\r\n");

					var layerPixelStore = new TGIS_LayerPixelStoreAdoNet2
					{
						Path = sb.ToString(),
						IncrementalPaint = true,
						CachedPaint = true,
						LabelsOnTop = false,
						Name = @"layerPixel"
					};

					try
					{
						GIS.Add(layerPixelStore);
					}
					catch (Exception ex)
					{
						// A failed Add is logged; the IsEmpty check below then reports the failure
						// on screen.
						ErrorHandler.SaveError(ex, ErrorType.Error, ErrorSource.MapModule, "");
					}

					if (currentCs == null && !(layerPixelStore.CS is TGIS_CSUnknownCoordinateSystem))
						currentCs = layerPixelStore.CS;
					break;
			}

			// Reached when Open or every Add failed; the viewer is detached and replaced by the
			// error text.
			if (GIS.IsEmpty)
			{
				parentGrid.Children.Remove(windowsFormsHost);
				windowsFormsHost.Child = null;
				var loadingError = new TextBlock
					{
						Text = D.W("GWX_LoadMapError"),
						Foreground = new SolidColorBrush(Color.FromArgb(120, 255, 0, 0)),
						FontSize = 22,
						TextWrapping = TextWrapping.Wrap,
						HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
						VerticalAlignment = System.Windows.VerticalAlignment.Center
					};
				parentGrid.Children.Add(loadingError);
				return;
			}

			// Falls back to the viewer's own system when no base layer reported a known one.
			if (currentCs == null)
				currentCs = GIS.CS;

			// For a WGS 84 map the extent is already in degrees, so the bounds are copied
			// directly.
			if (currentCs.WKT == "WGS_84")
			{
				boundLatMin = GIS.Extent.YMin;
				boundLatMax = GIS.Extent.YMax;
				boundLngMin = GIS.Extent.XMin;
				boundLngMax = GIS.Extent.XMax;
			}
			else
			{
				// Without a known coordinate system no conversion is possible, so loading stops
				// with mapIsLoaded false.
				if (currentCs.WKT == "UNKNOWN")
				{
					parentGrid.Children.Remove(windowsFormsHost);
					windowsFormsHost.Child = null;
					var unknownCs = new TextBlock
					{
						Text = D.W("UnknownCoordinateSystem"),
						Foreground = new SolidColorBrush(Color.FromArgb(120, 255, 0, 0)),
						FontSize = 22,
						TextWrapping = TextWrapping.Wrap,
						HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
						VerticalAlignment = System.Windows.VerticalAlignment.Center
					};
					parentGrid.Children.Add(unknownCs);
					return;
				}
				else
				{
					// The top-left corner gives the maximum latitude and minimum longitude and the
					// bottom-right corner the opposite pair; ToWGS returns radians, so 0.5 becomes
					// 0.5 × 180 / π ≈ 28.65 degrees.
					TGIS_Point ptMax = currentCs.ToWGS(new TGIS_Point(GIS.Extent.XMin, GIS.Extent.YMax));
					boundLatMax = ptMax.Y * 180 / Math.PI;
					boundLngMin = ptMax.X * 180 / Math.PI;
					ptMax = currentCs.ToWGS(new TGIS_Point(GIS.Extent.XMax, GIS.Extent.YMin));
					boundLngMax = ptMax.X * 180 / Math.PI;
					boundLatMin = ptMax.Y * 180 / Math.PI;
				}
			}
			// The map-unit bounds are kept as well, for clipping and click tests that need no
			// conversion.
			boundYMin = GIS.Extent.YMin;
			boundYMax = GIS.Extent.YMax;
			boundXMin = GIS.Extent.XMin;
			boundXMax = GIS.Extent.XMax;

			// The four overlays share the map's coordinate system and extent and have caching off,
			// so their paint handlers run on every redraw and reflect the current state.
			TrackAndPointLayer = new TGIS_LayerVector
				{
					CS = currentCs,
					Extent = GIS.Extent,
					IncrementalPaint = false,
					CachedPaint = false,
				};
			TrackAndPointLayer.PaintLayer += trackAndPointLayer_PaintLayer;
			GIS.Add(TrackAndPointLayer);

			// Unlike the other overlays this one paints per shape, so each object shape reaches
			// abonentLayer_PaintShape separately.
			abonentLayer = new TGIS_LayerVector
				{
					CS = currentCs,
					Extent = GIS.Extent,
					IncrementalPaint = false,
					CachedPaint = false,
				};
			abonentLayer.PaintShape += abonentLayer_PaintShape;
			GIS.Add(abonentLayer);

			trackAnimationLayer = new TGIS_LayerVector
				{
					CS = currentCs,
					Extent = GIS.Extent,
					IncrementalPaint = false,
					CachedPaint = false,
				};
			trackAnimationLayer.PaintLayer += trackAnimationLayer_PaintLayer;
			GIS.Add(trackAnimationLayer);

			coverageLayer = new TGIS_LayerVector
				{
					CS = currentCs,
					Extent = GIS.Extent,
					IncrementalPaint = false,
					CachedPaint = false,
				};
			coverageLayer.PaintLayer += coverageLayer_PaintLayer;
			GIS.Add(coverageLayer);

			// Absolute placement means the offsets set in GIS_MouseMove are screen positions in
			// WPF units.
			veldatixToolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
			veldatixToolTip.Visibility = Visibility.Hidden;
			var veldatixPanel = new StackPanel
				{
					Orientation = System.Windows.Controls.Orientation.Vertical,
					Margin = new Thickness(3, 2, 3, 2)
				};
			// The first run shows a title or name; the second shows an object's note and is
			// collapsed for points and route vertices.
			var textblock = new TextBlock(toolTipRun1) { Margin = new Thickness(1) };
			veldatixPanel.Children.Add(textblock);
			textblock = new TextBlock(toolTipRun2) { Margin = new Thickness(1) };
			veldatixPanel.Children.Add(textblock);
			veldatixToolTip.Content = veldatixPanel;
			windowsFormsHost.ToolTip = veldatixToolTip;

			// Its interval is set by AnimateTrack before each start.
			timer = new DispatcherTimer();
			timer.Tick += AnimateTimer_Tick;

			GIS.Mode = TGIS_ViewerMode.Drag;		// Необходимо для Animate
			// Zooms to the whole map and then ten times closer.
			GIS.FullExtent();
			GIS.Zoom = GIS.Zoom * 10;

			GIS.MouseHover += GIS_MouseHover;
			GIS.MouseWheel += GIS_MouseWheel;
			GIS.MouseMove += GIS_MouseMove;
			GIS.MouseDown += GIS_MouseDown;
			GIS.MouseUp += GIS_MouseUp;
			GIS.MouseDoubleClick += GIS_MouseDoubleClick;
			GIS.ZoomChange += GIS_ZoomChange;
			GIS.CursorForSelect = Cursors.Arrow;
			// Needs the bounds captured above; GIS_ZoomChange repeats it on every zoom.
			SetDeltaValues();
			GIS.Focus();
			mapIsLoaded = true;
		}

		/// <summary>
		/// Runs once, at the first paint of an online map, and restores the view: saved coordinates
		/// and zoom if present, only the zoom if ShowVeldatixObject already centered the map,
		/// otherwise the current location from a background lookup with hard-coded fallback
		/// coordinates.
		/// </summary>
		private void GIS_BeforePaint(object sender, PaintEventArgs e)
		{
			// Unsubscribing first makes this a one-shot handler even if the code below throws.
			GIS.BeforePaint -= GIS_BeforePaint;
			if (mapType == TatukMapType.OsmOnline)
			{
				double zoom = 0.17, latitude = 55.034967, longitude = 82.936285;
				try
				{
					string strLatitude = Mate.SettingLoad("Map", "OsmOnlineLatitude");
					string strLongitude = Mate.SettingLoad("Map", "OsmOnlineLongitude");
					// Missing settings and the text NaN both count as no saved position.
					if (!string.IsNullOrEmpty(strLatitude) && strLatitude != "NaN" && !string.IsNullOrEmpty(strLongitude) && strLongitude != "NaN")
					{
						// When ShowVeldatixObject has already centered the map, the saved center
						// is skipped and only the zoom is restored.
						if (!_osmOnlineCoordinatesIsSetting)
						{
							double tempDouble;
							// Commas are turned into points so a value saved as 55,5 parses as
							// 55.5 under the invariant culture.
							if (double.TryParse(strLatitude.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out tempDouble))
								latitude = tempDouble;
							if (double.TryParse(strLongitude.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out tempDouble))
								longitude = tempDouble;
							GIS.CenterPtg = GetMapCoordinates(longitude, latitude);
						}
						string strZoom = Mate.SettingLoad("Map", "OsmOnlineZoom");
						if (!string.IsNullOrEmpty(strZoom))
							zoom = Double.Parse(strZoom, CultureInfo.InvariantCulture);
						GIS.Zoom = zoom;
					}
					else if (_osmOnlineCoordinatesIsSetting)
					{
						GIS.Zoom = zoom;
					}
					else
					{
						// The lookup runs off the UI thread; RunWorkerCompleted applies the center
						// on the thread that started the worker, keeping the default coordinates
						// when no location was returned.
						var backgroundWorker = new BackgroundWorker();
						backgroundWorker.DoWork += (b, ex) =>
						{
							var currentLocation = Mate.GetMyLocation();
							if (currentLocation != null)
							{
								longitude = currentLocation.longitude;
								latitude = currentLocation.latitude;
							}
						};
						backgroundWorker.RunWorkerCompleted += (b, ex) =>
						{
							GIS.CenterPtg = GetMapCoordinates(longitude, latitude);
							GIS.Zoom = zoom;
						};
						backgroundWorker.RunWorkerAsync();
					}
				}
				catch
				{ }
			}
		}

		/// <summary>
		/// Keeps keyboard focus on the viewer while the mouse rests over it, so wheel and arrow
		/// keys reach it.
		/// </summary>
		private void GIS_MouseHover(object sender, EventArgs e)
		{
			GIS.Focus();
		}

		/// <summary>
		/// Arrows and the numeric pad pan by deltaX or deltaY, plus and minus zoom by 1.2 in or
		/// out, F1 raises OnShowHelp, Ctrl arms the selection rectangle and Escape removes the last
		/// point of a zone or route under creation.
		/// </summary>
		private void windowsFormsHost_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			switch (e.Key)
			{
				case System.Windows.Input.Key.NumPad8:
				case System.Windows.Input.Key.Up:
					GIS.Center = new TGIS_Point(GIS.Center.X, GIS.Center.Y + deltaY);
					GIS.Focus();
					e.Handled = true;
					break;
				case System.Windows.Input.Key.NumPad2:
				case System.Windows.Input.Key.Down:
					GIS.Center = new TGIS_Point(GIS.Center.X, GIS.Center.Y - deltaY);
					GIS.Focus();
					e.Handled = true;
					break;
				case System.Windows.Input.Key.NumPad4:
				case System.Windows.Input.Key.Left:
					GIS.Center = new TGIS_Point(GIS.Center.X - deltaX, GIS.Center.Y);
					GIS.Focus();
					e.Handled = true;
					break;
				case System.Windows.Input.Key.NumPad6:
				case System.Windows.Input.Key.Right:
					GIS.Center = new TGIS_Point(GIS.Center.X + deltaX, GIS.Center.Y);
					GIS.Focus();
					e.Handled = true;
					break;
				case System.Windows.Input.Key.Add:
					// Zoom 2.0 becomes 2.4 with plus and returns to 2.0 with minus.
					GIS.Zoom = GIS.Zoom * 1.2;
					GIS.Focus();
					e.Handled = true;
					break;
				case System.Windows.Input.Key.Subtract:
					GIS.Zoom = GIS.Zoom / 1.2;
					GIS.Focus();
					e.Handled = true;
					break;
				case System.Windows.Input.Key.F1:
					var showHelp = OnShowHelp;
					if (showHelp != null)
						showHelp(null, null);
					break;
				case System.Windows.Input.Key.LeftCtrl:
				case System.Windows.Input.Key.RightCtrl:
					// Ctrl pressed while a mouse button is held does not arm the rectangle; a
					// negative GetAsyncKeyState result is taken as held down.
					if (Mate.GetAsyncKeyState(Keys.LButton) >= 0 && Mate.GetAsyncKeyState(Keys.RButton) >= 0)
						ctrlDown = true;
					break;
				case System.Windows.Input.Key.Escape:
					// Escape removes points one at a time, only until creation is complete and
					// only while points remain.
					if (createMapZoneInfo != null && !createZoneComplete && createMapZoneInfo.MapZoneInfo.Points.Count > 0)
					{
						createMapZoneInfo.MapZoneInfo.Points.RemoveAt(createMapZoneInfo.MapZoneInfo.Points.Count - 1);
						GIS.Invalidate();
					}
					if (createMapRouteInfo != null && !createRouteComplete && createMapRouteInfo.MapRouteInfo.Points.Count > 0)
					{
						createMapRouteInfo.MapRouteInfo.Points.RemoveAt(createMapRouteInfo.MapRouteInfo.Points.Count - 1);
						GIS.Invalidate();
					}
					break;
			}
		}

		/// <summary>
		/// Releasing Ctrl closes an open selection rectangle and reports the objects inside it, the
		/// same as releasing the mouse button does.
		/// </summary>
		private void windowsFormsHost_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.LeftCtrl || e.Key == System.Windows.Input.Key.RightCtrl)
			{
				if (ctrlDown)
				{
					ctrlDown = false;
					if (conturCreate)
					{
						conturCreate = false;
						RaiseMapConturEvent();
					}
					GIS.Invalidate();
				}
			}
		}

		/// <summary>
		/// Converts the selection rectangle from pixels to map units and raises MapConturEvent with
		/// the ids of veldatixList objects whose map coordinates lie inside, edges included.
		/// </summary>
		private void RaiseMapConturEvent()
		{
			if (MapConturEvent != null)
			{
				Rect tempRectangle;
				if (mouseMove)
				{
					TGIS_Point ptFirst = GIS.ScreenToMap(new Point(conturBegPoint.X, conturBegPoint.Y));
					TGIS_Point ptSecond = GIS.ScreenToMap(new Point(conturEndPoint.X, conturEndPoint.Y));
					tempRectangle = new Rect(Math.Min(ptFirst.X, ptSecond.X), Math.Min(ptFirst.Y, ptSecond.Y), Math.Abs(ptSecond.X - ptFirst.X), Math.Abs(ptSecond.Y - ptFirst.Y));
				}
				else
				{
					// A click without dragging becomes a box one icon wide around the click: 10
					// pixels each side for icon format 0 (20 by 20) and 14 otherwise (28 by 28).
					int halfIconSize = (MapSettings.MapIconFormat == 0) ? 20 / 2 : 28 / 2;
					TGIS_Point ptFirst = GIS.ScreenToMap(new Point(conturBegPoint.X - halfIconSize, conturBegPoint.Y - halfIconSize));
					TGIS_Point ptSecond = GIS.ScreenToMap(new Point(conturEndPoint.X + halfIconSize, conturEndPoint.Y + halfIconSize));
					tempRectangle = new Rect(Math.Min(ptFirst.X, ptSecond.X), Math.Min(ptFirst.Y, ptSecond.Y), Math.Abs(ptSecond.X - ptFirst.X), Math.Abs(ptSecond.Y - ptFirst.Y));
				}
				List<int> listId = new List<int>();
				foreach (VeldatixTatukObject veldatixObject in veldatixList.Values)
				{
					if (veldatixObject.MapCoords.X >= tempRectangle.Left && veldatixObject.MapCoords.X <= tempRectangle.Left + tempRectangle.Width && veldatixObject.MapCoords.Y >= tempRectangle.Top && veldatixObject.MapCoords.Y <= tempRectangle.Top + tempRectangle.Height)
						listId.Add(veldatixObject.ObjectId);
				}
				var mapConturEvent = MapConturEvent;
				if (mapConturEvent != null)
					mapConturEvent(this, new MapConturEventArgs(listId));
			}
		}

		private void GIS_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// One notch of 120 zooms in by 1 + 120/400 = 1.3 or out by 1/1.3 ≈ 0.77, centered on
			// the cursor.
			if (e.Delta == 0) return;
			if (e.Delta > 0)
				GIS.ZoomBy(1 + Math.Abs(e.Delta / 400.0), e.X, e.Y);
			else
				GIS.ZoomBy(1 / (1 + Math.Abs(e.Delta / 400.0)), e.X, e.Y);
		}

		/// <summary>
		/// Handles in turn: placing a new point, adding a zone point, grabbing a zone handle,
		/// adding a route point, grabbing or renaming a route vertex, starting a Ctrl selection,
		/// then selecting an object or asking for the address of an empty spot. The Ctrl branch
		/// returns before object selection.
		/// </summary>
		private void GIS_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (GIS.IsEmpty || GIS.IsDisposed) return;
			GIS.Focus();							// Без этого не возникает MouseWheel
			mouseMove = false;

			// Определение точки при её создании
			if (newPointInfo != null && e.Button == MouseButtons.Left)
			{
				// Переведем координаты экрана в GPS-координаты
				TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
				// Clicks outside the loaded map's bounds are ignored while placing a point.
				if (tempPoint.X >= boundXMin && tempPoint.X <= boundXMax && tempPoint.Y >= boundYMin && tempPoint.Y <= boundYMax)
				{
					double longitude, latitude;
					// GetLatLonFromMapCoordinates fills its longitude parameter first, so the
					// local named latitude here receives the longitude; the zone point stored
					// below therefore holds longitude in X and latitude in Y, the order
					// GetZonePoints reads.
					GetLatLonFromMapCoordinates(tempPoint, out latitude, out longitude);

					newPointInfo.SetCoordinates(longitude, latitude);
					GIS.Invalidate();
				}
			}

			// Определение точек края зоны при создании зоны
			if (createMapZoneInfo != null && !createZoneComplete && e.Button == MouseButtons.Left)
			{
				// Переведем координаты экрана в GPS-координаты
				TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
				if (tempPoint.X >= boundXMin && tempPoint.X <= boundXMax && tempPoint.Y >= boundYMin && tempPoint.Y <= boundYMax)
				{
					double longitude, latitude;
					GetLatLonFromMapCoordinates(tempPoint, out latitude, out longitude);

					// A point equal to the last one is not added again; the second press of a
					// double click raises MouseDown at the same spot before GIS_MouseDoubleClick
					// runs.
					if (createMapZoneInfo.MapZoneInfo.Points.Count == 0 ||
						(createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].X != latitude || createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].Y != longitude))
					{
						createMapZoneInfo.MapZoneInfo.Points.Add(new System.Windows.Point(latitude, longitude));
						GIS.Invalidate();
					}
				}
			}
			if (editMapZoneInfo != null)
			{
				// Hit tests use the screen points stored by the last paint through GetZonePoints;
				// a hit switches the viewer to Select mode so the drag moves the vertex instead of
				// the map.
				for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
					if (e.X >= editMapZoneInfo.Points[i].X - CORN_RADIUS && e.X <= editMapZoneInfo.Points[i].X + CORN_RADIUS && e.Y >= editMapZoneInfo.Points[i].Y - CORN_RADIUS && e.Y <= editMapZoneInfo.Points[i].Y + CORN_RADIUS)
					{
						editPoint = i;
						GIS.Mode = TGIS_ViewerMode.Select;
						break;
					}
				// Midpoint handles are tried only when no vertex was hit; handle i sits on the
				// edge ending at vertex i.
				if (editPoint < 0)
				{
					for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
					{
						int xVirt, yVirt;
						if (i == 0)
						{
							// Handle 0 sits on the closing edge from the last vertex to the first;
							// vertices (0,0) and (10,20) give (5,10).
							xVirt = (editMapZoneInfo.Points[0].X + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].X) / 2;
							yVirt = (editMapZoneInfo.Points[0].Y + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].Y) / 2;
						}
						else
						{
							xVirt = (editMapZoneInfo.Points[i - 1].X + editMapZoneInfo.Points[i].X) / 2;
							yVirt = (editMapZoneInfo.Points[i - 1].Y + editMapZoneInfo.Points[i].Y) / 2;
						}
						if (e.X >= xVirt - CORN_RADIUS && e.X <= xVirt + CORN_RADIUS && e.Y >= yVirt - CORN_RADIUS && e.Y <= yVirt + CORN_RADIUS)
						{
							editPointVirt = i;
							GIS.Mode = TGIS_ViewerMode.Select;
							break;
						}
					}
				}
			}

			if (createMapRouteInfo != null && !createRouteComplete && e.Button == MouseButtons.Left)
			{
				// Переведем координаты экрана в GPS-координаты
				TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
				if (tempPoint.X >= boundXMin && tempPoint.X <= boundXMax && tempPoint.Y >= boundYMin && tempPoint.Y <= boundYMax)
				{
					double longitude, latitude;
					GetLatLonFromMapCoordinates(tempPoint, out latitude, out longitude);

					// Same duplicate check as for zones; the comparisons and the new RoutePoint
					// use the same swapped locals, so latitude is passed first here and in
					// GIS_MouseMove.
					if (createMapRouteInfo.MapRouteInfo.Points.Count == 0 ||
						(createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Longitude != latitude || createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Latitude != longitude))
					{
						createMapRouteInfo.MapRouteInfo.Points.Add(new RoutePoint(longitude, latitude, "", false));
						GIS.Invalidate();
					}
				}
			}
			if (editMapRouteInfo != null)
			{
				if (e.Button == MouseButtons.Left)
				{
					for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
						if (e.X >= editMapRouteInfo.Points[i].X - CORN_RADIUS && e.X <= editMapRouteInfo.Points[i].X + CORN_RADIUS && e.Y >= editMapRouteInfo.Points[i].Y - CORN_RADIUS && e.Y <= editMapRouteInfo.Points[i].Y + CORN_RADIUS)
						{
							editPoint = i;
							GIS.Mode = TGIS_ViewerMode.Select;
							break;
						}
					if (editPoint < 0)
					{
						// A route is an open line, so midpoints start at i = 1 and there is no
						// closing edge.
						for (int i = 1; i < editMapRouteInfo.Points.Length; i++)
						{
							int xVirt = (editMapRouteInfo.Points[i - 1].X + editMapRouteInfo.Points[i].X) / 2;
							int yVirt = (editMapRouteInfo.Points[i - 1].Y + editMapRouteInfo.Points[i].Y) / 2;
							if (e.X >= xVirt - CORN_RADIUS && e.X <= xVirt + CORN_RADIUS && e.Y >= yVirt - CORN_RADIUS && e.Y <= yVirt + CORN_RADIUS)
							{
								editPointVirt = i;
								GIS.Mode = TGIS_ViewerMode.Select;
								break;
							}
						}
					}
				}
				else if (e.Button == MouseButtons.Right)
				{
					// Right-clicking a vertex of the edited route opens a dialog for its name and
					// key-point flag; the changes are applied only on OK.
					int pkPoint = -1;
					for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
						if (e.X >= editMapRouteInfo.Points[i].X - CORN_RADIUS && e.X <= editMapRouteInfo.Points[i].X + CORN_RADIUS && e.Y >= editMapRouteInfo.Points[i].Y - CORN_RADIUS && e.Y <= editMapRouteInfo.Points[i].Y + CORN_RADIUS)
						{
							pkPoint = i;
							break;
						}
					if (pkPoint >= 0)
					{
						var store = new MapViewer.Forms.RouteVertexForm
							{
								VertexName = editMapRouteInfo.MapRouteInfo.Points[pkPoint].Name,
								IsKeyPoint = editMapRouteInfo.MapRouteInfo.Points[pkPoint].IsKeyPoint
							};
						if (store.ShowDialog() == DialogResult.OK)
						{
							editMapRouteInfo.MapRouteInfo.Points[pkPoint].Name = store.VertexName;
							editMapRouteInfo.MapRouteInfo.Points[pkPoint].IsKeyPoint = store.IsKeyPoint;
						}
					}
				}
			}

			// Ctrl with the left button starts a selection rectangle at the click point and skips
			// object selection.
			if (ctrlDown && e.Button == MouseButtons.Left)
			{
				GIS.Mode = TGIS_ViewerMode.Select;
				conturBegPoint = new Point(e.X, e.Y);
				conturEndPoint = new Point(e.X, e.Y);
				conturCreate = true;
				return;
			}

			// Objects are found from the icon and label rectangles recorded by the last paint.
			var veldatixObject = GetVeldatixObjectId(e.X, e.Y);
			if (veldatixObject != null)
			{
				if (e.Button == MouseButtons.Left)		// Левая кнопка
				{
					SelectedObjectId = veldatixObject.ObjectId;
					// Raising only matters when objects can overlap, so a single object keeps its
					// index.
					if (veldatixList.Count > 1)
					{
						veldatixObject.BringToFront(currentIndex--);
						GIS.Invalidate();
					}
						
					var selectedEvent = OnObjectSelected;
					if (selectedEvent != null)
						selectedEvent(veldatixObject.ObjectId);
				}
				else if (e.Button == MouseButtons.Right)	// Правая кнопка
				{
					// The right-click event gets screen coordinates, then the object is selected
					// as with the left button.
					if (OnMouseRightClick != null)
					{
						var gisPoint = GIS.PointToScreen(new Point(e.X, e.Y));
						var eventMouseRightClick = OnMouseRightClick;
						if (eventMouseRightClick != null)
							eventMouseRightClick(veldatixObject.ObjectId, gisPoint.X, gisPoint.Y);
					}

					SelectedObjectId = veldatixObject.ObjectId;
					var selectedEvent = OnObjectSelected;
					if (selectedEvent != null)
						selectedEvent(veldatixObject.ObjectId);
				}
			}
			else if (e.Button == MouseButtons.Right)	// Правая кнопка
			{
				// A right click on empty map requests the address of that spot, passing -1 as the
				// object id and the screen position for placing the result.
				double latitude, longitude;
				TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
				GetLatLonFromMapCoordinates(tempPoint, out longitude, out latitude);
				var gisPoint = GIS.PointToScreen(new Point(e.X, e.Y));
				Mate.GetPlaceAddressAsync(latitude, longitude, GeoService, -1, gisPoint.X, gisPoint.Y);
			}
		}

		/// <summary>
		/// Checks run in priority order, and each active mode returns early: creation preview, Ctrl
		/// selection, dragging or hovering zone and route handles, then tooltips for objects, user
		/// points and route key points. The tooltip is hidden when nothing is under the cursor.
		/// </summary>
		private void GIS_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (GIS.IsEmpty || GIS.IsDisposed) return;

			// While a zone or route is being drawn, only the dashed preview follows the cursor;
			// nothing else is tested.
			if (createMapZoneInfo != null && !createZoneComplete)
			{
				curCreatePoint = new Point(e.X, e.Y);
				GIS.Invalidate();
				return;
			}

			if (createMapRouteInfo != null && !createRouteComplete)
			{
				curCreatePoint = new Point(e.X, e.Y);
				GIS.Invalidate();
				return;
			}

			if (ctrlDown && e.Button == MouseButtons.Left)
			{
				// If Ctrl was released during the drag without a key-up reaching the host, the
				// rectangle is dropped without raising MapConturEvent.
				if (Mate.GetAsyncKeyState(Keys.LControlKey) < 0 || Mate.GetAsyncKeyState(Keys.RControlKey) < 0)
				{
					conturEndPoint = new Point(e.X, e.Y);
					conturCreate = true;
					mouseMove = true;
					GIS.Invalidate();
					return;
				}
				else
				{
					ctrlDown = false;
					conturCreate = false;
					return;
				}
			}

			if (editMapZoneInfo != null)
			{
				// Dragging a vertex updates both the screen point used for drawing and hit tests
				// and the stored longitude and latitude.
				if (editPoint >= 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapZoneInfo.Points.Length > editPoint)
				{
					editMapZoneInfo.Points[editPoint].X = e.X;
					editMapZoneInfo.Points[editPoint].Y = e.Y;
					double longitude, latitude;
					TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
					GetLatLonFromMapCoordinates(tempPoint, out longitude, out latitude);
					editMapZoneInfo.MapZoneInfo.Points[editPoint] = new System.Windows.Point(longitude, latitude);
					GIS.Invalidate();
					return;
				}
				// The first move after grabbing a midpoint inserts a new vertex there and turns
				// the grab into a vertex drag; with vertices A, B, C and editPointVirt = 1 the
				// list becomes A, new, B, C.
				if (editPointVirt >= 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapZoneInfo.Points.Length > editPointVirt)
				{
					Point pointCurrent = new Point(e.X, e.Y);
					Point[] points = new Point[editMapZoneInfo.Points.Length + 1];
					for (int i = 0; i <= editMapZoneInfo.Points.Length; i++)
						if (i < editPointVirt) points[i] = editMapZoneInfo.Points[i];
						else if (i == editPointVirt) points[i] = pointCurrent;
						else points[i] = editMapZoneInfo.Points[i - 1];

					double longitude, latitude;
					TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
					GetLatLonFromMapCoordinates(tempPoint, out longitude, out latitude);

					// Replacing the screen array keeps its indices in step with MapZoneInfo.Points
					// until the next paint recomputes it.
					editMapZoneInfo.Points = points;
					editMapZoneInfo.MapZoneInfo.Points.Insert(editPointVirt, new System.Windows.Point(longitude, latitude));
					editPoint = editPointVirt;
					editPointVirt = -1;
					GIS.Invalidate();
					return;
				}

				// The cross cursor marks any vertex or midpoint handle; the cursor is reset only
				// while left Ctrl is not held.
				bool isCursor = false;
				for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
					if (e.X >= editMapZoneInfo.Points[i].X - CORN_RADIUS && e.X <= editMapZoneInfo.Points[i].X + CORN_RADIUS && e.Y >= editMapZoneInfo.Points[i].Y - CORN_RADIUS && e.Y <= editMapZoneInfo.Points[i].Y + CORN_RADIUS)
					{
						isCursor = true;
						break;
					}
				if (!isCursor)
				{
					for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
					{
						int xVirt, yVirt;
						if (i == 0)
						{
							xVirt = (editMapZoneInfo.Points[0].X + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].X) / 2;
							yVirt = (editMapZoneInfo.Points[0].Y + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].Y) / 2;
						}
						else
						{
							xVirt = (editMapZoneInfo.Points[i - 1].X + editMapZoneInfo.Points[i].X) / 2;
							yVirt = (editMapZoneInfo.Points[i - 1].Y + editMapZoneInfo.Points[i].Y) / 2;
						}
						if (e.X >= xVirt - CORN_RADIUS && e.X <= xVirt + CORN_RADIUS && e.Y >= yVirt - CORN_RADIUS && e.Y <= yVirt + CORN_RADIUS)
						{
							isCursor = true;
							break;
						}
					}
				}
				if (isCursor)
					GIS.Cursor = Cursors.Cross;
				else if (Mate.GetAsyncKeyState(Keys.LControlKey) >= 0 && GIS.Cursor != null)
					GIS.Cursor = null;
			}
			else if (editMapRouteInfo != null)
			{
				// Same vertex drag as for zones, writing Longitude and Latitude of the route
				// point.
				if (editPoint >= 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapRouteInfo.Points.Length > editPoint)
				{
					editMapRouteInfo.Points[editPoint].X = e.X;
					editMapRouteInfo.Points[editPoint].Y = e.Y;
					double longitude, latitude;
					TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
					GetLatLonFromMapCoordinates(tempPoint, out longitude, out latitude);
					editMapRouteInfo.MapRouteInfo.Points[editPoint].Longitude = longitude;
					editMapRouteInfo.MapRouteInfo.Points[editPoint].Latitude = latitude;
					GIS.Invalidate();
					return;
				}
				if (editPointVirt >= 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapRouteInfo.Points.Length > editPointVirt)
				{
					Point pointCurrent = new Point(e.X, e.Y);
					Point[] points = new Point[editMapRouteInfo.Points.Length + 1];
					for (int i = 0; i <= editMapRouteInfo.Points.Length; i++)
						if (i < editPointVirt) points[i] = editMapRouteInfo.Points[i];
						else if (i == editPointVirt) points[i] = pointCurrent;
						else points[i] = editMapRouteInfo.Points[i - 1];

					double longitude, latitude;
					TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
					GetLatLonFromMapCoordinates(tempPoint, out longitude, out latitude);

					editMapRouteInfo.Points = points;
					// Here the locals hold their named values, so latitude is passed first, the
					// same order as the creation path in GIS_MouseDown.
					editMapRouteInfo.MapRouteInfo.Points.Insert(editPointVirt, new RoutePoint(latitude, longitude, "", false));
					editPoint = editPointVirt;
					editPointVirt = -1;
					GIS.Invalidate();
					return;
				}

				bool isCursor = false;
				for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
					if (e.X >= editMapRouteInfo.Points[i].X - CORN_RADIUS && e.X <= editMapRouteInfo.Points[i].X + CORN_RADIUS && e.Y >= editMapRouteInfo.Points[i].Y - CORN_RADIUS && e.Y <= editMapRouteInfo.Points[i].Y + CORN_RADIUS)
					{
						isCursor = true;
						break;
					}
				if (!isCursor)
				{
					for (int i = 1; i < editMapRouteInfo.Points.Length; i++)
					{
						int xVirt = (editMapRouteInfo.Points[i - 1].X + editMapRouteInfo.Points[i].X) / 2;
						int yVirt = (editMapRouteInfo.Points[i - 1].Y + editMapRouteInfo.Points[i].Y) / 2;
						if (e.X >= xVirt - CORN_RADIUS && e.X <= xVirt + CORN_RADIUS && e.Y >= yVirt - CORN_RADIUS && e.Y <= yVirt + CORN_RADIUS)
						{
							isCursor = true;
							break;
						}
					}
				}
				if (isCursor)
					GIS.Cursor = Cursors.Cross;
				else if (Mate.GetAsyncKeyState(Keys.LControlKey) >= 0 && GIS.Cursor != null)
					GIS.Cursor = null;
			}

			if (newPointInfo != null)
			{
				GIS.Cursor = Cursors.Cross;
			}

			bool cursorFound = false;
			// True when either mouse button is held; tooltips are not opened during a press or
			// drag.
			bool mouseLeftDown = Mate.GetAsyncKeyState(Keys.LButton) < 0 || Mate.GetAsyncKeyState(Keys.RButton) < 0;
			var veldatixObject = GetVeldatixObjectId(e.X, e.Y);
			// Object tooltips appear only when the on-map info labels are off (ShowInfoLabelOnMap
			// == 0).
			if (veldatixObject != null && MapSettings.ShowInfoLabelOnMap == 0 && !mouseLeftDown)
			{
				// The tooltip is refilled and moved only when it shows something else or has been
				// closed, so moving within one icon leaves it in place.
				if (veldatixToolTip.Tag == null || veldatixObject.ObjectId != (int)veldatixToolTip.Tag || !veldatixToolTip.IsOpen)
				{
					var gisPoint = GIS.PointToScreen(new Point(e.X, e.Y));
					veldatixToolTip.Tag = veldatixObject.ObjectId;
					toolTipRun1.Text = veldatixObject.Title;
					toolTipRun2.Text = veldatixObject.Note;
					((TextBlock)toolTipRun2.Parent).Visibility = Visibility.Visible;
					// Pixels are divided by the DPI coefficient to get WPF units; at 144 DPI a
					// cursor at screen x 300 puts the tooltip at 300 / 1.5 + 12 = 212.
					veldatixToolTip.HorizontalOffset = gisPoint.X / dpiXkoef + 12;
					veldatixToolTip.VerticalOffset = gisPoint.Y / dpiYkoef - 2;
					veldatixToolTip.Visibility = Visibility.Visible;
					veldatixToolTip.IsOpen = true;
				}
				return;	// при наведении курсора мыши на МСУ или ПСЧ всплывающие подсказки для Входов отображаться не должны
			}

			// Поиск точек на карте
			if (!mouseLeftDown)
			{
				var point = new Point(e.X, e.Y);
				// User points are tested against the rectangles stored by the last paint, from the
				// end of the collection backwards.
				for (int i = MapSettings.PointsInfoCollection.Count - 1; i >= 0; i--)
				{
					PointInfo pointInfoCur = MapSettings.PointsInfoCollection[i];
					if (pointInfoCur.ShowOnMap && pointsRectList.ContainsKey(pointInfoCur.Id))
					{
						if (pointsRectList[pointInfoCur.Id].Contains(point))
						{
							// Points are tagged with their negated id, so they never match the
							// positive object ids stored in the same Tag.
							if (veldatixToolTip.Tag == null || -pointInfoCur.Id != (int)veldatixToolTip.Tag || !veldatixToolTip.IsOpen)
							{
								var gisPoint = GIS.PointToScreen(new Point(e.X, e.Y));
								veldatixToolTip.Tag = -pointInfoCur.Id;
								toolTipRun1.Text = pointInfoCur.Name;
								toolTipRun2.Text = "";
								((TextBlock) toolTipRun2.Parent).Visibility = Visibility.Collapsed;
								veldatixToolTip.HorizontalOffset = gisPoint.X/dpiXkoef + 12;
								veldatixToolTip.VerticalOffset = gisPoint.Y/dpiYkoef - 2;
								veldatixToolTip.Visibility = Visibility.Visible;
								veldatixToolTip.IsOpen = true;
							}
							cursorFound = true;
						}
					}
				}
			}

			// Поиск Вершин маршрутов на карте
			if (!cursorFound)
			{
				foreach (MapTatukRouteInfo mapRouteInfo in MapRouteCollection)
				{
					if (mapRouteInfo.MapRouteInfo.IsShow && mapRouteInfo.Points != null)
					{
						for (var i = 0; i < mapRouteInfo.MapRouteInfo.Points.Count; i++)
						{
							// Only key points of shown routes react, within 10 pixels of the
							// vertex.
							if (mapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint &&
							    e.X >= mapRouteInfo.Points[i].X - 10 && e.X <= mapRouteInfo.Points[i].X + 10 &&
							    e.Y >= mapRouteInfo.Points[i].Y - 10 && e.Y <= mapRouteInfo.Points[i].Y + 10)
							{
								if (veldatixToolTip.Tag == null || mapRouteInfo.MapRouteInfo.RouteId != (int) veldatixToolTip.Tag || !veldatixToolTip.IsOpen)
								{
									var gisPoint = GIS.PointToScreen(new Point(e.X, e.Y));
									veldatixToolTip.Tag = mapRouteInfo.MapRouteInfo.RouteId;
									toolTipRun1.Text = mapRouteInfo.MapRouteInfo.Points[i].Name;
									toolTipRun2.Text = "";
									((TextBlock) toolTipRun2.Parent).Visibility = Visibility.Collapsed;
									veldatixToolTip.HorizontalOffset = gisPoint.X/dpiXkoef + 12;
									veldatixToolTip.VerticalOffset = gisPoint.Y/dpiYkoef - 2;
									veldatixToolTip.Visibility = Visibility.Visible;
									veldatixToolTip.IsOpen = true;
									GIS.Cursor = Cursors.Arrow;
								}
								cursorFound = true;
								break;
							}
						}
						if (cursorFound)
							break;
					}
					// After a route with no hit, an arrow cursor left from an earlier tooltip goes
					// back to the hand used for dragging.
					if (!cursorFound && GIS.Cursor == Cursors.Arrow)
						GIS.Cursor = GIS.CursorForDrag;	// Пустая рука
				}
			}

			// Nothing under the cursor: the tooltip is hidden and the cursor restored.
			if (veldatixToolTip.Tag != null && !cursorFound)
			{
				veldatixToolTip.Tag = null;
				veldatixToolTip.Visibility = Visibility.Hidden;
				GIS.Cursor = null;
			}
		}

		/// <summary>
		/// Ends any handle drag, closes a Ctrl selection and reports it, and returns the viewer to
		/// Drag mode unless a zone or route is still being drawn.
		/// </summary>
		private void GIS_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (GIS.IsEmpty || GIS.IsDisposed) return;
			editPoint = editPointVirt = -1;

			if (conturCreate)
			{
				conturCreate = false;
				GIS.Invalidate();
				RaiseMapConturEvent();
			}
			if (createMapZoneInfo == null || createZoneComplete)
			{
				if (createMapRouteInfo == null || createRouteComplete)
					GIS.Mode = TGIS_ViewerMode.Drag;
			}
			mouseMove = false;
		}

		/// <summary>
		/// A double click adds the final point and completes creation once the zone or route has at
		/// least three points; with fewer, creation continues.
		/// </summary>
		private void GIS_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (createMapZoneInfo != null && !createZoneComplete && e.Button == MouseButtons.Left)
			{
				// Переведем координаты экрана в GPS-координаты
				TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
				if (tempPoint.X >= boundXMin && tempPoint.X <= boundXMax && tempPoint.Y >= boundYMin && tempPoint.Y <= boundYMax)
				{
					double longitude, latitude;
					GetLatLonFromMapCoordinates(tempPoint, out latitude, out longitude);

					if (createMapZoneInfo.MapZoneInfo.Points.Count == 0 ||
						(createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].X != latitude ||
							createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].Y != longitude))
					{
						createMapZoneInfo.MapZoneInfo.Points.Add(new System.Windows.Point(latitude, longitude));
						GIS.Invalidate();
					}
					// A route also needs three points to be completed here, while EndCreateRoute
					// already returns a route of two.
					if (createMapZoneInfo.MapZoneInfo.Points.Count >= 3)
					{
						createZoneComplete = true;
						GIS.Mode = TGIS_ViewerMode.Drag;
						GIS.Cursor = null;
					}
				}
			}
			else if (createMapRouteInfo != null && !createRouteComplete && e.Button == MouseButtons.Left)
			{
				// Переведем координаты экрана в GPS-координаты
				TGIS_Point tempPoint = GIS.ScreenToMap(new Point(e.X, e.Y));
				if (tempPoint.X >= boundXMin && tempPoint.X <= boundXMax && tempPoint.Y >= boundYMin && tempPoint.Y <= boundYMax)
				{
					double longitude, latitude;
					GetLatLonFromMapCoordinates(tempPoint, out latitude, out longitude);

					if (createMapRouteInfo.MapRouteInfo.Points.Count == 0 || (createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Longitude != latitude || createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Latitude != longitude))
					{
						createMapRouteInfo.MapRouteInfo.Points.Add(new RoutePoint(longitude, latitude, "", false));
						GIS.Invalidate();
					}
					if (createMapRouteInfo.MapRouteInfo.Points.Count >= 3)
					{
						createRouteComplete = true;
						GIS.Mode = TGIS_ViewerMode.Drag;
						GIS.Cursor = null;
					}
				}
			}
		}

		private void GIS_ZoomChange(object sender, EventArgs e)
		{
			SetDeltaValues();
		}

		#region Paint Layers

		/// <summary>
		/// Clipped to the map bounds on screen; draws zones, routes with their key points, user
		/// points, then tracks, so later items cover earlier ones. It also rebuilds the point
		/// rectangles the mouse handlers use.
		/// </summary>
		private void trackAndPointLayer_PaintLayer(object sender, TGIS_PaintLayerEventArgs e)
		{
			var ptFirst = GIS.MapToScreen(new TGIS_Point(boundXMin, boundYMin));
			var ptLast = GIS.MapToScreen(new TGIS_Point(boundXMax, boundYMax));
			e.Graphics.SetClip(new Rectangle(Math.Min(ptFirst.X, ptLast.X), Math.Min(ptFirst.Y, ptLast.Y), Math.Abs(ptFirst.X - ptLast.X), Math.Abs(ptFirst.Y - ptLast.Y)));

			// Рисуем Зоны на карте
			foreach (MapTatukZoneInfo mapZoneInfo in MapZoneCollection)
			{
				if (mapZoneInfo.MapZoneInfo.IsShow)
				{
					// The zone being edited is skipped here; trackAnimationLayer draws its edited
					// copy with handles instead.
					if (editMapZoneInfo == null || mapZoneInfo.MapZoneInfo.ZoneId != editMapZoneInfo.MapZoneInfo.ZoneId)
					{
						var points = GetZonePoints(mapZoneInfo);
						// FillPolygon errors, such as those caused by too few points, are ignored
						// so one bad zone does not stop the rest of the paint.
						try
						{
							e.Graphics.FillPolygon(mapZoneInfo.Brush, points);
						}
						catch
						{ }
					}
				}
			}

			// Рисуем Маршруты на карте
			foreach (MapTatukRouteInfo mapRouteInfo in MapRouteCollection)
			{
				if (mapRouteInfo.MapRouteInfo.IsShow)
				{
					if (editMapRouteInfo == null || mapRouteInfo.MapRouteInfo.RouteId != editMapRouteInfo.MapRouteInfo.RouteId)
					{
						var points = GetRoutePoints(mapRouteInfo);
						// Point type 1 marks each point as a line point, giving an open polyline
						// through all vertices.
						var pointTypes = new byte[mapRouteInfo.Points.Length];
						for (int i = 0; i < pointTypes.Length; i++) pointTypes[i] = 1;
						var gp = new System.Drawing.Drawing2D.GraphicsPath(mapRouteInfo.Points, pointTypes);
						e.Graphics.DrawPath(mapRouteInfo.Pen, gp);

						// Рисуем Вершины на карте
						for (var i = 0; i < mapRouteInfo.MapRouteInfo.Points.Count; i++)
						{
							if (mapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint)
							{
								// Key points get a 16-pixel circle centered on the vertex.
								e.Graphics.FillEllipse(mapRouteInfo.KeyPointBrush, points[i].X - 8, points[i].Y - 8, 16, 16);
								e.Graphics.DrawEllipse(System.Drawing.Pens.Black, points[i].X - 8, points[i].Y - 8, 16, 16);
							}
						}
					}
				}
			}

			// Cleared and rebuilt on every paint, so hidden points or points whose icon fails to
			// load get no rectangle and no tooltip.
			pointsRectList.Clear();
			// Рисуем Точки на карте
			foreach (PointInfo pointInfo in MapSettings.PointsInfoCollection)
			{
				if (pointInfo.ShowOnMap)
				{
					System.Drawing.Image icon = null;
					// Icons are read from disk on every paint; a missing or unreadable file simply
					// leaves the point undrawn.
					if (File.Exists(pointInfo.Icon))
					{
						try
						{
							if (pointInfo.Icon.ToLower().EndsWith(".ico"))
							{
								var ico = new System.Drawing.Icon(pointInfo.Icon);
								icon = ico.ToBitmap();
								ico.Dispose();
							}
							else
								icon = System.Drawing.Image.FromFile(pointInfo.Icon);
						}
						catch
						{ }
					}
					if (icon != null)
					{
						// Icons keep their aspect ratio within 48 pixels: 96 by 64 becomes 48 by
						// 32, and 30 by 20 stays as is.
						int width = (icon.Width > 0) ? icon.Width : 24;
						int height = (icon.Height > 0) ? icon.Height : 24;
						if (width >= height)
						{
							if (width > 48)
							{
								height = height * 48 / width;
								width = 48;
							}
						}
						else
						{
							if (height > 48)
							{
								width = width * 48 / height;
								height = 48;
							}
						}
						var screenCoords = GIS.MapToScreen(GetMapCoordinates(pointInfo.Longitude, pointInfo.Latitude));
						var halfIconWidth = width / 2;
						var halfIconHeight = height / 2;
						var imgLeft = (int)screenCoords.X - halfIconWidth;
						var imgTop = (int)screenCoords.Y - halfIconHeight;
						var backgroundRectangle = new Rectangle(imgLeft, imgTop, width, height);
						// The rectangle is recorded even for off-screen points; drawing is limited
						// below to icons within half an icon of the view.
						pointsRectList[pointInfo.Id] = backgroundRectangle;

						if (screenCoords.X >= -halfIconWidth && screenCoords.Y >= -halfIconHeight && screenCoords.X <= GIS.Width + halfIconWidth && screenCoords.Y <= GIS.Height + halfIconHeight)
						{
							e.Graphics.DrawImage(icon, backgroundRectangle);
						}
						icon.Dispose();
					}
				}
			}

			// Рисуем Пути (трек) движения Абонентов
			if (abonentPathes.Count > 0)
			{
				foreach (AbonentPath abonentPath in abonentPathes)
				{
					var graphicsPath = new ArrayList();
					// -999 is a start value no screen point is expected to match, so the first
					// point is always kept; later points on the same pixel as the previous one are
					// dropped.
					int lastY = -999, lastX = -999;
					for (int i = 0; i < abonentPath.LocationPoints.Count; i++)
					{
						var point = GIS.MapToScreen(GetMapCoordinates(abonentPath.LocationPoints[i].Longitude, abonentPath.LocationPoints[i].Latitude));
						if (point.X != lastX || point.Y != lastY)
						{
							graphicsPath.Add(point);
							lastX = (int)point.X;
							lastY = (int)point.Y;
						}
					}
					Point[] points = (Point[])graphicsPath.ToArray(typeof(Point));
					if (points.Length == 0)
						continue;
					if (points.Length > 1)
					{
						int xmin = 99999, ymin = 99999, xmax = -99999, ymax = -99999;
						foreach (var point in points)
						{
							if (xmin > point.X) xmin = point.X;
							if (ymin > point.Y) ymin = point.Y;
							if (xmax < point.X) xmax = point.X;
							if (ymax < point.Y) ymax = point.Y;
						}
						// A track whose points all fit in 20 by 20 pixels is drawn as a ring
						// instead of a line.
						if (xmax - xmin <= 20 && ymax - ymin <= 20)
						{
							var tempPoint = new Point((xmax + xmin) / 2, (ymax + ymin) / 2);
							Rectangle rect = new Rectangle(tempPoint, new Size(abonentPath.Thickness, abonentPath.Thickness));
							e.Graphics.DrawEllipse(abonentPath.Pen, rect);
						}
						else
						{
							byte[] pointTypes = new byte[points.Length];
							for (int i = 0; i < pointTypes.Length; i++) pointTypes[i] = 1;
							var gp = new System.Drawing.Drawing2D.GraphicsPath(points, pointTypes);
							e.Graphics.DrawPath(abonentPath.Pen, gp);
						}
					}
					else
					{
						// A single point becomes a ring as wide as the pen thickness, centered on
						// it.
						var tempPoint = new Point(points[0].X - abonentPath.Thickness / 2, points[0].Y - abonentPath.Thickness / 2);
						Rectangle rect = new Rectangle(tempPoint, new Size(abonentPath.Thickness, abonentPath.Thickness));
						e.Graphics.DrawEllipse(abonentPath.Pen, rect);
					}
				}
			}
			e.Graphics.ResetClip();
		}

		/// <summary>
		/// Draws one object as nested rounded squares from the outside in: red glow or drop shadow,
		/// status-colored background, frame, note-colored square and icon, then the optional label
		/// above. It records the icon and label rectangles that GetVeldatixObjectId hit-tests.
		/// </summary>
		private void abonentLayer_PaintShape(object sender, TGIS_PaintShapeEventArgs e)
		{
			if (e.Shape.ShapeType != TGIS_ShapeType.Point) return;
			var pnt = e.Shape.GetFirstPoint();
			var pntImg = GIS.MapToScreen(pnt);
			var veldatixObject = e.Shape.TagPointer as VeldatixTatukObject;
			if (veldatixObject == null) return;
			// The animated track marker is drawn in greys instead of the object's status colors.
			bool isAnimatedAbonent = (animateAbonent != null && animateAbonent.Shp.Equals(e.Shape));
			int widthTitle = 0;
			int widthNote = 0;
			Font fontTitle = new Font("Arial", 9, FontStyle.Bold);
			Font fontNote = new Font("Arial", 9, FontStyle.Regular);
			System.Drawing.SolidBrush sb = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255));
			string[] lineSeparators = new string[]{ "\r\n" };
			string title = veldatixObject.Title;
			string note = veldatixObject.Note;
			// Icon format 0 gives sizes 16, 22, 28 and white 18; other formats 24, 30, 36 and 26;
			// at 144 DPI each is multiplied by 1.5, so 16 becomes 24.
			float iconSize = (MapSettings.MapIconFormat == 0) ? 16 : 24;
			float statusBackgroundSize = (MapSettings.MapIconFormat == 0) ? 22 : 30;
			float lumenSize = (MapSettings.MapIconFormat == 0) ? 28 : 36;
			float whiteSize = iconSize + 2;
			if (dpiXkoef != 1f)
			{
				iconSize *= dpiXkoef;
				statusBackgroundSize *= dpiXkoef;
				whiteSize *= dpiXkoef;
				lumenSize *= dpiXkoef;
			}
			float halfIconSize = iconSize / 2;
			float imgLt2 = pntImg.X - iconSize / 2;
			float imgTp2 = pntImg.Y - iconSize / 2;
			// Negated, the same sign convention LoadMap uses for SmartSize.
			e.Shape.Params.Marker.Size = (int)(-iconSize);
			// The hit box is the status background square, slightly larger than the icon.
			veldatixObject.RectangleIcon.X = pntImg.X - statusBackgroundSize / 2;
			veldatixObject.RectangleIcon.Y = pntImg.Y - statusBackgroundSize / 2;
			veldatixObject.RectangleIcon.Width = statusBackgroundSize;
			veldatixObject.RectangleIcon.Height = statusBackgroundSize;

			float corner = (MapSettings.MapIconFormat == 0) ? 2 : 4;
			if (dpiXkoef != 1f)
				corner *= dpiXkoef;

			System.Drawing.Drawing2D.GraphicsPath path;
			if (veldatixObject.IsEmergencyObject)
			{
				// Emergency objects get a square 3 pixels larger on each side than the background,
				// filled with a red, pink, red gradient turned by 135 degrees.
				path = CreateRoundRect(pntImg.X - lumenSize / 2, pntImg.Y - lumenSize / 2, lumenSize, lumenSize, corner);
				var linerBrush = new LinearGradientBrush(new RectangleF(pntImg.X - lumenSize / 2, pntImg.Y - lumenSize / 2, lumenSize, lumenSize), System.Drawing.Color.Black, System.Drawing.Color.Black, 0f, false);
				var blend = new ColorBlend
					{
						Positions = new[] { 0.0f, 0.5f, 1.0f },
						Colors = new[] { System.Drawing.Color.FromArgb(255, 255, 0, 0), System.Drawing.Color.FromArgb(255, 255, 180, 180), System.Drawing.Color.FromArgb(255, 255, 0, 0) }
					};
				linerBrush.InterpolationColors = blend;
				linerBrush.RotateTransform(135f);
				e.Graphics.FillPath(linerBrush, path);
				linerBrush.Dispose();
				path.Dispose();
			}
			else
			{
				// Other objects get a translucent black copy of the background square shifted 3 or
				// 4 pixels down and right.
				int gp = (MapSettings.MapIconFormat == 0) ? 3 : 4;
				var shadowPath = CreateRoundRect(pntImg.X - statusBackgroundSize / 2 + gp, pntImg.Y - statusBackgroundSize / 2 + gp, statusBackgroundSize, statusBackgroundSize, corner);
				using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(100, System.Drawing.Color.Black)))
					e.Graphics.FillPath(brush, shadowPath);
				shadowPath.Dispose();
			}
			// Подложка для значка объекта (окрашивается в цвет состояния МСУ)
			path = CreateRoundRect(pntImg.X - statusBackgroundSize / 2, pntImg.Y - statusBackgroundSize / 2, statusBackgroundSize, statusBackgroundSize, corner);
			using (var brush = new SolidBrush(isAnimatedAbonent ? System.Drawing.Color.FromArgb(200, 200, 200, 200) : veldatixObject.BaseColor))
				e.Graphics.FillPath(brush, path);
			path.Dispose();

			// Белая подложка для значка объекта
			path = CreateRoundRect(pntImg.X - whiteSize / 2, pntImg.Y - whiteSize / 2, whiteSize, whiteSize, corner);
			using (var brush = new SolidBrush(isAnimatedAbonent ? System.Drawing.Color.FromArgb(200, 250, 250, 250) : System.Drawing.Color.FromArgb(255, 128, 130, 133)))
				e.Graphics.FillPath(brush, path);
			path.Dispose();

			// Подложка для значка объекта (окрашивается в цвет статуса МСУ)
			path = CreateRoundRect(pntImg.X - iconSize / 2, pntImg.Y - iconSize / 2, iconSize, iconSize, corner);
			using (var brush = new SolidBrush(isAnimatedAbonent ? System.Drawing.Color.LightGray : veldatixObject.NoteColor))
				e.Graphics.FillPath(brush, path);
			path.Dispose();

			// Значок объекта
			if (veldatixObject.IconImage != null)
				e.Graphics.DrawImage(veldatixObject.IconImage, imgLt2, imgTp2, iconSize, iconSize);

			// The label appears when info labels are on or for the animated marker, and only for
			// objects whose InfoVisible is set and whose title is not empty.
			if ((MapSettings.ShowInfoLabelOnMap > 0 || isAnimatedAbonent) && veldatixObject.InfoVisible && title.Length != 0)
			{
				if (title.Length != 0)
					widthTitle = TextRenderer.MeasureText(title, fontTitle).Width;
				int maxWidth = widthTitle;
				int infoHeight = 20;
				string[] notes = new string[] { };
				// Note lines are shown only in label mode 2 or for the animated marker; the note
				// is split on CRLF.
				if (MapSettings.ShowInfoLabelOnMap == 2 || isAnimatedAbonent)
				{
					if (note.Length > 0)
					{
						notes = note.Split(lineSeparators, StringSplitOptions.None);
						for (int i = 0; i < notes.Length; i++)
						{
							int w = TextRenderer.MeasureText(note, fontNote).Width;
							if (widthNote < w) widthNote = w;
						}
						if (maxWidth < widthNote) maxWidth = widthNote;
						// A title alone gives height 20; with two note lines it becomes 18 + 15 ×
						// 2 = 48.
						infoHeight = 18 + 15 * notes.Length;
					}
				}
				// Тень под всплывающей подсказкой
				path = CreateRoundRect(imgLt2 - 2, imgTp2 - infoHeight - 6, maxWidth + 4, infoHeight + 2, 4);
				using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(100, System.Drawing.Color.Black)))
					e.Graphics.FillPath(brush, path);
				path.Dispose();

				// corner is reused from here on as the vertical offset of the title: 3 for a
				// title-only label, 5 with notes.
				corner = (infoHeight == 20) ? 3 : 5;
				// Emergency labels are lifted 4 pixels, past the glow that extends 3 pixels beyond
				// the background.
				var gp = veldatixObject.IsEmergencyObject ? 4 : 0;
				// Всплывающая подсказка
				sb.Color = (isAnimatedAbonent) ? System.Drawing.Color.FromArgb(255, 255, 255) : veldatixObject.NoteColor;
				// Recorded so clicks and hovers on the label also find the object; objects without
				// a label get an empty rectangle.
				veldatixObject.RectangleInfo.X = imgLt2 - 2;
				veldatixObject.RectangleInfo.Y = imgTp2 - infoHeight - 6 - gp;
				veldatixObject.RectangleInfo.Width = maxWidth + 2;
				veldatixObject.RectangleInfo.Height = infoHeight - 1;
				path = CreateRoundRect(imgLt2 - 2, imgTp2 - infoHeight - 6 - gp, maxWidth + 2, infoHeight - 1, 4);
				e.Graphics.FillPath(sb, path);
				e.Graphics.DrawPath(Pens.Gray, path);
				path.Dispose();

				using (var brush = new SolidBrush((isAnimatedAbonent) ? System.Drawing.Color.Black : System.Drawing.Color.FromArgb(255, 0, 114, 188)))
					e.Graphics.DrawString(title, fontTitle, brush, imgLt2 + maxWidth / 2f - widthTitle / 2f, imgTp2 - infoHeight - corner - gp);
				for (int i = 0; i < notes.Length; i++)
				{
					if (notes[i].Length > 0)
					{
						int ww = TextRenderer.MeasureText(notes[i], fontNote).Width;
						e.Graphics.DrawString(notes[i], fontNote, Brushes.Black, imgLt2 + maxWidth / 2f - ww / 2f, imgTp2 - 15 * (notes.Length - i) - 18 + 10 - gp);
					}
				}
			}
			else
			{
				veldatixObject.RectangleInfo.X = 0;
				veldatixObject.RectangleInfo.Y = 0;
				veldatixObject.RectangleInfo.Width = 0;
				veldatixObject.RectangleInfo.Height = 0;
			}
			fontTitle.Dispose();
			fontNote.Dispose();
			sb.Dispose();
		}

		/// <summary>
		/// Draws the point being placed, then at most one of: the edited zone, the zone being
		/// drawn, the edited route, the route being drawn or the Ctrl selection rectangle, in that
		/// priority.
		/// </summary>
		private void trackAnimationLayer_PaintLayer(object sender, TGIS_PaintLayerEventArgs e)
		{
			// Рисуем Создаваемые точки на карте
			if (newPointInfo != null)
			{
				System.Drawing.Image icon = null;
				if (File.Exists(newPointInfo.Icon))
				{
					try
					{
						if (newPointInfo.Icon.ToLower().EndsWith(".ico"))
						{
							var ico = new System.Drawing.Icon(newPointInfo.Icon);
							icon = ico.ToBitmap();
						}
						else
							icon = System.Drawing.Image.FromFile(newPointInfo.Icon);
					}
					catch
					{ }
				}
				if (icon != null)
				{
					int width = (icon.Width > 0) ? icon.Width : 24;
					int height = (icon.Height > 0) ? icon.Height : 24;
					if (width >= height)
					{
						if (width > 48)
						{
							height = height * 48 / width;
							width = 48;
						}
					}
					else
					{
						if (height > 48)
						{
							width = width * 48 / height;
							height = 48;
						}
					}
					var screenCoords = GIS.MapToScreen(GetMapCoordinates(newPointInfo.Longitude, newPointInfo.Latitude));
					var halfIconWidth = width / 2;
					var halfIconHeight = height / 2;
					var imgLeft = (int)screenCoords.X - halfIconWidth / 2;
					var imgTop = (int)screenCoords.Y - halfIconHeight / 2;
					var backgroundRectangle = new Rectangle(imgLeft, imgTop, width, height);

					if (screenCoords.X >= -halfIconWidth && screenCoords.Y >= -halfIconHeight && screenCoords.X <= GIS.Width + halfIconWidth && screenCoords.Y <= GIS.Height + halfIconHeight)
					{
						e.Graphics.DrawImage(icon, backgroundRectangle);
					}
				}
			}

			// Рисуем Зоны на карте
			if (editMapZoneInfo != null)
			{
				// Рисуем Зону
				var points = GetZonePoints(editMapZoneInfo);
				e.Graphics.FillPolygon(editMapZoneInfo.Brush, points);
				e.Graphics.DrawPolygon(System.Drawing.Pens.Black, points);

				// Рисуем корневые точки
				var rect = new System.Drawing.Point[4];
				// 99FFFFFF parses as an ARGB value: white at alpha 0x99 (153), so midpoint handles
				// are lighter than vertex handles.
				var brushSemi = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(int.Parse("99FFFFFF", System.Globalization.NumberStyles.HexNumber)));
				for (int i = 0; i < points.Length; i++)
				{
					rect[0] = new System.Drawing.Point(points[i].X - CORN_RADIUS, points[i].Y - CORN_RADIUS);
					rect[1] = new System.Drawing.Point(points[i].X + CORN_RADIUS, points[i].Y - CORN_RADIUS);
					rect[2] = new System.Drawing.Point(points[i].X + CORN_RADIUS, points[i].Y + CORN_RADIUS);
					rect[3] = new System.Drawing.Point(points[i].X - CORN_RADIUS, points[i].Y + CORN_RADIUS);
					e.Graphics.FillPolygon(System.Drawing.Brushes.White, rect);
					e.Graphics.DrawPolygon(System.Drawing.Pens.Black, rect);
					int xVirt, yVirt;
					if (i == 0)
					{
						// Handle 0 sits on the closing edge, matching the hit test in
						// GIS_MouseDown.
						xVirt = (points[0].X + points[points.Length - 1].X) / 2;
						yVirt = (points[0].Y + points[points.Length - 1].Y) / 2;
					}
					else
					{
						xVirt = (points[i - 1].X + points[i].X) / 2;
						yVirt = (points[i - 1].Y + points[i].Y) / 2;
					}
					rect[0] = new System.Drawing.Point(xVirt - 4, yVirt - 4);
					rect[1] = new System.Drawing.Point(xVirt + 4, yVirt - 4);
					rect[2] = new System.Drawing.Point(xVirt + 4, yVirt + 4);
					rect[3] = new System.Drawing.Point(xVirt - 4, yVirt + 4);
					e.Graphics.FillPolygon(brushSemi, rect);
					e.Graphics.DrawPolygon(System.Drawing.Pens.Gray, rect);
				}
			}
			else if (createMapZoneInfo != null)
			{
				var points = GetZonePoints(createMapZoneInfo);
				// The polygon is filled only once it has two or more points.
				if (createMapZoneInfo.Points.Length > 1)
				{
					e.Graphics.FillPolygon(createMapZoneInfo.Brush, points);
					e.Graphics.DrawPolygon(System.Drawing.Pens.Black, points);
				}
				if (!createZoneComplete && createMapZoneInfo.Points.Length > 0)
				{
					var pen = new System.Drawing.Pen(System.Drawing.Brushes.Black, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
					// Dashed lines from the first and the last point to the cursor preview both
					// edges the next click would create.
					e.Graphics.DrawLine(pen, createMapZoneInfo.Points[0], curCreatePoint);
					if (createMapZoneInfo.Points.Length > 1)
						e.Graphics.DrawLine(pen, createMapZoneInfo.Points[createMapZoneInfo.Points.Length - 1], curCreatePoint);
				}

				var rect = new System.Drawing.Point[4];
				for (int i = 0; i < createMapZoneInfo.Points.Length; i++)
				{
					rect[0] = new System.Drawing.Point(createMapZoneInfo.Points[i].X - CORN_RADIUS, createMapZoneInfo.Points[i].Y - CORN_RADIUS);
					rect[1] = new System.Drawing.Point(createMapZoneInfo.Points[i].X + CORN_RADIUS, createMapZoneInfo.Points[i].Y - CORN_RADIUS);
					rect[2] = new System.Drawing.Point(createMapZoneInfo.Points[i].X + CORN_RADIUS, createMapZoneInfo.Points[i].Y + CORN_RADIUS);
					rect[3] = new System.Drawing.Point(createMapZoneInfo.Points[i].X - CORN_RADIUS, createMapZoneInfo.Points[i].Y + CORN_RADIUS);
					e.Graphics.FillPolygon(System.Drawing.Brushes.White, rect);
					e.Graphics.DrawPolygon(System.Drawing.Pens.Black, rect);
				}
			}

			// Рисуем Маршруты на карте
			else if (editMapRouteInfo != null)
			{
				var points = GetRoutePoints(editMapRouteInfo);
				var pointTypes = new byte[editMapRouteInfo.Points.Length];
				for (int i = 0; i < pointTypes.Length; i++) pointTypes[i] = 1;
				var gp = new System.Drawing.Drawing2D.GraphicsPath(editMapRouteInfo.Points, pointTypes);
				e.Graphics.DrawPath(editMapRouteInfo.Pen, gp);

				var rect = new System.Drawing.Point[4];
				var brushSemi = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(int.Parse("99FFFFFF", System.Globalization.NumberStyles.HexNumber)));
				for (int i = 0; i < points.Length; i++)
				{
					rect[0] = new System.Drawing.Point(points[i].X - CORN_RADIUS, points[i].Y - CORN_RADIUS);
					rect[1] = new System.Drawing.Point(points[i].X + CORN_RADIUS, points[i].Y - CORN_RADIUS);
					rect[2] = new System.Drawing.Point(points[i].X + CORN_RADIUS, points[i].Y + CORN_RADIUS);
					rect[3] = new System.Drawing.Point(points[i].X - CORN_RADIUS, points[i].Y + CORN_RADIUS);
					e.Graphics.FillPolygon(System.Drawing.Brushes.White, rect);
					e.Graphics.DrawPolygon(System.Drawing.Pens.Black, rect);
					if (i > 0)
					{
						int xVirt = (points[i - 1].X + points[i].X) / 2;
						int yVirt = (points[i - 1].Y + points[i].Y) / 2;
						rect[0] = new System.Drawing.Point(xVirt - CORN_RADIUS, yVirt - CORN_RADIUS);
						rect[1] = new System.Drawing.Point(xVirt + CORN_RADIUS, yVirt - CORN_RADIUS);
						rect[2] = new System.Drawing.Point(xVirt + CORN_RADIUS, yVirt + CORN_RADIUS);
						rect[3] = new System.Drawing.Point(xVirt - CORN_RADIUS, yVirt + CORN_RADIUS);
						e.Graphics.FillPolygon(brushSemi, rect);
						e.Graphics.DrawPolygon(System.Drawing.Pens.Gray, rect);
					}
				}
			}
			else if (createMapRouteInfo != null)
			{
				var points = GetRoutePoints(createMapRouteInfo);
				if (createMapRouteInfo.Points.Length > 1)
				{
					points = GetRoutePoints(createMapRouteInfo);
					var pointTypes = new byte[createMapRouteInfo.Points.Length];
					for (int i = 0; i < pointTypes.Length; i++) pointTypes[i] = 1;
					var gp = new System.Drawing.Drawing2D.GraphicsPath(createMapRouteInfo.Points, pointTypes);
					e.Graphics.DrawPath(createMapRouteInfo.Pen, gp);
				}
				if (!createRouteComplete && createMapRouteInfo.Points.Length > 0)
				{
					var pen = new System.Drawing.Pen(System.Drawing.Brushes.Black, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
					// Only the last point is joined to the cursor, since a route is not closed.
					e.Graphics.DrawLine(pen, createMapRouteInfo.Points[createMapRouteInfo.Points.Length - 1], curCreatePoint);
				}

				var rect = new System.Drawing.Point[4];
				for (int i = 0; i < createMapRouteInfo.Points.Length; i++)
				{
					rect[0] = new System.Drawing.Point(createMapRouteInfo.Points[i].X - CORN_RADIUS, createMapRouteInfo.Points[i].Y - CORN_RADIUS);
					rect[1] = new System.Drawing.Point(createMapRouteInfo.Points[i].X + CORN_RADIUS, createMapRouteInfo.Points[i].Y - CORN_RADIUS);
					rect[2] = new System.Drawing.Point(createMapRouteInfo.Points[i].X + CORN_RADIUS, createMapRouteInfo.Points[i].Y + CORN_RADIUS);
					rect[3] = new System.Drawing.Point(createMapRouteInfo.Points[i].X - CORN_RADIUS, createMapRouteInfo.Points[i].Y + CORN_RADIUS);
					e.Graphics.FillPolygon(System.Drawing.Brushes.White, rect);
					e.Graphics.DrawPolygon(System.Drawing.Pens.Black, rect);
				}
			}
			else if (conturCreate)
			{
				// A plain Ctrl-click with no drag draws no rectangle.
				if (conturBegPoint.X != conturEndPoint.X || conturBegPoint.Y != conturEndPoint.Y)
				{
					var left = (float)Math.Min(conturBegPoint.X, conturEndPoint.X);
					var top = (float)Math.Min(conturBegPoint.Y, conturEndPoint.Y);
					var width = (float)Math.Max(conturBegPoint.X, conturEndPoint.X) - left;
					var height = (float)Math.Max(conturBegPoint.Y, conturEndPoint.Y) - top;
					e.Graphics.DrawRectangle(Pens.Black, left, top, width, height);
				}
			}
		}

		/// <summary>
		/// Stretches the coverage bitmap between the projected positions of its minimum and maximum
		/// corners, clipped to the map bounds.
		/// </summary>
		private void coverageLayer_PaintLayer(object sender, TGIS_PaintLayerEventArgs e)
		{
			if (!mapCoverage.HasValue)
				return;
			var coverageMapInfo = mapCoverage.Value;

			var ptFirst = GIS.MapToScreen(new TGIS_Point(boundXMin, boundYMin));
			var ptLast = GIS.MapToScreen(new TGIS_Point(boundXMax, boundYMax));
			e.Graphics.SetClip(new Rectangle(Math.Min(ptFirst.X, ptLast.X), Math.Min(ptFirst.Y, ptLast.Y), Math.Abs(ptFirst.X - ptLast.X), Math.Abs(ptFirst.Y - ptLast.Y)));

			var pointFirst = GIS.MapToScreen(GetMapCoordinates(coverageMapInfo.MinPosition.Longitude, coverageMapInfo.MinPosition.Latitude));
			var pointLast = GIS.MapToScreen(GetMapCoordinates(coverageMapInfo.MaxPosition.Longitude, coverageMapInfo.MaxPosition.Latitude));

			// Half pixel offset keeps the stretched bitmap from shifting by half a pixel.
			e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
			e.Graphics.DrawImage(coverageMapInfo.Bitmap, new Rectangle(pointFirst.X, pointFirst.Y, pointLast.X - pointFirst.X, pointLast.Y - pointFirst.Y));
		}

		#endregion Paint Layers

		/// <summary>
		/// Degrees to map units: WGS 84 maps use degrees as they are; otherwise degrees become
		/// radians for FromWGS, so 90 becomes π/2. (0, 0) is returned unchanged, treated as no
		/// position.
		/// </summary>
		public TGIS_Point GetMapCoordinates(double longitude, double latitude)
		{
			if (currentCs.WKT == "WGS_84" || (longitude == 0 && latitude == 0)) return new TGIS_Point(longitude, latitude);
			longitude = longitude * Math.PI / 180;
			latitude = latitude * Math.PI / 180;
			return currentCs.FromWGS(new TGIS_Point(longitude, latitude));
		}

		/// <summary>
		/// Map units to degrees, the inverse of GetMapCoordinates; without a coordinate system both
		/// results are 0.
		/// </summary>
		private void GetLatLonFromMapCoordinates(TGIS_Point point, out double longitude, out double latitude)
		{
			if (currentCs == null)
			{
				longitude = 0;
				latitude = 0;
			}
			else if (currentCs.WKT == "WGS_84")
			{
				longitude = point.X;
				latitude = point.Y;
			}
			else
			{
				TGIS_Point wgs = currentCs.ToWGS(point);
				longitude = wgs.X * 180 / Math.PI;
				latitude = wgs.Y * 180 / Math.PI;
			}
		}

		/// <summary>
		/// Each step is the map-unit size of 100 pixels: a bound width of 1000 units across 2000
		/// pixels gives deltaX = 1000 × 100 / 2000 = 50 units. Abs covers the screen y axis
		/// pointing down.
		/// </summary>
		private void SetDeltaValues()
		{
			var ptPixelMaxCoordsOnMap = GIS.MapToScreen(new TGIS_Point(GIS.Extent.XMax, GIS.Extent.YMax));
			var ptPixelMinCoordsOnMap = GIS.MapToScreen(new TGIS_Point(GIS.Extent.XMin, GIS.Extent.YMin));
			deltaX = Math.Abs((boundXMax - boundXMin) * 100 / (ptPixelMaxCoordsOnMap.X - ptPixelMinCoordsOnMap.X));
			deltaY = Math.Abs((boundYMax - boundYMin) * 100 / (ptPixelMaxCoordsOnMap.Y - ptPixelMinCoordsOnMap.Y));
		}

		/// <summary>
		/// The view is shrunk by 20 pixels on each side; the top-left corner gives the minimum
		/// longitude and maximum latitude, and the test is strict, so edge points count as off
		/// screen.
		/// </summary>
		private bool GeoPointIsOnScreen(double longitude, double latitude)
		{
			double latMin, lonMin, latMax, lonMax;
			GetLatLonFromMapCoordinates(GIS.ScreenToMap(new Point(20, 20)), out lonMin, out latMax);
			GetLatLonFromMapCoordinates(GIS.ScreenToMap(new Point(GIS.Width - 20, GIS.Height - 20)), out lonMax, out latMin);
			return longitude > lonMin && longitude < lonMax && latitude > latMin && latitude < latMax;
		}

		/// <summary>
		/// Inclusive test against the degree bounds captured by LoadMap.
		/// </summary>
		private bool GeoPointIsOnMap(double longitude, double latitude)
		{
			return longitude >= boundLngMin && longitude <= boundLngMax && latitude >= boundLatMin && latitude <= boundLatMax;
		}

		/// <summary>
		/// Objects are tested in ascending Index order and the first one whose icon or label
		/// rectangle contains the pixel is returned; null when none does.
		/// </summary>
		private VeldatixTatukObject GetVeldatixObjectId(int x, int y)
		{		
			var newVeldatixList = veldatixList.Values.OrderBy(p => p.Index);
			foreach (VeldatixTatukObject veldatix in newVeldatixList)
			{
				if (x >= veldatix.RectangleIcon.X && x <= veldatix.RectangleIcon.X + veldatix.RectangleIcon.Width &&
					y >= veldatix.RectangleIcon.Y && y <= veldatix.RectangleIcon.Y + veldatix.RectangleIcon.Height ||
					x >= veldatix.RectangleInfo.X && x <= veldatix.RectangleInfo.X + veldatix.RectangleInfo.Width &&
					y >= veldatix.RectangleInfo.Y && y <= veldatix.RectangleInfo.Y + veldatix.RectangleInfo.Height)
				{
					return veldatix;
				}
			}
			return null;
		}

		/// <summary>
		/// Recomputes the zone's screen points from its stored degrees and stores them on the
		/// wrapper; the mouse handlers hit-test that stored array, so it must be refreshed by
		/// painting after every pan or zoom.
		/// </summary>
		private Point[] GetZonePoints(MapTatukZoneInfo mapTatukZoneInfo)
		{
			mapTatukZoneInfo.Points = new Point[mapTatukZoneInfo.MapZoneInfo.Points.Count];
			for (int i = 0; i < mapTatukZoneInfo.MapZoneInfo.Points.Count; i++)
				mapTatukZoneInfo.Points[i] = GIS.MapToScreen(GetMapCoordinates(mapTatukZoneInfo.MapZoneInfo.Points[i].X, mapTatukZoneInfo.MapZoneInfo.Points[i].Y));
			return mapTatukZoneInfo.Points;
		}

		/// <summary>
		/// Same as GetZonePoints for routes, reading Longitude and Latitude of each point.
		/// </summary>
		private Point[] GetRoutePoints(MapTatukRouteInfo mapTatukRouteInfo)
		{
			mapTatukRouteInfo.Points = new Point[mapTatukRouteInfo.MapRouteInfo.Points.Count];
			for (int i = 0; i < mapTatukRouteInfo.MapRouteInfo.Points.Count; i++)
				mapTatukRouteInfo.Points[i] = GIS.MapToScreen(GetMapCoordinates(mapTatukRouteInfo.MapRouteInfo.Points[i].Longitude, mapTatukRouteInfo.MapRouteInfo.Points[i].Latitude));
			return mapTatukRouteInfo.Points;
		}

		/// <summary>
		/// Saves the view center and zoom with invariant culture for the next GIS_BeforePaint; only
		/// online maps save, and errors are ignored.
		/// </summary>
		public void SaveOsmOnlineParameters()
		{
			if (mapType == TatukMapType.OsmOnline)
			{
				try
				{
					TGIS_Point centerPoint = GIS.ScreenToMap(new Point(GIS.Width / 2, GIS.Height / 2));
					double longitude, latitude;
					GetLatLonFromMapCoordinates(centerPoint, out longitude, out latitude);
					Mate.SettingSave("Map", "OsmOnlineLatitude", latitude.ToString(CultureInfo.InvariantCulture));
					Mate.SettingSave("Map", "OsmOnlineLongitude", longitude.ToString(CultureInfo.InvariantCulture));
					Mate.SettingSave("Map", "OsmOnlineZoom", GIS.Zoom.ToString(CultureInfo.InvariantCulture));
				}
				catch
				{ }
			}
		}

		/// <summary>
		/// Builds a closed rounded rectangle from four lines and four 90-degree arcs; with radius 4
		/// each arc is fitted in an 8 by 8 square at a corner.
		/// </summary>
		public System.Drawing.Drawing2D.GraphicsPath CreateRoundRect(float x, float y, float width, float height, float radius)
		{
			float diameter = radius * 2;
			var path = new System.Drawing.Drawing2D.GraphicsPath();
			path.StartFigure();
			path.AddLine(x + radius, y, x + width - diameter, y);
			path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
			path.AddLine(x + width, y + radius, x + width, y + height - diameter);
			path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
			path.AddLine(x + width - diameter, y + height, x + radius, y + height);
			path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
			path.AddLine(x, y + height - diameter, x, y + radius);
			path.AddArc(x, y, diameter, diameter, 180, 90);
			path.CloseFigure();
			return path;
		}

		public override event EventHandlerObjectSelected OnObjectSelected;

		public override event EventHandlerMouseRightClick OnMouseRightClick;

		public override event EventHandler OnShowHelp;

		/// <summary>
		/// One displayed track: its points after deduplication, the pen it is drawn with, and the
		/// details returned by GetShowTracks.
		/// </summary>
		private class AbonentPath
		{
			public readonly List<LocationDataInfo> LocationPoints;
			public readonly System.Windows.Media.Color Color;
			public readonly System.Drawing.Pen Pen;
			public readonly int Thickness;
			public readonly string RadioAbonentName;
			public readonly string Description;
			public readonly int AbonentId;

			public AbonentPath(List<LocationDataInfo> locationPoints, int thickness, System.Windows.Media.Color color, string radioAbonentName, string description, int abonentId)
			{
				LocationPoints = locationPoints;
				Thickness = thickness;
				Color = color;
				// The pen takes only red, green and blue, so tracks are drawn opaque whatever the
				// color's alpha; round caps and joins smooth the line ends and corners.
				Pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(color.R, color.G, color.B), thickness)
				{
					StartCap = System.Drawing.Drawing2D.LineCap.Round,
					EndCap = System.Drawing.Drawing2D.LineCap.Round,
					LineJoin = System.Drawing.Drawing2D.LineJoin.Round
				};

				RadioAbonentName = radioAbonentName;
				Description = description;
				AbonentId = abonentId;
			}
		}

		/// <summary>
		/// The OSM view is saved while the viewer still exists; mapIsLoaded is not cleared, so
		/// later calls rely on the IsDisposed checks.
		/// </summary>
		public override void Dispose()
		{
			if (timer != null)
				timer.Stop();
			if (GIS != null && !GIS.IsDisposed)
			{
				SaveOsmOnlineParameters();
				GIS.Dispose();
			}
		}

		/// <summary>
		/// Only objects in veldatixList count, not emergency-only or rescue-only objects.
		/// </summary>
		public override bool Exists(int objectId)
		{
			return mapIsLoaded && !GIS.IsDisposed && veldatixList.ContainsKey(objectId);
		}

		public override string GetFileName()
		{
			return fileName;
		}

		/// <summary>
		/// Updates an existing object even if it has moved off the map, but creates a new one only
		/// within the degree bounds; it then centers on the object when asked or when it is the
		/// followed object.
		/// </summary>
		public override void ShowVeldatixObject(MapVeldatixInfo mapVeldatixInfo, bool isCenter)
		{
			if (!mapIsLoaded || GIS.IsDisposed)
				return;

			// Если существует такой объект (с таким ID), то обновить необходимую информацию
			if (veldatixList.ContainsKey(mapVeldatixInfo.VeldatixId))
			{
				var veldatixObject = veldatixList[mapVeldatixInfo.VeldatixId];
				veldatixObject.Latitude = mapVeldatixInfo.Latitude;
				veldatixObject.Longitude = mapVeldatixInfo.Longitude;
				veldatixObject.SetCoordinates(GetMapCoordinates(mapVeldatixInfo.Longitude, mapVeldatixInfo.Latitude));
				veldatixObject.Title = mapVeldatixInfo.Title;
				veldatixObject.Note = mapVeldatixInfo.Note;
				veldatixObject.SetIcon(mapVeldatixInfo.IconFileName);
				veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
				veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
				if (veldatixList.Count > 1)
					veldatixObject.BringToFront(currentIndex--);
				GIS.Invalidate();
			}
			// Если такого объекта нет, то создать его
			else
			{
				// An object outside the map is not created, and the return also skips the
				// centering below.
				if (mapVeldatixInfo.Latitude > boundLatMax || mapVeldatixInfo.Latitude < boundLatMin || mapVeldatixInfo.Longitude > boundLngMax || mapVeldatixInfo.Longitude < boundLngMin)
					return;
				// The object receives the current stack index, and currentIndex is then
				// decremented.
				var veldatixObject = new VeldatixTatukObject(mapVeldatixInfo.IconFileName, abonentLayer, currentIndex--)
				{
					Latitude = mapVeldatixInfo.Latitude,
					Longitude = mapVeldatixInfo.Longitude,
					ObjectId = mapVeldatixInfo.VeldatixId,
					Title = mapVeldatixInfo.Title,
					Note = mapVeldatixInfo.Note
				};
				veldatixList.Add(mapVeldatixInfo.VeldatixId, veldatixObject);
				veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
				veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
				veldatixObject.SetCoordinates(GetMapCoordinates(mapVeldatixInfo.Longitude, mapVeldatixInfo.Latitude));
				GIS.Invalidate();
			}

			if (isCenter || mapVeldatixInfo.VeldatixId == lookingForObjectId)
			{
				// Set before moving so the first-paint handler of an online map keeps this center
				// instead of the saved one.
				_osmOnlineCoordinatesIsSetting = true;
				MoveToPosition(mapVeldatixInfo.Latitude, mapVeldatixInfo.Longitude);
			}
		}

		public override void MoveToObject(int objectId, bool showOnTop)
		{
			if (mapIsLoaded && !GIS.IsDisposed && veldatixList.ContainsKey(objectId))
			{
				VeldatixTatukObject veldatixObject = veldatixList[objectId];
				// Map coordinates (0, 0) mean no position, and the view stays where it is.
				if (veldatixObject.MapCoords.X != 0 || veldatixObject.MapCoords.Y != 0)
				{
					if (veldatixObject.MapCoords.X >= boundXMin && veldatixObject.MapCoords.X <= boundXMax && veldatixObject.MapCoords.Y >= boundYMin && veldatixObject.MapCoords.Y <= boundYMax)
					{
						GIS.Center = veldatixObject.MapCoords;
						if (showOnTop && veldatixList.Count > 1)
						{
							veldatixObject.BringToFront(currentIndex--);
							GIS.Invalidate();
						}
					}
				}
			}
		}

		/// <summary>
		/// Positions outside the degree bounds are ignored without notice.
		/// </summary>
		public override void MoveToPosition(double latitude, double longitude)
		{
			if (mapIsLoaded && !GIS.IsDisposed && longitude >= boundLngMin && longitude <= boundLngMax && latitude >= boundLatMin && latitude <= boundLatMax)
				GIS.Center = GetMapCoordinates(longitude, latitude);
		}

		/// <summary>
		/// The object is taken out of the dictionary before its shape is removed from the layer.
		/// </summary>
		public override void RemoveObject(int objectId)
		{
			if (mapIsLoaded && !GIS.IsDisposed)
			{
				if (veldatixList.ContainsKey(objectId))
				{
					var veldatixObject = veldatixList[objectId];
					veldatixList.Remove(objectId);
					veldatixObject.Remove();
					GIS.Invalidate();
				}
			}
		}

		public override void SetObjectTitle(int objectId, string title)
		{
			// Exists repeats the loaded and disposed checks; the null check covers a null value
			// stored under the id.
			if (mapIsLoaded && !GIS.IsDisposed && Exists(objectId))
			{
				var veldatixObject = veldatixList[objectId];
				if (veldatixObject != null)
				{
					veldatixObject.Title = title;
					GIS.Invalidate();
				}
			}
		}

		public override void SetObjectNote(int objectId, string note)
		{
			if (mapIsLoaded && !GIS.IsDisposed && Exists(objectId))
			{
				var veldatixObject = veldatixList[objectId];
				if (veldatixObject != null)
				{
					veldatixObject.Note = note;
					GIS.Invalidate();
				}
			}
		}

		public override void SetObjectNoteColor(int objectId, System.Drawing.Color color)
		{
			if (mapIsLoaded && !GIS.IsDisposed && Exists(objectId))
			{
				var veldatixObject = veldatixList[objectId];
				if (veldatixObject != null)
				{
					veldatixObject.NoteColor = color;
					GIS.Invalidate();
				}
			}
		}

		public override void SetObjectIcon(int objectId, string fileIcon)
		{
			if (mapIsLoaded && !GIS.IsDisposed && Exists(objectId))
			{
				var veldatixObject = veldatixList[objectId];
				if (veldatixObject != null)
				{
					veldatixObject.SetIcon(fileIcon);
					GIS.Invalidate();
				}
			}
		}

		public override void SetObjectInfoVisible(int objectId, bool infoVisible)
		{
			if (mapIsLoaded && !GIS.IsDisposed && Exists(objectId))
			{
				var veldatixObject = veldatixList[objectId];
				if (veldatixObject != null)
				{
					veldatixObject.InfoVisible = infoVisible;
					GIS.Invalidate();
				}
			}
		}

		public override void SetObjectStatusColor(int objectId, System.Drawing.Color color)
		{
			if (mapIsLoaded && !GIS.IsDisposed && Exists(objectId))
			{
				var veldatixObject = veldatixList[objectId];
				if (veldatixObject != null)
				{
					veldatixObject.BaseColor = color;
					GIS.Invalidate();
				}
			}
		}

		public override void SetObjectStatusEmpty(int objectId)
		{
			if (mapIsLoaded && !GIS.IsDisposed && Exists(objectId))
			{
				var veldatixObject = veldatixList[objectId];
				if (veldatixObject != null)
				{
					// Light grey replaces the status color.
					veldatixObject.BaseColor = System.Drawing.Color.LightGray;
					GIS.Invalidate();
				}
			}
		}

		/// <summary>
		/// Fits the view to the objects whose ids are listed: one distinct position is only
		/// centered; several set the zoom from the ratio of visible span to object span. Ids not in
		/// veldatixList are ignored, and nothing happens when none match.
		/// </summary>
		public override void ShowAll(List<int> listVeldatixId)
		{
			if (!mapIsLoaded) return;
			double latMin = double.NaN, latMax = double.NaN, lonMin = double.NaN, lonMax = double.NaN;
			foreach (var veldatix in veldatixList.Values)
			{
				if (listVeldatixId.Contains(veldatix.ObjectId))
				{
					if (double.IsNaN(latMin) || latMin > veldatix.Latitude) latMin = veldatix.Latitude;
					if (double.IsNaN(latMax) || latMax < veldatix.Latitude) latMax = veldatix.Latitude;
					if (double.IsNaN(lonMin) || lonMin > veldatix.Longitude) lonMin = veldatix.Longitude;
					if (double.IsNaN(lonMax) || lonMax < veldatix.Longitude) lonMax = veldatix.Longitude;
				}
			}

			if (!double.IsNaN(latMin))
			{
				// Lock and Unlock group the zoom and center changes into one update.
				GIS.Lock();
				if (latMin == latMax && lonMin == lonMax)
				{
					GIS.Center = GetMapCoordinates(lonMin, latMin);
				}
				else
				{
					double ltMin, lnMin, ltMax, lnMax;
					// Visible spans are measured 12 pixels inside the view edges.
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new Point(12, 12)), out lnMin, out ltMin);
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new Point(GIS.Width - 12, GIS.Height - 12)), out lnMax, out ltMax);
					if (lnMin != lnMax && ltMax != ltMin)
					{
						var koefX = Math.Abs(lnMax - lnMin) / Math.Abs(lonMax - lonMin);
						var koefY = Math.Abs(ltMax - ltMin) / Math.Abs(latMax - latMin);
						// A visible span of 2 degrees against an object span of 0.5 gives a ratio
						// of 4, so Zoom is multiplied by 4 / 1.5 ≈ 2.67; the smaller of the two
						// axis ratios is used.
						var zoomValue = GIS.Zoom * Math.Min(koefX, koefY) / 1.5;
						GIS.Zoom = zoomValue;
					}
					// The locals carry swapped names, but the call below still passes the
					// longitude midpoint first.
					var longitude = (latMin + latMax) / 2;
					var latitude = (lonMin + lonMax) / 2;
					GIS.Center = GetMapCoordinates(latitude, longitude);
				}
				GIS.Unlock();
			}
		}

		/// <summary>
		/// Following starts with an immediate move to the object, raising it to the top of the
		/// stack.
		/// </summary>
		public override void StartLookFor(int objectId)
		{
			if (mapIsLoaded && !GIS.IsDisposed)
			{
				lookingForObjectId = objectId;
				MoveToObject(objectId, true);
			}
		}

		public override void StopLookFor()
		{
			lookingForObjectId = -1;
		}

		public override void FreezeMap(bool freeze)
		{}

		public override void RefreshMap()
		{
			if (mapIsLoaded && !GIS.IsDisposed)
				GIS.Invalidate();
		}

		/// <summary>
		/// Consecutive points equal after rounding to five decimal places are dropped: 55.123451
		/// and 55.123454 both round to 5512345, so the second is not kept. An empty result adds no
		/// track.
		/// </summary>
		public override void ShowTrack(List<LocationDataInfo> locationPoints, int trackThickness, Color color, string radioAbonentName, string trackDescription, int abonentId)
		{
			if (!mapIsLoaded || GIS.IsDisposed)
				return;
			var list = new List<LocationDataInfo>();
			double lastLat = -999;
			double lastLon = -999;
			foreach (var point in locationPoints)
			{
				var curLat = Math.Round(point.Latitude * 100000, 0);
				var curLon = Math.Round(point.Longitude * 100000, 0);
				if (curLon != lastLon || curLat != lastLat)
				{
					list.Add(point);
					lastLon = curLon;
					lastLat = curLat;
				}
			}
			if (list.Count > 0)
			{
				var abonentPath = new AbonentPath(list, trackThickness, color, radioAbonentName, trackDescription, abonentId);
				abonentPathes.Add(abonentPath);
				GIS.Invalidate();
			}
		}

		public override int ShowTracksCount
		{
			get { return abonentPathes.Count; }
		}

		/// <summary>
		/// Returns an empty list before the map is loaded.
		/// </summary>
		public override List<TrackInfo> GetShowTracks()
		{
			var list = new List<TrackInfo>();
			if (mapIsLoaded)
			{
				foreach (var abonentPath in abonentPathes)
					list.Add(new TrackInfo(abonentPath.AbonentId, abonentPath.RadioAbonentName, abonentPath.Description, abonentPath.Color, abonentPath.LocationPoints));
			}
			return list;
		}

		/// <summary>
		/// A negative speed stops and cancels, zero pauses and keeps the position, a positive speed
		/// shows that many points per second: TimeSpan ticks are 100 ns, so speed 4 gives 2,500,000
		/// ticks, a quarter second.
		/// </summary>
		public override void AnimateTrack(int trackIndex, int speed, BitmapImage image)
		{
			if (speed < 0)
			{
				timer.Stop();
				CancelAnimateTrack();
				return;
			}
			if (speed == 0)
			{
				timer.Stop();
				return;
			}
			var tick = (int)Math.Round(10000000.0 / speed);
			timer.Interval = new TimeSpan(tick);
			// An out-of-range index leaves the timer stopped with the new interval.
			if (trackIndex >= 0 && abonentPathes.Count > trackIndex)
			{
				InitialAnimateTrack(trackIndex, image);
				timer.Start();
			}
		}

		/// <summary>
		/// Shows the next point on each tick; at the end it stops and rewinds to the first point,
		/// and if the track list no longer holds the animated index it cancels the animation.
		/// </summary>
		private void AnimateTimer_Tick(object sender, EventArgs e)
		{
			if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
			{
				if (abonentPathes[animateTrackIndex].LocationPoints.Count > trackPointIndex)
				{
					ShowTrackPoint(abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex], trackPointIndex);
					trackPointIndex++;
				}
				else
				{
					timer.Stop();
					trackPointIndex = 0;
				}
			}
			else
			{
				timer.Stop();
				CancelAnimateTrack();
			}
		}

		/// <summary>
		/// A running animation is not stopped here; its next tick finds the index out of range and
		/// cancels it.
		/// </summary>
		public override void ClearTracks()
		{
			abonentPathes.Clear();
			if (mapIsLoaded && !GIS.IsDisposed)
				GIS.Invalidate();
		}

		/// <summary>
		/// Does nothing when the same track is already set up, so AnimateTrack resumes from the
		/// current point; a new track replaces the marker and shows it at the first point.
		/// </summary>
		public override void InitialAnimateTrack(int trackIndex, BitmapImage image)
		{
			if (animateTrackIndex != trackIndex)
			{
				animateTrackIndex = trackIndex;
				trackPointIndex = 0;
				if (mapIsLoaded && !GIS.IsDisposed)
				{
					string iconFile;
					// Images whose base path begins with /Client; use the default station icon
					// file; otherwise the local path of the image source is used without its
					// leading slash.
					if (image.BaseUri != null && image.BaseUri.AbsolutePath.StartsWith("/Client;"))
					{
						iconFile = Mate.strAppFolder + @"Resources/StationDefault.png";
					}
					else
						iconFile = image.UriSource.LocalPath.StartsWith("/") ? image.UriSource.LocalPath.Substring(1) : image.UriSource.LocalPath;
					if (animateAbonent != null)
						animateAbonent.Remove();
					// The marker gets stack index 0 and is not added to veldatixList.
					animateAbonent = new VeldatixTatukObject(iconFile, abonentLayer, 0);
					var time = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Time;
					// The title shows the short date and the note the short time of the point,
					// formatted with the current culture.
					animateAbonent.Title = time.ToString("d");
					animateAbonent.Note = time.ToString("t");
					animateAbonent.NoteColor = System.Drawing.Color.Gray;
					LocationDataInfo location = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex];
					RefreshAnimateAbonent(location);
				}
			}
		}

		/// <summary>
		/// Moves the marker only when the given location equals the stored point at that index of
		/// the animated track; otherwise nothing changes.
		/// </summary>
		public override void ShowTrackPoint(LocationDataInfo locationDataInfo, int trackIndex)
		{
			if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex && abonentPathes[animateTrackIndex].LocationPoints.Count > trackIndex && abonentPathes[animateTrackIndex].LocationPoints[trackIndex].Equality(locationDataInfo))
			{
				trackPointIndex = trackIndex;
				if (mapIsLoaded && !GIS.IsDisposed && animateAbonent != null)
				{
					DateTime time = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Time;
					animateAbonent.Title = time.ToString("d");
					animateAbonent.Note = time.ToString("t");
					LocationDataInfo location = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex];
					RefreshAnimateAbonent(location);
				}
			}
		}

		/// <summary>
		/// Sets the index without comparing locations; an index past the end is still stored, and
		/// the next tick then stops and rewinds.
		/// </summary>
		public override void ShowTrackPoint(int trackIndex)
		{
			if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
			{
				trackPointIndex = trackIndex;
				if (abonentPathes[animateTrackIndex].LocationPoints.Count > trackPointIndex && mapIsLoaded && !GIS.IsDisposed && animateAbonent != null)
				{
					DateTime time = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Time;
					animateAbonent.Title = time.ToString("d");
					animateAbonent.Note = time.ToString("t");
					LocationDataInfo location = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex];
					RefreshAnimateAbonent(location);
				}
			}
		}

		/// <summary>
		/// Points off the map hide the marker; points on the map move it, and the view recenters
		/// only when the point is not within the 20-pixel inset of the screen.
		/// </summary>
		private void RefreshAnimateAbonent(LocationDataInfo location)
		{
			if (GeoPointIsOnMap(location.Longitude, location.Latitude))
			{
				animateAbonent.SetCoordinates(GetMapCoordinates(location.Longitude, location.Latitude));
				if (GeoPointIsOnScreen(location.Longitude, location.Latitude))
					GIS.Invalidate();
				else
					GIS.Center = GetMapCoordinates(location.Longitude, location.Latitude);
			}
			else
				animateAbonent.Hide();
		}

		/// <summary>
		/// Resets the index even before the map is loaded, so the next InitialAnimateTrack always
		/// sets the track up again.
		/// </summary>
		public override void CancelAnimateTrack()
		{
			animateTrackIndex = -1;
			trackPointIndex = 0;
			if (mapIsLoaded && !GIS.IsDisposed)
			{
				if (animateAbonent != null)
					animateAbonent.Remove();
				GIS.Invalidate();
			}
			animateAbonent = null;
		}

		/// <summary>
		/// Returns 1 without drawing when the coverage lies wholly east or west of the map, or
		/// reaches past its south or north bound; otherwise stores it, centers and zooms to it,
		/// raises OnShowCoverage and returns 0.
		/// </summary>
		public override int ShowCoverage(DisplayCoverageMapInfo coverageMapInfo)
		{
			if (coverageMapInfo.MaxPosition.Longitude < boundLngMin || coverageMapInfo.MinPosition.Longitude > boundLngMax || coverageMapInfo.MinPosition.Latitude < boundLatMin || coverageMapInfo.MaxPosition.Latitude > boundLatMax)
				return 1;
			mapCoverage = coverageMapInfo;
			GIS.Lock();
			// A coverage with a single position is only centered, without a zoom change.
			if (coverageMapInfo.MinPosition.Latitude == coverageMapInfo.MaxPosition.Latitude && coverageMapInfo.MinPosition.Longitude == coverageMapInfo.MaxPosition.Longitude)
			{
				if (GeoPointIsOnMap(coverageMapInfo.MinPosition.Longitude, coverageMapInfo.MinPosition.Latitude))
					GIS.Center = GetMapCoordinates(coverageMapInfo.MinPosition.Longitude, coverageMapInfo.MinPosition.Latitude);
			}
			else
			{
				double latitude = (coverageMapInfo.MinPosition.Latitude + coverageMapInfo.MaxPosition.Latitude) / 2;
				double longitude = (coverageMapInfo.MinPosition.Longitude + coverageMapInfo.MaxPosition.Longitude) / 2;
				if (GeoPointIsOnMap(longitude, latitude))
				{
					GIS.Center = GetMapCoordinates(longitude, latitude);
					double ltMin, lnMin, ltMax, lnMax;
					// The locals named lt receive longitudes and those named ln latitudes, so
					// koefX compares longitude spans and koefY latitude spans.
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new Point(12, 12)), out ltMin, out lnMin);
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new Point(GIS.Width - 12, GIS.Height - 12)), out ltMax, out lnMax);
					if (lnMin != lnMax && ltMax != ltMin)
					{
						var koefX = Math.Abs(ltMax - ltMin) / Math.Abs(coverageMapInfo.MaxPosition.Longitude - coverageMapInfo.MinPosition.Longitude);
						var koefY = Math.Abs(lnMax - lnMin) / Math.Abs(coverageMapInfo.MaxPosition.Latitude - coverageMapInfo.MinPosition.Latitude);
						var zoomValue = GIS.Zoom * Math.Min(koefX, koefY) / 1.5;
						GIS.Zoom = zoomValue;
					}
				}
			}
			GIS.Unlock();
			GIS.Invalidate();
			var showCoverage = OnShowCoverage;
			if (showCoverage != null)
				showCoverage(this, null);
			return 0;
		}

		public override event EventHandler OnShowCoverage;

		/// <summary>
		/// The stored bitmap is released from drawing; the view is not moved.
		/// </summary>
		public override void ClearCoverage()
		{
			mapCoverage = null;
			GIS.Invalidate();
		}

		public override void RefreshPoints()
		{
			if (mapIsLoaded && !GIS.IsDisposed)
				GIS.Invalidate();
		}

		public override void RenderPoint(PointInfo pointInfo)
		{
			if (mapIsLoaded && !GIS.IsDisposed)
				GIS.Invalidate();
		}

		/// <summary>
		/// Always succeeds, even before the map is loaded; clicks then set the point's coordinates.
		/// </summary>
		public override bool BeginCreatePoint(PointInfo pointInfo)
		{
			newPointInfo = pointInfo;
			GIS.Cursor = Cursors.Cross;
			return true;
		}

		/// <summary>
		/// Returns "latitude;longitude" formatted with the current culture, or an empty string when
		/// both are 0 or no point was being placed; the placing mode ends in either case.
		/// </summary>
		public override string EndCreatePoint()
		{
			string res = "";
			if (newPointInfo != null)
			{
				if (newPointInfo.Latitude != 0 || newPointInfo.Longitude != 0)
					res = newPointInfo.Latitude + ";" + newPointInfo.Longitude;
			}
			GIS.Cursor = null;
			newPointInfo = null;
			if (mapIsLoaded && !GIS.IsDisposed)
				GIS.Invalidate();
			return res;
		}

		public override event EventHandler<MapConturEventArgs> MapConturEvent;

		/// <summary>
		/// Replaces every wrapper with one built from the new collection, skipping zones that fail
		/// VerifyPoints(3).
		/// </summary>
		public override void RenderMapZones(ObservableCollection<MapZoneInfo> mapZoneCollection)
		{
			// Перерисуем Зоны на карте
			MapZoneCollection.Clear();
			foreach (MapZoneInfo mapZoneInfo in mapZoneCollection)
			{
				if (mapZoneInfo.Points.VerifyPoints(3))
				{
					var mapZone = new MapTatukZoneInfo(mapZoneInfo);
					MapZoneCollection.Add(mapZone);
				}
			}
			if (mapIsLoaded)
				GIS.Invalidate();
		}

		/// <summary>
		/// Updates an existing zone's visibility and points in place when they differ, always
		/// reapplies its color, and adds a new wrapper only when add is true and the id is unknown.
		/// </summary>
		public override void RenderZone(MapZoneInfo mapZoneInfo, bool add)
		{
			if (!mapZoneInfo.Points.VerifyPoints(3))
				return;

			// Перерисуем Зону
			var mapTatukZoneInfo = MapZoneCollection.FirstOrDefault(p => p.MapZoneInfo.ZoneId == mapZoneInfo.ZoneId);
			if (mapTatukZoneInfo != null)
			{
				if (!mapTatukZoneInfo.MapZoneInfo.Equals(mapZoneInfo))
				{
					if (mapTatukZoneInfo.MapZoneInfo.IsShow != mapZoneInfo.IsShow)
						mapTatukZoneInfo.MapZoneInfo.SetShow(mapZoneInfo.IsShow);
					mapTatukZoneInfo.MapZoneInfo.Points.Clear();
					for (int i = 0; i < mapZoneInfo.Points.Count; i++)
						mapTatukZoneInfo.MapZoneInfo.Points.Add(mapZoneInfo.Points[i]);
				}
				mapTatukZoneInfo.SetColor(mapZoneInfo.Color);
			}
			if (add && mapTatukZoneInfo == null)
			{
				var mapZone = new MapTatukZoneInfo(mapZoneInfo);
				MapZoneCollection.Add(mapZone);
			}

			if (mapIsLoaded)
				GIS.Invalidate();
		}


		/// <summary>
		/// Starts editing a copy of the zone and fits the view to it; it fails when the zone is
		/// unknown, has fewer than three points, or has no vertex inside the map bounds.
		/// </summary>
		public override bool BeginEditZone(int zoneId)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return false;
			var mapTatukZoneInfo = MapZoneCollection.FirstOrDefault(p => p.MapZoneInfo.ZoneId == zoneId);
			if (mapTatukZoneInfo != null && GetZonePoints(mapTatukZoneInfo).Length > 2)
			{
				editMapZoneInfo = mapTatukZoneInfo.Copy();
				GIS.Lock();
				bool isMapPoint = false;
				double latMin = double.NaN, latMax = double.NaN, lonMin = double.NaN, lonMax = double.NaN;
				for (int i = 0; i < mapTatukZoneInfo.MapZoneInfo.Points.Count; i++)
				{
					if (double.IsNaN(latMin) || latMin > mapTatukZoneInfo.MapZoneInfo.Points[i].Y) latMin = mapTatukZoneInfo.MapZoneInfo.Points[i].Y;
					if (double.IsNaN(latMax) || latMax < mapTatukZoneInfo.MapZoneInfo.Points[i].Y) latMax = mapTatukZoneInfo.MapZoneInfo.Points[i].Y;
					if (double.IsNaN(lonMin) || lonMin > mapTatukZoneInfo.MapZoneInfo.Points[i].X) lonMin = mapTatukZoneInfo.MapZoneInfo.Points[i].X;
					if (double.IsNaN(lonMax) || lonMax < mapTatukZoneInfo.MapZoneInfo.Points[i].X) lonMax = mapTatukZoneInfo.MapZoneInfo.Points[i].X;
					if (!isMapPoint)
						isMapPoint = GeoPointIsOnMap(mapTatukZoneInfo.MapZoneInfo.Points[i].X, mapTatukZoneInfo.MapZoneInfo.Points[i].Y);
				}
				// A failed check releases the lock and clears the edit copy before returning
				// false.
				if (double.IsNaN(latMin) || !isMapPoint)
				{
					GIS.Unlock();
					editMapZoneInfo = null;
					return false;
				}
				if (latMin == latMax && lonMin == lonMax)
				{
					GIS.Center = GetMapCoordinates(lonMin, latMin);
				}
				else
				{
					var latCenter = (latMin + latMax) / 2;
					var lonCenter = (lonMin + lonMax) / 2;
					GIS.Center = GetMapCoordinates(lonCenter, latCenter);
					double ltMin, lnMin, ltMax, lnMax;
					// As in ShowCoverage, the lt locals receive longitudes and the ln locals
					// latitudes, matching the spans divided below.
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new System.Drawing.Point(12, 12)), out ltMin, out lnMin);
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new System.Drawing.Point(GIS.Width - 12, GIS.Height - 12)), out ltMax, out lnMax);
					if (lnMin != lnMax && ltMax != ltMin)
					{
						var koefX = Math.Abs(ltMax - ltMin) / Math.Abs(lonMax - lonMin);
						var koefY = Math.Abs(lnMax - lnMin) / Math.Abs(latMax - latMin);
						var zoomValue = GIS.Zoom * Math.Min(koefX, koefY) / 1.5;
						GIS.Zoom = zoomValue;
					}
				}
				GIS.Unlock();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the edited zone as "(lat,lon)" pairs joined by commas, for example
		/// (1.5,2.5),(3,4); endEdit ends editing, and a repaint is forced only when the changes are
		/// not applied.
		/// </summary>
		public override string EndEditZone(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return "";
			var sb = new StringBuilder();
			if (editMapZoneInfo != null)
			{
				for (int i = 0; i < editMapZoneInfo.MapZoneInfo.Points.Count; i++)
					sb.Append("(" + editMapZoneInfo.MapZoneInfo.Points[i].Y.ToString(CultureInfo.InvariantCulture) + "," + editMapZoneInfo.MapZoneInfo.Points[i].X.ToString(CultureInfo.InvariantCulture) + "),");
				if (sb.Length > 0)
					sb.Remove(sb.Length - 1, 1);
			}
			if (endEdit)
			{
				editMapZoneInfo = null;
				if (!applyChange)
					GIS.Invalidate();
			}
			return sb.ToString();
		}

		/// <summary>
		/// The color is written as hexadecimal ARGB: opaque red gives ToArgb −65536, which formats
		/// as #FFFF0000.
		/// </summary>
		public override bool BeginCreateZone(System.Drawing.Color color)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return false;
			var strColor = "#" + color.ToArgb().ToString("X");
			createMapZoneInfo = new MapTatukZoneInfo(new MapZoneInfo(-1, "", strColor, true, ""));
			createZoneComplete = false;
			GIS.Mode = TGIS_ViewerMode.Select;
			GIS.Cursor = Cursors.Cross;
			return true;
		}

		/// <summary>
		/// Same text format as EndEditZone; ending also leaves creation mode and restores dragging.
		/// </summary>
		public override string EndCreateZone(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return "";
			var sb = new StringBuilder();
			if (createMapZoneInfo != null)
			{
				for (int i = 0; i < createMapZoneInfo.MapZoneInfo.Points.Count; i++)
					sb.Append("(" + createMapZoneInfo.MapZoneInfo.Points[i].Y.ToString(CultureInfo.InvariantCulture) + "," + createMapZoneInfo.MapZoneInfo.Points[i].X.ToString(CultureInfo.InvariantCulture) + "),");
				if (sb.Length > 0)
					sb.Remove(sb.Length - 1, 1);
			}
			if (endEdit)
			{
				createZoneComplete = true;
				GIS.Mode = TGIS_ViewerMode.Drag;
				GIS.Cursor = null;
				createMapZoneInfo = null;
				if (!applyChange)
					GIS.Invalidate();
			}
			return sb.ToString();
		}

		/// <summary>
		/// Unlike zones, routes are not checked by VerifyPoints.
		/// </summary>
		public override void RenderMapRoutes(ObservableCollection<MapRouteInfo> mapRouteCollection)
		{
			// Перерисуем Маршруты на карте
			MapRouteCollection.Clear();
			foreach (MapRouteInfo mapRouteInfo in mapRouteCollection)
			{
				var mapRoute = new MapTatukRouteInfo(mapRouteInfo);
				MapRouteCollection.Add(mapRoute);
			}
			if (mapIsLoaded)
				GIS.Invalidate();
		}

		/// <summary>
		/// Same update rules as RenderZone, without the point-count check.
		/// </summary>
		public override void RenderRoute(MapRouteInfo mapRouteInfo, bool add)
		{
			// Перерисуем Маршрут
			var mapTatukRouteInfo = MapRouteCollection.FirstOrDefault(p => p.MapRouteInfo.RouteId == mapRouteInfo.RouteId);
			if (mapTatukRouteInfo != null)
			{
				if (!mapTatukRouteInfo.MapRouteInfo.Equals(mapRouteInfo))
				{
					if (mapTatukRouteInfo.MapRouteInfo.IsShow != mapRouteInfo.IsShow)
						mapTatukRouteInfo.MapRouteInfo.SetShow(mapRouteInfo.IsShow);
					mapTatukRouteInfo.MapRouteInfo.Points.Clear();
					for (int i = 0; i < mapRouteInfo.Points.Count; i++)
						mapTatukRouteInfo.MapRouteInfo.Points.Add(mapRouteInfo.Points[i]);
				}
				mapTatukRouteInfo.SetColor(mapRouteInfo.Color);
			}
			if (add && mapTatukRouteInfo == null)
			{
				var mapRoute = new MapTatukRouteInfo(mapRouteInfo);
				MapRouteCollection.Add(mapRoute);
			}

			if (mapIsLoaded)
				GIS.Invalidate();
		}

		/// <summary>
		/// Like BeginEditZone, but two points are enough and the center is set after the zoom.
		/// </summary>
		public override bool BeginEditRoute(int routeId)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return false;
			var mapTatukRouteInfo = MapRouteCollection.FirstOrDefault(p => p.MapRouteInfo.RouteId == routeId);
			if (mapTatukRouteInfo != null && GetRoutePoints(mapTatukRouteInfo).Length > 1)
			{
				editMapRouteInfo = mapTatukRouteInfo.Copy();
				GIS.Lock();
				bool isMapPoint = false;
				double latMin = double.NaN, latMax = double.NaN, lonMin = double.NaN, lonMax = double.NaN;
				for (int i = 0; i < mapTatukRouteInfo.MapRouteInfo.Points.Count; i++)
				{
					if (double.IsNaN(latMin) || latMin > mapTatukRouteInfo.MapRouteInfo.Points[i].Latitude) latMin = mapTatukRouteInfo.MapRouteInfo.Points[i].Latitude;
					if (double.IsNaN(latMax) || latMax < mapTatukRouteInfo.MapRouteInfo.Points[i].Latitude) latMax = mapTatukRouteInfo.MapRouteInfo.Points[i].Latitude;
					if (double.IsNaN(lonMin) || lonMin > mapTatukRouteInfo.MapRouteInfo.Points[i].Longitude) lonMin = mapTatukRouteInfo.MapRouteInfo.Points[i].Longitude;
					if (double.IsNaN(lonMax) || lonMax < mapTatukRouteInfo.MapRouteInfo.Points[i].Longitude) lonMax = mapTatukRouteInfo.MapRouteInfo.Points[i].Longitude;
					if (!isMapPoint)
						isMapPoint = GeoPointIsOnMap(mapTatukRouteInfo.MapRouteInfo.Points[i].Longitude, mapTatukRouteInfo.MapRouteInfo.Points[i].Latitude);
				}
				if (double.IsNaN(latMin) || !isMapPoint)
				{
					GIS.Unlock();
					editMapRouteInfo = null;
					return false;
				}
				if (latMin == latMax && lonMin == lonMax)
				{
					GIS.Center = GetMapCoordinates(lonMin, latMin);
				}
				else
				{
					double ltMin, lnMin, ltMax, lnMax;
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new System.Drawing.Point(12, 12)), out ltMin, out lnMin);
					GetLatLonFromMapCoordinates(GIS.ScreenToMap(new System.Drawing.Point(GIS.Width - 12, GIS.Height - 12)), out ltMax, out lnMax);
					if (lnMin != lnMax && ltMax != ltMin)
					{
						var koefX = Math.Abs(ltMax - ltMin) / Math.Abs(lonMax - lonMin);
						var koefY = Math.Abs(lnMax - lnMin) / Math.Abs(latMax - latMin);
						var zoomValue = GIS.Zoom * Math.Min(koefX, koefY) / 1.5;
						GIS.Zoom = zoomValue;
					}
					var latitude = (latMin + latMax) / 2;
					var longitude = (lonMin + lonMax) / 2;
					GIS.Center = GetMapCoordinates(longitude, latitude);
				}
				GIS.Unlock();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the points as XML, for example &lt;Points&gt;&lt;Point Lat="1.5" Lon="2.5"
		/// Name="" KeyPoint="False" /&gt;&lt;/Points&gt;, or an empty string when the route has no
		/// points.
		/// </summary>
		public override string EndEditRoute(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return "";
			string res = "";
			if (editMapRouteInfo != null && editMapRouteInfo.MapRouteInfo.Points.Count > 0)
			{
				var doc = new XmlDocument();
				var nodePoints = doc.CreateElement("Points");
				doc.AppendChild(nodePoints);
				for (int i = 0; i < editMapRouteInfo.MapRouteInfo.Points.Count; i++)
				{
					var nodePoint = doc.CreateElement("Point");
					var attributePointLat = doc.CreateAttribute("Lat");
					attributePointLat.Value = editMapRouteInfo.MapRouteInfo.Points[i].Latitude.ToString(CultureInfo.InvariantCulture);
					nodePoint.Attributes.Append(attributePointLat);
					var attributePointLon = doc.CreateAttribute("Lon");
					attributePointLon.Value = editMapRouteInfo.MapRouteInfo.Points[i].Longitude.ToString(CultureInfo.InvariantCulture);
					nodePoint.Attributes.Append(attributePointLon);
					var attributePointName = doc.CreateAttribute("Name");
					attributePointName.Value = editMapRouteInfo.MapRouteInfo.Points[i].Name;
					nodePoint.Attributes.Append(attributePointName);
					var attributePointKeyPoint = doc.CreateAttribute("KeyPoint");
					attributePointKeyPoint.Value = editMapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint.ToString();
					nodePoint.Attributes.Append(attributePointKeyPoint);
					nodePoints.AppendChild(nodePoint);
				}
				res = doc.InnerXml;
			}
			if (endEdit)
			{
				editMapRouteInfo = null;
				if (!applyChange)
					GIS.Invalidate();
			}
			return res;
		}

		/// <summary>
		/// radius is handed to the MapRouteInfo constructor; creation works like BeginCreateZone.
		/// </summary>
		public override bool BeginCreateRoute(System.Drawing.Color color, int radius)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return false;
			var strColor = "#" + color.ToArgb().ToString("X");
			createMapRouteInfo = new MapTatukRouteInfo(new MapRouteInfo(-1, "", strColor, radius, true, ""));
			createRouteComplete = false;
			GIS.Mode = TGIS_ViewerMode.Select;
			GIS.Cursor = Cursors.Cross;
			return true;
		}

		/// <summary>
		/// A route under creation needs at least two points to produce XML; with fewer the result
		/// is empty.
		/// </summary>
		public override string EndCreateRoute(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded || GIS.IsDisposed) return "";
			string res = "";
			if (createMapRouteInfo != null && createMapRouteInfo.MapRouteInfo.Points.Count > 1)
			{
				var doc = new XmlDocument();
				var nodePoints = doc.CreateElement("Points");
				doc.AppendChild(nodePoints);
				for (int i = 0; i < createMapRouteInfo.MapRouteInfo.Points.Count; i++)
				{
					var nodePoint = doc.CreateElement("Point");
					var attributePointLat = doc.CreateAttribute("Lat");
					attributePointLat.Value = createMapRouteInfo.MapRouteInfo.Points[i].Latitude.ToString(CultureInfo.InvariantCulture);
					nodePoint.Attributes.Append(attributePointLat);
					var attributePointLon = doc.CreateAttribute("Lon");
					attributePointLon.Value = createMapRouteInfo.MapRouteInfo.Points[i].Longitude.ToString(CultureInfo.InvariantCulture);
					nodePoint.Attributes.Append(attributePointLon);
					var attributePointName = doc.CreateAttribute("Name");
					attributePointName.Value = createMapRouteInfo.MapRouteInfo.Points[i].Name;
					nodePoint.Attributes.Append(attributePointName);
					var attributePointKeyPoint = doc.CreateAttribute("KeyPoint");
					attributePointKeyPoint.Value = createMapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint.ToString();
					nodePoint.Attributes.Append(attributePointKeyPoint);
					nodePoints.AppendChild(nodePoint);
				}
				res = doc.InnerXml;
			}
			if (endEdit)
			{
				createRouteComplete = true;
				GIS.Mode = TGIS_ViewerMode.Drag;
				GIS.Cursor = null;
				createMapRouteInfo = null;
				if (!applyChange)
					GIS.Invalidate();
			}
			return res;
		}

		/// <summary>
		/// Marks one object as the emergency object, moving or creating it when its position is on
		/// the map. On the first call, while no emergency object exists yet, it also builds
		/// rescueList from rescList and hides every other object; on later calls only the emergency
		/// object changes. Finally the view is moved to the emergency object.
		/// </summary>
		public override void SetEmergencyState(MapVeldatixInfo emergencyVeldatix, List<MapVeldatixInfo> rescList)
		{
			if (!mapIsLoaded || GIS.IsDisposed)
				return;
			bool emergencyVeldatixIsNew = false;
			if (emergencyVeldatixObject != null)			// ВРЕМЯ НЕРАСПОЗНАННОЙ ТРЕВОГИ
			{
				// The flag is true when an emergency object already exists; the earlier one is
				// demoted, or removed if it was not in veldatixList.
				emergencyVeldatixIsNew = true;
				if (veldatixList.ContainsKey(emergencyVeldatixObject.ObjectId))
					emergencyVeldatixObject.IsEmergencyObject = false;
				else
					emergencyVeldatixObject.Remove();
			}

			// ВЫСТАВЛЯЕМ ИЛИ СНИМАЕМ МСУ СО СРАБОТАВШИМ ОХВАТОМ
			if (emergencyVeldatix.Latitude >= boundLatMin && emergencyVeldatix.Latitude <= boundLatMax && emergencyVeldatix.Longitude >= boundLngMin && emergencyVeldatix.Longitude <= boundLngMax)
			{
				// A listed object is reused and raised to the top; otherwise a new object is
				// created on the layer without being added to veldatixList.
				if (veldatixList.ContainsKey(emergencyVeldatix.VeldatixId))
				{
					emergencyVeldatixObject = veldatixList[emergencyVeldatix.VeldatixId];
					emergencyVeldatixObject.Latitude = emergencyVeldatix.Latitude;
					emergencyVeldatixObject.Longitude = emergencyVeldatix.Longitude;
					emergencyVeldatixObject.SetCoordinates(GetMapCoordinates(emergencyVeldatix.Longitude, emergencyVeldatix.Latitude));
					emergencyVeldatixObject.Title = emergencyVeldatix.Title;
					emergencyVeldatixObject.Note = emergencyVeldatix.Note;
					emergencyVeldatixObject.SetIcon(emergencyVeldatix.IconFileName);
					emergencyVeldatixObject.NoteColor = emergencyVeldatix.NoteColor;
					emergencyVeldatixObject.BaseColor = emergencyVeldatix.StatusColor;
					emergencyVeldatixObject.IsEmergencyObject = true;
					if (veldatixList.Count > 1)
						emergencyVeldatixObject.BringToFront(currentIndex--);
				}
				else
				{
					emergencyVeldatixObject = new VeldatixTatukObject(emergencyVeldatix.IconFileName, abonentLayer, currentIndex--)
					{
						Latitude = emergencyVeldatix.Latitude,
						Longitude = emergencyVeldatix.Longitude,
						ObjectId = emergencyVeldatix.VeldatixId,
						Title = emergencyVeldatix.Title,
						Note = emergencyVeldatix.Note,
						IsEmergencyObject = true,
						NoteColor = emergencyVeldatix.NoteColor,
						BaseColor = emergencyVeldatix.StatusColor
					};
					emergencyVeldatixObject.SetCoordinates(GetMapCoordinates(emergencyVeldatix.Longitude, emergencyVeldatix.Latitude));
				}
			}

			// Runs only when no emergency object existed at the start of the call.
			if (!emergencyVeldatixIsNew)		// ВРЕМЯ ОБРАБОТКИ (ПОИСКА ПСЧ) СРАБОТАВШЕГО ОХВАТА
			{
				// Очистить список МСУ, находящихся в охвате
				rescueList.Clear();

				// Отобрать, какие из МСУ выводятся на карту, затем внести в rescueList
				foreach (var veldatixObject in veldatixList.Values)
				{
					// Listed objects named in rescList are kept, all others hidden; the emergency
					// object is left alone.
					if (emergencyVeldatixObject == null || veldatixObject.ObjectId != emergencyVeldatixObject.ObjectId)
					{
						if (rescList.FirstOrDefault(p => p.VeldatixId == veldatixObject.ObjectId) != null)
							rescueList.Add(veldatixObject.ObjectId, veldatixObject);
						else
							veldatixObject.Hide();
					}
				}

				// Добавить в rescueList еще пожарные станции
				var msus = rescList.Where(veldatixInfo => veldatixInfo.Latitude >= boundLatMin && veldatixInfo.Latitude <= boundLatMax && veldatixInfo.Longitude >= boundLngMin && veldatixInfo.Longitude <= boundLngMax);
				// Only rescue entries within the degree bounds are shown; listed ones are updated
				// in place and unlisted ones are created and kept in rescueList.
				foreach (MapVeldatixInfo mapVeldatixInfo in msus)
				{
					if (emergencyVeldatixObject == null || mapVeldatixInfo.VeldatixId != emergencyVeldatixObject.ObjectId)
					{
						VeldatixTatukObject veldatixObject;
						if (veldatixList.ContainsKey(mapVeldatixInfo.VeldatixId))
						{
							veldatixObject = veldatixList[mapVeldatixInfo.VeldatixId];
							if (veldatixObject.Latitude != mapVeldatixInfo.Latitude || veldatixObject.Longitude != mapVeldatixInfo.Longitude)
							{
								veldatixObject.Latitude = mapVeldatixInfo.Latitude;
								veldatixObject.Longitude = mapVeldatixInfo.Longitude;
								veldatixObject.SetCoordinates(GetMapCoordinates(mapVeldatixInfo.Longitude, mapVeldatixInfo.Latitude));
							}
							veldatixObject.Title = mapVeldatixInfo.Title;
							veldatixObject.Note = mapVeldatixInfo.Note;
							veldatixObject.SetIcon(mapVeldatixInfo.IconFileName);
							veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
							veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
						}
						else
						{
							if (mapVeldatixInfo.Latitude > boundLatMax || mapVeldatixInfo.Latitude < boundLatMin || mapVeldatixInfo.Longitude > boundLngMax || mapVeldatixInfo.Longitude < boundLngMin)
								return;
							veldatixObject = new VeldatixTatukObject(mapVeldatixInfo.IconFileName, abonentLayer, currentIndex--)
							{
								Latitude = mapVeldatixInfo.Latitude,
								Longitude = mapVeldatixInfo.Longitude,
								ObjectId = mapVeldatixInfo.VeldatixId,
								Title = mapVeldatixInfo.Title,
								Note = mapVeldatixInfo.Note,
								NoteColor = mapVeldatixInfo.NoteColor,
								BaseColor = mapVeldatixInfo.StatusColor
							};
							veldatixObject.SetCoordinates(GetMapCoordinates(mapVeldatixInfo.Longitude, mapVeldatixInfo.Latitude));
							rescueList.Add(mapVeldatixInfo.VeldatixId, veldatixObject);
						}
					}
				}

				// Скрыть все, что не попало в rescueList
				var mesObjects = veldatixList.Values.Where(veldatixObject => !rescueList.ContainsKey(veldatixObject.ObjectId));
				// Hides listed objects that did not enter rescueList, including the emergency
				// object when it is listed.
				foreach (var veldatixObj in mesObjects)
					veldatixObj.Hide();
			}

			// ПРИБЛИЖЕНИЕ К МСУ, СО СРАБОТАВШИМ ОХВАТОМ
			if (emergencyVeldatixObject != null)
			{
				// A position of (0, 0) means none, so the view is not moved.
				if (emergencyVeldatixObject.Latitude != 0 || emergencyVeldatixObject.Longitude != 0)
				{
					MoveToPosition(emergencyVeldatixObject.Latitude, emergencyVeldatixObject.Longitude);
				}
			}
		}

		/// <summary>
		/// Undoes SetEmergencyState: the emergency object is demoted or removed, rescue objects
		/// that are not in veldatixList are removed, every listed object is shown again and
		/// rescueList is emptied.
		/// </summary>
		public override void RemoveEmergencyState()
		{
			if (!mapIsLoaded || GIS.IsDisposed)
				return;

			// Удалить со своего места МСУ со срабатывавшим охватом
			if (emergencyVeldatixObject != null)
			{
				if (veldatixList.ContainsKey(emergencyVeldatixObject.ObjectId))
					emergencyVeldatixObject.IsEmergencyObject = false;
				else
					emergencyVeldatixObject.Remove();
				emergencyVeldatixObject = null;
			}

			// Удалить не поместившиеся на карту ПСЧ
			var ptsVeldatixForDelete = rescueList.Values.Where(veldatixObject => !veldatixList.ContainsKey(veldatixObject.ObjectId));
			foreach (var ptsVeldatix in ptsVeldatixForDelete)
				ptsVeldatix.Remove();

			// Показать все ранее скрытые МСУ
			foreach (var veldatixObject in veldatixList.Values)
				veldatixObject.Show();

			rescueList.Clear();
		}
	}
}
