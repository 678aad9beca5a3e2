/*
 * Keeps a list of balloon markers, each drawn into its own bitmap and shown as an overlay placed
 * so its pin tip sits on a map coordinate. AddMarker replaces any marker with the same name or
 * location, builds or reuses the bitmap and overlay, and draws it once. Render runs on each map
 * pass and reloads the balloon art when the layout size or night mode changes. It repositions each
 * overlay, redraws its distance, bearing, elevation and coordinate text, and removes markers that
 * have expired or cannot be drawn. The single temporary marker uses the front overlay manager and
 * a five second life; removing it through RemoveMarker(Marker) resumes map tracking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace lorriRo.MapLayers
{
	/// <summary>
	/// This VectorLayer Add "Pin" Markers (aka tool tip balloons) at arbitrary locations on the underlying map
	/// This layer provides the only interface for any other component to show or hide these markers.
	/// </summary>
	public class MarkerLayer : Map.VectorLayer
	{
		/// <summary>
		/// A unique name to use to add/remove an uneditablemarker it's just 1 marker
		/// </summary>
		public const string TempMarkerName = "tempmarker";

		/// <summary>
		/// Set by the constructor, so it refers to the most recently built layer.
		/// </summary>
		public static MarkerLayer Instance { get; private set; }

		public List<Marker> Markers = new List<Marker>();

		/// <summary>
		/// Template balloon image; null until _InitializeForSize first runs, which AddMarker,
		/// Render and _RenderMarker use as the sign that the layer still needs to be set up.
		/// </summary>
		AlphaBitmap _markerImage = null;
		Bitmap _markerBitmap = null;
		ImageLayerManager _imageManager;
		ImageLayerManager _frontImageManager;
		static iBrush s_NightFill = iBrush.Create(Color.FromArgb(191, 191, 191));
		bool _wasNightMode;
		bool _isSmallScreen;
		/// <summary>
		/// Layout offsets within the balloon image (text box, button hit area, pin tip);
		/// _InitializeForSize replaces these defaults with values for the chosen size.
		/// </summary>
		Rectangle _textAreaRect = new Rectangle(5, 15, 130, 132);
		Rectangle _buttonAreaRect = new Rectangle(116, 0, 96, 86);
		Point _pinPoint = new Point(75, 116);
		static iColor s_TextColor = new iColor(iColors.Black, iColors.Gray_Lighter);
		/// <summary>
		/// The temporary marker's bitmap and overlay are kept here and reused by later temporary
		/// markers instead of being built again.
		/// </summary>
		Marker _tempMarker = null;
		Map _map;
		/// <summary>
		/// Tracks whether overlays were last shown, so DontRender only hides them once.
		/// </summary>
		bool _layersVisible = false;
		internal static iFont MainFont;
		internal static iFont SmallFont;
		public MarkerLayer(ImageLayerManager imageLayerManager, ImageLayerManager frontmostImageLayerManager) : base(Map.VectorLayer.Type.Markers)
		{
			Instance = this;
			_imageManager = imageLayerManager;
			_frontImageManager = frontmostImageLayerManager;
		}
		
		private void _InitializeForSize()
		{
			bool wasInit = _markerImage != null;
			bool wasSmall = _isSmallScreen;
			// The "Med" assets and larger offsets are chosen when the layout is enlarged,
			// otherwise "Small".
			_isSmallScreen = iFonts.IsLayoutEnlarged;
			string size = _isSmallScreen ? "Med" : "Small";
			string balloonName = "PopupMarker" + (CurrentState.IsNightMode ? "Night" : "") + "_" + size + ".png";
			_markerImage = AlphaBitmap.CreateWithMask(Constants.ImagesDir + balloonName, false);
			_markerBitmap = new Bitmap(Constants.ImagesDir + "PopupMarker/" + balloonName, true);
			if (_isSmallScreen) {
				_textAreaRect = new Rectangle(5, 9, 117, 104);
				_buttonAreaRect = new Rectangle(112, 0, 100, 90);
				_pinPoint = new Point(122, 144);
			} else {
				_textAreaRect = new Rectangle(3, 6, 99, 86);
				_buttonAreaRect = new Rectangle(96, 0, 75, 80);
				_pinPoint = new Point(107, 114);
			}

			MainFont = _isSmallScreen ? iFonts.Tahoma16Bold : iFonts.Tahoma13Bold;
			SmallFont = _isSmallScreen ? iFonts.Tahoma14Bold : iFonts.Tahoma11Bold;

			// Existing markers own bitmaps sized from the old template, so a size change after the
			// first setup rebuilds all of them.
			if (_isSmallScreen != wasSmall && wasInit) {
				RefreshMarkers();
			}
		}

		/// <summary>
		/// Removes and re-adds every marker with its saved settings so each gets a new bitmap and
		/// overlay from the current template. _tempMarker is cleared so the temporary marker is
		/// rebuilt too rather than reused.
		/// </summary>
		private void RefreshMarkers()
		{
			var oldList = new List<Marker>(this.Markers);
			foreach (var mkr in oldList) {
				RemoveMarker(mkr);
			}
			_tempMarker = null;
			foreach (var mkr in oldList) {
				AddMarker(mkr.UniqueName, mkr.Caption, mkr.Location, mkr.Waypoint, mkr.IsOnRouteLine, mkr.ExpireTime);
			}
		}

		public int MarkerCount {
			get { return Markers.Count; }
		}
		public void RemoveAllMarkers()
		{
			// Removes from the end so each call finds the last entry without shifting the rest.
			while (Markers.Count > 0) {
				RemoveMarker(Markers[Markers.Count - 1]);
			}
		}

		/// <summary>
		/// Converts the pixel radius to a distance at coord and returns the closest marker inside
		/// the extended view that lies strictly within it. pixelsAway is rounded to the nearest
		/// pixel: 250 ft at 100 ft per pixel gives (250 + 50) / 100 = 3. With no match it returns
		/// null and pixelsAway stays at MaxValue.
		/// </summary>
		public Marker FindNearestMarker(Coordinate coord, PixelCount pixelRadius, out PixelCount pixelsAway)
		{
			Distance maxDistancePerPixel = CurrentState.AviationMap.ApproxDistancePerPixelX(coord);
			Distance radius = maxDistancePerPixel * pixelRadius.Value;
			GeoRectangle extendedMbr = CurrentState.AviationMap._map.MapInfo.ExtendedGeoMbr;
			Marker bestMatch = null;
			Distance closest = radius;
			pixelsAway = PixelCount.MaxValue;
			foreach (var mark in Markers) {
				if (extendedMbr.ContainsCoord(mark.Location)) {
					Distance range = coord.FindDistance(mark.Location);
					if (range < closest) {
						closest = range;
						bestMatch = mark;
					}
				}
			}
			if (bestMatch != null) {
				pixelsAway = new PixelCount((closest.Feet + (maxDistancePerPixel.Feet >> 1)) / maxDistancePerPixel.Feet);
			}
			return bestMatch;
		}
		/// <summary>
		/// Searches from the last added marker backwards, so the one drawn on top wins. The hit box
		/// is the image width by the text area height plus 14. buttonArea is set only when a marker
		/// is hit and is left untouched otherwise.
		/// </summary>
		public Marker GetClickedMarker(int x, int y, ref bool buttonArea)
		{
			int categoryHeight = _textAreaRect.Height + 14;
			for (int i = Markers.Count - 1; i >= 0; i--) {
				var m = Markers[i];
				if (m.ImageLayer != null && m.ImageLayer.Visible) {
					Rectangle rect = new Rectangle(m.ImageLayer.X, m.ImageLayer.Y, m.Image.Width, categoryHeight);
					if (rect.Contains(x, y)) {
						var ar = new Rectangle(rect.X + _buttonAreaRect.X, rect.Y + _buttonAreaRect.Y, _buttonAreaRect.Width, _buttonAreaRect.Height);
						buttonArea = ar.Contains(x, y);
						return m;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Temporary markers expire five seconds after being added.
		/// </summary>
		public void AddTempMarker(Coordinate location, Waypoint waypoint)
		{
			AddMarker(TempMarkerName, "", location, waypoint, false, Time.Now.AddSeconds(5));
		}
		public void AddTempMarker(Coordinate location, Waypoint waypoint, bool isOnRouteLine)
		{
			AddMarker(TempMarkerName, "", location, waypoint, isOnRouteLine, Time.Now.AddSeconds(5));
		}

		public void AddMarker(string uniqueName, string caption, Coordinate location, DateTime expireTime)
		{
			AddMarker(uniqueName, caption, location, null, false, expireTime);
		}
		private void AddMarker(string uniqueName, string caption, Coordinate location, Waypoint waypoint, bool isOnRouteLine, DateTime expireTime)
		{
			Log.Info("MarkerLayer.AddMarker(): {0}, {1}, {2}, {3}", uniqueName, location, waypoint, expireTime);
			if (_markerImage == null) {
				_InitializeForSize();
			}
			try {
				// Clearing by name and then by location keeps at most one marker per name and per
				// coordinate.
				RemoveMarker(uniqueName);
				RemoveMarker(location);

				Marker mkr;
				bool isTempMarker = (uniqueName == TempMarkerName);
				ImageLayerManager layerManager = isTempMarker ? _frontImageManager : _imageManager;
				if (isTempMarker && _tempMarker != null) {
					mkr = _tempMarker;
				} else {
					mkr = new Marker(uniqueName);
					// New markers get their own blank bitmap the size of the template, and their
					// overlay starts hidden until positioned.
					mkr.Image = new AlphaBitmap("MarkerImage", _markerImage.Width, _markerImage.Height, false);
					mkr.ImageLayer = layerManager.CreateOverlay("Marker:" + uniqueName, mkr.Image, 255, 0, 0);
					mkr.ImageLayer.Visible = false;
					if (isTempMarker) {
						_tempMarker = mkr;
					}
				}
				mkr.Configure(caption, location, waypoint, isOnRouteLine, expireTime);
				Markers.Add(mkr);
				// The forced draw fills the new bitmap before its overlay is registered. If Render
				// has not yet run, _map is null and this draw does nothing.
				_RenderMarker(mkr, true);
				layerManager.AddOverlay(mkr.ImageLayer, true);
			} catch (Exception) {
			}
		}	
		public Marker TempMarker {
			get {
				return _tempMarker;
			}
		}
		/// <summary>
		/// Hides every overlay when the layer is skipped, since overlays stay on screen otherwise.
		/// </summary>
		public override void DontRender(Map map)
		{
			if (_layersVisible) {
				SetLayerVisibility(false);
			}
		}

		private void SetLayerVisibility(bool value)
		{
			if (Markers != null && Markers.Count > 0) {
				foreach (var m in Markers) {
					if (m.ImageLayer != null) {
						m.ImageLayer.Visible = value;
					}
				}
			}
			_layersVisible = value;

		}
		public override void Render(Map map)
		{
			if (Markers.Count == 0) {
				return;
			}

			// Size or night-mode changes reload the template and force every marker to redraw its
			// whole bitmap.
			bool invalidateSizeMarkers = (iFonts.IsLayoutEnlarged) != _isSmallScreen;
			bool invalidateNightMarkers = (_wasNightMode != CurrentState.IsNightMode);
			bool mustReInitialize = invalidateSizeMarkers | invalidateNightMarkers;
			if (_markerImage == null || invalidateSizeMarkers || invalidateNightMarkers) {
				_InitializeForSize();
			}
			_wasNightMode = CurrentState.IsNightMode;

			_map = map;
			var deleteList = new List<Marker>();
			SetLayerVisibility(true);

			foreach (var mkr in Markers) {
				// Markers that fail are collected and removed after the loop because the list
				// cannot change while it is enumerated.
				if (!_RenderMarker(mkr, mustReInitialize)) {
					deleteList.Add(mkr);
				}
				// Returning on abort also skips the pending removals; they are found again on the
				// next pass.
				if (map.AbortRendering) {
					return;
				}
			}
			foreach (var m in deleteList) {
				RemoveMarker(m);
			}
		}
		/// <summary>
		/// Returns false when the marker should be removed: no map yet, no GPS position, or past
		/// its expiry time.
		/// </summary>
		private bool _RenderMarker(Marker m, bool forced)
		{
			if (_map == null) {
				return false;
			}
			Point markerPoint = Map.Drawing.CoordToScreenPoint_Precise(m.Location, _map.Projection);
			if (_markerImage == null) {
				_InitializeForSize();
			}
			// Shifts the overlay so the pin tip, not the image corner, lands on the marker's
			// coordinate.
			markerPoint.X -= _pinPoint.X;
			markerPoint.Y -= _pinPoint.Y;

			m.ImageLayer.X = markerPoint.X;
			m.ImageLayer.Y = markerPoint.Y;

			int mapWidth = Constants.Width + 131;
			int mapHeight = Constants.Height + 70;
			// The marker stays visible while its corner is within 131 px left or right and 70 px
			// above or below the screen, so partly visible balloons still show.
			m.ImageLayer.Visible = (markerPoint.X > -131 && markerPoint.X < mapWidth &&
				markerPoint.Y > -70 && markerPoint.Y < mapHeight);

			Bitmap inMemoryBitmap = m.Image.Bitmap;
			int txtMargin = 4;
			using (Graphics filler = Graphics.FromImage(m.Image.Bitmap)) {
				if (_map.MapInfo.GpsLocation.IsValid) {

					// The tail end of the symbol stays put, so our text must consider the tail end position
					if (m.ImageLayer.Visible && m.RecalcDDToMarker(_map.MapInfo.GpsLocation, forced)) {
						// The template background is copied only on a forced draw or the first
						// draw; later redraws only clear and refill the text box.
						if (forced || !m.HasBeenForceRendered) {
							m.Image.CopyFrom(_markerImage, 0, 0, _markerImage.Width, _markerImage.Height);
							m.HasBeenForceRendered = true;
						}
						iBrush fill = CurrentState.IsNightMode ? iBrushes.Black : iBrushes.White;
						filler.FillRectangle(fill, _textAreaRect);

						var elevation = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, m.Location);
						string distanceText;
						string decor;
						m.DDToMarker.Distance.GetText(out distanceText, out decor);
						string bottom = "";
						int buttonMargin = _isSmallScreen ? 10 : 7;
						string nl = Environment.NewLine;
						// Builds three lines: distance with its unit, bearing labelled magnetic or
						// true, and elevation; the coordinate is then drawn in the small font just
						// below them.
						bottom += distanceText + " " + decor;
						bottom += nl + Utilities.Geo.NiceDirection(m.DDToMarker.Bearing, _map.MapInfo.GpsLocation, DistanceBearing.MagneticBearings);
						bottom += (DistanceBearing.MagneticBearings ? " mag" : " true");
						bottom += nl + elevation.DisplayString(20);
						iFont.Drawing.DrawText(bottom, MainFont, inMemoryBitmap, s_TextColor, txtMargin, buttonMargin, 1f);
						var startSz = MainFont.MeasureText(bottom);
						int smallerFontYSpot = _isSmallScreen ? 3 : 1;
						iFont.Drawing.DrawText(m.Location.ToMinutesStringNoSpaces(0), SmallFont, inMemoryBitmap, 
							s_TextColor, txtMargin, buttonMargin + startSz.Height + smallerFontYSpot, 1f);
					}
					// Expiry is checked only while a GPS position exists; without one the marker
					// is removed at once after showing the placeholder.
					if (Time.Now > m.ExpireTime) {
						return false;
					}
				} else {
					// This is the value if there is NO GPS Location known
					filler.FillRectangle(iBrushes.White, _textAreaRect);
					iFont.Drawing.DrawText("UKNOWN", MainFont, inMemoryBitmap, iColors.Black, txtMargin, 3, 1f);
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Out-of-range indexes are ignored. Unlike RemoveMarker(Marker), this path does not resume
		/// tracking when the temporary marker goes.
		/// </summary>
		public void RemoveMarkerAt(int index)
		{
			if (index >= Markers.Count || index < 0) {
				return;
			}
			var m = Markers[index];
			Markers.RemoveAt(index);
			if (m != null && m.ImageLayer != null) {
				if (m.UniqueName == TempMarkerName) {
					_frontImageManager.RemoveOverlay(m.ImageLayer);
				} else {
					_imageManager.RemoveOverlay(m.ImageLayer);
				}
			}
		}
		/// <summary>
		/// Removing the temporary marker here also tells the aviation map to resume tracking mode.
		/// </summary>
		public void RemoveMarker(Marker m)
		{
			Markers.Remove(m);
			if (m.ImageLayer != null) {
				bool isTempMarker = (m.UniqueName == TempMarkerName);
				ImageLayerManager layerMgr = isTempMarker ? _frontImageManager : _imageManager;
				layerMgr.RemoveOverlay(m.ImageLayer);
				if (isTempMarker) {
					if (CurrentState.AviationMap != null) {
						CurrentState.AviationMap.OnResumeTrackingMode();
					}
				}
			}
		}
		public bool IsTempMarkerShowing()
		{
			foreach (Marker m in Markers) {
				if (m.UniqueName == TempMarkerName) {
					return true;
				}
			}
			return false;
		}
		public void RemoveTempMarker()
		{
			RemoveMarker(TempMarkerName);
		}
		public void RemoveMarker(string uniqueName)
		{
			// Iterates backwards so removing an entry does not skip the one after it.
			for (int i = Markers.Count - 1; i >= 0; i--) {
				if (Markers[i].UniqueName == uniqueName) {
					RemoveMarkerAt(i);
				}
			}
		}
		public Marker GetTempMarker()
		{
			foreach (Marker m in Markers) {
				if (m.UniqueName == TempMarkerName)
					return m;
			}
			return null;
		}
		public void RemoveMarker(Coordinate location)
		{
			for (int i = Markers.Count - 1; i >= 0; i--) {
				if (Markers[i].Location.IsEqualTo(location)) {
					RemoveMarkerAt(i);
				}
			}
		}
	}

	/// <summary>
	/// This container class represents a marker tool tip balloon
	/// </summary>
	public class Marker
	{
		public string UniqueName; // The unique name for this marker, for example the airport it represents
		public string Caption;
		public Coordinate Location;
		public Waypoint Waypoint;
		public bool IsOnRouteLine;
		public DateTime ExpireTime;

		// The Image and ImageLayer together make up an overlay which is placed on top of the base map image
		public ImageLayerManager.ImageLayer ImageLayer;
		public AlphaBitmap Image;
		public DistanceBearing DDToMarker;
		public bool HasBeenForceRendered = false;

		DateTime _nextCalculation = DateTime.MinValue;

		public Marker(string uniqueName)
		{
			UniqueName = uniqueName;
		}

		/// <summary>
		/// A waypoint, when given, overrides the location passed in. The overlay is flagged dirty
		/// so it is redrawn.
		/// </summary>
		public void Configure(string caption, Coordinate location, Waypoint waypoint,  bool isOnRouteLine, DateTime expireTime)
		{
			Caption = caption;
			Location = location;
			Waypoint = waypoint;
			if (waypoint != null) {
				Location = waypoint.Location;
			}
			IsOnRouteLine = isOnRouteLine;
			ExpireTime = expireTime;
			if (ImageLayer != null) {
				ImageLayer.IsDirty = true;
			}
		}

		/// <summary>
		/// This method requires forced=true when the time expires, and the time has to be kept current to tell the marker to redraw
		/// </summary>
		public bool RecalcDDToMarker(Coordinate airplaneLocation, bool forced)
		{
			// Recomputes distance and bearing when forced, when a second has passed, or on first
			// use. A true result tells _RenderMarker to redraw the text.
			if (forced || Time.Now > _nextCalculation || DDToMarker.IsNull) {
				DDToMarker = new DistanceBearing(airplaneLocation, Location);
				_nextCalculation = Time.Now.AddSeconds(1); // Recalculate every second, should give ample refresh speed					
				return true;
			} else {
				return false;
			}
		}

		public override string ToString()
		{
			return "Marker '" + UniqueName + "'(" + Location.ToString() + (Waypoint != null ? ", " + Waypoint?.ToString() : "") + ")";
		}

		~Marker()
		{
			Image = null;
		}
	}
}
