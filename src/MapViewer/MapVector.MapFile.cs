/*
 * Handles user input on a vector map view and loads map data from a sectioned text file into zoom
 * layers. Double-clicks and Escape add or remove vertices of a zone or route being drawn; arrow
 * and plus/minus keys pan and zoom; pressing and then releasing Ctrl reports the objects inside a
 * screen contour through MapConturEvent. LoadFromFile reads the file line by line as a state
 * machine, and ParseObject fills the shared objectPoints, curLayer and curEndLevel fields that the
 * [END handling then turns into MapObjects. After parsing, the loader computes map bounds, indexes
 * objects by primitive type and orders polygons by type; GetCurLevel later picks a layer from a
 * degree value.
 */
using Common.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;

namespace MapViewer
{
    public partial class MapVector : Map
    {
        /// <summary>
        /// Adds a vertex to the zone being created, or, if no unfinished zone exists, to the route
        /// being created. The click is converted to global coordinates and kept only inside
        /// MapBounds, where Y runs from Bottom up to Top. A click on the same spot as the last
        /// vertex is not added again.
        /// </summary>
        private void pictureBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (createMapZoneInfo != null && !createZoneComplete && e.Button == MouseButtons.Left)
            {
                System.Windows.Point point = ScreenToGlobal(new System.Drawing.Point(e.X, e.Y));
                if (point.X >= MapBounds.Left && point.X <= MapBounds.Right &&
                    point.Y >= MapBounds.Bottom && point.Y <= MapBounds.Top)
                {
                    if (createMapZoneInfo.MapZoneInfo.Points.Count == 0 ||
                        createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].X != point.X ||
                        createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].Y != point.Y)
                    {
                        createMapZoneInfo.MapZoneInfo.Points.Add(point);
                        // The new vertex is projected into screen space before the redraw, so it
                        // shows up at once.
                        ApplyZoneZoomAndOffset(createMapZoneInfo);
                        RenderType = 0x29b;
                        Refresh();
                    }
                    // A zone counts as complete once it has three or more vertices. This check
                    // runs even when a duplicate click was ignored.
                    createZoneComplete = createMapZoneInfo.MapZoneInfo.Points.Count > 2;
                }
            }
            else if (createMapRouteInfo != null && !createRouteComplete && e.Button == MouseButtons.Left)
            {
                System.Windows.Point point = ScreenToGlobal(new System.Drawing.Point(e.X, e.Y));
                if (point.X >= MapBounds.Left && point.X <= MapBounds.Right &&
                    point.Y >= MapBounds.Bottom && point.Y <= MapBounds.Top)
                {
                    if (createMapRouteInfo.MapRouteInfo.Points.Count == 0 ||
                        createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Longitude != point.X ||
                        createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Latitude != point.Y)
                    {
                        // Y is passed first and X second. The duplicate check above compares
                        // Longitude with X and Latitude with Y, so both places must keep the same
                        // order.
                        createMapRouteInfo.MapRouteInfo.Points.Add(new RoutePoint(point.Y, point.X, "", false));
                        ApplyRouteZoomAndOffset(createMapRouteInfo);
                        RenderType = 0x29d;
                        Refresh();
                    }
                    // A route needs only two points to be complete, one fewer than a zone.
                    createRouteComplete = createMapRouteInfo.MapRouteInfo.Points.Count > 1;
                }
            }
        }

        private void controlMain_KeyDown(object sender, KeyEventArgs e)
        {
            // The pan step is one fiftieth of the current scale grid length, and the vertical step
            // is also divided by kXY. For example, a grid length of 5.0 moves the view by 0.1 per
            // key press.
            double kx = this.scaleGrid.GetCurScaleLenX() / 50.0;
            double ky = this.scaleGrid.GetCurScaleLenY() / 50.0 / kXY;
            switch (e.KeyCode)
            {
                case Keys.Up:
                case Keys.NumPad8:
                    viewerY = viewerY + ky;
                    break;
                case Keys.Down:
                case Keys.NumPad2:
                    viewerY = viewerY - ky;
                    break;
                case Keys.Left:
                case Keys.NumPad4:
                    viewerX = viewerX - kx;
                    break;
                case Keys.Right:
                case Keys.NumPad6:
                    viewerX = viewerX + kx;
                    break;
                case Keys.Add:
                case Keys.Oemplus:
                    // Zoom changes by a factor, not by a fixed amount. With ZoomFactor 2, a zoom
                    // of 4 becomes 8 on plus and 2 on minus.
                    zoom = zoom * this.ZoomFactor;
                    break;
                case Keys.Subtract:
                case Keys.OemMinus:
                    zoom = zoom / this.ZoomFactor;
                    break;
                case Keys.F1:
                    System.EventHandler eh = OnShowHelp;
                    if (eh != null) eh(null, null);
                    break;
                case Keys.F3:
                    // F3 is passed on by moving focus to the hosted Windows Forms control and
                    // sending the key there synchronously.
                    windowsFormsHost.Focus();
                    System.Windows.Forms.SendKeys.SendWait("{F3}");
                    break;
                case Keys.Escape:
                    // Escape undoes the last vertex, with the same precedence as the double-click:
                    // an unfinished zone first, then an unfinished route. Nothing happens when no
                    // points exist.
                    if (createMapZoneInfo != null && !createZoneComplete && createMapZoneInfo.MapZoneInfo.Points.Count > 0)
                    {
                        createMapZoneInfo.MapZoneInfo.Points.RemoveAt(createMapZoneInfo.MapZoneInfo.Points.Count - 1);
                        ApplyZoneZoomAndOffset(createMapZoneInfo);
                        RenderType = 0x29b;
                        Refresh();
                    }
                    else if (createMapRouteInfo != null && !createRouteComplete && createMapRouteInfo.MapRouteInfo.Points.Count > 0)
                    {
                        createMapRouteInfo.MapRouteInfo.Points.RemoveAt(createMapRouteInfo.MapRouteInfo.Points.Count - 1);
                        ApplyRouteZoomAndOffset(createMapRouteInfo);
                        RenderType = 0x29d;
                        Refresh();
                    }
                    break;
            }
            // After a zoom key, the scroll-update flags are cleared and the zoom is applied before
            // the offset, then the view is redrawn.
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Subtract || e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.OemMinus)
            {
                updateInVScrool = false;
                updateInHScrool = false;
                ApplyZoom();
                ApplyOffset(true);
                Refresh();
            }
            // Arrow and numpad keys have already moved viewerX or viewerY in the switch above.
            // Only the offset has to be reapplied here.
            if (e.KeyCode == Keys.NumPad8 || e.KeyCode == Keys.Up || e.KeyCode == Keys.NumPad2 || e.KeyCode == Keys.Down ||
                e.KeyCode == Keys.NumPad4 || e.KeyCode == Keys.Left || e.KeyCode == Keys.NumPad6 || e.KeyCode == Keys.Right)
            {
                updateInHScrool = false;
                updateInVScrool = false;
                ApplyOffset(true);
                Refresh();
            }
            // This key cancels any mouse drag state and resets the cursor. ctrlDown is armed only
            // when GetAsyncKeyState reports neither mouse button as held down (a non-negative
            // result).
            if (e.KeyValue == 0x11)
            {
                RightMousePressed = false;
                LeftMousePressed = false;
                RightMouseMoving = false;
                pictureBox.Cursor = System.Windows.Forms.Cursors.Arrow;
                if ( GetAsyncKeyState(Keys.LButton) >= 0 && GetAsyncKeyState(Keys.RButton) >= 0 )
                {
                    controlMain.Focus();
                    ctrlDown = true;
                }
            }
        }

        /// <summary>
        /// Releasing the same key after it was armed ends contour creation, if a contour was
        /// started. It reports the enclosed objects and redraws with the contour render type.
        /// </summary>
        private void controlMain_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyValue == 0x11 && ctrlDown)
            {
                ctrlDown = false;
                if (conturCreate)
                {
                    conturCreate = false;
                    RaiseMapConturEvent();
                    RenderType = 333;
                    pictureBox.Refresh();
                }
            }
        }

        private void pictureBox_LostFocus(object sender, EventArgs e)
        {
            if (this.toolTip != null)
                this.toolTip.Hide(this.pictureBox);
        }

        /// <summary>
        /// Builds a screen rectangle and reports the ObjectId of each entry in veldatixList whose
        /// render position lies inside it, edges included. Nothing is built when no handler is
        /// attached.
        /// </summary>
        public void RaiseMapConturEvent()
        {
            EventHandler<MapConturEventArgs> eh = MapConturEvent;
            if (eh == null) return;
            System.Drawing.Rectangle rect;
            if (mouseMove)
            {
                // The corners are normalised, so the drag direction does not matter. For example,
                // a begin point of (50,80) and an end point of (10,20) give the rectangle
                // (10,20,40,60).
                System.Drawing.Point topLeftPoint = new System.Drawing.Point(Math.Min(conturBegPoint.X, conturEndPoint.X),
                    Math.Min(conturBegPoint.Y, conturEndPoint.Y));
                System.Drawing.Point bottomRightPoint = new System.Drawing.Point(Math.Max(conturBegPoint.X, conturEndPoint.X),
                    Math.Max(conturBegPoint.Y, conturEndPoint.Y));
                rect = new System.Drawing.Rectangle(topLeftPoint.X, topLeftPoint.Y,
                    bottomRightPoint.X - topLeftPoint.X, bottomRightPoint.Y - topLeftPoint.Y);
            }
            else
            {
                // Without a drag, the rectangle is an icon-sized square centred on the click. For
                // a MapIconFormat of 0 it is 20 px wide, so a click at (100,100) gives
                // (90,90,20,20); any other format gives 28 px.
                int iconSize = MapSettings.MapIconFormat == 0 ? 20 : 28;
                int iconHalfSize = iconSize / 2;
                rect = new System.Drawing.Rectangle(conturBegPoint.X - iconHalfSize, conturBegPoint.Y - iconHalfSize,
                    iconSize, iconSize);
            }

            List<int> objectIds = veldatixList.Where(veldatix => veldatix.RenderX >= rect.Left && veldatix.RenderX <= rect.Left + rect.Width &&
                veldatix.RenderY >= rect.Top && veldatix.RenderY <= rect.Top + rect.Height).Select(veldatix => veldatix.ObjectId).ToList();
            eh(this, new MapConturEventArgs(objectIds));
        }

        /// <summary>
        /// Returns 1 on success and -1 if the file is missing or parsing throws, in which case the
        /// error is logged as fatal. The map layers, countries and bounds are rebuilt from scratch
        /// on every call.
        /// </summary>
        private int LoadFromFile(string fileName)
        {
            if (!IsFileExist(fileName))
                return -1;
            ready = false;
            string[] lines = null;
            try
            {
                int numberOfLines;
                ReadLinesFromFile(fileName, ref lines, out numberOfLines);
                int row = 0;
                int curState = 0;
                countries = new List<Country>();
                Region curRegion=null;
                MapObject curMapObject=null;
                ProgressBarLoad progrssLoad = new ProgressBarLoad(this, fileName, 50, numberOfLines);
                ClearLevelsPoints();
                for (int i = 0; i < objectPoints.Length; i++)
                {
                    objectPoints[i] = null;
                }
                // The [END check runs before the switch, so the closing line is handled with state
                // 0 and is never parsed as object data. The section-header checks run after the
                // switch, so a header line is still seen under the previous state.
                while (row < numberOfLines)
                {
                    string line = lines[row];
                    row++;
                    if (line.Contains("[END"))
                    {
                        // Each layer slot that collected points becomes its own MapObject, copying
                        // the name, primitive type and type of the parsed object. Objects whose
                        // Type is above 65535 are dropped.
                        if (curLayer != -1)
                        {
                            for (int i = 0; i < objectPoints.Length; i++)
                            {
                                if (objectPoints[i] != null && curMapObject.Type <= 65535)
                                {
                                    MapObject cmo = new MapObject();
                                    cmo.Name = curMapObject.Name;
                                    cmo.PrimitiveType = curMapObject.PrimitiveType;
                                    cmo.Type = curMapObject.Type;
                                    cmo.ArrayCollection = objectPoints[i];
                                    // ScreenPoints and CurZoomPoints get one array per point
                                    // collection, each sized to that collection's global point
                                    // count.
                                    cmo.ScreenPoints = new System.Drawing.Point[cmo.ArrayCollection.Count][];
                                    cmo.CurZoomPoints = new System.Drawing.Point[cmo.ArrayCollection.Count][];
                                    cmo.EndLevel = curEndLevel;
                                    for (int k = 0; k < cmo.ArrayCollection.Count; k++)
                                    {
                                        cmo.ScreenPoints[k] = new System.Drawing.Point[cmo.ArrayCollection[k].GlobalPoints.Count];
                                        cmo.CurZoomPoints[k] = new System.Drawing.Point[cmo.ArrayCollection[k].GlobalPoints.Count];
                                    }
                                    if (curEndLevel == -1)
                                        mapLayers[i].MapObjects.Add(cmo);
                                    // When an EndLevel was given, the same instance is shared by
                                    // layers i through curEndLevel inclusive. For example, Data0
                                    // with EndLevel=2 puts one object into layers 0, 1 and 2.
                                    if (curEndLevel != -1)
                                    {
                                        for (int level = i; level < curEndLevel + 1; level++)
                                            mapLayers[level].MapObjects.Add(cmo);
                                    }
                                    objectPoints[i] = new List<PointCollection>();
                                }
                            }
                        }
                        ClearLevelsPoints();
                        // State and layer tracking are reset, so the next section starts clean.
                        curState = 0;
                        curLayer = -1;
                        curEndLevel = -1;
                    }
                    switch (curState)
                    {
                        // The header that opened the section fixes the primitive type: 1 for a
                        // polygon, 2 for a polyline, 3 for a point. Each following line goes to
                        // ParseObject.
                        case 1:
                            curMapObject.PrimitiveType = 1;
                            ParseObject(line, curMapObject, row);
                            break;
                        case 2:
                            curMapObject.PrimitiveType = 2;
                            ParseObject(line, curMapObject, row);
                            break;
                        case 3:
                            curMapObject.PrimitiveType = 3;
                            ParseObject(line, curMapObject, row);
                            break;
                        case 13:
                            if (line.Contains("Levels="))
                            {
                                // The seven characters of "Levels=" are skipped. The count creates
                                // that many empty layers and switches to state 131, where the
                                // LevelN lines fill in each layer.
                                int levelsNumber = Convert.ToInt32(line.Substring(7, line.Length - 7));
                                mapLayers = new List<MapLayer>();
                                for (int i = 0; i < levelsNumber; i++)
                                {
                                    MapLayer maplayer = new MapLayer();
                                    mapLayers.Add(maplayer);
                                }
                                curState = 131;
                            }
                            break;
                        case 131:
                            if (line.Contains("Level") && !line.Contains("LevelRange"))
                            {
                                int pos = line.IndexOf('=');
                                // A line such as "Level3=2" sets layer 3 to zoom 2 and Degree to
                                // 360 / 2^2 = 90. LevelRange lines are excluded.
                                int index = Convert.ToInt32(line.Substring(5, pos - 5));
                                mapLayers[index].Zoom = Convert.ToInt32(line.Substring(pos + 1, line.Length - pos - 1));
                                mapLayers[index].Degree = 360 / Math.Pow(2, mapLayers[index].Zoom);
                                mapLayers[index].MapObjects = new List<MapObject>();
                            }
                            break;
                        case 20:
                            if (line.Contains("Country"))
                            {
                                int pos = line.IndexOf('=');
                                Country country = new Country();
                                country.Name = line.Substring(pos + 1, line.Length - pos - 1);
                                countries.Add(country);
                            }
                            break;
                        case 30:
                            if (line.Contains("Region"))
                            {
                                int pos = line.IndexOf('=');
                                curRegion = new Region();
                                curRegion.Name = line.Substring(pos + 1, line.Length - pos - 1);
                            }
                            // CountryIdx is one-based, so CountryIdx=1 adds the current region to
                            // countries[0]. The region is added only if a Region line came before
                            // it.
                            if (line.Contains("CountryIdx"))
                            {
                                int pos = line.IndexOf('=');
                                int index = Convert.ToInt32(line.Substring(pos + 1, line.Length - pos - 1)) - 1;
                                if (countries[index].Regions == null)
                                    countries[index].Regions = new List<Region>();
                                if (curRegion != null)
                                {
                                    countries[index].Regions.Add(curRegion);
                                }
                            }
                            break;
                        case 40:
                            if (line.Contains("City"))
                            {
                                int pos = line.IndexOf('=');
                                City city = new City();
                                city.Name = line.Substring(pos + 1, line.Length - pos - 1);
                            }
                            break;
                        default:
                            break;
                    }

                    if (line == "[POLYGON]" || line == "[RGN80]")
                    {
                        curState = 1;
                    }
                    if (line == "[POLYLINE]" || line == "[RGN40]")
                    {
                        curState = 2;
                    }
                    if (line == "[POI]" || line == "[RGN20]" || line == "[RGN10]")
                    {
                        curState = 3;
                    }
                    // Each object header starts a new MapObject, which the following lines fill
                    // until [END.
                    if (line == "[POLYLINE]" || line == "[POLYGON]" || line == "[POI]" || line == "[RGN80]" || line == "[RGN40]" || line == "[RGN20]" || line == "[RGN10]")
                    {
                        curMapObject = new MapObject();
                    }
                    if (line == "[IMG ID]")
                    {
                        curState = 13;
                    }
                    if (line == "[Countries]")
                    {
                        curState = 20;
                    }
                    if (line == "[Regions]")
                    {
                        curState = 30;
                    }
                    if (line == "[Cities]")
                    {
                        curState = 40;
                    }
                    progrssLoad.Draw(row);
                }
                // The bounds start inverted (Left above Right, Bottom above Top), so the first
                // point sets all four sides. Every global point on every layer then widens them.
                MapBounds.Left = 1000;
                MapBounds.Top = -1000;
                MapBounds.Right = -1000;
                MapBounds.Bottom = 1000;
                for (int i = 0; i < mapLayers.Count; i++)
                {
                    for (int k = 0; k < mapLayers[i].MapObjects.Count; k++)
                    {
                        for (int j = 0; j < mapLayers[i].MapObjects[k].ArrayCollection.Count; j++)
                        {
                            for (int r = 0; r < mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints.Count; r++)
                            {
                                if (MapBounds.Left > mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].X)
                                    MapBounds.Left = mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].X;
                                if (MapBounds.Right < mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].X)
                                    MapBounds.Right = mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].X;

                                if (MapBounds.Bottom > mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].Y)
                                    MapBounds.Bottom = mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].Y;
                                if (MapBounds.Top < mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].Y)
                                    MapBounds.Top = mapLayers[i].MapObjects[k].ArrayCollection[j].GlobalPoints[r].Y;
                            }
                        }
                    }
                }
                viewerX = (MapBounds.Right - MapBounds.Left) / 2;
                viewerY = (MapBounds.Top - MapBounds.Bottom) / 2;
                PreparePoints();
                for (int i = 0; i < mapLayers.Count; i++)
                {
                    // Each layer gets three index lists, one per primitive type, selected by
                    // PrimitiveType - 1. An object index is added once for each of its point
                    // collections that has screen points.
                    mapLayers[i].ListIndexes = new List<int>[3];
                    for (int z = 0; z < mapLayers[i].ListIndexes.Length; z++)
                    {
                        mapLayers[i].ListIndexes[z] = new List<int>();
                    }
                    for (int k = 0; k < mapLayers[i].MapObjects.Count; k++)
                    {
                        for (int j = 0; j < mapLayers[i].MapObjects[k].ArrayCollection.Count; j++)
                        {
                            if (mapLayers[i].MapObjects[k].ScreenPoints[j] != null && mapLayers[i].MapObjects[k].ScreenPoints[j].Length != 0)
                            {
                                int index = mapLayers[i].MapObjects[k].PrimitiveType - 1;
                                mapLayers[i].ListIndexes[index].Add(k);
                            }
                        }
                    }
                }

                // The polygon list of each layer is reordered by Type with one bucket per 16-bit
                // type, which keeps file order within a type. For example, indices [5,7,9] with
                // types [0x4B,0x01,0x4B] become [7,5,9].
                List<int>[] tempTypes = new List<int>[65536];
                for (int level = 0; level < mapLayers.Count; level++)
                {
                    for (int i = 0; i < tempTypes.Length; i++)
                    {
                        tempTypes[i] = new List<int>();
                    }
                    for (int i = 0; i < mapLayers[level].ListIndexes[0].Count; i++)
                    {
                        int indexTemp = mapLayers[level].ListIndexes[0][i];
                        int type = mapLayers[level].MapObjects[indexTemp].Type;
                        if (type < 65536)
                        {
                            tempTypes[type].Add(indexTemp);
                        }
                    }
                    int k = 0;
                    for (int i = 0; i < tempTypes.Length; i++)
                    {
                        for (int j = 0; j < tempTypes[i].Count; j++)
                        {
                            mapLayers[level].ListIndexes[0][k] = tempTypes[i][j];
                            k++;
                        }
                    }
                }

                // The line array is cleared, so the file text is no longer referenced from it.
                for (int i = 0; i < numberOfLines; i++)
                {
                    lines[i] = null;
                }
            }
            catch(Exception exception)
            {
                ErrorHandler.SaveError(exception, ErrorType.Fatal, ErrorSource.OpenMapFile);
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Forgets the point collections gathered per layer for the current object.
        /// </summary>
        void ClearLevelsPoints()
        {
            for (int i = 0; i < objectPoints.Length; i++)
            {
                objectPoints[i] = null;
            }
        }

        /// <summary>
        /// Reads one key=value line of an object section and updates curLayer, curEndLevel,
        /// objectPoints and the object's type and label.
        /// </summary>
        void ParseObject(string line, MapObject curMapObject, int row)
        {
            if (line.Contains("Levels="))
            {

                string strCurLayer = line.Substring(7, line.Length - 7);

                try
                {
                    // The row was already incremented by the caller, so the error message shows
                    // the one-based line number.
                    curLayer = Convert.ToInt32(strCurLayer, 10);
                }
                catch
                {
                    MyErrorHandler.Show("Line read error. Line = " + row);
                }
            }
            #region Type
            if (line.Contains("Type="))
            {
                // The substring starts at index 7, past "Type=0x", so "Type=0x4B" yields "4B" and
                // parses as hex to 75. If parsing fails, the type falls back to 1.
                string strType = line.Substring(7, line.Length - 7);
                int type = 0;
                try
                {
                    type = Convert.ToInt32(strType, 16);
                    curMapObject.Type = type;
                }
                catch
                {
                    curMapObject.Type = 1;
                }
            }
            #endregion
            if (line.Contains("Label="))
            {
                curMapObject.Name = line.Substring(6, line.Length - 6);
                if (curMapObject.Name.Contains("~["))
                {
                    // When the label contains "~[", its first seven characters are removed.
                    curMapObject.Name = curMapObject.Name.Substring(7);
                }
            }
            if (line.Contains("Data"))
            {
                int pos = line.IndexOf('=');
                // The layer number is the text between "Data" and '=', so "Data0=..." uses layer
                // 0. Several DataN lines for the same layer add further collections to that
                // layer's list.
                curLayer = Convert.ToInt32(line.Substring(4, pos - 4));
                string emvokedCoordinates = line.Substring(pos + 1, line.Length - pos - 1);
                points = new PointCollection();
                if (objectPoints[curLayer] == null)
                    objectPoints[curLayer] = new List<PointCollection>();
                EnvokeCoordinates(emvokedCoordinates, points);
                objectPoints[curLayer].Add(points);
            }
            if (line.Contains("EndLevel"))
            {
                int pos = line.IndexOf('=');
                // The last layer this object also appears in, used when [END is reached.
                curEndLevel = Convert.ToInt32(line.Substring(pos + 1, line.Length - pos - 1));
            }
            if (line.Contains("Origin"))
            {
                int pos = line.IndexOf('=');
                // Origin takes its layer from the digits after "Origin" only when no layer has
                // been set yet. It replaces that layer's list with a single collection.
                if (curLayer == -1) curLayer = Convert.ToInt32(line.Substring(6, pos - 6));
                string emvokedCoordinates = line.Substring(pos + 1, line.Length - pos - 1);
                points = new PointCollection();
                objectPoints[curLayer] = new List<PointCollection>();
                EnvokeCoordinates(emvokedCoordinates, points);
                objectPoints[curLayer].Add(points);
            }
        }

        /// <summary>
        /// n is one past the highest layer that has objects, and it is the fallback result. The
        /// first layer among those whose Degree times 300 reaches curDegree selects the layer below
        /// it, or layer 0. For example, with one layer at zoom 1 (180 * 300 = 54000), a curDegree
        /// of 60000 matches no layer and returns n - 1. If no layer has objects, the result is -1.
        /// </summary>
        int GetCurLevel(double curDegree)
        {
            int n=0;
            for (int i = 0; i < mapLayers.Count; i++)
            {
                if (mapLayers[i].MapObjects.Count != 0)
                    n = i +1;
            }
            int curLevel = n-1;
            for (int i = 0; i < n; i++)
            {
                if (mapLayers[i].Degree * 300 >= curDegree)
                {
                    curLevel = i != 0 ? i - 1 : 0;
                    break;
                }
            }
            return curLevel;
        }
    }
}
