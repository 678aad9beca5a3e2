using System.Collections.Generic;

namespace lorriRo.Data
{
    /// <summary>
    /// A tree of keyed values, such as the files and folders under a data folder (file or folder
    /// name → its FileSystemInfo).
    /// </summary>
    public class Tree<K, V>
    {
        public Branch Root;

        public class Branch
        {
            public K Key;
            public V Value;
            public List<Branch> Branches = new List<Branch>();
        }
    }
}
