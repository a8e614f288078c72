/*
 * Shows a vector map inside a WPF Grid by hosting a WinForms panel (picture box, scroll bars, a
 * focus control) through a WindowsFormsHost. The constructor stores the map path, zones and routes
 * and the start zoom; LoadMap then builds controls, bitmaps and the context menu, loads the file,
 * and on success calls PrepareRegions, sets ready, and runs ApplyZoom, ApplyOffset and Refresh in
 * that order. ApplyZoom turns global coordinates of layer objects, zones, routes and abonent paths
 * into pixel coordinates for the current zoom, using kXY, which PreparePoints derives. The mouse
 * wheel changes zoom and repeats that zoom, offset and refresh sequence.
 */
namespace MapViewer {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Forms.Integration;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using System.Windows.Threading;
	using System.Linq;
	using Common;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using Point = System.Drawing.Point;

	public partial class MapVector : Map {
		#region Класс MapVector - переменные
		public SmoothingMode SmoothingMode = SmoothingMode.None;

		readonly System.Windows.Forms.ToolTip veldatixToolTip = new System.Windows.Forms.ToolTip();

		readonly System.Windows.Forms.ContextMenuStrip contextMenuSystem = new System.Windows.Forms.ContextMenuStrip();
		public System.Windows.Forms.ContextMenuStrip ContextMenu = new System.Windows.Forms.ContextMenuStrip();

		public int SelectedObjectID = -1;
		readonly List<VeldatixObject> veldatixList = new List<VeldatixObject>();
		/// <summary>
		/// Space reserved for the scroll bars: LoadMap places the horizontal bar at MapHeight -
		/// BorderWidth and shrinks the picture box by this amount in both directions.
		/// </summary>
		public int BorderWidth = 17;
		public bool ShowRoadNames = true;
		public bool ShowCityNames = true;
		public bool ShowBuildingNames = true;

		/// <summary>
		/// Scale factor where 1.0 means the map width fills MapWidth pixels; the constructor sets
		/// it to percentForFirstView / 100 (250 gives 2.5), the mouse wheel multiplies or divides
		/// it by ZoomFactor, and ApplyZoom clamps it.
		/// </summary>
		double zoom = 1.0;

		int lookingForObjectId = -1;
		readonly object lockObject = new object();
		/// <summary>
		/// Set once in the constructor from the DpiX of a 1x1 bitmap surface, divided by 96; at 120
		/// DPI it becomes 1.25.
		/// </summary>
		readonly float dpiXkoef = 1f;

		readonly System.Windows.Forms.ToolStripMenuItem miFind = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miLabels = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miRendering = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miPlaceAddress = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView0_0 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView0_1 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView0_2 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView0_3 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView0_4 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView0_10 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView1_0 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView1_1 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView1_2 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView1_3 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView1_10 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView2_0 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView2_1 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView2_2 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView2_3 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripMenuItem miView2_10 = new System.Windows.Forms.ToolStripMenuItem();
		readonly System.Windows.Forms.ToolStripSeparator s0 = new System.Windows.Forms.ToolStripSeparator();
		readonly System.Windows.Forms.ToolStripSeparator s1 = new System.Windows.Forms.ToolStripSeparator();
		readonly System.Windows.Forms.ToolStripSeparator s2 = new System.Windows.Forms.ToolStripSeparator();
		readonly System.Windows.Forms.ToolStripSeparator s3 = new System.Windows.Forms.ToolStripSeparator();
		readonly System.Windows.Forms.ToolStripSeparator s4 = new System.Windows.Forms.ToolStripSeparator();
		readonly System.Windows.Forms.ToolStripSeparator s1_1 = new System.Windows.Forms.ToolStripSeparator();
		readonly System.Windows.Forms.ToolStripSeparator s1_2 = new System.Windows.Forms.ToolStripSeparator();

		System.Windows.Forms.ToolTip toolTip = new System.Windows.Forms.ToolTip();

