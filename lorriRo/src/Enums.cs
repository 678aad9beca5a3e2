/*
 * Each Enums instance is the definition of one scriptable enum type: index-ordered names and
 * display names, the list offered as options, optional separate integer values, and a lookup from
 * names and aliases to indices. Each nested struct holds only an Index into its own static __Def,
 * which its static fields fill in declaration order, so a value's index is its registration
 * position. Lookups that fail are logged through Log.CodingError and fall back to the definition's
 * DefaultName, or to index 0. _JsonConverter writes and reads these structs by name, while
 * StructEnumHelper<T> keeps a separate, lock-guarded registry of IStructEnum instances with its
 * own converter and a run-once loader for defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace lorriRo
{
    //===============================================================================
    //  Global Scriptable Enum Types
    //

    public class Enums
    {
        // Note - don't alter existing names or derived Json will become wrong: just add new
        private static List<string> s_TypeNames = new List<string>() { "_NULL" };


        // ------------------------ Default Value per Enum type -----------------
        // Must be initialized before any of these types are used.
        public static Dictionary<Type, string> DefaultValuePerType = new Dictionary<Type, string>();


        #region Custom Enum Support

        // ------------  Fields ---------------------
        public readonly string                  TypeName;
        /// <summary>
        /// Position in this list is the index that the structs store; for a type with a null entry,
        /// index 0 holds null.
        /// </summary>
        public List<string>                     Names;
        public List<string>                     DisplayNames;
        /// <summary>
        /// Refers to the same list object as DisplayNames unless the first registered name is null;
        /// it then becomes a separate list without that entry, so its positions sit one below Index
        /// (for VisualSizing, OptionNames[0] is "Smallest", whose Index is 1).
        /// </summary>
        public List<string>                     OptionNames;
        /// <summary>
        /// Only created when hasSeparateValues is true; while it is null, GetValue returns the
        /// index itself.
        /// </summary>
        public List<int>                        Values;
        /// <summary>
        /// Maps each registered name and alias to its index; the constructor replaces this initial
        /// dictionary with a new one.
        /// </summary>
        public Dictionary<string, int>          NameIndices = new Dictionary<string, int>();

        // ----------------------------  CTOR  -----------------------------
        public static  Enums __CreateDef( string name,  int capacity,  string defaultName,  bool hasSeparateValues= false)	    {
		    // Appends to the shared static name list before building the definition; no check is
		    // made for a repeated name.
		    s_TypeNames.Add( name);       
		    return new Enums( name, capacity, defaultName, hasSeparateValues);
	    }

        // ------------  Properties---------------------
        public bool     HasNull     { get; private set; }
        /// <summary>
        /// Used as the fallback in failed lookups, so it only helps if it matches a registered name
        /// or alias.
        /// </summary>
        public string   DefaultName { get; private set; }
        public int      MaxIndex { 
            // Gives -1 while no value has been registered.
            get { return  Names.Count - 1; }
        }


        /// <summary>
        /// Registers no values; capacity only presizes the lists and sets the limit that
        /// AddEnumValue logs against.
        /// </summary>
        public Enums( string name,  int capacity,  string defaultName,  bool hasSeparateValues= false)      {
		    TypeName        = name;
            DefaultName     = defaultName;
            Names           = new List<string>( capacity);
		    DisplayNames    = new List<string>( capacity);
            // Aliasing means that, for types without a null entry, each DisplayNames.Add also
            // fills OptionNames.
            OptionNames     = DisplayNames;
		    NameIndices	    = new Dictionary<string, int>();
        
		    if( hasSeparateValues) {
			    Values	    = new List<int>( capacity);  
            }
        }


	    //-------------------------------  Util. Methods  -------------------------------
        public int  ValidateIndex( int  index)  {

		    // An index above MaxIndex is logged and replaced by 0, the first registered entry.
		    if( index > MaxIndex)  {
			    Log.CodingError( "Enums type, Index out of bounds: {0} > {1}, {2}", index, MaxIndex, TypeName);
			    index = 0; 
            }
		    return  index;
	    }

        //----------------  Initialization Methods  (Construction) ---------------
	    public int  AddEnumValue( string name,  string displayName= null,  string aliases= null)	    {
		    // Passes Names.Count as the value, so a stored separate value always equals the new
		    // entry's index.
		    return  AddEnumValue( name, Names.Count, displayName, aliases);
	    }

        private int  AddEnumValue( string name,  int val,  string displayName= null,  string aliases= null)  {
            int  newIndex = Names.Count;

            // Going over capacity only logs; the List grows and the entry is still added.
            if( newIndex >= Names.Capacity) {
			    Log.CodingError( "Enums.Adding more than capacity: {0} vs {1}, {2}, {3}", newIndex+1, Names.Capacity, TypeName, name);
            }

		    // A missing display name copies the name, so a null name also gets a null display
		    // name.
		    if( displayName == null)  displayName = name; 

            Names.Add( name);
            DisplayNames.Add( displayName);

            
            if( name != null) {
                NameIndices[ name] = newIndex;

                if( aliases != null) {
                    // Each '|'-separated alias maps to the same index; the indexer overwrites, so
                    // a repeated name or alias points to the latest entry.
                    foreach( String suffix in aliases.Split( '|') )  NameIndices[ suffix] = newIndex; 
                }

                if( HasNull) { 
                    // Only needed when OptionNames is its own list; otherwise the DisplayNames.Add
                    // above already put the entry there.
                    OptionNames.Add( displayName); 
                }
            } else  
            if( newIndex == 0) {
                // A null name at index 0 marks the type as having a null entry and gives
                // OptionNames its own list, which never receives that null display name.
                HasNull = true;
                OptionNames = new List<string>( Names.Capacity);   
            } else {
                // A null name after index 0 is logged but still added to Names and DisplayNames,
                // with no NameIndices entry.
                Log.CodingError( "Enums NULL Name must be first defined: {0}, {1}", TypeName, newIndex);
            }

		    if ( Values != null) {
			    // Values grows in step with Names, so Values[index] always matches the entry at
			    // that index.
			    Values.Add( val);
            }

            return newIndex;
	    }


        // --------------  Runtime Read Methods ------------------
        public int  GetValue( int index)      {
            // Without separate values the index doubles as the value: CompassNorth.MagneticNorth
            // gives 1.
            if( Values == null) return index;
            return Values[ index];
        }

        public string GetName( int index)  {
            // No range check here; an index outside the list throws from List's indexer.
            return Names[ index];
        }

        public string GetDisplayName( int  index)  {           
            return  DisplayNames[ index];
        }


        /// <summary>
        /// Linear search of DisplayNames by the object's ToString text; a null object gives index
        /// 0. A miss logs and falls back to DefaultName's index: for CompassNorth, "Magnetic North"
        /// gives 1, but "Magnetic" is only a name, so it resolves to the index of "True", 0.
        /// </summary>
        public int _GetIndexByDisplayName( object  dispNameObj)  {
            if( dispNameObj == null) return 0;

            string  dispName = dispNameObj.ToString();
            int     index    = DisplayNames.IndexOf( dispName);

            if(  index < 0)  {
                Log.CodingError( "Enums._GetIndexByDisplayName() - not found: {0}, {1}", TypeName, dispName);
                index = GetIndexOfName( DefaultName);
            }
            return  index;
        }


        // Slow (uses Dictionary). Useful only for setting a few settings by name.
        public int GetIndexOfName( string  name)  {
            int index;

            // Null is tested first because Dictionary.TryGetValue throws on a null key; aliases
            // registered in AddEnumValue are found here too.
            if( name != null && NameIndices.TryGetValue( name, out index)) { 
                return  index;
            } else {
                // A null name on a type with a null entry returns 0, its null entry, without
                // logging; every other miss is logged and resolved to DefaultName.
                if( !HasNull  ||  name != null) {
                    Log.CodingError( "Enums.Def.GetIndexByName() - not found: {0}, {1}", TypeName, name);

                    if (NameIndices.TryGetValue( DefaultName, out index)) {
                        return index;
                    }
                    Log.CodingError( "Enums.Def.GetIndexByName() - DEFAULT NAME not found: {0}, {1}", TypeName, DefaultName);
                }
                // Reached for the silent null case and when even DefaultName is not registered.
                return 0;
            }
        }
        #endregion


        // -----------------------------------------  Enum Types -------------------------------------

        [JsonConverter( typeof( _JsonConverter<AlertBaseline>))]
        public struct AlertBaseline : _IEnum
        {
            /// <summary>
            /// __Def must stay above the value fields: static initializers run in text order and
            /// each value's constructor calls __Def.AddEnumValue. Registration gives Disabled 0,
            /// Relaxed 1, Moderate 2, Strict 3.
            /// </summary>
            static public readonly Enums    __Def    = __CreateDef( "Terrain Alert Thresholds", 4, "Moderate");

            static public AlertBaseline     Disabled = new AlertBaseline( "Disabled", "Disabled (No Alerts)");
            static public AlertBaseline     Relaxed  = new AlertBaseline( "Relaxed",  "Relaxed (Less Alerts)");
            static public AlertBaseline     Moderate = new AlertBaseline( "Moderate", "Moderate (Default)");
            static public AlertBaseline     Strict   = new AlertBaseline( "Strict",   "Strict (More Alerts)");

            /// <summary>
            /// Every call appends a new entry to __Def, so this constructor belongs only in the
            /// static field list; a repeated name adds a duplicate and remaps the name to the new
            /// index.
            /// </summary>
            public AlertBaseline( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            /// <summary>
            /// Registers nothing; wraps an existing index, which ValidateIndex resets to 0 if it is
            /// above MaxIndex.
            /// </summary>
            public AlertBaseline( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static AlertBaseline  FromDisplayName( object nameObj) {
                // An unknown display name resolves to DefaultName's index, Moderate, 2.
                return new AlertBaseline( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                // Assigning an unknown name logs and selects the default, Moderate, rather than
                // keeping the old index.
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            /// <summary>
            /// The only instance state; the struct's default value has Index 0, which here is
            /// Disabled.
            /// </summary>
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( AlertBaseline other) {
                // Equality is by index alone, since all values of the type share one __Def.
                return Index == other.Index;
            }
        }


        [JsonConverter( typeof( _JsonConverter<CompassNorth>))]
        public struct CompassNorth : _IEnum
        {
            /// <summary>
            /// The registered names "True" and "Magnetic" differ from the field names; they are
            /// what JSON and name lookups use.
            /// </summary>
            static public readonly Enums    __Def         = __CreateDef( "Compass North", 2, "True");

            static public CompassNorth      TrueNorth     = new CompassNorth( "True",     "True North");
            static public CompassNorth      MagneticNorth = new CompassNorth( "Magnetic", "Magnetic North");

            public CompassNorth( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            public CompassNorth( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static CompassNorth  FromDisplayName( object nameObj) {
                return new CompassNorth( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( CompassNorth other) {
                return Index == other.Index;
            }
        }


        [JsonConverter( typeof( _JsonConverter<CourseIndicator>))]
        public struct CourseIndicator : _IEnum
        {
            static public readonly Enums    __Def        = __CreateDef( "Distance/Course Indicator", 4, "Compass");

            /// <summary>
            /// The parameterless struct constructor registers nothing, so NULL has Index 0, the
            /// same index as None.
            /// </summary>
            static public CourseIndicator   NULL         = new CourseIndicator();
            /// <summary>
            /// The first registered entry, so None is index 0 and the default Compass is index 3.
            /// </summary>
            static public CourseIndicator   None         = new CourseIndicator( "None");
            static public CourseIndicator   DistanceRing = new CourseIndicator( "Ring",    "Distance Ring");
            static public CourseIndicator   CourseLine   = new CourseIndicator( "Line",    "Course Line");
            static public CourseIndicator   CompassRose  = new CourseIndicator( "Compass", "Compass Rose");

            public CourseIndicator( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            public CourseIndicator( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static CourseIndicator  FromDisplayName( object nameObj) {
                return new CourseIndicator( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( CourseIndicator other) {
                return Index == other.Index;
            }
        }


        [JsonConverter( typeof( _JsonConverter<CwpIcon>))]
        public struct CwpIcon : _IEnum
        {
            /// <summary>
            /// Exactly 16 values are registered below, filling the capacity; adding one more would
            /// log. The default "Pin" is registered ninth, index 8.
            /// </summary>
            static public readonly Enums    __Def      = __CreateDef( "Custom Waypoint Icon", 16, "Pin");

            static public CwpIcon           Airport    = new CwpIcon( "Airport");
            static public CwpIcon           Circle     = new CwpIcon( "Circle");
            static public CwpIcon           Dining     = new CwpIcon( "Dining");
            static public CwpIcon           Emergency  = new CwpIcon( "Emergency");
            static public CwpIcon           Flag       = new CwpIcon( "Flag");
            static public CwpIcon           Fuel       = new CwpIcon( "Fuel");
            static public CwpIcon           Home       = new CwpIcon( "Home");
            static public CwpIcon           Landmark   = new CwpIcon( "Landmark");
            static public CwpIcon           Pin        = new CwpIcon( "Pin");
            static public CwpIcon           Recreation = new CwpIcon( "Recreation");
            static public CwpIcon           Redstar    = new CwpIcon( "Redstar");
            static public CwpIcon           Shopping   = new CwpIcon( "Shopping");
            static public CwpIcon           Sight      = new CwpIcon( "Sight");
            static public CwpIcon           Square     = new CwpIcon( "Square");
            static public CwpIcon           Warning    = new CwpIcon( "Warning");
            static public CwpIcon           Waypoint   = new CwpIcon( "Waypoint");

            public CwpIcon( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            public CwpIcon( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static CwpIcon  FromDisplayName( object nameObj) {
                return new CwpIcon( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( CwpIcon other) {
                return Index == other.Index;
            }
        }


        [JsonConverter( typeof( _JsonConverter<DistanceRings>))]
        public struct DistanceRings : _IEnum
        {
            /// <summary>
            /// Capacity 3 matches the three names registered below.
            /// </summary>
            static public readonly Enums    __Def       = __CreateDef( "Distance Rings", 3, "Dynamic");

            static public DistanceRings     None        = new DistanceRings( "None");
            /// <summary>
            /// Registration order fixes the indices: Dynamic is 1, Fixed is 2. Lookups and JSON go
            /// by the name strings, not by the field names.
            /// </summary>
            static public DistanceRings     DynamicRing = new DistanceRings( "Dynamic");
            static public DistanceRings     FixedRings  = new DistanceRings( "Fixed");

            public DistanceRings( string name)  {
                // Takes no display name, so each display name equals its name: "None", "Dynamic",
                // "Fixed".
                Index = __Def.AddEnumValue( name);
            }

            public DistanceRings( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static DistanceRings  FromDisplayName( object nameObj) {
                return new DistanceRings( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( DistanceRings other) {
                return Index == other.Index;
            }
        }


        [JsonConverter( typeof( _JsonConverter<DistanceUnits>))]
        public struct DistanceUnits : _IEnum
        {
            /// <summary>
            /// Names are the short forms "NM", "Miles" and "KM"; the longer forms are display names
            /// and do not match in GetIndexOfName.
            /// </summary>
            static public readonly Enums    __Def         = __CreateDef( "Distance Units", 3, "NM");

            static public DistanceUnits     NauticalMiles = new DistanceUnits( "NM",    "Nautical Miles");
            static public DistanceUnits     Miles         = new DistanceUnits( "Miles", "Statute Miles");
            static public DistanceUnits     Kilometers    = new DistanceUnits( "KM",    "Kilometers");

            public DistanceUnits( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            public DistanceUnits( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static DistanceUnits  FromDisplayName( object nameObj) {
                return new DistanceUnits( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( DistanceUnits other) {
                return Index == other.Index;
            }

            /// <summary>
            /// Unlike the other structs, this one supports == and != directly, comparing indices.
            /// </summary>
            public static bool operator ==( DistanceUnits left, DistanceUnits right) {
                return left.Index == right.Index;
            }

            public static bool operator !=( DistanceUnits left, DistanceUnits right) {
                return left.Index != right.Index;
            }

            /// <summary>
            /// Consistent with ==, so values compare equal by index even when boxed.
            /// </summary>
            public override bool Equals( object obj) {
                return obj is DistanceUnits && this == (DistanceUnits) obj;
            }

            public override int GetHashCode() {
                // Hashing by index matches Equals, so values can serve as dictionary keys.
                return Index.GetHashCode();
            }
        }


        [JsonConverter( typeof( _JsonConverter<FuelUnits>))]
        public struct FuelUnits : _IEnum
        {
            /// <summary>
            /// The default "gal" is Gallons, index 0.
            /// </summary>
            static public readonly Enums    __Def   = __CreateDef( "Fuel Units", 3, "gal");

            static public FuelUnits         Gallons = new FuelUnits( "gal", "Gallons");
            static public FuelUnits         Pounds  = new FuelUnits( "lbs", "Pounds");
            static public FuelUnits         Liters  = new FuelUnits( "L",   "Liters");

            public FuelUnits( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            public FuelUnits( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static FuelUnits  FromDisplayName( object nameObj) {
                return new FuelUnits( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( FuelUnits other) {
                return Index == other.Index;
            }
        }


        [JsonConverter( typeof( _JsonConverter<TerrainHighlightMode>))]
        public struct TerrainHighlightMode : _IEnum
        {
            /// <summary>
            /// Capacity 3 matches Throb 0, Flash 1 and Solid 2.
            /// </summary>
            static public readonly Enums        __Def = __CreateDef( "Terrain Highlights Mode", 3, "Throb");

            static public TerrainHighlightMode  Throb = new TerrainHighlightMode( "Throb");
            static public TerrainHighlightMode  Flash = new TerrainHighlightMode( "Flash");
            static public TerrainHighlightMode  Solid = new TerrainHighlightMode( "Solid");

            public TerrainHighlightMode( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            public TerrainHighlightMode( int  index)     {
                Index = __Def.ValidateIndex( index);
            }

            public static TerrainHighlightMode  FromDisplayName( object nameObj) {
                return new TerrainHighlightMode( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                return Name;
            }

            public bool IsEqualTo( TerrainHighlightMode other) {
                return Index == other.Index;
            }

            public bool IsFlashing {
                // True for Throb and Flash, false only for Solid.
                get { return !IsEqualTo( Solid); }
            }
        }


        [JsonConverter( typeof( _JsonConverter<VisualSizing>))]
        public struct VisualSizing : _IEnum
        {
            /// <summary>
            /// Ten slots: the null entry at index 0 plus nine sizes, with the default Normal at
            /// index 5.
            /// </summary>
            static public readonly Enums    __Def       = __CreateDef( "Visual Sizing", 10, "Normal");

            /// <summary>
            /// Registers the null entry, which must be the first registration or AddEnumValue logs
            /// it as misplaced; it gives the type HasNull and a separate OptionNames list.
            /// </summary>
            static public VisualSizing      _NULL       = new VisualSizing( (string) null);
            static public VisualSizing      Smallest    = new VisualSizing( "Smallest");
            static public VisualSizing      Smaller     = new VisualSizing( "Smaller");
            static public VisualSizing      Small       = new VisualSizing( "Small");
            static public VisualSizing      NormalSmall = new VisualSizing( "NormalSmall");
            static public VisualSizing      Normal      = new VisualSizing( "Normal");
            static public VisualSizing      NormalLarge = new VisualSizing( "NormalLarge");
            static public VisualSizing      Large       = new VisualSizing( "Large");
            static public VisualSizing      Larger      = new VisualSizing( "Larger");
            static public VisualSizing      Largest     = new VisualSizing( "Largest");

            public bool IsNull {
                // Also true for the struct's default value, whose Index is 0.
                get { return Index == 0; }
            }

            public VisualSizing( string name, string displayName= null)  {
                Index = __Def.AddEnumValue( name, displayName);
            }

            public VisualSizing( int  index)     {
                // Index 0 is accepted here and gives the null entry.
                Index = __Def.ValidateIndex( index);
            }

            public static VisualSizing  FromDisplayName( object nameObj) {
                return new VisualSizing( __Def._GetIndexByDisplayName( nameObj));
            }

            public string Name {
                get { return __Def.GetName( Index); }
                set { Index = __Def.GetIndexOfName( value); }
            }
            public string  DisplayName  { get { return __Def.GetDisplayName( Index); } }
            public int     Value        { get { return __Def.GetValue( Index); } }
            public int     Index        { get; set; }
            public Enums   Def          { get { return __Def; } }

            public override string ToString() {
                // Returns null for _NULL, since its registered name is null.
                return Name;
            }

            public bool IsEqualTo( VisualSizing other) {
                return Index == other.Index;
            }
        }


        // -------------------------------- Enums.StructEnumHelper<T> ---------------------------------
        // The name lookup is global to all instances of this type.
        // The conversion methods are not thread safe, since they use it.

        public class StructEnumHelper<T>  where  T: IStructEnum
        {
            /// <summary>
            /// Static per closed generic type, set by each constructor, so the most recently
            /// constructed helper for T serves GetByName and the JSON converter.
            /// </summary>
            static public StructEnumHelper<T>   Instance {get; private set; } 

            public int                          Capacity   {get; private set; } 
            /// <summary>
            /// Counts distinct names added; GetAllInstances reads this many slots.
            /// </summary>
            public byte                         __InstanceCount     {get; private set; } 
            /// <summary>
            /// Set to the first instance ever constructed through AddNew; returned for empty or
            /// unknown names.
            /// </summary>
            public T                            NullValue  {get; private set; } 

            /// <summary>
            /// Slots are indexed by each instance's own Index, not by insertion order.
            /// </summary>
            public T[]                          __AllInstances;
            public Dictionary<string, T>        s_AllNameLookup;
            public string[]                     __AllInstanceNames;  
            public string[]                     __AllInstanceDisplayNames;  

            public readonly string              Name;
            bool            _areDefaultsLoaded;
            bool            _useDefaults = true;
            /// <summary>
            /// Callback run at most once by __LoadDefaults.
            /// </summary>
            Action          ___LoadDefaults;


            #region Construction
            //=========================================  INIT Methods  =======================================
            public StructEnumHelper( int  maxEntries, Action  loadDefaultsMethod, bool useDefaults = true)     {
                // Replaces any helper previously registered as Instance for T.
                Instance = this;

                Capacity = maxEntries; 
                Name = typeof( T).Name;  
                ___LoadDefaults = loadDefaultsMethod;
                _useDefaults = useDefaults;

                __AllInstances = new T[Capacity];
                __AllInstanceNames = new string[Capacity];
                __AllInstanceDisplayNames = new string[Capacity];
                s_AllNameLookup = new Dictionary<string, T>( Capacity);            
            }



            /// <summary>
            /// Under the lock on the lookup, a known name reuses its instance without calling
            /// constructor; in both cases the instance's slot, names and lookup entry are rewritten
            /// and onAdded is invoked.
            /// </summary>
            public T  AddNew( string name, string displayName, Func<T> constructor, Action<T> onAdded)  {
                T   newInstance;

                lock( s_AllNameLookup) {
                    if( !s_AllNameLookup.TryGetValue( name, out newInstance)) { 
                        // When full, the count is decremented before the increment below, so it
                        // stays at Capacity; the constructor still runs, and newInstance in the
                        // message is still default(T) here.
                        if( __InstanceCount >= Capacity) {
                            Log.CodingError( "StructEnumHelper.AddNew() - too many created!: {0}, {1}, {2}", __InstanceCount, newInstance, displayName);
                            __InstanceCount--;
                        }

                        newInstance = constructor();

                        // The first instance constructed becomes NullValue, whatever its name.
                        if( __InstanceCount == 0) {
                            NullValue = newInstance;
                        }
                        __InstanceCount++;
                     }
                    
                    // The slot comes from the instance's Index; an index of Capacity or more
                    // throws IndexOutOfRangeException from the arrays.
                    int index = newInstance.Index;
                    __AllInstances[ index]              = newInstance;
                    __AllInstanceNames[ index]          = name;
                    __AllInstanceDisplayNames[ index]   = displayName;
                    s_AllNameLookup[ name]              = newInstance;

                    // Runs while the lock is still held, for both new and reused instances.
                    onAdded?.Invoke( newInstance);
                }
                return newInstance;
            }

            #endregion
            #region Conversions

            // -------------------------- Conversions ------------------------
            // Use this to iterate over all enum values, such as to give them a UI selection list
            public IEnumerable<T> GetAllInstances() {
                // Yields slots 0 to __InstanceCount-1 in index order, so indices must be dense
                // from 0; a gap yields default(T) and a higher index is skipped.
                for( byte i = 0;  i < __InstanceCount;  i++) yield return  __AllInstances[i];
            }


            public T  GetByIndex( byte index) {
                // No range check; an index of Capacity or more throws from the array.
                return __AllInstances[ index];
            }

            public void SetInstance( T enumVal)  {
                // Replaces only the instance slot; names, display names and the lookup keep their
                // old entries.
                __AllInstances[enumVal.Index] = enumVal;
            }


            // Should only be used to create TypeEnums at initialization time, or in the rare cases 
            // when a designer has changed a name to a new string in the app.
            public T  GetByName( string name)  {            
                // Null or empty names, and unknown names below, return NullValue rather than
                // throwing; the lookup is read without the lock.
                if( string.IsNullOrEmpty( name)) {
                    return NullValue;
                }

                T   result;
                if( !s_AllNameLookup.TryGetValue( name, out result)) {
                    result = NullValue;
                }
                return result;
            }


            // -----------------------------  General Methods  -------------------------------
            public int  GetHashCode( T enumVal) {
                // The index itself serves as the hash, so equal indices hash alike.
                return enumVal.Index; 
            }


            //  Required to implement IComparable
            public int CompareTo( T enumVal, T other) {      
                // Orders values by index, which is their registration order when indices are
                // assigned that way.
                return enumVal.Index.CompareTo( other.Index);
            }

            //  Required to implement IComparable
            public int CompareTo( T enumVal, object obj) {
                // A null or non-T object fails the type test and throws the ArgumentException
                // below.
                if( obj is T) {
                    T  other = (T) obj;
                    return enumVal.Index.CompareTo( other.Index);
                }
                throw new ArgumentException( "StructEnumHelper.CompareTo() with wrong object type: " + Name);
            }


            public bool  IsEqual( T enumVal, object obj) {
                T    other;

                // A null or non-T object gives false rather than an exception.
                if( obj is T) { 
                    other = (T) obj;
                }  else  {
                    return false;
                }
                return enumVal.Index == other.Index;    
            }

            public bool  IsEqual( T left, T right) {
                return left.Index == right.Index;    
            }

            public bool  IsNotEqual( T left, T right) {
                return left.Index != right.Index;
            }
            #endregion
            #region JsonConverter
            /// <summary>
            /// Reads through the static Instance, so the helper for T must be constructed before
            /// deserializing.
            /// </summary>
            public class JsonConverter : JsonConverter<T>  {
                public JsonConverter()  : base()  {
                }

                public override T   ReadJson(  JsonReader reader,  Type objectType,  T existingValue,  bool hasExistingValue,  JsonSerializer serializer) {
                    // The cast to String throws InvalidCastException for non-string tokens such as
                    // numbers; a null token passes null on, and GetByName returns NullValue.
                    var     valObj  = (String) reader.Value;

    	            return  Instance.GetByName( (string) valObj);
                }


                public override void  WriteJson( JsonWriter writer, T value, JsonSerializer serializer) {      
                    // Writes only the name, which ReadJson later resolves through the name lookup.
                    writer.WriteValue( value.Name);
                }
            }

            #endregion
            #region Dynamic Defaults Loading

            // ----------------  Defaults -------------------
            public bool __UseDefaults { 
                get  { return _useDefaults; }
                set {
                    if( _useDefaults == value) return;

                    // Changing the flag after loading only logs; the new value is still stored but
                    // has no effect on loading already done.
                    if( _areDefaultsLoaded) {
                        Log.CodingError( "StructEnumHelper.UseDefaults.Set() - called after Defaults already loaded.");
                    }
                    _useDefaults = value;
                }
            }

            public void __LoadDefaults()  {
                // Checked before the lock, so a disabled helper never takes it and never runs the
                // loader.
                if( !__UseDefaults) return;

                lock( s_AllNameLookup) {
                    if( _areDefaultsLoaded) return;
                    // The flag is set before the loader runs, so a nested call from the loader on
                    // the same thread (lock is reentrant) returns at once, and a loader that
                    // throws is not retried.
                    _areDefaultsLoaded = true;

                    ___LoadDefaults();
                }
            }
            #endregion
        }


        // -------------------------------- Enums._JsonConverter<T> ---------------------------------
        // Writes the name of the value; a value equal to the type's registered default is written as null.
        public class _JsonConverter<T> : JsonConverter<T>  where  T: _IEnum, new()
        {
            /// <summary>
            /// True only when DefaultValuePerType held a non-null name for T when this converter
            /// was built.
            /// </summary>
            bool    _hasDefaultValue;
            string  _defaultValue;

            public _JsonConverter()  {
                // Read once here, so entries added to DefaultValuePerType after the converter
                // exists are not seen by it.
                DefaultValuePerType.TryGetValue( typeof( T), out _defaultValue);

                if( _defaultValue != null) {
                    _hasDefaultValue = true;
                }
            }

            public override T   ReadJson(  JsonReader reader,  Type objectType,  T existingValue,  bool hasExistingValue,  JsonSerializer serializer) {
                string  valName = reader.Value?.ToString();
                // new T() starts at Index 0; setting Name then resolves the text through
                // GetIndexOfName. A null token for a type without a null entry, such as
                // DistanceUnits, logs and resolves to DefaultName: "NM", index 0.
                T       result  = new T();

                result.Name = valName;
                return result;
            }

            public override void  WriteJson( JsonWriter writer, T value, JsonSerializer serializer) {
                // A value whose Name equals the registered default is written as a JSON null; for
                // a type whose own DefaultName is that name, reading the null back resolves to it
                // through the fallback in GetIndexOfName.
                if( _hasDefaultValue  &&  value.Name == _defaultValue) {
                    writer.WriteValue( (string) null);
                    return;
                }
                writer.WriteValue( value.Name);
            }
        }



        // =============================   Abstract Definitions  =======================================
        public interface IStructEnum { 
            /// <summary>
            /// Read-only members used by StructEnumHelper for slots, comparison, hashing and JSON
            /// writing.
            /// </summary>
            int     Index      { get;  }   
            string  Name       { get; }
        }  



        /// <summary>
        /// Name must be settable because _JsonConverter builds a new T and assigns Name to pick its
        /// index.
        /// </summary>
        public interface _IEnum {	
	        Enums  Def {get; }
            int Index { get; set; }
            string Name { get; set; }
        } 
    }
}
