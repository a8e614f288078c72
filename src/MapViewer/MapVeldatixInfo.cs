/*
 * Holds plain data for map display: MapVeldatixInfo describes one object shown on the map, and
 * TrackInfo bundles a track's points with a rounded total distance. TrackInfo computes the total
 * once in its constructor. It can later convert its points and total from metres to feet, and this
 * happens only once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common;
using Common.Location;
using System;

namespace MapViewer
{
	/// <summary> Данные о пункте управления для отображения на карте. </summary>
	public class MapVeldatixInfo
	{
		public int VeldatixId;

		public double Latitude;
		public double Longitude;

		/// <summary> Отображаемое название пункта управления. </summary>
		public string Title;

		/// <summary> Дополнительная информация. </summary>
		public string Note;

		public string IconFileName;

		/// <summary> Цвет поясняющего текста </summary>
		public System.Drawing.Color NoteColor;

		/// <summary> Цвет маркера, обозначающего статус абонента </summary>
		public System.Drawing.Color StatusColor;

		public MapVeldatixInfo(int veldatixId)
		{
			VeldatixId = veldatixId;
		}
	}

	public class TrackInfo
	{
		public int AbonentId { get; private set; }

		public string RadioAbonentName { get; private set; }

		public string Description { get; private set; }

		public System.Windows.Media.Color Color { get; private set; }

		public List<LocationDataInfo> LocationPoints;

		public int Distance { get; private set; }

        public bool IsMetric { get; private set; }

		public TrackInfo(int abonentId, string radioAbonentName, string description, System.Windows.Media.Color color, List<LocationDataInfo> locationPoints)
		{
			AbonentId = abonentId;
			RadioAbonentName = radioAbonentName;
			Description = description;
			Color = color;
			LocationPoints = locationPoints;
            IsMetric = true;

			// The total is the sum of the points' Distance values, rounded to an int; for example
			// 100 + 250.6 = 350.6 becomes 351. An empty list gives 0, and a null list makes
			// Aggregate throw. Distance is not recomputed if LocationPoints is replaced
			// afterwards.
			var trackLength = locationPoints.Aggregate(0.0, (current, locationInfo) => current + locationInfo.Distance);
			Distance = (int)Math.Round(trackLength);
		}

	    /// <summary>
	    /// IsMetric makes this run only once, so values are never divided twice. One foot is 0.3048
	    /// m: a Distance of 100 becomes 328.08, which rounds to 328. Radius is converted the same
	    /// way.
	    /// </summary>
	    public void CalcDistanceToFoot()
		{
            if (!IsMetric)
            {
                return;
            }

            var trackLength = 0.0;
            var locationInfos = new List<LocationDataInfo>();
            // New LocationDataInfo objects are built, so the caller's original points keep their
            // metre values. The total is summed from the rounded per-point values, so it can
            // differ slightly from converting the old total.
            foreach (var locationInfo in LocationPoints.Select(info => new LocationDataInfo(info.Time, info.Latitude, info.Longitude, info.Speed, info.GetParkingTicks())
                                                                                            {
                                                                                                Radius = (int)Math.Round(info.Radius / 0.3048), 
                                                                                                Distance = (int)Math.Round(info.Distance / 0.3048)
                                                                                            }))
            {
                locationInfos.Add(locationInfo);
                trackLength += locationInfo.Distance;
            }
            LocationPoints = locationInfos;

            Distance = (int)Math.Round(trackLength);
		    IsMetric = false;
		}
	}
}
