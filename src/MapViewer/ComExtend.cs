/*
 * Relays calls made through COM on this class to the MapGoogle instance given at construction,
 * which raises the matching mouse, address, help or contour event. It also shows a message box and
 * stores the map's centre and zoom as settings under the "Map" section.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using Common;

namespace MapViewer
{
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class ComExtend
    {
        /// <summary>
        /// Receives every relayed call. It is set once in the constructor and never replaced.
        /// </summary>
        private readonly MapGoogle map;

        public ComExtend(MapGoogle map)
        {
            this.map = map;
        }

        public void ShowInfo(Object message)
        {
            MessageBox.Show(message.ToString());
        }

        public void OnMouseLeftClick(Int32 objectId, Int32 x, Int32 y)
        {
            map.RaiseMouseLeftClick(objectId, x, y);
        }

        public void OnMouseRightClick(Int32 objectId, Int32 x, Int32 y)
        {
            map.RaiseMouseRightClick(objectId, x, y);    
        }

        public void OnGetPlaceAddress(Double lat, Double lng, Int32 x, Int32 y)
        {
            map.RaiseGetPlaceAddress(lat, lng, x, y);
        }

        public void F1_Click()
        {
            map.RaiseShowHelp();
        }

        public void GetConturInfo(Double latitude1, Double longitude1, Double latitude2, Double longitude2)
        {
            map.RaiseMapConturEvent(latitude1, longitude1, latitude2, longitude2);
        }

        public void SaveGoogleMapParameters(Double latitude, Double longitude, Int32 zoom)
        {
            // A NaN coordinate means nothing is written, and zoom is skipped with it. For example,
            // NaN latitude and 30.0 longitude leave the stored settings unchanged.
            if (Double.IsNaN(latitude) || Double.IsNaN(longitude)) return;

            // With invariant culture, 55.75 is stored as "55.75" rather than "55,75" under a
            // comma-decimal locale, so the value reads back the same in any culture.
            Mate.SettingSave("Map", "GoogleMapLatitude", latitude.ToString(CultureInfo.InvariantCulture));
            Mate.SettingSave("Map", "GoogleMapLongitude", longitude.ToString(CultureInfo.InvariantCulture));
            Mate.SettingSave("Map", "GoogleMapZoom", zoom.ToString(CultureInfo.InvariantCulture));
        }
    }
}
