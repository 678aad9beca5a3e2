/*
 * Dictionary of strings with locked single-entry updates and a count-prefixed binary form:
 * BinSerialize writes the count then each key and value, and BinDeserialize reads them back in
 * that order.
 */
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Adsb
{
    public class StringDictionary : Dictionary<string, string>, Utilities.IBinSerializable 
    {
        public bool AddOrUpdateIfChanged(string key, string value)
        {
            bool result = false;
            Lock.Execute(this, "StringDict.AddOrUpdateIfChanged", () =>
            {
                this.TryGetValue(key, out var valStr);

                // A missing key reads as null, so adding a new key with a null value is skipped;
                // result is true only when a stored value actually changes.
                if (valStr != value)
                {
                    this[key] = value;
                    result = true;
                }
            }, 300);

            return result;
        }

        public void AddOrUpdate(string key, string value)
        {
            Lock.Execute(this, "StringDict.AddOrUpdate", () => this[key] = value, 300);
        }

        public void BinSerialize(BinaryWriter writer)
        {
            writer.Write(Count);
            foreach (var kv in this)
            {
                writer.Write(kv.Key);
                writer.Write(kv.Value);
            }
        }

        public void BinDeserialize(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            for (int x = 0; x < count; x++)
            {
                var key = reader.ReadString();
                var value = reader.ReadString();

                // Add throws when a key is already present, so deserialising into a dictionary
                // that already holds one of the keys fails.
                this.Add(key, value);
            }
        }
    }
}
