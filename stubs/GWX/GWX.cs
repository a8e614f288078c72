// Stand-in for Ingit's GWX ActiveX map control (GWXLib, AxGWXLib), which can't be had here.
// Not the real control: only the members MapIngit calls. GWX checks for a HASP licence key; this stand-in has
// no key, so AddMap always answers HASP_DRIVER_ERROR, as the real control does on a machine without the key.
// The rest is plain: a view with a centre and a scale (Geo2Dev and Dev2Geo are exact inverses of each other),
// mouse, keyboard and paint events raised from the WinForms control, a drag pans unless the handler set bHandled.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GWXLib
{
	public enum GWX_Errors { OK = 0, SMC_FILE_ERROR, HASPLIB_LOAD_ERROR, HASP_DRIVER_ERROR, UNLICENSED_FEATURE }

	public enum tagGWX_MouseAction { GWX_LD, GWX_RD, GWX_LU, GWX_RU, GWX_MOVE, GWX_LDBL }

	public enum GWX_KeyboardAction { GWX_KEYDOWN, GWX_KEYUP }

	public enum GWX_MouseType { GWX_MBTNU }

	public enum tagGWX_MapType { }
}

namespace AxGWXLib
{
	using GWXLib;

	public class _IGWControlEvents_MouseActionEvent
	{
		public tagGWX_MouseAction action;
		public int x;
		public int y;
		public int bHandled;
	}

	public class _IGWControlEvents_KeyboardActionEvent
	{
		public GWX_KeyboardAction action;
		public int keyCode;
	}

	public class _IGWControlEvents_SelfDrawEvent
	{
		public int hDC;
	}

	public delegate void _IGWControlEvents_MouseActionEventHandler(object sender, _IGWControlEvents_MouseActionEvent e);
	public delegate void _IGWControlEvents_KeyboardActionEventHandler(object sender, _IGWControlEvents_KeyboardActionEvent e);
	public delegate void _IGWControlEvents_SelfDrawEventHandler(object sender, _IGWControlEvents_SelfDrawEvent e);

	public class AxGWControl : Control, ISupportInitialize
	{
		private const double MetresPerDegree = 111320;
		private const double MetresPerPixelAtScale1 = 0.0254 / 96;
		private readonly double[] mapBounds = new double[4];
		private double centerLat, centerLon;
		private System.Drawing.Point? dragFrom;

		public AxGWControl()
		{
			CurScale = 100000;
		}

		public event _IGWControlEvents_MouseActionEventHandler MouseAction;
		public event _IGWControlEvents_KeyboardActionEventHandler KeyboardAction;
		public event _IGWControlEvents_SelfDrawEventHandler SelfDraw;

		/// <summary>Scale denominator.</summary>
		public double CurScale { get; set; }
		public int SmoothZooming { get; set; }
		public GWX_MouseType mouseRightType { get; set; }
		public int PopupTools { get; set; }

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		/// <summary>Loads a map: the licence key is checked first, and there is none.</summary>
		public GWX_Errors AddMap(string mapName, string lookupName)
		{
			return GWX_Errors.HASP_DRIVER_ERROR;
		}

		/// <summary>bounds: a boxed double[4] {West, North, East, South} of the map.</summary>
		public void getMapInfo(ref tagGWX_MapType mapType, ref int major, ref object bounds, ref object scaleBar)
		{
			bounds = mapBounds.Clone();
		}

		public void Overview()
		{
			centerLon = (mapBounds[0] + mapBounds[2]) / 2;
			centerLat = (mapBounds[1] + mapBounds[3]) / 2;
			var metres = Math.Max((mapBounds[2] - mapBounds[0]) * MetresPerDegree * Math.Cos(centerLat * Math.PI / 180), (mapBounds[1] - mapBounds[3]) * MetresPerDegree);
			if (metres > 0 && Width > 0)
				CurScale = metres / Math.Min(Width, Math.Max(Height, 1)) / MetresPerPixelAtScale1;
			Invalidate();
		}

		private double MetresPerPixel
		{
			get { return CurScale * MetresPerPixelAtScale1; }
		}

		public void Geo2Dev(double lat, double lon, ref int x, ref int y)
		{
			x = (int)Math.Round(Width / 2.0 + (lon - centerLon) * MetresPerDegree * Math.Cos(centerLat * Math.PI / 180) / MetresPerPixel);
			y = (int)Math.Round(Height / 2.0 - (lat - centerLat) * MetresPerDegree / MetresPerPixel);
		}

		public void Dev2Geo(int x, int y, out double lat, out double lon)
		{
			lon = centerLon + (x - Width / 2.0) * MetresPerPixel / (MetresPerDegree * Math.Cos(centerLat * Math.PI / 180));
			lat = centerLat - (y - Height / 2.0) * MetresPerPixel / MetresPerDegree;
		}

		public void SetGeoCenter(double lat, double lon)
		{
			centerLat = lat;
			centerLon = lon;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(System.Drawing.Color.White);
			if (SelfDraw != null)
			{
				var hdc = e.Graphics.GetHdc();
				try
				{
					SelfDraw(this, new _IGWControlEvents_SelfDrawEvent { hDC = (int)hdc.ToInt64() });
				}
				finally
				{
					e.Graphics.ReleaseHdc(hdc);
				}
			}
			base.OnPaint(e);
		}

		private bool RaiseMouse(tagGWX_MouseAction action, MouseEventArgs e)
		{
			var args = new _IGWControlEvents_MouseActionEvent { action = action, x = e.X, y = e.Y };
			if (MouseAction != null)
				MouseAction(this, args);
			return args.bHandled == 0;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			var left = e.Button == MouseButtons.Left;
			if (RaiseMouse(left ? tagGWX_MouseAction.GWX_LD : tagGWX_MouseAction.GWX_RD, e) && left)
				dragFrom = e.Location;
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (RaiseMouse(tagGWX_MouseAction.GWX_MOVE, e) && dragFrom.HasValue)
			{
				double lat, lon;
				Dev2Geo(Width / 2 - (e.X - dragFrom.Value.X), Height / 2 - (e.Y - dragFrom.Value.Y), out lat, out lon);
				dragFrom = e.Location;
				SetGeoCenter(lat, lon);
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			dragFrom = null;
			RaiseMouse(e.Button == MouseButtons.Left ? tagGWX_MouseAction.GWX_LU : tagGWX_MouseAction.GWX_RU, e);
			base.OnMouseUp(e);
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			RaiseMouse(tagGWX_MouseAction.GWX_LDBL, e);
			base.OnMouseDoubleClick(e);
		}

		private void RaiseKey(GWX_KeyboardAction action, KeyEventArgs e)
		{
			if (KeyboardAction != null)
				KeyboardAction(this, new _IGWControlEvents_KeyboardActionEvent { action = action, keyCode = e.KeyValue });
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			RaiseKey(GWX_KeyboardAction.GWX_KEYDOWN, e);
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			RaiseKey(GWX_KeyboardAction.GWX_KEYUP, e);
			base.OnKeyUp(e);
		}
	}
}
