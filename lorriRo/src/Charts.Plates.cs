#nullable disable
#if TRACE || VERBOSE || DEBUG
#define LOG
#endif

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SkiaSharp;



using lorriRo.Data;
using lorriRo.Application;
using lorriRo.MapLayers;
using lorriRo.Updating;
using static lorriRo.ArincDB;
using static lorriRo.Utilities;

namespace lorriRo
{
	public partial class Charts
	{
		public partial class FileSet : IComparable, IHistoryItem, IEquivalence
		{
			public static FileSet GetSketch()
			{
				if (s_Sketch == null)
				{
					s_Sketch = new FileSet();
					s_Sketch.NiceName = "Sketch";
					s_Sketch.SetChartType(Charts.Type.Sketch.ToString());

					s_Sketch.ExpirationDate = Time.Now + TimeSpan.FromDays(100);
				}
				return s_Sketch;
			}


			//------------------------------------------------------------------------------------------

			public List<File> Filenames
			{
				get
				{
					return this._Filenames;
				}
				set
				{
					if (this._unresolvedFilenames == null)
					{
						this._unresolvedFilenames = this._Filenames;
					}
					this._Filenames = value;
				}
			}

			public List<File> UnresolvedFilenames
			{
				get
				{
					if (this._unresolvedFilenames == null)
					{
						return this._Filenames;
					}
					return this._unresolvedFilenames;
				}
			}

			//-----------------------------------------------------------------------------------------

			public static FileSet Deserialize(StreamReader reader, string line)
			{
				return FileSet.FromSerializedString(null, line);
			}


			public static FileSet FromSerializedString(FlightPlan fp, string line)
			{
				try
				{
					if (string.IsNullOrEmpty(line))
					{
						return null;
					}

					FileSet fileSet = new FileSet();

					var items = line.Split('|');
					if (items.Length >= 4)
					{
						fileSet.AirportCode = items[1];
						fileSet.NiceName = items[2];
						fileSet.SetChartType(items[3]);

						if (items.Length >= 5)
						{
							var hasGeorefInfo = items[4] == "geo";
							fileSet.HasGeorefInfo = hasGeorefInfo;
							if (items.Length >= 9)
							{
								if (hasGeorefInfo && items[5].Length > 0)
								{
									Coordinate geo1 = Coordinate.FromSerializedString(items[5]);
									Coordinate geo2 = Coordinate.FromSerializedString(items[6]);
									if (geo1.IsValid && geo2.IsValid)
									{
										fileSet.LastRenderedGeoArea = new GeoRectangle(geo1, geo2);

										fileSet.LastRenderedTopLeftCorner = Coordinate.Null;
									}
								}

								var scaleCenter = items[7];
								int pos = scaleCenter.IndexOf(',');
								if (pos > 0)
								{
									fileSet.LastMapScale = int.Parse(scaleCenter.Substring(0, pos));
									fileSet.LastMapCenter = Coordinate.FromSerializedString(scaleCenter.Substring(pos + 1));
								}

								//pid,pathId|customProcSpec

								var s = items[8];
								var s2 = items.Length > 9 ? items[9] : "";
								if (s != "" && s.Contains(","))
								{
									var procPath = s.Split(',');
									if (fp != null)
									{
										fileSet.SetLoadedProcedureID(fp, procPath[0]);
										fileSet.SetLoadedPathID(fp, procPath[1]);
										fileSet.SetCustomProcPath(fp, s2);
									}
								}
							}
							else
							{
								if (hasGeorefInfo && items.Length >= 7)
								{
									Coordinate geo1 = Coordinate.FromSerializedString(items[5]);
									Coordinate geo2 = Coordinate.FromSerializedString(items[6]);
									if (geo1.IsValid && geo2.IsValid)
									{
										fileSet.LastRenderedGeoArea = new GeoRectangle(geo1, geo2);

										fileSet.LastRenderedTopLeftCorner = Coordinate.Null;
									}
								}

								if (items.Length >= 8)
								{
									var scaleCenter = items[7];
									int pos = scaleCenter.IndexOf(',');
									if (pos > 0)
									{
										fileSet.LastMapScale = int.Parse(scaleCenter.Substring(0, pos));
										fileSet.LastMapCenter = Coordinate.FromSerializedString(scaleCenter.Substring(pos + 1));
									}
								}

							}
						}

						return fileSet;
					}
					else
					{
						return null;
					}
				}
				catch (Exception ex)
				{
					Log.Warn("Charts.FileSet.FromSerializedString() - failed: {0}, {1}", line, ex.Message);
					return null;
				}
			}

