/*
 * Draws a georeferenced chart plate onto the map and builds the popup option menus for charts,
 * airport diagrams and pinned plates. _Render runs under the controller lock: it finds the screen
 * point of the chart's georef center, the zoom and the combined rotation, and records the rotated
 * corners on the current chart through _DetermineOutline. It rebuilds the Skia surface only when
 * opacity or a dirty flag has changed, then draws it. The static ShowActiveChartOptions works out
 * an airport and chart from several sources, then either hands off to the active layer's instance
 * menu or builds a generic "Show Plates" menu. Menu callbacks take (Coordinate, Point, tag), and
 * share static state such as the FileSet fullscreen defaults, CurrentState settings and
 * _showOptionsPretendItIsRendering.
 */
namespace lorriRo
{
	using System.Drawing;
	using SkiaSharp;
	using System.Collections.Generic;
	using System;
	using ILoadedProcedure = lorriRo.ArincDB.ILoadedProcedure;
	using IProcedure = lorriRo.ArincDB.IProcedure;
    using System.Linq;
    using Global = lorriRo.Application;
	using ImageLayer = lorriRo.MapLayers.ImageLayer;
	using ContextOptionsForm = lorriRo.Forms.ContextOptionsForm;
	using License = lorriRo.Licensing.License;

    public partial class Charts
	{
		/// <summary>
		///     A map overlay layer that can render an aviation chart/plate (TPP - TerminalFacility Approach Procedure)
		/// </summary>
		public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
		{
			#region helper_functions

            /// <summary>
            /// Computes the four screen corners of the image after it is scaled and rotated about
            /// destOrigin, turns them into map coordinates and stores them on CurrentChart.
            /// srcOrigin is the image's half-width and half-height. For example, with no rotation,
            /// zoom 1, a 200x100 image and destOrigin (500,300), srcOrigin is (100,50) and the
            /// corners come out as (400,250), (600,250), (600,350) and (400,350).
            /// </summary>
            private void _DetermineOutline(Map map, Point destOrigin, Point srcOrigin, double zoomAmt, Angle imageRotation)
			{
				double cos = imageRotation.CosOf();
				double sin = imageRotation.SinOf();
				// Corner 1 is the center minus the rotated half-extent (x, y), which gives the
				// top-left corner; the (int) casts truncate each offset toward zero.
				int b1x = destOrigin.X - (int) (zoomAmt * ( cos * srcOrigin.X - sin * srcOrigin.Y));
				int b1y = destOrigin.Y - (int) (zoomAmt * ( cos * srcOrigin.Y + sin * srcOrigin.X));

				// Corner 2 is the center plus the rotated vector (x, -y), written here as a
				// subtraction of its negation; this gives the top-right corner.
				int b2x = destOrigin.X - (int) (zoomAmt * ( -cos * srcOrigin.X - sin * srcOrigin.Y));
				int b2y = destOrigin.Y - (int) (zoomAmt * ( cos * srcOrigin.Y - sin * srcOrigin.X));

				// Corner 3 mirrors corner 1 through the center (bottom-right), and corner 4
				// mirrors corner 2 (bottom-left).
				int b3x = destOrigin.X + (int) (zoomAmt * ( cos * srcOrigin.X - sin * srcOrigin.Y));
				int b3y = destOrigin.Y + (int) (zoomAmt * ( cos * srcOrigin.Y + sin * srcOrigin.X));

				int b4x = destOrigin.X + (int) (zoomAmt * ( -cos * srcOrigin.X - sin * srcOrigin.Y));
				int b4y = destOrigin.Y + (int) (zoomAmt * ( cos * srcOrigin.Y - sin * srcOrigin.X));

				Coordinate c1 = map.Projection.ScreenXYToCoord(b1x, b1y);
				Coordinate c2 = map.Projection.ScreenXYToCoord(b2x, b2y);
				Coordinate c3 = map.Projection.ScreenXYToCoord(b3x, b3y);
				Coordinate c4 = map.Projection.ScreenXYToCoord(b4x, b4y);
				// The rectangle is built from all four rotated corners, so a rotated chart's
				// recorded area follows its tilted outline.
				GeoRectangle geo = new(c1, c2, c3, c4);

				CurrentChart.LastRenderedGeoArea = geo;

				CurrentChart.LastRenderedTopLeftCorner = c1;	// after rotation
				CurrentChart.LastRenderedTopRightCorner = c2;	// after rotation
				CurrentChart.LastRenderedBottomLeftCorner = c4;	// after rotation

				// The flight plan is saved only when this chart was flagged for it, and only after
				// the corners above have been stored on the chart.
				if (CurrentChart == _saveFlightPlanAfterNextRender)
				{
					if (CurrentState.FlightPlan != null)
						CurrentState.FlightPlan.Save();
				}
			}

			/// <summary>
			/// Wraps a latitude and longitude pair into a Coordinate and defers to the Coordinate
			/// overload.
			/// </summary>
			private Point _GetPoint(Map map, Coordinate1 lt, Coordinate1 lg)
			{
				Coordinate coord = new(lt, lg);
				return _GetPoint(map, coord);
			}

			/// <summary>
			/// Maps a geographic coordinate to a screen pixel through the map projection's precise
			/// conversion.
			/// </summary>
			private Point _GetPoint(Map map, Coordinate c)
			{
				int globalX;
				int globalY;
				map.Projection.CoordToScreenXY_Precise(c, out globalX, out globalY);
				return new Point(globalX, globalY);
			}
			#endregion

			/// <summary>
			/// Draws the chart for one frame. The work happens inside Controller.Lock, so it never
			/// overlaps other code that takes the same lock. Nothing is drawn unless both a current
			/// chart and georef info are present.
			/// </summary>
			private unsafe void _Render(Map map, uint opacity100)
			{
				Lock.Execute(Controller.Lock, "GeoefPlateLayer.Render", () =>
				{
					if (CurrentChart != null && _georefInfo != null)
					{
						// Becoming the active layer triggers a zoom-level refresh, and only when
						// the active layer actually changes.
						if (ActiveLayer != this)
						{
							ActiveLayer = this;
							AviationMap.Instance.ShowZoomLevel();
						}

						// get screen coord of the center (so we know where to insert the image into the dest)
						map.Projection.CoordToScreenXY_Precise(_georefInfo.CenterLocation, out int centerScreenXDst, out int centerScreenYDst);

						// The same zoom factor is used for the outline, the draw call and the
						// visibility box, so all three agree.
						double zoomAmt = GetZoomAmt(map);

						Rectangle fullScreen = new(0, 0, _chartImage.Width, _chartImage.Height);

						Point srcOrigin = new(_chartImage.Width / 2, _chartImage.Height / 2);

						Point destOrigin = new(centerScreenXDst, centerScreenYDst);
						Angle imageRotation = map.MapInfo.Rotation;
						// The chart's own georef rotation is added to the map rotation only when
						// it is a multiple of 90 degrees, or when the map is not in
						// NonGeorefPlates mode. For example, map 10° with chart 90° gives 100°; a
						// chart at 37° in NonGeorefPlates mode leaves just the map's 10°.
						if (_georefInfo.Rotation.BaseUnits != 0)
						{
							if (_georefInfo.Rotation.Degrees % 90 == 0 || AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
								imageRotation.BaseUnits += _georefInfo.Rotation.BaseUnits;
						}

						_DetermineOutline(map, destOrigin, srcOrigin, zoomAmt, imageRotation);
						// The draw anchor is destOrigin moved up and left by zoomAmt pixels on
						// each axis.
						float halfOffSetFromCenter = (float)(1f * zoomAmt);
						SKPoint topLeftPoint = new(destOrigin.X - halfOffSetFromCenter, destOrigin.Y - halfOffSetFromCenter);

						Graphics graphics = map.ImageManager.BaseImageG;

						// The GPU surface is rebuilt only when the bitmap alpha is dirty, the
						// surface is marked dirty, or the opacity has changed since the last
						// rebuild. An unchanged frame reuses the existing surface.
						if (IsSKBitmapAlphaDirty || _isGLSurfaceDirty || _lastOpacity != opacity100)
						{
							// The new opacity is recorded before the pixels are changed, so the
							// next frame at the same opacity skips this block.
							_lastOpacity = opacity100;
							IsSKBitmapAlphaDirty = false;
							if (!Controller.IsOpacityMaskDisabled)		// no mask of this image's size (a legend, a chart too large for it)
								Controller.ApplyOpacityToPlate(opacity100, Controller.OpacityMask, _chartImage.pBits);
							// The old surface is disposed before it is replaced, so each rebuild
							// holds one surface at a time.
							if (_chartSKSurface != null)
							{
								_chartSKSurface.Dispose();
							}
							_surfaceSize = new SKSizeI(_chartSKBitmap.Width, _chartSKBitmap.Height);
							// The surface is sized from _chartSKBitmap with unpremultiplied alpha,
							// and the bitmap is copied onto it at the origin.
							_chartSKSurface = Bitmap.CreateSurface("PlateLayer", _surfaceSize.Width, _surfaceSize.Height, alphaType: SKAlphaType.Unpremul);
							_chartSKSurface.Canvas.DrawBitmap(_chartSKBitmap, 0, 0);
							_isGLSurfaceDirty = false;
						}

						int po = Environment.TickCount;
						// The call passes rotation in radians and a fixed 100 as its last
						// argument; opacity100 itself is not passed here. TickCount brackets the
						// call so its duration in milliseconds reaches DebugTimer.
						graphics.DrawSurfaceGL(_chartSKSurface, _surfaceSize, topLeftPoint, (float)imageRotation.InRadians(), (float)zoomAmt, 100);
                        DebugTimer.SetEventResult("Drawing Plate", Environment.TickCount - po);

						// This is a one-shot check: the flag is cleared after one pass, whether or
						// not the map was moved.
						if (_ensureVisibleNextRender)
						{
							// Should calculate so half the diagonal line of the new sized rotated image.
							double cos = imageRotation.CosOf();
							double sin = imageRotation.SinOf();
							// Builds the axis-aligned box of the rotated, zoomed image. For
							// example, a 200x100 image at 90° and zoom 2 gives a width of
							// (0+100)*2 = 200 and a height of (200+0)*2 = 400.
							int width = (int) ((Math.Abs(_chartImage.Width * cos) + Math.Abs(_chartImage.Height * sin)) * zoomAmt);
							int height = (int) ((Math.Abs(_chartImage.Width * sin) + Math.Abs(_chartImage.Height * cos)) * zoomAmt);
							Rectangle r = new(centerScreenXDst - width / 2, centerScreenYDst - height / 2, width, height);
							// The map recenters on the chart only when the box misses the screen
							// rectangle entirely. ForcedLocationChange is set alongside the new
							// center.
							if (!_screenRect.IntersectsWith(r))
							{
								map.MapInfo.CenterLocation = _georefInfo.CenterLocation;
								map.ForcedLocationChange = true;
							}
							_ensureVisibleNextRender = false;
						}
					}
				});
			}


			#region Chart Options, (fullscreen mode, move to top left corner diagram, close)

			/// <summary>
			///     Shows the chart options menu for the active chart or the nearest airport.
			/// </summary>
			/// <param name="mouseLoc"> Screen location of the menu</param>
			/// <param name="wasPlatesButtonClicked"></param>
			public static void ShowActiveChartOptions(Point mouseLoc, bool wasPlatesButtonClicked)
			{
				// Delegates with no specific airport and autoLoad off.
				ShowActiveChartOptions(mouseLoc, Airport.Header.Null, wasPlatesButtonClicked, false);
			}

			/// <summary>
			///     Shows the chart options menu for the active chart or the nearest airport.
			/// </summary>
            /// <param name="mouseLoc"> Screen location of the menu</param>
			/// <param name="airport"> if 3 or 4 char code, main purpose is to get the least amount of plates</param>
			/// <param name="wasPlatesButtonClicked"></param>
			public static void ShowActiveChartOptions(Point mouseLoc, Airport.Header airport, bool wasPlatesButtonClicked, bool autoLoad)
			{
				// The airport is resolved in order: the caller's argument, then the
				// context-options selection, then, when zoom is 19 or less, the active chart's
				// airport or the nearest take-off airport in view. hasSpecificAirport records only
				// whether the caller supplied one.
				bool hasSpecificAirport = airport.IsValid;
				if (!hasSpecificAirport)
					if (UI.Instance.AreContextOptionsShowing)
						if (ContextOptionsForm.Instance.SelectedAirport.IsValid)
							airport = ContextOptionsForm.Instance.SelectedAirport;

				if (airport.IsNull)
					if (AviationMap.Instance.ZoomLevel <= 19)
					{
						GeorefPlateLayer activeDiagram = Charts.Controller.ActiveLayer;
						if (activeDiagram != null && activeDiagram.IsShowing && activeDiagram.CurrentChart != null)
						{
							airport = activeDiagram.CurrentChart.Airport;
						}
						else
						{
							// Searches route waypoints that are take-off locations with an airport
							// inside the extended map bounds, and keeps the one closest to the
							// modified map center. Starting at Distance.MaxValue lets the first
							// match win. An empty route leaves the airport null.
							GeoRectangle vicinity = AviationMap.Instance._map.MapInfo.ExtendedGeoMbr;
							Waypoint closestWaypoint = null;
							Distance closestSquared = Distance.MaxValue;
							FlightPlan fp = CurrentState.FlightPlan;
                            foreach (Waypoint wp in fp.Route)
							{
								if (wp.IsTakeOffLocation && wp.HasAssociatedAirport)
								{
                                    if (vicinity.ContainsCoord(wp.Location))
                                    {
                                        Distance dist = Utilities.Geo.FindDistance(AviationMap.Instance.ModifiedCenterLocation, wp.Location);
										if (dist < closestSquared)
										{
											closestSquared = dist;
											closestWaypoint = wp;
										}
									}
								}
							}

                            if (closestWaypoint?.AirportTypeInfo != null)
                            {
                                airport = closestWaypoint.AirportTypeInfo.Airport;
                            }
						}
					}

                // When the image layer is rendering or the map is in zoomed airport view, this is
                // true outright; otherwise it depends on a valid close-up airport being in view.
                bool isAirportViewMode = (!ImageLayer.IsInstanceRendering && !AviationMap.Instance.IsZoomedAirportView) ? AviationMap.Instance.GetCloseupAirportInView().IsValid : true;
                // If an active layer exists and a chart is already trying to show, or an airport
                // diagram is available, the active layer's own options menu is shown instead of
                // the generic Show Plates menu. That path dereferences ActiveLayer.
                if (!UI.Instance.IsFlightPlanFormShown && ActiveLayer != null && (ActiveLayer.IsTryingToShow || (isAirportViewMode && ImageLayer.Instance.CurrentAirport.IsValid && ImageLayer.Instance.CurrentAirport.MoreInfo.HasDiagram)))
                {
                    if (airport.IsNull && isAirportViewMode)
						airport = ImageLayer.Instance.CurrentAirport;

					// The instance menu replaces the generic menu entirely, so nothing below runs
					// on this path.
					ActiveLayer._ShowActiveChartOptions(mouseLoc, airport, wasPlatesButtonClicked);
					return;
				}

				PopupMenu m = new("Show Plates", Coordinate.Null, mouseLoc);
				// The plate overlay's last chart is preferred, and an onscreen pinned plate for
				// the airport is the fallback.
				FileSet chart = PlateOverlay?.LastChart;

				if (chart == null)
					chart = CurrentState.FlightPlan.FindOnscreenPinnedPlate(airport);
                
				// With still no airport, it is taken from the chart, or from the image layer when
				// that is rendering. A chart whose airport code then differs from the chosen
				// airport is dropped, so the menu never mixes two airports.
				if (airport.IsNull)
				{
					if (chart != null)
					{
                        if (ImageLayer.IsInstanceRendering)
						{
                            airport = ImageLayer.Instance.CurrentAirport;
                        }
						else
						{
							airport = chart.Airport;
						}
					}
					else
					{
						airport = ImageLayer.Instance?.CurrentAirport ?? Airport.Header.Null;
					}

					if (airport.IsValid && chart != null)
					{
						if (chart.Airport.AirportCode != airport.AirportCode)
							chart = null;
					}
				}

				if (airport.IsValid)
				{
					// The nearest-pin search is skipped when the chart is already showing on the
					// active layer.
					if (!(chart != null && Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsShowing && Charts.Controller.ActiveLayer.CurrentChart == chart))
                    {
						GeoRectangle vicinity = AviationMap.Instance._map.MapInfo.ExtendedGeoMbr;
						// It runs only when the airport lies outside the extended view and the
						// caller did not name one. Among pinned plates whose airport is in view,
						// the nearest by squared distance replaces both airport and chart; with
						// none in view, both stay unchanged.
						if (!vicinity.ContainsCoord(airport.Location) && !hasSpecificAirport) // then search for the closest!
						{
							Coordinate modCenter = AviationMap.Instance.ModifiedCenterLocation;
							long closestSquared = long.MaxValue;

							foreach (FileSet pin in CurrentState.FlightPlan.PinnedPlates)
							{
								Airport.Header pinAirport = pin.Airport;
								Coordinate pinCoord = pinAirport.Location;
								if (vicinity.ContainsCoord(pinCoord))
								{
									long distSquared = Utilities.Geo.FindDistance_SquaredUnits(modCenter, pinCoord);
									if (distSquared < closestSquared)
									{
										closestSquared = distSquared;
										airport = pin.Airport;
										chart = pin;
									}
								}
							}
						}
					}
				}

				// "Load Approach" is offered only without autoLoad, with an IFR-procedure license,
				// for a landing waypoint of this airport at route index above 1 that has no loaded
				// approach, when the airport has approaches and the plate browser is closed. It is
				// highlighted as the suggested choice.
				if (!autoLoad && License.Instance.SupportsIFRProcedures)
				{
					if (airport.IsValid)
					{
						Waypoint wp = CurrentState.FlightPlan.FindAirportWaypoint(airport.AirportCode);
						if (wp != null)
						{
							if (wp.IsAirportLanding)
							{
								Waypoint.WaypointTypeInfo.AirportWaypointInfo wpInfo = wp.AirportTypeInfo;
								if (wp.Index > 1)
								{
									if (wpInfo != null && wpInfo.LoadedApproach == null)
									{
										ArincDB.AirportProcedures p = ArincDB.Instance.GetProceduresForAirport(airport);
										if (p != null && p.Approaches.Count > 0 && !UI.Instance.IsPlateBrowserShowing) // the plate browser already shows the approaches
										{
											m.AddItem("Load Approach: " + airport.AirportCode, Menu.GetChartMenuIcon(Charts.Type.Approach, false), wp, Menu._SelectLoadApproach);
											m.HighlightLastItem();
										}
									}
								}
							}
						}
                    }
                }

				_ShowPinnedPlateOptions(m, airport, chart, false);

                // An empty menu is filled with the full set of more-plates options; otherwise a
                // single "More Plates" entry is added for IFR licenses.
                if (m.MenuItemsCount == 0)
					Menu.AddMorePlatesOptions(m, null, airport, null, false, true, autoLoad, wasPlatesButtonClicked);
				else if (License.Instance.IncludesIFR)
					m.AddItem("More Plates", "SmallMenuPlates.png", airport, Menu._SelectMorePlates);

                if (CurrentState.App.AlwaysShowPlateOptions && wasPlatesButtonClicked)
                    m.AddItem("Hide This Button", "Hide", _HidePlatesButton);

                // A menu with exactly one item is skipped, and plate-type selection opens directly
                // instead.
                if (m.MenuItemsCount == 1)
					Menu.SelectPlateType(null, airport, null, false, true, autoLoad, wasPlatesButtonClicked);
				else
					m.Show();
			}

			/// <summary>
			/// Confirmation is asked only when the flight plan has plates, and "No" aborts before
			/// anything changes. Without plates, the button hides at once.
			/// </summary>
			private static void _HidePlatesButton(Coordinate coord, Point mouseLoc, object tag)
            {
                if (CurrentState.FlightPlan.HasPlates)
                {
                    iMessageBox.HighlightButtonIndex = 2;
                    if (iMessageBox.ShowModal(null, "Do you want to hide this Plates button?\n\n(Hiding this 'Plates' button reclaims screen-space.  This button comes back when you view another plate.)", "Hide Plates Button?", iMessageBox.Buttons.YesNo, "Hide it", "Keep it") == iDialogResult.No)
                        return;
                }

				// Clears the active layer's chart, then turns off the always-show flag before
				// visibility is recomputed, so the refresh sees the new setting.
				Charts.Controller.ActiveLayer?.Controller.ShowChart(null, false);
				CurrentState.App.AlwaysShowPlateOptions = false;
				CurrentState.App.SetComponentVisibility();
            }

			private static void _ShowMostRecentPlate(Coordinate coord, Point mouseLoc, object tag)
            {
                // Switches the map mode to the plate overlay's most recent chart.
                Controller.SetMapModeToChart(PlateOverlay.LastChart);
            }

			private static void _ShowDiagram(Coordinate coord, Point mouseLoc, Airport.Header airport)
			{
				// Zooms to the airport's diagram first, then shows it through the smart path using
				// the airport's details.
				FlightPlan.ZoomToDiagram(coord, mouseLoc, airport);
				_ShowDiagram_Smart(coord, mouseLoc, airport.MoreInfo);
			}

			/// <summary>
			/// Adds menu items for one airport: an "Show Apt Diagram" entry, then its pinned
			/// plates. Nothing is added when there is no plate overlay.
			/// </summary>
			public static void _ShowPinnedPlateOptions(PopupMenu menu,
													   Airport.Header airport, FileSet chart, bool showPinned)
			{
				FlightPlan flt = CurrentState.FlightPlan;
				if (Controller.PlateOverlay != null)
				{
					string titleHeaderPrefix = airport.AirportCode + " - ";
					// The diagram entry appears only when no diagram or NonGeorefPlates view is
					// already up, the airport is in the flight plan, and it has a diagram.
					if (ActiveLayer == null || !(ActiveLayer.IsShowingGeoAptDiagram || AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates))
						if (flt.ContainsAirport(airport.AirportCode) && airport.MoreInfo.HasDiagram)
							menu.AddItem(titleHeaderPrefix + "Show Apt Diagram", "Chart_AirportDiagram_G", airport, _ShowDiagram);

					if (flt.PinnedPlates.Count > 0)
					{
						List<FileSet> nonLoadedPinnedPlates = new List<FileSet>(flt.PinnedPlates.Count);
						List<FileSet> loadedPinnedPlates = new(flt.PinnedPlates.Count);
						// Pinned plates are matched by airport code and split by whether their
						// procedure is loaded in the flight plan.
						foreach (var plt in flt.PinnedPlates)
							if (plt.Airport.AirportCode == airport.AirportCode)
								if (flt.IsProcedureLoaded(plt))
									loadedPinnedPlates.Add(plt);
								else
									nonLoadedPinnedPlates.Add(plt);


						// Returns early when the airport has no pinned plates.
						if (loadedPinnedPlates.Count + nonLoadedPinnedPlates.Count == 0)
							return;

						int shownCount = 0;
						bool showCheckMarkOnLast = false;

						bool thisIsTheActiveChart = chart != null && Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsShowing && Charts.Controller.ActiveLayer.CurrentChart == chart;
						bool activeDiagramIsTryingToShow = Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsTryingToShow;
						// Only plates with a loaded procedure become menu items. The passed chart
						// is left out while the active layer is trying to show, to avoid offering
						// the chart already coming up.
						foreach (FileSet plt in loadedPinnedPlates)
						{
							if (!activeDiagramIsTryingToShow || plt != chart)
							{
								shownCount++;
								string pathId = flt.GetPathID(plt);
								// A path id becomes a bracketed suffix, so "RW27" gives " [RW27]";
								// an empty id or "---" adds nothing.
								string pID = string.IsNullOrEmpty(pathId) || pathId == "---" ? "" : (" [" + pathId + "]");
								menu.AddItem(titleHeaderPrefix + "Show " + plt.ChartType.ToString() + ":\n" + plt.NiceName + pID,
											 Menu.GetChartMenuIcon(plt), plt, Menu.SelectChart);
								if (!showCheckMarkOnLast)
									menu.HighlightLastItem();
							}
						}
					}
				}
			}

            private void _ShowActiveChartOptions(Point mouseLoc, Airport.Header airport, bool wasPlatesButtonClicked)
			{
				// Passes the current chart only while this layer is showing; otherwise the public
				// overload has to find one.
				var cc = IsShowing ? CurrentChart : null;
                ShowActiveChartOptions(cc, mouseLoc, airport, wasPlatesButtonClicked);
			}

            public void ShowActiveChartOptions(FileSet currentChart, Point mouseLoc, Airport.Header airport, bool wasPlatesButtonClicked)
            {
                // When the given chart belongs to another airport, or is missing, the onscreen
                // pinned plate for the requested airport replaces it.
                if (airport.IsValid)
                    if (currentChart == null || currentChart.Airport.AirportCode != airport.AirportCode)
                        currentChart = CurrentState.FlightPlan.FindOnscreenPinnedPlate(airport);

                // A valid airport with no chart goes straight to plate-type selection.
                if (currentChart == null && airport.IsValid)
                {
                    Menu.SelectPlateType(currentChart, airport, null, false, true, false, wasPlatesButtonClicked);
                    return;
                }

                bool isRenderingActiveChart = currentChart != null && ActiveLayer.IsShowing || _showOptionsPretendItIsRendering;
                // The pretend flag is a one-shot set by ToggleDiagramFullscreenMode when leaving
                // fullscreen. It is consumed here, so only the next menu sees it.
                _showOptionsPretendItIsRendering = false;
                if (!isRenderingActiveChart || currentChart == null)
                {
                    // Falls back to the diagram of the zoomed airport, then to the close-up
                    // airport in view, when no chart is rendering. A missing diagram in both
                    // leaves the chart null, and the method returns.
                    bool foundZoomedDiagram = false;
                    if (AviationMap.Instance.IsZoomedAirportView)
                    {
                        Airport.Header zoomedAirport = ImageLayer.Instance.CurrentAirport;
                        if (zoomedAirport.MoreInfo.HasDiagram)
                        {
                            zoomedAirport = ImageLayer.Instance.CurrentAirport;
                            currentChart = zoomedAirport.MoreInfo.GetAirportDiagram();
                            foundZoomedDiagram = true;
                        }
                    }

                    if (!foundZoomedDiagram)
                    {
                        Airport.Header ah = AviationMap.Instance.GetCloseupAirportInView();
                        if (ah.IsValid && ah.MoreInfo.HasDiagram)
                            currentChart = ah.MoreInfo.GetAirportDiagram();
                    }
                }

                if (currentChart == null)
                    return;

                // The mouse location and chart are kept in fields for later menu actions.
                _showOptionsMouseLoc = mouseLoc;
                _showOptionsLastChart = currentChart;

                if (airport.IsNull)
                    airport = currentChart.Airport;

                string titleHeaderPrefix = currentChart.AirportCode + " - ";
                bool isCurrentState = CurrentState.FlightPlan != null;
                bool hasWaypoint = isCurrentState && (CurrentState.FlightPlan.Route.Count > 0);
                bool isPlateBrowserShowing = UI.Instance.IsPlateBrowserShowing;
                // Georeferenced diagrams get a "Diagram Options" menu; every other chart gets
                // "Plate Options".
                if (currentChart.IsGeorefDiagram)
                {
                    PopupMenu m = new(titleHeaderPrefix + "Diagram Options", Coordinate.Null, mouseLoc);
                    // An on-map diagram that is hidden or not rendering offers a show entry,
                    // labelled by the fullscreen default. One that is showing offers hide and an
                    // unchecked fullscreen toggle.
                    if (currentChart.HasGeorefInfoAndNotFullscreen)
                    {
                        if (HideAptDiagram || !isRenderingActiveChart)
                        {
                            string option = (FileSet.DefaultDiagramsToFullscreen ? "Fullscreen Apt Diagrm: " : "Show Apt Diagrm: ") + currentChart.AirportCode;
                            m.AddItem(option, "Chart_AirportDiagram_G", airport.MoreInfo, _ShowDiagram_Smart);
                        }
                        else
                        {
                            m.AddItem("Hide Apt Diagram", "Hide", _HideDiagram);
                            m.AddItem("Fullscreen Diagram Mode", m.CheckImage(false), airport.MoreInfo, ToggleDiagramFullscreenMode);
                        }
                    }
                    else
                    {
                        // A fullscreen or non-georef diagram offers "Back to Map" as the
                        // highlighted choice, plus a checked fullscreen toggle when fullscreen
                        // display is on. Both are suppressed while the plate browser is open.
                        if (!isPlateBrowserShowing)
                        {
                            m.AddItem("Back to Map", ImPath.UI("Back.png"), _GoBackToMap);
                            m.HighlightLastItem();
                            if (FileSet.ShowInFullScreen)
                                m.AddItem("Fullscreen Diagram Mode", m.CheckImage(true), airport.MoreInfo, ToggleDiagramFullscreenMode);
                        }
                    }

                    if (lorriRo.Licensing.License.Instance.IncludesIFR && !UI.Instance.IsPlateBrowserShowing)
                    {
                        _ShowPinnedPlateOptions(m, airport, currentChart, false);
                        m.AddItem("More Plates", "SmallMenuPlates.png", airport, Menu._SelectMorePlates);
                    }

                    // An on-map diagram gets opacity settings showing the current percentage; a
                    // fullscreen one gets a color-inversion toggle.
                    if (isRenderingActiveChart)
                    {
                        if (currentChart.HasGeorefInfoAndNotFullscreen)
                            m.AddItem("Set Opacity/Color (" + Charts.Controller.ActiveLayer.Opacity + "%)", ImPath.UI("Settings.png"), _SetOpacity);
                        else
                            m.AddItem("Invert Colors (Fullscreen)", m.CheckImage(ActiveLayer.AreColorsInverted), currentChart, _InvertColors);
                    }

                    if (HideAptDiagram)
                    {
                        // The hide-button entry reads "This" when the plates button opened the
                        // menu, and "Plates" otherwise.
                        if (CurrentState.App.AlwaysShowPlateOptions && !isRenderingActiveChart)
                        {
                            m.AddItem("Hide " + (wasPlatesButtonClicked ? "This" : "Plates") + " Button", "Hide", _HidePlatesButton);
                        }
                    }

                    m.Show();
                }
                else
                {
                    PopupMenu m = new(titleHeaderPrefix + "Plate Options", Coordinate.Null, mouseLoc);

                    // An on-map plate that is not a diagram offers hide and an unchecked
                    // fullscreen toggle. Showing plates on the map must be enabled and the plate
                    // browser closed.
                    if (currentChart.HasGeorefInfoAndNotFullscreen && CurrentState.Settings.ShowPlatesOnMap && !UI.Instance.IsPlateBrowserShowing)
                    {
                        if (!currentChart.IsDiagram)
                        {
                            m.AddItem("Hide Approach Plate", "Hide", _HideApproaches);
                            m.AddItem("Fullscreen Approach Mode", m.CheckImage(false), currentChart, _TogglePlateFullscreenMode);
                        }
                    }
                    else if (!isPlateBrowserShowing && isRenderingActiveChart)
                    {
                        m.AddItem("Back to Map", ImPath.UI("Back.png"), _GoBackToMap);
                        m.HighlightLastItem();
                        if (FileSet.ShowInFullScreen)
                            m.AddItem("Fullscreen Approach Mode", m.CheckImage(true), currentChart, _TogglePlateFullscreenMode);
                    }

                    if (!isPlateBrowserShowing)
                    {
                        // The layer's own CurrentChart is preferred over the parameter when
                        // listing pinned plates.
                        _ShowPinnedPlateOptions(m, airport, CurrentChart ?? currentChart, false);
                    }
                    // The load entry appears only when the procedure can be loaded and the
                    // parameter is this layer's current chart. It is checked and labelled "Loaded"
                    // when the procedure is already loaded; both labels open the plate browser.
                    if (!isPlateBrowserShowing && CurrentState.FlightPlan.CanProcedureBeLoaded(currentChart, true) && CurrentChart == currentChart)
                    {
                        if (CurrentState.FlightPlan.IsProcedureLoaded(currentChart, true))
                            m.AddItem(currentChart.ChartType.ToString() + " Loaded:\n" + currentChart.NiceName, m.CheckImage(true), currentChart, _ToggleProcedureLoading);
                        else
                            m.AddItem("Load " + currentChart.ChartType.ToString() + ":\n" + currentChart.NiceName, m.CheckImage(false), currentChart, _ToggleProcedureLoading);
                    }

                    if (!isPlateBrowserShowing && lorriRo.Licensing.License.Instance.IncludesIFR)
                        m.AddItem("More Plates", "SmallMenuPlates.png", currentChart, _ViewMorePlates);

                    // Opacity and inversion depend on this layer showing, not on the rendering
                    // flag used for the diagram menu.
                    if (IsShowing)
                    {
                        if (currentChart.HasGeorefInfoAndNotFullscreen)
                            m.AddItem("Set Opacity/Color (" + Charts.Controller.ActiveLayer.Opacity + "%)", ImPath.UI("Settings.png"), _SetOpacity);
                        else
                            m.AddItem("Invert Colors (Fullscreen)", m.CheckImage(ActiveLayer.AreColorsInverted), currentChart, _InvertColors);
                    }

                    AddPlateSketchMenuOption(m, currentChart);

                    m.Show();
                    m.Closed += menu_Closed;
                }
            }

			/// <summary>
			/// return true if added
			/// </summary>
			/// <param name="menu"></param>
			/// <param name="currentChart"></param>
			/// <returns></returns>
			public static bool AddPlateSketchMenuOption(PopupMenu menu, FileSet currentChart)
			{
				// The sketch entry is added only when the active layer is showing, sketch mode is
				// enabled and the map is in NonGeorefPlates mode. The method returns true in
				// exactly that case.
				if (Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsShowing)
                    if (Constants.IsSketchModeEnabled)
                    {
                        if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
                        {
                            menu.AddItem("Sketch On Plate", "SketchMode", currentChart, _StartSketchMode);
                            // The menu's back button is relabelled by sketch visibility: "Hide
                            // Sketch" with a close icon while sketches show, "Show Sketch"
                            // otherwise.
                            if (CurrentState.Settings.ShowSketchesOnMap)
                            {
                                menu._form.CustomBackText = "Hide\nSketch";
                                menu._form.CustomBackIcon = ImPath.UI("Close.png");
                            }
                            else
                            {
                                menu._form.CustomBackText = "Show\nSketch";
                                menu._form.CustomBackIcon = ImPath.FindIcon;
                            }

                            // The back button toggles sketches only when a sketch already exists
                            // for this chart; otherwise its method is left as it was.
                            if (lorriRo.Sketching.SketchLayer.PlateLayer.DoesSketchExist(currentChart))
                                menu._form.CustomBackMethod = _TogglePlateSketch;

                            return true;
                        }
                    }

				return false;
			}

			private static void _TogglePlateSketch()
			{
				// Flips sketch visibility and saves the setting at once.
				CurrentState.Settings.ShowSketchesOnMap = !CurrentState.Settings.ShowSketchesOnMap;
				CurrentState.Settings.Save();
			}

            private static void _StartSketchMode(Coordinate coord, Point mouseLoc, FileSet plate)
            {
                // Forces sketches visible and saves before entering sketch mode, so the plate's
                // sketch is on screen while editing.
                CurrentState.Settings.ShowSketchesOnMap = true;
                CurrentState.Settings.Save();
                Global.MapModeController.StartSketchMode(SketchMode.PlateDiagram, plate);
            }

			private void _ToggleProcedureLoading(Coordinate coord, Point mouseLoc, FileSet plate)
			{
				// Loading is not toggled here; the plate browser opens on this plate's airport,
				// chart type and plate, where loading is done.
				UI.Instance.ShowPlateBrowser(plate.Airport, plate.ChartType, plate, false, false);
			}

			private void menu_Closed(object sender, EventArgs e)
			{
			}

			private static void _SelectPlate(Coordinate coord, Point mouseLoc, FileSet plate)
			{
				// Georeferenced diagrams not in fullscreen go to the diagram overlay; all other
				// plates go to the plate overlay. The two overlays receive different boolean
				// arguments.
				if (plate.IsGeorefDiagramNotFullScreen)
				{
					Controller.GeoDiagramOverlay.ShowChart(plate, true);
				}
				else
					Controller.PlateOverlay.ShowChart(plate, false);
			}

			private void _TogglePlateFullscreenMode(Coordinate coord, Point mouseLoc, FileSet currentChart)
			{
				// Ignores the menu arguments and defers to the static toggle.
				TogglePlateFullscreenMode();
			}

			public static void TogglePlateFullscreenMode()
			{
				// With a plate showing on the map, in fullscreen default and outside
				// NonGeorefPlates mode, the plate is brought to fullscreen without flipping the
				// stored default.
				bool isActivePlateShowing = ActiveLayer != null && ActiveLayer.IsShowingPlate;
				if (isActivePlateShowing && FileSet.DefaultPlatesToFullscreen && !AviationMap.Instance.IsNonGeorefPlatesMode)
				{
					ShowFullScreen(Charts.Controller.ActiveLayer.CurrentChart, Charts.Controller.ActiveLayer.Controller);
					return;
				}

				// Otherwise the default flips. A showing plate then follows it: fullscreen when it
				// is on, back to the map when it is off.
				FileSet.DefaultPlatesToFullscreen = !FileSet.DefaultPlatesToFullscreen;

				if (isActivePlateShowing)
				{
					if (FileSet.DefaultPlatesToFullscreen)
					{
						ShowFullScreen(Charts.Controller.ActiveLayer.CurrentChart, Charts.Controller.ActiveLayer.Controller);
					}
					else
					{
						_GoBackToMap(true);
					}
				}
			}

			public static void ToggleDiagramFullscreenMode(Coordinate coord, Point mouseLoc, Airport.Details airportDetails)
			{
				// The diagram default flips first, even when no diagram overlay exists to act on.
				FileSet.DefaultDiagramsToFullscreen = !FileSet.DefaultDiagramsToFullscreen;
				
				Controller layer = Controller.GeoDiagramOverlay;
				if (layer != null)
				{
					if (airportDetails == null)
					{
						// Without airport details, the image layer's airport is used while it is
						// rendering, else the overlay chart's airport. An invalid result leaves
						// nothing to show.
						Airport.Header airport = ImageLayer.IsInstanceRendering ? ImageLayer.Instance.CurrentAirport :
							(layer.CurrentChart != null ? layer.CurrentChart.Airport : Airport.Header.Null);

						airportDetails = (airport.IsValid ? airport.MoreInfo : null);
					}

					if (airportDetails != null)
					{
                        // The diagram is unhidden and made visible before entering or leaving
                        // fullscreen.
                        HideAptDiagram = false;
						Controller.SetAirportDiagramVisibility(airportDetails.AirportCode, true);
						if (FileSet.DefaultDiagramsToFullscreen)
						{
							_ShowFullScreen_Diagrams(coord, mouseLoc, airportDetails);
						}
						else
						{
							_ExitFullscreenMode_Diagrams(coord, mouseLoc, airportDetails);
							// After leaving fullscreen, the next options menu treats the diagram
							// as rendering, so it offers hide rather than show.
							_showOptionsPretendItIsRendering = true;
						}
						
					}
				}
			}

			private static void _SelectUnloadProcedure(Coordinate coord, Point mouseLoc, ILoadedProcedure proc)
			{
				// After unassigning, the active layer's menu reopens at the same location when
				// that layer is still trying to show.
				if (proc != null)
					proc.UnAssign("SelectUnload", true);

				if (ActiveLayer != null && ActiveLayer.IsTryingToShow)
					ActiveLayer._ShowActiveChartOptions(mouseLoc, Airport.Header.Null, true);
			}

			public static void LoadProcedureForPlate(FileSet plate, Point mouseLoc)
			{
				// The callback and plate are held in static fields rather than passed, and both
				// are assigned before _SelectProcedureToLoad runs.
				s_SelectProcedureCallback = _LoadSelectedProcedurePath;
				s_CurrentPlate = plate;
				_SelectProcedureToLoad(mouseLoc);
			}

			#endregion
		}
	}
}
