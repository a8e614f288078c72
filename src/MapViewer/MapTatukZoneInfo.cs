using System;
using System.Windows;
using System.Globalization;
using System.Drawing;

namespace MapViewer
{
	/// <summary>
	/// Расширяет класс MapZoneInfo, для TatukGIS
	/// </summary>
	public class MapTatukZoneInfo
	{
		/// <summary>
		/// Информация зоны
		/// </summary>
		public MapZoneInfo MapZoneInfo { get; private set; }

		/// <summary>
		/// Кисть для заливки внутренности полигона
		/// </summary>
		public SolidBrush Brush;

		/// <summary>
		/// Все точки полигона
		/// </summary>
		public System.Drawing.Point[] Points;


		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="mapZoneInfo">Информация зоны</param>
		public MapTatukZoneInfo(MapZoneInfo mapZoneInfo)
		{
			MapZoneInfo = mapZoneInfo;

			// Drops the first three characters of the stored color and puts alpha 0x60 in front:
			// "#FF112233" becomes 0x60112233, a fill at about 38% opacity. A shorter or non-hex
			// string throws here.
			int colorVar = int.Parse("60" + mapZoneInfo.Color.Substring(3),
						 NumberStyles.HexNumber);

			Brush = new SolidBrush(Color.FromArgb(colorVar));
		}

		/// <summary>
		/// Задать новый цвет
		/// </summary>
		/// <param name="color">Строка, вида "#000000" или "Black"</param>
		public void SetColor(String color)
		{
			MapZoneInfo.SetColor(color);
			int colorVar = int.Parse("60" + MapZoneInfo.Color.Substring(3),
						 NumberStyles.HexNumber);

			// The old brush holds a GDI+ handle, so it is released before being replaced.
			Brush.Dispose();
			Brush = new SolidBrush(Color.FromArgb(colorVar));
		}

		/// <summary>
		/// Сделать копию
		/// </summary>
		public MapTatukZoneInfo Copy()
		{
			MapZoneInfo mapZoneInfo = new MapZoneInfo(MapZoneInfo.ZoneId, MapZoneInfo.Caption, MapZoneInfo.Color, MapZoneInfo.IsShow, "");
			for (int i = 0; i < MapZoneInfo.Points.Count; i++)
				mapZoneInfo.Points.Add(new System.Windows.Point(MapZoneInfo.Points[i].X, MapZoneInfo.Points[i].Y));

			var res = new MapTatukZoneInfo(mapZoneInfo);
			// System.Drawing.Point is a struct, so this element copy gives the clone its own
			// array; Points must not be null here.
			res.Points = new System.Drawing.Point[Points.Length];
			for (int i = 0; i < Points.Length; i++)
				res.Points[i] = Points[i];

			return res;
		}
	}
}
