/*
 * Models one block of a gridded radar image. A block has an ID made of a latitude row and a
 * longitude column, 128 bins of 3-bit values laid out as 32 columns per row, and geographic bounds
 * derived from the ID. Deserialize reads a block number and run-length-coded bins from a frame.
 * SetIdentifier then fixes the bounds through SetGeoPoints, and GetBin maps a coordinate inside
 * those bounds back to a bin. In conus mode, indices are rounded down to multiples of 5 and block
 * and bin extents are scaled by 5. A block with no stored bin keeps Bins null and reports itself
 * empty.
 */
using System;
using lorriRo;

namespace lorriRo.Adsb
{
    public class NexradBlock
    {
        public struct ID
        {
            public ushort LtIndex;
            public ushort LgIndex;

            /// <summary>
            /// Row-major numbering with 450 columns per row. Example: row 3, column 17 gives 1367.
            /// </summary>
            public uint BlockNumber => LtIndex * 450u + LgIndex;

            public ID(bool isConus, ushort ltIndex, ushort lgIndex)
            {
                // Rounds both indices down to a multiple of 5. Example: row 3 becomes 0 and column
                // 17 becomes 15.
                if(isConus)
                {
                    ltIndex = (ushort)(ltIndex / 5 * 5);
                    lgIndex = (ushort)(lgIndex / 5 * 5);
                }

                LtIndex = ltIndex;
                LgIndex = lgIndex;
            }


            public override string ToString()
            {
                return "[" + LtIndex + ", " + LgIndex + "]";
            }


            public static ID FromBlockNumber(bool isConus, uint blockNumber)
            {
                // Inverts BlockNumber. Example: 1367 / 450 = 3 and 1367 - 1350 = 17, before any
                // conus rounding in the constructor.
                ushort ltIndex = (ushort)(blockNumber / 450u);
                ushort lgIndex = (ushort)(blockNumber - ltIndex * 450);
                return new ID(isConus, ltIndex, lgIndex);
            }
        }

        public class BinsData
        {
            /// <summary>
            /// The 16 ints each hold 8 bins, one bin per 4-bit nibble, which gives the 128 bins
            /// reported by Length.
            /// </summary>
            private int[] _data = new int[16];

            public int Length => 128;

            public byte this[int index]
            {
                get
                {
                    // index >> 3 selects the int and (index & 7) * 4 selects the nibble. Example:
                    // index 10 reads _data[1] at shift 8. Only the low 3 bits of the nibble are
                    // returned.
                    int x = _data[index >> 3];
                    int shift = ((index & 7) << 2); // (index & 0x07) * 4;
                    return (byte)((x >> shift) & 7);
                }
                set
                {
                    int valIndex = index >> 3;
                    int currentVal = _data[valIndex];
                    int shift = ((index & 7) << 2); // (index & 0x07) * 4;
                    // The value is ORed in, so bits already set in the nibble stay set.
                    // Deserialize writes each bin index at most once into a freshly created
                    // BinsData.
                    currentVal |= value << shift;
                    _data[valIndex] = currentVal;
                }
            }
        }

        public BinsData Bins;



        public Coordinate MinCoord;
        public Coordinate MaxCoord;
        public int BinWidthBaseUnits;

        private ID _identifier;
        public ID Identifier => _identifier;

        /// <summary>
        /// A bin row spans 1 &lt;&lt; 15 base units of latitude and a block spans 1 &lt;&lt; 17, so
        /// a non-conus block holds 4 bin rows. The high bin width is twice the low one.
        /// </summary>
        public const int BinHeightBaseUnitShifts = 15;
        public const int BlockHeightBaseUnits = 131072;
        public const int BlockHeightBaseUnitShifts = 17;
        public const int BinWidthBaseUnitsLo = 49152;
        public const int BinWidthBaseUnitsHi = 98304;

        public void SetIdentifier(bool isConus, NexradBlock.ID id)
        {
            // A default ID has block number 0, so the first call on a new block always computes
            // bounds. Later calls recompute only when the block number changes.
            if(_identifier.BlockNumber != id.BlockNumber || _identifier.BlockNumber == 0)
            {
                _identifier = id;
                SetGeoPoints(isConus);
            }
        }


