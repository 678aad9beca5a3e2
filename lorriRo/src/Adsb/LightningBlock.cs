using System;

namespace lorriRo.Adsb
{
	/// <summary>
	/// Decodes a FIS-B lightning block. It is laid out like a NEXRAD block (NexradBlock): after the
	/// 6 header bytes a 3-byte block number (bit 23 clear = a block with no lightning, low 20 bits
	/// the number), then run-length bytes over the 128 bins (4 rows of 32, from the north-west):
	/// the top 4 bits give a run of 1-16 bins, the low 4 bits the bin value (see LightningResult).
	/// </summary>
	public static class LightningBlock
	{
		public static void Deserialize(byte[] iframe, LightningImageData data, out int preparedHour, out int preparedMinute)
		{
			preparedHour = -1;
			preparedMinute = -1;
			if (iframe.Length < 9)
			{
				Log.WarnLimited("LightningBlock.Deserialize() - short frame: {0}", iframe.Length);
				return;
			}
			InfoFrame.GetUtcTime(iframe, out preparedHour, out preparedMinute);

			uint blockNumber = (uint)((iframe[6] << 16) | (iframe[7] << 8) | iframe[8]);
			if ((blockNumber & 0x00800000) == 0)
				return;
			blockNumber &= 0x000FFFFF;

			var block = new NexradBlock();
			block.SetIdentifier(false, NexradBlock.ID.FromBlockNumber(false, blockNumber));
			int binHeight = 1 << NexradBlock.BinHeightBaseUnitShifts;

			int bin = 0;
			for (int index = 9; index < iframe.Length && bin < 128; index++)
			{
				int repeat = (iframe[index] >> 4) + 1;
				byte value = (byte)(iframe[index] & 0x0F);
				if (bin + repeat > 128)
				{
					Log.WarnLimited("LightningBlock.Deserialize() - corrupted data?: {0}, {1}", bin, repeat);
					return;
				}
				if ((value & 0x07) != 0)
				{
					for (int i = bin; i < bin + repeat; i++)
					{
						int row = i >> 5;
						int col = i & 31;
						var coord = Coordinate.FromBaseUnits(
							block.MaxCoord.Latitude.BaseUnits - row * binHeight - (binHeight >> 1),
							block.MinCoord.Longitude.BaseUnits + col * block.BinWidthBaseUnits + (block.BinWidthBaseUnits >> 1));
						data.AddStrikeResult(new Coordinate.CoarseCoordinate(coord), value);
					}
				}
				bin += repeat;
			}
		}
	}
}
