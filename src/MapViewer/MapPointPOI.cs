/*
 * Keeps one point of interest on the map as a pushpin with a custom symbol. SetIcon loads the
 * point's image, scales it to fit within 48 pixels, writes it as an .ico file for that point and
 * registers the file as a map symbol. ShowObjectOnMap then creates, moves, renames or removes the
 * pushpin and applies the stored symbol. SetIcon never assigns the symbol to the pushpin itself,
 * so a new icon appears only after the next ShowObjectOnMap call. Dispose removes the pushpin from
 * the map.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Common;
using System.IO;
using System.Drawing.Drawing2D;

namespace MapViewer {
    public class MapPointPOI {
        public PointInfo PointInfo { get; private set; }
        public string IconFile { get; private set; }
        public MapPoint.Pushpin Pushpin { get; private set; }
        private readonly MapPoint.Map map;

        /// <summary>
        /// Symbol from the last successful SetIcon; ShowObjectOnMap gives its ID to the pushpin.
        /// </summary>
        private MapPoint.Symbol objectIcon = null;

        public MapPointPOI(MapPoint.Map currentMap) {
            this.map = currentMap;
        }

        public void SetIcon(PointInfo pointInfo) {
            this.PointInfo = pointInfo;
            string iconfile = pointInfo.Icon;
            // Work is done only when the path differs from the one last loaded and the file
            // exists. Otherwise the current symbol is kept, even when the new file is missing.
            if (this.IconFile != iconfile && File.Exists(iconfile)) {
                Image img = null;
                if (File.Exists(iconfile)) {
                    try {
                        // Icon files go through Icon.ToBitmap and any other format through
                        // Image.FromFile; a load error leaves img null.
                        if (iconfile.ToLower().EndsWith(".ico")) {
                            Icon icon = new Icon(iconfile);
                            img = icon.ToBitmap();
                            icon.Dispose();
                        }
                        else {
                            img = Image.FromFile(iconfile);
                        }
                    }
                    catch { }
                }
                if (img != null) {
                    // A zero dimension falls back to 24. The longer side is capped at 48 and the
                    // other is scaled in proportion with integer division, so 96x64 gives 48x32
                    // and 30x120 gives 12x48. Images already within 48 keep their size.
                    int width = img.Width > 0 ? img.Width : 24;
                    int height = img.Height > 0 ? img.Height : 24;
                    if (width >= height) {
                        if (width > 48) {
                            height = height * 48 / width;
                            width = 48;
                        }
                    }
                    else {
                        if (height > 48) {
                            width = width * 48 / height;
                            height = 48;
                        }
                    }

                    Bitmap newimage = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                    newimage.MakeTransparent(Color.Transparent);

                    Graphics g = Graphics.FromImage(newimage);
                    g.Clear(Color.Transparent);
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.Default;

                    g.DrawImage(img, 0, 0, width, height);
                    g.Flush();
                    g.Dispose();
                    img.Dispose();

                    // The scaled bitmap is saved as an icon named after the point's Id, so each
                    // point overwrites only its own file.
                    Icon ico = Icon.FromHandle(newimage.GetHicon());
                    string newiconfile = Mate.strAppFolder + "MapPointImages\\PointIcon_" + pointInfo.Id + ".ico";
                    FileStream fs = new FileStream(newiconfile, System.IO.FileMode.Create);
                    ico.Save(fs);
                    fs.Close();
                    newimage.Dispose();

                    // The symbol the pushpin currently shows is looked up by ID and deleted before
                    // the new one is added; failures are ignored.
                    if (Pushpin != null) {
                        try {
                            MapPoint.Symbol oldsymbol = map.Symbols.ItemByID(Pushpin.Symbol);
                            if (oldsymbol != null) {
                                oldsymbol.Delete();
                            }
                        }
                        catch { }
                    }

                    // IconFile is recorded only if the symbol was added, so a failed add is tried
                    // again on the next call with the same path.
                    try {
                        objectIcon = this.map.Symbols.Add(newiconfile);
                        this.IconFile = iconfile;
                    }
                    catch {
                        this.objectIcon = null;
                    }
                }
                else {
                    this.objectIcon = null;
                    this.IconFile = "";
                }
            }
        }

        public void ShowObjectOnMap(PointInfo pointInfo) {
            try {
                this.PointInfo = pointInfo;
                // Without a pushpin, one is made only if the point is to be shown, and its balloon
                // is hidden. With a pushpin, it is moved only when the coordinates differ, or
                // deleted and cleared when the point is hidden. All errors are swallowed.
                if (Pushpin == null) {
                    if (pointInfo.ShowOnMap) {
                        Pushpin = map.AddPushpin(map.GetLocation(pointInfo.Latitude, pointInfo.Longitude), pointInfo.Name);
                        if (this.objectIcon != null) Pushpin.Symbol = this.objectIcon.ID;
                        Pushpin.BalloonState = MapPoint.GeoBalloonState.geoDisplayNone;
                    }
                }
                else {
                    if (pointInfo.ShowOnMap) {
                        if (Pushpin.Location.Latitude != pointInfo.Latitude || Pushpin.Location.Longitude != pointInfo.Longitude) Pushpin.Location = map.GetLocation(pointInfo.Latitude, pointInfo.Longitude);
                        Pushpin.Name = pointInfo.Name;
                        if (this.objectIcon != null) Pushpin.Symbol = this.objectIcon.ID;
                    }
                    else {
                        Pushpin.Delete();
                        Pushpin = null;
                    }
                }
            }
            catch { }
        }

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
