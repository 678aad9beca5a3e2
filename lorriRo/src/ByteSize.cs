/*
 * Estimates the managed-memory footprint of objects, lists and strings from fixed per-item
 * constants, so that types implementing IHasByteSize can total their own sizes. Each
 * reference-typed value is charged a 4-byte reference plus 8 bytes of heap overhead, and a null
 * value costs only the reference.
 */
namespace lorriRo
{
    public static class ByteSize
    {
        public const int OfDateTime = 8; // Time and Duration
        public const int OfObjectHeapOverhead = 8;
        public const int OfObjectReference = 4;
        /// <summary>
        /// Charge for one referenced heap object: 4 + 8 = 12 bytes.
        /// </summary>
        public const int OfObjectReferencePlusOverhead = OfObjectReference + OfObjectHeapOverhead;
        public const int OfCharacter = 2; // represents split byte of a Unicode 2-byte char

        /// <summary>
        /// A null object costs 4 bytes; otherwise the cost is 4 + 8 plus the object's own
        /// GetByteSize.
        /// </summary>
        public static long OfObject(IHasByteSize sizedObject)
        {
            long byteSize = OfObjectReference;
            
            if (sizedObject != null)
            {
                byteSize += OfObjectHeapOverhead + sizedObject.GetByteSize();
            }

            return byteSize;
        }

        /// <summary>
        /// Starts at 12 bytes and adds 12 more when the list is not an array. Each element then
        /// adds its GetByteSize, or a flat 32 bytes if it does not implement IHasByteSize. An empty
        /// non-array list gives 24.
        /// </summary>
        public static long OfListOwned(System.Collections.IEnumerable list, bool isArray)
        {
            long byteSize = OfObjectReferencePlusOverhead;

            if (!isArray)
                byteSize += 12; // capacity and _syncRoot pointers

            if (list != null)
            {
                foreach (object obj in list)
                {
                    IHasByteSize hasBytesSizedObj = obj as IHasByteSize;
                    if (hasBytesSizedObj != null)
                    {
                        long objSize = hasBytesSizedObj.GetByteSize();
                        byteSize += objSize;
                    }
                    else
                    {
                        byteSize += 32;
                    }
                }
            }

            return byteSize;
        }
        
        public static long OfListOwned(System.Collections.IList list, long objectByteSize)
        {
            // Same formula as OfListValues; the list must not be null, since Count is read without
            // a check.
            return OfObjectReferencePlusOverhead + list.Count * objectByteSize;
        }
        
        public static long OfListReferences(System.Collections.IList list)
        {
            return OfObjectReferencePlusOverhead + list.Count * OfObjectReference;
        }
        
        public static long OfListValues(System.Collections.IList list, long elementByteSize)
        {
            return OfObjectReferencePlusOverhead + list.Count * elementByteSize;
        }
        
        /// <summary>
        /// Example: "abc" gives 4 + 8 + 2*3 = 18; null gives 4.
        /// </summary>
        public static int OfString(string strValue)
        {
            int byteSize = OfObjectReference;
            
            if (strValue != null)
            {
                byteSize += OfObjectHeapOverhead + OfCharacter * strValue.Length;
            }

            return byteSize;
        }

        /// <summary>
        /// Rounds rawByteSize up to a multiple of 4 (5 becomes 8, 8 stays 8) and adds 12 unless
        /// sourceObject is a value type. A null sourceObject is not a ValueType, so it also gets
        /// the 12.
        /// </summary>
        public static long CalculateSize(object sourceObject, long rawByteSize)
        {
            long extraHeapSize = sourceObject is System.ValueType ? 
                0 : OfObjectReferencePlusOverhead;

            // round up to after the nearest 4-byte alignment
            long extra = (rawByteSize + 3) / 4;

            return extraHeapSize + 4 * extra;
        }
    }
}
