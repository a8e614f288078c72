using System;
using System.Collections.Generic;
using System.Globalization;

namespace MapViewer
{
	/// <summary>
	/// Зона для отображения на карте
	/// </summary>
	public class MapZoneInfo
	{
		/// <summary>
		/// ID зоны
		/// </summary>
		public int ZoneId { get; private set; }

		/// <summary>
		/// Название зоны
		/// </summary>
		public string Caption { get; private set; }

		/// <summary>
		/// Цвет зоны, "#AARRGGBB"
		/// </summary>
		public string Color { get; private set; }

		/// <summary>
		/// Отображать ли зону
		/// </summary>
		public bool IsShow { get; private set; }

		/// <summary>
		/// Вершины зоны (X - долгота, Y - широта)
		/// </summary>
		public List<System.Windows.Point> Points { get; private set; }

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="zoneId">ID зоны</param>
		/// <param name="caption">Название зоны</param>
		/// <param name="color">Цвет зоны</param>
		/// <param name="isShow">Отображать</param>
		/// <param name="points">Координаты вершин, "(lat,lon),(lat,lon)"</param>
		public MapZoneInfo(int zoneId, string caption, string color, bool isShow, string points)
		{
			ZoneId = zoneId;
			Caption = caption;
			Color = color;
			IsShow = isShow;

			EnvokeCoordinates(points);
		}

		/// <summary>
		/// Преобразование координат из строки
		/// </summary>
		/// <param name="str">Вершины, "(lat,lon),(lat,lon)"</param>
		public void EnvokeCoordinates(String str)
		{
			Points = new List<System.Windows.Point>();
			if (String.IsNullOrEmpty(str)) return;

			foreach (var vertex in str.Split(new[] { ")," }, StringSplitOptions.RemoveEmptyEntries))
				try
				{
					var coords = vertex.Trim('(', ')', ' ').Split(',');
					var lat = double.Parse(coords[0], CultureInfo.InvariantCulture);
					var lon = double.Parse(coords[1], CultureInfo.InvariantCulture);
					Points.Add(new System.Windows.Point(lon, lat));
				}
				catch
				{
				}
		}

		/// <summary>
		/// Задать Visible
		/// </summary>
		/// <param name="isShow">Видимая или нет</param>
		public void SetShow(bool isShow)
		{
			IsShow = isShow;
		}

		/// <summary>
		/// Задать новый цвет
		/// </summary>
		/// <param name="color">Строка, вида "#AARRGGBB"</param>
		public void SetColor(String color)
		{
			Color = color;
		}

		/// <summary>
		/// Сделать копию
		/// </summary>
		public MapZoneInfo Copy()
		{
			var res = new MapZoneInfo(ZoneId, Caption, Color, IsShow, "");
			res.Points.AddRange(Points);

			return res;
		}
	}
}
