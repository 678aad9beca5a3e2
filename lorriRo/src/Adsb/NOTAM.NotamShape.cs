using System;
using System.Collections.Generic;

namespace lorriRo.Adsb
{
	public partial class NOTAM
	{
		/// <summary>
		/// The area of a graphical FIS-B report (AIRMET, SIGMET, SUA, NOTAM) as drawn by the ADS-B
		/// MET layer and listed by the map's tap information.
		/// </summary>
		public class NotamShape : GeoShape, MET.IMetShape
		{
			public NOTAM Notam { get; private set; }
			public Altitude MinMSL;
			public Altitude MaxMSL;

			public NotamShape(NOTAM notam, Coordinate[] points, Altitude minMSL, Altitude maxMSL) : base(Type.AdsbMET)
			{
				Notam = notam;
				MinMSL = minMSL;
				MaxMSL = maxMSL;
				AddPart(new Part() { Points = points });
				CalcMBR();
			}

			public override string Name
			{
				get { return Notam.Product + " " + Notam.AirportCode + " " + Notam.ReferenceID; }
				set { }
			}

			/// <summary>
			/// The MET class the report's text names: AIRMET Sierra (IFR), Tango (turbulence), Zulu
			/// (icing), convective SIGMETs (lightning); other SIGMETs and reports are SIGMET class.
			/// </summary>
			public MET.ClassTypes MetClass
			{
				get
				{
					string text = Notam.Text.StringValue;
					if (Notam.Product == ProductId.AIRMET)
					{
						if (text.Contains("SIERRA") || text.Contains("IFR")) return MET.ClassTypes.IFR;
						if (text.Contains("TANGO") || text.Contains("TURB")) return MET.ClassTypes.Turbulence;
						if (text.Contains("ZULU") || text.Contains("ICE") || text.Contains("ICG")) return MET.ClassTypes.Ice;
					}
					if (text.Contains("CONVECTIVE")) return MET.ClassTypes.Lightning;
					return MET.ClassTypes.SIGMET;
				}
			}

			public string Condition => MetClass.ToString();

			public bool IsMoreSevere => Notam.Product == ProductId.SIGMET;

			public bool IsOutlook => Notam.Text.StringValue.Contains("OUTLOOK");

			public bool IsExpired => !Notam.IsActive || (Notam.EndTimeUTC.HasValue && Notam.EndTimeUTC.Value < Time.UtcNow);

			/// <summary>"Surface to 12,000' msl" and the like; empty when no ceiling is known.</summary>
			public string AltitudeRange
			{
				get
				{
					if (!MaxMSL.IsValid || MaxMSL.Feet <= 0)
						return "";
					string low = MinMSL.IsValid && MinMSL.Feet > 0 && MinMSL.Feet != MaxMSL.Feet
						? MinMSL.Feet.ToString(MinMSL.Feet < 10000 ? "0" : "#,###") + "'" : "Surface";
					return low + " to " + MaxMSL.Feet.ToString(MaxMSL.Feet < 10000 ? "0" : "#,###") + "' msl";
				}
			}
		}
	}
}
