using System.Globalization;

namespace lorriRo.Licensing
{
	/// <summary>
	/// A price in US cents. A value type: copies taken from a price list can be changed
	/// (e.g. Cents += ...) without touching the list.
	/// </summary>
	internal struct Price
	{
		public int Cents;

		public static Price Zero { get { return new Price(); } }

		public static Price FromCents(int cents)
		{
			return new Price { Cents = cents };
		}

		/// <summary>
		/// The price as shown to the user, e.g. "$79.99".
		/// </summary>
		public string DisplayValue
		{
			get { return (Cents / 100m).ToString("$0.00", CultureInfo.InvariantCulture); }
		}

		public override string ToString()
		{
			return DisplayValue;
		}
	}
}