        public bool IsEmpty => Bins == null;


        public override string ToString()
        {
            if(IsEmpty)
            {
                return "EMPTY-Block" + _identifier + " (" + MinCoord + " => " + MaxCoord + ")]";
            }
            return "Block[" + _identifier + " (" + MinCoord + " => " + MaxCoord + ")]";
        }


        public static ID GetBlockNumber(bool isConus, Coordinate coord, out Coordinate1 maxLg)
        {
            // Uses absolute latitude, so rows above and below the equator share the same index.
            int lt = coord.Latitude.BaseUnits;
            Coordinate1 ltAbs = Coordinate1.FromBaseUnits(lt >= 0 ? lt : -lt);

            Coordinate1 lg = coord.Longitude;
            //GEO ASSUMPTION
            bool neg = false;
            if(lg.BaseUnits < 0)
            {
                lg.BaseUnits += Coordinate1.BaseUnitsPer360Degrees;
                neg = true;
            }

            // Despite its name, this variable holds the longitude span of one block, which is 32
            // bins. It uses the wider bin size from latitude row 900 upward, matching
            // GetBinWidthBaseUnits.
            int blockHeightBaseUnits = (ltAbs.BaseUnits < 900 * BlockHeightBaseUnits) ? 32 * BinWidthBaseUnitsLo : 32 * BinWidthBaseUnitsHi;
            ushort lgIndex = (ushort)(lg.BaseUnits / blockHeightBaseUnits);

            ushort ltIndex = (ushort)(ltAbs.BaseUnits >> BlockHeightBaseUnitShifts);

            ID id = new ID(isConus, ltIndex, lgIndex);
            // maxLg is the last base unit inside the block's column. Example: a small latitude
            // with longitude 100000 gives column 0 and a maxLg of 32 * 49152 - 1 = 1572863. The
            // 360-degree wrap is undone for western longitudes.
            maxLg = Coordinate1.FromBaseUnits_DontNormalize((lgIndex * blockHeightBaseUnits) + blockHeightBaseUnits - 1);
            if(neg)
            {
                maxLg.BaseUnits -= Coordinate1.BaseUnitsPer360Degrees;
            }
            return id;
        }


        public static int GetBinWidthBaseUnits(int ltIndex)
        {
            return (ltIndex >= 900) ? BinWidthBaseUnitsHi : BinWidthBaseUnitsLo;
        }

        public byte GetBin(Coordinate coord, bool isConus)
        {
            if(Bins == null)
            {
                return 0;
            }

            // Shifts western longitudes east by 360 degrees so they compare with bounds stored
            // past 180 degrees.
            if(coord.Longitude.BaseUnits < MinCoord.Longitude.BaseUnits)
            {
                coord.Longitude.BaseUnits += Coordinate1.BaseUnitsPer360Degrees;
            }

            // Rows are counted downward from the northern edge. The conus division compensates for
            // a block height scaled by 5 while the bin-row shift stays fixed. The coordinate must
            // lie inside MinCoord..MaxCoord, or the computed index leaves the 0..127 range.
            int ltAddr = (MaxCoord.Latitude.BaseUnits - coord.Latitude.BaseUnits) >> BinHeightBaseUnitShifts;
            if(isConus)
            {
                ltAddr /= 5;
            }
            int lgAddr = (coord.Longitude.BaseUnits - MinCoord.Longitude.BaseUnits) / BinWidthBaseUnits;

            // Example, non-conus: 40000 below the top and 100000 east of the west edge gives row
            // 40000 >> 15 = 1 and column 100000 / 49152 = 2, so bin 34.
            int x = ltAddr * 32 + lgAddr;
            return Bins[x];
        }

