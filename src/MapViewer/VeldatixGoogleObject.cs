/*
 * Holds the data for one object shown on the map: its id, caption text, position, icon path,
 * colours, render coordinates and a hidden flag.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MapViewer
{
    internal class VeldatixGoogleObject
    {
        public int ObjectId;

        public string Title = "";
        public string Note = "";
        public bool InfoVisible = true;

        public double Latitude;
        public double Longitude;

        public string IconFileName;

        public Color BaseColor = Color.Black;
        public Color BaseShadow = Color.Black;
        public Color NoteColor = Color.LightGray;

        public int RenderX;
        public int RenderY;

        public bool IsHide;

        /// <summary>
        /// This runs after the field initializers, so both constructors change BaseColor from Black
        /// to LightGray.
        /// </summary>
        public VeldatixGoogleObject()
        {
            IconFileName = "";
            BaseColor = Color.LightGray;
        }

        public VeldatixGoogleObject(string fileName)
        {
            // The name is resolved against the application's startup folder, so "car.png" becomes
            // StartupPath\car.png.
            IconFileName = Application.StartupPath + "\\" + fileName;
            BaseColor = Color.LightGray;
        }
    }
}
