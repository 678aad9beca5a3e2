using System.IO;

namespace lorriRo.Elevations
{
	/// <summary>
	/// Readers of the elevation data file header: the coverage rectangle as four doubles in
	/// radians (minimum latitude, minimum longitude, maximum latitude, maximum longitude), then
	/// the region array size as two Int32 (latitude, longitude).
	/// </summary>
	public static class Serialization
	{
		public static class Rectangle
		{
			public static GeoRect Read(BinaryReader reader)
			{
				double minLt = reader.ReadDouble();
				double minLg = reader.ReadDouble();
				double maxLt = reader.ReadDouble();
				double maxLg = reader.ReadDouble();
				return new GeoRect(new GeoCoordinate(minLt, minLg), new GeoCoordinate(maxLt, maxLg));
			}
		}

		public static class ArraySize
		{
			public static GeoAreaArraySize Read(BinaryReader reader)
			{
				int latitudeDimension = reader.ReadInt32();
				int longitudeDimension = reader.ReadInt32();
				return new GeoAreaArraySize(latitudeDimension, longitudeDimension);
			}
		}
	}
}
