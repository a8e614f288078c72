/*
 * Draws and edits routes, zones and status markers on a vector map shown in a picture box, and
 * converts between screen pixels and map coordinates. All projections share one scheme: a
 * coordinate is offset from MapBounds.Left/Bottom, scaled by kX = MapWidth * zoom / bounds width
 * (kY = kXY * kX), then shifted so the point at viewerX/viewerY lands at the view centre, with Y
 * flipped. Route creation and editing run as Begin/End pairs that keep a working copy in a field
 * and return its geometry as text when ended. Emergency mode swaps the drawn marker set for a
 * rescue subset under lockObject.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Collections.ObjectModel;
using System.Drawing.Drawing2D;
using Common;

namespace MapViewer
{
    public partial class MapVector : Map
    {
        /// <summary>
        /// Turns the zone being drawn (screen points in createMapZoneInfo) into text: each point
        /// goes through ScreenToGlobal and is written as "(lat,lon)" with invariant-culture
        /// numbers, pairs joined by commas, e.g. "(55.75,37.61),(55.8,37.7)", the format
        /// EnvokeCoordinates parses. With no zone in progress it returns an empty string. With
        /// endEdit the zone is dropped and creation marked complete even if the text is empty; the
        /// repaint is skipped when applyChange is true.
        /// </summary>
        public override string EndCreateZone(bool endEdit, bool applyChange)
        {
            StringBuilder geom = new StringBuilder();

            if (createMapZoneInfo != null)
            {
                // build text geometry representation
                for (int j = 0; j < createMapZoneInfo.Points.Length; j++)
                {
                    System.Windows.Point spcP = ScreenToGlobal(createMapZoneInfo.Points[j]);
                    geom.Append("(");
                    geom.Append(spcP.Y.ToString(CultureInfo.InvariantCulture));
                    geom.Append(",");
                    geom.Append(spcP.X.ToString(CultureInfo.InvariantCulture));
                    geom.Append("),");
                }

                if (geom.Length > 0)
                {
                    // Drops the trailing comma left by the loop; the length check keeps an empty
                    // point array from calling Remove(-1, 1), which would throw.
                    geom.Remove(geom.Length - 1, 1); // last ','
                }
            }

            if (endEdit)
            {
                createZoneComplete = true;
                if (pictureBox != null)
                {
                    pictureBox.Cursor = null;
                }
                createMapZoneInfo = null;
                if (!applyChange)
                {
                    Refresh();
                }
            }
            return geom.ToString();
        }

        /// <summary>
        /// Replaces the whole route set and projects every point to pixels in two passes: scaled
        /// from the map's lower-left corner into ZoomPoints, then shifted by the view offset into
        /// Points. Example with Left=30, Right=40, MapWidth=1000, zoom=1: kX=100 px per degree,
        /// longitude 35 gives zoom X 500; with viewerX=5, dx=500 and offsetX=0, so it lands at X
        /// 500, the view centre. ZoomPoints needs an entry per route point and Points an entry per
        /// ZoomPoints entry.
        /// </summary>
        public override void RenderMapRoutes(ObservableCollection<MapRouteInfo> routeCollection)
        {
            mapRouteCollection.Clear();

            foreach (var mapRouteInfo in routeCollection)
            {
                var routeInfo = new MapVectorRouteInfo(mapRouteInfo);
                mapRouteCollection.Add(routeInfo);
            }

            double mapWidth = MapBounds.Right - MapBounds.Left;
            // A zero or negative bounds width would make the scale infinite or negative; the
            // method then stops after rebuilding the collection, leaving the new routes
            // unprojected and unpainted.
            if (mapWidth <= 0)
            {
                return;
            }
            double kX = MapWidth * zoom / mapWidth;                          
            double kY = kXY * kX;

            for (int j = 0; j < mapRouteCollection.Count; j++)
                for (int i = 0; i < mapRouteCollection[j].MapRouteInfo.Points.Count; i++)
                {
                    int drawPointx = System.Convert.ToInt32((mapRouteCollection[j].MapRouteInfo.Points[i].Longitude - MapBounds.Left) * kX);
                    int drawPointy = System.Convert.ToInt32((mapRouteCollection[j].MapRouteInfo.Points[i].Latitude - MapBounds.Bottom) * kY);

                    mapRouteCollection[j].ZoomPoints[i].X = drawPointx;
                    mapRouteCollection[j].ZoomPoints[i].Y = drawPointy;                
                }

            double dx = viewerX * kX;
            double dy = viewerY * kY;
            int offsetX = System.Convert.ToInt32(MapWidth / 2 - dx);
            // offsetY adds dy instead of subtracting it because the second pass negates Y: screen
            // Y grows downward while latitude grows upward.
            int offsetY = System.Convert.ToInt32(MapHeight / 2 + dy);

            for (int j = 0; j < mapRouteCollection.Count; j++)
                for (int i = 0; i < mapRouteCollection[j].ZoomPoints.Length; i++)
                {
                    mapRouteCollection[j].Points[i].X = mapRouteCollection[j].ZoomPoints[i].X + offsetX;
                    mapRouteCollection[j].Points[i].Y = (-mapRouteCollection[j].ZoomPoints[i].Y) + offsetY;
                }            
               
            Refresh();
        }

        /// <summary>
        /// Updates or adds one route without touching the others. A stored route with the same
        /// RouteId is synced when Equals reports a difference: the show flag goes through SetShow
        /// and the stored point list is cleared and refilled. Its screen points and colour are then
        /// refreshed even when nothing differed. An unknown RouteId is appended only when add is
        /// true; otherwise the call just repaints.
        /// </summary>
        public override void RenderRoute(MapRouteInfo mapRouteInfo, bool add)
        {
            var routeInfo = mapRouteCollection.FirstOrDefault(p => p.MapRouteInfo.RouteId == mapRouteInfo.RouteId);
            if (routeInfo != null)
            {
                if (!routeInfo.MapRouteInfo.Equals(mapRouteInfo))
                {
                    if (routeInfo.MapRouteInfo.IsShow != mapRouteInfo.IsShow)
                    {
                        routeInfo.MapRouteInfo.SetShow(mapRouteInfo.IsShow);
                    }

                    routeInfo.MapRouteInfo.Points.Clear();
                    for (int i = 0; i < mapRouteInfo.Points.Count; i++)
                    {
                        routeInfo.MapRouteInfo.Points.Add(mapRouteInfo.Points[i]);
                    }                    
                }

                ApplyRouteZoomAndOffset(mapRouteInfo.RouteId);
                routeInfo.SetColor(mapRouteInfo.Color);
            }
            if (add && routeInfo == null)
            {
                mapRouteCollection.Add(new MapVectorRouteInfo(mapRouteInfo));
                ApplyRouteZoomAndOffset(mapRouteInfo.RouteId);
            }
            Refresh();
        }

        /// <summary>
        /// Starts editing a stored route and frames it. The route needs more than one projected
        /// point; a copy goes into editMapRouteInfo for EndEditRoute. The view is centred on the
        /// route's geographic bounding box, clamped to MapBounds, and zoomed to fit it. A route
        /// whose points share one longitude or one latitude is rejected, which also keeps the zoom
        /// formula from dividing by zero. Returns false, with no edit started, for an unknown id,
        /// too few points or a flat box.
        /// </summary>
        public override bool BeginEditRoute(int routeId)
        {
            var mapRouteInfo = mapRouteCollection.FirstOrDefault(p => p.MapRouteInfo.RouteId == routeId);
            if (mapRouteInfo != null && mapRouteInfo.Points.Length > 1)
            {
                editMapRouteInfo = mapRouteInfo.Copy(); 

                Rectangle r = new Rectangle
                                  {
                                      X = MapWidth / 2,
                                      Y = MapHeight / 2,
                                      Width = 0,
                                      Height = 0
                                  };

                // Extremes start at the opposite bounds so the first point sets them. In the loop
                // yMin keeps the largest latitude and yMax the smallest, so yMin - yMax below is
                // the box height.
                double xMin = MapBounds.Right, yMin = MapBounds.Bottom, xMax = MapBounds.Left, yMax = MapBounds.Top;

                for (int i = 0; i < mapRouteInfo.MapRouteInfo.Points.Count; i++)
                {
                    double x = Math.Max(Math.Min(mapRouteInfo.MapRouteInfo.Points[i].Longitude, MapBounds.Right), MapBounds.Left);
                    double y = Math.Max(Math.Min(mapRouteInfo.MapRouteInfo.Points[i].Latitude ,MapBounds.Top), MapBounds.Bottom);

                    if (xMin > x)
                    {
                        xMin = x;
                    }
                    if (xMax < x)
                    {
                        xMax = x;
                    }
                    if (yMin < y)
                    {
                        yMin = y;
                    }
                    if (yMax > y)
                    {
                        yMax = y;
                    }
                }
                if (xMax == xMin || yMin == yMax)
                {
                    editMapRouteInfo = null;
                    return false;
                }

                for (int i = 0; i < mapRouteInfo.Points.Length; i++)
                {
                    int x = Math.Max(Math.Min(mapRouteInfo.Points[i].X, MapWidth / 2), 0);
                    int y = Math.Max(Math.Min(mapRouteInfo.Points[i].Y, MapHeight / 2), 0);
                    if (r.X > x)
                    {
                        r.X = x;
                    }
                    if (r.Y > y)
                    {
                        r.Y = y;
                    }
                    if (r.Width + r.X < x)
                    {
                        r.Width = x - r.X;
                    }
                    if (r.Height + r.Y < y)
                    {
                        r.Height = y - r.Y;
                    }
                }

                // viewerX/viewerY are offsets from the map's left and bottom edges, the convention
                // the projection code uses; this puts the box centre at the view centre.
                viewerX = (xMax + xMin) / 2 - MapBounds.Left;
                viewerY = (yMin + yMax) / 2 - MapBounds.Bottom;

                // Each ratio is full map span over box span, times 0.6 (halved, then 1.2).
                // Example: bounds 10° wide and a 1° wide box give kX=6; bounds 8° tall and a 2°
                // tall box give kY=2.4. The smaller value wins, so the axis needing the lower zoom
                // decides.
                double kX = (MapBounds.Right - MapBounds.Left) / (xMax - xMin) / 2 * 1.2;
                double kY = (MapBounds.Top - MapBounds.Bottom) / (yMin - yMax) / 2 * 1.2;
                zoom = kX > kY ? kY : kX;

                // With both flags cleared, the next ValueChanged from each scroll bar only re-arms
                // its flag and does not overwrite the viewerX/viewerY just set.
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
        /// Serialises the working copy from BeginEditRoute as a Points element holding one Point
        /// per route point with Lat and Lon (invariant culture), Name and KeyPoint ("True"/"False"
        /// from bool.ToString). Unlike EndCreateRoute, one point is enough. Returns an empty string
        /// when no edit is active or it has no points; endEdit discards the copy.
        /// </summary>
        public override string EndEditRoute(bool endEdit, bool applyChange)
        {
            string geom = "";
            if (editMapRouteInfo != null && editMapRouteInfo.MapRouteInfo.Points.Count > 0)
            {
                // build XML
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode pointsNode = xmlDoc.CreateElement("Points");
                xmlDoc.AppendChild(pointsNode);

                for (int j = 0; j < editMapRouteInfo.MapRouteInfo.Points.Count; j++)
                {
                    XmlNode p = xmlDoc.CreateElement("Point");

                    XmlAttribute pAtt = xmlDoc.CreateAttribute("Lat");
                    pAtt.Value = editMapRouteInfo.MapRouteInfo.Points[j].Latitude.ToString(CultureInfo.InvariantCulture);
                    p.Attributes.Append(pAtt);

                    pAtt = xmlDoc.CreateAttribute("Lon");
                    pAtt.Value = editMapRouteInfo.MapRouteInfo.Points[j].Longitude.ToString(CultureInfo.InvariantCulture);
                    p.Attributes.Append(pAtt);

                    pAtt = xmlDoc.CreateAttribute("Name");
                    pAtt.Value = editMapRouteInfo.MapRouteInfo.Points[j].Name;
                    p.Attributes.Append(pAtt);

                    pAtt = xmlDoc.CreateAttribute("KeyPoint");
                    pAtt.Value = editMapRouteInfo.MapRouteInfo.Points[j].IsKeyPoint.ToString();
                    p.Attributes.Append(pAtt);

                    pointsNode.AppendChild(p);
                }

                geom = xmlDoc.InnerXml;
            }

            if (endEdit)
            {
                editMapRouteInfo = null;
                if (!applyChange)
                {
                    Refresh();
                }
            }
            return geom;
        }

        /// <summary>
        /// Starts drawing a new route with id -1 and the colour written as "#" plus the ARGB value
        /// in hex. ToString("X") does not pad, so opaque red gives "#FFFF0000" but fully
        /// transparent blue gives "#FF". Creation stays incomplete until EndCreateRoute runs with
        /// endEdit.
        /// </summary>
        public override bool BeginCreateRoute(Color color, int radius)
        {
            string sColor = "#" + color.ToArgb().ToString("X");
            createMapRouteInfo = new MapVectorRouteInfo(new MapRouteInfo(-1, "", sColor, radius, true, ""));
            createRouteComplete = false;
            pictureBox.Cursor = Cursors.Cross;
            return true;
        }

        /// <summary>
        /// Same XML as EndEditRoute, but fewer than two points yield an empty string. With endEdit
        /// the working route is dropped, creation is marked complete whether or not geometry was
        /// produced, and the cross cursor is removed.
        /// </summary>
        public override string EndCreateRoute(bool endEdit, bool applyChange)
        {
            string geom = "";
            
            if (createMapRouteInfo != null && createMapRouteInfo.MapRouteInfo.Points.Count > 1)
            {
                // build XML
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode pointsNode = xmlDoc.CreateElement("Points");
                xmlDoc.AppendChild(pointsNode);

                for (int j = 0; j < createMapRouteInfo.MapRouteInfo.Points.Count; j++)
                {
                    XmlNode p = xmlDoc.CreateElement("Point");

                    XmlAttribute pAtt = xmlDoc.CreateAttribute("Lat");
                    pAtt.Value = createMapRouteInfo.MapRouteInfo.Points[j].Latitude.ToString(CultureInfo.InvariantCulture);
                    p.Attributes.Append(pAtt);

                    pAtt = xmlDoc.CreateAttribute("Lon");
                    pAtt.Value = createMapRouteInfo.MapRouteInfo.Points[j].Longitude.ToString(CultureInfo.InvariantCulture);
                    p.Attributes.Append(pAtt);

                    pAtt = xmlDoc.CreateAttribute("Name");
                    pAtt.Value = createMapRouteInfo.MapRouteInfo.Points[j].Name;
                    p.Attributes.Append(pAtt);

                    pAtt = xmlDoc.CreateAttribute("KeyPoint");
                    pAtt.Value = createMapRouteInfo.MapRouteInfo.Points[j].IsKeyPoint.ToString();
                    p.Attributes.Append(pAtt);

                    pointsNode.AppendChild(p);
                }

                geom = xmlDoc.InnerXml;
            }                

        
            if (endEdit)
            {
                createRouteComplete = true;
                pictureBox.Cursor = null;
                createMapRouteInfo = null; 
                if (!applyChange)
                {
                    Refresh();
                }
            }
            return geom;
        }

        /// <summary>
        /// Enters emergency mode for one object and its rescuers. Under lockObject the previous
        /// emergency object loses its flag, and the object with the new VeldatixId is updated in
        /// place and flagged; if none is found, a standalone object outside veldatixList is
        /// created. The rescue set is rebuilt only when no emergency was active, so repeated calls
        /// update the emergency object but keep the earlier rescue set and ignore rescList. The map
        /// then repaints and recentres on the emergency object.
        /// </summary>
        public override void SetEmergencyState(MapVeldatixInfo emergencyVeldatix, List<MapVeldatixInfo> rescList)
        {
            lock (lockObject)
            {
                var oldPos = false;
                if (emergencyVeldatixObject != null)
                {
                    oldPos = true;
                    // The flag is cleared only if a lookup by the old object's id still returns an
                    // object.
                    if (GetVeldatixObjectById(emergencyVeldatixObject.ObjectId) != null) emergencyVeldatixObject.IsEmergencyObject = false;
                }

                emergencyVeldatixObject = GetVeldatixObjectById(emergencyVeldatix.VeldatixId);
                if (emergencyVeldatixObject != null)
                {
                    emergencyVeldatixObject.Latitude = emergencyVeldatix.Latitude;
                    emergencyVeldatixObject.Longitude = emergencyVeldatix.Longitude;

                    emergencyVeldatixObject.Title = emergencyVeldatix.Title;
                    emergencyVeldatixObject.Note = emergencyVeldatix.Note;
                    emergencyVeldatixObject.SetIcon(emergencyVeldatix.IconFileName);

                    emergencyVeldatixObject.NoteColor = emergencyVeldatix.NoteColor;
                    emergencyVeldatixObject.BaseColor = emergencyVeldatix.StatusColor;

                    emergencyVeldatixObject.IsEmergencyObject = true;
                }
                else
                {
                    emergencyVeldatixObject = new VeldatixObject
                                             {
                                                 Latitude = emergencyVeldatix.Latitude,
                                                 Longitude = emergencyVeldatix.Longitude,
                                                 ObjectId = emergencyVeldatix.VeldatixId,
                                                 Title = emergencyVeldatix.Title,
                                                 Note = emergencyVeldatix.Note,
                                                 NoteColor = emergencyVeldatix.NoteColor,
                                                 BaseColor = emergencyVeldatix.StatusColor,
                                                 IsEmergencyObject = true
                                             };

                    emergencyVeldatixObject.SetIcon(emergencyVeldatix.IconFileName);
                }

                if (!oldPos)
                {
                    rescueList.Clear();
                    foreach (var veldatixObject in veldatixList)
                    {
                        if (rescList.FirstOrDefault(p => p.VeldatixId == veldatixObject.ObjectId) != null)
                        {
                            rescueList.Add(veldatixObject.ObjectId, veldatixObject);
                        }
                    }
                    // Map objects whose id appears in rescList were reused above by reference;
                    // this pass copies positions and texts from rescList onto them and creates
                    // standalone objects for ids not on the map, skipping the emergency object's
                    // id.
                    foreach (var resc in rescList)
                    {
                        if (resc.VeldatixId != emergencyVeldatixObject.ObjectId)
                        {
                            if (rescueList.ContainsKey(resc.VeldatixId))
                            {
                                var rescObj = rescueList[resc.VeldatixId];

                                if (rescObj.Latitude != resc.Latitude || rescObj.Longitude != resc.Longitude)
                                {
                                    rescObj.Latitude = resc.Latitude;
                                    rescObj.Longitude = resc.Longitude;
                                }

                                rescObj.Title = resc.Title;
                                rescObj.Note = resc.Note;
                                rescObj.SetIcon(resc.IconFileName);

                                rescObj.NoteColor = resc.NoteColor;
                                rescObj.BaseColor = resc.StatusColor;
                            }
                            else
                            {
                                var rescObj = new VeldatixObject
                                {
                                    Latitude = resc.Latitude,
                                    Longitude = resc.Longitude,
                                    ObjectId = resc.VeldatixId,
                                    Title = resc.Title,
                                    Note = resc.Note,
                                    NoteColor = resc.NoteColor,
                                    BaseColor = resc.StatusColor
                                };

                                rescObj.SetIcon(resc.IconFileName);

                                rescueList.Add(resc.VeldatixId, rescObj);
                            }
                        }
                    }
                }
            }

            // The repaint runs outside the lock. MoveToPosition ignores positions outside
            // MapBounds, so an off-map emergency leaves the view where it was.
            Refresh();
            if (emergencyVeldatixObject != null)
            {
                MoveToPosition(emergencyVeldatixObject.Latitude, emergencyVeldatixObject.Longitude);
            }
        }       

        /// <summary>
        /// Leaves emergency mode: the matching map object loses its flag and the emergency object
        /// and rescue set are cleared under lockObject, so rendering goes back to the full
        /// veldatixList. With no active emergency nothing happens, not even a repaint.
        /// </summary>
        public override void RemoveEmergencyState()
        {
            if (emergencyVeldatixObject != null)
            {
                lock (lockObject)
                {
                    var obj = GetVeldatixObjectById(emergencyVeldatixObject.ObjectId);
                    if (obj != null)
                    {
                        obj.IsEmergencyObject = false;
                    }
                    emergencyVeldatixObject = null;
                    rescueList.Clear();
                }

                Refresh();
            }
        }

        public double ZoomFactor { get; set; }

        public double MinZoomInPercent { get; set; }

        public double MaxZoomInPercent { get; set; }

        /// <summary>
        /// Inverse of GlobalToScreen: makes the pixel relative to the view centre, flips Y, divides
        /// by the scale and adds the viewer offset and map origin. Example with Left=30, Right=40,
        /// MapWidth=1000, zoom=1 (kX=100) and viewerX=5: pixel X 600 is 100 right of centre, giving
        /// 30 + 5 + 1 = longitude 36. X is longitude, Y latitude.
        /// </summary>
        public System.Windows.Point ScreenToGlobal(System.Drawing.Point p)
        {
            // reverse rendering on zoom, offset
            double mapWidth = MapBounds.Right - MapBounds.Left;
            double kX = MapWidth * zoom / mapWidth;
            double kY = kXY * kX;

            var drawPoint = new System.Windows.Point();

            int drawPointx = p.X - MapWidth / 2;
            int drawPointy = MapHeight / 2 - p.Y;

            drawPoint.X = MapBounds.Left + viewerX + drawPointx / kX;
            drawPoint.Y = MapBounds.Bottom + viewerY + drawPointy / kY;
            return drawPoint;
        }

        /// <summary>
        /// Projects a longitude (X) / latitude (Y) pair to a pixel with the same arithmetic as
        /// RenderMapRoutes, so markers and routes line up. Continuing the ScreenToGlobal example,
        /// longitude 36 gives 100*(36-30)=600 plus offsetX 500-500=0, pixel X 600.
        /// </summary>
        public System.Drawing.Point GlobalToScreen(System.Windows.Point pd)
        {
            // reverse render on zoom, offset

            double mapWidth = MapBounds.Right - MapBounds.Left;
            double kX = MapWidth * zoom / mapWidth;
            double kY = kXY * kX;

            var p = new System.Drawing.Point();

            double dx = kX * viewerX;
            double dy = kY * viewerY;

            // Convert.ToInt32 would throw OverflowException for an offset outside the int range,
            // so a fixed point far outside any view is returned instead.
            if (dx > int.MaxValue || dy > int.MaxValue || dx <= -int.MaxValue || dy <= -int.MaxValue)
            {
                p.X = -2147483646;
                p.Y = -2147483646;
                return p;
            }

            int fdx = System.Convert.ToInt32(dx);
            int fdy = System.Convert.ToInt32(dy);

            int offsetX = MapWidth / 2 - fdx;
            int offsetY = MapHeight / 2 + fdy;

            int drawPointx = System.Convert.ToInt32(kX * (pd.X - MapBounds.Left));
            int drawPointy = System.Convert.ToInt32(kY * (pd.Y - MapBounds.Bottom));

            drawPointx += offsetX;
            drawPointy = -drawPointy + offsetY;

            p.X = drawPointx;
            p.Y = drawPointy;
            return p;
        }
        
        /// <summary>
        /// Reads a text file with Encoding.Default and no byte-order-mark detection into a buffer
        /// of ten million slots. An empty line does not advance the index, so the next line
        /// overwrites its slot: "a", "", "b" gives rows[0]="a", rows[1]="b", numRows=2. rows
        /// receives the whole buffer, of which only the first numRows entries count; more non-empty
        /// lines than slots raise IndexOutOfRangeException.
        /// </summary>
        private void ReadLinesFromFile(string fileName, ref string[] rows, out int numRows)
        {
            StreamReader file = new StreamReader(fileName, Encoding.Default, false);
            string[] temp = new string[10000000];
            int i = 0;
            string row;

            while ((row = file.ReadLine()) != null)
            {
                temp[i] = row;
                if (temp[i] != "")
                {
                    i++;
                }
            }

            numRows = i; 
            rows = temp;
            file.Dispose();
        }

        /// <summary>
        /// When the file is missing, shows a message containing its name through MyErrorHandler and
        /// returns false.
        /// </summary>
        private bool IsFileExist(string fileName)
        {
            if (!File.Exists(fileName))
            {
                MyErrorHandler.Show(D.W("Map") + " '" + fileName + "' " + D.W("not found") + "!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hand-written parser for the "(lat,lon),(lat,lon)" text from EndCreateZone, appending
        /// each pair to points.GlobalPoints as Point(lon, lat). '(' resets the accumulators, ','
        /// stores the latitude, ')' stores the longitude and adds the point; a '-' anywhere makes
        /// the number negative. Trace of "(55.5,-37.25)": 55 then .5 give lat 55.5 at ','; '-' sets
        /// the sign, 37 then .2 and .05 give lon -37.25 at ')'. Any other character, whitespace
        /// included, counts as a digit worth ch - '0'.
        /// </summary>
        private void EnvokeCoordinates(string str, PointCollection points)
        {
            // 1 - integer part, 2 - decimal part
            int state = 0;

            // digit = 777 marks a character that is not a digit, so the accumulation step after
            // the switch is skipped for it.
            double number = 0, decimalNumber = 0, lon = 0, lat = 0, digit = 777, decimalLevel = 0.1, minus = 1;

            for (int i = 0; i < str.Length; ++i)
            {
                switch (str[i])
                {
                    case '-':
                        minus = -1;
                        break;
                    case '(':
                        state = 1;
                        number = 0;
                        decimalNumber = 0;
                        digit = 777;
                        minus = 1;
                        break;
                    case ')':
                        state = 1;
                        lon = minus * (number + decimalNumber);
                        digit = 777;
                        minus = 1;
                        points.GlobalPoints.Add(new System.Windows.Point(lon, lat));
                        break;
                    case '.':
                        decimalLevel = 0.1;
                        state = 2;
                        digit = 777;
                        break;
                    // The comma between two pairs also lands here and writes a stale latitude, but
                    // the next '(' resets the accumulators and the in-pair comma overwrites lat
                    // before ')' uses it.
                    case ',':
                        state = 1;
                        lat = (minus * (number + decimalNumber));
                        number = 0;
                        decimalNumber = 0;
                        digit = 777;
                        minus = 1;
                        break;
                    default:
                        digit = str[i] - '0';
                        break;
                }

                if (digit != 777)
                {
                    // Digits before '.' extend the integer part; after '.' each digit is weighted
                    // by the next power of ten: 0.1, 0.01 and so on.
                    if (state != 2)
                    {
                        number = number * 10 + digit;
                    }
                    else
                    {
                        decimalNumber += digit * decimalLevel;
                        decimalLevel *= 0.1;
                    }
                }
            }
        }

        /// <summary>
        /// Formats decimal degrees as degrees, two-digit minutes and optional two-digit rounded
        /// seconds. Example: 55.7558 gives 55, then 0.7558*60=45.348 gives "45", then
        /// 0.348*60=20.88 rounds to "21": 55°45'21". The sign comes from coord itself, so -0.5
        /// gives "-0°30'" although (int)coord is 0; Abs strips the sign from minutes and seconds.
        /// </summary>
        public string CoordToString(double coord, bool showSeconds)
        {
            string resStr = (coord < 0 ? "-" : "") + Math.Abs((int)coord).ToString(CultureInfo.InvariantCulture);
            double fr = coord - (int)coord;
            fr *= 60;
            string minutesStr = Math.Abs((int)fr).ToString(CultureInfo.InvariantCulture);
            if (minutesStr.Length == 1)
            {
                minutesStr = "0" + minutesStr;
            }
            fr -= (int)fr;
            fr *= 60;
            string secondStr;
            if (showSeconds)
            {
                secondStr = Math.Abs(Math.Round(fr)).ToString(CultureInfo.InvariantCulture);
                if (secondStr.Length == 1)
                {
                    secondStr = "0" + secondStr;
                }
                secondStr += "\"";
            }
            else
            {
                secondStr = "";
            }
            return resStr + "°" + minutesStr + "'" + secondStr;
        }               

        public override string GetFileName()
        {
            return fileName;
        }

        /// <summary>
        /// Centres the view on a coordinate; positions outside MapBounds are ignored. The cleared
        /// scroll flags stop the bars from overwriting the new offset.
        /// </summary>
        public override void MoveToPosition(double latitude, double longitude)
        {
            if (latitude > MapBounds.Top || latitude < MapBounds.Bottom || longitude < MapBounds.Left || longitude > MapBounds.Right)
            {
                return;
            }

            viewerX = longitude - MapBounds.Left;
            viewerY = latitude - MapBounds.Bottom;
            updateInHScrool = false;
            updateInVScrool = false;
            ApplyOffset(true);
            Refresh();
        }

        /// <summary>
        /// Maps the horizontal bar to viewerX. A cleared flag means the offset was just set in
        /// code, so the event only re-arms it. Otherwise the value is a fraction of Maximum -
        /// LargeChange: with Maximum 1100 and LargeChange 100, value 250 gives viewerX = 0.25 of
        /// the bounds width.
        /// </summary>
        private void hScrollBar_ValueChanged(object sender, EventArgs e)
        {
            if (!updateInHScrool)
            {
                updateInHScrool = true;
                return;
            }

            double value = hScrollBar.Value;
            double max = hScrollBar.Maximum - hScrollBar.LargeChange;
            viewerX = (MapBounds.Right - MapBounds.Left) * value / max;

            ApplyOffset(false);
            Refresh();            

        }

        /// <summary>
        /// Like the horizontal handler, but reversed because the bar grows downward while latitude
        /// grows upward: value 0 (bar at top) gives viewerY equal to the full bounds height, the
        /// top of the map.
        /// </summary>
        private void vScrollBar_ValueChanged(object sender, EventArgs e)
        {
            if (!updateInVScrool)
            {
                updateInVScrool = true;
                return;
            }

            double value = vScrollBar.Value;
            double max = vScrollBar.Maximum - vScrollBar.LargeChange;
            double reversValue = vScrollBar.Maximum - vScrollBar.LargeChange - value;
            viewerY = (MapBounds.Top - MapBounds.Bottom) * reversValue / max;

            ApplyOffset(false);
            Refresh();
        }

        /// <summary>
        /// Draws user points and status markers onto gr. Shown points with a loadable icon are
        /// drawn at their projected position and their rectangles kept in pointsRectList by Id; a
        /// missing or unreadable icon file skips the point silently. Markers come from
        /// veldatixList, or in emergency mode from the rescue set plus the emergency object; each
        /// stores its pixel position in RenderX/RenderY and, with a label, its label box in
        /// RectangleInfo. Sizes follow MapIconFormat (0 is the smaller set), scaled by dpiXkoef.
        /// </summary>
        private void RenderObjectsToBitmap(Graphics gr)
        {
            pointsRectList.Clear();
            float pointSize = MapSettings.MapIconFormat == 0 ? 16 : 24;

            float pointFormSize = MapSettings.MapIconFormat == 0 ? 22 : 30;
            float veldatixFormSize = MapSettings.MapIconFormat == 0 ? 28 : 36;
            var veldatixSize = pointSize + 2f;

            if (dpiXkoef != 1)
            {
                pointSize *= dpiXkoef;
                pointFormSize *= dpiXkoef;
                veldatixSize *= dpiXkoef;
                veldatixFormSize *= dpiXkoef;
            }

            var titleFont = new Font("Arial", 9, System.Drawing.FontStyle.Bold);
            var noteFont = new Font("Arial", 9, System.Drawing.FontStyle.Regular);

            var sb = new SolidBrush(Color.FromArgb(255, 255, 255, 255));
            var halo = new SolidBrush(Color.FromArgb(180, 255, 255, 255));
            new SolidBrush(Color.LightGray);

            var separator = new[] {"\r\n"};

            // draw markers
            foreach (Common.PointInfo pointInfo in MapSettings.PointsInfoCollection)
            {
                if (pointInfo.ShowOnMap)
                {
                    Image image = null;
                    if (File.Exists(pointInfo.Icon))
                    {
                        try
                        {
                            if (pointInfo.Icon.ToLower().EndsWith(".ico"))
                            {
                                Icon icon = new Icon(pointInfo.Icon);
                                image = icon.ToBitmap();
                                icon.Dispose();
                            }
                            else
                            {
                                image = Image.FromFile(pointInfo.Icon);
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (image != null)
                    {
                        // ограничиваем максимальный размер картинки
                        int expectedWidth = image.Width > 0 ? image.Width : 24;
                        // A reported size of zero falls back to 24. The longer side is then capped
                        // at 48 and the other scaled with integer division: 96x64 becomes 48x32,
                        // 30x120 becomes 12x48.
                        int spectedHeight = image.Height > 0 ? image.Height : 24;

                        if (expectedWidth >= spectedHeight)
                        {
                            if (expectedWidth > 48)
                            {
                                spectedHeight = spectedHeight*48/expectedWidth;
                                expectedWidth = 48;
                            }
                        }
                        else
                        {
                            if (spectedHeight > 48)
                            {
                                expectedWidth = expectedWidth*48/spectedHeight;
                                spectedHeight = 48;
                            }
                        }

                        var pointPosition = GlobalToScreen(new System.Windows.Point(pointInfo.Longitude, pointInfo.Latitude));
                        var markerX = pointPosition.X -  expectedWidth / 2;
                        var markerY = pointPosition.Y - spectedHeight / 2;

                        var rectangle = new Rectangle(markerX, markerY, expectedWidth, spectedHeight);

                        pointsRectList[pointInfo.Id] = rectangle;

                        //draw marker
                        gr.DrawImage(image, rectangle);
                        // The image is disposed right after drawing, so every pass reloads icon
                        // files from disk.
                        image.Dispose();
                    }
                }
            }

            // draw markers VELDATIX
            var localList = emergencyVeldatixObject != null ? rescueList.Values.ToList() : veldatixList;

            // In emergency mode localList is a fresh list from ToList, so adding the emergency
            // object leaves rescueList unchanged; otherwise it is veldatixList itself and nothing
            // is added.
            if (emergencyVeldatixObject != null) localList.Add(emergencyVeldatixObject);

            for (var i = 0; i < localList.Count; i++)
            {
                var veldatix = localList[i];
                var pointPosition = GlobalToScreen(new System.Windows.Point(veldatix.Longitude, veldatix.Latitude));

                veldatix.RenderX = pointPosition.X;
                veldatix.RenderY = pointPosition.Y;

                var imageX = pointPosition.X - pointSize / 2f;
                var imageY = pointPosition.Y - pointSize / 2f;

                float radius = MapSettings.MapIconFormat == 0 ? 2 : 4;

                if (dpiXkoef != 1)
                {
                    radius = radius * dpiXkoef;
                }

                GraphicsPath rr;
                // Layers go from largest to smallest so each covers the centre of the last: an
                // emergency gets a red gradient square of veldatixFormSize, others a translucent
                // black shadow shifted down-right; then a BaseColor square of pointFormSize, a
                // grey frame of veldatixSize, a NoteColor square of pointSize and the icon.
                if (veldatix.IsEmergencyObject)
                {
                    rr = CreateRoundRect(pointPosition.X - veldatixFormSize/2f, pointPosition.Y - veldatixFormSize/2f, veldatixFormSize, veldatixFormSize, radius);

                    var emergencyBrush = new LinearGradientBrush(new RectangleF(
                                                          pointPosition.X - veldatixFormSize/2f, pointPosition.Y - veldatixFormSize/2f, veldatixFormSize, veldatixFormSize),
                                                      Color.Black, Color.Black, 0, false);
                    var clrBlend = new ColorBlend
                    {
                        Positions = new[] {0f, 0.5f, 1f},
                        Colors =
                            new[]
                                {
                                    Color.FromArgb(255, 255, 0, 0),
                                    Color.FromArgb(255, 255, 180, 180),
                                    Color.FromArgb(255, 255, 0, 0)
                                }
                    };
                    emergencyBrush.InterpolationColors = clrBlend;
                    emergencyBrush.RotateTransform(135);

                    gr.FillPath(emergencyBrush, rr);
                    emergencyBrush.Dispose();
                }
                else
                {
                    var shiftSize = MapSettings.MapIconFormat == 0 ? 3 : 4;
                    halo.Color = Color.FromArgb(100, Color.Black);
                    rr = CreateRoundRect(pointPosition.X - pointFormSize / 2f + shiftSize, pointPosition.Y - pointFormSize / 2f + shiftSize, pointFormSize, pointFormSize, radius);
                    gr.FillPath(halo, rr);
                }

                // sb and halo are reused for every marker with new colours; sb keeps this marker's
                // NoteColor and later also fills its label background.
                sb.Color = veldatix.NoteColor;
                halo.Color = Color.FromArgb(255, veldatix.BaseColor);
                rr.Dispose();
                rr = CreateRoundRect(pointPosition.X - pointFormSize/2f, pointPosition.Y - pointFormSize/2f, pointFormSize, pointFormSize, radius);
                gr.FillPath(halo, rr);

                rr.Dispose();
                rr = CreateRoundRect(pointPosition.X - veldatixSize/2f, pointPosition.Y - veldatixSize/2f, veldatixSize, veldatixSize, radius);
                using (var brush = new SolidBrush(Color.FromArgb(255, 128, 130, 133)))
                    gr.FillPath(brush, rr);

                rr.Dispose();
                rr = CreateRoundRect(pointPosition.X - pointSize/2f, pointPosition.Y - pointSize/2f, pointSize, pointSize, radius);
                gr.FillPath(sb, rr);
                rr.Dispose();

                gr.DrawImage(veldatix.VeldatixImage, imageX, imageY, pointSize, pointSize);

                // A label needs ShowInfoLabelOnMap above zero, InfoVisible and a non-empty title;
                // mode 2 adds note lines split on CRLF under the title.
                if (MapSettings.ShowInfoLabelOnMap > 0 && veldatix.InfoVisible && veldatix.Title.Length != 0)
                {
                    var titleSize = 0;
                    if (veldatix.Title.Length != 0)
                    {
                        titleSize = TextRenderer.MeasureText(veldatix.Title, titleFont).Width;
                    }

                    var noteSize = 0;
                    var widthForm = titleSize;
                    var heightForm = 20;

                    var noteList = new string[0];
                    if (MapSettings.ShowInfoLabelOnMap == 2 && veldatix.Note.Length > 0)
                    {
                        noteList = veldatix.Note.Split(separator, StringSplitOptions.None);

                        for (int xz = 0; xz < noteList.Length; xz++)
                        {
                            var l = TextRenderer.MeasureText(veldatix.Note, noteFont).Width;
                            if (noteSize < l) noteSize = l;
                        }

                        widthForm = noteSize > titleSize ? noteSize : titleSize;

                        // Height grows 15 pixels per note line: 20 for a title alone, 18 + 15*2 =
                        // 48 with two note lines.
                        heightForm = 18 + 15 * (noteList.Length);
                    }

                    rr = CreateRoundRect(imageX - 2, imageY - heightForm - 6f, widthForm + 4, heightForm + 2, 4);
                    using (var brush = new SolidBrush(Color.FromArgb(100, Color.Black)))
                        gr.FillPath(brush, rr);
                    rr.Dispose();
                    
                    veldatix.RectangleInfo.X = (int)imageX;
                    veldatix.RectangleInfo.Y = (int)imageY - heightForm - 6;
                    veldatix.RectangleInfo.Width = widthForm + 2;
                    veldatix.RectangleInfo.Height = heightForm -1;

                    var titleY = heightForm == 20 ? 3 : 5 ; 

                    rr = CreateRoundRect(imageX - 2, imageY - heightForm - 6f, widthForm + 2, heightForm - 1, 4);
                    gr.FillPath(sb, rr);
                    gr.DrawPath(Pens.Gray, rr);
                    rr.Dispose();

                    using (var brush = new SolidBrush(Color.FromArgb(255, 0, 114, 188)))
                        gr.DrawString(veldatix.Title, titleFont, brush,
                                  imageX + widthForm/2f - titleSize/2f, imageY - heightForm - titleY);

                    // Note lines are placed bottom-up: the last sits 23 pixels above imageY and
                    // each earlier one 15 higher; empty lines keep their slot but draw nothing.
                    for (int zz = 0; zz < noteList.Length; zz++)
                    {
                        if (noteList[zz].Length == 0) continue;

                        var nSize = TextRenderer.MeasureText(noteList[zz], noteFont).Width;

                        gr.DrawString(
                            noteList[zz], noteFont, Brushes.Black, imageX + widthForm / 2f - nSize/2f, imageY - 15*(noteList.Length - zz) - 8f);
                    }
                }
            }
            titleFont.Dispose();
            noteFont.Dispose();
            sb.Dispose();
            halo.Dispose();
        }

        /// <summary>
        /// Repaints synchronously through Control.Refresh; does nothing while pictureBox is null.
        /// </summary>
        private void Refresh()
        {
            if (pictureBox != null)
            {
                pictureBox.Refresh();
            }
        }
        
        /// <summary>
        /// Builds a closed rounded rectangle from four edges and four corner arcs whose bounding
        /// squares are 2*radius wide, going clockwise from the top edge; GraphicsPath joins
        /// consecutive segments of the figure. Example: (0, 0, 22, 22, 2) puts a 4x4 arc box in
        /// each corner. The caller owns the path and disposes it, as every caller here does.
        /// </summary>
        public GraphicsPath CreateRoundRect(float x, float y, float width, float height, float radius)
        {
            float radius2 = radius * 2;

            GraphicsPath gp = new GraphicsPath();
            gp.StartFigure();
            gp.AddLine(x + radius, y, x + width - radius2, y);
            gp.AddArc(x + width - radius2, y, radius2, radius2, 270, 90);
            gp.AddLine(x + width, y + radius, x + width, y + height - radius2);
            gp.AddArc(x + width - radius2, y + height - radius2, radius2, radius2, 0, 90);
            gp.AddLine(x + width - radius2, y + height, x + radius, y + height);
            gp.AddArc(x, y + height - radius2, radius2, radius2, 90, 90);
            gp.AddLine(x, y + height - radius2, x, y + radius);
            gp.AddArc(x, y, radius2, radius2, 180, 90);
            gp.CloseFigure();
            return gp;
        }
    }
}
