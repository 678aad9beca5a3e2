using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Sketching
{
	/// <summary>
	/// Due to the way I'm handling coordinates, it's the best approach to keep things in batches for
	/// comparison, since I've already set it up to assume things will come in batches I might as well
	/// just keep it that way.
	/// </summary>
	public class SketchCommandCluster
	{
		private int _mapScale;
		public int MapScale
		{
			get { return _mapScale; }
			set
			{
				_mapScale = value;
				// A cluster is shown from 1/20 to 40 times the scale it was drawn at. For example,
				// scale 10000 shows from 500 to 400000. Integer division rounds the lower limit
				// down.
				_minScaleShown = value / 20;
				_maxScaleShown = value * 40;
			}
		}
		private int _minScaleShown;
		private int _maxScaleShown;
		public Coordinate CenterLocation;

		/// <summary>
		/// These widths are the on-screen caps. A compact layout uses smaller caps.
		/// </summary>
		private readonly byte MaxScaledPenWidth = Constants.IsCompactLayout ? (byte)6 : (byte)7;
		private readonly byte MaxScaledHighlightWidth = Constants.IsCompactLayout ? (byte)70 : (byte)100;

		public List<ISketchCommand> Commands;
		public GeoRectangle? Bounds = null;

		public bool SimplifyToBounds = false;

		public SketchCommandCluster(int mapScale, Coordinate centerLoc)
		{
			Commands = new List<ISketchCommand>();
			MapScale = mapScale;
			CenterLocation = centerLoc;
		}

		private SketchCommandCluster(int capacity)
		{
			Commands = new List<ISketchCommand>(capacity);
		}

		public bool IsHiddenForScale(int mapScale)
		{
			return mapScale < _minScaleShown || mapScale > _maxScaleShown;
		}

		public GeoRectangle FindBounds()
		{
			var result = default(GeoRectangle);
			foreach (var cmd in Commands)
			{
				var rect = cmd.GetBounds();
				if (rect != null)
				{
					if (result.IsNull)
					{
						result = rect.Value;
					}
					else
					{
						result.ExtendIfNeeded(rect.Value);
					}
				}
			}
			return result;
		}

		public bool HasCommandsToBeSerialized()
		{
			foreach (var cmd in Commands)
			{
				if (cmd.ShouldBeSerialized)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// To avoid additional unneeded memory allocations.
		/// </summary>
		public int GetSerializedCommandCount()
		{
			int result = 0;
			foreach (var cmd in Commands)
			{
				if (cmd.ShouldBeSerialized)
				{
					result++;
				}
			}
			return result;
		}

		public void SetScaledPenWidths(double scalar)
		{
			// A pen whose width times the scalar would reach the cap is clamped to the cap. For
			// example, with a scalar of 2 and a cap of 7, any pen width of 3 or more is drawn at
			// 7.
			var maxPenWidthShown = (int)(MaxScaledPenWidth / scalar);
			var maxHighlighterWidthShown = (int)(MaxScaledHighlightWidth / scalar);
			foreach (var cmd in Commands)
			{
				var linesCmd = cmd as SketchCommand_Lines;
				if (linesCmd != null)
				{
					var maxPen = linesCmd.IsHighlighter ? maxHighlighterWidthShown : maxPenWidthShown;
					var maxVal = linesCmd.IsHighlighter ? MaxScaledHighlightWidth : MaxScaledPenWidth;
					if (linesCmd.PenWidth >= maxPen)
					{
						linesCmd.ScaledPenWidth = maxVal;
						linesCmd.ScaledDotWidth = maxVal;
					}
					else
					{
						linesCmd.ScaledPenWidth = (byte)Math.Round(linesCmd.PenWidth * scalar);
						linesCmd.ScaledDotWidth = linesCmd.ScaledPenWidth;
						// This came up with pens 1 and 2, so we need them to be above that.
						if (linesCmd.ScaledPenWidth < 2)
						{
							// A width-0 pen is drawn at 1 and any other thin pen at 2, and the dot
							// width stays at 1.
							linesCmd.ScaledPenWidth = linesCmd.PenWidth == 0 ? (byte)1 : (byte)2;
							linesCmd.ScaledDotWidth = 1;
						}
					}
				}
			}
		}

		public void Serialize(BinaryWriter writer)
		{
			// The count covers only the commands written below, so the reader can loop exactly
			// that many times.
			int count = GetSerializedCommandCount();

			writer.Write(count);
			writer.Write(MapScale);
			CenterLocation.SerializeBaseUnits(writer);
			foreach (var cmd in Commands)
			{
				if (cmd.ShouldBeSerialized)
				{
					writer.Write((byte)cmd.CommandType);
					cmd.Serialize(writer); 
				}
			}
		}

		public static SketchCommandCluster Deserialize(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			// The private constructor leaves CenterLocation unset until it is read, and MapScale
			// is assigned through its property so the visible scale range is recomputed.
			var result = new SketchCommandCluster(count);
			result.MapScale = reader.ReadInt32();
			result.CenterLocation = Coordinate.FromDeserialization(reader);

			for (int i = 0; i < count; i++)
			{
				var cmd = DeserializeCommand(reader);
				// Unknown command types come back as null and are dropped, so a loaded cluster may
				// hold fewer commands than the count says.
				if (cmd != null)
				{
					result.Commands.Add(cmd);
				}
			}

			return result;
		}

		private static ISketchCommand DeserializeCommand(BinaryReader reader)
		{
			var type = (SketchCommandType)reader.ReadByte();
			switch (type)
			{
				case SketchCommandType.Lines:
					return SketchCommand_Lines.Deserialize(reader);

				case SketchCommandType.Image:
					return SketchCommand_Image.Deserialize(reader);

				default:
					// I wanted to require all cases to be captured, but with added commands existing objects fail to load properly, so
					// a return statement has to handle those.
					return null;
			}
		}
	}
}
