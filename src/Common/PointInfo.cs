namespace Common
{
	/// <summary>
	/// Точка (объект) пользователя для отображения на карте
	/// </summary>
	public class PointInfo
	{
		public int Id { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Путь к файлу значка (.ico или изображение)
		/// </summary>
		public string Icon { get; set; }

		public bool ShowOnMap { get; set; }

		public double Latitude { get; private set; }

		public double Longitude { get; private set; }

		public void SetCoordinates(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}
	}
}
