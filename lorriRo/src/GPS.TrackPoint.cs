using System;

namespace lorriRo
{
	public partial class GPS
	{
		/// <summary>
		/// One recorded or planned position of the own ship. MsecOffset is the time since the
		/// first point of its track.
		/// </summary>
		public class TrackPoint : IHasLocation
		{
			public Coordinate Location = Coordinate.Null;
			public Altitude Altitude = lorriRo.Altitude.Null;
			public Speed Speed = lorriRo.Speed.Zero;
			public Angle Course = lorriRo.Angle.Null;
			public int MsecOffset;

			Coordinate IHasLocation.Location
			{
				get { return Location; }
			}

			/// <summary>
			/// The time of this point for a track that started at trackStart.
			/// </summary>
			public DateTime GetTime(DateTime trackStart)
			{
				return trackStart.AddMilliseconds(MsecOffset);
			}

			public override string ToString()
			{
				return "TrackPoint<" + Location + ", " + Altitude + ", " + Speed + ", " + Course + ", +" + MsecOffset + "ms>";
			}
		}
	}
}
