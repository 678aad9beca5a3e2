#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace Oanp {

  /// <summary>
  /// Crossing-altitude constraint of a flight-plan waypoint (PB_Data_FplWpt.XingConstraint).
  /// </summary>
  public enum PB_XingConstraintType {
    XC_Type_Undefined = 0,
  }

}

#endregion Designer generated code
