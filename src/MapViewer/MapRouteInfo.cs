using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace MapViewer
{
	/// <summary>
	/// Маршрут для отображения на карте
	/// </summary>
	public class MapRouteInfo
	{
		/// <summary>
		/// ID маршрута
		/// </summary>
		public int RouteId { get; private set; }

		/// <summary>
		/// Имя маршрута
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Цвет маршрута
		/// </summary>
		public string Color { get; private set; }

		public int Radius { get; private set; }

		/// <summary>
		/// Отображать ли маршрут
		/// </summary>
		public bool IsShow { get; private set; }

		/// <summary>
		/// Ключевые точки, составляющие маршрут
		/// </summary>
		public List<RoutePoint> Points { get; private set; }

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="routeId">ID маршрута</param>
		/// <param name="name">Название маршрута</param>
		/// <param name="color">Цвет маршрута</param>
		/// <param name="radius">Радиус</param>
		/// <param name="isShow">Отображать</param>
		/// <param name="points">Координаты маршрута</param>
		public MapRouteInfo(int routeId, string name, string color, int radius, bool isShow, string points)
		{
			RouteId = routeId;
			Name = name;
			Color = color;
			Radius = radius;
			IsShow = isShow;

			EnvokeCoordinates(points);
		}

		/// <summary>
		/// Преобразование координат из XML
		/// </summary>
		/// <param name="str">Ломанная линия, содержит координаты вершин</param>
		public void EnvokeCoordinates(String str)
		{
			Points = new List<RoutePoint>();
			if (String.IsNullOrEmpty(str)) return;

			var xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;

			try
			{
				xmlDoc.LoadXml(str);
			}
			catch
			{
				return;
			}

			if (xmlDoc.DocumentElement != null)
				foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
					try
					{
						var lat = double.Parse(node.Attributes["Lat"].Value, CultureInfo.InvariantCulture);
						var lon = double.Parse(node.Attributes["Lon"].Value, CultureInfo.InvariantCulture);
						Points.Add(new RoutePoint(lat, lon, node.Attributes["Name"].Value,
							node.Attributes["KeyPoint"].Value == "True"));
					}
					catch
					{
					}
		}

		/// <summary>
		/// Задать Visible
		/// </summary>
		/// <param name="isShow">Видимый или нет</param>
		public void SetShow(bool isShow)
		{
			IsShow = isShow;
		}

		/// <summary>
		/// Задать новый цвет
		/// </summary>
		/// <param name="color">Строка, вида "#000000" или "Black"</param>
		public void SetColor(String color)
		{
			Color = color;
		}

		/// <summary>
		/// Сделать копию
		/// </summary>
		public MapRouteInfo Copy()
		{
			var res = new MapRouteInfo(RouteId, Name, Color, Radius, IsShow, "");
			for (int i = 0; i < Points.Count; i++)
				res.Points.Add(new RoutePoint(Points[i].Latitude, Points[i].Longitude, Points[i].Name, Points[i].IsKeyPoint));

			return res;
		}
	}
}