		readonly List<AbonentPath> abonentPathes = new List<AbonentPath>();
		int animateTrackIndex = -1;
		readonly Dictionary<int, Rectangle> pointsRectList = new Dictionary<int, Rectangle>();
		int cornRadius = 4;
		int editPoint = -1;
		int editPointVirt = -1;
		readonly Dictionary<int, VeldatixObject> rescueList = new Dictionary<int, VeldatixObject>();
		int curLayer = -1;
		int curEndLevel = -1;
		readonly List<PointCollection>[] objectPoints = new List<PointCollection>[20];

		void ApplyZoom() // вычисляет координаты после преобразование изменения зума
		{
			// The tick count taken here is stored in zoomTime at the end; the two early returns
			// below leave zoomTime unchanged.
			int tickCount1 = Environment.TickCount;
			// Bounds with Left and Right both zero mean no map extent yet, so nothing is clamped
			// or converted.
			if (MapBounds.Right == 0 && MapBounds.Left == 0) return;
			double xMapSize = MapBounds.Right - MapBounds.Left; //у.е.
			// The upper zoom limit is rederived from the map's width in map units on every call,
			// replacing the constructor's 2400; for xMapSize 0.5 and MapWidth 800 it is 0.5 *
			// 200000 / 800 = 125.
			MaxZoomInPercent = (xMapSize * 200000) / MapWidth; // по длине карты не превышать 200 значений в диагонале

			// Max is applied before min, so if MinZoomInPercent were larger than the computed max,
			// the min would win.
			if (zoom > MaxZoomInPercent)
				zoom = MaxZoomInPercent;

			if (zoom < MinZoomInPercent)
				zoom = MinZoomInPercent;
 
			// Pixels per map unit horizontally; with MapWidth 800, zoom 1 and xMapSize 0.5 it is
			// 1600, so a point at Left + 0.25 lands at x = 400. The vertical factor is the same
			// value scaled by kXY, and Y is measured from MapBounds.Bottom.
			double fWidthForCF = MapWidth * zoom / xMapSize; // к-т преобразования долготы в пиксели
			double fHeightForCF = kXY * fWidthForCF; // к-т преобразования широты в пиксели
			// Clamping above runs even before loading, but point conversion waits until LoadMap
			// has set ready, which it does just before calling ApplyZoom.
			if (!ready) return;
			foreach (var t in mapLayers)
				for (int j = 0; j < t.MapObjects.Count; j++) {
					MapObject mapObject = t.MapObjects[j];
					// Objects with EndLevel -1 are converted in every layer, while objects with
					// any other EndLevel are converted only in the first layer.
					if(mapObject.EndLevel == -1 || mapObject.EndLevel != -1 && t == mapLayers[0]) {
						for (int k = 0; k < t.MapObjects[j].ArrayCollection.Count; k++) {
							// CurZoomPoints[k] is written in place and never allocated here, so it
							// must already hold at least as many entries as GlobalPoints.
							Point[] curZoomPoints = mapObject.CurZoomPoints[k];
							var globalPoints = t.MapObjects[j].ArrayCollection[k].GlobalPoints;
							for (int i = 0; i < mapObject.ArrayCollection[k].GlobalPoints.Count; i++) {
								curZoomPoints[i].X = Convert.ToInt32((globalPoints[i].X - MapBounds.Left) * fWidthForCF);
								curZoomPoints[i].Y = Convert.ToInt32((globalPoints[i].Y - MapBounds.Bottom) * fHeightForCF);
							}
							// CurSize follows the current zoom only for objects whose Size
							// PreparePoints set to a nonzero value; others keep their old CurSize.
							if (!(mapObject.Size == 0.0))
								mapObject.CurSize = Convert.ToInt32(mapObject.Size * fWidthForCF);
						}
					}
				}
			ApplyZoomCoverage();
			for (int i = 0; i < mapZoneCollection.Count; i++) {
				// The pixel array is reallocated only when the zone's point count changed, so
				// zones whose points were added or removed get a correctly sized array.
				if (mapZoneCollection[i].ZoomPoints.Length != mapZoneCollection[i].MapZoneInfo.Points.Count) {
					mapZoneCollection[i].ZoomPoints = new Point[mapZoneCollection[i].MapZoneInfo.Points.Count];
				}
				for (int j = 0; j < mapZoneCollection[i].MapZoneInfo.Points.Count; j++) {
					int xpos;
					int ypos;
					// Convert.ToInt32 throws OverflowException for values outside the int range;
					// for zones such a point is placed at (0,0) instead.
					try {
						xpos = Convert.ToInt32((mapZoneCollection[i].MapZoneInfo.Points[j].X - MapBounds.Left) * fWidthForCF);
						ypos = Convert.ToInt32((mapZoneCollection[i].MapZoneInfo.Points[j].Y - MapBounds.Bottom) * fHeightForCF);
					} catch {
						xpos = 0;
						ypos = 0;
					}
					mapZoneCollection[i].ZoomPoints[j].X = xpos;
					mapZoneCollection[i].ZoomPoints[j].Y = ypos;
				}
			}
			// Unlike the zone list, the zone being edited keeps its ZoomPoints array as is, so it
			// must already be as long as its point list.
			if (editMapZoneInfo != null) {
				for (int j = 0; j < editMapZoneInfo.MapZoneInfo.Points.Count; j++) {
					int xpos = Convert.ToInt32((editMapZoneInfo.MapZoneInfo.Points[j].X - MapBounds.Left) * fWidthForCF);
					int ypos = Convert.ToInt32((editMapZoneInfo.MapZoneInfo.Points[j].Y - MapBounds.Bottom) * fHeightForCF);
					editMapZoneInfo.ZoomPoints[j].X = xpos;
					editMapZoneInfo.ZoomPoints[j].Y = ypos;
				}
			}
			for (int i = 0; i < mapRouteCollection.Count; i++) {
				if (mapRouteCollection[i].ZoomPoints.Length != mapRouteCollection[i].MapRouteInfo.Points.Count) {
					mapRouteCollection[i].ZoomPoints = new Point[mapRouteCollection[i].MapRouteInfo.Points.Count];
				}
				for (int j = 0; j < mapRouteCollection[i].MapRouteInfo.Points.Count; j++) {
					// Routes use Longitude and Latitude in place of X and Y, with the same formula
					// as zones.
					int xpos = Convert.ToInt32((mapRouteCollection[i].MapRouteInfo.Points[j].Longitude - MapBounds.Left) * fWidthForCF);
					int ypos = Convert.ToInt32((mapRouteCollection[i].MapRouteInfo.Points[j].Latitude - MapBounds.Bottom) * fHeightForCF);
					mapRouteCollection[i].ZoomPoints[j].X = xpos;
					mapRouteCollection[i].ZoomPoints[j].Y = ypos;
				}
			}
			if (editMapRouteInfo != null) {
				for (int j = 0; j < editMapRouteInfo.MapRouteInfo.Points.Count; j++) {
					int xpos = Convert.ToInt32((editMapRouteInfo.MapRouteInfo.Points[j].Longitude - MapBounds.Left) * fWidthForCF);
					int ypos = Convert.ToInt32((editMapRouteInfo.MapRouteInfo.Points[j].Latitude - MapBounds.Bottom) * fHeightForCF);
					editMapRouteInfo.ZoomPoints[j].X = xpos;
					editMapRouteInfo.ZoomPoints[j].Y = ypos;
				}
			}
			// Consecutive path points that fall on the same pixel are merged, so ZoomPoints can be
			// shorter than LocationPoints; at 1600 pixels per unit two fixes 0.0001 apart differ
			// by 0.16 px and only the first is kept. The -9999 start keeps the first point unless
			// it maps exactly to (-9999,-9999).
			foreach (AbonentPath t in abonentPathes) {
				int prevx = -9999;
				int prevY = -9999;
				ArrayList zoomPoints = new ArrayList();
				for (int j = 0; j < t.LocationPoints.Count; j++) {
					int xpos = Convert.ToInt32((t.LocationPoints[j].Longitude - MapBounds.Left) * fWidthForCF);
					int ypos = Convert.ToInt32((t.LocationPoints[j].Latitude - MapBounds.Bottom) * fHeightForCF);
					if (xpos != prevx || ypos != prevY) {
						zoomPoints.Add(new Point(xpos, ypos));
						prevx = xpos;
						prevY = ypos;
					}
				}
				// The pixel array for each path is rebuilt on every zoom change rather than
				// updated in place.
				t.ZoomPoints = (Point[])zoomPoints.ToArray(typeof(Point));
			}
			int tickCount2 = Environment.TickCount;
			zoomTime = tickCount2 - tickCount1;
		}

