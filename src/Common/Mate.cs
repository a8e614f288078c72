/*
 * Shared helpers for settings in Settings.xml under the application folder, reverse geocoding and
 * geo-location over HTTP, plus small utilities. SettingLoad and SettingSave each reread the whole
 * file under one lock, so a save keeps the other keys. A missing file, or one left with no root,
 * falls back to an empty Settings root. GetPlaceAddressAsync and GetMyLocation take their service
 * URLs from those settings, else built-in ones. Both fetch XML through RequestXml and log failures
 * through ErrorHandler instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Common.Logging;

namespace Common
{
	/// <summary>
	/// Общие функции приложения
	/// </summary>
	public static class Mate
	{
		/// <summary>
		/// Папка приложения, с разделителем в конце
		/// </summary>
		public static string strAppFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

		/// <summary>
		/// Guards both the read in SettingLoad and the read-modify-write in SettingSave, so two
		/// concurrent saves can't lose each other's key.
		/// </summary>
		private static readonly object settingsLock = new object();

		private static string SettingsFileName
		{
			get { return strAppFolder + "Settings.xml"; }
		}

		/// <summary>
		/// Читает настройку; null, если её нет
		/// </summary>
		public static string SettingLoad(string section, string key)
		{
			lock (settingsLock)
			{
				// The XPath is built by concatenation, so section and key must be plain element
				// names: ("GeoService", "LocationUrl") reads Settings/GeoService/LocationUrl.
				var node = LoadSettings().SelectSingleNode("Settings/" + section + "/" + key);
				return node == null ? null : node.InnerText;
			}
		}

		/// <summary>
		/// Сохраняет настройку в файл настроек
		/// </summary>
		public static void SettingSave(string section, string key, string value)
		{
			lock (settingsLock)
			{
				var doc = LoadSettings();
				// Missing elements are created, so the first save of a key into an empty file
				// yields <Settings><Section><Key>value</Key></Section></Settings>.
				var sectionNode = doc.DocumentElement[section] ?? doc.DocumentElement.AppendChild(doc.CreateElement(section));
				var keyNode = sectionNode[key] ?? sectionNode.AppendChild(doc.CreateElement(key));
				keyNode.InnerText = value;
				SaveXml(SettingsFileName, doc);
			}
		}

		private static XmlDocument LoadSettings()
		{
			var doc = new XmlDocument();
			// With no resolver, a DTD or external entity named in the file is not fetched.
			doc.XmlResolver = null;
			try
			{
				if (File.Exists(SettingsFileName))
					doc.Load(SettingsFileName);
			}
			catch (XmlException e)
			{
				ErrorHandler.SaveError(e, ErrorType.Error, ErrorSource.MapViewer, SettingsFileName);
			}
			// Covers a missing file and a parse failure that left no root: RemoveAll clears any
			// leftover nodes before the Settings root is added, so SettingSave can rely on
			// DocumentElement.
			if (doc.DocumentElement == null)
			{
				doc.RemoveAll();
				doc.AppendChild(doc.CreateElement("Settings"));
			}
			return doc;
		}

		public static void SaveXml(string fileName, XmlDocument doc)
		{
			// The target folder is created first, so saving under a directory that doesn't exist
			// yet doesn't throw.
			CreateCommonDir(Path.GetDirectoryName(Path.GetFullPath(fileName)));
			doc.Save(fileName);
		}

		public static void CreateCommonDir(string path)
		{
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}

		[DllImport("user32.dll")]
		public static extern short GetAsyncKeyState(System.Windows.Forms.Keys vKey);

		/// <summary>
		/// Можно ли нарисовать по точкам многоугольник не менее чем из minCount вершин
		/// </summary>
		public static bool VerifyPoints(this List<System.Windows.Point> points, int minCount)
		{
			// Duplicate points count once: three clicks on one spot plus one elsewhere give 2
			// distinct points, which fails a minCount of 3.
			return points != null && points.Distinct().Count() >= minCount;
		}

		/// <summary>
		/// Без ожидания запрашивает у геосервиса geoService адрес места и показывает его в окне в точке экрана (x, y).
		/// Адрес сервиса - настройка "GeoService", "AddressUrl" + geoService ({0} - широта, {1} - долгота), ответ в формате XML Nominatim
		/// </summary>
		public static void GetPlaceAddressAsync(double latitude, double longitude, int geoService, int objectId, double x, double y)
		{
			// The request and its window run on a separate STA background thread with its own
			// message loop, so the caller doesn't wait and the window ends with the process.
			var thread = new Thread(() =>
			{
				string address;
				try
				{
					var url = SettingLoad("GeoService", "AddressUrl" + geoService);
					if (string.IsNullOrEmpty(url))
						url = "https://nominatim.openstreetmap.org/reverse?format=xml&lat={0}&lon={1}";
					var result = RequestXml(string.Format(CultureInfo.InvariantCulture, url, latitude, longitude)).SelectSingleNode("//result");
					// A reply without a result element becomes an exception, so it is logged like
					// any other failure and no window opens.
					if (result == null)
						throw new WebException("No address for " + latitude.ToString(CultureInfo.InvariantCulture) + ";" + longitude.ToString(CultureInfo.InvariantCulture));
					address = result.InnerText;
				}
				catch (Exception e)
				{
					ErrorHandler.SaveError(e, ErrorType.Error, ErrorSource.MapViewer, "GetPlaceAddress");
					return;
				}
				MapViewer.D.Init();
				var form = new System.Windows.Forms.Form
				{
					Text = MapViewer.D.W("Place address"),
					FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow,
					StartPosition = System.Windows.Forms.FormStartPosition.Manual,
					Location = new System.Drawing.Point((int)x, (int)y),
					ClientSize = new System.Drawing.Size(300, 60),
					ShowInTaskbar = false,
					TopMost = true
				};
				form.Controls.Add(new System.Windows.Forms.TextBox { Text = address, ReadOnly = true, Multiline = true, Dock = System.Windows.Forms.DockStyle.Fill });
				// Application.Run blocks this thread until the user closes the form.
				System.Windows.Forms.Application.Run(form);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Местоположение этого компьютера по геосервису (настройка "GeoService", "LocationUrl"; ответ XML с элементами lat и lon); null, если неизвестно
		/// </summary>
		public static Location.Location GetMyLocation()
		{
			try
			{
				var url = SettingLoad("GeoService", "LocationUrl");
				// The reply needs lat and lon elements anywhere in the document; invariant parsing
				// expects a point as the decimal separator, and a bad number is logged and gives
				// null.
				var doc = RequestXml(string.IsNullOrEmpty(url) ? "http://ip-api.com/xml" : url);
				var lat = doc.SelectSingleNode("//lat");
				var lon = doc.SelectSingleNode("//lon");
				if (lat == null || lon == null)
					return null;
				return new Location.Location(double.Parse(lat.InnerText, CultureInfo.InvariantCulture), double.Parse(lon.InnerText, CultureInfo.InvariantCulture));
			}
			catch (Exception e)
			{
				ErrorHandler.SaveError(e, ErrorType.Error, ErrorSource.MapViewer, "GetMyLocation");
				return null;
			}
		}

		private static XmlDocument RequestXml(string url)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			// The timeout is in milliseconds, so a service slower than ten seconds fails with a
			// WebException that the callers log.
			request.Timeout = 10000;
			request.UserAgent = "MapViewer";
			// Response and stream are disposed even when parsing the XML throws.
			using (var response = request.GetResponse())
			using (var stream = response.GetResponseStream())
			{
				var doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(stream);
				return doc;
			}
		}
	}
}
