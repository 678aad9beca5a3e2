/*
 * Links map states to downloadable data: it wraps the current manifest and an optional preview
 * manifest and keeps one StateDef per state code. Selecting states goes through
 * _UpdateComponentSelections, which marks components of state-associated groups selected when any
 * of their member states is selected, then refreshes the status that colors each state. The same
 * component walk totals selected, unselected and to-download sizes, deletes local data no longer
 * selected, and turns mask image colors back into states. DataUpdateForm and its AdvancedPanel are
 * the only callers shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo.Data;
using lorriRo.Licensing;
using lorriRo.Updating;
using lorriRo.Database;

namespace lorriRo.Forms
{
	partial class DataUpdateForm
	{
		#region StateManifest ///////////////////////////////////////////////////

		internal class StateManifest
		{
			#region *static* MapDataState[] s_ComponentStatusMap ////////////////////

			/// <summary>
			/// Maps a component's status, used as an index, to a map state: the first four statuses
			/// mean a mandatory update, the fifth an available update, the last three current.
			/// Lookups pick the highest value, starting from Current.
			/// </summary>
			static private MapDataState[] s_ComponentStatusMap =
			{
				MapDataState.UpdateMandatory,
				MapDataState.UpdateMandatory,
				MapDataState.UpdateMandatory,
				MapDataState.UpdateMandatory,

				MapDataState.UpdatAvailable,

				MapDataState.Current,
				MapDataState.Current,
				MapDataState.Current
			};

			#endregion /// *static* MapDataState[] s_ComponentStatusMap ////////////////////

			/// <summary>
			/// Set when a state matched only after rounding the mask color.
			/// </summary>
			bool			 _skewColor;

			#region .. CurrentManifest / PreviewManifest ..

			public Manifest CurrentManifest { get; private set; }
			public Manifest PreviewManifest { get; private set; }

			#endregion /// CurrentManifest / PreviewManifest ..

			/// <summary>
			/// One entry per state code, indexed elsewhere by code.Index, so the order from
			/// StateCode.GetAll has to match the codes' indices.
			/// </summary>
			public List<StateDef> StateDefs = new List<StateDef>();


			public StateManifest(Manifest sourceManifest, Manifest previewManifest)
			{
				CurrentManifest			 = sourceManifest;
				// Each manifest points back to this wrapper; a missing preview manifest is
				// allowed.
				CurrentManifest.StateManifest = this;
				PreviewManifest			 = previewManifest;
				if (PreviewManifest != null)
				{
					PreviewManifest.StateManifest = this;
				}

				foreach (StateCode code in StateCode.GetAll())
				{
					StateDefs.Add(new StateDef(code));
				}
			}

			public void ChangedStateSelect(params StateCode[] states)
			{
				foreach (StateCode code in states)
				{
					// Flips each listed state and resyncs component selections after each one.
					StateDefs[code.Index].IsSelected = !StateDefs[code.Index].IsSelected;
					_UpdateComponentSelections();
				}
			}

			public void SetStateSelect(bool isSelected, params StateCode[] states)
			{
				foreach (StateCode code in states)
				{
					StateDefs[code.Index].IsSelected	 = isSelected;
					// Resyncs after every state; SetState below does the same assignment with one
					// resync for all states.
					_UpdateComponentSelections();
				}
			}


			public void SetState(bool isSelected, params StateCode[] states)
			{
				foreach (StateCode code in states)
				{
					StateDefs[code.Index].IsSelected = isSelected;
				}
				_UpdateComponentSelections();
			}

			public void SaveToText()
			{
			}

			/// <summary>
			/// Deletes local data no longer selected, in both manifests.
			/// </summary>
			public void RemoveUnselectData()
			{
				_RemoveUnselectData(CurrentManifest);
				_RemoveUnselectData(PreviewManifest);
			}

			private void _RemoveUnselectData(Manifest manifest)
			{
				if(manifest == null)
				{
					return;
				}

				foreach (ComponentGroup group in manifest.ComponentGroups)
				{
					// Always-selected groups at or below AlwaysRequired locality are never
					// deleted.
					if (group.IsAlwaysSelected && group.Locality <= ComponentLocality.AlwaysRequired)
					{
						continue;
					}

					foreach (IComponentFolder folder in group.AllFolders())
					{
						// Component position within the folder, needed to write struct copies
						// back.
						int compNum = -1;
						foreach (IComponent zComp in folder.GetComponents())
						{
							compNum++;

							// Components still selected in a selected group are kept, and those
							// with nothing stored locally are skipped.
							if (group.IsSelected && folder.GetIsSelected(zComp))
							{
								continue;
							}

							if(zComp.SizeLocal == 0)
							{
								continue;
							}

							if (group.ComponentType == ComponentType.ZippedState)
							{
								// A zipped state is a folder of files: each file's resource is
								// disabled before the file is deleted, then the folder is removed.
								DirectoryInfo dir		 = new DirectoryInfo(folder.FullPath + zComp.Name + "/");

								if (dir.Exists)
								{
									foreach (FileInfo file in dir.EnumerateFiles())
									{
										FileResource r		 = FileResource.GetFileResource(file.FullName);
										if (r != null && r.IsEnabled)
										{
											r.DisableUsage();
										}
										if (!Utilities.Paths.TryDeleteFile(file.FullName))
										{
											Log.ErrorLimited("RemoveUnselectedData() - failed to delete: {0}", file.FullName);
										}
									}

									Utilities.Paths.TryDeleteDirectory(dir.FullName);
								}
							}
							else
							{
								// normal component with version files - removes one file at a time.
								foreach (ComponentFile cf in folder.GetFiles(zComp))
								{
									string path			 = folder.FullPath + cf.FileName;
									if (!Utilities.Paths.FileExists(path))
									{
										Log.ErrorLimited("RemoveUnselectedData() - file not found: {0}", path);
									}
									else
									{
										FileResource r = FileResource.GetFileResource(path);
										if (r != null && r.IsEnabled)
										{
											r.DisableUsage();
										}
										if (!Utilities.Paths.TryDeleteFile(path))
										{
											Log.ErrorLimited("RemoveUnselectedData() - failed to delete: {0}", path);
										}
									}
								}
							}

							// A deleted component is marked not installed with an unknown (-1)
							// local size.
							zComp.Status	 = ComponentStatus.NotInstalled;
							zComp.SizeLocal = -1;
							if (zComp.IsStruct)
							{
								// a struct component is a copy, so it has to be written back.
								folder.SetComponent(compNum, zComp);
							}
						}
					}
				}
				// Resyncs selections and statuses after the deletions.
				_UpdateComponentSelections();
			}

			#region .. GetComponentsState() ..

			/// <summary>
			/// Adds the current and preview totals into the caller's variables without resetting
			/// them, so the caller zeroes them first.
			/// </summary>
			public void GetComponentsState(
				 // value out=
				 ref int SelectItemCount,
				 // value out=
				 ref long SelectItemDownloadSize,
				 // value out=
				 ref long SelectedDataSize,
				 // value out=
				 ref long UnselectedDataSize,
				 // value out=
				 ref bool AreUpdatesMandatory)
			{
				_GetComponentsState(CurrentManifest, ref SelectItemCount, ref SelectItemDownloadSize, ref SelectedDataSize, ref UnselectedDataSize, ref AreUpdatesMandatory);
				_GetComponentsState(PreviewManifest, ref SelectItemCount, ref SelectItemDownloadSize, ref SelectedDataSize, ref UnselectedDataSize, ref AreUpdatesMandatory);
			}

			private void _GetComponentsState(
				 Manifest manifest,
				 // value out=
				 ref int SelectItemCount,
				 // value out=
				 ref long SelectItemDownloadSize,
				 // value out=
				 ref long SelectedDataSize,
				 // value out=
				 ref long UnselectedDataSize,
				 // value out=
				 ref bool AreUpdatesMandatory)
			{
				if(manifest == null)
				{
					return;
				}

				// Preview components count as local only from CurrentReleaseMax on; current
				// components unless Removed. Anything else adds its local size to the unselected
				// total.
				bool isPreview	 = manifest.IsPreview;

				foreach (ComponentGroup zGroup in manifest.ComponentGroups)
				{
					// A whole unselected group counts only its local size, as unselected data.
					if (!zGroup.IsSelected)
					{
						UnselectedDataSize	 += zGroup.LocalSize;
						continue;
					}

					bool anySelectedCurrentDownload	 = false;
					foreach (IComponentFolder zFolder in zGroup.AllFolders())
					{
						foreach (IComponent comp in zFolder.GetComponents())
						{
							bool isLocalData;
							if (isPreview)
							{
								isLocalData = comp.ReleaseState >= ComponentReleaseState.CurrentReleaseMax;
							}
							else
							{
								isLocalData = comp.ReleaseState != ComponentReleaseState.Removed;
							}

							if (!isLocalData)
							{
								UnselectedDataSize	 += comp.SizeLocal;
							}
							else if (zFolder.GetIsSelected(comp))
							{
								bool didAddItem					 = false;

								// Only components with a possible download add to the download
								// size and item count; in a mandatory group they also mark updates
								// as mandatory.
								if (zGroup.IsCurrentDownloadPossible(comp))
								{
									anySelectedCurrentDownload	 = true;

									didAddItem					 = true;
									SelectItemDownloadSize			 += comp.Size;

									if (zGroup.OptionMode == Manifest.OptionMode.Mandatory)
									{
										AreUpdatesMandatory			 = true;
									}
								}

								if (didAddItem)
								{
									SelectItemCount			++;
								}


								// Counts the full size of every selected local component, whether
								// already stored or not.
								if (comp.Size > 0)
								{
									SelectedDataSize += comp.Size;
								}
							}
							else if (comp.SizeLocal > 0)
							{
								UnselectedDataSize	 += comp.SizeLocal;
							}
						}
					}

					// When a required, non-meta group has nothing to download, its version files
					// are rewritten if the stored ones are missing or carry another data version.
					if (!anySelectedCurrentDownload &&
						 zGroup.OptionMode != Manifest.OptionMode.MetaFiles &&
						 zGroup.Locality <= ComponentLocality.AlwaysRequired)
					{
						// version file might have been deleted - check for differences
						Manifest.VersionData localVersionData = Manifest.VersionData.DeserializeFromPath(zGroup.MainFolder.FullPath);
						if (localVersionData.IsNull || localVersionData.DataVersion != zGroup.Version.DataVersion)
						{
							zGroup.Version.SerializeToText(zGroup.MainFolder.FullPath);
							zGroup.Version.SerializeToPath(zGroup.MainFolder.FullPath);
						}
					}
				}
			}

			#endregion /// .. GetComponentsState() ..


			public void UpdateComponentSelections()
			{
				_UpdateComponentSelections();
			}

			private void _UpdateComponentSelections()
			{
				_UpdateComponentSelections(CurrentManifest);
				_UpdateComponentSelections(PreviewManifest);

				RefreshStateStatuses();
			}

			/// <summary>
			/// For each group tied to states: a folder with its own state list is selected as a
			/// whole when any listed state is selected; otherwise each component is selected from
			/// its own state list. Groups without state associations are left alone.
			/// </summary>
			private void _UpdateComponentSelections(Manifest manifest)
			{
				if(manifest == null)
				{
					// may not have a preview manifest
					return;
				}

				foreach (ComponentGroup zGroup in manifest.ComponentGroups)
				{
					if (!zGroup.HasStateAssociations)
					{
						continue;
					}

					foreach (IComponentFolder zFolder in zGroup.AllFolders())
					{
						StateCodes list		 = zFolder.StateMemberships;
						if (list.IsNull)
						{
							foreach (IComponent state in zFolder.GetComponents())
							{
								bool isSelected = false;
								StateCodes list2 = zFolder.GetStateMemberships(state);
								if (list2.IsNull)
								{
									string name		 = state.Name ?? "";
									// ReSharper disable once UnusedVariable
									int t = System.Environment.TickCount;
									// A component without a state list keeps its selection; the
									// log level depends on its name.
									if (name.StartsWith("Caribbean") || name == "Portland")
									{
										Log.Warn("UpdateComponentSelections() - StateMemberships not found: {0}, {1}", zFolder, state);
									}
									else
									{								
										Log.CodingError("UpdateComponentSelections() - StateMemberships not found: {0}, {1}", zFolder, state);
									}
								}
								else
								{
									foreach (byte k in list2.StateIndices)
									{
										int compNum		 = k;
										if (StateDefs[compNum].IsSelected)
										{
											isSelected		 = true;
											break;
										}
									}

									// Changes the selection only when it differs.
									if (zFolder.GetIsSelected(state) != isSelected)
									{
										zFolder.SetIsSelected(state, isSelected);
									}
								}
							}
						}
						else
						{
							bool isSelected		 = false;
							foreach (byte k in list.StateIndices)
							{
								int compNum		 = k;
								if (StateDefs[compNum].IsSelected)
								{
									isSelected		 = true;
									break;
								}
							}

							if (zFolder.GetIsSelected(null) != isSelected)
							{
								zFolder.SetIsSelected(null, isSelected);
							}
						}
					}
				}
			}


			#region .. CompStateToStateBtnStatusMap .. Method + Static (incl Method) ..



			/// <summary>
			/// Recomputes the status of each dirty state. A state in a cluster also recomputes the
			/// other members, and when any differs, all members get the OR of their statuses, so a
			/// cluster is colored as one.
			/// </summary>
			public void RefreshStateStatuses()
			{
				for (int i = StateDefs.Count - 1; i >= 0; i--)
				{
					StateDef def = StateDefs[i];
					if (def.IsDataStateDirty)
					{
						MapDataStates localState		 = _RefreshStateStatus(def);

						StateCode[] cluster				 = def.Code.Cluster;
						if (cluster != null)
						{
							// refresh all other states in this cluster too.
							bool changeState			 = false;
							MapDataStates mergeState	 = localState;
							int origCode				 = def.Code.Index;
							foreach (StateCode sc in cluster)
							{
								if (sc.Index != origCode)
								{
									StateDef def2			 = StateDefs[sc.Index];
									MapDataStates localState2		 = _RefreshStateStatus(def2);
									if (localState2 != mergeState)
									{
										changeState				 = true;
										mergeState				 |= localState2;
									}
								}
							}

							if (changeState)
							{
								foreach (StateCode sc in cluster)
								{
									StateDef def2			 = StateDefs[sc.Index];
									def2.DataState			 = mergeState;
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Combines the state's status from the current and preview manifests and clears its
			/// dirty flag.
			/// </summary>
			private MapDataStates _RefreshStateStatus(StateDef def)
			{
				StateCode zState		 = def.Code;
				byte i					 = (byte)zState.Index;

				MapDataState localState			 = _RefreshStateStatus(CurrentManifest, i);

				MapDataState previewState			 = _RefreshStateStatus(PreviewManifest, i);
				MapDataStates localState2		 = StateDef.MergeStatuses(localState, previewState);

				if (def.DataState != localState2)
				{
					def.DataState			 = localState2;
				}
				
				def.IsDataStateDirty	 = false;

				return localState2;
			}

			/// <summary>
			/// Worst status of any selected component in a selected state-associated group that
			/// includes this state; a missing manifest gives Current and so adds nothing.
			/// </summary>
			private MapDataState _RefreshStateStatus(Manifest manifest, byte stateIndex)
			{
				if(manifest == null)
				{
					return MapDataState.Current;
				}

				MapDataState localState = MapDataState.Current;

				foreach (ComponentGroup zGroup in manifest.ComponentGroups)
				{
					if (!zGroup.IsSelected || !zGroup.HasStateAssociations)
					{
						continue;
					}

					foreach (IComponentFolder zFolder in zGroup.AllFolders())
					{
						foreach (IComponent s in zFolder.GetComponents())
						{
							MapDataState state = s_ComponentStatusMap[(int)s.Status];

							// Compares status before the costlier membership lookup.
							if (state > localState && zFolder.GetIsSelected(s))
							{
								if (zFolder.GetStateMemberships(s).Contains(stateIndex))
								{
									if (state > localState)
									{
										localState	 = state;
									}
								}
							}
						}
					}
				}
				return localState;
			}

			#endregion /// .. CompStateToStateBtnStatusMap .. Method + Static (incl Method) ..

			/// <summary>
			/// Selecting or deselecting "helo" also saves the helicopter setting and shows a
			/// message on the next tick; the group then follows the checkbox in both manifests.
			/// </summary>
			public void UpdateSelectedDataByGroupCode(string groupID, bool isChecked, List<string> DataTypesUnselected)
			{
				// Helicopter data..
				if (groupID == "helo")
				{
					CurrentState.Settings.DownloadHELO		 = isChecked;
					CurrentState.Settings.Save();

					Platform.Instance.ExecuteOnNextTick(() =>
												  {
													  if (isChecked)
													  {
														  iMessageBox.ShowModal(null, "You have elected to download and view Helicopter charts on the map (where available for the appropriate zoom levels).  You can change your mind by deselecting the 'Helicopter' data type.", "Helicopter Charts - ENABLED");
													  }
													  else
													  {
														  iMessageBox.ShowModal(null, "You have elected to Disable Helicopter charts on the map.  You can change your mind by re-selecting the 'Helicopter' data type.", "Helicopter Charts - DISABLED");
													  }
												  });
				}


				_UpdateSelectedDataByGroupCode(CurrentManifest, groupID, isChecked, DataTypesUnselected);
				_UpdateSelectedDataByGroupCode(PreviewManifest, groupID, isChecked, DataTypesUnselected);
			}

			private void _UpdateSelectedDataByGroupCode(Manifest manifest, string groupID, bool isChecked, List<string> DataTypesUnselected)
			{
				if (manifest == null)
				{
					return;
				}

				ComponentGroup group	 = manifest.GetGroupByID(groupID);

				if (group != null)
				{
					// A changed group marks every state dirty, since the group can affect any
					// state's status.
					if (group.IsSelected != isChecked)
					{
						group.IsSelected = isChecked;

						foreach (StateDef def in StateDefs)
						{
							def.IsDataStateDirty = true;
						}
					}

					// Keeps DataTypesUnselected matching the group's selection, with no
					// duplicates.
					int idx = DataTypesUnselected.IndexOf(groupID);
					if (group.IsSelected)
					{
						if (idx >= 0)
						{
							DataTypesUnselected.RemoveAt(idx);
						}

					}
					else if (idx < 0)
					{
						DataTypesUnselected.Add(groupID);
					}
				}
			}

			/// <summary>
			/// First matching state with a non-empty bounding box, or StateCode.Null.
			/// </summary>
			public StateCode GetStatesCodeByMaskColor(Color maskColor)
			{
				foreach (StateDef def in GetStatesByMaskColor(maskColor))
				{
					if (def.BoundingBox.MaxX > def.BoundingBox.MinX)
					{
						return def.Code;
					}
				}
				return StateCode.Null;
			}

			/// <summary>
			/// Lazily yields the states whose mask color matches exactly; if none do, each channel
			/// is rounded with _Rnd50 and matched again. The no-match and skew warnings run only
			/// when the caller enumerates to the end, which GetStatesCodeByMaskColor does not do
			/// after a match.
			/// </summary>
			public IEnumerable<StateDef> GetStatesByMaskColor(Color maskColor)
			{
				bool foundMatch			 = false;
				foreach (StateDef def in StateDefs)
				{
					if (Equals(maskColor, def.MaskColor))
					{
						foundMatch			 = true;
						yield return def;
					}
				}

				if (!foundMatch)
				{
					Color mc2 = Color.FromArgb(_Rnd50(maskColor.R), _Rnd50(maskColor.G), _Rnd50(maskColor.B));
					if (!Equals(mc2, maskColor))
					{
						foreach (StateDef def in StateDefs)
						{
							if (Equals(mc2, def.MaskColor))
							{
								_skewColor				 = true;
								foundMatch				 = true;
								yield return def;
							}
						}
					}

					if (!foundMatch)
					{
						Log.WarnLimited("GetStatesByMaskColor() - no match: {0}, ({1}, {2}, {3}, {4})", maskColor, maskColor.R, maskColor.G, maskColor.B, maskColor.A);
					}
					else
					{
						Log.WarnLimited("GetStatesByMaskColor() - color skewed: {0} => {1}", maskColor, mc2);
					}
				}
			}
			private int _Rnd50(int color)
			{
				// Snaps to a multiple of 50, rounding up only within 4 below it: 196 gives 200,
				// 145 gives 100, 46 gives 50.
				return ((color + 4) / 50) * 50;
			}


			public bool IsStateSelected(StateCode code)
			{
				return StateDefs[code.Index].IsSelected;
			}


			/// <summary>
			/// Lazily yields the selected states in index order.
			/// </summary>
			public IEnumerable<StateDef> GetSelectedStates()
			{
				for (int i = 0; i < StateDefs.Count; i++)
				{
					if (StateDefs[i].IsSelected)
					{
						yield return StateDefs[i];
					}
				}
			}
		}

		#endregion /// StateManifest ///////////////////////////////////////////////
	}
}
