/*
 * Defines four protocol buffer message classes in the Oanp namespace: PB_Data_ADSB holds one byte
 * payload, PB_Data_FplWpt a single waypoint record, PB_Data_FlightPlan an ordered list of those
 * waypoints, and PB_StreamConfig three float settings. Each class parses itself from a
 * CodedInputStream tag by tag, writes itself to a CodedOutputStream, and sizes itself with
 * CalculateSize. Each class also copies, merges, compares and hashes itself field by field. A
 * field holding its default value (empty, zero or the Undefined enum member) is skipped on write
 * and ignored on merge, so a default value and an absent field look the same.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Oanp {
  #region Messages
  /// <summary>
  /// Wraps one bytes field; the debugger shows an instance through ToString, which renders it as
  /// JSON.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PB_Data_ADSB : pb::IMessage<PB_Data_ADSB>
      ,   pb::IMessage
  {
    /// <summary>
    /// Shared by all threads; the factory makes an empty instance that the parser then fills
    /// through MergeFrom(CodedInputStream).
    /// </summary>
    private static readonly pb::MessageParser<PB_Data_ADSB> _parser = new pb::MessageParser<PB_Data_ADSB>(() => new PB_Data_ADSB());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_ADSB> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 5 must match this message's position in the file descriptor that OanpReflection
      // holds; if the schema's messages are reordered, this lookup returns another message's
      // descriptor.
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[5]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // Explicit interface member so code that only holds an IMessage reaches the same static
      // descriptor.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADSB() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADSB(PB_Data_ADSB other) : this() {
      // ByteString is immutable, so sharing the reference gives an independent copy.
      rawData_ = other.rawData_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_ADSB Clone() {
      return new PB_Data_ADSB(this);
    }

    /// <summary>Field number for the "raw_data" field.</summary>
    public const int RawDataFieldNumber = 1;
    /// <summary>
    /// Starts as ByteString.Empty rather than null, so the Length checks below never throw.
    /// </summary>
    private pb::ByteString rawData_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString RawData {
      get { return rawData_; }
      set {
        // Null throws ArgumentNullException; assign ByteString.Empty to clear the payload.
        rawData_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // The as cast yields null for any other type, which the typed overload turns into false.
      return Equals(other as PB_Data_ADSB);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_ADSB other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // ByteString equality compares contents byte by byte, not references.
      if (RawData != other.RawData) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      // The hash starts at 1 and XORs in only non-default fields, so an empty payload hashes to 1,
      // matching the fact that all empty instances are equal.
      if (RawData.Length != 0) hash ^= RawData.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (RawData.Length != 0) {
        // Tag 10 is field 1 shifted left by 3 and ORed with wire type 2, length-delimited.
        output.WriteRawTag(10);
        output.WriteBytes(RawData);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (RawData.Length != 0) {
        // One tag byte plus a varint length plus the bytes; a 3-byte payload gives 1 + 1 + 3 = 5.
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(RawData);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_ADSB other) {
      if (other == null) {
        return;
      }
      // An empty payload in other is ignored, so merging can never clear data here; a non-empty
      // one replaces the current bytes rather than appending to them.
      if (other.RawData.Length != 0) {
        RawData = other.RawData;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unrecognised fields are read past and dropped, so a parse followed by a write does
            // not reproduce them.
            input.SkipLastField();
            break;
          case 10: {
            // If field 1 appears more than once, the last occurrence wins.
            RawData = input.ReadBytes();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// One waypoint: a text ident and name, an optional nested geo point, a waypoint type, elevation,
  /// and the XingAlt, XingConstraint and XingAlongTrkoffset values.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PB_Data_FplWpt : pb::IMessage<PB_Data_FplWpt>
      ,   pb::IMessage
  {
    private static readonly pb::MessageParser<PB_Data_FplWpt> _parser = new pb::MessageParser<PB_Data_FplWpt>(() => new PB_Data_FplWpt());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_FplWpt> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 6 in OanpReflection's message list; it must stay aligned with the schema order.
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[6]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FplWpt() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FplWpt(PB_Data_FplWpt other) : this() {
      ident_ = other.ident_;
      // Geo is cloned so the copy does not share the nested object with the original; a null Geo
      // stays null.
      Geo = other.geo_ != null ? other.Geo.Clone() : null;
      waypointType_ = other.waypointType_;
      name_ = other.name_;
      elevation_ = other.elevation_;
      xingAlt_ = other.xingAlt_;
      xingConstraint_ = other.xingConstraint_;
      xingAlongTrkoffset_ = other.xingAlongTrkoffset_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FplWpt Clone() {
      return new PB_Data_FplWpt(this);
    }

    /// <summary>Field number for the "Ident" field.</summary>
    public const int IdentFieldNumber = 1;
    /// <summary>
    /// Empty string is the default, so an unset Ident is never written.
    /// </summary>
    private string ident_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Ident {
      get { return ident_; }
      set {
        // Null throws ArgumentNullException; use an empty string to clear.
        ident_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Geo" field.</summary>
    public const int GeoFieldNumber = 2;
    /// <summary>
    /// Null means absent. An empty but non-null GeoPoint is still written as tag 18 followed by a
    /// zero length, so null and empty differ on the wire.
    /// </summary>
    private global::Oanp.PB_Data_GeoPoint geo_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_Data_GeoPoint Geo {
      get { return geo_; }
      set {
        // Unlike the string setters this accepts null, which clears the nested point.
        geo_ = value;
      }
    }

    /// <summary>Field number for the "WaypointType" field.</summary>
    public const int WaypointTypeFieldNumber = 3;
    /// <summary>
    /// Undefined is treated as the default: it is not written, not hashed and not copied by
    /// MergeFrom.
    /// </summary>
    private global::Oanp.PB_WptType waypointType_ = global::Oanp.PB_WptType.Undefined;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_WptType WaypointType {
      get { return waypointType_; }
      set {
        waypointType_ = value;
      }
    }

    /// <summary>Field number for the "Name" field.</summary>
    public const int NameFieldNumber = 4;
    private string name_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Elevation" field.</summary>
    public const int ElevationFieldNumber = 5;
    /// <summary>
    /// Written as an int32 varint, so a negative elevation costs 10 bytes after the tag.
    /// </summary>
    private int elevation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Elevation {
      get { return elevation_; }
      set {
        elevation_ = value;
      }
    }

    /// <summary>Field number for the "XingAlt" field.</summary>
    public const int XingAltFieldNumber = 6;
    private int xingAlt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int XingAlt {
      get { return xingAlt_; }
      set {
        xingAlt_ = value;
      }
    }

    /// <summary>Field number for the "XingConstraint" field.</summary>
    public const int XingConstraintFieldNumber = 7;
    private global::Oanp.PB_XingConstraintType xingConstraint_ = global::Oanp.PB_XingConstraintType.XC_Type_Undefined;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Oanp.PB_XingConstraintType XingConstraint {
      get { return xingConstraint_; }
      set {
        xingConstraint_ = value;
      }
    }

    /// <summary>Field number for the "XingAlongTrkoffset" field.</summary>
    public const int XingAlongTrkoffsetFieldNumber = 8;
    /// <summary>
    /// Sent as a fixed 4-byte float; exactly 0 counts as unset.
    /// </summary>
    private float xingAlongTrkoffset_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float XingAlongTrkoffset {
      get { return xingAlongTrkoffset_; }
      set {
        xingAlongTrkoffset_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_FplWpt);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_FplWpt other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Ident != other.Ident) return false;
      // object.Equals is true when both are null, false when only one is, and otherwise defers to
      // PB_Data_GeoPoint.Equals.
      if (!object.Equals(Geo, other.Geo)) return false;
      if (WaypointType != other.WaypointType) return false;
      if (Name != other.Name) return false;
      if (Elevation != other.Elevation) return false;
      if (XingAlt != other.XingAlt) return false;
      if (XingConstraint != other.XingConstraint) return false;
      // Floats are compared exactly, with no tolerance.
      if (XingAlongTrkoffset != other.XingAlongTrkoffset) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      if (Ident.Length != 0) hash ^= Ident.GetHashCode();
      // Tests the field rather than the property; an absent Geo adds nothing to the hash.
      if (geo_ != null) hash ^= Geo.GetHashCode();
      if (WaypointType != global::Oanp.PB_WptType.Undefined) hash ^= WaypointType.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (Elevation != 0) hash ^= Elevation.GetHashCode();
      if (XingAlt != 0) hash ^= XingAlt.GetHashCode();
      if (XingConstraint != global::Oanp.PB_XingConstraintType.XC_Type_Undefined) hash ^= XingConstraint.GetHashCode();
      // Each non-default field's hash is XORed in, mirroring the set of fields that Equals
      // compares.
      if (XingAlongTrkoffset != 0F) hash ^= XingAlongTrkoffset.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (Ident.Length != 0) {
        // Tag 10 is field 1 with wire type 2; the strings go out as a UTF-8 length prefix and
        // body.
        output.WriteRawTag(10);
        output.WriteString(Ident);
      }
      if (geo_ != null) {
        // Tag 18 is field 2 with wire type 2; WriteMessage writes the nested size and then its
        // bytes.
        output.WriteRawTag(18);
        output.WriteMessage(Geo);
      }
      if (WaypointType != global::Oanp.PB_WptType.Undefined) {
        // Tag 24 is field 3 with wire type 0, a varint holding the enum's integer value.
        output.WriteRawTag(24);
        output.WriteEnum((int) WaypointType);
      }
      if (Name.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Name);
      }
      if (Elevation != 0) {
        // Tags 40, 48 and 56 are fields 5, 6 and 7, each with wire type 0.
        output.WriteRawTag(40);
        output.WriteInt32(Elevation);
      }
      if (XingAlt != 0) {
        output.WriteRawTag(48);
        output.WriteInt32(XingAlt);
      }
      if (XingConstraint != global::Oanp.PB_XingConstraintType.XC_Type_Undefined) {
        output.WriteRawTag(56);
        output.WriteEnum((int) XingConstraint);
      }
      if (XingAlongTrkoffset != 0F) {
        // Tag 69 is field 8 shifted by 3 (64) plus wire type 5, fixed 32-bit.
        output.WriteRawTag(69);
        output.WriteFloat(XingAlongTrkoffset);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (Ident.Length != 0) {
        // Every tag here is below 128, so each costs 1 byte; an Ident of "WPT1" adds 1 + 1 + 4 =
        // 6.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Ident);
      }
      if (geo_ != null) {
        // The nested size is computed again here, so it must match what WriteMessage emits.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Geo);
      }
      if (WaypointType != global::Oanp.PB_WptType.Undefined) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) WaypointType);
      }
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (Elevation != 0) {
        // An Elevation of 1500 takes a 2-byte varint, giving 3; an Elevation of -1 gives 1 + 10 =
        // 11.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Elevation);
      }
      if (XingAlt != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(XingAlt);
      }
      if (XingConstraint != global::Oanp.PB_XingConstraintType.XC_Type_Undefined) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) XingConstraint);
      }
      if (XingAlongTrkoffset != 0F) {
        // A float is always 4 bytes, so no helper call is needed.
        size += 1 + 4;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_FplWpt other) {
      if (other == null) {
        return;
      }
      // Only non-default values are copied, so a zero or empty field in other never overwrites a
      // value set here.
      if (other.Ident.Length != 0) {
        Ident = other.Ident;
      }
      // The nested point is merged, not replaced: fields set in other.Geo overwrite, and the rest
      // of this Geo is kept. An empty point is created first when this side has none.
      if (other.geo_ != null) {
        if (geo_ == null) {
          geo_ = new global::Oanp.PB_Data_GeoPoint();
        }
        Geo.MergeFrom(other.Geo);
      }
      if (other.WaypointType != global::Oanp.PB_WptType.Undefined) {
        WaypointType = other.WaypointType;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.Elevation != 0) {
        Elevation = other.Elevation;
      }
      if (other.XingAlt != 0) {
        XingAlt = other.XingAlt;
      }
      if (other.XingConstraint != global::Oanp.PB_XingConstraintType.XC_Type_Undefined) {
        XingConstraint = other.XingConstraint;
      }
      if (other.XingAlongTrkoffset != 0F) {
        XingAlongTrkoffset = other.XingAlongTrkoffset;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 10: {
            Ident = input.ReadString();
            break;
          }
          case 18: {
            // Several occurrences of field 2 all merge into the same nested object rather than
            // replacing it.
            if (geo_ == null) {
              geo_ = new global::Oanp.PB_Data_GeoPoint();
            }
            input.ReadMessage(geo_);
            break;
          }
          case 24: {
            // The number is cast straight to the enum and stored in the backing field, so a value
            // with no named member is kept as that number.
            waypointType_ = (global::Oanp.PB_WptType) input.ReadEnum();
            break;
          }
          case 34: {
            Name = input.ReadString();
            break;
          }
          case 40: {
            Elevation = input.ReadInt32();
            break;
          }
          case 48: {
            XingAlt = input.ReadInt32();
            break;
          }
          case 56: {
            // The same direct cast applies to the XingConstraint value.
            xingConstraint_ = (global::Oanp.PB_XingConstraintType) input.ReadEnum();
            break;
          }
          case 69: {
            // Reads the 4 bytes written under tag 69.
            XingAlongTrkoffset = input.ReadFloat();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// A named flight plan with an ordered waypoint list, an ActiveIndex integer and a
  /// UserVisibleAppName string.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PB_Data_FlightPlan : pb::IMessage<PB_Data_FlightPlan>
      ,   pb::IMessage
  {
    private static readonly pb::MessageParser<PB_Data_FlightPlan> _parser = new pb::MessageParser<PB_Data_FlightPlan>(() => new PB_Data_FlightPlan());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_Data_FlightPlan> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 7 in OanpReflection's message list; it must stay aligned with the schema order.
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[7]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FlightPlan() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FlightPlan(PB_Data_FlightPlan other) : this() {
      name_ = other.name_;
      activeIndex_ = other.activeIndex_;
      // The list is cloned, so adding or removing waypoints in the copy leaves the original's list
      // unchanged.
      waypoint_ = other.waypoint_.Clone();
      userVisibleAppName_ = other.userVisibleAppName_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_Data_FlightPlan Clone() {
      return new PB_Data_FlightPlan(this);
    }

    /// <summary>Field number for the "Name" field.</summary>
    public const int NameFieldNumber = 1;
    private string name_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ActiveIndex" field.</summary>
    public const int ActiveIndexFieldNumber = 2;
    /// <summary>
    /// Nothing here checks ActiveIndex against Waypoint.Count; 0 is the default and is not written.
    /// </summary>
    private int activeIndex_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int ActiveIndex {
      get { return activeIndex_; }
      set {
        activeIndex_ = value;
      }
    }

    /// <summary>Field number for the "Waypoint" field.</summary>
    public const int WaypointFieldNumber = 3;
    /// <summary>
    /// Tag 26 is field 3 with wire type 2; each waypoint is written as its own tagged,
    /// length-prefixed record.
    /// </summary>
    private static readonly pb::FieldCodec<global::Oanp.PB_Data_FplWpt> _repeated_waypoint_codec
        = pb::FieldCodec.ForMessage(26, global::Oanp.PB_Data_FplWpt.Parser);
    /// <summary>
    /// Read-only and never null; callers change the waypoints by editing this list in place, as
    /// there is no setter.
    /// </summary>
    private readonly pbc::RepeatedField<global::Oanp.PB_Data_FplWpt> waypoint_ = new pbc::RepeatedField<global::Oanp.PB_Data_FplWpt>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Oanp.PB_Data_FplWpt> Waypoint {
      get { return waypoint_; }
    }

    /// <summary>Field number for the "UserVisibleAppName" field.</summary>
    public const int UserVisibleAppNameFieldNumber = 4;
    private string userVisibleAppName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string UserVisibleAppName {
      get { return userVisibleAppName_; }
      set {
        userVisibleAppName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_Data_FlightPlan);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_Data_FlightPlan other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Name != other.Name) return false;
      if (ActiveIndex != other.ActiveIndex) return false;
      // List equality needs the same count and equal waypoints in the same order.
      if(!waypoint_.Equals(other.waypoint_)) return false;
      if (UserVisibleAppName != other.UserVisibleAppName) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (ActiveIndex != 0) hash ^= ActiveIndex.GetHashCode();
      // The list's hash is always XORed in, even when the list is empty.
      hash ^= waypoint_.GetHashCode();
      if (UserVisibleAppName.Length != 0) hash ^= UserVisibleAppName.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (Name.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Name);
      }
      if (ActiveIndex != 0) {
        // Tag 16 is field 2 with wire type 0.
        output.WriteRawTag(16);
        output.WriteInt32(ActiveIndex);
      }
      // Writes one record per waypoint in list order, and nothing for an empty list; its position
      // keeps the output in field-number order.
      waypoint_.WriteTo(output, _repeated_waypoint_codec);
      if (UserVisibleAppName.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(UserVisibleAppName);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (ActiveIndex != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ActiveIndex);
      }
      // Each waypoint adds 1 tag byte, its length varint and its body. Two waypoints of 20 and 30
      // bytes add (1 + 1 + 20) + (1 + 1 + 30) = 54.
      size += waypoint_.CalculateSize(_repeated_waypoint_codec);
      if (UserVisibleAppName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(UserVisibleAppName);
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_Data_FlightPlan other) {
      if (other == null) {
        return;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.ActiveIndex != 0) {
        ActiveIndex = other.ActiveIndex;
      }
      // Waypoints from other are appended after the existing ones, not substituted. Merging a
      // 3-waypoint plan into a 2-waypoint plan leaves 5.
      waypoint_.Add(other.waypoint_);
      if (other.UserVisibleAppName.Length != 0) {
        UserVisibleAppName = other.UserVisibleAppName;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 10: {
            Name = input.ReadString();
            break;
          }
          case 16: {
            ActiveIndex = input.ReadInt32();
            break;
          }
          case 26: {
            // Each tag 26 record adds one waypoint, so parsing into a non-empty instance extends
            // its list.
            waypoint_.AddEntriesFrom(input, _repeated_waypoint_codec);
            break;
          }
          case 34: {
            UserVisibleAppName = input.ReadString();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Three float settings, each sent as a fixed 4-byte value when non-zero.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PB_StreamConfig : pb::IMessage<PB_StreamConfig>
      ,   pb::IMessage
  {
    private static readonly pb::MessageParser<PB_StreamConfig> _parser = new pb::MessageParser<PB_StreamConfig>(() => new PB_StreamConfig());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<PB_StreamConfig> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 8 in OanpReflection's message list; it must stay aligned with the schema order.
      get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_StreamConfig() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_StreamConfig(PB_StreamConfig other) : this() {
      gpsFreqHz_ = other.gpsFreqHz_;
      adahrsFreqHz_ = other.adahrsFreqHz_;
      adsbOn_ = other.adsbOn_;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PB_StreamConfig Clone() {
      return new PB_StreamConfig(this);
    }

    /// <summary>Field number for the "gps_freq_Hz" field.</summary>
    public const int GpsFreqHzFieldNumber = 1;
    private float gpsFreqHz_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float GpsFreqHz {
      get { return gpsFreqHz_; }
      set {
        gpsFreqHz_ = value;
      }
    }

    /// <summary>Field number for the "adahrs_freq_Hz" field.</summary>
    public const int AdahrsFreqHzFieldNumber = 2;
    private float adahrsFreqHz_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AdahrsFreqHz {
      get { return adahrsFreqHz_; }
      set {
        adahrsFreqHz_ = value;
      }
    }

    /// <summary>Field number for the "adsb_on" field.</summary>
    public const int AdsbOnFieldNumber = 3;
    /// <summary>
    /// Stored and sent as a float like the other two fields; any non-zero value is written and 0 is
    /// left out.
    /// </summary>
    private float adsbOn_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public float AdsbOn {
      get { return adsbOn_; }
      set {
        adsbOn_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as PB_StreamConfig);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(PB_StreamConfig other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (GpsFreqHz != other.GpsFreqHz) return false;
      if (AdahrsFreqHz != other.AdahrsFreqHz) return false;
      if (AdsbOn != other.AdsbOn) return false;
      return true;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      // An all-zero config hashes to 1.
      if (GpsFreqHz != 0F) hash ^= GpsFreqHz.GetHashCode();
      if (AdahrsFreqHz != 0F) hash ^= AdahrsFreqHz.GetHashCode();
      if (AdsbOn != 0F) hash ^= AdsbOn.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      if (GpsFreqHz != 0F) {
        // Tags 13, 21 and 29 are fields 1, 2 and 3 with wire type 5, fixed 32-bit.
        output.WriteRawTag(13);
        output.WriteFloat(GpsFreqHz);
      }
      if (AdahrsFreqHz != 0F) {
        output.WriteRawTag(21);
        output.WriteFloat(AdahrsFreqHz);
      }
      if (AdsbOn != 0F) {
        output.WriteRawTag(29);
        output.WriteFloat(AdsbOn);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (GpsFreqHz != 0F) {
        // Each non-zero field costs 5 bytes, so all three give 15 and an all-zero config gives 0,
        // an empty message.
        size += 1 + 4;
      }
      if (AdahrsFreqHz != 0F) {
        size += 1 + 4;
      }
      if (AdsbOn != 0F) {
        size += 1 + 4;
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(PB_StreamConfig other) {
      if (other == null) {
        return;
      }
      // A zero in other cannot reset a non-zero value here; to set 0, assign the property
      // directly.
      if (other.GpsFreqHz != 0F) {
        GpsFreqHz = other.GpsFreqHz;
      }
      if (other.AdahrsFreqHz != 0F) {
        AdahrsFreqHz = other.AdahrsFreqHz;
      }
      if (other.AdsbOn != 0F) {
        AdsbOn = other.AdsbOn;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 13: {
            // Repeated occurrences of a field leave the last value read.
            GpsFreqHz = input.ReadFloat();
            break;
          }
          case 21: {
            AdahrsFreqHz = input.ReadFloat();
            break;
          }
          case 29: {
            AdsbOn = input.ReadFloat();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
