/*
 * Pairs zone and route models with GDI+ drawing objects and screen-space point arrays for
 * rendering. Each wrapper builds its brush or pen from the model's color string with a fixed
 * alpha. SetColor updates the model and then refreshes that drawing object, and Copy yields an
 * independent wrapper.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows;
using Point = System.Drawing.Point;

namespace MapViewer
{
    public class MapIngitZoneInfo
    {
        public MapZoneInfo MapZoneInfo { get; private set; }
        public SolidBrush Brush;
        public Point[] Points;

        public MapIngitZoneInfo(MapZoneInfo mapZoneInfo)
        {
            MapZoneInfo = mapZoneInfo;
            // Drops the first three characters of the color and prepends alpha 60 hex, so
            // "#FF112233" becomes "60112233", about 38% opaque.
            var transparendColor = int.Parse("60" + mapZoneInfo.Color.Substring(3), NumberStyles.HexNumber);
            Brush = new SolidBrush(Color.FromArgb(transparendColor));
        }

        public void SetColor(string color)
        {
            MapZoneInfo.SetColor(color);
            var transparendColor = int.Parse("60" + MapZoneInfo.Color.Substring(3), NumberStyles.HexNumber);
            // The old brush is disposed before it is replaced, so no caller should keep using a
            // reference to it.
            Brush.Dispose();
            Brush = new SolidBrush(Color.FromArgb(transparendColor));
        }

        public MapIngitZoneInfo Copy()
        {
            // Model points are cloned one by one, so edits to the copy's list do not reach the
            // original.
            var mapZoneInfo = new MapZoneInfo(MapZoneInfo.ZoneId, MapZoneInfo.Caption, MapZoneInfo.Color, MapZoneInfo.IsShow, "");
            for (int i = 0; i < MapZoneInfo.Points.Count; i++)
            {
                mapZoneInfo.Points.Add(new System.Windows.Point(MapZoneInfo.Points[i].X, MapZoneInfo.Points[i].Y));
            }
            // Points must be non-null here. Screen points are structs, so the element copy is
            // independent, and the constructor gives the copy its own brush.
            var res = new MapIngitZoneInfo(mapZoneInfo) {Points = new Point[Points.Length]};
            for (int i = 0; i < Points.Length; i++)
            {
                res.Points[i] = Points[i];
            }
            return res;
        }
    }

    public class MapIngitRouteInfo
    {
        public MapRouteInfo MapRouteInfo { get; private set; }
        public Pen Pen;
        public Point[] Points;

        public MapIngitRouteInfo(MapRouteInfo mapRouteInfo)
        {
            MapRouteInfo = mapRouteInfo;
            // Alpha AA hex (170 of 255) makes routes more opaque than zones. The pen has width 8
            // and round caps and joins.
            var transparendColor = int.Parse("AA" + mapRouteInfo.Color.Substring(3), NumberStyles.HexNumber);
            Pen = new Pen(Color.FromArgb(transparendColor), 8)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin =  System.Drawing.Drawing2D.LineJoin.Round
            };
        }
        
        public void SetColor(string color)
        {
            MapRouteInfo.SetColor(color);
            var transparendColor = int.Parse("AA" + MapRouteInfo.Color.Substring(3), NumberStyles.HexNumber);
            // The pen is recolored in place rather than replaced, which keeps its width, caps and
            // join.
            Pen.Color = Color.FromArgb(transparendColor);
        }

        public MapIngitRouteInfo Copy()
        {
            var mapRouteInfo = new MapRouteInfo(MapRouteInfo.RouteId, MapRouteInfo.Name, MapRouteInfo.Color, MapRouteInfo.Radius, MapRouteInfo.IsShow, "");
            for (int i = 0; i < MapRouteInfo.Points.Count; i++)
            {
                mapRouteInfo.Points.Add(new RoutePoint(MapRouteInfo.Points[i].Latitude, MapRouteInfo.Points[i].Longitude, MapRouteInfo.Points[i].Name, MapRouteInfo.Points[i].IsKeyPoint));
            }
            var res = new MapIngitRouteInfo(mapRouteInfo) { Points = new Point[Points.Length] };
            for (int i = 0; i < Points.Length; i++)
            {
                res.Points[i] = Points[i];
            }
            return res;
        }
    }
}
