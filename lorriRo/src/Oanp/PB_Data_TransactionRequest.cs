/*
 * Defines three protobuf messages: a transaction request (type, payload length, filename, fetch
 * index), its reply (the same without fetch index) and a latitude/longitude point. Each field left
 * at its default is skipped by WriteTo, CalculateSize, GetHashCode and MergeFrom(message), so
 * CalculateSize must count exactly the bytes WriteTo emits. Parsing runs through the static
 * Parser, which builds an empty instance and feeds it to MergeFrom(CodedInputStream). Descriptors
 * are looked up by position in OanpReflection's message list.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
using scc = global::System.Collections;
namespace Oanp {

  #region Messages
  /// <summary>
  /// Transaction Request.
  /// </summary>
  public sealed class PB_Data_TransactionRequest : pb::IMessage<PB_Data_TransactionRequest>
  {
    /// <summary>
    /// The factory gives Parser a fresh empty message to fill on every parse.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_TransactionRequest> _parser = new pb::MessageParser<PB_Data_TransactionRequest>(() => new PB_Data_TransactionRequest());
    [global::System.Diagnostics.DebuggerNonUserCode]
    public static pb::MessageParser<PB_Data_TransactionRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static pbr::MessageDescriptor Descriptor {
      // This index must match the message's position in OanpReflection.Descriptor.MessageTypes, or
      // reflection will describe the wrong message.
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[9]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_TransactionRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_TransactionRequest(PB_Data_TransactionRequest other) : this() {
      // Copies all four fields; sharing the filename reference is harmless because .NET strings
      // are immutable.
      transactionRequestType_ = other.transactionRequestType_;
      payloadLength_ = other.payloadLength_;
      filename_ = other.filename_;
      fetchIndex_ = other.fetchIndex_;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_TransactionRequest Clone() {
      return new PB_Data_TransactionRequest(this);
    }

    public const int TransactionRequestTypeFieldNumber = 1;
    /// <summary>
    /// RequestWeight is the value every method below treats as unset, so a request of this type
    /// sends no bytes for field 1.
    /// </summary>
    private global::Oanp.PB_TransactionRequestType transactionRequestType_ = global::Oanp.PB_TransactionRequestType.RequestWeight;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public global::Oanp.PB_TransactionRequestType TransactionRequestType {
      get { return transactionRequestType_; }
      set {
        transactionRequestType_ = value;
      }
    }

    public const int PayloadLengthFieldNumber = 2;
    private int payloadLength_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public int PayloadLength {
      get { return payloadLength_; }
      set {
        payloadLength_ = value;
      }
    }

    public const int FilenameFieldNumber = 3;
    private string filename_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    public string Filename {
      get { return filename_; }
      set {
        // Rejects null, which is why the later Filename.Length checks never meet a null string.
        filename_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int FetchIndexFieldNumber = 4;
    private int fetchIndex_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public int FetchIndex {
      get { return fetchIndex_; }
      set {
        fetchIndex_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override bool Equals(object other) {
      // The as-cast yields null for any other type, so comparing with a non-request returns false.
      return Equals(other as PB_Data_TransactionRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public bool Equals(PB_Data_TransactionRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares each field by value; strings use ordinal string equality.
      if (TransactionRequestType != other.TransactionRequestType) return false;
      if (PayloadLength != other.PayloadLength) return false;
      if (Filename != other.Filename) return false;
      if (FetchIndex != other.FetchIndex) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only non-default fields, so an all-default request hashes to 1.
      int hash = 1;
      if (TransactionRequestType != global::Oanp.PB_TransactionRequestType.RequestWeight) hash ^= TransactionRequestType.GetHashCode();
      if (PayloadLength != 0) hash ^= PayloadLength.GetHashCode();
      if (Filename.Length != 0) hash ^= Filename.GetHashCode();
      if (FetchIndex != 0) hash ^= FetchIndex.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Each tag is (field number &lt;&lt; 3) | wire type: 8 is field 1 varint, 16 is field 2
    /// varint, 26 is field 3 length-delimited, and 32 is field 4 varint. For example, PayloadLength
    /// 300 writes 0x10, 0xAC, 0x02.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    public void WriteTo(pb::CodedOutputStream output) {
      if (TransactionRequestType != global::Oanp.PB_TransactionRequestType.RequestWeight) {
        output.WriteRawTag(8);
        output.WriteEnum((int) TransactionRequestType);
      }
      // A negative PayloadLength is sign-extended and written as a ten-byte varint.
      if (PayloadLength != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(PayloadLength);
      }
      if (Filename.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Filename);
      }
      if (FetchIndex != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(FetchIndex);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public int CalculateSize() {
      int size = 0;
      if (TransactionRequestType != global::Oanp.PB_TransactionRequestType.RequestWeight) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) TransactionRequestType);
      }
      if (PayloadLength != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PayloadLength);
      }
      if (Filename.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Filename);
      }
      if (FetchIndex != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(FetchIndex);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(PB_Data_TransactionRequest other) {
      if (other == null) {
        return;
      }
      if (other.TransactionRequestType != global::Oanp.PB_TransactionRequestType.RequestWeight) {
        TransactionRequestType = other.TransactionRequestType;
      }
      if (other.PayloadLength != 0) {
        PayloadLength = other.PayloadLength;
      }
      if (other.Filename.Length != 0) {
        Filename = other.Filename;
      }
      if (other.FetchIndex != 0) {
        FetchIndex = other.FetchIndex;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 8: {
            // Assigns the raw number to the backing field, so a value outside the enum's named
            // members is kept as is.
            transactionRequestType_ = (global::Oanp.PB_TransactionRequestType) input.ReadEnum();
            break;
          }
          case 16: {
            PayloadLength = input.ReadInt32();
            break;
          }
          case 26: {
            Filename = input.ReadString();
            break;
          }
          case 32: {
            FetchIndex = input.ReadInt32();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Transaction Reply.
  /// </summary>
  public sealed class PB_Data_TransactionReply : pb::IMessage<PB_Data_TransactionReply>
  {
    /// <summary>
    /// Mirrors the request without a fetch index: fields 1 to 3 keep the same numbers and tags, and
    /// ReplyWeight takes RequestWeight's place as the unset value.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_TransactionReply> _parser = new pb::MessageParser<PB_Data_TransactionReply>(() => new PB_Data_TransactionReply());
    [global::System.Diagnostics.DebuggerNonUserCode]
    public static pb::MessageParser<PB_Data_TransactionReply> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[10]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_TransactionReply() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_TransactionReply(PB_Data_TransactionReply other) : this() {
      transactionReplyType_ = other.transactionReplyType_;
      payloadLength_ = other.payloadLength_;
      filename_ = other.filename_;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_TransactionReply Clone() {
      return new PB_Data_TransactionReply(this);
    }

    public const int TransactionReplyTypeFieldNumber = 1;
    /// <summary>
    /// Because ReplyWeight counts as unset, a reply of this type writes nothing for field 1 and
    /// hashes as if the field were absent.
    /// </summary>
    private global::Oanp.PB_TransactionReplyType transactionReplyType_ = global::Oanp.PB_TransactionReplyType.ReplyWeight;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public global::Oanp.PB_TransactionReplyType TransactionReplyType {
      get { return transactionReplyType_; }
      set {
        transactionReplyType_ = value;
      }
    }

    public const int PayloadLengthFieldNumber = 2;
    private int payloadLength_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public int PayloadLength {
      get { return payloadLength_; }
      set {
        payloadLength_ = value;
      }
    }

    public const int FilenameFieldNumber = 3;
    private string filename_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    public string Filename {
      get { return filename_; }
      set {
        filename_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_TransactionReply);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public bool Equals(PB_Data_TransactionReply other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (TransactionReplyType != other.TransactionReplyType) return false;
      if (PayloadLength != other.PayloadLength) return false;
      if (Filename != other.Filename) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override int GetHashCode() {
      // Begins at 1 and XORs only non-default fields, like the request's hash.
      int hash = 1;
      if (TransactionReplyType != global::Oanp.PB_TransactionReplyType.ReplyWeight) hash ^= TransactionReplyType.GetHashCode();
      if (PayloadLength != 0) hash ^= PayloadLength.GetHashCode();
      if (Filename.Length != 0) hash ^= Filename.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void WriteTo(pb::CodedOutputStream output) {
      // Writes tags 8, 16 and 26, for fields 1 to 3, in that order.
      if (TransactionReplyType != global::Oanp.PB_TransactionReplyType.ReplyWeight) {
        output.WriteRawTag(8);
        output.WriteEnum((int) TransactionReplyType);
      }
      if (PayloadLength != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(PayloadLength);
      }
      if (Filename.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Filename);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public int CalculateSize() {
      // For example, Filename "log.bin" with other fields at their defaults gives 1 + (1 + 7) = 9
      // bytes.
      int size = 0;
      if (TransactionReplyType != global::Oanp.PB_TransactionReplyType.ReplyWeight) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) TransactionReplyType);
      }
      if (PayloadLength != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PayloadLength);
      }
      if (Filename.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Filename);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(PB_Data_TransactionReply other) {
      if (other == null) {
        return;
      }
      if (other.TransactionReplyType != global::Oanp.PB_TransactionReplyType.ReplyWeight) {
        TransactionReplyType = other.TransactionReplyType;
      }
      if (other.PayloadLength != 0) {
        PayloadLength = other.PayloadLength;
      }
      if (other.Filename.Length != 0) {
        Filename = other.Filename;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(pb::CodedInputStream input) {
      // A request's fetch index (tag 32) would reach the default branch here and be skipped.
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 8: {
            transactionReplyType_ = (global::Oanp.PB_TransactionReplyType) input.ReadEnum();
            break;
          }
          case 16: {
            PayloadLength = input.ReadInt32();
            break;
          }
          case 26: {
            Filename = input.ReadString();
            break;
          }
        }
      }
    }

  }

  public sealed class PB_Data_GeoPoint : pb::IMessage<PB_Data_GeoPoint>
  {
    /// <summary>
    /// Holds a latitude and a longitude as 32-bit floats.
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_GeoPoint> _parser = new pb::MessageParser<PB_Data_GeoPoint>(() => new PB_Data_GeoPoint());
    [global::System.Diagnostics.DebuggerNonUserCode]
    public static pb::MessageParser<PB_Data_GeoPoint> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[11]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_GeoPoint() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_GeoPoint(PB_Data_GeoPoint other) : this() {
      // Float fields copy by value, so the clone is fully independent.
      lat_ = other.lat_;
      lon_ = other.lon_;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public PB_Data_GeoPoint Clone() {
      return new PB_Data_GeoPoint(this);
    }

    public const int LatFieldNumber = 1;
    private float lat_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public float Lat {
      get { return lat_; }
      set {
        lat_ = value;
      }
    }

    public const int LonFieldNumber = 2;
    private float lon_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public float Lon {
      get { return lon_; }
      set {
        lon_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_GeoPoint);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public bool Equals(PB_Data_GeoPoint other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Uses ==/!= on floats, so a NaN coordinate makes two otherwise equal points compare
      // unequal, while -0 equals 0.
      if (Lat != other.Lat) return false;
      if (Lon != other.Lon) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override int GetHashCode() {
      int hash = 1;
      // Since -0F != 0F is false, a negative-zero coordinate counts as default here, in WriteTo
      // and in merging.
      if (Lat != 0F) hash ^= Lat.GetHashCode();
      if (Lon != 0F) hash ^= Lon.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void WriteTo(pb::CodedOutputStream output) {
      // Tags 13 and 21 are fields 1 and 2 with wire type 5, a fixed 32-bit value. For example, Lat
      // 1.5 writes 0x0D and then the little-endian bytes 00 00 C0 3F.
      if (Lat != 0F) {
        output.WriteRawTag(13);
        output.WriteFloat(Lat);
      }
      if (Lon != 0F) {
        output.WriteRawTag(21);
        output.WriteFloat(Lon);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public int CalculateSize() {
      int size = 0;
      if (Lat != 0F) {
        // A tag byte plus four fixed bytes, so a point with both coordinates set is 10 bytes and
        // the origin is 0 bytes.
        size += 1 + 4;
      }
      if (Lon != 0F) {
        size += 1 + 4;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(PB_Data_GeoPoint other) {
      if (other == null) {
        return;
      }
      if (other.Lat != 0F) {
        Lat = other.Lat;
      }
      if (other.Lon != 0F) {
        Lon = other.Lon;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 13: {
            Lat = input.ReadFloat();
            break;
          }
          case 21: {
            Lon = input.ReadFloat();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