		void PreparePoints() {
			// kXY is the ratio of what scaleGrid returns for a 0.01 step in Y and in X at the
			// map's lower-left corner; with lenY 2 and lenX 1 it is 2, making fHeightForCF in
			// ApplyZoom twice fWidthForCF. Math.Abs keeps it positive.
			double lenX = scaleGrid.GetLenX(MapBounds.Left + 0.01, MapBounds.Bottom, MapBounds.Left);
			double lenY = scaleGrid.GetLenY(MapBounds.Bottom + 0.01, MapBounds.Bottom);
			kXY = Math.Abs(lenY / lenX);
			for (int l = 0; l < mapLayers.Count; l++) {
				if (mapLayers[l].MapObjects == null)
					continue;
				for (int j = 0; j < mapLayers[l].MapObjects.Count; j++) {
					MapObject mapObject = mapLayers[l].MapObjects[j];
					// For type 1 objects, Size is the larger side of the bounding box and
					// IntCenterPos the rounded mean of the vertices; for (0,0),(4,0),(4,2),(0,2)
					// that gives Size 4 and center (2,1). Both are overwritten per part, so the
					// last non-null part decides, and each non-null part needs at least one point.
					if (mapObject.PrimitiveType == 1) {
						for (int k = 0; k < mapObject.ArrayCollection.Count; k++) {
							if (mapObject.ArrayCollection[k] == null)
								continue;
							var globalPoints = mapObject.ArrayCollection[k].GlobalPoints;
							double minX = globalPoints[0].X;
							double minY = globalPoints[0].Y;
							double maxX = globalPoints[0].X;
							double maxY = globalPoints[0].Y;
							double sumX = 0;
							double sumY = 0;
							for (int i = 0; i < globalPoints.Count; i++) {
								sumX += globalPoints[i].X;
								sumY += globalPoints[i].Y;
								if (minX > globalPoints[i].X)
									minX = globalPoints[i].X;
								if (maxX < globalPoints[i].X)
									maxX = globalPoints[i].X;
								if (minY > globalPoints[i].Y)
									minY = globalPoints[i].Y;
								if (maxY < globalPoints[i].Y)
									maxY = globalPoints[i].Y;
							}
							double width = maxX - minX;
							double height = maxY - minY;
							mapObject.Size = width > height ? width : height;
							mapObject.IntCenterPos.X = Convert.ToInt32(sumX / globalPoints.Count);
							mapObject.IntCenterPos.Y = Convert.ToInt32(sumY / globalPoints.Count);
						}
					}
					// For type 2 objects only the first part is scanned; SegmentForLabel is the
					// index i of the longest segment from point i to i+1 and Size its length. For
					// (0,0),(3,4),(3,5) the lengths are 5 and 1, giving segment 0 and Size 5; ties
					// keep the earlier segment, and with fewer than two points the index is 0 and
					// Size is left as it was.
					if (mapObject.PrimitiveType == 2) {
						int longestSegment = 0;
						double maxLength = 0;
						var linePoints = mapObject.ArrayCollection[0].GlobalPoints;
						for (int i = 0; i < linePoints.Count - 1; i++) {
							double dx = linePoints[i + 1].X - linePoints[i].X;
							double dy = linePoints[i + 1].Y - linePoints[i].Y;
							double length = Math.Sqrt(dx * dx + dy * dy);
							if (maxLength < length) {
								longestSegment = i;
								maxLength = length;
								mapObject.Size = length;
							}
						}
						mapObject.SegmentForLabel = longestSegment;
					}
				}
			}
		}