			public static bool AreEquivalent(FileSet fs1, FileSet fs2)
			{
				if (fs1 == fs2)
				{
					return true;
				}
				if (fs1 == null || fs2 == null)
				{
					return false;
				}
				if (fs1.AirportCode == fs2.AirportCode && fs1.NiceName == fs2.NiceName && fs1.ChartType == fs2.ChartType)
				{
					return true;
				}
				return false;
			}


			//-----------------------------------------------------------------------------------------
			//-----------------------------------------------------------------------------------------
			//=========================================================================================
			//  IComparable Interface
			//=========================================================================================

			public int CompareTo(object obj)
			{
				return this.NiceName.CompareTo(((FileSet)obj).NiceName);
			}



			//=========================================================================================
			//  IEquivalence Interface
			//=========================================================================================

			public bool IsEquivalentTo(IEquivalence otherItem)
			{
				FileSet fs = otherItem as FileSet;
				if (fs == null)
				{
					return false;
				}

				return fs.NiceName == this.NiceName && fs.AirportCode == this.AirportCode;
			}

		}


		public class GeoRefData : IBinSerializable
		{
			public Angle Rotation;
			public Coordinate CenterLocation;
			public List<GeoRefPoint> RefPoints;

			//--------------------------
			// convert a point (0,0 = upper left corner) to a lat/lon coordinate
			public Coordinate CoordinateFromOffset(double offsetX, double offsetY)
			{
				// tile size
				double tileWidth = 742;
				double tileHeight = 1139;


				// points used for conversion
				GeoRefPoint pt1 = GeoRefPoint1;
				GeoRefPoint pt2 = GeoRefPoint2;

				// calculate lat/lon
				double xLon = 0;
				double yLat = 0;

				// normal conversion (no rotation)            

				double yLatCenter = pt2.Location.Latitude.Degrees;


				//
				// x
				//
				double xPxSize = pt2.Xoffset * tileWidth - pt1.Xoffset * tileWidth;

				double xLonSize = pt2.Location.Longitude.Degrees -
													pt1.Location.Longitude.Degrees;
				xLon = xPxSize / xLonSize;

				double cosLat = Math.Cos(pt1.Location.Latitude.Radians);
				double xLonScaled = xLon / cosLat;
				double yScaled = (offsetY * tileHeight - pt1.Yoffset * tileHeight) / xLonScaled;

				//
				// y
				//
				double yPxSize = pt2.Yoffset * tileHeight - pt1.Yoffset * tileHeight;
				double yLatSize = pt2.Location.Latitude.Degrees - pt1.Location.Latitude.Degrees;
				yLat = yPxSize / yLatSize;


				double xPos = offsetX * tileWidth - pt1.Xoffset * tileWidth;

				double thisXLon = xPos / xLon;
				double coordLon = pt1.Location.Longitude.Degrees + thisXLon;




				double yPos = offsetY * tileHeight - pt1.Yoffset * tileHeight;

				double thisYLat = yPos / yLat;
				double coordLat = pt1.Location.Latitude.Degrees + thisYLat;


				return Coordinate.FromDegrees(coordLat, coordLon);
			}


			public GeoRefPoint GeoRefPoint1
			{
				get
				{
					if (RefPoints != null && RefPoints.Count > 0)
					{
						return RefPoints[0];
					}
					return null;
				}
			}

