#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace Oanp {

  /// <summary>
  /// How the display answered a transaction request (PB_Data_TransactionReply).
  /// </summary>
  public enum PB_TransactionReplyType {
    ReplyWeight = 0,
    TransactionReplyTypeSuccess = 1,
  }

}

#endregion Designer generated code
