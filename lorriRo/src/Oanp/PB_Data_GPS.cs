/*
 * Holds one GPS fix as a protocol buffer message: a Timestamp, a nested PB_Data_GeoPoint position,
 * altitude, ground speed, ground track, magnetic variation and a single Valid flag rather than
 * per-reading flags. Parser builds an empty instance, which MergeFrom(CodedInputStream) fills.
 * WriteTo and CalculateSize walk the same fields in field-number order and must agree byte for
 * byte. Scalar fields equal to 0, 0F or false are never written, while Geo is written whenever it
 * is non-null.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using System;



namespace Oanp
{
    public sealed class PB_Data_GPS : global::Google.Protobuf.IMessage<PB_Data_GPS>
    {
        private static readonly Google.Protobuf.MessageParser<PB_Data_GPS> _parser = new Google.Protobuf.MessageParser<PB_Data_GPS>(() => new PB_Data_GPS());

        public static Google.Protobuf.MessageParser<PB_Data_GPS> Parser { get { return _parser; } }

        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        {
            // Takes entry 3 of the same message list in OanpReflection that PB_Data_ADAHRS indexes
            // at 4.
            get { return OanpReflection.Descriptor.MessageTypes[3]; }
        }

        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        public PB_Data_GPS()
        {
        }

        public PB_Data_GPS(PB_Data_GPS other) : this()
        {
            timestamp_ = other.timestamp_;
            // Scalars are copied by assignment. Geo is taken through other.Geo.Clone() when
            // present rather than by assigning other.geo_ directly, and it stays null when other
            // has none.
            Geo = other.geo_ != null ? other.Geo.Clone() : null;
            altM_ = other.altM_;
            gndSpdKts_ = other.gndSpdKts_;
            gndTrkDegt_ = other.gndTrkDegt_;
            magVarDeg_ = other.magVarDeg_;
            valid_ = other.valid_;
        }

        public PB_Data_GPS Clone()
        {
            return new PB_Data_GPS(this);
        }

        /// <summary>Field number for the "Timestamp" field.</summary>
        public const int TimestampFieldNumber = 1;
        private int timestamp_;

        public int Timestamp
        {
            get { return timestamp_; }
            set
            {
                timestamp_ = value;
            }
        }

        /// <summary>Field number for the "Geo" field.</summary>
        public const int GeoFieldNumber = 2;
        /// <summary>
        /// Geo is the only reference-type field, and null means absent. It is the only field whose
        /// absence can be told apart from a default value.
        /// </summary>
        private PB_Data_GeoPoint geo_;

        public PB_Data_GeoPoint Geo
        {
            get { return geo_; }
            // The setter accepts null, which clears the position. It stores the reference it is
            // given, so the caller and this message then hold the same PB_Data_GeoPoint instance.
            set
            {
                geo_ = value;
            }
        }

        /// <summary>Field number for the "AltM" field.</summary>
        public const int AltMFieldNumber = 3;
        private float altM_;

        public float AltM
        {
            get { return altM_; }
            set
            {
                altM_ = value;
            }
        }

        /// <summary>Field number for the "GndSpdKts" field.</summary>
        public const int GndSpdKtsFieldNumber = 4;
        private float gndSpdKts_;

        public float GndSpdKts
        {
            get { return gndSpdKts_; }
            set
            {
                gndSpdKts_ = value;
            }
        }

        /// <summary>Field number for the "GndTrkDegt" field.</summary>
        public const int GndTrkDegtFieldNumber = 5;
        private float gndTrkDegt_;

        public float GndTrkDegt
        {
            get { return gndTrkDegt_; }
            set
            {
                gndTrkDegt_ = value;
            }
        }

        /// <summary>Field number for the "MagVarDeg" field.</summary>
        public const int MagVarDegFieldNumber = 6;
        private float magVarDeg_;

        public float MagVarDeg
        {
            get { return magVarDeg_; }
            set
            {
                magVarDeg_ = value;
            }
        }

        /// <summary>Field number for the "Valid" field.</summary>
        public const int ValidFieldNumber = 7;
        private bool valid_;

        public bool Valid
        {
            get { return valid_; }
            set
            {
                valid_ = value;
            }
        }

        public override bool Equals(object other)
        {
            return Equals(other as PB_Data_GPS);
        }

        public bool Equals(PB_Data_GPS other)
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
            // object.Equals treats two nulls as equal and one null as unequal. Otherwise it defers
            // to PB_Data_GeoPoint's own Equals.
            if (!object.Equals(Geo, other.Geo)) return false;
            if (AltM != other.AltM) return false;
            if (GndSpdKts != other.GndSpdKts) return false;
            if (GndTrkDegt != other.GndTrkDegt) return false;
            if (MagVarDeg != other.MagVarDeg) return false;
            if (Valid != other.Valid) return false;
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 1;
            if (Timestamp != 0) hash ^= Timestamp.GetHashCode();
            // Presence is judged by the reference, not by its contents, so a non-null Geo with
            // all-default contents still mixes in its hash, while a null one adds nothing.
            if (geo_ != null) hash ^= Geo.GetHashCode();
            if (AltM != 0F) hash ^= AltM.GetHashCode();
            if (GndSpdKts != 0F) hash ^= GndSpdKts.GetHashCode();
            if (GndTrkDegt != 0F) hash ^= GndTrkDegt.GetHashCode();
            if (MagVarDeg != 0F) hash ^= MagVarDeg.GetHashCode();
            if (Valid != false) hash ^= Valid.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(global::Google.Protobuf.CodedOutputStream output)
        {
            if (Timestamp != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(Timestamp);
            }
            if (geo_ != null)
            {
                // The tag is 2×8+2 = 18, where wire type 2 means length-delimited. WriteMessage
                // writes Geo's length and then its bytes, so even an empty non-null Geo costs two
                // bytes: the tag and a zero length.
                output.WriteRawTag(18);
                output.WriteMessage(Geo);
            }
            if (AltM != 0F)
            {
                // The float tags follow field×8+5: AltM (3) gives 29, GndSpdKts (4) gives 37,
                // GndTrkDegt (5) gives 45 and MagVarDeg (6) gives 53. Valid (7) is a varint,
                // giving 56.
                output.WriteRawTag(29);
                output.WriteFloat(AltM);
            }
            if (GndSpdKts != 0F)
            {
                output.WriteRawTag(37);
                output.WriteFloat(GndSpdKts);
            }
            if (GndTrkDegt != 0F)
            {
                output.WriteRawTag(45);
                output.WriteFloat(GndTrkDegt);
            }
            if (MagVarDeg != 0F)
            {
                output.WriteRawTag(53);
                output.WriteFloat(MagVarDeg);
            }
            if (Valid != false)
            {
                output.WriteRawTag(56);
                output.WriteBool(Valid);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            if (Timestamp != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(Timestamp);
            }
            if (geo_ != null)
            {
                // ComputeMessageSize counts Geo's length prefix plus its body, which matches what
                // WriteMessage emits.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeMessageSize(Geo);
            }
            if (AltM != 0F)
            {
                size += 1 + 4;
            }
            if (GndSpdKts != 0F)
            {
                size += 1 + 4;
            }
            if (GndTrkDegt != 0F)
            {
                size += 1 + 4;
            }
            if (MagVarDeg != 0F)
            {
                size += 1 + 4;
            }
            if (Valid != false)
            {
                size += 1 + 1;
            }
            return size;
        }

        /// <summary>
        /// Non-default scalars in other overwrite this instance's values. Geo is merged into the
        /// existing Geo, which is created first if absent, so fields set here but default in
        /// other.Geo survive. A null other is a no-op.
        /// </summary>
        public void MergeFrom(PB_Data_GPS other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Timestamp != 0)
            {
                Timestamp = other.Timestamp;
            }
            if (other.geo_ != null)
            {
                if (geo_ == null)
                {
                    Geo = new PB_Data_GeoPoint();
                }
                Geo.MergeFrom(other.Geo);
            }
            if (other.AltM != 0F)
            {
                AltM = other.AltM;
            }
            if (other.GndSpdKts != 0F)
            {
                GndSpdKts = other.GndSpdKts;
            }
            if (other.GndTrkDegt != 0F)
            {
                GndTrkDegt = other.GndTrkDegt;
            }
            if (other.MagVarDeg != 0F)
            {
                MagVarDeg = other.MagVarDeg;
            }
            if (other.Valid != false)
            {
                Valid = other.Valid;
            }
        }

        public void MergeFrom(Google.Protobuf.CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    // Unknown field numbers and unexpected wire types are skipped and not
                    // retained, so rewriting a parsed message drops them.
                    default:
                        input.SkipLastField();
                        break;
                    case 8:
                        {
                            Timestamp = input.ReadInt32();
                            break;
                        }
                    case 18:
                        {
                            // A repeated field 2 merges into the Geo already read instead of
                            // replacing it, just as MergeFrom(PB_Data_GPS) does.
                            if (geo_ == null)
                            {
                                Geo = new PB_Data_GeoPoint();
                            }
                            input.ReadMessage(Geo);
                            break;
                        }
                    case 29:
                        {
                            AltM = input.ReadFloat();
                            break;
                        }
                    case 37:
                        {
                            GndSpdKts = input.ReadFloat();
                            break;
                        }
                    case 45:
                        {
                            GndTrkDegt = input.ReadFloat();
                            break;
                        }
                    case 53:
                        {
                            MagVarDeg = input.ReadFloat();
                            break;
                        }
                    case 56:
                        {
                            Valid = input.ReadBool();
                            break;
                        }
                }
            }
        }
    }
}
