/*
 * Builds the map's vector overlay layers and the callbacks that color them. Each layer is made
 * with LineShapeSectorLayer.Create, given GL and polygon flags, and registered through
 * _AddVectorLayer. These are five special-use airspace layers, the TFR and stadium TFR layers, and
 * MET layers for the main and ADS-B weather databases. TFR shapes that are not active get an
 * alternate fill, and MET shapes get a fill chosen by class and night mode. VectorLayersEnable
 * switches each registered layer on or off from the current mode's configuration, quick-draw state
 * and zoom level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;


using static lorriRo.Airspace;
using static lorriRo.Coordinate;
using static lorriRo.Charts;
using lorriRo.Data;
using lorriRo.Database;
using lorriRo.Forms;
using lorriRo.MapLayers;
using static lorriRo.Map;
using MET = lorriRo.MET;
using pb = global::Google.Protobuf;
using Object = System.Object;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Creates one SUA airspace layer from the shape file path, with a single detail set and
        /// the SUA shape constructor. It marks the layer polygonal and SUA and registers it under
        /// type.
        /// </summary>
        private LineShapeSectorLayer SuaLayerSetup(VectorLayerType type, Map.VectorLayer.Type layerType, string shapeFilename, iPens.PenConfiguration penConfig,
                                          int minZoomLevel, int maxZoomLevel)
        {
            var layer = LineShapeSectorLayer.Create(
                                      layerType,
                                      "",
                                      penConfig,
                                      true, true, true,
                                      SectorTreeSettings.OneDetailSet,
                                      shapeFilename,
                                      new[] { "" },
                                      new int[] { },
                                      Airspace.SUA.ConstructorMethod);
            layer.IsGLEnabled = true;
            layer.IsPolygonal = true;
            layer.IsSuaAirspace = true;
            _AddVectorLayer(type, layer, true, true);
            return layer;
        }
        
        private void SuaLayersLoad(string dataDir)
        {
            _bootLog.Add(".Loading 5 SUA Layers...");
            SuaLayerSetup(VectorLayerType.Warning, VectorLayer.Type.Warning, dataDir + "Shapes/WarningAirspaces", iPens.AirspaceWarning, 2, 9);
            SuaLayerSetup(VectorLayerType.MOA, VectorLayer.Type.MOA, dataDir + "Shapes/MOAAirspaces", iPens.AirspaceMOA, 2, 9);
            SuaLayerSetup(VectorLayerType.Alert, VectorLayer.Type.Alert, dataDir + "Shapes/AlertAirspaces", iPens.AirspaceAlert, 2, 9);
            SuaLayerSetup(VectorLayerType.Restricted, VectorLayer.Type.Restricted, dataDir + "Shapes/RestrictedAirspaces", iPens.AirspaceRestricted, 2, 9);
            SuaLayerSetup(VectorLayerType.Prohibited, VectorLayer.Type.Prohibited, dataDir + "Shapes/ProhibitedAirspaces", iPens.AirspaceProhibited, 2, 9);
            // Changes the color of the shared AirspaceAlert pen object after all five layers have
            // been created with it.
            iPens.AirspaceAlert.Color = (iColor)iColors.Yellow_Dark;
        }

        private void TFRLayerLoad()
        {
            _bootLog.Add(".Load TFR Layer");
            // The TFR layer reads from the weather directory and applies FilterTFRDates. Shapes
            // for which IsTFRInactive returns true are filled with _inactiveTFRFillColor and get
            // darkened outlines.
            TFRLayer = LineShapeSectorLayer.Create(
                                      Map.VectorLayer.Type.TFRs,
                                      "",
                                      iPens.AirspaceTFR,
                                      true, true, true, 
                                      SectorTreeSettings.OneDetailSet,
                                      Constants.WeatherDir + "tfrs",
                                      new[] { "" },
                                      new int[] { },
                                      Airspace.TFR.ConstructorMethod);
            TFRLayer.IsGLEnabled = true;
            TFRLayer.IsPolygonal = true;
            TFRLayer.OutlineColor = iColors.Map.AirspaceTFR_OutlineEdge;
            TFRLayer.GetAlternateFillColor = GetInactiveTFRFillColor;
            TFRLayer.UseAlternateFillColor = IsTFRInactive;
            TFRLayer.DarkenAlternateOutlines = true;
            TFRLayer.IsSuaAirspace = true;
            TFRLayer.SetFilter(Airspace.TFR.FilterTFRDates);

            // The stadium layer reads from the data directory and uses the generic Airspace
            // constructor. It has no filter and no alternate fill.
            TFRStadiumLayer = LineShapeSectorLayer.Create(
                                      Map.VectorLayer.Type.TFRStadium,
                                      "",
                                      iPens.AirspaceTFRStadium,
                                      true, true, true,
                                      SectorTreeSettings.OneDetailSet,
                                      Constants.DataDir + "tfrstadium",
                                      new[] { "" },
                                      new int[] { },
                                      Airspace.ConstructorMethod);
            TFRStadiumLayer.IsGLEnabled = true;
            TFRStadiumLayer.IsPolygonal = true;
            TFRStadiumLayer.OutlineColor = iColors.Map.AirspaceTFRStadium_OutlineEdge;
            TFRStadiumLayer.IsSuaAirspace = true;

            // Both layers are registered only after their properties are set.
            _AddVectorLayer(VectorLayerType.TFR, TFRLayer, true, true);
            _AddVectorLayer(VectorLayerType.TFRStadium, TFRStadiumLayer, true, true);
        }


        /// <summary>
        /// Single base layer for the raw database for all MET data
        /// </summary>
        private void MetLayerLoad()
        {
            var layer = _CreateMetLayer(MET.Suas.Instance, VectorLayer.Type.MET, VectorLayerType.METs, VectorLayer.METLayer);
            layer.IsGLEnabled = true;

           
            // The layer is handed to MET.Suas before Initialize runs.
            MET.Suas.METLayer = layer;
            MET.Suas.Initialize();
        }


        private void AdsbMetLayerLoad()
        {
            var layer = _CreateMetLayer(lorriRo.Adsb.NOTAM.Suas.Instance, VectorLayer.Type.AdsbMET, VectorLayerType.AdsbMETs, VectorLayer.AdsbMETLayer);
            layer.IsGLEnabled = true;
            lorriRo.Adsb.NOTAM.Suas.AdsbMETLayer = layer;
        }

        /// <summary>
        /// Shared setup for the two MET layers. It wraps dbSrc in a GeoShape.Database and builds a
        /// layer whose data path is the data directory plus the layer type's name. The layer starts
        /// disabled and is added to the given clickable-layer list. UseAlternateFillColor always
        /// returns true, so every shape takes its fill from GetAirmetFillColor.
        /// </summary>
        private LineShapeSectorLayer _CreateMetLayer(ISpatialDatabase<GeoShape> dbSrc, VectorLayer.Type vlt, VectorLayerType vlType, List<IClickableLayer> clickLayer)
        {
            _bootLog.Add(".Load Layer: " + vlt);
            var db = new GeoShape.Database("AdsbMETS", dbSrc);

            var layer = LineShapeSectorLayer.Create(vlt, "", new[] { iPens.AirspaceMET, iPens.AirspaceMET },
                                                    true, false, false,
                                                    SectorTreeSettings.OneDetailSet,
                                                    Constants.DataDir + vlt,
                                                    new[] { "" },
                                                    new int[] { },
                                                    Airspace.ConstructorMethod,
                                                    db);

            layer.IsPolygonal = true;
            layer.OutlineColor = iColors.Map.AirspaceTFR_OutlineEdge;
            layer.Enabled = false;

            layer.UseAlternateFillColor = shape => true;
            layer.GetAlternateFillColor = GetAirmetFillColor;
            layer.ZoomLevelForThinOutline = 24;
            _AddVectorLayer(vlType, layer, true, false);
            clickLayer.Add(layer);
            return layer;
        }

        /// <summary>
        /// Matches MetClass exactly, so Turbulence|IFR is recognized only as that exact
        /// combination. Any other combination, an unlisted class or a non-MET shape falls through
        /// to Orange. Night mode uses darker variants, except for the combined class, which is
        /// Orange in both modes.
        /// </summary>
        private ImageUtility.Color565 GetAirmetFillColor(GeoShape shape)
        {
            if (shape is MET.IMetShape)
            {
                var air = (MET.IMetShape)shape;

                if (CurrentState.IsNightMode)
                {
                    switch (air.MetClass)
                    {
                        case MET.ClassTypes.Turbulence | MET.ClassTypes.IFR:
                            return ImageUtility.Color565.Orange;

                        case MET.ClassTypes.Turbulence:
                            return ImageUtility.Color565.OrangeDark;

                        case MET.ClassTypes.Ice:
                            return ImageUtility.Color565.BlueDark;

                        case MET.ClassTypes.IFR:
                            return ImageUtility.Color565.Gray;

                        case MET.ClassTypes.Lightning:
                            return ImageUtility.Color565.YellowDark;

                        case MET.ClassTypes.SIGMET:
                            return ImageUtility.Color565.RedDark;
                    }
                }
                else
                {
                    switch (air.MetClass)
                    {
                        case MET.ClassTypes.Turbulence | MET.ClassTypes.IFR:
                            return ImageUtility.Color565.Orange;

                        case MET.ClassTypes.Turbulence:
                            return ImageUtility.Color565.Orange;

                        case MET.ClassTypes.Ice:
                            return ImageUtility.Color565.Blue;

                        case MET.ClassTypes.IFR:
                            return ImageUtility.Color565.DarkGray;

                        case MET.ClassTypes.Lightning:
                            return ImageUtility.Color565.Yellow;

                        case MET.ClassTypes.SIGMET:
                            return ImageUtility.Color565.Red;
                    }
                }
            }

            return ImageUtility.Color565.Orange;
        }

        /// <summary>
        /// Shapes that are not TFRs never use the alternate fill.
        /// </summary>
        private bool IsTFRInactive(GeoShape shape)
        {
            var tfr = shape as Airspace.TFR;
            if (tfr != null)
            {
                return !tfr.IsActiveNow;
            }
            return false;
        }

        private ImageUtility.Color565 GetInactiveTFRFillColor(GeoShape shape)
        {
            return _inactiveTFRFillColor;
        }

        /// <summary>
        /// Invoked when one or more tiles finish loading.
        /// </summary>
        private void TileBitmapsLoaded(int count)
        {
            // The count is ignored; any completed load just requests a redraw.
            SetMapChanged("TileBitmapsLoaded");
        }

        /// <summary>
        /// Each call sets every registered layer enabled or disabled. A layer is enabled only if
        /// the mode has a config for it and the user has not disabled it. Quick draw must also be
        /// off, or its MaxQuickDrawZoomLevel must be at least ZoomLevel, and ZoomLevelEquiv must
        /// lie within its inclusive draw range. Example: with draw range 5 to 9, a ZoomLevelEquiv
        /// of 9 enables the layer and 10 does not.
        /// </summary>
        private void VectorLayersEnable(MapMode mapMode)
        {
            foreach (var vl in _allVectorLayers)
            {
                var type = vl.Key;
                var layer = vl.Value;

                var enabled = false;
                LayerConfig lc;
                if (mapMode.VectorLayerConfigs.TryGetValue(type, out lc)) // is the layer enabled in this mode?
                {
                    if ((!QuickDrawMode || lc.MaxQuickDrawZoomLevel >= ZoomLevel)
                        && !IsUserDisabled(lc.LayerType))
                    { 
                        if(lc.MinDrawZoomLevel <= ZoomLevelEquiv
                           && lc.MaxDrawZoomLevel >= ZoomLevelEquiv)  // and if in zoom level range?                          
                        {
                            enabled = true;
                        }
                    }
                }
                layer.Enabled = enabled;
            }
        }
    }
}
