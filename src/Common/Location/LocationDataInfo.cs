using System;

namespace Common.Location
{
	/// <summary>
	/// Точка трека абонента
	/// </summary>
	public class LocationDataInfo
	{
		public DateTime Time { get; private set; }

		public double Latitude { get; private set; }

		public double Longitude { get; private set; }

		public double Speed { get; private set; }

		/// <summary>
		/// Радиус (точность), метры
		/// </summary>
		public int Radius { get; set; }

		/// <summary>
		/// Расстояние от предыдущей точки, метры
		/// </summary>
		public int Distance { get; set; }

		private readonly long parkingTicks;

		public LocationDataInfo(DateTime time, double latitude, double longitude, double speed, long parkingTicks)
		{
			Time = time;
			Latitude = latitude;
			Longitude = longitude;
			Speed = speed;
			this.parkingTicks = parkingTicks;
		}

		/// <summary>
		/// Длительность стоянки в точке, тики
		/// </summary>
		public long GetParkingTicks()
		{
			return parkingTicks;
		}

		/// <summary>
		/// Совпадение значений двух точек
		/// </summary>
		public bool Equality(LocationDataInfo other)
		{
			return other != null && Time == other.Time && Latitude == other.Latitude && Longitude == other.Longitude &&
				Speed == other.Speed && parkingTicks == other.parkingTicks && Radius == other.Radius && Distance == other.Distance;
		}
	}
}
