/*
 * Holds one sketch as an ordered list of command clusters, each tied to the map scale and center
 * at which its commands were drawn, and manages adding, removing, undoing and clearing those
 * commands. New commands go into the current edit cluster until the scale or center changes, when
 * a fresh cluster is appended. When HasTemplate is set, the first cluster is the template and is
 * never trimmed, cleared or undone. The sketch saves itself to a versioned binary file and also
 * appears in a history list as a one-line entry that is loaded from disk on demand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace lorriRo.Sketching
{
	public class Sketch : Data.IHistoryItem, IEquivalence
	{
		/// <summary>
		/// Files written with a lower version than this are rejected on load; equal or higher
		/// versions are read.
		/// </summary>
		public static int FormatVersion = 1002;

		public readonly SketchMode Mode;
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		private string _name;

		public string Filepath
		{
			get { return Layer.GetSavePath(Name); }
		}

		/// <summary>
		/// A list of sketch command clusters that have to be done in sequence,
		/// with each cluster requiring the command cluster before it having 
		/// been executed.
		/// </summary>
		public readonly List<SketchCommandCluster> CommandClusters;

		public bool HasTemplate;
		/// <summary>
		/// The template, when present, is always cluster 0, so trimming, clearing and undo start at
		/// this index.
		/// </summary>
		public int TemplateClusterCount => HasTemplate ? 1 : 0;

		public Size CreationScreenSize;
		private GeoRectangle _geoArea;

		// This property doesn't really belong here. It belongs in the sketch mode manager,
		// but it's necessary to save it with the file, so I won't worry about that now.
		public bool IsSketchPad => Mode == SketchMode.SketchPad;

		public SketchLayer Layer => SketchLayer.GetLayerForMode(Mode);

		public GeoRectangle GeoArea 
		{ 
			get { return _geoArea; }
			set { _geoArea = value; }
		}



		public bool WasEdited = true;
		/// <summary>
		/// Sketches created from a history line set this to false until they are loaded from their
		/// file.
		/// </summary>
		private bool _isLoaded = true;

		public Sketch(string name, SketchMode mode)
		{
			Name = name;
			Mode = mode;
			CommandClusters = new List<SketchCommandCluster>();
		}

		public override string ToString()
		{
			return $"Sketch<{Mode}>[{Name}]";
		}

		/// <summary>
		/// Merges the bounds of every command that has them; if no command has bounds, the default
		/// rectangle is returned.
		/// </summary>
		public GeoRectangle GetBounds()
		{
			if (CommandClusters.Count == 0)
			{
				return GeoRectangle.Null;
			}
			else
			{
				var isFirst = true;
				var result = default(GeoRectangle);
				foreach (var cluster in CommandClusters)
				{
					foreach (var cmd in cluster.Commands)
					{
						var rect = cmd.GetBounds();
						if (rect.HasValue)
						{
							if (isFirst)
							{
								isFirst = false;
								result = rect.Value;
							}
							else
							{
								result.ExtendIfNeeded(rect.Value);
							}
						}
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Cluster that receives new commands; null means the next AddCommand starts a new cluster.
		/// </summary>
		private SketchCommandCluster _editCluster;

		public void AddCommand(ISketchCommand cmd)
		{
			AddCommand(AviationMap.Instance.Scale, AviationMap.Instance.CenterLocation, cmd);
		}

		public List<int> LastGroupIndices;

		/// <summary>
		/// A command drawn at scale 50000 and then one at scale 25000 end up in two clusters,
		/// because the scale no longer matches the edit cluster.
		/// </summary>
		public void AddCommand(int mapScale, Coordinate centerLoc, ISketchCommand cmd)
		{
			if (_editCluster == null || _editCluster.MapScale != mapScale || _editCluster.CenterLocation != centerLoc)
			{
				_editCluster = new SketchCommandCluster(mapScale, centerLoc);
				lock (CommandClusters)
				{
					CommandClusters.Add(_editCluster);
				}
			}

			_editCluster.Commands.Add(cmd);
			// Clearing the cached bounds makes them be recomputed to include the new command.
			_editCluster.Bounds = null;
		}

		/// <summary>
		/// Only searches the edit cluster, so a command held in an older cluster is not removed.
		/// </summary>
		public void RemoveCommand(ISketchCommand cmd)
		{
			if (_editCluster != null)
			{
				_editCluster.Commands.Remove(cmd);
				_editCluster.Bounds = null;

				// After trimming, the last non-template cluster, if there is one, becomes the edit
				// cluster.
				TrimClusters();
				if (CommandClusters.Count > TemplateClusterCount)
				{
					_editCluster = CommandClusters[CommandClusters.Count - 1];
				}
				else
				{
					_editCluster = null;
				}
			}
		}

		public void OnCleared()
		{
			lock (CommandClusters)
			{
				// With a template and four clusters this is RemoveRange(1, 3), which keeps only
				// the template.
				CommandClusters.RemoveRange(TemplateClusterCount, CommandClusters.Count - TemplateClusterCount);
			}
			_editCluster = null;
		}

		public SketchModeManager.CommandWithContext UndoLastCommand()
		{
			// Trimming first ensures the last cluster has a command to remove, unless it is the
			// template.
			TrimClusters();
			if (CommandClusters.Count > TemplateClusterCount)
			{
				var lastCluster = CommandClusters[CommandClusters.Count - 1];
				var lastCommandIndex = lastCluster.Commands.Count - 1;
				var cmd = lastCluster.Commands[lastCommandIndex];
				lastCluster.Commands.RemoveAt(lastCommandIndex);
				lastCluster.Bounds = null;

				TrimClusters();

				cmd.OnUndo();

				// The cluster's scale and center are returned with the command, because the
				// cluster itself may just have been trimmed away.
				return new SketchModeManager.CommandWithContext()
				{
					Command = cmd,
					MapScale = lastCluster.MapScale,
					CenterLocation = lastCluster.CenterLocation
				};
			}
			else
			{
				return null;
			}
		}

		public ISketchCommand GetLastCommand()
		{
			TrimClusters();
			if (CommandClusters.Count > 0)
			{
				var lastCluster = CommandClusters[CommandClusters.Count - 1];
				return lastCluster.Commands[lastCluster.Commands.Count - 1];
			}
			else
			{
				return null;
			}
		}

		public void TrimClusters()
		{
			// Walking backward keeps the indices that are still to be visited valid after
			// RemoveAt.
			for (int i = CommandClusters.Count - 1; i >= TemplateClusterCount; i--)
			{
				var cluster = CommandClusters[i];
				if (cluster.Commands.Count == 0)
				{
					lock (CommandClusters)
					{
						CommandClusters.RemoveAt(i);
					}

					// Dropping a removed edit cluster stops later commands from going into a
					// cluster that is no longer in the list.
					if ((object)cluster == (object)_editCluster)
					{
						_editCluster = null;
					}
				}
			}
		}

		/// <summary>
		/// True only if a non-template cluster holds at least one command that would be saved.
		/// </summary>
		public bool CanBeCleared()
		{
			for (int i = TemplateClusterCount; i < CommandClusters.Count; i++)
			{
				if (CommandClusters[i].HasCommandsToBeSerialized())
				{
					return true;
				}
			}

			return false;
		}


		public void ConfigureForThisDevice()
		{
			CreationScreenSize = SketchModeManager.ViewSize;
			var proj = SketchModeManager.BaseProjection;
			// Projects screen points inset by 5 pixels, (5, height-5) and (width-5, 5), to map
			// coordinates to form the area.
			var min = proj.ScreenXYToCoord(5, CreationScreenSize.Height - 5);
			var max = proj.ScreenXYToCoord(CreationScreenSize.Width - 5, 5);
			GeoArea = new GeoRectangle(min, max);
		}

		#region Serializing

		public void Serialize(string filepath)
		{
			using (var stream = new FileStream(filepath, FileMode.Create))
			{
				var writer = new BinaryWriter(stream);
				writer.Write(FormatVersion);
				writer.Write(Name);

				// The count is taken in a separate pass, because it must be written before the
				// clusters and must match the clusters written below.
				int count = 0;
				lock (CommandClusters)
				{
					foreach (var cluster in CommandClusters)
					{
						if (cluster.HasCommandsToBeSerialized())
						{
							count++;
						}
					}
				}

				writer.Write(count);

				// Only sketch pads store the template flag, creation screen size and area, so
				// Deserialize reads them only in that mode.
				if (IsSketchPad)
				{
					writer.Write(HasTemplate);
					writer.Write(CreationScreenSize.Width);
					writer.Write(CreationScreenSize.Height);
					GeoArea.Serialize(writer);
				}

				lock (CommandClusters)
				{
					foreach (var cluster in CommandClusters)
					{
						if (cluster.HasCommandsToBeSerialized())
						{
							cluster.Serialize(writer);
						}
					}
				}
			}
		}

		public static Sketch Deserialize(string filepath, string sketchName, SketchMode mode, SketchLayer layer)
		{
			try
			{
				if (!File.Exists(filepath))
				{
					return null;
				}

				using (var stream = new FileStream(filepath, FileMode.Open))
				{
					var reader = new BinaryReader(stream);

					var formatVersion = reader.ReadInt32();
					// Older files return null rather than being upgraded.
					if (formatVersion < FormatVersion)
					{
						return null;
					}
					else
					{
						var name = reader.ReadString();
						var result = new Sketch(name, mode);

						int count = reader.ReadInt32();

						if (result.IsSketchPad)
						{
							result.HasTemplate = reader.ReadBoolean();
							int width = reader.ReadInt32();
							int height = reader.ReadInt32();
							result.CreationScreenSize = new Size(width, height);
							result.GeoArea = GeoRectangle.Deserialize(reader);
						}

						for (int i = 0; i < count; i++)
						{
							var cluster = SketchCommandCluster.Deserialize(reader);
							result.CommandClusters.Add(cluster);
						}

						result.WasEdited = false;
						// The name stored in the file is replaced by the name the caller asked
						// for.
						result.Name = sketchName;
						result._isLoaded = true;
						return result;
					}
				}
			}
			catch (Exception ex)
			{
				// Any read failure, such as a truncated file, is logged and gives null instead of
				// throwing.
				Log.Error("Sketch.Deserialize() - failed: {0}, {1}", filepath, ex);
				return null;
			}
		}

		bool Data.IHistoryItem.IsLoaded
		{
			get { return _isLoaded; }
		}
		bool Data.IHistoryItem.IgnoreAdd
		{
			get { return false; }
		}

		/// <summary>
		/// Always reads from the sketch pad layer's file, whatever Mode this instance has.
		/// </summary>
		Data.IHistoryItem Data.IHistoryItem.Load()
		{
			var layer = SketchLayer.PadLayer;
			return Sketch.Deserialize(SketchModeManager.DataFolder + Name + layer.FileExtension, Name, SketchMode.SketchPad, layer);
		}

		void Data.IHistoryItem.Serialize(StreamWriter writer)
		{
			writer.WriteLine("SKETCH|" + Name);
		}

		public static Sketch Deserialize(StreamReader reader, string line, SketchMode mode)
		{
			// Skips the 7-character "SKETCH|" prefix that the history Serialize writes before the
			// name.
			return new Sketch(line.Substring(7), mode) { _isLoaded = false };
		}

		/// <summary>
		/// History equivalence compares names only, while Equals also compares IsSketchPad.
		/// </summary>
		bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
		{
			var other = otherItem as Sketch;
			if (other == null)
			{
				return false;
			}
			else
			{
				return Name == other.Name;
			}
		}

		public override bool Equals(object obj)
		{
			var sketch = obj as Sketch;
			if (sketch == null)
			{
				return false;
			}
			else
			{
				return sketch.Name == Name && sketch.IsSketchPad == IsSketchPad;
			}
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		#endregion

		public GeoRectangle LastGroupArea = GeoRectangle.Null;
		/// <summary>
		/// Starts from the last cluster's bounds and merges in every earlier cluster that is not
		/// yet in LastGroupIndices.
		/// </summary>
		public GeoRectangle FindLastGroupArea()
		{
			if (CommandClusters.Count == 0)
			{
				LastGroupArea = GeoRectangle.Null;
				LastGroupIndices = null;
				return LastGroupArea;
			}

			int lastIndex = CommandClusters.Count - 1;
			var lastGroupBounds = CommandClusters[lastIndex].FindBounds();
			var lastGroupPadding = lastGroupBounds;
			// The padding is the bounds grown by their own size.
			lastGroupPadding.Expand(lastGroupBounds.GetSize());

			if (LastGroupIndices == null)
			{
				LastGroupIndices = new List<int>(CommandClusters.Count);
			}
			else
			{
				LastGroupIndices.Clear();
			}

			LastGroupIndices.Add(lastIndex);
			var checkRect = true;
			// Repeats the scan until a full pass adds no new index.
			while (checkRect)
			{
				checkRect = false;

				lastIndex = CommandClusters.Count - 1;
				// Visits indices from Count-2 down to 0.
				while (lastIndex > 0)
				{
					lastIndex--;
					if (LastGroupIndices.Contains(lastIndex))
					{
						continue;
					}

					var checkBounds = CommandClusters[lastIndex].FindBounds();
					var checkPadding = checkBounds;
					checkPadding.Expand(checkBounds.GetSize());

					checkRect = true;

					LastGroupIndices.Add(lastIndex);
					lastGroupBounds.ExtendIfNeeded(checkBounds);
					lastGroupPadding.ExtendIfNeeded(checkPadding);
				}
			}

			// On return, LastGroupIndices lists the indices of every cluster whose bounds were
			// merged.
			LastGroupIndices.TrimExcess();
			return lastGroupBounds;
		}
	}
}
