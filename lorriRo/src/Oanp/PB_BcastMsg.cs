/*
 * Defines a protobuf message that wraps a system ID, an endpoint UUID, a message-type enum and up
 * to four optional nested messages (heartbeat, GPS, ADAHRS, ADSB data). An unset field is
 * represented by its default value: an empty string, MSG_TYPE_UNKNOWN, or null for nested
 * messages. WriteTo and CalculateSize skip exactly those defaults, so their conditions must stay
 * identical or the computed size will not match the bytes written. Reading goes through Parser,
 * which creates a fresh instance and feeds it to MergeFrom(CodedInputStream); Equals and
 * GetHashCode cover the same seven fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Oanp {

  /// <summary>
  /// OANP 主消息
  /// </summary>
  public sealed class PB_BcastMsg : pb::IMessage<PB_BcastMsg>
      , pb::IDeepCloneable<PB_BcastMsg>
  {
    /// <summary>
    /// Parser builds each instance with the parameterless constructor and then merges input into
    /// it, so parsing always starts from default field values.
    /// </summary>
    private static readonly pb::MessageParser<PB_BcastMsg> _parser = new pb::MessageParser<PB_BcastMsg>(() => new PB_BcastMsg());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_BcastMsg> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Takes entry 0 of the message types in OanpReflection's file descriptor; this index must
      // match where this message sits in that descriptor.
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_BcastMsg() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_BcastMsg(PB_BcastMsg other) : this() {
      systemId_ = other.systemId_;
      endpointUuid_ = other.endpointUuid_;
      msgType_ = other.msgType_;
      // Strings and the enum are copied by assignment, while nested messages are deep-cloned so
      // the copy shares no mutable state with the original; a null nested message stays null.
      heartbeat_ = other.heartbeat_ != null ? other.heartbeat_.Clone() : null;
      dataGps_ = other.dataGps_ != null ? other.dataGps_.Clone() : null;
      dataAdahrs_ = other.dataAdahrs_ != null ? other.dataAdahrs_.Clone() : null;
      dataAdsb_ = other.dataAdsb_ != null ? other.dataAdsb_.Clone() : null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_BcastMsg Clone() {
      return new PB_BcastMsg(this);
    }

    /// <summary>Field number for the "system_id" field.</summary>
    public const int SystemIdFieldNumber = 1;
    private string systemId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SystemId {
      get { return systemId_; }
      set {
        // CheckNotNull rejects null with an exception, so systemId_ is never null and "unset" is
        // always the empty string, which is what the Length checks elsewhere rely on.
        systemId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "endpoint_uuid" field.</summary>
    public const int EndpointUuidFieldNumber = 2;
    private string endpointUuid_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string EndpointUuid {
      get { return endpointUuid_; }
      set {
        endpointUuid_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "msg_type" field.</summary>
    public const int MsgTypeFieldNumber = 3;
    /// <summary>
    /// MSG_TYPE_UNKNOWN marks the field as unset: WriteTo omits it, and MergeFrom never lets it
    /// overwrite an existing value.
    /// </summary>
    private global::Oanp.PB_BcastMsgType msgType_ = global::Oanp.PB_BcastMsgType.MSG_TYPE_UNKNOWN;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_BcastMsgType MsgType {
      get { return msgType_; }
      set {
        // There is no range check, so any integer cast to the enum is accepted, including values
        // read from the wire that have no named member.
        msgType_ = value;
      }
    }

    /// <summary>Field number for the "heartbeat" field.</summary>
    public const int HeartbeatFieldNumber = 4;
    /// <summary>
    /// Presence is tracked only by null-ness; assigning null clears the field and removes it from
    /// output.
    /// </summary>
    private global::Oanp.PB_Heartbeat heartbeat_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_Heartbeat Heartbeat {
      get { return heartbeat_; }
      set {
        heartbeat_ = value;
      }
    }

    /// <summary>Field number for the "data_gps" field.</summary>
    public const int DataGpsFieldNumber = 5;
    private global::Oanp.PB_Data_GPS dataGps_;
    /// <summary>
    /// 各分类数据（按需携带一个即可；也可带多个）
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_Data_GPS DataGps {
      get { return dataGps_; }
      set {
        dataGps_ = value;
      }
    }

    /// <summary>Field number for the "data_adahrs" field.</summary>
    public const int DataAdahrsFieldNumber = 6;
    private global::Oanp.PB_Data_ADAHRS dataAdahrs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_Data_ADAHRS DataAdahrs {
      get { return dataAdahrs_; }
      set {
        dataAdahrs_ = value;
      }
    }

    /// <summary>Field number for the "data_adsb" field.</summary>
    public const int DataAdsbFieldNumber = 7;
    private global::Oanp.PB_Data_ADSB dataAdsb_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_Data_ADSB DataAdsb {
      get { return dataAdsb_; }
      set {
        dataAdsb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_BcastMsg);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_BcastMsg other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SystemId != other.SystemId) return false;
      if (EndpointUuid != other.EndpointUuid) return false;
      if (MsgType != other.MsgType) return false;
      // object.Equals treats two nulls as equal and one null as unequal; otherwise it calls the
      // nested message's own Equals.
      if (!object.Equals(Heartbeat, other.Heartbeat)) return false;
      if (!object.Equals(DataGps, other.DataGps)) return false;
      if (!object.Equals(DataAdahrs, other.DataAdahrs)) return false;
      if (!object.Equals(DataAdsb, other.DataAdsb)) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // The hash starts at 1 and XORs in only non-default fields, so messages that Equals treats
      // as equal always produce the same hash.
      int hash = 1;
      if (SystemId.Length != 0) hash ^= SystemId.GetHashCode();
      if (EndpointUuid.Length != 0) hash ^= EndpointUuid.GetHashCode();
      if (MsgType != global::Oanp.PB_BcastMsgType.MSG_TYPE_UNKNOWN) hash ^= MsgType.GetHashCode();
      if (heartbeat_ != null) hash ^= Heartbeat.GetHashCode();
      if (dataGps_ != null) hash ^= DataGps.GetHashCode();
      if (dataAdahrs_ != null) hash ^= DataAdahrs.GetHashCode();
      if (dataAdsb_ != null) hash ^= DataAdsb.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces a JSON-style text form of the message, meant for logging and debugging.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (SystemId.Length != 0) {
        // Each tag byte is (field number << 3) | wire type: 10 = 1<<3|2 (length-delimited string),
        // 24 = 3<<3|0 (varint), 34 = 4<<3|2 (embedded message), and so on up to 58 for field 7.
        output.WriteRawTag(10);
        output.WriteString(SystemId);
      }
      if (EndpointUuid.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(EndpointUuid);
      }
      if (MsgType != global::Oanp.PB_BcastMsgType.MSG_TYPE_UNKNOWN) {
        output.WriteRawTag(24);
        // The enum is written as a varint of its integer value, so unnamed values still
        // round-trip.
        output.WriteEnum((int) MsgType);
      }
      if (heartbeat_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(Heartbeat);
      }
      if (dataGps_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(DataGps);
      }
      if (dataAdahrs_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(DataAdahrs);
      }
      if (dataAdsb_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(DataAdsb);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Every field adds 1 byte for its tag, because all field numbers here are at most 15, plus
      // its payload size; ComputeStringSize and ComputeMessageSize already include the length
      // prefix.
      int size = 0;
      if (SystemId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SystemId);
      }
      if (EndpointUuid.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(EndpointUuid);
      }
      if (MsgType != global::Oanp.PB_BcastMsgType.MSG_TYPE_UNKNOWN) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) MsgType);
      }
      if (heartbeat_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Heartbeat);
      }
      if (dataGps_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DataGps);
      }
      if (dataAdahrs_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DataAdahrs);
      }
      if (dataAdsb_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DataAdsb);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_BcastMsg other) {
      // Merging from null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Scalars are overwritten only when the other message holds a non-default value, so an empty
      // string in other can never clear a value set here.
      if (other.SystemId.Length != 0) {
        SystemId = other.SystemId;
      }
      if (other.EndpointUuid.Length != 0) {
        EndpointUuid = other.EndpointUuid;
      }
      if (other.MsgType != global::Oanp.PB_BcastMsgType.MSG_TYPE_UNKNOWN) {
        MsgType = other.MsgType;
      }
      // Nested messages are merged recursively rather than replaced. The existing instance is kept
      // (or created if absent), and other's non-default fields are layered onto it. For example,
      // with this.Heartbeat already set and other.Heartbeat setting different fields, the result
      // holds the union of both.
      if (other.heartbeat_ != null) {
        if (heartbeat_ == null) {
          Heartbeat = new global::Oanp.PB_Heartbeat();
        }
        Heartbeat.MergeFrom(other.Heartbeat);
      }
      if (other.dataGps_ != null) {
        if (dataGps_ == null) {
          DataGps = new global::Oanp.PB_Data_GPS();
        }
        DataGps.MergeFrom(other.DataGps);
      }
      if (other.dataAdahrs_ != null) {
        if (dataAdahrs_ == null) {
          DataAdahrs = new global::Oanp.PB_Data_ADAHRS();
        }
        DataAdahrs.MergeFrom(other.DataAdahrs);
      }
      if (other.dataAdsb_ != null) {
        if (dataAdsb_ == null) {
          DataAdsb = new global::Oanp.PB_Data_ADSB();
        }
        DataAdsb.MergeFrom(other.DataAdsb);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop; fields may arrive in any
      // order.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Unrecognised tags are skipped and discarded, since this class keeps no store of
            // unknown fields.
            input.SkipLastField();
            break;
          case 10: {
            // If a scalar field appears more than once in the input, the last occurrence wins.
            SystemId = input.ReadString();
            break;
          }
          case 18: {
            EndpointUuid = input.ReadString();
            break;
          }
          case 24: {
            // The raw integer is cast without validation, in line with the unchecked MsgType
            // setter.
            MsgType = (global::Oanp.PB_BcastMsgType) input.ReadEnum();
            break;
          }
          case 34: {
            // A nested message that appears more than once is merged into the same instance
            // instead of being replaced, matching how MergeFrom(PB_BcastMsg) combines nested
            // messages.
            if (heartbeat_ == null) {
              Heartbeat = new global::Oanp.PB_Heartbeat();
            }
            input.ReadMessage(Heartbeat);
            break;
          }
          case 42: {
            if (dataGps_ == null) {
              DataGps = new global::Oanp.PB_Data_GPS();
            }
            input.ReadMessage(DataGps);
            break;
          }
          case 50: {
            if (dataAdahrs_ == null) {
              DataAdahrs = new global::Oanp.PB_Data_ADAHRS();
            }
            input.ReadMessage(DataAdahrs);
            break;
          }
          case 58: {
            if (dataAdsb_ == null) {
              DataAdsb = new global::Oanp.PB_Data_ADSB();
            }
            input.ReadMessage(DataAdsb);
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
