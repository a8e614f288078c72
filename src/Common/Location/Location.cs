/*
 * A latitude and longitude pair kept in public fields and filled by the constructor.
 */
namespace Common.Location
{
	/// <summary>
	/// Местоположение (широта, долгота)
	/// </summary>
	public class Location
	{
		public double latitude;
		public double longitude;

		public Location(double latitude, double longitude)
		{
			this.latitude = latitude;
			this.longitude = longitude;
		}
	}
}
