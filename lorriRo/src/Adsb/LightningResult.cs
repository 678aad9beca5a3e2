namespace lorriRo.Adsb
{
	/// <summary>
	/// Lightning in one grid cell as the map shows it. StrikesPolarityValue is the cell's 4-bit bin
	/// value: the top bit set for positive strikes, the low 3 bits the strike count class (1 = one
	/// strike, 2 or more = several).
	/// </summary>
	public class LightningResult
	{
		public Coordinate.CoarseCoordinate Location { get; set; }
		public byte StrikesPolarityValue { get; set; }

		public bool IsPositive => (StrikesPolarityValue & 0x08) != 0;
		public int StrikesIndex => StrikesPolarityValue & 0x07;
	}
}
