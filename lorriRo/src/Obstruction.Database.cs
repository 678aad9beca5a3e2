using lorriRo.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    public partial struct Obstruction
    {
        /// <summary>
        /// Represents the Terrain Obstruction Database, loaded from the serialized files in the data directory.
        /// 
        /// This results in several SectorTrees, one per detail level.
        /// </summary>
        public class Database : IDataSerializer
        {
            /// <summary>
            /// Serialization format to minimize differences during de-serialization between different versions.
            /// </summary>
            public ushort SerializationFormat
            {
                get { return _serializationFormat; }
                set { _serializationFormat = value; }
            }
            /// <summary>
            /// Written and read by the tree files; changing it may affect compatibility with
            /// existing databases.
            /// </summary>
            private UInt16 _serializationFormat = 1;

            /// <summary>
            /// The possibly detail levels.
            /// </summary>
            public enum DetailLevel : byte
            {
                /// <summary>
                /// The enum order has to match the order in which Construct adds trees, because
                /// DataSet is indexed by this value.
                /// </summary>
                Highest,
                High,
                Med,
                Low,
                Lowest
            }

            /// <summary>
            /// Gets the instance.
            /// </summary>
            /// <value>The instance.</value>
            public static Database Instance
            {
                get
                {
                    // Not thread safe, so two threads arriving together could each build a
                    // database.
                    if (s_Instance == null) s_Instance = new Database();
                    return s_Instance;
                }
            }
            private static Database s_Instance;

            /// <summary>
            /// Gets the highe rez set.
            /// </summary>
            /// <value>The highe rez set.</value>
            public SectorTree<Obstruction> HiRezData { get { return DataSet[0]; } }

            /// <summary>
            /// Gets the data.
            /// </summary>
            /// <returns>The data.</returns>
            /// <param name="detailLevel">Detail level.</param>
            public SectorTree<Obstruction> GetData(DetailLevel detailLevel)
            {
                // The cast is used as a list index; this depends on Construct having loaded all
                // five trees in enum order.
                return DataSet[(int)detailLevel];
            }

            /// <summary>
            /// Structure for holding the name of this database.
            /// </summary>
            public readonly string Name = "Obstructions";

            /// <summary>
            /// A possibly empty data set, representing potentially the full data set.  Indexed by the
            /// <see cref="DetailLevel"/> enum.
            /// </summary>
            public readonly List<SectorTree<Obstruction>> DataSet = new List<SectorTree<Obstruction>>(4);

            /// <summary>
            /// Struct used in the level storage array
            /// </summary>
            public struct DetailEntry
            {
                public DetailLevel Level;
                /// <summary>
                /// The map scale divided by 1024; a level is used while the scaled value is below
                /// this.
                /// </summary>
                public short MaxKScale;

                public override string ToString()
                {
                    return "DetailEntry[<" + MaxKScale.ToString() + " = " + Level.ToString() + "]";
                }
            }

            private Database()
            {
                Construct();
            }

            /// <summary>
            /// Constructs this instance.
            /// </summary>
            public void Construct()
            {
                // Clearing first lets Construct be called again without duplicating trees, but it
                // does not reset AreDatabaseFilesMissing.
                DataSet.Clear();

                // Load all the detail tiers
                _AddSectorTreeFromFile(DetailLevel.Highest);
                // The order of these calls sets the DataSet indices and must match DetailLevel.
                _AddSectorTreeFromFile(DetailLevel.High);
                _AddSectorTreeFromFile(DetailLevel.Med);
                _AddSectorTreeFromFile(DetailLevel.Low);
                _AddSectorTreeFromFile(DetailLevel.Lowest);
            }

            /// <summary>
            /// Test property used in Unit Testing to ensure proper building.
            /// </summary>
            /// <value><c>true</c> if are database files missing; otherwise, <c>false</c>.</value>
            public bool AreDatabaseFilesMissing { get; private set; }
            private SectorTree<Obstruction> _AddSectorTreeFromFile(DetailLevel detailLevel)
            {
                string treeName = this.Name + "_" + detailLevel;
                // Example: Highest resolves to DataDir + "Obstructions_Highest.STR".
                string repoPath = Constants.DataDir + treeName + ".STR";
                return _AddSectorTreeFromFile(treeName, repoPath);
            }

            /// <summary>
            /// Adds the sector tree with the particular name and repo path.
            /// </summary>
            /// <returns>The sector tree from file.</returns>
            /// <param name="treeName">Tree name.</param>
            /// <param name="repoPath">Repo path.</param>
            private SectorTree<Obstruction> _AddSectorTreeFromFile(string treeName, string repoPath)
            {
                var tree = SectorTree<Obstruction>.CreateFromFile(
                    treeName, repoPath, new ObstructionSerializer(), false, this);

                DataSet.Add(tree);
                // Uses OR so that one missing tier marks the whole database as missing.
                AreDatabaseFilesMissing |= tree.IsRepositoryFileMissing;
                return tree;
            }

            public override string ToString()
            {
                return "ObstructionDatabase";
            }

            /// <summary>
            /// A ISerializer class which the Obstructions Database uses to serialize/deserialize
            /// each Obstruction object as it is being persisted.
            /// </summary>
            public class ObstructionSerializer : lorriRo.Data.ISerializer<Obstruction>
            {

                /// <summary>
                /// Serialization format to minimize differences during de-serialization between different versions.
                /// </summary>
                public ushort SerializationFormat
                {
                    get { return _serializationFormat; }
                    set { _serializationFormat = value; }
                }
                private UInt16 _serializationFormat = 1;

                /// <summary>
                /// Gets or sets the Input BinaryReader
                /// </summary>
                /// <value>
                /// The reader.
                /// </value>
                public BinaryReader Reader { get; set; }

                /// <summary>
                /// Instantiates a new instance of the <see cref="ObstructionSerializer"/> class.
                /// </summary>
                public ObstructionSerializer()
                {
                }

                /// <summary>
                /// Deserializes the specified reader.
                /// </summary>
                /// <param name="reader"></param>
                /// <returns></returns>
                public Obstruction Deserialize(BinaryReader reader)
                {
                    return Obstruction.Deserialize(reader);
                }

                /// <summary>
                /// Serializes the specified obstruction.
                /// </summary>
                /// <param name="obstruction"></param>
                /// <param name="writer"></param>
                public void Serialize(Obstruction obstruction, BinaryWriter writer)
                {
                    obstruction.Serialize(writer);
                }
            }

            /// <summary>
            /// Writes the list of obstruction type names.
            /// </summary>
            /// <param name="writer"></param>
            void IDataSerializer.Serialize(BinaryWriter writer)
            {
                // Count is written first so Deserialize knows how many strings follow.
                writer.Write(ObstructionType.NameList.Count);

                foreach (var nameVal in ObstructionType.NameList)
                {
                    writer.Write(nameVal); // string
                }
            }

            /// <summary>
            /// Invoked by the deserializer so that they can extract the other data from the same file
            /// before the file reader is released.  Any class with multiple serializer classes that
            /// are used by SectorTrees must implement this so that its data can be loaded as well.
            /// </summary>
            /// <param name="reader"></param>
            void IDataSerializer.Deserialize(BinaryReader reader)
            {
                var entries = reader.ReadInt32();
                // Replaces the shared type names, including the "<UnsupportedType>" placeholder at
                // index 0 if the file contains it.
                ObstructionType.NameList.Clear();
                for (int idx = 0; idx < entries; idx++)
                {
                    var nameVal = reader.ReadString();
                    ObstructionType.NameList.Add(nameVal);
                }
            }
        }
    }
}
