namespace MapViewer
{
	/// <summary>
	/// Вид карты, открываемой MapTatuk
	/// </summary>
	public enum TatukMapType
	{
		/// <summary>Проект TatukGIS (*.ttkgp)</summary>
		TtkgpFile,
		/// <summary>Слои MapInfo, перечисленные в *.spmap</summary>
		MapInfo,
		/// <summary>Файл OpenStreetMap (*.osm)</summary>
		OsmFile,
		/// <summary>Тайлы OpenStreetMap из сети</summary>
		OsmOnline,
		/// <summary>PixelStore в базе данных</summary>
		PixelStore
	}
}
