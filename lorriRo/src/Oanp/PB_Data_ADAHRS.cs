/*
 * Holds one flight-attitude and air-data sample as a protocol buffer message. It has two integer
 * time fields and eight float readings: pitch, roll, heading, lateral acceleration, two altitudes
 * and two airspeeds. Each reading is paired with a bool flag whose field number is one lower.
 * Parser makes an empty instance and fills it through MergeFrom(CodedInputStream). WriteTo emits
 * the same fields with the same tags, and CalculateSize must count exactly the bytes WriteTo
 * produces. Any field equal to 0, 0F or false is never written, so on the wire it cannot be told
 * apart from a field that was never set.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;




namespace Oanp
{
    /// <summary>
    /// The properties are plain and mutable, and no setter validates or clamps. Any float,
    /// including NaN or infinity, is stored and serialized exactly as given.
    /// </summary>
    public sealed class PB_Data_ADAHRS : global::Google.Protobuf.IMessage<PB_Data_ADAHRS>
    {
        /// <summary>
        /// One parser is shared by all callers, and its factory supplies a fresh empty message for
        /// each parse, so parsed results never share state with each other.
        /// </summary>
        private static readonly Google.Protobuf.MessageParser<PB_Data_ADAHRS> _parser = new Google.Protobuf.MessageParser<PB_Data_ADAHRS>(() => new PB_Data_ADAHRS());

        public static Google.Protobuf.MessageParser<PB_Data_ADAHRS> Parser { get { return _parser; } }

        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        {
            // Looks up this message's descriptor by its position, index 4, in the message list
            // held by OanpReflection. Reflection-based tools such as JsonFormatter depend on this
            // entry to name and order the fields.
            get { return OanpReflection.Descriptor.MessageTypes[4]; }
        }

        /// <summary>
        /// This explicit interface member lets callers holding only an IMessage reach the same
        /// static descriptor.
        /// </summary>
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        public PB_Data_ADAHRS()
        {
        }

        /// <summary>
        /// Every field is an int, bool or float, so assigning the backing fields directly gives a
        /// copy that shares nothing with the source. The setters are skipped here, and they do
        /// nothing but assign anyway.
        /// </summary>
        public PB_Data_ADAHRS(PB_Data_ADAHRS other) : this()
        {
            timestamp_ = other.timestamp_;
            milliseconds_ = other.milliseconds_;
            pitchValid_ = other.pitchValid_;
            pitchDeg_ = other.pitchDeg_;
            rollValid_ = other.rollValid_;
            rollDeg_ = other.rollDeg_;
            headingValid_ = other.headingValid_;
            headingDegm_ = other.headingDegm_;
            lateralAccelValid_ = other.lateralAccelValid_;
            lateralAccelG_ = other.lateralAccelG_;
            altPresValid_ = other.altPresValid_;
            altPresMslM_ = other.altPresMslM_;
            altIndValid_ = other.altIndValid_;
            altIndMslM_ = other.altIndMslM_;
            airspeedTrueValid_ = other.airspeedTrueValid_;
            airspeedTrueKts_ = other.airspeedTrueKts_;
            airspeedIndValid_ = other.airspeedIndValid_;
            airspeedIndKts_ = other.airspeedIndKts_;
        }

        /// <summary>
        /// Clone is only a call to the copy constructor, so a field that is missing there would
        /// come back at its default in every clone.
        /// </summary>
        public PB_Data_ADAHRS Clone()
        {
            return new PB_Data_ADAHRS(this);
        }

        /// <summary>Field number for the "Timestamp" field.</summary>
        public const int TimestampFieldNumber = 1;
        /// <summary>
        /// Each backing field starts at its C# default (0, 0F or false), which is also the value
        /// the wire format leaves out.
        /// </summary>
        private int timestamp_;

        /// <summary>
        /// A negative Timestamp is accepted and costs ten bytes on the wire, because an int32
        /// varint sign-extends negative values to 64 bits.
        /// </summary>
        public int Timestamp
        {
            get { return timestamp_; }
            set
            {
                timestamp_ = value;
            }
        }

        /// <summary>Field number for the "Milliseconds" field.</summary>
        public const int MillisecondsFieldNumber = 2;
        private int milliseconds_;

        /// <summary>
        /// No range is enforced here, and nothing keeps Milliseconds below 1000 or ties it to
        /// Timestamp.
        /// </summary>
        public int Milliseconds
        {
            get { return milliseconds_; }
            set
            {
                milliseconds_ = value;
            }
        }

        /// <summary>Field number for the "PitchValid" field.</summary>
        public const int PitchValidFieldNumber = 3;
        private bool pitchValid_;

        /// <summary>
        /// From here on, each reading sits one field number after its flag (3/4, 5/6, … 17/18).
        /// Flag and value are stored, compared and serialized independently, so a flag can be true
        /// with a zero reading, or false with a nonzero one.
        /// </summary>
        public bool PitchValid
        {
            get { return pitchValid_; }
            set
            {
                pitchValid_ = value;
            }
        }

        /// <summary>Field number for the "PitchDeg" field.</summary>
        public const int PitchDegFieldNumber = 4;
        private float pitchDeg_;

        public float PitchDeg
        {
            get { return pitchDeg_; }
            set
            {
                pitchDeg_ = value;
            }
        }

        /// <summary>Field number for the "RollValid" field.</summary>
        public const int RollValidFieldNumber = 5;
        private bool rollValid_;

        public bool RollValid
        {
            get { return rollValid_; }
            set
            {
                rollValid_ = value;
            }
        }

        /// <summary>Field number for the "RollDeg" field.</summary>
        public const int RollDegFieldNumber = 6;
        private float rollDeg_;

        public float RollDeg
        {
            get { return rollDeg_; }
            set
            {
                rollDeg_ = value;
            }
        }

        /// <summary>Field number for the "HeadingValid" field.</summary>
        public const int HeadingValidFieldNumber = 7;
        private bool headingValid_;

        public bool HeadingValid
        {
            get { return headingValid_; }
            set
            {
                headingValid_ = value;
            }
        }

        /// <summary>Field number for the "HeadingDegm" field.</summary>
        public const int HeadingDegmFieldNumber = 8;
        private float headingDegm_;

        /// <summary>
        /// No normalization is done, so a value such as 360 or -10 is kept as given.
        /// </summary>
        public float HeadingDegm
        {
            get { return headingDegm_; }
            set
            {
                headingDegm_ = value;
            }
        }

        /// <summary>Field number for the "LateralAccelValid" field.</summary>
        public const int LateralAccelValidFieldNumber = 9;
        private bool lateralAccelValid_;

        public bool LateralAccelValid
        {
            get { return lateralAccelValid_; }
            set
            {
                lateralAccelValid_ = value;
            }
        }

        /// <summary>Field number for the "LateralAccelG" field.</summary>
        public const int LateralAccelGFieldNumber = 10;
        private float lateralAccelG_;

        public float LateralAccelG
        {
            get { return lateralAccelG_; }
            set
            {
                lateralAccelG_ = value;
            }
        }

        /// <summary>Field number for the "AltPresValid" field.</summary>
        public const int AltPresValidFieldNumber = 11;
        private bool altPresValid_;

        public bool AltPresValid
        {
            get { return altPresValid_; }
            set
            {
                altPresValid_ = value;
            }
        }

        /// <summary>Field number for the "AltPresMslM" field.</summary>
        public const int AltPresMslMFieldNumber = 12;
        private float altPresMslM_;

        public float AltPresMslM
        {
            get { return altPresMslM_; }
            set
            {
                altPresMslM_ = value;
            }
        }

        /// <summary>Field number for the "AltIndValid" field.</summary>
        public const int AltIndValidFieldNumber = 13;
        private bool altIndValid_;

        public bool AltIndValid
        {
            get { return altIndValid_; }
            set
            {
                altIndValid_ = value;
            }
        }

        /// <summary>Field number for the "AltIndMslM" field.</summary>
        public const int AltIndMslMFieldNumber = 14;
        private float altIndMslM_;

        public float AltIndMslM
        {
            get { return altIndMslM_; }
            set
            {
                altIndMslM_ = value;
            }
        }

        /// <summary>Field number for the "AirspeedTrueValid" field.</summary>
        public const int AirspeedTrueValidFieldNumber = 15;
        private bool airspeedTrueValid_;

        public bool AirspeedTrueValid
        {
            get { return airspeedTrueValid_; }
            set
            {
                airspeedTrueValid_ = value;
            }
        }

        /// <summary>Field number for the "AirspeedTrueKts" field.</summary>
        public const int AirspeedTrueKtsFieldNumber = 16;
        private float airspeedTrueKts_;

        public float AirspeedTrueKts
        {
            get { return airspeedTrueKts_; }
            set
            {
                airspeedTrueKts_ = value;
            }
        }

        /// <summary>Field number for the "AirspeedIndValid" field.</summary>
        public const int AirspeedIndValidFieldNumber = 17;
        private bool airspeedIndValid_;

        public bool AirspeedIndValid
        {
            get { return airspeedIndValid_; }
            set
            {
                airspeedIndValid_ = value;
            }
        }

        /// <summary>Field number for the "AirspeedIndKts" field.</summary>
        public const int AirspeedIndKtsFieldNumber = 18;
        private float airspeedIndKts_;

        public float AirspeedIndKts
        {
            get { return airspeedIndKts_; }
            set
            {
                airspeedIndKts_ = value;
            }
        }

        /// <summary>
        /// The as-cast yields null for any other type, so comparing with a non-ADAHRS object
        /// returns false through the null check.
        /// </summary>
        public override bool Equals(object other)
        {
            return Equals(other as PB_Data_ADAHRS);
        }

        /// <summary>
        /// Compares all eighteen fields with != in field order and stops at the first difference.
        /// Two separate instances holding NaN in the same float field compare unequal, because NaN
        /// != NaN. An instance still equals itself through the ReferenceEquals shortcut. 0F and -0F
        /// compare equal.
        /// </summary>
        public bool Equals(PB_Data_ADAHRS other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Timestamp != other.Timestamp) return false;
            if (Milliseconds != other.Milliseconds) return false;
            if (PitchValid != other.PitchValid) return false;
            if (PitchDeg != other.PitchDeg) return false;
            if (RollValid != other.RollValid) return false;
            if (RollDeg != other.RollDeg) return false;
            if (HeadingValid != other.HeadingValid) return false;
            if (HeadingDegm != other.HeadingDegm) return false;
            if (LateralAccelValid != other.LateralAccelValid) return false;
            if (LateralAccelG != other.LateralAccelG) return false;
            if (AltPresValid != other.AltPresValid) return false;
            if (AltPresMslM != other.AltPresMslM) return false;
            if (AltIndValid != other.AltIndValid) return false;
            if (AltIndMslM != other.AltIndMslM) return false;
            if (AirspeedTrueValid != other.AirspeedTrueValid) return false;
            if (AirspeedTrueKts != other.AirspeedTrueKts) return false;
            if (AirspeedIndValid != other.AirspeedIndValid) return false;
            if (AirspeedIndKts != other.AirspeedIndKts) return false;
            return true;
        }

        /// <summary>
        /// Starts at 1 and XORs in only non-default fields, so an all-default message hashes to 1.
        /// For example, Timestamp 5 alone gives 1 ^ 5 = 4, because an int hashes to its own value.
        /// Equal messages skip and include the same fields, so they hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            if (Timestamp != 0) hash ^= Timestamp.GetHashCode();
            if (Milliseconds != 0) hash ^= Milliseconds.GetHashCode();
            if (PitchValid != false) hash ^= PitchValid.GetHashCode();
            if (PitchDeg != 0F) hash ^= PitchDeg.GetHashCode();
            if (RollValid != false) hash ^= RollValid.GetHashCode();
            if (RollDeg != 0F) hash ^= RollDeg.GetHashCode();
            if (HeadingValid != false) hash ^= HeadingValid.GetHashCode();
            if (HeadingDegm != 0F) hash ^= HeadingDegm.GetHashCode();
            if (LateralAccelValid != false) hash ^= LateralAccelValid.GetHashCode();
            if (LateralAccelG != 0F) hash ^= LateralAccelG.GetHashCode();
            if (AltPresValid != false) hash ^= AltPresValid.GetHashCode();
            if (AltPresMslM != 0F) hash ^= AltPresMslM.GetHashCode();
            if (AltIndValid != false) hash ^= AltIndValid.GetHashCode();
            if (AltIndMslM != 0F) hash ^= AltIndMslM.GetHashCode();
            if (AirspeedTrueValid != false) hash ^= AirspeedTrueValid.GetHashCode();
            if (AirspeedTrueKts != 0F) hash ^= AirspeedTrueKts.GetHashCode();
            if (AirspeedIndValid != false) hash ^= AirspeedIndValid.GetHashCode();
            if (AirspeedIndKts != 0F) hash ^= AirspeedIndKts.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Renders the message as JSON text through the library's diagnostic formatter, for logging
        /// and debugging.
        /// </summary>
        public override string ToString()
        {
            return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
        }

        /// <summary>
        /// Each present field is written as a tag varint followed by its value. The tag is the
        /// field number times 8 plus the wire type: 0 for int32 and bool varints, 5 for 32-bit
        /// floats. PitchValid (field 3) gives 3×8+0 = 24, and PitchDeg (field 4) gives 4×8+5 = 37.
        /// A reading of -0F compares equal to 0F, so it is skipped and reads back as +0.
        /// </summary>
        public void WriteTo(global::Google.Protobuf.CodedOutputStream output)
        {
            if (Timestamp != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(Timestamp);
            }
            if (Milliseconds != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(Milliseconds);
            }
            if (PitchValid != false)
            {
                output.WriteRawTag(24);
                output.WriteBool(PitchValid);
            }
            if (PitchDeg != 0F)
            {
                output.WriteRawTag(37);
                output.WriteFloat(PitchDeg);
            }
            if (RollValid != false)
            {
                output.WriteRawTag(40);
                output.WriteBool(RollValid);
            }
            if (RollDeg != 0F)
            {
                output.WriteRawTag(53);
                output.WriteFloat(RollDeg);
            }
            if (HeadingValid != false)
            {
                output.WriteRawTag(56);
                output.WriteBool(HeadingValid);
            }
            if (HeadingDegm != 0F)
            {
                output.WriteRawTag(69);
                output.WriteFloat(HeadingDegm);
            }
            if (LateralAccelValid != false)
            {
                output.WriteRawTag(72);
                output.WriteBool(LateralAccelValid);
            }
            if (LateralAccelG != 0F)
            {
                output.WriteRawTag(85);
                output.WriteFloat(LateralAccelG);
            }
            if (AltPresValid != false)
            {
                output.WriteRawTag(88);
                output.WriteBool(AltPresValid);
            }
            if (AltPresMslM != 0F)
            {
                output.WriteRawTag(101);
                output.WriteFloat(AltPresMslM);
            }
            if (AltIndValid != false)
            {
                output.WriteRawTag(104);
                output.WriteBool(AltIndValid);
            }
            if (AltIndMslM != 0F)
            {
                output.WriteRawTag(117);
                output.WriteFloat(AltIndMslM);
            }
            if (AirspeedTrueValid != false)
            {
                output.WriteRawTag(120);
                output.WriteBool(AirspeedTrueValid);
            }
            if (AirspeedTrueKts != 0F)
            {
                // Field 16's tag is 16×8+5 = 133, which exceeds 127 and so takes two varint bytes.
                // The first is 133 & 0x7F = 5 with the continuation bit set, giving 133, and the
                // second is 133 >> 7 = 1.
                output.WriteRawTag(133, 1);
                output.WriteFloat(AirspeedTrueKts);
            }
            if (AirspeedIndValid != false)
            {
                // The tag is 17×8+0 = 136, encoded as (8 | 0x80) = 136, then 1.
                output.WriteRawTag(136, 1);
                output.WriteBool(AirspeedIndValid);
            }
            if (AirspeedIndKts != 0F)
            {
                // The tag is 18×8+5 = 149, encoded as (21 | 0x80) = 149, then 1.
                output.WriteRawTag(149, 1);
                output.WriteFloat(AirspeedIndKts);
            }
        }

        /// <summary>
        /// Mirrors WriteTo field by field: one tag byte plus the value size, with a bool always 1
        /// byte and a float always 4. The result is used for buffer sizes and length prefixes, so
        /// it must match WriteTo exactly. For example, Timestamp 300 needs two 7-bit groups, so it
        /// adds 1 + 2 = 3.
        /// </summary>
        public int CalculateSize()
        {
            int size = 0;
            if (Timestamp != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(Timestamp);
            }
            if (Milliseconds != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(Milliseconds);
            }
            if (PitchValid != false)
            {
                size += 1 + 1;
            }
            if (PitchDeg != 0F)
            {
                size += 1 + 4;
            }
            if (RollValid != false)
            {
                size += 1 + 1;
            }
            if (RollDeg != 0F)
            {
                size += 1 + 4;
            }
            if (HeadingValid != false)
            {
                size += 1 + 1;
            }
            if (HeadingDegm != 0F)
            {
                size += 1 + 4;
            }
            if (LateralAccelValid != false)
            {
                size += 1 + 1;
            }
            if (LateralAccelG != 0F)
            {
                size += 1 + 4;
            }
            if (AltPresValid != false)
            {
                size += 1 + 1;
            }
            if (AltPresMslM != 0F)
            {
                size += 1 + 4;
            }
            if (AltIndValid != false)
            {
                size += 1 + 1;
            }
            if (AltIndMslM != 0F)
            {
                size += 1 + 4;
            }
            if (AirspeedTrueValid != false)
            {
                size += 1 + 1;
            }
            if (AirspeedTrueKts != 0F)
            {
                // Fields 16 to 18 have two-byte tags, which is why these lines add 2 where earlier
                // ones add 1.
                size += 2 + 4;
            }
            if (AirspeedIndValid != false)
            {
                size += 2 + 1;
            }
            if (AirspeedIndKts != 0F)
            {
                size += 2 + 4;
            }
            return size;
        }

        /// <summary>
        /// Copies only the non-default fields of other, so a merge can set values but never clear
        /// them. If this instance has PitchValid true and other has it false, it stays true. A null
        /// other leaves this instance unchanged.
        /// </summary>
        public void MergeFrom(PB_Data_ADAHRS other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Timestamp != 0)
            {
                Timestamp = other.Timestamp;
            }
            if (other.Milliseconds != 0)
            {
                Milliseconds = other.Milliseconds;
            }
            if (other.PitchValid != false)
            {
                PitchValid = other.PitchValid;
            }
            if (other.PitchDeg != 0F)
            {
                PitchDeg = other.PitchDeg;
            }
            if (other.RollValid != false)
            {
                RollValid = other.RollValid;
            }
            if (other.RollDeg != 0F)
            {
                RollDeg = other.RollDeg;
            }
            if (other.HeadingValid != false)
            {
                HeadingValid = other.HeadingValid;
            }
            if (other.HeadingDegm != 0F)
            {
                HeadingDegm = other.HeadingDegm;
            }
            if (other.LateralAccelValid != false)
            {
                LateralAccelValid = other.LateralAccelValid;
            }
            if (other.LateralAccelG != 0F)
            {
                LateralAccelG = other.LateralAccelG;
            }
            if (other.AltPresValid != false)
            {
                AltPresValid = other.AltPresValid;
            }
            if (other.AltPresMslM != 0F)
            {
                AltPresMslM = other.AltPresMslM;
            }
            if (other.AltIndValid != false)
            {
                AltIndValid = other.AltIndValid;
            }
            if (other.AltIndMslM != 0F)
            {
                AltIndMslM = other.AltIndMslM;
            }
            if (other.AirspeedTrueValid != false)
            {
                AirspeedTrueValid = other.AirspeedTrueValid;
            }
            if (other.AirspeedTrueKts != 0F)
            {
                AirspeedTrueKts = other.AirspeedTrueKts;
            }
            if (other.AirspeedIndValid != false)
            {
                AirspeedIndValid = other.AirspeedIndValid;
            }
            if (other.AirspeedIndKts != 0F)
            {
                AirspeedIndKts = other.AirspeedIndKts;
            }
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0 at the end of input, merging into the current
        /// instance. A field that appears twice keeps its last value, and fields absent from the
        /// input keep whatever this instance already held.
        /// </summary>
        public void MergeFrom(Google.Protobuf.CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    // Unknown field numbers end up here, and so do known numbers sent with another
                    // wire type, such as PitchDeg sent as a varint with tag 32. These fields are
                    // skipped and not kept, so a parse-then-write round trip drops them.
                    default:
                        input.SkipLastField();
                        break;
                    case 8:
                        {
                            Timestamp = input.ReadInt32();
                            break;
                        }
                    case 16:
                        {
                            Milliseconds = input.ReadInt32();
                            break;
                        }
                    case 24:
                        {
                            PitchValid = input.ReadBool();
                            break;
                        }
                    case 37:
                        {
                            PitchDeg = input.ReadFloat();
                            break;
                        }
                    case 40:
                        {
                            RollValid = input.ReadBool();
                            break;
                        }
                    case 53:
                        {
                            RollDeg = input.ReadFloat();
                            break;
                        }
                    case 56:
                        {
                            HeadingValid = input.ReadBool();
                            break;
                        }
                    case 69:
                        {
                            HeadingDegm = input.ReadFloat();
                            break;
                        }
                    case 72:
                        {
                            LateralAccelValid = input.ReadBool();
                            break;
                        }
                    case 85:
                        {
                            LateralAccelG = input.ReadFloat();
                            break;
                        }
                    case 88:
                        {
                            AltPresValid = input.ReadBool();
                            break;
                        }
                    case 101:
                        {
                            AltPresMslM = input.ReadFloat();
                            break;
                        }
                    case 104:
                        {
                            AltIndValid = input.ReadBool();
                            break;
                        }
                    case 117:
                        {
                            AltIndMslM = input.ReadFloat();
                            break;
                        }
                    case 120:
                        {
                            AirspeedTrueValid = input.ReadBool();
                            break;
                        }
                    // ReadTag returns the decoded varint, so the two-byte tags written as 133,1 /
                    // 136,1 / 149,1 arrive here as the single values 133, 136 and 149.
                    case 133:
                        {
                            AirspeedTrueKts = input.ReadFloat();
                            break;
                        }
                    case 136:
                        {
                            AirspeedIndValid = input.ReadBool();
                            break;
                        }
                    case 149:
                        {
                            AirspeedIndKts = input.ReadFloat();
                            break;
                        }
                }
            }
        }
    }
}
