using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Database;

using Utilities = lorriRo.Utilities;

namespace lorriRo.Updating
{
    /// <summary>
    /// This class deals with mappings for the STATES control.
    /// We store these mappings in a structure that does things
    /// such as associate a given name like USEast, with a set of
    /// StateCodes.  We do this by storing string values in a lookup
    /// table so we can leverage concatenation of those lists, building
    /// shortcut dictionary entries in StateCodes, etc.
    /// </summary>
    public class StateMappings
    {
        //
        //! Format Version =================================================
        //
        private const int   FormatVersion = 1001;
        
        //
        //! Group entry ==================================
        //
        public class GroupEntry
        {
            #region Instance vars..
            //
            public string                           GroupName;
            public string                           BaseFilenamePrefix;             // default prefix if any section doesn't specify another
            public  Dictionary<string, StateCodes>  Table;
            public List<string>                     Names;
            public List<SectionEntry>               Sections;
            #endregion

            #region Initialize - with item and section counts
            //
            //! Initialize - with item and section counts
            //
            public void Initialize(int itemCount, int sectionCount)
            {
                Table       = new Dictionary<string, StateCodes>(itemCount);
                Names       = new List<string>(itemCount);
                Sections     = new List<SectionEntry>(sectionCount);
            }

            /// <summary>
            /// Create a data structure given the needed info (to create bin files)
            /// </summary>
            /// <param name="name"></param>
            /// <param name="filenamePrefix"></param>
            /// <param name="dispPrefix"></param>
            public void AddSection(string name, string filenamePrefix, string dispPrefix)
            {
                //
                SectionEntry    se  = new SectionEntry
                                        {
                                            Name            = name,
                                            FilenamePrefix  = filenamePrefix,
                                            DisplayPrefix   = dispPrefix,
                                        };
                Sections.Add(se);
            }
            #endregion

            //
            // Add item..
            //
            public void AddItem(ItemEntry item)
            {
                // Items go into the most recent section, so AddSection must be called first;
                // AddSection leaves Items null, so it must be set before this call.
                Sections[Sections.Count - 1].Items.Add(item);
            }

            //
            // Iterate through all the items in all the sections.
            //
            public IEnumerable<ItemEntry> GetAllItems()
            {
                foreach (SectionEntry sec in Sections)
                { foreach (ItemEntry item in sec.Items) { yield return item; } }
            }
        }
        
        // Section entry.
        public class SectionEntry
        {
            public string               Name;
            public string               FilenamePrefix;
            public string               DisplayPrefix;
            public List<ItemEntry>      Items;

            /// <summary>
            /// Throws if Items was never assigned, as with sections made by AddSection.
            /// </summary>
            public int Count
            {
                get { return Items.Count; }
            }

            // Deserialize a SectionEntry.
            public static SectionEntry Deserialize(BinaryReader reader, ushort sectionIndex, GroupEntry ge)
            {
                SectionEntry    se  = new SectionEntry();
                //
                se.Name             = reader.ReadString();
                se.FilenamePrefix   = reader.ReadString();
                se.DisplayPrefix    = reader.ReadString();
                //
                int     scount      = reader.ReadInt32();
                se.Items            = new List<ItemEntry>(scount);

                //
                for (int ix = 0; ix < scount; ix++)
                {
                    string      name    = reader.ReadString();
                    // The per-item state count is a single byte, so an item holds at most 255
                    // state bytes.
                    int         count   = reader.ReadByte();
                    byte[]      bytes   = new byte[count];

                    //
                    for (int jx = 0; jx < count; jx++)
                    {
                        byte    b   = reader.ReadByte();
                        bytes[jx]   = b;
                    }

                    // We have a name and byte list - create a StateCodes.
                    StateCodes  state   = StateCodes.AddCluster(bytes);
                    // Dictionary.Add throws on a duplicate name within a group, which aborts the
                    // whole load through the catch in ReadBinStateMappings.
                    ge.Table.Add(name, state);
                    //
                    ItemEntry   item    = new ItemEntry { NameIndex = (ushort)ge.Names.Count,    SectionIndex = sectionIndex,    States = state };
                    se.Items.Add(item);

                    //
                    ge.Names.Add(name);
                }

                //
                ge.Sections.Add(se);
                //
                return se;
            }

        }

        //
        //! Item entry ==================================
        //
        public struct ItemEntry
        {
            #region Instance vars..
            public ushort           NameIndex;      // index into the Names array
            public StateCodes       States;         // Entry in the state table..
            public ushort           SectionIndex;   // Which section (within the group) this belongs to
            #endregion

            //
            // Return the name for a given ItemEntry.
            //
            public string GetName(GroupEntry ge)
            {
                return ge.Names[NameIndex];
            }

