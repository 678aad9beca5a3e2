using System;
using System.Globalization;
using System.Xml;

namespace lorriRo
{
	/// <summary>
	/// Reads GPX 1.0/1.1 files: a route's points become flight plan waypoints.
	/// </summary>
	public static class GpxProcessor
	{
		/// <summary>
		/// Loads the GPX document; throws when the file is missing or not XML.
		/// </summary>
		public static XmlDocument LoadGpxFile(string fileName)
		{
			var doc = new XmlDocument();
			doc.Load(fileName);

			if (doc.DocumentElement == null || doc.DocumentElement.LocalName != "gpx")
				throw new FormatException("Not a GPX file: " + fileName);

			return doc;
		}

		/// <summary>
		/// The route points (rtept) as waypoints, in order; without a route the waypoints (wpt),
		/// and without those the track points (trkpt). A point's name, when it has one, names
		/// the waypoint.
		/// </summary>
		public static WaypointList GpxToWaypoints(XmlDocument gpx)
		{
			var list = new WaypointList(null);

			XmlNodeList points = gpx.SelectNodes("//*[local-name()='rtept']");
			if (points.Count == 0)
				points = gpx.SelectNodes("//*[local-name()='wpt']");
			if (points.Count == 0)
				points = gpx.SelectNodes("//*[local-name()='trkpt']");

			foreach (XmlNode point in points)
			{
				var latAttr = point.Attributes["lat"];
				var lonAttr = point.Attributes["lon"];
				if (latAttr == null || lonAttr == null)
					continue;

				double lat = double.Parse(latAttr.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
				double lon = double.Parse(lonAttr.Value, NumberStyles.Float, CultureInfo.InvariantCulture);

				var wpt = new Waypoint(list, Coordinate.FromDegrees(lat, lon));

				XmlNode nameNode = null;
				foreach (XmlNode child in point.ChildNodes)
				{
					if (child.LocalName == "name")
						nameNode = child;
				}

				if (nameNode != null && !string.IsNullOrWhiteSpace(nameNode.InnerText))
				{
					string name = nameNode.InnerText.Trim();
					wpt.ManuallySetDerivedValues(name, name, name, name);
					wpt.UserName = name;
				}

				list.Add(wpt);
			}

			return list;
		}
	}
}
