/*
 * A latitude-longitude pair, and a coverage bitmap placed on the map by two such positions.
 * MinPosition is its north-west corner and MaxPosition its south-east one, so Min has the larger
 * latitude but the smaller longitude.
 */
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
        // Верхний левый (северо-западный) угол картинки
        public MapPosition MinPosition;
        // Нижний правый (юго-восточный) угол картинки
        public MapPosition MaxPosition;
        public System.Drawing.Bitmap Bitmap;
    }
}
