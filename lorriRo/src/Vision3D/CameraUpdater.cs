using System;
using System.Runtime.CompilerServices;

using lorriRo.Data;
using lorriRo.MapLayers;
using lorriRo.SerialDevices;
using static lorriRo.Utilities;

using OpenTK;

namespace lorriRo.Vision3D {

	class CameraUpdater {
		public static CameraUpdater Instance;
		Renderer3D _renderer;

		/// <summary>
		/// NaN means there is no previous facing yet, so the first tracked frame does not smooth or
		/// roll.
		/// </summary>
		float _lastFacing = float.NaN;
		Time _earliestTimeToUpdateCamera;
		int _lastAltBoost;

		bool _wasTrackingFlight = false;
		public bool IsTrackingFlight;

		Coordinate _lastMapCenter;
		internal Altitude _lastAltitude;
		Altitude _lastGroundElev;


		Time _timeOfLastAircraftLocationChange;
		Coordinate _prevAircraftLocation;
		Coordinate _lastAircraftLocation;
		public static Time ExpectedAircraftUpdateInterval = Time.FromMilliseconds(1000);
		int _locationUpdateCount;
		Time _startOfLocationUpdateCount;

		Altitude _maintainAltitude;
		public Time TimeToRecenterCamera;

		/// <summary>
		/// int.MinValue means no zoom level is being held; the setter keeps
		/// EFIS.IsMaintainingAltitude in step with it.
		/// </summary>
		int _maintainZoomLevel = int.MinValue;
		bool _wasAutoPitchYaw;

		public bool ForceNextUpdate;

		public CameraUpdater(Renderer3D renderer) {
			Instance = this;
			EFIS.Instance.SetCameraUpdater(this);
			_renderer = renderer;
		}

		int MaintainZoomLevel {
			get { return _maintainZoomLevel; }
			set {
				_maintainZoomLevel = value;
				EFIS.IsMaintainingAltitude = (_maintainZoomLevel != int.MinValue);
			}
		}



		public void MaintainAltitude() {
			var map = AviationMap.Instance;
			_maintainAltitude = _lastAltitude;
			MaintainZoomLevel = map.ZoomLevel;
			Camera.Instance.TargetFacing = Camera.Instance.Facing;
			Camera.Instance.TargetPitch = Camera.Instance.Pitch;

		}
		public void StopMaintainingAltitude() {
			MaintainZoomLevel = Int32.MinValue;
			Camera.AutoUpdatePitchYaw = false;
		}


		public bool UpdatePosition() {
			try {
				return _UpdatePosition();
			} catch(Exception ex) {
				Log.ErrorLimited("CameraUpdater.UpdatePosition() - Exception: {0}", ex);
				return false;
			}
		}


