/*
 * Defines the abstract contract that a concrete map view implements: loading, placing and styling
 * objects, tracks with animation, coverage, points, zones, routes and emergency state, each left
 * to the subclass. The only shared code is static: two events, raised from anywhere through
 * GetLocationStart and GetLocationFinish, which post the handlers onto the WPF dispatcher. Two
 * corner-offset tables are also provided for subclasses. Objects are addressed by integer id
 * throughout, and several drawing operations come as Begin/End pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Common;
using Common.Location;

namespace MapViewer
{
	public abstract class Map
	{
		public int GeoService;

		/// <summary>
		/// Paired by index with LoOff, the entries give (0,0), (1,0), (1,1), (0,1), (0,0): the four
		/// corners of a unit cell, ending back at the first corner so the outline closes. Each get
		/// builds a new array, so a caller that changes one cannot alter what the next caller
		/// receives.
		/// </summary>
		protected static int[] LaOff
		{
			get { return new int[]{0, 1, 1, 0, 0}; }
		}

		protected static int[] LoOff
		{
			get { return new int[]{0, 0, 1, 1, 0}; }
		}

		public static event EventHandler OnGetLocationStarted;
		/// <summary>
		/// The outer null check skips queuing work when nobody is subscribed. The lambda checks
		/// again with ?. because a handler may detach before the dispatcher runs it. BeginInvoke
		/// returns without waiting, so handlers run later on the UI thread with a null sender and
		/// null args. Application.Current must exist, so this only works inside a running WPF
		/// application.
		/// </summary>
		public static void GetLocationStart()
		{
			if (OnGetLocationStarted != null)
			{
				System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					new Action(() => OnGetLocationStarted?.Invoke(null, null)));
			}
		}

		public static event EventHandler OnGetLocationFinished;
		/// <summary>
		/// Works the same way as GetLocationStart, including the second null check inside the
		/// queued lambda.
		/// </summary>
		public static void GetLocationFinish()
		{
			if (OnGetLocationFinished != null)
			{
				System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					new Action(() => OnGetLocationFinished?.Invoke(null, null)));
			}
		}

		#region Событие выбора объекта на карте

		public delegate void EventHandlerObjectSelected(int objectId);
		/// <summary>
		/// The object id is passed together with the mouse position in screen coordinates.
		/// </summary>
		public delegate void EventHandlerMouseRightClick(int objectId, int mouseScreenX, int mouseScreenY);

		#endregion
		#region Свойства

		public abstract bool IsLoaded { get; }

		#endregion
		#region Инициализация

		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors"),
		SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults")]
		protected Map()
		{
		}

		public abstract void LoadMap();

		#endregion
		#region Освобождение ресурсов карты

		public abstract void Dispose();

		#endregion
		#region Управление объектами карты

		#region Методы

		public abstract bool Exists(int objectId);

		public abstract void ShowVeldatixObject(MapVeldatixInfo mapVeldatixInfo, bool isCenter);

		/// <summary> Переместить карту на объект и вывести показать баллуни. </summary>
		public abstract void MoveToObject(int objectId, bool showOnTop);

		/// <summary> Переместить карту на координаты. </summary>
		public abstract void MoveToPosition(double latitude, double longitude);

		public abstract void RemoveObject(int objectId);

		public abstract void SetObjectTitle(int objectId, string title);

		public abstract void SetObjectNote(int objectId, string note);

		public abstract void SetObjectNoteColor(int objectId, Color color);

		public abstract void SetObjectIcon(int objectId, string fileName);

		public abstract void SetObjectInfoVisible(int objectId, bool infoVisible);

		public abstract void SetObjectStatusColor(int objectId, Color color);

		public abstract void SetObjectStatusEmpty(int objectId);

		public abstract void ShowAll(List<int> listVeldatixId);

		public abstract void StartLookFor(int objectId);

		public abstract void StopLookFor();

		public abstract void FreezeMap(bool freeze);

		public abstract void RefreshMap();

		/// <summary>
		/// The track colour is a System.Windows.Media.Color, while the object, zone and route
		/// members take System.Drawing.Color; the two types are not interchangeable.
		/// </summary>
		public abstract void ShowTrack(List<LocationDataInfo> locationPoints, int trackThickness, System.Windows.Media.Color color, string radioAbonentName, string trackDescription, int abonentId);

		public abstract int ShowTracksCount { get; }

		public abstract List<TrackInfo> GetShowTracks();

		public abstract void AnimateTrack(int trackIndex, int speed, System.Windows.Media.Imaging.BitmapImage image);
		public abstract void ClearTracks();
		public abstract void InitialAnimateTrack(int trackIndex, System.Windows.Media.Imaging.BitmapImage image);
		public abstract void ShowTrackPoint(LocationDataInfo locationDataInfo, int trackPointIndex);
		public abstract void ShowTrackPoint(int trackPointIndex);
		public abstract void CancelAnimateTrack();

		public abstract int ShowCoverage(DisplayCoverageMapInfo coverageInfo);

		public abstract void ClearCoverage();

		public abstract string GetFileName();

		public abstract void RefreshPoints();
		public abstract void RenderPoint(PointInfo pointInfo);
		/// <summary>
		/// Each Begin call reports with a bool whether the operation started. The matching End call
		/// returns a string, and for zones and routes its two flags choose whether to finish and
		/// whether to keep the changes.
		/// </summary>
		public abstract bool BeginCreatePoint(PointInfo pointInfo);
		public abstract string EndCreatePoint();

		public abstract void RenderMapZones(ObservableCollection<MapZoneInfo> mapZoneCollection);
		public abstract void RenderZone(MapZoneInfo mapZoneInfo, bool add);
		public abstract bool BeginEditZone(int zoneId);
		public abstract string EndEditZone(bool endEdit, bool applyChange);
		public abstract bool BeginCreateZone(Color color);
		public abstract string EndCreateZone(bool endEdit, bool applyChange);

		public abstract void RenderMapRoutes(ObservableCollection<MapRouteInfo> mapRouteCollection);
		public abstract void RenderRoute(MapRouteInfo mapRouteInfo, bool add);
		public abstract bool BeginEditRoute(int routeId);
		public abstract string EndEditRoute(bool endEdit, bool applyChange);
		public abstract bool BeginCreateRoute(Color color, int radius);
		public abstract string EndCreateRoute(bool endEdit, bool applyChange);

		public abstract void SetEmergencyState(MapVeldatixInfo emergencyVeldatix, List<MapVeldatixInfo> rescueList);

		public abstract void RemoveEmergencyState();

		#endregion

		#region События

		public abstract event EventHandlerObjectSelected OnObjectSelected;
		public abstract event EventHandlerMouseRightClick OnMouseRightClick;

		public abstract event EventHandler OnShowHelp;

		public abstract event EventHandler<MapConturEventArgs> MapConturEvent;

		public abstract event EventHandler OnShowCoverage;

		#endregion

		#endregion
	}
}
