/*
 * Three classes hold a map object's identity, position, label text and colours, each tied to a
 * different display: one keeps a MapPoint pushpin, one keeps a TatukGIS point shape on a vector
 * layer, and one keeps only an image and render coordinates. Two of the classes load icons the
 * same way: .ico files are converted to bitmaps, other formats are read directly, and the shared
 * MapResources.IconDefault image is the fallback. That shared default is never disposed, while an
 * object's own icon image is disposed when it is replaced. The pushpin and shape are created on
 * first use and updated in place afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GisClasses;
using System.Threading;
using System.Drawing.Imaging;
using System.Windows.Shapes;
using TatukGIS.NDK;
using TatukGIS.NDK.WinForms;
using System.Windows.Ink;
using System.Windows.Controls;
using TatukGIS;
using System.Windows.Media;
using System.Drawing.Drawing2D;

namespace MapViewer
{
    class VELDATIXMapPointObject
    {
        public int objectId;       
        public double latitude;
        public double longitude;

        /// <summary>
        /// Created by the first ShowObjectOnMap call and cleared by a successful Dispose.
        /// </summary>
        public MapPoint.Pushpin Pushpin { get; private set; }
        
        MapPoint.Map map;
        MapPoint.Symbol ObjectIcon;
        public string title = "";
        public string note = "";
        public bool infoVisible = true;
        public string iconFileName = "";
        public System.Drawing.Color noteColor = System.Drawing.Color.LightGray;
        public System.Drawing.Color baseColor = System.Drawing.Color.Gray;

        public VELDATIXMapPointObject(MapPoint.Map map_)
        {
            map = map_;
        }

        /// <summary>
        /// If a pushpin already exists the symbol is applied now; otherwise ShowObjectOnMap applies
        /// it when it creates the pushpin.
        /// </summary>
        public void SetIcon(MapPoint.Symbol objectIcon)
        {
            try
            {
                ObjectIcon = objectIcon;
                if (Pushpin != null)
                {
                    Pushpin.Symbol = ObjectIcon.ID;
                }
            }
            catch { }
        }

        public void ShowObjectOnMap()
        {
            try
            {
                // The first call builds the pushpin from the fields, and its balloon follows
                // infoVisible; later calls only update the existing pushpin.
                if (Pushpin == null)
                {
                    // The title becomes the pushpin name and the location is placed at altitude 0.
                    Pushpin = map.AddPushpin(map.GetLocation(latitude, longitude, 0), title);
                    if (ObjectIcon != null)
                    {
                        Pushpin.Symbol = ObjectIcon.ID;
                    }
                    Pushpin.Note = note;
                    Pushpin.BalloonState = infoVisible ? MapPoint.GeoBalloonState.geoDisplayBalloon : MapPoint.GeoBalloonState.geoDisplayNone;
                }
                else
                {                    
                    // The location is rebuilt only when latitude or longitude changed, so
                    // unchanged positions are not reassigned.
                    if (Pushpin.Location.Latitude != latitude || Pushpin.Location.Longitude != longitude)
                    {
                        Pushpin.Location = map.GetLocation(latitude, longitude, 0);
                    }
                    Pushpin.Name = title;
                    Pushpin.Note = note;
                    // On updates the balloon follows the global setting instead of infoVisible: 0
                    // shows nothing, 1 only the name, 2 the full balloon, and any other value
                    // leaves the balloon as it was.
                    switch (MapSettings.ShowInfoLabelOnMap)
                    {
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

        public void Dispose()
        {
            if (Pushpin != null)
            {
                try
                {
                    // The reference is cleared only after Delete succeeds, so a later
                    // ShowObjectOnMap creates a new pushpin.
                    Pushpin.Delete();
                    Pushpin = null;
                }
                catch { }
            }
        }
    }

    class VELDATIXTatukObject
    {
        public int objectId;
        public double latitude;
        public double longitude;
        public TGIS_Point MapCoords;
        public string IconFileName;
        public System.Drawing.Image image;
        public TGIS_Shape Shp;
        public int Index { get; private set; }
        public string title = "";
        public string note = "";
        public bool infoVisible = true;
        public System.Drawing.Color baseColor = System.Drawing.Color.Black;
        public System.Drawing.Color noteColor = System.Drawing.Color.LightGray;
        public System.Drawing.Rectangle RectangleIcon;
        public System.Drawing.Rectangle RectangleInfo;
        /// <summary>
        /// The layer that owns Shp; BringToFront creates the replacement shape on it.
        /// </summary>
        TatukGIS.NDK.TGIS_LayerVector abonentLayer;

        public VELDATIXTatukObject(string iconFileName, TatukGIS.NDK.TGIS_LayerVector abonentLayer, int index)
        {
            this.abonentLayer = abonentLayer;
            this.Index = index;
            this.baseColor = System.Drawing.Color.LightGray;
            Shp = abonentLayer.CreateShape(TGIS_ShapeType.Point);
            // Stores a reference to this object on the shape, so the shape leads back to its
            // owner.
            Shp.TagPointer = this;
            SetIcon(iconFileName);
        }

        public void SetCoordinates(TatukGIS.NDK.TGIS_Point point)
        {
            // MapCoords still at its default (0,0) means the shape has no point yet. The first
            // call adds a part and a point, and later calls move the existing point with
            // SetPosition.
            bool firstTime = (MapCoords.X == 0 && MapCoords.Y == 0);
            MapCoords = point;
            if (firstTime)
            {
                // Lock and Unlock bracket the geometry edit, with the extent lock given as the
                // mode.
                Shp.Lock(TGIS_Lock.Extent);
                Shp.AddPart();
                Shp.AddPoint(new TatukGIS.NDK.TGIS_Point(MapCoords.X, MapCoords.Y));
                Shp.Unlock();
            }
            else
            {
                Shp.SetPosition(MapCoords, null, 0);
            }
            // Clears a hide done by Hide, so setting coordinates shows the shape again.
            if (Shp.IsHidden == true)
            {
                Shp.IsHidden = false;
            }
        }

        /// <summary>
        /// The old shape is deleted and a new one is built from the stored MapCoords with the same
        /// TagPointer. Index records the value given by the caller.
        /// </summary>
        public void BringToFront(int index)
        {
            Index = index;
            this.Shp.Delete();
            Shp = abonentLayer.CreateShape(TGIS_ShapeType.Point);
            Shp.TagPointer = this;
            Shp.Lock(TGIS_Lock.Extent);
            Shp.AddPart();
            Shp.AddPoint(new TatukGIS.NDK.TGIS_Point(MapCoords.X, MapCoords.Y));
            Shp.Unlock();
            this.SetIcon(IconFileName);
        }

        public void SetIcon(string iconFileName)
        {
            // Loading is skipped when the file name has not changed.
            if (IconFileName != iconFileName)
            {
                try
                {
                    System.Drawing.Image objimage = null;
                    // An .ico file is read as an Icon and copied to a bitmap, and the Icon is
                    // disposed once copied; any other extension is loaded with Image.FromFile.
                    if ((iconFileName.ToLower().EndsWith(".ico")))
                    {
                        System.Drawing.Icon icon = new System.Drawing.Icon(iconFileName);
                        objimage = icon.ToBitmap();
                        icon.Dispose();
                    }
                    else
                    {
                        objimage = System.Drawing.Image.FromFile(iconFileName);
                    }
                    // The previous image is disposed only if it is not the shared default, which
                    // other objects may still be using.
                    if (image != null && image != MapResources.IconDefault)
                    {
                        image.Dispose();
                    }
                    image = (objimage != null ? objimage : MapResources.IconDefault);
                    IconFileName = iconFileName;
                }
                catch
                {
                    // On any load error the object falls back to the default image. IconFileName
                    // is left unchanged, so a later call with the same name tries the load again.
                    if (image != null && image != MapResources.IconDefault)
                    {
                        image.Dispose();
                    }
                    image = MapResources.IconDefault;
                }
            }
        }

        public void Hide() 
        {
            Shp.IsHidden = true; 
        }
    }

    class VELDATIXObject
    {
        public int objectId;       
        public double latitude;
        public double longitude;
        public int renderX;
        public int renderY;
        public System.Drawing.Image image;
        public string iconFileName;
        public void SetDefaultImage()
        {
            image = MapResources.IconDefault;
        }
        /// <summary>
        /// Unlike the shape-based class, a failed load is swallowed here and leaves both image and
        /// iconFileName as they were.
        /// </summary>
        public void SetIcon(string FileName)
        {
            if (FileName == iconFileName)
                return;
            try
            {
                System.Drawing.Image objimage = null;
                if ((FileName.ToLower().EndsWith(".ico")))
                {
                    System.Drawing.Icon icon = new System.Drawing.Icon(FileName);
                    objimage = icon.ToBitmap();
                    icon.Dispose();
                }
                else
                {
                    objimage = System.Drawing.Image.FromFile(FileName);
                }
                // The old image is disposed unless it is the shared default, whose reference is
                // dropped instead.
                if (image != MapResources.IconDefault)
                {
                    image.Dispose();
                }
                else
                    image = null;
                if (objimage != null)
                    image = objimage;
                else
                    SetDefaultImage();
                iconFileName = FileName;
            }
            catch (Exception)
            {
            }
        }
        public System.Drawing.Rectangle RectangleInfo;
        public string title = "";
        public string note = "";
        public bool infoVisible = true;
        public System.Drawing.Color baseColor = System.Drawing.Color.Black;
        public System.Drawing.Color baseShadow = System.Drawing.Color.Black;
        public System.Drawing.Color noteColor = System.Drawing.Color.LightGray;

        public VELDATIXObject()
        {
            image = MapResources.IconDefault;
            baseColor = System.Drawing.Color.LightGray;
        }

        public VELDATIXObject(string FileName)
        {
            // FileName is resolved against the application's startup folder.
            image = System.Drawing.Image.FromFile(System.Windows.Forms.Application.StartupPath + "\\" + FileName);
            baseColor = System.Drawing.Color.LightGray;
        }
    }

}
