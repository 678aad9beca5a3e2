/*
 * Models airspace shapes that have vertical limits, and turns them into map data and text for the
 * user. Airspace, its nested SUA and TFR (which derives from Airspace) each carry a low and a high
 * altitude with an AltitudeType flag. In their binary serialization, that flag decides whether a
 * feet value follows the type byte. Processing sorts and thins the airspaces found at a point,
 * then writes one text block per shape type for a modal details box. TFR parses its Active text
 * into YYMMDDHH-style integers that drive an active-now cache and FilterTFRDates, which also folds
 * in live entries from the UpdatesDatabase singleton. TFRInfo reads TFR XML records and builds one
 * outline from the encoded boundary string, using TFRPolygon to join included polygons and cut out
 * excluded ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Data;
using Microsoft.VisualBasic;

namespace lorriRo
{       // class Airspace

	/// <summary>
	/// Base airspace shape: GeoShape geometry plus two vertical limits. The limits are exposed
	/// again through explicit IAirspace members, so code such as Processing can read them without
	/// knowing the concrete type.
	/// </summary>
	public class Airspace : GeoShape, lorriRo.GeoShape.IAirspace, lorriRo.IEquivalence
	{
		/// <summary>
		/// Returns a factory delegate that creates an empty Airspace. SUA and TFR hide this static
		/// with their own, so each type supplies its own creator.
		/// </summary>
		public static new System.Func<GeoShape> GetConstructorMethod() { return ConstructorMethod; }

		public static new GeoShape ConstructorMethod()
		{
			return new Airspace();
		}

		/// <summary>
		/// The public constructor tags the shape as Airspace; the protected one lets TFR pass its
		/// own shape type to GeoShape.
		/// </summary>
		public Airspace() : this (GeoShape.Type.Airspace) { }

		protected Airspace(GeoShape.Type shapeType) : base (shapeType) { }

	#region Public Member Variables

		/// <summary>
		/// Low limit value. Deserialization assigns it only when LowAltitudeType holds a feet bit,
		/// and a Surface type makes the display text ignore it.
		/// </summary>
		public Altitude LowAltitude;
		/// <summary>
		/// Defaults to None, which has no feet bit, so a fresh shape serializes this limit as the
		/// type byte alone.
		/// </summary>
		public AltitudeType LowAltitudeType = AltitudeType.None;

		/// <summary>
		/// High limit, handled like the low one; unlike the low limit, the IAirspace view below can
		/// also set it.
		/// </summary>
		public Altitude HighAltitude;
		public AltitudeType HighAltitudeType = AltitudeType.None;

	#endregion

	#region IllustrationCore.Tree.ISpatialObject Implementation

		#region Display Name Memoization

		/// <summary>
		/// Cache for ComparableName. Null means not yet computed, so a Name changed after the first
		/// read is not reflected.
		/// </summary>
		private string _comparableName = null;

		public string ComparableName
		{
			get
			{
				if (_comparableName == null)
				{
					_DetermineComparableName();
				}

				return _comparableName;
			}
		}

		private void _DetermineComparableName()
		{
			_comparableName = DetermineComparableName(Name);
		}

		/// <summary>
		/// Builds an upper-case grouping key from a name. A name starting with "Class " in any case
		/// is cut to its first seven characters. After that, a key longer than three characters
		/// whose second-to-last character is a space loses its last two characters, so "RESTRICTED
		/// 4" becomes "RESTRICTED". A null name throws.
		/// </summary>
		public static string DetermineComparableName(string name)
		{
			string comparableName = name;

			if (name.ToUpper().StartsWith("CLASS "))
			{
				int index = ("CLASS X").Length;
				comparableName = name.Substring(0, index).ToUpper();
			}
			else
			{
				comparableName = name.ToUpper();
			}

			// trim D # off of end ( D 12 )
			if (comparableName.Length > 3 &&
				comparableName[comparableName.Length - 2] == ' ')
			{
				comparableName = comparableName.Substring(0, comparableName.Length - 2);
			}

			return comparableName;
		}

		#endregion

	#endregion

	#region Equivalence

		/// <summary>
		/// Two airspaces are equivalent when they share IdName, bounding box, both limits and part
		/// count, and, if they have parts, the same point count in the first part; the coordinates
		/// themselves are not compared. Anything that is not an Airspace, null included, is never
		/// equivalent.
		/// </summary>
		public bool IsEquivalentTo( IEquivalence otherItem )
		{
			var otherAirspaceShape = otherItem as Airspace;
			if (otherAirspaceShape == null)
			{
				return false;
			}
			else if (otherAirspaceShape == this)
			{
				return true;
			}
			else if (this.IdName == otherAirspaceShape.IdName &&
				this.Box.IsEqualTo(otherAirspaceShape.Box) &&
				otherAirspaceShape.LowAltitude == this.LowAltitude &&
				otherAirspaceShape.HighAltitude == this.HighAltitude &&
				this.PartCount == otherAirspaceShape.PartCount)
			{
				if (this.PartCount == 0 ||
					this._firstPart.Points.Length == otherAirspaceShape._firstPart.Points.Length)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Routes object equality through IsEquivalentTo, so Equals and the equivalence test give
		/// the same answer.
		/// </summary>
		public override bool Equals( Object obj )
		{
			var otherAirspaceShape = obj as Airspace;
			if (otherAirspaceShape == null)
			{
				return false;
			}
			else
			{
				return IsEquivalentTo(otherAirspaceShape);
			}
		}

		/// <summary>
		/// Combines the name's hash, by XOR, with the raw base units of the box's minimum latitude
		/// and maximum longitude.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Name.GetHashCode() ^ this.Box.MinCoordinate.Latitude.BaseUnits ^ this.Box.MaxCoordinate.Longitude.BaseUnits;
		}

	#endregion

	#region Data Extraction Methods

		/// <summary>
		/// Reads one record value and turns it into an altitude and its type, starting from
		/// Altitude.Null and None.
		/// </summary>
		private void _SetAltitudeType(int index, out Altitude altitude, out AltitudeType altitudeType)
		{
			altitude = Altitude.Null;
			altitudeType = AltitudeType.None;

			string s = Record.Values[index];
			try
			{
				// A value counts as numeric when it starts with a digit, or with a minus sign
				// followed by a digit. "-500" becomes -500 feet MSL. "18000FT" passes this test
				// but fails int.Parse, is logged, and ends as _Unknown_ below. An empty string
				// throws inside Char.IsDigit and takes the same logged path.
				if (Char.IsDigit(s, 0) || (s[0] == '-' && Char.IsDigit(s, 1)))
				{
					// only mix of cases is in Europe, there are definitions like:
					// "Lo:1-3FL Hi:65FL"
					// "Lo:1-13900MSL Hi:12500MSL"
					int altValue = int.Parse(s);
					altitude = Altitude.FromFeet(altValue);
					altitudeType = AltitudeType.SpecifiedInFeetMSL;
				}
			}
			catch (Exception exception)
			{
				Log.Error("AirspaceShape._SetAltitudeType - failed with exception: {0}", exception);
				// ignore parsing errors, check other possible strings
			}

			// Reached whenever the value was not a plain integer: "SFC" maps to Surface, and
			// anything else maps to _Unknown_ with the altitude left at Altitude.Null.
			if (altitudeType == AltitudeType.None)
			{
				// only mix of cases is in Europe, there are definitions like:
				// "Lo:ELOW SFC Hi:FL195"
				// "Lo:1-1970FL Hi:1-1970FL"
				// "Lo:SFC Hi:18000FT"
				// "Lo:SFC Hi:FL195"
				// "Lo:SFC Hi:FL28"
				// "Lo:SFC Hi:2130M"
				// "Lo:SFC Hi:9700FT"
				altitudeType = (s == "SFC") ? AltitudeType.Surface : AltitudeType._Unknown_;

				if (s == "SFC")
				{
					altitudeType = AltitudeType.Surface;
				}
				else
				{
					Log.Error("VerticalProfileControl.ElevationData._SetAltitudeType() - encountered unrecognized code: {0}", s);
					altitudeType = AltitudeType._Unknown_;
				}
			}
		}

	#endregion

	#region Serialization Methods

		/// <summary>
		/// Writes the base geometry first. Then, for each limit, it writes a type byte and, only if
		/// that type has a feet bit (MSL or AGL), the feet value. OnDeserialize must read in
		/// exactly this order.
		/// </summary>
		protected override void OnSerialize( ushort serializationFormat, BinaryWriter writer )
		{
			base.OnSerialize(serializationFormat, writer);

			writer.Write( (byte) this.LowAltitudeType );
			if (0 != (this.LowAltitudeType & AltitudeType.SpecifiedInFeet))
			{
				writer.Write( this.LowAltitude._Feet );
			}

			writer.Write( (byte) this.HighAltitudeType );
			if (0 != (this.HighAltitudeType & AltitudeType.SpecifiedInFeet))
			{
				writer.Write( this.HighAltitude._Feet );
			}
		}

		/// <summary>
		/// Mirrors OnSerialize field for field. When a type byte has no feet bit, no value follows
		/// in the stream, and the matching altitude keeps whatever it held before. Always returns
		/// null.
		/// </summary>
		protected override Object OnDeserialize( ushort serializationFormat, BinaryReader reader )
		{
			base.OnDeserialize(serializationFormat, reader);

			this.LowAltitudeType = (AltitudeType)reader.ReadByte();
			if (0 != (this.LowAltitudeType & AltitudeType.SpecifiedInFeet))
			{
				this.LowAltitude = Altitude.FromFeet( reader.ReadInt32() );
			}

			this.HighAltitudeType = (AltitudeType)reader.ReadByte();
			if (0 != (this.HighAltitudeType & AltitudeType.SpecifiedInFeet))
			{
				this.HighAltitude = Altitude.FromFeet( reader.ReadInt32() );
			}

			return null;
		}

	#endregion

	#region IAirspaceShape Implementation

		/// <summary>
		/// The explicit IAirspace members forward to the public fields; only the high limit and its
		/// type can be written through the interface.
		/// </summary>
		Altitude lorriRo.GeoShape.IAirspace.LowAltitude
		{
			get { return this.LowAltitude; }
		}

		AltitudeType lorriRo.GeoShape.IAirspace.LowAltitudeType
		{
			get { return this.LowAltitudeType; }
		}

		Altitude lorriRo.GeoShape.IAirspace.HighAltitude
		{
			get { return this.HighAltitude; }
			set { this.HighAltitude = value; }
		}

		AltitudeType lorriRo.GeoShape.IAirspace.HighAltitudeType
		{
			get { return this.HighAltitudeType; }
			set { this.HighAltitudeType = value; }
		}

		string lorriRo.GeoShape.IAirspace.Name
		{
			get { return this.Name; }
		}

		GeoRectangle lorriRo.GeoShape.IAirspace.Box
		{
			get { return this.Box; }
		}

	#endregion

	#region Move Altitude Text Generation To Caller ...

		/// <summary>
		/// Builds one text block per result group, each followed by a blank line, and shows them
		/// all in a single modal OK box. If building any block throws, all text gathered so far is
		/// dropped and replaced with an error note that carries the start of the exception text.
		/// </summary>
		public static void ShowAirspaceDetails( Coordinate coord, Point point, IEnumerable<List<MetaDataResult>> results)
		{
			var text = new StringBuilder(1024);
			try
			{
				foreach (var result in results)
				{
					_AppendAirspaceDetails(text, result);
					text.AppendLine();
				}
			}
			catch (Exception exception )
			{
				text.Length = 0;
				text.AppendLine("Error compiling airspace description.");
				text.AppendLine();
				text.AppendLine("[Details: " + exception.ToString().Substring(0, 250) + "]");
			}

			iMessageBox.ShowModal( CurrentState.AppForm, text.ToString(), "Airspace Information", iMessageBox.Buttons.OK );
		}

		/// <summary>
		/// An empty group adds nothing. Otherwise the group is sorted and thinned in place; the
		/// first remaining result is written with its header, and the rest as short sub-entries
		/// without one.
		/// </summary>
		private static void _AppendAirspaceDetails(StringBuilder text, List<MetaDataResult> results)
		{
			if (results.Count == 0)
			{
				return;
			}

			Processing.SortAndFilterAltitudes(results);

			Processing.AppendText(results[0], text, true);

			for (int i = 1; i < results.Count; i++)
			{
				Processing.AppendText(results[i], text, false);
			}
		}

		public class Processing
		{
			/// <summary>
			/// Produces the text of one result in a fresh buffer; SortAndFilterAltitudes compares
			/// these strings to spot duplicate entries.
			/// </summary>
			public static string GetText( MetaDataResult meta, bool includeHeaderLine )
			{
				var buffer = new StringBuilder();
				AppendText( meta, buffer, true );
				return buffer.ToString();
			}

			/// <summary>
			/// Writes the description of one result, chosen by the shape's type. The
			/// includeHeaderLine flag adds a title line and, for some types, remarks or raw text.
			/// Shape types not listed in the switch add nothing. The cast in each case relies on
			/// ShapeType matching the concrete class.
			/// </summary>
			public static void AppendText( MetaDataResult meta, StringBuilder text, bool includeHeaderLine )
			{
				var shape = meta.Shape;
				switch (shape.ShapeType)
				{
					case GeoShape.Type.TFR:
					{
						var tfr = shape as TFR;
						if (includeHeaderLine)
						{
							text.AppendLine("** TFR : " + tfr.Name + " **");
							text.AppendLine("   Active: " + tfr.Active);
						}
						string lowAlt = (tfr.LowAltitudeType == AltitudeType.Surface) ? "Surface" : tfr.LowAltitude.ToPrettyString();
						string highAlt = (tfr.HighAltitudeType == AltitudeType.SpecifiedInFeetAGL) ? "(AGL)" : "";
						// High limits above 90000 feet are printed as Unlimited instead of a
						// number. The AGL marker only ever applies to the high limit.
						if (tfr.HighAltitude.Feet > 90000)
						{
							text.AppendLine("Alt: " + lowAlt + " to Unlimited");
						}
						else
						{
							text.AppendLine("Alt: " + lowAlt + " to " + tfr.HighAltitude.ToPrettyString() + highAlt);
						}

						if (includeHeaderLine && tfr.Notam != null)
						{
							text.AppendLine();
							text.AppendLine("Remarks:");
							text.AppendLine(tfr.Notam.Text.GetDisplayText(Airport.Header.Null, tfr.Notam.IndexOfDateStamp));
						}
						break;
					}

					case GeoShape.Type.Airspace:
					{
						var airspace = shape as Airspace;

						if (includeHeaderLine)
						{
							text.AppendLine("** " + meta.Layer.ItemTypeName + " : " + airspace.Name + " **");
							text.AppendLine("   (see airport details for comm info)");
						}

						// A Surface low limit prints as "Surface" whatever the stored altitude is;
						// any other type uses the altitude's pretty string.
						string lowAlt = (airspace.LowAltitudeType == AltitudeType.Surface) ? "Surface" : airspace.LowAltitude.ToPrettyString();
						string highAlt = (airspace.HighAltitudeType == AltitudeType.SpecifiedInFeetAGL) ? "(AGL)" : "";
						text.AppendLine("Alt: " + lowAlt + " to " + airspace.HighAltitude.ToPrettyString() + highAlt);
						break;
					}

					case GeoShape.Type.MET:
					{
						var metShape = shape as MET.MetShape;
						// Adds the count of grouped reports when there are two or more, so three
						// matches give " [3]"; a single match gives no marker.
						var repeatedIndicator = (metShape.Matches.Count < 2) ? "" : " [" + metShape.Matches.Count.ToString() + "]";
						if (includeHeaderLine)
						{
							text.AppendLine("** " + metShape.ActiveStatus + repeatedIndicator + ": " + metShape.Name + " **");
						}
						else
						{
							text.AppendLine(metShape.ActiveStatus + repeatedIndicator);
						}
						var dateRange = metShape.DateRange(!includeHeaderLine);
						text.AppendLine(dateRange);
						var altRange = metShape.AltitudeRange;
						if (!String.IsNullOrEmpty(altRange))
						{
							text.AppendLine(altRange);
						}

						// With the header, each matched report is listed after a separator as
						// Report #1, #2 and so on. Its date range and altitude text appear only
						// where they differ from the primary shape's, followed by the report's own
						// full text.
						if (includeHeaderLine)
						{
							int index = 0;
							foreach (MET.MetShape badShape in metShape.Matches)
							{
								text.AppendLine();
								text.AppendLine("==================");
								var otherDateRange = badShape.DateRange(false);
								otherDateRange = (otherDateRange == dateRange) ? "" : ", " + otherDateRange;
								text.AppendLine("Report #" + (++index) + ": " + badShape.ActiveStatus + otherDateRange);
								var otherAltitudeText = badShape.AltitudeRange;
								if (!String.IsNullOrEmpty(otherAltitudeText) && altRange != otherAltitudeText)
								{
									text.AppendLine(otherAltitudeText);
								}
								text.AppendLine();
								text.AppendLine(badShape.GetDisplayText());
							}
						}
						break;
					}

					case GeoShape.Type.AdsbMET:
					{
						var metShape = shape as lorriRo.Adsb.NOTAM.NotamShape;
						if (includeHeaderLine)
						{
							text.AppendLine("** " + metShape.Notam.ActiveStatus + ": " + metShape.Name + " **");
						}
						else
						{
							text.AppendLine(metShape.Notam.ActiveStatus);
						}
						text.AppendLine(metShape.Notam.DateRange( !includeHeaderLine ));
						var sAlt = metShape.AltitudeRange;
						if (!String.IsNullOrEmpty(sAlt))
						{
							text.AppendLine(sAlt);
						}

						if (includeHeaderLine)
						{
							// The raw text is rendered with the airport found from the NOTAM's
							// airport code, together with the date stamp index.
							var airport = NavDB.Find.AirportByCode( metShape.Notam.AirportCode );
							text.AppendLine();
							text.AppendLine("Raw Text:");
							text.AppendLine(metShape.Notam.Text.GetDisplayText(airport, metShape.Notam.IndexOfDateStamp));
						}
						break;
					}

					case GeoShape.Type.Sua:
					{
						// SUA details come from the navigation database by ID, not from the shape
						// itself. A missing record yields a single fallback line instead of any
						// details.
						var sua = NavDB.Find.SuaById((shape as Airspace.SUA).ID);
						if (sua != null)
						{
							if (includeHeaderLine)
							{
								text.AppendLine("** " + sua.AirspaceType + " " + sua.Name + " **" );
							}

							if (!String.IsNullOrEmpty(sua.TimesOfUseText))
							{
								text.AppendLine("  Time: " + sua.TimesOfUseText);
							}
							if (!String.IsNullOrEmpty(sua.AltitudeText))
							{
								text.AppendLine("   Altitude: " + sua.AltitudeText);
							}
							if (!String.IsNullOrEmpty(sua.ExclusionText))
							{
								text.AppendLine("   Exclusion(s): " + sua.ExclusionText );
							}
							if (!String.IsNullOrEmpty(sua.Remarks))
							{
								text.AppendLine("   Remark(s): " + sua.Remarks );
							}

							// Each contact becomes one line of facility and frequency; sector and
							// altitude are appended only when present.
							if (sua.Contacts.Count > 0)
							{
								foreach (NavDB.SuaContact contact in sua.Contacts)
								{
									text.Append("   Contact: ");
									text.Append(contact.FacilityName );
									text.Append(", " );
									text.Append(contact.Frequency );
									if (!String.IsNullOrEmpty(contact.Sector))
									{
										text.Append("   Sector=" + contact.Sector );
									}

									if (!String.IsNullOrEmpty(contact.Altitude))
									{
										text.Append("   Altitude=" + contact.Altitude );
									}
									text.AppendLine();
								}
							}
						}
						else
						{
							text.AppendLine("Unable to find data on this airspace");
						}
						break;
					}
				} // switch
			}

			/// <summary>
			/// Sorts results by floor. It then walks from the end and removes entries that add
			/// nothing next to the first: any whose text equals the first's, and any IAirspace
			/// whose span reaches neither below the first's floor nor above its ceiling. A
			/// non-IAirspace entry with different text is kept. If the first entry is not an
			/// IAirspace, only the sort happens. Lists of zero or one entry are left alone, and
			/// exceptions are logged and swallowed.
			/// </summary>
			public static void SortAndFilterAltitudes(List<MetaDataResult> results)
			{
				try
				{
					if (results.Count <= 1)
					{
						return;
					}

					results.Sort( _CompareMinAltitudes );

					var first = results[0];
					string firstText = GetText( first, false );
					IAirspace firstShape = first.Shape as IAirspace;
					if (firstShape != null)
					{
						// NOTE: need to go backwards because we remove items from the collection
						for (int i = results.Count - 1; i >= 1; i--)
						{
							// filter out detail where the spans are equal or inclusive of the Zenith (highlight region)
							bool flgKeep = true;
							var item = results[i];
							if (GetText( item, false ) != firstText)
							{
								var shape = item.Shape as IAirspace;
								if (shape != null)
								{
									// A floor below the first's keeps the item. This is checked
									// only when the first does not start at Surface and both
									// floors pass _IsAltitudeValid.
									if ((firstShape.LowAltitudeType != AltitudeType.Surface) &&
										_IsAltitudeValid(firstShape.LowAltitude) &&
										_IsAltitudeValid(shape.LowAltitude) &&
										(shape.LowAltitude < firstShape.LowAltitude))
									{
										flgKeep = false;
									}

									// With a first entry of 1000 to 3000 feet, an item of 2000 to
									// 5000 is kept for its higher ceiling, while 2000 to 2500
									// stays inside the span and is removed below.
									if (
										_IsAltitudeValid(firstShape.HighAltitude) &&
										_IsAltitudeValid(shape.HighAltitude) &&
										(shape.HighAltitude > firstShape.HighAltitude))
									{
										flgKeep = false;
									}
								}
								else
								{
									flgKeep = false;
								}
							}

							// A flag still true here means the item matched the first's text or
							// stayed within its span, so the item is dropped.
							if (flgKeep)
							{
								results.RemoveAt( i );
							}
						}
					}
				}
				catch (Exception exception)
				{
					Log.Error( "SortAndFilterAirspaceAltitudes() - filter logic failed: {0}", exception);
				}
			}

			/// <summary>
			/// Sort order: IAirspace results before all others, Surface floors before any other
			/// floor, then ascending floor in feet. A pair where either floor is invalid compares
			/// as equal.
			/// </summary>
			private static int _CompareMinAltitudes( MetaDataResult first, MetaDataResult second )
			{
				IAirspace firstShape = first.Shape as IAirspace;
				IAirspace secondShape = second.Shape as IAirspace;
				if (firstShape == null || secondShape == null)
				{
					if (firstShape == null && secondShape == null)
					{
						return 0;
					}
					else if (firstShape != null)
					{
						return -1;
					}
					else
					{
						return +1;
					}
				}
				// else firstShape and secondShape are non-null

				if (firstShape.LowAltitudeType == AltitudeType.Surface)
				{
					if (secondShape.LowAltitudeType == AltitudeType.Surface)
					{
						return 0;
					}
					else
					{
						return -1;
					}
				}
				else if (secondShape.LowAltitudeType == AltitudeType.Surface)
				{
					return +1;
				}

				// else neither are low on the botton

				if (firstShape.LowAltitude.IsValid && secondShape.LowAltitude.IsValid)
				{
					return firstShape.LowAltitude._Feet.CompareTo(secondShape.LowAltitude._Feet);
				}
				else
				{
					// leave them in the orriginal order
					return 0;
				}
			}

			/// <summary>
			/// An altitude counts only if it is valid and its magnitude is under 999999 feet, so
			/// out-of-range values never trigger the keep tests in SortAndFilterAltitudes.
			/// </summary>
			private static bool _IsAltitudeValid(Altitude altitude)
			{
				if (altitude.IsValid && Math.Abs(altitude.Feet) < 999999)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Special-use airspace shape. It repeats Airspace's limits and interface, adds a numeric
		/// ID used for the navigation database lookup, and has its own equivalence test and
		/// serialization.
		/// </summary>
		public class SUA : GeoShape, lorriRo.GeoShape.IAirspace, lorriRo.IEquivalence
		{
			public static new System.Func<GeoShape> GetConstructorMethod() { return ConstructorMethod; }

			public static new GeoShape ConstructorMethod()
			{
				return new Airspace.SUA();
			}

			#region Public Instance Methods

			public SUA() : base( GeoShape.Type.Sua )
			{
			}

			public override string ToString()
			{
				return "SUA '" + Name + "'[" + ID + "]";
			}

			/// <summary>
			/// Turns altitude text into a value and type, starting from defaultAlt and MSL. "SFC"
			/// and "UNL" map to the minimum and maximum altitudes. Otherwise VB Conversion.Val
			/// reads the leading number, so "5000AGL" gives 5000 feet AGL, while "FL180" reads as 0
			/// and falls back to defaultAlt. AGL is detected only after the first character. Any
			/// exception also yields defaultAlt with MSL.
			/// </summary>
			private void _ParseAltitudeText( string text, out Altitude altitude, out AltitudeType altitudeType, Altitude defaultAlt )
			{
				altitude = defaultAlt;
				altitudeType = AltitudeType.SpecifiedInFeetMSL;

				try
				{
					int val;
					if (text == "SFC")
					{
						altitude = Altitude.MinimumAltitude;
					}
					else if (text == "UNL")
					{
						altitude = Altitude.MaximumAltitude;
					}
					else if ((val = Convert.ToInt32(Conversion.Val(text))) > 0)
					{
						altitude = new Altitude();
						altitude.Feet = val;
						if (text.IndexOf("AGL") > 0)
						{
							altitudeType = AltitudeType.SpecifiedInFeetAGL;
						}
					}
					else
					{
						altitude = defaultAlt;
					}
				}
				catch (Exception)
				{
					altitude = defaultAlt;
					altitudeType = AltitudeType.SpecifiedInFeetMSL;
				}
			}

		#region Digital Display Name Memoization

			/// <summary>
			/// Cached key, filled on first read from IdName with the same rules as
			/// Airspace.DetermineComparableName.
			/// </summary>
			private string _comparableName = null;

			public string ComparableName
			{
				get
				{
					if (_comparableName == null)
					{
						_DetermineComparableName();
					}

					return _comparableName;
				}
			}

			private void _DetermineComparableName()
			{
				_comparableName = this.IdName;
				if (this.IdName.ToUpper().StartsWith("CLASS "))
				{
					int index = ("CLASS X").Length;
					_comparableName = this.IdName.Substring(0, index).ToUpper();
				}
				else
				{
					_comparableName = this.IdName.ToUpper();
				}

				// trim D # off of end ( D 12 )
				if (_comparableName.Length > 3 &&
					_comparableName[_comparableName.Length - 2] == ' ')
				{
					_comparableName = _comparableName.Substring(0, _comparableName.Length - 2);
				}
			}

		#endregion

			#endregion

		#region Equivalence

			/// <summary>
			/// Two SUAs match when ID, IdName and bounding box agree. Unlike Airspace, altitudes
			/// are not compared.
			/// </summary>
			public bool IsEquivalentTo( IEquivalence otherItem )
			{
				var otherSUAShape = otherItem as SUA;
				if (otherSUAShape == null)
				{
					return false;
				}
				else if (otherSUAShape == this)
				{
					return true;
				}
				else if (this.ID == otherSUAShape.ID &&
					this.IdName == otherSUAShape.IdName &&
					this.Box.IsEqualTo(otherSUAShape.Box))
				{
					return true;
				}
				return false;
			}

		#endregion

		#region Public Member Variables

			/// <summary>
			/// Database ID. It is written right after the base geometry in serialization, and
			/// Processing uses it to fetch the SUA's details.
			/// </summary>
			public int ID = 0;

			public Altitude LowAltitude;
			public AltitudeType LowAltitudeType = AltitudeType.None;

			public Altitude HighAltitude;
			public AltitudeType HighAltitudeType = AltitudeType.None;

		#endregion

		#region Serialization Methods

			/// <summary>
			/// Same layout as Airspace, but with the ID between the base data and the altitude
			/// records; OnDeserialize reads them back in that order.
			/// </summary>
			protected override void OnSerialize( ushort serializationFormat, BinaryWriter writer )
			{
				base.OnSerialize(serializationFormat, writer);

				writer.Write( this.ID );

				writer.Write( (byte) this.LowAltitudeType );
				if (0 != (this.LowAltitudeType & AltitudeType.SpecifiedInFeet))
				{
					writer.Write( this.LowAltitude._Feet );
				}

				writer.Write( (byte) this.HighAltitudeType );
				if (0 != (this.HighAltitudeType & AltitudeType.SpecifiedInFeet))
				{
					writer.Write( this.HighAltitude._Feet );
				}
			}

			protected override Object OnDeserialize( ushort serializationFormat, BinaryReader reader )
			{
				base.OnDeserialize(serializationFormat, reader);

				this.ID = reader.ReadInt32();

				this.LowAltitudeType = (AltitudeType)reader.ReadByte();
				if (0 != (this.LowAltitudeType & AltitudeType.SpecifiedInFeet))
				{
					this.LowAltitude = Altitude.FromFeet( reader.ReadInt32() );
				}

				this.HighAltitudeType = (AltitudeType)reader.ReadByte();
				if (0 != (this.HighAltitudeType & AltitudeType.SpecifiedInFeet))
				{
					this.HighAltitude = Altitude.FromFeet( reader.ReadInt32() );
				}

				return null;
			}

		#endregion

		#region IAirspaceShape Implementation

			Altitude lorriRo.GeoShape.IAirspace.LowAltitude
			{
				get { return this.LowAltitude; }
			}

			AltitudeType lorriRo.GeoShape.IAirspace.LowAltitudeType
			{
				get { return this.LowAltitudeType; }
			}

			Altitude lorriRo.GeoShape.IAirspace.HighAltitude
			{
				get { return this.HighAltitude; }
				set { this.HighAltitude = value; }
			}

			AltitudeType lorriRo.GeoShape.IAirspace.HighAltitudeType
			{
				get { return this.HighAltitudeType; }
				set { this.HighAltitudeType = value; }
			}

			string lorriRo.GeoShape.IAirspace.Name
			{
				get { return this.Name; }
			}

			GeoRectangle lorriRo.GeoShape.IAirspace.Box
			{
				get { return this.Box; }
			}

		#endregion
		}

		/// <summary>
		/// Temporary flight restriction shape. Its Active text is parsed lazily into start and end
		/// values of the form year*1000000 + month*10000 + day*100 + hour with a two-digit year.
		/// These values drive IsActiveNow and the static date filter.
		/// </summary>
		public class TFR : Airspace
		{
			public int ID = 0;
			/// <summary>
			/// The defaults leave the restriction unbounded. -1 is below every encoded value and
			/// 999999999 is above every one, since a two-digit year keeps encoded values under
			/// 100000000.
			/// </summary>
			public int TfrStartDate = -1;
			public int TfrEndDate = 999999999;
			public string Active = null;
			/// <summary>
			/// Display form of the active period. It stays "Always" until ParseDatesIfNeeded
			/// recognizes a format and rewrites it with line breaks.
			/// </summary>
			public string DateRange = "Always";
			public lorriRo.Adsb.NOTAM Notam = null;

			public static new System.Func<GeoShape> GetConstructorMethod() { return ConstructorMethod; }

			public static new GeoShape ConstructorMethod()
			{
				return new Airspace.TFR();
			}

			public TFR() : base (GeoShape.Type.TFR )
			{
			}
			/// <summary>
			/// Cached result of _FindIsActiveNow, plus the application time after which that result
			/// is computed again.
			/// </summary>
			private bool _isActiveNow = false;
			private Time _earliestTimeToFindIsActiveNow;

			/// <summary>
			/// Returns the cached answer and recomputes it only once the application clock passes
			/// the stored deadline. _FindIsActiveNow moves that deadline one minute ahead each
			/// time, so the check runs at most about once a minute.
			/// </summary>
			public bool IsActiveNow
			{
				get
				{
					if (Time.ApplicationTime > _earliestTimeToFindIsActiveNow)
					{
						_isActiveNow = _FindIsActiveNow();
					}
					return _isActiveNow;
				}
			}

			/// <summary>
			/// Decides whether now lies within TfrStartDate..TfrEndDate, with a margin. The start
			/// is compared with the current hour plus two, and the end with the current hour minus
			/// one, both encoded like the parsed dates. So a restriction starting within the next
			/// two hours, or having ended within the last hour, counts as active. A clock year
			/// outside 2010..2200 is treated as active.
			/// </summary>
			private bool _FindIsActiveNow()
			{
				_earliestTimeToFindIsActiveNow = Time.ApplicationTime + Time.FromMinutes(1);

				DateTime now = Time.UtcNow;
				int year = now.Year;
				if (year < 2010 || year > 2200)
				{
					Log.WarnLimited("Invalid System Date, so treating TFR as Active Now.");
					return true;
				}

				year = year % 100;
				int yearNow = year;
				int monthNow = now.Month;
				int monthOfTFRStart = monthNow;
				int hNow = now.Hour;
				int dayNow = now.Day;

				int hOfTFREnd = 0;
				int lDayOfTFREnd = 0;

				// Adding two hours can roll into the next day, month and year. Hour 23 becomes
				// hour 1 of the next day, and a day past the month's length becomes day 1 of the
				// next month.
				int hOfTFRStart = hNow + 2;
				int lDayOfTFRStart = dayNow;
				if (hOfTFRStart > 23)
				{
					hOfTFRStart -= 24;
					lDayOfTFRStart++;
					int nDaysInMonth = DateTime.DaysInMonth(2000 + year, monthNow);
					if (lDayOfTFRStart > nDaysInMonth)
					{
						lDayOfTFRStart = 1;
						monthOfTFRStart++;
						if (monthOfTFRStart > 12)
						{
							monthOfTFRStart = 1;
							yearNow++;
						}
					}
				}

				int testForStart = yearNow * 1000000 + monthOfTFRStart * 10000 + lDayOfTFRStart * 100 + hOfTFRStart;

				if (testForStart < TfrStartDate)
				{
					return false;
				}

				// Subtracting one hour can roll back a day: hour 0 becomes hour 23 of the previous
				// day, and day 0 moves to the last day of the previous month.
				hOfTFREnd = hNow - 1;
				lDayOfTFREnd = dayNow;
				if (hOfTFREnd < 0)
				{
					hOfTFREnd += 24;
					lDayOfTFREnd--;
					if (lDayOfTFREnd < 1)
					{
						monthNow--;
						if (monthNow < 1)
						{
							monthNow = 12;
							year--;
						}

						lDayOfTFREnd = DateTime.DaysInMonth(year, monthNow);
					}
				}

				int testForEnd = year * 1000000 + monthNow * 10000 + lDayOfTFREnd * 100 + hOfTFREnd;

				if (testForEnd > TfrEndDate)
				{
					return false;
				}
				else
				{
					return true;
				}
			}

			#region Active Field Parser

			/// <summary>
			/// Parses Active once into TfrStartDate, TfrEndDate and DateRange, then refreshes the
			/// active-now cache. Accepted forms are "As of " or "Until " followed by a date (21
			/// characters in all), or a 33-character range with '/' at index 2, whose start is read
			/// at offset 0 and its end at offset 18. Other text keeps the defaults and is logged.
			/// Active must not be null. If parsing throws, _parsed stays false and the next call
			/// tries again.
			/// </summary>
			public void ParseDatesIfNeeded()
			{
				if (!_parsed)
				{
					if (Active.StartsWith("As of") && Active.Length == 21)
					{
						TfrStartDate = _ParseActiveDateString( Active, "As of ".Length );
						DateRange = "As of\n" + Active.Substring( "As of ".Length );
					}
					else if (Active.StartsWith("Until") && Active.Length == 21)
					{
						TfrEndDate = _ParseActiveDateString( Active, "Until ".Length );
						DateRange = "Until\n" + Active.Substring("Until ".Length );
					}
					else if (Active.Length == 33 && Active[2] == '/')
					{
						TfrStartDate = _ParseActiveDateString( Active, 0 );
						TfrEndDate = _ParseActiveDateString( Active, 18 );
						DateRange = "\n" + Active.Substring(0, 17) + "\n" + Active.Substring(18);
					}
					else
					{
						Log.ErrorLimited("TFRShape.Active string unexpected format: {0}", Active);
					}

					_isActiveNow = _FindIsActiveNow();
					_parsed = true;
				}
			}

			private bool _parsed = false;

			/// <summary>
			/// Reads the 11 characters at charOffset as one date text.
			/// </summary>
			private static int _ParseActiveDateString(string active, int charOffset)
			{
				return _ParseActiveDateString(active.Substring(charOffset, 11));
			}

			/// <summary>
			/// Expects month at index 0, day at 3, two-digit year at 6 and hour at 9; the
			/// separators are not checked. The result is YYMMDDHH as one integer, so later times
			/// compare greater. A non-numeric field makes int.Parse throw.
			/// </summary>
			private static int _ParseActiveDateString(string dateString)
			{
				int month = int.Parse(dateString.Substring(0, 2));
				int day = int.Parse(dateString.Substring(3, 2));
				int year = int.Parse(dateString.Substring(6, 2));
				int hour = int.Parse(dateString.Substring(9, 2));
				return year * 1000000 + month * 10000 + day * 100 + hour;
			}

			/// <summary>
			/// Month number for an abbreviation, moved a year forward when it lies more than six
			/// months before currentMonth. "Jan" with current month 11 gives 1 - 11 = -10, so 13 is
			/// returned.
			/// </summary>
			private static int _GetMonthFromAbbrev(string monthAbbrev, int currentMonth)
			{
				int month = _GetMonthFromAbbrev( monthAbbrev );
				if (month - currentMonth < -6)
				{
					month += 12;
				}

				return month;
			}

			/// <summary>
			/// Matches case-sensitive three-letter English abbreviations; anything else returns 0.
			/// </summary>
			private static int _GetMonthFromAbbrev(string monthAbbrev)
			{
				switch (monthAbbrev)
				{
					case "Jan": return 1;
					case "Feb": return 2;
					case "Mar": return 3;
					case "Apr": return 4;
					case "May": return 5;
					case "Jun": return 6;
					case "Jul": return 7;
					case "Aug": return 8;
					case "Sep": return 9;
					case "Oct": return 10;
					case "Nov": return 11;
					case "Dec": return 12;
				}
				// else
				return 0;
			}

			#endregion

			#region OnSerialize() and OnDeserialize()

			protected override void OnSerialize( ushort serializationFormat, BinaryWriter writer )
			{
				base.OnSerialize(serializationFormat, writer);

				writer.Write( this.ID );
				// Only ID and Active are stored. Dates are re-derived from Active by
				// ParseDatesIfNeeded, and a null Active is stored as an empty string.
				writer.Write( this.Active ?? string.Empty );
			}

			protected override Object OnDeserialize( ushort serializationFormat, BinaryReader reader )
			{
				base.OnDeserialize(serializationFormat, reader);

				this.ID = reader.ReadInt32();
				this.Active = reader.ReadString();
				return null;
			}

			#endregion

			#region Min/Max TFR Filter

			/// <summary>
			/// Names of restrictions already reported as dropped. The set is static, so it lasts
			/// across all filter calls for the life of the process.
			/// </summary>
			private static Dictionary<string, bool> s_TfrsRemoved = new Dictionary<string, bool>();

			/// <summary>
			/// Encodes a time like _ParseActiveDateString does, using the year minus 2000 as the
			/// two-digit year.
			/// </summary>
			private static int _GetDateValue( DateTime dt )
			{
				int year = dt.Year - 2000;
				int month = dt.Month;
				int day = dt.Day;
				int hour = dt.Hour;
				return year * 1000000 + month * 10000 + day * 100 + hour;
			}

			/// <summary>
			/// Removes restrictions outside a window that runs from 24 hours ago to 10 days ahead,
			/// walking backwards so RemoveAt skips nothing. Entries that are not TFRs are removed
			/// as well, because _IsTFRRelevant rejects null.
			/// </summary>
			public static void FilterTFRDates(List<GeoShape> tfrList)
			{
				DateTime now = Time.UtcNow;
				int minDate = _GetDateValue(now.Subtract( TimeSpan.FromHours(24) ));
				int maxDate = _GetDateValue(now.Add(TimeSpan.FromDays(10)));

				for (int i = tfrList.Count - 1; i >= 0; i--)
				{
					var tfr = tfrList[i] as TFR;
					if (!_IsTFRRelevant(tfr, minDate, maxDate))
					{
						// The name is remembered so each dropped restriction is logged once per
						// process. A null Name is not remembered, because Dictionary keys cannot be
						// null.
						if (tfr != null && tfr.Name != null && !s_TfrsRemoved.ContainsKey(tfr.Name))
						{
							// don't keep reporting skipped ones
							if (tfr.Name != null && tfr.Name.Contains("Stadium TFR") == false)
							{
								Log.Info("TFR-NotRelevant: {0}, Loc={1}, TFR={2}..{3}, MinMax={4}..{5}", tfr.Name, tfr.Box.GetCenter(), tfr.TfrStartDate, tfr.TfrEndDate, minDate, maxDate);
							}
							s_TfrsRemoved.Add(tfr.Name, true);
						}

						tfrList.RemoveAt(i);
					}
				}

				// Live updates replace any entry with the same ID and are date-filtered like the
				// base list.
				foreach (var updatedTfr in TFR.UpdatesDatabase.Instance.UpdatesList)
				{
					var update = updatedTfr as TFR;
					if (update == null)
					{
						continue;
					}
					tfrList.RemoveAll(s => s is TFR && ((TFR)s).ID == update.ID);
					if (_IsTFRRelevant(update, minDate, maxDate))
					{
						tfrList.Add(updatedTfr);
					}
				}
			}

			/// <summary>
			/// Null entries and names containing "Stadium TFR" are rejected, and a null, empty or
			/// "Always" Active is always kept. Otherwise the dates are parsed, and a restriction
			/// that is not active now is dropped only if it starts after maxDate or ended before
			/// minDate. Exceptions are logged, and the restriction is kept.
			/// </summary>
			private static bool _IsTFRRelevant(TFR tfr, int minDate, int maxDate)
			{
				if (tfr == null)
				{
					return false;
				}
				try
				{
					// stuff that we always remove ...
					if (tfr.Name != null && tfr.Name.Contains("Stadium TFR"))
					{
						return false;
					}
					else if (string.IsNullOrEmpty(tfr.Active))
					{
						return true;
					}
					else if (tfr.Active == "Always")
					{
						// never remove
						return true;
					}

					// now remove if bound by min/max TFR dates
					tfr.ParseDatesIfNeeded();
					if(!tfr.IsActiveNow)
					{
						if (tfr.TfrStartDate > maxDate || tfr.TfrEndDate < minDate)
						{
							return false;
						}
					}
				}
				catch( Exception exception )
				{
					Log.ErrorLimited("_IsTFRRelevant() - exception: {0}, {1}", tfr.Active, exception );
				}

				return true;
			}

			#endregion
			#region Inner classes

			/// <summary>
			/// One TFR record read from the XML feed. Setting Bound parses the boundary text at
			/// once, so Shape always reflects the latest Bound.
			/// </summary>
			public class TFRInfo
			{
				#region Instance Data

				private int _ID;
				private bool _DELETED;
				private string _NID;
				private string _NAME;
				private string _COMMENT;
				private string _ACCESS;
				private string _APPEAR;
				private string _TYPE;
				private string _MINALT;
				private string _MAXALT;
				private int _SEGS;
				private string _SRC;
				private DateTime _CREATED;
				private DateTime _MODIFIED;
				private DateTime _ACTIVE;
				private DateTime _EXPIRES;
				private string _SUBMITID;
				private string _SUBMITHOST;
				private bool _IsCurrent;
				/// <summary>
				/// Outline built by ParseShape; it stays null when Bound holds no recognizable
				/// segment.
				/// </summary>
				public TFRShape Shape;
				private string _Bound;

				#endregion

				#region Class Data

				/// <summary>
				/// Reads each child of the root element that has an ID child as a TFRInfo; other
				/// children are skipped. A record whose constructor throws is left out and sets
				/// flgHadParsingError. The flag is also set when TFRCOUNT is missing or differs
				/// from the number of records read. The flag is only ever set here, never cleared.
				/// Malformed XML throws from Load.
				/// </summary>
				public static List<TFRInfo> LoadFromXML(string xml, ref bool flgHadParsingError)
				{
					XmlDocument oTFRXMLDoc = new XmlDocument();
					// With no resolver, the parser does not fetch external resources that the XML
					// refers to.
					oTFRXMLDoc.XmlResolver = null;
					TFRInfo cTFRInfo = null;
					List<TFRInfo> cTFRs = new List<TFRInfo>();
					XmlNode tmpNode = null;

					oTFRXMLDoc.Load(new StringReader(xml));

					foreach (XmlNode oTFRNode in oTFRXMLDoc.ChildNodes[0])
					{
						tmpNode = oTFRNode.SelectSingleNode("ID");
						// we filter out non-TFR objects that are contained in the XML feed
						if (tmpNode != null)
						{
							try
							{
								cTFRInfo = new TFRInfo(oTFRNode);

								cTFRs.Add(cTFRInfo);
							}
							catch
							{
								// just indicate there were problems
								flgHadParsingError = true;
							}
						}
					}

					tmpNode = oTFRXMLDoc.SelectSingleNode("//TFRCOUNT");
					if (tmpNode == null || Convert.ToInt32(Conversion.Val(tmpNode.InnerXml)) != cTFRs.Count)
					{
						flgHadParsingError = true;
					}

					return cTFRs;
				}

				#endregion

				#region Instance Properties

				public int ID
				{
					get { return _ID; }
					set { _ID = value; }
				}
				public bool DELETED
				{
					get { return _DELETED; }
					set { _DELETED = value; }
				}
				public string NID
				{
					get { return _NID; }
					set { _NID = value; }
				}
				public string NAME
				{
					get { return _NAME; }
					set { _NAME = value; }
				}
				public string COMMENT
				{
					get { return _COMMENT; }
					set { _COMMENT = value; }
				}
				public string ACCESS
				{
					get { return _ACCESS; }
					set { _ACCESS = value; }
				}
				public string APPEAR
				{
					get { return _APPEAR; }
					set { _APPEAR = value; }
				}
				public string TYPE
				{
					get { return _TYPE; }
					set { _TYPE = value; }
				}
				public string MINALT
				{
					get { return _MINALT; }
					set { _MINALT = value; }
				}
				public string MAXALT
				{
					get { return _MAXALT; }
					set { _MAXALT = value; }
				}
				public int SEGS
				{
					get { return _SEGS; }
					set { _SEGS = value; }
				}
				public string SRC
				{
					get { return _SRC; }
					set { _SRC = value; }
				}
				public DateTime CREATED
				{
					get { return _CREATED; }
					set { _CREATED = value; }
				}
				public DateTime CREATED_Local
				{
					get
					{
						// Shifts the stored time by the current difference between the UTC and
						// local clocks, rounded to whole minutes; the three _Local properties
						// below do the same.
						int iMinutesDiff = (int)Math.Round( ( Time.UtcNow - Time.Now ).TotalMinutes );
						return _CREATED.AddMinutes(iMinutesDiff);
					}
				}
				public DateTime MODIFIED
				{
					get { return _MODIFIED; }
					set { _MODIFIED = value; }
				}
				public DateTime MODIFIED_Local
				{
					get
					{
						int iMinutesDiff = Convert.ToInt32( ( Time.UtcNow - Time.Now ).TotalMinutes );
						return _MODIFIED.AddMinutes(iMinutesDiff);
					}
				}
				public DateTime ACTIVE
				{
					get { return _ACTIVE; }
					set { _ACTIVE = value; }
				}
				public DateTime ACTIVE_Local
				{
					get
					{
						int iMinutesDiff = Convert.ToInt32( ( Time.UtcNow - Time.Now ).TotalMinutes );
						return _ACTIVE.AddMinutes(iMinutesDiff);
					}
				}
				public DateTime EXPIRES
				{
					get { return _EXPIRES; }
					set { _EXPIRES = value; }
				}
				public DateTime EXPIRES_Local
				{
					get
					{
						int iMinutesDiff = Convert.ToInt32( ( Time.UtcNow - Time.Now ).TotalMinutes );
						return _EXPIRES.AddMinutes(iMinutesDiff);
					}
				}
				public string SUBMITID
				{
					get { return _SUBMITID; }
					set { _SUBMITID = value; }
				}
				public string SUBMITHOST
				{
					get { return _SUBMITHOST; }
					set { _SUBMITHOST = value; }
				}

				public bool IsCurrent
				{
					get { return (_IsCurrent); }
					set { _IsCurrent = value; }
				}
				/// <summary>
				/// Setting this rebuilds Shape from the new text right away through ParseShape.
				/// </summary>
				public string Bound
				{
					get { return (_Bound); }
					set
					{
						_Bound = value;
						ParseShape( );
					}
				}
				#endregion

				#region Constructors

				public TFRInfo()
				{
				}

				/// <summary>
				/// Fills the fields from one record's child elements, where a missing element reads
				/// as an empty string. A missing or non-numeric ID or SEGS, or a DELETED value
				/// other than true or false, throws, and LoadFromXML then drops the record. Missing
				/// or unreadable dates become DateTime.MinValue.
				/// </summary>
				public TFRInfo(XmlNode TFRNode)
				{
					ACCESS = NodeText(TFRNode.SelectSingleNode("ACCESS"));
					APPEAR = NodeText(TFRNode.SelectSingleNode("APPEAR"));
					Bound = NodeText(TFRNode.SelectSingleNode("BOUND"));
					COMMENT = NodeText(TFRNode.SelectSingleNode("COMMENT"));

					DELETED = Boolean.Parse(NodeText(TFRNode.SelectSingleNode("DELETED")));

					ID = Convert.ToInt32(NodeText(TFRNode.SelectSingleNode("ID")));

					MAXALT = NodeText(TFRNode.SelectSingleNode("MAXALT"));
					MINALT = NodeText(TFRNode.SelectSingleNode("MINALT"));

					NAME = NodeText(TFRNode.SelectSingleNode("NAME"));
					NID = NodeText(TFRNode.SelectSingleNode("NID"));

					SEGS = Convert.ToInt32(NodeText(TFRNode.SelectSingleNode("SEGS")));
					SRC = NodeText(TFRNode.SelectSingleNode("SRC"));
					TYPE = NodeText(TFRNode.SelectSingleNode("TYPE"));

					CREATED = CDate(NodeText(TFRNode.SelectSingleNode("CREATED/TEXT")));
					MODIFIED = CDate(NodeText(TFRNode.SelectSingleNode("MODIFIED/TEXT")));
					ACTIVE = CDate(NodeText(TFRNode.SelectSingleNode("ACTIVE/TEXT")));
					EXPIRES = CDate(NodeText(TFRNode.SelectSingleNode("EXPIRES/TEXT")));

					SUBMITID = NodeText(TFRNode.SelectSingleNode("SUBMITID"));
					SUBMITHOST = NodeText(TFRNode.SelectSingleNode("SUBMITHOST")).Trim();

				}
				#endregion

				#region Shape Setup Functions

				/// <summary>
				/// Builds Shape from _Bound. Each boundary shape becomes a polygon; the first is
				/// the base, and included polygons are merged into it by Combine, pass after pass,
				/// until a pass merges none. Each excluded polygon is then subtracted. The final
				/// vertices give the points, the bounding rectangle, its center and the largest
				/// distance from that center. When nothing parses, Shape is left as it was.
				/// </summary>
				private void ParseShape()
				{
					ArrayList allShapes = null;
					ArrayList polygons = new ArrayList();
					TFRPolygon tempPolygon = null;
					TFRPolygon finalPolygon = null;

					allShapes = GetAllShapes( _Bound );

					if (allShapes.Count > 0)
					{
						foreach (TFRInfo.BoundaryShape shape in allShapes)
						{
							tempPolygon = ShapeToPolygon(shape);
							polygons.Add(tempPolygon);
						}

						int i = 0;
						TFRPolygon combinedPoly = null;
						bool combineComplete = false;
						int lastSize = 0;

						finalPolygon = (TFRPolygon)polygons[0];
						lastSize = polygons.Count;
						polygons.RemoveAt(0);

						// keep combining polygons until none can be combined anymore
						while (polygons.Count > 0 & !combineComplete)
						{
							// if we didn't combine the polygons on the last pass, then exit
							if (lastSize == polygons.Count)
							{
								break;
							}
							lastSize = polygons.Count;

							// set to true and this loop will be re-executed
							combineComplete = true;
							// Each pass starts again from index 0. If a pass meets only excluded
							// polygons, combineComplete stays true and ends the outer loop.
							i = 0;
							while (i < polygons.Count)
							{
								tempPolygon = (TFRPolygon)polygons[i];
								if (tempPolygon.Exclude == false)
								{
									combineComplete = false;
									combinedPoly = finalPolygon.Combine(tempPolygon);
									if (combinedPoly != null)
									{
										finalPolygon = combinedPoly;
										polygons.RemoveAt(i);
									}
									else
									{
										i++;
									}
								}
								else
								{
									i++;
								}
							}
						}

						// What remains in the list is either excluded or an included polygon that
						// Combine could not join; only the excluded ones are applied.
						foreach (TFRPolygon poly in polygons)
						{
							if (poly.Exclude == true)
							{
								finalPolygon = finalPolygon.Subtract(poly);
							}
						}

						Shape = new TFRShape();
						List<Coordinate> vertices = new List<Coordinate>();
						foreach (TFRPolygon.Vertex vertex in finalPolygon.Vertices)
						{
							vertices.Add(vertex.GPoint);
						}

						Shape.MBR = new GeoRectangle(vertices, false);
						Shape.Points = vertices.ToArray();
						Shape.Center = Shape.MBR.GetCenter();
						foreach (Coordinate c in Shape.Points)
						{
							// Keeps the largest center-to-vertex distance in feet, starting from
							// the field's default value.
							Shape.maxRadialFromCenter = Distance.FromFeet(Math.Max(Shape.maxRadialFromCenter.Feet, Shape.Center.FindDistance(c).Feet));
						}
					}
				}

				/// <summary>
				/// Expands one boundary shape into vertices in segment order. A circle adds the
				/// points from CalcGeoCircle, a line adds its single point, and an arc adds the
				/// points from its start to the start of the next line or arc. The polygon takes
				/// the shape's Exclude flag and is then given a consistent winding.
				/// </summary>
				private TFRPolygon ShapeToPolygon( TFRInfo.BoundaryShape shape)
				{
					TFRPolygon polygon = new TFRPolygon();
					TFRInfo.BoundaryLine line = null;
					TFRInfo.BoundaryArc arc = null;
					TFRInfo.BoundaryCircle circle = null;
					TFRInfo.BoundarySegment segment = null;
					Coordinate nextShapePoint = Coordinate.Null;
					ArrayList tempVertices = null;

					polygon.Vertices = new ArrayList();
					polygon.Exclude = shape.Exclude;
					for (int i = 0; i <= shape.Segments.Count - 1; i++)
					{
						segment = (TFRInfo.BoundarySegment)shape.Segments[i];

						if (segment is TFRInfo.BoundaryCircle)
						{
							circle = (TFRInfo.BoundaryCircle)(object)segment;
							tempVertices = Utilities.Geo.CalcGeoCircle( circle.CenterPoint, circle.Radius, true);
							foreach (Coordinate c in tempVertices)
							{
								polygon.Vertices.Add(new TFRPolygon.Vertex(c, false));
							}
						}
						else if (segment is TFRInfo.BoundaryLine)
						{
							line = (TFRInfo.BoundaryLine)(object)segment;
							polygon.Vertices.Add(new TFRPolygon.Vertex(line.Point, false));
						}
						else if (segment is TFRInfo.BoundaryArc)
						{
							arc = (TFRInfo.BoundaryArc)(object)segment;

							nextShapePoint = GetNextShapePoint(shape.Segments, i);
							if (arc.CounterClockwise)
							{
								tempVertices = Utilities.Geo.CalcGeoArcCCW(arc.CenterPoint, arc.StartPoint, nextShapePoint);
							}
							else
							{
								tempVertices = Utilities.Geo.CalcGeoArc(arc.CenterPoint, arc.StartPoint, nextShapePoint);
							}
							foreach (Coordinate c in tempVertices)
							{
								polygon.Vertices.Add(new TFRPolygon.Vertex(c, false));
							}
						}
					}

					NormalizePolygon(polygon);
					return (polygon);
				}

				/// <summary>
				/// Scans forward from the segment after startIndex, wrapping to 0, for the next
				/// line point or arc start, passing over circles. If the scan comes back to
				/// startIndex, that segment's own point ends it, so an arc that is the only line or
				/// arc returns its own start point.
				/// </summary>
				private Coordinate GetNextShapePoint(ArrayList segments, int startIndex)
				{
					int currentIndex = startIndex;
					TFRInfo.BoundarySegment segment = null;
					Coordinate nextPoint = Coordinate.Null;

					do
					{
						currentIndex++;
						if (currentIndex == segments.Count)
						{
							currentIndex = 0;
						}
						segment = (TFRInfo.BoundarySegment)segments[currentIndex];
						if (segment is TFRInfo.BoundaryLine)
						{
							nextPoint = ((TFRInfo.BoundaryLine)(object)segment).Point;
						}
						else if (segment is TFRInfo.BoundaryArc)
						{
							nextPoint = ((TFRInfo.BoundaryArc)(object)segment).StartPoint;
						}

						// we currently don't have a good way to handle circles, if the next shape is a circle,
						// we will proceed but it won't be correct
					} while (!(currentIndex == startIndex | !nextPoint.IsNull));

					return (nextPoint);
				}

				/// <summary>
				/// Sums the signed turning angle at every vertex, taking each vertex with the next
				/// two and wrapping at the end. When the sum is negative, the vertex order is
				/// reversed. This gives every polygon built here the same winding, which the
				/// NextVertex and PreviousVertex walks in Combine and Subtract work on.
				/// </summary>
				private void NormalizePolygon(TFRPolygon polygon)
				{
					TFRPolygon.Vertex vert1 = null;
					TFRPolygon.Vertex vert2 = null;
					TFRPolygon.Vertex vert3 = null;
					double tempAngle = 0;
					double totalAngles = 0;

					int i = 0;
					for (i = 0; i != polygon.Vertices.Count; i++)
					{
						vert1 = (TFRPolygon.Vertex)polygon.Vertices[i];
						vert2 = (TFRPolygon.Vertex)polygon.Vertices[(i + 1) % (polygon.Vertices.Count)];
						vert3 = (TFRPolygon.Vertex)polygon.Vertices[(i + 2) % (polygon.Vertices.Count)];

						tempAngle = MeasureAngle(vert1, vert2, vert3);
						totalAngles += tempAngle;
					}

					if (totalAngles < 0)
					{
						polygon.Vertices.Reverse();
					}
				}

				/// <summary>
				/// Uses longitude as x and latitude as y, in radians, and returns the signed angle
				/// at the middle vertex.
				/// </summary>
				private Double MeasureAngle(TFRPolygon.Vertex vert1, TFRPolygon.Vertex vert2, TFRPolygon.Vertex vert3)
				{
					return GetAngle(vert1.GPoint.Longitude.Radians, vert1.GPoint.Latitude.Radians, vert2.GPoint.Longitude.Radians, vert2.GPoint.Latitude.Radians, vert3.GPoint.Longitude.Radians, vert3.GPoint.Latitude.Radians);
				}

				/// <summary>
				/// Arctangent of opp/adj that keeps track of the quadrant, in the range -PI..PI. An
				/// adj within 0.0001 of zero is treated as a right angle. For opp 1 and adj -1, the
				/// base angle is PI/4, the negative adj turns it into 3PI/4, and the positive opp
				/// keeps the sign.
				/// </summary>
				private Double ATan2(Double opp, Double adj)
				{
					Double result = 0;

					if (Math.Abs(adj) < 0.0001)
					{
						result = Math.PI / 2;
					}
					else
					{
						result = Math.Abs(Math.Atan(opp / adj));
					}

					if (adj < 0)
					{
						result = Math.PI - result;
					}
					if (opp < 0)
					{
						result = -result;
					}

					return (result);
				}

				/// <summary>
				///     Return the angle of the lines defined by Ax,Ay - Bx,By - Cx,Cy
				///     Result is normalized to +/- PI
				/// </summary>
				public double GetAngle(double Ax, double Ay, double Bx, double By, double Cx, double Cy)
				{
					double dotProduct = 0;
					double crossProductLength = 0;

					dotProduct = DotProduct(Ax, Ay, Bx, By, Cx, Cy);
					crossProductLength = CrossProductLength(Ax, Ay, Bx, By, Cx, Cy);
					return (ATan2(crossProductLength, dotProduct));
				}

				/// <summary>
				/// Dot product of the vectors from B to A and from B to C, used as the adjacent
				/// side for ATan2.
				/// </summary>
				private Double DotProduct(Double Ax, Double Ay, Double Bx, Double By, Double Cx, Double Cy)
				{
					double bax = 0;
					double bay = 0;
					double bcx = 0;
					double bcy = 0;

					bax = Ax - Bx;
					bay = Ay - By;
					bcx = Cx - Bx;
					bcy = Cy - By;
					return (bax * bcx + bay * bcy);
				}

				/// <summary>
				/// The z part of the cross product of B-&gt;A and B-&gt;C; its sign gives the turn
				/// direction at B.
				/// </summary>
				public double CrossProductLength(double Ax, double Ay, double Bx, double By, double Cx, double Cy)
				{
					double baX = 0;
					double baY = 0;
					double bcX = 0;
					double bcY = 0;

					baX = Ax - Bx;
					baY = Ay - By;
					bcX = Cx - Bx;
					bcY = Cy - By;
					return (baX * bcY - baY * bcX);
				}

				/// <summary>
				/// Splits boundary text into shapes made of segments by matching, at the start of
				/// the remaining text, an arc (A, direction, center and start point), a line (L and
				/// one point) or a circle (C, center, and R with a radius in nautical miles). Each
				/// may carry an R or B prefix, and points are a hemisphere letter plus decimal
				/// degrees. Matched text is cut off until none is left or nothing matches.
				/// "LN10E20LN11E21LN10E21BCN10.5E20.5R0.2" gives one included shape of three lines
				/// and one excluded circle.
				/// </summary>
				public ArrayList GetAllShapes(string boundaryData)
				{
					ArrayList shapeList = new ArrayList();

					TFRInfo.BoundaryShape shape = null;
					TFRInfo.BoundarySegment newSegment = null;

					Regex arcRegex = new Regex("^(?<include>[RB]?)A(?<direction>[+-])(?<lat1>[NS][0-9\\.]+)(?<lon1>[EW][0-9\\.]+)(?<lat2>[NS][0-9\\.]+)(?<lon2>[EW][0-9\\.]+)");
					Regex lineRegex = new Regex("^(?<include>[RB]?)L(?<lat1>[NS][0-9\\.]+)(?<lon1>[EW][0-9\\.]+)");
					Regex circleRegex = new Regex("^(?<include>[RB]?)C(?<lat1>[NS][0-9\\.]+)(?<lon1>[EW][0-9\\.]+)R(?<radius>[0-9\\.]+)");

					Match tempRx = null;

					Coordinate c1 = Coordinate.Null;
					Coordinate c2 = Coordinate.Null;

					string includeString = null;

					do
					{
						tempRx = null;
						newSegment = null;

						if (arcRegex.IsMatch(boundaryData))
						{
							tempRx = arcRegex.Match(boundaryData);

							c1 = new Coordinate( LLDegToCoord(tempRx.Groups["lat1"].Value), LLDegToCoord(tempRx.Groups["lon1"].Value) );
							c2 = new Coordinate( LLDegToCoord(tempRx.Groups["lat2"].Value), LLDegToCoord(tempRx.Groups["lon2"].Value) );
							newSegment = new TFRInfo.BoundaryArc(c1, c2, tempRx.Groups["direction"].Value == "-");
						}
						else if (lineRegex.IsMatch(boundaryData))
						{
							tempRx = lineRegex.Match(boundaryData);
							c1 = new Coordinate( LLDegToCoord(tempRx.Groups["lat1"].Value), LLDegToCoord(tempRx.Groups["lon1"].Value) );
							newSegment = new TFRInfo.BoundaryLine(c1);
						}
						else if (circleRegex.IsMatch(boundaryData))
						{
							tempRx = circleRegex.Match(boundaryData);
							c1 = new Coordinate( LLDegToCoord(tempRx.Groups["lat1"].Value), LLDegToCoord(tempRx.Groups["lon1"].Value) );
							newSegment = new TFRInfo.BoundaryCircle(c1, Distance.FromNauticalMiles( Utilities.ParseDouble(tempRx.Groups["radius"].Value)) );
						}

						if (tempRx != null)
						{
							includeString = tempRx.Groups["include"].Value;
							// if the include field isn't specified, then the first shape is assumed to be the main shape.
							if (includeString == string.Empty && shape == null)
							{
								includeString = "R";
							}

							// if this is the start of a new shape
							if (includeString != string.Empty)
							{
								// A prefix starts a new shape, and segments without one join the
								// current shape.
								shape = new TFRInfo.BoundaryShape(includeString);
								shapeList.Add(shape);
							}
							shape.Segments.Add(newSegment);

							// strip of the processed portion of the string
							if (boundaryData.Length > tempRx.Length)
							{
								boundaryData = boundaryData.Substring(tempRx.Length);
							}
							else
							{
								boundaryData = "";
							}
						}
					}
					while (!(tempRx == null | boundaryData == string.Empty));

					return (shapeList);
				}

				/// <summary>
				/// Inner XML of the node, or an empty string when the element is missing.
				/// </summary>
				public string NodeText(XmlNode node)
				{
					if (node != null)
					{
						return (node.InnerXml);
					}
					else
					{
						return ("");
					}
				}

				/// <summary>
				/// Parses a hemisphere letter followed by decimal degrees; S and W negate the
				/// value, so "W87.5" gives -87.5 degrees.
				/// </summary>
				private Coordinate1 LLDegToCoord(string text)
				{
					Coordinate1 retVal = Coordinate1.FromDegrees(Utilities.ParseDouble(text.Substring(1)));
					if (text.Substring(0, 1) == "S" | text.Substring(0, 1) == "W")
					{
						retVal.BaseUnits *= -1;
					}
					return (retVal);
				}

				/// <summary>
				/// Empty or unparseable text yields DateTime.MinValue, which LabelText shows as
				/// always active.
				/// </summary>
				private DateTime CDate(string value)
				{
					DateTime time = DateTime.MinValue;
					if (!string.IsNullOrEmpty(value))
					{
						try
						{
							time = Utilities.ParseDate(value);
						}
						catch (Exception )
						{
							// ignore parsing errors ...
						}
					}
					return (time);
				}
				#endregion

				/// <summary>
				/// Three-line label: the name, the altitude range, then the active time. Each
				/// altitude string ends in a unit letter, A for AGL and anything else for MSL, so
				/// "3000A" prints as "3000AGL". A floor of "0A" or "0M" prints as Surface. Both
				/// strings need at least one character.
				/// </summary>
				public string LabelText()
				{
					string topString = null;
					string bottomString = "TFR: " + NAME;
					if (MINALT == "0A" | MINALT == "0M")
					{
						topString = "Surface";
					}
					else
					{
						topString = MINALT.Substring(0, MINALT.Length - 1);
						if (MINALT.Substring(MINALT.Length - 1, 1) == "A")
						{
							topString += "AGL";
						}
						else
						{
							topString += "MSL";
						}
					}

					topString += " to ";
						topString += MAXALT.Substring(0, MAXALT.Length - 1);
						if (MAXALT.Substring(MAXALT.Length - 1, 1) == "A")
						{
							topString += "AGL";
						}
						else
						{
							topString += "MSL";
						}
					topString += "\r\n";

					// ACTIVE is MinValue when the feed gave no readable time. Otherwise it is
					// shown as month, day and hour-minute with a Z suffix.
					if (ACTIVE == DateTime.MinValue)
					{
						topString += "Active: always";
					}
					else
					{
						topString += "Active: " + ACTIVE.ToString("MMM dd HHmm", CurrentState.DateTimeFormatter) + "Z";
					}

					return (bottomString + "\r\n" + topString);
				}

				#region Inner Classes


				/// <summary>
				/// A run of segments that begins with one R or B prefix. Only "R" makes an included
				/// shape; any other indicator makes it excluded.
				/// </summary>
				public class BoundaryShape
				{
					public bool Exclude;
					public ArrayList Segments;

					public BoundaryShape(string includeExcludeIndicator)
					{
						Segments = new ArrayList();
						if (includeExcludeIndicator == "R")
						{
							Exclude = false;
						}
						else
						{
							Exclude = true;
						}
					}
				}

				/// <summary>
				/// Base type for the segment kinds; ShapeToPolygon and GetNextShapePoint branch on
				/// the runtime type.
				/// </summary>
				public class BoundarySegment
				{
					public BoundarySegment()
					{
					}
				}

				public class BoundaryLine : TFRInfo.BoundarySegment
				{
					public Coordinate Point;

					public BoundaryLine(Coordinate point)
					{
						Point = point;
					}
				}

				public class BoundaryCircle : TFRInfo.BoundarySegment
				{
					public Coordinate CenterPoint;
					public Distance Radius;

					public BoundaryCircle(Coordinate centerPoint, Distance radius)
					{
						CenterPoint = centerPoint;
						Radius = radius;
					}
				}

				/// <summary>
				/// Arc from StartPoint around CenterPoint that ends where the next line or arc
				/// begins. A "-" direction in the boundary text sets CounterClockwise.
				/// </summary>
				public class BoundaryArc : TFRInfo.BoundarySegment
				{
					public bool CounterClockwise;
					public Coordinate CenterPoint;
					public Coordinate StartPoint;

					public BoundaryArc(Coordinate centerPoint, Coordinate startPoint, bool ccw)
					{
						CounterClockwise = ccw;
						CenterPoint = centerPoint;
						StartPoint = startPoint;
					}
				}


				#endregion

				/// <summary>
				/// Outline result: the vertices, their bounding rectangle, its center, and the
				/// largest distance from that center to a vertex.
				/// </summary>
				public class TFRShape
				{
					public Coordinate[] Points;
					public GeoRectangle MBR;

					public Coordinate Center;
					public Distance maxRadialFromCenter;
				}
			}

			/// <summary>
			/// Vertex list used to join and cut boundary polygons. Combine and Subtract insert
			/// shared crossing vertices into both operands and walk around them, switching between
			/// the polygons. Afterwards they strip the shared vertices from the operands and clear
			/// the flag on the result.
			/// </summary>
			public class TFRPolygon
			{
				public ArrayList Vertices;
				public bool Exclude;

				/// <summary>
				///     Add two polygons together
				///     If the exclude polygon is sometimes used, then the region is
				///     the intersection of the polygons
				///     Returns nothing if the polygons overlap at more than one point
				///     otherwise return a combined polygon
				/// </summary>
				public TFRPolygon Combine(TFRPolygon poly2)
				{
					TFRPolygon tempPolygon = new TFRPolygon();
					tempPolygon.Vertices = new ArrayList();
					tempPolygon.Exclude = false;

					// An empty polygon takes over poly2's vertex list itself, rather than a copy
					// of it.
					if (Vertices == null || Vertices.Count == 0)
					{
						tempPolygon.Vertices = poly2.Vertices;
					}
					else
					{
						// When no edges cross, the result is whichever polygon contains the other,
						// or null when neither does.
						tempPolygon = CombineAtIntersections(poly2);
						if (tempPolygon == null)
						{
							tempPolygon = PickEncapsulatingPolygon(this, poly2);
						}
					}

					// Cleanup must run before the flags are cleared below. It finds the crossing
					// vertices inserted into both operands by their IsShared flag and removes
					// them, so the operands get back their original vertices.
					Cleanup(this);
					Cleanup(poly2);

					// the shared flags were critical to making subtraction work
					// however, if the vertices are unshared they are more usable elsewhere in the program
					// for drawing, etc
					if (tempPolygon != null)
					{
						foreach (Vertex v in tempPolygon.Vertices)
						{
							v.IsShared = false;
						}
					}

					return (tempPolygon);
				}

				/// <summary>
				/// Tests only the first vertex of each polygon. If poly1's first vertex lies inside
				/// poly2, poly2 is returned as the outer one, and the same holds the other way
				/// round; otherwise the result is null.
				/// </summary>
				public TFRPolygon PickEncapsulatingPolygon(TFRPolygon poly1, TFRPolygon poly2)
				{
					if (IsInside(poly2, (Vertex)poly1.Vertices[0]))
					{
						return (poly2);
					}
					else if (IsInside(poly1, (Vertex)poly2.Vertices[0]))
					{
						return (poly1);
					}

					return (null);
				}

				/// <summary>
				/// Removes every vertex flagged IsShared, in place.
				/// </summary>
				public void Cleanup(TFRPolygon poly)
				{
					int i = 0;

					i = 0;
					while (i != poly.Vertices.Count)
					{
						if (((Vertex)poly.Vertices[i]).IsShared)
						{
							poly.Vertices.RemoveAt(i);
						}
						else
						{
							i++;
						}
					}
				}

				/// <summary>
				/// Traces the union outline. After CreateIntersections links both polygons through
				/// shared vertices, it starts at a vertex of this polygon that lies outside poly2.
				/// It then follows NextVertex, switching polygon at each shared vertex, until it
				/// returns to the start. Returns null when the polygons do not cross.
				/// </summary>
				private TFRPolygon CombineAtIntersections(TFRPolygon poly2)
				{
					TFRPolygon newPolygon = new TFRPolygon();
					TFRPolygon.Vertex currentVertex = null;
					bool pickingSecondPolygon = false;

					newPolygon.Vertices = new ArrayList();

					if (CreateIntersections(poly2))
					{
						currentVertex = FindExternalPoint(poly2);
						newPolygon.Vertices.Add(currentVertex);

						while (true)
						{
							if (pickingSecondPolygon)
							{
								currentVertex = NextVertex(poly2, (TFRPolygon.Vertex)newPolygon.Vertices[newPolygon.Vertices.Count - 1]);
							}
							else
							{
								currentVertex = NextVertex(this, (TFRPolygon.Vertex)newPolygon.Vertices[newPolygon.Vertices.Count - 1]);
							}

							if (currentVertex == newPolygon.Vertices[0])
							{
								break;
							}
							else
							{
								newPolygon.Vertices.Add(currentVertex);
							}

							// when we hit an intersection, toggle the source polygon to follow
							if (currentVertex.IsShared)
							{
								pickingSecondPolygon = !pickingSecondPolygon;
							}
						}
						return (newPolygon);
					}
					else
					{
						// no intersections
						return (null);
					}
				}

				/// <summary>
				/// Same walk as CombineAtIntersections, except that on poly2 it steps backwards
				/// with PreviousVertex. The trace therefore runs along the part of poly2's edge
				/// inside this polygon, and the result is this polygon minus poly2.
				/// </summary>
				private TFRPolygon SubtractAtIntersections(TFRPolygon poly2)
				{
					TFRPolygon newPolygon = new TFRPolygon();
					TFRPolygon.Vertex currentVertex = null;
					bool pickingSecondPolygon = false;

					newPolygon.Vertices = new ArrayList();

					if (CreateIntersections(poly2))
					{
						currentVertex = FindExternalPoint(poly2);
						newPolygon.Vertices.Add(currentVertex);

						while (true)
						{
							TFRPolygon.Vertex lastVertex = (TFRPolygon.Vertex)newPolygon.Vertices[newPolygon.Vertices.Count - 1];
							if (pickingSecondPolygon)
							{
								currentVertex = PreviousVertex(poly2, lastVertex);
							}
							else
							{
								currentVertex = NextVertex(this, lastVertex);
							}

							if (currentVertex == newPolygon.Vertices[0])
							{
								break;
							}
							else
							{
								newPolygon.Vertices.Add(currentVertex);
							}

							// when we hit an intersection, toggle the source polygon to follow
							if (currentVertex.IsShared)
							{
								pickingSecondPolygon = !pickingSecondPolygon;
							}
						}
						return (newPolygon);
					}
					else
					{
						// no intersections
						return (null);
					}
				}

				/// <summary>
				/// Finds startV by reference and returns the vertex before it, wrapping to the last
				/// one. startV must be in the list, or the search runs past the end and throws.
				/// </summary>
				private TFRPolygon.Vertex PreviousVertex(TFRPolygon poly, TFRPolygon.Vertex startV)
				{
					int currentIndex = 0;

					while (poly.Vertices[currentIndex] != startV)
					{
						currentIndex++;
					}

					currentIndex--;

					return ((currentIndex > -1) ? (TFRPolygon.Vertex)poly.Vertices[currentIndex] : (TFRPolygon.Vertex)poly.Vertices[poly.Vertices.Count - 1]);
				}

				/// <summary>
				/// Same lookup, but returns the vertex after startV, wrapping to the first one.
				/// </summary>
				private TFRPolygon.Vertex NextVertex(TFRPolygon poly, TFRPolygon.Vertex startV)
				{
					int currentIndex = 0;

					while (poly.Vertices[currentIndex] != startV)
					{
						currentIndex++;
					}

					currentIndex++;

					return ((currentIndex < poly.Vertices.Count) ? (TFRPolygon.Vertex)poly.Vertices[currentIndex] : (TFRPolygon.Vertex)poly.Vertices[0]);
				}

				/// <summary>
				/// Returns the first vertex of this polygon that is not inside poly2, or null if
				/// every vertex is inside.
				/// </summary>
				private TFRPolygon.Vertex FindExternalPoint(TFRPolygon poly2)
				{
					TFRPolygon.Vertex currV = null;

					foreach (TFRPolygon.Vertex vertex in Vertices)
					{
						currV = vertex;
						if (IsInside(poly2, currV) == false)
						{
							return currV;
						}
					}

					return (null);
				}

				/// <summary>
				/// Ray-casting test: it counts how many of poly's edges cross the segment from v to
				/// a fixed distant point, and an odd count means inside. FindIntersection ignores
				/// touching endpoints and parallel edges, so a ray that runs exactly through a
				/// vertex adds no crossing there.
				/// </summary>
				private bool IsInside(TFRPolygon poly, TFRPolygon.Vertex v)
				{
					int intersections = 0;

					// note that we could find the max/min x and y for poly and uise that to set up mySegment
					// in addition to simply being more conceptual ...
					TFRPolygon.Vertex mySegmentStart = new TFRPolygon.Vertex(Coordinate.FromDegrees(420, 420, true), false);
					TFRPolygon.Vertex mySegmentEnd = v;
					TFRPolygon.Vertex polySegmentStart = null;
					TFRPolygon.Vertex polySegmentEnd = null;
					int i = 0;

					i = 0;
					for (; i != poly.Vertices.Count; i++)
					{
						polySegmentStart = (TFRPolygon.Vertex)poly.Vertices[i];
						if (i < poly.Vertices.Count - 1)
						{
							polySegmentEnd = (TFRPolygon.Vertex)poly.Vertices[i + 1];
						}
						else
						{
							polySegmentEnd = (TFRPolygon.Vertex)poly.Vertices[0];
						}

						if (FindIntersection(mySegmentEnd, mySegmentStart, polySegmentStart, polySegmentEnd) != null)
						{
							intersections++;
						}
					}

					if ((intersections & 1) == 1)
					{
						return (true);
					}
					else
					{
						return (false);
					}
				}

				/// <summary>
				/// Returns this polygon with poly2 cut out. If this polygon has no vertices, the
				/// result takes poly2's list. If the edges never cross, this polygon is returned
				/// unchanged, so an excluded polygon lying wholly inside or wholly outside leaves
				/// the outline as it was.
				/// </summary>
				public TFRPolygon Subtract(TFRPolygon poly2)
				{
					TFRPolygon tempPolygon = new TFRPolygon();
					tempPolygon.Exclude = false;

					if (Vertices == null || Vertices.Count == 0)
					{
						tempPolygon.Vertices = poly2.Vertices;
					}
					else
					{
						tempPolygon = SubtractAtIntersections(poly2);
						if (tempPolygon == null)
						{
							// subtracted polygon does not intersect with this one
							tempPolygon = this;
						}
					}

					Cleanup(this);
					Cleanup(poly2);

					// the shared flags were critical to making subtraction work
					// however, if the vertices are unshared they are more usable elsewhere in the program
					// for drawing, etc
					if (tempPolygon != null)
					{
						foreach (Vertex v in tempPolygon.Vertices)
						{
							v.IsShared = false;
						}
					}

					return (tempPolygon);
				}

				/// <summary>
				/// Splits the edges of both polygons at every crossing. For each edge of this
				/// polygon whose endpoints are not already shared, each crossing with a poly2 edge
				/// becomes one shared Vertex, inserted into poly2 after that edge's start, with j
				/// skipping past it. Through the SortedList, an edge's crossings are ordered by
				/// distance from its start and inserted into this polygon in that order, with i
				/// moved past them. Returns whether any crossing was found.
				/// </summary>
				private bool CreateIntersections(TFRPolygon poly2)
				{
					TFRPolygon.Vertex segment1Start = null;
					TFRPolygon.Vertex segment1End = null;
					TFRPolygon.Vertex segment2Start = null;
					TFRPolygon.Vertex segment2End = null;
					TFRPolygon.Vertex interVertex = null;
					double distanceToInter = 0;
					SortedList inters = new SortedList();

					int i = 0;
					int j = 0;
					bool flgHaveIntersections = false;

					i = 0;
					for (; i != Vertices.Count; i++)
					{
						segment1Start = (TFRPolygon.Vertex)Vertices[i];
						if (i < Vertices.Count - 1)
						{
							segment1End = (TFRPolygon.Vertex)Vertices[i + 1];
						}
						else
						{
							segment1End = (TFRPolygon.Vertex)Vertices[0];
						}

						inters.Clear();

						// can't break a pre-existing intersection vertex away from the line that it lays on ...
						if (!(segment1Start.IsShared || segment1End.IsShared))
						{
							j = 0;
							for (; j != poly2.Vertices.Count; j++)
							{
								segment2Start = (TFRPolygon.Vertex)poly2.Vertices[j];
								if (j < poly2.Vertices.Count - 1)
								{
									segment2End = (TFRPolygon.Vertex)poly2.Vertices[j + 1];
								}
								else
								{
									segment2End = (TFRPolygon.Vertex)poly2.Vertices[0];
								}

								interVertex = FindIntersection(segment1Start, segment1End, segment2Start, segment2End);

								if (interVertex != null)
								{
									flgHaveIntersections = true;

									interVertex.IsShared = true;
									// Set the vertex to have two parents
									poly2.Vertices.Insert(j + 1, interVertex);
									j++;
									distanceToInter = CalcDistance(segment1Start, interVertex);
									inters.Add(distanceToInter, interVertex);
								}
							}

							if (inters.Count > 0)
							{
								foreach (TFRPolygon.Vertex v in inters.Values)
								{
									interVertex = v;

									i++;
									Vertices.Insert(i, interVertex);
								}
							}
						}
					}
					return flgHaveIntersections;
				}

				/// <summary>
				/// Flat distance in radians between two vertices, used only to order crossings
				/// along one edge.
				/// </summary>
				private double CalcDistance(TFRPolygon.Vertex v1, TFRPolygon.Vertex v2)
				{
					Coordinate1 dx = v1.GPoint.Longitude - v2.GPoint.Longitude;
					Coordinate1 dy = v1.GPoint.Latitude - v2.GPoint.Latitude;

					return Math.Sqrt(Math.Pow(dx.Radians, 2) + Math.Pow(dy.Radians, 2));
				}

				/// <summary>
				/// Intersects segments v1-v2 and vp1-vp2 as straight lines in radians, with
				/// longitude as x. ua and ub are the positions along each segment; only crossings
				/// strictly inside both count, so shared endpoints and parallel segments (denom 0)
				/// give null. For (0,0)-(2,2) against (0,2)-(2,0), denom is -8, ua and ub are 0.5,
				/// and the result is a new shared vertex at (1,1).
				/// </summary>
				private TFRPolygon.Vertex FindIntersection(TFRPolygon.Vertex v1, TFRPolygon.Vertex v2, TFRPolygon.Vertex vp1, TFRPolygon.Vertex vp2)
				{
					double x1 = 0;
					double y1 = 0;
					double x2 = 0;
					double y2 = 0;
					double x3 = 0;
					double y3 = 0;
					double x4 = 0;
					double y4 = 0;

					double denom = 0;
					double ua = 0;
					double ub = 0;

					double xInter = 0;

					x1 = v1.GPoint.Longitude.Radians;
					y1 = v1.GPoint.Latitude.Radians;
					x2 = v2.GPoint.Longitude.Radians;
					y2 = v2.GPoint.Latitude.Radians;
					x3 = vp1.GPoint.Longitude.Radians;
					y3 = vp1.GPoint.Latitude.Radians;
					x4 = vp2.GPoint.Longitude.Radians;
					y4 = vp2.GPoint.Latitude.Radians;

					denom = (y4 - y3) * (x2 - x1) - (x4 - x3) * (y2 - y1);

					if (denom != 0)
					{
						ua = ((x4 - x3) * (y1 - y3) - (y4 - y3) * (x1 - x3)) / denom;
						ub = ((x2 - x1) * (y1 - y3) - (y2 - y1) * (x1 - x3)) / denom;

						if (ua > 0 & ua < 1 & (ub > 0 & ub < 1))
						{
							xInter = x1 + ua * (x2 - x1);

							return (new TFRPolygon.Vertex(Coordinate.FromRadians(y1 + ua * (y2 - y1), xInter), true));
						}
						else
						{
							return (null);
						}
					}
					else
					{
						return (null);
					}
				}

				#region Inner Classes
				#region Vertex

				/// <summary>
				/// A coordinate plus IsShared, which is set on crossing vertices that sit in both
				/// polygons while Combine or Subtract runs.
				/// </summary>
				public class Vertex
				{
					public Coordinate GPoint;
					public bool IsShared;

					public Vertex(Coordinate point, bool isShared)
					{
						GPoint = point;
						IsShared = isShared;
					}
				}

				#endregion

				#endregion
			}

			public class TFRInfo2
			{
				public DateTime DateIssuedUTC;
				public DateTime DateEffectiveUTC;
				public DateTime DateExpiresUTC;

				public string Name;

				public string Purpose;
				public string Contact;
				public List<TfrArea> TfrAreas;

				static public TFRInfo2 LoadFromXmlFile(string filename)
				{
					return null;
				}
			}

			public class TfrArea
			{
				public Coordinate[] Points;
				public int MinAlt;
				public string MinAltType;
				public int MaxAlt;
				public string MaxAltType;
				public string AreaName;
			}

			/// <summary>
			/// Single shared store of live TFR updates, keyed by ID. UpdatesList holds the latest
			/// version of each updated TFR, and the new-updates list holds those whose ID is not in
			/// the TFR layer's map data. OnTFRDataUpdated marks the store stale, and the next
			/// ProcessUpdate clears everything and rereads the map IDs before recording its update.
			/// </summary>
			public class UpdatesDatabase : lorriRo.Data.ISpatialDatabase<GeoShape>, IDisposable
			{
				public static UpdatesDatabase Instance = new UpdatesDatabase();

				/// <summary>
				/// Maps a TFR ID to its index in UpdatesList, so an update with a repeated ID
				/// replaces its entry in place.
				/// </summary>
				private Dictionary<int, int> _updatesTable = new Dictionary<int, int>();
				public List<GeoShape> UpdatesList = new List<GeoShape>();

				/// <summary>
				/// IDs of the TFRs that were in the map's TFR layer when the store was last reset.
				/// </summary>
				private Dictionary<int, int> _mapDataIds = new Dictionary<int, int>();
				private Dictionary<int, int> _newUpdatesTable = new Dictionary<int, int>();
				private List<Airspace.TFR> _newUpdatesList = new List<TFR>();
				/// <summary>
				/// Starts true, so the first ProcessUpdate reads the map IDs.
				/// </summary>
				private bool _areUpdatesOutdated = true;

				public int DataSourceVersion
				{
					get { return 1; }
				}

				public void NotifySearchAreaActive( GeoRectangle area )
				{
				}

				public bool IsCorrupt
				{
					get { return false; }
				}

				public bool IsEnabled
				{
					get { return true; }
				}

				public void OnTFRDataUpdated()
				{
					_areUpdatesOutdated = true;
				}

				/// <summary>
				/// Find in update list (if exists)
				/// </summary>
				public void ProcessUpdate(Airspace.TFR tfr)
				{
					// A stale store is reset before the update is recorded, which drops all
					// updates received earlier.
					if (_areUpdatesOutdated)
					{
						_ResetUpdates();
						_areUpdatesOutdated = false;
					}

					int index;
					if (!_updatesTable.TryGetValue(tfr.ID, out index))
					{
						// add
						index = UpdatesList.Count;
						_updatesTable.Add(tfr.ID, index);
						UpdatesList.Add(tfr);
					}
					else
					{
						// update
						UpdatesList[index] = tfr;
					}

					// Updates for IDs that the map data lacks are also tracked separately, again
					// one entry per ID.
					if (!_mapDataIds.ContainsKey(tfr.ID))
					{
						// if it is not in the main map
						if (!_newUpdatesTable.TryGetValue(tfr.ID, out index))
						{
							// add
							index = _newUpdatesList.Count;
							_newUpdatesTable.Add(tfr.ID, index);
							_newUpdatesList.Add(tfr);
						}
						else
						{
							// update
							_newUpdatesList[index] = tfr;
						}
					}
				}

				/// <summary>
				/// Reads every shape in the TFR layer's tree and records its ID. Each shape is
				/// expected to be a TFR with a distinct ID, since Dictionary.Add throws on a
				/// repeated key. The search result list is cleared afterwards.
				/// </summary>
				private void _ResetUpdates()
				{
					List<GeoShape> tfrData = null;
					CurrentState.AviationMap.TFRLayer.HiRezData.TreeData.Search( GeoRectangle.FullBoundingArea, ref tfrData );

					_mapDataIds.Clear();
					UpdatesList.Clear();
					_updatesTable.Clear();
					_newUpdatesList.Clear();
					_newUpdatesTable.Clear();

					foreach (GeoShape shape in tfrData)
					{
						var tfr = shape as Airspace.TFR;
						_mapDataIds.Add(tfr.ID, tfr.ID);
					}

					tfrData.Clear();
				}

				/// <summary>
				/// Replace updated TFRs in tfr list (remove deleted)
				/// </summary>
				private void MergeUpdatesWithSTR(GeoRectangle area, List<Airspace.TFR> tfrList)
				{
					// Walks backwards so RemoveAt keeps the indexes not yet visited valid. A base
					// TFR that has an update is replaced by it, or removed when _IsFilterd rejects
					// the update.
					for (int i = tfrList.Count - 1; i >= 0;  i--)
					{
						var baseDataTfr = tfrList[i];
						int updatesIndex;
						if (_updatesTable.TryGetValue(baseDataTfr.ID, out updatesIndex))
						{
							var updatedTfr = UpdatesList[updatesIndex] as Airspace.TFR;
							if (!_IsFilterd(updatedTfr))
							{
								// update
								tfrList[i] = updatedTfr;
							}
							else
							{
								// remove
								tfrList.RemoveAt(i);
							}
						}
					}

					// add `new` stuff
					foreach (var updatedTfr in _newUpdatesList)
					{
						// New TFRs are added only when their box intersects the searched area.
						if (updatedTfr.Box.Intersects(area) && !_IsFilterd(updatedTfr))
						{
							tfrList.Add(updatedTfr);
						}
					}
				}

				private bool _IsFilterd(Airspace.TFR tfr)
				{
					return false;
				}

				#region ISpatialDatabase

				bool Data.ISpatialDatabase<GeoShape>.IsActive
				{
					get { return true; }
					set { }
				}

				System.Action<List<GeoShape>> Data.ISpatialDatabase<GeoShape>.Filter
				{
					get { return null; }
					set { }
				}

				/// <summary>
				/// Each Search overload ignores its query and hands back UpdatesList itself rather
				/// than a copy, so the caller always gets every stored update.
				/// </summary>
				void Data.ISpatialDatabase<GeoShape>.Search( MathUtil.DistanceFromLineCalculator dfl, ref List<GeoShape> bpItemsFound )
				{
					bpItemsFound = UpdatesList;
				}
				void Data.ISpatialDatabase<GeoShape>.Search( Coordinate point, ref List<GeoShape> itemsFound )
				{
					itemsFound = UpdatesList;
				}
				void Data.ISpatialDatabase<GeoShape>.Search( Coordinate point, Coordinate searchDistance, ref List<GeoShape> itemsFound )
				{
					itemsFound = UpdatesList;
				}
				void Data.ISpatialDatabase<GeoShape>.Search( GeoRectangle searchArea, ref List<GeoShape> items )
				{
					items = UpdatesList;
				}
				void IDisposable.Dispose() { }
				#endregion
			}
			#endregion
		}

	#endregion

		#region GeoShape.IAirspace

		/// <summary>
		/// Bit flags for how an altitude is given. SpecifiedInFeet combines the MSL and AGL bits,
		/// so the serialization test against it is true for either one; Surface and _Unknown_ carry
		/// no feet value.
		/// </summary>
		[Flags]
		public enum AltitudeType : byte
		{
			None = 0x00,
			SpecifiedInFeetMSL = 0x01,
			SpecifiedInFeetAGL = 0x02,
			SpecifiedInFeet = SpecifiedInFeetMSL | SpecifiedInFeetAGL,
			Surface = 0x04,
			_Unknown_ = 0x08,
		}

		#endregion
	}
}
