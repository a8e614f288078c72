/*
 * Draws a stored zone as a filled, semi-transparent closed shape on the map and hands out a
 * separate copy for editing. It works like the route wrapper: a parsed colour with fixed alpha,
 * one display shape kept in step with the show flag and the editing state, and an edit shape.
 * Creating the edit shape hides the display shape until EndEditZone is called and ShowZone runs
 * again.
 */
using System.Drawing;

namespace MapViewer {
    public class MapPointZoneInfo {
        public MapZoneInfo MapZoneInfo { get; private set; }
        public MapPoint.Shape Zone;
        private Color color = Color.Red;
        private bool isEditing = false;

        public MapPointZoneInfo(MapZoneInfo mapZoneInfo) {
            this.MapZoneInfo = mapZoneInfo;
            try {
                // The first three characters of Color are dropped and 60 is put in front, so six
                // remaining hex digits give alpha 0x60 (96 of 255). A parse error keeps the colour
                // red.
                int iColor = int.Parse("60" + mapZoneInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);
                this.color = Color.FromArgb(iColor);
            }
            catch { }
        }

        public void SetColor(string newcolor) {
            this.MapZoneInfo.SetColor(newcolor);
            try {
                int iColor = int.Parse("60" + this.MapZoneInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);
                this.color = Color.FromArgb(iColor);
            }
            catch { }
            if (Zone != null) Zone.Fill.ForeColor = ColorTranslator.ToOle(color);
        }

        public void ShowZone(AxMapPoint.AxMappointControl axMappointControl) {
            if (this.MapZoneInfo.IsShow && !isEditing && Zone == null) {
                MapPoint.Location[] locations = new MapPoint.Location[MapZoneInfo.Points.Count + 1];
                for (int i = 0; i < MapZoneInfo.Points.Count; i++) {
                    // Points store latitude in Y and longitude in X, which is the order
                    // GetLocation takes them in.
                    locations[i] = axMappointControl.ActiveMap.GetLocation(MapZoneInfo.Points[i].Y, MapZoneInfo.Points[i].X);
                }
                // One extra slot repeats the first location so the polyline closes: three points
                // give four locations, the last equal to the first. The outline is hidden and only
                // the fill is shown.
                locations[MapZoneInfo.Points.Count] = locations[0];
                Zone = axMappointControl.ActiveMap.Shapes.AddPolyline(locations);
                Zone.Line.Visible = false;
                Zone.Fill.Visible = true;
                Zone.Fill.ForeColor = ColorTranslator.ToOle(color);
                Zone.ZOrder(MapPoint.GeoZOrderCmd.geoSendBehindRoads);
            }
            else if (!MapZoneInfo.IsShow || isEditing) {
                if (Zone != null) {
                    Zone.Delete();
                    Zone = null;
                }
            }
        }

        public MapPoint.Shape BeginEditZone(AxMapPoint.AxMappointControl axMappointControl) {
            MapPoint.Location[] locations = new MapPoint.Location[MapZoneInfo.Points.Count + 1];
            // The array holds the points plus one, so fewer than two points return null without
            // starting an edit.
            if (locations.Length < 3) return null;
            isEditing = true;
            for (int i = 0; i < MapZoneInfo.Points.Count; i++) {
                locations[i] = axMappointControl.ActiveMap.GetLocation(MapZoneInfo.Points[i].Y, MapZoneInfo.Points[i].X);
            }
            locations[MapZoneInfo.Points.Count] = axMappointControl.ActiveMap.GetLocation(MapZoneInfo.Points[0].Y, MapZoneInfo.Points[0].X);
            MapPoint.Shape editZone = axMappointControl.ActiveMap.Shapes.AddPolyline(locations);
            editZone.Line.Visible = false;
            editZone.Fill.Visible = true;
            editZone.Fill.ForeColor = ColorTranslator.ToOle(color);
            editZone.ZOrder(MapPoint.GeoZOrderCmd.geoBringForward);
            // With isEditing set, this removes the display zone while the edit copy is in use.
            ShowZone(axMappointControl);
            return editZone;
        }

        public void EndEditZone() {
            isEditing = false;
        }
    }
}
