/*
 * Hosts a WinForms map control (axgwControl) inside a WPF grid and paints the application's own
 * layers over it: zones, routes, user points, tracked objects, recorded tracks with an animated
 * marker, and an emergency view. LoadMap must run first, and most public methods check mapIsLoaded
 * and return early or skip repainting while it is false. All overlay drawing happens in the
 * SelfDraw callback. That callback projects geographic coordinates to pixels on every repaint and
 * caches the results (zone and route pixel arrays, object render positions, point rectangles),
 * which the mouse handlers then hit-test against. Public methods change state and call Refresh to
 * trigger that repaint, and the End* methods turn edit or create results into strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using AxGWXLib;
using Common;
using Common.Location;
using GWXLib;
using Point = System.Drawing.Point;
using Image = System.Drawing.Image;
using Color = System.Windows.Media.Color;

namespace MapViewer
{
	/// <summary>
	/// Geographic positions are kept as latitude and longitude; screen positions come from
	/// axgwControl.Geo2Dev and go back through Dev2Geo. Zone points use System.Windows.Point with X
	/// as longitude and Y as latitude, while route points carry named Latitude and Longitude.
	/// </summary>
	public class MapIngit : Map
	{
		/// <summary>
		/// Map file path passed to AddMap in LoadMap and returned by GetFileName.
		/// </summary>
		private readonly string fileName;
		/// <summary>
		/// Grid that receives the host, the frozen snapshot image, or the error text when loading
		/// fails.
		/// </summary>
		private readonly Grid parentGrid;
		/// <summary>
		/// WPF host whose child is mainControl, a plain WinForms container with the map control
		/// docked to fill it; mainControl also takes the wheel, the zoom keys and the first size
		/// change.
		/// </summary>
		private System.Windows.Forms.Integration.WindowsFormsHost windowsFormsHost;
		private System.Windows.Forms.Control mainControl;
		private AxGWXLib.AxGWControl axgwControl;
		/// <summary>
		/// Stays non-OK once any load step fails, which makes every later LoadMap call return at
		/// once, so a failed map is not retried by this instance.
		/// </summary>
		private GWX_Errors gwxError;
		private bool mapIsLoaded;
		/// <summary>
		/// Tracked objects in drawing order. Later entries are painted over earlier ones and are
		/// found first by GetVeldatixObjectId, so moving an object to the end brings it to the top;
		/// that reordering is done under lockObject.
		/// </summary>
		private readonly List<VeldatixObject> veldatixList = new List<VeldatixObject>();
		/// <summary>
		/// Drives track animation; it is created in LoadMap, so AnimateTrack relies on a loaded
		/// map.
		/// </summary>
		private DispatcherTimer timer;
		/// <summary>
		/// Index into the animated track's LocationPoints of the point the marker currently sits
		/// on.
		/// </summary>
		private int trackPointIndex;
		private Image animateMarkerImage;
		private tagGWX_MapType typeMap;
		/// <summary>
		/// Id whose every ShowVeldatixObject update recenters the map; -1 turns following off.
		/// </summary>
		private int lookingForObjectId = -1;
		/// <summary>
		/// Map extent read in LoadMap; objects, track points and centering targets outside it are
		/// skipped.
		/// </summary>
		private double boundLatMin;
		private double boundLatMax;
		private double boundLngMin;
		private double boundLngMax;
		/// <summary>
		/// Last object clicked with either button, or -1 until one is clicked.
		/// </summary>
		public int SelectedObjectId = -1;

		/// <summary>
		/// One tooltip is reused for objects, user points and route key points. Its Tag holds the
		/// int key of what it shows (object id, negated point id, or route id), so hovering over
		/// the same target does not reopen it.
		/// </summary>
		private readonly System.Windows.Controls.ToolTip veldatixToolTip = new System.Windows.Controls.ToolTip();
		/// <summary>
		/// Title line and second line of the tooltip; the second line's TextBlock is hidden when
		/// there is no note for it.
		/// </summary>
		private readonly Run toolTipRun1 = new Run();
		private readonly Run toolTipRun2 = new Run();
		/// <summary>
		/// Guards reordering of veldatixList and the emergency state.
		/// </summary>
		private readonly object lockObject = new object();
		/// <summary>
		/// True while a Ctrl+drag selection rectangle between conturBegPoint and conturEndPoint, in
		/// control pixels, is being drawn.
		/// </summary>
		private bool conturCreate;
		private Point conturBegPoint;
		private Point conturEndPoint;

		/// <summary>
		/// Zones in display form; each item caches the pixel points of its last projection in
		/// Points.
		/// </summary>
		public ObservableCollection<MapIngitZoneInfo> MapZoneCollection;
		/// <summary>
		/// Working copy being edited; the original with the same ZoneId is not drawn meanwhile.
		/// </summary>
		private MapIngitZoneInfo editMapZoneInfo;
		/// <summary>
		/// Zone being drawn point by point; createZoneComplete is set once a double-click leaves it
		/// with at least three points.
		/// </summary>
		private MapIngitZoneInfo createMapZoneInfo;
		private bool createZoneComplete;
		/// <summary>
		/// Current mouse position during creation, the loose end of the dashed rubber-band lines.
		/// </summary>
		private Point curCreatePoint;
		/// <summary>
		/// Half-size of the vertex handles: a click counts as on a vertex when it is within 4
		/// pixels on both axes, a 9 by 9 box.
		/// </summary>
		private const int CORN_RADIUS = 4;
		/// <summary>
		/// Set when Ctrl goes down with no mouse button held; it enables rectangle selection in the
		/// mouse handler until Ctrl is released.
		/// </summary>
		private bool ctrlDown;
		private bool createRouteComplete;

		/// <summary>
		/// Routes in display form, with the same pixel caching as MapZoneCollection.
		/// </summary>
		public ObservableCollection<MapIngitRouteInfo> MapRouteCollection;
		private MapIngitRouteInfo editMapRouteInfo;
		private MapIngitRouteInfo createMapRouteInfo;

		/// <summary>
		/// Snapshot shown in place of the host while the map is frozen; stream and decoder back it
		/// until the map is unfrozen.
		/// </summary>
		private System.Windows.Controls.Image freezeImage;
		private MemoryStream stream;
		private BmpBitmapDecoder decoder;

		/// <summary>
		/// Screen DPI divided by 96. It scales icon sizes and turns screen pixels into WPF units
		/// for the tooltip offsets; at 120 dpi this is 1.25.
		/// </summary>
		private readonly float dpiXkoef = 1;
		private readonly float dpiYkoef = 1;

		/// <summary>
		/// Index into abonentPathes of the track being animated, or -1 when none is.
		/// </summary>
		private int animateTrackIndex = -1;
		/// <summary>
		/// Tracks drawn on every repaint, in the order ShowTrack added them.
		/// </summary>
		private readonly List<AbonentPath> abonentPathes = new List<AbonentPath>();
		/// <summary>
		/// Index of the vertex being dragged in the edited zone or route, or -1.
		/// </summary>
		private int editPoint = -1;
		/// <summary>
		/// Index at which a new vertex will be inserted when a midpoint handle is dragged, or -1.
		/// </summary>
		private int editPointVirt = -1;
		/// <summary>
		/// Point being placed by clicking; it is drawn as a preview until EndCreatePoint.
		/// </summary>
		private PointInfo newPointInfo;

		//Крестик над SZ ДТП
		private VeldatixObject emergencyVeldatixObject;
		/// <summary>
		/// Rescue objects keyed by id. While emergencyVeldatixObject is set, only these and the
		/// emergency object are drawn.
		/// </summary>
		private readonly Dictionary<int, VeldatixObject> rescueList = new Dictionary<int, VeldatixObject>();

		#region AbonentPath
		/// <summary>
		/// Immutable track record: the filtered location list, its drawing style, and the identity
		/// that GetShowTracks returns.
		/// </summary>
		private class AbonentPath
		{
			public readonly List<LocationDataInfo> LocationPoints;
			public readonly Color Color;
			public readonly System.Drawing.Pen Pen;
			public readonly int Thickness;
			public readonly string RadioAbonentName;
			public readonly string Description;
			public readonly int AbonentId;

			public AbonentPath(List<LocationDataInfo> locationPoints, int thickness, Color color, string radioAbonentName, string description, int abonentId)
			{
				LocationPoints = locationPoints;
				Thickness = thickness;
				Color = color;
				// The pen takes only the RGB channels of the color, so any alpha is dropped and
				// tracks are opaque. Round caps and joins keep thick lines from showing square
				// ends at corners.
				Pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(color.R, color.G, color.B), thickness)
				{
					StartCap = LineCap.Round,
					EndCap = LineCap.Round,
					LineJoin = LineJoin.Round
				};
				RadioAbonentName = radioAbonentName;
				Description = description;
				AbonentId = abonentId;
			}
		}
		#endregion

		#region Конструктор

		/// <summary>
		/// Builds display wrappers for the supplied zones and routes and measures the screen DPI
		/// without creating any control; LoadMap must be called afterwards.
		/// </summary>
		public MapIngit(Grid grid, string pathToMap, ObservableCollection<MapZoneInfo> mapZoneCollection, ObservableCollection<MapRouteInfo> mapRouteCollection)
		{
			fileName = pathToMap;
			parentGrid = grid;

			MapZoneCollection = new ObservableCollection<MapIngitZoneInfo>();
			foreach (MapZoneInfo mapZoneInfo in mapZoneCollection)
			{
				// Zones whose points do not pass Mate.VerifyPoints with 3 are left out; the routes
				// below are all kept.
				if (Mate.VerifyPoints(mapZoneInfo.Points, 3))
				{
					MapIngitZoneInfo item = new MapIngitZoneInfo(mapZoneInfo);
					MapZoneCollection.Add(item);
				}
			}

			MapRouteCollection = new ObservableCollection<MapIngitRouteInfo>();
			foreach (MapRouteInfo mapRouteInfo in mapRouteCollection)
			{
				MapIngitRouteInfo item = new MapIngitRouteInfo(mapRouteInfo);
				MapRouteCollection.Add(item);
			}

			// A throwaway 1x1 bitmap supplies a Graphics object for reading the screen DPI.
			using (Graphics gr = Graphics.FromImage(new Bitmap(1, 1)))
			{
				dpiXkoef = gr.DpiX / 96;
				dpiYkoef = gr.DpiY / 96;
			}

			MapResources.Init();
			D.Init();
		}

		#endregion

		#region LoadMap

		public override bool IsLoaded
		{
			get
			{
				return mapIsLoaded;
			}
		}

		/// <summary>
		/// Builds the host, the control and the tooltip, loads the map file and reads its bounds;
		/// on failure it shows an error message in place of the map.
		/// </summary>
		public override void LoadMap()
		{
			//чтоб LoadMap можно было вызвать много раз
			if (gwxError != GWX_Errors.OK)
				return;

			int major = 0;
			object boundStruct = null, scaleBar = null;

			// This block runs at most once per instance: success sets mapIsLoaded, and failure
			// leaves gwxError set so the guard above returns.
			if (!mapIsLoaded)
			{
				timer = new DispatcherTimer();
				timer.Tick += AnimateTimer_Tick;

				axgwControl = new AxGWControl();
				axgwControl.BeginInit();

				axgwControl.KeyboardAction += axGWControl_KeyboardAction;
				axgwControl.MouseAction += axGWControl_MouseAction;
				axgwControl.SelfDraw += axGWControl_SelfDraw;
				axgwControl.LostFocus += axGWControl_LostFocus;

				axgwControl.Dock = System.Windows.Forms.DockStyle.Fill;
				mainControl = new System.Windows.Forms.Control();
				mainControl.Controls.Add(axgwControl);

				mainControl.KeyDown += MainControl_KeyDown;
				mainControl.MouseWheel += MainControl_MouseWheel;
				mainControl.SizeChanged += MainControl_SizeChanged;

				windowsFormsHost = new WindowsFormsHost();
				windowsFormsHost.Child = mainControl;
				windowsFormsHost.KeyDown += windowsFormsHost_KeyDown;
				windowsFormsHost.KeyUp += windowsFormsHost_KeyUp;

				parentGrid.Children.Add(windowsFormsHost);

				// An exception from EndInit is recorded as SMC_FILE_ERROR instead of propagating.
				try
				{
					axgwControl.EndInit();
				}
				catch
				{
					gwxError = GWX_Errors.SMC_FILE_ERROR;
				}

				// The tooltip is built only after a good EndInit. Absolute placement lets the
				// mouse handler position it with screen offsets, and it starts hidden.
				if (gwxError == GWX_Errors.OK)
				{
					//Tooltip
					veldatixToolTip.Placement = PlacementMode.Absolute;
					veldatixToolTip.Visibility = System.Windows.Visibility.Hidden;

					var panes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(3, 2, 3, 2) };

					var tb1 = new TextBlock(toolTipRun1) { Margin = new Thickness(1) };
					panes.Children.Add(tb1);

					var tb2 = new TextBlock(toolTipRun2) { Margin = new Thickness(1) };
					panes.Children.Add(tb2);

					veldatixToolTip.Content = panes;
					windowsFormsHost.ToolTip = veldatixToolTip;

					// AddMap's return code becomes the lasting error state.
					gwxError = axgwControl.AddMap(fileName, "");
				}

				// On any failure the host is detached and emptied and a centered translucent red
				// message takes its place. The first two error codes share one message, unlicensed
				// features get another, and every other code gets a generic one.
				if (gwxError != GWX_Errors.OK)
				{
					parentGrid.Children.Remove(windowsFormsHost);
					windowsFormsHost.Child = null;
					mainControl.Controls.Clear();

					var textBlock = new System.Windows.Controls.TextBlock();
					switch (gwxError)
					{
						case GWX_Errors.HASPLIB_LOAD_ERROR:
						case GWX_Errors.HASP_DRIVER_ERROR:
							textBlock.Text = D.W("GWX_HaspNotFound");
							break;
						case GWX_Errors.UNLICENSED_FEATURE:
							textBlock.Text = D.W("GWX_LicenceMissing");
							break;
						default:
							textBlock.Text = D.W("GWX_LoadMapError");
							break;
					}
					textBlock.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 255, 0, 0));
					textBlock.FontSize = 22;
					textBlock.TextWrapping = System.Windows.TextWrapping.Wrap;
					textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
					textBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
					parentGrid.Children.Add(textBlock);
					return;
				}

				// Hidden snapshot image used by FreezeMap; it is added only when loading succeeds.
				freezeImage = new System.Windows.Controls.Image {Stretch = System.Windows.Media.Stretch.None, Visibility = Visibility.Hidden};
				parentGrid.Children.Add(freezeImage);

				// The bounds array is read as longitude min, latitude max, longitude max, latitude
				// min, in that order.
				axgwControl.getMapInfo(ref typeMap, ref major, ref boundStruct, ref scaleBar);
				double[] boundLat = (double[])boundStruct;
				boundLngMin = boundLat[0];
				boundLatMax = boundLat[1];
				boundLngMax = boundLat[2];
				boundLatMin = boundLat[3];

				// Sizes the control to the grid, shows the whole map, turns smooth zooming off and
				// gives focus to the container.
				axgwControl.Size = new System.Drawing.Size((int)parentGrid.RenderSize.Width, (int)parentGrid.RenderSize.Height);
				axgwControl.Overview();
				axgwControl.SmoothZooming = 0;
				axgwControl.mouseRightType = GWX_MouseType.GWX_MBTNU;
				mainControl.Focus();

				mapIsLoaded = (gwxError == GWX_Errors.OK);
			}
		}

		/// <summary>
		/// Removes itself before calling Overview, so the whole map is fitted only on the first
		/// size change and later resizes keep the current view. Exceptions are swallowed.
		/// </summary>
		private void MainControl_SizeChanged(object sender, EventArgs e)
		{
			try {
				mainControl.SizeChanged -= MainControl_SizeChanged;
				axgwControl.Overview();
			} catch { }
		}

		/// <summary>
		/// Paints every overlay on the control's device context on each repaint, in this order so
		/// later layers cover earlier ones: zones, routes, user points, objects, tracks, the
		/// animated marker, the selection rectangle, the edited or created zone and route, and the
		/// new-point preview. Projection into pixels happens here, which refreshes the caches the
		/// mouse handlers hit-test.
		/// </summary>
		void axGWControl_SelfDraw(object sender, _IGWControlEvents_SelfDrawEvent e)
		{
			Graphics gr = Graphics.FromHdcInternal(new IntPtr(e.hDC));

			foreach (MapIngitZoneInfo mapIngitZoneInfo in MapZoneCollection)
			{
				// A zone being edited is skipped here and drawn later from its working copy.
				if (mapIngitZoneInfo.MapZoneInfo.IsShow)
				{
					if (editMapZoneInfo == null || mapIngitZoneInfo.MapZoneInfo.ZoneId != editMapZoneInfo.MapZoneInfo.ZoneId)
					{
						Point[] pnts = GetZonePoints(mapIngitZoneInfo);
						gr.FillPolygon(mapIngitZoneInfo.Brush, pnts);
					}
				}
			}

			// Scratch array reused for every small square handle.
			Point[] ppnts = new Point[4];
             
			foreach (MapIngitRouteInfo mapIngitRouteInfo in MapRouteCollection)
			{
				if (mapIngitRouteInfo.MapRouteInfo.IsShow)
				{
					if (editMapRouteInfo == null || mapIngitRouteInfo.MapRouteInfo.RouteId != editMapRouteInfo.MapRouteInfo.RouteId)
					{
						// GetRoutePoints also refreshes mapIngitRouteInfo.Points, which the path
						// below is built from.
						Point[] pnts = GetRoutePoints(mapIngitRouteInfo);

						// Every path type byte is 1, marking each point as a line point, so the
						// path is an open polyline through the projected points.
						byte[] arr = new byte[mapIngitRouteInfo.Points.Length];
						for (int j = 0; j < arr.Length; j++)
							arr[j] = 1;

						GraphicsPath gp = new GraphicsPath(mapIngitRouteInfo.Points, arr);
						gr.DrawPath(mapIngitRouteInfo.Pen, gp);
						gp.Dispose();

						// Key points get a white 9 by 9 square with a black border.
						for (int j = 0; j < mapIngitRouteInfo.MapRouteInfo.Points.Count; j++)
						{
							if (mapIngitRouteInfo.MapRouteInfo.Points[j].IsKeyPoint)
							{
								ppnts[0] = new Point(pnts[j].X - 4, pnts[j].Y - 4);
								ppnts[1] = new Point(pnts[j].X + 4, pnts[j].Y - 4);
								ppnts[2] = new Point(pnts[j].X + 4, pnts[j].Y + 4);
								ppnts[3] = new Point(pnts[j].X - 4, pnts[j].Y + 4);

								gr.FillPolygon(System.Drawing.Brushes.White, ppnts);
								gr.DrawPolygon(System.Drawing.Pens.Black, ppnts);
							}
						}
					}
				}
			}

			RenderPoints(gr);
			RenderVeldatixObjects(gr);

			// Consecutive track points that project to the same pixel are merged. A track spanning
			// at most 20 pixels in both directions is then drawn as a single circle, otherwise as
			// a polyline.
			if (abonentPathes.Count > 0)
			{
				foreach (AbonentPath abonentPath in abonentPathes)
				{
					var pathPoints = new System.Collections.ArrayList();
					// -999 is the start value, so the first point is kept unless it projects to
					// exactly that pixel.
					int prevX = -999;
					int prevY = -999;
					for (int i = 0; i < abonentPath.LocationPoints.Count; i++)
					{
						int x = 0;
						int y = 0;
						axgwControl.Geo2Dev(abonentPath.LocationPoints[i].Latitude, abonentPath.LocationPoints[i].Longitude, ref x, ref y);
						if (x != prevX || y != prevY)
						{
							pathPoints.Add(new Point(x, y));
							prevX = x;
							prevY = y;
						}
					}
					Point[] pnts = (Point[])pathPoints.ToArray(typeof(Point));
						
					if (pnts.Length > 0)
					{
						if (pnts.Length > 1)
						{
							int minX = 99999;
							int minY = 99999;
							int maxX = -99999;
							int maxY = -99999;
							foreach (Point point in pnts)
							{
								if (minX > point.X) minX = point.X;
								if (minY > point.Y) minY = point.Y;
								if (maxX < point.X) maxX = point.X;
								if (maxY < point.Y) maxY = point.Y;
							}
							// The circle is centered on the bounding-box midpoint: a track from
							// (92,46) to (107,54) with thickness 6 has midpoint (99,50) and gets a
							// 6 by 6 circle with its top-left at (96,47).
							if (maxX - minX <= 20 && maxY - minY <= 20)
							{
								Point point1 = new Point((maxX + minX) / 2 - abonentPath.Thickness / 2, (maxY + minY) / 2 - abonentPath.Thickness / 2);
								Rectangle rect = new Rectangle(point1, new System.Drawing.Size(abonentPath.Thickness, abonentPath.Thickness));
								gr.DrawEllipse(abonentPath.Pen, rect);
							}
							else
							{
								byte[] arr = new byte[pnts.Length];
								for (int j = 0; j < arr.Length; j++)
									arr[j] = 1;

								GraphicsPath gp = new GraphicsPath(pnts, arr);
								gr.DrawPath(abonentPath.Pen, gp);
								gp.Dispose();
							}
						}
						else
						{
							// A single distinct pixel is drawn as a circle of diameter Thickness
							// centered on it.
							Point point1 = new Point(pnts[0].X - abonentPath.Thickness / 2, pnts[0].Y - abonentPath.Thickness / 2);
							Rectangle rect = new Rectangle(point1, new System.Drawing.Size(abonentPath.Thickness, abonentPath.Thickness));
							gr.DrawEllipse(abonentPath.Pen, rect);
						}
					}
				}
			}

			// The animated marker is drawn at LocationPoints[trackPointIndex] of the chosen track,
			// with a date and time label above it, only when that point lies inside the map
			// bounds.
			if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex) //анимация перемещения объекта по треку
			{
				double latitude = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Latitude;
				double longitude = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Longitude;

				if (latitude <= boundLatMax && latitude >= boundLatMin && longitude >= boundLngMin && longitude <= boundLngMax)
				{
					DateTime dateTime = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Time;
					string date = dateTime.ToString("d");
					string time = dateTime.ToString("t");

					Font fnt1 = new Font("Arial", 9, System.Drawing.FontStyle.Bold);
					Font fnt2 = new Font("Arial", 9, System.Drawing.FontStyle.Regular);
					int w1 = TextRenderer.MeasureText(date, fnt1).Width;
					int w2 = TextRenderer.MeasureText(time, fnt2).Width;
					int w = Math.Max(w1, w2);
					// Icon and background sizes follow MapIconFormat (16/22 or 24/30) and are
					// scaled by DPI; at a factor of 1.25 the 16-pixel icon becomes 20.
					float sX = MapSettings.MapIconFormat == 0 ? 16 : 24;
					float statusBackgroundSize = MapSettings.MapIconFormat == 0 ? 22 : 30;
					float kX = sX + 2;
					if (dpiXkoef != 1)
					{
						sX = sX * dpiXkoef;
						statusBackgroundSize = statusBackgroundSize * dpiXkoef;
						kX = kX * dpiXkoef;
					}

					int renderX = 0;
					int renderY = 0;
					axgwControl.Geo2Dev(latitude, longitude, ref renderX, ref renderY);
					// A projection of (0,0) is treated as no position, and nothing is drawn.
					if (renderX != 0 || renderY != 0)
					{
						float radius = MapSettings.MapIconFormat == 0 ? 2 : 4;
						if (dpiXkoef != 1)
							radius = radius * dpiXkoef;
						// When the marker comes within 14 pixels of the left, right or bottom
						// edge, or within 24 of the top, the map is recentered on it so it stays
						// visible during playback.
						if (renderX < 14 || renderY < 24 || renderX + 14 > axgwControl.Width || renderY + 14 > axgwControl.Height)
							axgwControl.SetGeoCenter(latitude, longitude);

						// Three stacked rounded squares: a dark shadow offset by 2 pixels, a grey
						// background, and a lighter frame one pixel wider than the icon on each
						// side.
						GraphicsPath path = CreateRoundRect(renderX - statusBackgroundSize / 2 + 2, renderY - statusBackgroundSize / 2 + 2, statusBackgroundSize, statusBackgroundSize, radius);
						using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(180, 0, 0, 0)))
							gr.FillPath(brush, path);
						path.Dispose();

						path = CreateRoundRect(renderX - statusBackgroundSize / 2, renderY - statusBackgroundSize / 2, statusBackgroundSize, statusBackgroundSize, radius);
						using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(200, 200, 200, 200)))
							gr.FillPath(brush, path);
						path.Dispose();

						path = CreateRoundRect(renderX - kX / 2, renderY - kX / 2, kX, kX, radius);
						using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(200, 250, 250, 250)))
							gr.FillPath(brush, path);
						path.Dispose();

						float X = renderX - sX / 2;
						float Y = renderY - sX / 2;
						gr.DrawImage(animateMarkerImage, X, Y, sX, sX);

						// The label box is w + 6 wide and 36 high above the icon, with a dark copy
						// offset by 3 pixels as its shadow. w is the wider of the date and time
						// strings, and each string is centered in the box.
						path = CreateRoundRect(X + 1, Y - 34 - 5, w + 6, 36, radius);
						using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(180, 0, 0, 0)))
							gr.FillPath(brush, path);
						path.Dispose();

						path = CreateRoundRect(X - 2, Y - 34 - 8, w + 6, 36, radius);
						using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(180, 255, 255, 255)))
							gr.FillPath(brush, path);
						path.Dispose();

						gr.DrawString(date, fnt1, System.Drawing.Brushes.Black, 2 + X + w / 2f - w1 / 2f, Y - 34 - 5);
						gr.DrawString(time, fnt2, System.Drawing.Brushes.Black, 2 + X + w / 2f - w2 / 2f, Y - 21);
					}
					fnt1.Dispose();
					fnt2.Dispose();
				}
			}

			// The rectangle is normalized from its two corners, so dragging in any direction gives
			// a positive size.
			if (conturCreate)
			{
				Point startPoint = new Point(Math.Min(conturBegPoint.X, conturEndPoint.X), Math.Min(conturBegPoint.Y, conturEndPoint.Y));
				Point endPoint = new Point(Math.Max(conturBegPoint.X, conturEndPoint.X), Math.Max(conturBegPoint.Y, conturEndPoint.Y));
				gr.DrawRectangle(System.Drawing.Pens.Black, startPoint.X, startPoint.Y, endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
			}
			
			// Zone editing draws a filled outline, a white handle on each vertex, and a
			// translucent handle at each edge midpoint. The midpoint for index 0 lies on the
			// closing edge from the last vertex to the first.
			if (editMapZoneInfo != null) //Редактирование области
			{
				Point[] pnts = GetZonePoints(editMapZoneInfo);

				gr.FillPolygon(editMapZoneInfo.Brush, pnts);
				gr.DrawPolygon(System.Drawing.Pens.Black, pnts);

				SolidBrush virtBrush = new SolidBrush(System.Drawing.Color.FromArgb(int.Parse("99FFFFFF", System.Globalization.NumberStyles.HexNumber)));
             
				for (int i = 0; i < pnts.Length; i++)
				{
					ppnts[0] = new Point(pnts[i].X - CORN_RADIUS, pnts[i].Y - CORN_RADIUS);
					ppnts[1] = new Point(pnts[i].X + CORN_RADIUS, pnts[i].Y - CORN_RADIUS);
					ppnts[2] = new Point(pnts[i].X + CORN_RADIUS, pnts[i].Y + CORN_RADIUS);
					ppnts[3] = new Point(pnts[i].X - CORN_RADIUS, pnts[i].Y + CORN_RADIUS);

					gr.FillPolygon(System.Drawing.Brushes.White, ppnts);
					gr.DrawPolygon(System.Drawing.Pens.Black, ppnts);

					int x;
					int y;

					if (i == 0)
					{
						x = (pnts[0].X + pnts[pnts.Length - 1].X) / 2;
						y = (pnts[0].Y + pnts[pnts.Length - 1].Y) / 2;
					}
					else
					{
						x = (pnts[i - 1].X + pnts[i].X) / 2;
						y = (pnts[i - 1].Y + pnts[i].Y) / 2;
					}

					ppnts[0] = new Point(x - 4, y - 4);
					ppnts[1] = new Point(x + 4, y - 4);
					ppnts[2] = new Point(x + 4, y + 4);
					ppnts[3] = new Point(x - 4, y + 4);

					gr.FillPolygon(virtBrush, ppnts);
					gr.DrawPolygon(System.Drawing.Pens.Gray, ppnts);
				}
				virtBrush.Dispose();
			}

			// Zone creation fills the polygon once there are two points. Until creation completes,
			// dashed lines join the first and the last vertex to the mouse, previewing the closed
			// shape.
			if (createMapZoneInfo != null) //Создание области
			{
				// Projecting first refreshes createMapZoneInfo.Points, which the checks and
				// handles below read.
				Point[] pnts = GetZonePoints(createMapZoneInfo);

				if (createMapZoneInfo.Points.Length > 1)
				{
					gr.FillPolygon(createMapZoneInfo.Brush, pnts);
					gr.DrawPolygon(System.Drawing.Pens.Black, pnts);
				}

				if (!createZoneComplete && createMapZoneInfo.Points.Length > 0)
				{
					System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Brushes.Black, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
					gr.DrawLine(pen, createMapZoneInfo.Points[0], curCreatePoint);
					if (createMapZoneInfo.Points.Length > 1)
						gr.DrawLine(pen, createMapZoneInfo.Points[createMapZoneInfo.Points.Length - 1], curCreatePoint);
					pen.Dispose();
				}

				for (int i = 0; i < createMapZoneInfo.Points.Length; i++)
				{
					ppnts[0] = new Point(createMapZoneInfo.Points[i].X - CORN_RADIUS, createMapZoneInfo.Points[i].Y - CORN_RADIUS);
					ppnts[1] = new Point(createMapZoneInfo.Points[i].X + CORN_RADIUS, createMapZoneInfo.Points[i].Y - CORN_RADIUS);
					ppnts[2] = new Point(createMapZoneInfo.Points[i].X + CORN_RADIUS, createMapZoneInfo.Points[i].Y + CORN_RADIUS);
					ppnts[3] = new Point(createMapZoneInfo.Points[i].X - CORN_RADIUS, createMapZoneInfo.Points[i].Y + CORN_RADIUS);

					gr.FillPolygon(System.Drawing.Brushes.White, ppnts);
					gr.DrawPolygon(System.Drawing.Pens.Black, ppnts);
				}
			}

			// Route editing mirrors zone editing with an open line: midpoints exist only between
			// consecutive vertices, so index 0 has none.
			if (editMapRouteInfo != null) // редактирование маршрута
			{
				Point[] pnts = GetRoutePoints(editMapRouteInfo);

				byte[] arr = new byte[editMapRouteInfo.Points.Length];
				for (int j = 0; j < arr.Length; j++)
					arr[j] = 1;

				GraphicsPath gp = new GraphicsPath(editMapRouteInfo.Points, arr);
				gr.DrawPath(editMapRouteInfo.Pen, gp);
				gp.Dispose();

				SolidBrush virtBrush = new SolidBrush(System.Drawing.Color.FromArgb(int.Parse("99FFFFFF", System.Globalization.NumberStyles.HexNumber)));
				for (int i = 0; i < pnts.Length; i++)
				{
					ppnts[0] = new Point(pnts[i].X - CORN_RADIUS, pnts[i].Y - CORN_RADIUS);
					ppnts[1] = new Point(pnts[i].X + CORN_RADIUS, pnts[i].Y - CORN_RADIUS);
					ppnts[2] = new Point(pnts[i].X + CORN_RADIUS, pnts[i].Y + CORN_RADIUS);
					ppnts[3] = new Point(pnts[i].X - CORN_RADIUS, pnts[i].Y + CORN_RADIUS);

					gr.FillPolygon(System.Drawing.Brushes.White, ppnts);
					gr.DrawPolygon(System.Drawing.Pens.Black, ppnts);

					if (i > 0)
					{
						int x = (pnts[i - 1].X + pnts[i].X) / 2;
						int y = (pnts[i - 1].Y + pnts[i].Y) / 2;

						ppnts[0] = new Point(x - 4, y - 4);
						ppnts[1] = new Point(x + 4, y - 4);
						ppnts[2] = new Point(x + 4, y + 4);
						ppnts[3] = new Point(x - 4, y + 4);

						gr.FillPolygon(virtBrush, ppnts);
						gr.DrawPolygon(System.Drawing.Pens.Gray, ppnts);
					}
				}
				virtBrush.Dispose();
			}

			if (createMapRouteInfo != null) //создание маршрута
			{
				// The return value is not used; the call refreshes createMapRouteInfo.Points for
				// the drawing below.
				GetRoutePoints(createMapRouteInfo);

				if (createMapRouteInfo.Points.Length > 1)
				{
					byte[] arr = new byte[createMapRouteInfo.Points.Length];
					for (int j = 0; j < arr.Length; j++)
						arr[j] = 1;

					GraphicsPath gp = new GraphicsPath(createMapRouteInfo.Points, arr);
					gr.DrawPath(createMapRouteInfo.Pen, gp);
					gp.Dispose();
				}

				// Only one dashed line is drawn, from the last vertex to the mouse, because a
				// route does not close.
				if (!createRouteComplete && createMapRouteInfo.Points.Length > 0)
				{
					System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Brushes.Black, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
					gr.DrawLine(pen, createMapRouteInfo.Points[createMapRouteInfo.Points.Length - 1], curCreatePoint);
					pen.Dispose();
				}

				for (int i = 0; i < createMapRouteInfo.Points.Length; i++)
				{
					ppnts[0] = new Point(createMapRouteInfo.Points[i].X - CORN_RADIUS, createMapRouteInfo.Points[i].Y - CORN_RADIUS);
					ppnts[1] = new Point(createMapRouteInfo.Points[i].X + CORN_RADIUS, createMapRouteInfo.Points[i].Y - CORN_RADIUS);
					ppnts[2] = new Point(createMapRouteInfo.Points[i].X + CORN_RADIUS, createMapRouteInfo.Points[i].Y + CORN_RADIUS);
					ppnts[3] = new Point(createMapRouteInfo.Points[i].X - CORN_RADIUS, createMapRouteInfo.Points[i].Y + CORN_RADIUS);

					gr.FillPolygon(System.Drawing.Brushes.White, ppnts);
					gr.DrawPolygon(System.Drawing.Pens.Black, ppnts);
				}
			}

			// The new point's icon is loaded from disk on every repaint and scaled like user point
			// icons; if the file is missing or fails to load, nothing is drawn.
			if (newPointInfo != null)
			{
				Image img = null;
				if (File.Exists(newPointInfo.Icon))
				{
					try
					{
						if (newPointInfo.Icon.ToLower().EndsWith(".ico"))
						{
							System.Drawing.Icon icon = new System.Drawing.Icon(newPointInfo.Icon);
							img = icon.ToBitmap();
							icon.Dispose();
						}
						else
						{
							img = Bitmap.FromFile(newPointInfo.Icon);
						}
					}
					catch
					{ }
				}
				if (img != null)
				{
					int width = img.Width > 0 ? img.Width : 24;
					int height = img.Height > 0 ? img.Height : 24;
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
					int renderX = 0;
					int renderY = 0;
					axgwControl.Geo2Dev(newPointInfo.Latitude, newPointInfo.Longitude, ref renderX, ref renderY);
					int x = renderX - width / 2;
					int y = renderY - height / 2;
					Rectangle rect = new Rectangle(x, y, width, height);
					gr.DrawImage(img, rect);
					img.Dispose();
				}
			}

			// A repaint hides any tooltip that was shown; the mouse handler shows it again on the
			// next move over a target.
			if (veldatixToolTip.Tag != null)
			{
				veldatixToolTip.Tag = null;
				veldatixToolTip.Visibility = Visibility.Hidden;
			}
			gr.Dispose();
		}

		/// <summary>
		/// Losing focus drops an unfinished selection rectangle without raising MapConturEvent.
		/// </summary>
		private void axGWControl_LostFocus(object sender, EventArgs e)
		{
			if (conturCreate)
			{
				conturCreate = false;
				axgwControl.Refresh();
			}
		}

		/// <summary>
		/// Arrow keys that reach the host while the map control lacks focus are replayed to it with
		/// SendKeys after focusing it. They are marked handled either way.
		/// </summary>
		private void windowsFormsHost_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Left:
				case Key.NumPad4:
					if (!axgwControl.Focused)
					{
						axgwControl.Focus();
						System.Windows.Forms.SendKeys.SendWait("{LEFT}");
					}
					e.Handled = true;
					break;
				case Key.Right:
				case Key.NumPad6:
					if (!axgwControl.Focused)
					{
						axgwControl.Focus();
						System.Windows.Forms.SendKeys.SendWait("{RIGHT}");
					}
					e.Handled = true;
					break;
				case Key.Up:
				case Key.NumPad8:
					if (!axgwControl.Focused)
					{
						axgwControl.Focus();
						System.Windows.Forms.SendKeys.SendWait("{UP}");
					}
					e.Handled = true;
					break;
				case Key.Down:
				case Key.NumPad2:
					if (!axgwControl.Focused)
					{
						axgwControl.Focus();
						System.Windows.Forms.SendKeys.SendWait("{DOWN}");
					}
					e.Handled = true;
					break;
				case Key.LeftCtrl:
				case Key.RightCtrl:

					// Pressing Ctrl during a mouse drag does not start selection mode.
					if (Mate.GetAsyncKeyState(Keys.LButton) < 0 || Mate.GetAsyncKeyState(Keys.RButton) < 0)
						break;
					
					ctrlDown = true;

					break;
				// Escape removes the last vertex of a zone or route under creation; the zone takes
				// precedence when both exist.
				case Key.Escape:

					if (createMapZoneInfo != null && !createZoneComplete && createMapZoneInfo.MapZoneInfo.Points.Count > 0)
					{
						createMapZoneInfo.MapZoneInfo.Points.RemoveAt(createMapZoneInfo.MapZoneInfo.Points.Count - 1);
						RefreshMap();
					}
					else if (createMapRouteInfo != null && !createRouteComplete && createMapRouteInfo.MapRouteInfo.Points.Count > 0)
					{
						createMapRouteInfo.MapRouteInfo.Points.RemoveAt(createMapRouteInfo.MapRouteInfo.Points.Count - 1);
						RefreshMap();
					}

					break;
			}
		}

		/// <summary>
		/// Releasing Ctrl ends selection mode and, if a rectangle was being drawn, reports its
		/// contents through MapConturEvent.
		/// </summary>
		private void windowsFormsHost_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				if (ctrlDown)
				{
					ctrlDown = false;
					if (conturCreate)
					{
						conturCreate = false;
						RaiseMapConturEvent();
						axgwControl.Refresh();
					}
				}
			}
		}

		/// <summary>
		/// Key code 112 is F1, which raises OnShowHelp with null arguments; after any key up, focus
		/// goes back to mainControl.
		/// </summary>
		private void axGWControl_KeyboardAction(object sender, _IGWControlEvents_KeyboardActionEvent e)
		{
			if (e.action == GWX_KeyboardAction.GWX_KEYDOWN && e.keyCode == 112) //F1
			{
				var tmpEvent = OnShowHelp;
				if (tmpEvent != null)
					tmpEvent(null, null);
			}
			if (e.action == GWX_KeyboardAction.GWX_KEYUP)
				mainControl.Focus();
		}

		/// <summary>
		/// Plus zooms in by dividing CurScale by 1.2 and minus zooms out by multiplying by 1.2;
		/// from 12000, plus gives 10000.
		/// </summary>
		private void MainControl_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Add:
				case Keys.Oemplus:
					axgwControl.CurScale = axgwControl.CurScale / 1.2;
					break;
				case Keys.Subtract:
				case Keys.OemMinus:
					axgwControl.CurScale = axgwControl.CurScale * 1.2;
					break;
			}
		}
	
		/// <summary>
		/// Wheel events count only strictly inside the control's bounds; wheel up zooms in by the
		/// same 1.2 step as the keys.
		/// </summary>
		private void MainControl_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.X > 0 && e.X < mainControl.Width && e.Y > 0 && e.Y < mainControl.Height)
			{
				if (e.Delta > 0)
					axgwControl.CurScale = axgwControl.CurScale / 1.2;
				else
					axgwControl.CurScale = axgwControl.CurScale * 1.2;
			}
		}

		/// <summary>
		/// Handles each mouse event from the map control as a chain of modes checked in order:
		/// new-point placement, zone creation, zone editing, route creation, route editing, Ctrl
		/// selection, then object hit-testing and hover tooltips. A mode that consumes the event
		/// sets bHandled and returns before the later modes see it.
		/// </summary>
		void axGWControl_MouseAction(object sender, _IGWControlEvents_MouseActionEvent e)
		{
			// Pressing a button focuses the map control; releasing hands focus back to mainControl
			// unless a rectangle is being drawn.
			if (e.action == tagGWX_MouseAction.GWX_LD || e.action == tagGWX_MouseAction.GWX_RD)
				axgwControl.Focus();
			else if (e.action == tagGWX_MouseAction.GWX_LU || e.action == tagGWX_MouseAction.GWX_RU)
			{
				if (!conturCreate)
					mainControl.Focus();
			}

			//New Object
			if (newPointInfo != null)
			{
				// Each left press moves the new point to the clicked position; the event is not
				// marked handled, so the modes below still run.
				if (e.action == tagGWX_MouseAction.GWX_LD)
				{
					double lat, log;
					axgwControl.Dev2Geo(e.x, e.y, out lat, out log);
					newPointInfo.SetCoordinates(lat, log);
					axgwControl.Refresh();
				}

				mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
			}

			#region Создание области

			if (createMapZoneInfo != null && !createZoneComplete)
			{
				// Mouse moves only update the rubber-band end and repaint.
				if (e.action == tagGWX_MouseAction.GWX_MOVE)
				{
					curCreatePoint = new Point(e.x, e.y);
					axgwControl.Refresh();

					e.bHandled = 1;
					mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
				}
				else if (e.action == tagGWX_MouseAction.GWX_LD)
				{
					double latitude;
					double longitude;
					axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
					// A click on the same geographic spot as the last vertex is not added again.
					if (createMapZoneInfo.MapZoneInfo.Points.Count == 0 || 
						(createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].X != longitude || 
						createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].Y != latitude))
					{
						createMapZoneInfo.MapZoneInfo.Points.Add(new System.Windows.Point(longitude, latitude));
						axgwControl.Refresh();
					}

					e.bHandled = 1;
					mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
					return;
				}
				else if (e.action == tagGWX_MouseAction.GWX_LDBL)
				{
					double latitude;
					double longitude;
					axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
					if (createMapZoneInfo.MapZoneInfo.Points.Count == 0 ||
						(createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].X != longitude ||
						createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].Y != latitude))
					{
						createMapZoneInfo.MapZoneInfo.Points.Add(new System.Windows.Point(longitude, latitude));
						axgwControl.Refresh();
					}
					// A double-click adds its point and finishes creation only when the zone then
					// has three or more points; with fewer, creation continues.
					createZoneComplete = createMapZoneInfo.MapZoneInfo.Points.Count >= 3;
					mainControl.Cursor = null;
					return;
				}
			}

			#endregion

			#region Редактирование области

			if (editMapZoneInfo != null)
			{
				// A press first looks for a vertex handle, then for a midpoint handle; the first
				// hit wins.
				if (e.action == tagGWX_MouseAction.GWX_LD) //нажатие левой кнопки мыши
				{
					//узлы
					for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
					{
						if (e.x >= editMapZoneInfo.Points[i].X - CORN_RADIUS && e.x <= editMapZoneInfo.Points[i].X + CORN_RADIUS && e.y >= editMapZoneInfo.Points[i].Y - CORN_RADIUS && e.y <= editMapZoneInfo.Points[i].Y + CORN_RADIUS)
						{
							editPoint = i;
							e.bHandled = 1;

							return;
						}
					}

					if (editPoint < 0)
					{
						//не на узле и нужно определить промежуточную (виртуальную) точку
						for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
						{
							int x;
							int y;
							if (i == 0)
							{
								// Midpoint 0 sits on the closing edge between the last and the
								// first vertex. Inserting a vertex at index 0 places it on that
								// same edge because the polygon wraps around.
								x = (editMapZoneInfo.Points[0].X + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].X) / 2;
								y = (editMapZoneInfo.Points[0].Y + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].Y) / 2;
							}
							else
							{
								x = (editMapZoneInfo.Points[i - 1].X + editMapZoneInfo.Points[i].X) / 2;
								y = (editMapZoneInfo.Points[i - 1].Y + editMapZoneInfo.Points[i].Y) / 2;
							}

							if (e.x >= x - CORN_RADIUS && e.x <= x + CORN_RADIUS && e.y >= y - CORN_RADIUS && e.y <= y + CORN_RADIUS)
							{
								editPointVirt = i;
								e.bHandled = 1;
								return;
							}
						}
					}
				}
				else if (e.action == tagGWX_MouseAction.GWX_MOVE) //перемещение мыши
				{
					// Dragging a vertex with the left button held updates both the pixel cache and
					// the geographic point; the repaint projects again from the geographic list.
					if (editPoint >= 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapZoneInfo.Points.Length > editPoint) //захвачен основной узел
					{
						editMapZoneInfo.Points[editPoint].X = e.x;
						editMapZoneInfo.Points[editPoint].Y = e.y;
						double latitude;
						double longitude;
						axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
						editMapZoneInfo.MapZoneInfo.Points[editPoint] = new System.Windows.Point(longitude, latitude);

						axgwControl.Refresh();
						e.bHandled = 1;
						return;
					}

					// Dragging a midpoint inserts a new vertex at editPointVirt into both the
					// pixel array and the geographic list, then switches to an ordinary vertex
					// drag of it. With four vertices and editPointVirt 2, the new point goes
					// between old vertices 1 and 2 and the pixel array grows to five.
					if (editPointVirt >= 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapZoneInfo.Points.Length > editPointVirt) // захвачен виртуальный узел
					{
						Point pnt = new Point(e.x, e.y);

						Point[] pnts = new Point[editMapZoneInfo.Points.Length + 1];
						for (int i = 0; i <= editMapZoneInfo.Points.Length; i++)
						{
							if (i < editPointVirt)
								pnts[i] = editMapZoneInfo.Points[i];
							else if (i == editPointVirt)
								pnts[i] = pnt;
							else
								pnts[i] = editMapZoneInfo.Points[i - 1];
						}

						double latitude;
						double longitude;
						axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
						editMapZoneInfo.Points = pnts;
						editMapZoneInfo.MapZoneInfo.Points.Insert(editPointVirt, new System.Windows.Point(longitude, latitude));

						editPoint = editPointVirt;
						editPointVirt = -1;
						axgwControl.Refresh();
						e.bHandled = 1;
						return;
					}

					// Hovering only updates the cursor: a cross over any handle, otherwise the
					// default cursor unless left Ctrl is held.
					bool fl = false;
					//не перемещаем какой-либо узел
					//определяем вхождение мыши в основной узел
					for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
					{
						if (e.x >= editMapZoneInfo.Points[i].X - CORN_RADIUS && e.x <= editMapZoneInfo.Points[i].X + CORN_RADIUS && e.y >= editMapZoneInfo.Points[i].Y - CORN_RADIUS && e.y <= editMapZoneInfo.Points[i].Y + CORN_RADIUS)
						{
							fl = true;
							break;
						}
					}

					//не на основном узле и определяем входит ли мышь в виртуальный
					if (!fl)
					{
						for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
						{
							int x;
							int y;
							if (i == 0)
							{
								x = (editMapZoneInfo.Points[0].X + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].X) / 2;
								y = (editMapZoneInfo.Points[0].Y + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].Y) / 2;
							}
							else
							{
								x = (editMapZoneInfo.Points[i - 1].X + editMapZoneInfo.Points[i].X) / 2;
								y = (editMapZoneInfo.Points[i - 1].Y + editMapZoneInfo.Points[i].Y) / 2;
							}

							if (e.x >= x - CORN_RADIUS && e.x <= x + CORN_RADIUS && e.y >= y - CORN_RADIUS && e.y <= y + CORN_RADIUS)
							{
								fl = true;
								break;
							}
						}
					}

					if (fl)
						mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
					else if (Mate.GetAsyncKeyState(Keys.LControlKey) >= 0 && mainControl.Cursor != null)
						mainControl.Cursor = null;
				}
				else if (e.action == tagGWX_MouseAction.GWX_LU) //поднимание левой кнопки мыши
				{
					// Releasing the button ends any drag.
					editPoint = editPointVirt = -1;
				}
			}

			#endregion

			#region Создание маршрута

			// Route creation follows the zone rules. RoutePoint is built latitude first, with an
			// empty name and no key point.
			if (createMapRouteInfo != null && !createRouteComplete)
			{
				if (e.action == tagGWX_MouseAction.GWX_MOVE)
				{
					curCreatePoint = new Point(e.x, e.y);
					axgwControl.Refresh();

					e.bHandled = 1;
					mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
				}
				else if (e.action == tagGWX_MouseAction.GWX_LD)
				{
					double latitude;
					double longitude;
					axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
					if (createMapRouteInfo.MapRouteInfo.Points.Count == 0 ||
						(createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Longitude != longitude ||
						createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Latitude != latitude))
					{
						createMapRouteInfo.MapRouteInfo.Points.Add(new RoutePoint(latitude, longitude, "", false));
						axgwControl.Refresh();
					}

					e.bHandled = 1;
					mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
					return;
				}
				else if (e.action == tagGWX_MouseAction.GWX_LDBL)
				{
					double latitude;
					double longitude;
					axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
					if (createMapRouteInfo.MapRouteInfo.Points.Count == 0 ||
						(createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Longitude != longitude ||
						createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Latitude != latitude))
					{
						createMapRouteInfo.MapRouteInfo.Points.Add(new RoutePoint(latitude, longitude, "", false));
						axgwControl.Refresh();
					}
					// As with zones, a double-click completes the route only when it has three or
					// more points.
					createRouteComplete = createMapRouteInfo.MapRouteInfo.Points.Count >= 3;
					mainControl.Cursor = null;
					return;
				}
			}

			#endregion

			#region Редактирование маршрута

			if (editMapRouteInfo != null)
			{
				if (e.action == tagGWX_MouseAction.GWX_LD) //нажатие левой кнопки мыши
				{
					//узлы
					for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
					{
						if (e.x >= editMapRouteInfo.Points[i].X - CORN_RADIUS && e.x <= editMapRouteInfo.Points[i].X + CORN_RADIUS && e.y >= editMapRouteInfo.Points[i].Y - CORN_RADIUS && e.y <= editMapRouteInfo.Points[i].Y + CORN_RADIUS)
						{
							editPoint = i;
							e.bHandled = 1;
							return;
						}
					}

					if (editPoint < 0)
					{
						//не на узле и нужно определить промежуточную (виртуальную) точку
						for (int i = 1; i < editMapRouteInfo.Points.Length; i++)
						{
							// Route midpoints start at index 1, between vertex i-1 and i, since a
							// route has no closing edge.
							int x = (editMapRouteInfo.Points[i - 1].X + editMapRouteInfo.Points[i].X) / 2;
							int y = (editMapRouteInfo.Points[i - 1].Y + editMapRouteInfo.Points[i].Y) / 2;

							if (e.x >= x - CORN_RADIUS && e.x <= x + CORN_RADIUS && e.y >= y - CORN_RADIUS && e.y <= y + CORN_RADIUS)
							{
								editPointVirt = i;
								e.bHandled = 1;
								return;
							}
						}
					}
				}
				else if (e.action == tagGWX_MouseAction.GWX_MOVE) //перемещение мыши
				{
					if (editPoint >= 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapRouteInfo.Points.Length > editPoint) //захвачен основной узел
					{
						editMapRouteInfo.Points[editPoint].X = e.x;
						editMapRouteInfo.Points[editPoint].Y = e.y;
						double latitude;
						double longitude;
						axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
						editMapRouteInfo.MapRouteInfo.Points[editPoint].Longitude = longitude;
						editMapRouteInfo.MapRouteInfo.Points[editPoint].Latitude = latitude;
							
						axgwControl.Refresh();
						e.bHandled = 1;
						return;
					}

					// The test is > 0, matching that route midpoints never have index 0.
					if (editPointVirt > 0 && Mate.GetAsyncKeyState(Keys.LButton) < 0 && editMapRouteInfo.Points.Length > editPointVirt) // захвачен виртуальный узел
					{
						Point pnt = new Point(e.x, e.y);

						Point[] pnts = new Point[editMapRouteInfo.Points.Length + 1];
						for (int i = 0; i <= editMapRouteInfo.Points.Length; i++)
						{
							if (i < editPointVirt)
								pnts[i] = editMapRouteInfo.Points[i];
							else if (i == editPointVirt)
								pnts[i] = pnt;
							else
								pnts[i] = editMapRouteInfo.Points[i - 1];
						}

						double latitude;
						double longitude;
						axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
						editMapRouteInfo.Points = pnts;
						editMapRouteInfo.MapRouteInfo.Points.Insert(editPointVirt, new RoutePoint(latitude, longitude, "", false));

						editPoint = editPointVirt;
						editPointVirt = -1;
						axgwControl.Refresh();
						e.bHandled = 1;
						return;
					}

					bool fl = false;
					//определяем вхождение мыши в основной узел
					for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
					{
						if (e.x >= editMapRouteInfo.Points[i].X - CORN_RADIUS && e.x <= editMapRouteInfo.Points[i].X + CORN_RADIUS && e.y >= editMapRouteInfo.Points[i].Y - CORN_RADIUS && e.y <= editMapRouteInfo.Points[i].Y + CORN_RADIUS)
						{
							fl = true;
							break;
						}
					}

					//не на основном узле и определяем входит ли мышь в виртуальный
					if (!fl)
					{
						for (int i = 1; i < editMapRouteInfo.Points.Length; i++)
						{
							int x = (editMapRouteInfo.Points[i - 1].X + editMapRouteInfo.Points[i].X) / 2;
							int y = (editMapRouteInfo.Points[i - 1].Y + editMapRouteInfo.Points[i].Y) / 2;

							if (e.x >= x - CORN_RADIUS && e.x <= x + CORN_RADIUS && e.y >= y - CORN_RADIUS && e.y <= y + CORN_RADIUS)
							{
								fl = true;
								break;
							}
						}
					}

					if (fl)
						mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
					else if (Mate.GetAsyncKeyState(Keys.LControlKey) >= 0 && mainControl.Cursor != null)
						mainControl.Cursor = null;
				}
				else if (e.action == tagGWX_MouseAction.GWX_LU) //поднимание левой кнопки мыши
				{
					editPoint = editPointVirt = -1;
				}
				else if (e.action == tagGWX_MouseAction.GWX_RD) //правая кнопка мыши
				{
					// A right press on a vertex opens a modal dialog for its name and key-point
					// flag; the changes apply only on OK.
					int i = -1;

					for (int j = 0; j < editMapRouteInfo.Points.Length; j++)
					{
						if (e.x >= editMapRouteInfo.Points[j].X - CORN_RADIUS && e.x <= editMapRouteInfo.Points[j].X + CORN_RADIUS && e.y >= editMapRouteInfo.Points[j].Y - CORN_RADIUS && e.y <= editMapRouteInfo.Points[j].Y + CORN_RADIUS)
						{
							i = j;
							break;
						}
					}

					if (i >= 0)
					{
						Forms.RouteVertexForm vertexForm = new Forms.RouteVertexForm
						{
							VertexName = editMapRouteInfo.MapRouteInfo.Points[i].Name,
							IsKeyPoint = editMapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint
						};
						if (vertexForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						{
							editMapRouteInfo.MapRouteInfo.Points[i].Name = vertexForm.VertexName;
							editMapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint = vertexForm.IsKeyPoint;
						}
					}
				}
			}

			#endregion

			#region Контур

			// In selection mode, while ctrlDown is set and either Ctrl key is still physically
			// down, a press starts the rectangle at a point, moves with the left button held
			// extend it, and release reports it. All such events are consumed.
			if (ctrlDown)
			{
				if (Mate.GetAsyncKeyState(Keys.LControlKey) < 0 || Mate.GetAsyncKeyState(Keys.RControlKey) < 0)
				{
					if (e.action == tagGWX_MouseAction.GWX_LD)
					{
						conturBegPoint = new Point(e.x, e.y);
						conturEndPoint = conturBegPoint;
						conturCreate = true;
					}
					else if (e.action == tagGWX_MouseAction.GWX_MOVE)
					{
						if (Mate.GetAsyncKeyState(Keys.LButton) < 0)
						{
							conturEndPoint = new Point(e.x, e.y);
							conturCreate = true;
							axgwControl.Refresh();
						}
					}
					else if (e.action == tagGWX_MouseAction.GWX_LU)
					{
						if (conturCreate)
						{
							RaiseMapConturEvent();
							conturCreate = false;
							axgwControl.Refresh();
						}
					}

					e.bHandled = 1;
					return;
				}
			}

			#endregion

			//Test Object
			bool fl2 = false;
			// The hit test uses positions and label boxes from the last repaint. fl2, set above,
			// becomes true once a user point or route key point is under the mouse and keeps the
			// tooltip open.
			VeldatixObject veldatixObject = GetVeldatixObjectId(e.x, e.y);

			if (veldatixObject != null)
			{
				// Object tooltips appear on hover only when on-map labels are off
				// (ShowInfoLabelOnMap 0); the early return keeps the tooltip from being hidden
				// below.
				if (MapSettings.ShowInfoLabelOnMap == 0 && e.action == tagGWX_MouseAction.GWX_MOVE)
				{
					if (veldatixToolTip.Tag == null || veldatixObject.ObjectId != (int)veldatixToolTip.Tag || !veldatixToolTip.IsOpen)
					{
						Point ppoint = axgwControl.PointToScreen(new System.Drawing.Point(e.x, e.y));
						veldatixToolTip.Tag = veldatixObject.ObjectId;
						toolTipRun1.Text = veldatixObject.Title;
						toolTipRun2.Text = veldatixObject.Note;
						((TextBlock)toolTipRun2.Parent).Visibility = Visibility.Visible;
						// Screen pixels are divided by the DPI factor to get WPF units for the
						// absolute tooltip offsets.
						veldatixToolTip.HorizontalOffset = ppoint.X / dpiXkoef + 12;
						veldatixToolTip.VerticalOffset = ppoint.Y / dpiYkoef - 2;
						veldatixToolTip.Visibility = Visibility.Visible;
						veldatixToolTip.IsOpen = true;
					}
					return;
				}
				else if (e.action == tagGWX_MouseAction.GWX_LD)
				{
					// A left click selects the object, brings it to the top of the drawing order
					// and raises OnObjectSelected.
					SelectedObjectId = veldatixObject.ObjectId;
					if (veldatixList.Count > 1)
					{
						lock (lockObject)
						{
							veldatixList.Remove(veldatixObject);
							veldatixList.Add(veldatixObject);
						}

						axgwControl.Refresh();
					}

					if (OnObjectSelected != null)
						OnObjectSelected(veldatixObject.ObjectId);
				}
				else if (e.action == tagGWX_MouseAction.GWX_RD)
				{
					// A right click on an object passes its id and screen position to
					// OnMouseRightClick, then selects it.
					if (OnMouseRightClick != null)
					{
						Point pnt = axgwControl.PointToScreen(new System.Drawing.Point(e.x, e.y));
						if (OnMouseRightClick != null)
							OnMouseRightClick(veldatixObject.ObjectId, pnt.X, pnt.Y);
					}

					SelectedObjectId = veldatixObject.ObjectId;

					if (OnObjectSelected != null)
						OnObjectSelected(veldatixObject.ObjectId);
				}
			}
			else if (e.action == tagGWX_MouseAction.GWX_RD)
			{
				// A right click on empty map converts the spot to geographic and screen
				// coordinates and passes them to Mate.GetPlaceAddressAsync with id -1. This runs
				// only when an OnMouseRightClick handler exists.
				if (OnMouseRightClick != null)
				{
					double latitude;
					double longitude;

					axgwControl.Dev2Geo(e.x, e.y, out latitude, out longitude);
					Point pnt = axgwControl.PointToScreen(new System.Drawing.Point(e.x, e.y));

					Mate.GetPlaceAddressAsync(latitude, longitude, GeoService, -1, pnt.X, pnt.Y);
				}
			}

			if (e.action == tagGWX_MouseAction.GWX_MOVE)
			{
				if (!fl2)
				{
					Point pnt = new Point(e.x, e.y);

					// User points are scanned from last to first. Their tooltip tag is the negated
					// point id, which keeps it apart from object ids.
					for (int i = MapSettings.PointsInfoCollection.Count - 1; i >= 0; i--)
					{
						PointInfo pi = MapSettings.PointsInfoCollection[i];

						if (pi.ShowOnMap && pointsRectList.ContainsKey(pi.Id))
						{
							if (pointsRectList[pi.Id].Contains(pnt))
							{
								if (veldatixToolTip.Tag == null || -pi.Id != (int)veldatixToolTip.Tag || !veldatixToolTip.IsOpen)
								{
									Point ppoint = axgwControl.PointToScreen(new System.Drawing.Point(e.x, e.y));
									veldatixToolTip.Tag = -pi.Id;
									toolTipRun1.Text = pi.Name;
									toolTipRun2.Text = "";
									((TextBlock)toolTipRun2.Parent).Visibility = Visibility.Hidden;
									veldatixToolTip.HorizontalOffset = ppoint.X / dpiXkoef + 12;
									veldatixToolTip.VerticalOffset = ppoint.Y / dpiYkoef - 2;
									veldatixToolTip.Visibility = Visibility.Visible;
									veldatixToolTip.IsOpen = true;
								}
								fl2 = true;
							}
						}
					}
				}

				if (!fl2)
				{
					// Route key points are hit-tested against the pixel cache from the last
					// repaint; the tooltip tag is the route id.
					foreach (MapIngitRouteInfo mapIngitRouteInfo in MapRouteCollection)
					{
						if (mapIngitRouteInfo.MapRouteInfo.IsShow && mapIngitRouteInfo.Points != null)
						{
							for (int j = 0; j < mapIngitRouteInfo.MapRouteInfo.Points.Count; j++)
							{
								if (mapIngitRouteInfo.MapRouteInfo.Points[j].IsKeyPoint)
								{
									if (e.x >= mapIngitRouteInfo.Points[j].X - CORN_RADIUS && e.x <= mapIngitRouteInfo.Points[j].X + CORN_RADIUS && e.y >= mapIngitRouteInfo.Points[j].Y - CORN_RADIUS && e.y <= mapIngitRouteInfo.Points[j].Y + CORN_RADIUS)
									{
										if (veldatixToolTip.Tag == null || mapIngitRouteInfo.MapRouteInfo.RouteId != (int)veldatixToolTip.Tag || !veldatixToolTip.IsOpen)
										{
											Point ppoint = axgwControl.PointToScreen(new System.Drawing.Point(e.x, e.y));
											veldatixToolTip.Tag = mapIngitRouteInfo.MapRouteInfo.RouteId;
											toolTipRun1.Text = mapIngitRouteInfo.MapRouteInfo.Points[j].Name;
											toolTipRun2.Text = "";
											((TextBlock)toolTipRun2.Parent).Visibility = Visibility.Hidden;
											veldatixToolTip.HorizontalOffset = ppoint.X / dpiXkoef + 12;
											veldatixToolTip.VerticalOffset = ppoint.Y / dpiYkoef - 2;
											veldatixToolTip.Visibility = Visibility.Visible;
											veldatixToolTip.IsOpen = true;
										}
										fl2 = true;
										break;
									}
								}
							}
							if (fl2) break;
						}
					}
				}
			}
			// With nothing under the mouse, the tooltip is hidden and its key cleared.
			if (veldatixToolTip.Tag != null && !fl2)
			{
				veldatixToolTip.Tag = null;
				veldatixToolTip.Visibility = Visibility.Hidden;
			}
		}
		
		/// <summary>
		/// Returns the topmost object under (x,y), scanning from the end of the list because later
		/// objects are drawn on top. A hit is within 15 pixels of the icon center on both axes,
		/// exclusive, or inside the info label box recorded by the last repaint.
		/// </summary>
		private VeldatixObject GetVeldatixObjectId(int x, int y)
		{
			for (int i = veldatixList.Count-1; i >= 0; i--)
			{
				VeldatixObject veldatixObject = veldatixList[i];
				if ((veldatixObject.RenderX > x - 15 && veldatixObject.RenderX < x + 15 && veldatixObject.RenderY > y - 15 && veldatixObject.RenderY < y + 15) ||
					(x >= veldatixObject.RectangleInfo.X && x <= veldatixObject.RectangleInfo.X + veldatixObject.RectangleInfo.Width && y >= veldatixObject.RectangleInfo.Y && y <= veldatixObject.RectangleInfo.Y + veldatixObject.RectangleInfo.Height))
				{
					return veldatixObject;
				}
			}
			return null;
		}

		/// <summary>
		/// Draws each object inside the map bounds as a stack of rounded squares with its icon,
		/// plus an optional info label, and stores RenderX, RenderY and RectangleInfo for hit
		/// testing. Objects outside the bounds keep their old render values.
		/// </summary>
		void RenderVeldatixObjects(Graphics gr)
		{
			if (veldatixList.Count == 0 && emergencyVeldatixObject == null)
				return;

			// sX is the icon, statusBackgroundSize the status square, sB the larger emergency
			// square and kX a frame one pixel wider than the icon on each side; format 0 gives 16,
			// 22, 28 and 18.
			float sX = MapSettings.MapIconFormat == 0 ? 16 : 24;
			float statusBackgroundSize = MapSettings.MapIconFormat == 0 ? 22 : 30;
			float sB = MapSettings.MapIconFormat == 0 ? 28 : 36;
			float kX = sX + 2;
			if (dpiXkoef != 1)
			{
				sX = sX * dpiXkoef;
				statusBackgroundSize = statusBackgroundSize * dpiXkoef;
				kX = kX * dpiXkoef;
				sB = sB * dpiXkoef;
			}
			Font fnt1 = new Font("Arial", 9, System.Drawing.FontStyle.Bold);
			Font fnt2 = new Font("Arial", 9, System.Drawing.FontStyle.Regular);
			SolidBrush whiteSBr = new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255));
			SolidBrush noteSBr = new SolidBrush(System.Drawing.Color.FromArgb(180, 255, 255, 255));

			// Note lines are split on CRLF.
			string[] str = new[] { "\r\n" };
			// In emergency mode only rescue objects and the emergency object are drawn, the
			// emergency object last so it lies on top; ToList makes a fresh list, so adding it
			// leaves rescueList unchanged.
			List<VeldatixObject> objectList = emergencyVeldatixObject != null ? rescueList.Values.ToList() : veldatixList;
			if (emergencyVeldatixObject != null)
				objectList.Add(emergencyVeldatixObject);

			foreach (VeldatixObject veldatixObject in objectList)
			{
				if (veldatixObject.Latitude <= boundLatMax && veldatixObject.Latitude >= boundLatMin &&
					veldatixObject.Longitude <= boundLngMax && veldatixObject.Longitude >= boundLngMin)
				{
					int renderX = 0;
					int renderY = 0;
					axgwControl.Geo2Dev(veldatixObject.Latitude, veldatixObject.Longitude, ref renderX, ref renderY);
					veldatixObject.RenderX = renderX;
					veldatixObject.RenderY = renderY;

					float X = renderX - sX / 2;
					float Y = renderY - sX / 2;
					float radius = MapSettings.MapIconFormat == 0 ? 2 : 4;
					if (dpiXkoef != 1)
						radius = radius * dpiXkoef;

					//если это красная метка
					if (veldatixObject.IsEmergencyObject)
					{
						// Emergency objects get a larger square with a red-pink-red gradient
						// rotated 135 degrees; the three-stop blend replaces the brush's own two
						// colors.
						GraphicsPath path = CreateRoundRect(renderX - sB / 2, renderY - sB / 2, sB, sB, radius);
						System.Drawing.Drawing2D.LinearGradientBrush linGrBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
						   new RectangleF(renderX - sB / 2, renderY - sB / 2, sB, sB),
						   System.Drawing.Color.Black,
						   System.Drawing.Color.Black,
						   0, false);

						System.Drawing.Drawing2D.ColorBlend cb = new ColorBlend();

						cb.Positions = new[] { 0, 0.5f, 1 };
						cb.Colors = new[] { System.Drawing.Color.FromArgb(255, 255, 0, 0), System.Drawing.Color.FromArgb(255, 255, 180, 180), System.Drawing.Color.FromArgb(255, 255, 0, 0) };
						linGrBrush.InterpolationColors = cb;
						linGrBrush.RotateTransform(135);
						gr.FillPath(linGrBrush, path);
						linGrBrush.Dispose();
						path.Dispose();
					}
					else
					{
						// Other objects get a translucent black shadow shifted 3 or 4 pixels right
						// and down.
						int shiftX = MapSettings.MapIconFormat == 0 ? 3 : 4;
						noteSBr.Color = System.Drawing.Color.FromArgb(100, System.Drawing.Color.Black);
						GraphicsPath path = CreateRoundRect(renderX - statusBackgroundSize / 2 + shiftX, renderY - statusBackgroundSize / 2 + shiftX, statusBackgroundSize, statusBackgroundSize, radius);
						gr.FillPath(noteSBr, path);
						path.Dispose();
					}

					#region note

					// noteSBr is reused and now paints the status color at full alpha; whiteSBr
					// paints the NoteColor square behind the icon and the label body.
					whiteSBr.Color = veldatixObject.NoteColor;
					noteSBr.Color = System.Drawing.Color.FromArgb(255, veldatixObject.BaseColor);

					GraphicsPath path1 = CreateRoundRect(renderX - statusBackgroundSize / 2, renderY - statusBackgroundSize / 2, statusBackgroundSize, statusBackgroundSize, radius);
					gr.FillPath(noteSBr, path1);
					path1.Dispose();

					path1 = CreateRoundRect(renderX - kX / 2, renderY - kX / 2, kX, kX, radius);
					using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(255, 128, 130, 133)))
						gr.FillPath(brush, path1);
					path1.Dispose();

					path1 = CreateRoundRect(renderX - sX / 2, renderY - sX / 2, sX, sX, radius);
					gr.FillPath(whiteSBr, path1);
					path1.Dispose();

					gr.DrawImage(veldatixObject.VeldatixImage, X, Y, sX, sX);

					#region info

					// A label needs labels enabled in the settings, InfoVisible and a non-empty
					// title; mode 2 also shows the note lines.
					if (MapSettings.ShowInfoLabelOnMap > 0 && veldatixObject.InfoVisible && veldatixObject.Title.Length != 0)
					{
						int w1 = 0;
						int w2 = 0;

						if (veldatixObject.Title.Length != 0)
							w1 = TextRenderer.MeasureText(veldatixObject.Title, fnt1).Width;

						int w = w1;
						int hh = 20;
						string[] arr = new string[0];

						if (MapSettings.ShowInfoLabelOnMap == 2 && veldatixObject.Note.Length > 0)
						{
							arr = veldatixObject.Note.Split(str, StringSplitOptions.None);
							for (int i = 0; i < arr.Length; i++)
							{
								int w11 = TextRenderer.MeasureText(veldatixObject.Note, fnt2).Width;
								if (w2 < w11)
									w2 = w11;
							}
							if (w < w2)
								w = w2;
							// Label height is 20 for a title alone, otherwise 18 plus 15 per note
							// line, so two lines give 48.
							hh = 18 + 15 * arr.Length;
						}

						path1 = CreateRoundRect(X - 2, Y - hh - 6, w + 4, hh + 2, 4);
						using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(100, System.Drawing.Color.Black)))
							gr.FillPath(brush, path1);
						path1.Dispose();

						// The label box is stored for GetVeldatixObjectId, so clicks on the label
						// select the object.
						veldatixObject.RectangleInfo.X = (int)X;
						veldatixObject.RectangleInfo.Y = (int)Y - hh - 3;
						veldatixObject.RectangleInfo.Width = w + 2;
						veldatixObject.RectangleInfo.Height = hh - 1;

						// The title is drawn 3 pixels below the label top when alone and 1 pixel
						// below when note lines follow.
						int dd = hh == 20 ? 3 : 5;

						path1 = CreateRoundRect(X - 2, Y - hh - 6, w + 2, hh - 1, 4);
						gr.FillPath(whiteSBr, path1);
						gr.DrawPath(System.Drawing.Pens.Gray, path1);
						path1.Dispose();

						using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(255, 0, 114, 188)))
							gr.DrawString(veldatixObject.Title, fnt1, brush, X + w / 2f - w1 / 2f, Y - hh - dd);

						for (int i = 0; i < arr.Length; i++)
						{
							if (arr[i].Length != 0)
							{
								int w11 = TextRenderer.MeasureText(arr[i], fnt2).Width;
								// Note line i of n is centered with its top at Y - 15*(n-i) - 8,
								// so with two lines they start 38 and 23 pixels above the icon.
								gr.DrawString(arr[i], fnt2, System.Drawing.Brushes.Black, X + w / 2f - w11 / 2f, Y - 15 * (arr.Length - i) - 8);
							}
						}
					}

					#endregion
					#endregion
				}
			}
			fnt1.Dispose();
			fnt2.Dispose();
			whiteSBr.Dispose();
			noteSBr.Dispose();
		}

		/// <summary>
		/// Redraws each visible user point from its icon file and rebuilds pointsRectList from
		/// scratch, so hover hit-tests match the last repaint. Missing or unreadable icons are
		/// skipped silently and get no rectangle.
		/// </summary>
		void RenderPoints(Graphics gr)
		{
			pointsRectList.Clear();

			foreach (PointInfo pointInfo in MapSettings.PointsInfoCollection)
			{
				if (pointInfo.ShowOnMap)
				{
					Image img = null;

					if (File.Exists(pointInfo.Icon))
					{
						try
						{
							if (pointInfo.Icon.ToLower().EndsWith(".ico"))
							{
								System.Drawing.Icon icon = new System.Drawing.Icon(pointInfo.Icon);
								img = icon.ToBitmap();
								icon.Dispose();
							}
							else
							{
								img = Bitmap.FromFile(pointInfo.Icon);
							}
						}
						catch
						{ }
					}

					if (img != null)
					{
						int width = img.Width > 0 ? img.Width : 24;
						int height = img.Height > 0 ? img.Height : 24;
						// Scales the longer side down to 48 pixels keeping the aspect ratio in
						// integer math: 96 by 64 becomes 48 by 32. Smaller icons keep their size,
						// and a zero dimension counts as 24.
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

						int renderX = 0;
						int renderY = 0;
						axgwControl.Geo2Dev(pointInfo.Latitude, pointInfo.Longitude, ref renderX, ref renderY);
						int x = renderX - width / 2;
						int y = renderY - height / 2;
						Rectangle rect = new Rectangle(x, y, width, height);
						pointsRectList[pointInfo.Id] = rect;

						gr.DrawImage(img, rect);
						img.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Reports which objects fall in the selection rectangle, using render positions from the
		/// last repaint, with inclusive bounds. A click without a drag becomes an icon-sized square
		/// centered on it: with format 0, a click at (100,100) tests (90,90) to (110,110).
		/// </summary>
		public void RaiseMapConturEvent()
		{
			if (MapConturEvent != null)
			{
				Rectangle rectangle;

				if (conturBegPoint.X == conturEndPoint.X && conturBegPoint.Y == conturEndPoint.Y)
				{
					int iconSize = MapSettings.MapIconFormat == 0 ? 20 : 28;
					int shift = iconSize / 2;
					rectangle = new Rectangle(conturBegPoint.X - shift, conturBegPoint.Y - shift, iconSize, iconSize);
				}
				else
				{
					Point startPoint = new Point(Math.Min(conturBegPoint.X, conturEndPoint.X), Math.Min(conturBegPoint.Y, conturEndPoint.Y));
					Point endPoint = new Point(Math.Max(conturBegPoint.X, conturEndPoint.X), Math.Max(conturBegPoint.Y, conturEndPoint.Y));
					rectangle = new Rectangle(startPoint.X, startPoint.Y, endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
				}
				
				// This local list of ids shadows the field, hence this.veldatixList below.
				List<int> veldatixList = new List<int>();
				foreach (VeldatixObject veldatixObject in this.veldatixList)
				{
					if (veldatixObject.RenderX >= rectangle.Left && veldatixObject.RenderX <= rectangle.Left + rectangle.Width && veldatixObject.RenderY >= rectangle.Top && veldatixObject.RenderY <= rectangle.Top + rectangle.Height)
					{
						veldatixList.Add(veldatixObject.ObjectId);
					}
				}

				var mapConturEvent = MapConturEvent;
				if (mapConturEvent != null)
					mapConturEvent(this, new MapConturEventArgs(veldatixList));
			}
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Stops the animation timer and disposes the map control.
		/// </summary>
		public override void Dispose()
		{
			if (timer != null)
				timer.Stop();

			if (axgwControl != null)
				axgwControl.Dispose();
		}

		#endregion

		#region VELDATIX functions

		/// <summary>
		/// Linear search by id under lockObject.
		/// </summary>
		public override bool Exists(int objectId)
		{
			bool exists = false;
			lock (lockObject)
			{
				for (int i = 0; i < veldatixList.Count; i++)
				{
					if (veldatixList[i].ObjectId == objectId)
					{
						exists = true;
						break;
					}
				}
			}
			return exists;
		}

		/// <summary>
		/// Linear search without taking lockObject; returns the first match or null.
		/// </summary>
		private VeldatixObject GetVeldatixObjectById(int objectId)
		{
			for (int i = 0; i < veldatixList.Count; i++)
			{
				if (veldatixList[i].ObjectId == objectId)
				{
					return veldatixList[i];
				}
			}
			return null;
		}

		public override string GetFileName()
		{
			return fileName;
		}

		/// <summary>
		/// Updates an existing object in place and brings it to the top, or adds a new one if it
		/// lies within the map bounds. An update is not checked against the bounds. Afterwards the
		/// map centers on the object when asked or when it is the followed object, and
		/// MoveToPosition still ignores targets outside the bounds.
		/// </summary>
		public override void ShowVeldatixObject(MapVeldatixInfo mapVeldatixInfo, bool isCenter)
		{
			if (!mapIsLoaded)
				return;

			if (Exists(mapVeldatixInfo.VeldatixId))
			{
				VeldatixObject veldatixObject = GetVeldatixObjectById(mapVeldatixInfo.VeldatixId);
				veldatixObject.Latitude = mapVeldatixInfo.Latitude;
				veldatixObject.Longitude = mapVeldatixInfo.Longitude;
				veldatixObject.Title = mapVeldatixInfo.Title;
				veldatixObject.Note = mapVeldatixInfo.Note;
				veldatixObject.SetIcon(mapVeldatixInfo.IconFileName);
				veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
				veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
				// Reordering only matters with two or more objects.
				if (veldatixList.Count > 1)
				{
					lock (lockObject)
					{
						veldatixList.Remove(veldatixObject);
						veldatixList.Add(veldatixObject);
					}
				}
				axgwControl.Refresh();
			}
			else
			{
				// New objects outside the map bounds are not added at all.
				if (mapVeldatixInfo.Latitude > boundLatMax || mapVeldatixInfo.Latitude < boundLatMin || mapVeldatixInfo.Longitude > boundLngMax || mapVeldatixInfo.Longitude < boundLngMin)
					return;

				VeldatixObject veldatixObject = new VeldatixObject
				{
					Latitude = mapVeldatixInfo.Latitude,
					Longitude = mapVeldatixInfo.Longitude,
					ObjectId = mapVeldatixInfo.VeldatixId,
					Title = mapVeldatixInfo.Title,
					Note = mapVeldatixInfo.Note
				};

				veldatixObject.SetIcon(mapVeldatixInfo.IconFileName);
				veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
				veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;

				veldatixList.Add(veldatixObject);
				axgwControl.Refresh();
			}

			if (isCenter || mapVeldatixInfo.VeldatixId == lookingForObjectId)
				MoveToPosition(mapVeldatixInfo.Latitude, mapVeldatixInfo.Longitude);
		}

		/// <summary>
		/// Centers on a known object inside the bounds; showOnTop also moves it to the end of the
		/// list so it draws above the others.
		/// </summary>
		public override void MoveToObject(int objectId, bool showOnTop)
		{
			if (mapIsLoaded)
			{
				VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
				if (veldatixObject != null && veldatixObject.Latitude >= boundLatMin && veldatixObject.Latitude <= boundLatMax && veldatixObject.Longitude >= boundLngMin && veldatixObject.Longitude <= boundLngMax)
				{
					axgwControl.SetGeoCenter(veldatixObject.Latitude, veldatixObject.Longitude);
					if (showOnTop && veldatixList.Count > 1)
					{
						lock (lockObject)
						{
							veldatixList.Remove(veldatixObject);
							veldatixList.Add(veldatixObject);
						}
						axgwControl.Refresh();
					}
				}
			}
		}

		public override void MoveToPosition(double latitude, double longitude)
		{
			if (mapIsLoaded && latitude >= boundLatMin && latitude <= boundLatMax && longitude >= boundLngMin && longitude <= boundLngMax)
				axgwControl.SetGeoCenter(latitude, longitude);
		}

		/// <summary>
		/// Removes only the first object with that id.
		/// </summary>
		public override void RemoveObject(int objectId)
		{
			if (mapIsLoaded)
			{
				for (int i = 0; i < veldatixList.Count; i++)
				{
					if (veldatixList[i].ObjectId == objectId)
					{
						veldatixList.Remove(veldatixList[i]);
						break;
					}
				}
				if (mapIsLoaded)
					axgwControl.Refresh();
			}
		}

		/// <summary>
		/// The Set* methods below share one pattern: nothing happens unless the map is loaded and
		/// the id exists, then one property changes and the map repaints.
		/// </summary>
		public override void SetObjectTitle(int objectId, string title)
		{
			if (!mapIsLoaded || !Exists(objectId))
				return;

			VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
			if (veldatixObject != null)
			{
				veldatixObject.Title = title;
				axgwControl.Refresh();
				return;
			}
		}

		public override void SetObjectNote(int objectId, string note)
		{
			if (!mapIsLoaded || !Exists(objectId))
				return;

			VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
			if (veldatixObject != null)
			{
				veldatixObject.Note = note;
				axgwControl.Refresh();
				return;
			}
		}

		public override void SetObjectNoteColor(int objectId, System.Drawing.Color color)
		{
			if (!mapIsLoaded || !Exists(objectId))
				return;

			VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
			if (veldatixObject != null)
			{
				veldatixObject.NoteColor = color;
				axgwControl.Refresh();
				return;
			}
		}

		public override void SetObjectIcon(int objectId, string file)
		{
			if (!mapIsLoaded || !Exists(objectId)) return;

			VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
			if (veldatixObject != null)
			{
				veldatixObject.SetIcon(file);
				axgwControl.Refresh();
				return;
			}
		}

		public override void SetObjectInfoVisible(int objectId, bool infoVisible)
		{
			if (!mapIsLoaded || !Exists(objectId))
				return;

			VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
			if (veldatixObject != null)
			{
				veldatixObject.InfoVisible = infoVisible;
				axgwControl.Refresh();
				return;
			}
		}
		
		public override void SetObjectStatusColor(int objectId, System.Drawing.Color color)
		{
			if (!mapIsLoaded || !Exists(objectId))
				return;

			VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
			if (veldatixObject != null)
			{
				veldatixObject.BaseColor = color;
				axgwControl.Refresh();
				return;
			}
		}

		public override void SetObjectStatusEmpty(int objectId)
		{
			if (!mapIsLoaded || !Exists(objectId))
				return;

			VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
			if (veldatixObject != null)
			{
				// LightGray is the neutral status color.
				veldatixObject.BaseColor = System.Drawing.Color.LightGray;
				axgwControl.Refresh();
				return;
			}
		}

		//Показать все указанные объекты
		public override void ShowAll(List<int> listVeldatixId)
		{
			if (!mapIsLoaded)
				return;
			
			// NaN marks an empty bounding box, so the first matching object sets all four limits.
			// Ids not on the map are ignored, and if none match nothing happens.
			double minLat = double.NaN;
			double maxLat= double.NaN;
			double minLon = double.NaN;
			double maxLon = double.NaN;

			foreach (VeldatixObject t in veldatixList)
			{
				if (listVeldatixId.Contains(t.ObjectId))
				{
					if (double.IsNaN(minLat) || minLat > t.Latitude) minLat = t.Latitude;
					if (double.IsNaN(maxLat) || maxLat < t.Latitude) maxLat = t.Latitude;
					if (double.IsNaN(minLon) || minLon > t.Longitude) minLon = t.Longitude;
					if (double.IsNaN(maxLon) || maxLon < t.Longitude) maxLon = t.Longitude;
				}
			}

			if (!double.IsNaN(minLat))
			{
				// When all objects are at one spot, the map is only centered and the scale is
				// kept.
				if (minLat == maxLat && minLon == maxLon)
				{
					axgwControl.SetGeoCenter(minLat, minLon);
					return;
				}
				
				double x;
				double y;
				// The geographic span visible inside a 12-pixel margin is read from two opposite
				// corners. Dev2Geo's first output is latitude, so x and rightX are latitudes and y
				// and bottomY are longitudes.
				axgwControl.Dev2Geo(12, 12, out x, out y);

				double rightX;
				double bottomY;
				axgwControl.Dev2Geo(axgwControl.Width - 12, axgwControl.Height - 12, out rightX, out bottomY);

				if (rightX != x && bottomY != y)
				{
					// k1 and k2 are the wanted longitude and latitude spans as fractions of the
					// visible ones. The scale is multiplied by the larger, then by 1.2 for margin,
					// and a result below 1000 is raised to 1200. Spans at one half and one third
					// of the view with CurScale 50000 give 25000, which is set as 30000.
					double k1 = Math.Abs(maxLon - minLon) / Math.Abs(bottomY - y);
					double k2 = Math.Abs(maxLat - minLat) / Math.Abs(rightX - x);

					double curScale = axgwControl.CurScale * Math.Max(k1, k2);
					axgwControl.CurScale = curScale < 1000 ? 1200 : curScale * 1.2;
				}

				double centerLat = (minLat + maxLat) / 2;
				double centerLon = (minLon + maxLon) / 2;

				axgwControl.SetGeoCenter(centerLat, centerLon);
			}
		}

		/// <summary>
		/// Starts following an object: it is centered and raised now, and ShowVeldatixObject
		/// recenters on each later update until StopLookFor.
		/// </summary>
		public override void StartLookFor(int objectId)
		{
			if (mapIsLoaded)
			{
				lookingForObjectId = objectId;
				MoveToObject(objectId, true);
			}
		}

		public override void StopLookFor()
		{
			lookingForObjectId = -1;
		}

		#endregion

		#region Map functions

		/// <summary>
		/// Freezing replaces the live host with a screen capture of its area; unfreezing releases
		/// the capture and shows the host again. Nothing happens when the host has no size or its
		/// screen position cannot be read.
		/// </summary>
		public override void FreezeMap(bool freeze)
		{
			if (!mapIsLoaded) return;

			if (freeze)
			{
				if (windowsFormsHost.RenderSize.Width > 0 && windowsFormsHost.RenderSize.Height > 0)
				{
					System.Windows.Point pp;
					try
					{
						pp = windowsFormsHost.PointToScreen(new System.Windows.Point(0, 0));
					}
					catch
					{
						return;
					}

					int dpiX;
					int dpiY;

					using (Graphics gr = Graphics.FromImage(new Bitmap(1, 1)))
					{
						dpiX = (int)gr.DpiX;
						dpiY = (int)gr.DpiY;
					}

					// RenderSize is in 96-dpi units, so the capture size is scaled to device
					// pixels: at 144 dpi a 400 by 300 host needs 600 by 450.
					Rectangle sz = dpiX == 96 && dpiY == 96 ? new Rectangle(0, 0, (int)windowsFormsHost.RenderSize.Width, (int)windowsFormsHost.RenderSize.Height) : new Rectangle(0, 0, (int)(windowsFormsHost.RenderSize.Width * dpiX / 96), (int)(windowsFormsHost.RenderSize.Height * dpiY / 96));

					using (Bitmap bitmap = new Bitmap(sz.Width, sz.Height))
					{
						Graphics gr = Graphics.FromImage(bitmap);
						gr.CopyFromScreen(new System.Drawing.Point((int)pp.X, (int)pp.Y), new System.Drawing.Point(0, 0), sz.Size);
						gr.Dispose();

						// The stream and decoder are kept in fields and released when the map is
						// unfrozen.
						stream = new MemoryStream();
						bitmap.Save(stream, ImageFormat.Bmp);
						decoder = new BmpBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.Default);
						freezeImage.Source = decoder.Frames[0];
					}

					freezeImage.Visibility = Visibility.Visible;
					windowsFormsHost.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				decoder = null;
				if (stream != null)
				{
					stream.Close();
					stream.Dispose();
					stream = null;
				}
				windowsFormsHost.Visibility = Visibility.Visible;
				freezeImage.Visibility = Visibility.Hidden;
			}
		}
		
		public override void RefreshPoints()
		{
			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		public override void RenderPoint(PointInfo pointInfo)
		{
			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		/// <summary>
		/// Enters point placement: left clicks on the map set the point's coordinates until
		/// EndCreatePoint.
		/// </summary>
		public override bool BeginCreatePoint(PointInfo pointInfo)
		{
			newPointInfo = pointInfo;
			mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
			return true;
		}

		/// <summary>
		/// Returns "lat;lon" in invariant culture, or an empty string if there is no point or it is
		/// still at 0,0; placement mode ends either way.
		/// </summary>
		public override string EndCreatePoint()
		{
			string res = "";
			if (newPointInfo != null)
			{
				if (newPointInfo.Latitude != 0 || newPointInfo.Longitude != 0)
				{
					res = newPointInfo.Latitude.ToString(CultureInfo.InvariantCulture) + ";" + newPointInfo.Longitude.ToString(CultureInfo.InvariantCulture);
				}
			}

			mainControl.Cursor = null;
			newPointInfo = null;
			axgwControl.Refresh();

			return res;
		}

		#endregion

		#region Зоны

		/// <summary>
		/// Replaces the display zones entirely; invalid ones are dropped as in the constructor.
		/// </summary>
		public override void RenderMapZones(ObservableCollection<MapZoneInfo> mapZoneCollection)
		{
			MapZoneCollection.Clear();

			foreach (MapZoneInfo mapZoneInfo in mapZoneCollection)
			{
				if (Mate.VerifyPoints(mapZoneInfo.Points, 3))
				{
					var item = new MapIngitZoneInfo(mapZoneInfo);
					MapZoneCollection.Add(item);
				}
			}

			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		/// <summary>
		/// Updates a zone by id, copying visibility and points only when the stored zone differs
		/// and always reapplying the color. A new zone is added only when add is true, and zones
		/// failing the three-point check are ignored even if already shown.
		/// </summary>
		public override void RenderZone(MapZoneInfo mapZoneInfo, bool add)
		{
			if (!Mate.VerifyPoints(mapZoneInfo.Points, 3))
				return;

			MapIngitZoneInfo mapIngitZoneInfo = MapZoneCollection.FirstOrDefault(p => p.MapZoneInfo.ZoneId == mapZoneInfo.ZoneId);
			if (mapIngitZoneInfo != null)
			{
				if (!mapIngitZoneInfo.MapZoneInfo.Equals(mapZoneInfo))
				{
					if (mapIngitZoneInfo.MapZoneInfo.IsShow != mapZoneInfo.IsShow)
						mapIngitZoneInfo.MapZoneInfo.SetShow(mapZoneInfo.IsShow);

					mapIngitZoneInfo.MapZoneInfo.Points.Clear();
					for (int i = 0; i < mapZoneInfo.Points.Count; i++)
						mapIngitZoneInfo.MapZoneInfo.Points.Add(mapZoneInfo.Points[i]);
				}
				mapIngitZoneInfo.SetColor(mapZoneInfo.Color);
			}

			if (add && mapIngitZoneInfo == null)
			{
				var item = new MapIngitZoneInfo(mapZoneInfo);
				MapZoneCollection.Add(item);
			}

			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		/// <summary>
		/// Starts editing a copy of a zone with at least three projected points and zooms to fit it
		/// with the same scale rule as ShowAll. Returns false if the map is not loaded, the zone is
		/// unknown or too small, or all its points clamp to one spot.
		/// </summary>
		public override bool BeginEditZone(int zoneId)
		{
			if (!mapIsLoaded)
				return false;

			MapIngitZoneInfo mapIngitZoneInfo = MapZoneCollection.FirstOrDefault(p => p.MapZoneInfo.ZoneId == zoneId);

			if (mapIngitZoneInfo != null && GetZonePoints(mapIngitZoneInfo).Length > 2) //Основной редактор можно запустить только при 3х и более точках
			{
				editMapZoneInfo = mapIngitZoneInfo.Copy();

				// Each point is first clamped to the map bounds. Despite their names, minY ends as
				// the largest latitude and maxY as the smallest; they only feed an absolute
				// difference and a midpoint, so the result is the same.
				double minX = boundLngMax;
				double minY = boundLatMin;
				double maxX = boundLngMin;
				double maxY = boundLatMax;

				for (int i = 0; i < mapIngitZoneInfo.MapZoneInfo.Points.Count; i++)
				{
					double tminX = Math.Max(Math.Min(mapIngitZoneInfo.MapZoneInfo.Points[i].X, boundLngMax), boundLngMin);
					double tminY = Math.Max(Math.Min(mapIngitZoneInfo.MapZoneInfo.Points[i].Y, boundLatMax), boundLatMin);
					if (minX > tminX) minX = tminX;
					if (maxX < tminX) maxX = tminX;
					if (minY < tminY) minY = tminY;
					if (maxY > tminY) maxY = tminY;
				}

				if (maxY == minY && minX == maxX)
					return false;

				double x;
				double y;
				axgwControl.Dev2Geo(12, 12, out x, out y);

				double rightX;
				double bottomY;
				axgwControl.Dev2Geo(axgwControl.Width - 12, axgwControl.Height - 12, out rightX, out bottomY);

				if (rightX != x && bottomY != y)
				{
					double k1 = Math.Abs(maxX - minX) / Math.Abs(bottomY - y);
					double k2 = Math.Abs(minY - maxY) / Math.Abs(rightX - x);

					double curScale = axgwControl.CurScale * Math.Max(k1, k2);
					axgwControl.CurScale = curScale < 1000 ? 1200 : curScale * 1.2;
				}

				double lat = (maxY + minY) / 2;
				double lon = (minX + maxX) / 2;

				axgwControl.SetGeoCenter(lat, lon);

				// The control's popup tools are off during editing and are restored by
				// EndEditZone.
				axgwControl.PopupTools = 0;
				axgwControl.Refresh();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Projects the zone's geographic points (Y latitude, X longitude) to control pixels,
		/// stores them in the wrapper's Points and returns that same array; hit tests use it until
		/// the next projection.
		/// </summary>
		private Point[] GetZonePoints(MapIngitZoneInfo mapIngitZoneInfo)
		{
			mapIngitZoneInfo.Points = new Point[mapIngitZoneInfo.MapZoneInfo.Points.Count];

			for (int i = 0; i < mapIngitZoneInfo.MapZoneInfo.Points.Count; i++)
			{
				int x = 0;
				int y = 0;
				axgwControl.Geo2Dev(mapIngitZoneInfo.MapZoneInfo.Points[i].Y, mapIngitZoneInfo.MapZoneInfo.Points[i].X, ref x, ref y);
				mapIngitZoneInfo.Points[i] = new Point(x, y);
			}

			return mapIngitZoneInfo.Points;
		}

		/// <summary>
		/// Serializes the working copy as "(lat,lon),(lat,lon)" in invariant culture with the
		/// trailing comma removed, or an empty string when nothing is being edited. With endEdit it
		/// also leaves edit mode, repainting only if applyChange is false.
		/// </summary>
		public override string EndEditZone(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded) 
				return "";

			StringBuilder sb = new StringBuilder();

			if (editMapZoneInfo != null)
			{
				for (int i = 0; i < editMapZoneInfo.MapZoneInfo.Points.Count; i++)
				{
					sb.Append("(");
					sb.Append(editMapZoneInfo.MapZoneInfo.Points[i].Y.ToString(CultureInfo.InvariantCulture));
					sb.Append(",");
					sb.Append(editMapZoneInfo.MapZoneInfo.Points[i].X.ToString(CultureInfo.InvariantCulture));
					sb.Append("),");
				}

				if (sb.Length > 0)
					sb.Remove(sb.Length - 1, 1);
			}

			if (endEdit)
			{
				axgwControl.PopupTools = 1;
				editMapZoneInfo = null;
				if (!applyChange)
					axgwControl.Refresh();
			}

			return sb.ToString();
		}

		/// <summary>
		/// The color is stored as "#" followed by the uppercase hex of its ARGB value, so opaque
		/// red becomes #FFFF0000.
		/// </summary>
		public override bool BeginCreateZone(System.Drawing.Color color)
		{
			if (!mapIsLoaded)
				return false;

			string colorStr = "#" + color.ToArgb().ToString("X");
			createMapZoneInfo = new MapIngitZoneInfo(new MapZoneInfo(-1, "", colorStr, true,""));
			createZoneComplete = false;

			mainControl.Cursor = System.Windows.Forms.Cursors.Cross;

			axgwControl.PopupTools = 0;

			return true;
		}

		/// <summary>
		/// Serializes the zone under creation in the same "(lat,lon)" form as EndEditZone; endEdit
		/// also clears creation mode and the cross cursor.
		/// </summary>
		public override string EndCreateZone(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded)
				return "";

			StringBuilder sb = new StringBuilder();

			if (createMapZoneInfo != null)
			{
				for (int i = 0; i < createMapZoneInfo.Points.Length; i++)
				{
					sb.Append("(");
					sb.Append(createMapZoneInfo.MapZoneInfo.Points[i].Y.ToString(CultureInfo.InvariantCulture));
					sb.Append(",");
					sb.Append(createMapZoneInfo.MapZoneInfo.Points[i].X.ToString(CultureInfo.InvariantCulture));
					sb.Append("),");
				}

				if (sb.Length > 0)
					sb.Remove(sb.Length - 1, 1);
			}

			if (endEdit)
			{
				createZoneComplete = true;
				axgwControl.PopupTools = 1;
				mainControl.Cursor = null;
				createMapZoneInfo = null;
				if (!applyChange)
					axgwControl.Refresh();
			}

			return sb.ToString();
		}

		#endregion

		#region Route functions

		/// <summary>
		/// Replaces the display routes; unlike zones, none are filtered.
		/// </summary>
		public override void RenderMapRoutes(ObservableCollection<MapRouteInfo> mapRouteCollection)
		{
			MapRouteCollection.Clear();

			foreach (MapRouteInfo mapIngitRouteInfo in mapRouteCollection)
			{
				MapIngitRouteInfo item = new MapIngitRouteInfo(mapIngitRouteInfo);
				MapRouteCollection.Add(item);
			}

			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		/// <summary>
		/// Same update rules as RenderZone, keyed by RouteId and without a point-count check.
		/// </summary>
		public override void RenderRoute(MapRouteInfo mapRouteInfo, bool add)
		{
			var mapIngitRouteInfo = MapRouteCollection.FirstOrDefault(p => p.MapRouteInfo.RouteId == mapRouteInfo.RouteId);
			if (mapIngitRouteInfo != null)
			{
				if (!mapIngitRouteInfo.MapRouteInfo.Equals(mapRouteInfo))
				{
					if (mapIngitRouteInfo.MapRouteInfo.IsShow != mapRouteInfo.IsShow)
						mapIngitRouteInfo.MapRouteInfo.SetShow(mapRouteInfo.IsShow);

					mapIngitRouteInfo.MapRouteInfo.Points.Clear();
					for (int i = 0; i < mapRouteInfo.Points.Count; i++)
						mapIngitRouteInfo.MapRouteInfo.Points.Add(mapRouteInfo.Points[i]);
				}
				mapIngitRouteInfo.SetColor(mapRouteInfo.Color);
			}

			if (add && mapIngitRouteInfo == null)
			{
				MapIngitRouteInfo item = new MapIngitRouteInfo(mapRouteInfo);
				MapRouteCollection.Add(item);
			}

			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		/// <summary>
		/// Like BeginEditZone, except that two projected points are enough for a route.
		/// </summary>
		public override bool BeginEditRoute(int routeId)
		{
			if (!mapIsLoaded)
				return false;

			var mapIngitRouteInfo = MapRouteCollection.FirstOrDefault(p => p.MapRouteInfo.RouteId == routeId);

			if (mapIngitRouteInfo != null && GetRoutePoints(mapIngitRouteInfo).Length > 1)
			{
				editMapRouteInfo = mapIngitRouteInfo.Copy();

				double minX = boundLngMax;
				double minY = boundLatMin;
				double maxX = boundLngMin;
				double maxY = boundLatMax;

				for (int i = 0; i < mapIngitRouteInfo.MapRouteInfo.Points.Count; i++)
				{
					double tminX = Math.Max(Math.Min(mapIngitRouteInfo.MapRouteInfo.Points[i].Longitude, boundLngMax), boundLngMin);
					double tminY = Math.Max(Math.Min(mapIngitRouteInfo.MapRouteInfo.Points[i].Latitude, boundLatMax), boundLatMin);
					if (minX > tminX) minX = tminX;
					if (maxX < tminX) maxX = tminX;
					if (minY < tminY) minY = tminY;
					if (maxY > tminY) maxY = tminY;
				}

				if (maxY == minY && minX == maxX)
					return false;

				double x;
				double y;
				axgwControl.Dev2Geo(12, 12, out x, out y);

				double rightX;
				double bottomY;
				axgwControl.Dev2Geo(axgwControl.Width - 12, axgwControl.Height - 12, out rightX, out bottomY);

				if (rightX != x && bottomY != y)
				{
					double k1 = Math.Abs(maxX - minX) / Math.Abs(bottomY - y);
					double k2 = Math.Abs(minY - maxY) / Math.Abs(rightX - x);

					double curScale = axgwControl.CurScale * Math.Max(k1, k2);
					axgwControl.CurScale = curScale < 1000 ? 1200 : curScale * 1.2;
				}

				double lat = (maxY + minY) / 2;
				double lon = (minX + maxX) / 2;

				axgwControl.SetGeoCenter(lat, lon);

				axgwControl.PopupTools = 0;
				axgwControl.Refresh();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Projects route points to control pixels and caches them in the wrapper's Points;
		/// SelfDraw and the mouse handlers read that cache.
		/// </summary>
		private Point[] GetRoutePoints(MapIngitRouteInfo mapIngitRouteInfo)
		{
			mapIngitRouteInfo.Points = new Point[mapIngitRouteInfo.MapRouteInfo.Points.Count];

			for (int i = 0; i < mapIngitRouteInfo.MapRouteInfo.Points.Count; i++)
			{
				int x = 0;
				int y = 0;
				axgwControl.Geo2Dev(mapIngitRouteInfo.MapRouteInfo.Points[i].Latitude, mapIngitRouteInfo.MapRouteInfo.Points[i].Longitude, ref x, ref y);
				mapIngitRouteInfo.Points[i] = new Point(x, y);
			}

			return mapIngitRouteInfo.Points;
		}

		/// <summary>
		/// Serializes the edited route as a Points element with one Point child per vertex carrying
		/// Lat, Lon, Name and KeyPoint. Coordinates use invariant culture and KeyPoint is "True" or
		/// "False"; with no points the result is an empty string.
		/// </summary>
		public override string EndEditRoute(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded) 
				return "";

			string pointsInfo = "";

			if (editMapRouteInfo != null && editMapRouteInfo.MapRouteInfo.Points.Count > 0)
			{
				XmlDocument xdoc = new XmlDocument();
				XmlNode pointsNode = xdoc.CreateElement("Points");
				xdoc.AppendChild(pointsNode);

				for (int i = 0; i < editMapRouteInfo.MapRouteInfo.Points.Count; i++)
				{
					XmlNode pointNode = xdoc.CreateElement("Point");

					XmlAttribute xa = xdoc.CreateAttribute("Lat");
					xa.Value = editMapRouteInfo.MapRouteInfo.Points[i].Latitude.ToString(CultureInfo.InvariantCulture);
					pointNode.Attributes.Append(xa);

					xa = xdoc.CreateAttribute("Lon");
					xa.Value = editMapRouteInfo.MapRouteInfo.Points[i].Longitude.ToString(CultureInfo.InvariantCulture);
					pointNode.Attributes.Append(xa);

					xa = xdoc.CreateAttribute("Name");
					xa.Value = editMapRouteInfo.MapRouteInfo.Points[i].Name;
					pointNode.Attributes.Append(xa);

					xa = xdoc.CreateAttribute("KeyPoint");
					xa.Value = editMapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint.ToString();
					pointNode.Attributes.Append(xa);

					pointsNode.AppendChild(pointNode);
				}

				pointsInfo = xdoc.InnerXml;
			}

			if (endEdit)
			{
				axgwControl.PopupTools = 1;
				editMapRouteInfo = null;
				if (!applyChange)
					axgwControl.Refresh();
			}

			return pointsInfo;
		}

		/// <summary>
		/// radius is passed to the new MapRouteInfo; the color is encoded as in BeginCreateZone.
		/// </summary>
		public override bool BeginCreateRoute(System.Drawing.Color color, int radius)
		{
			if (!mapIsLoaded)
				return false;

			string colorStr = "#" + color.ToArgb().ToString("X");
			createMapRouteInfo = new MapIngitRouteInfo(new MapRouteInfo(-1, "", colorStr, radius, true, ""));
			createRouteComplete = false;

			mainControl.Cursor = System.Windows.Forms.Cursors.Cross;
			axgwControl.PopupTools = 0;

			return true;
		}

		/// <summary>
		/// Same XML as EndEditRoute, produced only for two or more points.
		/// </summary>
		public override string EndCreateRoute(bool endEdit, bool applyChange)
		{
			if (!mapIsLoaded) 
				return "";

			string pointsInfo = "";

			if (createMapRouteInfo != null && createMapRouteInfo.MapRouteInfo.Points.Count > 1)
			{
				XmlDocument xdoc = new XmlDocument();
				XmlNode pointsNode = xdoc.CreateElement("Points");
				xdoc.AppendChild(pointsNode);

				for (int i = 0; i < createMapRouteInfo.MapRouteInfo.Points.Count; i++)
				{
					XmlNode pointNode = xdoc.CreateElement("Point");

					XmlAttribute xa = xdoc.CreateAttribute("Lat");
					xa.Value = createMapRouteInfo.MapRouteInfo.Points[i].Latitude.ToString(CultureInfo.InvariantCulture);
					pointNode.Attributes.Append(xa);

					xa = xdoc.CreateAttribute("Lon");
					xa.Value = createMapRouteInfo.MapRouteInfo.Points[i].Longitude.ToString(CultureInfo.InvariantCulture);
					pointNode.Attributes.Append(xa);

					xa = xdoc.CreateAttribute("Name");
					xa.Value = createMapRouteInfo.MapRouteInfo.Points[i].Name;
					pointNode.Attributes.Append(xa);

					xa = xdoc.CreateAttribute("KeyPoint");
					xa.Value = createMapRouteInfo.MapRouteInfo.Points[i].IsKeyPoint.ToString();
					pointNode.Attributes.Append(xa);

					pointsNode.AppendChild(pointNode);
				}

				pointsInfo = xdoc.InnerXml;
			}

			if (endEdit)
			{
				createRouteComplete = true;
				axgwControl.PopupTools = 1;
				mainControl.Cursor = null;
				createMapRouteInfo = null;
				if (!applyChange)
					axgwControl.Refresh();
			}
			
			return pointsInfo;
		}
		#endregion

		#region Emergency

		/// <summary>
		/// Switches drawing to emergency mode. The emergency object is taken from the ordinary list
		/// and flagged when present, otherwise it is built on its own. The rescue set is built only
		/// when no emergency was active before, so a repeated call swaps the emergency object and
		/// keeps the current rescue set. The map then centers on the emergency object.
		/// </summary>
		public override void SetEmergencyState(MapVeldatixInfo emergencyVeldatix, List<MapVeldatixInfo> rescList)
		{
			lock (lockObject)
			{
				bool reload = false;
				// A previous emergency object loses its flag only if an object with its id is
				// still in the ordinary list.
				if (emergencyVeldatixObject != null)
				{
					reload = true;
					VeldatixObject veldatixObject = GetVeldatixObjectById(emergencyVeldatixObject.ObjectId);
					if (veldatixObject != null)
						emergencyVeldatixObject.IsEmergencyObject = false;
				}

				emergencyVeldatixObject = GetVeldatixObjectById(emergencyVeldatix.VeldatixId);
				if (emergencyVeldatixObject != null)
				{
					emergencyVeldatixObject.Latitude = emergencyVeldatix.Latitude;
					emergencyVeldatixObject.Longitude = emergencyVeldatix.Longitude;
					emergencyVeldatixObject.Title = emergencyVeldatix.Title;
					emergencyVeldatixObject.Note = emergencyVeldatix.Note;
					emergencyVeldatixObject.SetIcon(emergencyVeldatix.IconFileName);
					emergencyVeldatixObject.NoteColor = emergencyVeldatix.NoteColor;
					emergencyVeldatixObject.BaseColor = emergencyVeldatix.StatusColor;
					emergencyVeldatixObject.IsEmergencyObject = true;
				}
				else
				{
					emergencyVeldatixObject = new VeldatixObject
					{
						Latitude = emergencyVeldatix.Latitude,
						Longitude = emergencyVeldatix.Longitude,
						ObjectId = emergencyVeldatix.VeldatixId,
						Title = emergencyVeldatix.Title,
						Note = emergencyVeldatix.Note,
						NoteColor = emergencyVeldatix.NoteColor,
						BaseColor = emergencyVeldatix.StatusColor,
						IsEmergencyObject = true
					};
					emergencyVeldatixObject.SetIcon(emergencyVeldatix.IconFileName);
				}

				if (!reload)
				{
					rescueList.Clear();

					// Rescue objects already on the map are shared with the ordinary list; the
					// emergency object itself is excluded.
					foreach (VeldatixObject veldatixObject in veldatixList)
					{
						if (veldatixObject.ObjectId != emergencyVeldatixObject.ObjectId &&
							rescList.FirstOrDefault(p => p.VeldatixId == veldatixObject.ObjectId) != null)
						{
							rescueList.Add(veldatixObject.ObjectId, veldatixObject);
						}
					}

					// Each rescue entry then updates its shared object or, if it is not on the
					// map, becomes a new standalone object.
					foreach (MapVeldatixInfo mapVeldatixInfo in rescList)
					{
						if (mapVeldatixInfo.VeldatixId == emergencyVeldatixObject.ObjectId)
							continue;

						if (rescueList.ContainsKey(mapVeldatixInfo.VeldatixId))
						{
							VeldatixObject veldatixObject1 = rescueList[mapVeldatixInfo.VeldatixId];
							// Coordinates are written only when they changed; the other fields are
							// refreshed every time.
							if (veldatixObject1.Latitude != mapVeldatixInfo.Latitude || veldatixObject1.Longitude != mapVeldatixInfo.Longitude)
							{
								veldatixObject1.Latitude = mapVeldatixInfo.Latitude;
								veldatixObject1.Longitude = mapVeldatixInfo.Longitude;
							}
							veldatixObject1.Title = mapVeldatixInfo.Title;
							veldatixObject1.Note = mapVeldatixInfo.Note;
							veldatixObject1.SetIcon(mapVeldatixInfo.IconFileName);
							veldatixObject1.NoteColor = mapVeldatixInfo.NoteColor;
							veldatixObject1.BaseColor = mapVeldatixInfo.StatusColor;
						}
						else
						{
							VeldatixObject veldatixObject1 = new VeldatixObject
							{
								Latitude = mapVeldatixInfo.Latitude,
								Longitude = mapVeldatixInfo.Longitude,
								ObjectId = mapVeldatixInfo.VeldatixId,
								Title = mapVeldatixInfo.Title,
								Note = mapVeldatixInfo.Note,
								NoteColor = mapVeldatixInfo.NoteColor,
								BaseColor = mapVeldatixInfo.StatusColor
							};
							veldatixObject1.SetIcon(mapVeldatixInfo.IconFileName);
							rescueList.Add(mapVeldatixInfo.VeldatixId, veldatixObject1);
                        }
					}
				}
			}

			axgwControl.Refresh();
			MoveToPosition(emergencyVeldatixObject.Latitude, emergencyVeldatixObject.Longitude);
		}

		/// <summary>
		/// Clears the flag on the ordinary object, drops the rescue set and returns drawing to the
		/// full list.
		/// </summary>
		public override void RemoveEmergencyState()
		{
			if (emergencyVeldatixObject != null)
			{
				lock (lockObject)
				{
					VeldatixObject veldatixObject = GetVeldatixObjectById(emergencyVeldatixObject.ObjectId);
					if (veldatixObject != null)
						veldatixObject.IsEmergencyObject = false;

					emergencyVeldatixObject = null;
					rescueList.Clear();
				}
				
				axgwControl.Refresh();
			}
		}
		#endregion

		#region Refresh

		public override void RefreshMap()
		{
			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		#endregion

		#region Coverage

		public override event EventHandler OnShowCoverage;

		/// <summary>
		/// Only raises OnShowCoverage with null arguments and returns 0.
		/// </summary>
		public override int ShowCoverage(DisplayCoverageMapInfo coverageInfo)
		{
			EventHandler tmpEvent = OnShowCoverage;
			if (tmpEvent != null)
				tmpEvent(this, null);
			return 0;
		}

		public override void ClearCoverage()
		{
		}
		#endregion

		#region Tracks

		/// <summary>
		/// Pixel rectangle of each user point's icon from the last repaint, keyed by point id, for
		/// hover tooltips.
		/// </summary>
		private readonly Dictionary<int, System.Drawing.Rectangle> pointsRectList = new Dictionary<int, System.Drawing.Rectangle>();

		/// <summary>
		/// Adds a track after dropping consecutive points whose coordinates agree when rounded to
		/// five decimals: 55.123456 and 55.123459 both scale and round to 5512346, so the second is
		/// dropped if its longitude also matches. A track left empty is not added.
		/// </summary>
		public override void ShowTrack(List<LocationDataInfo> locationPoints, int trackThickness, Color color, string radioAbonentName, string trackDescription, int abonentId)
		{
			if (!mapIsLoaded)
				return;

			List<LocationDataInfo> loci = new List<LocationDataInfo>();
			double prevX = -999;
			double prevY = -999;
			foreach (LocationDataInfo loc in locationPoints)
			{
				double x = Math.Round(loc.Latitude * 100000, 0);
				double y = Math.Round(loc.Longitude*100000, 0);
				if (x != prevX || y != prevY)
				{
					loci.Add(loc);
					prevX = x;
					prevY = y;
				}
			}
			if (loci.Count > 0)
			{
				abonentPathes.Add(new AbonentPath(loci, trackThickness, color, radioAbonentName, trackDescription, abonentId));

				if (mapIsLoaded)
					axgwControl.Refresh();
			}
		}

		public override int ShowTracksCount
		{
			get
			{
				return abonentPathes.Count;
			}
		}

		public override List<TrackInfo> GetShowTracks()
		{
			List<TrackInfo> retList = new List<TrackInfo>();
			if (mapIsLoaded)
			{
				foreach (AbonentPath abonentPath in abonentPathes)
				{
					retList.Add(new TrackInfo(abonentPath.AbonentId, abonentPath.RadioAbonentName, abonentPath.Description, abonentPath.Color, abonentPath.LocationPoints));
				}
			}
			return retList;
		}
		
		/// <summary>
		/// Negative speed stops and clears the animation, zero pauses it, and a positive speed sets
		/// the interval and starts playback of the given track.
		/// </summary>
		public override void AnimateTrack(int trackIndex, int speed, BitmapImage image)
		{
			if (!mapIsLoaded)
				return;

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

			// The value is in 100-nanosecond ticks, which TimeSpan(long) takes, so the interval is
			// 1/speed seconds: speed 4 gives 2,500,000 ticks, a quarter second.
			int ms = (int) Math.Round(10000000/(double) speed);
			timer.Interval = new TimeSpan(ms);

			// Playback starts only for an existing track index, though the interval above is set
			// either way.
			if (trackIndex >= 0 && abonentPathes.Count > trackIndex)
			{
				InitialAnimateTrack(trackIndex, image);
				timer.Start();
			}
		}

		/// <summary>
		/// Falls back to the default icon for a null image, for one whose base URI path starts with
		/// /Client;, or on any load failure. Otherwise it loads the file named by the image's local
		/// path, with any leading slash removed.
		/// </summary>
		private void SetAnimateMarkerImage(BitmapImage image)
		{
			if (!mapIsLoaded) return;

			if (image == null || (image.BaseUri != null && image.BaseUri.AbsolutePath.StartsWith("/Client;")))
			{
				animateMarkerImage = MapResources.IconDefault;
			}
			else
			{
				try
				{
					string fileName = image.UriSource.LocalPath.StartsWith("/") ? image.UriSource.LocalPath.Substring(1) : image.UriSource.LocalPath;
					if (fileName.ToLower().EndsWith(".ico"))
					{
						System.Drawing.Icon icon = new System.Drawing.Icon(fileName);
						animateMarkerImage = icon.ToBitmap();
					}
					else
					{
						animateMarkerImage = Bitmap.FromFile(fileName);
					}
				}
				catch
				{
					animateMarkerImage = MapResources.IconDefault;
				}
			}
		}

		/// <summary>
		/// Each tick repaints the marker at the current point, then advances. Once the index passes
		/// the last point, the timer stops and the index is clamped to the last point; an invalid
		/// track index stops and cancels the animation.
		/// </summary>
		void AnimateTimer_Tick(Object sender, EventArgs e)
		{
			if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
			{
				if (abonentPathes[animateTrackIndex].LocationPoints.Count > trackPointIndex)
				{
					if (mapIsLoaded)
						axgwControl.Refresh();
					// Only the timer, which passes a sender, advances the index.
					if (sender != null)
						trackPointIndex++;
				}
				else
				{
					timer.Stop();
					trackPointIndex = abonentPathes[animateTrackIndex].LocationPoints.Count - 1;
				}
			}
			else
			{
				timer.Stop();
				CancelAnimateTrack();
			}
		}

		/// <summary>
		/// Removes all tracks and resets both animation indices.
		/// </summary>
		public override void ClearTracks()
		{
			abonentPathes.Clear();
			animateTrackIndex = -1;
			trackPointIndex = 0;

			if (mapIsLoaded)
				axgwControl.Refresh();
		}

		/// <summary>
		/// Choosing the track already being animated changes nothing, so playback resumes where it
		/// was.
		/// </summary>
		public override void InitialAnimateTrack(int trackIndex, BitmapImage image)
		{
			if (animateTrackIndex != trackIndex)
			{
				animateTrackIndex = trackIndex;
				trackPointIndex = 0;

				SetAnimateMarkerImage(image);

				if (mapIsLoaded)
					axgwControl.Refresh();
			}
		}

		/// <summary>
		/// Moves the marker only when the given object is the very instance stored at pointIndex in
		/// the animated track.
		/// </summary>
		public override void ShowTrackPoint(LocationDataInfo locationDataInfo, int pointIndex)
		{
			if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex && abonentPathes[animateTrackIndex].LocationPoints.Count > pointIndex && ReferenceEquals(abonentPathes[animateTrackIndex].LocationPoints[pointIndex], locationDataInfo))
			{
				trackPointIndex = pointIndex;
				if (mapIsLoaded) axgwControl.Refresh();
			}
		}

		/// <summary>
		/// The argument is a point index in the animated track. It is stored even when out of
		/// range, but the map repaints only when it is in range.
		/// </summary>
		public override void ShowTrackPoint(int trackIndex)
		{
			if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
			{
				trackPointIndex = trackIndex;
				if (abonentPathes[animateTrackIndex].LocationPoints.Count > trackPointIndex && mapIsLoaded)
					axgwControl.Refresh();
			}
		}

		/// <summary>
		/// With the index at -1 the next repaint draws no marker.
		/// </summary>
		public override void CancelAnimateTrack()
		{
			animateTrackIndex = -1;
			trackPointIndex = 0;

			if (mapIsLoaded)
				axgwControl.Refresh();
		}
		#endregion

		#region

		/// <summary>
		/// Создать путь с закругленными углами
		/// </summary>
		/// <param name="x">Координата x начала</param>
		/// <param name="y">Координата y начала</param>
		/// <param name="width">Ширина</param>
		/// <param name="height">Высота</param>
		/// <param name="radius">Радиус закругления</param>
		/// <returns>Путь</returns>
		public GraphicsPath CreateRoundRect(float x, float y, float width, float height, float radius)
		{
			// Each corner is a quarter arc inside a diameter-sized box, going clockwise from the
			// top-right at 270 degrees; with radius 4 the corner boxes are 8 pixels square.
			float diameter = radius * 2;
			System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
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

		#endregion

		#region event

		/// <summary>
		/// Raised with the object id on left or right clicks on an object.
		/// </summary>
		public override event EventHandlerObjectSelected OnObjectSelected;

		/// <summary>
		/// Raised with the object id and its screen position on right clicks on an object.
		/// </summary>
		public override event EventHandlerMouseRightClick OnMouseRightClick;

		public override event EventHandler OnShowHelp;

		/// <summary>
		/// Raised with the ids inside a finished selection rectangle.
		/// </summary>
		public override event EventHandler<MapConturEventArgs> MapConturEvent;

		#endregion
	}
}
