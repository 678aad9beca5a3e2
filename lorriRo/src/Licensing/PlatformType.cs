using global::System;

namespace lorriRo.Licensing
{
    /// <summary>
    /// A helper class which maintains a series of platform flags.  Basically
    /// an evaluable enum.
    /// </summary>
    internal struct PlatformType
    {
        /// <summary>
        /// Each value is a single bit, so types combine with | and are tested with &amp;; All is
        /// 15.
        /// </summary>
        [Flags]
        public enum Type
        {
            _None = 0,
            Device = 1,
            iOS = 2,
            Android = 4,
            Windows = 8,    // Uwp Win10, 
            All = Device + iOS + Android + Windows
        };

        #region Platform Type Definitions
        public static readonly PlatformType NONE = new PlatformType(Type._None);
        public static readonly PlatformType Device = new PlatformType(Type.Device);
        /// <summary>
        /// The Not* values are the other three bits combined, so for example NotDevice is 14 and
        /// IsNotDevice is true for every type except exactly Device.
        /// </summary>
        public static readonly PlatformType NotDevice = new PlatformType(Type.iOS, Type.Android, Type.Windows);
        public static readonly PlatformType iOS = new PlatformType(Type.iOS);
        public static readonly PlatformType NotIOS = new PlatformType(Type.Device, Type.Android, Type.Windows);
        public static readonly PlatformType Android = new PlatformType(Type.Android);
        public static readonly PlatformType NotAndroid = new PlatformType(Type.Device, Type.iOS, Type.Windows);
        public static readonly PlatformType Windows = new PlatformType(Type.Windows);
        public static readonly PlatformType NotWindows = new PlatformType(Type.Device, Type.iOS, Type.Android);
        public static readonly PlatformType All = new PlatformType(Type.All);
        #endregion

        private Type _type;

        /// <summary>
        /// The Is* properties need an exact match, so a combined type such as All gives false for
        /// each of them.
        /// </summary>
        public Boolean IsDevice { get { return _type == Type.Device; } }
        /// <summary>
        /// A combined PlatformType may return True for IncludesDevice.
        /// </summary>
        public Boolean IncludesDevice { get { return (_type & Type.Device) == Type.Device; } }
        /// <summary>
        /// True for combined types too, including All, because only the exact Device value is
        /// excluded.
        /// </summary>
        public Boolean IsNotDevice { get { return (IsDevice == false); } }


        public Boolean IsIOS { get { return _type == Type.iOS; } }
        /// <summary>
        /// A combined PlatformType may return True for IncludesIOS.
        /// </summary>
        public Boolean IncludesIOS { get { return (_type & Type.iOS) == Type.iOS; } }


        public Boolean IsAndroid { get { return _type == Type.Android; } }
        /// <summary>
        /// A combined PlatformType may return True for IncludesAndroid.
        /// </summary>
        public Boolean IncludesAndroid { get { return (_type & Type.Android) == Type.Android; } }


        public Boolean IsWindows { get { return _type == Type.Windows; } }
        /// <summary>
        /// A combined PlatformType may return True for IncludesWindows.
        /// </summary>
        public Boolean IncludesWindows { get { return (_type & Type.Windows) == Type.Windows; } }


        public Boolean IsAll { get { return _type == Type.All; } }


        /// <summary>
        /// Merge a set of types into this type.
        /// Only used only in constructor - object is immutable.
        /// </summary>
        private PlatformType(params Type[] types)
        {
            // Starting at _None means an empty argument list gives the value 0.
            _type = Type._None;
            foreach (Type eachType in types) _type |= eachType;
        }

        /// <summary>
        /// Only used only in constructor - object is immutable.
        /// </summary>
        private PlatformType(Type type) { _type = type; }


        /// <summary>Displayable identifier.</summary>
        public String DisplayID { get { return (_type == Type.iOS) ? "iOS" : ID; } }

        /// <summary>
        /// Displayable description.
        /// </summary>
        public String ID
        {
            get
            {
                if (IsDevice) return "Device";
                if (IsAndroid) return "Android";
                if (IsIOS) return "iOS";
                if (IsWindows) return "Windows";
                // Any combination or _None ends up here, so NONE also shows as "Multidevice".
                return "Multidevice";
            }
        }

        /// <summary>
        /// Returns a loggable version of the platform type.
        /// </summary>
        public override string ToString()
        {
            switch (_type)
            {
                case Type.Device: return "iFly Device";
                case Type.iOS: return "iOS";
                case Type.Android: return "Android";
                case Type.Windows: return "Windows";
                case Type.All: return "Any Device";
                // Combined values fall back to the enum's own flag names, such as "iOS, Android".
                default: return _type.ToString();
            }
        }


        /// <summary>
        /// Returns whether or not the passed in platform matches this platform.
        /// </summary>
        public Boolean Includes(PlatformType otherType) { return (_type & otherType._type) != 0; }


        /// <summary>
        /// Equality.
        /// </summary>
        public Boolean Equals(PlatformType otherType) { return _type == otherType._type; }


        /// <summary>
        /// Merge two platform types, updating this one.
        /// </summary>
        public void Merge(PlatformType type) { _type |= type._type; }

        /// <summary>
        /// Returns a serialized version of the platform type, such that a future call
        /// to CreateFromString() will return this platform type.
        /// </summary>
        public String ToSerializedString() { return _type.ToString(); }


        /// <summary>
        /// Creates a platform type from a serialized version of a PlatformType
        /// as created by ToSerializedString() above.
        /// </summary>
        public static PlatformType CreateFromString(String typeVal)
        {
            // The input is the flag-name text from ToSerializedString; unreadable text is logged
            // and gives NONE instead of throwing.
            try { return new PlatformType((Type)Utilities.Enums.Parse(typeof(Type), typeVal)); }
            catch (Exception pE)
            {
                Log.Error("PlatformType.CreateFromString() - failed with exception: {0}, {1}", typeVal, pE);
                return new PlatformType(Type._None);
            }
        }
    }
}
