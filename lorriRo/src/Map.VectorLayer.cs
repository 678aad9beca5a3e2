/*
 * Defines the abstract base for vector map layers. A layer is built from a Type enum value, which
 * gives it both its Name (the enum text) and a readable ItemTypeName. Subclasses implement
 * Render(Map), which the map calls for each layer. They can queue work on the shared map renderer
 * through AddRenderTask. Enabled raises OnEnabledChanged only when its value actually changes.
 * Static lists hold clickable airspace and MET layers for use across all layers.
 */
namespace lorriRo
{
    public partial class Map
    {
        /// <summary>
        /// Subclasses must implement Render. DontRender is an optional hook that does nothing by
        /// default.
        /// </summary>
        public abstract class VectorLayer
        {
            #region State Data

            /// <summary>
            /// Composite layers set this from their children, and ToString prefixes the description
            /// with "GL-" when it is true.
            /// </summary>
            public bool IsGLEnabled;


            public abstract void Render(Map map);

            internal bool PurgeLabels = true;
            internal bool MandatoryLabels;
            public delegate void LayerChangedEventHandler(VectorLayer layer);

            public event LayerChangedEventHandler LayerChanged;

            private bool _enabled;

            public virtual bool Enabled
            {
                get
                {
                    return _enabled;
                }
                set
                {
                    // The guard means OnEnabledChanged runs only on a real change, so setting the
                    // same value twice is a no-op.
                    if (_enabled != value)
                    {
                        _enabled = value;
                        OnEnabledChanged();
                    }
                }
            }
            protected virtual void OnEnabledChanged()
            {

            }


            private bool _measureRenderTime;
            private string _name = "";

            /// <summary>
            /// Hands the work to the shared map-layer renderer, which runs tasks in order. The bool
            /// it returns comes straight from AddOrderedTask.
            /// </summary>
            protected bool AddRenderTask(string reason, Action<bool> callback, Action action)
            {
                return Renderer.AddOrderedTask(reason, callback, action);
            }

            protected static SKGLRenderer Renderer
            {
                get
                {
                    return Map.Renderer;
                }
            }

            public GeoShape.Type ShapeType { get; protected set; }

            public bool MeasureRenderTime
            {
                get
                {
                    return _measureRenderTime;
                }
                set
                {
                    _measureRenderTime = value;
                }
            }

            #endregion

            #region Helper Methods


            /// <summary>
            /// Name is always the enum text, for example "Roads" for Type.Roads, and cannot be
            /// changed after construction.
            /// </summary>
            public VectorLayer(Type type)
            {
                LayerType = type;
                _name = type.ToString();
                ItemTypeName = GetLayerTypeName(type);
            }
            /// <summary>
            /// Several types share one readable name: Airports and AirportDrawing both give
            /// "Airport", and MET and AdsbMET both give "Airmet/Sigmet". Types without a case, such
            /// as Hydro or Terrain, fall back to their enum text.
            /// </summary>
            public static string GetLayerTypeName(Type type)
            {
                switch (type)
                {
                    case Type.AirplaneLayer:
                        return "Airplane";
                    case Type.AirportDrawing:
                        return "Airport";
                    case Type.Airports:
                        return "Airport";
                    case Type.Alert:
                        return "Alert";
                    case Type.Class_B:
                        return "Class B";
                    case Type.Class_C:
                        return "Class C";
                    case Type.Class_D:
                        return "Class D";
                    case Type.Coastlines:
                        return "Coastline";
                    case Type.FuelPrices:
                        return "Fuel Prices";
                    case Type.DynamicLabels:
                        return "Label";
                    case Type.Destinations:
                        return "Destinations";
                    case Type.Lakes:
                        return "Lake";
                    case Type.Markers:
                        return "Marker";
                    case Type.MOA:
                        return "MOA";
                    case Type.Obstructions:
                        return "Obstruction";
                    case Type.Prohibited:
                        return "Prohibited";
                    case Type.Restricted:
                        return "Restricted";
                    case Type.Rivers:
                        return "River";
                    case Type.RiversAndLakes:
                        return "Water";
                    case Type.Roads:
                        return "Road";
                    case Type.TFRs:
                        return "TFR";
                    case Type.TFRStadium:
                        return "Stadium TFR";
                    case Type.MET:
                        return "Airmet/Sigmet";
                    case Type.AdsbMET:
                        return "Airmet/Sigmet";
                    case Type.Traffic:
                        return "Aircraft";
                    case Type.Warning:
                        return "Warning";
                    case Type.Weather:
                        return "Weather Report";
                    case Type.AirportProcedures:
                        return "Airport Procedures";
                    case Type.GlideRing:
                        return "Glide Range";
                    default:
                        return type.ToString();
                }
            }


            public override string ToString()
            {
                // For a GL-enabled, enabled layer of Type.Roads whose class is RoadLayer, this
                // gives: GL-VecLyr<RoadLayer>'Roads', Enabled.
                var sp = IsGLEnabled?"GL-":"";
                return $"{sp}VecLyr<{GetType().Name}>'{Name}', {((Enabled) ? "Enabled" : "DISABLED!")}";
            }

            /// <summary>
            /// Raises LayerChanged with this layer as the argument, and only if at least one
            /// handler is attached.
            /// </summary>
            protected void OnLayerChanged(VectorLayer layer)
            {
                if (LayerChanged != null)
                {
                    LayerChanged(this);
                }
            }

            /// <summary>
            /// Empty by default. VectorLayerSet overrides it to pass the call on to each child.
            /// </summary>
            public virtual void DontRender(Map map)
            {
            }

            #endregion

            public Type LayerType { get; private set; }

            public string Name { get { return _name; } }
            public string ItemTypeName { get; private set; }

            /// <summary>
            /// These lists are static and readonly, so every layer and every map share the same
            /// instances.
            /// </summary>
            public static readonly List<AviationMap.IClickableLayer> AirspaceLayers =
        new List<AviationMap.IClickableLayer>();

            public static readonly List<AviationMap.IClickableLayer> METLayer =
                new List<AviationMap.IClickableLayer>();

            public static readonly List<AviationMap.IClickableLayer> AdsbMETLayer =
                new List<AviationMap.IClickableLayer>();

            #region VectorLayer Types
            /// <summary>
            /// The enum is stored as a byte, so it can hold at most 256 values. Each member's
            /// numeric value comes from its position, so inserting a member shifts the values of
            /// every member after it.
            /// </summary>
            public enum Type : byte
            {
                AirplaneLayer,
                Airports,
                AirportDrawing,
                ExtendedRunways,
                Roads,
                Rivers,
                Lakes,
                RiversAndLakes,
                Hydro,
                Islands,
                IslandLakes,
                LandOutline,
                Warning,
                MOA,
                Alert,
                Restricted,
                Prohibited,
                Class_B,
                Class_C,
                Class_D,
                TFRs,
                TFRStadium,
                MET,
                AdsbMET,
                Weather,
                Traffic,
                Nexrad,
                Lightning,
                Radar,
                AirportProcedures,
                DynamicLabels,
                Markers,
                Route,
                FlightHistory,
                SavedFlightHistory,
                Coastlines,
                States,
                ElevationHighlights,
                Obstructions,
                Navaids,
                Winds,
                Clouds,
                AirportImages,
                FuelPrices,
                MercatorTiles,
                DebugProjection,

                SketchPad,
                SketchPlate,
                SketchMap,
                RealPlan,   
                GlideRing,
                Destinations,
                Terrain,
            }
            #endregion
        }
    }
}
