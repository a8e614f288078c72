namespace MapViewer
{
    public struct MapPosition
    {
        public double Latitude;
        public double Longitude;

        public MapPosition(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    public struct DisplayCoverageMapInfo
    {
        public MapPosition MinPosition;
        public MapPosition MaxPosition;
        public System.Drawing.Bitmap Bitmap;
    }
}
