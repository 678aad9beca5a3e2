using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace lorriRo.Application
{
    /// <summary>
    /// A list of settings objects kept in one XML file. The file is read on first use; callers
    /// change the objects GetAll returns in place, add new ones with Save, and write the whole list
    /// back with CommitChanges.
    /// </summary>
    public class XmlFileRepository<T> where T : class
    {
        private readonly string _filePath;
        private readonly object _lock = new object();
        private List<T> _items;

        public XmlFileRepository(string filePath)
        {
            _filePath = filePath;
        }

        private List<T> _Items
        {
            get
            {
                lock (_lock)
                {
                    if (_items == null)
                        _items = _Load();
                    return _items;
                }
            }
        }

        private List<T> _Load()
        {
            if (!File.Exists(_filePath))
                return new List<T>();
            try
            {
                using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
                {
                    var serializer = new XmlSerializer(typeof(List<T>));
                    return (List<T>)serializer.Deserialize(stream) ?? new List<T>();
                }
            }
            catch (Exception ex)
            {
                // A damaged file is not fatal: the settings start over and are written again on the next commit.
                Log.Error("XmlFileRepository - failed to read {0}: {1}", _filePath, ex);
                return new List<T>();
            }
        }

        /// <summary> The stored objects themselves, in the order they were added. </summary>
        public IEnumerable<T> GetAll()
        {
            lock (_lock)
            {
                return _Items.ToArray();
            }
        }

        /// <summary> Adds the object unless it is already stored. It is written by CommitChanges. </summary>
        public void Save(T item)
        {
            lock (_lock)
            {
                if (!_Items.Contains(item))
                    _Items.Add(item);
            }
        }

        public void CommitChanges()
        {
            lock (_lock)
            {
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                using (var stream = new FileStream(_filePath, FileMode.Create, FileAccess.Write))
                {
                    var serializer = new XmlSerializer(typeof(List<T>));
                    serializer.Serialize(stream, _Items);
                }
            }
        }
    }
}
