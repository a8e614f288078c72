/*
 * Displays a georeferenced raster map in WPF, draws tracked objects, tracks, coverage images, user
 * points, zones and routes over it, and lets the user pan, zoom, select and edit them. LoadMap
 * reads a .map XML file stored next to the image and turns its reference points into the
 * geographic positions of three image corners. It then decodes the image, shrinking it if decoding
 * fails, and builds one DrawingGroup, MainDrawingGroup, shown by an Image inside a ScrollViewer;
 * each overlay is a child group, and removing and re-adding a child puts it on top. Drawing units
 * are decoded image pixels on a canvas twice the map's size with the map in its middle half, and
 * GlobalToScreen and ScreenToGlobal convert between geographic positions and this space. Objects
 * live in veldatixList under veldatixListLock, and the mouse, keyboard and touch handlers pick
 * their behaviour from whichever edit or create state field is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Common;
using Common.Location;
using MapViewer.Forms;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace MapViewer
{
    public class MapRaster : Map
    {
        #region Fields and properties

        /// <summary>
        /// Holds the fallback object icon, read from the PNG embedded in this assembly under the
        /// assembly name plus ".Icons.AbonentDefault.png". The static constructor runs the first
        /// time IconDefault is read, which happens in VeldatixObject.SetIcon when an icon file is
        /// missing. If the resource is absent, the field stays null.
        /// </summary>
        private static class Resources
        {
            public static readonly BitmapFrame IconDefault;

            static Resources()
            {
                var assembly = Assembly.GetExecutingAssembly();
                var assemblyName = assembly.GetName().Name;
                var stream = assembly.GetManifestResourceStream(assemblyName + ".Icons.AbonentDefault.png");
                if (stream == null)
                    return;
                // PreservePixelFormat keeps the PNG's own pixel format, and only the first frame
                // is used as the icon.
                var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.Default);
                IconDefault = decoder.Frames[0];
            }
        }

        private Image image;
        private ScrollViewer scrollViewer;
        /// <summary>
        /// Root drawing shown by the Image. Its children are drawn in list order, so the last child
        /// added is on top. It stays null until LoadMap succeeds, and many drawing methods test it
        /// before doing anything.
        /// </summary>
        public DrawingGroup MainDrawingGroup;
        private Point previousPoint;
        /// <summary>
        /// Size of the decoded map in drawing units, which equals its decoded pixel size.
        /// GlobalToScreen scales geographic positions to this size, so it is the reference for
        /// every overlay.
        /// </summary>
        public double OriginalHeight;
        public double OriginalWidth;
        /// <summary>
        /// Map area from (0,0) to (OriginalWidth, OriginalHeight). Every overlay pushes it as a
        /// clip, so nothing is drawn on the white margin and the drawing's bounds stay fixed.
        /// </summary>
        public Rect OriginalRect;
        /// <summary>
        /// Both limits are percentages compared with image.Height*100/OriginalHeight in Zoom and
        /// Reduce, and maxZoomInPercent also caps the fitted zoom in ShowAll, ShowCoverage and the
        /// Begin-edit methods.
        /// </summary>
        private int maxZoomInPercent;
        private int minZoomInPercent;
        private double zoomFactor;
        /// <summary>
        /// Object the view follows: ShowVeldatixObject recentres on it at each update.
        /// DefaultValues and StopLookFor set it to -1, meaning none.
        /// </summary>
        private int lookingForObjectId;
        public string ImageFileName;
        public string FileName;
        public string MapPath;
        public int Width;
        public int Height;
        /// <summary>
        /// Display pixels per drawing unit. CalculateMapParameters keeps it equal to image.Width /
        /// (2 × OriginalWidth) because the drawing is twice the map's width. Sizes meant to look
        /// constant on screen are divided by it; for example, at curZoom 2 a 16-pixel icon is 8
        /// units wide.
        /// </summary>
        private double curZoom;
        /// <summary>
        /// Geographic positions (X = longitude, Y = latitude) set by ParseXmlFile: Point1 is the
        /// map's top-left corner, Point2 its top-right corner and Point3 its bottom-left corner.
        /// </summary>
        public Point Point1;
        public Point Point2;
        public Point Point3;
        private readonly Grid parentGrid;
        private readonly string pathToMapImage;
        private int percentForFirstView;
        private const double W = 4d;
        private bool isLoaded;
        /// <summary>
        /// Start position stored by MoveToPosition before the map is loaded, with X as longitude
        /// and Y as latitude. A NaN X means none was given, and LoadMap then centres the map
        /// instead.
        /// </summary>
        private Point initialCoordinates;
        /// <summary>
        /// Drives track animation: each tick shows the next point of the animated track.
        /// </summary>
        private readonly DispatcherTimer timer;
        public DrawingGroup MapCoverageDrawingGroup;
        /// <summary>
        /// Zones accepted by Mate.VerifyPoints with 3, in drawing order. Zone points hold longitude
        /// in X and latitude in Y.
        /// </summary>
        public ObservableCollection<MapZoneInfo> MapZoneCollection;
        private DrawingGroup mapZoneDrawingGroup;
        private DrawingGroup mapEditingZoneDrawingGroup;
        private MapZoneInfo editMapZoneInfo;
        private MapZoneInfo createMapZoneInfo;
        private bool createZoneComplete;
        /// <summary>
        /// Drawing-unit positions of the vertices of the zone or route being edited or created.
        /// They are refilled on each render and read by the mouse hit tests.
        /// </summary>
        private Point[] editVertex;
        /// <summary>
        /// Midpoints of the edited shape's edges. Dragging one of them inserts a new vertex there.
        /// </summary>
        private Point[] editVertexVirt;
        public ObservableCollection<MapRouteInfo> MapRouteCollection;
        private DrawingGroup mapRouteDrawingGroup;
        private DrawingGroup mapEditingRouteDrawingGroup;
        private MapRouteInfo editMapRouteInfo;
        private MapRouteInfo createMapRouteInfo;
        private bool createRouteComplete;
        private DrawingGroup pointsDrawingGroup;
        /// <summary>
        /// Ctrl-drag selection rectangle. conturBegPoint and conturEndPoint are kept in Image
        /// display coordinates and converted to drawing units when drawn or used.
        /// </summary>
        private DrawingGroup conturDrawingGroup;
        private Point conturBegPoint;
        private Point conturEndPoint;
        private bool ctrlDown;
        private bool mousePress;
        private bool mouseMove;
        /// <summary>
        /// True while a Ctrl selection is pending; RaiseMapConturEvent fires when it ends.
        /// </summary>
        private bool conturCreate;
        /// <summary>
        /// Image width and height read from the map file. LoadMap decodes the image at this size
        /// divided by the current scale step.
        /// </summary>
        private Size imageSize;
        private readonly ResourceManager resources;
        /// <summary>
        /// Point being placed. While it is non-null, a left click inside the map sets its position.
        /// </summary>
        private PointInfo newPointInfo;
        /// <summary>
        /// While non-null, RefreshMap redraws only this object and the rescue list, then recentres
        /// on it.
        /// </summary>
        private VeldatixObject emergencyVeldatixObject;

        /// <summary>
        /// All shown objects, keyed by ObjectId. Every access to it in this class happens inside
        /// lock(veldatixListLock).
        /// </summary>
        private readonly Dictionary<int, VeldatixObject> veldatixList = new Dictionary<int, VeldatixObject>();
        private readonly object veldatixListLock = new object();
        /// <summary>
        /// Decremented each time an object is refreshed with an index, so the object refreshed most
        /// recently this way has the smallest Index. GetVeldatixObjectId tests objects in ascending
        /// Index, so that object is hit first.
        /// </summary>
        private int currentIndex = 1000000;
        /// <summary>
        /// Object found by the last mouse press, or -1 for none. OnObjectSelected fires only when
        /// this value changes.
        /// </summary>
        private int selectedObjectID = -1;

        /// <summary>
        /// Screen DPI divided by 96, read in the constructor. Tooltip offsets divide screen pixels
        /// by these values; at 144 DPI, for example, the factor is 1.5.
        /// </summary>
        private readonly double dpiXkoef = 1.0, dpiYkoef = 1.0;
        public SolidColorBrush BrushTransWhite = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255));
        public SolidColorBrush BrushTransBlack = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0));
        /// <summary>
        /// Single tooltip reused for objects, points and route key points. Its Tag holds the object
        /// id, the negated point id or the route id of what it currently shows.
        /// </summary>
        private readonly ToolTip veldatixToolTip = new ToolTip();
        private readonly ToolTip pointToolTip = new ToolTip();
        private readonly Run toolTipRun1 = new Run();
        private readonly Run toolTipRun2 = new Run();

        /// <summary>
        /// Index into abonentPathes of the animated track, or -1 when no animation is set up.
        /// </summary>
        private int animateTrackIndex = -1;
        /// <summary>
        /// Shown tracks in the order they were added. Animation refers to them by this index.
        /// </summary>
        private readonly List<AbonentPath> abonentPathes = new List<AbonentPath>();

        /// <summary>
        /// Index of the vertex being dragged, and of the midpoint picked to insert a vertex. Both
        /// are -1 when none is picked and are reset on left button up.
        /// </summary>
        private int editPoint = -1, editPointVirt = -1;

        /// <summary>
        /// When set, LoadMap shows its prompts through this hook instead of MessageBox.Show.
        /// Returning false to the resolution question ends loading.
        /// </summary>
        public static MessageBoxHookDelegate MessageBoxHook;
        public override event EventHandlerObjectSelected OnObjectSelected;
        public override event EventHandlerMouseRightClick OnMouseRightClick;
        public override event EventHandler OnShowHelp;
        public override event EventHandler OnShowCoverage;
        public override event EventHandler<MapConturEventArgs> MapConturEvent;

        /// <summary>
        /// Drawing-unit rectangle of each shown point icon, keyed by PointInfo.Id. RefreshPoints
        /// rebuilds it, and MouseMove uses it for hover tooltips.
        /// </summary>
        private readonly Dictionary<int, Rect> pointsRectList = new Dictionary<int, Rect>();

        /// <summary>
        /// Objects shown next to the emergency object while emergency state is on. It can hold
        /// objects that are not in veldatixList.
        /// </summary>
        private readonly Dictionary<int, VeldatixObject> rescueList = new Dictionary<int, VeldatixObject>();

        //  Открыта ли карта в данный момент и доступны ли её хар-ки (размер, привязка к экранным координатам)
        public override bool IsLoaded
        {
            // Set to true only near the end of a successful LoadMap. GlobalToScreen and
            // MoveToPoint do nothing useful while it is false.
            get { return isLoaded; }
        }

        #endregion

        #region Map init method

        /// <summary>
        /// Stores the host grid, the image path and the initial zoom percentage; nothing is drawn
        /// until LoadMap runs. The screen DPI is read here once for tooltip placement.
        /// </summary>
        public MapRaster(Grid parentGrid, string pathToMapImage, int percentForFirstView,
            IEnumerable<MapZoneInfo> mapZoneCollection, ObservableCollection<MapRouteInfo> mapRouteCollection)
        {
            this.parentGrid = parentGrid;
            this.pathToMapImage = pathToMapImage;
            this.percentForFirstView = percentForFirstView;
            MapZoneCollection = new ObservableCollection<MapZoneInfo>();
            // Only zones that Mate.VerifyPoints accepts with 3 are copied into MapZoneCollection,
            // so the caller's collection is not kept.
            foreach (MapZoneInfo mapZoneInfo in mapZoneCollection)
            {
                if (Mate.VerifyPoints(mapZoneInfo.Points, 3))
                    MapZoneCollection.Add(mapZoneInfo);
            }
            // The route collection is kept by reference, so items the caller adds to it later are
            // drawn by the next RenderMapRoutes.
            MapRouteCollection = mapRouteCollection;
            timer = new DispatcherTimer();
            timer.Tick += timer_Tick;
            initialCoordinates = new Point(double.NaN, double.NaN);
            // A GDI Graphics for the desktop (null window handle) gives the screen DPI. It is
            // disposed as soon as the DPI has been read.
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            dpiXkoef = g.DpiX/96.0;
            dpiYkoef = g.DpiY/96.0;
            g.Dispose();

            //  Загрузка ресурсов локализации
            var a = Assembly.GetExecutingAssembly();
            // Localized prompts for LoadMap are looked up through this ResourceManager.
            resources = new ResourceManager("MapViewer.Localization.LocalizationStrings", a);
        }

        #endregion

        #region Map open

        /// <summary>
        /// Builds the whole view. It reads the .map file named after the image, decodes the image,
        /// builds MainDrawingGroup, the Image and the ScrollViewer, draws zones, routes, points and
        /// known objects, and moves to the start position. If the description or the image cannot
        /// be loaded, the grid shows a message instead and isLoaded stays false.
        /// </summary>
        public override void LoadMap()
        {
            // Whatever the grid showed before, including an earlier map or error message, is
            // dropped first.
            parentGrid.Children.Clear();
            MapPath = Path.GetDirectoryName(pathToMapImage);
            string s = Path.GetFileNameWithoutExtension(pathToMapImage);
            // The description file has the image's name with a .map extension, so "maps\city.png"
            // is described by "maps\city.map".
            FileName = MapPath + "\\" + s + ".map";
            // Парсинг файла с описанием характеристик карты
            if (!ParseXmlFile(FileName, this))
                MapNotLoadInfo();
            else
            {
                //  Получаем размеры файла с растровой картой
                BitmapImage bmp = null;
                // Decoding starts at full size and then tries 1/2, 1/3 and so on down to 1/10 of
                // the size given in the map file. A 40000-pixel-wide image, for example, is tried
                // at 40000, then 20000, then 13333 pixels.
                int scale = 1;
                bool loadSuccesful = true;
                do
                {
                    int width = (int) (imageSize.Width/scale);
                    int height = (int) (imageSize.Height/scale);
                    loadSuccesful = true;
                    try
                    {
                        bmp = new BitmapImage();
                        // With OnLoad caching the image is read during EndInit, so a failure shows
                        // up either as an exception or through DecodeFailed. Both paths clear
                        // loadSuccesful.
                        bmp.DecodeFailed += delegate { loadSuccesful = false; };
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(ImageFileName, UriKind.RelativeOrAbsolute);
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelHeight = height;
                        bmp.DecodePixelWidth = width;
                        bmp.EndInit();
                        // Freezing makes the bitmap read-only so the ImageDrawing below can hold
                        // it.
                        bmp.Freeze();
                    }
                    catch
                    {
                        loadSuccesful = false;
                    }

                    if (loadSuccesful)
                        break;

                    // The user is asked only after the first, full-size failure. Answering No, or
                    // the hook returning false, ends the loop with loadSuccesful still false,
                    // which leads to the error message below.
                    if (!loadSuccesful && scale == 1)
                    {
                        // The wait cursor is cleared so the dialog shows a normal pointer, and it
                        // is set again when the user agrees to continue.
                        Mouse.OverrideCursor = null;
                        if (MessageBoxHook != null)
                        {
                            if (!MessageBoxHook.Invoke(resources.GetString("ResolutionVeryBigAnswer"),
                                (string)
                                    Application.Current.Resources["confirmationName"], MessageBoxButton.YesNo,
                                MessageBoxImage.Warning, false))
                                break;
                        }
                        else
                        {
                            if (
                                MessageBox.Show(resources.GetString("ResolutionVeryBigAnswer"),
                                    resources.GetString("Warning"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                                MessageBoxResult.No)
                                break;
                        }
                        Mouse.OverrideCursor = Cursors.Wait;
                    }
                    scale++;
                } while (scale <= 10);
                // Reached when the user declined or all ten sizes failed. The user is told, and
                // the grid shows the not-loaded message.
                if (!loadSuccesful)
                {
                    if (MessageBoxHook != null)
                        MessageBoxHook.Invoke(resources.GetString("ResolutionVeryBigStill"),
                            (string) Application.Current.Resources["errorName"],
                            MessageBoxButton.OK, MessageBoxImage.Error, false);
                    else
                    {
                        MessageBox.Show(resources.GetString("ResolutionVeryBigStill"),
                            resources.GetString("Error"),
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    MapNotLoadInfo();
                }
                else
                {
                    // bmp.Width is in device-independent units (pixel width × 96 / DpiX), so
                    // multiplying by DpiX/96 gives the decoded pixel width. An image decoded at
                    // 1/2 from 8000 pixels thus has an OriginalWidth of 4000. Because the corners
                    // from ParseXmlFile are scaled to this size, a reduced decode keeps positions
                    // right.
                    OriginalWidth = (bmp.DpiX/96.0)*bmp.Width;
                    OriginalHeight = (bmp.DpiY/96.0)*bmp.Height;
                    OriginalRect = new Rect(0, 0, OriginalWidth, OriginalHeight);

                    // The white rectangle reaches from minus half the map to one and a half maps
                    // on each axis. This makes the drawing twice the map's size with the map in
                    // its middle half, so the map's edges can still be scrolled to the viewport
                    // centre.
                    MainDrawingGroup = new DrawingGroup();
                    var gWhite = new DrawingGroup();
                    DrawingContext drawWhite = gWhite.Open();
                    drawWhite.DrawRectangle(Brushes.White, new Pen(),
                        new Rect(-OriginalWidth/2, -OriginalHeight/2, 2*OriginalWidth, 2*OriginalHeight));
                    drawWhite.Close();
                    gWhite.Freeze();
                    MainDrawingGroup.Children.Add(gWhite);

                    // The map image fills exactly OriginalRect, inside the white area.
                    ImageDrawing imageDrw = new ImageDrawing(bmp, new Rect(0, 0, OriginalWidth, OriginalHeight));
                    imageDrw.Freeze();
                    DrawingGroup g = new DrawingGroup();
                    g.Children.Add(imageDrw);
                    MainDrawingGroup.Children.Add(g);

                    DrawingImage drawingImage = new DrawingImage(MainDrawingGroup);
                    // Stretch.Uniform scales the whole 2W × 2H drawing into the Image. The Image's
                    // Width and Height therefore set the zoom, and every display-to-drawing
                    // formula relies on this.
                    image = new Image {Source = drawingImage, Stretch = Stretch.Uniform, AllowDrop = false};
                    image.MouseLeftButtonDown += OnImage_MouseLeftButtonDown;
                    image.MouseRightButtonDown += OnImage_MouseRightButtonDown;
                    image.MouseLeftButtonUp += OnImage_MouseLeftButtonUp;
                    image.MouseRightButtonUp += OnImage_MouseRightButtonUp;
                    image.MouseDown += OnImage_MouseDown;
                    image.MouseMove += OnImage_MouseMove;
                    image.MouseEnter += OnImage_MouseEnter;
                    image.MouseLeave += OnImage_MouseLeave;
                    image.MouseWheel += OnImage_MouseWheel;

                    innerGrid = new Grid();
                    // The ScrollViewer hosts the Image; scrolling it pans the map. Key handlers
                    // sit on it because it can hold keyboard focus.
                    scrollViewer = new ScrollViewer
                    {
                        AllowDrop = false,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Visible
                    };
                    scrollViewer.KeyDown += scrollViewer_KeyDown;
                    scrollViewer.KeyUp += scrollViewer_KeyUp;
                    scrollViewer.Content = innerGrid;
                    innerGrid.Children.Add(image);
                    // Maps shorter than 1000 pixels start at 200 percent. That makes image.Height
                    // twice OriginalHeight and curZoom 1, so one map pixel takes one display unit;
                    // an 800-pixel-high map, for example, gets a 1600-unit-high Image.
                    if (OriginalHeight < 1000)
                        percentForFirstView = 200;
                    // The Image size scales the doubled drawing. With 50 percent and an 8000-pixel
                    // map, for example, the Image is 4000 wide and curZoom becomes 0.25.
                    image.Height = (OriginalHeight*percentForFirstView/100.0);
                    image.Width = (OriginalWidth*percentForFirstView/100.0);
                    image.IsManipulationEnabled = true;
                    image.ManipulationStarting += image_ManipulationStarting;
                    image.ManipulationDelta += image_ManipulationDelta;

                    // curZoom must be derived from the new Image size before any overlay is drawn,
                    // since all marker sizes divide by it.
                    CalculateMapParameters();

                    // Zoom limits, the zoom step and the arrow cursor are set here, after the
                    // Image exists because its cursor is assigned.
                    DefaultValues();

                    parentGrid.Children.Add(scrollViewer);

                    // Set before zones, routes and the start position are drawn, because
                    // GlobalToScreen returns (0,0) while the map is not loaded.
                    isLoaded = true;

                    // прорисовка зон
                    RenderMapZones();

                    //  рпорисовка маршрутов
                    RenderMapRoutes();

                    // Layout is forced so the ScrollViewer's ActualWidth and ActualHeight, which
                    // MoveToPoint uses, are measured.
                    scrollViewer.UpdateLayout();

                    if (double.IsNaN(initialCoordinates.X))
                        MoveToPoint(new Point(OriginalWidth/2, OriginalHeight/2));
                    else
                        MoveToPosition(initialCoordinates.Y, initialCoordinates.X);

                    // Lets pending layout and rendering finish before the tooltip is built and
                    // objects are placed.
                    DoEvents();

                    //  Настраиваем объект отображения всплывающей подсказки МСУ
                    veldatixToolTip.Placement = PlacementMode.Absolute;
                    veldatixToolTip.Visibility = Visibility.Hidden;
                    var tooltipStackPanel = new StackPanel
                    {
                        Orientation = Orientation.Vertical,
                        Margin = new Thickness(3, 2, 3, 2)
                    };
                    var tooltipTextBlock1 = new TextBlock(toolTipRun1)
                    {
                        Margin = new Thickness(1)
                    };
                    tooltipStackPanel.Children.Add(tooltipTextBlock1);
                    var tooltipTextBlock2 = new TextBlock(toolTipRun2)
                    {
                        Margin = new Thickness(1)
                    };
                    tooltipStackPanel.Children.Add(tooltipTextBlock2);
                    veldatixToolTip.Content = tooltipStackPanel;
                    image.ToolTip = veldatixToolTip;

                    // The point tooltip is configured but hidden; point hover text is shown
                    // through veldatixToolTip instead.
                    pointToolTip.Placement = PlacementMode.Absolute;
                    pointToolTip.Visibility = Visibility.Hidden;

                    // Draws user points now that MainDrawingGroup exists.
                    RefreshPoints();

                    // Objects added by ShowVeldatixObject before loading were placed at
                    // GlobalToScreen's (0,0). Their drawing positions are recomputed from the
                    // stored latitude and longitude, and they are drawn.
                    lock (veldatixListLock)
                    {
                        foreach (VeldatixObject veldatix in veldatixList.Values)
                        {
                            Point loc = GlobalToScreen(veldatix.Latitude, veldatix.Longitude);
                            veldatix.SetCoordinates(OriginalRect, curZoom, loc.X, loc.Y);
                            veldatix.Refresh(this, OriginalRect, curZoom);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Using the host grid as the container measures touch deltas against a fixed element
        /// rather than the Image, which moves and resizes during the gesture.
        /// </summary>
        private void image_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            e.ManipulationContainer = parentGrid;
            e.Handled = true;
        }

        /// <summary>
        /// Each pinch event makes one zoom step of zoomFactor, whatever its size. A pure drag
        /// scrolls by the opposite of the finger movement, with offsets kept at 0 or above.
        /// </summary>
        private void image_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (e.DeltaManipulation.Scale.X > 1.0)
                Zoom();
            else if (e.DeltaManipulation.Scale.X < 1.0)
                Reduce();
            else if (e.DeltaManipulation.Translation.X != 0 || e.DeltaManipulation.Translation.Y != 0)
            {
                scrollViewer.ScrollToHorizontalOffset(Math.Max(0,
                    scrollViewer.HorizontalOffset - e.DeltaManipulation.Translation.X));
                scrollViewer.ScrollToVerticalOffset(Math.Max(0,
                    scrollViewer.VerticalOffset - e.DeltaManipulation.Translation.Y));
            }
        }

        /// <summary>
        /// Stops any track animation and replaces the grid's content with a large, semi-transparent
        /// red message.
        /// </summary>
        private void MapNotLoadInfo()
        {
            timer.Stop();
            D.Init();

            var textBlock = new TextBlock
            {
                Text = D.W("MapCanNotLoad"),
                Foreground = new SolidColorBrush(Color.FromArgb(120, 255, 0, 0)),
                FontSize = 22,
                Margin = new Thickness(20, 10, 20, 10),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            parentGrid.Children.Clear();
            parentGrid.Children.Add(textBlock);
        }

        /// <summary>
        /// Cached delegate used by DoEvents to end its nested frame.
        /// </summary>
        private static readonly DispatcherOperationCallback exitFrameCallback = ExitFrame;

        private static object ExitFrame(object state)
        {
            var frame = state as DispatcherFrame;
            if (frame != null) frame.Continue = false;
            return null;
        }

        /// <summary>
        /// Pushes a nested dispatcher loop that runs until a callback queued at Background priority
        /// ends it. All pending work of higher priority, such as layout, rendering and input, runs
        /// first. If the loop ends another way, the queued callback is aborted.
        /// </summary>
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            DispatcherOperation op = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, exitFrameCallback,
                frame);
            Dispatcher.PushFrame(frame);
            if (op.Status != DispatcherOperationStatus.Completed)
                op.Abort();
        }

        /// <summary>
        /// The drawing is twice the map's width, so display pixels per drawing unit equal
        /// image.Width / OriginalWidth / 2. An Image 8000 wide over a 4000-pixel map, for example,
        /// gives curZoom 1.
        /// </summary>
        public void CalculateMapParameters()
        {
            curZoom = (image.Width/OriginalWidth)/2;
        }

        #endregion

        #region Georeference

        /// <summary>
        /// Перевод глобальных в экранные координаты на карте.
        /// </summary>
        /// <param name="latitude">Широта.</param>
        /// <param name="longitude">Долгота.</param>
        /// <returns>Координаты на экране.</returns>
        public Point GlobalToScreen(double latitude, double longitude)
        {
            // Before loading, every position maps to (0,0); LoadMap re-projects objects that were
            // placed then.
            if (!isLoaded)
                return new Point(0, 0);
            var p = new Point();
            // B holds the longitude and L the latitude. Point1, Point2 and Point3 hold the
            // geographic positions of the top-left, top-right and bottom-left corners.
            double B = longitude;
            double L = latitude;
            double Bmin0 = Point1.X;
            double Lmin0 = Point1.Y;
            double Bmax0 = Point2.X;
            double Lmax0 = Point2.Y;
            double x3Long = Point3.X;
            double y3Lat = Point3.Y;
            // Each coordinate solves the affine map through the three corners by Cramer's rule. X
            // is 0 at Point1 and Point3 and OriginalWidth at Point2; Y is 0 at Point1 and Point2
            // and OriginalHeight at Point3. A position halfway from Point1 to Point2, for example,
            // gives (OriginalWidth/2, 0). Results are rounded to whole drawing units, and
            // collinear corners make the shared denominator zero.
            p.X = Math.Round(OriginalWidth*((B - Bmin0)*(y3Lat - Lmin0) - (x3Long - Bmin0)*(L - Lmin0))/
                             ((y3Lat - Lmin0)*(Bmax0 - Bmin0) - (Lmax0 - Lmin0)*(x3Long - Bmin0)), 0);
            p.Y = Math.Round(OriginalHeight*((L - Lmin0)*(Bmax0 - Bmin0) - (Lmax0 - Lmin0)*(B - Bmin0))/
                             ((Bmax0 - Bmin0)*(y3Lat - Lmin0) - (x3Long - Bmin0)*(Lmax0 - Lmin0)), 0);
            return p;
        }

        /// <summary>
        /// Перевод экранных в глобальные координаты на карте.
        /// </summary>
        /// <param name="point">Координаты точки на экране.</param>
        /// <returns></returns>
        public Point ScreenToGlobal(Point point)
        {
            return ScreenToGlobal(point.X, point.Y);
        }

        /// <summary>
        /// Перевод экранных в глобальные координаты на карте.
        /// </summary>
        /// <param name="x">Координата X точки на экране.</param>
        /// <param name="y">Координата Y точки на экране.</param>
        /// <returns></returns>
        public Point ScreenToGlobal(double x, double y)
        {
            // Inverse mapping, but it takes Image display coordinates, not drawing units. u = (x −
            // image.Width/4)/(image.Width/2) is the fraction across the map, from 0 at its left
            // edge to 1 at its right edge, and v is the same downwards. Longitude = Point1.X +
            // u·(Point2.X − Point1.X) + v·(Point3.X − Point1.X), and latitude is built the same
            // way from Y. With an Image 4000 wide, for example, x = 2000 gives u = 0.5. The result
            // has X = longitude and Y = latitude.
            return new Point
            {
                X =
                    Point1.X + (Point2.X - Point1.X)*((x - image.Width/4)/(image.Width/2)) +
                    (Point3.X - Point1.X)*((y - image.Height/4)/(image.Height/2)),
                Y =
                    Point1.Y - (Point1.Y - Point3.Y)*((y - image.Height/4)/(image.Height/2)) -
                    (Point1.Y - Point2.Y)*((x - image.Width/4)/(image.Width/2))
            };
        }

        #endregion

        #region Map props

        public override string GetFileName()
        {
            return FileName;
        }

        /// <summary>
        /// Throws when the node or the attribute is missing; ParseXmlFile catches the exception and
        /// reports the map as not loadable. An attribute that is present but empty comes back as an
        /// empty string.
        /// </summary>
        public static string ReadXmlAttribute(XmlDocument doc, string path, string attribute)
        {
            XmlNode node = doc.SelectSingleNode(path);
            if (node == null || node.Attributes == null)
                throw new Exception("XML файл. Отсутствует аттрибут [" + path + "/" + attribute + "])");
            XmlAttribute att = node.Attributes[attribute];
            if (att != null)
                return att.Value;
            throw new Exception("XML файл. Отсутствует аттрибут [" + path + "/" + attribute + ")");
        }

        /// <summary>
        /// An empty attribute yields NaN, which ParseXmlFile detects with its sum check.
        /// </summary>
        public static double ReadDoubleXmlAttribute(XmlDocument doc, string path, string attribute)
        {
            string s = ReadXmlAttribute(doc, path, attribute);
            if (string.IsNullOrEmpty(s))
                return double.NaN;
            string c = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (c == ".")
                s = s.Replace(',', '.');
            if (c == ",")
                s = s.Replace('.', ',');
            return Convert.ToDouble(s);
        }

        //  метод открывает файл MapRaster с параметрами
        private bool ParseXmlFile(string xmlFileName, MapRaster mapRaster)
        {
            // The expected layout is /root/map/Image with FileName, width and height, and
            // /root/map/bounds/point1 to point4, each with longitude, latitude, x and y. The
            // result is false when either file is missing, any attribute is missing or empty, or a
            // derived corner is NaN.
            var doc = new XmlDocument();
            // Without a resolver, external entities and DTDs named in the file are not fetched.
            doc.XmlResolver = null;

            if (!File.Exists(xmlFileName))
                return false;

            doc.Load(xmlFileName);
            // The image file name is read relative to the folder of the map description.
            mapRaster.ImageFileName =
                mapRaster.MapPath + "\\" + ReadXmlAttribute(doc, "/root/map/Image", "FileName");
            if (!File.Exists(mapRaster.ImageFileName))
                return false;
            double width = 0, height = 0;
            double p1Lon = 0, p1Lat = 0, p1X = 0, p1Y = 0;
            double p2Lon = 0, p2Lat = 0, p2X = 0, p2Y = 0;
            double p3Lon = 0, p3Lat = 0, p3X = 0, p3Y = 0;
            double p4Lon = 0, p4Lat = 0, p4X = 0, p4Y = 0;
            // A missing node or attribute throws inside ReadXmlAttribute, and the catch turns that
            // into a false result.
            try
            {
                width = ReadDoubleXmlAttribute(doc, "/root/map/Image", "width");
                height = ReadDoubleXmlAttribute(doc, "/root/map/Image", "height");
                imageSize = new Size(width, height);
                p1Lon = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point1", "longitude");
                p1Lat = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point1", "latitude");
                p1X = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point1", "x");
                p1Y = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point1", "y");
                p2Lon = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point2", "longitude");
                p2Lat = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point2", "latitude");
                p2X = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point2", "x");
                p2Y = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point2", "y");
                p3Lon = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point3", "longitude");
                p3Lat = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point3", "latitude");
                p3X = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point3", "x");
                p3Y = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point3", "y");
                p4Lon = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point4", "longitude");
                p4Lat = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point4", "latitude");
                p4X = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point4", "x");
                p4Y = ReadDoubleXmlAttribute(doc, "/root/map/bounds/point4", "y");
            }
            catch
            {
                return false;
            }
            // нет какого-либо из атрибутов: привязка карты неизвестна
            if (double.IsNaN(width + height + p1Lon + p1Lat + p1X + p1Y + p2Lon + p2Lat + p2X + p2Y + p3Lon + p3Lat + p3X + p3Y + p4Lon + p4Lat + p4X + p4Y))
                return false;

            //       Вспомогательные расчеты

            double R = 11131.884502145034;
            // R cancels out: MileLatitude = R·cos(lat1), so MileLongitude = 1/cos(lat1), the
            // factor by which a degree of latitude is longer than a degree of longitude at
            // point1's latitude. At latitude 60 this factor is 2.
            double MileLatitude = R*Math.Cos(2*Math.PI*p1Lat/360.0);
            double MileLongitude = R/MileLatitude;

            // Differences from point1 to point2: geographic (longitude, latitude) and in image
            // pixels (x, y).
            double l3_l1 = p2Lon - p1Lon;
            double w3_w1 = p2Lat - p1Lat;
            double x3_x1 = p2X - p1X;
            double y3_y1 = p2Y - p1Y;
            // Direction of point1→point2 in geographic space, with latitude scaled by
            // MileLongitude so both axes use one unit. Atan covers only −90° to 90°, so π is added
            // when the longitude difference is negative. A zero longitude difference gives ±90°;
            // if both differences are zero, the result is NaN and the final check fails.
            double beta = Math.Atan(MileLongitude*w3_w1/l3_l1);
            if (l3_l1 < 0)
                beta += Math.PI;
            // Direction of the same vector in the image. Its sum with beta is added to each
            // corner's angle below.
            double alpha = Math.Atan(y3_y1/x3_x1);
            double betaAlpha = beta + alpha;
            // Geographic length, in longitude units, per image pixel along point1→point2. A length
            // of 0.02 over 1000 pixels, for example, gives 0.00002 per pixel.
            double imageDiaginalInMile = Math.Sqrt(x3_x1*x3_x1 + y3_y1*y3_y1);
            double imageScaleMile = Math.Sqrt(l3_l1*l3_l1 + MileLongitude*MileLongitude*w3_w1*w3_w1)/
                                    imageDiaginalInMile;

            // Top-left corner (0,0) seen from point1: its offset vector, distance D1 and angle,
            // rotated by betaAlpha. If point1 sits on the corner itself, 0/0 makes the angle NaN
            // and the method returns false.
            double x1 = (0 - p1X);
            double y1 = (0 - p1Y);
            double angle1 = Math.Atan(y1/x1);
            double D1 = Math.Sqrt(x1*x1 + y1*y1);
            angle1 = Math.Abs(Math.PI - angle1);
            angle1 = angle1 + betaAlpha;

            // Top-right corner (width, 0) seen from point3, worked out the same way.
            double x2 = (width - p3X);
            double y2 = (0 - p3Y);
            double angle2 = Math.Atan(y2/x2);
            double D2 = Math.Sqrt(x2*x2 + y2*y2);
            angle2 = Math.Abs(angle2);
            angle2 = angle2 + betaAlpha;

            // Bottom-left corner (0, height) seen from point4, worked out the same way.
            double x4 = (0 - p4X);
            double y4 = (height - p4Y);
            double angle4 = Math.Atan(y4/x4);
            double D4 = Math.Sqrt(x4*x4 + y4*y4);
            angle4 = Math.Abs(Math.PI - angle4);
            angle4 = angle4 + betaAlpha;

            // Each corner = its reference point + D·scale·(cos, sin), with the latitude part
            // divided by MileLongitude to undo the axis scaling.
            double p1RealLon = p1Lon + D1*imageScaleMile*Math.Cos(angle1);
            double p1RealLat = p1Lat + D1*imageScaleMile*Math.Sin(angle1)/MileLongitude;
            double p2RealLon = p3Lon + D2*imageScaleMile*Math.Cos(angle2);
            double p2RealLat = p3Lat + D2*imageScaleMile*Math.Sin(angle2)/MileLongitude;
            double p4RealLon = p4Lon + D4*imageScaleMile*Math.Cos(angle4);
            double p4RealLat = p4Lat + D4*imageScaleMile*Math.Sin(angle4)/MileLongitude;
            // The corners relate to the width and height stored in the file, while GlobalToScreen
            // scales to the decoded size. A reduced decode in LoadMap therefore keeps the
            // georeference.
            mapRaster.Point1.X = p1RealLon;
            mapRaster.Point1.Y = p1RealLat;
            mapRaster.Point2.X = p2RealLon;
            mapRaster.Point2.Y = p2RealLat;
            mapRaster.Point3.X = p4RealLon;
            mapRaster.Point3.Y = p4RealLat;
            // Any NaN corner, for example from a zero denominator above, makes the map count as
            // not loadable.
            return !double.IsNaN(mapRaster.Point1.X) && !double.IsNaN(mapRaster.Point1.Y)
                   && !double.IsNaN(mapRaster.Point2.X) && !double.IsNaN(mapRaster.Point2.Y)
                   && !double.IsNaN(mapRaster.Point3.X) && !double.IsNaN(mapRaster.Point3.Y);
        }

        #endregion

        /// <summary>
        /// Drops every overlay and the map image from the drawing and stops the animation timer.
        /// </summary>
        public override void Dispose()
        {
            if (MainDrawingGroup != null)
                MainDrawingGroup.Children.Clear();
            timer.Stop();
        }

        /// <summary>
        /// Adds or updates one object from mapVeldatixInfo. An existing object is moved only when
        /// its latitude or longitude changed, and the Set* calls flag NeedRender only on real
        /// changes, so repeated identical updates do not redraw. Each redraw takes the next smaller
        /// currentIndex, which puts the object first in hit tests.
        /// </summary>
        public override void ShowVeldatixObject(MapVeldatixInfo mapVeldatixInfo, bool isCenter)
        {
            VeldatixObject veldatix;
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(mapVeldatixInfo.VeldatixId))
                {
                    veldatix = veldatixList[mapVeldatixInfo.VeldatixId];
                    if (veldatix.Latitude != mapVeldatixInfo.Latitude || veldatix.Longitude != mapVeldatixInfo.Longitude)
                    {
                        // The new drawing position is computed from the incoming coordinates
                        // before they are stored.
                        Point loc = GlobalToScreen(mapVeldatixInfo.Latitude, mapVeldatixInfo.Longitude);
                        veldatix.SetCoordinates(OriginalRect, curZoom, loc.X, loc.Y);
                        veldatix.Latitude = mapVeldatixInfo.Latitude;
                        veldatix.Longitude = mapVeldatixInfo.Longitude;
                    }
                    veldatix.SetTitle(mapVeldatixInfo.Title);
                    veldatix.SetNote(mapVeldatixInfo.Note);
                    veldatix.SetIcon(mapVeldatixInfo.IconFileName);
                    veldatix.SetNoteColor(mapVeldatixInfo.NoteColor);
                    veldatix.SetBaseColor(mapVeldatixInfo.StatusColor);
                    if (veldatix.NeedRender)
                        veldatix.Refresh(this, OriginalRect, curZoom, currentIndex--);
                }
                else
                {
                    // A new object starts with NeedRender true from its constructor, so it is
                    // drawn at once.
                    Point loc = GlobalToScreen(mapVeldatixInfo.Latitude, mapVeldatixInfo.Longitude);
                    veldatix = new VeldatixObject(OriginalRect, curZoom, mapVeldatixInfo.IconFileName, loc.X, loc.Y)
                    {
                        ObjectId = mapVeldatixInfo.VeldatixId,
                        Latitude = mapVeldatixInfo.Latitude,
                        Longitude = mapVeldatixInfo.Longitude,
                        Title = mapVeldatixInfo.Title,
                        Note = mapVeldatixInfo.Note
                    };
                    veldatix.SetNoteColor(mapVeldatixInfo.NoteColor);
                    veldatix.SetBaseColor(mapVeldatixInfo.StatusColor);
                    veldatixList.Add(mapVeldatixInfo.VeldatixId, veldatix);
                    if (veldatix.NeedRender)
                        veldatix.Refresh(this, OriginalRect, curZoom, currentIndex--);
                }
            }
            // Recentres when the caller asks for it or when this object is the one followed after
            // StartLookFor. RenderX and RenderY are in drawing units, which MoveToPoint expects.
            if (isCenter || lookingForObjectId == mapVeldatixInfo.VeldatixId)
            {
                var loc = new Point(veldatix.RenderX, veldatix.RenderY);
                MoveToPoint(loc);
            }
        }

        /// <summary>
        /// The colour is stored with full opacity and the object redraws at once. Its Index is
        /// kept, so its order in hit tests does not change; unknown ids are ignored.
        /// </summary>
        public override void SetObjectNoteColor(int objectId, System.Drawing.Color color)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    veldatix.NoteColor = System.Windows.Media.Color.FromArgb(0xFF, color.R, color.G, color.B);
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        /// <summary>
        /// Resets the object's base frame to light grey and redraws it.
        /// </summary>
        public override void SetObjectStatusEmpty(int objectId)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    veldatix.BaseColor = System.Windows.Media.Colors.LightGray;
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        /// <summary>
        /// Like the other Set* methods here, unknown ids are ignored and the object redraws
        /// immediately, with its Index unchanged.
        /// </summary>
        public override void SetObjectStatusColor(int objectId, System.Drawing.Color color)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    veldatix.SetBaseColor(color);
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        public override void SetObjectInfoVisible(int objectId, bool infoVisible)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    veldatix.InfoVisible = infoVisible;
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        /// <summary>
        /// SetIcon reloads the image only when the file name differs from the current one.
        /// </summary>
        public override void SetObjectIcon(int objectId, string fileName)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    veldatix.SetIcon(fileName);
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        public override void SetObjectTitle(int objectId, string title)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    veldatix.Title = title;
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        public override void SetObjectNote(int objectId, string note)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    veldatix.Note = note;
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        /// <summary>
        /// Removes the object's drawing from the map and then its entry; unknown ids are ignored.
        /// </summary>
        public override void RemoveObject(int objectId)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    veldatixList[objectId].RemovePrimitives(this);
                    veldatixList.Remove(objectId);
                }
            }
        }

        /// <summary>
        /// Centres the view on the object. With showOnTop, a redraw re-adds its drawing at the end
        /// of the children list so it is drawn above the others, though its hit-test Index stays
        /// the same.
        /// </summary>
        public override void MoveToObject(int objectId, bool showOnTop)
        {
            lock (veldatixListLock)
            {
                if (veldatixList.ContainsKey(objectId))
                {
                    VeldatixObject veldatix = veldatixList[objectId];
                    var point = new Point(veldatix.RenderX, veldatix.RenderY);
                    MoveToPoint(point);
                    if (showOnTop)
                        veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        /// <summary>
        /// Before loading only the position is remembered for LoadMap. After loading it is
        /// converted to drawing units and centred; latitude and longitude are passed in that order.
        /// </summary>
        public override void MoveToPosition(double latitude, double longitude)
        {
            // до загрузки карты запоминается начальная позиция просмотра
            if (!isLoaded)
            {
                initialCoordinates.X = longitude;
                initialCoordinates.Y = latitude;
            }
            var point = GlobalToScreen(latitude, longitude);
            MoveToPoint(point);
        }

        /// <summary>
        /// Follows the object: it is centred now, and ShowVeldatixObject recentres on it at each
        /// update until StopLookFor.
        /// </summary>
        public override void StartLookFor(int objectId)
        {
            lookingForObjectId = objectId;
            MoveToObject(objectId, false);
        }

        public override void StopLookFor()
        {
            lookingForObjectId = -1;
        }

        /// <summary>
        /// Zooms and scrolls so that all listed objects are in view; unknown ids are skipped. With
        /// no known object nothing changes, and a single object is only centred.
        /// </summary>
        public override void ShowAll(List<int> listVeldatixId)
        {
            var list = new List<VeldatixObject>();
            if (listVeldatixId != null)
            {
                lock (veldatixListLock)
                {
                    list.AddRange(
                        listVeldatixId.Where(veldatixId => veldatixList.ContainsKey(veldatixId))
                            .Select(veldatixId => veldatixList[veldatixId])
                        );
                }
            }
            if (list.Count == 0) return;
            if (list.Count == 1)
            {
                var centerPoint1 = new Point(list[0].RenderX, list[0].RenderY);
                MoveToPoint(centerPoint1);
                return;
            }
            double left = OriginalWidth;
            double right = 0;
            double top = OriginalHeight;
            double bottom = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].RenderX < left)
                    left = list[i].RenderX;
                if (list[i].RenderX > right)
                    right = list[i].RenderX;
                if (list[i].RenderY < top)
                    top = list[i].RenderY;
                if (list[i].RenderY > bottom)
                    bottom = list[i].RenderY;
            }
            var centerPoint = new Point {X = (right + left)/2, Y = (bottom + top)/2};
            double maxSize = Math.Max(right - left, bottom - top);
            // Fits the larger side of the objects' bounding box. With OriginalWidth 4000 and a
            // 500-unit spread, for example, curZoom is 3.2 and the Image becomes 12800 wide.
            // CalculateMapParameters then derives curZoom 1.6 from that width, so the spread
            // covers 800 display pixels. Objects at one position give maxSize 0 and an infinite
            // value, which the cap limits to the maximum zoom.
            curZoom = (OriginalWidth/maxSize)/2.5;
            if (curZoom*100 > maxZoomInPercent)
                curZoom = maxZoomInPercent/100.0;
            image.Width = OriginalWidth*curZoom;
            image.Height = OriginalHeight*curZoom;
            // Layout is updated so the ScrollViewer knows the new extent before scrolling.
            scrollViewer.UpdateLayout();
            MoveToPoint(centerPoint);
            CalculateMapParameters();
            // Points and objects are redrawn because their sizes divide by the new curZoom.
            RefreshPoints();
            lock (veldatixListLock)
            {
                foreach (VeldatixObject veldatix in veldatixList.Values)
                {
                    veldatix.Refresh(this, OriginalRect, curZoom);
                }
            }
        }

        /// <summary>
        /// Scrolls so that a drawing-unit position sits at the viewport centre. The position
        /// becomes display units as curZoom × (position + half the map size); with OriginalWidth
        /// 4000 and an Image 8000 wide, for example, X 1000 becomes 3000, and an 800-wide viewport
        /// gets offset 2600.
        /// </summary>
        private void MoveToPoint(Point centerPoint)
        {
            if (!isLoaded || double.IsNaN(centerPoint.X) || double.IsNaN(centerPoint.Y))
                return;
            double x = image.Width/2*centerPoint.X/OriginalWidth + image.Width/4;
            double y = image.Height/2*centerPoint.Y/OriginalHeight + image.Height/4;
            // Positions more than one map size left of or above the map, or more than one map size
            // past its right or bottom edge, are ignored. Offsets below zero are clamped to 0.
            if (x < -image.Width/4 || x > image.Width*1.25 || y < -image.Height/4 || y > image.Height*1.25)
                return;
            double hOffset = x - scrollViewer.ActualWidth/2;
            double vOffset = y - scrollViewer.ActualHeight/2;
            scrollViewer.ScrollToHorizontalOffset(Math.Max(0, hOffset));
            scrollViewer.ScrollToVerticalOffset(Math.Max(0, vOffset));
        }

        /// <summary>
        /// Redraws points and objects at the current zoom. In emergency state only the emergency
        /// object and its rescuers are drawn again, and the view recentres on the emergency object.
        /// </summary>
        public override void RefreshMap()
        {
            RefreshPoints();
            lock (veldatixListLock)
            {
                if (emergencyVeldatixObject != null)
                {
                    emergencyVeldatixObject.Refresh(this, OriginalRect, curZoom);
                    foreach (VeldatixObject rescuer in rescueList.Values)
                    {
                        rescuer.Refresh(this, OriginalRect, curZoom);
                    }
                    var point = new Point(emergencyVeldatixObject.RenderX, emergencyVeldatixObject.RenderY);
                    MoveToPoint(point);
                }
                else
                {
                    foreach (VeldatixObject veldatix in veldatixList.Values)
                    {
                        veldatix.Refresh(this, OriginalRect, curZoom);
                    }
                }
            }
        }

        public int MinZoomInPercent
        {
            get { return minZoomInPercent; }
            set { minZoomInPercent = value; }
        }

        public int MaxZoomInPercent
        {
            get { return maxZoomInPercent; }
            set { maxZoomInPercent = value; }
        }

        public double ZoomFactor
        {
            get { return zoomFactor; }
            set { zoomFactor = value; }
        }

        /// <summary>
        /// Enlarges the Image by zoomFactor while keeping the viewport centre on the same map
        /// position. With offset 1000, viewport 800 and Image width 4000, for example, the centre
        /// lies at 0.35 of the width; after the Image grows to 4200, the offset becomes 0.35·4200 −
        /// 400 = 1070. Zooming stops once the Image height reaches maxZoomInPercent of the map
        /// height.
        /// </summary>
        private void Zoom()
        {
            if (image.Height*100/OriginalHeight >= maxZoomInPercent)
                return;
            double hK = (scrollViewer.HorizontalOffset + scrollViewer.ActualWidth/2)/image.Width;
            double vK = (scrollViewer.VerticalOffset + scrollViewer.ActualHeight/2)/image.Height;
            image.Height *= zoomFactor;
            image.Width *= zoomFactor;
            // curZoom must be updated before RefreshMap, since every marker size divides by it.
            CalculateMapParameters();
            RefreshMap();
            double hOffset = hK*image.Width - scrollViewer.ActualWidth/2;
            double vOffset = vK*image.Height - scrollViewer.ActualHeight/2;
            scrollViewer.ScrollToHorizontalOffset(Math.Max(0, hOffset));
            scrollViewer.ScrollToVerticalOffset(Math.Max(0, vOffset));
            // Edit and create previews have handle sizes tied to curZoom, so those in progress are
            // drawn again.
            if (editMapZoneInfo != null)
            {
                RenderEditingZone();
            }
            if (createMapZoneInfo != null)
            {
                Point newPoint = Mouse.GetPosition(image);
                RenderCreatingZone(newPoint);
            }
            if (editMapRouteInfo != null)
            {
                RenderEditingRoute();
            }
            if (createMapRouteInfo != null)
            {
                Point newPoint = Mouse.GetPosition(image);
                RenderCreatingRoute(newPoint);
            }
            if (newPointInfo != null)
            {
                RenderCreatingPoint();
            }
        }

        /// <summary>
        /// Mirror of Zoom with 1/zoomFactor. It stops once the Image height is at or below
        /// minZoomInPercent + 1 percent of the map height, which is 11 percent with the defaults.
        /// </summary>
        private void Reduce()
        {
            if (image.Height*100/OriginalHeight <= minZoomInPercent + 1)
                return;
            double hK = (scrollViewer.HorizontalOffset + scrollViewer.ActualWidth/2)/image.Width;
            double vK = (scrollViewer.VerticalOffset + scrollViewer.ActualHeight/2)/image.Height;
            image.Height *= (1/zoomFactor);
            image.Width *= (1/zoomFactor);
            CalculateMapParameters();
            RefreshMap();
            double hOffset = hK*image.Width - scrollViewer.ActualWidth/2;
            double vOffset = vK*image.Height - scrollViewer.ActualHeight/2;
            scrollViewer.ScrollToHorizontalOffset(Math.Max(0, hOffset));
            scrollViewer.ScrollToVerticalOffset(Math.Max(0, vOffset));
            if (editMapZoneInfo != null)
            {
                RenderEditingZone();
            }
            if (createMapZoneInfo != null)
            {
                Point newPoint = Mouse.GetPosition(image);
                RenderCreatingZone(newPoint);
            }
            if (editMapRouteInfo != null)
            {
                RenderEditingRoute();
            }
            if (createMapRouteInfo != null)
            {
                Point newPoint = Mouse.GetPosition(image);
                RenderCreatingRoute(newPoint);
            }
            if (newPointInfo != null)
            {
                RenderCreatingPoint();
            }
        }

        #region Tracks

        /// <summary>
        /// Adds a track of location points and draws it. Points equal to the previous one after
        /// rounding to five decimal places are dropped; 55.123456 and 55.123458, for example, both
        /// become 5512346. If no point is left, nothing is added.
        /// </summary>
        public override void ShowTrack(List<LocationDataInfo> locationPoints, int trackThickness, Color color,
            string radioAbonentName, string trackDescription, int abonentId)
        {
            if (image == null)
                return;
            var filteredPoints = new List<LocationDataInfo>();
            // -999 is a start value that valid coordinates do not round to, so the first point is
            // kept.
            double lon = -999, lat = -999;
            foreach (LocationDataInfo locationInfo in locationPoints)
            {
                double newLat = Math.Round(locationInfo.Latitude*100000, 0);
                double newLon = Math.Round(locationInfo.Longitude*100000, 0);
                if (newLon != lon || newLat != lat)
                {
                    filteredPoints.Add(locationInfo);
                    lon = newLon;
                    lat = newLat;
                }
            }
            if (filteredPoints.Count > 0)
            {
                var path = new AbonentPath(filteredPoints, trackThickness, color, radioAbonentName, trackDescription,
                    abonentId);
                abonentPathes.Add(path);
                RenderAbonentPath(path);
                // Points and objects are redrawn so they end up above the new track.
                RefreshMap();
            }
        }

        /// <summary>
        /// Builds the track's frozen drawing and adds it on top of MainDrawingGroup. Positions are
        /// deduplicated again in drawing units, since GlobalToScreen rounds and nearby points can
        /// fall on one unit. Pen thickness is in drawing units, so tracks widen when zooming in.
        /// </summary>
        private void RenderAbonentPath(AbonentPath abonentPath)
        {
            var points = new ArrayList();
            double lastX = -9999, lastY = -9999;
            for (int i = 0; i < abonentPath.LocationPoints.Count; i++)
            {
                Point p = GlobalToScreen(abonentPath.LocationPoints[i].Latitude,
                    abonentPath.LocationPoints[i].Longitude);
                if (p.X != lastX || p.Y != lastY)
                {
                    points.Add(p);
                    lastX = p.X;
                    lastY = p.Y;
                }
            }

            abonentPath.Points = (Point[]) points.ToArray(typeof (Point));
            var pathGeometry = new PathGeometry();
            // Two or more positions become straight segments with round end caps. A single
            // position becomes a dot whose diameter is the track thickness, and ShowTrack never
            // passes an empty list.
            if (abonentPath.Points.Length > 1)
            {
                for (int i = 0; i < abonentPath.Points.Length - 1; i++)
                {
                    var lineGeo = new LineGeometry(abonentPath.Points[i], abonentPath.Points[i + 1]);
                    pathGeometry.AddGeometry(lineGeo);
                }
            }
            else
            {
                var ellipseGeo = new EllipseGeometry(abonentPath.Points[0],
                    abonentPath.Thickness/2.0, abonentPath.Thickness/2.0);
                pathGeometry.AddGeometry(ellipseGeo);
            }
            abonentPath.DrawingGroup = new DrawingGroup();
            DrawingContext dc = abonentPath.DrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));
            var pen = new Pen(abonentPath.Brush, abonentPath.Thickness) {EndLineCap = PenLineCap.Round};
            dc.DrawGeometry(abonentPath.Brush, pen, pathGeometry);
            dc.Close();
            abonentPath.DrawingGroup.Freeze();
            MainDrawingGroup.Children.Add(abonentPath.DrawingGroup);
        }

        /// <summary>
        /// One shown track: its source points, their deduplicated drawing positions, pen settings
        /// and its DrawingGroup, which is kept so ClearTracks can remove it.
        /// </summary>
        private class AbonentPath
        {
            public readonly List<LocationDataInfo> LocationPoints;
            public Point[] Points;
            public readonly SolidColorBrush Brush;
            public DrawingGroup DrawingGroup;
            public readonly int Thickness;
            public readonly string RadioAbonentName, Description;
            public readonly int AbonentId;

            public AbonentPath(List<LocationDataInfo> locationPoints,
                int thickness, Color color, string radioAbonentName, string description, int abonentId)
            {
                LocationPoints = locationPoints;
                Thickness = thickness;
                Brush = new SolidColorBrush(color);
                RadioAbonentName = radioAbonentName;
                Description = description;
                AbonentId = abonentId;
            }
        }

        public override int ShowTracksCount
        {
            get { return abonentPathes.Count; }
        }

        /// <summary>
        /// Returns one TrackInfo per shown track, in the order the tracks were added, so list
        /// indices match AnimateTrack's trackIndex.
        /// </summary>
        public override List<TrackInfo> GetShowTracks()
        {
            var list = new List<TrackInfo>();
            foreach (AbonentPath path in abonentPathes)
            {
                list.Add(new TrackInfo(path.AbonentId, path.RadioAbonentName,
                    path.Description, path.Brush.Color, path.LocationPoints));
            }
            return list;
        }

        /// <summary>
        /// Controls track animation. A negative speed stops the timer and removes the marker, zero
        /// pauses at the current point, and a positive speed plays. The timer interval is
        /// 10,000,000 / speed ticks, which is speed points per second; speed 4, for example, gives
        /// 2,500,000 ticks, or 250 ms. An out-of-range trackIndex changes only the interval.
        /// </summary>
        public override void AnimateTrack(int trackIndex, int speed, BitmapImage img)
        {
            if (img == null)
                return;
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
            int frequency = (int) Math.Round(10000*1000.0/speed);
            timer.Interval = new TimeSpan(frequency);
            if (trackIndex >= 0 && abonentPathes.Count > trackIndex)
            {
                // The point position is reset only when the track changes, so restarting the same
                // track resumes where it paused.
                InitialAnimateTrack(trackIndex, img);
                timer.Start();
            }
        }

        /// <summary>
        /// Shows the current track point, then moves to the next one. Render calls it with a null
        /// sender only to redraw the marker above a freshly drawn object, so the point index does
        /// not advance then. At the track's end the timer stops and the index goes back to 0 for a
        /// replay; a stale track index cancels the animation.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
            {
                if (abonentPathes[animateTrackIndex].LocationPoints.Count > trackPointIndex)
                {
                    ShowTrackPoint(trackPointIndex);
                    if (sender != null)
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
        /// Removes every track drawing from the map. An animation still running cancels itself at
        /// its next tick because its track index is then out of range.
        /// </summary>
        public override void ClearTracks()
        {
            foreach (AbonentPath path in abonentPathes)
            {
                if (MainDrawingGroup.Children.IndexOf(path.DrawingGroup) > -1)
                    MainDrawingGroup.Children.Remove(path.DrawingGroup);
            }
            abonentPathes.Clear();
        }

        /// <summary>
        /// Next point of the animated track to show.
        /// </summary>
        private int trackPointIndex;
        private DrawingGroup animateTrackDrawingGroup;
        private ImageSource animateMarkerImageSource;

        /// <summary>
        /// Selects the track and marker image. Repeating the same trackIndex keeps the current
        /// point position and the earlier marker image.
        /// </summary>
        public override void InitialAnimateTrack(int trackIndex, BitmapImage img)
        {
            if (animateTrackIndex != trackIndex)
            {
                animateTrackIndex = trackIndex;
                trackPointIndex = 0;
                animateMarkerImageSource = img;
            }
        }

        /// <summary>
        /// Draws the animation marker for one location and, when trackIndex is valid, makes it the
        /// current point so playback continues from there. The old marker is always removed first,
        /// so a location off the map leaves no marker. The marker has the object icon's on-screen
        /// size, layered frames and a date and time label above it.
        /// </summary>
        public override void ShowTrackPoint(LocationDataInfo locationDataInfo, int trackIndex)
        {
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
            {
                if (trackPointIndex != trackIndex && abonentPathes[animateTrackIndex].LocationPoints.Count > trackIndex)
                {
                    trackPointIndex = trackIndex;
                }
                if (animateTrackDrawingGroup != null &&
                    MainDrawingGroup.Children.IndexOf(animateTrackDrawingGroup) > -1)
                    MainDrawingGroup.Children.Remove(animateTrackDrawingGroup);

                double lat = locationDataInfo.Latitude;
                double lon = locationDataInfo.Longitude;
                Point p = GlobalToScreen(lat, lon);
                if (p.X < 0 || p.X > OriginalWidth || p.Y < 0 || p.Y > OriginalHeight)
                    return;
                // 16 or 24 display pixels depending on MapIconFormat, turned into drawing units by
                // dividing by curZoom.
                double size = (MapSettings.MapIconFormat == 0 ? 16 : 24)/curZoom;
                double half = size/2;
                var iconRect = new Rect(p.X - half, p.Y - half, size, size);
                var outlineRect = iconRect;
                // A frame 2 display pixels wide plus a shadow shifted by the same amount, then a
                // light frame 1 pixel wide, the background and the icon, drawn bottom to top.
                double outlineSize = 2.0/curZoom;
                outlineRect.X = p.X - half - outlineSize;
                outlineRect.Y = p.Y - half - outlineSize;
                outlineRect.Width = 2*half + 2*outlineSize;
                outlineRect.Height = 2*half + 2*outlineSize;
                var toolTipRect = outlineRect;
                toolTipRect.Offset(outlineSize, outlineSize);

                animateTrackDrawingGroup = new DrawingGroup();
                DrawingContext dc = animateTrackDrawingGroup.Open();
                var apen = new Pen();
                double radius = (MapSettings.MapIconFormat == 0 ? 2 : 4)/curZoom;
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0x78, 0x00, 0x00, 0x00)),
                    apen, toolTipRect, radius, radius);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xC8, 0xC8, 0xC8, 0xC8)),
                    apen, outlineRect, radius, radius);
                outlineRect = iconRect;
                outlineSize = 1.0/curZoom;
                outlineRect.X = p.X - half - outlineSize;
                outlineRect.Y = p.Y - half - outlineSize;
                outlineRect.Width = 2*half + 2*outlineSize;
                outlineRect.Height = 2*half + 2*outlineSize;
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xC8, 0xFA, 0xFA, 0xFA)),
                    apen, outlineRect, radius, radius);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xFF, 0xD1, 0xD3, 0xD4)),
                    apen, iconRect, radius, radius);
                dc.DrawImage(animateMarkerImageSource, iconRect);

                DateTime time = locationDataInfo.Time;
                // Short date and short time in the current culture, on two lines. The first 10
                // characters are bold, and from index 10 on the text is smaller and darker.
                string infoStr = time.ToString("d") + "\r\n" + time.ToString("t");
                var formattedText = new FormattedText(infoStr,
                    CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight,
                    new Typeface("Arial"), (13.0/curZoom), new SolidColorBrush(Color.FromArgb(0xFF, 0x54, 0x54, 0x54)));
                formattedText.SetFontWeight(FontWeights.Bold, 0, 10);
                formattedText.SetFontSize((12.0/curZoom), 10, infoStr.Length - 10);
                formattedText.SetForegroundBrush(new SolidColorBrush(Color.FromArgb(0xFF, 0x24, 0x24, 0x24)), 10,
                    infoStr.Length - 10);
                // The label's grey shadow box sits just above the icon. The filled label box below
                // is offset 3 more display units up and left, and the text is centred in it.
                Rect infoRect = iconRect;
                infoRect.Width = formattedText.WidthIncludingTrailingWhitespace + 6/curZoom;
                infoRect.Height = formattedText.Height + 2;
                infoRect.Offset(-1/curZoom, -3/curZoom - infoRect.Height);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xFF, 0x80, 0x82, 0x85)), new Pen(),
                    infoRect, radius, radius);
                infoRect = iconRect;
                infoRect.Width = formattedText.WidthIncludingTrailingWhitespace + 6/curZoom;
                infoRect.Height = formattedText.Height + 2;
                infoRect.Offset(-4/curZoom, -6/curZoom - infoRect.Height);
                Color d = Color.FromArgb(0xC8, 0xFF, 0xE4, 0xB4);
                dc.DrawRoundedRectangle(new SolidColorBrush(d),
                    new Pen(Brushes.Gray, 1/curZoom), infoRect, radius, radius);
                formattedText.TextAlignment = TextAlignment.Center;
                dc.DrawText(formattedText, new Point(infoRect.X + infoRect.Width/2, infoRect.Y + 1));
                dc.Close();
                MainDrawingGroup.Children.Add(animateTrackDrawingGroup);

                // Converts the marker to display units and recentres the view when the marker or
                // its label comes close to a viewport edge, so a playing track stays visible.
                double pointX = (p.X + OriginalWidth/2)*image.Width/(2*OriginalWidth);
                double pointY = (p.Y + OriginalHeight/2)*image.Height/(2*OriginalHeight);
                if ((pointX - 8/curZoom <= scrollViewer.HorizontalOffset ||
                     pointX + infoRect.Width + 6/curZoom >= scrollViewer.HorizontalOffset + scrollViewer.ActualWidth ||
                     pointY - 6/curZoom - infoRect.Height <= scrollViewer.VerticalOffset ||
                     pointY + 6/curZoom >= scrollViewer.VerticalOffset + scrollViewer.ActualHeight))
                    MoveToPoint(p);
            }
        }

        /// <summary>
        /// Shows point trackIndex of the animated track; out-of-range indices are ignored.
        /// </summary>
        public override void ShowTrackPoint(int trackIndex)
        {
            if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex &&
                abonentPathes[animateTrackIndex].LocationPoints.Count > trackIndex)
            {
                LocationDataInfo locationDataInfo = abonentPathes[animateTrackIndex].LocationPoints[trackIndex];
                ShowTrackPoint(locationDataInfo, trackIndex);
            }
        }

        /// <summary>
        /// Forgets the animated track, resets the point position and removes the marker; it does
        /// not stop the timer.
        /// </summary>
        public override void CancelAnimateTrack()
        {
            animateTrackIndex = -1;
            trackPointIndex = 0;
            if (animateTrackDrawingGroup != null &&
                MainDrawingGroup.Children.IndexOf(animateTrackDrawingGroup) > -1)
                MainDrawingGroup.Children.Remove(animateTrackDrawingGroup);
        }

        #endregion

        #region Coverage elements

        /// <summary>
        /// Draws a coverage bitmap over the geographic rectangle between MinPosition and
        /// MaxPosition and fits the view to it. Any earlier coverage is removed first, so at most
        /// one is shown. The result is 1 when the rectangle lies wholly outside the map, in which
        /// case nothing is drawn, and 0 otherwise.
        /// </summary>
        public override int ShowCoverage(DisplayCoverageMapInfo displayCoverageMapInfo)
        {
            ClearCoverage();
            // The Rect constructor that takes two points orders them itself, so any two opposite
            // corners work.
            var rect = new Rect(GlobalToScreen(displayCoverageMapInfo.MinPosition.Latitude,
                displayCoverageMapInfo.MinPosition.Longitude),
                GlobalToScreen(displayCoverageMapInfo.MaxPosition.Latitude,
                    displayCoverageMapInfo.MaxPosition.Longitude));
            if (rect.Left >= OriginalWidth || rect.Left + rect.Width <= 0 ||
                rect.Top >= OriginalHeight || rect.Top + rect.Height <= 0)
                return 1;

            MapCoverageDrawingGroup = new DrawingGroup();
            DrawingContext dc = MapCoverageDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));
            var imageSource = new BitmapImage();
            // The bitmap is passed through an in-memory PNG. OnLoad caching reads the stream
            // during EndInit, so the stream can be disposed afterwards.
            using (var ms = new MemoryStream())
            {
                displayCoverageMapInfo.Bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                imageSource.BeginInit();
                imageSource.CacheOption = BitmapCacheOption.OnLoad;
                imageSource.StreamSource = ms;
                imageSource.EndInit();
                imageSource.Freeze();
            }
            dc.DrawImage(imageSource, rect);
            dc.Close();
            MapCoverageDrawingGroup.Freeze();
            // Without a loaded map the drawing is built but not shown, and OnShowCoverage is not
            // raised.
            if (MainDrawingGroup != null)
            {
                MainDrawingGroup.Children.Add(MapCoverageDrawingGroup);
                double left = OriginalWidth;
                double right = 0;
                double top = OriginalHeight;
                double bottom = 0;
                if (rect.X < left)
                    left = rect.X;
                if ((rect.X + rect.Width) > right)
                    right = rect.X + rect.Width;
                if (rect.Y < top)
                    top = rect.Y;
                if ((rect.Y + rect.Height) > bottom)
                    bottom = rect.Y + rect.Height;
                // Pads the rectangle by 100 drawing units on each side. A rectangle 800 wide, for
                // example, pads to 1000 and gives curZoom 4000/1000/2 = 2 for a 4000-wide map, so
                // the Image becomes 8000 wide and CalculateMapParameters derives 1.
                left -= 100;
                top -= 100;
                right += 100;
                bottom += 100;
                var centerPoint = new Point {X = (right + left)/2, Y = (bottom + top)/2};
                double maxSize = Math.Max(right - left, bottom - top);
                curZoom = (OriginalWidth/maxSize)/2;
                if (curZoom*100 > maxZoomInPercent)
                    curZoom = maxZoomInPercent/100.0;
                image.Width = OriginalWidth*curZoom;
                image.Height = OriginalHeight*curZoom;
                scrollViewer.UpdateLayout();
                MoveToPoint(centerPoint);
                CalculateMapParameters();
                if (OnShowCoverage != null)
                    OnShowCoverage(this, null);
            }
            return 0;
        }

        /// <summary>
        /// Removes the coverage drawing if it is shown; the group itself is kept.
        /// </summary>
        public override void ClearCoverage()
        {
            if (MapCoverageDrawingGroup != null && MainDrawingGroup != null &&
                MainDrawingGroup.Children.Contains(MapCoverageDrawingGroup))
                MainDrawingGroup.Children.Remove(MapCoverageDrawingGroup);
        }

        #endregion

        #region Freezing

        public override void FreezeMap(bool freeze)
        {
        }

        #endregion

        #region MapPoints

        /// <summary>
        /// Rebuilds the whole point layer from MapSettings.PointsInfoCollection and re-adds it on
        /// top. Hit rectangles are cleared first, so a point without a readable icon gets no
        /// tooltip. If no point is marked for display, the layer stays removed.
        /// </summary>
        public override void RefreshPoints()
        {
            if (MainDrawingGroup == null)
                return;
            pointsRectList.Clear();
            if (pointsDrawingGroup != null && MainDrawingGroup.Children.Contains(pointsDrawingGroup))
                MainDrawingGroup.Children.Remove(pointsDrawingGroup);
            if (!MapSettings.PointsInfoCollection.Any(pointInfo => pointInfo.ShowOnMap))
                return;

            pointsDrawingGroup = new DrawingGroup();
            DrawingContext dc = pointsDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));
            foreach (PointInfo pointInfo in MapSettings.PointsInfoCollection)
            {
                if (pointInfo.ShowOnMap)
                {
                    ImageSource iconSource = null;
                    // Icons are read from disk on each rebuild. Missing or unreadable files are
                    // skipped without a message.
                    if (File.Exists(pointInfo.Icon))
                    {
                        try
                        {
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.UriSource = new Uri(pointInfo.Icon, UriKind.RelativeOrAbsolute);
                            bmp.EndInit();
                            var image = new Image {Source = bmp};
                            iconSource = image.Source;
                        }
                        catch
                        {
                        }
                    }
                    if (iconSource != null)
                    {
                        //  Вычисляем размер иконки
                        double width = iconSource.Width > 0 ? iconSource.Width : 24;
                        double height = iconSource.Height > 0 ? iconSource.Height : 24;
                        if (width >= height)
                        {
                            if (width > 48)
                            {
                                height = height*48/width;
                                width = 48;
                            }
                        }
                        else
                        {
                            if (height > 48)
                            {
                                width = width*48/height;
                                height = 48;
                            }
                        }
                        width /= curZoom;
                        height /= curZoom;
                        //  Отображаем изображение
                        Point loc = GlobalToScreen(pointInfo.Latitude, pointInfo.Longitude);
                        var x = loc.X - width/2;
                        var y = loc.Y - height/2;
                        var rect = new Rect(x, y, width, height);
                        // The rectangle is stored under the point's Id for MouseMove hit tests; a
                        // repeated Id keeps the later point's rectangle.
                        pointsRectList[pointInfo.Id] = rect;
                        dc.DrawImage(iconSource, rect);
                    }
                }
            }
            dc.Close();
            pointsDrawingGroup.Freeze();
            MainDrawingGroup.Children.Add(pointsDrawingGroup);
        }

        /// <summary>
        /// Redraws the whole point layer rather than only this one point.
        /// </summary>
        public override void RenderPoint(PointInfo pointInfo)
        {
            RefreshPoints();
        }

        /// <summary>
        /// Enters point placement mode with a cross cursor; the next left click inside the map sets
        /// the point's position. Before loading it returns false.
        /// </summary>
        public override bool BeginCreatePoint(PointInfo pointInfo)
        {
            if (image == null)
                return false;
            newPointInfo = pointInfo;
            image.Cursor = Cursors.Cross;
            return true;
        }

        /// <summary>
        /// Ends placement and returns "latitude;longitude" formatted with the current culture, or
        /// an empty string if no position was set. A point placed exactly at 0,0 counts as not set.
        /// The preview is removed.
        /// </summary>
        public override String EndCreatePoint()
        {
            String res = "";
            if (newPointInfo != null)
            {
                if (newPointInfo.Latitude != 0 || newPointInfo.Longitude != 0)
                    res = newPointInfo.Latitude + ";" + newPointInfo.Longitude;
            }
            image.Cursor = null;
            newPointInfo = null;
            if (mapEditingZoneDrawingGroup != null && MainDrawingGroup.Children.IndexOf(mapEditingZoneDrawingGroup) > -1)
                MainDrawingGroup.Children.Remove(mapEditingZoneDrawingGroup);
            return res;
        }

        /// <summary>
        /// newPoint comes from ScreenToGlobal, so newPoint.Y is the latitude and newPoint.X the
        /// longitude, passed in that order.
        /// </summary>
        private void RenderCreatingPoint(Point newPoint)
        {
            newPointInfo.SetCoordinates(newPoint.Y, newPoint.X);
            RenderCreatingPoint();
        }

        /// <summary>
        /// Draws the point being placed as a preview in mapEditingZoneDrawingGroup, which it shares
        /// with zone editing, and sizes it like RefreshPoints. It also stores a hit rectangle so
        /// the preview shows a tooltip.
        /// </summary>
        private void RenderCreatingPoint()
        {
            if (mapEditingZoneDrawingGroup != null && MainDrawingGroup.Children.IndexOf(mapEditingZoneDrawingGroup) > -1)
                MainDrawingGroup.Children.Remove(mapEditingZoneDrawingGroup);
            if (newPointInfo == null || (newPointInfo.Latitude == 0 && newPointInfo.Longitude == 0))
                return;
            ImageSource iconSource = null;
            if (File.Exists(newPointInfo.Icon))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(newPointInfo.Icon, UriKind.RelativeOrAbsolute);
                    bmp.EndInit();
                    var image = new Image {Source = bmp};
                    iconSource = image.Source;
                }
                catch
                {
                }
            }
            if (iconSource != null)
            {
                mapEditingZoneDrawingGroup = new DrawingGroup();
                DrawingContext dc = mapEditingZoneDrawingGroup.Open();
                dc.PushClip(new RectangleGeometry(OriginalRect));
                //  Вычисляем размер иконки
                double width = iconSource.Width > 0 ? iconSource.Width : 24;
                double height = iconSource.Height > 0 ? iconSource.Height : 24;
                if (width >= height)
                {
                    if (width > 48)
                    {
                        height = height*48/width;
                        width = 48;
                    }
                }
                else
                {
                    if (height > 48)
                    {
                        width = width*48/height;
                        height = 48;
                    }
                }
                width /= curZoom;
                height /= curZoom;
                //  Отображаем изображение
                Point loc = GlobalToScreen(newPointInfo.Latitude, newPointInfo.Longitude);
                var x = loc.X - width/2;
                var y = loc.Y - height/2;
                var rect = new Rect(x, y, width, height);
                pointsRectList[newPointInfo.Id] = rect;
                dc.DrawImage(iconSource, rect);
                dc.Close();
                MainDrawingGroup.Children.Add(mapEditingZoneDrawingGroup);
            }
        }

        #endregion

        #region Zones

        /// <summary>
        /// Replaces the zone list with the zones of the given collection that pass
        /// Mate.VerifyPoints with 3, then redraws them all.
        /// </summary>
        public override void RenderMapZones(ObservableCollection<MapZoneInfo> mapZoneCollection)
        {
            MapZoneCollection = new ObservableCollection<MapZoneInfo>();
            foreach (MapZoneInfo mapZoneInfo in mapZoneCollection)
            {
                if (Mate.VerifyPoints(mapZoneInfo.Points, 3))
                    MapZoneCollection.Add(mapZoneInfo);
            }
            RenderMapZones();
        }

        /// <summary>
        /// Rebuilds the zone layer from MapZoneCollection and re-adds it on top. Zones that are
        /// hidden or have fewer than three points are skipped. The zone being edited is also
        /// skipped, since RenderEditingZone draws it.
        /// </summary>
        private void RenderMapZones()
        {
            if (MainDrawingGroup == null)
                return;
            if (mapZoneDrawingGroup != null && MainDrawingGroup.Children.Contains(mapZoneDrawingGroup))
                MainDrawingGroup.Children.Remove(mapZoneDrawingGroup);
            if (!MapZoneCollection.Any(mapZoneInfo => mapZoneInfo.IsShow))
                return;
            mapZoneDrawingGroup = new DrawingGroup();
            DrawingContext dc = mapZoneDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));
            foreach (MapZoneInfo mapZoneInfo in MapZoneCollection)
            {
                if (mapZoneInfo.IsShow && mapZoneInfo.Points.Count > 2)
                {
                    if (editMapZoneInfo == null || editMapZoneInfo.ZoneId != mapZoneInfo.ZoneId)
                    {
                        var streamGeometry = new StreamGeometry();
                        using (StreamGeometryContext ctx = streamGeometry.Open())
                        {
                            // Zone points hold longitude in X and latitude in Y, so Y is passed
                            // first.
                            Point p = GlobalToScreen(mapZoneInfo.Points[0].Y, mapZoneInfo.Points[0].X);
                            ctx.BeginFigure(p, true, true);
                            for (int i = 1; i < mapZoneInfo.Points.Count; i++)
                            {
                                p = GlobalToScreen(mapZoneInfo.Points[i].Y, mapZoneInfo.Points[i].X);
                                ctx.LineTo(p, false, false);
                            }
                        }
                        streamGeometry.Freeze();
                        // The colour string's alpha is replaced with 0x60, about 38 percent
                        // opacity; "#FF2080C0", for example, becomes "#602080C0".
                        var brush = (SolidColorBrush) (new BrushConverter()).ConvertFromString(("#60" +
                                                                                                mapZoneInfo.Color.
                                                                                                    Substring(3)));
                        dc.DrawGeometry(brush, new Pen(brush, 1), streamGeometry);
                    }
                }
            }
            dc.Close();
            mapZoneDrawingGroup.Freeze();
            MainDrawingGroup.Children.Add(mapZoneDrawingGroup);
        }

        /// <summary>
        /// Updates or adds one zone and redraws all zones. For a known ZoneId only the display flag
        /// and colour are copied onto the stored zone; a new zone is added only when add is true.
        /// Zones rejected by Mate.VerifyPoints with 3 are ignored.
        /// </summary>
        public override void RenderZone(MapZoneInfo mapZoneInfo, bool add)
        {
            if (!Mate.VerifyPoints(mapZoneInfo.Points, 3))
                return;
            MapZoneInfo oldMapZoneInfo = MapZoneCollection.FirstOrDefault(p => p.ZoneId == mapZoneInfo.ZoneId);
            if (oldMapZoneInfo != null && !oldMapZoneInfo.Equals(mapZoneInfo))
            {
                if (oldMapZoneInfo.IsShow != mapZoneInfo.IsShow)
                    oldMapZoneInfo.SetShow(mapZoneInfo.IsShow);
                if (oldMapZoneInfo.Color != mapZoneInfo.Color)
                    oldMapZoneInfo.SetColor(mapZoneInfo.Color);
            }
            if (add && oldMapZoneInfo == null)
            {
                MapZoneCollection.Add(mapZoneInfo);
            }
            RenderMapZones();
        }

        /// <summary>
        /// Draws the zone being edited with square handles 8 display pixels wide at each vertex and
        /// lighter handles at each edge's midpoint. Both handle arrays are resized when the vertex
        /// count changes and refilled in drawing units for the hit tests.
        /// </summary>
        private void RenderEditingZone()
        {
            if (editMapZoneInfo == null)
                return;
            if (mapEditingZoneDrawingGroup != null &&
                MainDrawingGroup.Children.IndexOf(mapEditingZoneDrawingGroup) > -1)
                MainDrawingGroup.Children.Remove(mapEditingZoneDrawingGroup);
            if (editVertex == null || editVertex.Length != editMapZoneInfo.Points.Count)
                editVertex = new Point[editMapZoneInfo.Points.Count];
            if (editVertexVirt == null || editVertexVirt.Length != editMapZoneInfo.Points.Count)
                editVertexVirt = new Point[editMapZoneInfo.Points.Count];
            mapEditingZoneDrawingGroup = new DrawingGroup();
            DrawingContext dc = mapEditingZoneDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));

            var streamGeometry = new StreamGeometry();
            using (StreamGeometryContext ctx = streamGeometry.Open())
            {
                Point p = GlobalToScreen(editMapZoneInfo.Points[0].Y, editMapZoneInfo.Points[0].X);
                ctx.BeginFigure(p, true, true);
                for (int i = 1; i < editMapZoneInfo.Points.Count; i++)
                {
                    p = GlobalToScreen(editMapZoneInfo.Points[i].Y, editMapZoneInfo.Points[i].X);
                    ctx.LineTo(p, false, false);
                }
            }
            streamGeometry.Freeze();
            var brush =
                (SolidColorBrush)
                    (new BrushConverter()).ConvertFromString(("#60" + editMapZoneInfo.Color.Substring(3)));
            dc.DrawGeometry(brush, new Pen(brush, 1), streamGeometry);

            double size = 8/curZoom;
            for (int i = 0; i < editMapZoneInfo.Points.Count; i++)
            {
                editVertex[i] = GlobalToScreen(editMapZoneInfo.Points[i].Y, editMapZoneInfo.Points[i].X);
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1/curZoom),
                    new Rect(editVertex[i].X - (size/2), editVertex[i].Y - (size/2), size, size));
            }
            brush = (SolidColorBrush) (new BrushConverter()).ConvertFromString("#99FFFFFF");
            for (int i = 0; i < editVertex.Length; i++)
            {
                // Midpoint 0 lies on the closing edge from the last vertex back to vertex 0, and
                // midpoint i lies between vertices i−1 and i.
                if (i == 0)
                    editVertexVirt[0] = new Point((editVertex[0].X + editVertex[editVertex.Length - 1].X)/2,
                        (editVertex[0].Y + editVertex[editVertex.Length - 1].Y)/2);
                else
                    editVertexVirt[i] = new Point((editVertex[i - 1].X + editVertex[i].X)/2,
                        (editVertex[i - 1].Y + editVertex[i].Y)/2);
                dc.DrawRectangle(brush, new Pen(Brushes.Gray, 1/curZoom),
                    new Rect(editVertexVirt[i].X - (size/2), editVertexVirt[i].Y - (size/2), size, size));
            }
            dc.Close();
            MainDrawingGroup.Children.Add(mapEditingZoneDrawingGroup);
        }

        /// <summary>
        /// Draws the zone being created as an open outline with vertex handles. Unless creation is
        /// complete, dashed lines also join the cursor to the first and last vertices to preview
        /// the closed shape. A newPoint with X −1000 skips the dashed lines.
        /// </summary>
        private void RenderCreatingZone(Point newPoint)
        {
            if (mapEditingZoneDrawingGroup != null &&
                MainDrawingGroup.Children.IndexOf(mapEditingZoneDrawingGroup) > -1)
                MainDrawingGroup.Children.Remove(mapEditingZoneDrawingGroup);
            if (createMapZoneInfo == null || createMapZoneInfo.Points.Count == 0)
                return;
            if (editVertex == null || editVertex.Length != createMapZoneInfo.Points.Count)
                editVertex = new Point[createMapZoneInfo.Points.Count];
            mapEditingZoneDrawingGroup = new DrawingGroup();
            DrawingContext dc = mapEditingZoneDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));

            var streamGeometry = new StreamGeometry();
            using (StreamGeometryContext ctx = streamGeometry.Open())
            {
                Point p = GlobalToScreen(createMapZoneInfo.Points[0].Y, createMapZoneInfo.Points[0].X);
                ctx.BeginFigure(p, true, false);
                for (int i = 1; i < createMapZoneInfo.Points.Count; i++)
                {
                    p = GlobalToScreen(createMapZoneInfo.Points[i].Y, createMapZoneInfo.Points[i].X);
                    ctx.LineTo(p, true, false);
                }
            }
            streamGeometry.Freeze();
            var brush =
                (SolidColorBrush)
                    (new BrushConverter()).ConvertFromString(("#60" + createMapZoneInfo.Color.Substring(3)));
            dc.DrawGeometry(brush, new Pen(Brushes.Black, 1), streamGeometry);
            double size = 8/curZoom;
            for (int i = 0; i < createMapZoneInfo.Points.Count; i++)
            {
                editVertex[i] = GlobalToScreen(createMapZoneInfo.Points[i].Y, createMapZoneInfo.Points[i].X);
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1/curZoom),
                    new Rect(editVertex[i].X - (size/2), editVertex[i].Y - (size/2), size, size));
            }
            if (!createZoneComplete)
            {
                if (editVertex.Length > 0 && newPoint.X != -1000)
                {
                    // The cursor comes in Image display coordinates and is converted to drawing
                    // units as (display − Image size / 4) / curZoom.
                    var pos = new Point((newPoint.X - image.Width/4)/curZoom, (newPoint.Y - image.Height/4)/curZoom);
                    var pen = new Pen(Brushes.Black, 1/curZoom);
                    pen.DashStyle = DashStyles.Dash;
                    dc.DrawLine(pen, editVertex[0], pos);
                    if (editVertex.Length > 1)
                        dc.DrawLine(pen, editVertex[editVertex.Length - 1], pos);
                }
            }
            dc.Close();
            MainDrawingGroup.Children.Add(mapEditingZoneDrawingGroup);
        }

        /// <summary>
        /// Starts editing an existing zone that has at least one vertex inside the map. It fits the
        /// view to the vertices plus 100 units of padding, redraws objects at the new zoom, takes a
        /// copy of the zone to edit, and redraws the zone layer without it. It returns false before
        /// loading, for unknown ids and for zones entirely off the map.
        /// </summary>
        public override bool BeginEditZone(int zoneId)
        {
            if (image == null)
                return false;
            MapZoneInfo mapZoneInfo = MapZoneCollection.FirstOrDefault(p => p.ZoneId == zoneId);
            if (mapZoneInfo != null && mapZoneInfo.Points.Count > 2)
            {
                //  Позиционируем относительно точек
                double left = OriginalWidth;
                double right = 0;
                double top = OriginalHeight;
                double bottom = 0;
                bool result = false;
                for (int i = 0; i < mapZoneInfo.Points.Count; i++)
                {
                    Point p = GlobalToScreen(mapZoneInfo.Points[i].Y, mapZoneInfo.Points[i].X);
                    if (p.X >= 0 && p.X <= OriginalWidth && p.Y >= 0 && p.Y <= OriginalHeight)
                        result = true;
                    if (p.X < left)
                        left = p.X;
                    if (p.X > right)
                        right = p.X;
                    if (p.Y < top)
                        top = p.Y;
                    if (p.Y > bottom)
                        bottom = p.Y;
                }
                if (!result)
                    return false;
                left -= 100;
                top -= 100;
                right += 100;
                bottom += 100;
                var centerPoint = new Point {X = (right + left)/2, Y = (bottom + top)/2};
                double maxSize = Math.Max(right - left, bottom - top);
                curZoom = (OriginalWidth/maxSize)/2;
                if (curZoom*100 > maxZoomInPercent)
                    curZoom = maxZoomInPercent/100.0;
                image.Width = OriginalWidth*curZoom;
                image.Height = OriginalHeight*curZoom;
                scrollViewer.UpdateLayout();
                MoveToPoint(centerPoint);
                CalculateMapParameters();
                lock (veldatixListLock)
                {
                    foreach (VeldatixObject veldatix in veldatixList.Values)
                    {
                        veldatix.Refresh(this, OriginalRect, curZoom);
                    }
                }
                editMapZoneInfo = mapZoneInfo.Copy();
                RenderMapZones();
                RenderEditingZone();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the edited vertices as "(lat,lon),(lat,lon)" in invariant culture, for example
        /// "(55.75,37.62),(55.76,37.63)". With endEdit false this is only a snapshot and editing
        /// goes on; with true the preview and handles are dropped and the zone is drawn normally
        /// again.
        /// </summary>
        public override string EndEditZone(bool endEdit, bool applyChange)
        {
            var builder = new StringBuilder();
            if (editMapZoneInfo != null)
            {
                for (int i = 0; i < editMapZoneInfo.Points.Count; i++)
                {
                    builder.Append("(");
                    builder.Append(editMapZoneInfo.Points[i].Y.ToString(CultureInfo.InvariantCulture));
                    builder.Append(",");
                    builder.Append(editMapZoneInfo.Points[i].X.ToString(CultureInfo.InvariantCulture));
                    builder.Append("),");
                }
                if (builder.Length > 0)
                    builder.Remove(builder.Length - 1, 1);
            }
            if (endEdit)
            {
                if (mapEditingZoneDrawingGroup != null &&
                    MainDrawingGroup.Children.IndexOf(mapEditingZoneDrawingGroup) > -1)
                    MainDrawingGroup.Children.Remove(mapEditingZoneDrawingGroup);
                editMapZoneInfo = null;
                editVertex = null;
                editVertexVirt = null;
                RenderMapZones();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Starts drawing a new zone in the given colour. Its colour string is "#" plus the ARGB
        /// value in hex, so opaque red becomes "#FFFF0000". Left clicks add vertices, and a double
        /// click finishes once there are at least three.
        /// </summary>
        public override bool BeginCreateZone(System.Drawing.Color color)
        {
            if (image == null)
                return false;
            string colorStr = "#" + color.ToArgb().ToString("X");
            createMapZoneInfo = new MapZoneInfo(-1, "", colorStr, true, "");
            createZoneComplete = false;
            image.Cursor = Cursors.Cross;
            return true;
        }

        /// <summary>
        /// Returns the vertices in the same format as EndEditZone. With endEdit true the creation
        /// state and preview are cleared.
        /// </summary>
        public override string EndCreateZone(bool endEdit, bool applyChange)
        {
            var builder = new StringBuilder();
            if (createMapZoneInfo != null)
            {
                for (int i = 0; i < createMapZoneInfo.Points.Count; i++)
                {
                    builder.Append("(");
                    builder.Append(createMapZoneInfo.Points[i].Y.ToString(CultureInfo.InvariantCulture));
                    builder.Append(",");
                    builder.Append(createMapZoneInfo.Points[i].X.ToString(CultureInfo.InvariantCulture));
                    builder.Append("),");
                }
                if (builder.Length > 0)
                    builder.Remove(builder.Length - 1, 1);
            }
            if (endEdit)
            {
                createZoneComplete = true;
                image.Cursor = null;
                if (mapEditingZoneDrawingGroup != null &&
                    MainDrawingGroup.Children.IndexOf(mapEditingZoneDrawingGroup) > -1)
                    MainDrawingGroup.Children.Remove(mapEditingZoneDrawingGroup);
                createMapZoneInfo = null;
                editVertex = null;
            }
            return builder.ToString();
        }

        #endregion

        #region Routes

        /// <summary>
        /// Replaces the route list by reference and redraws it.
        /// </summary>
        public override void RenderMapRoutes(ObservableCollection<MapRouteInfo> mapRouteCollection)
        {
            MapRouteCollection = mapRouteCollection;
            RenderMapRoutes();
        }

        /// <summary>
        /// Rebuilds the route layer and re-adds it on top. Each shown route with two or more points
        /// is drawn as a stroke 8 drawing units wide in its colour at alpha 0xAA, so it widens with
        /// zoom. Key points get 8-unit white squares, and the route being edited is skipped.
        /// </summary>
        private void RenderMapRoutes()
        {
            if (MainDrawingGroup == null)
                return;
            if (mapRouteDrawingGroup != null && MainDrawingGroup.Children.Contains(mapRouteDrawingGroup))
                MainDrawingGroup.Children.Remove(mapRouteDrawingGroup);
            bool haveSomeToShow = false;
            foreach (MapRouteInfo mapRouteInfo in MapRouteCollection)
            {
                if (mapRouteInfo.IsShow)
                {
                    haveSomeToShow = true;
                    break;
                }
            }
            if (!haveSomeToShow)
                return;
            mapRouteDrawingGroup = new DrawingGroup();
            DrawingContext dc = mapRouteDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));
            foreach (MapRouteInfo mapRouteInfo in MapRouteCollection)
            {
                if (mapRouteInfo.IsShow && mapRouteInfo.Points.Count > 1)
                {
                    if (editMapRouteInfo == null || editMapRouteInfo.RouteId != mapRouteInfo.RouteId)
                    {
                        var streamGeometry = new StreamGeometry();
                        using (StreamGeometryContext ctx = streamGeometry.Open())
                        {
                            Point p = GlobalToScreen(mapRouteInfo.Points[0].Latitude,
                                mapRouteInfo.Points[0].Longitude);
                            ctx.BeginFigure(p, false, false);
                            for (int i = 1; i < mapRouteInfo.Points.Count; i++)
                            {
                                p = GlobalToScreen(mapRouteInfo.Points[i].Latitude,
                                    mapRouteInfo.Points[i].Longitude);
                                ctx.LineTo(p, true, true);
                            }
                        }
                        streamGeometry.Freeze();
                        var brush =
                            (SolidColorBrush)
                                (new BrushConverter()).ConvertFromString(("#AA" + mapRouteInfo.Color.Substring(3)));
                        dc.DrawGeometry(null, new Pen(brush, 8), streamGeometry);
                        for (int i = 0; i < mapRouteInfo.Points.Count; i++)
                        {
                            if (mapRouteInfo.Points[i].IsKeyPoint)
                            {
                                Point p = GlobalToScreen(mapRouteInfo.Points[i].Latitude,
                                    mapRouteInfo.Points[i].Longitude);
                                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1/curZoom),
                                    new Rect(p.X - 4, p.Y - 4, 8, 8));
                            }
                        }
                    }
                }
            }
            dc.Close();
            mapRouteDrawingGroup.Freeze();
            MainDrawingGroup.Children.Add(mapRouteDrawingGroup);
        }

        /// <summary>
        /// Updates or adds one route and redraws all routes. For a known RouteId only the display
        /// flag and colour are copied onto the stored route; a new route is added only when add is
        /// true.
        /// </summary>
        public override void RenderRoute(MapRouteInfo mapRouteInfo, bool add)
        {
            MapRouteInfo oldMapRouteInfo = MapRouteCollection.FirstOrDefault(p => p.RouteId == mapRouteInfo.RouteId);
            if (oldMapRouteInfo != null && !oldMapRouteInfo.Equals(mapRouteInfo))
            {
                if (oldMapRouteInfo.IsShow != mapRouteInfo.IsShow)
                    oldMapRouteInfo.SetShow(mapRouteInfo.IsShow);
                if (oldMapRouteInfo.Color != mapRouteInfo.Color)
                    oldMapRouteInfo.SetColor(mapRouteInfo.Color);
            }
            if (add && oldMapRouteInfo == null)
            {
                MapRouteCollection.Add(mapRouteInfo);
            }
            RenderMapRoutes();
        }

        /// <summary>
        /// Draws the route being edited, 10 units wide, with a handle at each vertex and one at the
        /// middle of each of its n−1 segments. Midpoint i−1 lies between vertices i−1 and i.
        /// </summary>
        private void RenderEditingRoute()
        {
            if (editMapRouteInfo == null)
                return;
            if (mapEditingRouteDrawingGroup != null &&
                MainDrawingGroup.Children.IndexOf(mapEditingRouteDrawingGroup) > -1)
                MainDrawingGroup.Children.Remove(mapEditingRouteDrawingGroup);
            if (editVertex == null || editVertex.Length != editMapRouteInfo.Points.Count)
                editVertex = new Point[editMapRouteInfo.Points.Count];
            if (editVertexVirt == null || editVertexVirt.Length != editMapRouteInfo.Points.Count - 1)
                editVertexVirt = new Point[editMapRouteInfo.Points.Count - 1];
            mapEditingRouteDrawingGroup = new DrawingGroup();
            DrawingContext dc = mapEditingRouteDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));

            var streamGeometry = new StreamGeometry();
            using (StreamGeometryContext ctx = streamGeometry.Open())
            {
                Point p = GlobalToScreen(editMapRouteInfo.Points[0].Latitude, editMapRouteInfo.Points[0].Longitude);
                ctx.BeginFigure(p, false, false);
                for (int i = 1; i < editMapRouteInfo.Points.Count; i++)
                {
                    p = GlobalToScreen(editMapRouteInfo.Points[i].Latitude, editMapRouteInfo.Points[i].Longitude);
                    ctx.LineTo(p, true, true);
                }
            }
            streamGeometry.Freeze();
            var brush =
                (SolidColorBrush)
                    (new BrushConverter()).ConvertFromString(("#AA" + editMapRouteInfo.Color.Substring(3)));
            dc.DrawGeometry(brush, new Pen(brush, 10), streamGeometry);

            double size = 8/curZoom;
            for (int i = 0; i < editMapRouteInfo.Points.Count; i++)
            {
                editVertex[i] = GlobalToScreen(editMapRouteInfo.Points[i].Latitude, editMapRouteInfo.Points[i].Longitude);
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1/curZoom),
                    new Rect(editVertex[i].X - (size/2), editVertex[i].Y - (size/2), size, size));
            }
            brush = (SolidColorBrush) (new BrushConverter()).ConvertFromString("#99FFFFFF");
            for (int i = 0; i < editVertex.Length; i++)
            {
                if (i > 0)
                {
                    editVertexVirt[i - 1] = new Point((editVertex[i - 1].X + editVertex[i].X)/2,
                        (editVertex[i - 1].Y + editVertex[i].Y)/2);
                    dc.DrawRectangle(brush, new Pen(Brushes.Gray, 1/curZoom),
                        new Rect(editVertexVirt[i - 1].X - (size/2), editVertexVirt[i - 1].Y - (size/2), size, size));
                }
            }
            dc.Close();
            MainDrawingGroup.Children.Add(mapEditingRouteDrawingGroup);
        }

        /// <summary>
        /// Draws the route being created with vertex handles. Unless creation is complete, a dashed
        /// line joins the last vertex to the cursor once there are at least two vertices.
        /// </summary>
        private void RenderCreatingRoute(Point newPoint)
        {
            if (mapEditingRouteDrawingGroup != null &&
                MainDrawingGroup.Children.IndexOf(mapEditingRouteDrawingGroup) > -1)
                MainDrawingGroup.Children.Remove(mapEditingRouteDrawingGroup);
            if (createMapRouteInfo == null || createMapRouteInfo.Points.Count == 0)
                return;
            if (editVertex == null || editVertex.Length != createMapRouteInfo.Points.Count)
                editVertex = new Point[createMapRouteInfo.Points.Count];
            mapEditingRouteDrawingGroup = new DrawingGroup();
            DrawingContext dc = mapEditingRouteDrawingGroup.Open();
            dc.PushClip(new RectangleGeometry(OriginalRect));

            var streamGeometry = new StreamGeometry();
            using (StreamGeometryContext ctx = streamGeometry.Open())
            {
                Point p = GlobalToScreen(createMapRouteInfo.Points[0].Latitude, createMapRouteInfo.Points[0].Longitude);
                ctx.BeginFigure(p, false, false);
                for (int i = 1; i < createMapRouteInfo.Points.Count; i++)
                {
                    p = GlobalToScreen(createMapRouteInfo.Points[i].Latitude, createMapRouteInfo.Points[i].Longitude);
                    ctx.LineTo(p, true, true);
                }
            }
            streamGeometry.Freeze();
            var brush =
                (SolidColorBrush)
                    (new BrushConverter()).ConvertFromString(("#AA" + createMapRouteInfo.Color.Substring(3)));
            dc.DrawGeometry(brush, new Pen(brush, 8), streamGeometry);
            double size = 8/curZoom;
            for (int i = 0; i < createMapRouteInfo.Points.Count; i++)
            {
                editVertex[i] = GlobalToScreen(createMapRouteInfo.Points[i].Latitude,
                    createMapRouteInfo.Points[i].Longitude);
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1/curZoom),
                    new Rect(editVertex[i].X - (size/2), editVertex[i].Y - (size/2), size, size));
            }
            if (!createRouteComplete)
            {
                if (editVertex.Length > 0 && newPoint.X != -1000)
                {
                    Point pos = new Point((newPoint.X - image.Width/4)/curZoom, (newPoint.Y - image.Height/4)/curZoom);
                    var pen = new Pen(Brushes.Black, 1/curZoom);
                    pen.DashStyle = DashStyles.Dash;
                    if (editVertex.Length > 1)
                        dc.DrawLine(pen, editVertex[editVertex.Length - 1], pos);
                }
            }
            dc.Close();
            MainDrawingGroup.Children.Add(mapEditingRouteDrawingGroup);
        }

        /// <summary>
        /// Starts editing a route that has at least two points and at least one point inside the
        /// map. The view fitting and copying work like BeginEditZone.
        /// </summary>
        public override bool BeginEditRoute(int routeId)
        {
            if (image == null)
                return false;
            MapRouteInfo mapRouteInfo = MapRouteCollection.FirstOrDefault(p => p.RouteId == routeId);
            if (mapRouteInfo != null && mapRouteInfo.Points.Count > 1)
            {
                //  Позиционируем относительно точек
                double left = OriginalWidth;
                double right = 0;
                double top = OriginalHeight;
                double bottom = 0;
                bool result = false;
                for (int i = 0; i < mapRouteInfo.Points.Count; i++)
                {
                    Point p = GlobalToScreen(mapRouteInfo.Points[i].Latitude, mapRouteInfo.Points[i].Longitude);
                    if (p.X >= 0 && p.X <= OriginalWidth && p.Y >= 0 && p.Y <= OriginalHeight)
                        result = true;
                    if (p.X < left)
                        left = p.X;
                    if (p.X > right)
                        right = p.X;
                    if (p.Y < top)
                        top = p.Y;
                    if (p.Y > bottom)
                        bottom = p.Y;
                }
                if (!result)
                    return false;
                left -= 100;
                top -= 100;
                right += 100;
                bottom += 100;
                var centerPoint = new Point();
                centerPoint.X = (right + left)/2;
                centerPoint.Y = (bottom + top)/2;
                double maxSize = Math.Max(right - left, bottom - top);
                curZoom = (OriginalWidth/maxSize)/2;
                if (curZoom*100 > maxZoomInPercent)
                    curZoom = maxZoomInPercent/100.0;
                image.Width = OriginalWidth*curZoom;
                image.Height = OriginalHeight*curZoom;
                scrollViewer.UpdateLayout();
                MoveToPoint(centerPoint);
                CalculateMapParameters();
                lock (veldatixListLock)
                {
                    foreach (VeldatixObject veldatix in veldatixList.Values)
                    {
                        veldatix.Refresh(this, OriginalRect, curZoom);
                    }
                }
                editMapRouteInfo = mapRouteInfo.Copy();
                RenderMapRoutes();
                RenderEditingRoute();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the edited points as XML in invariant culture, such as &lt;Points&gt;&lt;Point
        /// Lat="55.75" Lon="37.62" Name="" KeyPoint="False" /&gt;&lt;/Points&gt;, or an empty
        /// string when there are no points. With endEdit true editing ends and the route is drawn
        /// normally again.
        /// </summary>
        public override string EndEditRoute(bool endEdit, bool applyChange)
        {
            string retStr = "";
            if (editMapRouteInfo != null && editMapRouteInfo.Points.Count > 0)
            {
                var doc = new XmlDocument();
                XmlNode root = doc.CreateElement("Points");
                doc.AppendChild(root);
                for (int i = 0; i < editMapRouteInfo.Points.Count; i++)
                {
                    XmlNode node = doc.CreateElement("Point");
                    XmlAttribute att = doc.CreateAttribute("Lat");
                    att.Value = editMapRouteInfo.Points[i].Latitude.ToString(CultureInfo.InvariantCulture);
                    node.Attributes.Append(att);
                    att = doc.CreateAttribute("Lon");
                    att.Value = editMapRouteInfo.Points[i].Longitude.ToString(CultureInfo.InvariantCulture);
                    node.Attributes.Append(att);
                    att = doc.CreateAttribute("Name");
                    att.Value = editMapRouteInfo.Points[i].Name;
                    node.Attributes.Append(att);
                    att = doc.CreateAttribute("KeyPoint");
                    att.Value = editMapRouteInfo.Points[i].IsKeyPoint.ToString();
                    node.Attributes.Append(att);
                    root.AppendChild(node);
                }
                retStr = doc.InnerXml;
            }
            if (endEdit)
            {
                if (mapEditingRouteDrawingGroup != null &&
                    MainDrawingGroup.Children.IndexOf(mapEditingRouteDrawingGroup) > -1)
                    MainDrawingGroup.Children.Remove(mapEditingRouteDrawingGroup);
                editMapRouteInfo = null;
                editVertex = null;
                editVertexVirt = null;
                RenderMapRoutes();
            }
            return retStr;
        }

        /// <summary>
        /// Starts drawing a new route. The colour is formatted as in BeginCreateZone, and radius is
        /// stored in the new MapRouteInfo. A double click finishes once there are at least two
        /// points.
        /// </summary>
        public override bool BeginCreateRoute(System.Drawing.Color color, int radius)
        {
            if (image == null)
                return false;
            string colorStr = "#" + color.ToArgb().ToString("X");
            createMapRouteInfo = new MapRouteInfo(-1, "", colorStr, radius, true, "");
            createRouteComplete = false;
            image.Cursor = Cursors.Cross;
            return true;
        }

        /// <summary>
        /// Returns the new route's points as XML like EndEditRoute, but only when there are at
        /// least two points. With endEdit true the creation state and preview are cleared.
        /// </summary>
        public override string EndCreateRoute(bool endEdit, bool applyChange)
        {
            string retStr = "";
            if (createMapRouteInfo != null && createMapRouteInfo.Points.Count > 1)
            {
                var doc = new XmlDocument();
                XmlNode root = doc.CreateElement("Points");
                doc.AppendChild(root);
                for (int i = 0; i < createMapRouteInfo.Points.Count; i++)
                {
                    XmlNode node = doc.CreateElement("Point");
                    XmlAttribute att = doc.CreateAttribute("Lat");
                    att.Value = createMapRouteInfo.Points[i].Latitude.ToString(CultureInfo.InvariantCulture);
                    node.Attributes.Append(att);
                    att = doc.CreateAttribute("Lon");
                    att.Value = createMapRouteInfo.Points[i].Longitude.ToString(CultureInfo.InvariantCulture);
                    node.Attributes.Append(att);
                    att = doc.CreateAttribute("Name");
                    att.Value = createMapRouteInfo.Points[i].Name;
                    node.Attributes.Append(att);
                    att = doc.CreateAttribute("KeyPoint");
                    att.Value = createMapRouteInfo.Points[i].IsKeyPoint.ToString();
                    node.Attributes.Append(att);
                    root.AppendChild(node);
                }
                retStr = doc.InnerXml;
            }
            if (endEdit)
            {
                createRouteComplete = true;
                image.Cursor = null;
                if (mapEditingRouteDrawingGroup != null &&
                    MainDrawingGroup.Children.IndexOf(mapEditingRouteDrawingGroup) > -1)
                    MainDrawingGroup.Children.Remove(mapEditingRouteDrawingGroup);
                createMapRouteInfo = null;
                editVertex = null;
            }
            return retStr;
        }

        #endregion

        /// <summary>
        /// Enters or updates emergency state. A previous emergency object loses its flag if it is a
        /// regular object, or its drawing otherwise. The new one is updated from the list, or
        /// created outside veldatixList if it is unknown, and drawn with its red frame.
        /// </summary>
        public override void SetEmergencyState(MapVeldatixInfo emergencyVeldatix, List<MapVeldatixInfo> rescList)
        {
            lock (veldatixListLock)
            {
                bool primitivesHasBeenRemoved = false;
                if (emergencyVeldatixObject != null)
                {
                    primitivesHasBeenRemoved = true;
                    if (veldatixList.ContainsKey(emergencyVeldatixObject.ObjectId))
                    {
                        emergencyVeldatixObject.IsEmergencyObject = false;
                    }
                    else
                        emergencyVeldatixObject.RemovePrimitives(this);
                }
                if (veldatixList.ContainsKey(emergencyVeldatix.VeldatixId))
                {
                    emergencyVeldatixObject = veldatixList[emergencyVeldatix.VeldatixId];
                    if (emergencyVeldatixObject.Latitude != emergencyVeldatix.Latitude ||
                        emergencyVeldatixObject.Longitude != emergencyVeldatix.Longitude)
                    {
                        Point loc = GlobalToScreen(emergencyVeldatix.Latitude, emergencyVeldatix.Longitude);
                        emergencyVeldatixObject.SetCoordinates(OriginalRect, curZoom, loc.X, loc.Y);
                        emergencyVeldatixObject.Latitude = emergencyVeldatix.Latitude;
                        emergencyVeldatixObject.Longitude = emergencyVeldatix.Longitude;
                    }
                    emergencyVeldatixObject.IsEmergencyObject = true;
                    emergencyVeldatixObject.SetTitle(emergencyVeldatix.Title);
                    emergencyVeldatixObject.SetNote(emergencyVeldatix.Note);
                    emergencyVeldatixObject.SetIcon(emergencyVeldatix.IconFileName);
                    emergencyVeldatixObject.SetNoteColor(emergencyVeldatix.NoteColor);
                    emergencyVeldatixObject.SetBaseColor(emergencyVeldatix.StatusColor);
                    emergencyVeldatixObject.Refresh(this, OriginalRect, curZoom, currentIndex--);
                }
                else
                {
                    Point loc = GlobalToScreen(emergencyVeldatix.Latitude, emergencyVeldatix.Longitude);
                    emergencyVeldatixObject = new VeldatixObject(OriginalRect, curZoom, emergencyVeldatix.IconFileName, loc.X, loc.Y)
                    {
                        ObjectId = emergencyVeldatix.VeldatixId,
                        Latitude = emergencyVeldatix.Latitude,
                        Longitude = emergencyVeldatix.Longitude,
                        Title = emergencyVeldatix.Title,
                        Note = emergencyVeldatix.Note,
                        IsEmergencyObject = true
                    };
                    emergencyVeldatixObject.SetNoteColor(emergencyVeldatix.NoteColor);
                    emergencyVeldatixObject.SetBaseColor(emergencyVeldatix.StatusColor);
                    emergencyVeldatixObject.Refresh(this, OriginalRect, curZoom, currentIndex--);
                }
                // True only when no emergency object was set before this call. In that case every
                // regular object not named in rescList loses its drawing, and the rescue list is
                // rebuilt. Later calls only swap the emergency object.
                if (!primitivesHasBeenRemoved)
                {
                    rescueList.Clear();
                    foreach (VeldatixObject veldatixObject in veldatixList.Values)
                    {
                        if (rescList.FirstOrDefault(p => p.VeldatixId == veldatixObject.ObjectId) != null)
                        {
                            rescueList.Add(veldatixObject.ObjectId, veldatixObject);
                        }
                        else
                        {
                            veldatixObject.RemovePrimitives(this);
                        }
                    }
                    // Rescuers that are not regular objects are created only in rescueList.
                    // RefreshMap below draws them together with the updated ones.
                    foreach (MapVeldatixInfo mapVeldatixInfo in rescList)
                    {
                        if (mapVeldatixInfo.VeldatixId != emergencyVeldatixObject.ObjectId)
                        {
                            VeldatixObject rescuer;
                            if (rescueList.ContainsKey(mapVeldatixInfo.VeldatixId))
                            {
                                rescuer = rescueList[mapVeldatixInfo.VeldatixId];
                                if (rescuer.Latitude != mapVeldatixInfo.Latitude ||
                                    rescuer.Longitude != mapVeldatixInfo.Longitude)
                                {
                                    Point loc0 = GlobalToScreen(mapVeldatixInfo.Latitude, mapVeldatixInfo.Longitude);
                                    rescuer.SetCoordinates(OriginalRect, curZoom, loc0.X, loc0.Y);
                                    rescuer.Latitude = mapVeldatixInfo.Latitude;
                                    rescuer.Longitude = mapVeldatixInfo.Longitude;
                                }
                                rescuer.SetTitle(mapVeldatixInfo.Title);
                                rescuer.SetNote(mapVeldatixInfo.Note);
                                rescuer.SetIcon(mapVeldatixInfo.IconFileName);
                                rescuer.SetNoteColor(mapVeldatixInfo.NoteColor);
                                rescuer.SetBaseColor(mapVeldatixInfo.StatusColor);
                            }
                            else
                            {
                                Point loc0 = GlobalToScreen(mapVeldatixInfo.Latitude, mapVeldatixInfo.Longitude);
                                rescuer = new VeldatixObject(OriginalRect, curZoom, mapVeldatixInfo.IconFileName, loc0.X, loc0.Y)
                                {
                                    ObjectId = mapVeldatixInfo.VeldatixId,
                                    Latitude = mapVeldatixInfo.Latitude,
                                    Longitude = mapVeldatixInfo.Longitude,
                                    Title = mapVeldatixInfo.Title,
                                    Note = mapVeldatixInfo.Note
                                };
                                rescuer.SetNoteColor(mapVeldatixInfo.NoteColor);
                                rescuer.SetBaseColor(mapVeldatixInfo.StatusColor);
                                rescueList.Add(mapVeldatixInfo.VeldatixId, rescuer);
                            }
                        }
                    }
                }
            }
            // после того, как показали эмч., нужно отобразить в центре карты
            RefreshMap();
            // Centres again on the emergency object after RefreshMap.
            var centerPoint = new Point(emergencyVeldatixObject.RenderX, emergencyVeldatixObject.RenderY);
            MoveToPoint(centerPoint);
        }

        /// <summary>
        /// Leaves emergency state. Drawings of the emergency object and of rescuers that are not
        /// regular objects are removed. RefreshMap then redraws every regular object, bringing back
        /// those hidden by SetEmergencyState.
        /// </summary>
        public override void RemoveEmergencyState()
        {
            if (emergencyVeldatixObject != null)
            {
                lock (veldatixListLock)
                {
                    if (veldatixList.ContainsKey(emergencyVeldatixObject.ObjectId))
                    {
                        emergencyVeldatixObject.IsEmergencyObject = false;
                    }
                    else
                        emergencyVeldatixObject.RemovePrimitives(this);
                    emergencyVeldatixObject = null;
                    foreach (VeldatixObject rescuer in rescueList.Values)
                    {
                        if (!veldatixList.ContainsKey(rescuer.ObjectId))
                        {
                            rescuer.RemovePrimitives(this);
                        }
                    }
                    rescueList.Clear();
                }
                RefreshMap();
            }
        }

        #region Mouse methrods

        /// <summary>
        /// Hit-tests objects at an Image display position converted to drawing units as
        /// 2·OriginalWidth·(x / image.Width) − OriginalWidth/2. OnObjectSelected fires only for a
        /// newly hit object. A left click also redraws the object with a new index to bring it
        /// forward, and a miss clears the selection.
        /// </summary>
        private void ObjectSelectedTest(Point p, System.Windows.Forms.MouseButtons mouseButton)
        {
            double x = 2*OriginalWidth*(p.X/image.Width) - OriginalWidth/2;
            double y = 2*OriginalHeight*(p.Y/image.Height) - OriginalHeight/2;
            VeldatixObject obj = GetVeldatixObjectId(x, y);
            if (obj != null)
            {
                if (selectedObjectID != obj.ObjectId)
                {
                    selectedObjectID = obj.ObjectId;
                    if (OnObjectSelected != null)
                        OnObjectSelected(obj.ObjectId);
                }
                if (mouseButton == System.Windows.Forms.MouseButtons.Left)
                {
                    obj.Refresh(this, OriginalRect, curZoom, currentIndex--);
                }
            }
            else
            {
                selectedObjectID = -1;
            }
        }

        /// <summary>
        /// While a route is edited, a right click on a vertex, within 4 drawing units, opens a
        /// dialog to edit its name and key-point flag and does nothing else. Otherwise it selects
        /// the object under the cursor, or starts panning when there is none, and captures the
        /// mouse so a drag continues outside the Image.
        /// </summary>
        private void OnImage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (editMapRouteInfo != null)
            {
                Point p = e.GetPosition(image);
                double x = 2*OriginalWidth*(p.X/image.Width) - OriginalWidth/2;
                double y = 2*OriginalHeight*(p.Y/image.Height) - OriginalHeight/2;
                int n = -1;
                for (int i = 0; i < editMapRouteInfo.Points.Count; i++)
                {
                    Point p1 = GlobalToScreen(editMapRouteInfo.Points[i].Latitude, editMapRouteInfo.Points[i].Longitude);
                    if (x >= p1.X - 4 && x <= p1.X + 4 && y >= p1.Y - 4 && y <= p1.Y + 4)
                    {
                        n = i;
                        break;
                    }
                }
                if (n >= 0)
                {
                    var dialog = new RouteVertexForm
                    {
                        VertexName = editMapRouteInfo.Points[n].Name,
                        IsKeyPoint = editMapRouteInfo.Points[n].IsKeyPoint
                    };
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        editMapRouteInfo.Points[n].Name = dialog.VertexName;
                        editMapRouteInfo.Points[n].IsKeyPoint = dialog.IsKeyPoint;
                    }
                }
                return;
            }

            previousPoint = e.GetPosition(scrollViewer);
            ObjectSelectedTest(e.GetPosition(image), System.Windows.Forms.MouseButtons.Right);
            if (selectedObjectID == -1)
                image.Cursor = Cursors.ScrollAll;
            image.CaptureMouse();
        }

        /// <summary>
        /// Handles the left press by mode, in order: point placement, zone creation, route
        /// creation, Ctrl selection, zone editing and route editing. Unless a vertex or midpoint
        /// handle was hit, the press also selects the object under the cursor and starts panning.
        /// </summary>
        private void OnImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mousePress = true;
            mouseMove = false;
            Point p = e.GetPosition(image);
            // Placement only takes clicks inside the map's area, the middle half of the Image.
            // There is no return here, so the same click also selects and pans.
            if (newPointInfo != null && p.X >= image.Width/4 && p.X <= image.Width*3/4 && p.Y >= image.Height/4 && p.Y <= image.Height*3/4)
            {
                RenderCreatingPoint(ScreenToGlobal(p.X, p.Y));
            }
            if (createMapZoneInfo != null && !createZoneComplete)
            {
                // A double click first arrives with ClickCount 1, which adds a vertex, and then
                // with 2, which finishes only if the shape has enough vertices.
                if (e.ClickCount > 1)
                {
                    createZoneComplete = (createMapZoneInfo.Points.Count >= 3);
                }
                else
                {
                    createMapZoneInfo.Points.Add(ScreenToGlobal(p.X, p.Y));
                    RenderCreatingZone(new Point(p.X, p.Y));
                }
                return;
            }
            else if (createMapRouteInfo != null && !createRouteComplete)
            {
                if (e.ClickCount > 1)
                {
                    createRouteComplete = (createMapRouteInfo.Points.Count >= 2);
                }
                else
                {
                    Point p1 = ScreenToGlobal(p.X, p.Y);
                    createMapRouteInfo.Points.Add(new RoutePoint(p1.Y, p1.X, "", false));
                    RenderCreatingRoute(new Point(p.X, p.Y));
                }
                return;
            }
            else if (ctrlDown)
            {
                if (MainDrawingGroup == null)
                    return;

                if (conturDrawingGroup != null && MainDrawingGroup.Children.IndexOf(conturDrawingGroup) > -1)
                    MainDrawingGroup.Children.Remove(conturDrawingGroup);
                conturDrawingGroup = new DrawingGroup();
                DrawingContext dc = conturDrawingGroup.Open();
                dc.PushClip(new RectangleGeometry(OriginalRect));
                // The Ctrl selection starts as a 1×1 mark at the press position and is converted
                // to drawing units as display / curZoom − half the map size.
                conturBegPoint = p;
                dc.DrawRectangle(Brushes.Black,
                    new Pen(Brushes.Black, 1/curZoom),
                    new Rect(conturBegPoint.X/curZoom - OriginalRect.Width/2,
                        conturBegPoint.Y/curZoom - OriginalRect.Height/2, 1, 1));
                dc.Close();
                MainDrawingGroup.Children.Add(conturDrawingGroup);
                conturCreate = true;
                return;
            }
            else if (editMapZoneInfo != null)
            {
                editPoint = editPointVirt = -1;
                // The hit tolerance is half the 8-pixel handle, so the hit area matches the drawn
                // square. Vertices are tested before midpoints.
                double size = 4/curZoom;
                var p1 = new Point((p.X - image.Width/4)/curZoom, (p.Y - image.Height/4)/curZoom);
                for (int i = 0; i < editVertex.Length; i++)
                {
                    if (p1.X >= editVertex[i].X - size && p1.X <= editVertex[i].X + size && p1.Y >= editVertex[i].Y - size && p1.Y <= editVertex[i].Y + size)
                    {
                        editPoint = i;
                        break;
                    }
                }
                if (editPoint == -1)
                {
                    for (int i = 0; i < editVertexVirt.Length; i++)
                    {
                        if (p1.X >= editVertexVirt[i].X - size && p1.X <= editVertexVirt[i].X + size && p1.Y >= editVertexVirt[i].Y - size && p1.Y <= editVertexVirt[i].Y + size)
                        {
                            editPointVirt = i;
                            break;
                        }
                    }
                }
            }
            else if (editMapRouteInfo != null)
            {
                editPoint = editPointVirt = -1;
                double size = 4/curZoom;
                var p1 = new Point((p.X - image.Width/4)/curZoom, (p.Y - image.Height/4)/curZoom);
                for (int i = 0; i < editVertex.Length; i++)
                {
                    if (p1.X >= editVertex[i].X - size && p1.X <= editVertex[i].X + size && p1.Y >= editVertex[i].Y - size && p1.Y <= editVertex[i].Y + size)
                    {
                        editPoint = i;
                        break;
                    }
                }
                if (editPoint == -1)
                {
                    for (int i = 0; i < editVertexVirt.Length; i++)
                    {
                        if (p1.X >= editVertexVirt[i].X - size && p1.X <= editVertexVirt[i].X + size && p1.Y >= editVertexVirt[i].Y - size && p1.Y <= editVertexVirt[i].Y + size)
                        {
                            editPointVirt = i;
                            break;
                        }
                    }
                }
            }
            if (editPoint < 0 && editPointVirt < 0)
            {
                previousPoint = e.GetPosition(scrollViewer);
                ObjectSelectedTest(p, System.Windows.Forms.MouseButtons.Left);
                image.Cursor = Cursors.ScrollAll;
                image.CaptureMouse();
            }
        }

        /// <summary>
        /// Releases the capture. If an object was selected, OnMouseRightClick receives its id and
        /// the screen position. Otherwise the geographic position under the cursor is passed to
        /// Mate.GetPlaceAddressAsync together with GeoService and the screen position.
        /// </summary>
        private void OnImage_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
            Point p1 = image.PointToScreen(e.GetPosition(image));
            if (selectedObjectID != -1)
            {
                if (OnMouseRightClick != null)
                    OnMouseRightClick(selectedObjectID, (int) p1.X, (int) p1.Y);
            }
            else
            {
                Point point = ScreenToGlobal(e.GetPosition(image));
                Mate.GetPlaceAddressAsync(point.Y, point.X, GeoService, -1, (int) p1.X, (int) p1.Y);
            }
            if (createMapZoneInfo != null && !createZoneComplete ||
                createMapRouteInfo != null && !createRouteComplete)
                image.Cursor = Cursors.Cross;
            else
                image.Cursor = null;
        }

        /// <summary>
        /// Ends vertex dragging and releases the capture. Outside creation modes it either ends a
        /// Ctrl selection, raising MapConturEvent if one was drawn, or restores the cursor.
        /// </summary>
        private void OnImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            mousePress = false;
            editPoint = editPointVirt = -1;
            Mouse.Capture(null);
            if (createMapZoneInfo == null && createMapRouteInfo == null)
            {
                if (ctrlDown)
                {
                    if (conturDrawingGroup != null && MainDrawingGroup.Children.IndexOf(conturDrawingGroup) > -1)
                        MainDrawingGroup.Children.Remove(conturDrawingGroup);
                    conturDrawingGroup = null;
                    if (conturCreate)
                    {
                        conturCreate = false;
                        RaiseMapConturEvent();
                    }
                }
                else if (createMapZoneInfo != null && !createZoneComplete ||
                         createMapRouteInfo != null && !createRouteComplete)
                    image.Cursor = Cursors.Cross;
                else
                    image.Cursor = null;
            }
            mouseMove = false;
        }

        /// <summary>
        /// Middle-button presses are marked handled so they are not passed on to parent elements.
        /// </summary>
        private void OnImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
                e.Handled = true;
        }

        private void OnImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            previousPoint = e.GetPosition(scrollViewer);
            if (createMapZoneInfo != null && !createZoneComplete ||
                createMapRouteInfo != null && !createRouteComplete)
                image.Cursor = Cursors.Cross;
        }

        private void OnImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            image.Cursor = null;
        }

        /// <summary>
        /// Each wheel notch is one zoom step; the event is marked handled so the ScrollViewer does
        /// not also scroll.
        /// </summary>
        private void OnImage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
                Zoom();
            else
                Reduce();
            e.Handled = true;
        }

        /// <summary>
        /// Handles cursor movement by mode. Creation previews follow the cursor, a Ctrl drag
        /// resizes the selection rectangle, and in edit mode handles set the cursor and drag or
        /// insert vertices. A pressed button with the pan cursor scrolls. Otherwise a tooltip is
        /// shown for the object, point or route key point under the cursor.
        /// </summary>
        private void OnImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point p = e.GetPosition(image);
            if (createMapZoneInfo != null && !createZoneComplete)
            {
                RenderCreatingZone(p);
                // While creating, a move with no button pressed only updates the preview.
                if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
                    return;
            }
            else if (createMapRouteInfo != null && !createRouteComplete)
            {
                RenderCreatingRoute(p);
                if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
                    return;
            }
            if (ctrlDown)
            {
                if (mousePress)
                {
                    if (conturDrawingGroup != null)
                    {
                        conturEndPoint = p;
                        var p1 = new Point(Math.Min(conturBegPoint.X, conturEndPoint.X),
                            Math.Min(conturBegPoint.Y, conturEndPoint.Y));
                        var p2 = new Point(Math.Max(conturBegPoint.X, conturEndPoint.X),
                            Math.Max(conturBegPoint.Y, conturEndPoint.Y));
                        // Reopening the existing group replaces its content, so the rectangle is
                        // redrawn without removing and re-adding the group.
                        DrawingContext dc = conturDrawingGroup.Open();
                        dc.PushClip(new RectangleGeometry(OriginalRect));
                        dc.DrawRectangle(Brushes.Transparent,
                            new Pen(Brushes.Black, 1/curZoom),
                            new Rect(p1.X/curZoom - OriginalRect.Width/2, p1.Y/curZoom - OriginalRect.Height/2,
                                (p2.X - p1.X)/curZoom, (p2.Y - p1.Y)/curZoom));
                        dc.Close();
                        mouseMove = true;
                        conturCreate = true;
                        return;
                    }
                }
            }
            else
            {
                if (editMapZoneInfo != null)
                {
                    bool isPoint = false;
                    double size = 4/curZoom;
                    var p1 = new Point((p.X - image.Width/4)/curZoom, (p.Y - image.Height/4)/curZoom);
                    for (int i = 0; i < editVertex.Length; i++)
                    {
                        if (p1.X >= editVertex[i].X - size && p1.X <= editVertex[i].X + size &&
                            p1.Y >= editVertex[i].Y - size && p1.Y <= editVertex[i].Y + size)
                        {
                            isPoint = true;
                            break;
                        }
                    }
                    if (!isPoint)
                    {
                        for (int i = 0; i < editVertexVirt.Length; i++)
                        {
                            if (p1.X >= editVertexVirt[i].X - size && p1.X <= editVertexVirt[i].X + size &&
                                p1.Y >= editVertexVirt[i].Y - size && p1.Y <= editVertexVirt[i].Y + size)
                            {
                                isPoint = true;
                                break;
                            }
                        }
                    }
                    if (isPoint)
                        image.Cursor = Cursors.Cross;
                    else if (Mouse.LeftButton == MouseButtonState.Released && image.Cursor == Cursors.Cross)
                        image.Cursor = null;
                    if (editPoint >= 0 && Mouse.LeftButton == MouseButtonState.Pressed &&
                        editMapZoneInfo.Points.Count > editPoint)
                    {
                        // Zone vertices store longitude in X and latitude in Y, which is the
                        // layout ScreenToGlobal returns.
                        editMapZoneInfo.Points[editPoint] = ScreenToGlobal(p.X, p.Y);
                        RenderEditingZone();
                    }
                    if (editPointVirt >= 0 && Mouse.LeftButton == MouseButtonState.Pressed &&
                        editVertexVirt.Length > editPointVirt)
                    {
                        // Inserting at the midpoint's index places the new vertex between vertices
                        // i−1 and i; midpoint 0 inserts at the start, which lies on the closing
                        // edge. The new vertex then becomes the dragged one.
                        editMapZoneInfo.Points.Insert(editPointVirt, ScreenToGlobal(p.X, p.Y));
                        editPoint = editPointVirt;
                        editPointVirt = -1;
                        RenderEditingZone();
                    }
                }
                if (editMapRouteInfo != null)
                {
                    bool isPoint = false;
                    double size = 4/curZoom;
                    var p1 = new Point((p.X - image.Width/4)/curZoom, (p.Y - image.Height/4)/curZoom);
                    for (int i = 0; i < editVertex.Length; i++)
                    {
                        if (p1.X >= editVertex[i].X - size && p1.X <= editVertex[i].X + size &&
                            p1.Y >= editVertex[i].Y - size && p1.Y <= editVertex[i].Y + size)
                        {
                            isPoint = true;
                            break;
                        }
                    }
                    if (!isPoint)
                    {
                        for (int i = 0; i < editVertexVirt.Length; i++)
                        {
                            if (p1.X >= editVertexVirt[i].X - size && p1.X <= editVertexVirt[i].X + size &&
                                p1.Y >= editVertexVirt[i].Y - size && p1.Y <= editVertexVirt[i].Y + size)
                            {
                                isPoint = true;
                                break;
                            }
                        }
                    }
                    if (isPoint)
                        image.Cursor = Cursors.Cross;
                    else if (Mouse.LeftButton == MouseButtonState.Released && image.Cursor == Cursors.Cross)
                        image.Cursor = null;
                    if (editPoint >= 0 && Mouse.LeftButton == MouseButtonState.Pressed &&
                        editMapRouteInfo.Points.Count > editPoint)
                    {
                        Point p2 = ScreenToGlobal(p.X, p.Y);
                        editMapRouteInfo.Points[editPoint].Longitude = p2.X;
                        editMapRouteInfo.Points[editPoint].Latitude = p2.Y;
                        RenderEditingRoute();
                    }
                    else if (editPointVirt >= 0 && Mouse.LeftButton == MouseButtonState.Pressed &&
                             editVertexVirt.Length > editPointVirt)
                    {
                        Point p2 = ScreenToGlobal(p.X, p.Y);
                        // Route midpoint i lies between vertices i and i+1, so the new point goes
                        // at i+1 and becomes the dragged one.
                        editMapRouteInfo.Points.Insert(editPointVirt + 1, new RoutePoint(p2.Y, p2.X, "", false));
                        editPoint = editPointVirt + 1;
                        editPointVirt = -1;
                        RenderEditingRoute();
                    }
                }
                bool b = false;
                double x = 2*OriginalWidth*(p.X/image.Width) - OriginalWidth/2;
                double y = 2*OriginalHeight*(p.Y/image.Height) - OriginalHeight/2;
                if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
                {
                    if (image.Cursor == Cursors.ScrollAll)
                    {
                        if (veldatixToolTip.Tag != null)
                        {
                            veldatixToolTip.Tag = null;
                            veldatixToolTip.Visibility = Visibility.Hidden;
                        }
                        // The movement is measured in ScrollViewer coordinates because the Image
                        // moves under the cursor while scrolling. Offsets below zero are clamped.
                        Point point1 = e.GetPosition(scrollViewer);
                        double hOffset = point1.X - previousPoint.X;
                        double vOffset = point1.Y - previousPoint.Y;
                        scrollViewer.ScrollToHorizontalOffset(Math.Max(0, scrollViewer.HorizontalOffset - hOffset));
                        scrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollViewer.VerticalOffset - vOffset));
                        previousPoint = point1;
                        return;
                    }
                }
                // A value of 0 means object labels are not drawn on the map, so hovering shows the
                // title and note in a tooltip.
                if (MapSettings.ShowInfoLabelOnMap == 0)
                {
                    VeldatixObject veldatixObject = GetVeldatixObjectId(x, y);
                    if (veldatixObject != null)
                    {
                        // The tooltip is moved only when the hovered object changes or the tooltip
                        // was closed, so it does not jump while the cursor stays on one object.
                        if (veldatixToolTip.Tag == null || veldatixObject.ObjectId != (int) veldatixToolTip.Tag || !veldatixToolTip.IsOpen)
                        {
                            veldatixToolTip.Tag = veldatixObject.ObjectId;
                            toolTipRun1.Text = veldatixObject.Title;
                            toolTipRun2.Text = veldatixObject.Note;
                            ((TextBlock) toolTipRun2.Parent).Visibility = Visibility.Visible;
                            Point point1 = image.PointToScreen(p);
                            // PointToScreen returns device pixels, and dividing by the DPI factor
                            // gives the device-independent units that Absolute placement uses. The
                            // tooltip appears 10 units right of the cursor.
                            veldatixToolTip.HorizontalOffset = point1.X/dpiXkoef + 10;
                            veldatixToolTip.VerticalOffset = point1.Y/dpiYkoef;
                            veldatixToolTip.Visibility = Visibility.Visible;
                            veldatixToolTip.IsOpen = true;
                        }
                        b = true;
                    }
                }
                if (!b)
                {
                    var p1 = new Point(x, y);
                    // Points are searched from last to first, so the icon drawn on top wins where
                    // icons overlap. Their tooltip Tags are negated ids to keep them apart from
                    // object ids.
                    for (int i = MapSettings.PointsInfoCollection.Count - 1; i >= 0; i--)
                    {
                        PointInfo pointInfo = MapSettings.PointsInfoCollection[i];
                        if (pointInfo.ShowOnMap)
                        {
                            if (pointsRectList.ContainsKey(pointInfo.Id))
                            {
                                if (pointsRectList[pointInfo.Id].Contains(p1))
                                {
                                    if (veldatixToolTip.Tag == null || (-pointInfo.Id) != (int)veldatixToolTip.Tag)
                                    {
                                        veldatixToolTip.Tag = -pointInfo.Id;
                                        toolTipRun1.Text = pointInfo.Name;
                                        toolTipRun2.Text = "";
                                        ((TextBlock)toolTipRun2.Parent).Visibility = Visibility.Collapsed;
                                        Point point1 = image.PointToScreen(p);
                                        veldatixToolTip.HorizontalOffset = point1.X / dpiXkoef + 10;
                                        veldatixToolTip.VerticalOffset = point1.Y / dpiYkoef;
                                        veldatixToolTip.Visibility = Visibility.Visible;
                                        veldatixToolTip.IsOpen = true;
                                    }
                                    b = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (!b)
                {
                    foreach (MapRouteInfo route in MapRouteCollection)
                    {
                        if (route.IsShow)
                        {
                            for (int i = 0; i < route.Points.Count; i++)
                            {
                                if (route.Points[i].IsKeyPoint)
                                {
                                    // Route key points are hit within 4 drawing units, matching
                                    // the 8-unit squares drawn by RenderMapRoutes.
                                    var p1 = GlobalToScreen(route.Points[i].Latitude, route.Points[i].Longitude);
                                    if (x >= p1.X - 4 && x <= p1.X + 4 && y >= p1.Y - 4 && y <= p1.Y + 4)
                                    {
                                        veldatixToolTip.Tag = route.RouteId;
                                        toolTipRun1.Text = route.Points[i].Name;
                                        toolTipRun2.Text = "";
                                        ((TextBlock) toolTipRun2.Parent).Visibility = Visibility.Collapsed;
                                        Point point1 = image.PointToScreen(p);
                                        veldatixToolTip.HorizontalOffset = point1.X/dpiXkoef + 10;
                                        veldatixToolTip.VerticalOffset = point1.Y/dpiYkoef;
                                        veldatixToolTip.Visibility = Visibility.Visible;
                                        veldatixToolTip.IsOpen = true;
                                        b = true;
                                        break;
                                    }
                                }
                            }
                            if (b)
                                break;
                        }
                    }
                }
                // When nothing is under the cursor, an open tooltip is hidden and its Tag cleared,
                // so the next hover shows it again.
                if (!b)
                {
                    if (veldatixToolTip.IsOpen)
                    {
                        veldatixToolTip.Tag = null;
                        veldatixToolTip.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        #endregion

        #region scrollViewer KeyDown

        private void scrollViewer_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    // Escape removes the last vertex of the zone or route being created and
                    // redraws the preview.
                    if (createMapZoneInfo != null && !createZoneComplete && createMapZoneInfo.Points.Count > 0)
                    {
                        createMapZoneInfo.Points.RemoveAt(createMapZoneInfo.Points.Count - 1);
                        Point newPoint = Mouse.GetPosition(image);
                        RenderCreatingZone(newPoint);
                    }
                    else
                        if (createMapRouteInfo != null && !createRouteComplete && createMapRouteInfo.Points.Count > 0)
                        {
                            createMapRouteInfo.Points.RemoveAt(createMapRouteInfo.Points.Count - 1);
                            Point newPoint = Mouse.GetPosition(image);
                            RenderCreatingRoute(newPoint);
                        }
                    break;
                case Key.OemPlus:
                case Key.Add:
                    Zoom();
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    Reduce();
                    break;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    // GetAsyncKeyState is negative while a key is held down, so Ctrl does not
                    // start a selection during a mouse press. Otherwise the Image takes focus and
                    // mouse capture so the selection drag is tracked.
                    if (Mate.GetAsyncKeyState(System.Windows.Forms.Keys.LButton) < 0 ||
                        Mate.GetAsyncKeyState(System.Windows.Forms.Keys.RButton) < 0)
                        break;
                    image.Focus();
                    Mouse.Capture(image);
                    ctrlDown = true;
                    break;
                case Key.F1:
                    if (OnShowHelp != null)
                        OnShowHelp(null, null);
                    break;


                case Key.NumPad8:
                    scrollViewer.LineUp();
                    break;
                case Key.NumPad2:
                    scrollViewer.LineDown();
                    break;
                case Key.NumPad4:
                    scrollViewer.LineLeft();
                    break;
                case Key.NumPad6:
                    scrollViewer.LineRight();
                    break;
            }
        }

        /// <summary>
        /// Releasing Ctrl ends the selection mode and removes the rectangle. If a selection was
        /// drawn, MapConturEvent is raised.
        /// </summary>
        private void scrollViewer_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                Mouse.Capture(null);
                if (ctrlDown)
                {
                    ctrlDown = false;
                    if (conturDrawingGroup != null && MainDrawingGroup.Children.IndexOf(conturDrawingGroup) > -1)
                        MainDrawingGroup.Children.Remove(conturDrawingGroup);
                    conturDrawingGroup = null;
                    if (conturCreate)
                    {
                        conturCreate = false;
                        RaiseMapConturEvent();
                    }
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Collects the ids of objects whose drawing position lies in the selection and raises
        /// MapConturEvent. After a drag the area is the dragged rectangle; after a plain click it
        /// is a square of 20 or 28 display pixels around the click, for example 20 drawing units at
        /// curZoom 1 with MapIconFormat 0.
        /// </summary>
        private void RaiseMapConturEvent()
        {
            if (MapConturEvent != null)
            {
                Rect drawRect;
                if (mouseMove)
                {
                    var p1 = new Point(Math.Min(conturBegPoint.X, conturEndPoint.X),
                        Math.Min(conturBegPoint.Y, conturEndPoint.Y));
                    var p2 = new Point(Math.Max(conturBegPoint.X, conturEndPoint.X),
                        Math.Max(conturBegPoint.Y, conturEndPoint.Y));
                    drawRect = new Rect(p1.X/curZoom - OriginalRect.Width/2,
                        p1.Y/curZoom - OriginalRect.Height/2,
                        (p2.X - p1.X)/curZoom, (p2.Y - p1.Y)/curZoom);
                }
                else
                {
                    double size = (MapSettings.MapIconFormat == 0 ? 20 : 28)/curZoom;
                    double size_h = size/2;
                    drawRect = new Rect(conturBegPoint.X/curZoom - OriginalRect.Width/2 - size_h,
                        conturBegPoint.Y/curZoom - OriginalRect.Height/2 - size_h,
                        size, size);
                }
                var list = new List<int>();
                lock (veldatixListLock)
                {
                    foreach (VeldatixObject veldatix in veldatixList.Values)
                    {
                        if (veldatix.RenderX >= drawRect.Left && veldatix.RenderX <= drawRect.Left + drawRect.Width &&
                            veldatix.RenderY >= drawRect.Top && veldatix.RenderY <= drawRect.Top + drawRect.Height)
                        {
                            list.Add(veldatix.ObjectId);
                        }
                    }
                }
                if (MapConturEvent != null)
                    MapConturEvent(this, new MapConturEventArgs(list));
            }
        }

        #endregion

        /// <summary>
        /// Returns the first object, in ascending Index, whose frame or label contains the
        /// drawing-unit position, or null.
        /// </summary>
        private VeldatixObject GetVeldatixObjectId(double x, double y)
        {
            lock (veldatixListLock)
            {
                IEnumerable<VeldatixObject> orderedVeldatix = from p in veldatixList.Values orderby p.Index ascending select p;

                foreach (VeldatixObject veldatixObject in orderedVeldatix)
                {
                    if (veldatixObject.PositionIn(x, y))
                        return veldatixObject;
                }
            }
            return null;
        }

        #region Common

        private Grid innerGrid;

        /// <summary>
        /// Defaults: each zoom step is 5 percent, and the Image height may range from 10 to 400
        /// percent of the map height. Nothing is followed yet.
        /// </summary>
        private void DefaultValues()
        {
            zoomFactor = 1.05;
            maxZoomInPercent = 400;
            minZoomInPercent = 10;

            image.Cursor = Cursors.Arrow;

            lookingForObjectId = -1;
        }

        public override bool Exists(int objectId)
        {
            return IsExist(objectId);
        }

        private bool IsExist(int objectId)
        {
            lock (veldatixListLock)
            {
                return veldatixList.ContainsKey(objectId);
            }
        }

        #endregion

        #region VeldatixObject

        /// <summary>
        /// Drawing and hit-test state of one object on the map. Its position is kept both
        /// geographically and in drawing units. Render redraws it into its own DrawingGroup, which
        /// is removed from and re-added to MainDrawingGroup each time, so the latest drawn object
        /// is on top.
        /// </summary>
        private class VeldatixObject
        {
            public int ObjectId;
            public double Latitude, Longitude;
            /// <summary>
            /// Drawing-unit position of the icon centre. It is not clamped to the map.
            /// </summary>
            public double RenderX, RenderY;
            public bool IsEmergencyObject;
            private BitmapImage iconBitmapImage;
            private DrawingGroup drawingGroupObject;
            private string iconFileName;
            private ImageSource imageSource;
            /// <summary>
            /// Label and frame rectangles from the last Render, used by PositionIn.
            /// </summary>
            private Rect rectInfo;
            private Rect baseRect;
            /// <summary>
            /// Cleared by GetValidPoint when the position is far outside the map; Render then
            /// removes the drawing.
            /// </summary>
            private bool isRendered = true;
            public string Title = "";
            public string Note = "";
            public bool InfoVisible = true;
            public Color BaseColor = Colors.LightGray;
            public Color NoteColor = Color.FromArgb(0xFF, 0xBB, 0xBB, 0xBB);

            /// <summary>
            /// Set by any change that needs a redraw and cleared by Render. ShowVeldatixObject
            /// redraws only when it is set.
            /// </summary>
            public bool NeedRender { get; private set; }

            /// <summary>
            /// Hit-test order key: a smaller Index is tested first.
            /// </summary>
            public int Index { get; private set; }

            /// <summary>
            /// The icon is loaded and the position set before NeedRender is raised, so the first
            /// ShowVeldatixObject call draws the object.
            /// </summary>
            public VeldatixObject(Rect rect, double curZoom, string fileName, double x, double y)
            {
                SetIcon(fileName);
                SetCoordinates(rect, curZoom, x, y);
                NeedRender = true;
            }

            /// <summary>
            /// Draws the object from bottom to top: a red gradient frame 7 pixels wide for the
            /// emergency object or a shadow 3 pixels off, the base frame in BaseColor, a grey frame
            /// 1 pixel wide, the NoteColor background and the icon. Sizes divide by curZoom so they
            /// stay constant on screen. An optional label goes above.
            /// </summary>
            private void Render(MapRaster mr, double curZoom)
            {
                if (mr.MainDrawingGroup == null)
                    return;
                // Objects marked as far outside the map lose their drawing instead of being drawn.
                if (!isRendered)
                {
                    RemovePrimitives(mr);
                    return;
                }
                NeedRender = false;
                double width = (MapSettings.MapIconFormat == 0 ? 16 : 24)/curZoom;
                double height = width;
                Rect iconRect = GetIconRect(curZoom);
                baseRect = iconRect;
                double radiusBase = MapSettings.MapIconFormat == 0 ? 2 : 4;
                double offset = 3.0/curZoom;
                double radius = radiusBase/curZoom;
                baseRect.X = RenderX - width/2 - offset;
                baseRect.Y = RenderY - height/2 - offset;
                baseRect.Width = width + 2*offset;
                baseRect.Height = height + 2*offset;
                var shadowRect = baseRect;
                shadowRect.Offset(offset, offset);
                var outlineRect = iconRect;
                offset = 1.0/curZoom;
                outlineRect.X = RenderX - width/2 - offset;
                outlineRect.Y = RenderY - height/2 - offset;
                outlineRect.Width = width + 2*offset;
                outlineRect.Height = height + 2*offset;
                if (drawingGroupObject != null && mr.MainDrawingGroup.Children.Contains(drawingGroupObject))
                    mr.MainDrawingGroup.Children.Remove(drawingGroupObject);
                drawingGroupObject = new DrawingGroup();
                var pen = new Pen();
                DrawingContext dc = drawingGroupObject.Open();
                if (IsEmergencyObject)
                {
                    var emergencyRect = iconRect;
                    offset = 7.0/curZoom;
                    emergencyRect.X = RenderX - width/2 - offset;
                    emergencyRect.Y = RenderY - height/2 - offset;
                    emergencyRect.Width = width + 2*offset;
                    emergencyRect.Height = height + 2*offset;
                    var gradientBrush = new LinearGradientBrush();
                    gradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0x00, 0x00), 0));
                    gradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xB4, 0xB4), 0.5));
                    gradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0x00, 0x00), 1));
                    dc.DrawRoundedRectangle(gradientBrush, pen, emergencyRect, radius, radius);
                }
                else
                {
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xB4, 0x00, 0x00, 0x00)),
                        pen, shadowRect, radius, radius);
                }
                Color noteColor = Color.FromArgb(0xFF, NoteColor.R, NoteColor.G, NoteColor.B);
                dc.DrawRoundedRectangle(new SolidColorBrush(BaseColor), pen, baseRect, radius, radius);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xFF, 0x80, 0x82, 0x85)),
                    pen, outlineRect, radius, radius);
                dc.DrawRoundedRectangle(new SolidColorBrush(noteColor), pen, iconRect, radius, radius);
                dc.DrawImage(imageSource, iconRect);
                // Labels are drawn when the object allows it, the setting is above 0 and a title
                // exists. Setting 1 shows the title only; 2 adds the note in a smaller font on a
                // second line. Settings above 1 also colour the text after the last space darker,
                // and the title is bold blue.
                if (InfoVisible && MapSettings.ShowInfoLabelOnMap > 0 && !string.IsNullOrEmpty(Title))
                {
                    string infoStr = MapSettings.ShowInfoLabelOnMap == 1 ? Title : Title + "\r\n" + Note;
                    var formattedText = new FormattedText(infoStr,
                        CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight,
                        new Typeface("Arial"), (13.0/curZoom),
                        new SolidColorBrush(Color.FromArgb(0xFF, 0x54, 0x54, 0x54)));
                    formattedText.SetFontWeight(FontWeights.Bold, 0, Title.Length);
                    formattedText.SetForegroundBrush(new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x72, 0xBC)), 0,
                        Title.Length);
                    if (MapSettings.ShowInfoLabelOnMap > 1)
                    {
                        int lastSpace = infoStr.LastIndexOf(' ');
                        if (lastSpace > 0)
                            formattedText.SetForegroundBrush(
                                new SolidColorBrush(Color.FromArgb(0xFF, 0x24, 0x24, 0x24)), lastSpace,
                                infoStr.Length - lastSpace);
                    }
                    if (MapSettings.ShowInfoLabelOnMap == 2 && !string.IsNullOrEmpty(Note))
                        formattedText.SetFontSize((12.0/curZoom), Title.Length + 2, Note.Length);
                    Rect infoShadowRect = baseRect;
                    infoShadowRect.Width = formattedText.WidthIncludingTrailingWhitespace + 8/curZoom;
                    infoShadowRect.Height = formattedText.Height;
                    infoShadowRect.Offset(3/curZoom, -1/curZoom - infoShadowRect.Height);
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xFF, 0x80, 0x82, 0x85)), pen,
                        infoShadowRect, radius, radius);
                    rectInfo = baseRect;
                    rectInfo.Width = formattedText.WidthIncludingTrailingWhitespace + 8/curZoom;
                    rectInfo.Height = formattedText.Height + 2;
                    rectInfo.Offset(0, -4/curZoom - rectInfo.Height);
                    dc.DrawRoundedRectangle(new SolidColorBrush(noteColor), new Pen(Brushes.Gray, 1),
                        rectInfo, radius, radius);
                    formattedText.TextAlignment = TextAlignment.Center;
                    dc.DrawText(formattedText, new Point(rectInfo.X + rectInfo.Width/2, rectInfo.Y + 2));
                }
                else
                    rectInfo = Rect.Empty;
                dc.Close();
                drawingGroupObject.Freeze();
                mr.MainDrawingGroup.Children.Add(drawingGroupObject);
                // The object's group was re-added on top, so a running track animation redraws its
                // marker to stay above it.
                if (mr.animateTrackIndex >= 0)
                    mr.timer_Tick(null, null);
            }

            /// <summary>
            /// Stores the position and flags a redraw. The position passes through GetValidPoint
            /// unchanged; only the visibility flag can change.
            /// </summary>
            public void SetCoordinates(Rect rect, double curZoom, double x, double y)
            {
                Point point = GetValidPoint(rect, curZoom, x, y);
                RenderX = point.X;
                RenderY = point.Y;
                NeedRender = true;
            }

            /// <summary>
            /// Hides the object when its position is more than 1000 units beyond the map, measured
            /// from where the icon would touch the map's edge. With a 4000-wide map and a 16-unit
            /// icon, for example, x above 4992 or below −992 hides it.
            /// </summary>
            private Point GetValidPoint(Rect rect, double curZoom, double x, double y)
            {
                isRendered = true;
                Rect iconRect = GetIconRect(curZoom);
                double halfWidth = iconRect.Width/2;
                double halfHeight = iconRect.Height/2;
                double maxX = rect.Width - iconRect.Width/2;
                double maxY = rect.Height - iconRect.Height/2;
                if (x < halfWidth - 1000)
                    isRendered = false;
                if (y < halfHeight - 1000)
                    isRendered = false;
                if (x > maxX + 1000)
                    isRendered = false;
                if (y > maxY + 1000)
                    isRendered = false;
                return new Point(x, y);
            }

            /// <summary>
            /// Loads the icon only when the file name changes. Relative names are resolved against
            /// the application's base directory, and a missing file falls back to the embedded
            /// default icon.
            /// </summary>
            public void SetIcon(string fileName)
            {
                if (iconFileName != fileName)
                {
                    string fullFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                    if (File.Exists(fullFileName))
                    {
                        iconBitmapImage = new BitmapImage();
                        iconBitmapImage.BeginInit();
                        iconBitmapImage.UriSource = new Uri(fullFileName, UriKind.RelativeOrAbsolute);
                        iconBitmapImage.EndInit();
                        var iconImage = new Image {Source = iconBitmapImage};
                        imageSource = iconImage.Source;
                    }
                    else
                        imageSource = Resources.IconDefault;
                    iconFileName = fileName;
                    NeedRender = true;
                }
            }

            public void SetTitle(string newTitle)
            {
                if (Title != newTitle)
                {
                    Title = newTitle;
                    NeedRender = true;
                }
            }

            public void SetNote(string newNote)
            {
                if (Note != newNote)
                {
                    Note = newNote;
                    NeedRender = true;
                }
            }

            public void RemovePrimitives(MapRaster mr)
            {
                if (drawingGroupObject != null && mr.MainDrawingGroup.Children.Contains(drawingGroupObject))
                    mr.MainDrawingGroup.Children.Remove(drawingGroupObject);
                drawingGroupObject = null;
            }

            /// <summary>
            /// True when the drawing-unit position lies strictly inside the base frame, or inside
            /// the label when labels are shown. Without a label rectInfo is Rect.Empty, whose left
            /// edge is positive infinity, so that test never succeeds.
            /// </summary>
            public bool PositionIn(double x, double y)
            {
                double left = baseRect.X;
                double right = baseRect.X + baseRect.Width;
                double top = baseRect.Y;
                double bottom = baseRect.Y + baseRect.Height;
                if (x > left && x < right && y > top && y < bottom)
                    return true;
                if (MapSettings.ShowInfoLabelOnMap > 0)
                {
                    left = rectInfo.X;
                    right = rectInfo.X + rectInfo.Width;
                    top = rectInfo.Y;
                    bottom = rectInfo.Y + rectInfo.Height;
                    if (x > left && x < right && y > top && y < bottom)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Only the RGB parts are compared and stored; alpha is always set to opaque. An equal
            /// colour causes no redraw.
            /// </summary>
            public void SetNoteColor(System.Drawing.Color color)
            {
                if (NoteColor.R != color.R || NoteColor.G != color.G || NoteColor.B != color.B)
                {
                    NoteColor = Color.FromArgb(0xFF, color.R, color.G, color.B);
                    NeedRender = true;
                }
            }

            public void SetBaseColor(System.Drawing.Color color)
            {
                if (BaseColor.R != color.R || BaseColor.G != color.G || BaseColor.B != color.B)
                {
                    BaseColor = Color.FromArgb(0xFF, color.R, color.G, color.B);
                    NeedRender = true;
                }
            }

            /// <summary>
            /// Icon square of 16 or 24 display pixels around the drawing position, in drawing
            /// units.
            /// </summary>
            private Rect GetIconRect(double curZoom)
            {
                double size = (MapSettings.MapIconFormat == 0 ? 16 : 24)/curZoom;
                double half = size/2;
                return new Rect(RenderX - half, RenderY - half, size, size);
            }

            /// <summary>
            /// Recomputes visibility at the current zoom and redraws, keeping the object's Index.
            /// </summary>
            public void Refresh(MapRaster mr, Rect rect, double curZoom)
            {
                SetCoordinates(rect, curZoom, RenderX, RenderY);
                Render(mr, curZoom);
            }

            /// <summary>
            /// Same as the other Refresh, but also sets Index so the object is tested first in
            /// later hit tests.
            /// </summary>
            public void Refresh(MapRaster mr, Rect rect, double curZoom, int index)
            {
                Index = index;
                SetCoordinates(rect, curZoom, RenderX, RenderY);
                Render(mr, curZoom);
            }
        }

        #endregion
    }
}
