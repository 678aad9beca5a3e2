#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace Oanp {

  /// <summary>
  /// What a PB_Data_TransactionRequest asks the display to do.
  /// </summary>
  public enum PB_TransactionRequestType {
    RequestWeight = 0,
    TransactionRequestTypeStreamConfigPush = 1,
    TransactionRequestTypeFlightPlanPush = 2,
  }

}

#endregion Designer generated code