            //
            // Return the section given a ge.
            //
            public SectionEntry GetSection(GroupEntry ge)
            {
                return ge.Sections[SectionIndex];
            }

            //
            // Return the section file name prefix.
            //
            public string GetFilenamePrefix(GroupEntry ge)
            {
                return ge.Sections[SectionIndex].FilenamePrefix;
            }
            
            //
            // Return the section display name prefix.
            //
            public string GetDisplayPrefix(GroupEntry ge)
            {
                return ge.Sections[SectionIndex].DisplayPrefix;
            }
        }

        //
        public static  GroupEntry GetGroupData(string groupName)
        {
            // Returns the first group whose name matches exactly (case-sensitive); if none matches
            // it logs a warning and returns null.
            foreach (GroupEntry groupData in Data)
            { 
                if (groupData.GroupName == groupName)
                    return groupData; 
            }

            //
            Log.Warn("GetGroupData() - not found: {0}", groupName);
            return null;
        }

        //
        //=============================================================================================
        #region Data and Init

        public static readonly string       DataPath        = Constants.MetaResourcesDir + "StatesConfig.bin";
        /// <summary>
        /// Data is shared static state; it is cleared only by _ResetData and filled by
        /// ReadBinStateMappings.
        /// </summary>
        public static List<GroupEntry>      Data            = new List<GroupEntry>();
        private static List<string>         s_ConfigurationsRead    = new List<string>();
        //
        public const bool                   GENERATE        = false;
        
        //
        private static void _ResetData()
        {
            // Clears the global state tables together with Data, so groups never point at
            // StateCodes from an earlier load.
            StateCodes.ResetData();
            Data.Clear();
        }
        
