/*
 * Builds, moves and draws a square array of elevation tiles around a center coordinate, in a local
 * frame measured in feet with Y scaled by YScale. Terrain3D maps geographic coordinates into that
 * frame and, on each camera update, either rebuilds the whole array through Load or shifts it a
 * column or row at a time. Each Tile samples its elevation grid at its LOD, derives normals and
 * fills a TileRenderable, which owns a vertex buffer while index buffers are shared per LOD.
 * Initialize and the constructor must run before Load, and Load before UpdateCameraLocation or
 * Render; tile builds share static scratch arrays and run one after another in Render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Android.Opengl;
using lorriRo.Elevations;
using OpenTK.Graphics.ES20;
using Vector3 = OpenTK.Vector3;
using Vector2 = OpenTK.Vector2;
using Matrix4 = OpenTK.Matrix4;

namespace lorriRo.Vision3D {
	public class Terrain3D {
		public static ElevationMap ElevationMap;                // For EFIS content loading
		/// <summary>
		/// Indexed by tile LOD in _BuildHeightmap, so slots 0 to 2 must be filled by Initialize
		/// before any tile is built.
		/// </summary>
		public static ElevationMap[] ElevationMaps = new ElevationMap[3];  // For terrain feature loading
		public int ArraySize = Renderer3D.TerrainArraySize;
		private static bool s_HasInitialized = false;
		/// <summary>
		/// Samples per tile side at LOD 0; TileID indices step by this much between neighboring
		/// tiles.
		/// </summary>
		public const int BaseGridDim = 28;
		public const int BaseGridSampleStep = 1;         // How many of our 125s do we sample?
		public const int BaseSampleDim = BaseGridDim / BaseGridSampleStep;
		/// <summary>
		/// Shifting by 13 bits multiplies or divides by 8192, so this must stay consistent with
		/// BaseSampleSizeBU.
		/// </summary>
		protected const int BaseSampleSizeBitShifts = 13;
		protected const int BaseSampleSizeBU = 8192;

		/// <summary>
		/// Set in the constructor to 229376 base units, which is BaseGridDim (28) times
		/// BaseSampleSizeBU (8192).
		/// </summary>
		public readonly Coordinate1 TileSize;
		public readonly Distance ApproxTileDistance;          // Approx. size in feet

		/// <summary>
		/// Total sample count across the array, ArraySize tiles of BaseGridDim samples each.
		/// </summary>
		public int GridDim;                 // This may change if we do a terrain feature rebuild
		public Coordinate CenterLoc;
		public Terrain3D.TileID CenterID;
		public Coordinate1 SampleSpacing;
		public Coordinate1 GridSpacing;

		public float SafeElevation = 1000f;
		public float DangerElevation = 2000f;
		internal static ShaderProgram TileShader;

		// MIP changes
		public float LgBaseUnitsPerFoot = LtBaseUnitsPerFoot;				// Longitude is altered by latitude.  So this is set in code
		public float InvLgBaseUnitsPerFoot = InvLtBaseUnitsPerFoot;
		
		public const float LtBaseUnitsPerFoot = 5.392919f;            // BaseUnits per degree Latitude (No MIP change)
		public const float InvLtBaseUnitsPerFoot = 1f / LtBaseUnitsPerFoot;
		public float LtGridSpacingFeet = 5f;
		public float LgGridSpacingFeet = 5f;

		/// <summary>
		/// Stays null until the first BuildTerrainPages; Reset reuses it afterward rather than
		/// allocating a new array.
		/// </summary>
		public TileArray Tiles;
		public readonly Renderer3D Renderer;
		private Coordinate _lastMoveLoc = Coordinate.Null;
		public Time EarliestTimeToBuildNewTiles;

		private Vector3 _lastCamLoc;
		private Vector3 _lastCamLook;

		// For not screwing things up when camera location is only slightly updated
		private Time _earliestTimeToUpdateCamLoc;

		private bool _allowFastMove;

		/// <summary>
		/// Sets the static Instance first, because the Tile constructor and Tile.GetOrCreate read
		/// Terrain3D.Instance.
		/// </summary>
		public Terrain3D(Renderer3D renderer) {
			Renderer = renderer;
			Instance = this;
			GridDim = ArraySize * BaseGridDim;
			TileSize = Coordinate1.FromBaseUnits(229376);
			// Converts the tile width from base units to feet using the latitude rate, giving one
			// distance for both axes.
			ApproxTileDistance = Distance.FromFeet(TileSize.BaseUnits / (double) LtBaseUnitsPerFoot);		// Good for both
		}


		/// <summary>
		/// Releases the tiles, the shared terrain shader and the pooled renderables only when a
		/// tile array exists, so calling it twice does nothing the second time.
		/// </summary>
		public void Dispose() {
			if (Tiles != null) {
				Tiles.Dispose();
				Tiles = null;
				ShaderProgram.Dispose(ref TileShader);
				Terrain3D.TileRenderable.ClearCache();
			}
		}

		/// <summary>
		/// Looks up map 0 without locking; ElevationMap must have been set by Initialize first.
		/// </summary>
		public static Altitude GetElevation(Coordinate loc) {
			return ElevationMap.GetElevation_NoLock(loc);
		}

		public static Altitude GetElevation_16(Coordinate loc) {
			return ElevationMap.GetElevation_NoLock_16(loc);
		}

		/// <summary>
		/// Interpolating variant used by GetPos3D_GroundPrecise; the other two lookups return a
		/// single sample.
		/// </summary>
		public static Altitude GetInterpolatedElevation(Coordinate loc) {
			return ElevationMap.GetInterpolatedElevation(loc);
		}

		public Distance ApproxSpanDistance {
			// Width of the whole array in feet, ArraySize times the per-tile distance.
			get { return Distance.FromFeet(ArraySize * ApproxTileDistance.Feet); }
		}

		/// <summary>
		/// Only when no base map is loaded are the maps reset and Initialize rerun, with the
		/// initialized flag cleared so the guard in Initialize lets it proceed; a disabled 3D
		/// context gets its renderer reinitialized in either case.
		/// </summary>
		public static void ReInitialize() {
			if (ElevationMap == null) {
				ElevationService.Instance.ResetMaps();
				s_HasInitialized = false;
				Initialize();
				if (Renderer3D.Instance != null) {
					Renderer3D.Instance.Reintitialize();
				}
			}
			if (Context3D.s_Instance != null && Context3D.s_Instance.IsDisabled) {
				Context3D.s_Instance.Renderer.Reintitialize();
			}
		}

		public static void Initialize() {
			// The flag is set before the map lookup, so if map 0 comes back null later calls
			// return here until ReInitialize clears the flag.
			if (s_HasInitialized) {
				return;
			}
			s_HasInitialized = true;
			if (ElevationMap == null) {
				ElevationMap = ElevationService.Instance.GetOrCreateMap(0, false);
				if (ElevationMap == null) {
					return;
				}
				// Fills one map per LOD; the maps are fetched only when the base map was missing
				// on entry.
				for (int i = 0; i < 3; i++) {
					ElevationMaps[i] = ElevationService.Instance.GetOrCreateMap(i, false);
				}
			}
		}


		public static Terrain3D Instance { get; private set; }

		public static float YScale {
			get { return Settings3D.Instance.YScale; }
		}

		// note: loc is relative to     Camera.Instance.Position
		public Altitude GetAGL(Vector3 loc) {
			// loc.Y divided by YScale gives feet, from which the terrain elevation at the matching
			// coordinate is subtracted.
			Altitude terrainElev = Terrain3D.GetElevation(GetCoordinate(loc));
			return Altitude.FromFeet((int) (loc.Y / YScale) - terrainElev.Feet);
		}

		public void GetPositionAndVelocity(Coordinate loc, Altitude altitude, Angle yaw, Speed speed, VerticalSpeed vertSpeed, out Vector3 pos, out Vector3 vel) {
			// Position uses the same mapping as GetPos3D; the velocity components come from the
			// yaw sine and cosine times the converted ground speed, and from the vertical speed
			// times YScale.
			int latDiff = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lgDiff = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDiff * InvLtBaseUnitsPerFoot;

			float x = lgDiff * InvLgBaseUnitsPerFoot;			// MIP....  Done.
			float y = altitude.Feet * YScale;
			pos = new Vector3(x, y, z);

			float cos = (float) yaw.CosOf();
			float sin = (float) yaw.SinOf();
			float fps = 1.68781e-3f * speed.Knots;
			float z_component = sin * fps;
			float x_component = -cos * fps;
			float y_component = 1.6666667e-5f * vertSpeed.FPM * YScale;

			vel = new Vector3(z_component, y_component, x_component);
		}

		public Vector3 GetPos3D(Coordinate loc, Altitude altitude) {
			// Longitude difference maps to +X and latitude difference to -Z, so north is negative
			// Z; a point 539 units north of center gives z of about -100 feet.
			int latDiff = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lgDiff = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDiff * InvLtBaseUnitsPerFoot;
			float x = lgDiff * InvLgBaseUnitsPerFoot;
			float y = altitude.Feet * YScale;
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Same mapping as GetPos3D, with Y taken from the nearest elevation sample instead of a
		/// supplied altitude.
		/// </summary>
		public Vector3 GetPos3D_Ground(Coordinate loc) {
			int latDiff = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lgDiff = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDiff * InvLtBaseUnitsPerFoot;
			float x = lgDiff * InvLgBaseUnitsPerFoot;

			Altitude elev = Terrain3D.GetElevation(loc);
			float y = elev.Feet * YScale;
			return new Vector3(x, y, z);
		}

		public Vector3 GetPos3D_GroundPrecise(Coordinate loc) {
			int latDiff = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lgDiff = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDiff * InvLtBaseUnitsPerFoot;
			float x = lgDiff * InvLgBaseUnitsPerFoot;
			Altitude elev = Terrain3D.GetInterpolatedElevation(loc);
			float y = elev.Feet * YScale;
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// The caller supplies the elevation in feet, so no map lookup is made.
		/// </summary>
		public Vector3 GetPos3D_GroundPrecise(Coordinate loc, short elev) {
			int latDiff = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lgDiff = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDiff * InvLtBaseUnitsPerFoot;
			float x = lgDiff * InvLgBaseUnitsPerFoot;
			float y = elev * YScale;
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Inverse of GetPos3D; the casts to int truncate, so a round trip can be off by up to one
		/// base unit per axis.
		/// </summary>
		public Coordinate GetCoordinate(Vector3 loc) {
			Coordinate coord = CenterLoc;
			int latDiff = (int) (loc.Z * LtBaseUnitsPerFoot);
			int lgDiff = (int) (loc.X * LgBaseUnitsPerFoot);
			coord.Latitude.BaseUnits -= latDiff;
			coord.Longitude.BaseUnits += lgDiff;
			return coord;
		}

	
		public void SetCenter(Coordinate center) {
			CenterLoc = center;
		}

		// ------------------------------------------
		//      The onboard update sequence
		// ------------------------------------------
		public bool UpdateCameraLocation(Vector3 camLoc, Vector3 lookDir) {
			// With content loading disabled, the next camera update is forced and no tile movement
			// is attempted.
			if (EfisMode.DisableContentLoading) {
				_allowFastMove = true;
				CameraUpdater.Instance.ForceNextUpdate = true;
				return true;
			}
			// Zeroing Y keeps the focal point level with the camera; it sits 30% of the array span
			// ahead along the look direction, and tiles move when it leaves the center tile.
			lookDir.Y = 0f;
			float lookDirRange = 0.3f;
			float focalDistanceFeet = ApproxSpanDistance.Feet * lookDirRange;
			Vector3 focalLoc = camLoc + focalDistanceFeet * lookDir;

			bool ret = true;
			Terrain3D.Tile ctrTile = GetCenterTile();
			FocalCenter = GetCoordinate(focalLoc);
			bool wantMove = !ctrTile.GeoArea.ContainsCoord(FocalCenter);
			// While the camera position is unchanged and the application time is still before
			// _earliestTimeToUpdateCamLoc, a wanted move is dropped.
			if (wantMove && camLoc == _lastCamLoc && Time.ApplicationTime < _earliestTimeToUpdateCamLoc) {
				// Prevent shaking because of terrain camera distance during fast camera moves
				wantMove = false;
			}

			_lastCamLoc = camLoc;
			_lastCamLook = lookDir;
			float camDistance = camLoc.LengthFast;
			if (wantMove) {
				_lastMoveLoc = FocalCenter;
				// Distance from the center tile middle to the new focal point decides between a
				// full reload and stepping the array.
				Distance dist = Utilities.Geo.FindDistance(ctrTile.GeoArea.GetCenter(), FocalCenter, false);

				// From click, in a distant part of map
				_allowFastMove = false;
				bool reloaded = false;
				// A far camera or a jump wider than the whole array reloads everything at the
				// focal point, but not while the mouse is held; in that case the stepping loop
				// below runs instead.
				if (camDistance > 2400000 || dist > ApproxSpanDistance) {
					if (!EFIS.Instance.IsMouseDown) {
						Load(FocalCenter);
						CameraUpdater.Instance.ForceNextUpdate = true;
						Renderer3D.Instance.SkipNextRender = true;
						reloaded = true;
					}
				}

				if (!reloaded) {
					int safety = 0;
					// Each pass shifts at most one column east or west and one row north or south,
					// then rechecks the new center tile; ArraySize passes bound the loop, so a
					// focal point more than that many tiles away stays outside the center tile.
					while (safety++ < ArraySize) {
						if (FocalCenter.Longitude.BaseUnits > ctrTile.MaxCoord.Longitude.BaseUnits) {
							Tiles.MoveEast();
						} else if (FocalCenter.Longitude.BaseUnits < ctrTile.MinCoord.Longitude.BaseUnits) {
							Tiles.MoveWest();
						}

						if (FocalCenter.Latitude.BaseUnits > ctrTile.MaxCoord.Latitude.BaseUnits) {
							Tiles.MoveNorth();
						} else if (FocalCenter.Latitude.BaseUnits < ctrTile.MinCoord.Latitude.BaseUnits) {
							Tiles.MoveSouth();
						}

						ctrTile = GetCenterTile();
						if (ctrTile.GeoArea.ContainsCoord(FocalCenter)) {
							break;
						}
					}
				}

				// LODs are recomputed after every move so the tiles closest to the new focus get
				// full detail.
				Tiles.SetLODs(FocalCenter);
			} else {
				// Without a move, LODs are refreshed only after the squared distance from the last
				// refresh point, shifted right by 20 bits, reaches 700.
				int latChange = (int) (Utilities.Geo.FindDistance_SquaredUnits(_lastMoveLoc, FocalCenter) >> 20);
				if (latChange >= 700) {
					Tiles.SetLODs(FocalCenter);
					_lastMoveLoc = FocalCenter;
				}
			}

			return ret;
		}

		public Coordinate FocalCenter = Coordinate.Null;

		public Terrain3D.Tile GetCenterTile() {
			// Integer division picks the middle index, for example 2 when ArraySize is 5; Tiles
			// must already exist.
			int center = ArraySize / 2;
			return Tiles.Columns[center].Tiles[center];
		}
		// Move the tile array around to surround the camera of the 3D and let the render loop catch up.
		public void Load(Coordinate ctrLoc) {
			// Recenters and rebuilds the array, marks content positions for recomputation and
			// resets the field of view before the thresholds are updated.
			SetCenter(ctrLoc);
			BuildTerrainPages();
			Renderer._Content.SetPositionsDirty();
			Renderer3D.Instance.ResetFOV();

			Altitude elev;
			// MinTerrainElevation holds the lowest sample seen by normal-map builds since the last
			// Load; if none were seen, the elevation at the new center is used.
			if (MinTerrainElevation != short.MaxValue) {
				elev = Altitude.FromFeet(MinTerrainElevation);
			} else {
				elev = ElevationService.Instance.GetElevation(0, false, ctrLoc);
			}
			// Reset so the next Load only sees minimums from builds made after this one.
			MinTerrainElevation = short.MaxValue;

			// Safe and danger thresholds are 2000 and 3000 feet above that minimum elevation;
			// Render passes them to the shader.
			SafeElevation = elev.Feet + 2000;
			DangerElevation = elev.Feet + 3000;
			ShaderProgram.GetOrCreate("Terrain", ref TileShader);
		}

		/// <summary>
		/// Lowered by _BuildNormalmap_FAST on every tile build and reset to short.MaxValue by Load.
		/// </summary>
		public static short MinTerrainElevation = short.MaxValue;
		public void BuildTerrainPages() {
			int center = ArraySize / 2;
			Coordinate ctr = CenterLoc;

			// Clearing the low 13 bits snaps the center down to a sample boundary, for example
			// 100000 becomes 98304 (12 × 8192).
			ctr.Latitude.BaseUnits = ctr.Latitude.BaseUnits >> BaseSampleSizeBitShifts << BaseSampleSizeBitShifts;
			ctr.Longitude.BaseUnits = ctr.Longitude.BaseUnits >> BaseSampleSizeBitShifts << BaseSampleSizeBitShifts;

			int ltDiff = ctr.Latitude.BaseUnits - GeoRectangle.FullBoundingArea.MinCoordinate.Latitude.BaseUnits;
			int lgDiff = ctr.Longitude.BaseUnits - GeoRectangle.FullBoundingArea.MinCoordinate.Longitude.BaseUnits;

			// Sample index of the snapped center counted from the bounding area, minus center
			// tiles of BaseGridDim samples, gives the southwest tile; with ArraySize 5 that is 56
			// samples back.
			ushort firstLtIndex = (ushort) ((ltDiff >> BaseSampleSizeBitShifts) - center * BaseGridDim);
			ushort firstLgIndex = (ushort) ((lgDiff >> BaseSampleSizeBitShifts) - center * BaseGridDim);
			TileID tileID = new TileID(firstLtIndex, firstLgIndex);

			// CenterID is the tile at the array middle, and CenterLoc moves to its minimum corner
			// so the 3D origin sits on that tile corner.
			CenterID = tileID;
			CenterID.LtIndex += (ushort) (center * BaseGridDim);
			CenterID.LgIndex += (ushort) (center * BaseGridDim);
			CenterLoc = CenterID.MinCoord;
			SampleSpacing = Coordinate1.FromBaseUnits(BaseSampleSizeBU);
			GridSpacing = Coordinate1.FromBaseUnits(SampleSpacing.BaseUnits / BaseGridSampleStep);

			// MIP changes ... Latitude doesn't change, but Longitude does
			LtGridSpacingFeet = (float)(GridSpacing.BaseUnits / (double) LtBaseUnitsPerFoot);			// This is the only point to apply 13.87 LtMIP
			// Longitude samples shrink with latitude: at 60 degrees the cosine is 0.5, so
			// LgGridSpacingFeet is half the latitude spacing and LgBaseUnitsPerFoot doubles to
			// about 10.79.
			float mipMultiplier = (float) CenterLoc.Latitude.CosOf();
			LgGridSpacingFeet = LtGridSpacingFeet * mipMultiplier;
			LgBaseUnitsPerFoot = (float)((double) LtBaseUnitsPerFoot / mipMultiplier);
			InvLgBaseUnitsPerFoot = 1.0f / LgBaseUnitsPerFoot;

			// Reset rebuilds each existing column in place; the first call creates the array.
			if (Tiles != null) {
				Tiles.Reset(tileID);
			} else {
				Tiles = new Terrain3D.TileArray(this, tileID, ArraySize);
			}

			// The camera keeps its height but moves over the center tile middle in the new frame.
			float y = Camera.Instance.Position.Y;
			Vector3 centerLoc = GetCenterTile().Center3D;			// Locate where the 3D camera is at.
			centerLoc.Y = y;
			Camera.Instance.Position = centerLoc;
		}

		public event Action OnRender;

		public void Render(Matrix4 mvp, Vector3 camLoc) {
			// Listeners on OnRender run after all tiles are drawn in the same pass.
			Tiles.Render(mvp, camLoc);
			if (OnRender != null) {
				OnRender();
			}
		}

		// -------------------------------------------------
		//      TERRAIN TILE CLASS
		// -------------------------------------------------
		public class Tile {
			/// <summary>
			/// Static scratch buffers are shared by all tiles, so each build overwrites the
			/// previous one; s_Heightmap is later replaced by the per-LOD elevation array.
			/// </summary>
			private static short[,] s_Heightmap = new short[BaseGridDim + 3, BaseGridDim + 3];
			private static Vector3[,] s_NormalMap = new Vector3[BaseGridDim + 1, BaseGridDim + 1];
			private static Terrain3D.Vertex[] s_VertexAry = new Terrain3D.Vertex[(BaseGridDim + 1) * (BaseGridDim + 1)];
			/// <summary>
			/// One elevation array per LOD, passed by ref so GetAreaProfile can size or reuse it.
			/// </summary>
			private static short[][,] s_Elevations = new short[3][,];
			private static float[][,] s_heightsAry = new float[3][,];
			public int DetailLevel;
			private static int s_WaterColor = ToRGBA(255, 0, 0, 200);
			private static int s_SafeColor = ToRGBA(255,   0, 128, 0);
			private static int s_WarningColor = ToRGBA(255,255, 255, 0);
			private static int s_DangerColor = ToRGBA(255, 169, 0, 0);
			public const int BaseGridDim = Terrain3D.BaseGridDim;
			public const int BaseGridSampleStep = 1;         // How many of our 125s do we sample?
			public const int BaseTriangleCount = BaseGridDim * BaseGridDim * 2;

			/// <summary>
			/// Set to 0 or 2 by TileArray.SetLODs; it indexes the three-entry per-LOD arrays and
			/// pools.
			/// </summary>
			public int LOD;
			private Terrain3D _terrain;

			private static List<Terrain3D.Tile> s_DisposalList = new List<Tile>();
			private static List<Terrain3D.Tile> s_NextDisposalList = new List<Tile>();

			public Terrain3D.TileID ID;
			public Terrain3D.Tile NorthNeighbor;
			public Terrain3D.Tile EastNeighbor;
			public Terrain3D.Tile SouthNeighbor;
			public Terrain3D.Tile WestNeighbor;
			private const int HeightMapDim = BaseGridDim + 3;

			public Vector3 Location3D;			// Represents the northwestern (top left) most coordinate & lowest elevation in the 3D graphics.
			public Vector3 MaxLocation3D;
			public Vector3 Center3D;

			public readonly GeoRectangle GeoArea;            // Represents the NW & SE coordinates of this tile
			public Coordinate1 TileSize { get { return _terrain.TileSize; } }
			private Weight[,] _weights;
			private bool disposedValue;

			/// <summary>
			/// Creates a new tile each call, positioned relative to the current center tile minimum
			/// corner.
			/// </summary>
			public static Tile GetOrCreate(TileID id) {
				return new Tile(id, Terrain3D.Instance.CenterID.MinCoord);
			}

			public Terrain3D.TileRenderable Renderable { get; private set; }		// Changes at different LODs

			public int GridDim {
				// 28, 14 or 7 cells per side for LOD 0, 1 or 2.
				get { return BaseGridDim >> LOD; }				// BaseGridDim / (2 ^ LOD)
			}

			public int TriangleCount {
				// Two triangles per cell: 1568 at LOD 0, and 1568 shifted right by 4 gives 98,
				// which is 7 × 7 × 2, at LOD 2.
				get { return BaseTriangleCount >> (LOD * 2); }
			}

			public Coordinate MinCoord { get { return GeoArea.MinCoordinate; } }
			public Coordinate MaxCoord { get { return GeoArea.MaxCoordinate; } }

			/// <summary>
			/// Starting at -1 makes IsBuilt false until the first build.
			/// </summary>
			int _lastBuildLOD = -1;

			public Tile(Terrain3D.TileID id, Coordinate origin) {
				ID = id;
				_terrain = Terrain3D.Instance;
				Coordinate min = id.MinCoord;
				Coordinate max = min;
				// The tile covers one TileSize in both axes from its minimum corner.
				max.Latitude.BaseUnits += TileSize.BaseUnits;
				max.Longitude.BaseUnits += TileSize.BaseUnits;
				GeoArea = new GeoRectangle(min, max);

				// The latitude offset adds half a sample and the longitude offset subtracts half a
				// sample, shifting the tile's 3D origin by half a grid cell in each axis.
				Coordinate1 ltDiff = Coordinate1.FromBaseUnits(min.Latitude.BaseUnits - origin.Latitude.BaseUnits + BaseSampleSizeBU / 2);		// MIP NOT NECESSARY! 
				Coordinate1 lgDiff = Coordinate1.FromBaseUnits(min.Longitude.BaseUnits - origin.Longitude.BaseUnits - BaseSampleSizeBU / 2);
				Location3D.X = lgDiff.BaseUnits * _terrain.InvLgBaseUnitsPerFoot;
				Location3D.Z = -ltDiff.BaseUnits * InvLtBaseUnitsPerFoot;
				int half = BaseGridDim / 2;
				// Center and far corner use BaseGridDim cells of the current spacing; their Y
				// stays 0, so IsInFrustum tests points at ground zero.
				Center3D = new Vector3(Location3D.X + _terrain.LgGridSpacingFeet * half, 0f, Location3D.Z - _terrain.LtGridSpacingFeet * half);
				MaxLocation3D = new Vector3(Location3D.X + _terrain.LgGridSpacingFeet * BaseGridDim, 0f, Location3D.Z - _terrain.LtGridSpacingFeet * BaseGridDim);
			}

			public override string ToString() {
				return "Tile[" + ID + " -> " + this.MaxCoord + "]";
			}

			public bool IsBuilt {
				// Becomes false whenever LOD is changed by SetLODs, so Render rebuilds the tile at
				// the new detail level.
				get {
					return LOD == _lastBuildLOD;
				}
			}

			public void IncrementBuild() {
				// Records the LOD before building so the tile reads as built once the vertex
				// buffer is filled.
				if (!IsBuilt || LOD != _lastBuildLOD) {
					_lastBuildLOD = LOD;
					_BuildVBO();
				}
			}


			public float GetYOffset() {
				// Vertices are lowered by this amount, 0 or 1000 feet for the LODs SetLODs uses,
				// and Render passes the same offset scaled by YScale to the shader.
				return 500f * LOD;
			}

			void _BuildVBO() {
				// Heightmap must come first because the normal pass reads s_Heightmap; a
				// renderable is then reused if its LOD matches, else swapped for one from the
				// matching pool.
				_BuildHeightmap();
				_BuildNormalmap_FAST();
				Terrain3D.TileRenderable renderable = Renderable;
				Terrain3D.TileRenderable.GetOrCreate(LOD, ref renderable);
				int v_index = 0;
				int gridDim = GridDim;
				float yOffset = -GetYOffset();
				// Loc holds grid indices rather than feet, with Y set to the sample height plus
				// the offset; the shader scales X and Z by the spacing times 2^LOD, set in Render.
				for (int lt = 0; lt <= gridDim; lt++) {
					for (int lg = 0; lg <= gridDim; lg++) {
						Vector3 v = HeightVectorAt(lg, lt);
						s_VertexAry[v_index++] = new Vertex {
							Loc = new Vector3(lt, v.Y + yOffset, lg),
							Norm = s_NormalMap[lg, lt]
						};
					}
				}
				// Vertex count is (GridDim + 1) squared, matching the byte size Initialize copies
				// for this LOD.
				renderable.Initialize(ID, s_VertexAry);
				Renderable = renderable;
			}

			void _BuildHeightmap() {
				int arrayDim = GridDim;
				// Three extra samples per side give a border for normals at the edges: 31 × 31 at
				// LOD 0 and 10 × 10 at LOD 2.
				int elevDim = 3 + arrayDim / BaseGridSampleStep;            // First 3 are to compute normals at the extremes
				Coordinate start = MinCoord;
				Coordinate max = MaxCoord;
				// One sample step at this LOD, 8192 base units at LOD 0 and 32768 at LOD 2; the
				// area grows by one step on the minimum side and two on the maximum side.
				int extension = BaseSampleSizeBU * (1 << LOD);
				int diff = (extension << 1);
				max.Latitude.BaseUnits += diff;					// Extend for normal calculations
				max.Longitude.BaseUnits += diff;
				start.Latitude.BaseUnits -= extension;
				start.Longitude.BaseUnits -= extension;
				GeoRectangle exRect = new GeoRectangle(start, max);

				GeoAreaArraySize size = new GeoAreaArraySize(elevDim, elevDim);
				// The map for the tile's LOD fills the per-LOD array, which then becomes the
				// shared heightmap read by later steps.
				Terrain3D.ElevationMaps[LOD].GetAreaProfile(ref exRect, size, ref s_Elevations[LOD]);
				s_Heightmap = s_Elevations[LOD];
			}

			/// <summary>
			/// Bilinear weights for a sample between four grid points; the constructor throws if
			/// they do not add up to 1 within 0.01.
			/// </summary>
			struct Weight {
				public float W00, W01, W10, W11;
				public Weight(float wx, float wy) {
					float LtEffect = 1f - wx;
					float LgEffect = 1f - wy;
					W00 = wx * wy;     // Bottom left
					W01 = LtEffect * wy;
					W10 = wx * LgEffect;
					W11 = LtEffect * LgEffect;
					float test = W00 + W01 + W10 + W11;
					float diff = Math.Abs((1f - test));
					if (diff > 0.01) {
						throw new Exception("ERROR in math!");
					}
				}
			}

			/// <summary>
			/// Built once per tile; with BaseGridSampleStep at 1 only coeff[0] is used, so the
			/// single weight has W00 of 1 and the others 0.
			/// </summary>
			private Weight[,] _GetWeights() {
				if (_weights == null) {
					int count = BaseGridSampleStep;
					_weights = new Weight[count, count];
					float[] coeff = new float[] { 1.0f, 0.7f, 0.3f };
					for (int row = 0; row < count; row++) {
						for (int col = 0; col < count; col++) {
							float wx = coeff[row];
							float wy = coeff[col];
							Weight wi = new Weight(wx, wy);
							_weights[col, row] = wi;
						}
					}
				}
				return _weights;
			}

			// Populates NoiseTable if it is not already
			private void _EnsureNoiseTables() {
				// Fills one quadrant with smoothed noise and mirrors each value into the other
				// three, so the table is symmetric about both axes.
				if (NoiseTable != null) {
					return;
				}
				NoiseTable = new float[BaseGridDim, BaseGridDim];
				int mask = NoiseTableSizeMask;
				// A fixed seed makes the table identical on every run.
				Random rng = new Random(42);
				int half = NoiseTableSize / 2;

				// CAREFUL: Size is tuned to 28
				for (int row = 0; row < half; row++) {
					for (int col = 0; col < half; col++) {
						float maxDeviation = 0.2f;
						float noise = (float)(rng.NextDouble() - 0.5);
						float avg = 0f;
						if (row > 0) {
							avg += NoiseTable[row - 1, col];
						}
						if (col > 0) {
							avg += NoiseTable[row, col - 1];
						}
						// The sum is halved even when only one neighbor was added, so edge values
						// are half their neighbor plus noise, and the first entry is noise alone.
						avg *= 0.5f;
						float noisy = maxDeviation * noise;
						float value = avg + noisy;

						NoiseTable[row, col] = value;
						NoiseTable[row, mask - col] = value;
						NoiseTable[mask - row, col] = value;
						NoiseTable[mask - row, mask - col] = value;
					}
				}
			}

			private const int NoiseTableSize = BaseGridDim;
			private const int NoiseTableSizeMask = BaseGridDim - 1;			// 27
			private const float BlendMargin = 60f;
			private static float[,] NoiseTable;

			// Notes:
			//   1. Normals are largest at max tilt, which is X & Z scales sqrt(2) of what they are for Y scale
			//   2. Increase in Y =   up (less tilt, overall) surface normals.
			//   3. Increase in GridSpacing == less tilt, overall ==  up(overall) surface normals.
			//   4. It's not total faithful to nature, but it looks good.  Orientation of terrain rider is what matters most, and this got that right.
			private void _BuildNormalmap_FAST() {
				int gridDim = GridDim;			// Final dimension of our 2D array;
				// One float buffer per LOD, allocated on first use with GridDim + 3 per side to
				// match the heightmap.
				float[,] heights = s_heightsAry[LOD];
				if (heights == null) {
					heights = new float[gridDim + 3, gridDim + 3];
					s_heightsAry[LOD] = heights;
				}
				// Combined spacing divided by YScale forms the normal's up component, so wider
				// spacing or smaller YScale gives flatter normals.
				float y = (this._terrain.LgGridSpacingFeet + this._terrain.LtGridSpacingFeet) / (1f * Terrain3D.YScale);

				int bottom = gridDim + 2;
				// Copies every sample including the border and tracks the lowest one for the safe
				// and danger thresholds set by Load.
				for (int lt = 0; lt <= bottom; lt++) {
					for (int lg = 0; lg <= bottom; lg++) {
						short elev = s_Heightmap[lt, lg];
						if (elev < MinTerrainElevation) {
							MinTerrainElevation = elev;
						}
						heights[lt, lg] = elev;
					}
				}

				// Indices are shifted by one into the border, so each normal uses the samples on
				// both sides of a point: eb is the difference across the lg axis and ed across the
				// lt axis.
				for (int lt = 0; lt <= gridDim; lt++) {
					for (int lg = 0; lg <= gridDim; lg++) {
						int ltL = lt + 1;
						int ltR = ltL + 1;
						int lgT = lg + 1;
						int lgB = lgT + 1;

						float el = heights[lt, lgT];
						float er = heights[ltL, lgB];
						float et = heights[ltR, lgT];
						float eb = heights[ltL, lg] - er;
						float ed = el - et;

						Vector3 normal = new Vector3(-eb, y, ed);
						normal.NormalizeFast();
						s_NormalMap[lt, lg] = normal;
					}
				}
			}

			static int ToRGBA(int alpha, int red, int green, int blue) {
				// Packs alpha into the top byte, then blue, green and red; (255, 0, 128, 0) yields
				// 0xFF008000.
				Color color = Color.FromArgb(alpha, red, green, blue);
				const int amask = unchecked((int) 0xFF000000);
				const int bmask = (0xFF0000);
				const int gmask = (0xFF00);
				const int rmask = (0xFF);

				// OpenGL expects ABGR
				int c =
					((color.A << 24) & amask) |
					((color.B << 16) & bmask) |
					((color.G <<  8) & gmask) |
					((color.R      ) & rmask);
				return c;
			}

			public float HeightAt(int lt, int lg) {
				// Adding 1 skips the border row and column that exist only for normals.
				return s_Heightmap[lt + 1, lg + 1];
			}

			public Vector3 HeightVectorAt(int lt, int lg) {
				float svalue = s_Heightmap[lt + 1, lg + 1];
				return new Vector3(Location3D.X + _terrain.LgGridSpacingFeet * lg, svalue, Location3D.Z - _terrain.LtGridSpacingFeet * lt);
			}

			protected virtual void Dispose(bool disposing) {
				// Disables the renderable, which stays allocated, and returns it to its LOD pool
				// instead of deleting GL buffers.
				if (!disposedValue) {
					if (disposing) {
						// dispose managed state (managed objects).
						if (Renderable != null) {
							Renderable.IsEnabled = false;				// Don't delete, Deleting java buffers while loop is running = BAD
						}
						_RecycleRenderable();
					}

					disposedValue = true;
				}
			}

			void _QueueDisposal() {
				// Only the first queued tile schedules the recycle pass, 1200 ms later; tiles
				// added before it runs join the same batch.
				bool wasEmpty = s_DisposalList.Count == 0;
				s_DisposalList.Add(this);
				if (wasEmpty) {
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1200), _RecycleSoon);
				}
			}

			// Two-phase deleting of tiles.   Work from the 'next' list first, as any references to these tiles should be invalidated by then.
			static void _RecycleSoon() {
				// Under a lock on s_DisposalList, moves the pending tiles to the next list and
				// schedules the final recycle 400 ms later, so each tile waits through a second
				// delay before its renderable is pooled.
				Lock.Execute(s_DisposalList, "DisposeTileSoon", delegate() {
					s_NextDisposalList.Clear();
					s_NextDisposalList.AddRange(s_DisposalList);
					s_DisposalList.Clear();
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), _RecycleAllNow);
				}, 300);
			}

			static void _RecycleAllNow() {
				// Returns each renderable in the batch to its pool and empties the list.
				foreach (Terrain3D.Tile tile in s_NextDisposalList) {
					tile._RecycleRenderable();
				}
				s_NextDisposalList.Clear();
			}

			private void _RecycleRenderable() {
				if (Renderable != null) {
					// Clearing the reference after pooling keeps a later call from pooling it
					// twice.
					Renderable.Recycle();				// Make sreu all GL-specific stuff is done by only one thraed, and it's same one who does all Android drawing (drawing buffer only ubdated afet swaop)
					Renderable = null;
				}
			}

			// This code added to correctly implement the disposable pattern.
			public void Dispose() {
				// Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
				Dispose(true);
			}

			// Used to narrow down which tiles will actually be rendered, focused on only the first node rendered for now.
			public bool IsInFrustum(Vector3 camLoc, Vector3 lookDir) {
				// Tests the four ground corners in turn, the minimum corner, the far corner and
				// the two mixed ones; any corner that passes keeps the tile.
				if (_IsInFrustum(ref camLoc, ref lookDir, ref Location3D)) {
					return true;
				}
				if (_IsInFrustum(ref camLoc, ref lookDir, ref MaxLocation3D)) {
					return true;
				}
				Vector3 point = Location3D;
				point.Z = MaxLocation3D.Z;
				if (_IsInFrustum(ref camLoc, ref lookDir, ref point)) {
					return true;
				}
				point.X = MaxLocation3D.X;
				point.Z = Location3D.Z;
				if (_IsInFrustum(ref camLoc, ref lookDir, ref point)) {
					return true;
				}
				return false;
			}

			private bool _IsInFrustum(ref Vector3 camLoc, ref Vector3 lookDir, ref Vector3 point) {
				// The dot of the look direction with the offset to the point must reach 0.3, so
				// points behind or beside the camera fail.
				Vector3 pointDiff = point - camLoc;
				float dot;
				Vector3.Dot(ref lookDir, ref pointDiff, out dot);           //  obviates need to calculate x, y and z in the sum and return
				return dot >= 0.3f;
			}
		}

		// --------------------------------------
		//      TILE ARRAY CLASS
		// --------------------------------------
		public class TileArray {
			Terrain3D _terrain;

			public int Size;
			public TileColumn[] Columns;
			public TileID BottomLeftID;
			/// <summary>
			/// Uniform locations start at -1 and are all looked up on the first Render, keyed on
			/// the projection location alone.
			/// </summary>
			private int _projectionShaderID = -1;
			private int _yOffsetID = -1;
			private int _camPosShaderID = -1;
			private int _camForwardID = -1;
			private int _safeThreshID = -1;
			private int _dangerThreshID = -1;
			private int _superSafeThreshID = -1;
			private int _superDangerThreshID = -1;
			private int _skyColorID = -1;
			private int _scalingID = -1;
			private int _originID = -1;
			private int _brightnessID = -1;
			private static int s_FadeoutID = -1;

			private int _renderCount = 0;
			public int TotalTriangles;
		
			/// <summary>
			/// Columns run west to east from the southwest tile ID, each stepping one tile east,
			/// and neighbors are linked once all exist.
			/// </summary>
			public TileArray(Terrain3D terrain, TileID bottomLeftID, int size) {
				_terrain = terrain;
				Size = size;
				Columns = new TileColumn[size];
				BottomLeftID = bottomLeftID;
				TileID columnID = BottomLeftID;
				for (int i = 0; i < size; i++) {
					TileColumn col = new TileColumn(columnID, size);
					Columns[i] = col;
					columnID = columnID.GetEastNeighbor();
				}
				SetNeighbors();
			}

			/// <summary>
			/// Reinitializes every column in place, which disposes the old tiles and creates new
			/// ones, then relinks all neighbors.
			/// </summary>
			public void Reset(TileID bottomLeftID) {
				BottomLeftID = bottomLeftID;
				TileID columnID = BottomLeftID;
				foreach(var column in Columns) {
					column.Initialize(columnID);
					columnID = columnID.GetEastNeighbor();
				}
				SetNeighbors();
			}

			public void Dispose() {
				// Disposes every tile, and with it every renderable goes back to its pool, before
				// dropping the columns.
				foreach (var column in Columns) {
					foreach (var tile in column.Tiles) {
						tile.Dispose();
					}
				}
				Columns = null;
			}

			public void Render(Matrix4 mvp, Vector3 camLoc) {
				GL.UseProgram(Terrain3D.TileShader.Id);
				// Uniform locations are fetched once and reused; they stay valid only for the
				// shader program they were read from.
				if (_projectionShaderID == -1) {
					_projectionShaderID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "MVP");
					_yOffsetID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "YOffset");
					_camPosShaderID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "CamPosWorld");
					_camForwardID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "CamForward");
					_safeThreshID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "SafeThreshold");
					_superSafeThreshID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "SuperSafeThreshold");
					_dangerThreshID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "DangerThreshold");
					_superDangerThreshID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "SuperDangerThreshold");
					_skyColorID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "SkyColor");
					_scalingID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "Scaling");
					_originID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "OriginXZ");
					_brightnessID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "BrightnessFactor");
					s_FadeoutID = OGL.GetUniformLocation(Terrain3D.TileShader.Id, "Fadeout");
				}
				Vector2 fadeout = Renderer3D.TerrainFadeOut;
				// The renderer fade-out range is scaled by 0.77 before reaching the shader.
				fadeout *= 0.77f;
				OGL.Uniform2(s_FadeoutID, fadeout);
				OGL.UniformMatrix4(_projectionShaderID, false, ref mvp);
				OGL.Uniform3(_camPosShaderID, ref camLoc);
				// The Z entries of rows 0 and 2 of the MVP give a horizontal forward vector for
				// the shader.
				Vector3 camForward = new Vector3(mvp.Row0.Z, 0f, mvp.Row2.Z);
				OGL.Uniform3(_camForwardID, ref camForward);
				// Thresholds are in scaled units; the super safe band sits 5000 below the safe one
				// and the super danger band 2500 above the danger one.
				float safeElevationOffset = _terrain.SafeElevation * Terrain3D.YScale;
				float dangerElevationOffset = _terrain.DangerElevation * Terrain3D.YScale;
				GL.Uniform1(_safeThreshID, safeElevationOffset);
				GL.Uniform1(_superSafeThreshID, safeElevationOffset- 5000f);
				GL.Uniform1(_dangerThreshID, dangerElevationOffset);
				GL.Uniform1(_superDangerThreshID, dangerElevationOffset + 2500);
				OGL.Uniform3(_skyColorID, ref Renderer3D.Instance.TerrainSkyColor);
				float brightness = CurrentState.IsNightMode ? 0.6f : 1f;
				GL.Uniform1(_brightnessID, brightness);

				int tilesRendered = 0;
				int trianglesRendered = 0;
				int bufferBuilds = 0;
				_renderCount++;
				// Up to 777 tile builds per frame normally, none while the build delay is pending;
				// when it expires it is cleared and a camera update is forced.
				int LOD2BuildsMax = 777;
				if (_terrain.EarliestTimeToBuildNewTiles.Milliseconds > 0) {
					if (Time.ApplicationTime < _terrain.EarliestTimeToBuildNewTiles) {
						LOD2BuildsMax = 0;
					} else {
						_terrain.EarliestTimeToBuildNewTiles = Time.Zero;
						CameraUpdater.Instance.ForceNextUpdate = true;
					}
				}

				int rejectedTiles = 0;
				Vector3 forward = Camera.Instance.Forward;

				TileRenderable.EnsurePrepared();

				GL.EnableVertexAttribArray(0);
				GL.EnableVertexAttribArray(1);
				int lastLOD = -1;
				foreach (TileColumn column in Columns) {
					foreach (Terrain3D.Tile tile in column.Tiles) {
						// Tiles outside the forward test are skipped without building or drawing.
						if (!tile.IsInFrustum(camLoc, forward)) {
							rejectedTiles++;
							continue;
						}
						// Limit the number of concurrent tile builds to maintain FPS rates.
						if (!tile.IsBuilt  &&  bufferBuilds < LOD2BuildsMax) {
							bufferBuilds++;
							tile.IncrementBuild();
						}

						if (!tile.IsBuilt) {
							_terrain.Renderer.IsDirty = true;					// 3D may need to rebuild, if updates happen too quickly for any tile to build, then it would never complete
							continue;
						}

						// Each tile's origin goes to the shader because the vertices hold grid
						// indices relative to the tile.
						OGL.Uniform3(_originID, ref tile.Location3D);
						// Scale and Y offset are sent only when the LOD differs from the previous
						// drawn tile; in column order this resets whenever the LOD changes between
						// consecutive tiles.
						if (tile.LOD != lastLOD) {
							lastLOD = tile.LOD;
							// Grid spacing doubles per LOD step, so a LOD 2 cell spans four base
							// samples.
							float lodMultiplier = 1 << tile.LOD;	// 1, 2, or 4
							Vector3 scale = new Vector3(Terrain3D.Instance.LgGridSpacingFeet * lodMultiplier, Settings3D.Instance.YScale, Terrain3D.Instance.LtGridSpacingFeet * lodMultiplier);
							OGL.Uniform3(_scalingID, ref scale);
							float yOffset = tile.GetYOffset() * scale.Y;
							GL.Uniform1(_yOffsetID, yOffset);
						}

						tile.Renderable.Render();
						trianglesRendered += tile.TriangleCount;
						tilesRendered++;
					}
				}
				TotalTriangles = trianglesRendered;
				GL.DisableVertexAttribArray(1);
				GL.DisableVertexAttribArray(2);
			}

			public void SetNeighbors() {
				// Relinks every tile in the array.
				SetNeighbors(0, Size, 0, Size);
			}

			public void SetLODs(Coordinate focus) {
				Coordinate cameraCenter = Camera.Instance.Location;
				// The LOD center is the midpoint of the focus and the camera location, averaged
				// with a right shift by 1.
				var focalPoint = Coordinate.FromBaseUnits((focus.Latitude.BaseUnits + cameraCenter.Latitude.BaseUnits) >> 1, (focus.Longitude.BaseUnits + cameraCenter.Longitude.BaseUnits) >> 1);
				int lcount = 0;
				int mcount = 0;
				for (int col = 0; col < Size; col++) {
					Terrain3D.TileColumn column = Columns[col];
					for (int row = 0; row < Size; row++) {
						Terrain3D.Tile tile = column.Tiles[row];
						// Tiles whose squared distance, shifted right by 30 bits, is under 300 get
						// full detail at LOD 0; all others get LOD 2, and LOD 1 is never chosen
						// here.
						int latD = (int) (Utilities.Geo.FindDistance_SquaredUnits(tile.GeoArea.GetCenter(), focalPoint) >> 30);
						if (latD < 300) {
							lcount++;
							tile.LOD = 0;
						} else {
							mcount++;
							tile.LOD = 2;
						}
					}
				}
			}

			// [col, row) point to middle of range.
			public void SetNeighbors(int colStart, int colEnd, int rowStart, int rowEnd) {
				// Links tiles in the given column and row range to their four neighbors, using
				// null where the array ends; tiles just outside the range are read but not
				// updated.
				if (colStart < 0 || rowStart < 0) {
					return;
				}
				Terrain3D.TileColumn leftColumn = (colStart == 0) ? null : Columns[colStart - 1];
				Terrain3D.TileColumn middleColumn = Columns[colStart];
				int last = Size - 1;
				for (int col = colStart; col < colEnd; col++) {
					if (middleColumn == null) {
						break;
					}
					Terrain3D.TileColumn rightColumn = (col < last) ? Columns[col + 1] : null;
					// Starts from the tile below the first row, or null on the south edge, and
					// walks north carrying each tile forward as the next one's south neighbor.
					Terrain3D.Tile bottomTile = ((rowStart <= 0)) ? null : middleColumn.Tiles[rowStart - 1];
					Terrain3D.Tile middleTile = middleColumn.Tiles[rowStart];
					for (int row = rowStart; row < rowEnd; row++) {
						if (middleTile == null) {
							break;
						}
						Terrain3D.Tile topTile = (row < last) ? middleColumn.Tiles[row + 1] : null;
						middleTile.NorthNeighbor = topTile;
						middleTile.SouthNeighbor = bottomTile;
						middleTile.WestNeighbor = (leftColumn != null) ? leftColumn.Tiles[row] : null;
						middleTile.EastNeighbor = (rightColumn != null) ? rightColumn.Tiles[row] : null;
						bottomTile = middleTile;
						middleTile = topTile;
					}
					leftColumn = middleColumn;
					middleColumn = rightColumn;
				}
				ValidateNeighbors();
			}

			public void ValidateNeighbors() {
			}

			private void _ValidateNeighbor(Terrain3D.Tile tile, Terrain3D.Tile expected, int lt, int lg, int ltIncr, int lgIncr) {
				var neighbor = GetTile(lt + ltIncr, lg + lgIncr);
				int ltDiff = neighbor.ID.LtIndex - tile.ID.LtIndex;
				int lgDiff = neighbor.ID.LgIndex - tile.ID.LgIndex;
				int ltDistance = ltDiff - ltIncr * BaseGridDim;
				int lgDistance = lgDiff - lgIncr * BaseGridDim;
				if (ltDistance != 0) {

				}
			}

			// tiles.GetTile(QuadRow, QuadCol)      -- as opposee to the normal engiish reading of   ColRow
			public Terrain3D.Tile GetTile(int ltIndex, int lgIndex) {
				return Columns[lgIndex].Tiles[ltIndex];
			}

			public void MoveEast() {
				// Rotates the westmost column to the east end and gives it a new bottom ID Size
				// tiles further east, for example 140 samples for Size 5; only the last two
				// columns need relinking.
				int lastCol = Size - 1;
				TileColumn tmp = Columns[0];
				for (int i = 0; i < lastCol; i++) {
					Columns[i] = Columns[i + 1];
				}
				Columns[lastCol] = tmp;
				TileID id = tmp.BottomID;
				id.LgIndex += (ushort) (BaseGridDim * Size);
				tmp.Initialize(id);
				SetNeighbors(Size - 2, Size, 0, Size);
			}

			public void MoveWest() {
				// Mirror of MoveEast: the eastmost column moves to the west end with a bottom ID
				// Size tiles further west.
				TileColumn tmp = Columns[Size - 1];
				for (int i = Size - 1; i >= 1; i--) {
					Columns[i] = Columns[i - 1];
				}
				Columns[0] = tmp;
				TileID id = tmp.BottomID;
				id.LgIndex -= (ushort) (BaseGridDim * Size);
				tmp.Initialize(id);
				SetNeighbors(0, 2, 0, Size);
			}

			public void MoveNorth() {
				// Each column drops its south tile and adds a north one; the top two rows are
				// relinked afterward.
				for (int col = 0; col < Size; col++) {
					Columns[col].MoveNorth();
				}
				SetNeighbors(0, Size, Size - 2, Size);
			}

			public void MoveSouth() {
				// Each column drops its north tile and adds a south one; the bottom two rows are
				// relinked afterward.
				for (int col = 0; col < Size; col++) {
					Columns[col].MoveSouth();
				}
				SetNeighbors(0, Size, 0, 2);
			}
		}

		// -----------------------------------------------------------------------------------------------
		//      TILE COLUMN CLASS:  Helps with moving terrain pages around, like Northern Exposure
		// -----------------------------------------------------------------------------------------------
		public class TileColumn {
			public int Size;
			/// <summary>
			/// Index 0 is the southernmost tile; BottomID and TopID track the IDs of the first and
			/// last entries.
			/// </summary>
			public Terrain3D.Tile[] Tiles;
			public Terrain3D.TileID TopID;
			public Terrain3D.TileID BottomID;
			
			public TileColumn(Terrain3D.TileID bottomID, int size) {
				Size = size;
				Tiles = new Terrain3D.Tile[size];
				Initialize(bottomID);
			}

			public void Initialize(Terrain3D.TileID bottomID) {
				BottomID = bottomID;
				TopID = bottomID;
				// TopID is Size - 1 tiles north of the bottom, for example 112 samples for Size 5.
				TopID.LtIndex += (ushort) (BaseGridDim * (Size - 1));
				for (int i = 0; i < Size; i++) {
					Terrain3D.Tile tile = Tiles[i];
					// Existing tiles are disposed before replacement so their renderables return
					// to the pool.
					if (tile != null) {
						tile.Dispose();
					}
					Tiles[i] = Terrain3D.Tile.GetOrCreate(bottomID);
					bottomID = bottomID.GetNorthNeighbor();
				}
			}

			public void AddTile(Terrain3D.TileID id, int rowIndex) {
				Tiles[rowIndex] = Terrain3D.Tile.GetOrCreate(id);
			}

			public void MoveSouth() {
				int last = Size - 1;
				// The northmost tile is disposed, the rest shift up one slot, and a new tile is
				// created at the new BottomID.
				Tiles[last].Dispose();
				for (int i = last; i >= 1; i--) {
					Tiles[i] = Tiles[i - 1];
				}
				_IncrementIDs(-1);
				Tiles[0] = Terrain3D.Tile.GetOrCreate(BottomID);
			}

			public void MoveNorth() {
				int last = Size - 1;
				// The southmost tile is disposed, the rest shift down one slot, and a new tile is
				// created at the new TopID.
				Tiles[0].Dispose();
				for (int i = 0; i < last; i++) {
					Tiles[i] = Tiles[i + 1];
				}
				_IncrementIDs(1);
				Tiles[last] = Terrain3D.Tile.GetOrCreate(TopID);
			}

			private void _IncrementIDs(int incr) {
				int diff = BaseGridDim * incr;
				// Casting a negative diff to ushort and adding it wraps, which subtracts
				// BaseGridDim for a step south.
				TopID.LtIndex += (ushort) diff;
				BottomID.LtIndex += (ushort) diff;
			}

		}


		//       Tiles are generated left to right from SW corner.
		public struct TileID  {
			/// <summary>
			/// Indices count 8192-unit samples from the minimum corner of the full bounding area,
			/// not whole tiles.
			/// </summary>
			public ushort LtIndex;
			public ushort LgIndex;
			public int ID {
				// Packs latitude into the high 16 bits and longitude into the low ones; LtIndex 3
				// and LgIndex 5 give 196613.
				get { return (LtIndex << 16 | LgIndex); }
			}

			public Coordinate MinCoord {
				get {
					Coordinate coord = GeoRectangle.FullBoundingArea.MinCoordinate;
					// Each index step adds one sample of 8192 base units to the bounding area's
					// minimum corner.
					coord.Latitude.BaseUnits += BaseSampleSizeBU * LtIndex;
					coord.Longitude.BaseUnits += BaseSampleSizeBU * LgIndex;
					return coord;
				}
			}

			public int TileIndexLt {
				// Integer division by BaseGridDim turns a sample index into a tile count.
				get { return LtIndex / BaseGridDim; }
			}

			public int TileIndexLg {
				get { return LgIndex / BaseGridDim; }
			}
			
			public override string ToString() {
				return "Tile[" + TileIndexLt + ", " + TileIndexLg + " : " + MinCoord + "]";
			}

			public static TileID FromID(int id) {
				// Reverses the packing of ID.
				ushort lt = (ushort)(id >> 16);
				ushort lg = (ushort) (id & 0xFFFF);
				return new TileID (lt, lg);
			}

			public TileID(ushort ltIndex, ushort lgIndex) {
				LtIndex = ltIndex;
				LgIndex = lgIndex;
			}

			public TileID GetNorthNeighbor() {
				TileID neighbor = this;
				// Neighbors sit one tile, BaseGridDim samples, away in one axis; ushort arithmetic
				// wraps at the ends of the range.
				neighbor.LtIndex += BaseGridDim;
				return neighbor;
			}

			public TileID GetSouthNeighbor() {
				TileID neighbor = this;
				neighbor.LtIndex -= BaseGridDim;
				return neighbor;
			}

			public TileID GetEastNeighbor() {
				TileID neighbor = this;
				neighbor.LgIndex += BaseGridDim;
				return neighbor;
			}

			public TileID GetWestNeighbor() {
				TileID neighbor = this;
				neighbor.LgIndex -= BaseGridDim;
				return neighbor;
			}
		}

		public enum NeighborID {
			North,
			East,
			South,
			West
		}

		// ----------------------------
		//      TILE RENDERABLE
		// ----------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct Vertex {
			/// <summary>
			/// Sequential layout keeps Loc at byte 0 and Norm at byte 12, which the attribute
			/// pointers in TileRenderable.Render depend on.
			/// </summary>
			public Vector3 Loc;
			public Vector3 Norm;
			public Vector3 Pos {
				get {
					// Converts grid indices back to feet with the current spacing, with latitude
					// on negative Z.
					float lgFeet = Loc.X * Terrain3D.Instance.LgGridSpacingFeet;
					float ltFeet = -Loc.Z * Terrain3D.Instance.LtGridSpacingFeet;
					return new Vector3(lgFeet, Loc.Y, ltFeet);
				}
			}

			public override string ToString() {
				return "Vert[" + Pos + " : " + Norm + "]";
			}
			/// <summary>
			/// Two Vector3 of three floats each, 24 bytes, matching the packed layout.
			/// </summary>
			public const int Stride = 24;
		}

		public class TileRenderable {
			/// <summary>
			/// One GL index buffer and index count per LOD, shared by every renderable of that LOD.
			/// </summary>
			private static int[] s_IndicesIDs = new int[3];
			private static int[] s_NumIndices = new int[3];

			public int LOD;
			int _vertexBufferID = -1;
			public ShaderProgram Shader = Terrain3D.TileShader;
			public bool IsEnabled = true;

			public static Time s_EarliestRenderTime;		// Prevent tile flicker at start of Earth View up close.

			/// <summary>
			/// One pool per LOD, so a pooled renderable's native buffer is already sized for the
			/// LOD it is reused at.
			/// </summary>
			private static Queue<TileRenderable>[] s_Pools = new Queue<TileRenderable>[3];				// One dipsosal queue for each size

			private static int s_ID = 0;
			public int ID;
			public Terrain3D.TileID TileID;
			private IntPtr _renderDataPtr;

			public static void GetOrCreate(int lod, ref Terrain3D.TileRenderable renderable) {
				// A renderable already at this LOD is kept; one at another LOD goes back to its
				// own pool, then this LOD's pool is tried before a new one is made.
				var pool = s_Pools[lod];
				if (renderable != null) {
					if (renderable.LOD == lod) {
						return;
					} else {
						renderable.Recycle();
					}
				}
				
				TileRenderable selected;
				if (pool.Count > 0) {
					selected = pool.Dequeue();
					selected.IsEnabled = true;
					renderable = selected;
					return;
				}
				TileRenderable tileRenderable = new TileRenderable(lod);
				renderable = tileRenderable;
			}

			public static void ClearCache() {
				// Disposes every pooled renderable and deletes the shared index buffers, then
				// clears the prepared flag so EnsurePrepared uploads them again.
				int pass = 0;
				foreach(var renderable in s_Pools) {
					while (renderable.Count > 0) {
						var r = renderable.Dequeue();
						r.Dispose();
					}
					OGL.DeleteBuffer(ref s_IndicesIDs[pass]);
					pass++;
				}
				s_IsPrepared = false;
			}

			private TileRenderable(int lod) {
				// Copies the index count that EnsurePrepared stores per LOD; Render calls
				// EnsurePrepared before any tile build.
				ID = s_ID = s_ID + 1;
				LOD = lod;
				_numIndices = s_NumIndices[lod];
			}


			/// <summary>
			/// Uploads the tile's grid, (dim + 1)² vertices at this LOD, into its own vertex buffer; the
			/// index buffers are shared by every tile of the LOD.
			/// </summary>
			public void Initialize(Terrain3D.TileID tileID, Terrain3D.Vertex[] vertices) {
				TileID = tileID;
				EnsurePrepared();
				int dim = BaseGridDim >> LOD;
				int byteSize = (dim + 1) * (dim + 1) * Terrain3D.Vertex.Stride;
				// The GL buffer and native memory are created once and reused when the renderable
				// comes back from its pool.
				if (_vertexBufferID == -1) {
					OGL.GenBuffers("Tile3D", 1, out _vertexBufferID);
				}
				if (_renderDataPtr == IntPtr.Zero) {
					OGL.AllocateMemory("Tile3D", byteSize, ref _renderDataPtr);
				}
				unsafe {
					// Copies the shared vertex scratch array into native memory before uploading,
					// so the next tile build can overwrite it.
					fixed (Terrain3D.Vertex* src = &vertices[0]) {
						Platform.Instance.MemoryCopy(_renderDataPtr, (IntPtr)src, (uint) byteSize);
					}
				}
				GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBufferID);
				GL.BufferData(BufferTarget.ArrayBuffer, byteSize, _renderDataPtr, BufferUsage.StaticDraw);
			}

			public void Recycle() {
				// Pools by this renderable's LOD without freeing its GL buffer; only Dispose
				// deletes that.
				var pool = s_Pools[LOD];
				pool.Enqueue(this);
			}

			public void Dispose() {
				// Deletes only the vertex buffer; the native vertex memory is not released here.
				OGL.DeleteBuffer(ref _vertexBufferID);
			}

			// Create triangle indices
			//  0   1   2   3   4  GridDim (v = 0)
			// 5   6   7   8   9
			static TileRenderable() {
				// For 28, 14 and 7 cells per side, each cell gets two triangles of six indices
				// over a row stride of dim + 1; LOD 0 yields 4704 indices on 841 vertices, all
				// within ushort range.
				int dim = BaseGridDim;
				for(int lod = 0; lod < 3; lod++) {
					s_Pools[lod] = new Queue<TileRenderable>();
					ushort[] indices = new ushort[dim * dim * 6];
					int stride = dim + 1;
					int indexOffset = 0;
					for (int i = 0; i < dim; i++) {
						for (int j = 0; j < dim; j++) {
							indices[indexOffset++] = (ushort) (i * stride + (j + 1));
							indices[indexOffset++] = (ushort) (i * stride + j);
							indices[indexOffset++] = (ushort) ((i + 1) * stride + (j + 1));
							indices[indexOffset++] = (ushort) ((i + 1) * stride + j);
							indices[indexOffset++] = (ushort) ((i + 1) * stride + (j + 1));
							indices[indexOffset++] = (ushort) (i * stride + j);
						}
					}
					s_IndicesArrays[lod] = indices;
					dim /= 2;
				}
			}

			// All static - there's just one copy of these indices, which are derived from the structure of the terrain
			static ushort[][] s_IndicesArrays = new ushort[3][];
			/// <summary>
			/// Native copies of the index arrays, allocated permanently once and reused after
			/// ClearCache.
			/// </summary>
			static IntPtr[] s_IndicesDataPtrs = new IntPtr[3];
			static bool s_IsPrepared = false;
			private int _numIndices;

			public static void EnsurePrepared() {
				// Runs once until ClearCache clears the flag, generating a GL buffer per LOD and
				// uploading its indices.
				if (s_IsPrepared) {
					return;
				}
				s_IsPrepared = true;
				for (int lod = 0; lod < 3; lod++) {
					ushort[] indices = s_IndicesArrays[lod];
					// Byte count, two bytes per ushort index.
					int count = 2 * indices.Length;
					if (s_IndicesDataPtrs[lod] == IntPtr.Zero) {
						s_IndicesDataPtrs[lod] = Platform.MemoryManager.AllocatePermanent(count, "Tile3D");
					}
					OGL.GenBuffers("PathI", 1, out s_IndicesIDs[lod]);
					s_NumIndices[lod] = indices.Length;
					unsafe {
						fixed (ushort* indexPointer = &indices[0]) {
							Platform.Instance.MemoryCopy(s_IndicesDataPtrs[lod], (IntPtr)indexPointer, (uint) count);
						}
					}
					GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesIDs[lod]);
					GL.BufferData(BufferTarget.ElementArrayBuffer, s_NumIndices[lod] * sizeof(ushort), s_IndicesDataPtrs[lod], BufferUsage.StaticDraw);
				}
			}


			public void Render() {
				// A disabled renderable draws nothing; it stays disabled until GetOrCreate takes
				// it from a pool.
				if (!IsEnabled) {
					return;
				}
				GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBufferID);
				// Attribute 0 reads the three position floats at offset 0 and attribute 1 the
				// normal at offset 12, each with a 24-byte stride.
				GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, Terrain3D.Vertex.Stride, IntPtr.Zero);
				GL.VertexAttribPointer(1, 3, OGL.VertexAttribPointerType.Float, false, Terrain3D.Vertex.Stride, new IntPtr(12));
				GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesIDs[LOD]);
				GL.DrawElements(BeginMode.Triangles, _numIndices, DrawElementsType.UnsignedShort, IntPtr.Zero);
			}
		}

	}
}
