namespace lorriRo
{
	/// <summary>Outcome of checking an aircraft identification for a filed flight plan.</summary>
	public enum AircraftIDValidity
	{
		Valid = 0,
		/// <summary>Fewer than two characters.</summary>
		TooShort,
		/// <summary>Characters other than letters and digits.</summary>
		WrongCharacters,
	}
}