        // Read the Bin version of the state mapping info into State.Configuration and Coordinate.Configuration.
        public static bool ReadBinStateMappings()
        {
            // A missing file returns false before the path is recorded, so a later call can still
            // load it once the file appears.
            if (!Utilities.Paths.FileExists(DataPath))
            { return false; }

            // Don't load a bin more than once..
            if (s_ConfigurationsRead.Contains(DataPath))
                return true;
            else
                s_ConfigurationsRead.Add(DataPath);
            
            //
            _ResetData();

            //
            FileStream  stream  = null;

            //
            try
            {
                   
                Log.Info("Loading BinStateMappings...: {0}", DataPath);
                //
                stream              = new FileStream(DataPath, FileMode.Open, FileAccess.Read);
                // The reader is not closed on its own; the finally block closes the underlying
                // stream.
                BinaryReader    reader  = new BinaryReader((Stream)stream);

                //
                if (reader.ReadInt32() != FormatVersion)
                {
                    Log.Error("Unexpected State Mapping bin format: {0}", DataPath);
                    // The version check comes after _ResetData, so a wrong version leaves the
                    // state tables and Data empty.
                    return false;
                }
                
                //
                // Global tables..
                _ReadStateDefs(reader);
                _ReadStateClusters(reader, Constants.IsCompactLayout);
                // Both calls must run in this order even though only one keeps its data: each
                // block is consumed from the stream, so the group tables that follow start at the
                // right offset. With IsCompactLayout true, the first block is loaded and the
                // second skipped; with it false, the reverse.
                _ReadStateClusters(reader, !Constants.IsCompactLayout);

                // Add a dictionary for each group.
                {
                    int     cgroups = reader.ReadInt32();
                    for (int grpIndex = 0; grpIndex < cgroups; grpIndex++)
                    {
                        GroupEntry  ge      = new GroupEntry();

                        //
                        ge.GroupName             = reader.ReadString();     // group name....
                        ge.BaseFilenamePrefix    = reader.ReadString();

                        // Read the item count.
                        int         itemCnt = reader.ReadInt32();

                        // Read the section count.
                        int         sectCnt = reader.ReadInt32();

                        //
                        ge.Initialize(itemCnt, sectCnt);

                        //
                        for (int sectIx = 0; sectIx < sectCnt; sectIx++)
                        {
                            // The return value is ignored because Deserialize already appends the
                            // section and its items to ge.
                            SectionEntry.Deserialize(reader, (ushort)sectIx, ge);
                        }

                        //
                        Data.Add(ge);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error is logged, Data and the state tables are cleared, and the method
                // returns false so a later call can load the file again.
                Log.Error("StateMappings.ReadBin() - failed: {0}, {1}", DataPath, ex);
                _ResetData();
                s_ConfigurationsRead.Remove(DataPath);
                return false;
            }
            finally
            {
                // The stream is null if opening the file threw.
                if (stream != null)
                { stream.Close(); }
            }

            //
            return true;
        }

        //
        private static void _ReadStateClusters(BinaryReader reader, bool loadIt)
        {
            //
            int     clusterGroupCount   = reader.ReadByte();

            //
            StateCode[]     states      = null;
            
            //
            for (int ixCluster = 0; ixCluster < clusterGroupCount; ixCluster++)
            {
                int     countInCluster      = reader.ReadByte();

                //
                if (loadIt)
                {
                    // A new array is made for every cluster, so each AddCluster call receives its
                    // own array.
                    states              = new StateCode[countInCluster];
                }

                //
                for (int ix = 0; ix < countInCluster; ix++)
                {
                    // Bytes are read even when loadIt is false, which keeps the reader in step for
                    // the block that follows.
                    byte    index       = reader.ReadByte();

                    //
                    if (loadIt)
                    {
                        StateCode   state   = StateCode.CreateFromIndex(index);
                        states[ix]          = state;
                    }
                }
                       
                //
                if (loadIt)
                {
                    StateCode.AddCluster(states);
                }
            }
        }

        //
        private static void _ReadStateDefs(BinaryReader reader)
        {
            //
            // Global tables..
            int     stateCount      = reader.ReadByte();
            for (int ix = 0; ix < stateCount; ix++)
            {
                string          abbrev              = reader.ReadString();
                string          name                = reader.ReadString();
			 	//
                Coordinate.CoarseCoordinate     minCoord     = _ReadCoord(reader);
                Coordinate.CoarseCoordinate     maxCoord     = _ReadCoord(reader);
                Coordinate.CoarseArea           coarseArea   = new Coordinate.CoarseArea { MinCoordinate  = minCoord, MaxCoordinate = maxCoord};
                //
                StateCode.SmallRect     screenPlainRect     = _ReadRect(reader);
                // Both rectangles and both colors are always read so the record keeps its fixed
                // size; only one of each is kept, chosen by IsCompactLayout.
                StateCode.SmallRect     screenFancyRect     = _ReadRect(reader);
                // Truncated layout uses plain areas..
                StateCode.SmallRect     screenArea          = Constants.IsCompactLayout
                                                                ? screenPlainRect
                                                                : screenFancyRect;
				//
                Color           plainColor          = _ReadColor(reader);
                Color           fancyColor          = _ReadColor(reader);
                // The compact layout takes the plain color as well as the plain rectangle, so the
                // two choices follow the same rule.
                Color           maskColor           = Constants.IsCompactLayout
                                                        ? plainColor
                                                        : fancyColor;

                //
                ExclusionTypes  exclusions          = (ExclusionTypes)reader.ReadByte();
                
                //
                StateCode.StateDef  stateDef    = new StateCode.StateDef
                                                { 
                                                    Name        = name,
                                                    GeoArea      = coarseArea,
                                                    GeoCenter    = coarseArea.GetCenter(),
                                                    ScreenArea  = screenArea,
                                                    MaskColor   = maskColor, 
                                                    Exclusions  = exclusions, 
                                                };
                
                //
				StateCode.Create(abbrev, stateDef);
            }

            // set selected states....
            StateCode.SetStateSelections(StateCode.CurrentRegionIndex);
        }

        // Read a color (three bytes, opaque) from the binary file.
        private static Color _ReadColor(BinaryReader reader)
        {
            // The three bytes are passed to FromArgb(int, int, int) as red, green and blue, so the
            // resulting Color is always fully opaque.
            byte        alpha   = reader.ReadByte();
            int         red     = reader.ReadByte();
            int         green   = reader.ReadByte();

            //
            return Color.FromArgb(alpha, red, green);
        }

        // Read a coordinate (lat, lon in Minutes) from the binary file.
        private static Coordinate.CoarseCoordinate _ReadCoord(BinaryReader reader)
        {
            // The first value is stored as latitude and the second as longitude, both in minutes
            // as signed 16-bit values.
            short       Minutes1    = reader.ReadInt16();
            short       Minutes2    = reader.ReadInt16();
            //
            return new Coordinate.CoarseCoordinate { LtMinutes = Minutes1, LgMinutes = Minutes2 };
        }

        // Read a rectangle (min and max X, Y) from the binary file.
        private static StateCode.SmallRect _ReadRect(BinaryReader reader)
        {
            short       minX    = reader.ReadInt16();
            short       minY    = reader.ReadInt16();
            short       maxX    = reader.ReadInt16();
            short       maxY    = reader.ReadInt16();
            //
            return new StateCode.SmallRect { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }

        //
        //=============================================================================================
        //
#endregion
        #region Generate Bin data...
//
//=============================================================================================
// Generate a bin file.                   
//
       
        //
        //=============================================================================================
        //
        public static void GenerateBinData(string dataPath)
        {

        }

#endregion
    }
}
