using System.Collections.Generic;
using lorriRo.Data;

namespace lorriRo
{
    public partial struct Obstruction
    {
        /// <summary>
        /// Lighting codes as found in the obstruction data, in the order of the lighting display names.
        /// </summary>
        public enum LightingTypeCode : byte
        {
            /// <summary>
            /// Enum values are stored in 4 bits and also index s_TypeNames, so new entries must be
            /// added in both places in the same order.
            /// </summary>
            R,              // Red
            D,              // White Strobe + Red
            H,              // White Strobe(Hi) + Red
            M,              // White Strobe
            S,              // White Strobe(Hi)
            F,              // Flood
            C,              // Dual Catenary
            W,              // Synch Red
            L,              // Lit
            N,              // None
            U,              // Unknown
            Unsupported
        }

        /// <summary>
        /// Marking codes as found in the obstruction data, in the order of the marking display names.
        /// </summary>
        public enum MarkingTypeCode : byte
        {
            /// <summary>
            /// Values index MarkingType.s_TypeNames and are stored in 4 bits, so the two lists must
            /// stay in the same order.
            /// </summary>
            P,              // Orange/White Paint
            W,              // White Paint
            M,              // Marked
            F,              // Flag Marker
            S,              // Spherical Marker
            N,              // None
            U,              // Unknown
            Unsupported
        }

        /// <summary>
        /// An enum struct for storing the Obstruction's Terrain Lighting.
        /// </summary>
        /// <value>The lighting.</value>
        public struct LightingType
        {
            public LightingType(LightingTypeCode code)
            {
                Code = code;
            }

            public LightingTypeCode Code;
            /// <summary>
            /// Must have one entry per LightingTypeCode, in the same order, or DisplayName will
            /// index wrongly.
            /// </summary>
            private static string[] s_TypeNames = new string[]
            {
                "Red",
                "White Strobe + Red",
                "White Strobe(Hi) + Red",
                "White Strobe",
                "White Strobe(Hi)",
                "Flood",
                "Dual Catenary",
                "Synch Red",
                "<Lit>",
                "<None>",
                "<Unknown>",
                "<Other>",
            };

            /// <summary>
            /// Gets the display name.
            /// </summary>
            /// <value>The name of the display.</value>
            public string DisplayName
            {
                // Codes above Unsupported, which can come from corrupt data, would index past the
                // end of the array.
                get { return s_TypeNames[(int)Code]; }
            }

            public override string ToString()
            {
                return "Lighting(" + DisplayName + ")";
            }
        }

        /// <summary>
        /// An enum struct for storing the Obstruction's Marking.
        /// </summary>
        /// <value>The marking.</value>
        public struct MarkingType
        {
            public MarkingType(MarkingTypeCode code)
            {
                Code = code;
            }
			
            public MarkingTypeCode Code;
            /// <summary>
            /// Must have one entry per MarkingTypeCode, in the same order.
            /// </summary>
            private static string[] s_TypeNames = new string[]
            {
                "Orange/White Paint",
                "White Paint",
                "Marked",
                "Flag Marker",
                "Spherical Marker",
                "<None>",
                "<Unknown>",
                "<Other>"
            };

            /// <summary>
            /// Gets the display name.
            /// </summary>
            /// <value>The name of the display.</value>
            public string DisplayName
            {
                get { return s_TypeNames[(int)Code]; }
            }

            public override string ToString()
            {
                return "Marking(" + DisplayName + ")";
            }
        }

        /// <summary>
        /// This is the struct that represents the structure type, a string
        /// that is looked up by index (to avoid the super slow or memory sucking use of strings).
        /// </summary>
        public struct ObstructionType
        {
            public int			TypeIndex;
            /// <summary>
            /// This list is static and shared, so loading a database or running an import replaces
            /// the names for every obstruction in memory.
            /// </summary>
            public static List<string> NameList = new List<string>(255);

            /// <summary>
            /// Handles initializing an array of string names that can be looked up by other objects.
            /// In this case, it saves space and performance to not use a string member.  Tied into the database and
            /// the importer instead.
            /// </summary>
            static ObstructionType()
            {
                ClearTypes();
            }

            /// <summary>
            /// Called by the loading method to clear the static list.
            /// </summary>
            public static void ClearTypes()
            {
                NameList.Clear();
                // Index 0 is reserved as the unsupported placeholder; the importer drops records
                // that map to it.
                NameList.Add("<UnsupportedType>");
            }

            /// <summary>
            /// Used when storage strategies have defined a unique index for the named entity.  When using this strategy
            /// all objects can avoid storing the string, without doing complex activities to store it.
            /// 
            /// The index is defined in an <see cref="ObstructionType.NameList"/> array of possible values that is
            /// typically serialized separately, or created during the import process.
            /// </summary>
            /// <param name="typeIndex">Type index.</param>
            public ObstructionType(int typeIndex)
            {
                TypeIndex = typeIndex;
            }

            /// <summary>
            /// Gets the display name.
            /// </summary>
            /// <value>The name of the display.</value>
            public string DisplayName
            {
                // If NameList was replaced by a smaller list after loading, this index can be out
                // of range.
                get { return NameList[TypeIndex]; }
            }

            public override string ToString()
            {
                return "ObstructionType(" + DisplayName + ")";
            }
        }
    }
}