		/// <summary>
		/// Detaches the WinForms panel from the host and clears the grid before releasing controls,
		/// bitmaps, their Graphics objects and layers. toolTip, pictureBox, panelMain and mapLayers
		/// are set to null, so a second call skips them; scroll bars, bitmaps and Graphics objects
		/// keep their references. The timer is only stopped, and a full GC runs at the end.
		/// </summary>
		public override void Dispose() {
			if (windowsFormsHost != null)
				windowsFormsHost.Child = null;
			if (ownerGrid != null)
				ownerGrid.Children.Clear();
			if (toolTip != null) {
				// The tooltip is hidden from the picture box before both are disposed, while the
				// box still exists.
				if (pictureBox != null)
					toolTip.Hide(pictureBox);
				toolTip.Dispose();
				toolTip = null;
			}
			if (pictureBox != null) {
				pictureBox.Dispose();
				pictureBox = null;
			}
			if (panelMain != null) {
				panelMain.Controls.Clear();
				panelMain.Dispose();
				panelMain = null;
			}
			if (hScrollBar != null)
				hScrollBar.Dispose();
			if (vScrollBar != null)
				vScrollBar.Dispose();
			if (bitmapDetect != null)
				bitmapDetect.Dispose();
			if (bitmapRender != null)
				bitmapRender.Dispose();
			if (bitmapMain != null)
				bitmapMain.Dispose();
			if (bitmapTrackAnimate != null)
				bitmapTrackAnimate.Dispose();
			if (graphics != null)
				graphics.Dispose();
			if (graphicsMain != null)
				graphicsMain.Dispose();
			if (graphicsDetect != null)
				graphicsDetect.Dispose();
			if (graphicsTrackAnimate != null)
				graphicsTrackAnimate.Dispose();
			if (timer != null)
				timer.Stop();
			if (mapLayers != null) {
				for (int i = 0; i < mapLayers.Count; i++)
					mapLayers[i].Dispose();
				mapLayers.Clear();
				mapLayers = null;
			}
			GC.Collect();
		}

