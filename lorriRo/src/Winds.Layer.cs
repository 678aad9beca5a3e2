/*
 * Draws forecast wind barbs for the database's query altitude and query time over the map. Render
 * does nothing while winds are hidden, the database is not enabled or the map is in quick draw
 * mode. Otherwise it runs _Render under Database.DataLock, as a GL render task when GL is enabled.
 * _Render thins the forecast grid so that barbs land about BarbSpacingPixels apart, walks the
 * thinned grid across the extended view, and draws a barb at each point that has wind data.
 */
using System;
using System.Drawing;
using SkiaSharp;
using static lorriRo.Weather;

namespace lorriRo
{
	public partial class Winds
	{
		/// <summary>
		/// Draws the forecast winds at the query altitude and time as wind barbs over the map,
		/// one every few grid points so that they stay about BarbSpacingPixels apart.
		/// </summary>
		public class Layer : Map.VectorLayer
		{
			private const int BarbSpacingPixels = 90;

			public static Layer Instance { get; private set; }

			/// <summary>
			/// Hides the base class flag: reading and writing go through Weather's winds settings.
			/// </summary>
			public static new bool Enabled
			{
				get => Weather.AreWindsShown;
				set => Weather.AllowWindsToShow = value;
			}

			public Altitude QueryAltitude => Database.Instance?.QueryAltitude ?? Altitude.Null;

			private readonly WindBarbRenderer.BarbData _barbData = new WindBarbRenderer.BarbData();
			private readonly WindBarbRenderer.DrawConfig _drawConfig = new WindBarbRenderer.DrawConfig(18, -5.6, 10, -3, 8);

			public Layer(string dataFolder) : base(Map.VectorLayer.Type.Winds)
			{
				Instance = this;
				// Setting the folder is what lets Database.EnsureInitialized create the database.
				Database.DataFolder = dataFolder;
				IsGLEnabled = true;
			}

			public override void Render(Map map)
			{
				if (!Enabled || !Database.IsEnabled || map.QuickDrawMode)
					return;
				var db = Database.Instance;
				// The barbs draw on the map's base image, whose GL canvas only the GL thread may use.
				if (IsGLEnabled)
					AddRenderTask("Winds", null, () => Lock.Execute(Database.DataLock, "Winds.Layer.Render", () => _Render(map, db), 300));
				else
					Lock.Execute(Database.DataLock, "Winds.Layer.Render", () => _Render(map, db), 300);
			}

			private void _Render(Map map, Database db)
			{
				GeoRectangle view = map.MapInfo.ExtendedGeoMbr;
				Coordinate center = map.MapInfo.CenterLocation;
				var meta = db.MetaData;
				if (meta == null || meta.Resolution.BaseUnits <= 0)
					return;

				// Grid steps between barbs: the pixels one grid step covers on screen decide it.
				Distance perPixel = map.ApproxDistancePerPixelX(center);
				double stepFeet = Utilities.Geo.FindDistance(center, Coordinate.FromBaseUnits(center.Latitude.BaseUnits, center.Longitude.BaseUnits + meta.Resolution.BaseUnits), false).Feet;
				int stepPixels = Math.Max(1, (int)(stepFeet / Math.Max(1, perPixel.Feet)));
				// Example: one grid step of 10 pixels gives every = 9, so a barb goes on every
				// ninth grid point. A step of 200 pixels gives 90/200 = 0, which is raised to 1.
				int every = Math.Max(1, BarbSpacingPixels / stepPixels);
				int res = meta.Resolution.BaseUnits * every;

				// Math.Round rounds halves to even: 90 minutes (1.5 h) gives 2, and 150 minutes
				// (2.5 h) also gives 2.
				int hoursAhead = (int)Math.Round(db.Times.QueryMinutesAhead / 60.0);
				Altitude altitude = db.QueryAltitude;
				var g = map.ImageManager.BaseImageG;
				iPen barbPen = map.IsNightMode ? iPens.LightGray_Width2 : iPens.Black_Width2;
				iBrush fillBrush = map.IsNightMode ? iBrushes.Gray_Light : iBrushes.Black;
				_barbData.Setup(map.MapInfo.Rotation.Degrees, AviationMap.Instance.Rotation.Degrees);
				_barbData.SetGraphics(barbPen, iPens.Gray_Width4, fillBrush, 40);

				// Snaps the start to a multiple of res, so barbs keep fixed grid positions while
				// the map pans. Example: 1234 with res 100 gives 1200.
				int minLt = view.MinCoordinate.Latitude.BaseUnits / res * res;
				int minLg = view.MinCoordinate.Longitude.BaseUnits / res * res;
				using (var path = new SKPath())
				{
					for (int lt = minLt; lt <= view.MaxCoordinate.Latitude.BaseUnits; lt += res)
					{
						for (int lg = minLg; lg <= view.MaxCoordinate.Longitude.BaseUnits; lg += res)
						{
							var loc = Coordinate.FromBaseUnits(lt, lg);
							var wind = db.GetData(hoursAhead, altitude, loc);
							// Points outside every region, or without data, get no barb.
							if (wind.IsNull)
								continue;
							Point screen = Map.Drawing.CoordToScreenPoint(loc, map.Projection);
							if (!_barbData.Configure_ForHiRezWinds(wind, screen, 40))
								continue;
							_barbData.DrawData.Configure(_drawConfig, _barbData);
							WindBarbRenderer.DrawWindBarb(g, _barbData, path);
						}
					}
				}
			}
		}
	}
}