			public GeoRefPoint GeoRefPoint2
			{
				get
				{
					if (RefPoints != null && RefPoints.Count > 1)
					{
						return RefPoints[1];
					}
					return null;
				}
			}


			public int SerializedByteSize
			{
				get
				{
					int size = 28;
					if (RefPoints != null)
					{
						foreach (GeoRefPoint p in RefPoints)
						{
							++size;       //  1 byte that tells us if the point is null or not
							if (p != null)
							{
								size += GeoRefPoint.SerializedByteSize;
							}
						}
					}
					return size;
				}
			}

			public void BinSerialize(BinaryWriter writer)
			{
				writer.Write(this.Rotation.Degrees360D);
				writer.Write(this.CenterLocation.Latitude.Radians);
				writer.Write(this.CenterLocation.Longitude.Radians);

				if (this.RefPoints == null)
				{
					writer.Write(-1);
				}
				else
				{
					writer.Write(this.RefPoints.Count);

					foreach (GeoRefPoint p in this.RefPoints)
					{
						BinSerializer.AddObject(p, writer);
					}
				}
			}

			public string ToString()
			{
				string str = "";

				str += "Rot:" + this.Rotation.Degrees.ToString() + ", ";
				str += "Ctr:" + this.CenterLocation.FullDmsString + ", ";
				int i = 0;
				if (this.RefPoints != null)
				{
					foreach (GeoRefPoint p in this.RefPoints)
					{
						++i;
						str += "Pt" + i.ToString() + ":" + p.Xoffset.ToString() + "/" +
														p.Yoffset.ToString() + p.Location.FullDmsString + ", ";
					}
				}
				return str;
			}

			public void BinDeserialize(BinaryReader reader)
			{
				double degreesRot = reader.ReadDouble();
				this.Rotation = Angle.FromDegrees(degreesRot);

				double centerLat = reader.ReadDouble();
				double centerLon = reader.ReadDouble();
				this.CenterLocation = Coordinate.FromRadians(centerLat, centerLon);

				int count = reader.ReadInt32();
				if (count == -1)
				{
					this.RefPoints = null;
				}
				else
				{
					this.RefPoints = new List<GeoRefPoint>(count);

					for (int i = 0; i < count; ++i)
					{
						if (reader.ReadBoolean())
						{
							GeoRefPoint p = new GeoRefPoint();
							p.BinDeserialize(reader);
							this.RefPoints.Add(p);
						}
						else
						{
							this.RefPoints.Add(null);
						}
					}
				}
			}

		}


		public class GeoRefPoint : IBinSerializable
		{
			public const int SerializedByteSize = 32;

			public Coordinate Location;
			public double Xoffset;
			public double Yoffset;

			public GeoRefPoint()
			{
			}

			public GeoRefPoint(double xOffset, double yOffset, Coordinate location)
			{
				this.Xoffset = xOffset;
				this.Yoffset = yOffset;
				this.Location = location;
			}

			public static bool AreEquivalent(GeoRefPoint p1, GeoRefPoint p2)
			{
				if (p1 == null || p2 == null)
				{
					return p1 == null && p2 == null;
				}
				return p1.Location.IsNearTo(p2.Location, 2) &&
					   p1.Xoffset == p2.Xoffset && p1.Yoffset == p2.Yoffset;
			}

			public void BinSerialize(BinaryWriter writer)
			{
				writer.Write(this.Xoffset);
				writer.Write(this.Yoffset);
				writer.Write(this.Location.Latitude.Radians);
				writer.Write(this.Location.Longitude.Radians);
			}

			public void BinDeserialize(BinaryReader reader)
			{
				this.Xoffset = reader.ReadDouble();
				this.Yoffset = reader.ReadDouble();
				double lat = reader.ReadDouble();
				double lon = reader.ReadDouble();
				this.Location = Coordinate.FromRadians(lat, lon);
			}

		}


