using System;
using System.Collections.Generic;
using lorriRo.Data;
using lorriRo.MapLayers;

namespace lorriRo.Adsb
{
	public partial class NOTAM
	{
		/// <summary>
		/// The AIRMET/SIGMET areas heard over ADS-B, the source of the ADS-B MET layer (the
		/// counterpart of MET.Suas, which holds the ones downloaded from the internet).
		/// </summary>
		public class Suas : MET.ISuas, ISpatialDatabase<GeoShape>, IDisposable
		{
			public static Suas Instance = new Suas();
			public static LineShapeSectorLayer AdsbMETLayer;
			/// <summary>Raised (on the receiver thread) when a report was added, replaced or cancelled.</summary>
			public static event Action ReportsUpdated;

			private readonly List<NotamShape> _shapes = new List<NotamShape>();
			private List<GeoShape> _geoShapes = new List<GeoShape>();
			private int _metCount;
			private int _version = 1;
			private bool _isDirty = true;

			public bool IsAdsbSource => true;
			public bool IsCorrupt => false;
			/// <summary>Changes with every update, so the layer queries again.</summary>
			public int DataSourceVersion => _version;
			public bool IsActive { get; set; }
			public bool IsEnabled => IsActive;
			public Action<List<GeoShape>> Filter { get; set; }

			public List<AviationMap.IClickableLayer> ClickableLayer => Map.VectorLayer.AdsbMETLayer;

			public void NotifySearchAreaActive(GeoRectangle area)
			{
			}

			/// <summary>Adds a graphical report, replacing an earlier one with the same number; a cancelled one is removed.</summary>
			public void AddReport(NOTAM notam)
			{
				lock (_shapes)
				{
					int existing = _shapes.FindIndex(s => s.Notam.ReferenceID == notam.ReferenceID && s.Notam.Product == notam.Product
						&& s.Notam.Location.CodedValue == notam.Location.CodedValue);
					if (existing >= 0)
						_shapes.RemoveAt(existing);
					if (notam.IsActive && notam.Shape != null)
						_shapes.Add(notam.Shape);
					_isDirty = true;
					_version++;
				}
				ReportsUpdated?.Invoke();
			}

			public int MetCount
			{
				get
				{
					_EnsureGeoShapesUpdated();
					return _metCount;
				}
			}

			/// <summary>Shapes of the classes in ac under the low-altitude threshold (expired ones too).</summary>
			public int GetAirmetClassCount(MET.ClassTypes ac)
			{
				Altitude alt = CurrentState.Settings.SUA_LowAltThreshold;
				bool noAlt = alt.IsNull || alt.Feet <= 0;
				int count = 0;
				lock (_shapes)
				{
					foreach (var s in _shapes)
					{
						if ((s.MetClass & ac) != 0 && (noAlt || s.MinMSL < alt))
							count++;
					}
				}
				return count;
			}

			/// <summary>Rebuilds the shown list: unexpired shapes under the altitude threshold whose class is shown.</summary>
			private List<GeoShape> _EnsureGeoShapesUpdated()
			{
				// MET.Suas marks this list dirty too when the shown classes change.
				if (!_isDirty && !MET.Suas.IsAdsbMetShapeListDirty)
					return _geoShapes;
				lock (_shapes)
				{
					_isDirty = false;
					MET.Suas.IsAdsbMetShapeListDirty = false;
					_shapes.RemoveAll(s => s.IsExpired);
					Altitude alt = CurrentState.Settings.SUA_LowAltThreshold;
					bool noAlt = alt.IsNull || alt.Feet <= 0;
					var shown = new List<GeoShape>();
					int count = 0;
					foreach (var s in _shapes)
					{
						if (!noAlt && !(s.MinMSL < alt))
							continue;
						count++;
						if ((s.MetClass & MET.Suas.ClassesShown) != 0)
							shown.Add(s);
					}
					_metCount = count;
					_geoShapes = shown;
				}
				return _geoShapes;
			}

			public void Search(MathUtil.DistanceFromLineCalculator dfl, ref List<GeoShape> bpItemsFound)
			{
				bpItemsFound = _EnsureGeoShapesUpdated();
			}

			public void Search(Coordinate point, ref List<GeoShape> itemsFound)
			{
				itemsFound = _EnsureGeoShapesUpdated();
			}

			public void Search(Coordinate point, Coordinate searchDistance, ref List<GeoShape> itemsFound)
			{
				itemsFound = _EnsureGeoShapesUpdated();
			}

			public void Search(GeoRectangle searchArea, ref List<GeoShape> items)
			{
				items = _EnsureGeoShapesUpdated();
			}

			public void Dispose()
			{
				lock (_shapes)
					_shapes.Clear();
				_geoShapes = new List<GeoShape>();
			}
		}
	}
}
