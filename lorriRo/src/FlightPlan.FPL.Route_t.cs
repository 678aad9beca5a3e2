using System;
using System.Xml.Serialization;

namespace lorriRo {
	public partial class FlightPlan {
		/// <summary>
		/// The route of an FPL flight plan file: its name, index and the route points, which name
		/// waypoints of the waypoint table.
		/// </summary>
		[Serializable()]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		public class Route_t {

		    [XmlElement("route-name")]
		    public string routename;

		    [XmlElement("flight-plan-index", DataType="positiveInteger")]
		    public string flightplanindex;

		    [XmlElement("route-point")]
		    public RoutePoint_t[] routepoint;
		}
	}
}
