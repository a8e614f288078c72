// Stand-in for the TatukGIS Developer Kernel (TatukGIS.NDK, TatukGIS.NDK.WinForms), which can't be had here.
// Not the real SDK: only the members MapTatuk and VeldatixTatukObject call. The viewer keeps its layers, an extent,
// a centre and a zoom, converts screen and map points both ways with them, pans on a left drag in Drag mode and
// paints a background, raising BeforePaint, then each vector layer's PaintShape for its visible shapes and its PaintLayer.
// Layers read their file's extent where they can (the bounds of a .osm file); no real projection beyond WGS84 and
// Web Mercator, no tile download, no database.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace TatukGIS.NDK
{
	public struct TGIS_Point
	{
		public double X;
		public double Y;

		public TGIS_Point(double x, double y)
		{
			X = x;
			Y = y;
		}
	}

	public struct TGIS_Extent
	{
		public double XMin;
		public double XMax;
		public double YMin;
		public double YMax;

		public TGIS_Extent(double xMin, double yMin, double xMax, double yMax)
		{
			XMin = xMin;
			YMin = yMin;
			XMax = xMax;
			YMax = yMax;
		}

		internal bool IsEmpty
		{
			get { return XMax <= XMin || YMax <= YMin; }
		}
	}

	public enum TGIS_ShapeType { Point }

	public enum TGIS_Lock { TGIS_LockProject }

	public enum TGIS_ViewerMode { Drag, Select }

	/// <summary>Geographic WGS84: map units are degrees; ToWGS/FromWGS work in radians.</summary>
	public class TGIS_CSCoordinateSystem
	{
		public virtual string WKT
		{
			get { return "WGS_84"; }
		}

		public virtual TGIS_Point ToWGS(TGIS_Point point)
		{
			return new TGIS_Point(point.X * Math.PI / 180, point.Y * Math.PI / 180);
		}

		public virtual TGIS_Point FromWGS(TGIS_Point point)
		{
			return new TGIS_Point(point.X * 180 / Math.PI, point.Y * 180 / Math.PI);
		}
	}

	public class TGIS_CSUnknownCoordinateSystem : TGIS_CSCoordinateSystem
	{
		public override string WKT
		{
			get { return "UNKNOWN"; }
		}
	}

	/// <summary>Spherical Web Mercator (metres), the system of web tiles.</summary>
	internal class TGIS_CSWebMercator : TGIS_CSCoordinateSystem
	{
		internal const double Radius = 6378137;

		public override string WKT
		{
			get { return "WGS_84_Pseudo_Mercator"; }
		}

		public override TGIS_Point ToWGS(TGIS_Point point)
		{
			return new TGIS_Point(point.X / Radius, 2 * Math.Atan(Math.Exp(point.Y / Radius)) - Math.PI / 2);
		}

		public override TGIS_Point FromWGS(TGIS_Point point)
		{
			return new TGIS_Point(point.X * Radius, Radius * Math.Log(Math.Tan(Math.PI / 4 + point.Y / 2)));
		}
	}

	public class TGIS_ParamsArea
	{
		public int SmartSize;
	}

	public class TGIS_ParamsMarker
	{
		public int Size;
	}

	public class TGIS_Params
	{
		public TGIS_ParamsArea Area = new TGIS_ParamsArea();
		public TGIS_ParamsMarker Marker = new TGIS_ParamsMarker();
		public double MinScale;
	}

	public class TGIS_Shape
	{
		private TGIS_Point position;

		internal TGIS_Shape(TGIS_ShapeType shapeType)
		{
			ShapeType = shapeType;
			Params = new TGIS_Params();
		}

		public object TagPointer;
		public bool IsHidden;
		public TGIS_ShapeType ShapeType { get; private set; }
		public TGIS_Params Params { get; private set; }

		public void SetPosition(TGIS_Point point)
		{
			position = point;
		}

		public TGIS_Point GetFirstPoint()
		{
			return position;
		}

		public void Lock(TGIS_Lock level)
		{
		}

		public void Unlock()
		{
		}
	}

	public abstract class TGIS_LayerAbstract
	{
		protected TGIS_LayerAbstract()
		{
			CS = new TGIS_CSUnknownCoordinateSystem();
		}

		public virtual string Path { get; set; }
		public string Name;
		public bool IncrementalPaint;
		public bool CachedPaint;
		public bool LabelsOnTop;
		public TGIS_CSCoordinateSystem CS;
		public TGIS_Extent Extent;
	}

	public class TGIS_PaintLayerEventArgs : EventArgs
	{
		public TGIS_PaintLayerEventArgs(Graphics graphics)
		{
			Graphics = graphics;
		}

		public Graphics Graphics { get; private set; }
	}

	public class TGIS_PaintShapeEventArgs : EventArgs
	{
		public TGIS_PaintShapeEventArgs(TGIS_Shape shape, Graphics graphics)
		{
			Shape = shape;
			Graphics = graphics;
		}

		public TGIS_Shape Shape { get; private set; }
		public Graphics Graphics { get; private set; }
	}

	public class TGIS_LayerVector : TGIS_LayerAbstract
	{
		public TGIS_LayerVector()
		{
			Items = new List<TGIS_Shape>();
			Params = new TGIS_Params();
		}

		public List<TGIS_Shape> Items { get; private set; }
		public TGIS_Params Params { get; private set; }

		public event EventHandler<TGIS_PaintLayerEventArgs> PaintLayer;
		public event EventHandler<TGIS_PaintShapeEventArgs> PaintShape;

		public TGIS_Shape CreateShape(TGIS_ShapeType shapeType)
		{
			var shape = new TGIS_Shape(shapeType);
			Items.Add(shape);
			return shape;
		}

		internal void Paint(Graphics graphics)
		{
			if (PaintShape != null)
				foreach (var shape in Items.Where(s => !s.IsHidden).ToList())
					PaintShape(this, new TGIS_PaintShapeEventArgs(shape, graphics));
			if (PaintLayer != null)
				PaintLayer(this, new TGIS_PaintLayerEventArgs(graphics));
		}
	}

	/// <summary>MapInfo .tab layer: the stand-in doesn't read MapInfo files, so its extent stays as given.</summary>
	public class TGIS_LayerTAB : TGIS_LayerVector
	{
	}

	/// <summary>OpenStreetMap .osm file: its extent is the file's &lt;bounds&gt;, or the extent of its nodes.</summary>
	public class TGIS_LayerOSM : TGIS_LayerVector
	{
		public override string Path
		{
			get { return base.Path; }
			set
			{
				base.Path = value;
				CS = new TGIS_CSCoordinateSystem();
				var doc = new XmlDocument { XmlResolver = null };
				doc.Load(value);
				var bounds = doc.SelectSingleNode("/osm/bounds");
				var nodes = doc.SelectNodes("/osm/node").Cast<XmlElement>().ToList();
				Func<XmlNode, string, double> read = (node, name) => double.Parse(node.Attributes[name].Value, CultureInfo.InvariantCulture);
				if (bounds != null)
					Extent = new TGIS_Extent(read(bounds, "minlon"), read(bounds, "minlat"), read(bounds, "maxlon"), read(bounds, "maxlat"));
				else if (nodes.Count > 0)
					Extent = new TGIS_Extent(nodes.Min(n => read(n, "lon")), nodes.Min(n => read(n, "lat")), nodes.Max(n => read(n, "lon")), nodes.Max(n => read(n, "lat")));
			}
		}
	}

	/// <summary>Web tiles (Path is the layer's configuration text); the stand-in downloads no tiles.</summary>
	public class TGIS_LayerWebTiles : TGIS_LayerAbstract
	{
		public TGIS_LayerWebTiles()
		{
			CS = new TGIS_CSWebMercator();
			var world = Math.PI * TGIS_CSWebMercator.Radius;
			Extent = new TGIS_Extent(-world, -world, world, world);
		}
	}

	/// <summary>PixelStore in a database (Path is its configuration); the stand-in has no database to open.</summary>
	public class TGIS_LayerPixelStoreAdoNet2 : TGIS_LayerAbstract
	{
	}
}

