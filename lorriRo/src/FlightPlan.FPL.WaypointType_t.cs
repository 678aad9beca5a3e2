using System;
using System.Xml.Serialization;

namespace lorriRo {
	public partial class FlightPlan {
		/// <summary>
		/// The waypoint types of an FPL file, written as the texts the format defines.
		/// </summary>
		[Serializable()]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		public enum WaypointType_t {

		    [XmlEnum("USER WAYPOINT")]
		    USERWAYPOINT,

		    AIRPORT,

		    NDB,

		    VOR,

		    INT,

		    [XmlEnum("INT-VRP")]
		    INTVRP,
		}
	}
}
