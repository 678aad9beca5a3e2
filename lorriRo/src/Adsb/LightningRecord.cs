namespace lorriRo.Adsb
{
	/// <summary>
	/// The lightning bin values one grid cell had in the last few lightning images (one slot per
	/// image, LightningImageData.CurrentIndex picks the slot being filled).
	/// </summary>
	public class LightningRecord
	{
		public const int SlotCount = 2;

		public Coordinate.CoarseCoordinate Location { get; set; }
		public ValueSet Values { get; } = new ValueSet();

		public class ValueSet
		{
			private readonly byte[] _values = new byte[SlotCount];

			public byte this[int index]
			{
				get { return _values[index]; }
				set { _values[index] = value; }
			}

			/// <summary>All slots taken together: the highest strike count class, positive if any slot was.</summary>
			public byte GetAccumulatedResult()
			{
				int count = 0;
				int polarity = 0;
				foreach (byte v in _values)
				{
					if ((v & 0x07) > count) count = v & 0x07;
					polarity |= v & 0x08;
				}
				return (byte)(polarity | count);
			}

			/// <summary>Clears slot index; true when no slot holds lightning any more.</summary>
			public bool Reset(int index)
			{
				_values[index] = 0;
				foreach (byte v in _values)
				{
					if ((v & 0x07) != 0)
						return false;
				}
				return true;
			}
		}
	}
}
