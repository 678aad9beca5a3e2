/*
 * Holds the one shared camera and turns its Pitch, Facing, Roll and Position into a view matrix
 * and Forward, Right and Up vectors. Callers set those fields, then call UpdateMatrix, which
 * passes position and direction on to Terrain3D and returns its result. Facing and the auto
 * pitch/yaw flag are stored on EFIS.
 */
using System;

using OpenTK;

namespace lorriRo.Vision3D {
	public class Camera {
		public float Roll = 0;
		public float Pitch = -0.42f;
		public float UnscaledPitch;

		public static bool AutoUpdatePitchYaw {
			get { return EFIS.Instance.AutoUpdatePitchYaw; }
			set { EFIS.Instance.AutoUpdatePitchYaw = value; }
		}
		public float Facing {
			get { return EFIS.CameraFacing; }
			set { EFIS.CameraFacing = value; }
		}
		public Vector3 Position = new Vector3(0, 25000, 0);
		public Coordinate Location;
		public float AGL = 3000f;

		public Matrix4 ViewMatrix = Matrix4.Identity;

		public Vector3 Forward;
		public Vector3 Right;
		public Vector3 Up;
		public Matrix4 AircraftMatrix;
		public Vector3 AircraftForward;
		public float HeadYaw = 0;
		public float HeadPitch = 0;
		public float HeadRoll = 0;
		public float TargetFacing;
		public float TargetPitch;

		static Camera s_Instance;
		public static Camera Instance {
			get {
				if(s_Instance != null) {
					return s_Instance;
				}
				return s_Instance = new Camera();
			}
		}

		private Camera() {
			ViewMatrix = Matrix4.Identity;
			Pitch = -0.42f;
			UnscaledPitch = Pitch;
			this.Facing = (float)Math.PI * 3f / 2f;
			this.Position = new Vector3(0, 25000, 0);
			Location = AviationMap.Instance.CenterLocation;
		}

		/// <summary>
		/// Sets up a matrix which is a combination
		/// of rotations and translations to put the view
		/// wherever we're pointing.
		/// </summary>
		public bool UpdateMatrix() {
			// Forward is (cos p·cos f, sin p, cos p·sin f). With Pitch -0.42 and Facing 3π/2 it is
			// about (0, -0.41, -0.91). The clamp applies only when |Pitch| exceeds π/2, and it
			// makes Forward point straight up or down.
			float projY = (float)Math.Cos(Pitch);
			if(projY < 0) {
				projY = 0f;
			}
			Forward = new Vector3(
				(float)(projY * Math.Cos(Facing)),
				(float)(Math.Sin(Pitch)),
				(float)(projY * Math.Sin(Facing))
			);
			Forward.Normalize();
			Vector3 atpos = Position + 1000f * Forward;

			Matrix4 test = Matrix4.LookAt(Position, atpos, Vector3.UnitY);

			// Roll is applied after LookAt, so it turns the view about its own viewing direction.
			if(Roll != 0)
				test *= Matrix4.CreateRotationZ(Roll);

			// Store a matrix for just the aircraft yaw/pitch/roll
			AircraftMatrix = test;

			AircraftForward = Forward;

			ViewMatrix = test;
			// The first two columns of the view matrix hold the camera's right and up axes, with
			// roll included.
			Right = new Vector3(ViewMatrix.M11, ViewMatrix.M21, ViewMatrix.M31);
			Up = new Vector3(ViewMatrix.M12, ViewMatrix.M22, ViewMatrix.M32);
			CalcUnscaledPitch();
			return Terrain3D.Instance.UpdateCameraLocation(Position, Forward);
		}

		void CalcUnscaledPitch() {
			Vector3 v = Forward;
			double xzUnit = Math.Sqrt(v.X * v.X + v.Z * v.Z);
			// Dividing Y by YScale removes vertical exaggeration. With YScale 2, Y -0.4 and
			// horizontal length 0.9, the result is atan2(-0.2, 0.9).
			UnscaledPitch = (float)Math.Atan2(Camera.Instance.Forward.Y / Terrain3D.YScale, xzUnit);
		}
	}
}
