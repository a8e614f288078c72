using System;
using System.Windows;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MapViewer
{
	/// <summary>
	/// Расширяет класс MapRouteInfo, для TatukGIS
	/// </summary>
	public class MapTatukRouteInfo
	{
		/// <summary>
		/// Информация маршрута
		/// </summary>
		public MapRouteInfo MapRouteInfo { get; private set; }

		/// <summary>
		/// Перо для полилинии
		/// </summary>
		public Pen Pen;

		/// <summary>
		/// Кисть для ключевых точек
		/// </summary>
		public SolidBrush KeyPointBrush;

        /// <summary>
        /// Все точки полилинии
        /// </summary>
        public System.Drawing.Point[] Points;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="mapRouteInfo">Информация маршрута</param>
		public MapTatukRouteInfo(MapRouteInfo mapRouteInfo)
		{
			MapRouteInfo = mapRouteInfo;

			var colorVar = Color.FromArgb(int.Parse("AA" + mapRouteInfo.Color.Substring(3),
						 NumberStyles.HexNumber));

			Pen = new Pen(colorVar, 8)
			{
				StartCap = LineCap.Round,
				EndCap = LineCap.Round,
				LineJoin = LineJoin.Round
			};

            KeyPointBrush = new SolidBrush(colorVar);
		}

		/// <summary>
		/// Задать новый цвет
		/// </summary>
		/// <param name="strColor">Строка, вида "#000000" или "Black"</param>
		public void SetColor(String strColor)
		{
			MapRouteInfo.SetColor(strColor);

			var colorVar = Color.FromArgb(int.Parse("AA" + MapRouteInfo.Color.Substring(3),
						 NumberStyles.HexNumber));

			Pen.Color = colorVar;
			KeyPointBrush.Color = colorVar;
		}

		/// <summary>
		/// Сделать копию
		/// </summary>
		public MapTatukRouteInfo Copy()
		{
			var mapRouteInfo = new MapRouteInfo(MapRouteInfo.RouteId, MapRouteInfo.Name, MapRouteInfo.Color, 
				MapRouteInfo.Radius, MapRouteInfo.IsShow, "");
			for (int i = 0; i < MapRouteInfo.Points.Count; i++)
				mapRouteInfo.Points.Add(new RoutePoint(MapRouteInfo.Points[i].Latitude, 
					MapRouteInfo.Points[i].Longitude, MapRouteInfo.Points[i].Name, MapRouteInfo.Points[i].IsKeyPoint));

            var res = new MapTatukRouteInfo(mapRouteInfo);

            res.Points = new System.Drawing.Point[Points.Length];
            for (int i = 0; i < Points.Length; i++)
                res.Points[i] = Points[i];

            return res;
		}
	}
}
