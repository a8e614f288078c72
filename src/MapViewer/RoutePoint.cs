namespace MapViewer
{
	/// <summary>
	/// Координата с описанием, для маршрута
	/// </summary>
	public class RoutePoint
	{
		/// <summary>
		/// Широта
		/// </summary>
		public double Latitude { get; set; }

		/// <summary>
		/// Долгота
		/// </summary>
		public double Longitude { get; set; }

		/// <summary>
		/// Наименование точки
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Признак ключевой точки
		/// </summary>
		public bool IsKeyPoint { get; set; }

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="latitude">Широта</param>
		/// <param name="longitude">Долгота</param>
		public RoutePoint(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
			Name = "";
			IsKeyPoint = false;
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="latitude">Широта</param>
		/// <param name="longitude">Долгота</param>
		/// <param name="name">Наименование точки</param>
		/// <param name="isKeyPoint">Признак ключевой точки</param>
		public RoutePoint(double latitude, double longitude, string name, bool isKeyPoint)
		{
			Latitude = latitude;
			Longitude = longitude;
			Name = name;
			IsKeyPoint = isKeyPoint;
		}
	}
}
