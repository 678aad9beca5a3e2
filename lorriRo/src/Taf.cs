/*
 * Models a TAF forecast change period, turns its wind, visibility, weather and cloud data into
 * display text, and writes or reads it as a fixed binary layout. Cloud is a small struct for one
 * sky layer. Parser builds a Taf from raw text: Parse resets per-report state, ParseInternal calls
 * the token handlers (ParseAirport, ParseEffective, ParseWind, ParseVisibility, ParseWeather and
 * others), which fill the current Change, and afterwards SetFlightRules assigns a flight-rules
 * category to each change. Day-of-month tokens are resolved against today's UTC date through
 * GuessYearMonth and SafeDateTime.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace lorriRo {
	public partial class Weather {
		public partial class Taf : IHasByteSize, IHasBoundingRegion, Data.IDataFileItem<Taf.Stub, Taf> {
			public partial class Change : IHasByteSize {
				// Compressible values
				byte _windGusts = 255;
				byte _windSpeed = 255;
				byte _windDir2 = 255;
				short _altimeter = short.MinValue;
				byte _probability = 255;
				Temperature Temp1 = Temperature.Null;
				Temperature Temp2 = Temperature.Null;
				Cloud Cloud1 = Cloud.Null;
				Cloud Cloud2 = Cloud.Null;
				Cloud Cloud3 = Cloud.Null;
				Cloud Cloud4 = Cloud.Null;

				public Change() {
					// Every new instance bumps the shared ChangeCount counter, including instances
					// created during Deserialize and Parse.
					ChangeCount++;
				}

				/// <summary>
				/// Adds a newline only when something has already been written, so the sections are
				/// separated and the text never starts with a blank line.
				/// </summary>
				void _AppendLine(StringBuilder sb) {
					if (sb.Length > 0) {
						sb.AppendLine();
					}
				}

				/// <summary>
				/// Builds up to four lines: header, wind/visibility, weather and clouds. Each line
				/// is added only when its text is non-empty.
				/// </summary>
				public string ToNiceString(int initialLocalDay, bool includeHeader, bool includeFR) {
					string sky = "";
					var sb = new StringBuilder();
					if (includeHeader) {
						sb.Append(HeaderDescription(initialLocalDay, includeFR));
					}

					var winds = WindsDescription(false);
					var viz = VisibilityDescription();
					if (winds != "" && viz != "") {
						_AppendLine(sb);
						sb.Append("Wind: ");
						sb.Append(winds);
						sb.Append(", ");
						sb.Append("Vis: ");
						sb.Append(viz);
					} else if (winds != "") {
						_AppendLine(sb);
						sb.Append("Wind: " + winds);
					} else if (viz != "") {
						_AppendLine(sb);
						sb.Append("Vis: " + viz);
					}

					// The weather text is read before CloudsDescription runs, but the
					// no-significant-weather check comes after it. A cloud layer that sets
					// HasNoSignificantWeather can still swap the empty weather text for "No
					// Significant Weather".
					var wx = WeatherDescription(false);
					sky = CloudsDescription();

					if (wx == "" && HasNoSignificantWeather) {
						wx = "No Significant Weather";
					}
					if (wx != "") {
						_AppendLine(sb);
						sb.Append("Wx: " + wx);
					}

					if (sky != "") {
						_AppendLine(sb);
						sb.Append("Clds: " + sky);
					}

					return sb.ToString();
				}

				/// <summary>
				/// A time on the hour prints as "3 PM", otherwise as "3:30 PM". When the local day
				/// differs from initialLocalDay a "M/d, " date prefix is added, as in "6/2, 3 PM".
				/// </summary>
				string _FormatDateTime(DateTime localTime, int initialLocalDay) {
					var fmt = localTime.Minute == 0 ? "h tt" : "h:mm tt";
					if (localTime.Day != initialLocalDay) {
						var fmt2 = "M/d, " + fmt;
						return localTime.ToString(fmt2, CurrentState.DateTimeFormatter);
					} else {
						return localTime.ToString(fmt, CurrentState.DateTimeFormatter);
					}
				}

				/// <summary>
				/// The start time is formatted against day -1, which never matches a real day, so
				/// it always carries a date. The end time gets a date only when it falls on a
				/// different local day than the start.
				/// </summary>
				public string GetTimeWindow() {
					var validStart = ValidStart_UTC.HasValue ? ValidStart_UTC.ToDateTime().ToLocalTime() : DateTime.MinValue;
					var validEnd = ValidEnd_UTC.HasValue ? ValidEnd_UTC.ToDateTime().ToLocalTime() : DateTime.MinValue;
					return (Constants.IsNarrow ? "" : "  Valid: ") + _FormatDateTime(validStart, -1) + " to " + _FormatDateTime(validEnd, validStart.Day) + " " + Time.TimeZoneName(validStart);
				}

				/// <summary>
				/// The prefix shows the flight-rules category in brackets, or "[???]" when FR is
				/// zero. The label and the times used depend on Kind.
				/// </summary>
				public string HeaderDescription(int initialDay, bool includeFR) {
					var sb = new StringBuilder();
					var frStr = "";
					if (includeFR) {
						frStr = (int)FR == 0 ? "[???] " : "[" + FR.ToString() + "] ";
					}
					var validStart = ValidStart_UTC.HasValue ? ValidStart_UTC.ToDateTime().ToLocalTime() : DateTime.MinValue;
					var validEnd = ValidEnd_UTC.HasValue ? ValidEnd_UTC.ToDateTime().ToLocalTime() : DateTime.MinValue;
					var fromDt = FromDateTime_UTC.HasValue ? FromDateTime_UTC.ToDateTime().ToLocalTime() : DateTime.MinValue;

					if (this.Kind == ChangeKind.Becoming) {
						sb.Append(frStr + (Constants.IsNarrow ? "Bcmg " : "Becoming "));
						if (this.ValidStart_UTC.HasValue) {
							sb.Append(_FormatDateTime(validStart, initialDay));
							if (this.ValidEnd_UTC.HasValue) {
								sb.Append(" - ");
								sb.Append(_FormatDateTime(validEnd, validStart.Day));
							}
						}
					} else if (this.Kind == ChangeKind.Initial) {
						// For the initial period both bounds must be present, yet only the start
						// time is printed.
						if (this.ValidStart_UTC.HasValue && this.ValidEnd_UTC.HasValue) {
							sb.Append(frStr + "Initial ");
							sb.Append(_FormatDateTime(validStart, initialDay));
						}
					} else if (this.Kind == ChangeKind.FromGroup) {
						if (this.FromDateTime_UTC.HasValue) {
							sb.Append(frStr + "From ");
							sb.Append(_FormatDateTime(fromDt, initialDay));
						}
					} else if (this.Kind == ChangeKind.Temporary) {
						sb.Append(frStr + (Constants.IsNarrow ? "Tempo " : "Tempo "));
						if (this.ValidStart_UTC.HasValue && this.ValidEnd_UTC.HasValue) {
							sb.Append(_FormatDateTime(validStart, initialDay));
							sb.Append(" - ");
							sb.Append(_FormatDateTime(validEnd, validStart.Day));
						}
					}

					return sb.ToString();
				}

				/// <summary>
				/// Example: direction 270, speed 15, gusts 25 gives "270°@ 15kt, gusts 25kt". With
				/// shorten set it gives "270°@ 15kt, gst 25". With no speed and no gusts the result
				/// is "unknown".
				/// </summary>
				public string WindsDescription(bool shorten) {
					var sb = new StringBuilder();
					// Speed
					if (this.WindSpeed.HasValue) {
						if (this.IsWindDirectionVariable) {
							if (shorten) {
								sb.Append("Var@ ");
							} else {
								sb.Append("Variable @ ");
							}
						} else if (this.WindDirection.HasValue) {
							sb.Append(this.WindDirection.ToString());
							sb.Append("°@ ");
						}
						sb.Append(this.WindSpeed.Value.ToString());
						sb.Append("kt");
					}

					// Gusts
					if (WindGusts.HasValue) {
						if (shorten) {
							sb.Append(", gst ");
							sb.Append(WindGusts.Value.ToString());
						} else {
							sb.Append(", gusts ");
							sb.Append(WindGusts.Value.ToString());
							sb.Append("kt");
						}
					}

					if (sb.Length == 0) {
						sb.Append("unknown");
					}

					return sb.ToString();
				}

				public string VisibilityDescription() {
					// Visibility
					return this.Visibility.Display;
				}

				/// <summary>
				/// Layers are listed only when the first layer has a positive height. Each layer's
				/// non-empty text is joined with ", ".
				/// </summary>
				public string CloudsDescription() {
					// Clouds
					if (Cloud1.IsValid) {
						var sb = new StringBuilder();
						var layers = this.Clouds;
						foreach (var layer in layers) {
							var str = layer.ToNiceString();
							// A layer flagged as no-significant-weather marks the whole change,
							// which ToNiceString and WeatherDescription then read.
							if (layer.HasNoSignificantWeather) {
								HasNoSignificantWeather = true;
							}
							if (!string.IsNullOrEmpty(str)) {
								if (sb.Length > 0) {
									sb.Append(", ");
								}
								sb.Append(str);
							}
						}
						return sb.ToString();
					}
					return "";
				}

				/// <summary>
				/// Fills the two static lookup tables on first use. Descriptor names come before
				/// the condition names in the output, and each TafWeather flag maps to one display
				/// word.
				/// </summary>
				void _InitializeWeatherDescriptions() {
					s_Descriptors = new Dictionary<Weather.Taf.TafWeather, string>();
					s_Descriptors.Add(TafWeather.Shallow, "Shallow");
					s_Descriptors.Add(TafWeather.Patches, "Patches of");
					s_Descriptors.Add(TafWeather.Partial, "Partial");
					s_Descriptors.Add(TafWeather.LowDrifting, "Low Drifting");
					s_Descriptors.Add(TafWeather.Blowing, "Blowing");
					s_Descriptors.Add(TafWeather.Freezing, "Freezing");

					s_Conditions = new Dictionary<TafWeather, string>();
					s_Conditions.Add(TafWeather.Drizzle, "Drizzle");
					s_Conditions.Add(TafWeather.Rain, "Rain");
					s_Conditions.Add(TafWeather.Snow, "Snow");
					s_Conditions.Add(TafWeather.SnowGrains, "Snow Grains");
					s_Conditions.Add(TafWeather.IceCrystals, "Ice Crystals");
					s_Conditions.Add(TafWeather.IcePellets, "Ice Pellets");
					s_Conditions.Add(TafWeather.Hail, "Hail");
					s_Conditions.Add(TafWeather.SmallHail, "Small Hail");
					s_Conditions.Add(TafWeather.Mist, "Mist");
					s_Conditions.Add(TafWeather.Fog, "Fog");
					s_Conditions.Add(TafWeather.Smoke, "Smoke");
					s_Conditions.Add(TafWeather.Dust, "Dust");
					s_Conditions.Add(TafWeather.Sand, "Sand");
					s_Conditions.Add(TafWeather.Haze, "Haze");
					s_Conditions.Add(TafWeather.Spray, "Spray");
					s_Conditions.Add(TafWeather.SandSwhirls, "Sand Swirls");
					s_Conditions.Add(TafWeather.Squalls, "Squalls");
					s_Conditions.Add(TafWeather.FunnelCloud, "Funnel Clouds");
					s_Conditions.Add(TafWeather.Sandstorm, "Sand Storm");
					s_Conditions.Add(TafWeather.DustStorm, "Dust Storm");
					s_Conditions.Add(TafWeather.Showers, "Showers");
					s_Conditions.Add(TafWeather.Thunderstorm, "Thunderstorm");
				}

				public string WeatherDescription(bool shorten) {
					// Weather
					if (s_Descriptors == null) {
						_InitializeWeatherDescriptions();
					}

					var sb = new StringBuilder();
					if (WeatherPhenomena != null && this.WeatherPhenomenaCount > 0) {
						// Compose chunks of weather list
						foreach (var wt in this.WeatherPhenomena) {
							var val = wt;
							// Intensity is skipped when the Unknown flag is set.
							if ((val & TafWeather.Unknown) != TafWeather.Unknown) {
								// Intensity
								if ((val & TafWeather.Heavy) == TafWeather.Heavy) {
									sb.Append("Hvy ");
								} else if ((val & TafWeather.Light) == TafWeather.Light) {
									sb.Append("Lt ");
								}
							}

							// Descriptor
							foreach (var kvp in s_Descriptors) {
								// A table entry is used only when all of its flag bits are set in
								// the value. One phenomenon can therefore produce several
								// descriptor words.
								if ((kvp.Key & val) == kvp.Key) {
									sb.Append(kvp.Value);
									sb.Append(" ");
								}
							}

							// Weather Phenomena
							int count = 0;
							// All matching condition names are joined with "/". For example,
							// Light, Rain and Showers yield "Lt " followed by the two condition
							// names separated by "/".
							foreach (var kvp in s_Conditions) {
								if ((kvp.Key & val) == kvp.Key) {
									if (count > 0) {
										sb.Append("/");
									}
									sb.Append(kvp.Value);
									count++;
								}
							}
							if (count > 0) {
								sb.Append(" ");
							}

							// Vicinity
							if ((val & TafWeather.InVicinity) == TafWeather.InVicinity) {
								if (shorten) {
									sb.Append("nearby");
								} else {
									sb.Append("in Vicinity ");
								}
							}
						}
					}
					if (sb.Length == 0) {
						if (HasNoSignificantWeather) {
							sb.Append("No Significant Weather");
						}
					}

					return sb.ToString();
				}

				#region I/O
				/// <summary>
				/// The layout is Kind, visibility byte, gusts, speed, direction, the variable-wind
				/// flag, the altimeter, then byte-counted lists of weather flags (UInt32 each),
				/// clouds and temperatures, then probability, three coded dates and FR. Deserialize
				/// must read the fields in exactly this order.
				/// </summary>
				public void Serialize(BinaryWriter writer) {
					writer.Write((byte)this.Kind);
					writer.Write(this._vis20);
					writer.Write(_windGusts);
					writer.Write(_windSpeed);
					writer.Write(_windDir2);
					writer.Write(IsWindDirectionVariable);
					writer.Write(_altimeter);

					// Weather
					writer.Write((byte)this.WeatherPhenomenaCount);
					foreach (var tafWx in this.WeatherPhenomena) {
						writer.Write((UInt32)tafWx);
					}

					// Clouds
					writer.Write((byte)this.CloudCount);
					foreach (var cloud in this.Clouds) {
						cloud.Serialize(writer);
					}

					// Temperature
					writer.Write((byte)this.TemperatureCount);
					foreach (var temp in this.Temperatures) {
						temp.Serialize(writer);
					}

					writer.Write(_probability);

					writer.Write(FromDateTime_UTC.CodedValue);
					writer.Write(ValidStart_UTC.CodedValue);
					writer.Write(ValidEnd_UTC.CodedValue);

					writer.Write((byte)FR);
				}

				/// <summary>
				/// Reads fields in the same order Serialize wrote them. Lists are rebuilt through
				/// the Add methods, so their counts stay consistent with the contents.
				/// </summary>
				public void Deserialize(BinaryReader reader) {
					this.Kind = (ChangeKind)reader.ReadByte();
					this._vis20 = reader.ReadByte();
					this._windGusts = reader.ReadByte();
					this._windSpeed = reader.ReadByte();
					this._windDir2 = reader.ReadByte();
					this.IsWindDirectionVariable = reader.ReadBoolean();
					this._altimeter = reader.ReadInt16();
					var count = reader.ReadByte();
					for (int i = 0; i < count; i++) {
						AddWeatherPhenomena((TafWeather)reader.ReadUInt32());
					}
					count = reader.ReadByte();
					for (int i = 0; i < count; i++) {
						var cloud = new Cloud();
						cloud.Deserialize(reader);
						AddCloud(cloud);
					}
					count = reader.ReadByte();
					for (int i = 0; i < count; i++) {
						var temp = new Temperature();
						temp.Deserialize(reader);
						AddTemperature(temp);
					}
					this._probability = reader.ReadByte();

					FromDateTime_UTC.CodedValue = reader.ReadUInt32();
					ValidStart_UTC.CodedValue = reader.ReadUInt32();
					ValidEnd_UTC.CodedValue = reader.ReadUInt32();
					FR = (FRType)reader.ReadByte();
				}
				#endregion
				/// <summary>
				/// Packs up to eight characters into one 64-bit value, one byte per character, with
				/// the first character in the lowest byte.
				/// </summary>
				public struct ShortStaticString {
					public UInt64 CodedValue;

					/// <summary>
					/// Longer input is cut to eight characters, and each char keeps only its low 8
					/// bits. Example: "AB" gives 0x41 | (0x42 &lt;&lt; 8) = 0x4241.
					/// </summary>
					static public ShortStaticString Create(string val) {
						if (val.Length > 8) {
							val = val.Substring(0, 8);
						}
						ShortStaticString ret = new ShortStaticString();
						UInt64 codedVal = 0;
						int shift = 0;
						foreach (char c in val) {
							UInt64 charVal = (byte)c;
							codedVal |= (charVal << shift);
							shift += 8;
						}
						ret.CodedValue = codedVal;
						return ret;
					}

					public override string ToString() {
						return StringValue();
					}

					public bool IsZeroLength {
						get {
							return this.CodedValue == 0;
						}
					}

					/// <summary>
					/// Reads bytes from the lowest byte upward and stops at the first zero byte or
					/// after eight characters. The characters go into a static buffer shared by all
					/// instances and are then copied into a new string.
					/// </summary>
					public string StringValue() {
						int pos = 0;
						while (pos < 8) {
							char c = (char)((this.CodedValue >> (pos * 8)) & 0xff);
							if (c == '\0') {
								break;
							}
							s_CharBuffer[pos] = c;
							pos++;
						}
						return new string(s_CharBuffer, 0, pos);
					}

					static char[] s_CharBuffer = new char[8];
				}
			}

			public struct Cloud {
				/// <summary>
				/// Null has height 0, and the rest of the code treats height 0 as "no layer".
				/// IsNull and IsValid are exact opposites because the height is unsigned.
				/// </summary>
				public static Cloud Null;
				static Cloud() {
					Null.Amount = TafCloudAmount.NoSignificantWeather;
					Null._height = 0;
				}
				public bool IsNull {
					get {
						return _height == 0;
					}
				}
				public bool IsValid {
					get {
						return _height > 0;
					}
				}
				public TafCloudAmount Amount;
				public int Height {
					get { return _height; }
					// Stored heights are clamped to 1..65535, so a layer set through Height is
					// never null.
					set { _height = (UInt16)MathUtil.Clamp(value, 1, 65535); }
				}
				UInt16 _height;
				public bool HasNoSignificantWeather;
				public readonly static long ByteSize = 4; // We implement serialize & deserialize below

				public override string ToString() {
					if (IsNull) {
						return "<NullCloud>";
					}
					return "Cloud[" + this.Amount.ToString() + " @ " + this.Height.ToString() + "']";
				}

				public string ToNiceString() {
					return DisplayString(false);
				}

				/// <summary>
				/// In abbreviated form the height is rounded to hundreds of feet. For example, 2450
				/// becomes (2450 + 50) / 100 = 25, printed as "025". The full form uses the
				/// altitude's pretty string plus " AGL".
				/// </summary>
				public string DisplayString(bool useAbbrev) {
					var agl = useAbbrev ? "" : " AGL";
					var hundoFeet = (Height + 50) / 100; // convert to 100s of feet, round
					var hgt = useAbbrev ? hundoFeet.ToString("000") : " " + Altitude.FromFeet(Height).ToPrettyString();

					if (this.Amount == TafCloudAmount.SkyClear) {
						if (!useAbbrev) {
							return "None Below 12,000'";
						} else {
							return "None blw 12,000'";
						}
					} else if (Amount == TafCloudAmount.NoSignificantWeather) {
						// Sets the flag on this copy of the struct and produces no text for the
						// layer.
						this.HasNoSignificantWeather = true;
						return "";
					} else if (Amount == TafCloudAmount.VerticalVisibility) {
						return (useAbbrev ? "Obscd" : "Sky obscured ") + hgt + agl;
					} else if (Amount == TafCloudAmount.Broken) {
						return (useAbbrev ? "BKN" : "Broken ") + hgt + agl;
					} else if (Amount == TafCloudAmount.Few) {
						return "FEW" + hgt + agl;
					} else if (Amount == TafCloudAmount.Overcast) {
						return (useAbbrev ? "OVC" : "Overcast ") + hgt + agl;
					} else if (Amount == TafCloudAmount.Scattered) {
						return (useAbbrev ? "SCT" : "Scattered ") + hgt + agl;
					} else {
						return "";  // Unknown
					}
				}

				#region I/O
				/// <summary>
				/// Writes one byte for the amount and two bytes for the height.
				/// </summary>
				public void Serialize(BinaryWriter writer) {
					writer.Write((byte)this.Amount);
					writer.Write(this._height);
				}

				public void Deserialize(BinaryReader reader) {
					this.Amount = (TafCloudAmount)reader.ReadByte();
					this.Height = reader.ReadUInt16();
				}
				#endregion
			}

			public partial class Parser {
				/// <summary>
				/// Per-report working state. Parse resets it at the start of every call, and the
				/// token handlers write into _currentChange.
				/// </summary>
				private int _currentYear;
				private int _currentMonth;
				private int _currentDay;
				private Taf _currentTaf;
				private Change _currentChange;
				private List<Change> _currentTafChanges;
				private int? _probability;

				private const int tafdecoder_start = 1;
				private const int tafdecoder_first_final = 224;
				private const int tafdecoder_error = 0;

				private const int tafdecoder_en_main = 1;

				int _p;
				int _pe;
				int _eof;
				int _cs;
				int _mark;

				string _data;

				/// <summary>
				/// Today's UTC date is the reference for resolving day-only tokens. A report is
				/// returned only if it names an airport, that airport resolves to a valid location,
				/// and Finishup succeeds. In every other case, including any exception, the result
				/// is null.
				/// </summary>
				public Taf Parse(string text) {
					try {
						this._currentYear = Time.UtcNow.Year;
						this._currentMonth = Time.UtcNow.Month;
						this._currentDay = Time.UtcNow.Day;
						this._currentTaf = new Taf();
						this._currentTafChanges = new List<Change>();
						this._currentTaf.RawTaf = text;
						this._currentChange = new Change() { Kind = ChangeKind.Initial };

						ParseInternal(text);

						// The last change in progress is never closed by a following group, so it
						// is appended here.
						this._currentTafChanges.Add(this._currentChange);
						this._currentChange = null;
						if (this._currentTaf.AirportID.EncodedValue != 0) {
							this._currentTaf.Location = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(this._currentTaf.AirportID);
							if (this._currentTaf.Location.IsValid) {
								this._currentTaf.Changes = this._currentTafChanges.ToArray();
								SetFlightRules();
								if (this._currentTaf.Finishup()) {
									return this._currentTaf;
								}
							}
						}
					} catch (Exception e) {
						Log.Warn("Taf.Parser.Parse() - failed: {0}, {1}", text, e);
					}
					return null;
				}

				/// <summary>
				/// Assigns FR to each change. The ceiling is the lowest broken or overcast layer,
				/// and 9999 stands for no ceiling. A change without valid visibility reuses the
				/// last valid visibility seen in an earlier change.
				/// </summary>
				public void SetFlightRules() {
					var lastVisibility = new Visibility();
					if (_currentTaf == null || _currentTaf.Changes == null) {
						return;
					}
					foreach (var tafChange in _currentTaf.Changes) {
						if (tafChange != null) {
							// http://www.aviationweather.gov/adds/pireps/help/how/getstations
							//> 500' or <3000' AGL: ceiling is either 500 to 999 feet above ground level (AGL) or mountain obscuration.
							//> < 500' AGL: Ceiling is less than 500 feet AGL or vertical visibility into a surface-based obscuration is less than 500 feet.
							//= LIFR: Low IFR
							//< 1 mile OR < 500 ft: Visibility is less than 1 mile and/or ceiling is less than 500 feet AGL.
							//= IFR: IFR
							//1-3 mile OR 500-999' : Visibility between 1 and the less than 3 miles and\or ceiling is 500 to less than 1,000 feet AGL.
							//= MVFR : Marginal VFR
							//3-5 miles OR 1000-3000' : Visibility is 3 to less than 5 miles, inclusive and/or ceiling is 1,000 to 3,000 feet AGL.
							//= VFR: VFR
							//>5 miles AND >3000'
							try {
								// Only broken and overcast layers count toward the ceiling. Few
								// and scattered layers leave it at 9999.
								var cloudBase = 9999;
								foreach (var c in tafChange.Clouds) {
									if (c.Amount == TafCloudAmount.Broken || c.Amount == TafCloudAmount.Overcast) {
										cloudBase = Math.Min(cloudBase, c.Height);
									}
								}
								var visibility = tafChange.Visibility.IsValid ? tafChange.Visibility : lastVisibility;

								if (visibility.IsValid) {
									var visSM = visibility.Miles;
									if (cloudBase < 0 || visSM < 0) {
										tafChange.FR = FRType.UNKNOWN;
									} else if ((cloudBase < 500) || (visSM < 1)) {
										tafChange.FR = FRType.LIFR;
									} else if ((cloudBase < 1000) || (visSM < 3)) {
										tafChange.FR = FRType.IFR;
									} else if ((cloudBase < 3000) || (visSM < 5)) {
										tafChange.FR = FRType.MVFR;
									} else if (((cloudBase >= 3000) && (visSM >= 5))) {
										tafChange.FR = FRType.VFR;
									} else {
										tafChange.FR = FRType.UNKNOWN;
									}
								} else {
									tafChange.FR = FRType.UNKNOWN;
								}
							} catch {
								tafChange.FR = FRType.UNKNOWN;
							}
							// Visibility is carried forward only after this change has been
							// classified, so a change never uses its own value as the fallback.
							if (tafChange.Visibility.IsValid) {
								lastVisibility = tafChange.Visibility;
							}
						}
					}
				}

				private void ParseAirport(string token) {
					this._currentTaf.AirportID = token;  // Points to airport
				}

				/// <summary>
				/// Expects "DDHH/DDHH", for example "1512/1618": day 15 hour 12 to day 16 hour 18.
				/// Each day gets its own month and year guess. On bad input a warning is logged and
				/// the dates are left unchanged.
				/// </summary>
				private void ParseEffective(string token) {
					try {
						var fromDay = Int32.Parse(token.Substring(0, 2));
						var fromHour = Int32.Parse(token.Substring(2, 2));
						GuessYearMonth(fromDay, out int fromMonth, out int fromYear);

						var toDay = Int32.Parse(token.Substring(5, 2));
						var toHour = Int32.Parse(token.Substring(7, 2));
						GuessYearMonth(toDay, out int toMonth, out int toYear);

						this._currentChange.ValidStart_UTC = new CoarseDate(SafeDateTime(fromYear, fromMonth, fromDay, fromHour, 0));
						this._currentChange.ValidEnd_UTC = new CoarseDate(SafeDateTime(toYear, toMonth, toDay, toHour, 0));
					} catch (Exception e) {
						Log.Warn("Weather.Taf.ParseEffective() - failed: {0}, {1}", token, e);
					}
				}

				private void GuessYearMonth(int day, out int month, out int year) {
					GuessYearMonth(this._currentYear, this._currentMonth, this._currentDay, day, out month, out year);
				}

				/// <summary>
				/// The gap between today and the token's day picks the month. Example: today is the
				/// 2nd and the token says the 30th, so diff = -28 and the date is taken as last
				/// month. Today the 30th and the token the 1st gives diff = 28, so next month. Year
				/// rollover is handled in both directions.
				/// </summary>
				public static void GuessYearMonth(int currentYear, int currentMonth, int currentDay, int day, out int month, out int year) {
					var diff = currentDay - day;
					year = currentYear;
					if (diff < -20) {
						// Previous month
						month = currentMonth - 1;
						if (currentMonth <= 1) {
							month = 12;
							year = currentYear - 1;
						}
					} else if (diff > 20) {
						// Next month
						month = currentMonth + 1;
						if (month > 12) {
							month = 1;
							year = currentYear + 1;
						}
					} else {
						month = currentMonth;
					}
				}

				/// <summary>
				/// Normalises out-of-range parts instead of throwing. For example, day 30 hour 24
				/// in April becomes day 31 hour 0, and day 31 exceeds April's 30 days, so it
				/// becomes May 1 at 00:00.
				/// </summary>
				private static DateTime SafeDateTime(int year, int month, int day, int hour, int minute) {
					while (hour > 23) {
						hour -= 24;
						day++;
					}
					if (month == 0) {
						month = 12;
						year--;
					}
					bool keepGoing = true;
					// The loop repeats because moving to a new month changes the day count and may
					// push the month past December.
					while (keepGoing) {
						keepGoing = false;
						var daysInMonth = DateTime.DaysInMonth(year, month);
						while (day > daysInMonth) {
							day -= daysInMonth;
							month++;
							keepGoing = true;
						}
						if (month > 12) {
							month -= 12;
							year++;
							keepGoing = true;
						}
					}

					if (minute > CvgMinVis) {
						minute = 0;
					}

					return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
				}

				private void ParseDateTime(string token) {
					this._currentChange.FromDateTime_UTC = Parser.ParseDateTime(token, this._currentYear, this._currentMonth, this._currentDay);
				}

				/// <summary>
				/// Reads "DDHHMM" from the start of the token, for example "151830" is day 15 at
				/// 18:30. On failure it logs a warning and returns a default CoarseDate.
				/// </summary>
				public static CoarseDate ParseDateTime(string token, int currentYear, int currentMonth, int currentDay) {
					try {
						var day = Int32.Parse(token.Substring(0, 2));
						var hour = Int32.Parse(token.Substring(2, 2));
						var minute = Int32.Parse(token.Substring(4, 2));

						GuessYearMonth(currentYear, currentMonth, currentDay, day, out int month, out int year);
						return new CoarseDate(SafeDateTime(year, month, day, hour, minute));
					} catch (Exception e) {
						Log.Warn("Taf.Parser.ParseDateTime() - failed: {0}, {1}", token, e);
						return new CoarseDate();
					}
				}

				/// <summary>
				/// Example: "27015G25KT" gives direction 270. Substring(3, 10 - 5) is "15G25",
				/// which splits into speed 15 and gusts 25. For "VRB05KT" the direction is marked
				/// variable and the speed is "05". The last five characters removed are the
				/// three-character direction plus the trailing "KT".
				/// </summary>
				private void ParseWind(string token) {
					// Gust format (in knots) is either 02 or 02G20 (meaning 20 G gusts)
					if (token.StartsWith("VRB")) {
						_currentChange.IsWindDirectionVariable = true;
					} else {
						_currentChange.WindDirection = Int32.Parse(token.Substring(0, 3));
					}
					var pieces = token.Substring(3, token.Length - 5).Split('G');
					this._currentChange.WindSpeed = Int32.Parse(pieces[0]);
					if (pieces.Length > 1) {
						this._currentChange.WindGusts = Int32.Parse(pieces[1].Substring(0, 2));
					}
				}

				private void ParseIceTurb(string token) {
					if (token.StartsWith("5")) {
					} else if (token.StartsWith("6")) {
					}

					/* from TAF description:
					 * 
					 * 5. First digit indicates probability of occurrence:
					 *  1	 10 percent
					 *  2	 20 percent
					 *  3	 30 percent
					 *  4	 40 percent
					 *  9	 90 percent
					 * 
					 * 6. Second group indicates intensity and type of turbulence and/or icing as follows:
					 *  1	          Moderate turbulence in clear air, occasional
					 *  2	          Moderate turbulence in clear air, frequent
					 *  3	          Moderate turbulence in cloud, occasional
					 *  4	          Moderate turbulence in cloud, frequent
					 *  5	          Severe turbulence in clear air, occasional
					 *  6	          Severe turbulence in clear air, frequent
					 *  7	          Severe turbulence in cloud, occasional
					 *  8	          Severe turbulence in cloud, frequent
					 *  
					 *  9	          Moderate or greater turbulence with low-level wind shear*
					 *  x	          Low-level wind shear*
					 *  0	          None
					 *  
					 */
				}

				private void ParseVisibility(string token) {
					try {
						// "P6SM" and the all-digit "9999" both map to the maximum visibility.
						if (token == "P6SM") {
							this._currentChange.Visibility = Visibility.Max;
							return;
						}

						var isAllDigits = true;
						foreach (var c in token) {
							if (!Char.IsDigit(c)) {
								isAllDigits = false;
								break;
							}
						}
						if (isAllDigits) {
							if (token == "9999") {
								this._currentChange.Visibility = Visibility.Max;
							} else {
								// int Meters -> miles
								this._currentChange.VisibilityMiles = Int32.Parse(token) * 0.00062150403977625851;
							}
							return;
						}

						// Vis units from manual u/xx (4.6) <(0-9|M)Nu>
						/// Format is either 0SM P6SM M1/4SM 1/4SM 1 1/2KTS 1 1/2SM 1 1/2KM 150000dm|mm  M1/4 3/4 15 M15
						double multiplier = 1.0; // SM, no unit
						int suffixLen = 0;
						if (token.EndsWith("KM")) {
							// Convert km to SM
							multiplier = 0.621371;
							suffixLen = 2;
						} else if (token.EndsWith("KTS")) {
							// Convert nm to SM
							multiplier = 1.15078;
							suffixLen = 3;
						} else if (token.EndsWith("SM")) {
							suffixLen = 2;
						}
						// A leading 'P' is removed along with the unit suffix, leaving only the
						// number text.
						var offset = token[0] == 'P' ? 1 : 0;
						var str = token.Substring(offset, token.Length - suffixLen - offset);
						var visibilityInUnits = 0.0;

						// Check for fractions 1/4, 1/2, 3/4
						var slidx = str.IndexOf("/");
						if (slidx > 0) {
							// slash might be second or third character; convert fractional part into decimal
							var numerator = Int32.Parse(str.Substring(slidx - 1, 1));
							var denominator = Int32.Parse(str.Substring(slidx + 1, 1));
							visibilityInUnits = (double)numerator / (double)denominator;

							// remove from string for getting whole number, if any
							str = str.Replace(numerator.ToString() + "/" + denominator.ToString(), "");
						}
						if (!String.IsNullOrEmpty(str)) {
							var inum = 0;
							if (Utilities.TryParse(str, ref inum)) {
								visibilityInUnits += inum;
							}
						}
						this._currentChange.VisibilityMiles = visibilityInUnits * multiplier;

					} catch (Exception e) {
						Log.Warn("Taf.ParseVisibility() - failed: {0}, {1}", token, e.Message);
					}
				}

				/// <summary>
				/// A leading '+' or '-' sets the intensity. The rest is read as consecutive
				/// two-letter codes that are OR-ed into one flag value, and unrecognised pairs are
				/// ignored. Example: "-SHRA" gives Light | Showers | Rain. A trailing odd character
				/// is never read because each step needs two characters.
				/// </summary>
				private void ParseWeather(string token) {
					//Heavy	+ or ++
					//Light	- or nothing(no character)
					//In the vicinity	VC See below.

					//Note: form is one of
					// -+extensionWeather
					// +extensionWeather
					// -extensionWeather
					// VCExtensionWeather
					var wx = TafWeather.None;
					int ich = 0;
					if (token[0] == '+') {
						wx |= TafWeather.Heavy;
						ich = 1;
					} else if (token[0] == '-') {
						wx |= TafWeather.Light;
						ich = 1;
					}
					while (ich < (token.Length - 1)) {
						switch (token.Substring(ich, 2)) {
							//Descriptors
							//The descriptors listed below are layered with the basic conditions listed above and create cumulative phenomena.
							//MI	Shallow	
							//PR	Partial	Only used with fog for when the fog covers less than half the airport
							//BC	Patches
							//DR	Drifting	Used for blowing near ground accumulation of dust, sand, or snow.
							//BL	Blowing	
							//SH	Showers	Can be used to describe precipitation or thunderstorms but not obscurations.
							//TS	Thunderstorm	
							//FZ	Freezing	The prefix of FZ, freezing, is used for liquid conditions (fog, drizzle, rain), supercooled water droplets, that freeze when encountering an object on the ground.	
							case "BC": wx |= TafWeather.Patches; break;
							case "BL": wx |= TafWeather.Blowing; break;
							case "BR": wx |= TafWeather.Mist; break;
							case "DR": wx |= TafWeather.LowDrifting; break;
							case "DS": wx |= TafWeather.DustStorm; break;
							case "DU": wx |= TafWeather.Dust; break;
							case "DZ": wx |= TafWeather.Drizzle; break;
							case "FC": wx |= TafWeather.FunnelCloud; break;
							case "FG": wx |= TafWeather.Fog; break;
							case "FU": wx |= TafWeather.Smoke; break;
							case "FZ": wx |= TafWeather.Freezing; break;
							case "GR": wx |= TafWeather.Hail; break;
							case "GS": wx |= TafWeather.SmallHail; break;
							case "HZ": wx |= TafWeather.Haze; break;
							case "IC": wx |= TafWeather.IceCrystals; break;
							case "MI": wx |= TafWeather.Shallow; break;
							case "PL": wx |= TafWeather.IcePellets; break;
							case "PO": wx |= TafWeather.SandSwhirls; break;
							case "PR": wx |= TafWeather.Partial; break;
							case "PY": wx |= TafWeather.Spray; break;
							case "RA": wx |= TafWeather.Rain; break;
							case "SA": wx |= TafWeather.Sand; break;
							case "SG": wx |= TafWeather.SnowGrains; break;
							case "SH": wx |= TafWeather.Showers; break;
							case "SN": wx |= TafWeather.Snow; break;
							case "SQ": wx |= TafWeather.Squalls; break;
							case "SS": wx |= TafWeather.Sandstorm; break;
							case "TS": wx |= TafWeather.Thunderstorm; break;
							case "UP": wx |= TafWeather.Unknown; break;  //Unknown precipitation (automated observation)
							case "VA": wx |= TafWeather.VolcanicAsh; break;
							//In the Vicinity
							//The VC can also be used to indicate that weather phenomena are present, but not at the airport.
							case "VC": wx |= TafWeather.InVicinity; break;
						}
						ich += 2;
					}
					// The whole token becomes a single combined phenomenon entry on the current
					// change.
					this._currentChange.AddWeatherPhenomena(wx);
				}
			}
		}
	}
}
