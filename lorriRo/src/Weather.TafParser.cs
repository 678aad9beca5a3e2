using System.Xml.Serialization;

namespace lorriRo
{
	public partial class Weather
	{
		// TAF
		public partial class Taf : IHasByteSize, IHasBoundingRegion, lorriRo.Data.IDataFileItem<Weather.Taf.Stub, Weather.Taf>
		{
			#region ParseMachine
			public partial class Parser
			{
			} // End TafParser class
			#endregion
		}
	}
}
