/*
 * Manages everything drawn over the vector map: tracked objects in veldatixList, recorded tracks
 * in abonentPathes with a timer-driven marker animation, a single coverage bitmap, and zones, plus
 * the point and zone creation or edit modes. Methods that recentre the view first set viewerX,
 * viewerY and zoom, then call ApplyZoom and ApplyOffset(true) and redraw. Most other changes end
 * with Refresh. Every projection from degrees to pixels here uses the same rule: kx = MapWidth *
 * zoom / (MapBounds.Right - MapBounds.Left) and ky = kXY * kx, plus an offset that puts the point
 * viewerX, viewerY at the centre of the control. The Y axis is flipped so that north is up.
 * Objects are moved to the end of veldatixList under lockObject.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Common;
using Common.Location;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using PictureBox = System.Windows.Forms.PictureBox;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Timer = System.Timers.Timer;
using Keys = System.Windows.Forms.Keys;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using UserControl = System.Windows.Controls.UserControl;
using HScrollBar = System.Windows.Forms.HScrollBar;
using VScrollBar = System.Windows.Forms.VScrollBar;
using Size = System.Drawing.Size;
using MouseButtons = System.Windows.Forms.MouseButtons;
using PreviewKeyDownEventArgs = System.Windows.Forms.PreviewKeyDownEventArgs;
using System.Windows.Media.Animation;
using Panel = System.Windows.Controls.Panel;

namespace MapViewer
{
    /// <summary>
    /// Векторная карта на базе GDI+
    /// </summary>
    public partial class MapVector : Map
    {
        /// <summary>
        /// P/Invoke into User32's GetAsyncKeyState; a WinForms Keys value is passed as the
        /// virtual-key code, since the two share the same numbering.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern short GetAsyncKeyState(Keys vKey);

        public override event EventHandlerObjectSelected OnObjectSelected;

        public override event EventHandlerMouseRightClick OnMouseRightClick;

        public override event EventHandler OnShowHelp;

        /// <summary>
        /// Raised at the end of a ShowCoverage call that recentres on the coverage, with null event
        /// arguments.
        /// </summary>
        public override event EventHandler OnShowCoverage;

        public event EventHandler<PreviewKeyDownEventArgs> OnPreviewKeyDown;

        public override event EventHandler<MapConturEventArgs> MapConturEvent;

        /// <summary>
        /// Geographic extent in degrees: Left and Right are longitudes, Top and Bottom are
        /// latitudes, with Top above Bottom as the bounds test in ShowAll assumes. Every projection
        /// divides by Right - Left and returns early when that span is not positive.
        /// </summary>
        public Bounds MapBounds;

        public int CurMapLevel;

        #region Private fields

        private WindowsFormsHost windowsFormsHost;

        private PictureBox pictureBox;

        private HScrollBar hScrollBar;

        private VScrollBar vScrollBar;

        private System.Windows.Forms.Panel panelMain;

        private Bitmap bitmapRender, bitmapDetect,
                       bitmapMain, bitmapTrackAnimate;

        private Graphics graphics, graphicsMain, graphicsDetect, graphicsTrackAnimate;

        private List<MapLayer> mapLayers = new List<MapLayer>();

        private List<Country> countries = new List<Country>();

        private MyControl controlMain;

        private System.Windows.Forms.Control toolTipControl;

        private readonly Grid ownerGrid;

        private ScaleGrid scaleGrid;

        private MapGrid mapGrid;

        private Coordinates coordinates;

        private LevelViewer levelViewer;

        /// <summary>
        /// Both flags are cleared before each recentring call to ApplyOffset(true) in this file.
        /// </summary>
        private bool updateInHScrool, updateInVScrool;

        public int MapWidth, MapHeight;

        private int[][] cTextPrinted;

        /// <summary>
        /// View centre, stored as offsets in degrees from MapBounds.Left and MapBounds.Bottom. The
        /// projection multiplies them by kx and ky and shifts the result so this point lands at
        /// MapWidth / 2, MapHeight / 2.
        /// </summary>
        private double viewerX, viewerY;

        private bool ready;

        /// <summary>
        /// Ratio of vertical to horizontal pixels per degree; every projection here computes ky =
        /// kXY * kx.
        /// </summary>
        private double kXY;

        private bool RightMousePressed;

        private bool LeftMousePressed;

        public System.Drawing.Point MousePosition;

        /// <summary>
        /// Set to 666 before each Refresh that draws an animation step, and to 0 before the Refresh
        /// that follows recentring on a coverage or a zone.
        /// </summary>
        private int RenderType;

        private bool FirstDraw;

        private MapLayer CurMapLayer;

        private List<MapObject> CurMapLayerObjects;

        private List<int>[] CurRegionVisiblePolygons;

        private List<int> CurMapLayerLines;

        private List<int> CurMapLayerPoints;

        /// <summary>
        /// Incremented together with RenderType = 0 in ShowCoverage and BeginEditZone.
        /// </summary>
        private int renderNumber;

        private int renderTime, offsetTime, zoomTime;

        private readonly string fileName;

        private bool isLoaded;

        /// <summary>
        /// Set by ClearTracks so that the next redraw happens without the removed tracks.
        /// </summary>
        private bool forceRenderAll;

        /// <summary>
        /// WPF image that shows the screen snapshot while FreezeMap(true) hides the WinForms host.
        /// </summary>
        private Image freezeImage;

        /// <summary>
        /// Holds the BMP bytes behind decoder for as long as the map is frozen; FreezeMap(false)
        /// closes it.
        /// </summary>
        private MemoryStream stream;

        private BmpBitmapDecoder decoder;

        /// <summary>
        /// Point being placed between BeginCreatePoint and EndCreatePoint; null means no point
        /// creation is in progress.
        /// </summary>
        private PointInfo newPointInfo;

        private System.Drawing.Point curCreatePoint;

        /// <summary>
        /// Reset to false by BeginCreateZone.
        /// </summary>
        private bool createZoneComplete;

        private MapVectorRouteInfo editMapRouteInfo;

        private MapVectorRouteInfo createMapRouteInfo;

        private bool createRouteComplete;

        private VeldatixObject emergencyVeldatixObject;

        private bool ctrlDown;

        private bool mousePress;

        private bool mouseMove;

        private bool conturCreate;

        private System.Drawing.Point conturBegPoint;

        private System.Drawing.Point conturEndPoint;

        private PointCollection points;

        #endregion

        #region Public fields

        public bool RightMouseMoving;

        #endregion

        #region Public properties

        /// <summary>
        /// Карта загружена
        /// </summary>
        public override bool IsLoaded
        {
            get { return isLoaded; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns the first object whose ObjectId matches, or null. Every SetObject* method below
        /// therefore does nothing, not even a redraw, for an unknown id.
        /// </summary>
        private VeldatixObject GetVeldatixObjectById(int objectId)
        {
            return veldatixList.FirstOrDefault(t => t.ObjectId == objectId);
        }

        /// <summary>
        /// The scan runs under lockObject, so it cannot overlap the remove-and-re-add reordering
        /// that ShowVeldatixObject and MoveToObject do under the same lock.
        /// </summary>
        private bool VELDATIXExist(int objectId)
        {
            bool result = false;
            lock (lockObject)
                if (veldatixList.Any(t => t.ObjectId == objectId))
                    result = true;
            return result;
        }

        /// <summary>
        /// Признак того, что there is an object on the map such objectId.
        /// </summary>
        /// <param name="objectId">The object id.</param>
        /// <returns>
        ///   <c>true</c> if [is exists] [the specified object id]; otherwise, <c>false</c>.
        /// </returns>
        public override bool Exists(int objectId)
        {
            return VELDATIXExist(objectId);
        }

        /// <summary>
        /// Начать отслеживать объект.
        /// </summary>
        /// <param name="objectId">Идентификатор объекта.</param>
        public override void StartLookFor(int objectId)
        {
            // The id is remembered even when it is not on the map yet. ShowVeldatixObject
            // recentres whenever it shows this id, so tracking begins as soon as the object first
            // arrives.
            lookingForObjectId = objectId;
            // An object already present is centred at once and moved to the top of the list.
            for (int i = 0; i < veldatixList.Count; i++)
                if (objectId == veldatixList[i].ObjectId)
                    MoveToObject(objectId, true);
        }

        /// <summary>
        /// Закончить отслеживание объекта.
        /// </summary>
        public override void StopLookFor()
        {
            // -1 is the value meaning nothing is tracked, which ShowVeldatixObject compares
            // against.
            lookingForObjectId = -1;
        }

        public override void ShowVeldatixObject(MapVeldatixInfo mapVeldatixInfo, bool isCenter)
        {
            // A known id is updated in place; an unknown id creates a new object appended to the
            // list.
            VeldatixObject veldatixObject = GetVeldatixObjectById(mapVeldatixInfo.VeldatixId);
            if (veldatixObject != null)
            {
                veldatixObject.Latitude = mapVeldatixInfo.Latitude;
                veldatixObject.Longitude = mapVeldatixInfo.Longitude;
                veldatixObject.Title = mapVeldatixInfo.Title;
                veldatixObject.Note = mapVeldatixInfo.Note;
                veldatixObject.SetIcon(mapVeldatixInfo.IconFileName);
                veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
                veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;

                // Put Object on top
                if (veldatixList.Count > 1)
                    lock (lockObject)
                    {
                        // Removing and re-adding puts the object at the end of the list, the
                        // position the comment above calls top. With one object there is nothing
                        // to reorder.
                        veldatixList.Remove(veldatixObject);
                        veldatixList.Add(veldatixObject);
                    }

                // Доводим до нужных размеров
                if (isCenter || (mapVeldatixInfo.VeldatixId == lookingForObjectId))
                    MoveToPosition(veldatixObject.Latitude, veldatixObject.Longitude);
                else Refresh();
            }
            else
            {
                // The icon and colours are set after the initializer, exactly as in the update
                // branch.
                veldatixObject = new VeldatixObject
                {
                    Latitude = mapVeldatixInfo.Latitude,
                    Longitude = mapVeldatixInfo.Longitude,
                    ObjectId = mapVeldatixInfo.VeldatixId,
                    Title = mapVeldatixInfo.Title,
                    Note = mapVeldatixInfo.Note,
                };
                veldatixObject.SetIcon(mapVeldatixInfo.IconFileName);
                veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
                veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
                // Appending makes a new object start on top. It is then centred if isCenter is set
                // or if its id is the tracked one; otherwise the map is just redrawn.
                veldatixList.Add(veldatixObject);

                // Доводим до нужных размеров
                if (isCenter || (mapVeldatixInfo.VeldatixId == lookingForObjectId))
                    MoveToPosition(veldatixObject.Latitude, veldatixObject.Longitude);
                else Refresh();
            }
        }

        public override void ShowAll(List<int> listVeldatixId)
        {
            // With a null filter every object is fitted, and veldatixListCopy then refers to
            // veldatixList itself, not a copy.
            List<VeldatixObject> veldatixListCopy = veldatixList;
            // Если только определённые объекты, то выделяем их в отдельный список
            if (listVeldatixId != null)
            {
                // The filter keeps list order and skips ids that are not on the map, so a filter
                // that names only unknown ids ends at the empty-list return.
                veldatixListCopy = new List<VeldatixObject>();
                foreach (VeldatixObject veldatixObject in veldatixList)
                    if (listVeldatixId.IndexOf(veldatixObject.ObjectId) >= 0)
                        veldatixListCopy.Add(veldatixObject);
            }

            // Если объектов нет возвращаемся
            if (veldatixListCopy.Count == 0)
                return;

            // Один объекти выделяем
            if (veldatixListCopy.Count == 1)
            {
                // A single object would give a zero-size extent, so it is centred at the current
                // zoom instead of fitted.
                MoveToObject(veldatixListCopy[0].ObjectId, false);
                return;
            }

            var rectangle = new Rectangle { X = MapWidth / 2, Y = MapHeight / 2, Width = 0, Height = 0 };
            // dMaxX starts at the right edge and is pulled down to the smallest longitude; dMinX
            // starts at the left edge and is pushed up to the largest. dMaxY and dMinY end as the
            // largest and smallest latitude. Example: objects at longitudes 31 and 33 on a 30–40
            // map leave dMaxX = 31 and dMinX = 33.
            double dMaxX = MapBounds.Right;
            double dMaxY = MapBounds.Bottom;
            double dMinX = MapBounds.Left;
            double dMinY = MapBounds.Top;

            for (int i = 0; i < veldatixListCopy.Count; i++)
            {
                // Only objects strictly inside MapBounds count; objects outside the map leave the
                // extent untouched.
                if ((veldatixListCopy[i].Longitude < MapBounds.Right) &&
                    (veldatixListCopy[i].Longitude > MapBounds.Left) &&
                    (veldatixListCopy[i].Latitude < MapBounds.Top) &&
                    (veldatixListCopy[i].Latitude > MapBounds.Bottom))
                {
                    if (rectangle.X > veldatixListCopy[i].RenderX)
                        rectangle.X = veldatixListCopy[i].RenderX;

                    if (rectangle.Y > veldatixListCopy[i].RenderY)
                        rectangle.Y = veldatixListCopy[i].RenderY;

                    if (((rectangle.Width + rectangle.X) < veldatixListCopy[i].RenderX))
                        rectangle.Width = veldatixListCopy[i].RenderX - rectangle.X;

                    if (((rectangle.Height + rectangle.Y) < veldatixListCopy[i].RenderY))
                        rectangle.Height = veldatixListCopy[i].RenderY - rectangle.Y;

                    if (dMaxX > veldatixListCopy[i].Longitude)
                        dMaxX = veldatixListCopy[i].Longitude;

                    if (dMinX < veldatixListCopy[i].Longitude)
                        dMinX = veldatixListCopy[i].Longitude;

                    if (dMaxY < veldatixListCopy[i].Latitude)
                        dMaxY = veldatixListCopy[i].Latitude;

                    if (dMinY > veldatixListCopy[i].Latitude)
                        dMinY = veldatixListCopy[i].Latitude;
                }
            }

            // Centre of the longitude and latitude extents, stored as offsets from the left and
            // bottom edges as viewerX and viewerY require.
            viewerX = ((dMinX + dMaxX) / 2) - MapBounds.Left;
            viewerY = ((dMaxY + dMinY) / 2) - MapBounds.Bottom;

            // The visible longitude span is (Right - Left) / zoom, so halving the ratio leaves the
            // objects across half the view width. Example: a 10-degree map with objects spanning 2
            // degrees gives zoomX = 10 / 2 / 2 = 2.5 and a visible span of 4 degrees. The smaller
            // of zoomX and zoomY, which is the wider view, is kept.
            double zoomX = ((MapBounds.Right - MapBounds.Left) / (dMinX - dMaxX)) / 2;
            double zoomY = ((MapBounds.Top - MapBounds.Bottom) / (dMaxY - dMinY)) / 2;

            zoom = (zoomX > zoomY) ? zoomY : zoomX;

            updateInVScrool = false;
            updateInHScrool = false;

            RenderObjectsToBitmap(graphics);

            ApplyZoom();
            ApplyOffset(true);

            Refresh();
        }

        /// <summary>
        /// Переместиться к объекту.
        /// </summary>
        /// <param name="objectId">Идентификатор объекта.</param>
        /// <param name="showOnTop">поместить объект в очереди на всеху</param>
        public override void MoveToObject(int objectId, bool showOnTop)
        {
            // The loop does not stop at the first match, so with duplicate ids the last match sets
            // the view centre and is the one moved to the top. An unknown id leaves viewerX and
            // viewerY unchanged, but the offset is still reapplied and the map redrawn.
            VeldatixObject veldatixObject = null;
            for (int i = 0; i < veldatixList.Count; i++)
                if (veldatixList[i].ObjectId == objectId)
                {
                    veldatixObject = veldatixList[i];
                    viewerX = veldatixObject.Longitude - MapBounds.Left;
                    viewerY = veldatixObject.Latitude - MapBounds.Bottom;
                }

            if (showOnTop && veldatixObject != null && veldatixList.Count > 0)
                lock (lockObject)
                {
                    veldatixList.Remove(veldatixObject);
                    veldatixList.Add(veldatixObject);
                }

            updateInHScrool = false;
            updateInVScrool = false;

            ApplyOffset(true);
            Refresh();
        }

        public override void SetObjectNoteColor(int objectId, System.Drawing.Color color)
        {
            VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
            if (veldatixObject != null)
            {
                veldatixObject.NoteColor = color;
                Refresh();
            }
        }

        /// <summary>
        /// Resets the status colour to LightGray; like the other setters, it redraws only when the
        /// id is found.
        /// </summary>
        public override void SetObjectStatusEmpty(int objectId)
        {
            VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
            if (veldatixObject != null)
            {
                veldatixObject.BaseColor = System.Drawing.Color.LightGray;
                Refresh();
            }
        }

        public override void SetObjectStatusColor(int objectId, System.Drawing.Color color)
        {
            VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
            if (veldatixObject != null)
            {
                veldatixObject.BaseColor = color;
                Refresh();
            }
        }

        public override void SetObjectInfoVisible(int objectId, bool infoVisible)
        {
            VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
            if (veldatixObject != null)
            {
                veldatixObject.InfoVisible = infoVisible;
                Refresh();
            }
        }

        public override void SetObjectIcon(int objectId, string fileName)
        {
            VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
            if (veldatixObject != null)
            {
                veldatixObject.SetIcon(fileName);
                Refresh();
            }
        }

        public override void SetObjectTitle(int objectId, string title)
        {
            VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
            if (veldatixObject != null)
            {
                veldatixObject.Title = title;
                Refresh();
            }
        }

        public override void SetObjectNote(int objectId, string note)
        {
            VeldatixObject veldatixObject = GetVeldatixObjectById(objectId);
            if (veldatixObject != null)
            {
                veldatixObject.Note = note;
                Refresh();
            }
        }

        /// <summary>
        /// Удаляет объект из коллекции объектов.
        /// </summary>
        /// <param name="objectId">Идентификатор объекта.</param>
        public override void RemoveObject(int objectId)
        {
            // Removes only the first object with this id, and redraws even when nothing matched.
            for (int i = 0; i < veldatixList.Count; i++)
                if (veldatixList[i].ObjectId == objectId)
                {
                    veldatixList.Remove(veldatixList[i]);
                    break;
                }

            Refresh();
        }

        #endregion

        #region Private methods

        private MapVectorCoverageInfo mapCoverage;

        public override void RefreshMap()
        {
            Refresh();
        }

        public override void ShowTrack(List<LocationDataInfo> locationPoints, int trackThickness, Color color,
                                       string radioAbonentName, string trackDescription, int abonentId)
        {
            // Drops each point whose coordinates, rounded to five decimal places (about a metre of
            // latitude), equal those of the input point just before it. The -999 start values lie
            // outside any latitude or longitude, so the first point is always kept. Example:
            // 55.123456 and 55.123459 both become 5512346, so if the longitude also repeats, the
            // second point is dropped.
            var abonentLocationDataInfo = new List<LocationDataInfo>();
            double prevLongitude = -999, prevLatitude = -999;
            foreach (LocationDataInfo item in locationPoints)
            {
                var newLatitude = Math.Round(item.Latitude * 100000.0, 0);
                var newLongitude = Math.Round(item.Longitude * 100000.0, 0);

                if ((newLongitude != prevLongitude) || (newLatitude != prevLatitude))
                    abonentLocationDataInfo.Add(item);

                prevLongitude = newLongitude;
                prevLatitude = newLatitude;
            }

            // Empty input adds no track. Otherwise the track is appended, so its position in
            // abonentPathes is the index that AnimateTrack and GetShowTracks use, and only the
            // picture box is refreshed.
            if (abonentLocationDataInfo.Count > 0)
            {
                var abonentPath = new AbonentPath(abonentLocationDataInfo, trackThickness, color, radioAbonentName,
                                                  trackDescription, abonentId);
                abonentPathes.Add(abonentPath);
                ApplyZoom();
                ApplyOffset(false);
                pictureBox.Refresh();
            }
        }

        public override int ShowTracksCount
        {
            get { return abonentPathes.Count; }
        }

        public override List<TrackInfo> GetShowTracks()
        {
            // TrackInfo entries are built in abonentPathes order, so a list index here matches the
            // trackIndex that AnimateTrack expects.
            var listTracks = new List<TrackInfo>();
            foreach (AbonentPath path in abonentPathes)
                listTracks.Add(new TrackInfo(path.AbonentId, path.RadioAbonentName, path.Description, path.Color, path.LocationPoints));
            return listTracks;

        }

        /// <summary>
        /// Drives the track animation: AnimateTrack sets its interval and starts it, and
        /// AnimateTimer_Tick stops it at the end of the track.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Index of the point where the marker is drawn in the track chosen by animateTrackIndex;
        /// reset to 0 whenever the animation is cancelled or the animated track changes.
        /// </summary>
        private int trackPointIndex;
        private System.Drawing.Image animateMarkerImage;
        /// <summary>
        /// Set by InitialAnimateTrack and cleared by CancelAnimateTrack.
        /// </summary>
        private bool animateTrackRender = false;

        /// <summary>
        /// Перемещение по номеру трека и скорости
        /// </summary>
        /// <param name="trackIndex">Порядковый номер трека</param>
        /// <param name="speed">Скорость отображения, 0 - приостановить,
        /// -1 отменить</param>
        /// <param name="image"></param>
        public override void AnimateTrack(int trackIndex, int speed, BitmapImage image)
        {
            // A negative speed stops and resets the animation. Zero only stops the timer and keeps
            // the track and point, so a later positive speed for the same track resumes from
            // there.
            if (speed < 0)
            {
                timer.Stop();
                CancelAnimateTrack();
                return;
            }
            if (speed == 0)
            {
                timer.Stop();
                return;
            }
            // 1000 * 10000 is 10,000,000 ticks of 100 ns, which is one second, so speed means
            // points per second. Example: speed 4 gives 2,500,000 ticks, a 0.25 s interval.
            var speedInTicks = (int)Math.Round((double)1000 * 10000 / speed);
            timer.Interval = new TimeSpan(speedInTicks);
            // An out-of-range trackIndex still changes the interval but does not start the timer.
            if (trackIndex >= 0 && abonentPathes.Count > trackIndex)
            {
                InitialAnimateTrack(trackIndex, image);
                timer.Start();
            }

        }

        private void SetAnimateMarkerImage(BitmapImage image)
        {
            // A pack URI whose base path starts with "/Client;" points into an application
            // assembly, not a file on disk, so the built-in default icon is used.
            if (image.BaseUri != null && image.BaseUri.AbsolutePath.StartsWith("/Client;"))
            {
                animateMarkerImage = MapResources.IconDefault;
                return;
            }

            try
            {
                // The leading slash is stripped from the local path before it is opened as a file.
                // .ico files go through Icon so they can be converted to a Bitmap; other formats
                // load directly. Any failure, including a missing UriSource, falls back to the
                // default icon.
                string fileName = image.UriSource.LocalPath.StartsWith("/")
                                      ? image.UriSource.LocalPath.Substring(1)
                                      : image.UriSource.LocalPath;
                if (fileName.ToLower().EndsWith(".ico"))
                {
                    var icon = new Icon(fileName);
                    animateMarkerImage = icon.ToBitmap();
                    icon.Dispose();
                }
                else
                {
                    animateMarkerImage = System.Drawing.Image.FromFile(fileName);
                }
            }
            catch
            {
                animateMarkerImage = MapResources.IconDefault;
            }
        }

        private void AnimateTimer_Tick(object sender, EventArgs e)
        {
            // Draws the marker at trackPointIndex, then advances. Example: with 3 points, ticks
            // draw 0, 1 and 2; at index 3 the timer stops and the index is clamped to 2, so the
            // marker stays on the last point. A track index that is no longer valid, for example
            // after ClearTracks, stops and cancels the animation.
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
            {
                if (abonentPathes[animateTrackIndex].LocationPoints.Count > trackPointIndex)
                {
                    RenderType = 666;
                    Refresh();
                    // Only real timer ticks advance the index; calling this handler with a null
                    // sender redraws the current point without moving on.
                    if (sender != null)
                        trackPointIndex++;
                }
                else
                {
                    timer.Stop();
                    trackPointIndex = abonentPathes[animateTrackIndex].LocationPoints.Count - 1;
                }
            }
            else
            {
                timer.Stop();
                CancelAnimateTrack();
            }
        }

        /// <summary>
        /// Удаление всех треков.
        /// </summary>
        public override void ClearTracks()
        {
            // Resetting animateTrackIndex to -1 also makes a running timer cancel the animation on
            // its next tick.
            forceRenderAll = true;
            abonentPathes.Clear();
            animateTrackIndex = -1;
            trackPointIndex = 0;
            Refresh();
        }

        /// <summary>
        /// Первоначальные установки для перерисовки трека в анимации
        /// </summary>
        /// <param name="trackIndex">Порядковый номер трека</param>
        /// <param name="image">Пространственное положение маркера</param>
        public override void InitialAnimateTrack(int trackIndex, BitmapImage image)
        {
            // Switching to another track restarts at its first point and replaces the marker image
            // when one is given. Asking again for the current track keeps both, which is how a
            // paused animation resumes.
            if (animateTrackIndex != trackIndex)
            {
                animateTrackIndex = trackIndex;
                trackPointIndex = 0;
                if (image != null)
                    SetAnimateMarkerImage(image);
            }
            animateTrackRender = true;
        }


        /// <summary>
        /// Перемещение анимации коодинат на точку
        /// </summary>
        /// <param name="locationDataInfo">Координата точки трека</param>
        /// <param name="pointIndex">Порядковый номер трека</param>
        public override void ShowTrackPoint(LocationDataInfo locationDataInfo, int pointIndex)
        {
            // The marker moves only when the stored point at pointIndex matches the given location
            // by Equality, so a stale index from the caller cannot move it to a different point.
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
                if (abonentPathes[animateTrackIndex].LocationPoints.Count > pointIndex &&
                    abonentPathes[animateTrackIndex].LocationPoints[pointIndex].Equality(locationDataInfo))
                {
                    trackPointIndex = pointIndex;
                    RenderType = 666;
                    Refresh();
                }
        }

        /// <summary>
        /// Перемещение анимации коодинат на точку
        /// </summary>
        /// <param name="trackPointIndex">Порядковый номер трека</param>
        public override void ShowTrackPoint(int trackPointIndex)
        {
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
            {
                // The index is stored before the range check. An index past the end is kept
                // without a redraw, and a running timer then stops and clamps it to the last
                // point.
                this.trackPointIndex = trackPointIndex;
                if (abonentPathes[animateTrackIndex].LocationPoints.Count > this.trackPointIndex)
                {
                    RenderType = 666;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Отмена анимации
        /// </summary>
        public override void CancelAnimateTrack()
        {
            animateTrackIndex = -1;
            trackPointIndex = 0;
            animateTrackRender = false;
            Refresh();
        }

        public override int ShowCoverage(DisplayCoverageMapInfo ci)
        {
            // Builds the coverage rectangle in degrees, with X and Y as the minimum longitude and
            // latitude and the size as the span. In RectangleF terms, Top is therefore the minimum
            // latitude and Bottom the maximum.
            var rectangle = new RectangleF((float)ci.MinPosition.Longitude,
                                           (float)ci.MinPosition.Latitude,
                                           (float)ci.MaxPosition.Longitude - (float)ci.MinPosition.Longitude,
                                           (float)ci.MaxPosition.Latitude - (float)ci.MinPosition.Latitude );

            mapCoverage = new MapVectorCoverageInfo(ci.Bitmap, rectangle);
            // Pixel rectangles are computed for the current view first, so even when the method
            // returns 1 below, the coverage stays stored and positioned.
            ApplyZoomCoverage();
            ApplyOffsetCoverage();

            // Because Rectangle.Bottom is the maximum and Rectangle.Top the minimum latitude, this
            // returns 1 without moving the view when the rectangle lies wholly left or right of
            // the map, or when its latitude range reaches or passes the map's top or bottom edge.
            if ((mapCoverage.Rectangle.Right <= MapBounds.Left) || (mapCoverage.Rectangle.Left >= MapBounds.Right) ||
                (mapCoverage.Rectangle.Bottom >= MapBounds.Top) || (mapCoverage.Rectangle.Top <= MapBounds.Bottom))
                return 1;

            viewerX = ((mapCoverage.Rectangle.Left + mapCoverage.Rectangle.Right) / 2) - MapBounds.Left;
            viewerY = ((mapCoverage.Rectangle.Top + mapCoverage.Rectangle.Bottom) / 2) - MapBounds.Bottom;

            // This is the same fit as in ShowAll, widened by 1.2, so the visible span becomes
            // extent * 2 / 1.2. Example: a 1-degree coverage on a 10-degree map gives zoomX = 10 /
            // 1 / 2 * 1.2 = 6, and the coverage fills 60% of the view width.
            double zoomX = ((MapBounds.Right - MapBounds.Left) / (mapCoverage.Rectangle.Right - mapCoverage.Rectangle.Left)) / 2 * 1.2;
            double zoomY = ((MapBounds.Top - MapBounds.Bottom) / (mapCoverage.Rectangle.Top - mapCoverage.Rectangle.Bottom)) / 2 * 1.2;

            zoom = (zoomX > zoomY) ? zoomY : zoomX;

            updateInVScrool = false;
            updateInHScrool = false;

            ApplyZoom();
            ApplyOffset(true);

            // RenderType 0 and a new renderNumber go with the redraw after recentring, as in
            // BeginEditZone.
            RenderType = 0;
            renderNumber++;
            Refresh();

            // The handler is copied to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation.
            var evtHandler = OnShowCoverage;
            if (evtHandler != null)
                evtHandler(this, null);

            // 0 means the view was moved onto the coverage.
            return 0;
        }

        /// <summary>
        /// Вычисление смещения региона (рисунок покрытия) в зависимости от текущего масштаба карты и координат перемещения.
        /// </summary>
        private void ApplyOffsetCoverage()
        {
            // Does nothing without a coverage or with a non-positive longitude span. mapOffX and
            // mapOffY are the screen position of the map's left-bottom corner. Example: with
            // MapWidth 1000, zoom 1 and a 10-degree span, kx is 100 px per degree, and viewerX 5
            // gives rX 500 and mapOffX 0.
            if (mapCoverage == null)
                return;

            double kX = MapBounds.Right - MapBounds.Left;
            if (kX <= 0)
                return;

            double kx = (MapWidth * zoom) / kX;
            double ky = kXY * kx;

            double rX = (viewerX * kx);
            double rY = (viewerY * ky);

            int mapOffX = Convert.ToInt32((MapWidth / 2.0) - rX);
            int mapOffY = Convert.ToInt32((MapHeight / 2.0) + rY);

            // Y is flipped so north is up: the result's Y is the screen row of the minimum
            // latitude, and its negative height extends upward.
            mapCoverage.DrawRectangle = new Rectangle(mapCoverage.ZoomRectangle.X + mapOffX,
                                                      -(mapCoverage.ZoomRectangle.Y) + mapOffY,
                                                      mapCoverage.ZoomRectangle.Width,
                                                      -mapCoverage.ZoomRectangle.Height);
        }

        /// <summary>
        /// Вычиление прямоугольника покрытия в масштабе.
        /// </summary>
        private void ApplyZoomCoverage()
        {
            // Scales the degree rectangle to pixels measured from the map's left-bottom corner,
            // without the view offset that ApplyOffsetCoverage adds.
            if (mapCoverage == null)
                return;

            double kX = MapBounds.Right - MapBounds.Left;
            if (kX <= 0)
                return;

            double kx = (MapWidth * zoom) / kX;
            double ky = kXY * kx;

            int zx, zy, zw, zh;
            // Convert.ToInt32 rounds to the nearest integer and throws OverflowException outside
            // the int range, for example at extreme zoom. The rectangle then collapses to zero
            // size at the origin.
            try
            {
                zx = Convert.ToInt32((mapCoverage.Rectangle.X - MapBounds.Left) * kx);
                zy = Convert.ToInt32((mapCoverage.Rectangle.Y - MapBounds.Bottom) * ky);
                zw = Convert.ToInt32(mapCoverage.Rectangle.Width * kx);
                zh = Convert.ToInt32(mapCoverage.Rectangle.Height * ky);
            }
            catch
            {
                zx = 0;
                zy = 0;
                zw = 0;
                zh = 0;
            }
            mapCoverage.ZoomRectangle = new Rectangle(zx, zy, zw, zh);
        }

        public override void ClearCoverage()
        {
            mapCoverage = null;
            Refresh();
        }

        /// <summary>
        /// Zones shown on the map. Each keeps its source MapZoneInfo, ZoomPoints in pixels from the
        /// map's left-bottom corner, and Points in screen pixels.
        /// </summary>
        readonly List<MapVectorZoneInfo> mapZoneCollection = new List<MapVectorZoneInfo>();

        readonly List<MapVectorRouteInfo> mapRouteCollection = new List<MapVectorRouteInfo>();

        private int mapX, mapY, screenX, screenY;

        /// <summary>
        /// Блокировка перемещения карты.
        /// </summary>
        /// <param name="freeze">if set to <c>true</c> [freeze].</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Может не позволять перейти в полноэкранный режим.")]
        public override void FreezeMap(bool freeze)
        {
            // Does nothing until the map is loaded; freezing a host with zero width or height is
            // also ignored.
            if (!isLoaded)
                return;
            if (freeze)
            {
                if (windowsFormsHost.RenderSize.Width > 0 && windowsFormsHost.RenderSize.Height > 0)
                {
                    Point p;
                    try
                    {
                        // PointToScreen throws when the host is not connected to a presentation
                        // source; the map is then left unfrozen.
                        p = windowsFormsHost.PointToScreen(new Point(0, 0));
                    }
                    catch
                    {
                        return;
                    }
                    // The DPI is read from the Graphics of a 1x1 GDI+ bitmap. RenderSize is in
                    // 1/96-inch units, so at 144 DPI a host 400 units wide becomes a 600-pixel
                    // capture.
                    int dpiX, dpiY;
                    using (Bitmap b = new Bitmap(1, 1))
                    using (Graphics gfx = Graphics.FromImage(b))
                    {
                        dpiX = (int)gfx.DpiX;
                        dpiY = (int)gfx.DpiY;
                    }
                    Rectangle rect = dpiX == 96 && dpiY == 96
                                         ? new Rectangle(0, 0, (int)windowsFormsHost.RenderSize.Width, (int)windowsFormsHost.RenderSize.Height)
                                         : new Rectangle(0, 0, (int)(windowsFormsHost.RenderSize.Width * dpiX / 96.0),
                                                         (int)(windowsFormsHost.RenderSize.Height * dpiY / 96.0));
                    using (Bitmap bitmap = new Bitmap(rect.Width, rect.Height))
                    {
                        Graphics newGraph = Graphics.FromImage(bitmap);
                        // Copies the pixels now on screen under the host, saves them as BMP into a
                        // memory stream, and decodes them into a WPF frame for freezeImage.
                        newGraph.CopyFromScreen(new System.Drawing.Point((int)p.X, (int)p.Y), new System.Drawing.Point(0, 0), rect.Size);
                        newGraph.Dispose();
                        stream = new MemoryStream();
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                        // The stream stays open in a field for the decoder and is closed only when
                        // the map is unfrozen.
                        decoder = new BmpBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.Default);
                        freezeImage.Source = decoder.Frames[0];
                    }

                    // The snapshot takes the place of the live WinForms host, so the map looks
                    // unchanged while it cannot be moved.
                    freezeImage.Visibility = Visibility.Visible;
                    windowsFormsHost.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // Unfreezing releases the decoder and stream and shows the live host again.
                decoder = null;
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                windowsFormsHost.Visibility = Visibility.Visible;
                freezeImage.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Обновляет карту с учетом редактируемых точек.
        /// </summary>
        public override void RefreshPoints()
        {
            Refresh();
        }

        /// <summary>
        /// Отображает точку на карте.
        /// </summary>
        /// <param name="pointInfo">Информация о точке.</param>
        public override void RenderPoint(PointInfo pointInfo)
        {
            Refresh();
        }

        /// <summary>
        /// Начать создание точки.
        /// </summary>
        /// <param name="pointInfo"></param>
        public override bool BeginCreatePoint(PointInfo pointInfo)
        {
            // Always succeeds; the cross cursor marks placement mode until EndCreatePoint.
            newPointInfo = pointInfo;
            pictureBox.Cursor = System.Windows.Forms.Cursors.Cross;
            return true;
        }

        /// <summary>
        /// Окончить создание точки.
        /// </summary>
        /// <returns>Новые координаты.</returns>
        public override string EndCreatePoint()
        {
            // Returns "latitude;longitude" in invariant culture, for example "55.75;37.62". It
            // returns an empty string when no point is being created or the point still sits at
            // 0,0. Either way, creation mode ends.
            string newCoords = "";
            if (newPointInfo != null)
            {
                if ((newPointInfo.Latitude != 0) || (newPointInfo.Longitude != 0))
                    newCoords = newPointInfo.Latitude.ToString(CultureInfo.InvariantCulture) + ";" + newPointInfo.Longitude.ToString(CultureInfo.InvariantCulture);
            }
            newPointInfo = null;
            if (pictureBox != null)
            {
                pictureBox.Cursor = null;
                Refresh();
            }
            return newCoords;            
        }


        /// <summary>
        /// Отображает зоны на карте.
        /// </summary>
        /// <param name="mapZoneCollection"></param>
        public override void RenderMapZones(ObservableCollection<MapZoneInfo> mapZoneCollection)
        {
            // Replaces all zones; zones rejected by Mate.VerifyPoints with 3 are left out.
            this.mapZoneCollection.Clear();
            foreach (var item in mapZoneCollection)
            {
                if (Mate.VerifyPoints(item.Points, 3))
                {
                    var newZone = new MapVectorZoneInfo(item);
                    this.mapZoneCollection.Add(newZone);
                }
            }

            // With a non-positive longitude span, the zones are stored but neither projected nor
            // redrawn.
            double kX = MapBounds.Right - MapBounds.Left;
            if (kX <= 0)
                return;
            double kx = (MapWidth * zoom) / kX;
            double ky = kXY * kx;

            // First pass converts degrees to pixels from the map's left-bottom corner, with X as
            // longitude and Y as latitude. A coordinate that overflows int becomes 0.
            for (int i = 0; i < this.mapZoneCollection.Count; i++)
            {
                for (int j = 0; j < this.mapZoneCollection[i].MapZoneInfo.Points.Count; j++)
                {
                    int zx, zy;
                    try
                    {
                        zx = Convert.ToInt32((this.mapZoneCollection[i].MapZoneInfo.Points[j].X - MapBounds.Left) * kx);
                        zy = Convert.ToInt32((this.mapZoneCollection[i].MapZoneInfo.Points[j].Y - MapBounds.Bottom) * ky);
                    }
                    catch
                    {
                        zx = 0;
                        zy = 0;
                    }
                    this.mapZoneCollection[i].ZoomPoints[j].X = zx;
                    this.mapZoneCollection[i].ZoomPoints[j].Y = zy;
                }
            }

            // Second pass adds the view offset and flips Y. Example: with kx = 100, viewerX = 5
            // and MapWidth = 1000, mapOffX = 0, so a point 5 degrees right of MapBounds.Left lands
            // at x = 500, the centre.
            double rX = (viewerX * kx);
            double rY = (viewerY * ky);

            int mapOffX = Convert.ToInt32((MapWidth / 2) - rX);
            int mapOffY = Convert.ToInt32((MapHeight / 2) + rY);

            for (int i = 0; i < this.mapZoneCollection.Count; i++)
            {
                for (int j = 0; j < this.mapZoneCollection[i].ZoomPoints.Length; j++)
                {
                    this.mapZoneCollection[i].Points[j].X = this.mapZoneCollection[i].ZoomPoints[j].X + mapOffX;
                    this.mapZoneCollection[i].Points[j].Y = -this.mapZoneCollection[i].ZoomPoints[j].Y + mapOffY;
                }
            }
            
            Refresh();
        }

        /// <summary>
        /// Обновляет заданную зону (добавляет, если нет).
        /// </summary>
        /// <param name="mapZoneInfo"></param>
        /// <param name="add"></param>
        public override void RenderZone(MapZoneInfo mapZoneInfo, bool add)
        {
            // A zone that fails Mate.VerifyPoints is ignored entirely, even when a zone with its
            // id is already shown.
            if (!Mate.VerifyPoints(mapZoneInfo.Points, 3))
                return;

            // A known zone is updated in place: when the incoming info differs, visibility is
            // synced through SetShow and the point list is replaced. The zone is then reprojected
            // and recoloured in every case.
            MapVectorZoneInfo dMapZoneInfo = mapZoneCollection.FirstOrDefault(p => p.MapZoneInfo.ZoneId == mapZoneInfo.ZoneId);

            if (dMapZoneInfo != null)
            {
                if (!dMapZoneInfo.MapZoneInfo.Equals(mapZoneInfo))
                {
                    if (dMapZoneInfo.MapZoneInfo.IsShow != mapZoneInfo.IsShow)
                        dMapZoneInfo.MapZoneInfo.SetShow(mapZoneInfo.IsShow);
                    dMapZoneInfo.MapZoneInfo.Points.Clear();
                    for (int i = 0; i < mapZoneInfo.Points.Count; i++)
                        dMapZoneInfo.MapZoneInfo.Points.Add(mapZoneInfo.Points[i]);
                }
                ApplyZoneZoomAndOffset(mapZoneInfo.ZoneId);
                dMapZoneInfo.SetColor(mapZoneInfo.Color);
            }

            // An unknown id is added only when add is true; otherwise the call just redraws.
            if ((add) && (dMapZoneInfo == null))
            {
                mapZoneCollection.Add(new MapVectorZoneInfo(mapZoneInfo));
                ApplyZoneZoomAndOffset(mapZoneInfo.ZoneId);                 
            }

            Refresh();
        }

        /// <summary>
        /// Copy of the zone being edited between BeginEditZone and EndEditZone; null when no edit
        /// is in progress.
        /// </summary>
        MapVectorZoneInfo editMapZoneInfo;

        /// <summary>
        /// Включить режим правки зоны.
        /// </summary>
        /// <param name="zoneId"></param>
        public override bool BeginEditZone(int zoneId)
        {
            // Returns false when the zone is unknown or has fewer than three screen points.
            MapVectorZoneInfo mapZoneInfo = mapZoneCollection.FirstOrDefault(p => p.MapZoneInfo.ZoneId == zoneId);
            if (mapZoneInfo != null)
                if (mapZoneInfo.Points.Length > 2)
                {
                    editMapZoneInfo = mapZoneInfo.Copy();
                    var rectangle = new Rectangle { X = MapWidth / 2, Y = MapHeight / 2, Width = 0, Height = 0 };
                    double dMaxX = MapBounds.Right;
                    double dMaxY = MapBounds.Bottom;
                    double dMinX = MapBounds.Left;
                    double dMinY = MapBounds.Top;
                    for (int i = 0; i < mapZoneInfo.MapZoneInfo.Points.Count; i++)
                    {
                        // Each vertex is clamped into MapBounds before it extends the extent, so
                        // parts of a zone outside the map do not widen the fit. dMaxX ends as the
                        // smallest and dMinX as the largest clamped longitude; dMaxY and dMinY end
                        // as the largest and smallest latitude.
                        double nvX = Math.Max(Math.Min(mapZoneInfo.MapZoneInfo.Points[i].X, MapBounds.Right), MapBounds.Left);
                        double nvY = Math.Max(Math.Min(mapZoneInfo.MapZoneInfo.Points[i].Y, MapBounds.Top), MapBounds.Bottom);
                        if (dMaxX > nvX)
                            dMaxX = nvX;
                        if (dMinX < nvX)
                            dMinX = nvX;
                        if (dMaxY < nvY)
                            dMaxY = nvY;
                        if (dMinY > nvY)
                            dMinY = nvY;
                    }
                    // A zone that collapses to a line or a point after clamping has no area to
                    // fit, so editing is refused and the edit copy dropped.
                    if ((dMinX == dMaxX) || (dMaxY == dMinY))
                    {
                        editMapZoneInfo = null;
                        return false;
                    }
                    for (int i = 0; i < mapZoneInfo.Points.Length; i++)
                    {
                        int vX = Math.Max(Math.Min(mapZoneInfo.Points[i].X, MapWidth / 2), 0);
                        int vY = Math.Max(Math.Min(mapZoneInfo.Points[i].Y, MapHeight / 2), 0);
                        if (rectangle.X > vX)
                            rectangle.X = vX;
                        if (rectangle.Y > vY)
                            rectangle.Y = vY;
                        if (((rectangle.Width + rectangle.X) < vX))
                            rectangle.Width = vX - rectangle.X;
                        if (((rectangle.Height + rectangle.Y) < vY))
                            rectangle.Height = vY - rectangle.Y;
                    }
                    viewerX = ((dMinX + dMaxX) / 2) - MapBounds.Left;
                    viewerY = ((dMaxY + dMinY) / 2) - MapBounds.Bottom;
                    // This is the same 1.2-widened fit as in ShowCoverage, so the zone spans about
                    // 60% of the view width.
                    double zoomX = (((MapBounds.Right - MapBounds.Left) / (dMinX - dMaxX)) / 2) * 1.2;
                    double zoomY = (((MapBounds.Top - MapBounds.Bottom) / (dMaxY - dMinY)) / 2) * 1.2;
                    zoom = (zoomX > zoomY) ? zoomY : zoomX;
                    updateInVScrool = false;
                    updateInHScrool = false;
                    ApplyZoom();
                    ApplyOffset(true);
                    RenderType = 0;
                    renderNumber++;
                    Refresh();
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Завершить редактирование зоны.
        /// </summary>
        /// <param name="endEdit"></param>
        /// <param name="applyChange"></param>
        /// <returns></returns>
        public override string EndEditZone(bool endEdit, bool applyChange)
        {
            // Serialises the screen points of the edit copy through ScreenToGlobal as
            // "(lat,lon),(lat,lon)" in invariant culture, for example "(55.1,37.2),(55.3,37.4)".
            // The trailing comma is trimmed, and with no edit in progress the result is empty.
            var bul = new StringBuilder();
            if (editMapZoneInfo != null)
            {
                for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
                {
                    Point vPoint = ScreenToGlobal(editMapZoneInfo.Points[i]);
                    bul.Append("(");
                    bul.Append(vPoint.Y.ToString(CultureInfo.InvariantCulture));
                    bul.Append(",");
                    bul.Append(vPoint.X.ToString(CultureInfo.InvariantCulture));
                    bul.Append("),");
                }
                if (bul.Length > 0)
                    bul.Remove(bul.Length - 1, 1);
            }
            // With endEdit false, the current shape is returned and editing continues. With
            // endEdit true, the edit copy is dropped, and the map is redrawn only when the change
            // is not being applied.
            if (endEdit)
            {
                editMapZoneInfo = null;
                if (!applyChange)
                    Refresh();
            }
            return bul.ToString();
        }


        MapVectorZoneInfo createMapZoneInfo;

        /// <summary>
        /// Начать создание зоны.
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public override bool BeginCreateZone(System.Drawing.Color color)
        {
            // ToArgb gives a signed int, which ToString("X") prints as unpadded hex. Opaque red
            // becomes "#FFFF0000", but a colour with zero alpha loses its leading zeros, for
            // example "#FF" for transparent blue. The method always returns true.
            string rgb = "#" + color.ToArgb().ToString("X");
            createMapZoneInfo = new MapVectorZoneInfo(new MapZoneInfo(-1, "", rgb, true, ""));
            createZoneComplete = false;
            pictureBox.Cursor = System.Windows.Forms.Cursors.Cross;
            return true;
        }
        #endregion
    }
}
