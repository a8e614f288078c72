/*
 * Mouse input and view-menu handling for the vector map control, driven by MouseDown, MouseMove
 * and MouseUp in that order. MouseDown picks a mode: it may place a new anchor point, add a zone
 * or route vertex, open vertex properties, start a Ctrl contour, or select an object and grab a
 * vertex. MouseMove then drags the grabbed vertex, inserts a vertex at an edge midpoint, pans the
 * view or shows hover tooltips. MouseUp finishes the gesture and resets the shared fields:
 * editPoint, editPointVirt, mousePress, LeftMousePressed, RightMousePressed, RightMouseMoving and
 * MousePosition. A resize handler rebuilds the drawing bitmaps, and the menu handlers toggle
 * overlays and labels and keep their check marks in step.
 */
using Common;
using MapViewer.Forms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MapViewer
{
    partial class MapVector
    {        
        #region Обработка событий мышки

        /// <summary>
        /// Отображение координат, ктуда указывает курсор
        /// </summary>
        private void MouseMoveEventHandler(object sender, MouseEventArgs e)
        {            
            // In zone or route creation mode, the cursor position is kept in curCreatePoint so the
            // repaint can draw the segment still being placed. RenderType gets the same value
            // MouseDown sets after adding a vertex in that mode. With the left button held the
            // handler stops here, so a left drag never pans while creating. A right drag still
            // falls through to the panning code below.
            if (createMapZoneInfo != null && !createZoneComplete) // режим создания зоны 
            {
                pictureBox.Cursor = Cursors.Cross;
                curCreatePoint = new Point(e.X, e.Y);
                RenderType = 667;                
                Refresh();
                if (LeftMousePressed)
                    return;
            }
            else if (createMapRouteInfo != null && !createRouteComplete) // режим создания маршрута
            {
                pictureBox.Cursor = Cursors.Cross;
                curCreatePoint = new Point(e.X, e.Y);
                RenderType = 669;
                Refresh();
                if (LeftMousePressed)
                    return;
            }

            #region Управление конутрными линиями
            // ctrlDown alone is not trusted. GetAsyncKeyState returns a negative value while a key
            // is physically held, so a Ctrl released outside this control clears both contour
            // flags instead of continuing the contour.
            if (ctrlDown && e.Button == MouseButtons.Left)
            {
                if ((GetAsyncKeyState(Keys.LControlKey) < 0 || GetAsyncKeyState(Keys.RControlKey) < 0))
                {
                    // mousePress is set in MouseDown and cleared in MouseUp, so the contour end
                    // point follows the cursor only during a Ctrl+left drag. The return stops any
                    // panning for that move.
                    if (mousePress)
                    {
                        conturEndPoint = new Point(e.X, e.Y);
                        mouseMove = true;
                        conturCreate = true;
                        RenderType = 333;
                        pictureBox.Refresh();
                        return;
                    }
                }
                else
                {
                    ctrlDown = false;
                    conturCreate = false;
                }
            }
            #endregion

            #region Управление зоной
            // editPoint and editPointVirt are set by MouseDown on a left press and reset to -1 by
            // MouseUp. While they are set, every move edits the zone. Otherwise the move only
            // updates hover feedback.
            if (editMapZoneInfo != null)
            {
                // Dragging an existing vertex updates three index-aligned stores together: screen
                // Points, ZoomPoints relative to the map origin, and geographic
                // MapZoneInfo.Points. All three must keep the same length and order for the
                // rendering and hit tests to agree.
                if (editPoint >= 0 && LeftMousePressed && editMapZoneInfo.Points.Length > editPoint)
                {
                    // ratio is pixels per map unit at the current zoom, and (x, y) is the screen
                    // position of the map origin. For example, MapWidth 800, zoom 1 and a
                    // 400-unit-wide MapBounds give ratio 2. With viewerX 10, constX is 20 and x is
                    // 380, so a cursor at e.X 500 stores ZoomPoints X = 120.
                    double dX = MapBounds.Right - MapBounds.Left;
                    double ratio = MapWidth * zoom / dX;
                    double kRatioY = kXY * ratio;
                    double constX = viewerX * ratio;
                    double constY = viewerY * kRatioY;

                    int x = Convert.ToInt32(MapWidth / 2 - constX);
                    int y = Convert.ToInt32(MapHeight / 2 + constY);

                    editMapZoneInfo.Points[editPoint].X = e.X;
                    editMapZoneInfo.Points[editPoint].Y = e.Y;
                    editMapZoneInfo.ZoomPoints[editPoint].X = e.X - x;
                    // Screen Y grows downward, so the Y offset is taken as origin minus cursor to
                    // keep ZoomPoints Y growing upward.
                    editMapZoneInfo.ZoomPoints[editPoint].Y = y - e.Y;
                    editMapZoneInfo.MapZoneInfo.Points[editPoint] = ScreenToGlobal(new Point(e.X, e.Y));
                    RenderType = 666;
                    Refresh();
                    return;
                }
                else if (editPointVirt >= 0 && LeftMousePressed && editMapZoneInfo.Points.Length > editPointVirt)
                {
                    //Установка фиксированной точки
                    Point newPoint = new Point(e.X, e.Y);
                    // A press on an edge midpoint inserts a vertex at index editPointVirt, so it
                    // lands between vertices editPointVirt-1 and editPointVirt. For example, A,B,C
                    // with editPointVirt 1 becomes A,N,B,C. Index 0 puts the point before A, which
                    // in a closed zone sits on the edge from the last vertex back to A.
                    Point[] tempPoints = new Point[editMapZoneInfo.Points.Length + 1];
                    Point[] tempZoomPoints = new Point[editMapZoneInfo.Points.Length + 1];
                    for (int i = 0; i <= editMapZoneInfo.Points.Length; i++)
                    {
                        if (i < editPointVirt)
                        {
                            tempPoints[i] = editMapZoneInfo.Points[i];
                            tempZoomPoints[i] = editMapZoneInfo.ZoomPoints[i];
                        }
                        else if (i == editPointVirt)
                        {
                            // Same origin computation as the vertex-drag branch. The inserted
                            // point's ZoomPoints entry must use the same origin as its neighbours.
                            double dX = MapBounds.Right - MapBounds.Left;
                            double ratio = MapWidth * zoom / dX;
                            double kRatioY = kXY * ratio;
                            double constX = viewerX * ratio;
                            double constY = viewerY * kRatioY;

                            int x = Convert.ToInt32(MapWidth / 2 - constX);
                            int y = Convert.ToInt32(MapHeight / 2 + constY);

                            tempPoints[i] = newPoint;
                            tempZoomPoints[i] = new Point(e.X - x, y - e.Y);
                        }
                        else
                        {
                            tempPoints[i] = editMapZoneInfo.Points[i - 1];
                            tempZoomPoints[i] = editMapZoneInfo.ZoomPoints[i - 1];
                        }
                    }
                    // The screen arrays are replaced with the longer copies, and the geographic
                    // list is updated by Insert at the same index, so all three stores stay
                    // aligned.
                    editMapZoneInfo.Points = tempPoints;
                    editMapZoneInfo.ZoomPoints = tempZoomPoints;
                    editMapZoneInfo.MapZoneInfo.Points.Insert(editPointVirt, ScreenToGlobal(newPoint));
                    // Switching editPoint to the new vertex and clearing editPointVirt makes every
                    // later move in this drag take the vertex-drag branch. The insertion happens
                    // only once per press.
                    editPoint = editPointVirt;
                    editPointVirt = -1;
                    RenderType = 666;
                    Refresh();
                    return;
                }
                else
                {
                    // Hover feedback for zone editing: a hit is a square of half-size cornRadius
                    // around a vertex. When no vertex is hit, the same square around each edge
                    // midpoint counts, and i == 0 covers the closing edge from the last vertex to
                    // the first.
                    bool hasPoint = false;
                    for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
                        if (e.X >= editMapZoneInfo.Points[i].X - cornRadius && e.X <= editMapZoneInfo.Points[i].X + cornRadius && e.Y >= editMapZoneInfo.Points[i].Y - cornRadius && e.Y <= editMapZoneInfo.Points[i].Y + cornRadius)
                        {
                            hasPoint = true;
                            break;
                        }
                    if (!hasPoint)
                        for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
                        {
                            int vX;
                            int vY;
                            if (i == 0)
                            {
                                vX = (editMapZoneInfo.Points[0].X + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].X) / 2;
                                vY = (editMapZoneInfo.Points[0].Y + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].Y) / 2;
                            }
                            else
                            {
                                vX = (editMapZoneInfo.Points[i - 1].X + editMapZoneInfo.Points[i].X) / 2;
                                vY = (editMapZoneInfo.Points[i - 1].Y + editMapZoneInfo.Points[i].Y) / 2;
                            }
                            if (e.X >= vX - cornRadius && e.X <= vX + cornRadius && e.Y >= vY - cornRadius && e.Y <= vY + cornRadius)
                            {
                                hasPoint = true;
                                break;
                            }
                        }
                    // The cross cursor marks a vertex or midpoint that can be grabbed. The cursor
                    // is reset only while no button is held, so a cursor set by a drag is kept
                    // until MouseUp.
                    if (hasPoint)
                    {
                        //Фикисрованная точка
                        pictureBox.Cursor = Cursors.Cross;
                    }
                    else if (!mousePress && pictureBox.Cursor != null)
                    {
                        pictureBox.Cursor = null;
                    }
                }
            }
            #endregion

            #region Управление маршрутом
            else if (editMapRouteInfo != null)
            {
                // Route vertex drag mirrors the zone branch. Here the geographic value is written
                // into the existing RoutePoint as Longitude = X and Latitude = Y instead of
                // replacing the entry.
                if (editPoint >= 0 && LeftMousePressed && editMapRouteInfo.Points.Length > editPoint)
                {
                    double dX = MapBounds.Right - MapBounds.Left;
                    double ratio = MapWidth * zoom / dX;
                    double kRatioY = kXY * ratio;
                    double constX = viewerX * ratio;
                    double constY = viewerY * kRatioY;

                    int x = Convert.ToInt32(MapWidth / 2 - constX);
                    int y = Convert.ToInt32(MapHeight / 2 + constY);

                    editMapRouteInfo.Points[editPoint].X = e.X;
                    editMapRouteInfo.Points[editPoint].Y = e.Y;
                    editMapRouteInfo.ZoomPoints[editPoint].X = e.X - x;
                    editMapRouteInfo.ZoomPoints[editPoint].Y = y - e.Y;
                    System.Windows.Point t = ScreenToGlobal(new Point(e.X, e.Y));
                    editMapRouteInfo.MapRouteInfo.Points[editPoint].Longitude = t.X;
                    editMapRouteInfo.MapRouteInfo.Points[editPoint].Latitude = t.Y;
                    RenderType = 668;
                    Refresh();
                    return;
                }
                else if (editPointVirt >= 0 && LeftMousePressed && editMapRouteInfo.Points.Length > (editPointVirt + 1))
                {
                    //Установлен фиксированной точки
                    Point newPoint = new Point(e.X, e.Y);
                    Point[] tempPoints = new Point[editMapRouteInfo.Points.Length + 1];
                    Point[] tempZoomPoints = new Point[editMapRouteInfo.Points.Length + 1];
                    editPointVirt++;
                    for (int i = 0; i <= editMapRouteInfo.Points.Length; i++)
                    {
                        if (i < editPointVirt)
                        {
                            tempPoints[i] = editMapRouteInfo.Points[i];
                            tempZoomPoints[i] = editMapRouteInfo.ZoomPoints[i];
                        }
                        else if (i == editPointVirt)
                        {
                            double dX = MapBounds.Right - MapBounds.Left;
                            double ratio = MapWidth * zoom / dX;
                            double kRatioY = kXY * ratio;
                            double constX = viewerX * ratio;
                            double constY = viewerY * kRatioY;

                            int x = Convert.ToInt32(MapWidth / 2 - constX);
                            int y = Convert.ToInt32(MapHeight / 2 + constY);

                            tempPoints[i] = newPoint;
                            tempZoomPoints[i] = new Point(e.X - x, y - e.Y);
                        }
                        else
                        {
                            tempPoints[i] = editMapRouteInfo.Points[i - 1];
                            tempZoomPoints[i] = editMapRouteInfo.ZoomPoints[i - 1];
                        }
                    }
                    editMapRouteInfo.Points = tempPoints;
                    editMapRouteInfo.ZoomPoints = tempZoomPoints;
                    System.Windows.Point t = ScreenToGlobal(newPoint);
                    // RoutePoint takes latitude first, then longitude, matching how the
                    // comparisons in MouseDown pair Latitude with Y and Longitude with X. The new
                    // vertex gets an empty name and false as its last argument.
                    editMapRouteInfo.MapRouteInfo.Points.Insert(editPointVirt, new RoutePoint(t.Y, t.X, "", false));
                    editPoint = editPointVirt;
                    editPointVirt = -1;
                    RenderType = 668;
                    Refresh();
                    return;
                }
                else
                {
                    // Route hover uses the same vertex-then-midpoint test as the zone branch,
                    // including the i == 0 pairing of the first and last vertices.
                    bool hasPoint = false;
                    for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
                        if (e.X >= editMapRouteInfo.Points[i].X - cornRadius && e.X <= editMapRouteInfo.Points[i].X + cornRadius && e.Y >= editMapRouteInfo.Points[i].Y - cornRadius && e.Y <= editMapRouteInfo.Points[i].Y + cornRadius)
                        {
                            hasPoint = true;
                            break;
                        }
                    if (!hasPoint)
                        for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
                        {
                            int vX;
                            int vY;
                            if (i == 0)
                            {
                                vX = (editMapRouteInfo.Points[0].X + editMapRouteInfo.Points[editMapRouteInfo.Points.Length - 1].X) / 2;
                                vY = (editMapRouteInfo.Points[0].Y + editMapRouteInfo.Points[editMapRouteInfo.Points.Length - 1].Y) / 2;
                            }
                            else
                            {
                                vX = (editMapRouteInfo.Points[i - 1].X + editMapRouteInfo.Points[i].X) / 2;
                                vY = (editMapRouteInfo.Points[i - 1].Y + editMapRouteInfo.Points[i].Y) / 2;
                            }
                            if (e.X >= vX - cornRadius && e.X <= vX + cornRadius && e.Y >= vY - cornRadius && e.Y <= vY + cornRadius)
                            {
                                hasPoint = true;
                                break;
                            }
                        }
                    if (hasPoint)
                    {
                        //Фикисрованная точка
                        pictureBox.Cursor = Cursors.Cross;
                    }
                    else if (!mousePress && pictureBox.Cursor != null)
                    {
                        pictureBox.Cursor = null;
                    }
                }
            }
            #endregion

            // Panning with either button held. The cursor delta since the previous event is
            // converted to map units. For example, dragging 20 px right at ratio 2 lowers viewerX
            // by 10, so the map content follows the cursor. viewerY is added because screen Y runs
            // opposite to map Y.
            if (RightMousePressed || LeftMousePressed)
            {
                double dX = MapBounds.Right - MapBounds.Left;
                double ratio = MapWidth * zoom / dX;
                double kRatioY = kXY * ratio;

                double dXX = e.Location.X - MousePosition.X;
                double dYY = e.Location.Y - MousePosition.Y;

                viewerX -= (dXX / ratio);
                viewerY += (dYY / (kRatioY));

                updateInVScrool = false;
                updateInHScrool = false;

                // Setting RightMouseMoving is what lets MouseUp tell a right drag from a right
                // click. Only a click opens the context menu. Tooltips are hidden because they are
                // placed in screen positions that the pan has just moved.
                if (dXX != 0 || dYY != 0)
                {
                    if (veldatixToolTip.Active)
                    {
                        veldatixToolTip.Hide(toolTipControl);
                        veldatixToolTip.Tag = null;
                    }
                    RenderType = 10;
                    ApplyOffset(true);
                    Refresh();

                    toolTip.Hide(pictureBox);
                    pictureBox.Cursor = Cursors.SizeAll;
                    RightMouseMoving = true;
                }
            }
            else
            {
                // Hover tooltips appear only when no zone or route is being created or edited.
                // They are tried in priority order: objects, then info points, then key route
                // points. The first match wins and later lookups are skipped through
                // veldatixTooltipSetted.
                if (createMapZoneInfo == null && editMapZoneInfo == null &&
                    createMapRouteInfo == null && editMapRouteInfo == null)
                {
                    RenderType = 333;
                    Refresh();

                    bool veldatixTooltipSetted = false;
                    if (MapSettings.ShowInfoLabelOnMap == 0)//отображение подсказки при наведении на МСУ
                    {
                        int mx = e.X;
                        int my = e.Y;
                        // Objects are searched from the end of veldatixList, which CallEvent keeps
                        // with the most recently selected object last. The hit box is the object's
                        // image, centred on RenderX/RenderY, widened by 2 px on each side.
                        VeldatixObject tpVeldatix = null;
                        //Поиск (визуального) МСУ
                        for (int i = veldatixList.Count - 1; i >= 0; i--)
                            if (Math.Abs(mx - veldatixList[i].RenderX) <= 2 + (veldatixList[i].VeldatixImage.Width / 2) &&
                                Math.Abs(my - veldatixList[i].RenderY) <= 2 + (veldatixList[i].VeldatixImage.Height / 2))
                            {
                                tpVeldatix = veldatixList[i];
                                break;
                            }
                        if (tpVeldatix != null)
                        {
                            // veldatixToolTip.Tag remembers which item the tooltip is showing, so
                            // moving within the same object does not hide and re-show it on every
                            // event.
                            if (veldatixToolTip.Tag == null || tpVeldatix.ObjectId != (int)veldatixToolTip.Tag)
                            {
                                if (veldatixToolTip.Active)
                                    veldatixToolTip.Hide(toolTipControl);

                                veldatixToolTip.Tag = tpVeldatix.ObjectId;

                                // The tooltip anchor sits just right of and above the image. For
                                // example, RenderX 100 with a 20 px wide image gives Left = 113.
                                toolTipControl.Left = tpVeldatix.RenderX + (tpVeldatix.VeldatixImage.Width / 2) + 3;
                                toolTipControl.Top = (tpVeldatix.RenderY - (tpVeldatix.VeldatixImage.Height / 2) - 3);

                                veldatixToolTip.Show(tpVeldatix.Title + "\n" + tpVeldatix.Note, toolTipControl);
                            }
                            veldatixTooltipSetted = true;
                        }
                        else
                        {
                            if (veldatixToolTip.Active)
                            {
                                veldatixToolTip.Hide(toolTipControl);
                                veldatixToolTip.Tag = null;
                            }
                        }
                    }
                    if (!veldatixTooltipSetted)
                    {
                        // Info points use the rectangles cached in pointsRectList by Id. A point
                        // missing from the cache, or with ShowOnMap off, is skipped. The search
                        // runs from the end of PointsInfoCollection.
                        Common.PointInfo tmpPointInfo;
                        Point tempPoint = new Point(e.X, e.Y);
                        for (int i = MapSettings.PointsInfoCollection.Count - 1; i >= 0; i--)
                        {
                            tmpPointInfo = MapSettings.PointsInfoCollection[i];
                            if (tmpPointInfo.ShowOnMap && pointsRectList.ContainsKey(tmpPointInfo.Id))
                            {
                                //Поиск (визуального) точки
                                if (pointsRectList[tmpPointInfo.Id].Contains(tempPoint))
                                {
                                    // The point Id is stored negated in Tag so it does not match a
                                    // positive ObjectId from the object tooltip.
                                    if (veldatixToolTip.Tag == null || -tmpPointInfo.Id != (int)veldatixToolTip.Tag)
                                    {
                                        if (veldatixToolTip.Active)
                                            veldatixToolTip.Hide(toolTipControl);

                                        veldatixToolTip.Tag = -tmpPointInfo.Id;

                                        toolTipControl.Left = e.X;
                                        toolTipControl.Top = e.Y;

                                        veldatixToolTip.Show(tmpPointInfo.Name, toolTipControl);
                                    }
                                    veldatixTooltipSetted = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!veldatixTooltipSetted) //отображение наименования точки маршрута
                    {
                        // Only key points of visible routes get a tooltip, using the same square
                        // cornRadius hit box as vertex editing. The inner loop walks
                        // MapRouteInfo.Points but indexes the screen Points, so the two must have
                        // the same length.
                        foreach (MapVectorRouteInfo tpRouteInfo in mapRouteCollection)
                        {
                            if (tpRouteInfo.MapRouteInfo.IsShow)
                            {
                                if (tpRouteInfo.Points != null)
                                {
                                    for (int i = 0; i < tpRouteInfo.MapRouteInfo.Points.Count; i++)
                                    {
                                        //Ключевая точка
                                        if ((tpRouteInfo.MapRouteInfo.Points[i].IsKeyPoint) &&
                                            e.X >= tpRouteInfo.Points[i].X - cornRadius && e.X <= tpRouteInfo.Points[i].X + cornRadius &&
                                            e.Y >= tpRouteInfo.Points[i].Y - cornRadius && e.Y <= tpRouteInfo.Points[i].Y + cornRadius)
                                        {
                                            // Unlike the other lookups, this one also re-shows
                                            // when the tooltip is inactive, because Tag holds the
                                            // route id and not a per-vertex id.
                                            if (veldatixToolTip.Tag == null || tpRouteInfo.MapRouteInfo.RouteId != (int)veldatixToolTip.Tag || !veldatixToolTip.Active)
                                            {
                                                if (veldatixToolTip.Active)
                                                    veldatixToolTip.Hide(toolTipControl);

                                                veldatixToolTip.Tag = tpRouteInfo.MapRouteInfo.RouteId;

                                                toolTipControl.Left = e.X + 12;
                                                toolTipControl.Top = e.Y;

                                                veldatixToolTip.Show(tpRouteInfo.MapRouteInfo.Points[i].Name, toolTipControl);
                                            }
                                            veldatixTooltipSetted = true;
                                            break;
                                        }
                                    }
                                    if (veldatixTooltipSetted)
                                        break;
                                }
                            }
                        }
                    }
                    // Nothing is under the cursor, so a visible tooltip is hidden and Tag cleared.
                    // Otherwise returning to the same object would be treated as already shown.
                    if (!veldatixTooltipSetted)
                    {
                        if (veldatixToolTip.Active)
                        {
                            veldatixToolTip.Hide(toolTipControl);
                            veldatixToolTip.Tag = null;
                        }
                    }
                }
            }
            // The last cursor position is the reference for the next pan delta. Every path through
            // the handler that does not return early updates it.
            MousePosition = e.Location;
        }

        /// <summary>
        /// Обработка нажатия кнопки мыши
        /// </summary>
        private void MouseDown(object sender, MouseEventArgs e)
        {
            // mouseMove is cleared at every press, so a later contour drag sets it afresh. Focus
            // moves to controlMain on each press.
            mousePress = true;
            mouseMove = false;
            controlMain.Focus();

            //Определить новые координаты привязки
            if (newPointInfo != null && e.Button == MouseButtons.Left)
            {
                // Placing a new info point only changes its coordinates when the click falls
                // inside MapBounds. Top is treated as the larger Y, so a click outside the map
                // leaves the point where it was.
                System.Windows.Point geoPoint = ScreenToGlobal(new Point(e.X, e.Y));
                // Если попали в карту,
                if (geoPoint.X >= MapBounds.Left && geoPoint.X <= MapBounds.Right && geoPoint.Y >= MapBounds.Bottom && geoPoint.Y <= MapBounds.Top)
                {
                    newPointInfo.SetCoordinates(geoPoint.Y, geoPoint.X);
                    RenderType = 665;
                    Refresh();
                }
            }

            //Вычисляем координаты курсора
            if (createMapZoneInfo != null && !createZoneComplete && e.Button == MouseButtons.Left)
            {
                System.Windows.Point geoPoint = ScreenToGlobal(new Point(e.X, e.Y));
                // Если попали в карту и данные точки не дублируются, добавляем в зону
                if (geoPoint.X >= MapBounds.Left && geoPoint.X <= MapBounds.Right && geoPoint.Y >= MapBounds.Bottom && geoPoint.Y <= MapBounds.Top)
                {
                    // Only the last vertex is compared. This ignores repeated clicks on the same
                    // spot, but a point equal to an earlier, non-last vertex is still added.
                    // ApplyZoneZoomAndOffset then recomputes the screen arrays from the geographic
                    // list.
                    if (createMapZoneInfo.MapZoneInfo.Points.Count == 0 ||
                        (createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].X != geoPoint.X ||
                         createMapZoneInfo.MapZoneInfo.Points[createMapZoneInfo.MapZoneInfo.Points.Count - 1].Y != geoPoint.Y))
                    {
                        createMapZoneInfo.MapZoneInfo.Points.Add(geoPoint);
                        ApplyZoneZoomAndOffset(createMapZoneInfo);
                        RenderType = 667;
                        Refresh();
                    }
                }
            }
            else if (createMapRouteInfo != null && !createRouteComplete && e.Button == MouseButtons.Left)
            {
                System.Windows.Point geoPoint = ScreenToGlobal(new Point(e.X, e.Y));
                // Если попали в карту и данные точки не дублируются, добавляем в маршрут
                if (geoPoint.X >= MapBounds.Left && geoPoint.X <= MapBounds.Right && geoPoint.Y >= MapBounds.Bottom && geoPoint.Y <= MapBounds.Top)
                {
                    // The route branch makes the same last-point check against Longitude and
                    // Latitude before appending a new RoutePoint.
                    if (createMapRouteInfo.MapRouteInfo.Points.Count == 0 ||
                        (createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Longitude != geoPoint.X ||
                         createMapRouteInfo.MapRouteInfo.Points[createMapRouteInfo.MapRouteInfo.Points.Count - 1].Latitude != geoPoint.Y))
                    {
                        createMapRouteInfo.MapRouteInfo.Points.Add(new RoutePoint(geoPoint.Y, geoPoint.X, "", false));                        
                        ApplyRouteZoomAndOffset(createMapRouteInfo);
                        RenderType = 669;
                        Refresh();
                    }
                }
            }
            else if (editMapRouteInfo != null && e.Button == MouseButtons.Right)
            {
                // A right press on a route vertex during editing opens the vertex properties
                // dialog. Name and IsKeyPoint are written back only when the dialog returns OK.
                // The form is disposed either way.
                int objectIndex = -1;

                //Ключевая точка
                for (int i = 0; i < editMapRouteInfo.MapRouteInfo.Points.Count; i++)
                    if (e.X >= editMapRouteInfo.Points[i].X - cornRadius && e.X <= editMapRouteInfo.Points[i].X + cornRadius &&
                        e.Y >= editMapRouteInfo.Points[i].Y - cornRadius && e.Y <= editMapRouteInfo.Points[i].Y + cornRadius)
                    {
                        objectIndex = i;
                        break;
                    }

                if (objectIndex >= 0)
                {                    
                    RouteVertexForm frm = new RouteVertexForm();
                    frm.VertexName = editMapRouteInfo.MapRouteInfo.Points[objectIndex].Name;
                    frm.IsKeyPoint = editMapRouteInfo.MapRouteInfo.Points[objectIndex].IsKeyPoint;

                    if (frm.ShowDialog() == DialogResult.OK)
                    {
                        editMapRouteInfo.MapRouteInfo.Points[objectIndex].Name = frm.VertexName;
                        editMapRouteInfo.MapRouteInfo.Points[objectIndex].IsKeyPoint = frm.IsKeyPoint;
                    }
                    frm.Dispose();
                }
            }
            else if (ctrlDown && e.Button == MouseButtons.Left)
            {
                // Ctrl+left press records the contour start point. MouseMove then tracks the end
                // point, and MouseUp raises the contour event.
                conturBegPoint = new Point(e.X, e.Y);
                conturCreate = true;
            }
            else
            {
                string objectName = "";

                int mx = e.X;
                int my = e.Y;

                // A right press records the pan reference and runs selection through CallEvent.
                // This sets SelectedObjectID, which MouseUp uses to choose between the context
                // menu and OnMouseRightClick.
                if (e.Button == MouseButtons.Right)
                {
                    RightMousePressed = true;
                    MousePosition = e.Location;

                    CallEvent(mx, my, e.Button);
                    toolTip.Hide(pictureBox);
                }
                if (e.Button == MouseButtons.Left)
                {
                    LeftMousePressed = true;
                    MousePosition = e.Location;

                    // For a zone, a vertex hit sets editPoint. Only when no vertex is hit are edge
                    // midpoints tried, including the closing edge, and a hit there sets
                    // editPointVirt to that midpoint's insert index. Both start at -1 because
                    // MouseUp resets them.
                    if (editMapZoneInfo != null)
                    {
                        //Узловая точка
                        for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
                            if (e.X >= editMapZoneInfo.Points[i].X - cornRadius && e.X <= editMapZoneInfo.Points[i].X + cornRadius && e.Y >= editMapZoneInfo.Points[i].Y - cornRadius && e.Y <= editMapZoneInfo.Points[i].Y + cornRadius)
                            {
                                editPoint = i;
                                break;
                            }
                        //Фиксированная точка
                        if (editPoint < 0)
                            for (int i = 0; i < editMapZoneInfo.Points.Length; i++)
                            {
                                int vX;
                                int vY;
                                if (i == 0)
                                {
                                    vX = (editMapZoneInfo.Points[0].X + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].X) / 2;
                                    vY = (editMapZoneInfo.Points[0].Y + editMapZoneInfo.Points[editMapZoneInfo.Points.Length - 1].Y) / 2;
                                }
                                else
                                {
                                    vX = (editMapZoneInfo.Points[i - 1].X + editMapZoneInfo.Points[i].X) / 2;
                                    vY = (editMapZoneInfo.Points[i - 1].Y + editMapZoneInfo.Points[i].Y) / 2;
                                }
                                if (e.X >= vX - cornRadius && e.X <= vX + cornRadius && e.Y >= vY - cornRadius && e.Y <= vY + cornRadius)
                                {
                                    editPointVirt = i;
                                    break;
                                }
                            }                       
                    }
                    // Route midpoints start at i = 1 and have no closing edge. editPointVirt gets
                    // the index of the segment's first vertex, which MouseMove increments before
                    // inserting.
                    if (editMapRouteInfo != null)
                    {
                        //Узловая точка
                        for (int i = 0; i < editMapRouteInfo.Points.Length; i++)
                            if (e.X >= editMapRouteInfo.Points[i].X - cornRadius && e.X <= editMapRouteInfo.Points[i].X + cornRadius && e.Y >= editMapRouteInfo.Points[i].Y - cornRadius && e.Y <= editMapRouteInfo.Points[i].Y + cornRadius)
                            {
                                editPoint = i;
                                break;
                            }
                        //Фиксированная точка
                        if (editPoint < 0)
                            for (int i = 1; i < editMapRouteInfo.Points.Length; i++)
                            {
                                int vX = (editMapRouteInfo.Points[i - 1].X + editMapRouteInfo.Points[i].X) / 2;
                                int vY = (editMapRouteInfo.Points[i - 1].Y + editMapRouteInfo.Points[i].Y) / 2;
                                if (e.X >= vX - cornRadius && e.X <= vX + cornRadius && e.Y >= vY - cornRadius && e.Y <= vY + cornRadius)
                                {
                                    editPointVirt = i - 1;
                                    break;
                                }
                            }                        
                    }

                    // Object selection and the info tooltip run only when no vertex or midpoint
                    // was grabbed, so editing a shape does not also select what lies under it.
                    if (editPoint < 0 && editPointVirt < 0)
                    {
                        CallEvent(mx, my, e.Button);

                        // The map is redrawn into the detection bitmap, and the pixel under the
                        // cursor is read as a 24-bit index. For example, R 0, G 1, B 5 gives
                        // 0*65536 + 1*256 + 5 = 261, the index into CurMapLayer.MapObjects.
                        RenderMap(graphicsDetect, 1);
                        Color eventColor = bitmapDetect.GetPixel(e.X, e.Y);

                        int id = eventColor.R * 65536 + eventColor.G * 256 + eventColor.B;                        
                        toolTip.Hide(pictureBox);
                        string objectType = "";

                        // The description is looked up by PrimitiveType: 1 reads
                        // Types.PolygonsTypes, 2 reads Types.LinesTypes and 3 reads
                        // Types.LabelType. Each lookup is guarded by that table's length. If
                        // CurMapLayer is null, the name stays empty and the tooltip is still
                        // shown.
                        if (CurMapLayer != null)
                        {
                            if (id < CurMapLayer.MapObjects.Count)
                            {
                                objectName = CurMapLayer.MapObjects[id].Name;
                                if (CurMapLayer.MapObjects[id].PrimitiveType == 1 && CurMapLayer.MapObjects[id].Type < Types.PolygonsTypes.Length)
                                    objectType = Types.PolygonsTypes[CurMapLayer.MapObjects[id].Type].Description;
                                if (CurMapLayer.MapObjects[id].PrimitiveType == 2 && CurMapLayer.MapObjects[id].Type < Types.LinesTypes.Length)
                                    objectType = Types.LinesTypes[CurMapLayer.MapObjects[id].Type].Description;
                                if (CurMapLayer.MapObjects[id].PrimitiveType == 3 && CurMapLayer.MapObjects[id].Type < Types.LabelType.Length)
                                    objectType = Types.LabelType[CurMapLayer.MapObjects[id].Type].Description;
                            }
                            else
                            {
                                // Any index at or past MapObjects.Count is not an object. For
                                // example, with 500 objects, an index of 500 or more gets this
                                // marker, and the tooltip is not shown.
                                objectName = "Не определено";
                                objectType = "";
                            }
                        }

                        toolTip.ToolTipTitle = objectName;
                        if (objectName != "Не определено")
                            toolTip.Show(objectType, pictureBox, e.X, e.Y + 10, 5000);
                    }
                }
            }
        }

        /// <summary>
        /// Обработка отпускания кнопки мыши
        /// </summary>
        private void MouseUp(object sender, MouseEventArgs e)
        {            
            mousePress = false;
            // The grabbed vertex and midpoint indices are cleared on every release, so MouseMove
            // stops editing and the next MouseDown starts its hit tests from -1.
            editPoint = editPointVirt = -1;
            // In creation mode, a release only finishes a pan: the offset is reapplied and the map
            // redrawn. Clicks here add vertices in MouseDown instead.
            if (createMapZoneInfo != null || createMapRouteInfo != null)
            {
                if ((RightMousePressed && RightMouseMoving) || LeftMousePressed)
                {
                    RenderType = 0;
                    ApplyOffset(true);
                    Refresh();
                }
            }
            else if (ctrlDown && e.Button == MouseButtons.Left)
            {
                // The contour event is raised once per Ctrl+left drag. conturCreate is cleared
                // first, so a second release does not raise it again.
                if (conturCreate)
                {
                    conturCreate = false;
                    RaiseMapConturEvent();
                }
            }
            else
            {
                // A right click without movement opens the system context menu when CallEvent
                // found no object. When an object was found, OnMouseRightClick receives its id and
                // the cursor's screen position. The screen and control coordinates are also kept
                // in fields.
                if (RightMousePressed && !RightMouseMoving)
                {
                    screenX = System.Windows.Forms.Cursor.Position.X;
                    screenY = System.Windows.Forms.Cursor.Position.Y;
                    mapX = e.X;
                    mapY = e.Y;
                    if (SelectedObjectID == -1)
                        contextMenuSystem.Show(pictureBox, e.Location);
                    if (SelectedObjectID != -1 && OnMouseRightClick != null)
                    {
                        int popupScreenX = System.Windows.Forms.Cursor.Position.X;
                        int popupScreenY = System.Windows.Forms.Cursor.Position.Y;
                        OnMouseRightClick(SelectedObjectID, popupScreenX, popupScreenY);
                    }
                }
                // Any release after a pan or left press reapplies the offset and redraws,
                // completing the view change started in MouseMove.
                if ((RightMousePressed && RightMouseMoving) || LeftMousePressed)
                {
                    RenderType = 0;
                    ApplyOffset(true);
                    Refresh();
                }
            }
            // Button and drag flags are cleared unconditionally, whichever branch ran, so the next
            // gesture starts from a known state.
            RightMousePressed = false;
            LeftMousePressed = false;
            pictureBox.Cursor = Cursors.Arrow;
            RightMouseMoving = false;
            mouseMove = false;            
        }

        /// <summary>
        /// Вызов события
        /// </summary>
        private void CallEvent(int mx, int my, MouseButtons mouseButton)
        {
            // Hit-tests objects from the end of veldatixList, so the one drawn last wins. A hit is
            // either the image box widened by 2 px or the object's RectangleInfo. SelectedObjectID
            // is cleared first, so a click on empty map clears the selection.
            SelectedObjectID = -1;
            VeldatixObject sobj = null;

            for (int i = veldatixList.Count - 1; i >= 0; i--)
            {
                if (Math.Abs(mx - veldatixList[i].RenderX) <= 2 + (veldatixList[i].VeldatixImage.Width / 2) &&
                    Math.Abs(my - veldatixList[i].RenderY) <= 2 + (veldatixList[i].VeldatixImage.Height / 2) ||
                   (mx >= veldatixList[i].RectangleInfo.X && mx <= veldatixList[i].RectangleInfo.X + veldatixList[i].RectangleInfo.Width && my >= veldatixList[i].RectangleInfo.Y && my <= veldatixList[i].RectangleInfo.Y + veldatixList[i].RectangleInfo.Height))
                {
                    // sobj is set only when the hit object is not already last, which avoids a
                    // needless reorder and redraw.
                    if (i < veldatixList.Count - 1)
                        sobj = veldatixList[i];

                    SelectedObjectID = veldatixList[i].ObjectId;
                    if (OnObjectSelected != null)
                        OnObjectSelected(veldatixList[i].ObjectId);

                    break;                    
                }
            }
            //Перемещение выбранного объекта в конец коллекции, чтобы он отрисовывался поверх остальных
            if (sobj != null && mouseButton == MouseButtons.Left)
            {
                // The remove and re-add run as one step under lockObject, so other code holding
                // the same lock never sees the list without the object.
                lock (lockObject)                
                {
                    veldatixList.Remove(sobj);
                    veldatixList.Add(sobj);
                }
                Refresh();
            }
        }
                
        /// <summary>
        /// Rebuilds the drawing surfaces at the panel's new size. A 0×0 size is ignored, and each
        /// dimension is clamped to at least 1 because a Bitmap cannot be created with zero width or
        /// height.
        /// </summary>
        private void panelMain_Resize(object sender, System.EventArgs e)
        {
            if (panelMain.Width == 0 && panelMain.Height == 0)
                return;

            MapWidth = panelMain.Width;
            MapHeight = panelMain.Height;

            if (MapWidth < 1) MapWidth = 1;
            if (MapHeight < 1) MapHeight = 1;

            // прежние поверхности рисования освобождаются перед заменой
            graphics?.Dispose();
            graphicsMain?.Dispose();
            graphicsDetect?.Dispose();
            graphicsTrackAnimate?.Dispose();
            bitmapDetect?.Dispose();
            bitmapRender?.Dispose();
            bitmapMain?.Dispose();
            bitmapTrackAnimate?.Dispose();

            // All four bitmaps share one size. MouseDown reads bitmapDetect at cursor coordinates,
            // so it has to match the visible map area.
            bitmapDetect = new Bitmap(MapWidth, MapHeight);
            bitmapRender = new Bitmap(MapWidth, MapHeight);
            bitmapMain = new Bitmap(MapWidth, MapHeight);
            bitmapTrackAnimate = new Bitmap(MapWidth, MapHeight);

            // Each Graphics wraps the matching new bitmap. Drawing code that uses these fields
            // picks up the new surfaces automatically.
            graphics = Graphics.FromImage(bitmapRender);
            graphicsMain = Graphics.FromImage(bitmapMain);
            graphicsDetect = Graphics.FromImage(bitmapDetect);
            graphicsTrackAnimate = Graphics.FromImage(bitmapTrackAnimate);

            // The picture box is reduced by BorderWidth, and the scroll bars are placed along the
            // bottom and right edges in that border strip.
            pictureBox.Width = panelMain.Width - BorderWidth;
            pictureBox.Height = panelMain.Height - BorderWidth;

            hScrollBar.Top = MapHeight - BorderWidth;
            hScrollBar.Width = MapWidth - BorderWidth;
            vScrollBar.Left = MapWidth - BorderWidth;
            vScrollBar.Height = MapHeight - BorderWidth;

            // Zoom is recomputed for the new size before the offset is applied. The scale grid is
            // then reinitialised and the map redrawn.
            ApplyZoom();
            ApplyOffset(true);
            scaleGrid.Init();
            Refresh();
        }

        /// <summary>
        /// Убрать все сетки, пиктограммы.
        /// </summary>
        private void miView_10_Click(object sender, System.EventArgs e)
        {
            // Hides all four overlays and unchecks their menu items, keeping each check mark equal
            // to its overlay's Visible flag.
            mapGrid.Visible = false;
            scaleGrid.Visible = false;
            coordinates.Visible = false;
            levelViewer.Visible = false;
            miView0_1.Checked = false;
            miView0_2.Checked = false;
            miView0_3.Checked = false;
            miView0_4.Checked = false;
            Refresh();
        }

        /// <summary>
        /// Отобразить все сетки, пиктограммы.
        /// </summary>
        private void miView_0_Click(object sender, System.EventArgs e)
        {
            // Shows all four overlays and checks their menu items.
            mapGrid.Visible = true;
            scaleGrid.Visible = true;
            coordinates.Visible = true;
            levelViewer.Visible = true;
            miView0_1.Checked = true;
            miView0_2.Checked = true;
            miView0_3.Checked = true;
            miView0_4.Checked = true;
            Refresh();
        }

        /// <summary>
        /// Отобразить/убрать Линии широты и долготы
        /// </summary>
        private void miView_1_Click(object sender, System.EventArgs e)
        {    
            // Each toggle flips one overlay and copies the result to its menu item, so the check
            // mark always shows the current state.
            mapGrid.Visible = !mapGrid.Visible;
            miView0_1.Checked = mapGrid.Visible;
            Refresh();
        }

        /// <summary>
        /// Отобразить/убрать масштабную линейку
        /// </summary>
        private void miView_2_Click(object sender, System.EventArgs e)
        {
            // Toggles the scale bar and syncs its check mark.
            scaleGrid.Visible = !scaleGrid.Visible;
            miView0_2.Checked = scaleGrid.Visible;
            Refresh();
        }

        /// <summary>
        /// Отобразить/убрать координаты курсора
        /// </summary>
        private void miView_3_Click(object sender, System.EventArgs e)
        {
            // Toggles the cursor-coordinates overlay and syncs its check mark.
            coordinates.Visible = !coordinates.Visible;
            miView0_3.Checked = coordinates.Visible;
            Refresh();
        }

        /// <summary>
        /// Отобразить/убрать текущий уровень зума
        /// </summary>
        private void miView_4_Click(object sender, System.EventArgs e)
        {
            // Toggles the zoom-level overlay and syncs its check mark.
            levelViewer.Visible = !levelViewer.Visible;
            miView0_4.Checked = levelViewer.Visible;
            Refresh();
        }

        /// <summary>
        /// Убрать все подписи.
        /// </summary>
        private void miView1_10_Click(object sender, System.EventArgs e)
        {
            // Turns off road, building and city labels together and unchecks their three menu
            // items.
            ShowRoadNames = false;
            ShowBuildingNames = false;
            ShowCityNames = false;
            miView1_1.Checked = false;
            miView1_2.Checked = false;
            miView1_3.Checked = false;
            Refresh();
        }

        /// <summary>
        /// Отобразить все подписи.
        /// </summary>
        private void miView1_0_Click(object sender, System.EventArgs e)
        {
            // Turns on all three label kinds and checks their menu items.
            ShowRoadNames = true;
            ShowBuildingNames = true;
            ShowCityNames = true;
            miView1_1.Checked = true;
            miView1_2.Checked = true;
            miView1_3.Checked = true;
            Refresh();
        }

        /// <summary>
        /// Отобразить/убрать подписи улиц
        /// </summary>
        private void miView1_1_Click(object sender, System.EventArgs e)
        {
            // Flips only the road-name labels and mirrors the new value in the menu check mark.
            ShowRoadNames = !ShowRoadNames;
            miView1_1.Checked = ShowRoadNames;
            Refresh();
        }
        #endregion
    }
}
