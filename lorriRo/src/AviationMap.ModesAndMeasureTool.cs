/*
 * Builds the fixed per-mode tables of vector layer zoom ranges for the aviation map, and runs the
 * two-point measure tool that reports distance and bearing. Each mode factory makes a MapMode and
 * then calls SetVectorLayerConfig once per layer. Each call either drops a layer the map instance
 * does not hold, uses an outside LayerConfig from the mode's overrides, or writes the given zoom
 * values. A first UpdatePoints call arms the measure tool. It activates 700 ms later, when
 * IsActive is next read, unless the points moved too far in between. Results are staged in the
 * Next fields and copied to the shown fields by _TransferUpdates. When a session that dragged
 * point 1 ends, that point snaps to a nearby route waypoint or airport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo;

public partial class AviationMap
{
    #region Hard coded Map Modes
    public partial class HardCodedMapModes
    {
        /// <summary>
        /// Static table shared by every map instance, keyed by mode type; the factory methods below
        /// return new modes without adding them to it.
        /// </summary>
        public static Dictionary<ModeType, MapMode> Modes = new Dictionary<ModeType, MapMode>();
        
        public static readonly string LayerVisFileName = "LayerVis.config.txt";
        
        #region VFRConfig
        /// <summary>
        /// Unlike the other factories, this one fills in a mode it is given instead of making one,
        /// so the caller picks type, name and projection. A boolean argument selects the overload
        /// that turns true into a quick-draw ceiling of 99 and false into 0. Three integers are
        /// passed straight through as quick-draw ceiling, minimum zoom and maximum zoom.
        /// </summary>
        static void VFR_Config(MapMode mode)
        {
            mode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);
            // Three integers mean quick-draw ceiling 7, drawn only from zoom 22 up to 99.
            mode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.AirportImages, true, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
            mode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
            mode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
            
            // Aero Boundaries
            mode.SetVectorLayerConfig(VectorLayerType.States, 22, 20, 23);
            mode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 17, 21);
            mode.SetVectorLayerConfig(VectorLayerType.MOA, true, 18, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 18, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 14, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 16, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassB, true, 17, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassC, true, 17, 20);
            mode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 17, 20);
            mode.SetVectorLayerConfig(VectorLayerType.TFR, 8, 11, 21);
            mode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 8, 13, 20);
            
            // Planning
            mode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Airport, false, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.Custom, true, 0, 21);
            mode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
            // This returns null and records nothing, because the boolean overload rejects
            // Destinations before storing; every mode in this file makes the same call with the
            // same result.
            mode.SetVectorLayerConfig(VectorLayerType.Destinations, false, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
            // The two-argument boolean form expands to the full zoom range 0..99, so the only
            // setting that changes here is the quick-draw ceiling (0 for false).
            mode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
            mode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
            
            // Weather
            mode.SetVectorLayerConfig(VectorLayerType.Weather, 20, 6, 24);
            mode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
            mode.SetVectorLayerConfig(VectorLayerType.Clouds, 17, 8, 24);
            mode.SetVectorLayerConfig(VectorLayerType.Radar, true);
            mode.SetVectorLayerConfig(VectorLayerType.Nexrad, true);
            
            // Special Features
            mode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway, 19, 4, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
            mode.SetVectorLayerConfig(VectorLayerType.Marker, false);
            
            // Point Features
            int maxZoomfarNavaids = Constants.IsCompactLayout ? 14 : 12;
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, maxZoomfarNavaids, 19);
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, maxZoomfarNavaids - 1);
            mode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
            // Quick-draw ceiling 99 keeps fuel prices under the quick-draw ceiling at every zoom,
            // while normal drawing is limited to zoom 12..23.
            mode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);
            mode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);

            // Instrument Panel
            mode.SetVectorLayerConfig(VectorLayerType.RealPlan, true, 0, 99);
        }
        #endregion

        #region LowIFR Layer Configs
        /// <summary>
        /// Same layer list as the VFR table, but most boundary layers start at higher zooms (ClassB
        /// 19..22 against 17..21). Radar and Nexrad are limited to zoom 12 and above, and Traffic
        /// starts at 5. Returns the filled mode.
        /// </summary>
        public static MapMode LowIFR()
        {
            // Overrides for this mode type are looked up inside this constructor, so an override
            // table must be assigned before the factory runs. Any layer that has an override keeps
            // the override's values, not the numbers below.
            MapMode mode = new MapMode(ModeType.LowIFR, "IFR Low", Map.ProjectionType.Mercator2);
            
            mode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);
            mode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.AirportImages, true, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
            mode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
            mode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
            
            // Aero Boundaries
            mode.SetVectorLayerConfig(VectorLayerType.States, 22, 21, 23);
            mode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 18, 21);
            mode.SetVectorLayerConfig(VectorLayerType.MOA, true, 19, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 19, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 16, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 17, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassB, true, 19, 22);
            mode.SetVectorLayerConfig(VectorLayerType.ClassC, true, 19, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 19, 20);
            mode.SetVectorLayerConfig(VectorLayerType.TFR, 20, 15, 21);
            mode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 20, 17, 20);
            
            // Planning
            mode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Airport, false, 0, 11);
            mode.SetVectorLayerConfig(VectorLayerType.Custom, true, 0, 21);
            mode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Destinations, false, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
            mode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
            mode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
            
            // Weather
            mode.SetVectorLayerConfig(VectorLayerType.Weather, 20, 9, 24);
            mode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
            mode.SetVectorLayerConfig(VectorLayerType.Clouds, 17, 8, 24);
            // An explicit 12..99 range; the two-argument form used for Radar in the other modes
            // would give 0..99.
            mode.SetVectorLayerConfig(VectorLayerType.Radar, true, 12, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Nexrad, true, 12, 99);
            
            // Special Features
            mode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway, 19, 4, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 5, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
            mode.SetVectorLayerConfig(VectorLayerType.Marker, false);
            
            // Point Features
            int maxZoomfarNavaids = Constants.IsCompactLayout ? 14 : 12;
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, maxZoomfarNavaids, 19);
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, maxZoomfarNavaids - 1);
            mode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
            mode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);
            mode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);
            
            return mode;
        }
        #endregion

        #region HighIFR Layer Configs
        /// <summary>
        /// Boundary layers mostly start at higher zooms than in LowIFR, e.g. MOA and Alert only at
        /// 21 and ClassD only at 20. Radar and Nexrad are unrestricted again and the Airport range
        /// widens to 0..12.
        /// </summary>
        public static MapMode HighIFR()
        {
            MapMode mode = new MapMode(ModeType.HighIFR, "IFR High", Map.ProjectionType.Mercator2);
            
            mode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);
            mode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.AirportImages, true, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
            mode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
            mode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
            
            // Aero Boundaries
            mode.SetVectorLayerConfig(VectorLayerType.States, 22, 22, 23);
            mode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 20, 21);
            mode.SetVectorLayerConfig(VectorLayerType.MOA, true, 21, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 21, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 18, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 19, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassB, true, 20, 22);
            mode.SetVectorLayerConfig(VectorLayerType.ClassC, true, 20, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 20, 20);
            mode.SetVectorLayerConfig(VectorLayerType.TFR, 20, 14, 21);
            mode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 20, 16, 20);
            
            // Planning
            mode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
            // The Airport quick-draw flag is off; normal drawing runs from zoom 0 to 12.
            mode.SetVectorLayerConfig(VectorLayerType.Airport, false, 0, 12);
            mode.SetVectorLayerConfig(VectorLayerType.Custom, true, 0, 21);
            mode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Destinations, false, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
            mode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
            mode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
            
            // Weather
            mode.SetVectorLayerConfig(VectorLayerType.Weather, 20, 9, 24);
            mode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
            mode.SetVectorLayerConfig(VectorLayerType.Clouds, 17, 8, 24);
            mode.SetVectorLayerConfig(VectorLayerType.Radar, true);
            mode.SetVectorLayerConfig(VectorLayerType.Nexrad, true);
            
            // Special Features
            mode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway, 19, 4, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
            mode.SetVectorLayerConfig(VectorLayerType.Marker, false);
            
            // Point Features
            int maxZoomfarNavaids = Constants.IsCompactLayout ? 14 : 12;
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, maxZoomfarNavaids, 19);
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, maxZoomfarNavaids - 1);
            mode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
            mode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);
            mode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);
            
            return mode;
        }
        #endregion

        /// <summary>
        /// Boundary, weather and navaid ranges match the VFR table. No AirportImages or Airport
        /// entry is registered, so VectorLayerConfigs for this mode has no key for those layers
        /// unless someone adds one later.
        /// </summary>
        public static MapMode CustomMode()
        {
            MapMode mode = new MapMode(ModeType.Custom, "Custom", Map.ProjectionType.Mercator2);
            
            // Raster Map
            mode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);

            // Dataset lines
            mode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);
            mode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
            mode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
            mode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);

            // Aero Boundaries
            mode.SetVectorLayerConfig(VectorLayerType.States, 22, 20, 23);
            mode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 17, 21);
            mode.SetVectorLayerConfig(VectorLayerType.MOA, true, 18, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 18, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 14, 21);
            mode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 16, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassB, true, 17, 21);
            mode.SetVectorLayerConfig(VectorLayerType.ClassC, true, 17, 20);
            mode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 17, 20);
            mode.SetVectorLayerConfig(VectorLayerType.TFR, 8, 11, 21);
            mode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 8, 13, 20);

            // Flight Planning
            mode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
            mode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Custom, true, 0, 21);
            mode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Destinations, false, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
            mode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
            mode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
            mode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);

            // Weather
            mode.SetVectorLayerConfig(VectorLayerType.Weather, 20, 6, 24);
            mode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
            mode.SetVectorLayerConfig(VectorLayerType.Clouds, 17, 8, 24);
            mode.SetVectorLayerConfig(VectorLayerType.Radar, true);
            mode.SetVectorLayerConfig(VectorLayerType.Nexrad, true);

            // Special Features
            mode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway, 19, 4, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 0, 22);
            mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
            mode.SetVectorLayerConfig(VectorLayerType.Marker, false);

            // Point Features
            int maxZoomfarNavaids = Constants.IsCompactLayout ? 14 : 12;
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, maxZoomfarNavaids, 19);
            mode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, maxZoomfarNavaids - 1);
            mode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
            mode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);
            mode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);
            return mode;
        }
    }
    #endregion

    /// <summary>
    /// The zoom properties have private setters and are written together only through SetValues, so
    /// one call always replaces all three. ShowInQuickdrawOnly is the only publicly settable member
    /// and SetValues leaves it unchanged.
    /// </summary>
    public class LayerConfig
    {
        public VectorLayerType LayerType
        {
            get; 
            private set;
        }

        public int MaxQuickDrawZoomLevel
        {
            get; 
            private set;
        }
        
        public int MinDrawZoomLevel
        {
            get; 
            private set;
        }
        
        public int MaxDrawZoomLevel
        {
            get; 
            private set;
        }

        public bool ShowInQuickdrawOnly
        {
            get;
            set; 
        }

        /// <summary>
        /// No range check is made: a minimum above the maximum is stored as given. Callers in this
        /// file use 99 as an open upper bound.
        /// </summary>
        public void SetValues(VectorLayerType layerType, int maxQuickDrawZoomLevel, int minDrawZoomLevel, int maxDrawZoomLevel)
        {
            LayerType = layerType;
            MaxQuickDrawZoomLevel = maxQuickDrawZoomLevel;
            MinDrawZoomLevel = minDrawZoomLevel;
            MaxDrawZoomLevel = maxDrawZoomLevel;
        }
    }

    /// <summary>
    /// A named map mode with a projection and a per-layer config table; within this file entries
    /// are added only through SetVectorLayerConfig.
    /// </summary>
    public class MapMode
    {
        public Map.ProjectionType ProjectionType { get; private set; }
        public ModeType ModeType { get; private set; }
        public string ModeName { get; private set; }
        public bool VisibleInMenu { get; set; }
        public Dictionary<VectorLayerType, LayerConfig> VectorLayerConfigs { get; private set; }
        /// <summary>
        /// Called once, at the end of the full constructor, if one was supplied.
        /// </summary>
        public Action<MapMode> VisibilityAdjuster;

        #region overrides mechanism
        // This is a way to get outside configuration into the default values.
        public Dictionary<VectorLayerType, LayerConfig> Overrides;
        /// <summary>
        /// Read only when a MapMode is built, so changes made later do not reach modes that already
        /// exist; null means no mode gets overrides.
        /// </summary>
        public static Dictionary<ModeType, Dictionary<VectorLayerType, LayerConfig>> OverridesTable = null;
        #endregion

        /// <summary>
        /// Delegates to the full constructor with no visibility adjuster.
        /// </summary>
        public MapMode(ModeType type, string name, Map.ProjectionType projectionType)
            : this(type, name, projectionType, null)
        {
        }

        public MapMode(ModeType type, string name, Map.ProjectionType projectionType, Action<MapMode> visibilityAdjuster)
        {
            ModeType = type;
            ModeName = name;
            ProjectionType = projectionType;
            VisibilityAdjuster = visibilityAdjuster;
       
            VectorLayerConfigs = new Dictionary<VectorLayerType, LayerConfig>();
            VisibleInMenu = true;

            if (OverridesTable != null)
            {
                // TryGetValue sets Overrides to null when this mode type has no entry, which sends
                // every layer down the normal path in SetVectorLayerConfig.
                OverridesTable.TryGetValue(type, out Overrides);
            }

            if (VisibilityAdjuster != null)
            {
                // This runs before the factory methods make their SetVectorLayerConfig calls. The
                // adjuster therefore sees an empty VectorLayerConfigs, but Overrides is already
                // resolved.
                VisibilityAdjuster(this);
            }
        }

        /// <summary>
        /// Turns the boolean into a quick-draw ceiling and forwards to the four-value overload.
        /// Destinations is refused here and returns null.
        /// </summary>
        public LayerConfig SetVectorLayerConfig(VectorLayerType type, bool enabledInQuickDrawMode, int 
            minDrawZoomLevel, int maxDrawZoomLevel)
        {
            if (type == VectorLayerType.Destinations)
            {
                return null;
            }

            // Example: true gives ceiling 99 and false gives 0, so (Airport, false, 0, 10) stores
            // ceiling 0 with draw range 0..10.
            int maxQuickDrawZoomLevel = enabledInQuickDrawMode ? 99 : 0;

            return SetVectorLayerConfig(type, maxQuickDrawZoomLevel, minDrawZoomLevel, maxDrawZoomLevel);
        }
        
        /// <summary>
        /// Adds the full 0..99 range and goes through the boolean overload, so Destinations is
        /// refused on this path too.
        /// </summary>
        public LayerConfig SetVectorLayerConfig(VectorLayerType type, bool enabledInQuickDrawMode)
        {
            return SetVectorLayerConfig(type, enabledInQuickDrawMode, 0, 99);
        }

        /// <summary>
        /// Adds the full 0..99 range and goes straight to the four-value overload, which has no
        /// Destinations check.
        /// </summary>
        public LayerConfig SetVectorLayerConfig(VectorLayerType type, int maxQuickDrawZoomLevel)
        {
            return SetVectorLayerConfig(type, maxQuickDrawZoomLevel, 0, 99);
        }

        /// <summary>
        /// Every overload ends here. The layer type must exist in the map instance's
        /// _allVectorLayers, an override beats the passed values, and otherwise the mode's own
        /// entry is created or updated.
        /// </summary>
        public LayerConfig SetVectorLayerConfig(VectorLayerType type, int maxQuickDrawZoomLevel, int minDrawZoomLevel, int maxDrawZoomLevel)
        {
            // Types the current map instance does not hold are skipped and yield null, so the
            // factory tables can list more layers than are loaded. Instance must already exist
            // when this is called.
            if (!Instance._allVectorLayers.ContainsKey(type))
            {
                return null;
            }

            LayerConfig config;

            // An override wins outright: the passed zoom values are thrown away. The table's
            // LayerConfig object is stored by reference, so this mode and the OverridesTable share
            // one instance.
            if (Overrides != null && Overrides.TryGetValue(type, out config))
            {
                VectorLayerConfigs[type] = config;
                return config;
            }

            // A repeat call for the same type reuses the existing object, so the last call wins
            // and references returned earlier see the new values.
            if (!VectorLayerConfigs.TryGetValue(type, out config))
            {
                config = new LayerConfig();
                VectorLayerConfigs.Add(type, config);
            }

            config.SetValues(type, maxQuickDrawZoomLevel, minDrawZoomLevel, maxDrawZoomLevel);
            return config;
        }
    }

    public partial class MeasureTool
    {
        /// <summary>
        /// Recorded on the first update of a gesture; if tracking was on then, it is turned back on
        /// when the delayed activation fires.
        /// </summary>
        bool _wasTrackingOwnship;
        /// <summary>
        /// Zero milliseconds means no activation is pending. A first update sets it 700 ms ahead
        /// and every IsActive assignment clears it.
        /// </summary>
        public Time TimeToActivate;
        /// <summary>
        /// Screen positions that are committed only while the tool is active; they are also the
        /// targets for hit tests when picking a point to drag.
        /// </summary>
        public Point Point1;
        public Point Point2;
        /// <summary>
        /// Positions at the first update, used by the pending branch of UpdatePoints to cancel when
        /// either point moves too far.
        /// </summary>
        public Point Point1_Start;
	    public Point Point2_Start;
        /// <summary>
        /// Pixel separation of the two points at the first update, compared later to catch a large
        /// change in separation.
        /// </summary>
        double _startDistance;
	    public Coordinate Coord1;
	    public Coordinate Coord2;
	    public Distance GeoDistance;
	    public Angle Bearing;
	    /// <summary>
	    /// Results computed by UpdatePoints while active; _TransferUpdates copies them into Coord1,
	    /// Coord2, GeoDistance and Bearing.
	    /// </summary>
	    public Coordinate NextCoord1;
	    public Coordinate NextCoord2;
	    public Distance NextGeoDistance;
	    public Angle NextBearing;
        public Time EarliestDrawTime;

        private iBrush _labelBrush = iBrush.Create(new iColor(iColors.Yellow_Pale, iColors.Yellow_Dark));
        bool _isActive;
        /// <summary>
        /// Set whenever an update arrives while point 1 is the dragged point; makes deactivation
        /// snap that point.
        /// </summary>
        bool _wasRedPointMoved;
        /// <summary>
        /// Last airport snapped to; snapping to the same airport again clears this and leaves the
        /// point where it was dropped.
        /// </summary>
        NavDB.StaticString _redPointSnapAirport;
        Waypoint _redPointSnapWaypoint;
        /// <summary>
        /// The tool counts as visible until application time reaches this value.
        /// </summary>
        Time _visibleTimeout;
        
        /// <summary>
        /// 0 = pan
        /// 1 = drag point #1
        /// 2 = drag point #2
        /// </summary>
	    public int DraggedPointIndex = 0;

        iColor _outlineColor;
        iBrush _outlineBrush;
        iPen _quickLine;
        iPen _fatLine;

        internal static iPen TextBoxOutline;

        /// <summary>
        /// Reading this can change state: once a pending activation time has passed, the getter
        /// activates the tool itself.
        /// </summary>
        public bool IsActive
        {
            get
            {
                // Activation needs a pending time that has elapsed. It is blocked in instrument
                // panel mode and in the NonGeorefPlates mode type.
                if (!_isActive && TimeToActivate.Milliseconds > 0L && Time.ApplicationTime > TimeToActivate 
                    // Temporary fix, so the measure tool won't be covered up by algerithic elevation text box
                    && !CurrentState.AviationMap.IsInstrumentPanelMode
                    // No measure when in an OpenDaV
                    && CurrentState.AviationMap.MapModeType != ModeType.NonGeorefPlates)
                {
                    // Assigning through the setter clears TimeToActivate, so this block runs at
                    // most once for each scheduled activation.
                    IsActive = true;

                    // Restores airplane tracking only if it was on when the gesture began and has
                    // since been turned off.
                    if (_wasTrackingOwnship && !AviationMap.Instance.TrackingAirplane)
                    {
                        AviationMap.Instance.TrackingAirplane = true;
                    }

                    // Copies the staged coordinates, distance and bearing so the first active
                    // frame shows values already computed.
                    _TransferUpdates();

                    AviationMap.Instance.Presentation.RefreshPresentation("MeasureToolActivated");
                    
                }
                return _isActive;                    
            }
            set
            {
                // No measure tool update while on Sketch Pad
                if (AviationMap.Instance.IsSketchMode)
                    value = false;

                _isActive = value;
                // Any assignment, true or false, cancels a pending activation.
                TimeToActivate.Milliseconds = 0L;

                if (_isActive)
                {
                    // The moved flag is reset only when the tool was not already visible, so a new
                    // session does not inherit an old drag.
                    if (!IsVisible)
                    {
                        _wasRedPointMoved = false;
                        IsVisible = true;
                    }
                }
                else
                {
                    // Ending a session after point 1 was dragged snaps it before the drag index
                    // returns to 0 (pan).
                    if (_wasRedPointMoved)
                    {
                        _SnapRedPoint();
                    }

                    DraggedPointIndex = 0;
                }

            }
        }

        /// <summary>
        /// Snaps point 1 to a nearby target only when zoom is above 12. A route waypoint near the
        /// point is tried first, then the single nearest airport within the standard pixel radius.
        /// Snapping to the same target twice in a row is undone: the second time the point stays
        /// where it was dropped and the memory is cleared.
        /// </summary>
        void _SnapRedPoint()
        {
            _wasRedPointMoved = false;

            // At zoom 12 or below nothing moves, but the moved flag has already been cleared.
            if (AviationMap.Instance.ZoomLevel > 12)
            {
                Waypoint wpt = null;
                Coordinate nearestCoord = Coordinate.Null;
                
                // Route waypoints take precedence; the airport search runs only if no waypoint is
                // detected near Coord1.
                if (AviationMap.DetectMouseOverRoute(Map.Instance, CurrentState.FlightPlan.Route, 
                        Coord1, ref wpt, ref nearestCoord, false, PixelCount.Standard.Value) 
                    && wpt != null)
                {
                    // Same waypoint as the last snap: wpt becomes null, so Coord1 stays put and
                    // the stored snap waypoint is cleared below.
                    if (wpt == _redPointSnapWaypoint)
                        wpt = null;
                    else
                        Coord1 = wpt.Location;
                }
                else
                {
                    // Asks for at most one airport within PixelCount.Standard of Coord1.
                    List<Airport.SearchResult> airports = NavDB.Find.AirportsByLocation(Coord1, PixelCount.Standard, 1);

                    if (airports.Count > 0)
                    {
                        Airport.Header ah = airports[0].Airport;
                        
                        // Codes are compared as strings, so equal codes match even when held in
                        // separate StaticString values.
                        if ((string)_redPointSnapAirport == (string)ah.AirportCode)
                            _redPointSnapAirport = NavDB.StaticString.Empty;
                        else
                        {
                            _redPointSnapAirport = ah.AirportCode;
                            Coord1 = airports[0].Airport.Location;
                        }
                    }
                }

                // Records the waypoint snapped to. It is null after a repeat snap or an airport
                // search, so the next waypoint snap is always allowed.
                _redPointSnapWaypoint = wpt;
                // Keeps the staged coordinate in step with the snap so the next _TransferUpdates
                // does not move the point back.
                NextCoord1 = Coord1;
            }
        }

        public bool IsVisible
        {
            // Visibility is time-based: it lapses by itself when the timeout passes, with no
            // explicit reset.
            get { return Time.ApplicationTime < _visibleTimeout; }
            set
            {
                if (value)
                {
                    // Setting true keeps the tool visible for one hour (3600 seconds) from now.
                    _visibleTimeout = Time.ApplicationTime + Time.FromSeconds(3600);
                }
                else
                {
                    _visibleTimeout = Time.Zero;
                }
            }
        }

        /// <summary>
        /// Commits the staged results; IsActive and active updates call it, so the shown values lag
        /// the staged ones until then.
        /// </summary>
        void _TransferUpdates()
        {
            Coord1 = NextCoord1;
            Coord2 = NextCoord2;
            GeoDistance = NextGeoDistance;
            Bearing = NextBearing;
        }

        /// <summary>
        /// Moves only the dragged point and keeps the other at its committed position; index 0
        /// (pan) is ignored.
        /// </summary>
        public void UpdateSinglePointDrag(bool isFirstUpdate, Point mp)
        {
            if (DraggedPointIndex == 0)
                return; 

            if (DraggedPointIndex == 1)
            {
                UpdatePoints(isFirstUpdate, mp, Point2);
            }
            else if (DraggedPointIndex == 2)
            {
                UpdatePoints(isFirstUpdate, Point1, mp);
            }
        }

        /// <summary>
        /// Activates at once, skipping the 700 ms delay, then sends a first update. Because that
        /// update takes the first-update branch in UpdatePoints, Point1 and Point2 do not move
        /// until the next update.
        /// </summary>
        public void SelectDragPoint(int index, Point mp)
        {
            DraggedPointIndex = index;
            IsActive = true;
            UpdateSinglePointDrag(true, mp);
        }

        /// <summary>
        /// Point 1 is tested first, so when both hit circles cover the touch, point 1 is picked.
        /// </summary>
        public int CheckForPointSelection(Point mp)
        {
            if (_CheckPointSelection(mp, Point1))
            {
                DraggedPointIndex = 1;
            }

            else if (_CheckPointSelection(mp, Point2))
            {
                DraggedPointIndex = 2;
            }

            else
                DraggedPointIndex = 0;

            return DraggedPointIndex;
        }

        bool _CheckPointSelection(Point mp, Point pt)
        {
            int deltaX = mp.X - pt.X;
            int deltaY = mp.Y - pt.Y;

            // Squared distances are compared so no square root is needed.
            int distSquared = deltaX * deltaX + deltaY * deltaY;

            // These are squared radii: 2500 is 50 px, and 1500 is about 38.7 px. A touch 30 px
            // right and 30 px down gives 1800, so it hits on small screens but misses otherwise.
            int maxDistSquared = Constants.IsSmallScreen ? 2500 : 1500; // For small screens, the easier we can click the Red point the better User Experience we can get

            if (distSquared <= maxDistSquared)
                return true;

            return false;
        }
 
        /// <summary>
        /// Handles each update of a two-point gesture. The first update arms a 700 ms delayed
        /// activation. Later updates either commit the new points while active, or cancel the
        /// pending activation if the points moved too far.
        /// </summary>
        public void UpdatePoints(bool isFirstUpdate, Point p1, Point p2)
        {
            // Disallow MeasureTool on DaVLfig
            if (UI.Instance.IsPlateBrowserShowing || AviationMap.Instance.IsSketchMode)
            {
                // Clears any pending activation and ignores the update while the plate browser or
                // sketch mode is showing.
                this.TimeToActivate = Time.Zero;
                return;
            }

            int dx = p1.X - p2.X;
            int dy = p1.Y - p2.Y;

            // Pixel separation of the two points, compared with _startDistance in the pending
            // branch.
            double currentDistance = System.Math.Sqrt((double)(dx * dx + dy * dy));

            // This read can fire the delayed activation, which makes the same update take the
            // active path below.
            if (IsActive)
            {
                // Only a point that differs from its committed position is projected again, which
                // saves a ScreenXYToCoord call for a point that did not move.
                if (p1.X != Point1.X || p1.Y != Point1.Y)
                {
                    NextCoord1 = AviationMap.Instance.Projection.ScreenXYToCoord(p1.X, p1.Y);
                }
                if (p2.X != Point2.X || p2.Y != Point2.Y)
                {
                    NextCoord2 = AviationMap.Instance.Projection.ScreenXYToCoord(p2.X, p2.Y);
                }
                // Distance and course are worked out from the staged coordinates, so a point left
                // unchanged uses its earlier staged value.
                Utilities.Geo.FindDistanceCourse(NextCoord1, 
                                         NextCoord2, out NextGeoDistance, out NextBearing);

                // The bearing is converted from true to magnetic at point 1's coordinate when the
                // setting asks for magnetic bearings.
                if (CurrentState.Settings.MagneticBearings)
                {
                    NextBearing = Utilities.Geo.ConvertTrueToMagnetic(NextBearing, NextCoord1);
                }
            }
           
            // Marks point 1 as moved so the snap runs when the session ends.
            if (DraggedPointIndex == 1)
                _wasRedPointMoved = true;

            // The first update only records the gesture start and schedules activation; it does
            // not commit points or results.
            if (isFirstUpdate)
            {
                _wasTrackingOwnship = AviationMap.Instance.TrackingAirplane;
                // Activation is due 700 ms after the gesture starts; IsActive performs it when
                // next read.
                TimeToActivate = Time.ApplicationTime + Time.FromMilliseconds(700);
                Point1_Start = p1;
                Point2_Start = p2;
                _startDistance = currentDistance;
            }
            else if (IsActive)
            {
                // Each active update pushes visibility out by another hour.
                this.IsVisible = true;
                Point1 = p1;
                Point2 = p2;
                _TransferUpdates();
            }
            else
            {
                // While activation is pending, too much movement cancels it. Cancelling through
                // IsActive = false also zeroes TimeToActivate.
                double distanceDiff = System.Math.Abs(currentDistance - _startDistance);
                // The limit on change in separation is 42 px on small screens and 30 px otherwise;
                // from a start of 100 px, a separation of 135 px gives 35 > 30 and cancels.
                int distanceLimit = Constants.IsSmallScreen ? 42 : 30;
                bool activateDistCheckFlag = distanceDiff > distanceLimit;
                // Cancel if movement is significant
                int moveMaxSquared = 2 * distanceLimit * distanceLimit;
                int deltaX1 = p1.X - Point1_Start.X;
                int deltaY1 = p1.Y - Point1_Start.Y;
                int distSquared1 = (deltaX1 * deltaX1 + deltaY1 * deltaY1);
                int deltaX2 = p2.X - Point2_Start.X;
                int deltaY2 = p2.Y - Point2_Start.Y;
                int distSquared2 = (deltaX2 * deltaX2 + deltaY2 * deltaY2);
                // Either check alone cancels: a change in separation, or either point straying
                // from its start.
                if ((activateDistCheckFlag) || (distSquared1 > moveMaxSquared || distSquared2 > moveMaxSquared))
                {
                    IsActive = false;
                }
            }
        }

        /// <summary>
        /// True while active or while an activation is still pending, which covers the window
        /// between the first update and activation.
        /// </summary>
        public bool IsAcceptingUpdates
        {
            get
            {
                return _isActive || TimeToActivate.Milliseconds > 0L;
            }
        }

        /// <summary>
        /// Ctor is private
        /// </summary>
        private MeasureTool()
        {
            // The pens share one outline color with widths 2 and 8. The static TextBoxOutline is
            // replaced each time an instance is built.
            _outlineColor = new iColor(iColors.Black, iColors.Gray_Lighter2);
            _outlineBrush = iBrush.Create(_outlineColor);
            _quickLine = new iPen(_outlineColor, 2, false);
            _fatLine = new iPen(_outlineColor, 8, false);
            TextBoxOutline = new iPen(_outlineColor, 1, false);
        }
    }
}
