using System.Collections.Generic;
using System.Drawing;

using lorriRo.Controls;

namespace lorriRo
{
	//! Provides a way to layout controls
	public class LayoutManager
	{
		public LayoutManager Parent { get; set; }
		internal IControlContext Context { get; set; }
		public ThicknessI Padding { get; set; }
		public int LeftPad { get { return Padding.Left; } }
		public int RightPad { get { return Padding.Right; } }
		public int TopPad { get { return Padding.Top; } }
		public int BottomPad { get { return Padding.Bottom; } }

		/// <summary>
		/// Offset of this layout's content inside its parent, taken from the left and top padding.
		/// </summary>
		public Point OriginInParent { get { return new Point( LeftPad, TopPad ); } }

		public Point OriginInRoot()
		{
			if( Parent != null )
				return Parent.OriginInRoot() + new Size( OriginInParent );

			return OriginInParent;
		}

		public int XGap { get; set; }
		public int YGap { get; set; }

		public void BeginLayout()
		{
			PrevRowStarter = null;
			PrevControlInRow = null;
			CurrentColumn = 0;
			CurrentRow = 0;
			
			CurrentX = LeftPad;
			CurrentY = TopPad;

			Ctrls.Clear();
		}

		internal readonly List<iControl> Ctrls = new List<iControl>();

		internal void Lay( LayAt layAt, iControl ctrl )
		{
			switch( layAt )
			{
				case LayAt.NextDown:
					CurrentColumn = 0;
					CurrentX = LeftPad;

					// The first control laid down does not advance the row; later ones start a row
					// below the previous row plus YGap.
					if( PrevRowStarter != null )
					{
						CurrentRow++;
						// Rows are stacked from the lowest bottom of the previous row's controls.
						CurrentY = RowBottom + YGap;
					}

					PrevRowStarter = ctrl;
					break;

				case LayAt.NextRight:
					if( PrevRowStarter == null )
					{
						// A first control placed to the right still opens row 0, column 0.
						PrevRowStarter = ctrl; // this is the first row and column
					}
					else
					{
						CurrentColumn++;
						CurrentX = PrevControlInRow.Right + XGap;
					}
					break;
				
				case LayAt.Special: // nothing to do.
					break;
			}

			// ctrl.Layout runs after CurrentX, CurrentY, row and column are updated, so the
			// control can read its position from them.
			ctrl.Layout( this );
			if( PrevRowStarter == ctrl )
				RowBottom = ctrl.Bottom;
			else if( layAt == LayAt.NextRight && ctrl.Bottom > RowBottom )
				RowBottom = ctrl.Bottom;
			Ctrls.Add( ctrl );
			PrevControlInRow = ctrl;
		}

		public int CurrentColumn;
		public int CurrentRow;
		public int CurrentX;
		public int CurrentY;


		iControl PrevRowStarter;
		iControl PrevControlInRow;
		int RowBottom;

		public void EndLayout()
		{
		}

	}

	public static class UIInitializer
	{
		public static void Init()
		{
			UI.Initialize();
		}
	}

}