        private void SetGeoPoints(bool isConus)
        {
            int ltAddr = _identifier.LtIndex;
            ushort lgAddr = _identifier.LgIndex;

            Coordinate1 minLat = Coordinate1.FromBaseUnits(ltAddr * BlockHeightBaseUnits);
            BinWidthBaseUnits = (ltAddr < 900) ? BinWidthBaseUnitsLo : BinWidthBaseUnitsHi;

            int heightBaseUnits = BlockHeightBaseUnits;

            Coordinate1 width = Coordinate1.FromBaseUnits(32 * BinWidthBaseUnits);
            int blockWidthBaseUnits = width.BaseUnits;

            if(isConus)
            {
                heightBaseUnits *= 5;
                blockWidthBaseUnits *= 5;
                BinWidthBaseUnits *= 5;
            }

            MaxCoord.Latitude = Coordinate1.FromBaseUnits(minLat.BaseUnits + heightBaseUnits);
            MinCoord.Latitude = minLat;
            // Uses the unscaled block width. In conus mode the column index is already a multiple
            // of 5, so this still yields the block's west edge.
            Coordinate1 minLongitude = Coordinate1.FromBaseUnits_DontNormalize(lgAddr * width.BaseUnits);
            MinCoord.Longitude = minLongitude;
            MaxCoord.Longitude = Coordinate1.FromBaseUnits_DontNormalize(minLongitude.BaseUnits + blockWidthBaseUnits);
            // Moves blocks that start past 180 degrees into negative longitudes. If that wrap
            // leaves the eastern edge below the western one, the following check restores the
            // order.
            if(minLongitude.BaseUnits > Coordinate1.BaseUnitsPer180Degrees)
            {
                MinCoord.Longitude.BaseUnits -= Coordinate1.BaseUnitsPer360Degrees;
                MaxCoord.Longitude.BaseUnits -= Coordinate1.BaseUnitsPer360Degrees;
            }

            if(MaxCoord.Longitude.BaseUnits < MinCoord.Longitude.BaseUnits)
            {
                MaxCoord.Longitude.BaseUnits += Coordinate1.BaseUnitsPer360Degrees;
            }
        }



        public static NexradBlock Deserialize(bool isConus, byte[] iframe, out int preparedHour, out int preparedMinute)
        {
            try
            {
                NexradBlock block = new NexradBlock();
                // Bytes 6 to 8 form a big-endian 24-bit field. A clear 0x800000 bit marks an empty
                // block whose bins are not read, and the low 20 bits hold the block number.
                uint blockNumber = (uint)iframe[6];
                blockNumber = (blockNumber << 8) | iframe[7];
                blockNumber = (blockNumber << 8) | iframe[8];
                bool emptyBlock = (blockNumber & 0x00800000) == 0;
                blockNumber = blockNumber & 0x000fffff;
                uint index = 9;
                int binsAdded = 0;

                // The preparation time is read before any bins, so the outputs are set even for
                // empty blocks.
                InfoFrame.GetUtcTime(iframe, out preparedHour, out preparedMinute);
                block.SetIdentifier(isConus, ID.FromBlockNumber(isConus, blockNumber));

                if(!emptyBlock)
                {
                    for(; index < iframe.LongLength; index++)
                    {
                        // Each byte is one run: the top 5 bits hold the length minus 1 (1 to 32)
                        // and the low 3 bits hold the value. Example: 0x1B is a run of 4 bins of
                        // value 3.
                        int repeat = (iframe[index] >> 3) + 1;
                        byte val = (byte)(iframe[index] & 0x07);
                        // Runs that would pass the 128 bins of a block reject the whole block.
                        if((binsAdded + repeat) > 128)
                        {
                            Log.WarnLimited("NexradBlock.Deserialize() - failed, corrupted data?: {0}, {1}, {2}", binsAdded, repeat, block.Bins != null);
                            return null;
                        }

                        // Values 0 and 1 are only skipped over. Bins is created on the first value
                        // of 2 or more, so a block with only low values stays IsEmpty.
                        if(val >= 2)
                        {
                            if(block.Bins == null)
                            {
                                block.Bins = new BinsData();
                            }
                            for(; repeat > 0; repeat--)
                            {
                                block.Bins[binsAdded] = val;
                                binsAdded++;
                            }
                        }
                        else
                        {
                            binsAdded += repeat;
                        }
                    }
                }

                return block;
            }
            catch(Exception ex)
            {
                // Any exception, such as a frame shorter than 9 bytes, yields null with the hour
                // and minute zeroed.
                Log.Warn("Adsb.NexradBlock.Deserialize() - exception: {0}, {1}", iframe.Length, ex);
                preparedHour = 0;
                preparedMinute = 0;
                return null;
            }
        }
    }
}
