/*
 * Draws a stored route as a semi-transparent polyline on the map and hands out a separate copy for
 * editing. The colour string becomes an ARGB value with a fixed alpha. ShowRoute keeps one display
 * shape in step with the show flag and the editing state. BeginEditRoute sets editing, builds the
 * edit shape and hides the display shape until EndEditRoute is called and ShowRoute runs again.
 */
using System.Drawing;

namespace MapViewer {
    public class MapPointRouteInfo {
        public MapRouteInfo MapRouteInfo { get; private set; }
        public MapPoint.Shape Route;
        private Color color = Color.Red;
        private bool isEditing = false;

        public MapPointRouteInfo(MapRouteInfo mapRouteInfo) {
            this.MapRouteInfo = mapRouteInfo;
            try {
                // The first three characters of Color are dropped and AA is put in front, so six
                // remaining hex digits give alpha 0xAA (170 of 255). On any parse error the colour
                // stays red.
                int iColor = int.Parse("AA" + mapRouteInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);
                color = Color.FromArgb(iColor);
            }
            catch { }
        }

        public void SetColor(string newcolor) {
            this.MapRouteInfo.SetColor(newcolor);
            try {
                int iColor = int.Parse("AA" + this.MapRouteInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);
                color = Color.FromArgb(iColor);
            }
            catch { }
            if (Route != null) Route.Line.ForeColor = ColorTranslator.ToOle(color);
        }

        public void ShowRoute(AxMapPoint.AxMappointControl axMappointControl) {
            // The shape is built only once. While the route is shown and not being edited, an
            // existing Route is left as it is, so point changes appear only after it is deleted
            // and drawn again.
            if (MapRouteInfo.IsShow && !isEditing && Route == null) {
                MapPoint.Location[] locations = new MapPoint.Location[MapRouteInfo.Points.Count];
                for (int i = 0; i < MapRouteInfo.Points.Count; i++) {
                    locations[i] = axMappointControl.ActiveMap.GetLocation(MapRouteInfo.Points[i].Latitude, MapRouteInfo.Points[i].Longitude);
                }
                Route = axMappointControl.ActiveMap.Shapes.AddPolyline(locations);
                Route.Fill.Visible = false;
                Route.Line.Visible = true;
                Route.Line.ForeColor = ColorTranslator.ToOle(color);
                Route.ZOrder(MapPoint.GeoZOrderCmd.geoSendBehindRoads);
            }
            else if (!MapRouteInfo.IsShow || isEditing) {
                if (Route != null) {
                    Route.Delete();
                    Route = null;
                }
            }
        }

        public MapPoint.Shape BeginEditRoute(AxMapPoint.AxMappointControl axMappointControl) {
            MapPoint.Location[] locations = new MapPoint.Location[MapRouteInfo.Points.Count];
            // Fewer than two points make no line, so null is returned and editing does not start.
            if (locations.Length < 2) return null;
            isEditing = true;
            for (int i = 0; i < MapRouteInfo.Points.Count; i++) {
                locations[i] = axMappointControl.ActiveMap.GetLocation(MapRouteInfo.Points[i].Latitude, MapRouteInfo.Points[i].Longitude);
            }
            MapPoint.Shape editRoute = axMappointControl.ActiveMap.Shapes.AddPolyline(locations);
            editRoute.Fill.Visible = false;
            editRoute.Line.Visible = true;
            editRoute.Line.ForeColor = ColorTranslator.ToOle(color);
            editRoute.ZOrder(MapPoint.GeoZOrderCmd.geoBringForward);
            // With isEditing now set, this deletes the display shape, so only the edit copy is
            // seen.
            ShowRoute(axMappointControl);
            return editRoute;
        }

        /// <summary>
        /// Only clears the flag; the display route comes back on the next ShowRoute call.
        /// </summary>
        public void EndEditRoute() {
            isEditing = false;
        }
    }
}
