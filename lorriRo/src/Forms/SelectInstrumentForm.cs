/*
 * Shows a dialog listing instruments that can be added to the current view; the caller reads the
 * pick through SelectedInstrument. _OnShowing rebuilds the list each time the form is shown. It
 * filters AllInstruments by type, device and map mode, and lists the ones not yet active first.
 * Instruments already active go in a grey, bracketed section under a red header row. Add, or
 * confirming a row, closes with OK, and Cancel closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using lorriRo.Controls;
using lorriRo.MapControls;

namespace lorriRo.Forms
{
	internal class SelectInstrumentForm : iForm
	{
		ScrollableListBox<InstrumentInfo> lstInstruments;
		public iButton BtnAdd;

		/// <summary>
		/// Null both when nothing is selected and when the header row is selected, because that
		/// row's value is null.
		/// </summary>
		public InstrumentInfo SelectedInstrument { get { return (lstInstruments.SelectedItemValue); } }

		public SelectInstrumentForm( IForm owner ) : base( false )
		{
			InitializeComponents();
			Owner = owner;
		}

		private void InitializeComponents()
		{
			// Compact layouts use a width of 470 and the screen height minus 20; other layouts use
			// a fixed 600 by 600 dialog.
			Size s = ( Constants.IsCompactLayout
				? new Size(470, Constants.Height - 20)
				: new Size(600, 600)
			);
			ConfigureMoveableDialog( 0, 0, s.Width, s.Height, "Select Instrument to Add" );

			lstInstruments = new ScrollableListBox<InstrumentInfo>( this, 4, _titleBar.Bottom + 2, Width - 8, s.Height - _titleBar.Bottom - iButton.StandardHeight - 20 );
			lstInstruments.SelectedIndexChanged += new Action<ScrollableListBox<InstrumentInfo>>( lstInstruments_SelectedIndexChanged );
			lstInstruments.SelectedItemConfirmed += new Action<ScrollableListBox<InstrumentInfo>>( lstInstruments_SelectedItemConfirmed );
			MainScrollPanel = lstInstruments;

			Int32 top = MainScrollPanel.Bottom + 7;

			// Both buttons are right-aligned. Add spans Width-320 to Width-170, and Cancel spans
			// Width-160 to Width-10. With a width of 600 that gives 280–430 and 440–590.
			Int32 left = Width - 320;
			BtnAdd = AddButton( "Add", left, top, 150, BtnAdd_Click );
			// Add starts disabled and stays that way until a row with a value is selected.
			BtnAdd.Enabled = false;

			AddButton( "Cancel", left + 160, top, 150, BtnCancel_Click );

			_OnConstruct();
		}

		private void BtnAdd_Click( iControl ctrl, Point mouseLoc )
		{
			_HandleAdd();
		}

		private void BtnCancel_Click( iControl ctrl, Point mouseLoc )
		{
			this.iDialogResult = iDialogResult.Cancel;
			Close();
		}
		protected override void _OnShown()
		{
			base._OnShown();
			// The list redraw is deferred to the next tick instead of running inside _OnShown.
			Platform.Instance.ExecuteOnNextTick( delegate()
			{
				MainScrollPanel.Draw( "FormShown" );
			} );
		}

		protected override Boolean _OnShowing()
		{
			try
			{
				CurrentState.AppForm.CenterChildForm( this );
				lstInstruments.ClearControls();
				// These four types are offered only in instrument panel mode; in any other mode
				// they are skipped, whether or not they are active.
				List<InstrumentType> removals = new List<InstrumentType>( new InstrumentType[] { InstrumentType.Altimeter, InstrumentType.Speedometer, InstrumentType.TurnRateIndicator,
					InstrumentType.VerticalSpeedometer } );

				// Instruments already active are collected here and appended after the selectable
				// ones.
				List<InstrumentInfo> already = new List<InstrumentInfo>( InstrumentInfo.AllInstruments.Count - CurrentState.ActiveInstruments.Count );
				foreach ( InstrumentInfo info in InstrumentInfo.AllInstruments )
				{
					if( info.Type == InstrumentType.CDI )
					{
						continue; // Don't treat CDI as an instrument
					}
					// Hide the battery level when the device has no battery:
					if( ( info.Type == InstrumentType.BatteryLevel ) && ( !Constants.HasBattery ) )
					{
						continue;
					}

					// Course Tape / New Course Tape:
					if( ( ( info.Type == InstrumentType.CourseTape ) || ( info.Type == InstrumentType.NewCourseTape ) )
						&& ( AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel ) )
					{
						continue; // skip it
					}

					// 3D View
					if( info.Type == InstrumentType.View3D && AviationMap.Instance.IsInstrumentPanelMode )
					{
						continue;
					}

					Boolean isOnFlyfly = false;
					// An instrument counts as already added if any active control has the same
					// type.
					foreach( InstrumentControl ic in CurrentState.ActiveInstruments )
					{
						if( ic.Info.Type == info.Type )
						{
							isOnFlyfly = true;
							break;
						}
					}
					if( ( AviationMap.Instance.IsInstrumentPanelMode == false )
						&& ( removals.Contains( info.Type ) == true ) )
					{
						continue;
					}

					if( isOnFlyfly == false )
					{
						lstInstruments.AddItem( info.NiceName, info );
					}
					else
					{
						already.Add( info );
					}
				}

				if( already.Count > 0 )
				{
					// The header row carries a null value, so selecting it leaves Add disabled.
					lstInstruments.AddItem( "<=== Already Added ===>", null, new StyleModifier() { TextColor = iColors.Red_Darkest, BackgroundBrush = iBrushes.Gray } );
					StyleModifier sm = new StyleModifier() { TextColor = new iColor( iColors.Gray_Dark, iColors.Gray_Dark ) };
					foreach( InstrumentInfo info in already )
					{
						lstInstruments.AddItem( "[" + info.NiceName + "]", info, sm );
					}
				}

				// Returning false cancels the show after telling the user there is nothing to add.
				if( lstInstruments.Items.Count == 0 )
				{
					iMessageBox.ShowModal( CurrentState.AppForm, "All available instruments have already been added to this view.", "All added", iMessageBox.Buttons.OK );
					this.iDialogResult = iDialogResult.Cancel;
					return false;
				}
			}
			catch( Exception ex )
			{
				Log.ErrorLimited("SelectInstrument.EventHandler() - exception: {0}", ex );
			}
			return base._OnShowing();
		}

		private void lstInstruments_SelectedItemConfirmed( ScrollableListBox<InstrumentInfo> listbox )
		{
			_HandleAdd();
		}

		private void _HandleAdd()
		{
			// Only sets the result and closes. The caller reads SelectedInstrument, which can also
			// be one of the bracketed, already-active rows.
			this.iDialogResult = iDialogResult.OK;
			Close();
		}

		private void lstInstruments_SelectedIndexChanged( ScrollableListBox<InstrumentInfo> listbox )
		{
			try
			{
				Boolean active = ( SelectedInstrument != null );
				// When the enabled state flips, Add is also marked highlighted and the panel is
				// redrawn.
				if( active != BtnAdd.Enabled )
				{
					BtnAdd.Enabled = active;
					BtnAdd.Highlighted = true;
					DrawnPanel.Draw( "BtnAdd Enable Toggled" );
				}
			}
			catch( Exception ex )
			{
				Log.ErrorLimited("SelectInstrument.EventHandler() - exception: {0}", ex );
			}
		}
	}
}