		/// <summary>
		/// Returns true when the camera moved or when flight data is in use, which tells the caller
		/// that a redraw is wanted.
		/// </summary>
		bool _UpdatePosition() {
			// [2D Plan View General Behavior]
			// 
			// ** If not showing aircraft, use the maps center as the position
			// to always look straight-down.
			// ** If showing AND not dragging:
			// 	 - point to aircraft-projected-location, always look straight-down
			// 

			if(!ForceNextUpdate && Time.ApplicationTime < _earliestTimeToUpdateCamera
				&& Terrain3D.ElevationMap != null) {
				return false;
			}

			if(Terrain3D.ElevationMap == null) {
				return false;
			}
			Coordinate aircraftLoc;
			Altitude aircraftAlt = _lastAltitude;
			// The manual path is used whenever auto pitch and yaw is off, or an altitude is being
			// held; TargetFacing and TargetPitch then replace the computed values.
			var useEventDrivenPitchYawControl = !Camera.AutoUpdatePitchYaw || EFIS.IsMaintainingAltitude;
			float aircraftFacing = (float)(Math.PI * 1.5);
			float aircraftPitch = 0;


			float currentFacing = _renderer.Camera.Facing;
			Camera currentCamera = _renderer.Camera;

			var useFlightData = FlightPhaseManager.Instance.IsInFlight || DemoController.IsActive_GPSOverriding;

			IsTrackingFlight = EfisMode.IsTrackingOwnship;
			var trackingFlight = IsTrackingFlight;
			// Automatically restores auto-update if timeout has passed
			// easing auto-tracking to be re-enabled automatically.
			if(trackingFlight) {
				// Auto tracking comes back only once the recenter deadline has passed and the EFIS
				// is not being touched.
				if(!Camera.AutoUpdatePitchYaw && !AviationMap.Instance.IsMouseDownOnEFIS && Time.ApplicationTime > TimeToRecenterCamera) {
					TimeToRecenterCamera = Time.Zero;
					Camera.AutoUpdatePitchYaw = true;
					EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(250);
				}
			}
			if(_wasAutoPitchYaw != Camera.AutoUpdatePitchYaw) {
				_wasAutoPitchYaw = Camera.AutoUpdatePitchYaw;
				EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(250);
			}

			if(!Context3D.Instance.View.IsFastUpdated) {
				// Slow views update about every 40 ms and fast views about every 19 ms.
				_earliestTimeToUpdateCamera = Time.ApplicationTime + Time.FromMilliseconds(40);
				if(!trackingFlight) {
					Coordinate mapCenter = AviationMap.Instance.CenterLocation;
					long dist = Utilities.Geo.FindDistance_SquaredUnits(_lastMapCenter, mapCenter);
					_lastMapCenter = AviationMap.Instance.CenterLocation;
					// A large map jump, compared in squared distance units, skips this frame and
					// snaps the next 200 ms instead of animating across it.
					if(dist > 25000000) {
						EFIS.SnapNextUpdateTimeout = (Time.ApplicationTime + Time.FromMilliseconds(200));
						return false;
					}
				}
			} else {
				_earliestTimeToUpdateCamera = Time.ApplicationTime + Time.FromMilliseconds(19);
			}

			// On transition, force smoothing for a bit
			if(trackingFlight != _wasTrackingFlight) {
				_wasTrackingFlight = trackingFlight;
				if(trackingFlight) {
					EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(400);
				}
			}

			// After certain actions, we briefly force snapping the camera-motions
			// to eliminate map panning artifacts after screen rotation.
			var snapNextUpdate = Time.ApplicationTime < EFIS.SnapNextUpdateTimeout;


			var wasForced = false;
			if(ForceNextUpdate) {
				wasForced = true;
				ForceNextUpdate = false;
				snapNextUpdate = true;
			}

			Altitude elev;
			var gyro = GyroController.Instance;
			if(trackingFlight) {
				// One last sanity-check in case something really bad happened,
				// fall back to actual locations.
				aircraftLoc = !GPS.Instance.HasFix ? CurrentState.Aircraft.Location : GPS.Instance.ProjectedLocation;
				if(aircraftLoc.IsNull)
					aircraftLoc = CurrentState.Aircraft.Location;
				// A non-short-circuit | is used, so both sides are always evaluated.
				if(_lastAircraftLocation.IsNull | snapNextUpdate) {
					_prevAircraftLocation = aircraftLoc;
					_lastAircraftLocation = aircraftLoc;
					_timeOfLastAircraftLocationChange = Time.ApplicationTime;
				} else if(_lastAircraftLocation != aircraftLoc) {
					// Got a new location since last update, measure the
					// update-rate and use the results when we haven't
					// gotten a new location for a bit to smooth the position.
					_locationUpdateCount++;
					Time elapsed = Time.ApplicationTime - _startOfLocationUpdateCount;
					if(elapsed.Milliseconds > 3000 && _locationUpdateCount >= 3) {
						// For example 4 updates over 4000 ms give 1000 ms, which is then clamped
						// to the range 200 to 3000.
						int ms = (int)(elapsed.Milliseconds / _locationUpdateCount);
						ExpectedAircraftUpdateInterval.Milliseconds = MathUtil.Clamp(ms, 200, 3000);
						_locationUpdateCount = 0;
						_startOfLocationUpdateCount = Time.ApplicationTime;
					}
					_prevAircraftLocation = _lastAircraftLocation;
					_lastAircraftLocation = aircraftLoc;
					// When a new fix arrives, the camera starts from the previous fix and then
					// lerps toward the new one.
					aircraftLoc = _prevAircraftLocation;

					_timeOfLastAircraftLocationChange = Time.ApplicationTime;
				} else {
					// t is the fraction of the expected interval since the last fix, capped at 1
					// so the camera never goes past the newest fix.
					double t = (Time.ApplicationTime.Milliseconds - _timeOfLastAircraftLocationChange.Milliseconds) / (double)(ExpectedAircraftUpdateInterval.Milliseconds);
					if(t > 1)
						t = 1;
					aircraftLoc = Coordinate.Lerp(_prevAircraftLocation, _lastAircraftLocation, t);
				}

				elev = Terrain3D.GetElevation(aircraftLoc);
				aircraftAlt = GPS.Instance.ProjectedAltitude.HasValue ? GPS.Instance.ProjectedAltitude.Value : CurrentState.Aircraft.Altitude;
				int agl = aircraftAlt.Feet - elev.Feet;
				// Interpolated elevation is used only near the ground, where the coarser sample
				// matters most.
				if(agl < 70) {
					elev = Terrain3D.GetInterpolatedElevation(aircraftLoc);
					agl = aircraftAlt.Feet - elev.Feet;
				}

				_lastGroundElev = elev;
				int minAGLFeet = 12;
				if(agl < minAGLFeet) {
					// Keeps the camera at least 12 ft above the terrain so it never sinks into it.
					aircraftAlt.Feet = elev.Feet + minAGLFeet;
				}
				var facing = GPS.Instance.ProjectedCourse.HasValue ? GPS.Instance.ProjectedCourse.Value : CurrentState.Aircraft.Course;
				// Zero is East. Negative Pi/2 is South - 270 is /\, 0 is <, 90 is \/, 180 is >
				aircraftFacing = (float)(facing.InRadians() - (Math.PI / 2f));
				MaintainZoomLevel = Int32.MinValue;
				if(gyro.IsAttached) {
					aircraftPitch = (float)(gyro.Pitch * MathUtil.RadiansPerDegree);
				} else {
					AircraftState ac = CurrentState.Aircraft;
					if(ac.Speed.Knots > 15) {
						// The pitch comes from the climb gradient, with knots converted to ft/min
						// using 101.269 and the vertical part exaggerated by YScale. Below 15
						// knots the pitch stays level.
						aircraftPitch = (float)Math.Atan2(Terrain3D.YScale * ac.VerticalSpeed.FPM, Math.Abs(ac.Speed.Knots) * 101.269);
					} else {
						aircraftPitch = 0;
					}
				}
			} else {
				if(TimeToRecenterCamera.Milliseconds != 0) {
					if(!AviationMap.Instance.IsMouseDownOnEFIS) {
						Camera.AutoUpdatePitchYaw = true;
					}
					TimeToRecenterCamera.Milliseconds = 0;
				}
				AviationMap.Instance.GetScreenFocalPoint(out aircraftLoc);
				if(!AviationMap.Instance.IsMouseDownOnEFIS || aircraftAlt.IsNull) {
					elev = Terrain3D.GetElevation(aircraftLoc);
					_lastGroundElev = elev;
				} else {
					elev = _lastGroundElev;
				}
				// In plan view the altitude is built from ground level plus a zoom-based boost,
				// not from the aircraft.
				aircraftAlt = _lastGroundElev;

				double zoomLevel = AviationMap.Instance.EstimateZoomLevel();
				// The boost grows with the fourth power of zoom, so a small change in zoom gives a
				// large change in altitude.
				float zoomToAltitudeFactor = 2.0f * (float)(Math.Pow(zoomLevel * 0.25, 4) / Math.Pow(Terrain3D.YScale, 0.7));

				int highestElev = Renderer3D.TerrainArraySize * 3;
				int altBoost = 40 + (int)(zoomToAltitudeFactor * highestElev);
				_lastAltBoost = altBoost;
				float ar = _renderer.AspectRatio - 1;
				float minPitch = -0.42f - Terrain3D.YScale * 0.12f + 0.07f * ar;
				float diffPitch = 0.000070f + ((0.00010f + 0.0000042f * ar) * Terrain3D.YScale) - 0.00004f * ar;
				float zoomBoost = -zoomToAltitudeFactor * diffPitch;
				aircraftPitch = -0.2f / (float)Math.Pow(_renderer.AspectRatio, 1.3) + zoomBoost;
				aircraftPitch = Math.Max(minPitch, aircraftPitch);

				aircraftAlt.Feet += altBoost;
				if(EFIS.IsMaintainingAltitude) {
					if(zoomLevel == MaintainZoomLevel) {
						aircraftAlt = _maintainAltitude;
					} else {
						StopMaintainingAltitude();
					}
				}

				if((AviationMap.Instance.Rotation.BaseUnits != 0)) {
					aircraftFacing -= (float)AviationMap.Instance.Rotation.InRadians();
				}
			}


			if(useFlightData) {
				Altitude alt = CurrentState.Aircraft.Altitude;
				_renderer.Terrain.SafeElevation = alt.Feet - CurrentState.Settings.ElevationHighlights.InformBuffer.Feet;
				_renderer.Terrain.DangerElevation = alt.Feet - CurrentState.Settings.ElevationHighlights.WarnBuffer.Feet;
			} else {
				float fakePlanAlt = Terrain2D.AlertViewAltFt - 250f;
				_renderer.Terrain.SafeElevation = fakePlanAlt - CurrentState.Settings.ElevationHighlights.InformBuffer.Feet;
				_renderer.Terrain.DangerElevation = fakePlanAlt - CurrentState.Settings.ElevationHighlights.WarnBuffer.Feet;
			}
			_lastAltitude = aircraftAlt;
			// Despite the name, this is height above ground, floored at zero.
			Altitude aircraftASL = Altitude.FromFeet(Math.Max(0, aircraftAlt.Feet - elev.Feet));
			currentCamera.AGL = aircraftASL.Feet;
			currentCamera.Location = aircraftLoc;

			#region Camera Position Smoothing
			
			bool lastFacingWasFucked = float.IsNaN(_lastFacing);

			NormalizeAngle(ref aircraftFacing);
			NormalizeAngle(ref currentFacing);
			#region UpdateRate Estimation
			float smoothRateMin = trackingFlight ? 1 : 5f;
			// The rate is about a fifth of the FPS, clamped to between 0.7 and 10 and never below
			// the minimum; for example 30 FPS gives 6 when tracking.
			float smoothRate = Math.Max(smoothRateMin, (float)MathUtil.Clamp(_renderer.FPS * 0.2, .7f, 10));
			if(smoothRate < smoothRateMin)
				smoothRate = smoothRateMin;
			float smoothToRate = smoothRate * 4;

			// Having the rate of rotation match the data rate means that
			// panning will take one update-delay to settle, and there won't
			// be a huge yaw rate. Note that data update in FlightGear is based
			// entirely upon FPS regardless of GPS refresh or HZ.
			// However, to smooth the rest of the update while responsing to
			// gyro, we'll calculate a different value

			float rotateSmoothRate = trackingFlight? smoothRate : smoothToRate;
			#endregion UpdateRate Estimation

			float aircraftRoll = 0, facingDiff;
			var wasSnapped = (!trackingFlight || snapNextUpdate);
			if(wasSnapped) {
				_lastFacing = float.NaN;
				aircraftRoll = 0;
			} else {
				if(!lastFacingWasFucked) {
					float newDiff = aircraftFacing - _lastFacing;
					NormalizeAngle(ref newDiff);

					if(gyro.IsAttached) {
						aircraftRoll = (float)(-gyro.Roll * MathUtil.RadiansPerDegree);
					} else if(Math.Abs(newDiff) > 0.010f / smoothRate) {
						aircraftRoll = (float)MathUtil.Clamp(12.0f * newDiff, -.35f, .35f);
					} else {
						aircraftRoll = 0;
					}


					// Normalize angle diffs to arrive on time
					if(newDiff != 0) {
						var unscaledFacingDiff = Math.Abs(newDiff);
						if(unscaledFacingDiff > 0.04) {
							// Large heading jumps are spread over frames: a small jump moves 0.03
							// rad per step, and a larger one moves a third of the gap.
							float targetChange = (unscaledFacingDiff <= 0.09f ? 0.030f : unscaledFacingDiff / 3f) * Math.Sign(newDiff);
							aircraftFacing = (_lastFacing + targetChange);
							NormalizeAngle(ref aircraftFacing);
						}
					}
				}
				_lastFacing = aircraftFacing;
			}

			if(useEventDrivenPitchYawControl) {
				aircraftFacing = currentCamera.TargetFacing;
				aircraftPitch = currentCamera.TargetPitch;
				// Never allow TargetAltitude to get trumped when isMaintainingAltitude.
				int targetMinAlt = elev.Feet + 20;
				if(aircraftAlt.Feet < targetMinAlt) {
					MaintainZoomLevel = Int32.MinValue;
					aircraftAlt.Feet = targetMinAlt;
				}
			}

			Vector3 aircraftPos = _renderer.Terrain.GetPos3D(aircraftLoc, aircraftAlt);

			Vector3 currentCamPos = currentCamera.Position;
			float bobThreshold = 10f + 0.005f * Terrain3D.YScale * aircraftASL.Feet;
			Vector3 deltaPos = aircraftPos - currentCamPos;
			if(deltaPos.LengthFast > bobThreshold && !snapNextUpdate) {
				// Alti-bob Hack:
				// Plan view tracking
				//  -- Target points to aircraft's lat/long projected onto the
				//  ground directly below the aircraft (not the actual height)
				//  -- as aircraft gets HIGHER above ground, camera bobs UP.
				//  -- as aircraft gets LOWER above ground (toward target at 0)
				//   -  camera aims up-higher TOWARD the target (it bobs a little DOWN)

				// SMOOTH-OUT THIS BOGUS ALTI-BOB ATROCITY!
				// ***
				// *** makes ABSOLUTELY NO SENSE because the target
				// *** doesn't move up and down w/ the aircraft.
				// ***
				// This happens because you're targeting the ground-directly-below-aircraft
				// クソ、 with the camera mounted on the plane, so Vector3 movement
				// (the difference between the current vector3 position and the target Vector3)
				// DIRECTLY correlates with AGL, because the TARGET (ground) has a vector3RAISE
				// 

				float y = 1f / smoothToRate * ((currentCamPos.Y * (smoothToRate - smoothRateMin)) + (smoothRateMin * aircraftPos.Y));
				// This is an exponential step toward the target. Height uses the slower rate
				// smoothToRate, so vertical changes settle more gently than horizontal ones.
				Vector3 v3 = 1f / smoothRate * ((currentCamPos * (smoothRate - smoothRateMin)) + (smoothRateMin * aircraftPos));
				v3.Y = y;
				aircraftPos = v3;
			}
			float pitchDist = Math.Abs(aircraftPitch - currentCamera.Pitch);
			float aircraftPitch2 = aircraftPitch;
			if(pitchDist > 0.002 && !snapNextUpdate && !useEventDrivenPitchYawControl) {
				aircraftPitch2 = 1f / rotateSmoothRate * (currentCamera.Pitch * (rotateSmoothRate - smoothRateMin) + (smoothRateMin * aircraftPitch));
			}
			float delta = Math.Abs(aircraftFacing - currentFacing);
			// Wraps one of the angles by 2π so the smoothing turns the short way around the
			// circle.
			if(delta > Math.PI) {
				if(aircraftFacing > currentFacing) {
					currentFacing += (float)(2 * Math.PI);
				} else {
					aircraftFacing += (float)(2 * Math.PI);
				}
			}

			facingDiff = aircraftFacing - currentFacing;

			float aircraftFacing2;
			if((!trackingFlight || Math.Abs(facingDiff) < 0.0012f) || snapNextUpdate) {
				aircraftFacing2 = aircraftFacing;
			} else {
				// This moves 0.5/smoothRate of the remaining gap each update; for example with a
				// rate of 5 that is 10%.
				aircraftFacing2 = 1f / smoothRate * (currentFacing * (smoothRate - .5f) + 0.5f * aircraftFacing);
			}
			NormalizeAngle(ref aircraftFacing2);

			float loadRoll = aircraftRoll;
			// If we've manually calculated Roll for the Gyro, set facingDiff to 0 so the final assignment of Roll doesn't get to calculate our manual roll.
			if(gyro.IsAttached) {
				// Roll from the gyro must not be overridden by the roll estimated from the turn
				// rate below.
				facingDiff = 0;
			}
			if(!useEventDrivenPitchYawControl && Math.Abs(facingDiff) > 0.0001f && !snapNextUpdate)
			{
				loadRoll = (float)MathUtil.Clamp(2 * facingDiff, -.35f, .35f);
			}
			if(!gyro.IsAttached && Math.Abs(CurrentState.Aircraft.Speed.Knots) < 15)
			{
				loadRoll = 0;
			}
			float currentRoll = currentCamera.Roll;
			float aircraftRoll2 = loadRoll;
			if(trackingFlight && currentRoll != loadRoll) {
				float rollDiff = loadRoll - currentRoll;
				// Unwraps the roll so that smoothing never spins the long way around.
				if(Math.Abs(rollDiff) > Math.PI) {
					if(rollDiff > 0) {
						currentRoll += MathUtil.TwoPiF;
					} else {
						currentRoll -= MathUtil.TwoPiF;
					}
				}
				aircraftRoll2 = 1f / smoothRate * (currentRoll * (smoothRate - .5f) + 0.5f * loadRoll);

			}
			#endregion
			var camChanged = (wasForced || aircraftPos != currentCamera.Position || aircraftFacing2 != currentCamera.Facing|| aircraftRoll2 != currentCamera.Roll	||	aircraftPitch != currentCamera.Pitch	);
			if(camChanged) {

				// Turned off rolling their things
				if(!Camera.AutoUpdatePitchYaw) {
					aircraftRoll2 = 0;
				}
				if(!EfisMode.DisableContentLoading) {
					currentCamera.Position = aircraftPos;
					currentCamera.Roll = aircraftRoll2;
				} else {
					currentCamera.Roll = 0;
				}
				if((aircraftFacing2 - currentCamera.Facing) != 0)
					currentCamera.Facing = aircraftFacing2;
				currentCamera.Pitch = aircraftPitch2;
				if(EfisMode.IsActive) {
					// This Invokes a re-draw of the map, which updates texture zoom levels and Visible Bounds, which lets terrain2d draw the stuff...
					Angle efisTrackUp = Angle.FromRadians(-1f * (currentCamera.Facing + (float)(Math.PI/2)));
					if(efisTrackUp != AviationMap.Instance.EfisTrackUpAngle) {
						AviationMap.Instance.EfisTrackUpAngle = efisTrackUp;
						AviationMap.Instance.SetMapChanged("EfisTrackUpChanged");
					}


				}
				if(!currentCamera.UpdateMatrix()) {
					if(!wasForced) {
						// A forced update goes on to refresh the water fade even when the matrix
						// update reports no change.
						return false;
					}
				}
					float dist = Math.Min(aircraftPos.Y - (Terrain3D.YScale *  elev.Feet), 25000);
				Renderer3D.Content.WaterColorFadeDist = new Vector2(0 + ((float)Math.Pow(dist, .77) * .2f), 0 + ((float)Math.Pow(dist, .9) * 1));
			}

			// Goes to 1 when looking level and falls toward 0 as the pitch nears straight down.
			EFIS.FadeOutFactor = (float)Math.Cos(aircraftPitch2);
			// Allow updates while in a flight to override transitions:
			return camChanged | useFlightData;

		}

		void NormalizeAngle(ref float angle) {
			// Brings the angle into [-π, π] only for inputs within one turn of that range.
			if(angle < -Math.PI) {
				angle += 2 * (float)Math.PI;
			}

			if(angle > Math.PI) {
				angle -= 2 * (float)Math.PI;
			}
		}

	}
}
