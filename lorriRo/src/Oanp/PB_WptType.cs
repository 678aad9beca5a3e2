#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace Oanp {

  /// <summary>
  /// Kind of a flight-plan waypoint (PB_Data_FplWpt.WaypointType).
  /// </summary>
  public enum PB_WptType {
    Undefined = 0,
    WptTypeAirport = 1,
    WptTypeVor = 2,
    WptTypeUser = 3,
    WptTypeFix = 4,
    WptTypeLatLon = 5,
    WptTypePresentPositionLatLon = 6,
  }

}

#endregion Designer generated code
