namespace lorriRo
{
	/// <summary>Lengths on the ground as Coordinate1 base units of latitude (about 5.39 a foot).</summary>
	public static class CoordinateUnits
	{
		/// <summary>One foot, rounded to whole base units.</summary>
		public const int Feet = (int)(Coordinate1.BaseUnitsPerFoot + 0.5);
	}
}
