/*
 * Draws the vector map onto a GDI+ Graphics in two modes chosen by RenderMap's renderType. One is
 * the visible picture. The other, renderType 1, is a hit-test picture: each polygon, line and
 * point is painted in a colour that encodes its object index, for the mouse handling named in the
 * comments below. RenderMap walks the visible regions of the current level and draws polygons by
 * slot order, then zones, coverage, routes, lines, points and labels, and last the grid, level
 * caption, abonent paths and scaleGrid. A renderNumber counter is compared with and written into
 * each object part, so an object listed in several regions is drawn once per pass; the counter
 * goes up once per drawn frame. The other Render* methods draw the zone, route or point being
 * edited or created, from screen points prepared elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MapViewer
{
    public partial class MapVector : Map
    {
        /// <summary>
        /// Number of per-region polygon lists, one per draw-order slot. Every polygon pass walks
        /// slots 0 to 255 in order, so lower slots are painted first and end up beneath higher
        /// ones.
        /// </summary>
        public const int MaxPolygonTypes = 256;

        /// <summary>
        /// Returning true for every key makes the control receive arrows, Tab and other navigation
        /// keys as ordinary key input, instead of letting the form use them to move focus.
        /// </summary>
        private class MyControl : System.Windows.Forms.Control
        {
            protected override bool IsInputKey(System.Windows.Forms.Keys keyData)
            {
                return true;
            }
        }

        /// <summary>
        /// Pairs a list of points in global map coordinates with an integer RenderNumber. The list
        /// is created empty, so callers can add points straight away.
        /// </summary>
        public class PointCollection
        {
            public int RenderNumber;
            public List<System.Windows.Point> GlobalPoints;

            public PointCollection()
            {
                GlobalPoints = new List<System.Windows.Point>();
            }
        }

        /// <summary>
        /// Caption that shows the current map level near the lower left of the map. It owns its
        /// font, so Dispose must be called when the viewer is thrown away.
        /// </summary>
        public class LevelViewer
        {
            private readonly MapVector mapParent;
            private readonly Font fontCurLevel;

            public void Dispose()
            {
                fontCurLevel.Dispose();
            }

            public bool Visible = true;

            public LevelViewer(MapVector parent)
            {
                mapParent = parent;
                fontCurLevel = new Font("Arial", 8, FontStyle.Bold);
            }

            /// <summary>
            /// The text sits at a fixed x of 150 px and 40 px above the inner bottom border, so it
            /// follows the control's height but not its width. CurMapLevel is read at draw time, so
            /// the caption shows the level chosen by the latest RenderMap call.
            /// </summary>
            public void Draw(Graphics graphics)
            {
                if (!Visible)
                {
                    return;
                }
                graphics.DrawString(D.W("Level") + @": " + mapParent.CurMapLevel, fontCurLevel, Brushes.Black, new PointF(150f, mapParent.MapHeight - mapParent.BorderWidth - 40f));
            }
        }

        /// <summary>
        /// Coordinate grid: light cyan lines across the whole control, with coordinate text at
        /// their ends. Dispose releases the pen, brush and font it owns.
        /// </summary>
        public class MapGrid
        {
            private readonly MapVector mapParent;
            private readonly Pen pen;
            private readonly SolidBrush brush;
            private readonly Font font;
            public void Dispose()
            {
                pen.Dispose();
                brush.Dispose();
                font.Dispose();
            }

            public bool Visible = true;

            public MapGrid(MapVector parent)
            {
                mapParent = parent;
                pen = new Pen(Color.LightCyan);
                brush = new SolidBrush(Color.Black);
                font = new Font("Courier New", 8);
            }

            public void Draw(Graphics graphics)
            {
                if (!Visible)
                {
                    return;
                }
                // Lines start at the bounds rounded to one decimal place and step until they pass
                // the rounded far edge. They are not aligned to multiples of the chosen step, and
                // rounding may put the first or last line slightly outside the bounds.
                var bottom = Math.Round(mapParent.MapBounds.Bottom, 1);
                var top = Math.Round(mapParent.MapBounds.Top, 1);
                var left = Math.Round(mapParent.MapBounds.Left, 1);
                var right = Math.Round(mapParent.MapBounds.Right, 1);
                double curValueY = bottom;
                double curValueX = left;
                // Both steps start at one six-hundredth of a unit and grow fivefold, at most 20
                // times, until one step spans enough screen pixels. Example: if 1/600 spans 15 px
                // across, the next try of 1/120 spans 75 px, which passes the 60 px test and
                // stops.
                double stepX = 1.0 / 600;
                double stepY = 1.0 / 600;
                for (var i = 0; i < 20; i++)
                {
                    var p1 = mapParent.GlobalToScreen(new System.Windows.Point(mapParent.MapBounds.Left + stepX, mapParent.MapBounds.Top));
                    var p2 = mapParent.GlobalToScreen(new System.Windows.Point(mapParent.MapBounds.Left, mapParent.MapBounds.Top));
                    // The gap is measured at the top-left corner. Horizontal spacing must reach 60
                    // px so the label text fits between lines.
                    if (p1.X - p2.X >= 60)
                    {
                        break;
                    }
                    stepX *= 5;
                }
                for (var i = 0; i < 20; i++)
                {
                    var p1 = mapParent.GlobalToScreen(new System.Windows.Point(mapParent.MapBounds.Right, mapParent.MapBounds.Bottom + stepY));
                    var p2 = mapParent.GlobalToScreen(new System.Windows.Point(mapParent.MapBounds.Right, mapParent.MapBounds.Bottom));
                    // Screen Y grows downward while global Y grows upward, so the difference is
                    // negated. Vertical spacing needs only 40 px.
                    if (-(p1.Y - p2.Y) >= 40)
                    {
                        break;
                    }
                    stepY *= 5;
                }
                var isSecondsX = false;
                var isSecondsY = false;
                // The flag names are crossed: the X step sets isSecondsY, and the vertical-line
                // loop passes that flag for its labels, so each axis's labels follow that axis's
                // own step. A step below one sixtieth selects the second form of CoordToString.
                if (stepX < 1.0 / 60)
                {
                    isSecondsY = true;
                }
                if (stepY < 1.0 / 60)
                {
                    isSecondsX = true;
                }
                // Each vertical line spans the full control height at the screen X of the current
                // value. Its label sits 2 px to the right of the line at the top edge.
                while (curValueX <= right)
                {
                    var coordGlobal = curValueX;
                    var coordScreen = mapParent.GlobalToScreen(new System.Windows.Point(coordGlobal, mapParent.MapBounds.Bottom));
                    var x = coordScreen.X;
                    graphics.DrawLine(pen, x, 0, x, mapParent.MapHeight);                //Вертикальная черта
                    var strCurCoord = mapParent.CoordToString(coordGlobal, isSecondsY);
                    graphics.DrawString(strCurCoord, font, brush, new PointF(x + 2, 2));                 //Текст координаты
                    curValueX += stepX;
                }
                // Horizontal lines span the full width. The label is drawn 12 px above the line at
                // the left edge.
                while (curValueY <= top)
                {
                    var coordGlobal = curValueY;
                    var coordScreen = mapParent.GlobalToScreen(new System.Windows.Point(mapParent.MapBounds.Left, coordGlobal));
                    var y = coordScreen.Y;
                    graphics.DrawLine(pen, 0, y, mapParent.MapWidth, y);                //Горизонтальная черта
                    var strCurCoord = mapParent.CoordToString(coordGlobal, isSecondsX);
                    graphics.DrawString(strCurCoord, font, brush, new PointF(2, y - 12));                   //Текст координаты
                    curValueY += stepY;
                }
            }
        }

        public partial class Coordinates
        {
            public int X = 80;
            public int Y;
            public bool Visible = true; //Выводить координаты или нет
            private readonly MapVector mapParent;
            private readonly Font font;
            public void Dispose()
            {
                font.Dispose();
            }

            /// <summary>
            /// Keeps the parent map and creates the bold 8-point Arial font that this instance owns
            /// until Dispose.
            /// </summary>
            public Coordinates(MapVector parent)
            {
                mapParent = parent;
                font = new Font("Arial", 8, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Draws one full frame. renderType 1 is the hit-test image: no smoothing, a white
        /// background, index colours, and no zones, routes, paths or labels. 0 is the full picture;
        /// 10 is the picture with lines but without points and labels. Any other value draws
        /// polygons, zones, routes and paths but no lines, points or labels. The grid, level
        /// caption, RenderObjectsToBitmap and scaleGrid run in every mode.
        /// </summary>
        private void RenderMap(Graphics gr, int renderType)
        {
            ClearTextCounters();
            // The start tick is taken before the ready check. When not ready, the method returns
            // with nothing drawn, and both renderNumber and renderTime stay unchanged.
            int start = Environment.TickCount;
            if (!ready)
            {
                return;
            }
            scaleGrid.GetCurScaleLenX();
            gr.SmoothingMode = SmoothingMode;
            // Hit-test mode turns smoothing off so edge pixels are not blended into colours that
            // would decode to a different object index.
            if (renderType == 1)
            {
                gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            }
            //Рисует цветом фона
            var pen = new Pen(Color.Aqua);
            // The background fill uses the picture's tint normally and pure white under the
            // encoded colours in hit-test mode.
            var brush = new SolidBrush(Color.FromArgb(243, 255, 223));
            if (renderType == 1)
            {
                brush.Color = Color.FromArgb(255, 255, 255);
            }
            gr.FillRectangle(brush: brush, x: 0, y: 0, width: MapWidth, height: MapHeight);
            // Labels are centred horizontally with their bottom on the anchor point, so point and
            // polygon names sit just above their position.
            StringFormat strFormat = new StringFormat
                                                         {
                                                             Alignment = StringAlignment.Center,
                                                             LineAlignment = StringAlignment.Far
                                                         };
    		// Half the visible width in global units, divided by zoom, picks the level of detail.
    		// The chosen layer and its object array are stored in fields that every pass below
    		// reads.
    		var marginX = (MapBounds.Right - MapBounds.Left) / zoom / 2;
    		CurMapLevel = GetCurLevel(marginX);
            // Visible regions are (X, Y) grid cells of the level. Every pass below loops over
            // these cells and looks up object indices stored per cell.
            List<Point> visibleRegions = GetVisibleRegions(CurMapLevel);
            CurMapLayer = mapLayers[CurMapLevel];
            CurMapLayerObjects = CurMapLayer.MapObjects;

            // Screen corners of the map bounds. The rectangle between them clips zones, coverage,
            // routes and abonent paths.
            Point pointGlobalLeftTop = GlobalToScreen(new System.Windows.Point(MapBounds.Left, MapBounds.Top));
            Point pointGlobalRightBottom = GlobalToScreen(new System.Windows.Point(MapBounds.Right, MapBounds.Bottom));

            if (renderType == 1)
            {
                // Hit-test polygon pass. Each object index n becomes an opaque RGB colour: red = n
                // / 65536 % 256, green = n / 256 % 256, blue = n % 256. Example: n = 70000 gives
                // (1, 17, 112), and 1*65536 + 17*256 + 112 = 70000, so a pixel read back yields
                // the index. Indices from 2^24 up wrap around and share colours with lower ones.
                for (int rendertype = 0; rendertype < MaxPolygonTypes; rendertype++)
                {
                    for (int i = 0; i < visibleRegions.Count; ++i)
                    {
                        // Polygons[x][y] holds one index list per draw-order slot for that cell.
                        // Each entry indexes CurMapLayerObjects.
                        CurRegionVisiblePolygons = CurMapLayer.Polygons[visibleRegions[i].X][visibleRegions[i].Y];
                        int CurRegionVisiblePolygonsCount = CurRegionVisiblePolygons[rendertype].Count;
                        for (int j = 0; j < CurRegionVisiblePolygonsCount; ++j)
                        {
                            int n = CurRegionVisiblePolygons[rendertype][j];
                            for (int objectattr = 0; objectattr < CurMapLayerObjects[n].ArrayCollection.Count; ++objectattr)
                            {
                                // Parts with fewer than two screen points are skipped here, unlike
                                // in the visible pass. Writing the stamp marks the part as
                                // handled, so a copy listed in another visible region is not
                                // painted again in this frame.
                                if (CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber != renderNumber && CurMapLayerObjects[n].ScreenPoints[objectattr].Length > 1)
                                {
                                    //Рисуем невидимые полигоны
                                    int type = CurMapLayerObjects[n].Type;
                                    brush.Color = Color.FromArgb(255, n / (256 * 256) % 256, n / 256 % 256, n % 256);
                                    // A type whose Exist flag is not 1 is not filled, but its part
                                    // is still stamped as handled.
                                    if (Types.PolygonsTypes[type].Exist == 1)
                                    {
                                        gr.FillPolygon(brush, CurMapLayerObjects[n].ScreenPoints[objectattr]);
                                    }
                                    CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber = renderNumber;
                                }
                            }
                        }
                    }
                }
            }

            if (renderType != 1)
            {
                // Visible polygon pass. Because the outer loop runs over slots, every slot-0
                // polygon of every region is painted before any slot-1 polygon, so higher slots
                // cover lower ones across region borders.
                for (int rendertype = 0; rendertype < MaxPolygonTypes; rendertype++)
                {
                    for (int i = 0; i < visibleRegions.Count; ++i)
                    {
                        CurRegionVisiblePolygons = CurMapLayer.Polygons[visibleRegions[i].X][visibleRegions[i].Y];
                        for (int j = 0; j < CurRegionVisiblePolygons[rendertype].Count; ++j)
                        {
                            int n = CurRegionVisiblePolygons[rendertype][j];
                            for (int objectattr = 0; objectattr < CurMapLayerObjects[n].ArrayCollection.Count; ++objectattr)
                            {
                                // A part whose stamp already equals renderNumber was drawn earlier
                                // in this frame from another region.
                                if (CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber != renderNumber)
                                {
                                    int type = CurMapLayerObjects[n].Type;
                                    if (Types.PolygonsTypes[type].Exist == 1)
                                    {
                                        gr.FillPolygon(Types.PolygonsTypes[type].Brush, CurMapLayerObjects[n].ScreenPoints[objectattr]);
                                    }
                                    CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber = renderNumber;
                                }
                            }
                        }
                    }
                }
            }
            //Отрисовка рамок зон и маршрутов
            if (renderType != 1)
            {
                // Zones, coverage and routes are clipped to the on-screen map bounds so they do
                // not spill into the border area. ResetClip at the end lifts the clip for the
                // passes that follow.
                gr.SetClip(new Rectangle(pointGlobalLeftTop.X, pointGlobalLeftTop.Y, pointGlobalRightBottom.X - pointGlobalLeftTop.X, pointGlobalRightBottom.Y - pointGlobalLeftTop.Y));
                //Отрисовка зон
                foreach (MapVectorZoneInfo mapZoneInfo in mapZoneCollection)
                {
                    // Hidden zones are skipped. So is the zone being edited, because
                    // RenderEditMapZone draws it separately with its handles.
                    if (mapZoneInfo.MapZoneInfo.IsShow)
                    {
                        if (editMapZoneInfo == null || mapZoneInfo.MapZoneInfo.ZoneId != editMapZoneInfo.MapZoneInfo.ZoneId)
                        {
                            gr.FillPolygon(mapZoneInfo.Brush, mapZoneInfo.Points);
                        }
                    }
                }
                //Отрисовка Covreage
                if (mapCoverage != null)
                {
                    // A half-pixel offset lines pixel centres up with the scaled coverage bitmap
                    // instead of shifting it by half a pixel. The setting stays on the Graphics
                    // for the rest of the call.
                    gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    var coverageScreenRect = mapCoverage.DrawRectangle;
                    gr.DrawImage(mapCoverage.Bitmap, coverageScreenRect);
                }
                //Отрисовка маршрутов
                var keypoint = new Point[4];
                // The route being edited is skipped here and drawn by RenderEditMapRoute. Each
                // visible route is one open path of straight segments: every point type is Line,
                // and no closing flag is set.
                foreach (MapVectorRouteInfo mapRouteInfo in mapRouteCollection)
                {
                    if (mapRouteInfo.MapRouteInfo.IsShow)
                    {
                        if (editMapRouteInfo == null || mapRouteInfo.MapRouteInfo.RouteId != editMapRouteInfo.MapRouteInfo.RouteId)
                        {
                            var typesPoints = new byte[mapRouteInfo.Points.Length];
                            for (var j = 0; j < typesPoints.Length; j++)
                            {
                                typesPoints[j] = (byte)System.Drawing.Drawing2D.PathPointType.Line;
                            }
                            var p = new System.Drawing.Drawing2D.GraphicsPath(mapRouteInfo.Points, typesPoints);
                            gr.DrawPath(mapRouteInfo.Pen, p);
                            p.Dispose();
                            //Рисование точек
                            for (var j = 0; j < mapRouteInfo.Points.Length; j++)
                            {
                                // Key points get a white square of side 2 * cornRadius centred on
                                // them. The flag is read from MapRouteInfo.Points at the same
                                // index as the screen point, so both arrays must be in the same
                                // order and the flag array must be at least as long.
                                if (mapRouteInfo.MapRouteInfo.Points[j].IsKeyPoint)
                                {
                                    keypoint[0] = new Point(mapRouteInfo.Points[j].X - cornRadius, mapRouteInfo.Points[j].Y - cornRadius);
                                    keypoint[1] = new Point(mapRouteInfo.Points[j].X + cornRadius, mapRouteInfo.Points[j].Y - cornRadius);
                                    keypoint[2] = new Point(mapRouteInfo.Points[j].X + cornRadius, mapRouteInfo.Points[j].Y + cornRadius);
                                    keypoint[3] = new Point(mapRouteInfo.Points[j].X - cornRadius, mapRouteInfo.Points[j].Y + cornRadius);
                                    gr.FillPolygon(Brushes.White, keypoint);
                                    gr.DrawPolygon(Pens.Black, keypoint);
                                }
                            }
                        }
                    }
                }
                gr.ResetClip();
            }

            //Рисуем невидимые линии
            if (renderType == 1)
            {
                // Hit-test line pass. Slot 1 of each region holds line object indices. Lines are
                // drawn 4 px wide in their encoded colour, so a thin line still covers pixels that
                // can be read back.
                for (int i = 0; i < visibleRegions.Count; ++i)
                {
                    CurMapLayerLines = mapLayers[CurMapLevel].Regions[visibleRegions[i].X][visibleRegions[i].Y][1];
                    for (int j = 0; j < CurMapLayerLines.Count; ++j)
                    {
                        int n = CurMapLayerLines[j];
                        for (int objectattr = 0; objectattr < CurMapLayerObjects[n].ArrayCollection.Count; ++objectattr)
                        {
                            if (CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber != renderNumber)
                            {
                                pen.Color = Color.FromArgb(255, n / (256 * 256) % 256, n / 256 % 256, n % 256);
                                pen.Width = 4;
                                gr.DrawLines(pen, CurMapLayerObjects[n].ScreenPoints[objectattr]);
                                CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber = renderNumber;
                            }
                        }
                    }
                }
            }

            //Отрисовка дорожек
            if (renderType == 0 || renderType == 10)
            {
                // Visible line pass, run for renderType 0 and 10. A line whose type index lies
                // beyond LinesTypes is neither drawn nor stamped, so it is looked at again for
                // every region that lists it.
                for (int i = 0; i < visibleRegions.Count; ++i)
                {
                    CurMapLayerLines = mapLayers[CurMapLevel].Regions[visibleRegions[i].X][visibleRegions[i].Y][1];
                    for (int j = 0; j < CurMapLayerLines.Count; ++j)
                    {
                        int n = CurMapLayerLines[j];
                        for (int objectattr = 0; objectattr < CurMapLayerObjects[n].ArrayCollection.Count; ++objectattr)
                        {
                            if (CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber != renderNumber)
                            {
                                int Type = CurMapLayerObjects[n].Type;
                                if (Type < Types.LinesTypes.Length)
                                {
                                    Types.LinesTypes[Type].Draw(gr, Types.LinesTypes[Type].Color, CurMapLayerObjects[n].ScreenPoints[objectattr]);
                                    CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber = renderNumber;
                                }
                            }
                        }
                    }
                }
            }
            //Рисуем точки на карте невидимым цветом для обработки мыши
            if (renderType == 1 && ShowCityNames)
            {
                // Hit-test point pass, run only when city names are shown. Slot 2 holds point
                // objects. Each point is a 4x4 square at its first screen point, or an icon-sized
                // square centred on it when its label type has an icon, so the area of a drawn
                // icon maps back to the object.
                for (int i = 0; i < visibleRegions.Count; ++i)
                {
                    CurMapLayerPoints = mapLayers[CurMapLevel].Regions[visibleRegions[i].X][visibleRegions[i].Y][2];
                    for (int j = 0; j < CurMapLayerPoints.Count; ++j)
                    {
                        int n = CurMapLayerPoints[j];
                        for (int objectattr = 0; objectattr < CurMapLayerObjects[n].ArrayCollection.Count; ++objectattr)
                        {
                            int Type = mapLayers[CurMapLevel].MapObjects[n].Type;
                            brush.Color = Color.FromArgb(255, n / (256 * 256) % 256, n / 256 % 256, n % 256);
                            if (CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber != renderNumber)
                            {
                                Icon icon = Types.LabelType[Type].Icon;
                                if (icon == null)
                                {
                                    gr.FillRectangle(brush, mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][0].X, mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][0].Y, 4, 4);
                                }
                                else
                                {
                                    gr.FillRectangle(brush, mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][0].X - icon.Width / 2, mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][0].Y - icon.Height / 2, icon.Width, icon.Height);
                                }
                                CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber = renderNumber;
                            }
                        }
                    }
                }
            }

            //Отрисовка точек
            if (renderType == 0 && ShowCityNames)
            {
                // Visible point pass. A point with an empty name is skipped and left unstamped.
                // Without an icon, a 2x2 rectangle marks the spot and the name is printed above it
                // when IsCanPrint allows it and the type has a font. With an icon, only the icon
                // is drawn, centred on the point.
                for (int i = 0; i < visibleRegions.Count; ++i)
                {
                    CurMapLayerPoints = mapLayers[CurMapLevel].Regions[visibleRegions[i].X][visibleRegions[i].Y][2];
                    for (int j = 0; j < CurMapLayerPoints.Count; ++j)
                    {
                        int n = CurMapLayerPoints[j];
                        for (int objectattr = 0; objectattr < CurMapLayerObjects[n].ArrayCollection.Count; ++objectattr)
                        {
                            int type = mapLayers[CurMapLevel].MapObjects[n].Type;
                            if ((type < Types.LabelType.Length) && (CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber != renderNumber))
                            {
                                string text = mapLayers[CurMapLevel].MapObjects[n].Name;
                                if (text != "")
                                {
                                    pen.Color = Types.LabelType[type].Color;
                                    brush.Color = Types.LabelType[type].Color;
                                    Font font = Types.LabelType[type].Font;
                                    var icon = Types.LabelType[type].Icon;
                                    var x = mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][0].X;
                                    var y = mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][0].Y;
                                    if (icon == null)
                                    {
                                        gr.DrawRectangle(pen, x, y, 2, 2);
                                        if (IsCanPrint(x, y, 5) && font != null)
                                        {
                                            gr.DrawString(text, font, brush, x, y, strFormat);
                                        }
                                    }
                                    else
                                    {
                                        gr.DrawIcon(icon, x - icon.Width / 2, y - icon.Height / 2);
                                    }
                                    CurMapLayerObjects[n].ArrayCollection[objectattr].RenderNumber = renderNumber;
                                }
                            }
                        }
                    }
                }
            }
            //Отрисовка названий полигонов
            if (renderType == 0 && ShowBuildingNames)
            {
                // Polygon names. Each name is centred on the bounding box of the polygon's first
                // screen ring, and IsCanPrint decides whether it is printed. Example: ring points
                // (10,20), (50,20), (50,60) give a box from 10 to 50 across and 20 to 60 down,
                // with centre (30,40).
                for (int rendertype = 0; rendertype < MaxPolygonTypes; rendertype++)
                {
                    for (int i = 0; i < visibleRegions.Count; ++i)
                    {
                        CurRegionVisiblePolygons = CurMapLayer.Polygons[visibleRegions[i].X][visibleRegions[i].Y];
                        for (int j = 0; j < CurRegionVisiblePolygons[rendertype].Count; ++j)
                        {
                            int n = CurRegionVisiblePolygons[rendertype][j];
                            int type = CurMapLayerObjects[n].Type;
                            Point[] points = CurMapLayerObjects[n].ScreenPoints[0];
                            if (type < Types.PolygonsTypes.Length && Types.PolygonsTypes[type].Font != null && CurMapLayerObjects[n].Name != "" && points.Length > 0)
                            {
                                // The box starts from the first point rather than from sentinel
                                // values, which is why empty rings are excluded by the check
                                // above.
                                int left = points[0].X, top = points[0].Y, right = points[0].X, bottom = points[0].Y;
                                foreach (Point point in points)
                                {
                                    left = Math.Min(left, point.X);
                                    top = Math.Min(top, point.Y);
                                    right = Math.Max(right, point.X);
                                    bottom = Math.Max(bottom, point.Y);
                                }
                                var x = (left + right) / 2;
                                var y = (top + bottom) / 2;
                                if (IsCanPrint(x, y, 5))
                                {
                                    gr.DrawString(CurMapLayerObjects[n].Name, Types.PolygonsTypes[type].Font, Brushes.Black, x, y, strFormat);
                                }
                            }
                        }
                    }
                }
            }
            // Road names, only for lines with CurSize of at least 80 and a non-empty name. The
            // label sits at the middle of the segment from point SegmentForLabel to the next one,
            // so both indices must exist in the first ring.
            if (renderType == 0 && ShowRoadNames)
            {
                for (int i = 0; i < visibleRegions.Count; ++i)
                {
                    for (int m = 0; m < mapLayers[CurMapLevel].Regions[visibleRegions[i].X][visibleRegions[i].Y][1].Count; ++m)
                    {
                        int n = mapLayers[CurMapLevel].Regions[visibleRegions[i].X][visibleRegions[i].Y][1][m];
                        if (mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0].Length > 1)
                        {
                            int type = mapLayers[CurMapLevel].MapObjects[n].Type;
                            if (type < Types.LinesTypes.Length && mapLayers[CurMapLevel].MapObjects[n].CurSize >= 80 && mapLayers[CurMapLevel].MapObjects[n].Name != "")
                            {
                                int ind1 = mapLayers[CurMapLevel].MapObjects[n].SegmentForLabel;
                                int ind2 = mapLayers[CurMapLevel].MapObjects[n].SegmentForLabel + 1;
                                double a = mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind2].X - mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind1].X;
                                double b = mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind2].Y - mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind1].Y;
                                int cx = (mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind2].X + mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind1].X) / 2;
                                int cy = (mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind2].Y + mapLayers[CurMapLevel].MapObjects[n].ScreenPoints[0][ind1].Y) / 2;
                                // A label is skipped when its segment midpoint lies more than 100
                                // px outside the control on any side.
                                if (cx <= MapWidth + 100 && cy <= MapHeight + 100 && cx >= -100 && cy >= -100)
                                {
                                    double ugol;
                                    // Segment angle in degrees. atan gives -90 to 90, adding π
                                    // when a is negative covers the left half-plane, and angles
                                    // between 90 and 270 turn by 180 so text is never upside down.
                                    // Example: a = -10, b = 0 gives 0 + π = 180°, which becomes
                                    // 360°. A vertical segment maps straight to 90 or 270.
                                    if (a == 0)
                                    {
                                        ugol = b > 0 ? 3 * Math.PI / 2 : Math.PI / 2;
                                    }
                                    else
                                    {
                                        ugol = Math.Atan(b / a);
                                    }
                                    if (a < 0)
                                    {
                                        ugol = Math.PI + ugol;
                                    }
                                    ugol = 180 * ugol / Math.PI;

                                    if (ugol > 90 && ugol < 270)
                                    {
                                        ugol += 180;
                                    }

                                    brush.Color = Types.LinesTypes[type].Color;
                                    Roads.DrawString(gr, mapLayers[CurMapLevel].MapObjects[n].Name, cx, cy, (int)ugol, brush,
                                                     Types.LinesTypes[type].Font);
                                }
                            }
                        }
                    }
                }
            }
            // The grid and level caption are drawn in every mode after all map content, so they
            // stay on top.
            mapGrid.Draw(gr);
            levelViewer.Draw(gr);
            if (renderType != 1)
            {
                //Отрисовка меток абонентов
                if (abonentPathes.Count > 0)
                {
                    // Abonent paths are clipped to the on-screen map bounds like zones and routes.
                    gr.SetClip(new Rectangle(pointGlobalLeftTop.X, pointGlobalLeftTop.Y, pointGlobalRightBottom.X - pointGlobalLeftTop.X, pointGlobalRightBottom.Y - pointGlobalLeftTop.Y));
                    foreach (AbonentPath abonentPath in abonentPathes)
                    {
                        if (abonentPath.Points != null && abonentPath.Points.Length != 0)
                        {
                            if (abonentPath.Points.Length > 1)
                            {
                                // The bounding box starts from ±99999 sentinels, which assumes
                                // screen coordinates stay inside that range.
                                int left = 99999;
                                int top = 99999;
                                int right = -99999;
                                int bottom = -99999;
                                foreach (Point point in abonentPath.Points)
                                {
                                    if (left > point.X)
                                    {
                                        left = point.X;
                                    }
                                    if (top > point.Y)
                                    {
                                        top = point.Y;
                                    }
                                    if (right < point.X)
                                    {
                                        right = point.X;
                                    }
                                    if (bottom < point.Y)
                                    {
                                        bottom = point.Y;
                                    }
                                }
                                //Если свернули до одной точки
                                if (right - left <= 20 && bottom - top <= 20)
                                {
                                    // A path whose points all fit in a 20x20 px box is shown as a
                                    // circle of diameter Thickness at the box centre. Example: a
                                    // box from 100 to 110 across and 50 to 58 down, with Thickness
                                    // 8, gives an 8x8 rectangle at (101,50).
                                    var p = new Point((right + left) / 2 - abonentPath.Thickness / 2, (bottom + top) / 2 - abonentPath.Thickness / 2);
                                    var r = new Rectangle(p, new Size(abonentPath.Thickness, abonentPath.Thickness));
                                    gr.DrawEllipse(abonentPath.Pen, r);
                                }
                                else
                                {
                                    // Otherwise the points form one open polyline path drawn with
                                    // the path's own pen.
                                    var typesPoints = new byte[abonentPath.Points.Length];
                                    for (var j = 0; j < typesPoints.Length; j++)
                                    {
                                        typesPoints[j] = (byte)System.Drawing.Drawing2D.PathPointType.Line;
                                    }
                                    var p = new System.Drawing.Drawing2D.GraphicsPath(abonentPath.Points, typesPoints);
                                    gr.DrawPath(abonentPath.Pen, p);
                                    p.Dispose();
                                }
                            }
                            else
                            {
                                // A single point is also drawn as a circle of diameter Thickness
                                // centred on it.
                                var p = new Point(abonentPath.Points[0].X - abonentPath.Thickness / 2, abonentPath.Points[0].Y - abonentPath.Thickness / 2);
                                var r = new Rectangle(p, new Size(abonentPath.Thickness, abonentPath.Thickness));
                                gr.DrawEllipse(abonentPath.Pen, r);
                            }
                        }
                    }
                    gr.ResetClip();
                }
            }
                RenderObjectsToBitmap(gr);

            scaleGrid.Draw(gr);
            pen.Dispose();
            brush.Dispose();
            strFormat.Dispose();

            // Raising the counter makes every stamp written in this frame stale, so the next call
            // draws all objects again. The elapsed ticks are kept in renderTime.
            renderNumber++;
            int end = Environment.TickCount;
            renderTime = end - start;
        }

        /// <summary>
        /// Draws the icon of the point being created, reading it from disk on every call and
        /// disposing it after drawing. A file ending in .ico is loaded as an Icon and converted to
        /// a bitmap; any other file goes through Image.FromFile. A missing file or any load error
        /// leaves iconImage null, and then nothing is drawn.
        /// </summary>
        private void RenderCreatingPoint(Graphics gr)
        {
            if (newPointInfo != null)
            {
                System.Drawing.Image iconImage = null;
                if (System.IO.File.Exists(newPointInfo.Icon))
                {
                    try
                    {
                        if (newPointInfo.Icon.ToLower().EndsWith(".ico"))
                        {
                            Icon icon = new Icon(newPointInfo.Icon);
                            iconImage = icon.ToBitmap();
                            icon.Dispose();
                        }
                        else
                        {
                            iconImage = System.Drawing.Image.FromFile(newPointInfo.Icon);
                        }
                    }
                    catch
                    {
                    }
                }
                if (iconImage != null)
                {
                    // A size that is not positive falls back to 24. The longer side is then capped
                    // at 48 with the aspect ratio kept: 96x64 becomes 48x32 (64 * 48 / 96), and
                    // 30x120 becomes 12x48.
                    int imageWidth = iconImage.Width > 0 ? iconImage.Width : 24;
                    int imageHeight = iconImage.Height > 0 ? iconImage.Height : 24;
                    if (imageWidth >= imageHeight)
                    {
                        if (imageWidth > 48)
                        {
                            imageHeight = imageHeight * 48 / imageWidth;
                            imageWidth = 48;
                        }
                    }
                    else
                    {
                        if (imageHeight > 48)
                        {
                            imageWidth = imageWidth * 48 / imageHeight;
                            imageHeight = 48;
                        }
                    }
                    // Longitude is the global X and latitude the global Y. The image is centred on
                    // the resulting screen point.
                    Point latlon = GlobalToScreen(new System.Windows.Point(newPointInfo.Longitude, newPointInfo.Latitude));
                    var x = latlon.X - imageWidth / 2;
                    var y = latlon.Y - imageHeight / 2;
                    Rectangle r = new Rectangle(x, y, imageWidth, imageHeight);
                    gr.DrawImage(iconImage, r);
                    iconImage.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws the zone being edited: filled and outlined, with a white square at each vertex and
        /// a partly transparent square at the middle of each edge.
        /// </summary>
        private void RenderEditMapZone(Graphics gr)
        {
            if (editMapZoneInfo != null)
            {
                gr.FillPolygon(editMapZoneInfo.Brush, editMapZoneInfo.Points);
                gr.DrawPolygon(Pens.Black, editMapZoneInfo.Points);
                Point[] keypoint = new Point[4];
                // Partly transparent white brush for the edge-midpoint squares, disposed after the
                // loop.
                SolidBrush brCorners = new SolidBrush(Color.FromArgb(Int32.Parse("99FFFFFF", System.Globalization.NumberStyles.HexNumber)));
                for (int j = 0; j < editMapZoneInfo.Points.Length; j++)
                {
                    keypoint[0] = new Point(editMapZoneInfo.Points[j].X - cornRadius, editMapZoneInfo.Points[j].Y - cornRadius);
                    keypoint[1] = new Point(editMapZoneInfo.Points[j].X + cornRadius, editMapZoneInfo.Points[j].Y - cornRadius);
                    keypoint[2] = new Point(editMapZoneInfo.Points[j].X + cornRadius, editMapZoneInfo.Points[j].Y + cornRadius);
                    keypoint[3] = new Point(editMapZoneInfo.Points[j].X - cornRadius, editMapZoneInfo.Points[j].Y + cornRadius);
                    gr.FillPolygon(Brushes.White, keypoint);
                    gr.DrawPolygon(Pens.Black, keypoint);
                    int x;
                    int y;
                    // For vertex 0 the midpoint square goes on the closing edge from the last
                    // vertex back to the first, so a zone with k vertices gets k midpoint squares.
                    // Example: first point (0,0) and last point (10,20) give a square at (5,10).
                    if (j == 0)
                    {
                        x = (editMapZoneInfo.Points[0].X + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].X)/2;
                        y = (editMapZoneInfo.Points[0].Y + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].Y) / 2;
                    }
                    else
                    {
                        x = (editMapZoneInfo.Points[j - 1].X + editMapZoneInfo.Points[j].X) / 2;
                        y = (editMapZoneInfo.Points[j - 1].Y + editMapZoneInfo.Points[j].Y) / 2;
                    }
                    keypoint[0] = new Point(x - cornRadius, y - cornRadius);
                    keypoint[1] = new Point(x + cornRadius, y - cornRadius);
                    keypoint[2] = new Point(x + cornRadius, y + cornRadius);
                    keypoint[3] = new Point(x - cornRadius, y + cornRadius);
                    gr.FillPolygon(brCorners, keypoint);
                    gr.DrawPolygon(Pens.Gray, keypoint);
                }
                brCorners.Dispose();
            }
        }

        /// <summary>
        /// Draws the route being edited as an open path, with white vertex squares and a partly
        /// transparent square at the middle of each segment. There is no square between the last
        /// and first point, so k points get k - 1 midpoint squares.
        /// </summary>
        private void RenderEditMapRoute(Graphics gr)
        {
            if (editMapRouteInfo != null)
            {
                var typesPoints = new byte[editMapRouteInfo.Points.Length];
                for (var j = 0; j < typesPoints.Length; j++)
                {
                    typesPoints[j] = (byte)System.Drawing.Drawing2D.PathPointType.Line;
                }
                var p = new System.Drawing.Drawing2D.GraphicsPath(editMapRouteInfo.Points, typesPoints);
                gr.DrawPath(editMapRouteInfo.Pen, p);
                p.Dispose();
                Point[] keypoint = new Point[4];
                SolidBrush brCorners = new SolidBrush(Color.FromArgb(Int32.Parse("99FFFFFF", System.Globalization.NumberStyles.HexNumber)));
                for (int j = 0; j < editMapRouteInfo.Points.Length; j++)
                {
                    keypoint[0] = new Point(editMapRouteInfo.Points[j].X - cornRadius, editMapRouteInfo.Points[j].Y - cornRadius);
                    keypoint[1] = new Point(editMapRouteInfo.Points[j].X + cornRadius, editMapRouteInfo.Points[j].Y - cornRadius);
                    keypoint[2] = new Point(editMapRouteInfo.Points[j].X + cornRadius, editMapRouteInfo.Points[j].Y + cornRadius);
                    keypoint[3] = new Point(editMapRouteInfo.Points[j].X - cornRadius, editMapRouteInfo.Points[j].Y + cornRadius);
                    gr.FillPolygon(Brushes.White, keypoint);
                    gr.DrawPolygon(Pens.Black, keypoint);
                    if (j > 0)
                    {
                        var x = (editMapRouteInfo.Points[j - 1].X + editMapRouteInfo.Points[j].X) / 2;
                        var y = (editMapRouteInfo.Points[j - 1].Y + editMapRouteInfo.Points[j].Y) / 2;
                        keypoint[0] = new Point(x - cornRadius, y - cornRadius);
                        keypoint[1] = new Point(x + cornRadius, y - cornRadius);
                        keypoint[2] = new Point(x + cornRadius, y + cornRadius);
                        keypoint[3] = new Point(x - cornRadius, y + cornRadius);
                        gr.FillPolygon(brCorners, keypoint);
                        gr.DrawPolygon(Pens.Gray, keypoint);
                    }
                }
                brCorners.Dispose();
            }
        }

        /// <summary>
        /// Draws a zone under construction. It is filled and outlined as a polygon once it has two
        /// points. Until createZoneComplete is set, dashed lines run from the first and last points
        /// to curCreatePoint, showing how the polygon closes with the next point; with one point
        /// only the first line is drawn, since first and last coincide. Every placed point gets a
        /// white square of side 2 * cornRadius.
        /// </summary>
        private void RenderCreateMapZone(Graphics gr)
        {
            if (createMapZoneInfo != null)
            {
                if (createMapZoneInfo.Points.Length > 1)
                {
                    gr.FillPolygon(createMapZoneInfo.Brush, createMapZoneInfo.Points);
                    gr.DrawPolygon(Pens.Black, createMapZoneInfo.Points);
                }
                if (!createZoneComplete && createMapZoneInfo.Points.Length != 0)
                {
                    Pen dashPen = new Pen(Brushes.Black, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    gr.DrawLine(dashPen, createMapZoneInfo.Points[0], curCreatePoint);
                    if (createMapZoneInfo.Points.Length > 1)
                    {
                        gr.DrawLine(dashPen, createMapZoneInfo.Points[createMapZoneInfo.Points.Length - 1], curCreatePoint);
                    }
                    dashPen.Dispose();
                }
                Point[] keypoint = new Point[4];
                for (int j = 0; j < createMapZoneInfo.Points.Length; j++)
                {
                    keypoint[0] = new Point(createMapZoneInfo.Points[j].X - cornRadius, createMapZoneInfo.Points[j].Y - cornRadius);
                    keypoint[1] = new Point(createMapZoneInfo.Points[j].X + cornRadius, createMapZoneInfo.Points[j].Y - cornRadius);
                    keypoint[2] = new Point(createMapZoneInfo.Points[j].X + cornRadius, createMapZoneInfo.Points[j].Y + cornRadius);
                    keypoint[3] = new Point(createMapZoneInfo.Points[j].X - cornRadius, createMapZoneInfo.Points[j].Y + cornRadius);
                    gr.FillPolygon(Brushes.White, keypoint);
                    gr.DrawPolygon(Pens.Black, keypoint);
                }
            }
        }

        /// <summary>
        /// Draws a route under construction: an open path once it has two points, a dashed line
        /// from the last point to curCreatePoint until createRouteComplete is set, and a white
        /// square on every placed point.
        /// </summary>
        private void RenderCreateMapRoute(Graphics gr)
        {
            if (createMapRouteInfo != null)
            {
                if (createMapRouteInfo.Points.Length > 1)
                {
                    var typesPoints = new byte[createMapRouteInfo.Points.Length];
                    for (var j = 0; j < typesPoints.Length; j++)
                    {
                        typesPoints[j] = (byte)System.Drawing.Drawing2D.PathPointType.Line;
                    }
                    var p = new System.Drawing.Drawing2D.GraphicsPath(createMapRouteInfo.Points, typesPoints);
                    gr.DrawPath(createMapRouteInfo.Pen, p);
                    p.Dispose();
                }
                if (!createRouteComplete && createMapRouteInfo.Points.Length != 0)
                {
                    Pen dashPen = new Pen(Brushes.Black, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    gr.DrawLine(dashPen, createMapRouteInfo.Points[createMapRouteInfo.Points.Length - 1], curCreatePoint);
                    dashPen.Dispose();
                }
                Point[] keypoint = new Point[4];
                for (int j = 0; j < createMapRouteInfo.Points.Length; j++)
                {
                    keypoint[0] = new Point(createMapRouteInfo.Points[j].X - cornRadius, createMapRouteInfo.Points[j].Y - cornRadius);
                    keypoint[1] = new Point(createMapRouteInfo.Points[j].X + cornRadius, createMapRouteInfo.Points[j].Y - cornRadius);
                    keypoint[2] = new Point(createMapRouteInfo.Points[j].X + cornRadius, createMapRouteInfo.Points[j].Y + cornRadius);
                    keypoint[3] = new Point(createMapRouteInfo.Points[j].X - cornRadius, createMapRouteInfo.Points[j].Y + cornRadius);
                    gr.FillPolygon(Brushes.White, keypoint);
                    gr.DrawPolygon(Pens.Black, keypoint);
                }
            }
        }
    }
}
