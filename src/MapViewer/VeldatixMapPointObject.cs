/*
 * Shows one tracked object as a pushpin with a title, a note and an optional info balloon. The
 * caller fills in the public fields, may supply a symbol through SetIcon, and calls
 * ShowObjectOnMap to create or refresh the pushpin. Dispose removes the pushpin from the map.
 */
using System.Drawing;

namespace MapViewer {
    class VeldatixMapPointObject {
        public int ObjectId = 0;
        public MapPoint.Pushpin Pushpin { get; private set; }
        public string Title = "";
        public string Note = "";
        public double Latitude = 0;
        public double Longitude = 0;
        public bool InfoVisible = true;
        public string IconFileName = "";
        public Color NoteColor = Color.LightGray;
        public Color BaseColor = Color.Gray;

        private readonly MapPoint.Map map;
        private MapPoint.Symbol objectIcon = null;

        public VeldatixMapPointObject(MapPoint.Map currentMap) {
            this.map = currentMap;
        }

        /// <summary>
        /// If a pushpin exists, the symbol is applied at once; otherwise it is kept and used when
        /// ShowObjectOnMap creates one. Errors are ignored.
        /// </summary>
        public void SetIcon(MapPoint.Symbol objecticon) {
            try {
                this.objectIcon = objecticon;
                if (Pushpin != null) Pushpin.Symbol = this.objectIcon.ID;
            }
            catch { }
        }

        public void ShowObjectOnMap() {
            try {
                // Coordinates of exactly 0,0 count as no position: any pushpin is deleted and
                // nothing is drawn.
                if (Latitude == 0 && Longitude == 0) {
                    if (Pushpin != null) {
                        Pushpin.Delete();
                        Pushpin = null;
                    }
                    return;
                }
                if (Pushpin == null) {
                    Pushpin = map.AddPushpin(map.GetLocation(Latitude, Longitude), Title);
                    if (objectIcon != null) Pushpin.Symbol = objectIcon.ID;
                    Pushpin.Note = Note;
                    // A new pushpin shows either a full balloon or none, based on InfoVisible
                    // alone. The MapSettings choice is applied only on later updates.
                    Pushpin.BalloonState = InfoVisible ? MapPoint.GeoBalloonState.geoDisplayBalloon : MapPoint.GeoBalloonState.geoDisplayNone;
                }
                else {
                    if (Pushpin.Location.Latitude != Latitude || Pushpin.Location.Longitude != Longitude) Pushpin.Location = map.GetLocation(Latitude, Longitude);
                    Pushpin.Name = Title;
                    Pushpin.Note = Note;
                    if (!InfoVisible)
                        Pushpin.BalloonState = MapPoint.GeoBalloonState.geoDisplayNone;
                    else switch (MapSettings.ShowInfoLabelOnMap) {
                        case 0:
                            Pushpin.BalloonState = MapPoint.GeoBalloonState.geoDisplayNone;
                            break;
                        case 1:
                            Pushpin.BalloonState = MapPoint.GeoBalloonState.geoDisplayName;
                            break;
                        case 2:
                            Pushpin.BalloonState = MapPoint.GeoBalloonState.geoDisplayBalloon;
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the pushpin if there is one; if the delete fails, the reference is kept.
        /// </summary>
        public void Dispose() {
            if (Pushpin != null) {
                try {
                    Pushpin.Delete();
                    Pushpin = null;
                }
                catch { }
            }
        }
    }
}
