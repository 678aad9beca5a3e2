using System;
using System.Xml.Serialization;

namespace lorriRo {
	public partial class FlightPlan {
		/// <summary>
		/// The extensions element of an FPL file. Its content belongs to other schemas and is not read.
		/// </summary>
		[Serializable()]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		public class Extensions_t {
		}
	}
}
