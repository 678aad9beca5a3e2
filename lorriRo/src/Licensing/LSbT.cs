namespace lorriRo.Licensing
{
	/// <summary>
	/// Licence subscription types, as the licence server names them. The numeric value is the
	/// slot of the option inside a Subscription (slot 0 is the base subscription, 1 is IFR, 4 is
	/// Multiplatform), so the values must not change.
	/// </summary>
	public enum LSbT : byte
	{
		Base = 0,
		/// <summary>The plain (VFR) base subscription.</summary>
		Free = Base,
		BaseSubscription = Base,
		IFR = 1,
		/// <summary>The IFR option a trial subscription carries.</summary>
		IFS = IFR,
		Multiplatform = 4,
	}
}
