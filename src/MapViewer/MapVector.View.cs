/*
 * Backs a vector map viewer control: view-menu handlers, the paint routine that composites the
 * map, a per-layer grid index of map objects, and the pass that moves precomputed zoom-space
 * points to screen positions. The paint handler reads the shared RenderType and FirstDraw flags
 * and resets RenderType to 0 at the end. ApplyOffset depends on the Regions grid that
 * PrepareRegions builds and on GetVisibleRegions to limit work to cells near the view. All
 * projections derive from the same viewerX, viewerY, zoom, kXY and MapBounds values, clamped the
 * same way in each method.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Resources;
using System.Windows.Forms;
using Common;
using System.Linq;

namespace MapViewer
{
    public partial class MapVector : Map
    {
        #region event handler

        /// <summary>
        /// Flips the flag, mirrors it in the menu check mark, then repaints; the cell handler below
        /// follows the same pattern for city names.
        /// </summary>
        private void miView1_2_Click(object sender, EventArgs e)
        {
            ShowBuildingNames = !ShowBuildingNames;
            miView1_2.Checked = ShowBuildingNames;
            Refresh();
        }

        private void miView1_3_Click(object sender, EventArgs e)
        {
            ShowCityNames = !ShowCityNames;
            miView1_3.Checked = ShowCityNames;
            Refresh();
        }

        /// <summary>
        /// The five smoothing items act as a radio group: every item is cleared by miView2Uncheck
        /// before the chosen one is checked, so exactly one stays checked after any of these
        /// handlers runs.
        /// </summary>
        private void miView2_0_Click(object sender, EventArgs e)
        {
            miView2Uncheck();
            miView2_0.Checked = true;
            SmoothingMode = SmoothingMode.AntiAlias;
            Refresh();
        }

        private void miView2_1_Click(object sender, EventArgs e)
        {
            miView2Uncheck();
            miView2_1.Checked = true;
            SmoothingMode = SmoothingMode.Default;
            Refresh();
        }

        private void miView2_2_Click(object sender, EventArgs e)
        {
            miView2Uncheck();
            miView2_2.Checked = true;
            SmoothingMode = SmoothingMode.HighQuality;
            Refresh();
        }

        private void miView2_3_Click(object sender, EventArgs e)
        {
            miView2Uncheck();
            miView2_3.Checked = true;
            SmoothingMode = SmoothingMode.HighSpeed;
            Refresh();
        }

        private void miView2_10_Click(object sender, EventArgs e)
        {
            miView2Uncheck();
            miView2_10.Checked = true;
            SmoothingMode = SmoothingMode.None;
            Refresh();
        }

        /// <summary>
        /// Scans every layer and object in order and centres the map on the first object whose name
        /// contains the search text, ignoring case.
        /// </summary>
        private void miFind_Click(object sender, EventArgs e)
        {
            var fr = new FormSearch(this);
            fr.InitializeComponent();
            fr.ShowDialog();
            // The dialog result is not checked, so the text is read however the dialog was closed;
            // the form is disposed only after the string has been copied out.
            string fstr = fr.SearchString.ToLower();
            fr.Dispose();
            // An empty search does nothing, and with no current layer the scan is skipped as well.
            if (fstr == "")
                return;
            if (CurMapLayer != null)
            {
                for (int i = 0; i < mapLayers.Count; i++)
                {
                    for (int j = 0; j < mapLayers[i].MapObjects.Count; j++)
                    {
                        // Only the first match is used, and the method returns after it.
                        if (mapLayers[i].MapObjects[j].Name.ToLower().Contains(fstr))
                        {
                            // The target is the first point of the object's first coordinate
                            // array; Y is passed as latitude and X as longitude.
                            MoveToPosition(mapLayers[i].MapObjects[j].ArrayCollection[0].GlobalPoints[0].Y,
                                mapLayers[i].MapObjects[j].ArrayCollection[0].GlobalPoints[0].X);
                            Refresh();
                            return;
                        }
                    }
                }
            }
        }        

        private void miPlaceAddress_Click(object sender, EventArgs e)
        {
            // mapX and mapY are a screen position that is converted back to map coordinates; the
            // lookup call takes latitude (Y) before longitude (X).
            System.Windows.Point p = ScreenToGlobal(new Point(mapX, mapY));
            Mate.GetPlaceAddressAsync(p.Y, p.X, GeoService, -1, screenX, screenY);
        }

        #endregion event handler
        
        /// <summary>
        /// Clears all five smoothing items so that the caller can check a single one.
        /// </summary>
        private void miView2Uncheck()
        {
            miView2_0.Checked = false;
            miView2_1.Checked = false;
            miView2_2.Checked = false;
            miView2_3.Checked = false;
            miView2_10.Checked = false;
        }

        /// <summary>
        /// Syncs the check marks to the current SmoothingMode; a mode outside the five listed cases
        /// leaves every item unchecked.
        /// </summary>
        private void miView2DetectChecked()
        {
            miView2Uncheck();
            switch (SmoothingMode)
            {
                case SmoothingMode.AntiAlias:
                    miView2_0.Checked = true;
                    break;
                case SmoothingMode.Default:
                    miView2_1.Checked = true;
                    break;
                case SmoothingMode.HighQuality:
                    miView2_2.Checked = true;
                    break;
                case SmoothingMode.HighSpeed:
                    miView2_3.Checked = true;
                    break;
                case SmoothingMode.None:
                    miView2_10.Checked = true;
                    break;
            }
        }

        /// <summary>
        /// Paints by compositing: bitmapRender holds the rendered map, overlays are drawn over a
        /// copy of it in bitmapMain, and bitmapMain is copied to the screen. RenderType values 665
        /// to 669 and 333 redraw only the overlays on the cached map, while 0 and 10, or any value
        /// before the first draw, render the map again.
        /// </summary>
        private void pictureBox1_Paint(object sender, PaintEventArgs e)
        {
            // A pending full redraw overrides whatever RenderType was requested.
            if(forceRenderAll)
            {
                forceRenderAll = false;
                RenderType = 0;
            }
            
            // Each of these quick paths needs its matching info object; if that object is null the
            // value falls through to the later checks, and a value such as 665 then matches none
            // of them once FirstDraw is set.
            if (RenderType == 665 && newPointInfo != null)
            {
                graphicsMain.DrawImageUnscaled(bitmapRender, 0, 0);
                coordinates.Draw(graphicsMain);
                RenderCreatingPoint(graphicsMain);
                e.Graphics.DrawImageUnscaled(bitmapMain, 0, 0);
                RenderType = 0;
                return;
            }
            if (RenderType == 666 && editMapZoneInfo != null)
            {
                graphicsMain.DrawImageUnscaled(bitmapRender, 0, 0);
                coordinates.Draw(graphicsMain);
                RenderEditMapZone(graphicsMain);
                e.Graphics.DrawImageUnscaled(bitmapMain, 0, 0);
                RenderType = 0;
                return;
            }
            if (RenderType == 667 && createMapZoneInfo != null)
            {
                graphicsMain.DrawImageUnscaled(bitmapRender, 0, 0);
                coordinates.Draw(graphicsMain);
                RenderCreateMapZone(graphicsMain);
                e.Graphics.DrawImageUnscaled(bitmapMain, 0, 0);
                RenderType = 0;
                return;
            }




            if (RenderType == 668 && editMapRouteInfo != null)
            {
                graphicsMain.DrawImageUnscaled(bitmapRender, 0, 0);
                coordinates.Draw(graphicsMain);
                RenderEditMapRoute(graphicsMain);
                e.Graphics.DrawImageUnscaled(bitmapMain, 0, 0);
                RenderType = 0;
                return;
            }
            if (RenderType == 669 && createMapRouteInfo != null)
            {
                graphicsMain.DrawImageUnscaled(bitmapRender, 0, 0);
                coordinates.Draw(graphicsMain);
                RenderCreateMapRoute(graphicsMain);
                e.Graphics.DrawImageUnscaled(bitmapMain, 0, 0);
                RenderType = 0;
                return;
            }

            // Redraws the cached map with the selection rectangle and any edit or creation
            // overlays, without calling RenderMap.
            if (RenderType == 333 && FirstDraw)
            {
                graphicsMain.DrawImageUnscaled(bitmapRender, 0, 0);
                coordinates.Draw(graphicsMain);
                if (conturCreate)
                {
                    // Normalises the two drag corners so that the rectangle has a positive width
                    // and height whichever way the mouse was dragged; for example, (50,80) and
                    // (10,20) give a top-left of (10,20) and a size of 40 by 60.
                    var tl = new Point(Math.Min(conturBegPoint.X, conturEndPoint.X), Math.Min(conturBegPoint.Y, conturEndPoint.Y));
                    var br = new Point(Math.Max(conturBegPoint.X, conturEndPoint.X), Math.Max(conturBegPoint.Y, conturEndPoint.Y));
                    graphicsMain.DrawRectangle(new Pen(Color.Black, 1f), tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
                }
                if (editMapZoneInfo != null)
                {
                    RenderEditMapZone(graphicsMain);
                }
                if (editMapRouteInfo != null)
                {
                    RenderEditMapRoute(graphicsMain);
                }
                if (newPointInfo != null)
                {
                    RenderCreatingPoint(graphicsMain);
                }
                e.Graphics.DrawImageUnscaled(bitmapMain, 0, 0);
            }

            // Full render path. Before the first draw RenderMap always gets 0, whatever RenderType
            // says; after that it gets the current RenderType, which here is 0 or 10.
            if (RenderType == 0 || !FirstDraw || RenderType == 10)
            {
                if (!FirstDraw)
                {
                    RenderMap(graphics, 0);
                }
                else
                {
                    RenderMap(graphics, RenderType);
                }

                // Overlays are drawn over a fresh copy of the map, so the results of earlier
                // overlay passes don't build up in bitmapMain.
                graphicsMain.DrawImageUnscaled(bitmapRender, 0, 0);
                if (editMapZoneInfo != null)
                {
                    RenderEditMapZone(graphicsMain);
                }
                if (editMapRouteInfo != null)
                {
                    RenderEditMapRoute(graphicsMain);
                }
                if (createMapZoneInfo != null)
                {
                    // The zone or route being created has its zoom and screen points recomputed
                    // from its current point list just before drawing, using the current zoom and
                    // viewer position; the else means only the zone is drawn when both exist.
                    ApplyZoneZoomAndOffset(createMapZoneInfo);
                    RenderCreateMapZone(graphicsMain);
                }
                else if (createMapRouteInfo != null)
                {
                    ApplyRouteZoomAndOffset(createMapRouteInfo);
                    RenderCreateMapRoute(graphicsMain);
                }    
                if(newPointInfo != null)
                {
                    RenderCreatingPoint(graphicsMain);
                }

                e.Graphics.DrawImageUnscaled(bitmapMain, 0, 0);
                FirstDraw = true;
            }

            // The animation frame starts from bitmapRender, so overlays drawn into bitmapMain are
            // not part of it, and it is copied to the screen over whatever was painted above.
            if (animateTrackRender && FirstDraw)
            {
                // animation for single track
                graphicsTrackAnimate.DrawImageUnscaled(bitmapRender, 0, 0);
                // trackPointIndex is used without a range check, so it must be a valid index into
                // the selected track's LocationPoints.
                if (animateTrackIndex >= 0 && abonentPathes.Count > animateTrackIndex)
                {          
                    // check track in current map bounds
                    double lat = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Latitude;
                    double lon = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Longitude;
                    // The marker is drawn only when the current track point lies inside MapBounds,
                    // with latitude between Bottom and Top and longitude between Left and Right.
                    if(lat <= MapBounds.Top && lat >= MapBounds.Bottom
                        && lon >= MapBounds.Left && lon <= MapBounds.Right)
                    {
                        DateTime dt = abonentPathes[animateTrackIndex].LocationPoints[trackPointIndex].Time;
                        string curDateString = dt.ToString("d");
                        string curTimeString = dt.ToString("t");
                        var fontBig = new Font("Arial", 9f, FontStyle.Bold);
                        var fontSmall = new Font("Arial", 9f, FontStyle.Regular);
                        int curDateStringWidth = TextRenderer.MeasureText(curDateString, fontBig).Width;
                        int curTimeStringWidth = TextRenderer.MeasureText(curTimeString, fontSmall).Width;
                        int strWidth = Math.Max(curDateStringWidth, curTimeStringWidth);
                        var strHeight = 34;

                        // Icon format 0 gives 16 px icons on a 22 px backing square, and any other
                        // format gives 24 on 30, with a cursor square 2 px wider than the icon. At
                        // a DPI factor of 1.5, 16/22/18 become 24/33/27.
                        float iconSize = MapSettings.MapIconFormat == 0 ? 16 : 24;
                        float backSize = MapSettings.MapIconFormat == 0 ? 22 : 30;
                        float cursorSize = iconSize + 2;
                        if (dpiXkoef != 1.0f)
                        {
                            iconSize *= dpiXkoef;
                            backSize *= dpiXkoef;
                            cursorSize *= dpiXkoef;
                        }

                        var pos = GlobalToScreen(new System.Windows.Point(lon, lat));
                        // A screen position of exactly (0,0) is treated as not placeable and
                        // nothing is drawn for it.
                        if (pos.X != 0 || pos.Y != 0)
                        {
                            float radiusCorner = MapSettings.MapIconFormat == 0 ? 2 : 4;
                            if (dpiXkoef != 1.0f)
                            {
                                radiusCorner *= dpiXkoef;
                            }
                            // When the marker is closer than 10 px to the left edge, 20 px to the
                            // top, 10 px to the bottom, or the label width plus 2 px to the right
                            // edge, the map is recentred on the point and the position is
                            // recomputed. The next repaint then renders the map in full.
                            if (pos.X < 10 || pos.X > pictureBox.Width - strWidth - 2 || pos.Y < 20 || pos.Y > pictureBox.Height - 10)
                            {
                                RenderType = 0;
                                MoveToPosition(lat, lon);
                                pos = GlobalToScreen(new System.Windows.Point(lon, lat));
                            }

                            // Draws, in order: a dark shadow offset by 2 px, the grey backing
                            // square, the lighter cursor square, and then the icon centred on the
                            // point.
                            GraphicsPath graphicsPath = CreateRoundRect(pos.X - backSize / 2 + 2, pos.Y - backSize / 2 + 2, backSize, backSize, radiusCorner);
                            using (var brush = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
                                graphicsTrackAnimate.FillPath(brush, graphicsPath);
                            graphicsPath.Dispose();
                            graphicsPath = CreateRoundRect(pos.X - backSize / 2, pos.Y - backSize / 2, backSize, backSize, radiusCorner);
                            using (var brush = new SolidBrush(Color.FromArgb(200, 200, 200, 200)))
                                graphicsTrackAnimate.FillPath(brush, graphicsPath);
                            graphicsPath.Dispose();
                            graphicsPath = CreateRoundRect(pos.X - cursorSize / 2, pos.Y - cursorSize / 2, cursorSize, cursorSize, radiusCorner);
                            using (var brush = new SolidBrush(Color.FromArgb(200, 250, 250, 250)))
                                graphicsTrackAnimate.FillPath(brush, graphicsPath);
                            
                            float x = pos.X - iconSize / 2;
                            float y = pos.Y - iconSize / 2;
                            graphicsTrackAnimate.DrawImage(animateMarkerImage, x, y, iconSize, iconSize);

                            graphicsPath.Dispose();
                            // The label box is 36 px tall and sits above the icon, with a shadow 3
                            // px right and down. The date in bold is drawn 5 px below the box top
                            // and the time 22 px above the icon, each centred within the wider of
                            // the two text widths.
                            graphicsPath = CreateRoundRect(x + 1, y - strHeight - 5, strWidth + 6, strHeight + 2, radiusCorner);
                            using (var brush = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
                                graphicsTrackAnimate.FillPath(brush, graphicsPath);
                            graphicsPath.Dispose();
                            graphicsPath = CreateRoundRect(x - 2, y - strHeight - 8, strWidth + 6, strHeight + 2, radiusCorner);
                            using (var brush = new SolidBrush(Color.FromArgb(180, 255, 255, 255)))
                                graphicsTrackAnimate.FillPath(brush, graphicsPath);

                            graphicsTrackAnimate.DrawString(curDateString, fontBig, Brushes.Black, x + strWidth / 2f - curDateStringWidth / 2f, y - strHeight - 5);
                            graphicsTrackAnimate.DrawString(curTimeString, fontSmall, Brushes.Black, x + strWidth / 2f - curTimeStringWidth / 2f, y - 22);
                            graphicsPath.Dispose();
                        }
                        fontBig.Dispose();
                        fontSmall.Dispose();
                    }
                }
                e.Graphics.DrawImageUnscaled(bitmapTrackAnimate, 0, 0);
            }
            // Every paint ends with RenderType reset, so a quick redraw request applies to one
            // paint only.
            RenderType = 0;
        }

        // Количество столбцов для заданного количества объектов
        private int CountRegionCols(int num)
        {
            // Integer division then clamping to the range 2 to 100: 500 objects give 0 and so 2,
            // 25,000 give 25, and 250,000 give 100. The grid is square, so the same value is used
            // for rows.
            int res = num/1000;
            if(res > 100)
                res = 100;
            if(res < 2)
                res = 2;
            return res;
        }

        /// <summary>
        /// Builds, for each layer, a square grid over MapBounds whose cells list the indices of
        /// objects with at least one point inside. The first pass allocates every cell and the
        /// second fills them, and both passes must size the grid with the same CountRegionCols
        /// call.
        /// </summary>
        private void PrepareRegions()
        {
            int off_map_points = 0;
            for (int i = 0; i < mapLayers.Count; i++)
            {
                int regions_cols = CountRegionCols(mapLayers[i].MapObjects.Count);
                int regions_rows = regions_cols;
                // Each cell has three Regions lists, addressed by the ListIndexes group index z,
                // and MaxPolygonTypes Polygons lists addressed by object Type.
                mapLayers[i].Regions = new List<int>[regions_cols][][];
                mapLayers[i].Polygons = new List<int>[regions_cols][][];
                for (int x = 0; x < regions_cols; x++)
                {
                    mapLayers[i].Regions[x] = new List<int>[regions_rows][];
                    mapLayers[i].Polygons[x] = new List<int>[regions_rows][];
                    for (int y = 0; y < regions_rows; y++)
                    {
                        mapLayers[i].Regions[x][y] = new List<int>[3];
                        mapLayers[i].Polygons[x][y] = new List<int>[MaxPolygonTypes];
                        for (int z = 0; z < 3; z++)
                        {
                            mapLayers[i].Regions[x][y][z] = new List<int>();
                        }
                        for (int p = 0; p < MaxPolygonTypes; p++)
                        {
                            mapLayers[i].Polygons[x][y][p] = new List<int>();
                        }
                    }
                }
            }
            for (int i = 0; i < mapLayers.Count; i++)
            {
                int regions_cols = CountRegionCols(mapLayers[i].MapObjects.Count);
                int regions_rows = regions_cols;
                for (int z = 0; z < mapLayers[i].ListIndexes.Length; z++)
                {
                    for (int j = 0; j < mapLayers[i].ListIndexes[z].Count; j++)
                    {
                        int index = mapLayers[i].ListIndexes[z][j];
                        // Only the first coordinate array of each object is indexed.
                        var coords = mapLayers[i].MapObjects[index].ArrayCollection[0];
                        if (coords != null && coords.GlobalPoints.Count > 0)
                        {
                            for (int k = 0; k < coords.GlobalPoints.Count; k++)
                            {
                                // The cell is the point's share of the bounds width or height
                                // times the cell count, rounded to the nearest integer rather than
                                // truncated. With Left 30, Right 40 and 10 columns, X 35.4 gives
                                // 5.4 and cell 5, X 35.6 gives cell 6, and X 40 gives 10, which is
                                // clamped to 9.
                                var x = Convert.ToInt32(((coords.GlobalPoints[k].X - MapBounds.Left)/(MapBounds.Right - MapBounds.Left))*regions_cols);
                                var y = Convert.ToInt32(((coords.GlobalPoints[k].Y - MapBounds.Bottom)/(MapBounds.Top - MapBounds.Bottom))*regions_rows);
                                // Points past the right or top edge are pinned to the last cell
                                // and counted; points past the left or bottom edge are pinned to
                                // cell 0 without being counted.
                                if (x > regions_cols - 1)
                                {
                                    x = regions_cols - 1;
                                    off_map_points++;
                                }
                                if (y > regions_rows - 1)
                                {
                                    y = regions_rows - 1;
                                    off_map_points++;
                                }
                                if (x < 0)
                                    x = 0;
                                if (y < 0)
                                    y = 0;
                                // An object with many points in one cell is listed there once.
                                if (!mapLayers[i].Regions[x][y][z].Contains(index))
                                    mapLayers[i].Regions[x][y][z].Add(index);
                                // Only group 0 objects are also bucketed by Type, and types at or
                                // above MaxPolygonTypes are left out of Polygons. Unlike Regions,
                                // Polygons has no duplicate check.
                                if (z == 0)
                                {
                                    int type = mapLayers[i].MapObjects[index].Type;
                                    if(type < MaxPolygonTypes)
                                        mapLayers[i].Polygons[x][y][type].Add(index);
                                }
                            }
                        }
                    }
                }
            }
        }

        private List<Point> GetVisibleRegions(int curLayer)
        {
            // Sets CurMapLayer as a side effect, which other code such as the find handler relies
            // on.
            CurMapLayer = mapLayers[curLayer];
            // Если еще не создана структура индесов для объектов на карте то структуру не создаем потмоу что не знаем сколько областей использовать
            if (CurMapLayer == null)
                return null;
            // Составляем лист видимых квадратов карты
            var res = new List<Point>();
            // Определяем квадрат в центре экрана
            var viewerXIdx = Convert.ToInt32((viewerX/(MapBounds.Right - MapBounds.Left))*CurMapLayer.Regions.Length);
            // viewerX and viewerY are offsets from the Left and Bottom edges, so scaling them by
            // the cell count gives the cell under the screen centre. With 10 cells and viewerX at
            // 0.47 of the width, the index is 4.7, which rounds to 5.
            var viewerYIdx = Convert.ToInt32((viewerY/(MapBounds.Top - MapBounds.Bottom))*CurMapLayer.Regions.Length);
            
            // Every cell is tested through its lower-left corner, Left plus i cell widths and
            // Bottom plus j cell heights, converted to screen coordinates.
            var kwidth = MapBounds.Right - MapBounds.Left;
            var kheight = MapBounds.Top - MapBounds.Bottom;
            for (int i = 0; i <= CurMapLayer.Regions.Length - 1; i++)
            {
                for (int j = 0; j <= CurMapLayer.Regions.Length - 1; j++)
                {
                    var point = new System.Windows.Point(MapBounds.Left + ((1.0 * i * kwidth) / CurMapLayer.Regions.Length),
                                                  MapBounds.Bottom + (1.0 * j * kheight) / CurMapLayer.Regions.Length);
                    var spoint = GlobalToScreen(point);
                    // A corner is kept if it falls within a 200 px margin around the MapWidth by
                    // MapHeight view.
                    if (spoint.X > -200 && spoint.Y > -200 && spoint.X < MapWidth + 200 && spoint.Y < MapHeight + 200)
                    {
                        res.Add(new Point(i, j));
                    }
                }
            }
            // к видимым квадратам карты добавить квадрты в которых находится центр покрытия
            for (int i = viewerXIdx - 1; i <= viewerXIdx + 1; i++)
            {
                // Adds the 3 by 3 block of cells around the centre cell, skipping indices off the
                // grid and cells already in the list.
                for (int j = viewerYIdx - 1; j <= viewerYIdx + 1; j++)
                {
                    if (i >= 0 && j >= 0 && i <= CurMapLayer.Regions.Length - 1 && j <= CurMapLayer.Regions.Length - 1 && !res.Contains(new Point(i, j)))
                    {
                        res.Add(new Point(i, j));
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Moves every visible object, zone, route and track from zoom space, measured from the
        /// map's Left and Bottom edge at the current zoom, to screen pixels, and can sync the
        /// scroll bars. The elapsed milliseconds are stored in offsetTime.
        /// </summary>
        private void ApplyOffset(bool UpdateScrolls)
        {
            int d = Environment.TickCount;
            // Does nothing until the control is ready; the viewer position is then clamped to the
            // map extent, with NaN treated as 0.
            if (!ready)
                return;
            if (Double.IsNaN(viewerX) || viewerX < 0)
                viewerX = 0;
            if (Double.IsNaN(viewerY) || viewerY < 0)
                viewerY = 0;
            if (viewerX > MapBounds.Right - MapBounds.Left)
                viewerX = MapBounds.Right - MapBounds.Left;
            if (viewerY > MapBounds.Top - MapBounds.Bottom)
                viewerY = MapBounds.Top - MapBounds.Bottom;

            double kwidth = MapBounds.Right - MapBounds.Left;
            double kheight = MapBounds.Top - MapBounds.Bottom;

            // k is pixels per map unit horizontally at the current zoom, and kk scales it
            // vertically by kXY.
            double k = MapWidth*zoom/kwidth;
            double kk = kXY*k;

            double x1 = (viewerX)*k;
            double y1 = (viewerY)*kk;

            // X and Y are the screen position of the map's Left/Bottom corner that puts the viewer
            // point at the screen centre. With MapWidth 800, zoom 2 and a width of 10 units, k is
            // 160; viewerX 5 gives X = 400 - 800 = -400, so the zoom-space x 800 lands at 400. Y
            // is added to the negated zoom-space y because screen y grows downward.
            int X = Convert.ToInt32((MapWidth/2 - x1));
            int Y = Convert.ToInt32((MapHeight/2 + y1));

            Point[] curPoints;
            Point[] screenPoints;
            MapObject mapObject;
            // psize is half the visible width in map units, and it selects which layer is drawn.
            double psize = ((MapBounds.Right - MapBounds.Left)/zoom)/2;
            int curLayer = 0;
                curLayer = GetCurLevel(psize);

            if (mapLayers[curLayer].MapObjects != null)
            {
                List<Point> visibleRegions = GetVisibleRegions(curLayer);               
                for (int z = 0; z < mapLayers[curLayer].ListIndexes.Length; z++)
                {
                    for (int i = 0; i < visibleRegions.Count; i++)
                    {
                        if (visibleRegions[i].X != -1)
                        {
                            // Only objects in visible cells are moved, so other objects keep the
                            // ScreenPoints from an earlier call. An object found in several cells
                            // is moved again each time, to the same values.
                            for (int j = 0; j < mapLayers[curLayer].Regions[visibleRegions[i].X][visibleRegions[i].Y][z].Count; j++)
                            {
                                int index = mapLayers[curLayer].Regions[visibleRegions[i].X][visibleRegions[i].Y][z][j];
                                mapObject = mapLayers[curLayer].MapObjects[index];
                                for (int m = 0; m < mapLayers[curLayer].MapObjects[index].ArrayCollection.Count; m++)
                                {
                                    curPoints = mapObject.CurZoomPoints[m];                                    
                                    screenPoints = mapObject.ScreenPoints[m];

                                    // The loop runs over GlobalPoints.Count, so CurZoomPoints[m]
                                    // and ScreenPoints[m] must hold at least that many points.
                                    for (int n = 0; n < mapObject.ArrayCollection[m].GlobalPoints.Count; n++)
                                    {                                        
                                        screenPoints[n].X = curPoints[n].X + X;
                                        screenPoints[n].Y = -curPoints[n].Y + Y;
                                    }
                                }
                                mapObject.ScreenCenterPos.X = mapObject.CurCenterPos.X + X;
                                mapObject.ScreenCenterPos.Y = -mapObject.CurCenterPos.Y + Y;
                            }
                        }
                    }
                }
            }
            
            ApplyOffsetCoverage();

            for (int i = 0; i < mapZoneCollection.Count; i++)
            {
                // Zone and route screen arrays are reallocated when their length no longer matches
                // ZoomPoints. The edited zone and route are not resized, so their Points arrays
                // must already be as long as their ZoomPoints.
                if (mapZoneCollection[i].Points.Length != mapZoneCollection[i].ZoomPoints.Length)
                {
                    mapZoneCollection[i].Points = new Point[mapZoneCollection[i].ZoomPoints.Length];
                }
                for (int j = 0; j < mapZoneCollection[i].ZoomPoints.Length; j++)
                {
                    mapZoneCollection[i].Points[j].X = mapZoneCollection[i].ZoomPoints[j].X + X;
                    mapZoneCollection[i].Points[j].Y = -mapZoneCollection[i].ZoomPoints[j].Y + Y;
                }
            }
            if (editMapZoneInfo != null)
            {
                for (int j = 0; j < editMapZoneInfo.ZoomPoints.Length; j++)
                {
                    editMapZoneInfo.Points[j].X = editMapZoneInfo.ZoomPoints[j].X + X;
                    editMapZoneInfo.Points[j].Y = -editMapZoneInfo.ZoomPoints[j].Y + Y;
                }
            }

            for (int i = 0; i < mapRouteCollection.Count; i++)
            {
                if (mapRouteCollection[i].Points.Length != mapRouteCollection[i].ZoomPoints.Length)
                {
                    mapRouteCollection[i].Points = new Point[mapRouteCollection[i].ZoomPoints.Length];
                }
                for (int j = 0; j < mapRouteCollection[i].ZoomPoints.Length; j++)
                {
                    mapRouteCollection[i].Points[j].X = mapRouteCollection[i].ZoomPoints[j].X + X;
                    mapRouteCollection[i].Points[j].Y = -mapRouteCollection[i].ZoomPoints[j].Y + Y;
                }
            }
            if (editMapRouteInfo != null)
            {
                for (int j = 0; j < editMapRouteInfo.ZoomPoints.Length; j++)
                {
                    editMapRouteInfo.Points[j].X = editMapRouteInfo.ZoomPoints[j].X + X;
                    editMapRouteInfo.Points[j].Y = -editMapRouteInfo.ZoomPoints[j].Y + Y;
                }
            }
            
            // abonents pathes
            foreach (var path in abonentPathes)
            {
                // Track screen arrays are rebuilt on every call.
                path.Points = new Point[path.ZoomPoints.Length];
                for (int j = 0; j < path.Points.Length; j++)
                {
                    path.Points[j].X = path.ZoomPoints[j].X + X;
                    path.Points[j].Y = -path.ZoomPoints[j].Y + Y;
                }
            }
            if (UpdateScrolls)
            {
                // сделаем соответствие размера скролбаров - 1000, должно хватить.
                double max = 1000;
                hScrollBar.Maximum = Convert.ToInt32(max);
                // Scroll range is fixed at 1000 and the thumb size is 1000 divided by zoom, so the
                // thumb shows the visible fraction. At zoom 4, LargeChange is 250 and the travel
                // is 750; viewerX at half the width gives 375 + 125 - 125 = 375.
                hScrollBar.LargeChange = Convert.ToInt32(hScrollBar.Maximum/zoom);
                hScrollBar.Minimum = 0;
                double new_max = max - hScrollBar.LargeChange;
                int new_value = Convert.ToInt32(new_max*viewerX/kwidth + hScrollBar.LargeChange/2);
                new_value -= hScrollBar.LargeChange/2;
                if (new_value < hScrollBar.Minimum)
                    new_value = hScrollBar.Minimum;
                if (new_value > hScrollBar.Maximum)
                    new_value = hScrollBar.Maximum;
                hScrollBar.Value = new_value;

                vScrollBar.Maximum = Convert.ToInt32(max);
                vScrollBar.LargeChange = Convert.ToInt32(vScrollBar.Maximum/zoom);
                vScrollBar.Minimum = 0;
                new_max = max - vScrollBar.LargeChange;
                // The vertical bar is inverted because viewerY grows from the bottom edge: viewerY
                // at full height gives 875 - 750 - 125 = 0, the top position, and viewerY 0 gives
                // 750.
                new_value = Convert.ToInt32((vScrollBar.Maximum - vScrollBar.LargeChange/2) - (new_max*viewerY/kheight));
                new_value -= vScrollBar.LargeChange/2;
                if (new_value < vScrollBar.Minimum)
                    new_value = vScrollBar.Minimum;
                if (new_value > vScrollBar.Maximum)
                    new_value = vScrollBar.Maximum;
                vScrollBar.Value = new_value;
            }
            int d1 = Environment.TickCount;
            offsetTime = d1 - d;
        }
        
        /// <summary>
        /// вычисляет отображаемые координаты зоны
        /// </summary>
        private void ApplyZoneZoomAndOffset(int zoneId)
        {
            // Looks up the first zone with the given id; an unknown id does nothing.
            MapVectorZoneInfo zone = mapZoneCollection.FirstOrDefault(p => p.MapZoneInfo.ZoneId == zoneId);
            if (zone != null)
            {
                ApplyZoneZoomAndOffset(zone);
            }
        }

        /// <summary>
        /// Recomputes one zone's zoom points from its map coordinates and places them on screen in
        /// one step, using the same clamping and projection as ApplyOffset. Both arrays are resized
        /// to the current point count first.
        /// </summary>
        private void ApplyZoneZoomAndOffset(MapVectorZoneInfo zone)
        {
            if (!ready)
                return;
            if (Double.IsNaN(viewerX) || viewerX < 0)
                viewerX = 0;
            if (Double.IsNaN(viewerY) || viewerY < 0)
                viewerY = 0;
            if (viewerX > MapBounds.Right - MapBounds.Left)
                viewerX = MapBounds.Right - MapBounds.Left;
            if (viewerY > MapBounds.Top - MapBounds.Bottom)
                viewerY = MapBounds.Top - MapBounds.Bottom;
            var kwidth = MapBounds.Right - MapBounds.Left;
            var kheight = MapBounds.Top - MapBounds.Bottom;
            var k = MapWidth * zoom / kwidth;
            var kk = kXY * k;
            var x1 = (viewerX) * k;
            var y1 = (viewerY) * kk;
            var X = Convert.ToInt32((MapWidth / 2 - x1));
            var Y = Convert.ToInt32((MapHeight / 2 + y1));

            if (zone.MapZoneInfo.Points.Count != zone.Points.Length)
            {
                zone.Points = new Point[zone.MapZoneInfo.Points.Count];
            }
            if (zone.MapZoneInfo.Points.Count != zone.ZoomPoints.Length)
            {
                zone.ZoomPoints = new Point[zone.MapZoneInfo.Points.Count];
            }
            for (int j = 0; j < zone.ZoomPoints.Length; j++)
            {
                int x, y;
                // Convert.ToInt32 throws on NaN or on values outside the int range; such a point
                // is set to (0,0) and so lands on the map's Left/Bottom corner at screen (X, Y).
                try
                {
                    x = Convert.ToInt32((zone.MapZoneInfo.Points[j].X - MapBounds.Left) * k);
                    y = Convert.ToInt32((zone.MapZoneInfo.Points[j].Y - MapBounds.Bottom) * kk);
                }
                catch
                {
                    x = 0; y = 0;
                }
                zone.ZoomPoints[j].X = x;
                zone.ZoomPoints[j].Y = y;
                zone.Points[j].X = zone.ZoomPoints[j].X + X;
                zone.Points[j].Y = -zone.ZoomPoints[j].Y + Y;
            }
        }

        /// <summary>
        /// вычисляет отображаемые координаты маршрута
        /// </summary>
        private void ApplyRouteZoomAndOffset(int routeId)
        {
            // Looks up the first route with the given id; an unknown id does nothing.
            MapVectorRouteInfo route = mapRouteCollection.FirstOrDefault(p => p.MapRouteInfo.RouteId == routeId);
            if (route != null)
            {
                ApplyRouteZoomAndOffset(route);
            }
        }

        /// <summary>
        /// Same projection as the zone version, reading Longitude as x and Latitude as y.
        /// </summary>
        private void ApplyRouteZoomAndOffset(MapVectorRouteInfo route)
        {
            if (!ready)
                return;
            if (Double.IsNaN(viewerX) || viewerX < 0)
                viewerX = 0;
            if (Double.IsNaN(viewerY) || viewerY < 0)
                viewerY = 0;
            if (viewerX > MapBounds.Right - MapBounds.Left)
                viewerX = MapBounds.Right - MapBounds.Left;
            if (viewerY > MapBounds.Top - MapBounds.Bottom)
                viewerY = MapBounds.Top - MapBounds.Bottom;
            var kwidth = MapBounds.Right - MapBounds.Left;
            var kheight = MapBounds.Top - MapBounds.Bottom;
            var k = MapWidth * zoom / kwidth;
            var kk = kXY * k;
            var x1 = (viewerX) * k;
            var y1 = (viewerY) * kk;
            var X = Convert.ToInt32((MapWidth / 2 - x1));
            var Y = Convert.ToInt32((MapHeight / 2 + y1));

            if (route.MapRouteInfo.Points.Count != route.Points.Length)
            {
                route.Points = new Point[route.MapRouteInfo.Points.Count];
            }
            if (route.MapRouteInfo.Points.Count != route.ZoomPoints.Length)
            {
                route.ZoomPoints = new Point[route.MapRouteInfo.Points.Count];
            }
            // There is no catch here, so a coordinate that can't be converted to int throws to the
            // caller.
            for (int j = 0; j < route.ZoomPoints.Length; j++)
            {
                var x = Convert.ToInt32((route.MapRouteInfo.Points[j].Longitude - MapBounds.Left) * k);
                var y = Convert.ToInt32((route.MapRouteInfo.Points[j].Latitude - MapBounds.Bottom) * kk);
                route.ZoomPoints[j].X = x;
                route.ZoomPoints[j].Y = y;
                route.Points[j].X = route.ZoomPoints[j].X + X;
                route.Points[j].Y = -route.ZoomPoints[j].Y + Y;
            }
        }

    }
}