		public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
		{
			public readonly Charts.Controller Controller;
			public static Time EarliestTimeForDiagramToRender;

			internal static bool s_WasMapDataUpdated;

			public bool? IsLastLoadedChart_NonGeoRef;

			private Bitmaps.Bitbank __chartImage;

			static GeorefPlateLayer()
			{
				Updater.MapDataUpdated += OnMapDataUpdated;
			}

			private static void OnMapDataUpdated()
			{
				s_WasMapDataUpdated = true;
			}

			public GeorefPlateLayer(AviationMap.VectorLayerType type, int width, int height)
				: base(Map.VectorLayer.Type.AirportProcedures)
			{
				IsGLEnabled = true;
				ChartType = type;
				if (type == AviationMap.VectorLayerType.AirportDiagrams)
				{
					GeoDiagramOverlay = this;
					ActiveLayer = this;
					HideAptDiagram = !CurrentState.Settings.DefaultToShowAptDiagrams;
				}
				else
				{
					PlateOverlay = this;
				}
				_screenRect = new System.Drawing.Rectangle(0, 0, width, height);
				this.Controller = new Charts.Controller(type.ToString(), this);
			}

			public override string ToString()
			{
				return (IsGLEnabled ? "GL-PlateLyr[" : "PlateLyr[") + this.Controller.Name + "]";
			}

			protected override void OnEnabledChanged()
			{
				CurrentState.App.MissedFix = null;
				base.OnEnabledChanged();
			}

			internal Bitmaps.Bitbank _chartImage
			{
				get
				{
					return this.__chartImage;
				}
				set
				{
					if (this.__chartImage.pBits == value.pBits)
					{
						return;
					}
					if (!this.__chartImage.IsNull)
					{
						Bitmaps.Bitbank.ReleaseBBbitmap(ref this.__chartImage);
					}
					this.__chartImage = value;

					this._chartSKBitmap = this.__chartImage.ConfigureSKBitmap(this._chartSKBitmap, SKAlphaType.Unpremul);

					this._isGLSurfaceDirty = true;
				}
			}

			private static AviationMap.ModeType? s_TempMapModeType;

			public static AviationMap.ModeType? TempMapModeType
			{
				get
				{
					return s_TempMapModeType;
				}
				set
				{
					var am = AviationMap.Instance.MapModeType;

					if (value != am)
					{
						s_TempMapModeType = value;
					}
				}
			}

			public bool AreColorsInverted
			{
				get
				{
					var mode = CurrentState.AviationMap.MapModeType;
					if (TempMapModeType != null)
					{
						mode = TempMapModeType.Value;
					}
					lorriRo.Application.OpacitySettings.OpacitySettingsForMode settings = CurrentState.Settings.Opacities.GetSettings(mode);
					if (this == GeoDiagramOverlay)
					{
						return settings.DiagramColorsInverted;
					}
					else if (IsLastLoadedChart_NonGeoRef != null && TempMapModeType == null)
					{
						if (!IsLastLoadedChart_NonGeoRef.Value)
						{
							return settings.PlateColorsInverted;
						}
						else
						{
							return settings.NonGeoPlateColorsInverted;
						}
					}
					else if (mode == AviationMap.ModeType.NonGeorefPlates)
					{
						return settings.NonGeoPlateColorsInverted;
					}
					else
					{
						return settings.PlateColorsInverted;
					}
				}
				set
				{
					var mode = CurrentState.AviationMap.MapModeType;
					lorriRo.Application.OpacitySettings.OpacitySettingsForMode settings = CurrentState.Settings.Opacities.GetSettings(mode);
					if (this == GeoDiagramOverlay)
					{
						settings.DiagramColorsInverted = value;
					}
					else if (mode == AviationMap.ModeType.NonGeorefPlates)
					{
						settings.NonGeoPlateColorsInverted = value;
					}
					else
					{
						settings.PlateColorsInverted = value;
					}
				}
			}

			private SKBitmap _chartSKBitmap;
			private SKSurface _chartSKSurface;
			private SKSizeI _surfaceSize;

			private uint _lastOpacity;

			public static bool ShowPlateOverlay { get { return CurrentState.Settings.ShowPlatesOnMap; } }

			private Charts.FileSet _chartFiles;


			public Charts.FileSet LastChart
			{
				get { return s_CurrentPlate; }
			}
			public Charts.FileSet CurrentChart
			{
				get
				{
					return this._chartFiles;
				}
				set
				{
					if (this._chartFiles == value)
					{
						return;
					}

					CurrentState.App.MissedFix = null;
					Controller.EnsureChartFromFlightPlan(value);
					if (this._chartFiles != value)
					{
						Charts.CachePlateCropping(this._chartFiles);

						PersistNonGeoChartCrop();

						this._chartFiles = value;
						if (this.ChartChanged != null)
						{
							this.ChartChanged(this);
						}

						if (this._chartFiles != null)
						{
							s_CurrentPlate = value;

							if (this == ActiveLayer)
							{
								CurrentState.AviationMap.ShowZoomLevel();
							}
						}
						CenterMapOnNextRender = Time.ApplicationTime + Time.FromMilliseconds(200);
					}
				}
			}



			public bool RemoveCurrentChart;


			public void PersistNonGeoChartCrop()
			{
				if (_chartFiles != null && !_chartFiles.IsLegend && AviationMap.Instance.IsNonGeorefPlatesMode)
				{
					_chartFiles.LastMapScale = AviationMap.Instance.Scale;
					_chartFiles.LastMapCenter = AviationMap.Instance.CenterLocation;


					if (_chartFiles.ChartType == Charts.Type.Sketch)
					{
						if (SketchModeManager.Instance.CurrentSketch != null)
						{
							if (SketchModeManager.Instance.ActiveLayer.Mode == SketchMode.SketchPad)
							{
								CurrentState.App.AddToHistory(SketchModeManager.Instance.CurrentSketch);

							}
						}
					}
					else
					{
						CurrentState.App.AddToHistory(_chartFiles);
					}
				}
			}


			internal Charts.GeoRefData _georefInfo;

			private System.Drawing.Rectangle _screenRect;


			public event Action<GeorefPlateLayer> ChartChanged;

			internal bool _ensureVisibleNextRender;

			internal int _mapScaleUsedForCalculation;

			private Bitmaps.Bitbank _bbTarget;
			private Bitmap _targetReference;
			internal AviationMap.VectorLayerType ChartType;

			private static bool s_HideAptDiagram = true;

			public static bool HideAptDiagram
			{
				get
				{
					return s_HideAptDiagram;
				}
				set
				{
					if (s_HideAptDiagram != value)
					{
						s_HideAptDiagram = value;
					}
				}
			}
			public bool IsShowing { get { return Enabled && this._isRendering && CurrentChart != null && (!HideAptDiagram || this != GeoDiagramOverlay); } }
			public bool IsTryingToShow { get { return Enabled && this._isRendering && CurrentChart != null; } }

			public bool IsShowingPlate { get { return Enabled && this._isRendering && CurrentChart != null && !CurrentChart.IsGeorefDiagramNotFullScreen; } }
			public bool IsShowingGeoAptDiagram { get { return Enabled && this._isRendering && CurrentChart != null && !HideAptDiagram && CurrentChart.IsGeorefDiagramNotFullScreen; } }

			public bool IsTempHidden { get { return this == GeoDiagramOverlay && HideAptDiagram; } }

			public bool IsPlateSelected { get { return CurrentChart != null && !CurrentChart.IsDiagram; } }
			public bool IsDiagramSelected { get { return CurrentChart != null && CurrentChart.IsDiagram; } }


			public static GeorefPlateLayer ActiveLayer
			{
				get
				{
					return s_ActiveLayer;
				}
				set
				{
					if (s_ActiveLayer != value)
					{
						if (AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
						{
							if (s_ActiveLayer != null && s_ActiveLayer.CurrentChart != null)
							{
								if (s_ActiveLayer == PlateOverlay && s_ActiveLayer.CurrentChart.IsDiagram)
								{
									s_ActiveLayer.CurrentChart = null;
								}
							}
						}
						s_ActiveLayer = value;
					}
				}
			}

			private static GeorefPlateLayer s_ActiveLayer;
			public static GeorefPlateLayer GeoDiagramOverlay { get; private set; }
			public static GeorefPlateLayer PlateOverlay { get; private set; }


			private bool __isRendering = false;

			public Time TimeToCheckForNextPlate;

			private bool _isGLSurfaceDirty = true;   // so we will draw the SKBitmap onto the GLBitmap the first time.
			public bool IsSKBitmapAlphaDirty = true;  // so we will apply the plate-opacity value to the SKBitmap for the first time.

			internal bool _isDiagramCloseEnough = false;


			internal GeoRectangle _lastMapExtendedGeoMbr;
			private bool _wasTileLayerSnapDisabled;

			private FileSet _saveFlightPlanAfterNextRender;


			public bool IsOnScreen { get; private set; }
			public float ScreenCoverageRatio { get; private set; }

			private void _CalculateOnScreenCoverage(Map map)
			{
				if (IsOnScreen && CurrentChart.LastRenderedGeoArea != null)
				{
					GeoRectangle mapRect = map.MapInfo.GeoPoly.GeoMbr;
					GeoRectangle usedRect = CurrentChart.LastRenderedGeoArea.Value;

					float mapArea = mapRect.AreaBaseUnits();

					var intersect = GeoRectangle.FindIntersection(mapRect, usedRect);
					float intersectArea = intersect.AreaBaseUnits();

					ScreenCoverageRatio = intersectArea / mapArea;
					if (ScreenCoverageRatio > 0.25)
					{
						var widthRatio = (float)usedRect.GetWidth().BaseUnits / (float)mapRect.GetWidth().BaseUnits;
						var heightRatio = (float)usedRect.GetHeight().BaseUnits / (float)mapRect.GetHeight().BaseUnits;
						if (widthRatio < heightRatio)
						{
							ScreenCoverageRatio = widthRatio;
						}
						else
						{
							ScreenCoverageRatio = heightRatio;
						}
					}



				}
				else
				{
					ScreenCoverageRatio = 0;
				}

				if (ScreenCoverageRatio >= 0.42f)
				{
					TileLayer2.DisableSnap = true;
					_wasTileLayerSnapDisabled = true;
				}
				else
				{
					if (_wasTileLayerSnapDisabled)
					{
						if (TileLayer2.DisableSnap)
						{
							TileLayer2.DisableSnap = false;
						}
						_wasTileLayerSnapDisabled = false;

					}


				}
			}


			public void OnOpacityFormClosed()
			{
			}

			public bool CanInvertColors { get { return true; } }
			public void InvertColors()
			{
				AreColorsInverted = !AreColorsInverted;

				Log.Info("Plate Colors Inverted: {0}", AreColorsInverted);

				AviationMap.Instance.SetMapChanged("PlateColorsInverted");
				CurrentState.Settings.Save();
				IsSKBitmapAlphaDirty = true;
			}

			public string GetCaption() { return this == PlateOverlay ? "Plate Opacity" : "Diagram Opacity"; }

			public void SetOpacity(int opacity)
			{
				Opacity = opacity;
				CurrentState.AviationMap.SetMapChanged("GeorefPlateOpacityChanged");
			}
			public int MinOpacity { get { return 0; } }
			public int MaxOpacity { get { return 100; } }
			public int Opacity
			{
				get
				{
					var settings = CurrentState.Settings.Opacities.GetSettings(CurrentState.AviationMap.MapModeType);
					if (this == PlateOverlay)
					{
						return settings.PlateOpacity;
					}
					else
					{
						return settings.DiagramOpacity;
					}
				}
				set
				{
					if (value != Opacity)
					{
						var settings = CurrentState.Settings.Opacities.GetSettings(CurrentState.AviationMap.MapModeType);
						if (this == PlateOverlay)
						{
							settings.PlateOpacity = value;
						}
						else
						{
							settings.DiagramOpacity = value;
						}
						IsSKBitmapAlphaDirty = true;
					}
				}
			}


			public static  bool WasFullScreenEnteredFromRealview;

			public static Time CenterMapOnNextRender = Time.Zero;


			public static string OpacityFormChartClass;

			internal static Charts.FileSet ChartToShowFullScreen;



			private static FileSet s_CurrentPlate;

			private static ArincDB.IProcedure s_CurrentProcedure;
			private static ArincDB.IProcedurePath s_CurrentProcPath;

			private static Action<ArincDB.IProcedure, string, Point> s_SelectProcedureCallback;


			private static bool s_HasDualTransitions = false;



			//=========================================================================================
			//  GL Rendering Methods
			//=========================================================================================

			private double _lastZoomAmt = 1.0;




			private const bool useSKIA = true;
			private const bool useGL = true;


			private Time _timeToSwap;

			private static Point _showOptionsMouseLoc;
			private Charts.FileSet _showOptionsLastChart;

			private static bool _showOptionsPretendItIsRendering;



			private bool _isRendering
			{
				get
				{
					return this.__isRendering;
				}
				set
				{
					if (value != this.__isRendering)
					{
						this.__isRendering = value;


						CurrentState.App.MissedFix = null;
						Platform.Instance.ExecuteOnNextTick(CurrentState.App.SetComponentVisibility);

						if (this.ChartChanged != null)
						{
							this.ChartChanged(this);
						}
					}
				}
			}


			public override void Render(Map map)
			{
				IsLastLoadedChart_NonGeoRef = null;

				// think I want this (almost) no matter what:
				if (RemoveCurrentChart && CurrentChart != null)
				{
					RemoveCurrentChart = false;
					CurrentChart = null;
					return;
				}

				if (CurrentChart != null)
				{
					if (CurrentChart.IsNightMode != CurrentState.IsNightMode || AreColorsInverted != CurrentChart.AreColorsInverted)
					{
						if (IsShowing)
						{
							if (this != PlateOverlay || !CurrentChart.IsDiagram || Charts.FileSet.ShowInFullScreen)
							{
								IsSKBitmapAlphaDirty = true;

								var chart = CurrentChart;
								Controller.DoNotClampScaleOnNextShow = true;
								Controller.ShowChart(chart, false);

							}
						}
					}
				}


				if (AviationMap.Instance.IsSketchMode && SketchModeManager.Instance.Mode == SketchMode.SketchPad)
				{
					if (ScreenCoverageRatio > 0.5f)
					{
						ScreenCoverageRatio = 0.49f;
					}
					return;
				}




				if (this == GeoDiagramOverlay)
				{
					if (ActiveLayer != this)
					{
						ActiveLayer = this;
					}
					Controller.CheckForDiagram(map, true);
					IsOnScreen = CurrentChart != null && _isDiagramCloseEnough;

					_CalculateOnScreenCoverage(map);

					if (CurrentChart == null || !_isDiagramCloseEnough || Time.ApplicationTime < EarliestTimeForDiagramToRender)
					{
						this._isRendering = false;
						UI.Instance.HideOpacityForm(this);
						return;
					}
				}
				else if (this == PlateOverlay)
				{
					if (CurrentChart != null && CurrentChart.IsDiagram && !AviationMap.Instance.IsNonGeorefPlatesMode && CurrentState.Settings.DefaultDiagramsToFullscreenMode)
					{
						CurrentChart = null;
					}


					IsOnScreen = CurrentChart != null && (CurrentChart.LastRenderedGeoArea == null || map.MapInfo.ExtendedGeoMbr.Intersects(CurrentChart.LastRenderedGeoArea.Value));
					_CalculateOnScreenCoverage(map);


					if (!ShowPlateOverlay && !IsDiagramSelected || GeoDiagramOverlay.IsShowingGeoAptDiagram || lorriRo.MapLayers.ImageLayer.IsInstanceRendering)
					{
						if (this._isRendering)
						{
							this._isRendering = false;
						}
						if (UI.Instance.IsOpacityFormShowing)
						{
							UI.Instance.HideOpacityForm(this);
						}
						return;
					}


					if (Time.ApplicationTime > this.TimeToCheckForNextPlate || CurrentChart == null ||
									!this.Controller.PeerPlates.Contains(CurrentChart) ||
									(CurrentChart.LastRenderedGeoArea != null &&
									 !(map.MapInfo.ExtendedGeoMbr.Intersects(CurrentChart.LastRenderedGeoArea.Value))))
					{
						this.TimeToCheckForNextPlate = Time.ApplicationTime + Time.FromSeconds(1);

						FileSet fileSetToShow = null;
						_lastMapExtendedGeoMbr = map.MapInfo.ExtendedGeoMbr;

						if (CurrentChart != null)
						{
							fileSetToShow = CurrentChart;
						}
						else
						{
							fileSetToShow = CurrentState.FlightPlan.FindOnscreenPinnedPlate(Airport.Header.Null);
						}

						if (fileSetToShow == null)
						{
							if (CurrentChart != null)
							{
								this._isRendering = false;
								CurrentChart = null;
								UI.Instance.HideOpacityForm(this);
								UI.Instance.HidePlateBrowser(true);
								CurrentState.App.SetComponentVisibility();
							}
							return;
						}
						if (fileSetToShow != CurrentChart)
						{
							this.Controller.ShowChart(fileSetToShow, false);
							CurrentState.App.SetComponentVisibility();
							this.Controller.NotifyUserOfPlate();
						}
					}
				}



				if (CurrentChart != null && !CurrentChart.HasGeorefInfoAndNotFullscreen && CurrentChart.LastRenderedGeoArea != null)
				{
					GeoRectangle mapExtendedGeoMbr = map.MapInfo.ExtendedGeoMbr;
					if (!mapExtendedGeoMbr.Intersects(CurrentChart.LastRenderedGeoArea.Value))
					{
						AviationMap.Instance.SetModifiedCenterLocation(CurrentChart.Airport.Location);
						return;
					}
				}




				uint opacity = (uint)((CurrentChart != null && CurrentChart.HasGeorefInfoAndNotFullscreen) ? this.Opacity : 100);

				this._isRendering = true;  // we are telling the world here that this chart should be shown if it physically can be moved within the GL display area


				if (CurrentChart != null && CurrentChart.ChartType == Charts.Type.Sketch)
				{
					return;
				}



				if (opacity == 0 && UI.Instance.IsOpacityFormShowing)
				{
					return;
				}


				if (HideAptDiagram && this == GeoDiagramOverlay)
				{
					return;
				}





				if (CenterMapOnNextRender.Milliseconds != 0)
				{
					map.MapInfo.CenterLocation = this._georefInfo.CenterLocation;
					AviationMap.Instance.CenterLocation = this._georefInfo.CenterLocation;
					map.Projection.PreCompute(map.MapInfo.ZoomLevel, map.MapInfo.CenterLocation, map.MapInfo.Scale, Angle.Zero);

					if (Time.ApplicationTime > CenterMapOnNextRender)
					{
						CenterMapOnNextRender = Time.Zero;
					}

				}

				if (IsGLEnabled)
				{
					AddRenderTask("PlateLayer", null, delegate ()
					{
						this._Render(map, opacity);
					});
				}
				else
				{
					this._Render(map, opacity);
				}
			}

		}
	}
}