namespace TatukGIS.NDK.WinForms
{
	public class TGIS_ViewerWnd : Control
	{
		private readonly List<TGIS_LayerAbstract> layers = new List<TGIS_LayerAbstract>();
		private TGIS_CSCoordinateSystem cs = new TGIS_CSUnknownCoordinateSystem();
		private double zoom = 1;
		private int lockCount;
		private System.Drawing.Point? dragFrom;

		public TGIS_ViewerWnd()
		{
			DoubleBuffered = true;
			Mode = TGIS_ViewerMode.Drag;
			CursorForDrag = Cursors.Hand;
		}

		public int MinZoomSize;
		public bool CachedPaint;
		public bool IncrementalPaint;
		public TGIS_ViewerMode Mode;
		public Cursor CursorForSelect { get; set; }
		public Cursor CursorForDrag { get; private set; }

		public event PaintEventHandler BeforePaint;
		public event EventHandler ZoomChange;

		public IEnumerable<TGIS_LayerAbstract> Items
		{
			get { return layers; }
		}

		public bool IsEmpty
		{
			get { return layers.Count == 0; }
		}

		public TGIS_CSCoordinateSystem CS
		{
			get { return cs; }
		}

		/// <summary>The extent of all layers.</summary>
		public TGIS_Extent Extent
		{
			get
			{
				var extents = layers.Select(l => l.Extent).Where(e => !e.IsEmpty).ToList();
				if (extents.Count == 0)
					return new TGIS_Extent();
				return new TGIS_Extent(extents.Min(e => e.XMin), extents.Min(e => e.YMin), extents.Max(e => e.XMax), extents.Max(e => e.YMax));
			}
		}