		/// <summary>
		/// Label density grid: 10 columns by 10 rows of counters covering the map area, reset by
		/// ClearTextCounters and consumed by IsCanPrint.
		/// </summary>
		void CreateTextCounters() {
			cTextPrinted = new int[10][];
			for (int i = 0; i < cTextPrinted.Length; i++)
				cTextPrinted[i] = new int[10];
		}

		void ClearTextCounters() {
			for (int i = 0; i < cTextPrinted.Length; i++)
				for (int j = 0; j < cTextPrinted[i].Length; j++)
					cTextPrinted[i][j] = 0;
		}

		/// <summary>
		/// Counts one label in the cell under (x,y) and allows it while that cell's count stays at
		/// or below max; the count grows even when the answer is false. With MapWidth 800 and
		/// MapHeight 600, cells are 80 by 60, so (250,590) is column 3, row 9, and with max 2 the
		/// third label there is refused. Points off screen are clamped into edge cells, and
		/// MapWidth or MapHeight below 10 makes a cell size 0 and the division throws.
		/// </summary>
		bool IsCanPrint(int x, int y, int max) {
			int cellWidth = MapWidth / cTextPrinted.Length;
			int cellHeight = MapHeight / cTextPrinted[0].Length;
			int column = x / cellWidth;
			int row = y / cellHeight;
			if (column < 0)
				column = 0;
			if (column >= cTextPrinted.Length)
				column = cTextPrinted.Length - 1;
			if (row < 0)
				row = 0;
			if (row >= cTextPrinted[0].Length)
				row = cTextPrinted[0].Length - 1;
			cTextPrinted[column][row]++;
			return cTextPrinted[column][row] <= max;
		}
		#endregion

