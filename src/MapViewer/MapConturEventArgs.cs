/*
 * Carries a list of integer ids through an event and holds process-wide map display settings in
 * static properties. The tile server URL starts at a fixed default. The static constructor reads
 * an override from an XML file in the app folder, and the setter writes a non-default URL to that
 * file or deletes the file on reset.
 */
using System.Collections.Generic;
using Common;

namespace MapViewer
{
	public class MapConturEventArgs : System.EventArgs
	{
		public List<int> VeldatixIds { get; private set; }

		public MapConturEventArgs(List<int> veldatixIds)
		{
			VeldatixIds = veldatixIds;
		}
	}

	public static class MapSettings
	{
		public static int ShowInfoLabelOnMap { get; set; }

		public static int MapIconFormat { get; set; }

		private static string osmTilesUrl;
		public static string OsmTilesUrl
		{
			get { return osmTilesUrl; }
			set
			{
				// An unchanged value returns early, so the file is not rewritten.
				if (osmTilesUrl == value)
				{
					return;
				}
				// Null, empty or the default URL resets to the default and deletes the file, so
				// the next start also uses the default.
				if (string.IsNullOrEmpty(value) || value == "http://b.tile.openstreetmap.org/")
				{
					osmTilesUrl = "http://b.tile.openstreetmap.org/";
					if (System.IO.File.Exists(Mate.strAppFolder + "OsmTiles.xml"))
					{
						System.IO.File.Delete(Mate.strAppFolder + "OsmTiles.xml");
					}
				} 
				else
				{
					osmTilesUrl = value;
					var doc = new System.Xml.XmlDocument();
					var element = doc.CreateElement("OsmTiles");
					var attr = doc.CreateAttribute("Path");
					attr.Value = value;
					if (element.Attributes != null)
					{
						element.Attributes.Append(attr);
					}
					doc.AppendChild(element);
					// Stores one OsmTiles element whose Path attribute the static constructor
					// reads back.
					Mate.SaveXml(Mate.strAppFolder + "OsmTiles.xml", doc);
				}
			}
		}

		public static List<PointInfo> PointsInfoCollection { get; private set; }

		static MapSettings()
		{
			ShowInfoLabelOnMap = 2;
			MapIconFormat = 0;
			PointsInfoCollection = new List<PointInfo>();

			osmTilesUrl = "http://b.tile.openstreetmap.org/";
			if (System.IO.File.Exists(Mate.strAppFolder + "OsmTiles.xml"))
			{
				try
				{
					var doc = new System.Xml.XmlDocument();
					doc.XmlResolver = null;
					doc.Load(Mate.strAppFolder + "OsmTiles.xml");
					if (doc.DocumentElement != null)
					{
						// A missing Path attribute throws here, and the exception is logged below,
						// keeping the default URL.
						osmTilesUrl = doc.DocumentElement.Attributes["Path"].Value;
					}
				}
				catch (System.Exception e)
				{
					Common.Logging.ErrorHandler.SaveError(e, Common.Logging.ErrorType.ComponentLogic, Common.Logging.ErrorSource.MapComponent, "");
				}
			}
		}
	}
}
