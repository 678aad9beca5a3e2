#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace Oanp {

  /// <summary>
  /// Kind of a broadcast message; tells which data field of PB_BcastMsg is set.
  /// </summary>
  public enum PB_BcastMsgType {
    MSG_TYPE_UNKNOWN = 0,
    BcastMsgTypeHeartbeat = 1,
    BcastMsgTypeDataGps = 2,
    BcastMsgTypeDataAdahrs = 3,
    BcastMsgTypeDataAdsb = 4,
  }

}

#endregion Designer generated code
