using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MapViewer
{
    /// <summary>
    /// Список точек, передаваемый странице карты Google: скрипт читает Count и элементы через GetItem
    /// </summary>
    [ComVisible(true)]
    public class PointArray
    {
        private readonly List<RoutePoint> points = new List<RoutePoint>();

        public int Count
        {
            get { return points.Count; }
        }

        public RoutePoint this[int index]
        {
            get { return points[index]; }
        }

        public void Add(RoutePoint point)
        {
            points.Add(point);
        }

        /// <summary>
        /// Page script calls this method rather than the indexer. An index outside 0..Count-1
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public RoutePoint GetItem(Int32 index)
        {
            return points[index];
        }
    }
}
