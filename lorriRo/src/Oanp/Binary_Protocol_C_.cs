/*
 * Defines two protocol buffer message types for the Google.Protobuf runtime: a heartbeat record
 * carrying identity, network endpoint, product strings and a nested capability set, and that
 * capability set of seven flags. Each type follows the same cycle: CalculateSize predicts the byte
 * count, WriteTo emits each non-default field as a one-byte tag followed by its value, and
 * MergeFrom(CodedInputStream) reads tags until the input ends and assigns or merges each known
 * field. Fields left at their defaults (empty string, zero, false, null) are never written, so a
 * decoded message cannot tell a default from an absent field. The heartbeat owns its capability
 * set: cloning deep-copies it, and merging or parsing fills it in place, creating it only when
 * first needed.
 */
using pb = global::Google.Protobuf;

namespace Oanp {
    /// <summary>
    /// Message with twelve fields numbered 1 to 12; the eight string fields are never null, and
    /// Capabilities is the only field that can be null, which is how its absence is represented.
    /// </summary>
    public sealed class PB_Heartbeat : global::Google.Protobuf.IMessage<PB_Heartbeat>
    {
        /// <summary>
        /// Shared parser whose factory gives each parse a fresh empty heartbeat, which the stream
        /// MergeFrom then fills.
        /// </summary>
        private static readonly pb::MessageParser<PB_Heartbeat> _parser = new pb::MessageParser<PB_Heartbeat>(() => new PB_Heartbeat());
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static global::Google.Protobuf.MessageParser<PB_Heartbeat> Parser { get { return _parser; } }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
          // Position 1 in the file descriptor's message list; reflection-based code such as the
          // JSON formatter used by ToString reads field names from this entry, so the index has to
          // name this type.
          get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[1]; }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor {
          get { return Descriptor; }
        }
        /// <summary>
        /// Leaves every string empty, numbers zero, IsEfis false and Capabilities null, which is
        /// the state that serializes to zero bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PB_Heartbeat() {
        }

        /// <summary>
        /// Copies all twelve fields; strings are immutable in C#, so sharing them between the two
        /// instances is harmless.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PB_Heartbeat(PB_Heartbeat other) : this() {
          systemId_ = other.systemId_;
          timestamp_ = other.timestamp_;
          ipAddress_ = other.ipAddress_;
          ipPort_ = other.ipPort_;
          isEfis_ = other.isEfis_;
          // Deep copy: a shared PB_Capabilities would let a later flag change or MergeFrom on one
          // heartbeat show through in the other.
          Capabilities = other.capabilities_ != null ? other.Capabilities.Clone() : null;
          prodMake_ = other.prodMake_;
          prodName_ = other.prodName_;
          prodModel_ = other.prodModel_;
          prodSerial_ = other.prodSerial_;
          prodFirmware_ = other.prodFirmware_;
          hostname_ = other.hostname_;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PB_Heartbeat Clone() {
          return new PB_Heartbeat(this);
        }

        /// <summary>Field number for the "systemId" field.</summary>
        public const int SystemIdFieldNumber = 1;
        /// <summary>
        /// The empty string is both the default and the not-set marker: WriteTo omits it and
        /// MergeFrom(PB_Heartbeat) does not copy it over an existing value.
        /// </summary>
        private string systemId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string SystemId {
          get { return systemId_; }
          set {
            // Null is rejected with an ArgumentNullException, which is what lets Length be read
            // everywhere else without a null test; assign an empty string to clear.
            systemId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "timestamp" field.</summary>
        public const int TimestampFieldNumber = 2;
        /// <summary>
        /// Encoded as a signed varint; zero is never written, and a negative value takes ten bytes
        /// because int32 varints are sign-extended to 64 bits.
        /// </summary>
        private int timestamp_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int Timestamp {
          get { return timestamp_; }
          set {
            timestamp_ = value;
          }
        }

        /// <summary>Field number for the "ipAddress" field.</summary>
        public const int IpAddressFieldNumber = 3;
        private string ipAddress_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string IpAddress {
          get { return ipAddress_; }
          set {
            ipAddress_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "ipPort" field.</summary>
        public const int IpPortFieldNumber = 4;
        /// <summary>
        /// Unsigned varint: values below 128 take one byte, so a port of 8080 takes two bytes plus
        /// the tag byte.
        /// </summary>
        private uint ipPort_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public uint IpPort {
          get { return ipPort_; }
          set {
            ipPort_ = value;
          }
        }

        /// <summary>Field number for the "isEfis" field.</summary>
        public const int IsEfisFieldNumber = 5;
        /// <summary>
        /// Only true is ever written, so false and a missing field decode to the same value.
        /// </summary>
        private bool isEfis_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool IsEfis {
          get { return isEfis_; }
          set {
            isEfis_ = value;
          }
        }

        /// <summary>Field number for the "capabilities" field.</summary>
        public const int CapabilitiesFieldNumber = 6;
        /// <summary>
        /// The one field with presence: null means no capability set was sent, while an empty
        /// instance is still written as tag 50 followed by a zero length byte.
        /// </summary>
        private global::Oanp.PB_Capabilities capabilities_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Oanp.PB_Capabilities Capabilities {
          get { return capabilities_; }
          set {
            // Accepts null, unlike the string setters, and that is the way to drop the nested set.
            capabilities_ = value;
          }
        }

        /// <summary>Field number for the "prodMake" field.</summary>
        public const int ProdMakeFieldNumber = 7;
        private string prodMake_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string ProdMake {
          get { return prodMake_; }
          set {
            prodMake_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "prodName" field.</summary>
        public const int ProdNameFieldNumber = 8;
        private string prodName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string ProdName {
          get { return prodName_; }
          set {
            prodName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "prodModel" field.</summary>
        public const int ProdModelFieldNumber = 9;
        private string prodModel_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string ProdModel {
          get { return prodModel_; }
          set {
            prodModel_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "prodSerial" field.</summary>
        public const int ProdSerialFieldNumber = 10;
        private string prodSerial_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string ProdSerial {
          get { return prodSerial_; }
          set {
            prodSerial_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "prodFirmware" field.</summary>
        public const int ProdFirmwareFieldNumber = 11;
        private string prodFirmware_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string ProdFirmware {
          get { return prodFirmware_; }
          set {
            prodFirmware_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "hostname" field.</summary>
        public const int HostnameFieldNumber = 12;
        /// <summary>
        /// Highest field number here; its tag 98 (12 shifted left three bits, plus wire type 2)
        /// still fits in one byte, which the constant 1 in CalculateSize relies on.
        /// </summary>
        private string hostname_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string Hostname {
          get { return hostname_; }
          set {
            hostname_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
          return Equals(other as PB_Heartbeat);
        }

        /// <summary>
        /// Value comparison in field-number order; the nested set is compared through
        /// object.Equals, which treats two nulls as equal and otherwise calls
        /// PB_Capabilities.Equals.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(PB_Heartbeat other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          // Same instance short-cut that skips the twelve field comparisons.
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // The string != operator compares content ordinally, not references.
          if (SystemId != other.SystemId) return false;
          if (Timestamp != other.Timestamp) return false;
          if (IpAddress != other.IpAddress) return false;
          if (IpPort != other.IpPort) return false;
          if (IsEfis != other.IsEfis) return false;
          if (!object.Equals(Capabilities, other.Capabilities)) return false;
          if (ProdMake != other.ProdMake) return false;
          if (ProdName != other.ProdName) return false;
          if (ProdModel != other.ProdModel) return false;
          if (ProdSerial != other.ProdSerial) return false;
          if (ProdFirmware != other.ProdFirmware) return false;
          if (Hostname != other.Hostname) return false;
          return true;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
          // Starts at 1 and XORs in the hash of each non-default field, so fields at their
          // defaults leave the hash unchanged and equal messages always hash alike.
          int hash = 1;
          if (SystemId.Length != 0) hash ^= SystemId.GetHashCode();
          if (Timestamp != 0) hash ^= Timestamp.GetHashCode();
          if (IpAddress.Length != 0) hash ^= IpAddress.GetHashCode();
          if (IpPort != 0) hash ^= IpPort.GetHashCode();
          if (IsEfis != false) hash ^= IsEfis.GetHashCode();
          // The null test reads capabilities_ because the Capabilities getter returns that same
          // field; the nested value comes from PB_Capabilities.GetHashCode.
          if (capabilities_ != null) hash ^= Capabilities.GetHashCode();
          if (ProdMake.Length != 0) hash ^= ProdMake.GetHashCode();
          if (ProdName.Length != 0) hash ^= ProdName.GetHashCode();
          if (ProdModel.Length != 0) hash ^= ProdModel.GetHashCode();
          if (ProdSerial.Length != 0) hash ^= ProdSerial.GetHashCode();
          if (ProdFirmware.Length != 0) hash ^= ProdFirmware.GetHashCode();
          if (Hostname.Length != 0) hash ^= Hostname.GetHashCode();
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override string ToString() {
          // ToDiagnosticString renders the fields as JSON for logs and debugging; it is not the
          // wire format.
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        /// <summary>
        /// Emits fields in ascending field-number order, each as a one-byte tag then its value; a
        /// tag is the field number shifted left three bits plus the wire type, so 10 is field 1
        /// with type 2 (length-delimited) and 16 is field 2 with type 0 (varint). An all-default
        /// heartbeat writes nothing.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void WriteTo(pb::CodedOutputStream output) {
          if (SystemId.Length != 0) {
            output.WriteRawTag(10);
            // WriteString puts the UTF-8 byte length as a varint before the bytes, which is what
            // wire type 2 requires.
            output.WriteString(SystemId);
          }
          if (Timestamp != 0) {
            output.WriteRawTag(16);
            output.WriteInt32(Timestamp);
          }
          if (IpAddress.Length != 0) {
            output.WriteRawTag(26);
            output.WriteString(IpAddress);
          }
          if (IpPort != 0) {
            output.WriteRawTag(32);
            output.WriteUInt32(IpPort);
          }
          if (IsEfis != false) {
            output.WriteRawTag(40);
            output.WriteBool(IsEfis);
          }
          if (capabilities_ != null) {
            output.WriteRawTag(50);
            // WriteMessage prefixes the nested set's size, taken from its CalculateSize, and then
            // calls its WriteTo.
            output.WriteMessage(Capabilities);
          }
          if (ProdMake.Length != 0) {
            output.WriteRawTag(58);
            output.WriteString(ProdMake);
          }
          if (ProdName.Length != 0) {
            output.WriteRawTag(66);
            output.WriteString(ProdName);
          }
          if (ProdModel.Length != 0) {
            output.WriteRawTag(74);
            output.WriteString(ProdModel);
          }
          if (ProdSerial.Length != 0) {
            output.WriteRawTag(82);
            output.WriteString(ProdSerial);
          }
          if (ProdFirmware.Length != 0) {
            output.WriteRawTag(90);
            output.WriteString(ProdFirmware);
          }
          if (Hostname.Length != 0) {
            output.WriteRawTag(98);
            output.WriteString(Hostname);
          }
        }

        /// <summary>
        /// Has to match WriteTo term for term: each term is one tag byte plus the encoded value.
        /// For example, SystemId "ab" and IpPort 8080 give (1 + 1 + 2) + (1 + 2) = 7 bytes; a
        /// mismatch with WriteTo would make a length prefix disagree with the bytes written.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
          int size = 0;
          if (SystemId.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(SystemId);
          }
          if (Timestamp != 0) {
            size += 1 + pb::CodedOutputStream.ComputeInt32Size(Timestamp);
          }
          if (IpAddress.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(IpAddress);
          }
          if (IpPort != 0) {
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(IpPort);
          }
          if (IsEfis != false) {
            // A bool always encodes as a single byte, so no helper is needed: tag byte plus value
            // byte.
            size += 1 + 1;
          }
          if (capabilities_ != null) {
            // ComputeMessageSize counts the nested set's length prefix plus its CalculateSize, so
            // even an empty set costs 1 + 1.
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Capabilities);
          }
          if (ProdMake.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdMake);
          }
          if (ProdName.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdName);
          }
          if (ProdModel.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdModel);
          }
          if (ProdSerial.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdSerial);
          }
          if (ProdFirmware.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ProdFirmware);
          }
          if (Hostname.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(Hostname);
          }
          return size;
        }

        /// <summary>
        /// Overlays other onto this: each non-default scalar or string replaces the current value,
        /// defaults in other leave this unchanged, and the nested set is merged flag by flag rather
        /// than replaced. Merging {SystemId "", Timestamp 5} into {SystemId "a", Timestamp 3} gives
        /// {SystemId "a", Timestamp 5}; a null other changes nothing.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(PB_Heartbeat other) {
          if (other == null) {
            return;
          }
          if (other.SystemId.Length != 0) {
            SystemId = other.SystemId;
          }
          if (other.Timestamp != 0) {
            Timestamp = other.Timestamp;
          }
          if (other.IpAddress.Length != 0) {
            IpAddress = other.IpAddress;
          }
          if (other.IpPort != 0) {
            IpPort = other.IpPort;
          }
          if (other.IsEfis != false) {
            IsEfis = other.IsEfis;
          }
          if (other.capabilities_ != null) {
            if (capabilities_ == null) {
              // Builds a fresh instance instead of taking other's, so this heartbeat never shares
              // its nested set with other.
              Capabilities = new global::Oanp.PB_Capabilities();
            }
            Capabilities.MergeFrom(other.Capabilities);
          }
          if (other.ProdMake.Length != 0) {
            ProdMake = other.ProdMake;
          }
          if (other.ProdName.Length != 0) {
            ProdName = other.ProdName;
          }
          if (other.ProdModel.Length != 0) {
            ProdModel = other.ProdModel;
          }
          if (other.ProdSerial.Length != 0) {
            ProdSerial = other.ProdSerial;
          }
          if (other.ProdFirmware.Length != 0) {
            ProdFirmware = other.ProdFirmware;
          }
          if (other.Hostname.Length != 0) {
            Hostname = other.Hostname;
          }
        }

        /// <summary>
        /// Reads tag after tag until ReadTag returns 0 at the end of the input, or at the end of
        /// the enclosing nested message's length limit. A field seen twice keeps its last value,
        /// and fields the input does not mention keep whatever this instance already held.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(pb::CodedInputStream input) {
          uint tag;
          while ((tag = input.ReadTag()) != 0) {
          switch(tag) {
              // Unknown field numbers, and known ones arriving with another wire type (tag 8 is
              // field 1 as a varint), are skipped and not stored, so serializing again leaves them
              // out.
              default:
                input.SkipLastField();
                break;
              case 10: {
                // Reads a varint length and then that many UTF-8 bytes.
                SystemId = input.ReadString();
                break;
              }
              case 16: {
                Timestamp = input.ReadInt32();
                break;
              }
              case 26: {
                IpAddress = input.ReadString();
                break;
              }
              case 32: {
                IpPort = input.ReadUInt32();
                break;
              }
              case 40: {
                IsEfis = input.ReadBool();
                break;
              }
              // Repeated occurrences of field 6 merge into the same nested set rather than
              // replacing it, because ReadMessage fills the existing instance.
              case 50: {
                if (capabilities_ == null) {
                  Capabilities = new global::Oanp.PB_Capabilities();
                }
                input.ReadMessage(Capabilities);
                break;
              }
              case 58: {
                ProdMake = input.ReadString();
                break;
              }
              case 66: {
                ProdName = input.ReadString();
                break;
              }
              case 74: {
                ProdModel = input.ReadString();
                break;
              }
              case 82: {
                ProdSerial = input.ReadString();
                break;
              }
              case 90: {
                ProdFirmware = input.ReadString();
                break;
              }
              case 98: {
                Hostname = input.ReadString();
                break;
              }
            }
          }
        }
    }

    /// <summary>
    /// Seven boolean flags numbered 1 to 7, all sent as varints; only true is written and each set
    /// flag costs exactly two bytes, so the encoded size runs from 0 to 14 bytes.
    /// </summary>
    public sealed class PB_Capabilities : global::Google.Protobuf.IMessage<PB_Capabilities>
    {
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static global::Google.Protobuf.MessageParser<PB_Capabilities> Parser { get { return _parser; } }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
          // Position 2 in the same descriptor list that the heartbeat reads at position 1.
          get { return global::Oanp.OanpReflection.Descriptor.MessageTypes[2]; }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor {
          get { return Descriptor; }
        }
          /// <summary>
          /// Declared after the Parser property; static field initializers still run before any
          /// static field is first read, so Parser does not return null.
          /// </summary>
          private static readonly pb::MessageParser<PB_Capabilities> _parser = new pb::MessageParser<PB_Capabilities>(() => new PB_Capabilities());
        /// <summary>
        /// All seven flags start false, which serializes to zero bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PB_Capabilities() {
        }

        /// <summary>
        /// The flags are value types, so the copy is fully independent of other.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PB_Capabilities(PB_Capabilities other) : this() {
          status_ = other.status_;
          gps_ = other.gps_;
          ahrs_ = other.ahrs_;
          adahrs_ = other.adahrs_;
          fplSend_ = other.fplSend_;
          fplReceive_ = other.fplReceive_;
          adsb_ = other.adsb_;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PB_Capabilities Clone() {
          return new PB_Capabilities(this);
        }

        /// <summary>Field number for the "status" field.</summary>
        public const int StatusFieldNumber = 1;
        private bool status_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Status {
          get { return status_; }
          set {
            status_ = value;
          }
        }

        /// <summary>Field number for the "gps" field.</summary>
        public const int GpsFieldNumber = 2;
        private bool gps_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Gps {
          get { return gps_; }
          set {
            gps_ = value;
          }
        }

        /// <summary>Field number for the "ahrs" field.</summary>
        public const int AhrsFieldNumber = 3;
        private bool ahrs_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Ahrs {
          get { return ahrs_; }
          set {
            ahrs_ = value;
          }
        }

        /// <summary>Field number for the "adahrs" field.</summary>
        public const int AdahrsFieldNumber = 4;
        private bool adahrs_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Adahrs {
          get { return adahrs_; }
          set {
            adahrs_ = value;
          }
        }

        /// <summary>Field number for the "fplSend" field.</summary>
        public const int FplSendFieldNumber = 5;
        private bool fplSend_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool FplSend {
          get { return fplSend_; }
          set {
            fplSend_ = value;
          }
        }

        /// <summary>Field number for the "fplReceive" field.</summary>
        public const int FplReceiveFieldNumber = 6;
        private bool fplReceive_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool FplReceive {
          get { return fplReceive_; }
          set {
            fplReceive_ = value;
          }
        }

        /// <summary>Field number for the "adsb" field.</summary>
        public const int AdsbFieldNumber = 7;
        private bool adsb_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Adsb {
          get { return adsb_; }
          set {
            adsb_ = value;
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
          return Equals(other as PB_Capabilities);
        }

        /// <summary>
        /// Compares the seven flags in field order; any two all-false instances are equal,
        /// including a freshly constructed one.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(PB_Capabilities other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          if (Status != other.Status) return false;
          if (Gps != other.Gps) return false;
          if (Ahrs != other.Ahrs) return false;
          if (Adahrs != other.Adahrs) return false;
          if (FplSend != other.FplSend) return false;
          if (FplReceive != other.FplReceive) return false;
          if (Adsb != other.Adsb) return false;
          return true;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
          // Starts at 1 and XORs in each true flag's hash, so false flags leave the value
          // unchanged.
          int hash = 1;
          if (Status != false) hash ^= Status.GetHashCode();
          if (Gps != false) hash ^= Gps.GetHashCode();
          if (Ahrs != false) hash ^= Ahrs.GetHashCode();
          if (Adahrs != false) hash ^= Adahrs.GetHashCode();
          if (FplSend != false) hash ^= FplSend.GetHashCode();
          if (FplReceive != false) hash ^= FplReceive.GetHashCode();
          if (Adsb != false) hash ^= Adsb.GetHashCode();
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        /// <summary>
        /// Each tag is the field number times eight with wire type 0, from 8 for field 1 up to 56
        /// for field 7, and WriteBool then writes the byte 1.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void WriteTo(pb::CodedOutputStream output) {
          if (Status != false) {
            output.WriteRawTag(8);
            output.WriteBool(Status);
          }
          if (Gps != false) {
            output.WriteRawTag(16);
            output.WriteBool(Gps);
          }
          if (Ahrs != false) {
            output.WriteRawTag(24);
            output.WriteBool(Ahrs);
          }
          if (Adahrs != false) {
            output.WriteRawTag(32);
            output.WriteBool(Adahrs);
          }
          if (FplSend != false) {
            output.WriteRawTag(40);
            output.WriteBool(FplSend);
          }
          if (FplReceive != false) {
            output.WriteRawTag(48);
            output.WriteBool(FplReceive);
          }
          if (Adsb != false) {
            output.WriteRawTag(56);
            output.WriteBool(Adsb);
          }
        }

        /// <summary>
        /// Two bytes per true flag, matching WriteTo; with Gps and Adsb set the size is 4, and the
        /// heartbeat then spends 1 tag byte + 1 length byte + 4 = 6 bytes on field 6.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
          int size = 0;
          if (Status != false) {
            size += 1 + 1;
          }
          if (Gps != false) {
            size += 1 + 1;
          }
          if (Ahrs != false) {
            size += 1 + 1;
          }
          if (Adahrs != false) {
            size += 1 + 1;
          }
          if (FplSend != false) {
            size += 1 + 1;
          }
          if (FplReceive != false) {
            size += 1 + 1;
          }
          if (Adsb != false) {
            size += 1 + 1;
          }
          return size;
        }

        /// <summary>
        /// Only raises flags: a true in other sets the flag here, but a false never clears one, so
        /// merging cannot turn a capability off.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(PB_Capabilities other) {
          if (other == null) {
            return;
          }
          if (other.Status != false) {
            Status = other.Status;
          }
          if (other.Gps != false) {
            Gps = other.Gps;
          }
          if (other.Ahrs != false) {
            Ahrs = other.Ahrs;
          }
          if (other.Adahrs != false) {
            Adahrs = other.Adahrs;
          }
          if (other.FplSend != false) {
            FplSend = other.FplSend;
          }
          if (other.FplReceive != false) {
            FplReceive = other.FplReceive;
          }
          if (other.Adsb != false) {
            Adsb = other.Adsb;
          }
        }

        /// <summary>
        /// Same loop as the heartbeat's stream MergeFrom; when reached through the heartbeat's
        /// ReadMessage it stops at the nested length limit, and any tag outside 8, 16, 24, 32, 40,
        /// 48 and 56 is skipped.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(pb::CodedInputStream input) {
          uint tag;
          while ((tag = input.ReadTag()) != 0) {
          switch(tag) {
              default:
                input.SkipLastField();
                break;
              case 8: {
                // ReadBool treats any non-zero varint as true, so a sender that writes 2 still
                // sets the flag.
                Status = input.ReadBool();
                break;
              }
              case 16: {
                Gps = input.ReadBool();
                break;
              }
              case 24: {
                Ahrs = input.ReadBool();
                break;
              }
              case 32: {
                Adahrs = input.ReadBool();
                break;
              }
              case 40: {
                FplSend = input.ReadBool();
                break;
              }
              case 48: {
                FplReceive = input.ReadBool();
                break;
              }
              case 56: {
                Adsb = input.ReadBool();
                break;
              }
            }
          }
        }
    }
}