		#region Класс MapVector - Конструкторы
		public MapVector(Grid grid, string pathToMap, int percentForFirstView, IEnumerable<MapZoneInfo> mapZoneCollection, IEnumerable<MapRouteInfo> mapRouteCollection) {
			this.MaxZoomInPercent = 2400;
			this.MinZoomInPercent = 0.2;
			this.ZoomFactor = 1.3;

			this.fileName = pathToMap;
			ownerGrid = grid;
			this.mapZoneCollection = new List<MapVectorZoneInfo>();
			// Zones are kept only when Mate.VerifyPoints accepts their points with the argument 3;
			// routes below are all kept without a check.
			foreach (var mapZoneInfo in mapZoneCollection.Where(mapZoneInfo => Mate.VerifyPoints(mapZoneInfo.Points, 3))) {
				this.mapZoneCollection.Add(new MapVectorZoneInfo(mapZoneInfo));
			}
			this.mapRouteCollection = new List<MapVectorRouteInfo>();
			foreach (MapRouteInfo mapRouteInfo in mapRouteCollection) {
				this.mapRouteCollection.Add(new MapVectorRouteInfo(mapRouteInfo));
			}

			zoom = 1.0 * percentForFirstView / 100.0;

			// A throwaway 1x1 bitmap gives a GDI+ surface just to read the horizontal DPI.
			using (Bitmap b = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(b)) {
				dpiXkoef = g.DpiX / 96;
			}

			// These Init calls run here, before LoadMap uses D.W for every menu text.
			MapResources.Init();
			D.Init();
			Types.Init();
		}
		#endregion

