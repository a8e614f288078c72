/*
 * Hosts an HTML map page inside a WPF WebBrowser and drives it by calling named script functions
 * through InvokeScript, keeping C# dictionaries of object markers, tracks, zones, routes and
 * points in step with what the page shows. LoadMap starts navigation to the embedded page. When
 * loading completes, the start view is read from settings or looked up in the background, and
 * DisplayMap initializes the page and sets pageIsLoad. Object updates that arrive earlier wait in
 * veldatixQueue and move into veldatixList once the page confirms each marker; if loading fails,
 * loadErrorPage turns most calls into no-ops. Preview keyboard and mouse handlers implement a
 * Ctrl-drag selection frame. An emergency mode hides every marker except one emergency object and
 * a rescue set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml;
using Common;
using Common.Location;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Point = System.Windows.Point;

namespace MapViewer
{
    public class MapGoogle : Map
    {
        /// <summary>
        /// Optional replacement for MessageBox.Show in ShowTrack's too-many-points question. When
        /// set, its bool result is taken as the Yes answer; when null, a plain MessageBox is shown
        /// instead.
        /// </summary>
        public static MessageBoxHookDelegate MessageBoxHook;

        /// <summary>
        /// Assigned in LoadMap, so localized strings, including the error page text, are only
        /// available once LoadMap has run.
        /// </summary>
        private ResourceManager resources;
        private readonly Grid parentGrid;
        private WebBrowser webBrowser;
        private ComExtend comExtend;
        /// <summary>
        /// Base folder for the fallback marker icon; methods append "/StationDefault.png" to it
        /// whenever an object has no icon file name.
        /// </summary>
        private readonly string iconsFolder = Mate.strAppFolder + @"Resources";

        /// <summary>
        /// Objects received before the page reported its map ready, keyed by object id. DisplayMap
        /// pushes each one to the page and then clears the queue, whether or not the page confirmed
        /// the marker.
        /// </summary>
        private readonly Dictionary<int, VeldatixGoogleObject> veldatixQueue = new Dictionary<int, VeldatixGoogleObject>();
        /// <summary>
        /// Queued object that a caller asked to centre on before the page was ready. Later requests
        /// overwrite it, so only the last one is honoured when DisplayMap flushes the queue.
        /// </summary>
        private VeldatixGoogleObject _veldatixQueueCenter;
        /// <summary>
        /// Objects whose markers the page confirmed through its CheckObject script; most later
        /// updates, searches and the selection frame work only on objects in this dictionary.
        /// </summary>
        private readonly Dictionary<int, VeldatixGoogleObject> veldatixList = new Dictionary<int, VeldatixGoogleObject>();
        /// <summary>
        /// Id of the object the view follows; -1 means none. SetCoordinates re-centres on this
        /// object after each position change.
        /// </summary>
        private int lookingForObjectId = -1;
        /// <summary>
        /// Id of the last object reported through OnObjectSelected; -1 means none. It keeps
        /// repeated clicks on one object from raising the event again.
        /// </summary>
        private int selectedObjectId = -1;

        /// <summary>
        /// Index into abonentPathes of the track being animated, or -1 when no animation marker
        /// exists. InitialAnimateTrack only re-creates the marker when this index changes.
        /// </summary>
        private int animateTrackIndex = -1;
        private string animateMarkerImagePath = "";

        /// <summary>
        /// Every track currently drawn, in the order added. Its indices are the track indices
        /// accepted by AnimateTrack, and its total point count drives the 5000-point limit in
        /// ShowTrack.
        /// </summary>
        private readonly List<AbonentPath> abonentPathes = new List<AbonentPath>();

        /// <summary>
        /// Fallback page height in pixels for DisplayMap, used when the grid has not been measured
        /// yet.
        /// </summary>
        private readonly int baseHeight;

        /// <summary>
        /// Becomes true only in DisplayMap, after the page's initialize call succeeds and CheckMap
        /// returns true; nearly every script call is gated on it.
        /// </summary>
        private bool pageIsLoad;
        public override bool IsLoaded { get { return pageIsLoad; } }

        /// <summary>
        /// Set when the error page is shown instead of the map. It stops queuing of objects, stops
        /// focus script calls, and makes webBrowser_LoadCompleted skip initialization for the error
        /// page itself.
        /// </summary>
        private bool loadErrorPage;
        /// <summary>
        /// Set once by Dispose. Most script wrappers check it so that nothing is invoked on the
        /// disposed browser.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Device-pixel scale of the parent grid, read in LoadMap from the composition target.
        /// Mouse positions in WPF units are multiplied by these before they go to the page; for
        /// example, at 1.5 a click at (100, 40) is sent as (150, 60).
        /// </summary>
        public double DpiFactorX;
        public double DpiFactorY;

        /// <summary>
        /// Objects kept visible while an emergency is shown, keyed by object id. It can hold
        /// objects that are not in veldatixList; RemoveEmergencyState deletes those markers again.
        /// </summary>
        private readonly Dictionary<int, VeldatixGoogleObject> rescueList = new Dictionary<int, VeldatixGoogleObject>();
        /// <summary>
        /// Drives track animation: each tick shows one track point, so the interval set in
        /// AnimateTrack decides the playback rate.
        /// </summary>
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Index of the next point of the animated track to show. ShowTrackPoint can move it when a
        /// caller seeks within the track.
        /// </summary>
        private int trackPointIndex;
        public ObservableCollection<MapZoneInfo> MapZoneCollection;
        public ObservableCollection<MapRouteInfo> MapRouteCollection;

        /// <summary>
        /// Selection-frame state. ctrlDown means Ctrl started frame mode; mousePress and mouseMove
        /// track the left button and whether it dragged; conturCreate means a frame exists on the
        /// page and its result has not been requested yet.
        /// </summary>
        private bool ctrlDown;
        private bool mousePress;
        private bool mouseMove;
        private bool conturCreate;
        /// <summary>
        /// True when Ctrl was already held as the browser got focus. It stops the key-down handler
        /// from entering frame mode until Ctrl has been released once.
        /// </summary>
        private bool ctrlHeldOnFocus;
        /// <summary>
        /// True between BeginCreateZone/BeginCreateRoute and the matching End call, so that Escape
        /// removes the last vertex of the shape being drawn.
        /// </summary>
        private bool zoneIsCreate;
        private bool routeIsCreate;
        /// <summary>
        /// The emergency object, drawn through the separate emergency script functions rather than
        /// as a normal marker. Non-null means emergency mode is on.
        /// </summary>
        private VeldatixGoogleObject emergencyVeldatixObject;

        /// <summary>
        /// Takes the zone and route collections from the caller. Zones are filtered into a new
        /// collection; the route collection is kept as the same instance.
        /// </summary>
        public MapGoogle(Grid grid, double baseHeight, ObservableCollection<MapZoneInfo> mapZoneCollection, ObservableCollection<MapRouteInfo> mapRouteCollection)
        {
            parentGrid = grid;

            MapZoneCollection = mapZoneCollection;
            // Replaces the reference assigned on the line above with a new collection that holds
            // only zones passing Mate.VerifyPoints with 3; the caller's collection is left
            // unchanged.
            MapZoneCollection = new ObservableCollection<MapZoneInfo>();
            foreach (MapZoneInfo zone in mapZoneCollection)
                if (Mate.VerifyPoints(zone.Points, 3))
                    MapZoneCollection.Add(zone);
            MapRouteCollection = mapRouteCollection;

            // The timer is created stopped; AnimateTrack sets its interval and starts it.
            timer = new DispatcherTimer();
            timer.Tick += AnimateTimer_Tick;

            // The double is truncated before subtracting, so a base height of 600.9 gives 600 - 50
            // = 550 pixels.
            this.baseHeight = (int) baseHeight - 50;
        }

        #region

        /// <summary>
        /// Builds the browser, wires all handlers and starts navigation. Load results arrive later
        /// through webBrowser_LoadCompleted, so no map call works until DisplayMap has run.
        /// </summary>
        public override void LoadMap()
        {
            Assembly exeAssembly = Assembly.GetExecutingAssembly();
            resources = new ResourceManager("MapViewer.Localization.LocalizationStrings", exeAssembly);
            webBrowser = new WebBrowser();
            comExtend = new ComExtend(this);
            // The scripting object is set before any navigation starts, so the page's script can
            // reach it through window.external.
            webBrowser.ObjectForScripting = comExtend;
            webBrowser.SnapsToDevicePixels = true;
            webBrowser.PreviewKeyDown += webBrowser_PreviewKeyDown;
            webBrowser.PreviewKeyUp += webBrowser_PreviewKeyUp;
            webBrowser.PreviewMouseMove += webBrowser_PreviewMouseMove;
            webBrowser.PreviewMouseLeftButtonDown += webBrowser_PreviewMouseLeftButtonDown;
            webBrowser.PreviewMouseLeftButtonUp += webBrowser_PreviewMouseLeftButtonUp;
            webBrowser.PreviewMouseRightButtonUp += webBrowser_PreviewMouseRightButtonUp;
            webBrowser.GotFocus += webBrowser_GotFocus;

            // LoadCompleted is attached before navigation begins so that the first completed load
            // reaches webBrowser_LoadCompleted.
            webBrowser.LoadCompleted += webBrowser_LoadCompleted;
            parentGrid.Children.Add(webBrowser);
            // Script error dialogs are switched off after every navigation, because the underlying
            // browser object used by HideScriptErrors may not exist before the first navigation.
            webBrowser.Navigated += (s, e) => HideScriptErrors(webBrowser, true);

            // The DPI factors are read after the browser is added to the grid. If the grid has no
            // presentation source yet, they keep their previous values.
            PresentationSource source = PresentationSource.FromVisual(parentGrid);
            if (source != null)
                if (source.CompositionTarget != null)
                {
                    DpiFactorX = source.CompositionTarget.TransformToDevice.M11;
                    DpiFactorY = source.CompositionTarget.TransformToDevice.M22;
                }

            try
            {
                // The page ships as a manifest resource. A null stream means the resource is
                // absent, and the error page is shown instead.
                Stream install = exeAssembly.GetManifestResourceStream("MapViewer.GoogleMap.htm");
                if (install != null)
                    webBrowser.NavigateToStream(install);
                else
                {
                    // The flag is set before navigating to the error page so that its
                    // LoadCompleted event does not try to initialize a map.
                    loadErrorPage = true;
                    webBrowser.NavigateToString("<html><head><meta http-equiv='Content-Type' content='text/html; charset=utf-8'></head><h1 align='center'>" +
                                                resources.GetString("MapCanNotLoad") + "</h1></html>");
                }
            }
            catch
            {
                // Any exception while opening or navigating to the resource stream also ends in
                // the error page.
                loadErrorPage = true;
                webBrowser.NavigateToString("<html><head><meta http-equiv='Content-Type' content='text/html; charset=utf-8'></head><h1 align='center'>" +
                                            resources.GetString("MapCanNotLoad") + "</h1></html>");
            }
        }

        /// <summary>
        /// If Ctrl is down when the browser gains focus, frame mode is blocked until Ctrl is
        /// released. Otherwise keyboard focus is handed into the page through its SetFocus script.
        /// A negative Mate.GetAsyncKeyState result is taken as the key being held.
        /// </summary>
        private void webBrowser_GotFocus(object sender, RoutedEventArgs e)
        {
            if (Mate.GetAsyncKeyState(System.Windows.Forms.Keys.LControlKey) < 0
                || Mate.GetAsyncKeyState(System.Windows.Forms.Keys.RControlKey) < 0)
                ctrlHeldOnFocus = true;
            else if (!isDisposed && !loadErrorPage)
                webBrowser.InvokeScript("SetFocus");
        }

        /// <summary>
        /// Every left press resets the drag flag. With Ctrl frame mode on, it starts a frame at the
        /// scaled cursor position and marks the event handled so the page does not receive the
        /// click.
        /// </summary>
        private void webBrowser_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mousePress = true;
            mouseMove = false;
            if (ctrlDown)
            {
                if (!isDisposed)
                {
                    Point p = e.GetPosition(webBrowser);
                    webBrowser.InvokeScript("SetContur", p.X*DpiFactorX, p.Y*DpiFactorY);
                    conturCreate = true;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// While the left button is held in Ctrl frame mode, each move resizes the frame to the
        /// scaled cursor position and records that a drag happened.
        /// </summary>
        private void webBrowser_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (mousePress && ctrlDown)
            {
                if (!isDisposed)
                {
                    Point p = e.GetPosition(webBrowser);
                    webBrowser.InvokeScript("SetConturSize", p.X*DpiFactorX, p.Y*DpiFactorY);
                    conturCreate = true;
                    mouseMove = true;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Every left release is marked handled. If a frame exists, mouse capture is released and
        /// the page is asked for the frame's result: GetConturInfo after a drag, or
        /// GetIconSizeConturInfo after a plain Ctrl-click.
        /// </summary>
        private void webBrowser_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            mousePress = false;
            e.Handled = true;
            if (conturCreate)
            {
                conturCreate = false;
                Mouse.Capture(null);
                // mouseMove is read before it is reset below, which is why the reset comes after
                // this call.
                webBrowser.InvokeScript(mouseMove ? "GetConturInfo" : "GetIconSizeConturInfo");
            }
            mouseMove = false;
        }

        private void webBrowser_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Handles Escape, F1 and Ctrl; every key is then marked handled in WPF routing.
        /// </summary>
        private void webBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    {
                        // Escape removes the last vertex of a zone being created, otherwise of a
                        // route being created. Zone creation is checked first when both flags are
                        // set.
                        if (zoneIsCreate)
                            DeleteCreateZoneLastVertex();
                        else if (routeIsCreate)
                            DeleteCreateRouteLastVertex();
                        break;
                    }

                case Key.F1:
                    {
                        RaiseShowHelp();
                        break;
                    }

                case Key.LeftCtrl:
                case Key.RightCtrl:
                    {
                        // Frame mode starts only if Ctrl was not already held when focus arrived
                        // and neither mouse button is down, so pressing Ctrl in the middle of a
                        // click does not start a frame. The mouse is captured so moves and the
                        // release still reach the browser outside its bounds.
                        if (!ctrlHeldOnFocus && Mate.GetAsyncKeyState(System.Windows.Forms.Keys.LButton) >= 0
                            && Mate.GetAsyncKeyState(System.Windows.Forms.Keys.RButton) >= 0)
                        {
                            webBrowser.Focus();
                            Mouse.Capture(webBrowser);
                            ctrlDown = true;
                        }
                        break;
                    }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Releasing Ctrl clears the focus-time block and ends frame mode. If a frame was still
        /// being drawn with the button held, its result is requested now instead of on button
        /// release. Keyboard focus then goes back into the page.
        /// </summary>
        private void webBrowser_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                ctrlHeldOnFocus = false;
                if (ctrlDown)
                {
                    ctrlDown = false;
                    Mouse.Capture(null);
                    if (conturCreate)
                        webBrowser.InvokeScript(mouseMove ? "GetConturInfo" : "GetIconSizeConturInfo");
                }
                if (!isDisposed && !loadErrorPage)
                    webBrowser.InvokeScript("SetFocus");
            }
            e.Handled = true;
        }

        public override event EventHandlerObjectSelected OnObjectSelected;

        public override event EventHandlerMouseRightClick OnMouseRightClick;

        public override event EventHandler OnShowHelp;

        public override event EventHandler<MapConturEventArgs> MapConturEvent;

        /// <summary>
        /// Raised by ShowCoverage after every coverage image is sent, with null event arguments.
        /// </summary>
        public override event EventHandler OnShowCoverage;

        /// <summary>
        /// Stops animation and forgets confirmed objects. The page's unload script runs only if the
        /// map had loaded. The browser is blanked and disposed once, and isDisposed guards later
        /// calls and repeated Dispose calls.
        /// </summary>
        public override void Dispose()
        {
            timer.Stop();
            veldatixList.Clear();
            if (webBrowser != null)
            {
                if (pageIsLoad && !isDisposed)
                    webBrowser.InvokeScript("unload");
                if (!isDisposed)
                {
                    webBrowser.Navigate("about:blank");
                    webBrowser.Dispose();
                    isDisposed = true;
                }
            }
        }

        /// <summary>
        /// Before the page is ready, an object counts as existing if it is waiting in the queue.
        /// After a load failure, nothing exists.
        /// </summary>
        public override bool Exists(int objectId)
        {
            if (pageIsLoad)
                return veldatixList.ContainsKey(objectId);
            return !loadErrorPage && veldatixQueue.ContainsKey(objectId);
        }

        public override string GetFileName()
        {
            return "";
        }

        /// <summary>
        /// Adds or updates one object marker. There are three paths: the emergency object updates
        /// the emergency marker and its list copy; a loaded page adds or updates a normal marker;
        /// an unready page updates the queue. Each field group is compared first, so an update that
        /// changes only the note makes a single SetTitle call.
        /// </summary>
        public override void ShowVeldatixObject(MapVeldatixInfo mapVeldatixInfo, bool isCenter)
        {
            if (pageIsLoad)
            {
                // The emergency object is drawn by its own marker. Changes are copied to both the
                // emergency copy and any normal list entry with the same id, so both agree when
                // emergency mode ends.
                if (emergencyVeldatixObject != null && emergencyVeldatixObject.ObjectId == mapVeldatixInfo.VeldatixId)
                {
                    VeldatixGoogleObject frontVeldatixObject = veldatixList.ContainsKey(mapVeldatixInfo.VeldatixId) ? veldatixList[mapVeldatixInfo.VeldatixId] : null;
                    if (emergencyVeldatixObject.Latitude != mapVeldatixInfo.Latitude || emergencyVeldatixObject.Longitude != mapVeldatixInfo.Longitude)
                    {
                        emergencyVeldatixObject.Latitude = mapVeldatixInfo.Latitude;
                        emergencyVeldatixObject.Longitude = mapVeldatixInfo.Longitude;
                        if (frontVeldatixObject != null)
                        {
                            frontVeldatixObject.Latitude = mapVeldatixInfo.Latitude;
                            frontVeldatixObject.Longitude = mapVeldatixInfo.Longitude;
                        }
                        SetEmergencyCoordinates();
                    }
                    if (emergencyVeldatixObject.Title != mapVeldatixInfo.Title || emergencyVeldatixObject.Note != mapVeldatixInfo.Note)
                    {
                        emergencyVeldatixObject.Title = mapVeldatixInfo.Title;
                        emergencyVeldatixObject.Note = mapVeldatixInfo.Note;
                        if (frontVeldatixObject != null)
                        {
                            frontVeldatixObject.Title = mapVeldatixInfo.Title;
                            frontVeldatixObject.Note = mapVeldatixInfo.Note;
                        }
                        SetEmergencyTitle();
                    }
                    if (emergencyVeldatixObject.IconFileName != mapVeldatixInfo.IconFileName)
                    {
                        emergencyVeldatixObject.IconFileName = mapVeldatixInfo.IconFileName;
                        if (frontVeldatixObject != null)
                            frontVeldatixObject.IconFileName = mapVeldatixInfo.IconFileName;
                        SetEmergencyIcon(mapVeldatixInfo.IconFileName);
                    }
                    if (!emergencyVeldatixObject.NoteColor.Equals(mapVeldatixInfo.NoteColor))
                    {
                        emergencyVeldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
                        if (frontVeldatixObject != null)
                            frontVeldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
                        ChangeEmergencyNoteColor();
                    }
                    // A status colour change is only stored on the list entry; no script call is
                    // made for the emergency marker. The early return also skips centering.
                    if (frontVeldatixObject != null && !frontVeldatixObject.BaseColor.Equals(mapVeldatixInfo.StatusColor))
                        frontVeldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
                    return;
                }
                else
                {
                    if (veldatixList.ContainsKey(mapVeldatixInfo.VeldatixId))
                    {
                        VeldatixGoogleObject veldatixObject = veldatixList[mapVeldatixInfo.VeldatixId];
                        if (veldatixObject.Latitude != mapVeldatixInfo.Latitude || veldatixObject.Longitude != mapVeldatixInfo.Longitude)
                        {
                            veldatixObject.Latitude = mapVeldatixInfo.Latitude;
                            veldatixObject.Longitude = mapVeldatixInfo.Longitude;
                            SetCoordinates(veldatixList[mapVeldatixInfo.VeldatixId]);
                        }
                        if (veldatixObject.Title != mapVeldatixInfo.Title || veldatixObject.Note != mapVeldatixInfo.Note)
                        {
                            veldatixObject.Title = mapVeldatixInfo.Title;
                            veldatixObject.Note = mapVeldatixInfo.Note;
                            SetTitle(veldatixList[mapVeldatixInfo.VeldatixId]);
                        }
                        if (veldatixObject.IconFileName != mapVeldatixInfo.IconFileName)
                        {
                            veldatixObject.IconFileName = mapVeldatixInfo.IconFileName;
                            SetIcon(mapVeldatixInfo.VeldatixId, mapVeldatixInfo.IconFileName);
                        }
                        if (!veldatixObject.NoteColor.Equals(mapVeldatixInfo.NoteColor))
                        {
                            veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
                            ChangeNoteColor(veldatixObject);
                        }
                        if (!veldatixObject.BaseColor.Equals(mapVeldatixInfo.StatusColor))
                        {
                            veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
                            ChangeStatusColor(veldatixObject);
                        }
                    }
                    else
                    {
                        // New object: the marker is created first, then CheckObject asks the page
                        // whether it exists. Only a confirmed object enters veldatixList and gets
                        // its colours pushed. If the check fails or throws, the object is kept
                        // nowhere, and a later call treats it as new again.
                        VeldatixGoogleObject veldatixObject = new VeldatixGoogleObject
                        {
                            Latitude = mapVeldatixInfo.Latitude,
                            Longitude = mapVeldatixInfo.Longitude,
                            ObjectId = mapVeldatixInfo.VeldatixId,
                            Title = mapVeldatixInfo.Title,
                            Note = mapVeldatixInfo.Note,
                            IconFileName = mapVeldatixInfo.IconFileName,
                            NoteColor = mapVeldatixInfo.NoteColor,
                            BaseColor = mapVeldatixInfo.StatusColor
                        };

                        if (pageIsLoad)
                        {
                            AddToMap(veldatixObject, false);
                            try
                            {
                                if ((bool) webBrowser.InvokeScript("CheckObject", mapVeldatixInfo.VeldatixId))
                                {
                                    veldatixList.Add(mapVeldatixInfo.VeldatixId, veldatixObject);
                                    ChangeNoteColor(veldatixObject);
                                    ChangeStatusColor(veldatixObject);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else if (!loadErrorPage && !veldatixQueue.ContainsKey(mapVeldatixInfo.VeldatixId))
                            veldatixQueue.Add(mapVeldatixInfo.VeldatixId, veldatixObject);
                    }
                }
                // Centering applies to both the update and the add paths, but not to the emergency
                // path, which returned above.
                if (isCenter)
                    CenterMap(mapVeldatixInfo.Latitude, mapVeldatixInfo.Longitude);
            }
            else if (!loadErrorPage)
            {
                // Page not ready: the queued copy is overwritten with every field from the update.
                // InfoVisible is not part of the update and keeps its value.
                if (veldatixQueue.ContainsKey(mapVeldatixInfo.VeldatixId))
                {
                    VeldatixGoogleObject veldatixObject = veldatixQueue[mapVeldatixInfo.VeldatixId];
                    veldatixObject.Latitude = mapVeldatixInfo.Latitude;
                    veldatixObject.Longitude = mapVeldatixInfo.Longitude;
                    veldatixObject.Title = mapVeldatixInfo.Title;
                    veldatixObject.Note = mapVeldatixInfo.Note;
                    veldatixObject.IconFileName = mapVeldatixInfo.IconFileName;
                    veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
                    veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
                }
                else
                {
                    VeldatixGoogleObject veldatixObject = new VeldatixGoogleObject
                    {
                        Latitude = mapVeldatixInfo.Latitude,
                        Longitude = mapVeldatixInfo.Longitude,
                        ObjectId = mapVeldatixInfo.VeldatixId,
                        Title = mapVeldatixInfo.Title,
                        Note = mapVeldatixInfo.Note,
                        IconFileName = mapVeldatixInfo.IconFileName,
                        NoteColor = mapVeldatixInfo.NoteColor,
                        BaseColor = mapVeldatixInfo.StatusColor
                    };

                    veldatixQueue.Add(mapVeldatixInfo.VeldatixId, veldatixObject);
                }
                // Remembers which queued object to centre on once the page is ready; DisplayMap
                // performs the move.
                if (isCenter)
                    _veldatixQueueCenter = veldatixQueue[mapVeldatixInfo.VeldatixId];
            }
        }

        /// <summary>
        /// The emergency object is located through its own script. Other ids are located only if
        /// the page confirmed them; queued or unknown ids are ignored.
        /// </summary>
        public override void MoveToObject(int objectId, bool showOnTop)
        {
            if (emergencyVeldatixObject != null && emergencyVeldatixObject.ObjectId == objectId)
                FindEmergencyObject();
            else if (veldatixList.ContainsKey(objectId))
                FindObject(objectId);
        }

        public override void MoveToPosition(double latitude, double longitude)
        {
            CenterMap(latitude, longitude);
        }

        /// <summary>
        /// Clearing the selection first means a later click on a re-added object with the same id
        /// raises OnObjectSelected again.
        /// </summary>
        public override void RemoveObject(int objectId)
        {
            if (selectedObjectId == objectId)
                selectedObjectId = -1;
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    veldatixList.Remove(objectId);
                    DeleteFromMap(objectId);
                }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId))
                veldatixQueue.Remove(objectId);
        }

        /// <summary>
        /// Title changes are sent through SetTitle, which sends both title and note; unchanged
        /// titles make no call.
        /// </summary>
        public override void SetObjectTitle(int objectId, string title)
        {
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId) && veldatixList[objectId].Title != title)
                {
                    veldatixList[objectId].Title = title;
                    SetTitle(veldatixList[objectId]);
                }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId) && veldatixQueue[objectId].Title != title)
                veldatixQueue[objectId].Title = title;
        }

        /// <summary>
        /// Notes are shown together with the title, so a note change also goes through SetTitle.
        /// </summary>
        public override void SetObjectNote(int objectId, string note)
        {
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId) && veldatixList[objectId].Note != note)
                {
                    veldatixList[objectId].Note = note;
                    SetTitle(veldatixList[objectId]);
                }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId) && veldatixQueue[objectId].Note != note)
                veldatixQueue[objectId].Note = note;
        }

        /// <summary>
        /// No comparison is made here, so every call sends the colour to the page even when it is
        /// unchanged.
        /// </summary>
        public override void SetObjectNoteColor(int objectId, Color color)
        {
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    veldatixList[objectId].NoteColor = color;
                    ChangeNoteColor(veldatixList[objectId]);
                }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId))
                veldatixQueue[objectId].NoteColor = color;
        }

        public override void SetObjectIcon(int objectId, string fileName)
        {
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId))
                    if (veldatixList[objectId].IconFileName != fileName)
                    {
                        veldatixList[objectId].IconFileName = fileName;
                        SetIcon(objectId, fileName);
                    }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId))
                if (veldatixQueue[objectId].IconFileName != fileName)
                    veldatixQueue[objectId].IconFileName = fileName;
        }

        /// <summary>
        /// Hiding info makes SetTitle send empty title and note strings, which blanks the label
        /// while keeping the stored values for when it is shown again.
        /// </summary>
        public override void SetObjectInfoVisible(int objectId, bool infoVisible)
        {
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId) && veldatixList[objectId].InfoVisible != infoVisible)
                {
                    veldatixList[objectId].InfoVisible = infoVisible;
                    SetTitle(veldatixList[objectId]);
                }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId) && veldatixQueue[objectId].InfoVisible != infoVisible)
                veldatixQueue[objectId].InfoVisible = infoVisible;
        }

        public override void SetObjectStatusColor(int objectId, Color color)
        {
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    veldatixList[objectId].BaseColor = color;
                    ChangeStatusColor(veldatixList[objectId]);
                }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId))
                veldatixQueue[objectId].BaseColor = color;
        }

        /// <summary>
        /// "Empty" status is shown as light grey background, using the same path as
        /// SetObjectStatusColor.
        /// </summary>
        public override void SetObjectStatusEmpty(int objectId)
        {
            if (pageIsLoad)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    veldatixList[objectId].BaseColor = Color.LightGray;
                    ChangeStatusColor(veldatixList[objectId]);
                }
            }
            else if (!loadErrorPage && veldatixQueue.ContainsKey(objectId))
                veldatixQueue[objectId].BaseColor = Color.LightGray;
        }

        /// <summary>
        /// Does nothing until at least one object has been confirmed on the page.
        /// </summary>
        public override void ShowAll(List<int> listVeldatixId)
        {
            if (veldatixList.Count > 0)
                ShowAllObjectsOnMap(listVeldatixId);
        }

        /// <summary>
        /// Follows the object from now on. If it is already confirmed, the view moves to it
        /// immediately; otherwise SetCoordinates moves it on its first position update.
        /// </summary>
        public override void StartLookFor(int objectId)
        {
            lookingForObjectId = objectId;
            if (veldatixList.ContainsKey(objectId))
                MoveToObject(objectId, true);
        }

        public override void StopLookFor()
        {
            lookingForObjectId = -1;
        }

        #endregion

        #region

        /// <summary>
        /// показать путь станции
        /// </summary>
        public override void ShowTrack(List<LocationDataInfo> locationPoints, int trackThickness, System.Windows.Media.Color color,
                                       string radioAbonentName, string trackDescription, int abonentId)
        {
            // An empty list adds nothing: no track is stored and no prompt is shown.
            if (locationPoints.Count == 0)
                return;

            // The limit counts stored points across all tracks already shown, after duplicates
            // were removed. For example, tracks of 4000 and 1200 points give 5200 > 5000, and the
            // user is asked to clear them. Yes clears all tracks and continues with the new one;
            // No drops the new track.
            if (abonentPathes.Sum(abonentPath => abonentPath.LocationPoints.Count) > 5000)
                if (MessageBoxHook != null)
                {
                    if (MessageBoxHook(resources.GetString("GoogleMap - TooManyTracks") + "\n" + resources.GetString("GoogleMap - QuestionClearTracks"),
                        (string)Application.Current.Resources["confirmationName"], MessageBoxButton.YesNo, MessageBoxImage.Exclamation, false))
                        ClearTracks();
                    else
                        return;
                }
                else if (MessageBox.Show(resources.GetString("GoogleMap - TooManyTracks") + "\n" + resources.GetString("GoogleMap - QuestionClearTracks"), "", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                    ClearTracks();
                else
                    return;

            double lastLat = 0;
            double lastLon = 0;
            // points feeds the page; newLocationPoints keeps the matching source records for
            // animation and GetShowTracks. Only consecutive repeats are dropped, so A, A, B, A
            // becomes A, B, A.
            PointArray points = new PointArray();
            List<LocationDataInfo> newLocationPoints = new List<LocationDataInfo>();
            foreach (LocationDataInfo ldi in locationPoints)
            {
                // отсеим дубликаты координат, иначе могут возникать ошибки при отрисовке на карте
                double lat = ldi.Latitude;
                double lon = ldi.Longitude;
                if (lat != lastLat || lon != lastLon)
                {
                    points.Add(new RoutePoint(ldi.Latitude, ldi.Longitude));
                    newLocationPoints.Add(ldi);
                    lastLat = lat;
                    lastLon = lon;
                }
            }

            if (points.Count > 0)
            {
                // The stored path holds only the deduplicated records, never the padding points
                // added below, so a one-point track animates as a single point.
                AbonentPath abtPath = new AbonentPath(newLocationPoints, trackThickness, color, radioAbonentName, trackDescription, abonentId);
                abonentPathes.Add(abtPath);

                if (points.Count == 1) // для локации только в одной точке нужны координаты еще как минимум в 4-х точках
                {
                    double lat = points[0].Latitude;
                    double lon = points[0].Longitude;
                    // Pads a lone fix into a tiny diamond 1e-6 degrees across that ends back at
                    // the original point.
                    points.Add(new RoutePoint(lat, lon + 1e-6));
                    points.Add(new RoutePoint(lat + 1e-6, lon));
                    points.Add(new RoutePoint(lat, lon - 1e-6));
                    points.Add(new RoutePoint(lat - 1e-6, lon));
                    points.Add(new RoutePoint(lat, lon));
                }

                // Media.Color.ToString gives "#AARRGGBB"; removing the two characters after '#'
                // drops the alpha, so "#FF3366CC" is sent as "#3366CC".
                ShowTrack(points, trackThickness, color.ToString().Remove(1, 2));
            }
        }

        /// <summary>
        /// Re-applies map settings and user points, then re-creates every confirmed marker by
        /// deleting and re-adding it so that the new settings take effect on each one.
        /// </summary>
        public override void RefreshMap()
        {
            SetMapSettings();
            RefreshPoints();
            foreach (VeldatixGoogleObject veldatixObject in veldatixList.Values)
            {
                DeleteFromMap(veldatixObject.ObjectId);
                AddToMap(veldatixObject, false);
            }
        }

        public override int ShowTracksCount { get { return abonentPathes.Count; } }

        /// <summary>
        /// Builds a fresh TrackInfo list in display order, so the index of each item matches the
        /// track index AnimateTrack expects.
        /// </summary>
        public override List<TrackInfo> GetShowTracks()
        {
            List<TrackInfo> trackInfoCollection = new List<TrackInfo>();
            foreach (AbonentPath abonentPath in abonentPathes)
                trackInfoCollection.Add(new TrackInfo(abonentPath.AbonentId, abonentPath.RadioAbonentName,
                                                      abonentPath.Description, abonentPath.Color,
                                                      abonentPath.LocationPoints));
            return trackInfoCollection;
        }

        /// <summary>
        /// Speed is points per second. A negative value stops and removes the animation marker;
        /// zero pauses and keeps both the marker and the position. Otherwise the interval is
        /// 10,000,000 ticks (one second) divided by speed; for example, 4 gives 2,500,000 ticks, or
        /// 0.25 s. An out-of-range index updates the interval but does not start the timer.
        /// </summary>
        public override void AnimateTrack(int trackIndex, int speed, BitmapImage image)
        {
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
            int interval = (int)Math.Round(10000000.0 / speed);
            timer.Interval = new TimeSpan(interval);
            if (trackIndex >= 0 && abonentPathes.Count > trackIndex)
            {
                // Starting the same track again keeps its current point, because
                // InitialAnimateTrack only resets state when the index changes.
                InitialAnimateTrack(trackIndex, image);
                timer.Start();
            }
        }

        /// <summary>
        /// Shows the current point and then advances. At the end of the track, the timer stops and
        /// the index rewinds to 0 while the marker stays on the last point. If the animated track
        /// index is no longer valid, for example after ClearTracks, animation is cancelled.
        /// </summary>
        private void AnimateTimer_Tick(object sender, EventArgs e)
        {
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
            {
                if (abonentPathes[animateTrackIndex].LocationPoints.Count > trackPointIndex)
                {
                    ShowTrackPoint(abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex], trackPointIndex);
                    trackPointIndex++;
                }
                else
                {
                    timer.Stop();
                    trackPointIndex = 0;
                }
            }
            else
            {
                timer.Stop();
                CancelAnimateTrack();
            }
        }

        /// <summary>
        /// Before the page is ready, stored tracks are kept, since nothing could have been drawn.
        /// </summary>
        public override void ClearTracks()
        {
            if (!pageIsLoad)
                return;
            ScriptClearTracks();
            abonentPathes.Clear();
        }

        /// <summary>
        /// Creates the animation marker at the track's first point only when the track changes,
        /// resetting the point index to 0.
        /// </summary>
        public override void InitialAnimateTrack(int trackIndex, BitmapImage image)
        {
            if (!pageIsLoad)
                return;
            if (animateTrackIndex != trackIndex)
            {
                animateTrackIndex = trackIndex;
                trackPointIndex = 0;
                // Images whose base URI path starts with "/Client;" are replaced by the default
                // station icon file. Any other image is referenced by the local path of its source
                // URI, with a leading slash removed.
                if (image.BaseUri != null && image.BaseUri.AbsolutePath.StartsWith("/Client;"))
                    animateMarkerImagePath = iconsFolder + "/StationDefault.png";
                else
                    animateMarkerImagePath = image.UriSource.LocalPath.StartsWith("/")
                                                 ? image.UriSource.LocalPath.Substring(1) : image.UriSource.LocalPath;
                // Date and time are formatted with the current culture's short date ("d") and
                // short time ("t") patterns.
                string date = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Time.ToString("d");
                string time = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Time.ToString("t");
                webBrowser.InvokeScript("SetAnimateMarker", abonentPathes[animateTrackIndex].AbonentId,
                                        abonentPathes[animateTrackIndex].LocationPoints[0].Latitude,
                                        abonentPathes[animateTrackIndex].LocationPoints[0].Longitude,
                                        animateMarkerImagePath, date, time);
            }
        }

        /// <summary>
        /// Moves the animation marker to a given record. If the record is the same instance stored
        /// at pointIndex, the timer's position jumps there as well, so playback resumes from the
        /// seek point.
        /// </summary>
        public override void ShowTrackPoint(LocationDataInfo locationDataInfo, int pointIndex)
        {
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
            {
                if (trackPointIndex != pointIndex && ReferenceEquals(abonentPathes[animateTrackIndex].LocationPoints[pointIndex], locationDataInfo))
                    trackPointIndex = pointIndex;
                double latitude = locationDataInfo.Latitude;
                double longitude = locationDataInfo.Longitude;
                DateTime time = locationDataInfo.Time;
                string date = time.ToString("d");
                string clock = time.ToString("t");
                try
                {
                    // Script failures while moving the marker are ignored.
                    webBrowser.InvokeScript("MoveAnimateMarker", latitude, longitude, date, clock);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moves the marker to a point by index without changing the timer's position, so a running
        /// animation continues from where it was.
        /// </summary>
        public override void ShowTrackPoint(int pointIndex)
        {
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex && abonentPathes[animateTrackIndex].LocationPoints.Count > pointIndex)
            {
                LocationDataInfo locationDataInfo = abonentPathes[animateTrackIndex].LocationPoints[pointIndex];
                double latitude = locationDataInfo.Latitude;
                double longitude = locationDataInfo.Longitude;
                DateTime time = locationDataInfo.Time;
                string date = time.ToString("d");
                string clock = time.ToString("t");
                try
                {
                    webBrowser.InvokeScript("MoveAnimateMarker", latitude, longitude, date, clock);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Before the page is ready, or after disposal, this returns early and the animation state
        /// is left as it was.
        /// </summary>
        public override void CancelAnimateTrack()
        {
            if (!pageIsLoad || isDisposed)
                return;
            animateTrackIndex = -1;
            trackPointIndex = 0;
            webBrowser.InvokeScript("DeleteAnimateMarker");
        }

        #endregion

        #region

        /// <summary>
        /// Encodes the coverage bitmap as PNG in memory and sends it as Base64 with its south-west
        /// and north-east corners. OnShowCoverage is raised and 0 returned even when the page is
        /// not ready and nothing was drawn.
        /// </summary>
        public override int ShowCoverage(DisplayCoverageMapInfo ci)
        {
            string imageBase64 = new Func<Bitmap, string>(image =>
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            })
                .Invoke(ci.Bitmap);

            ShowCoverage(imageBase64, ci.MinPosition.Latitude, ci.MinPosition.Longitude, ci.MaxPosition.Latitude, ci.MaxPosition.Longitude);
            
            if (OnShowCoverage != null)
                OnShowCoverage.Invoke(this, null);

            return 0;
        }

        public override void ClearCoverage()
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearCoverage");
        }

        public override void FreezeMap(bool freeze)
        {
        }

        /// <summary>
        /// Removes all user points from the page, then redraws those marked ShowOnMap from
        /// MapSettings.
        /// </summary>
        public override void RefreshPoints()
        {
            ClearPoints();
            if (MapSettings.PointsInfoCollection.Count > 0)
                foreach (PointInfo pointInfo in MapSettings.PointsInfoCollection)
                    if (pointInfo.ShowOnMap)
                        ShowPoint(pointInfo);
        }

        /// <summary>
        /// Shows or removes one user point depending on its ShowOnMap flag.
        /// </summary>
        public override void RenderPoint(PointInfo pointInfo)
        {
            if (pointInfo.ShowOnMap)
                ShowPoint(pointInfo);
            else
                ClearPoint(pointInfo.Id);
        }

        /// <summary>
        /// Returns true only when the page is ready and the point's icon file could be loaded;
        /// otherwise no placement starts.
        /// </summary>
        public override bool BeginCreatePoint(PointInfo pointInfo)
        {
            return BeginCreatePointScript(pointInfo);
        }

        public override string EndCreatePoint()
        {
            return EndCreatePointScript();
        }

        #endregion

        #region

        /// <summary>
        /// Replaces the zone collection with the zones that pass Mate.VerifyPoints with 3, clears
        /// every zone on the page, and draws the visible ones.
        /// </summary>
        public override void RenderMapZones(ObservableCollection<MapZoneInfo> mapZoneCollection)
        {
            MapZoneCollection = new ObservableCollection<MapZoneInfo>();
            foreach (MapZoneInfo zone in mapZoneCollection)
                if (Mate.VerifyPoints(zone.Points, 3))
                    MapZoneCollection.Add(zone);
            ClearZones();
            RenderMapZones();
        }

        private void RenderMapZones()
        {
            foreach (MapZoneInfo zone in MapZoneCollection)
                if (zone.IsShow)
                    if (zone.Points.Count > 2)
                        RenderMapZone(zone, false);
        }

        /// <summary>
        /// Draws one zone, or opens it for editing when edit is true. Point.Y is latitude and
        /// Point.X is longitude. Consecutive duplicate vertices are dropped, and at least three
        /// must remain: A, A, B, C is drawn as A, B, C, while A, A, B is rejected. Returns true
        /// only when editing began.
        /// </summary>
        private bool RenderMapZone(MapZoneInfo mapZoneInfo, bool edit)
        {
            if (mapZoneInfo == null || mapZoneInfo.Points.Count < 3)
                return false;

            bool redactorMode = false;

            PointArray points = new PointArray();

            double lastLat = 0;
            double lastLon = 0;

            foreach (Point point in mapZoneInfo.Points)
            {
                double lat = point.Y;
                double lon = point.X;
                if (lat != lastLat || lon != lastLon)
                {
                    points.Add(new RoutePoint(lat, lon));
                    lastLat = lat;
                    lastLon = lon;
                }
            }
            if (points.Count < 3)
                return false;

            if (edit)
                redactorMode = BeginEditZoneScript(mapZoneInfo.ZoneId, points, mapZoneInfo.Color.Remove(1, 2));
            else
                ShowZone(mapZoneInfo.ZoneId, points, mapZoneInfo.Color.Remove(1, 2));

            return redactorMode;
        }

        /// <summary>
        /// A zone is added to the collection only if no zone with its id exists yet; an existing
        /// entry with that id stays in the collection. The given zone is then drawn or removed
        /// according to IsShow.
        /// </summary>
        public override void RenderZone(MapZoneInfo mapZoneInfo, bool add)
        {
            if (!Mate.VerifyPoints(mapZoneInfo.Points, 3))
                return;
            if (add)
                if (MapZoneCollection.FirstOrDefault(p => p.ZoneId == mapZoneInfo.ZoneId) == null)
                    MapZoneCollection.Add(mapZoneInfo);
            if (mapZoneInfo.IsShow)
                RenderMapZone(mapZoneInfo, false);
            else
                ClearZone(mapZoneInfo.ZoneId);
        }

        /// <summary>
        /// An unknown id gives null, which RenderMapZone rejects with false.
        /// </summary>
        public override bool BeginEditZone(int zoneId)
        {
            MapZoneInfo mapZoneInfo = MapZoneCollection.FirstOrDefault(p => p.ZoneId == zoneId);
            return RenderMapZone(mapZoneInfo, true);
        }

        /// <summary>
        /// With endEdit, edit mode is finished and applyChange is passed to the page; otherwise the
        /// current geometry is read and editing continues. The page replies with "lat;lon" lines
        /// joined by '\n'. Commas become dots, so "55,1;82,9\n55,2;83,0" becomes
        /// "(55.1,82.9),(55.2,83.0)". An empty reply or "error" gives "".
        /// </summary>
        public override string EndEditZone(bool endEdit, bool applyChange)
        {
            string data = "";
            string points = endEdit ? EndEditZoneScript(applyChange) : GetEditZoneInfoScript();
            if (!string.IsNullOrEmpty(points) && points != "error")
            {
                string[] pnts = points.Split('\n');
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < pnts.Length; i++)
                {
                    string[] tmp = pnts[i].Split(';');
                    sb.Append("(");
                    sb.Append(tmp[0].Replace(',', '.'));
                    sb.Append(",");
                    sb.Append(tmp[1].Replace(',', '.'));
                    sb.Append("),");
                }
                if (sb.Length > 0)
                    sb.Remove(sb.Length - 1, 1);

                data = sb.ToString();
            }
            return data;
        }

        /// <summary>
        /// ToArgb printed as hex is "AARRGGBB" for an opaque colour; Substring(2) drops the alpha,
        /// so red becomes "#FF0000".
        /// </summary>
        public override bool BeginCreateZone(Color color)
        {
            string c = "#" + color.ToArgb().ToString("X").Substring(2);
            zoneIsCreate = true;
            return BeginCreateZoneScript(c);
        }

        /// <summary>
        /// Ends zone drawing and converts the reply in the same "(lat,lon)" format as EndEditZone.
        /// A final vertex equal to the first one closes the ring and is dropped, so
        /// "1;2\n3;4\n5;6\n1;2" yields three points.
        /// </summary>
        public override string EndCreateZone(bool endEdit, bool applyChange)
        {
            string data = "";
            string points = EndCreateZoneScript();
            zoneIsCreate = false;
            if (!string.IsNullOrEmpty(points))
            {
                string[] pnts = points.Split('\n');
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < pnts.Length; i++)
                {
                    if (i == pnts.Length - 1 && i > 0 && pnts[i] == pnts[0])
                        break;
                    string[] tmp = pnts[i].Split(';');
                    sb.Append("(");
                    sb.Append(tmp[0].Replace(',', '.'));
                    sb.Append(",");
                    sb.Append(tmp[1].Replace(',', '.'));
                    sb.Append("),");
                }
                if (sb.Length > 0)
                    sb.Remove(sb.Length - 1, 1);

                data = sb.ToString();
            }
            return data;
        }

        #endregion

        #region

        /// <summary>
        /// The route collection is taken as given with no point check, unlike zones. All routes on
        /// the page are cleared and the visible ones redrawn.
        /// </summary>
        public override void RenderMapRoutes(ObservableCollection<MapRouteInfo> mapRouteCollection)
        {
            MapRouteCollection = mapRouteCollection;
            ClearRoutes();
            RenderMapRoutes();
        }

        private void RenderMapRoutes()
        {
            foreach (MapRouteInfo route in MapRouteCollection)
                if (route.IsShow)
                    if (route.Points.Count >= 2)
                        RenderMapRoute(route, false);
        }

        /// <summary>
        /// Draws one route, or opens it for editing. Consecutive duplicate points are dropped, and
        /// at least two must remain. Key points are collected from every input point, duplicates
        /// included, and are passed only when the route is shown, not when it is edited. The line
        /// width is fixed at 4.
        /// </summary>
        private bool RenderMapRoute(MapRouteInfo mapRouteInfo, bool edit)
        {
            if (mapRouteInfo == null || mapRouteInfo.Points.Count < 2)
                return false;

            bool redactorMode = false;

            PointArray points = new PointArray();
            PointArray keyPoints = new PointArray();

            double lastLat = 0;
            double lastLon = 0;
            foreach (RoutePoint point in mapRouteInfo.Points)
            {
                if (point.Latitude != lastLat || point.Longitude != lastLon)
                {
                    lastLat = point.Latitude;
                    lastLon = point.Longitude;
                    points.Add(point);
                }
                if (point.IsKeyPoint)
                    keyPoints.Add(point);
            }
            if (points.Count > 1)
            {
                if (edit)
                    redactorMode = BeginEditRouteScript(mapRouteInfo.RouteId, points, 4, mapRouteInfo.Color.Remove(1, 2));
                else
                    ShowRoute(mapRouteInfo.RouteId, points, 4, mapRouteInfo.Color.Remove(1, 2), keyPoints);
            }
            return redactorMode;
        }

        /// <summary>
        /// Adds the route only when its id is not in the collection yet, then shows or removes it
        /// by IsShow. Unlike RenderZone, no point check is made.
        /// </summary>
        public override void RenderRoute(MapRouteInfo mapRouteInfo, bool add)
        {
            if (add)
                if (MapRouteCollection.FirstOrDefault(p => p.RouteId == mapRouteInfo.RouteId) == null)
                    MapRouteCollection.Add(mapRouteInfo);
            if (mapRouteInfo.IsShow)
                RenderMapRoute(mapRouteInfo, false);
            else
                ClearRoute(mapRouteInfo.RouteId);
        }

        public override bool BeginEditRoute(int routeId)
        {
            MapRouteInfo mapRouteInfo = MapRouteCollection.FirstOrDefault(p => p.RouteId == routeId);
            return RenderMapRoute(mapRouteInfo, true);
        }

        /// <summary>
        /// Returns the route as XML such as &lt;Points&gt;&lt;Point Lat="55.1" Lon="82.9" Name=""
        /// KeyPoint="" /&gt;&lt;/Points&gt;, without an XML declaration. Name and KeyPoint are
        /// always empty, so key point flags set before editing are not returned. An empty reply
        /// gives "".
        /// </summary>
        public override string EndEditRoute(bool endEdit, bool applyChange)
        {
            string data = "";
            string points = endEdit ? EndEditRouteScript(applyChange) : GetEditRouteInfoScript();
            if (!string.IsNullOrEmpty(points))
            {
                string[] pnts = points.Split('\n');
                XmlDocument xDoc = new XmlDocument();
                XmlNode pointsNode = xDoc.CreateElement("Points");
                xDoc.AppendChild(pointsNode);
                for (int i = 0; i < pnts.Length; i++)
                {
                    string[] tmp = pnts[i].Split(';');
                    XmlNode pointNode = xDoc.CreateElement("Point");
                    XmlAttribute attr = xDoc.CreateAttribute("Lat");
                    attr.Value = tmp[0].Replace(',', '.');
                    pointNode.Attributes.Append(attr);
                    attr = xDoc.CreateAttribute("Lon");
                    attr.Value = tmp[1].Replace(',', '.');
                    pointNode.Attributes.Append(attr);
                    attr = xDoc.CreateAttribute("Name");
                    attr.Value = "";
                    pointNode.Attributes.Append(attr);
                    attr = xDoc.CreateAttribute("KeyPoint");
                    attr.Value = "";
                    pointNode.Attributes.Append(attr);
                    pointsNode.AppendChild(pointNode);
                }
                data = xDoc.InnerXml;
            }
            return data;
        }

        /// <summary>
        /// Colour is converted as in BeginCreateZone.
        /// </summary>
        public override bool BeginCreateRoute(Color color, int radius)
        {
            string c = "#" + color.ToArgb().ToString("X").Substring(2);
            routeIsCreate = true;
            return BeginCreateRouteScript(c);
        }

        /// <summary>
        /// Needs at least two reply lines; a single point gives "". A final point equal to the
        /// first one is dropped, as for zones, and the rest is returned in EndEditRoute's XML form.
        /// </summary>
        public override string EndCreateRoute(bool endEdit, bool applyChange)
        {
            string data = "";
            string points = EndCreateRouteScript();
            routeIsCreate = false;
            if (!string.IsNullOrEmpty(points))
            {
                string[] pnts = points.Split('\n');
                if (pnts.Length > 1)
                {
                    XmlDocument xDoc = new XmlDocument();
                    XmlNode pointsNode = xDoc.CreateElement("Points");
                    xDoc.AppendChild(pointsNode);
                    for (int i = 0; i < pnts.Length; i++)
                    {
                        if (i == pnts.Length - 1 && i > 0 && pnts[i] == pnts[0])
                            break;
                        string[] tmp = pnts[i].Split(';');
                        XmlNode pointNode = xDoc.CreateElement("Point");
                        XmlAttribute attr = xDoc.CreateAttribute("Lat");
                        attr.Value = tmp[0].Replace(',', '.');
                        pointNode.Attributes.Append(attr);
                        attr = xDoc.CreateAttribute("Lon");
                        attr.Value = tmp[1].Replace(',', '.');
                        pointNode.Attributes.Append(attr);
                        attr = xDoc.CreateAttribute("Name");
                        attr.Value = "";
                        pointNode.Attributes.Append(attr);
                        attr = xDoc.CreateAttribute("KeyPoint");
                        attr.Value = "";
                        pointNode.Attributes.Append(attr);
                        pointsNode.AppendChild(pointNode);
                    }
                    data = xDoc.InnerXml;
                }
            }
            return data;
        }

        #endregion

        /// <summary>
        /// Does nothing before the page is ready. Every call replaces the emergency marker. Only
        /// the first call after normal mode rebuilds the rescue set and hides the other markers.
        /// Later calls just move and relabel the emergency marker, leaving the rescue set
        /// unchanged.
        /// </summary>
        public override void SetEmergencyState(MapVeldatixInfo emergencyVeldatix, List<MapVeldatixInfo> rescList)
        {
            if (!pageIsLoad)
                return;

            bool hasEmergencyVeldatixObject = emergencyVeldatixObject != null;
            emergencyVeldatixObject = new VeldatixGoogleObject
            {
                Latitude = emergencyVeldatix.Latitude,
                Longitude = emergencyVeldatix.Longitude,
                ObjectId = emergencyVeldatix.VeldatixId,
                Title = emergencyVeldatix.Title,
                Note = emergencyVeldatix.Note,
                IconFileName = emergencyVeldatix.IconFileName,
                NoteColor = emergencyVeldatix.NoteColor,
                BaseColor = emergencyVeldatix.StatusColor
            };
            AddToMap(emergencyVeldatixObject, true);

            if (!hasEmergencyVeldatixObject)
            {
                rescueList.Clear();

                // Confirmed objects listed in rescList, other than the emergency object itself,
                // stay visible. All others lose their marker and are flagged IsHide so
                // RemoveEmergencyState can restore them.
                foreach (VeldatixGoogleObject veldatixObject in veldatixList.Values)
                    if (rescList.FirstOrDefault(p => p.VeldatixId == veldatixObject.ObjectId) != null && veldatixObject.ObjectId != emergencyVeldatixObject.ObjectId)
                        rescueList.Add(veldatixObject.ObjectId, veldatixObject);
                    else
                    {
                        DeleteFromMap(veldatixObject.ObjectId);
                        veldatixObject.IsHide = true;
                    }

                // Rescue objects are brought up to date with the same field-by-field comparison as
                // ShowVeldatixObject. An object not yet in veldatixList gets a marker and, once
                // confirmed, is stored only in rescueList.
                foreach (MapVeldatixInfo mapVeldatixInfo in rescList)
                    if (mapVeldatixInfo.VeldatixId != emergencyVeldatixObject.ObjectId)
                    {
                        if (veldatixList.ContainsKey(mapVeldatixInfo.VeldatixId))
                        {
                            VeldatixGoogleObject veldatixObject = veldatixList[mapVeldatixInfo.VeldatixId];
                            if (veldatixObject.Latitude != mapVeldatixInfo.Latitude || veldatixObject.Longitude != mapVeldatixInfo.Longitude)
                            {
                                veldatixObject.Latitude = mapVeldatixInfo.Latitude;
                                veldatixObject.Longitude = mapVeldatixInfo.Longitude;
                                SetCoordinates(veldatixList[mapVeldatixInfo.VeldatixId]);
                            }
                            if (veldatixObject.Title != mapVeldatixInfo.Title || veldatixObject.Note != mapVeldatixInfo.Note)
                            {
                                veldatixObject.Title = mapVeldatixInfo.Title;
                                veldatixObject.Note = mapVeldatixInfo.Note;
                                SetTitle(veldatixList[mapVeldatixInfo.VeldatixId]);
                            }
                            if (veldatixObject.IconFileName != mapVeldatixInfo.IconFileName)
                            {
                                veldatixObject.IconFileName = mapVeldatixInfo.IconFileName;
                                SetIcon(mapVeldatixInfo.VeldatixId, mapVeldatixInfo.IconFileName);
                            }
                            if (!veldatixObject.NoteColor.Equals(mapVeldatixInfo.NoteColor))
                            {
                                veldatixObject.NoteColor = mapVeldatixInfo.NoteColor;
                                ChangeNoteColor(veldatixObject);
                            }
                            if (!veldatixObject.BaseColor.Equals(mapVeldatixInfo.StatusColor))
                            {
                                veldatixObject.BaseColor = mapVeldatixInfo.StatusColor;
                                ChangeStatusColor(veldatixObject);
                            }
                        }
                        else
                        {
                            VeldatixGoogleObject veldatixObject = new VeldatixGoogleObject
                            {
                                Latitude = mapVeldatixInfo.Latitude,
                                Longitude = mapVeldatixInfo.Longitude,
                                ObjectId = mapVeldatixInfo.VeldatixId,
                                Title = mapVeldatixInfo.Title,
                                Note = mapVeldatixInfo.Note,
                                IconFileName = mapVeldatixInfo.IconFileName,
                                NoteColor = mapVeldatixInfo.NoteColor,
                                BaseColor = mapVeldatixInfo.StatusColor
                            };

                            AddToMap(veldatixObject, false);
                            try
                            {
                                if ((bool) webBrowser.InvokeScript("CheckObject", mapVeldatixInfo.VeldatixId))
                                {
                                    rescueList.Add(mapVeldatixInfo.VeldatixId, veldatixObject);
                                    ChangeNoteColor(veldatixObject);
                                    ChangeStatusColor(veldatixObject);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                // A second pass hides any confirmed object still outside the rescue set, which
                // covers a normal marker whose id equals the emergency object.
                IEnumerable<VeldatixGoogleObject> hide = veldatixList.Values.Where(veldatixObject => !rescueList.ContainsKey(veldatixObject.ObjectId));
                foreach (VeldatixGoogleObject veldatixObject in hide)
                {
                    DeleteFromMap(veldatixObject.ObjectId);
                    veldatixObject.IsHide = true;
                }
            }

            // A position of exactly 0,0 is treated as unknown and does not move the view.
            if (emergencyVeldatixObject != null)
                if (emergencyVeldatixObject.Latitude != 0 || emergencyVeldatixObject.Longitude != 0)
                    MoveToPosition(emergencyVeldatixObject.Latitude, emergencyVeldatixObject.Longitude);
        }

        /// <summary>
        /// Removes the emergency marker and the markers added only for rescue, then restores every
        /// marker hidden on entry and clears the rescue set.
        /// </summary>
        public override void RemoveEmergencyState()
        {
            if (!pageIsLoad)
                return;

            if (emergencyVeldatixObject != null)
            {
                DeleteEmergencyObjectFromMap();
                emergencyVeldatixObject = null;
            }

            // Rescue objects that are also in veldatixList are normal markers that stay on the
            // map; only the rescue-only ones are deleted.
            IEnumerable<VeldatixGoogleObject> del = rescueList.Values.Where(veldatixObject => !veldatixList.ContainsKey(veldatixObject.ObjectId));
            foreach (VeldatixGoogleObject veldatixObject in del)
                DeleteFromMap(veldatixObject.ObjectId);

            IEnumerable<VeldatixGoogleObject> add = veldatixList.Values.Where(veldatixObject => veldatixObject.IsHide);
            foreach (VeldatixGoogleObject veldatixObject in add)
            {
                AddToMap(veldatixObject, false);
                veldatixObject.IsHide = false;
            }

            rescueList.Clear();
        }

        #region

        /// <summary>
        /// Creates a marker through SetMarker, or through SetEmergencyMarker when emergency is
        /// true. A missing icon falls back to the default file. Title and note are sent empty when
        /// info is hidden, and the colours are sent as "#RRGGBB" without alpha.
        /// </summary>
        private void AddToMap(VeldatixGoogleObject veldatix, bool emergency)
        {
            string iconFile = veldatix.IconFileName;
            if (string.IsNullOrEmpty(iconFile))
                iconFile = iconsFolder + "/StationDefault.png";
            string title = "";
            string note = "";
            if (veldatix.InfoVisible)
            {
                title = veldatix.Title;
                if (!string.IsNullOrEmpty(veldatix.Note))
                    note = veldatix.Note;
            }
            string back = "#" + veldatix.BaseColor.ToArgb().ToString("X").Substring(2);
            string letter = "#" + veldatix.NoteColor.ToArgb().ToString("X").Substring(2);

            if (!isDisposed)
            {
                if (emergency)
                    webBrowser.InvokeScript("SetEmergencyMarker", veldatix.ObjectId,
                                            iconFile, title, note, back, letter, veldatix.Latitude, veldatix.Longitude);
                else
                    webBrowser.InvokeScript("SetMarker", veldatix.ObjectId, iconFile, title, note, back, letter, veldatix.Latitude,
                                            veldatix.Longitude);
            }
        }

        private void DeleteFromMap(int objectId)
        {
            if (!isDisposed)
                this.webBrowser.InvokeScript("DelMarker", objectId);
        }

        private void DeleteEmergencyObjectFromMap()
        {
            if (!isDisposed)
                this.webBrowser.InvokeScript("DelEmergencyMarker");
        }

        /// <summary>
        /// Script exceptions while locating an object are ignored.
        /// </summary>
        private void FindObject(int objectId)
        {
            if (!isDisposed)
                try
                {
                    this.webBrowser.InvokeScript("FindObject", objectId);
                }
                catch (Exception)
                {
                }
        }

        private void FindEmergencyObject()
        {
            if (!isDisposed)
                webBrowser.InvokeScript("FindEmergencyObject");
        }

        /// <summary>
        /// Sends the status colour as "#RRGGBB"; for example, Color.LightGray (ARGB FFD3D3D3)
        /// becomes "#D3D3D3".
        /// </summary>
        private void ChangeStatusColor(VeldatixGoogleObject veldatix)
        {
            string back = "#" + veldatix.BaseColor.ToArgb().ToString("X").Substring(2);
            if (!isDisposed)
                webBrowser.InvokeScript("ChangeBackColor", veldatix.ObjectId, back);
        }

        private void ChangeNoteColor(VeldatixGoogleObject veldatix)
        {
            string letter = "#" + veldatix.NoteColor.ToArgb().ToString("X").Substring(2);
            if (!isDisposed)
                webBrowser.InvokeScript("ChangeNoteColor", veldatix.ObjectId, letter);
        }

        private void ChangeEmergencyNoteColor()
        {
            if (emergencyVeldatixObject != null)
            {
                string letter = "#" + emergencyVeldatixObject.NoteColor.ToArgb().ToString("X").Substring(2);
                if (!isDisposed)
                    webBrowser.InvokeScript("ChangeEmergencyNoteColor", letter);
            }
        }

        /// <summary>
        /// Sends title and note together. Both are empty when the object's info is hidden, and a
        /// null or empty note is sent as "".
        /// </summary>
        private void SetTitle(VeldatixGoogleObject veldatix)
        {
            string title = "";
            string note = "";
            if (veldatix.InfoVisible)
            {
                title = veldatix.Title;
                if (!string.IsNullOrEmpty(veldatix.Note))
                    note = veldatix.Note;
            }
            if (!isDisposed)
                webBrowser.InvokeScript("SetTitle", veldatix.ObjectId, title, note);
        }

        private void SetEmergencyTitle()
        {
            if (emergencyVeldatixObject != null)
            {
                string title = "";
                string note = "";
                if (emergencyVeldatixObject.InfoVisible)
                {
                    title = emergencyVeldatixObject.Title;
                    if (!string.IsNullOrEmpty(emergencyVeldatixObject.Note))
                        note = emergencyVeldatixObject.Note;
                }
                if (!isDisposed)
                    webBrowser.InvokeScript("SetEmergencyTitle", title, note);
            }
        }

        /// <summary>
        /// An empty file name means the default station icon.
        /// </summary>
        private void SetIcon(int objectId, string iconFile)
        {
            if (string.IsNullOrEmpty(iconFile))
                iconFile = iconsFolder + "/StationDefault.png";
            if (!isDisposed)
                this.webBrowser.InvokeScript("SetIcon", objectId, iconFile);
        }

        private void SetEmergencyIcon(string iconFile)
        {
            if (emergencyVeldatixObject != null)
            {
                if (string.IsNullOrEmpty(iconFile))
                    iconFile = iconsFolder + "/StationDefault.png";
                if (!isDisposed)
                    webBrowser.InvokeScript("SetEmergencyIcon", iconFile);
            }
        }

        /// <summary>
        /// Moves the marker, then re-centres on it when it is the object being followed.
        /// </summary>
        private void SetCoordinates(VeldatixGoogleObject veldatix)
        {
            this.webBrowser.InvokeScript("SetCoordinates", veldatix.ObjectId, veldatix.Latitude, veldatix.Longitude);
            if (veldatix.ObjectId == lookingForObjectId && !isDisposed)
                MoveToObject(veldatix.ObjectId, true);
        }

        private void SetEmergencyCoordinates()
        {
            if (emergencyVeldatixObject != null)
                webBrowser.InvokeScript("SetEmergencyCoordinates", emergencyVeldatixObject.Latitude,
                                        emergencyVeldatixObject.Longitude);
        }

        /// <summary>
        /// Joins ids with ';' using the invariant culture, so [3, 17, 42] becomes "3;17;42". A null
        /// list or an empty list sends "", and the page decides what that means.
        /// </summary>
        private void ShowAllObjectsOnMap(IEnumerable<int> listVeldatixId)
        {
            if (!pageIsLoad || isDisposed)
                return;
            string idList = "";
            if (listVeldatixId != null)
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (int id in listVeldatixId)
                {
                    stringBuilder.Append(id.ToString(CultureInfo.InvariantCulture));
                    stringBuilder.Append(";");
                }
                idList = stringBuilder.ToString();
                if (idList.Length > 0)
                    idList = idList.Substring(0, idList.Length - 1);
            }
            webBrowser.InvokeScript("ShowAllObjectsOnMap", idList);
        }

        /// <summary>
        /// Centering is suppressed while a selection frame is being drawn, so the map does not move
        /// under the frame.
        /// </summary>
        private void CenterMap(double latitude, double longitude)
        {
            if (pageIsLoad && !isDisposed && !conturCreate)
                webBrowser.InvokeScript("CenterMap", latitude, longitude);
        }

        private void ShowTrack(PointArray points, int thickness, string color)
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ShowTrack", points, thickness, color);
        }

        private void ShowCoverage(string image, double minLatitude, double minLongitude, double maxLatitude, double maxLongitude)
        {
            // The image goes to the page as a data URI.
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ShowCoverage", "data:image/png;base64," + image, minLatitude, minLongitude, maxLatitude, maxLongitude);
        }

        private void ScriptClearTracks()
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearTracks");
        }

        private void ShowRoute(int routeId, PointArray points, int thickness, string color, PointArray keyPoints)
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ShowRoute", routeId, points, thickness, color, keyPoints);
        }

        /// <summary>
        /// Returns true when the edit request was sent, which depends only on the page being ready
        /// and not disposed, not on any reply from the page.
        /// </summary>
        private bool BeginEditRouteScript(int routeId, PointArray points, int thickness, string color)
        {
            bool redactorMode = false;
            if (pageIsLoad && !isDisposed)
            {
                webBrowser.InvokeScript("BeginEditRoute", routeId, points, thickness, color);
                redactorMode = true;
            }
            return redactorMode;
        }

        /// <summary>
        /// A reply that is not a string gives "".
        /// </summary>
        private string GetEditRouteInfoScript()
        {
            string points = "";
            if (pageIsLoad && !isDisposed)
            {
                string result = webBrowser.InvokeScript("GetEditRouteInfo") as string;
                if (result != null)
                    points = result;
            }
            return points;
        }

        private string EndEditRouteScript(bool applyChange)
        {
            string points = "";
            if (pageIsLoad && !isDisposed)
            {
                string result = webBrowser.InvokeScript("EndEditRoute", applyChange) as string;
                if (result != null)
                    points = result;
            }
            return points;
        }

        private bool BeginCreateRouteScript(string color)
        {
            bool redactorMode = false;
            if (pageIsLoad && !isDisposed)
            {
                webBrowser.InvokeScript("BeginCreateRoute", color);
                redactorMode = true;
            }
            return redactorMode;
        }

        private void DeleteCreateRouteLastVertex()
        {
            if (pageIsLoad && !isDisposed)
                webBrowser.InvokeScript("DeleteCreateRouteLastVertex");
        }

        private string EndCreateRouteScript()
        {
            string points = "";
            if (pageIsLoad && !isDisposed)
            {
                string result = webBrowser.InvokeScript("EndCreateRoute") as string;
                if (result != null)
                    points = result;
            }
            return points;
        }

        private void ClearRoute(int routeId)
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearRoute", routeId);
        }

        private void ClearRoutes()
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearRoutes");
        }

        private void ShowZone(int zoneId, PointArray points, string color)
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ShowZone", zoneId, points, color);
        }

        private bool BeginEditZoneScript(int zoneId, PointArray points, string color)
        {
            bool redactorMode = false;
            if (pageIsLoad && !isDisposed)
            {
                webBrowser.InvokeScript("BeginEditZone", zoneId, points, color);
                redactorMode = true;
            }
            return redactorMode;
        }

        private string GetEditZoneInfoScript()
        {
            string points = "";
            if (pageIsLoad && !isDisposed)
            {
                string result = webBrowser.InvokeScript("GetEditZoneInfo") as string;
                if (result != null)
                    points = result;
            }
            return points;
        }

        private string EndEditZoneScript(bool applyChange)
        {
            string points = "";
            if (pageIsLoad && !isDisposed)
            {
                string result = webBrowser.InvokeScript("EndEditZone", applyChange) as string;
                if (result != null)
                    points = result;
            }
            return points;
        }

        private bool BeginCreateZoneScript(string color)
        {
            bool redactorMode = false;
            if (pageIsLoad && !isDisposed)
            {
                webBrowser.InvokeScript("BeginCreateZone", color);
                redactorMode = true;
            }
            return redactorMode;
        }

        private void DeleteCreateZoneLastVertex()
        {
            if (pageIsLoad && !isDisposed)
                webBrowser.InvokeScript("DeleteCreateZoneLastVertex");
        }

        private string EndCreateZoneScript()
        {
            string points = "";
            if (pageIsLoad && !isDisposed)
            {
                string result = webBrowser.InvokeScript("EndCreateZone") as string;
                if (result != null)
                    points = result;
            }
            return points;
        }

        private void ClearZone(int zoneId)
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearZone", zoneId);
        }

        private void ClearZones()
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearZones");
        }

        /// <summary>
        /// Shows a user point only if its icon file exists and loads; .ico files are read through
        /// Icon, other files through Image.FromFile, and load errors are ignored. The icon is
        /// scaled to fit 48 pixels on its longer side, keeping the aspect ratio with integer
        /// division: 96x64 becomes 48x32, 30x100 becomes 14x48. A reported size of zero counts as
        /// 24.
        /// </summary>
        private void ShowPoint(PointInfo pointInfo)
        {
            if (pageIsLoad && !isDisposed)
            {
                Image image = null;
                if (File.Exists(pointInfo.Icon))
                    try
                    {
                        if (pointInfo.Icon.ToLower().EndsWith(".ico"))
                        {
                            Icon icon = new Icon(pointInfo.Icon);
                            image = icon.ToBitmap();
                            icon.Dispose();
                        }
                        else
                            image = Image.FromFile(pointInfo.Icon);
                    }
                    catch
                    {
                    }
                if (image != null)
                {
                    int w = image.Width > 0 ? image.Width : 24;
                    int h = image.Height > 0 ? image.Height : 24;
                    // Only the size is needed, so the image is released before the script call,
                    // which receives the file path.
                    image.Dispose();
                    if (w >= h)
                    {
                        if (w > 48)
                        {
                            h = h * 48 / w;
                            w = 48;
                        }
                    }
                    else if (h > 48)
                    {
                        w = w * 48 / h;
                        h = 48;
                    }
                    this.webBrowser.InvokeScript("ShowPoint", pointInfo.Id, pointInfo.Icon, pointInfo.Name, pointInfo.Latitude, pointInfo.Longitude, w, h);
                }
            }
        }

        private void ClearPoint(int pointId)
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearPoint", pointId);
        }

        private void ClearPoints()
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ClearPoints");
        }

        /// <summary>
        /// Prepares point placement with the same icon loading and 48-pixel scaling as ShowPoint.
        /// Returns true only when the icon loaded and the script call was made.
        /// </summary>
        private bool BeginCreatePointScript(PointInfo pointInfo)
        {
            bool redactorMode = false;
            if (pageIsLoad && !isDisposed)
            {
                Image image = null;
                if (File.Exists(pointInfo.Icon))
                    try
                    {
                        if (pointInfo.Icon.ToLower().EndsWith(".ico"))
                        {
                            Icon icon = new Icon(pointInfo.Icon);
                            image = icon.ToBitmap();
                            icon.Dispose();
                        }
                        else
                            image = Image.FromFile(pointInfo.Icon);
                    }
                    catch
                    {
                    }
                if (image != null)
                {
                    int w = image.Width > 0 ? image.Width : 24;
                    int h = image.Height > 0 ? image.Height : 24;
                    image.Dispose();
                    if (w >= h)
                    {
                        if (w > 48)
                        {
                            h = h * 48 / w;
                            w = 48;
                        }
                    }
                    else if (h > 48)
                    {
                        w = w * 48 / h;
                        h = 48;
                    }
                    this.webBrowser.InvokeScript("BeginCreatePoint", pointInfo.Icon, pointInfo.Name, w, h);
                    redactorMode = true;
                }
            }
            return redactorMode;
        }

        private string EndCreatePointScript()
        {
            string points = "";
            if (pageIsLoad && !isDisposed)
            {
                string result = webBrowser.InvokeScript("EndCreatePoint") as string;
                if (result != null)
                    points = result;
            }
            return points;
        }

        /// <summary>
        /// Passes the label visibility and icon format from MapSettings to the page.
        /// </summary>
        private void SetMapSettings()
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("SetMapSettings", MapSettings.ShowInfoLabelOnMap, MapSettings.MapIconFormat);
        }

        public void ShowInfo()
        {
            if (pageIsLoad && !isDisposed)
                this.webBrowser.InvokeScript("ShowInfo");
        }

        /// <summary>
        /// Raises OnObjectSelected only when the clicked object differs from the current selection;
        /// the click position is not used.
        /// </summary>
        public void RaiseMouseLeftClick(int objectId, int x, int y)
        {
            if (selectedObjectId != objectId)
            {
                selectedObjectId = objectId;
                if (OnObjectSelected != null)
                    OnObjectSelected.Invoke(objectId);
            }
        }

        /// <summary>
        /// The right-click event is always raised first, followed by a selection event if the
        /// object changed.
        /// </summary>
        public void RaiseMouseRightClick(int objectId, int x, int y)
        {
            if (OnMouseRightClick != null)
                OnMouseRightClick.Invoke(objectId, x, y);
            if (selectedObjectId != objectId)
            {
                selectedObjectId = objectId;
                if (OnObjectSelected != null)
                    OnObjectSelected.Invoke(objectId);
            }
        }

        public void RaiseGetPlaceAddress(double lat, double lng, int x, int y)
        {
            // Converts the page-relative click position to screen coordinates before starting the
            // asynchronous address lookup with those coordinates.
            Point p = webBrowser.PointToScreen(new Point(x, y));
            Mate.GetPlaceAddressAsync(lat, lng, GeoService, -1, p.X, p.Y);
        }

        public void RaiseShowHelp()
        {
            if (OnShowHelp != null)
                OnShowHelp.Invoke(this, null);
        }

        /// <summary>
        /// Selects confirmed objects inside the frame: latitude between latitude2 (south) and
        /// latitude1 (north), longitude between longitude1 (west) and longitude2 (east), with edges
        /// included. For example, with 55.1/55.0 and 82.8/83.0, an object at 55.05, 82.9 is
        /// selected. Rescue-only objects are not in veldatixList and are never selected. Nothing
        /// happens when no handler is attached.
        /// </summary>
        public void RaiseMapConturEvent(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            if (MapConturEvent != null)
            {
                List<int> selectedObjectsIdCollection = new List<int>();

                foreach (var veldatix in veldatixList)
                    if (veldatix.Value.Latitude >= latitude2 && veldatix.Value.Latitude <= latitude1
                        && veldatix.Value.Longitude >= longitude1 && veldatix.Value.Longitude <= longitude2)
                        selectedObjectsIdCollection.Add(veldatix.Value.ObjectId);

                MapConturEvent.Invoke(this, new MapConturEventArgs(selectedObjectsIdCollection));

                if (!webBrowser.IsFocused)
                    webBrowser.Focus();
            }
        }

        #endregion

        /// <summary>
        /// Runs for every completed navigation, including the error page, which is why
        /// loadErrorPage is checked. The start view comes from stored settings. Without stored
        /// settings, a world view is shown at once and a background lookup may later redraw at the
        /// found location.
        /// </summary>
        private void webBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (!loadErrorPage)
            {
                int zoom = 13;
                double latitude = 55.034967;
                double longitude = 82.936285;

                try
                {
                    string scaleString = Mate.SettingLoad("Map", "GoogleMapLatitude");
                    string codString = Mate.SettingLoad("Map", "GoogleMapLongitude");

                    // "NaN" is treated like a missing value. The saved zoom is read only when both
                    // coordinates are present.
                    if (!string.IsNullOrEmpty(scaleString) && scaleString != "NaN"
                        && !string.IsNullOrEmpty(codString) && codString != "NaN")
                    {
                        // Commas are turned into dots before an invariant parse, so "55,03" and
                        // "55.03" both read as 55.03.
                        latitude = double.Parse(scaleString.Replace(',', '.'), CultureInfo.InvariantCulture);
                        longitude = double.Parse(codString.Replace(',', '.'), CultureInfo.InvariantCulture);

                        string zoomStr = Mate.SettingLoad("Map", "GoogleMapZoom");
                        if (!string.IsNullOrEmpty(zoomStr))
                            zoom = Int32.Parse(zoomStr);
                    }
                    else
                    {
                        // The location lookup runs off the UI thread, and the result is marshalled
                        // back through the dispatcher. When it succeeds, DisplayMap runs a second
                        // time at zoom 13.
                        BackgroundWorker bw = new BackgroundWorker();
                        bw.DoWork += (bs, bse) =>
                                     {
                                         Location location = Mate.GetMyLocation();
                                         if (location != null)
                                             Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                                                        new Action(() =>
                                                                                        {
                                                                                            DisplayMap(
                                                                                                location.latitude,
                                                                                                location.longitude, 13);
                                                                                        }));
                                     };
                        bw.RunWorkerAsync();

                        latitude = 0;
                        longitude = 0;
                        zoom = 2;
                    }
                }
                catch
                {
                }

                DisplayMap(latitude, longitude, zoom);
            }
        }

        /// <summary>
        /// Calls the page's initialize script with height, centre and zoom, then checks the map
        /// with CheckMap. On success it marks the page ready and replays settings, points, queued
        /// objects, zones and routes, in that order. On failure it shows the error page.
        /// </summary>
        private void DisplayMap(double latitude, double longitude, int zoom)
        {
            // An unmeasured grid (height 0) falls back to the constructor's baseHeight.
            int height = (int)this.parentGrid.RenderSize.Height;
            if (height <= 0)
                height = baseHeight;
            bool checkInitialize = true;
            try
            {
                webBrowser.InvokeScript("initialize", height, latitude, longitude, zoom);
            }
            catch
            {
                checkInitialize = false;
            }
            if (checkInitialize && (bool) webBrowser.InvokeScript("CheckMap"))
            {
                // pageIsLoad must be set before the replay below, because every script wrapper
                // returns early while it is false.
                pageIsLoad = true;
                SetMapSettings();
                RefreshPoints();
                if (veldatixQueue.Count > 0)
                {
                    // Each queued object gets a marker and is moved to veldatixList only when
                    // CheckObject confirms it. The queue is cleared afterwards, so unconfirmed
                    // objects are dropped.
                    foreach (var item in veldatixQueue)
                    {
                        AddToMap(item.Value, false);
                        try
                        {
                            if ((bool) webBrowser.InvokeScript("CheckObject", item.Key))
                            {
                                veldatixList.Add(item.Key, item.Value);
                                ChangeNoteColor(item.Value);
                                ChangeStatusColor(item.Value);
                            }
                        }
                        catch
                        {
                        }
                    }
                    veldatixQueue.Clear();
                    if (_veldatixQueueCenter != null)
                    {
                        // Centering happens after the flush, because MoveToObject ignores ids not
                        // in veldatixList.
                        MoveToObject(_veldatixQueueCenter.ObjectId, true);
                        _veldatixQueueCenter = null;
                    }
                }
                RenderMapZones();
                RenderMapRoutes();
            }
            else
            {
                // The flag is set before navigation so the error page's own LoadCompleted does not
                // call initialize again.
                loadErrorPage = true;
                webBrowser.NavigateToString(
                    "<html><head>" +
                    "<meta http-equiv='Content-Type' content='text/html; charset=utf-8'>" +
                    "</head>" +
                    "<h1 align='center' style='color: #C0C0C0;'>" + resources.GetString("MapCanNotLoad") +
                    "</h1>" +
                    "</html>");
            }
        }

        /// <summary>
        /// Скрывает окно с сообщением об ошибке javascript
        /// </summary>
        public void HideScriptErrors(WebBrowser wb, bool hide)
        {
            // Reaches the ActiveX browser inside the WPF control through its non-public field and
            // sets its Silent property, which suppresses script error dialogs. If the field is
            // missing or not created yet, it returns without doing anything.
            FieldInfo fi = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi == null)
                return;
            object obj = fi.GetValue(wb);
            if (obj == null)
                return;
            obj.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, obj, new object[] {hide});
        }

        /// <summary>
        /// One drawn track: the deduplicated location records with their display data, read by
        /// GetShowTracks and by the animation methods.
        /// </summary>
        private class AbonentPath
        {
            public readonly List<LocationDataInfo> LocationPoints;
            public readonly System.Windows.Media.Color Color;
            public int Thickness;
            public readonly string RadioAbonentName;
            public readonly string Description;
            public readonly int AbonentId;

            public AbonentPath(List<LocationDataInfo> locationPoints, int thickness, System.Windows.Media.Color color, string radioAbonentName, string description, int abonentId)
            {
                LocationPoints = locationPoints;
                Thickness = thickness;
                Color = color;
                RadioAbonentName = radioAbonentName;
                Description = description;
                AbonentId = abonentId;
            }
        }
    }
}
