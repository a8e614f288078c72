// Stand-in for Microsoft MapPoint's ActiveX control (MapPoint, AxMapPoint): MapPoint is a whole host program
// that can't be had here. Not the real control: only the members MapMapPoint and its POI, zone, route and object
// classes call. A map keeps a view (centre and altitude) and the control's size, so that GetLocation,
// XYToLocation and ObjectsFromPoint agree; pushpins, symbols and shapes are kept in lists; a click raises
// BeforeClick and, unless cancelled, selects the pushpin under it. It draws a background, its shapes and its pins:
// no geography.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MapPoint
{
	public enum GeoMapRegion { geoMapNorthAmerica = 1, geoMapEurope = 2 }

	public enum GeoDragBehavior { geoDragPan }

	public enum GeoBalloonState { geoDisplayNone, geoDisplayName, geoDisplayBalloon }

	public enum GeoMouseButtonConstants { geoLeftButton = 1, geoRightButton = 2 }

	public enum GeoAutoShapeType { geoShapeRectangle }

	public enum GeoZOrderCmd { geoBringForward = 2, geoSendBehindRoads = 5 }

	public class Location
	{
		private readonly Map map;
		private readonly double altitude;

		internal Location(Map map, double latitude, double longitude, double altitude)
		{
			this.map = map;
			Latitude = latitude;
			Longitude = longitude;
			this.altitude = altitude;
		}

		public double Latitude { get; private set; }
		public double Longitude { get; private set; }

		/// <summary>Centres the map's view on the location (at its altitude, when it has one).</summary>
		public void GoTo()
		{
			map.GoToLatLong(Latitude, Longitude, altitude);
		}
	}

	public class Symbol
	{
		private readonly Symbols symbols;

		internal Symbol(Symbols symbols, short id, Image image)
		{
			this.symbols = symbols;
			ID = id;
			Image = image;
		}

		public short ID { get; private set; }
		internal Image Image { get; private set; }

		public void Delete()
		{
			symbols.Remove(this);
		}
	}

	public class Symbols
	{
		private readonly List<Symbol> items = new List<Symbol>();
		private short nextId = 256;

		/// <summary>Adds a symbol from an image or icon file; throws when the file can't be read.</summary>
		public Symbol Add(string fileName)
		{
			var image = fileName.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? new Icon(fileName).ToBitmap() : Image.FromFile(fileName);
			var symbol = new Symbol(this, nextId++, image);
			items.Add(symbol);
			return symbol;
		}

		public Symbol ItemByID(short id)
		{
			return items.FirstOrDefault(s => s.ID == id);
		}

		internal void Remove(Symbol symbol)
		{
			items.Remove(symbol);
		}
	}

	public class Pushpin
	{
		private readonly Map map;

		internal Pushpin(Map map, Location location, string name)
		{
			this.map = map;
			Location = location;
			Name = name;
		}

		public short Symbol { get; set; }
		public string Name { get; set; }
		public string Note { get; set; }
		public GeoBalloonState BalloonState { get; set; }
		public Location Location { get; set; }

		public void Delete()
		{
			map.Pushpins.Remove(this);
			map.Changed();
		}
	}

	public class LineFormat
	{
		public LineFormat()
		{
			Visible = true;
			Weight = 1;
		}

		/// <summary>OLE colour (0x00BBGGRR).</summary>
		public int ForeColor { get; set; }
		public int Weight { get; set; }
		public bool Visible { get; set; }
	}

	public class FillFormat
	{
		public int ForeColor { get; set; }
		public bool Visible { get; set; }
	}

	public class Shape
	{
		private readonly Map map;

		internal Shape(Map map, Location[] vertices)
		{
			this.map = map;
			VertexList = vertices;
			Line = new LineFormat();
			Fill = new FillFormat();
		}

		internal Location[] VertexList { get; private set; }

		public string Name { get; set; }
		public LineFormat Line { get; private set; }
		public FillFormat Fill { get; private set; }

		/// <summary>An object[] of Location.</summary>
		public object Vertices
		{
			get { return VertexList.Cast<object>().ToArray(); }
		}

		public void Select()
		{
			map.Select(this);
		}

		public void Delete()
		{
			map.Shapes.Items.Remove(this);
			map.Changed();
		}

		public void ZOrder(GeoZOrderCmd command)
		{
			var items = map.Shapes.Items;
			items.Remove(this);
			// Only geoSendBehindRoads is told apart, putting the shape first so it is drawn under
			// the others. Any other command moves it to the top, whereas MapPoint's
			// geoBringForward moves a shape up one step.
			if (command == GeoZOrderCmd.geoSendBehindRoads)
				items.Insert(0, this);
			else
				items.Add(this);
			map.Changed();
		}
	}

	public class Shapes
	{
		private readonly Map map;

		internal Shapes(Map map)
		{
			this.map = map;
			Items = new List<Shape>();
		}

		internal List<Shape> Items { get; private set; }

		/// <summary>arrayOfLocations: a Location[].</summary>
		public Shape AddPolyline(object arrayOfLocations)
		{
			return Add(new Shape(map, ((IEnumerable)arrayOfLocations).Cast<Location>().ToArray()));
		}

		/// <summary>A rectangle of width by height miles around center.</summary>
		public Shape AddShape(GeoAutoShapeType type, Location center, double width, double height)
		{
			// Width and height are always read as miles, at 69 per degree, whereas MapPoint
			// measures them in the application's current units, which can be kilometres.
			var dLat = height / 2 / Map.MilesPerDegree;
			var dLon = width / 2 / (Map.MilesPerDegree * Math.Cos(center.Latitude * Math.PI / 180));
			return Add(new Shape(map, new[]
			{
				map.GetLocation(center.Latitude + dLat, center.Longitude - dLon), map.GetLocation(center.Latitude + dLat, center.Longitude + dLon),
				map.GetLocation(center.Latitude - dLat, center.Longitude + dLon), map.GetLocation(center.Latitude - dLat, center.Longitude - dLon)
			}));
		}

		private Shape Add(Shape shape)
		{
			Items.Add(shape);
			map.Changed();
			return shape;
		}
	}

	public class FindResults : IEnumerable
	{
		private readonly List<object> items;

		internal FindResults(IEnumerable<object> items)
		{
			this.items = items.ToList();
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class Map
	{
		internal const double MilesPerDegree = 69.0;
		private const int PinRadius = 10;
		private readonly Control control;
		private double centerLatitude, centerLongitude, altitude;

		internal Map(Control control, double latitude, double longitude, double altitude)
		{
			this.control = control;
			centerLatitude = latitude;
			centerLongitude = longitude;
			this.altitude = altitude;
			Symbols = new Symbols();
			Shapes = new Shapes(this);
			Pushpins = new List<Pushpin>();
		}

		internal List<Pushpin> Pushpins { get; private set; }
		internal event EventHandler<object> Selected;

		public GeoDragBehavior DragBehavior { get; set; }
		public bool Saved { get; set; }
		public Symbols Symbols { get; private set; }
		public Shapes Shapes { get; private set; }

		/// <summary>Degrees of latitude per pixel: the view's height shows altitude miles.</summary>
		private double DegreesPerPixel
		{
			get { return altitude / MilesPerDegree / Math.Max(control.Height, 1); }
		}

		private double LongitudeFactor
		{
			get { return Math.Cos(centerLatitude * Math.PI / 180); }
		}

		public Location GetLocation(double latitude, double longitude, double altitude = 0)
		{
			return new Location(this, latitude, longitude, altitude);
		}

		public Location XYToLocation(int x, int y)
		{
			return GetLocation(centerLatitude - (y - control.Height / 2.0) * DegreesPerPixel,
				centerLongitude + (x - control.Width / 2.0) * DegreesPerPixel / LongitudeFactor);
		}

		internal Point LocationToXY(Location location)
		{
			return new Point((int)Math.Round(control.Width / 2.0 + (location.Longitude - centerLongitude) * LongitudeFactor / DegreesPerPixel),
				(int)Math.Round(control.Height / 2.0 - (location.Latitude - centerLatitude) / DegreesPerPixel));
		}

		/// <summary>The pushpins drawn at (x, y), the topmost first.</summary>
		public FindResults ObjectsFromPoint(int x, int y)
		{
			// Only pushpins are hit-tested here, within a 10-pixel square around each one;
			// MapPoint's ObjectsFromPoint also returns shapes and places of the map itself.
			return new FindResults(Pushpins.AsEnumerable().Reverse().Where(p =>
			{
				var xy = LocationToXY(p.Location);
				return Math.Abs(xy.X - x) <= PinRadius && Math.Abs(xy.Y - y) <= PinRadius;
			}));
		}

		/// <summary>The centre of the locations' bounding box, with an altitude that shows them all.</summary>
		public Location Union(object arrayOfLocations)
		{
			var locations = ((IEnumerable)arrayOfLocations).Cast<Location>().ToList();
			double minLat = locations.Min(l => l.Latitude), maxLat = locations.Max(l => l.Latitude);
			double minLon = locations.Min(l => l.Longitude), maxLon = locations.Max(l => l.Longitude);
			var latitude = (minLat + maxLat) / 2;
			var heightMiles = (maxLat - minLat) * MilesPerDegree;
			var widthMiles = (maxLon - minLon) * MilesPerDegree * Math.Cos(latitude * Math.PI / 180) * Math.Max(control.Height, 1) / Math.Max(control.Width, 1);
			return GetLocation(latitude, (minLon + maxLon) / 2, Math.Max(Math.Max(heightMiles, widthMiles) * 1.2, 0.1));
		}

		/// <summary>Centres the view; an altitude of 0 keeps the current one.</summary>
		public void GoToLatLong(double latitude, double longitude, double altitude)
		{
			centerLatitude = latitude;
			centerLongitude = longitude;
			if (altitude > 0)
				this.altitude = altitude;
			Changed();
		}

		public Pushpin AddPushpin(Location location, string name)
		{
			var pushpin = new Pushpin(this, location, name);
			Pushpins.Add(pushpin);
			Changed();
			return pushpin;
		}

		internal void Select(object selection)
		{
			if (Selected != null)
				Selected(this, selection);
		}

		internal void Changed()
		{
			control.Invalidate();
		}

		internal void Pan(int dx, int dy)
		{
			centerLatitude += dy * DegreesPerPixel;
			centerLongitude -= dx * DegreesPerPixel / LongitudeFactor;
			Changed();
		}

		internal void Paint(Graphics graphics)
		{
			foreach (var shape in Shapes.Items)
			{
				var points = shape.VertexList.Select(LocationToXY).ToArray();
				if (points.Length < 2)
					continue;
				if (shape.Fill.Visible)
					using (var brush = new SolidBrush(Color.FromArgb(96, ColorTranslator.FromOle(shape.Fill.ForeColor))))
						graphics.FillPolygon(brush, points);
				if (shape.Line.Visible)
					using (var pen = new Pen(ColorTranslator.FromOle(shape.Line.ForeColor), shape.Line.Weight))
						graphics.DrawLines(pen, points);
			}
			foreach (var pushpin in Pushpins)
			{
				var xy = LocationToXY(pushpin.Location);
				var symbol = Symbols.ItemByID(pushpin.Symbol);
				if (symbol != null)
					graphics.DrawImage(symbol.Image, xy.X - PinRadius, xy.Y - PinRadius, 2 * PinRadius, 2 * PinRadius);
				else
					graphics.FillEllipse(Brushes.RoyalBlue, xy.X - PinRadius / 2, xy.Y - PinRadius / 2, PinRadius, PinRadius);
				if (pushpin.BalloonState != GeoBalloonState.geoDisplayNone)
					graphics.DrawString(pushpin.BalloonState == GeoBalloonState.geoDisplayName ? pushpin.Name : pushpin.Name + "\n" + pushpin.Note,
						SystemFonts.DefaultFont, Brushes.Black, xy.X + PinRadius, xy.Y - PinRadius);
			}
		}
	}
}

namespace AxMapPoint
{
	using MapPoint;

	public class _IMappointCtrlEvents_BeforeClickEvent
	{
		public int button;
		public int x;
		public int y;
		public bool cancel;
	}

	public class _IMappointCtrlEvents_BeforeDblClickEvent
	{
		public bool cancel;
	}

	public class _IMappointCtrlEvents_MouseMoveEvent
	{
		public int x;
		public int y;
	}

	public class _IMappointCtrlEvents_SelectionChangeEvent
	{
		public object pNewSelection;
	}

	public delegate void _IMappointCtrlEvents_BeforeClickEventHandler(object sender, _IMappointCtrlEvents_BeforeClickEvent e);
	public delegate void _IMappointCtrlEvents_BeforeDblClickEventHandler(object sender, _IMappointCtrlEvents_BeforeDblClickEvent e);
	public delegate void _IMappointCtrlEvents_MouseMoveEventHandler(object sender, _IMappointCtrlEvents_MouseMoveEvent e);
	public delegate void _IMappointCtrlEvents_SelectionChangeEventHandler(object sender, _IMappointCtrlEvents_SelectionChangeEvent e);

	public class AxMappointControl : Control, ISupportInitialize
	{
		private Point? dragFrom;

		public AxMappointControl()
		{
			DoubleBuffered = true;
		}

		public Map ActiveMap { get; private set; }

		public event _IMappointCtrlEvents_BeforeClickEventHandler BeforeClick;
		public event _IMappointCtrlEvents_BeforeDblClickEventHandler BeforeDblClick;
		public event _IMappointCtrlEvents_MouseMoveEventHandler MouseMoveEvent;
		public event _IMappointCtrlEvents_SelectionChangeEventHandler SelectionChange;

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		/// <summary>template: the GeoMapRegion of the new map.</summary>
		public Map NewMap(object template)
		{
			return SetMap((GeoMapRegion)template == GeoMapRegion.geoMapEurope ? new Map(this, 50, 10, 2000) : new Map(this, 40, -100, 3000));
		}

		/// <summary>Opens a map file; throws when it doesn't exist.</summary>
		public Map OpenMap(string fileName)
		{
			if (!File.Exists(fileName))
				throw new FileNotFoundException("The map file was not found", fileName);
			// The file's content is ignored: every opened map starts empty at latitude 0,
			// longitude 0 and 5000 miles altitude, whereas MapPoint restores the saved map with
			// its pushpins and shapes.
			return SetMap(new Map(this, 0, 0, 5000));
		}

		public void CloseMap()
		{
			SetMap(null);
		}

		private Map SetMap(Map map)
		{
			ActiveMap = map;
			if (map != null)
				map.Selected += (s, selection) =>
				{
					if (SelectionChange != null)
						SelectionChange(this, new _IMappointCtrlEvents_SelectionChangeEvent { pNewSelection = selection });
				};
			Invalidate();
			return map;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Color.FromArgb(230, 238, 245));
			if (ActiveMap != null)
				ActiveMap.Paint(e.Graphics);
			base.OnPaint(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (ActiveMap != null)
			{
				var args = new _IMappointCtrlEvents_BeforeClickEvent
				{
					button = (int)(e.Button == MouseButtons.Right ? GeoMouseButtonConstants.geoRightButton : GeoMouseButtonConstants.geoLeftButton),
					x = e.X,
					y = e.Y
				};
				if (BeforeClick != null)
					BeforeClick(this, args);
				if (!args.cancel)
				{
					ActiveMap.Select(ActiveMap.ObjectsFromPoint(e.X, e.Y).Cast<object>().FirstOrDefault());
					if (e.Button == MouseButtons.Left && ActiveMap.DragBehavior == GeoDragBehavior.geoDragPan)
						dragFrom = e.Location;
				}
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (MouseMoveEvent != null)
				MouseMoveEvent(this, new _IMappointCtrlEvents_MouseMoveEvent { x = e.X, y = e.Y });
			if (dragFrom.HasValue && ActiveMap != null)
			{
				ActiveMap.Pan(e.X - dragFrom.Value.X, e.Y - dragFrom.Value.Y);
				dragFrom = e.Location;
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			dragFrom = null;
			base.OnMouseUp(e);
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			var args = new _IMappointCtrlEvents_BeforeDblClickEvent();
			if (BeforeDblClick != null)
				BeforeDblClick(this, args);
			if (!args.cancel && ActiveMap != null)
			{
				var location = ActiveMap.XYToLocation(e.X, e.Y);
				ActiveMap.GoToLatLong(location.Latitude, location.Longitude, 0);
			}
			base.OnMouseDoubleClick(e);
		}
	}
}