		/// <summary>
		/// Builds the whole view once; isLoaded is set only at the very end, so after a failed file
		/// load a later call builds everything again.
		/// </summary>
		public override void LoadMap() {
			if (isLoaded)
				return;
			timer = new DispatcherTimer();
			timer.Tick += AnimateTimer_Tick;

			// RenderSize is zero before the grid has been laid out, in which case an 800 by 800
			// area is used.
			MapWidth = Convert.ToInt32(ownerGrid.RenderSize.Width);
			MapHeight = Convert.ToInt32(ownerGrid.RenderSize.Height);

			if (MapWidth == 0)
				MapWidth = 800;
			if (MapHeight == 0)
				MapHeight = 800;
			CreateTextCounters();
			#region Инициализация Контролов
			#region Инициализация HScrollbar
			hScrollBar = new System.Windows.Forms.HScrollBar {
				Top = MapHeight - BorderWidth,
				Width = MapWidth - BorderWidth
			};
			hScrollBar.ValueChanged += hScrollBar_ValueChanged;
			hScrollBar.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			#endregion
			#region Инициализация VScrollbar
			vScrollBar = new System.Windows.Forms.VScrollBar {
				Top = 0,
				Left = MapWidth - BorderWidth,
				Height = MapHeight - BorderWidth
			};
			vScrollBar.ValueChanged += vScrollBar_ValueChanged;
			vScrollBar.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			#endregion
			#region Инициализация main control
			controlMain = new MyControl();
			controlMain.KeyDown += controlMain_KeyDown;
			controlMain.KeyUp += controlMain_KeyUp;
			controlMain.PreviewKeyDown += controlMain_PreviewKeyDown;
			controlMain.MouseWheel += controlMain_MouseWheel;
			#endregion
			#region Инициализация pictureBox
			pictureBox = new System.Windows.Forms.PictureBox {
				Width = MapWidth - BorderWidth,
				Height = MapHeight - BorderWidth
			};
			pictureBox.MouseDown += MouseDown;
			pictureBox.MouseUp += MouseUp;

			pictureBox.Paint += pictureBox1_Paint;
			pictureBox.LostFocus += pictureBox_LostFocus;
			pictureBox.MouseEnter += pictureBox_MouseEnter;
			pictureBox.MouseLeave += pictureBox_MouseLeave;
			pictureBox.MouseDoubleClick += pictureBox_MouseDoubleClick;

			// A hidden 1x1 control added to the panel alongside the picture box.
			toolTipControl = new System.Windows.Forms.Control {
				Height = 1,
				Width = 1,
				Visible = false
			};
			veldatixToolTip.AutomaticDelay = 100;
			veldatixToolTip.UseAnimation = false;
			#endregion
			#region Инициализация панели
			panelMain = new System.Windows.Forms.Panel();
			panelMain.Controls.Add(pictureBox);
			panelMain.Controls.Add(toolTipControl);
			panelMain.Width = MapWidth;
			panelMain.Height = MapHeight;
			panelMain.Controls.Add(controlMain);
			panelMain.Controls.Add(hScrollBar);
			panelMain.Controls.Add(vScrollBar);

			panelMain.SizeChanged += panelMain_Resize;
			#endregion
			System.Windows.Forms.Application.EnableVisualStyles();
			#endregion
			#region Обьединяем панель и грид
			windowsFormsHost = new WindowsFormsHost { Child = panelMain };
			ownerGrid.Children.Add(windowsFormsHost);
			#endregion
			#region Инициализация бутмапов и дополнительных объектов
			// All four bitmaps match the map size, and each Graphics object below draws onto one
			// of them for the life of the view.
			bitmapDetect = new Bitmap(MapWidth, MapHeight);
			bitmapRender = new Bitmap(MapWidth, MapHeight);
			bitmapMain = new Bitmap(MapWidth, MapHeight);
			bitmapTrackAnimate = new Bitmap(MapWidth, MapHeight);

			graphics = Graphics.FromImage(bitmapRender);
			graphicsMain = Graphics.FromImage(bitmapMain);
			graphicsDetect = Graphics.FromImage(bitmapDetect);
			graphicsTrackAnimate = Graphics.FromImage(bitmapTrackAnimate);
			#endregion
			#region Инициализация контекстного меню
			miFind.Text = D.W("Find");
			miLabels.Text = D.W("Labels");
			miView.Text = D.W("View");
			miRendering.Text = D.W("Rendering");
			miPlaceAddress.Text = D.W("PlaceAddress");

			miView0_0.Text = D.W("Show all");
			miView0_1.Text = D.W("Grid");
			miView0_2.Text = D.W("Scale");
			miView0_3.Text = D.W("Coordinates");
			miView0_4.Text = D.W("Detail level");
			miView0_10.Text = D.W("Hide all");

			// Initial check marks: grid, scale, coordinates and detail level start shown, as do
			// roads, buildings and labels, and Default is the chosen rendering mode.
			miView0_1.Checked = true;
			miView0_2.Checked = true;
			miView0_3.Checked = true;
			miView0_4.Checked = true;

			miView0_0.Click += miView_0_Click;
			miView0_1.Click += miView_1_Click;
			miView0_2.Click += miView_2_Click;
			miView0_3.Click += miView_3_Click;
			miView0_4.Click += miView_4_Click;
			miView0_10.Click += miView_10_Click;

			miView1_0.Text = D.W("Show all");
			miView1_1.Text = D.W("Roads");
			miView1_2.Text = D.W("Buildings");
			miView1_3.Text = D.W("Labels");
			miView1_10.Text = D.W("Hide all");

			miView1_1.Checked = true;
			miView1_2.Checked = true;
			miView1_3.Checked = true;

			miView1_0.Click += miView1_0_Click;
			miView1_1.Click += miView1_1_Click;
			miView1_2.Click += miView1_2_Click;
			miView1_3.Click += miView1_3_Click;
			miView1_10.Click += miView1_10_Click;

			miView2_0.Text = D.W("Antialias");
			miView2_1.Text = D.W("Default");
			miView2_2.Text = D.W("HighQuality");
			miView2_3.Text = D.W("HighSpeed");
			miView2_10.Text = D.W("None");

			miView2_1.Checked = true;

			miView2_0.Click += miView2_0_Click;
			miView2_1.Click += miView2_1_Click;
			miView2_2.Click += miView2_2_Click;
			miView2_3.Click += miView2_3_Click;
			miView2_10.Click += miView2_10_Click;

			miView2DetectChecked();

			miFind.Click += miFind_Click;
			miLabels.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { miView1_0, s1_1, miView1_1, miView1_2, miView1_3, s1_2, miView1_10 });
			miView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { miView0_0, s2, miView0_1, miView0_2, miView0_3, miView0_4, s3, miView0_10 });
			miRendering.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { miView2_0, miView2_1, miView2_2, miView2_3, miView2_10 });
			miPlaceAddress.Click += miPlaceAddress_Click;

			contextMenuSystem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { miFind, s0, miLabels, miView, s1, miRendering, s4, miPlaceAddress });

			#endregion
			#region Создание шкалы, грида,координат отображения
			// Any earlier helper is disposed before a new one replaces it, so a repeated LoadMap
			// does not leave the old ones undisposed.
			if (scaleGrid != null)
				scaleGrid.Dispose();
			scaleGrid = new ScaleGrid(this);

			if (mapGrid != null)
				mapGrid.Dispose();
			mapGrid = new MapGrid(this);

			if (coordinates != null)
				coordinates.Dispose();
			coordinates = new Coordinates(this);

			if (levelViewer != null)
				levelViewer.Dispose();
			levelViewer = new LevelViewer(this);
			#endregion
			// A result of -1 from LoadFromFile means failure: the host is removed, the handlers
			// attached above are detached, and a semi-transparent red message (alpha 120) is shown
			// in the grid instead of the map.
			if (LoadFromFile(fileName) == -1) {
				ownerGrid.Children.Clear();
				windowsFormsHost.Child = null;
				windowsFormsHost = null;
				controlMain.Controls.Clear();
				controlMain.KeyDown -= controlMain_KeyDown;
				controlMain.KeyUp -= controlMain_KeyUp;
				controlMain.MouseWheel -= controlMain_MouseWheel;
				pictureBox.MouseDown -= MouseDown;
				pictureBox.MouseUp -= MouseUp;

				pictureBox.Paint -= pictureBox1_Paint;
				pictureBox.LostFocus -= pictureBox_LostFocus;
				pictureBox.MouseEnter -= pictureBox_MouseEnter;
				pictureBox.MouseLeave -= pictureBox_MouseLeave;

				var t = new TextBlock { Text = D.W("MapCanNotLoad"), Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 255, 0, 0)), FontSize = 22, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
				ownerGrid.Children.Add(t);
				return;
			}

			// Mouse-move handling is attached only after a successful load, so it never runs
			// against an empty map.
			pictureBox.MouseMove += MouseMoveEventHandler;

			GC.Collect();

			PrepareRegions();
			// ready must be true before ApplyZoom, which otherwise returns before converting any
			// points.
			ready = true;
			ApplyZoom();
			ApplyOffset(true);

			// Rendering state is reset before the first Refresh.
			RenderType = 0;
			renderNumber = -1;
			Refresh();

			// The hidden freeze image is added to the grid after the host and stays invisible
			// until something changes its Visibility.
			freezeImage = new System.Windows.Controls.Image {
				Stretch = Stretch.None,
				Visibility = Visibility.Hidden
			};
			ownerGrid.Children.Add(freezeImage);
			controlMain.Focus();
			isLoaded = true;
		}

		#region Класс MapVector - Модификаторы управления
		private void controlMain_PreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e) {
			// The handler is copied to a local first so a handler removed between the check and
			// the call cannot cause a null call; this view, not the inner control, is passed as
			// sender.
			var eventHandler = OnPreviewKeyDown;
			if (eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Focus is swapped between the picture box and controlMain as the pointer leaves or
		/// enters, so controlMain, which carries the wheel and key handlers, has focus while the
		/// pointer is over the map.
		/// </summary>
		void pictureBox_MouseLeave(object sender, EventArgs e) {
			if (controlMain.Focused)
				pictureBox.Focus();
		}

		void pictureBox_MouseEnter(object sender, EventArgs e) {
			if (pictureBox.Focused)
				controlMain.Focus();
		}

		void controlMain_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e) {
			// Each wheel notch multiplies or divides zoom by ZoomFactor, so 1.0 becomes 1.3 and
			// then 1.69 going in; ApplyZoom then clamps the result to the allowed range.
			if (e.Delta > 0) {
				zoom *= ZoomFactor;
			} else {
				zoom /= ZoomFactor;
			}

			// Both scroll-update flags are cleared before the new zoom is applied; ApplyZoom runs
			// first so it clamps zoom and recomputes pixel points before ApplyOffset and Refresh.
			updateInVScrool = false;
			updateInHScrool = false;
			ApplyZoom();
			ApplyOffset(true);
			Refresh();
		}
		#endregion
	}
}
