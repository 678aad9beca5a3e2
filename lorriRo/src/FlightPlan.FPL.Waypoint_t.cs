using System;
using System.Xml.Serialization;

namespace lorriRo {
	public partial class FlightPlan {
		/// <summary>
		/// A waypoint of the waypoint table of an FPL flight plan file: identifier, type, position in
		/// degrees, optional elevation in meters and a comment.
		/// </summary>
		[Serializable()]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		public class Waypoint_t {

		    [XmlIgnore()]
		    public decimal elevationField;

		    public string identifier;

		    [XmlElement("type")]
		    public WaypointType_t WPType;

		    public decimal lat;

		    public decimal lon;

		    public string comment;

		    ///<remarks/>
		    public decimal elevation {
		        get {
		            return this.elevationField;
		        }
		        set {
		            this.elevationField = value;
		        }
		    }

		    /// <summary> Whether the elevation element is present. </summary>
		    [XmlIgnore()]
		    public bool elevationSpecified;
		}
	}
}
