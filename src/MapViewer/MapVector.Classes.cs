/*
 * Provides the helper types that MapVector uses to draw overlays and to hold map data. The cursor
 * coordinate readout and the scale bar draw into a given Graphics. The loading progress bar paints
 * onto the parent's own graphics and pumps the message loop while it works. The layer and object
 * containers have Dispose methods that clear and null their nested lists. The zone, route, track
 * and coverage wrappers pair stored data with GDI+ pens, brushes and point buffers. The readout,
 * scale bar and progress bar read the parent's size, border width and screen-to-global conversion,
 * so their positions follow the parent's current layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Common.Location;

namespace MapViewer
{
    public partial class MapVector : Map
    {
        public struct Bounds
        {
            public double Left;
            public double Right;
            public double Top;
            public double Bottom;
        }

        public partial class Coordinates
        {
            public void Draw(Graphics graphics)
            {
                if (!Visible)
                {
                    return;
                }
                // The mouse position is converted to global coordinates. Y is printed first and X
                // second, which matches ScaleGrid, where Y is passed as latitude and X as
                // longitude.
                System.Windows.Point position = mapParent.ScreenToGlobal(mapParent.MousePosition);
                // The text is anchored 220 px from the left and 40 px above the bottom border, so
                // it sits above the scale bar's row (ScaleGrid.Y is 20 px above the border).
                graphics.DrawString(mapParent.CoordToString(position.Y, true) + "   " + mapParent.CoordToString(position.X, true), font, Brushes.Black, 220, mapParent.MapHeight - mapParent.BorderWidth - 40);
            }
        }

        /// <summary>
        /// Draws a horizontal scale bar of Num segments, each Len pixels long, and labels it with
        /// the ground distance that one segment covers at the centre of the map.
        /// </summary>
        public class ScaleGrid
        {
            /// <summary>
            /// Baseline row of the bar. Init sets it from the parent's height, so it does not
            /// follow later resizes unless Init runs again.
            /// </summary>
            public int Y;

            public int X = 80;

            public int Len = 50;

            /// <summary>
            /// Radius in metres used by GetLenY: one degree of latitude gives 2 * PI * 6378100 /
            /// 360, which is about 111318 m.
            /// </summary>
            private const double EARTH_R = 6.3781e+06;

            private const double K = 111318.84502145034;

            private readonly MapVector mapParent;

            public int Num = 5;

            /// <summary>
            /// Ground length of one Len segment in kilometres, cached by the last Draw.
            /// </summary>
            public double CurScaleLen;

            public bool Visible = true;

            private SolidBrush brush;

            private Pen pen;

            private Font font;

            /// <summary>
            /// Each GDI+ object is checked before it is disposed and then nulled, so calling
            /// Dispose twice does nothing the second time.
            /// </summary>
            public void Dispose()
            {

                if (brush != null)
                {
                    brush.Dispose();
                    brush = null;
                }
                if (pen != null)
                {
                    pen.Dispose();
                    pen = null;
                }
                if (font != null)
                {
                    font.Dispose();
                    font = null;
                }
            }

            public ScaleGrid(MapVector parent)
            {
                mapParent = parent;
                Init();
            }

            /// <summary>
            /// Returns an east-west distance in metres: the longitude difference in degrees times
            /// K, scaled by the cosine of the latitude after it is converted to radians. For
            /// example, at latitude 60 the cosine is 0.5, so a 1-degree difference gives about
            /// 55659 m. The result is negative when angleX is west of longitude.
            /// </summary>
            public double GetLenX(double angleX, double latitude, double longitude)
            {
                return K * (angleX - longitude) * Math.Cos(2d * Math.PI * latitude / 360d);
            }

            /// <summary>
            /// Returns a north-south arc length in metres for a latitude difference in degrees. For
            /// example, a 1-degree difference gives about 111318 m.
            /// </summary>
            public double GetLenY(double angleY, double latitude)
            {
                return (angleY - latitude) * 2d * Math.PI * EARTH_R / 360d;
            }

            /// <summary>
            /// Computes the bar's row and creates the pen, brush and font used by Draw. The
            /// constructor calls it once.
            /// </summary>
            public void Init()
            {
                Y = mapParent.MapHeight - mapParent.BorderWidth - 20;
                brush = new SolidBrush(Color.Black);
                pen = new Pen(brush, 2);
                font = new Font("Arial", 8f, FontStyle.Bold);
            }

            /// <summary>
            /// Measures in kilometres the horizontal span of Len pixels to the right of the screen
            /// centre. The centre's latitude is used for the cosine correction, so the value
            /// changes as the view pans north or south.
            /// </summary>
            public double GetCurScaleLenX()
            {
                int x = mapParent.MapWidth / 2;
                int y = mapParent.MapHeight / 2;
                System.Windows.Point global = mapParent.ScreenToGlobal(new Point(x, y));
                System.Windows.Point middleRight = mapParent.ScreenToGlobal(new Point(x + Len, y));
                return GetLenX(middleRight.X, global.Y, global.X) / 1000;
            }

            /// <summary>
            /// This is the vertical counterpart. It moves Len pixels up from the centre, and
            /// because screen Y grows downward, that point is normally north of the centre.
            /// </summary>
            public double GetCurScaleLenY()
            {
                int x = mapParent.MapWidth / 2;
                int y = mapParent.MapHeight / 2;
                System.Windows.Point global = mapParent.ScreenToGlobal(new Point(x, y));
                System.Windows.Point middleUp = mapParent.ScreenToGlobal(new Point(x, y - Len));
                return GetLenY(middleUp.Y, global.Y) / 1000;
            }

            public void Draw(Graphics graphics)
            {
                if (!Visible)
                {
                    return;
                }
                // The label uses the horizontal measure. It describes one segment, not the whole
                // bar of Num * Len pixels.
                CurScaleLen = GetCurScaleLenX();
                // Values below 1 km are shown in whole metres, and other values in kilometres with
                // two decimals. For example, 0.3456 becomes "346 м." and 2.3456 becomes "2.35
                // км.".
                string str = (CurScaleLen < 1) ? (Math.Round(CurScaleLen * 1000, 0) + " м.") : (Math.Round(CurScaleLen, 2) + " км.");

                // With the defaults this draws a 250 px baseline from x = 80 to x = 330, and the
                // loop below adds Num + 1 = 6 ticks that rise 4 px above it.
                graphics.DrawLine(pen, X, Y, X + Num * Len, Y);
                graphics.DrawString((str), font, brush, new PointF(X + 5, Y - 20));
                for (int i = 0; i <= Num; i++)
                {
                    graphics.DrawLine(pen, X + Len * i, Y, X + Len * i, Y - 4);
                }
            }
        }

        private class City
        {
            public string Name = "";
        }

        private class Region
        {
            public List<MapVector.City> Cities;
            public string Name = "";
        }

        private class Country
        {
            public List<MapVector.Region> Regions;
            public string Name = "";
        }

        /// <summary>
        /// Holds the map objects and index lists of one layer. Dispose releases the nested lists so
        /// that large point sets can be collected.
        /// </summary>
        private class MapLayer
        {
            public List<MapVector.MapObject> MapObjects;

            public int Zoom;

            public double Degree;

            public List<int>[] ListIndexes;

            public List<int>[][][] Regions;

            public List<int>[][][] Polygons;

            /// <summary>
            /// Each object is disposed before its slot is nulled. Each inner list in ListIndexes,
            /// Polygons and Regions must be non-null, because Clear is called on it without a
            /// check.
            /// </summary>
            public void Dispose()
            {
                if (MapObjects != null)
                {
                    for (int i = 0; i < MapObjects.Count; i++)
                    {
                        MapObjects[i].Dispose();
                        MapObjects[i] = null;
                    }
                    MapObjects.Clear();
                }

                if (ListIndexes != null)
                {
                    for (int k = 0; k < ListIndexes.Length; k++)
                    {
                        ListIndexes[k].Clear();
                        ListIndexes[k] = null;
                    }
                }
                if (Polygons != null)
                {
                    for (int k = 0; k < Polygons.Length; k++)
                    {
                        for (int j = 0; j < Polygons[k].Length; j++)
                        {
                            for (int i = 0; i < Polygons[k][j].Length; i++)
                            {
                                Polygons[k][j][i].Clear();
                                Polygons[k][j][i] = null;
                            }
                            Polygons[k][j] = null;
                        }
                        Polygons[k] = null;
                    }
                }
                if (Regions != null)
                {
                    for (int k = 0; k < Regions.Length; k++)
                    {
                        for (int j = 0; j < Regions[k].Length; j++)
                        {
                            for (int i = 0; i < Regions[k][j].Length; i++)
                            {
                                Regions[k][j][i].Clear();
                                Regions[k][j][i] = null;
                            }
                            Regions[k][j] = null;
                        }
                        Regions[k] = null;
                    }
                }

                ListIndexes = null;
                Regions = null;
                Polygons = null;
                MapObjects = null;
            }
        }

        /// <summary>
        /// Holds one map object: its global point collections plus parallel screen arrays indexed
        /// the same way as ArrayCollection.
        /// </summary>
        private class MapObject
        {
            public List<MapVector.PointCollection> ArrayCollection;

            public string Name;

            /// <summary>
            /// Defaults to -1 until a value is assigned.
            /// </summary>
            public int EndLevel = -1;

            public int Type;

            public int CurSize;

            public double Size;

            public int PrimitiveType;

            public Point[][] CurZoomPoints;

            public Point[][] ScreenPoints;

            public int SegmentForLabel;

            public Point IntCenterPos;

            public Point CurCenterPos;

            public Point ScreenCenterPos;

            public MapObject()
            {
                ArrayCollection = new List<PointCollection>();
                Name = "";
                CurCenterPos = new Point(0, 0);
            }

            /// <summary>
            /// Walks ArrayCollection by index and nulls the matching entries of CurZoomPoints and
            /// ScreenPoints. Both arrays must therefore exist and have at least as many entries as
            /// ArrayCollection.
            /// </summary>
            public void Dispose()
            {
                if (ArrayCollection != null)
                {
                    for (int k = 0; k < ArrayCollection.Count; k++)
                    {
                        ArrayCollection[k].GlobalPoints.Clear();
                        ArrayCollection[k].GlobalPoints = null;

                        CurZoomPoints[k] = null;
                        ScreenPoints[k] = null;
                    }
                    ArrayCollection.Clear();
                    ArrayCollection = null;
                }

                CurZoomPoints = null;
                ScreenPoints = null;

                Name = null;
            }
        }

        /// <summary>
        /// Draws a 400 px loading bar near the bottom of the parent, filling it in PbNum steps
        /// across Total items.
        /// </summary>
        public class ProgressBarLoad
        {
            private readonly MapVector mapParent;

            /// <summary>
            /// A new segment is painted each time index is a multiple of Total / PbNum.
            /// </summary>
            public int Divider;

            /// <summary>
            /// The parent is refreshed about 20 times over the whole load, on multiples of Total /
            /// 20.
            /// </summary>
            public int Divider1;

            public int PbNum;

            private readonly StringFormat sf;

            private readonly int Total;

            private readonly SolidBrush brush;

            private readonly string Caption = "";

            private bool firstDraw = true;

            public ProgressBarLoad(MapVector mapParent, string caption, int pbNum, int total)
            {
                PbNum = pbNum;
                this.mapParent = mapParent;
                Caption = caption;
                Total = total;

                // Integer division means that when Total is smaller than PbNum, Divider is 0 and
                // Draw paints nothing and never refreshes.
                Divider = Total / PbNum;
                Divider1 = Total / 20;

                sf = new StringFormat { Alignment = StringAlignment.Center };
                brush = new SolidBrush(Color.Red);
            }

            /// <summary>
            /// Call with increasing item indexes. For example, with Total 1000 and PbNum 100, a
            /// segment is drawn every 10 items and the screen refreshes every 50.
            /// </summary>
            public void Draw(int index)
            {
                if (Divider != 0)
                {
                    if (index % Divider == 0)
                    {
                        int pX = mapParent.MapWidth / 2 - 200; // 200 - полов. ширина pb у.е.
                        int pY = mapParent.MapHeight - mapParent.BorderWidth - 50;

                        // Each segment is one pixel wider than the even share of 400 px, so
                        // neighbouring segments overlap instead of leaving gaps. For example, with
                        // PbNum 100 the width is 5.
                        int w = 400 / PbNum + 1; // 400 - ширина pb у.е.

                        int x = mapParent.MapWidth / 2;
                        int y = pY - 10 - 20;


                        // The caption and the frame are drawn only once. Later calls add only fill
                        // segments.
                        if (firstDraw)
                        {
                            using (var font = new Font("Times new roman", 14, FontStyle.Italic))
                                mapParent.graphics.DrawString(D.W("Loading") + " \"" + Path.GetFileNameWithoutExtension(Caption) + "\"...", font,
                                    Brushes.Black, x + 1, y + 1, sf);

                            // The frame is 404 x 14 and sits 2 px outside the 400 x 11 fill area.
                            mapParent.graphics.DrawRectangle(Pens.Black, pX - 2, pY - 2, 404, 14);
                        }

                        // The colour fades from (0,127,127) at index 0 to (255,0,0) at Total. For
                        // example, at index 500 of 1000, colorInt is 128 and green and blue are
                        // 63.
                        int colorInt = Convert.ToInt32(255.0 * index / Total);
                        brush.Color = Color.FromArgb(255, colorInt, 127 - (colorInt / 2), 127 - (colorInt / 2));
                        // The segment ends at the current fraction of 400 px. For example, index
                        // 500 of 1000 with w 5 fills x from pX + 196 to pX + 201. At index 0 the
                        // segment starts w - 1 px left of the bar.
                        mapParent.graphics.FillRectangle(brush, pX + (Convert.ToInt32((400.0 * index) / Total)) - w + 1, pY, w, 11);
                        firstDraw = false;
                    }
                    if (Divider1 != 0 && index % Divider1 == 0)
                    {
                        mapParent.Refresh();
                        // Pumps pending window messages so that the refreshed bar is shown while
                        // the load continues on the calling thread.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
            }
        }

        public class AbonentPath
        {
            public List<Common.Location.LocationDataInfo> LocationPoints;

            public Point[] ZoomPoints;
            public Point[] Points;

            public System.Windows.Media.Color Color;
            public System.Drawing.Pen Pen;

            public int Thickness;
            public string RadioAbonentName;
            public string Description;
            public int AbonentId;

            public AbonentPath(List<Common.Location.LocationDataInfo> locationPoints, int thickness, System.Windows.Media.Color color, string radioAbonentName, string description, int abonentId)
            {
                LocationPoints = locationPoints;

                Thickness = thickness;
                Color = color;
                // The WPF colour's alpha is dropped, so the path pen is always opaque. Round caps
                // and joins smooth the corners of thick polylines.
                Pen = new Pen(System.Drawing.Color.FromArgb(color.R, color.G, color.B), thickness);
                Pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                Pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                Pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                RadioAbonentName = radioAbonentName;
                Description = description;
                AbonentId = abonentId;
            }
        }

        public class MapVectorCoverageInfo
        {
            public System.Drawing.Bitmap Bitmap { get; set; }
            public System.Drawing.RectangleF Rectangle { get; set; }
            public System.Drawing.Rectangle ZoomRectangle { get; set; }
            public System.Drawing.Rectangle DrawRectangle { get; set; }

            public MapVectorCoverageInfo(System.Drawing.Bitmap bitmap, System.Drawing.RectangleF rectangle)
            {
                Bitmap = bitmap;
                Rectangle = rectangle;
                // The zoom and draw rectangles start empty and are filled in by the calling code.
                ZoomRectangle = new System.Drawing.Rectangle();
                DrawRectangle = new System.Drawing.Rectangle();
            }
        }

        public class MapVectorZoneInfo
        {
            public MapZoneInfo MapZoneInfo { get; private set; }

            public System.Drawing.SolidBrush Brush;

            public Point[] ZoomPoints;

            public Point[] Points;

            public MapVectorZoneInfo(MapZoneInfo mapZoneInfo)
            {
                MapZoneInfo = mapZoneInfo;

                // Expects a colour string like "#AARRGGBB". Substring(3) keeps the RRGGBB part,
                // and the alpha is replaced with 0x60. For example, "#FF336699" becomes
                // 0x60336699, a fill with alpha 96. Shorter strings throw, and non-hex text fails
                // to parse.
                int BrushColor = int.Parse("60" + mapZoneInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);

                Brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(BrushColor));

                // Both buffers are sized from the zone's point count and start zeroed.
                ZoomPoints = new Point[MapZoneInfo.Points.Count];
                Points = new Point[MapZoneInfo.Points.Count];
            }

            public void SetColor(string color)
            {
                MapZoneInfo.SetColor(color);
                int BrushColor = int.Parse("60" + MapZoneInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);
                // The old brush is disposed before it is replaced, so the GDI+ handle is freed.
                Brush.Dispose();
                Brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(BrushColor));
            }

            /// <summary>
            /// Builds a new MapZoneInfo with copies of every point, then copies the screen Points.
            /// The copy's ZoomPoints stay zeroed.
            /// </summary>
            public MapVectorZoneInfo Copy()
            {
                MapZoneInfo mapZone = new MapZoneInfo(MapZoneInfo.ZoneId, MapZoneInfo.Caption, MapZoneInfo.Color, MapZoneInfo.IsShow, "");
                for (int i = 0; i < this.MapZoneInfo.Points.Count; i++)
                {
                    mapZone.Points.Add(new System.Windows.Point(this.MapZoneInfo.Points[i].X, this.MapZoneInfo.Points[i].Y));
                }

                MapVectorZoneInfo mapVectorZone = new MapVectorZoneInfo(mapZone);
                for (int i = 0; i < this.Points.Length; i++)
                {
                    mapVectorZone.Points[i] =  this.Points[i];
                }

                return mapVectorZone;
            }
        }

        public class MapVectorRouteInfo
        {
            public MapRouteInfo MapRouteInfo { get; private set; }

            public System.Drawing.Pen Pen;

            public Point[] ZoomPoints;

            public Point[] Points;

            public MapVectorRouteInfo(MapRouteInfo mapRouteInfo)
            {
                MapRouteInfo = mapRouteInfo;

                // This uses the same "#AARRGGBB" rule as zones, but forces alpha to 0xAA (170).
                // The 8-digit hex value parses as a negative int, which FromArgb reads as ARGB
                // bits.
                int brushColor = int.Parse("AA" + mapRouteInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);
                Pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(brushColor), 8);
                Pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                Pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                Pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                ZoomPoints = new Point[MapRouteInfo.Points.Count];
                Points = new Point[MapRouteInfo.Points.Count];
            }

            public void SetColor(string color)
            {
                MapRouteInfo.SetColor(color);
                int brushColor = int.Parse("AA" + MapRouteInfo.Color.Substring(3), System.Globalization.NumberStyles.HexNumber);
                // The existing pen is recoloured in place, so the width, caps and join set in the
                // constructor are kept.
                Pen.Color = System.Drawing.Color.FromArgb(brushColor);
            }

            /// <summary>
            /// Copies the route's points, keeping each one's name and key-point flag, and copies
            /// the screen Points. The copy's ZoomPoints stay zeroed.
            /// </summary>
            public MapVectorRouteInfo Copy()
            {
                MapRouteInfo mapRoute = new MapRouteInfo(MapRouteInfo.RouteId, MapRouteInfo.Name, MapRouteInfo.Color, MapRouteInfo.Radius, MapRouteInfo.IsShow, "");
                
                for (int i = 0; i < this.MapRouteInfo.Points.Count; i++)
                {
                    mapRoute.Points.Add(new RoutePoint(this.MapRouteInfo.Points[i].Latitude, this.MapRouteInfo.Points[i].Longitude, this.MapRouteInfo.Points[i].Name, this.MapRouteInfo.Points[i].IsKeyPoint));
                }

                MapVectorRouteInfo mapVectorRoute = new MapVectorRouteInfo(mapRoute);
                for (int i = 0; i < this.Points.Length; i++)
                {
                    mapVectorRoute.Points[i] = this.Points[i];
                }

                return mapVectorRoute;
            }
        }        
    }
}
