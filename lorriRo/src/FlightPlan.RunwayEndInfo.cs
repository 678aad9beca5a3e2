using System;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// One runway end offered in the extend-runway menu: the end's ID, its runway, the direction
		/// it is flown in and whether its extended centerline is shown. Ends sort by runway number,
		/// then by the letter after it (09, 13L, 13R, 27).
		/// </summary>
		public class RunwayEndInfo : IComparable<RunwayEndInfo>
		{
			public string ID { get; set; }
			public AirportRunway Runway { get; set; }
			public AirportRunway.RunwayDirection Direction { get; set; }
			public bool IsExtended { get; set; }

			public int CompareTo(RunwayEndInfo other)
			{
				if (other == null)
					return 1;
				int number, otherNumber;
				string suffix = _Split(ID, out number);
				string otherSuffix = _Split(other.ID, out otherNumber);
				if (number != otherNumber)
					return number.CompareTo(otherNumber);
				return string.CompareOrdinal(suffix, otherSuffix);
			}

			private static string _Split(string id, out int number)
			{
				id = id ?? "";
				int digits = 0;
				while (digits < id.Length && char.IsDigit(id[digits]))
					digits++;
				if (!int.TryParse(id.Substring(0, digits), out number))
					number = int.MaxValue;
				return id.Substring(digits);
			}
		}
	}
}
