// Stand-in geo service (not the real one): a small HTTP server on 127.0.0.1 that answers the two queries
// Common.Mate sends. The real reverse-geocoding and geo-location web services can't be reached here.
//   GET /reverse?format=xml&lat=..&lon=..  ->  <reversegeocode><result>address of the nearest known place</result></reversegeocode>
//   GET /location                          ->  <query><status>success</status><lat>..</lat><lon>..</lon></query>
// Places and the location come from places.xml.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GeoService
{
	public class GeoServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly XElement data;

		public GeoServer(int port, string dataFile)
		{
			data = XElement.Load(dataFile);
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (HttpListenerException)
				{
					return;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				var answer = Answer(context.Request);
				context.Response.StatusCode = answer == null ? 404 : 200;
				context.Response.ContentType = "text/xml; charset=utf-8";
				var bytes = Encoding.UTF8.GetBytes(answer ?? "<error>not found</error>");
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		private string Answer(HttpListenerRequest request)
		{
			switch (request.Url.AbsolutePath)
			{
				case "/location":
					var location = data.Element("location");
					// Only status, lat and lon are returned, while the public geo-location
					// service's XML reply also carries fields such as country and city.
					return new XElement("query", new XElement("status", "success"),
						new XElement("lat", (string)location.Attribute("lat")), new XElement("lon", (string)location.Attribute("lon"))).ToString();
				case "/reverse":
					double lat, lon;
					if (!double.TryParse(request.QueryString["lat"], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) ||
						!double.TryParse(request.QueryString["lon"], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
						return new XElement("reversegeocode", new XElement("error", "Unable to geocode")).ToString();
					// Any valid point gets the nearest listed place however far away, whereas the
					// real reverse geocoder answers "Unable to geocode" where it has nothing near.
					var nearest = data.Elements("place").OrderBy(p => Distance(p, lat, lon)).FirstOrDefault();
					return new XElement("reversegeocode", nearest == null
						? new XElement("error", "Unable to geocode")
						: new XElement("result", new XAttribute("lat", (string)nearest.Attribute("lat")), new XAttribute("lon", (string)nearest.Attribute("lon")), nearest.Value)).ToString();
			}
			return null;
		}

		private static double Distance(XElement place, double lat, double lon)
		{
			var dLat = (double)place.Attribute("lat") - lat;
			var dLon = ((double)place.Attribute("lon") - lon) * Math.Cos(lat * Math.PI / 180);
			return dLat * dLat + dLon * dLon;
		}

		public void Dispose()
		{
			listener.Close();
		}
	}

	internal static class Program
	{
		/// <summary>GeoService.exe [port] [data file]: serves until Enter is pressed.</summary>
		private static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
			var dataFile = args.Length > 1 ? args[1] : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.xml");
			using (new GeoServer(port, dataFile))
			{
				Console.WriteLine("Geo service stand-in on http://127.0.0.1:" + port + "/ (Enter stops it)");
				Console.ReadLine();
			}
		}
	}
}