		public TGIS_Point Center { get; set; }

		public TGIS_Point CenterPtg
		{
			set { Center = value; }
		}

		/// <summary>Pixels per map unit.</summary>
		public double Zoom
		{
			get { return zoom; }
			set
			{
				if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value) || value == zoom)
					return;
				zoom = value;
				if (ZoomChange != null)
					ZoomChange(this, EventArgs.Empty);
				Repaint();
			}
		}

		/// <summary>Opens a .ttkgp project: an INI text whose "Path=" lines name its layers' files, relative to the project.</summary>
		public void Open(string path)
		{
			var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
			foreach (var line in File.ReadAllLines(path).Where(l => l.StartsWith("Path=", StringComparison.OrdinalIgnoreCase)))
			{
				var file = System.IO.Path.Combine(folder, line.Substring(5).Trim());
				Add(file.EndsWith(".osm", StringComparison.OrdinalIgnoreCase) ? new TGIS_LayerOSM { Path = file } : new TGIS_LayerVector { Path = file });
			}
		}

		public void Add(TGIS_LayerAbstract layer)
		{
			if (layer is TGIS_LayerPixelStoreAdoNet2)
				throw new InvalidOperationException("The PixelStore database can't be opened: " + layer.Path);
			layers.Add(layer);
			if (cs is TGIS_CSUnknownCoordinateSystem && !(layer.CS is TGIS_CSUnknownCoordinateSystem))
				cs = layer.CS;
		}

		public TGIS_Point ScreenToMap(System.Drawing.Point point)
		{
			return new TGIS_Point(Center.X + (point.X - Width / 2.0) / zoom, Center.Y - (point.Y - Height / 2.0) / zoom);
		}

		public System.Drawing.Point MapToScreen(TGIS_Point point)
		{
			return new System.Drawing.Point((int)Math.Round(Width / 2.0 + (point.X - Center.X) * zoom),
				(int)Math.Round(Height / 2.0 - (point.Y - Center.Y) * zoom));
		}

		/// <summary>Zooms by factor (greater than 1 zooms in) keeping the map point under (x, y) in place.</summary>
		public void ZoomBy(double factor, int x, int y)
		{
			var fixedPoint = ScreenToMap(new System.Drawing.Point(x, y));
			Lock();
			Zoom = zoom * factor;
			Center = new TGIS_Point(fixedPoint.X - (x - Width / 2.0) / zoom, fixedPoint.Y + (y - Height / 2.0) / zoom);
			Unlock();
		}

		public void FullExtent()
		{
			var extent = Extent;
			Center = new TGIS_Point((extent.XMin + extent.XMax) / 2, (extent.YMin + extent.YMax) / 2);
			if (!extent.IsEmpty && Width > 0 && Height > 0)
				Zoom = Math.Min(Width / (extent.XMax - extent.XMin), Height / (extent.YMax - extent.YMin));
			Repaint();
		}

		public void Lock()
		{
			lockCount++;
		}

		public void Unlock()
		{
			if (lockCount > 0)
				lockCount--;
			Repaint();
		}

		private void Repaint()
		{
			if (lockCount == 0)
				Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Color.FromArgb(242, 239, 233));
			if (BeforePaint != null)
				BeforePaint(this, e);
			foreach (var layer in layers.OfType<TGIS_LayerVector>().ToList())
				layer.Paint(e.Graphics);
			base.OnPaint(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (Mode == TGIS_ViewerMode.Drag && e.Button == MouseButtons.Left)
				dragFrom = e.Location;
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (dragFrom.HasValue && Mode == TGIS_ViewerMode.Drag)
			{
				Center = new TGIS_Point(Center.X - (e.X - dragFrom.Value.X) / zoom, Center.Y + (e.Y - dragFrom.Value.Y) / zoom);
				dragFrom = e.Location;
				Repaint();
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			dragFrom = null;
			base.OnMouseUp(e);
		}
	}
}
